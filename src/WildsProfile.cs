/*
 * Holds the fixed data for the one supported game and turns a collected Snapshot plus the user's
 * answers into an ordered action plan and a text report. Plan picks guide steps from Steps by
 * fixed rules, NextUntried chooses which step to show next, and Summary prints the answers, the
 * facts and the plan with each step's state. The file also holds a small, strictly bounded parser
 * for Steam's quoted key-value text (KvNode, SteamText). It reads app manifests and library lists,
 * and every malformed input becomes a FormatException.
 */
using System;
using System.Linq;
using System.Text;

namespace Welvinix.Diagnostics
{
    public static class WildsProfile
    {
        public const string ExeName = "MonsterHunterWilds.exe";
        /// <summary>
        /// Compared with the appid field in manifests and used to build the manifest file name.
        /// </summary>
        public const string AppId = "2246340";
        public const string CheckedOn = "2026-10-02";
        public const string Official = "https://steamcommunity.com/app/2246340/discussions/0/596267902352499417/";
        public const string Guide = "https://welvinix.example/games/monster-hunter-wilds/not-launching";

        /// <summary>
        /// Accepts exactly four parts, each in 0..65535, and joins them with " / " followed by a
        /// part legend. Example: {1,2,3,4} gives "1 / 2 / 3 / 4" plus the legend. Null, any other
        /// length or any out-of-range part gives the unknown text.
        /// </summary>
        public static string GameVersionText(int[] parts)
        {
            if (parts == null || parts.Length != 4 || parts.Any(x => x < 0 || x > 65535))
                return L.T("WildsCore.001");
            return string.Join(" / ", parts.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))) + "（major / minor / build / revision）";
        }
        public static bool IsTarget(string path)
        {
            // Requires a local executable path whose file name matches ExeName, ignoring case.
            return Rules.IsLocalExe(path) && string.Equals(Rules.FileName(path), ExeName, StringComparison.OrdinalIgnoreCase);
        }
        public static bool HasCompatibilityFlag(string value)
        {
            // Matches one of the listed compatibility-mode tokens as a whole word, either
            // whitespace-separated or at the ends of the string, ignoring case. Null is treated as
            // empty. Example: "~ WIN7RTM" matches and "WIN7RTMX" does not.
            return System.Text.RegularExpressions.Regex.IsMatch(value ?? "", @"(?:\A|\s)(?:WIN95|WIN98|WIN2000|WINXPSP2|WINXPSP3|VISTARTM|VISTASP1|VISTASP2|WIN7RTM|WIN8RTM)(?:\s|\z)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        public static bool HasAdminFlag(string value)
        {
            // Uses the same whole-word rule for the RUNASADMIN token.
            return System.Text.RegularExpressions.Regex.IsMatch(value ?? "", @"(?:\A|\s)RUNASADMIN(?:\s|\z)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Builds a new array of new GuideStep objects on each access, with text localized at that
        /// moment. Plan looks steps up here by Id with First, so every Id passed to its add
        /// delegate must exist in this list or First throws.
        /// </summary>
        public static GuideStep[] Steps
        {
            get
            {
                return new[]
                {
                    new GuideStep{Id="wilds-steam-client-review", Title=L.T("WildsCore.002"), Instructions=L.T("WildsCore.003"), Warning=L.T("WildsCore.004"), GuideUrl=Guide, OfficialUrl=Official},
                    new GuideStep{Id="wilds-stop", Title=L.T("WildsCore.005"), Instructions=L.T("WildsCore.006"), Warning=L.T("WildsCore.007"), GuideUrl=Guide, OfficialUrl="https://learn.microsoft.com/en-us/troubleshoot/windows-client/performance/event-id-41-restart"},
                    new GuideStep{Id="wilds-security", Title=L.T("WildsCore.008"), Instructions=L.T("WildsCore.009"), Warning=L.T("WildsCore.010"), GuideUrl="https://welvinix.example/games/monster-hunter-wilds/not-launching#security", OfficialUrl="https://support.microsoft.com/en-us/windows/security/windows-security/protection-history-in-the-windows-security-app"},
                    new GuideStep{Id="wilds-compatibility", Title=L.T("WildsCore.011"), Instructions=L.T("WildsCore.012"), Warning=L.T("WildsCore.013"), GuideUrl=Guide, OfficialUrl=Official},
                    new GuideStep{Id="wilds-admin-flag", Title=L.T("WildsCore.014"), Instructions=L.T("WildsCore.015"), Warning=L.T("WildsCore.016"), GuideUrl=Guide, OfficialUrl=Official},
                    new GuideStep{Id="wilds-mods", Title=L.T("WildsCore.017"), Instructions=L.T("WildsCore.018"), Warning=L.T("WildsCore.019"), GuideUrl="https://welvinix.example/games/monster-hunter-wilds/not-launching#remove-mods", OfficialUrl=Official},
                    new GuideStep{Id="wilds-capture", Title=L.T("WildsCore.020"), Instructions=L.T("WildsCore.021"), Warning=L.T("WildsCore.022"), GuideUrl="https://welvinix.example/games/monster-hunter-wilds/not-launching#remove-mods", OfficialUrl="https://obsproject.com/kb/game-capture-source"},
                    new GuideStep{Id="wilds-traces", Title=L.T("WildsCore.023"), Instructions=L.T("WildsCore.024"), Warning=L.T("WildsCore.025"), GuideUrl="https://welvinix.example/games/monster-hunter-wilds/not-launching#remove-mods", OfficialUrl=Official},
                    new GuideStep{Id="wilds-files", Title=L.T("WildsCore.026"), Instructions=L.T("WildsCore.027"), Warning=L.T("WildsCore.028"), GuideUrl="https://welvinix.example/games/monster-hunter-wilds/not-launching#verify-files", OfficialUrl="https://help.steampowered.com/ja/faqs/view/0C48-FCBD-DA71-93EB"},
                    new GuideStep{Id="wilds-textures", Title=L.T("WildsCore.029"), Instructions=L.T("WildsCore.030"), Warning=L.T("WildsCore.031"), GuideUrl="https://welvinix.example/games/monster-hunter-wilds/not-launching#check-vram", OfficialUrl=Official},
                    new GuideStep{Id="wilds-driver", Title=L.T("WildsCore.032"), Instructions=L.T("WildsCore.033"), Warning=L.T("WildsCore.034"), GuideUrl="https://welvinix.example/games/monster-hunter-wilds/not-launching#update-driver", OfficialUrl="https://store.steampowered.com/news/app/2246340/view/534357354429284375"},
                    new GuideStep{Id="wilds-requirements", Title=L.T("WildsCore.035"), Instructions=L.T("WildsCore.036"), Warning=L.T("WildsCore.037"), GuideUrl="https://welvinix.example/games/monster-hunter-wilds/system-requirements", OfficialUrl="https://store.steampowered.com/app/2246340/"},
                    new GuideStep{Id="wilds-records", Title=L.T("WildsCore.038"), Instructions=L.T("WildsCore.039"), Warning=L.T("WildsCore.040"), GuideUrl="https://welvinix.example/games/monster-hunter-wilds/not-launching#crash-record", OfficialUrl="https://www.monsterhunter.com/support/wilds/"}
                };
            }
        }

        public static bool AcceptsCapture(Snapshot captured, Guid expectedTarget, bool cancelled)
        {
            // A capture is accepted only when it was not cancelled, is present, and carries the
            // non-empty session id that was expected. A result from any other session is dropped.
            return !cancelled && captured != null && expectedTarget != Guid.Empty && captured.TargetSession == expectedTarget;
        }

        public static int NextUntried(System.Collections.Generic.IList<ActionPlanItem> plan, System.Collections.Generic.IDictionary<string,StepState> states)
        {
            // When the plan starts with the stop step, that step is returned first whatever state
            // it has.
            if (plan.Count > 0 && plan[0].Step.Id == "wilds-stop") return 0;
            for (int i = 0; i < plan.Count; i++)
            {
                StepState state;
                // Otherwise the first step with no recorded state, NotStarted or Checked comes
                // next. -1 means every step has some other state, and an empty plan also gives -1.
                if (!states.TryGetValue(plan[i].Step.Id, out state) || state == StepState.NotStarted || state == StepState.Checked)
                    return i;
            }
            return -1;
        }

        public static bool MayRetest(Snapshot s, WildsAnswers a)
        {
            // A retest is allowed only when the user did not report a whole-PC problem and, if a
            // snapshot exists, it shows neither a prior restart nor an unclean-restart event.
            // These are the same conditions that make Plan return its short stop plan.
            return a.WholePcIssue != Answer.Yes && (s == null || (!s.PriorRestartObserved && !s.System.Events.Any(e => e.Kind == EventKind.UncleanRestart)));
        }

        public static System.Collections.Generic.List<ActionPlanItem> Plan(Snapshot s, WildsAnswers a)
        {
            var plan = new System.Collections.Generic.List<ActionPlanItem>();
            // Steps are appended in rule order, which is the order shown to the user. An Id
            // already present is ignored, so the first rule that adds a step fixes its reason.
            Action<string,string> add = delegate(string id, string reason)
            {
                if (!plan.Any(x => x.Step.Id == id)) plan.Add(new ActionPlanItem{Step=Steps.First(x=>x.Id==id),Reason=reason});
            };
            // A whole-PC problem or an unclean restart cuts the plan short: it holds only the stop
            // and records steps, and no other rule runs.
            if (a.WholePcIssue == Answer.Yes || s.PriorRestartObserved || s.System.Events.Any(e=>e.Kind==EventKind.UncleanRestart))
            {
                add("wilds-stop", L.T("WildsCore.041"));
                add("wilds-records", L.T("WildsCore.042"));
                return plan;
            }
            if (SteamEvidence.NeedsReview(s.Steam))
            {
                // The reason tells apart a module loaded from the Steam root and files merely
                // found beside steam.exe.
                add("wilds-steam-client-review", s.Steam.Modules.Any(x=>x.Location==ModuleLocation.SteamRoot) ? L.T("WildsCore.043") : L.T("WildsCore.044"));
            }
            if (a.Stage == LaunchStage.SecurityNotice) add("wilds-security", L.T("WildsCore.045"));
            if (s.Wilds.GameAdminFlag) add("wilds-admin-flag", L.T("WildsCore.046"));
            if (s.Wilds.GameCompatibility || s.Wilds.SteamCompatibility) add("wilds-compatibility", L.T("WildsCore.047"));
            if (a.CaptureTools == Answer.Yes) add("wilds-capture", L.T("WildsCore.048"));
            // Any trace recorded as Present adds this step, whatever the DLL markers say.
            if (TraceEvidence.HasTrace(s)) add("wilds-traces", L.T("WildsCore.049"));
            if (a.Mods == Answer.Yes) add("wilds-mods", L.T("WildsCore.050"));
            // Added when Windows is known to be 32-bit, or when installed RAM is known and below
            // 16384 MiB (16 GiB). Unknown values never trigger it.
            if (s.Wilds.Is64BitWindows == false || (s.Wilds.InstalledRamMiB.HasValue && s.Wilds.InstalledRamMiB.Value < 16384)) add("wilds-requirements", L.T("WildsCore.051"));
            // Added when the user has not verified the files or does not know. Any other
            // VerifyResult skips the step.
            if (a.Verification == VerifyResult.NotDone || a.Verification == VerifyResult.Unknown) add("wilds-files", L.T("WildsCore.052"));
            if (a.TexturePack == Answer.Yes) add("wilds-textures", L.T("WildsCore.053"));
            // Texture and mod steps can be added twice here (Yes first, Unknown later); the
            // second add is a no-op if the first already fired, so the Yes reason is kept.
            if (a.Stage == LaunchStage.GraphicsError || a.Stage == LaunchStage.ShaderPreparation || s.Application.Events.Any(e=>e.Module==ModuleKind.Graphics) || s.System.Events.Any(e=>e.Kind==EventKind.DisplayRecovery)) add("wilds-driver", L.T("WildsCore.054"));
            if (a.TexturePack == Answer.Unknown) add("wilds-textures", L.T("WildsCore.055"));
            // The mod step is suggested for an unanswered mod answer only while the trace read is not
            // complete.
            if (a.Mods == Answer.Unknown && s.Wilds.TraceStatus != ReadStatus.Complete) add("wilds-mods", L.T("WildsCore.056"));
            // The driver and records steps end every plan that is not cut short. An earlier driver
            // step keeps its more specific reason.
            add("wilds-driver", L.T("WildsCore.057"));
            add("wilds-records", L.T("WildsCore.058"));
            return plan;
        }

        public static string Summary(Snapshot s, WildsAnswers a, System.Collections.Generic.IDictionary<string,StepState> states)
        {
            var b = new StringBuilder();
            b.AppendLine(L.T("WildsCore.059"));
            // The CheckedOn constant is printed as-is in the report header.
            b.AppendLine(L.T("WildsCore.060") + CheckedOn + L.T("WildsCore.061"));
            b.AppendLine(L.T("WildsCore.062") + StageText(a.Stage) + L.T("WildsCore.063") + AnswerText(a.WorkedBefore));
            b.AppendLine(L.T("WildsCore.064") + AnswerText(a.CaptureTools));
            b.AppendLine(L.T("WildsCore.065") + AnswerText(a.Mods) + L.T("WildsCore.066") + AnswerText(a.TexturePack) + L.T("WildsCore.067") + AnswerText(a.WholePcIssue));
            b.AppendLine(L.T("WildsCore.068") + VerifyText(a.Verification));
            var f = s.Wilds;
            b.AppendLine(L.T("WildsCore.069"));
            // A version string of the wrong shape prints as unknown even when the file read status
            // is Complete.
            b.AppendLine(L.T("WildsCore.070") + GameVersionText(f.GameVersionParts)+" / " + Rules.StatusText(f.FileStatus) + L.T("WildsCore.071"));
            b.AppendLine("64-bit Windows: "+(f.Is64BitWindows==null?L.T("WildsCore.072"):f.Is64BitWindows.Value?L.T("WildsCore.073"):L.T("WildsCore.074")));
            b.AppendLine(L.T("WildsCore.075") + (f.InstalledRamMiB.HasValue ? f.InstalledRamMiB.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MiB" : L.T("WildsCore.001")) + " / " + Rules.StatusText(f.InstalledRamStatus));
            b.AppendLine(L.T("WildsCore.076") + Flag(f.GameCompatibility,f.CompatibilityStatus)+" / Steam " + Flag(f.SteamCompatibility,f.CompatibilityStatus)+" / " + Rules.StatusText(f.CompatibilityStatus));
            if (f.GameAdminFlag) b.AppendLine(L.T("WildsCore.077"));
            // Folder presence is shown only when its read was Complete or Partial. Any other
            // status gets a separate not-read text.
            b.AppendLine("CrashReport: " + (f.CrashFolderStatus != ReadStatus.Complete && f.CrashFolderStatus != ReadStatus.Partial ? L.T("WildsCore.078") : (f.CrashFolderPresent ? L.T("WildsCore.079") : L.T("WildsCore.080"))) + " / " + Rules.StatusText(f.CrashFolderStatus));
            // Shows how many crash files fell in the time window out of those examined, with an
            // extra note when the examination limit was hit.
            b.AppendLine(L.T("WildsCore.081") + f.CrashFilesInWindow + L.T("WildsCore.082") + f.CrashFilesExamined + L.T("WildsCore.083") + (f.CrashLimitReached ? L.T("WildsCore.084") : "") + L.T("WildsCore.085"));
            b.AppendLine(L.T("WildsCore.086"));
            b.AppendLine(L.T("WildsCore.087"));
            int i = 1;
            // Plan is recomputed here, so the printed list matches Plan's output for the same
            // inputs.
            foreach (var item in Plan(s,a))
            {
                StepState state;
                // With a null dictionary, or no entry for a step, that step is shown as
                // NotStarted.
                if (states == null || !states.TryGetValue(item.Step.Id, out state)) state = StepState.NotStarted;
                b.AppendLine((i++)+". "+item.Step.Title+" ["+Rules.StateText(state)+L.T("WildsCore.088")+item.Reason+"\n"+item.Step.Instructions+L.T("WildsCore.089")+item.Step.Warning+L.T("WildsCore.090")+item.Step.OfficialUrl+"\n");
            }
            b.AppendLine(L.T("WildsCore.091"));
            return b.ToString();
        }
        /// <summary>
        /// A true flag has its own text. A false flag prints one text when the compatibility read
        /// was Complete and a different one when it was not.
        /// </summary>
        private static string Flag(bool value,ReadStatus status){return value?L.T("WildsCore.092"):(status==ReadStatus.Complete?L.T("WildsCore.093"):L.T("WildsCore.094"));}
        /// <summary>
        /// Every value other than Yes or No, including Unknown, shares the last text.
        /// </summary>
        public static string AnswerText(Answer a){return a==Answer.Yes?L.T("WildsCore.095"):a==Answer.No?L.T("WildsCore.096"):L.T("WildsCore.097");}
        public static string StageText(LaunchStage a){switch(a){case LaunchStage.UnhandledException:return L.T("WildsCore.098");case LaunchStage.CrashReporter:return L.T("WildsCore.099");case LaunchStage.ShaderPreparation:return L.T("WildsCore.100");case LaunchStage.GraphicsError:return L.T("WildsCore.101");case LaunchStage.SecurityNotice:return L.T("WildsCore.102");case LaunchStage.Other:return L.T("WildsCore.103");default:return L.T("WildsCore.104");}}
        public static string VerifyText(VerifyResult a){switch(a){case VerifyResult.Unknown:return L.T("WildsCore.105");case VerifyResult.NoFilesReacquired:return L.T("WildsCore.106");case VerifyResult.FilesReacquired:return L.T("WildsCore.107");default:return L.T("WildsCore.108");}}
    }

    /// <summary>
    /// Children uses case-insensitive keys, so "AppState" and "appstate" are the same key. Value is
    /// set for string leaves and stays null for nested blocks.
    /// </summary>
    public sealed class KvNode { public string Value; public readonly System.Collections.Generic.Dictionary<string,KvNode> Children=new System.Collections.Generic.Dictionary<string,KvNode>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Returns null when the key is missing or names a block.
        /// </summary>
        public string Text(string key){KvNode n;return Children.TryGetValue(key,out n)?n.Value:null;}
    }

    public static class SteamText
    {
        public static KvNode Parse(string text)
        {
            // Rejects null and text over 1 MiB. The other limits are 8192 tokens, nesting depth 8
            // and 4096 characters per string. Any breach or syntax error throws FormatException.
            if (text == null || text.Length > 1024 * 1024) throw new FormatException("Registration file too large.");
            int pos = 0, tokens = 0;
            // The tokenizer skips whitespace and // comments to the end of the line. It returns
            // "{", "}" or a quoted string prefixed with "s:", so a string whose content is a brace
            // cannot be mistaken for a brace token. It returns null at end of input.
            Func<string> token = delegate()
            {
                while (pos < text.Length)
                {
                    if (Char.IsWhiteSpace(text[pos])) pos++;
                    else if (text[pos] == '/' && pos + 1 < text.Length && text[pos + 1] == '/')
                    {
                        while (pos < text.Length && text[pos] != '\n') pos++;
                    }
                    else break;
                }
                if (pos >= text.Length) return null;
                // Only real tokens are counted; whitespace and comments are not.
                if (++tokens > 8192) throw new FormatException("Too many tokens.");
                char c = text[pos++];
                if (c == '{' || c == '}') return c.ToString();
                // Anything other than a brace or a double quote, such as an unquoted word, throws.
                if (c != '"') throw new FormatException("Unsupported token.");
                var b = new StringBuilder();
                while (pos < text.Length)
                {
                    c = text[pos++];
                    if (c == '"') return "s:" + b;
                    // Only \\ and \" are allowed. Any other escape, such as \n, throws, as does a
                    // backslash at end of input.
                    if (c == '\\')
                    {
                        if (pos >= text.Length) throw new FormatException();
                        char e = text[pos++];
                        if (e == '\\' || e == '"') b.Append(e);
                        else throw new FormatException("Unsupported escape.");
                    }
                    else
                    {
                        // Raw control characters inside a string, including newlines and tabs, are
                        // rejected.
                        if (Char.IsControl(c)) throw new FormatException();
                        b.Append(c);
                    }
                    if (b.Length > 4096) throw new FormatException("String too long.");
                }
                throw new FormatException("Unclosed string.");
            };
            Func<int, bool, KvNode> read = null;
            // Each entry must be a string key followed by either a string value or a { block. The
            // top level ends at end of input and a nested block at its closing brace, and a
            // mismatch in either direction throws. Example: "AppState" { "appid" "1" } gives a
            // root whose AppState child has Text("appid") equal to "1".
            read = delegate(int depth, bool nested)
            {
                // Depth 0 is the root, so blocks may nest eight levels deep.
                if (depth > 8) throw new FormatException("Too deep.");
                KvNode n = new KvNode();
                for (;;)
                {
                    string t = token();
                    if (t == null)
                    {
                        if (nested) throw new FormatException();
                        return n;
                    }
                    if (t == "}")
                    {
                        if (!nested) throw new FormatException();
                        return n;
                    }
                    if (!t.StartsWith("s:")) throw new FormatException();
                    string v = token();
                    if (v == null) throw new FormatException();
                    KvNode child;
                    if (v == "{") child = read(depth + 1, true);
                    else if (v.StartsWith("s:")) child = new KvNode { Value = v.Substring(2) };
                    else throw new FormatException();
                    string key = t.Substring(2);
                    // A repeated key, compared ignoring case, throws instead of overwriting the
                    // earlier entry.
                    if (n.Children.ContainsKey(key)) throw new FormatException("Duplicate key.");
                    n.Children.Add(key, child);
                }
            };
            // The root is read as an unnested block, so a stray closing brace at top level throws.
            return read(0, false);
        }
        public static string[] LibraryPaths(string text)
        {
            KvNode root = Parse(text), lib;
            if (!root.Children.TryGetValue("libraryfolders", out lib)) return new string[0];
            // Takes entries of libraryfolders whose keys are 1 to 3 digits and uses either a
            // direct string value or the block's path value. It keeps only well-formed local
            // paths, removes duplicates ignoring case and returns at most 16. Parse errors reach
            // the caller.
            return lib.Children.Where(x => System.Text.RegularExpressions.Regex.IsMatch(x.Key, @"\A[0-9]{1,3}\z")).Select(x => x.Value.Value ?? x.Value.Text("path")).Where(IsLocalDirectory).Distinct(StringComparer.OrdinalIgnoreCase).Take(16).ToArray();
        }
        public static string NormalizeLocalPath(string path)
        {
            if (!IsLocalDirectory(path)) return null;
            // Upper-cases the drive letter and turns forward slashes into backslashes, without
            // resolving or trimming. Example: "c:/Games/Steam" becomes "C:\Games\Steam".
            return char.ToUpperInvariant(path[0]) + path.Substring(1).Replace('/', '\\');
        }
        public static bool IsLocalDirectory(string path)
        {
            // Requires an absolute drive-letter path of at most 240 characters, so UNC and
            // relative paths fail.
            if (path == null || path.Length > 240 || !System.Text.RegularExpressions.Regex.IsMatch(path, @"\A[A-Za-z]:[\\/]")) return false;
            // Past the drive prefix, no colon, NUL, wildcard, quote, angle bracket or pipe is
            // allowed. No control character is allowed anywhere.
            if (path.Substring(3).IndexOfAny(new[] { ':', '\0', '*', '?', '"', '<', '>', '|' }) >= 0 || path.Any(char.IsControl)) return false;
            // Any "." or ".." segment rejects the path, whichever slash style it uses.
            return !path.Replace('/', '\\').Split('\\').Any(x => x == ".." || x == ".");
        }
        public static string InstallDirectory(string text)
        {
            KvNode state;
            // Returns null when AppState is missing or names another appid. Parse errors reach the
            // caller.
            if (!Parse(text).Children.TryGetValue("AppState", out state) || state.Text("appid") != WildsProfile.AppId) return null;
            string value = state.Text("installdir");
            // Accepts only a single plain folder name: not blank, at most 120 characters, not "."
            // or "..", not ending in a dot or a space, and free of separators, reserved characters
            // and control characters. Anything else gives null.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 120 || value == "." || value == ".." || value.EndsWith(".") || value.EndsWith(" ") || value.IndexOfAny(new[] { '\\', '/', ':', '\0', '*', '?', '"', '<', '>', '|' }) >= 0 || value.Any(char.IsControl)) return null;
            return value;
        }
    }
}
