/*
 * Turns raw hardware values and Windows event log XML into checked facts, then turns those facts
 * into localized report text. ParseEvent filters one event record by time window and target
 * executable into an EventFact. Analyze maps a Snapshot's events, disk and memory figures to
 * Findings that each name a step id. BuildReport joins AppendSnapshot, AppendLog, Compare and
 * CrashDetails output and looks those ids up in Steps, so every id Analyze emits must exist there.
 * All visible wording comes from L.T keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Welvinix.Diagnostics
{
    public static class Rules
    {
        public const string Version = "0.6.0";
        /// <summary>
        /// Upper bound on how many events AppendLog writes for one log; further events stay in the
        /// snapshot but are not listed.
        /// </summary>
        public const int MaxEventsPerLog = 300;
        /// <summary>
        /// Longest capture window, in hours, that ValidWindow accepts.
        /// </summary>
        public const int MaxWindowHours = 24;

        public static string NumericVersion(object value)
        {
            // A rejected value prints the same localized placeholder that Number uses for unknown
            // figures.
            return NumericVersionValue(value) ?? L.T("Core.001");
        }

        public static string NumericVersionValue(object value)
        {
            string raw = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            // The value needs two to five dot-separated groups of one to six digits. \A and \z
            // anchor the whole string, so "1" or "1.0\n" fails, while "31.0.15.3623" passes.
            if (!Regex.IsMatch(raw, @"\A[0-9]{1,6}(\.[0-9]{1,6}){1,4}\z"))
                return null;
            string[] parts = raw.Split('.');
            if (parts.Length == 4 && parts.All(p => int.Parse(p, CultureInfo.InvariantCulture) <= 255))
                return null;
            return raw;
        }

        public static string Vendor(object value)
        {
            string vendor = VendorCode(value);
            // Known vendors keep their fixed English name; only the fallback code is replaced by
            // localized text.
            return vendor == "other" ? L.T("Core.002") : vendor;
        }

        public static string VendorCode(object value)
        {
            // The checks run in order and the first hit wins, so a string naming both NVIDIA and
            // Intel yields "NVIDIA". A null value becomes "" and ends as "other".
            string raw = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").ToUpperInvariant();
            if (raw.Contains("NVIDIA")) return "NVIDIA";
            // AMD and ATI must be whole words so names such as "ATIX" or "LAMDA" do not match; the
            // full company name is checked as a substring, and the CPU id "AuthenticAMD" as a word.
            if (raw.Contains("ADVANCED MICRO DEVICES") || Regex.IsMatch(raw, @"\b(AMD|ATI|AUTHENTICAMD)\b")) return "AMD";
            // This is a substring test, so a CPU id such as "GenuineIntel" also maps to Intel.
            if (raw.Contains("INTEL")) return "Intel";
            if (raw.Contains("QUALCOMM")) return "Qualcomm";
            if (raw.Contains("MICROSOFT")) return "Microsoft";
            return "other";
        }

        public static string LocalLabel(object value)
        {
            string raw = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            // Control characters, including newlines and tabs, are removed before the cut to 120
            // characters, so a label cannot split a report line.
            return new string(raw.Where(c => !char.IsControl(c)).Take(120).ToArray());
        }

        public static bool IsLocalExe(string path)
        {
            // Only drive-letter absolute paths of at most 260 characters ending in .exe pass. The
            // regex test comes before Substring(3), and && short-circuits, so shorter strings
            // never reach Substring. UNC paths and any further colon are rejected.
            return path != null && path.Length <= 260
                && Regex.IsMatch(path, @"\A[A-Za-z]:\\")
                && !path.Substring(3).Contains(":")
                && !path.Contains("\0")
                && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        public static string FileName(string path)
        {
            if (path == null) return "";
            // Both slash kinds count as separators, so "C:/Games/a.exe" gives "a.exe", and a path
            // ending in a separator gives "".
            string[] parts = path.Replace('/', '\\').Split('\\');
            return parts[parts.Length - 1];
        }

        private static string Canonical(string path)
        {
            // Whitespace is trimmed before quotes, so ` "C:\G\a.exe" ` equals C:\G\a.exe.
            // Whitespace inside the quotes is kept.
            return (path ?? "").Replace('/', '\\').Trim().Trim('"');
        }

        public static bool ValidWindow(DateTime start, DateTime end, DateTime now)
        {
            // Both ends must carry Utc kind; a correct Local or Unspecified value still fails. The
            // end may lead now by up to 5 seconds, and the start may lie at most 7 days back. For
            // example, start = now minus 25 hours fails the 24-hour limit.
            return start.Kind == DateTimeKind.Utc
                && end.Kind == DateTimeKind.Utc
                && end > start
                && end - start <= TimeSpan.FromHours(MaxWindowHours)
                && end <= now.AddSeconds(5)
                && start >= now.AddDays(-7);
        }

        public static ModuleKind ClassifyModule(string name)
        {
            // Only the file name part is compared, lower-cased and exact, so
            // "C:\Windows\System32\D3D11.dll" is Graphics. A null name or one ending in a
            // separator gives "" and is Unknown; any other name is Other.
            string lower = FileName(name).ToLowerInvariant();
            if (new[] { "ntdll.dll", "kernelbase.dll", "kernel32.dll" }.Contains(lower))
                return ModuleKind.WindowsCore;
            if (new[] { "nvwgf2umx.dll", "nvwgf2um.dll", "nvldumdx.dll", "atidxx64.dll", "atidxx32.dll", "amdxx64.dll", "igd10iumd64.dll", "igd12umd64.dll", "dxgi.dll", "d3d11.dll", "d3d12.dll" }.Contains(lower))
                return ModuleKind.Graphics;
            if (new[] { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll", "msvcr120.dll", "ucrtbase.dll" }.Contains(lower))
                return ModuleKind.VisualCpp;
            return string.IsNullOrEmpty(lower) ? ModuleKind.Unknown : ModuleKind.Other;
        }

        public static ParseOutcome ParseEvent(string xml, string targetPath, DateTime start, DateTime end, out EventFact fact)
        {
            // fact is set only on Accepted; every other outcome leaves it null.
            fact = null;
            // This pre-check and MaxCharactersInDocument apply the same 65536-character cap; the
            // reader limit throws XmlException, which becomes Malformed.
            if (string.IsNullOrEmpty(xml) || xml.Length > 65536) return ParseOutcome.Malformed;
            try
            {
                // With DTDs prohibited and no resolver, a DOCTYPE raises XmlException (Malformed),
                // and no outside entity is fetched.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 };
                XDocument doc;
                using (var text = new StringReader(xml))
                using (var reader = XmlReader.Create(text, settings))
                    doc = XDocument.Load(reader, LoadOptions.None);
                XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
                // Well-formed XML that is not an event record in this namespace counts as
                // Unsupported, not Malformed.
                if (doc.Root == null || doc.Root.Name != ns + "Event") return ParseOutcome.Unsupported;
                var sys = doc.Root.Element(ns + "System");
                if (sys == null) return ParseOutcome.Unsupported;
                int id;
                // Casting a missing element to string gives null, so TryParse fails and the record
                // is Unsupported.
                if (!int.TryParse((string)sys.Element(ns + "EventID"), out id))
                    return ParseOutcome.Unsupported;
                string provider = (string)sys.Element(ns + "Provider")?.Attribute("Name");
                string channel = (string)sys.Element(ns + "Channel");
                DateTime created;
                // AssumeUniversal with AdjustToUniversal yields a Utc-kind value; a time carrying
                // an offset is converted to UTC first.
                if (!DateTime.TryParse((string)sys.Element(ns + "TimeCreated")?.Attribute("SystemTime"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out created))
                    return ParseOutcome.Unsupported;
                // The window test runs before the kind test, so an out-of-window record of any
                // kind is NotTarget. Both bounds are inclusive.
                if (created < start || created > end) return ParseOutcome.NotTarget;
                EventKind kind;
                // Event id, provider and channel must all match one of the four recognized
                // combinations.
                if (id == 1000 && provider == "Application Error" && channel == "Application") kind = EventKind.ApplicationCrash;
                else if (id == 1002 && provider == "Application Hang" && channel == "Application") kind = EventKind.ApplicationHang;
                else if (id == 4101 && provider == "Display" && channel == "System") kind = EventKind.DisplayRecovery;
                else if (id == 41 && provider == "Microsoft-Windows-Kernel-Power" && channel == "System") kind = EventKind.UncleanRestart;
                else return ParseOutcome.Unsupported;
                var data = new Dictionary<string, string>(StringComparer.Ordinal);
                var eventData = doc.Root.Element(ns + "EventData");
                if (eventData != null)
                    foreach (var item in eventData.Elements(ns + "Data").Take(64))
                    {
                        string name = (string)item.Attribute("Name");
                        if (name != null && new[] { "AppName", "AppPath", "ExeFileName", "ModuleName", "ModulePath", "AppVersion", "ModuleVersion", "FaultingOffset", "ExceptionCode" }.Contains(name))
                        {
                            // A repeated kept name rejects the whole record rather than letting
                            // either value win.
                            if (data.ContainsKey(name)) return ParseOutcome.Unsupported;
                            data.Add(name, item.Value);
                        }
                    }
                // Display and restart events keep SystemContext because they skip the executable
                // check below.
                var result = new EventFact { Kind = kind, TimeUtc = created, Match = MatchKind.SystemContext };
                if (kind == EventKind.ApplicationCrash || kind == EventKind.ApplicationHang)
                {
                    string appPath;
                    data.TryGetValue("AppPath", out appPath);
                    // AppPath wins; ExeFileName is used only when AppPath is absent or blank.
                    // TryGetValue leaves null for absent names.
                    if (string.IsNullOrWhiteSpace(appPath)) data.TryGetValue("ExeFileName", out appPath);
                    string appName; data.TryGetValue("AppName", out appName);
                    if (!string.IsNullOrWhiteSpace(appPath))
                    {
                        // The full paths are compared after Canonical, ignoring case. A different
                        // executable is NotTarget, not an error.
                        if (!string.Equals(Canonical(appPath), Canonical(targetPath), StringComparison.OrdinalIgnoreCase))
                            return ParseOutcome.NotTarget;
                        result.Match = MatchKind.ExactPath;
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(appName)) return ParseOutcome.Unsupported;
                        // This is the weaker fallback: AppName "game.exe" matches target
                        // "D:\Games\game.exe" on file name alone, so the result is NameOnly.
                        if (!string.Equals(FileName(appName), FileName(targetPath), StringComparison.OrdinalIgnoreCase))
                            return ParseOutcome.NotTarget;
                        result.Match = MatchKind.NameOnly;
                    }
                    string moduleName, modulePath, appVersion, moduleVersion, offset;
                    string exceptionCode;
                    data.TryGetValue("ModuleName", out moduleName);
                    data.TryGetValue("ModulePath", out modulePath);
                    data.TryGetValue("AppVersion", out appVersion);
                    data.TryGetValue("ModuleVersion", out moduleVersion);
                    data.TryGetValue("FaultingOffset", out offset);
                    // Fields absent from the record reach Attach as null.
                    CrashDetails.Attach(result, targetPath, moduleName, modulePath, appVersion, moduleVersion, offset);
                    data.TryGetValue("ExceptionCode", out exceptionCode);
                    result.ExceptionCode = CrashDetails.Exception(exceptionCode);
                }
                fact = result;
                return ParseOutcome.Accepted;
            }
            catch (XmlException)
            {
                return ParseOutcome.Malformed;
            }
            catch (ArgumentException)
            {
                return ParseOutcome.Malformed;
            }
        }

        public static List<Finding> Analyze(Snapshot scan)
        {
            // Each check is independent, so one snapshot can yield several findings, in this fixed
            // order.
            var findings = new List<Finding>();
            var app = scan.Application.Events;
            int crashes = app.Count(x => x.Kind == EventKind.ApplicationCrash);
            int hangs = app.Count(x => x.Kind == EventKind.ApplicationHang);
            // Restart and display-recovery evidence comes only from the system log; crash and hang
            // counts come only from the application log.
            if (scan.System.Events.Any(x => x.Kind == EventKind.UncleanRestart))
                findings.Add(new Finding { Evidence = L.T("Core.003"), Candidate = L.T("Core.004"), Unknown = L.T("Core.005"), StepId = "stop" });
            if (crashes + hangs > 0)
                findings.Add(new Finding { Evidence = L.T("Core.006") + app.Count(x => x.Match == MatchKind.ExactPath) + L.T("Core.007") + app.Count(x => x.Match == MatchKind.NameOnly) + L.T("Core.008") + crashes + L.T("Core.009") + hangs + L.T("Core.010"), Candidate = L.T("Core.011"), Unknown = app.Any(x => x.Match == MatchKind.NameOnly) ? L.T("Core.012") : L.T("Core.013"), StepId = "files" });
            if (app.Any(x => x.Module == ModuleKind.Graphics) || scan.System.Events.Any(x => x.Kind == EventKind.DisplayRecovery))
                findings.Add(new Finding { Evidence = L.T("Core.014"), Candidate = L.T("Core.015"), Unknown = L.T("Core.016"), StepId = "graphics" });
            if (app.Any(x => x.Module == ModuleKind.VisualCpp))
                findings.Add(new Finding { Evidence = L.T("Core.017"), Candidate = L.T("Core.018"), Unknown = L.T("Core.019"), StepId = "runtime" });
            // A null TotalMiB makes "> 0" false, which skips the disk and keeps .Value safe. A
            // disk is low below 5120 MiB free or below 5% free. For example, 15000 of 400000 MiB
            // (3.75%) is flagged, while 6000 of 100000 MiB (6%, above 5120) is not.
            if (scan.Hardware.Disks.Any(x => x.FreeMiB.HasValue && x.TotalMiB > 0 && (x.FreeMiB.Value < 5L * 1024 || (double)x.FreeMiB.Value / x.TotalMiB.Value < .05)))
                findings.Add(new Finding { Evidence = L.T("Core.020"), Candidate = L.T("Core.021"), Unknown = L.T("Core.022"), StepId = "space" });
            if (scan.Hardware.FreeMemoryMiB.HasValue && scan.Hardware.FreeMemoryMiB.Value < 1024)
                findings.Add(new Finding { Evidence = L.T("Core.023"), Candidate = L.T("Core.024"), Unknown = L.T("Core.025"), StepId = "memory" });
            // This finding and the "files" one above are mutually exclusive because they test
            // opposite conditions.
            if (crashes + hangs == 0)
                findings.Add(new Finding { Evidence = L.T("Core.026"), Candidate = L.T("Core.027"), Unknown = L.T("Core.028"), StepId = "observe" });
            return findings;
        }

        public static GuideStep[] Steps
        {
            get
            {
                // A new array is built on each access, and its order sets the order of the
                // progress list in BuildReport. Each id here is one Analyze can emit;
                // BuildReport's First lookup throws for an id missing from this list.
                return new[]
                {
                    new GuideStep { Id = "observe", Title = L.T("Core.029"), Instructions = L.T("Core.030"), Warning = L.T("Core.031"), GuideUrl = "https://welvinix.example/guide/pc-game-crash", OfficialUrl = "https://help.steampowered.com/ja/faqs/view/21F5-8D5D-0141-7A5E" },
                    new GuideStep { Id = "files", Title = L.T("Core.032"), Instructions = L.T("Core.033"), Warning = L.T("Core.034"), GuideUrl = "https://welvinix.example/guide/verify-steam-files", OfficialUrl = "https://help.steampowered.com/ja/faqs/view/0C48-FCBD-DA71-93EB" },
                    new GuideStep { Id = "graphics", Title = L.T("Core.035"), Instructions = L.T("Core.036"), Warning = L.T("Core.037"), GuideUrl = "https://welvinix.example/guide/gpu-driver-update", OfficialUrl = "https://support.microsoft.com/en-us/windows/hardware/display-graphics/troubleshooting-blank-screens-in-windows" },
                    new GuideStep { Id = "runtime", Title = L.T("Core.038"), Instructions = L.T("Core.039"), Warning = L.T("Core.040"), GuideUrl = "https://welvinix.example/guide/visual-c-runtime-error", OfficialUrl = "https://learn.microsoft.com/ja-jp/cpp/windows/latest-supported-vc-redist" },
                    new GuideStep { Id = "space", Title = L.T("Core.041"), Instructions = L.T("Core.042"), Warning = L.T("Core.043"), GuideUrl = "https://welvinix.example/guide/steam-disk-write-error", OfficialUrl = "https://support.microsoft.com/en-us/windows/free-up-drive-space-in-windows-85529ccb-c365-490d-b548-831022bc9b32" },
                    new GuideStep { Id = "memory", Title = L.T("Core.044"), Instructions = L.T("Core.045"), Warning = L.T("Core.046"), GuideUrl = "https://welvinix.example/guide/pc-game-crash", OfficialUrl = "https://support.microsoft.com/ja-jp/windows/experience/system-configuration-tools-in-windows" },
                    new GuideStep { Id = "stop", Title = L.T("Core.047"), Instructions = L.T("Core.048"), Warning = L.T("Core.049"), GuideUrl = "https://welvinix.example/guide/pc-game-crash", OfficialUrl = "https://learn.microsoft.com/en-us/troubleshoot/windows-client/performance/event-id-41-restart" }
                };
            }
        }

        public static string StatusText(ReadStatus status)
        {
            switch (status)
            {
                case ReadStatus.Complete: return L.T("Core.050");
                case ReadStatus.AccessDenied: return L.T("Core.051");
                case ReadStatus.Unavailable: return L.T("Core.052");
                case ReadStatus.TimedOut: return L.T("Core.053");
                case ReadStatus.Partial: return L.T("Core.054");
                case ReadStatus.Cancelled: return L.T("Core.055");
                // Status values without a case, including future ones, fall back to a generic
                // text.
                default: return L.T("Core.056");
            }
        }

        public static string Compare(Snapshot before, Snapshot after, TrialOutcome result)
        {
            // The guards run in order, and the first failing guard returns its single message with
            // no counts. Snapshots must share game, symptom and a non-empty target session, must
            // not reuse a non-empty attempt id, and the after window must start strictly after the
            // before window ends.
            if (before == null || after == null) return L.T("Core.057");
            if (before.Game != after.Game || before.Symptom != after.Symptom)
                return L.T("Core.058");
            if (before.TargetSession == Guid.Empty || before.TargetSession != after.TargetSession)
                return L.T("Core.059");
            if (before.AttemptId != Guid.Empty && before.AttemptId == after.AttemptId)
                return L.T("Core.060");
            if (after.StartUtc <= before.EndUtc)
                return L.T("Core.061");
            // TrialOutcome must convert to 0–4; a larger value throws IndexOutOfRangeException.
            string tried = new[] { L.T("Core.062"), L.T("Core.063"), L.T("Core.064"), L.T("Core.065"), L.T("Core.066") }[(int)result];
            // Counts are marked as possibly incomplete unless both application logs were read in
            // full and neither hit its limit.
            bool complete = before.Application.Status == ReadStatus.Complete && after.Application.Status == ReadStatus.Complete
                && !before.Application.LimitReached && !after.Application.LimitReached;
            double beforeMinutes = (before.EndUtc - before.StartUtc).TotalMinutes;
            double afterMinutes = (after.EndUtc - after.StartUtc).TotalMinutes;
            var b = new StringBuilder();
            b.AppendLine(L.T("Core.067") + tried);
            b.AppendLine(L.T("Core.068"));
            // Raw event counts are printed next to each window's length, not as rates.
            b.AppendLine(L.T("Core.069") + before.Application.Events.Count + L.T("Core.070") + beforeMinutes.ToString("0.0", CultureInfo.InvariantCulture) + L.T("Core.071") + after.Application.Events.Count + L.T("Core.070") + afterMinutes.ToString("0.0", CultureInfo.InvariantCulture) + L.T("Core.072"));
            if (!complete) b.AppendLine(L.T("Core.073"));
            // A window length gap above 0.1 minutes adds a note; for example, 30.0 against 29.8
            // minutes differs by 0.2.
            if (Math.Abs(beforeMinutes - afterMinutes) > 0.1) b.AppendLine(L.T("Core.074"));
            b.AppendLine(L.T("Core.075"));
            return b.ToString();
        }

        public static string BuildReport(Snapshot current, Snapshot baseline, TrialOutcome outcome, IDictionary<string, StepState> states, bool includeActions = true, bool includeKnownModuleNames = false)
        {
            var b = new StringBuilder();
            b.AppendLine(L.T("Core.076") + Version + L.T("Core.077"));
            b.AppendLine(L.T("Core.078"));
            b.AppendLine(L.T("Core.079"));
            b.AppendLine(L.T("Core.080"));
            // A baseline counts only when it is non-null and a different object, so passing the
            // current snapshot twice reports it once under the single-capture heading.
            if (baseline != null && !ReferenceEquals(baseline, current))
            {
                AppendSnapshot(b, baseline, L.T("Core.081"), includeKnownModuleNames);
                b.AppendLine();
            }
            AppendSnapshot(b, current, baseline == null || ReferenceEquals(baseline, current) ? L.T("Core.082") : L.T("Core.083"), includeKnownModuleNames);
            if (baseline != null && !ReferenceEquals(baseline, current))
            {
                b.AppendLine(L.T("Core.084"));
                // Compare may return one of its refusal messages here instead of counts.
                b.AppendLine(Compare(baseline, current, outcome));
            }
            b.AppendLine(CrashDetails.PatternReport(current, baseline, includeKnownModuleNames));
            if (includeActions)
            {
                b.AppendLine(L.T("Core.085"));
                foreach (var step in Steps)
                {
                    // A step missing from states, or null states, shows as NotStarted.
                    StepState state; if (states == null || !states.TryGetValue(step.Id, out state)) state = StepState.NotStarted;
                    b.AppendLine(step.Title + ": " + StateText(state));
                }
                b.AppendLine(L.T("Core.086"));
                // Guides follow only the current snapshot's findings, with duplicate step ids
                // collapsed in Analyze order.
                foreach (var id in Analyze(current).Select(x => x.StepId).Distinct())
                {
                    var step = Steps.First(x => x.Id == id);
                    b.AppendLine(step.Title + "\n" + step.Instructions + L.T("Core.087") + step.Warning + L.T("Core.088") + L.LinkLabel(step.GuideUrl) + L.T("Core.089") + step.OfficialUrl + "\n");
                }
            }
            b.AppendLine(L.T("Core.090"));
            return b.ToString();
        }

        public static string StateText(StepState state)
        {
            switch (state)
            {
                case StepState.Checked: return L.T("Core.091");
                case StepState.Tried: return L.T("Core.092");
                case StepState.Skipped: return L.T("Core.093");
                // Any state other than Checked, Tried or Skipped reads as not started.
                default: return L.T("Core.094");
            }
        }

        private static void AppendSnapshot(StringBuilder b, Snapshot s, string title, bool includeKnownModuleNames)
        {
            // A null snapshot writes nothing at all, not even its heading.
            if (s == null) return;
            b.AppendLine("【" + title + L.T("Core.095"));
            b.AppendLine(CaptureWorkflow.Description(s));
            if (s.PriorRestartObserved)
                b.AppendLine(L.T("Core.096"));
            b.AppendLine(L.T("Core.097") + (s.EndUtc - s.StartUtc).TotalMinutes.ToString("0.0", CultureInfo.InvariantCulture) + L.T("Core.098"));
            var h = s.Hardware;
            b.AppendLine(L.T("Core.099") + NumericVersion(h.OsVersion) + " / " + StatusText(h.OsStatus));
            b.AppendLine(L.T("Core.100") + Vendor(h.CpuVendor) + L.T("Core.101") + Number(h.LogicalProcessors) + " / " + StatusText(h.CpuStatus));
            b.AppendLine(L.T("Core.102") + Number(h.TotalMemoryMiB) + L.T("Core.103") + Number(h.FreeMemoryMiB) + L.T("Core.104"));
            b.AppendLine("GPU: " + StatusText(h.GpuStatus));
            // At most eight GPUs and two disks are listed; the rest are left out of the text.
            foreach (var gpu in h.Gpus.Take(8)) b.AppendLine(L.T("Core.105") + Vendor(gpu.Vendor) + L.T("Core.106") + NumericVersion(gpu.DriverVersion));
            b.AppendLine(L.T("Core.107") + StatusText(h.DiskStatus));
            foreach (var disk in h.Disks.Take(2)) b.AppendLine("  " + (disk.IsSystem ? L.T("Core.108") : L.T("Core.109")) + L.T("Core.110") + Number(disk.FreeMiB) + L.T("Core.111") + Number(disk.TotalMiB) + " MiB");
            AppendLog(b, s.Application, "Application", s.EndUtc, includeKnownModuleNames);
            AppendLog(b, s.System, L.T("Core.112"), s.EndUtc, includeKnownModuleNames);
            b.AppendLine(L.T("Core.113"));
            // Analyze runs again here, so a baseline section shows its own findings, separate from
            // the guides BuildReport lists for the current snapshot.
            foreach (var f in Analyze(s)) b.AppendLine(L.T("Core.114") + f.Evidence + L.T("Core.115") + f.Candidate + L.T("Core.116") + f.Unknown + "\n");
        }

        private static string Number(long? n)
        {
            // Null and negative values both print the unknown placeholder.
            return n.HasValue && n.Value >= 0 ? n.Value.ToString(CultureInfo.InvariantCulture) : L.T("Core.001");
        }

        private static void AppendLog(StringBuilder b, LogFacts log, string label, DateTime end, bool knownNames)
        {
            // The header prints the examined and unsupported counters and whether the read limit
            // was hit.
            b.AppendLine(label + ": " + StatusText(log.Status) + L.T("Core.117") + log.Examined + L.T("Core.118") + log.Unsupported + L.T("Core.119") + (log.LimitReached ? L.T("Core.120") : L.T("Core.121")));
            foreach (var e in log.Events.Take(MaxEventsPerLog))
            {
                // Any kind other than crash, hang or display recovery is labelled Kernel-Power 41.
                string kind = e.Kind == EventKind.ApplicationCrash ? "Application Error 1000" : e.Kind == EventKind.ApplicationHang ? "Application Hang 1002" : e.Kind == EventKind.DisplayRecovery ? "Display 4101" : "Kernel-Power 41";
                string match = e.Match == MatchKind.ExactPath ? L.T("Core.122") : e.Match == MatchKind.NameOnly ? L.T("Core.123") : L.T("Core.124");
                string module = CrashDetails.ModuleText(e, knownNames);
                // Only exactly eight uppercase hex characters are printed; any other value,
                // including lowercase, shows the placeholder.
                string code = Regex.IsMatch(e.ExceptionCode ?? "", @"\A[A-F0-9]{8}\z") ? e.ExceptionCode : L.T("Core.001");
                // Age is measured in minutes back from the window end and clamped at zero, so an
                // event stamped after the end shows 0.0.
                b.AppendLine(L.T("Core.125") + Math.Max(0, (end - e.TimeUtc).TotalMinutes).ToString("0.0", CultureInfo.InvariantCulture) + L.T("Core.126") + kind + " / " + match + L.T("Core.127") + module + L.T("Core.128") + code);
                // Version and offset details exist only for crashes, so hang events get no second
                // line.
                if (e.Kind == EventKind.ApplicationCrash)
                    b.AppendLine(L.T("Core.129") + CrashDetails.VersionText(e.AppVersionParts) + L.T("Core.130") + CrashDetails.VersionText(e.ModuleVersionParts) + L.T("Core.131") + CrashDetails.OffsetText(e.FaultOffset));
            }
        }
    }
}
