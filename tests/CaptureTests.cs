/*
 * Checks how Windows event XML becomes facts, and how snapshots of those facts become ordered
 * repair plans. CaptureFixtures builds event XML by joining strings and runs it through
 * Rules.ParseEvent to get EventFact objects. It then packs the facts into completed Snapshot
 * objects, which GameProfile.Plan and WildsProfile.Plan consume. Tests compare plans by their step
 * ids and reason texts. Reason texts come from L.T, so each planning test sets the language first.
 * Most tests place their events inside a ten-minute window that ends at the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using F = Welvinix.Diagnostics.Tests.CaptureFixtures;

namespace Welvinix.Diagnostics.Tests
{
    /// <summary>Event XML and snapshots shared by CaptureTests, WorkflowTests and ReportTests.</summary>
    internal static class CaptureFixtures
    {
        /// <summary>
        /// Full path of the target executable; Fact and the parse test pass it to Rules.ParseEvent,
        /// and an event naming a different path is not the target.
        /// </summary>
        public const string Exe = @"C:\Games\MHWilds\MonsterHunterWilds.exe";

        /// <summary>Windows event XML shaped like EventRecord.ToXml; data holds Name, value pairs.</summary>
        public static string Xml(string provider, int id, string channel, DateTime time, params string[] data)
        {
            var d = "";
            // Data comes as flat Name, value pairs, so an odd count throws at data[i + 1]; values
            // are inserted without escaping, so callers pass only text free of XML markup
            // characters.
            for (int i = 0; i < data.Length; i += 2) d += "<Data Name='" + data[i] + "'>" + data[i + 1] + "</Data>";
            // The round-trip "o" format keeps the DateTime kind, so a UTC time is written with its
            // trailing Z marker.
            return "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='" + provider
                + "'/><EventID Qualifiers='0'>" + id + "</EventID><TimeCreated SystemTime='" + time.ToString("o")
                + "'/><Channel>" + channel + "</Channel></System><EventData>" + d + "</EventData></Event>";
        }

        /// <summary>Application Error 1000; a null appPath leaves only AppName (name-only match).</summary>
        public static string Crash(DateTime time, string appPath = Exe, string module = "nvwgf2umx.dll", string offset = "0x1a", string code = "c0000005")
        {
            // The defaults describe a graphics-module access violation at offset 0x1a; the
            // lowercase c0000005 lets the first test check that the parsed code comes back
            // uppercase.
            var d = new List<string> { "AppName", "MonsterHunterWilds.exe", "AppVersion", "1.0.2.0", "ModuleName", module, "ModuleVersion", "31.0.15.3699", "FaultingOffset", offset, "ExceptionCode", code };
            // AppPath is appended after the other fields, so a test that adds a second AppPath
            // through Replace produces a duplicate field.
            if (appPath != null) d.AddRange(new[] { "AppPath", appPath });
            return Xml("Application Error", 1000, "Application", time, d.ToArray());
        }

        /// <summary>
        /// Kernel-Power event 41 in the System channel, which ParseEvent turns into an
        /// UncleanRestart fact.
        /// </summary>
        public static string Restart(DateTime time) { return Xml("Microsoft-Windows-Kernel-Power", 41, "System", time, "BugcheckCode", "0"); }

        public static EventFact Fact(string xml, DateTime start, DateTime end)
        {
            EventFact f;
            // Asserting Accepted here makes a fixture that fails to parse fail at its source,
            // instead of handing a null fact to Snap.
            Assert.Equal(ParseOutcome.Accepted, Rules.ParseEvent(xml, Exe, start, end, out f));
            return f;
        }

        /// <summary>A completed capture; facts go to the System log for system kinds, else to Application.</summary>
        public static Snapshot Snap(Guid session, DateTime start, DateTime end, GameKind game = GameKind.General, GameSymptom symptom = GameSymptom.Crash, params EventFact[] facts)
        {
            var s = new Snapshot { Game = game, Symptom = symptom, TargetSession = session, StartUtc = start, EndUtc = end };
            s.Application.Status = s.System.Status = ReadStatus.Complete;
            // ParseEvent reads unclean restarts and display recoveries from the System channel, so
            // they are filed there; crashes and hangs go to Application.
            foreach (var f in facts)
                (f.Kind == EventKind.UncleanRestart || f.Kind == EventKind.DisplayRecovery ? s.System : s.Application).Events.Add(f);
            return s;
        }

        /// <summary>
        /// Plans are compared as ordered id arrays, so the tests check priority order as well as
        /// membership.
        /// </summary>
        public static string[] Ids(IEnumerable<ActionPlanItem> plan) { return plan.Select(x => x.Step.Id).ToArray(); }
    }

    public class CaptureTests
    {
        [Fact]
        public void TargetCrashFromTheLogBecomesAGeneralBlackScreenPlan()
        {
            // Reasons are compared with L.T texts, so the language is fixed before any plan is
            // built.
            L.SetLanguage("en");
            var end = DateTime.UtcNow; var start = end.AddMinutes(-10);
            // The crash is five minutes before end, inside the window, and carries the default
            // full path, so it parses as an ExactPath match.
            var crash = F.Fact(F.Crash(end.AddMinutes(-5)), start, end);
            Assert.Equal(MatchKind.ExactPath, crash.Match);
            Assert.Equal(ModuleKind.Graphics, crash.Module);
            Assert.Equal(0x1aUL, crash.FaultOffset);
            // The offset text 0x1a becomes the number 0x1a, and the code c0000005 is normalized to
            // uppercase.
            Assert.Equal("C0000005", crash.ExceptionCode);
            // A crash in the game's own exe whose module path is the placeholder "unknown" still matches by name.
            var self = F.Fact(F.Crash(end.AddMinutes(-5), module: "MonsterHunterWilds.exe").Replace("</EventData>", "<Data Name='ModulePath'>unknown</Data></EventData>"), start, end);
            // Module and ModuleTargetMatch are joined into one string, so a single failing assert
            // shows both values.
            Assert.Equal(ModuleKind.TargetExecutable + "/" + MatchKind.NameOnly, self.Module + "/" + self.ModuleTargetMatch);

            var s = F.Snap(Guid.NewGuid(), start, end, GameKind.General, GameSymptom.BlackScreen, crash);
            var plan = GameProfile.Plan(s, new GameAnswers { Symptom = GameSymptom.BlackScreen, Store = GameStore.Steam });
            // The symptom step comes first, then files (offered only for GameStore.Steam, as the
            // last assert shows), graphics, context, and records last.
            Assert.Equal(new[] { "game-black-screen", "files", "graphics", "game-context", "game-records" }, F.Ids(plan));
            // Log findings give their own reasons before the generic Steam-file and graphics ones.
            Assert.StartsWith(L.T("Core.006"), plan[1].Reason);
            Assert.StartsWith(L.T("Core.014"), plan[2].Reason);
            Assert.Equal(L.T("GameProfile.069"), plan[4].Reason);
            // Same session and window but no facts: the files and graphics steps remain, with the
            // fallback reasons GameProfile.066 and GameProfile.067.
            var empty = GameProfile.Plan(F.Snap(s.TargetSession, start, end, GameKind.General, GameSymptom.BlackScreen), new GameAnswers { Symptom = GameSymptom.BlackScreen, Store = GameStore.Steam });
            Assert.Equal(new[] { L.T("GameProfile.066"), L.T("GameProfile.067") }, empty.Skip(1).Take(2).Select(x => x.Reason));
            // Outside Steam no file check is offered.
            Assert.Equal(new[] { "game-black-screen", "graphics", "game-context", "game-records" },
                F.Ids(GameProfile.Plan(s, new GameAnswers { Symptom = GameSymptom.BlackScreen, Store = GameStore.Other })));
        }

        [Fact]
        public void ParseEventKeepsOnlyTargetEventsOfTheFourKindsInsideTheWindow()
        {
            var end = DateTime.UtcNow; var start = end.AddMinutes(-10); var t = end.AddMinutes(-5);
            // Returns Kind/Match for accepted events and the outcome name otherwise; the inner
            // assert ties a non-null fact to Accepted and to nothing else.
            Func<string, string> parse = xml =>
            {
                EventFact f; var outcome = Rules.ParseEvent(xml, F.Exe, start, end, out f);
                Assert.Equal(outcome == ParseOutcome.Accepted, f != null);
                return f == null ? outcome.ToString() : f.Kind + "/" + f.Match;
            };
            // A quoted, lowercase path with forward slashes still matches exactly, so the path
            // comparison ignores quotes, case and slash direction.
            Assert.Equal("ApplicationCrash/ExactPath", parse(F.Crash(t, "\"c:/games/mhwilds/monsterhunterwilds.exe\"")));
            Assert.Equal("ApplicationCrash/ExactPath", parse(F.Crash(end)));
            // The same file name in another folder is NotTarget: once a path is present, the name
            // alone does not match.
            Assert.Equal("NotTarget", parse(F.Crash(t, @"D:\Copy\MonsterHunterWilds.exe")));
            // An event exactly at end is accepted, while one second before start or after end
            // gives NotTarget, so the window is inclusive and out-of-window events get no outcome
            // of their own.
            Assert.Equal("NotTarget", parse(F.Crash(start.AddSeconds(-1))));
            Assert.Equal("NotTarget", parse(F.Crash(end.AddSeconds(1))));
            // With no path field only AppName is left, and the match drops to NameOnly.
            Assert.Equal("ApplicationCrash/NameOnly", parse(F.Crash(t, null)));
            // ExeFileName counts as the path when AppPath is absent, even though AppName names
            // another file.
            Assert.Equal("ApplicationCrash/ExactPath", parse(F.Xml("Application Error", 1000, "Application", t, "AppName", "x.exe", "ExeFileName", F.Exe)));
            Assert.Equal("NotTarget", parse(F.Xml("Application Error", 1000, "Application", t, "AppName", "Other.exe")));
            // An Application Error with no data fields cannot be judged and is Unsupported rather
            // than NotTarget.
            Assert.Equal("Unsupported", parse(F.Xml("Application Error", 1000, "Application", t)));
            // A second AppPath makes the event Unsupported instead of letting either value win.
            Assert.Equal("Unsupported", parse(F.Crash(t).Replace("</EventData>", "<Data Name='AppPath'>" + F.Exe + "</Data></EventData>")));
            Assert.Equal("ApplicationHang/ExactPath", parse(F.Xml("Application Hang", 1002, "Application", t, "AppPath", F.Exe)));
            // Restarts and display recoveries carry no target path and are tagged SystemContext.
            Assert.Equal("UncleanRestart/SystemContext", parse(F.Restart(t)));
            Assert.Equal("DisplayRecovery/SystemContext", parse(F.Xml("Display", 4101, "System", t)));
            // The same provider and id in the Application channel is Unsupported, so the channel
            // is part of the kind check.
            Assert.Equal("Unsupported", parse(F.Xml("Microsoft-Windows-Kernel-Power", 41, "Application", t)));
            // A provider outside the four known kinds is Unsupported even with a matching AppPath,
            // and so is a changed event namespace.
            Assert.Equal("Unsupported", parse(F.Xml("Other Source", 1000, "Application", t, "AppPath", F.Exe)));
            Assert.Equal("Unsupported", parse(F.Crash(t).Replace("events/event", "events/other")));
            // A DOCTYPE with an entity declaration is refused as Malformed, and so is a document
            // cut off after 40 characters.
            Assert.Equal("Malformed", parse("<!DOCTYPE Event [<!ENTITY x 'y'>]>" + F.Crash(t)));
            Assert.Equal("Malformed", parse(F.Crash(t).Substring(0, 40)));
        }

        [Fact]
        public void WildsPlanReturnsEarlyForWholePcProblemOrUncleanRestart()
        {
            L.SetLanguage("en");
            var end = DateTime.UtcNow; var start = end.AddMinutes(-10);
            // Every answer that could add a step is Yes; only WholePcIssue varies.
            Func<Answer, WildsAnswers> answers = pc => new WildsAnswers { CaptureTools = Answer.Yes, Mods = Answer.Yes, TexturePack = Answer.Yes, WholePcIssue = pc };
            var crashed = F.Snap(Guid.NewGuid(), start, end, GameKind.Wilds, GameSymptom.Launch, F.Fact(F.Crash(end.AddMinutes(-4)), start, end));
            var restarted = F.Snap(Guid.NewGuid(), start, end, GameKind.Wilds, GameSymptom.Launch, F.Fact(F.Restart(end.AddMinutes(-3)), start, end));
            var earlier = F.Snap(Guid.NewGuid(), start, end, GameKind.Wilds, GameSymptom.Launch);
            earlier.PriorRestartObserved = true;
            var stopOnly = new[] { "wilds-stop", "wilds-records" };
            // A crash plus a Yes to the whole-PC question stops the plan at the stop and records
            // steps, with reasons WildsCore.041 and WildsCore.042.
            var plan = WildsProfile.Plan(crashed, answers(Answer.Yes));
            Assert.Equal(stopOnly, F.Ids(plan));
            Assert.Equal(new[] { L.T("WildsCore.041"), L.T("WildsCore.042") }, plan.Select(x => x.Reason));
            // An unclean restart in the capture stops the plan even when the whole-PC answer is
            // No, and so does PriorRestartObserved on a snapshot with no events.
            Assert.Equal(stopOnly, F.Ids(WildsProfile.Plan(restarted, answers(Answer.No))));
            Assert.Equal(stopOnly, F.Ids(WildsProfile.Plan(earlier, answers(Answer.No))));
            // Control case: the same crash with No yields the full plan.
            Assert.Contains("wilds-capture", F.Ids(WildsProfile.Plan(crashed, answers(Answer.No))));
            // The general profile applies the same stop rule.
            restarted.Game = GameKind.General;
            Assert.Equal(new[] { "stop", "game-records" }, F.Ids(GameProfile.Plan(restarted, new GameAnswers { Symptom = GameSymptom.Crash })));
        }

        [Fact]
        public void WildsPlanFollowsPriorityOrderAndKeepsTheFirstReason()
        {
            L.SetLanguage("en");
            var end = DateTime.UtcNow; var start = end.AddMinutes(-10);
            // Every trigger is set at once: a crash, a present tool config file, a present DXGI
            // proxy trace, admin flag and compatibility mode on, 32-bit Windows, the security
            // notice stage and Yes answers, so the plan shows the full priority order.
            var s = F.Snap(Guid.NewGuid(), start, end, GameKind.Wilds, GameSymptom.Launch, F.Fact(F.Crash(end.AddMinutes(-4)), start, end));
            s.Steam.Files.Add(new SteamFileFact { Id = SteamItemId.ToolConfig, State = TraceState.Present });
            s.Wilds.Traces.Add(new TraceFact { Id = TraceId.DxgiProxy, State = TraceState.Present });
            s.Wilds.GameAdminFlag = s.Wilds.SteamCompatibility = true;
            s.Wilds.Is64BitWindows = false;
            var a = new WildsAnswers { Stage = LaunchStage.SecurityNotice, CaptureTools = Answer.Yes, Mods = Answer.Yes, TexturePack = Answer.Yes };
            var plan = WildsProfile.Plan(s, a);
            Assert.Equal(new[] { "wilds-steam-client-review", "wilds-security", "wilds-admin-flag", "wilds-compatibility", "wilds-capture", "wilds-traces",
                "wilds-mods", "wilds-requirements", "wilds-files", "wilds-textures", "wilds-driver", "wilds-records" }, F.Ids(plan));
            // Single also asserts that each id appears only once in the plan.
            Func<string, string> reason = id => plan.Single(x => x.Step.Id == id).Reason;
            // Steps with several matching findings must show the reasons listed here.
            Assert.Equal(L.T("WildsCore.044"), reason("wilds-steam-client-review"));
            Assert.Equal(L.T("WildsCore.050"), reason("wilds-mods"));
            Assert.Equal(L.T("WildsCore.053"), reason("wilds-textures"));
            Assert.Equal(L.T("WildsCore.054"), reason("wilds-driver"));
            // GameProfile hands a Wilds launch to the Wilds plan unchanged; other Wilds symptoms stay general.
            var general = GameProfile.Plan(s, new GameAnswers { Symptom = GameSymptom.Launch, Store = GameStore.Steam, Shared = a });
            // Id and reason are joined per step, so order and text must both equal the Wilds plan.
            Assert.Equal(plan.Select(x => x.Step.Id + x.Reason), general.Select(x => x.Step.Id + x.Reason));
            // With a Crash symptom the Wilds snapshot follows the general rules and no wilds- step
            // appears.
            Assert.DoesNotContain(GameProfile.Plan(s, new GameAnswers { Symptom = GameSymptom.Crash, Shared = a }), x => x.Step.Id.StartsWith("wilds-"));

            // Unanswered texture and mod questions come late; the mod step only while traces were not fully read.
            var quiet = F.Snap(Guid.NewGuid(), start, end, GameKind.Wilds, GameSymptom.Launch);
            quiet.Wilds.TraceStatus = ReadStatus.Partial;
            // With nothing found and nothing answered, only the late steps remain.
            var open = WildsProfile.Plan(quiet, new WildsAnswers());
            Assert.Equal(new[] { "wilds-files", "wilds-textures", "wilds-mods", "wilds-driver", "wilds-records" }, F.Ids(open));
            Assert.Equal(new[] { L.T("WildsCore.052"), L.T("WildsCore.055"), L.T("WildsCore.056"), L.T("WildsCore.057"), L.T("WildsCore.058") }, open.Select(x => x.Reason));
            // With traces fully read the mod step goes away; verification with nothing reacquired
            // and no texture pack remove the files and textures steps, leaving driver and records.
            quiet.Wilds.TraceStatus = ReadStatus.Complete;
            Assert.Equal(new[] { "wilds-driver", "wilds-records" }, F.Ids(WildsProfile.Plan(quiet, new WildsAnswers { Verification = VerifyResult.NoFilesReacquired, TexturePack = Answer.No })));
        }
    }
}
