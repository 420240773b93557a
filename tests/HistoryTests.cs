/*
 * Checks ActionJournal, which binds to one executable, game kind and symptom, records step
 * outcomes, and round-trips through an XML byte encoding. Journal builds a bound Wilds journal
 * with three records, which the tests encode, decode, tamper with or extend. Decode, Record and
 * Bind throw FormatException on input they refuse. Record compares two snapshots only when both
 * belong to one capture session and are separate attempts.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace Welvinix.Diagnostics.Tests
{
    public class HistoryTests
    {
        const string Exe = @"C:\Games\MonsterHunterWilds.exe";

        static ActionJournal Journal()
        {
            // Bind comes first: Encode refuses an unbound journal, and Record checks ids against
            // the catalog Bind selects.
            var j = new ActionJournal();
            j.Bind(Exe, GameKind.Wilds, GameSymptom.Launch);
            j.Record("wilds-driver", StepState.Tried, ActionOutcome.Improved);
            j.Record("wilds-mods", StepState.Skipped, ActionOutcome.NotTried);
            j.Record("wilds-files", StepState.Checked, ActionOutcome.Unrecorded);
            return j;
        }


        static string Replace1(string s, string from, string to)
        {
            // Ordinal search; the assert names the missing pattern, so a row whose text the
            // encoding no longer contains fails with a clear message.
            int i = s.IndexOf(from, StringComparison.Ordinal);
            Assert.True(i >= 0, from);
            return s.Substring(0, i) + to + s.Substring(i + from.Length);
        }

        [Fact]
        public void EncodedHistoryDecodesAndMatchesOnlyItsInstall()
        {
            var j = Journal();
            // Restored marks a journal that came from Decode; the source journal keeps false.
            var back = ActionJournal.Decode(j.Encode());
            Assert.False(j.Restored);
            Assert.True(back.Restored);
            Assert.Equal(GameKind.Wilds, back.Game);
            Assert.Equal(GameSymptom.Launch, back.Symptom);
            // Each record's fields are joined, so one sequence compare checks them all.
            Assert.Equal(j.Records.Select(x => x.Sequence + x.ActionId + x.State + x.Outcome + x.SameSessionComparison),
                back.Records.Select(x => x.Sequence + x.ActionId + x.State + x.Outcome + x.SameSessionComparison));
            Assert.Equal(new[] { 1, 2, 3 }, back.Records.Select(x => x.Sequence));
            // The path compare ignores case; another drive, kind or symptom, or a UNC path with
            // the same tail, all fail to match.
            Assert.True(back.Matches(@"c:\games\monsterhunterwilds.exe", GameKind.Wilds, GameSymptom.Launch));
            Assert.False(back.Matches(@"D:\Games\MonsterHunterWilds.exe", GameKind.Wilds, GameSymptom.Launch));
            Assert.False(back.Matches(Exe, GameKind.General, GameSymptom.Launch));
            Assert.False(back.Matches(Exe, GameKind.Wilds, GameSymptom.Crash));
            Assert.False(back.Matches(@"\\server\Games\MonsterHunterWilds.exe", GameKind.Wilds, GameSymptom.Launch));
            // An unbound journal matches nothing.
            Assert.False(new ActionJournal().Matches(Exe, GameKind.Wilds, GameSymptom.Launch));
        }

        [Theory]
        [InlineData(" n=\"2\"", " n=\"3\"")]                 // sequence gap
        [InlineData("outcome=\"5\"", "outcome=\"2\"")]       // Skipped with a real result
        [InlineData("\"wilds-mods\"", "\"wilds-none\"")]     // unknown action
        [InlineData("\"wilds-mods\"", "\"files\"")]          // known action outside the bound catalog
        [InlineData("driver=\"0\"", "driver=\"1\"")]         // evidence without a comparison
        [InlineData("state=\"2\"", "state=\"02\"")]          // not a single digit
        [InlineData("schema=\"2\"", "schema=\"1\"")]
        [InlineData("compared=\"0\"", "compared=\"0\" x=\"1\"")]
        [InlineData("<welvinix-history", "<!--c--><welvinix-history")]
        public void DecodeRefusesTamperedHistory(string from, string to)
        {
            // The encoded bytes are UTF-8 XML, so each row edits one text fragment; the rows
            // without comments also refuse another schema number, an extra attribute and a comment
            // before the root.
            string xml = Encoding.UTF8.GetString(Journal().Encode());
            Assert.Throws<FormatException>(() => ActionJournal.Decode(Encoding.UTF8.GetBytes(Replace1(xml, from, to))));
        }

        [Theory]
        [InlineData(StepState.Tried, ActionOutcome.Unrecorded, true)]
        [InlineData(StepState.NotStarted, ActionOutcome.Unknown, true)]
        [InlineData(StepState.Skipped, ActionOutcome.NotTried, true)]
        [InlineData(StepState.Tried, ActionOutcome.NotTried, false)]
        [InlineData(StepState.Tried, ActionOutcome.Resolved, true)]
        [InlineData(StepState.Checked, ActionOutcome.Worse, false)]
        [InlineData(StepState.Skipped, ActionOutcome.Improved, false)]
        public void ConsistentPairsStateWithOutcome(StepState state, ActionOutcome outcome, bool ok)
        {
            // Tried takes a real result or Unrecorded but not NotTried, Skipped needs NotTried,
            // and Checked refuses Worse.
            Assert.Equal(ok, ActionJournal.Consistent(state, outcome));
            var j = new ActionJournal();
            // The journal is unbound here, yet a consistent record is still accepted.
            if (ok) j.Record("wilds-driver", state, outcome);
            else Assert.Throws<FormatException>(() => j.Record("wilds-driver", state, outcome));
            // A refused record leaves the list empty.
            Assert.Equal(ok ? 1 : 0, j.Records.Count);
        }

        [Fact]
        public void RecordAndBindRefuseActionsOutsideTheCatalog()
        {
            var j = Journal();
            // Both refused records and the second Bind leave the three records untouched.
            Assert.Throws<FormatException>(() => j.Record("files", StepState.Tried, ActionOutcome.Resolved));
            Assert.Throws<FormatException>(() => j.Record("no-such-step", StepState.Tried, ActionOutcome.Resolved));
            Assert.Throws<FormatException>(() => j.Bind(Exe, GameKind.Wilds, GameSymptom.Launch));
            Assert.Equal(3, j.Records.Count);
            var general = new ActionJournal();
            // A General binding accepts files but refuses wilds-driver, so each kind has its own
            // catalog.
            general.Bind(@"C:\Games\Other.exe", GameKind.General, GameSymptom.Crash);
            Assert.Throws<FormatException>(() => general.Record("wilds-driver", StepState.Tried, ActionOutcome.Resolved));
            general.Record("files", StepState.Tried, ActionOutcome.Resolved);
            var early = new ActionJournal();
            // An unbound journal accepts a record but cannot be encoded, and binding it to Wilds
            // afterward throws.
            early.Record("files", StepState.Tried, ActionOutcome.Resolved);
            Assert.Throws<FormatException>(() => early.Encode());
            Assert.Throws<FormatException>(() => early.Bind(Exe, GameKind.Wilds, GameSymptom.Launch));
            // Binding Wilds to an executable with another file name throws.
            Assert.Throws<FormatException>(() => new ActionJournal().Bind(@"C:\Games\Other.exe", GameKind.Wilds, GameSymptom.Launch));
        }

        [Fact]
        public void RecordKeepsLatestSixtyFourRenumbered()
        {
            var j = Journal();
            // Three records plus MaxRecords - 2 make one more than MaxRecords, so the oldest,
            // wilds-driver, is dropped and the rest are renumbered from 1.
            for (int i = 0; i < ActionJournal.MaxRecords - 2; i++) j.Record(i % 2 == 0 ? "wilds-stop" : "wilds-records", StepState.Checked, ActionOutcome.Unrecorded);
            Assert.Equal(ActionJournal.MaxRecords, j.Records.Count);
            Assert.Equal(Enumerable.Range(1, ActionJournal.MaxRecords), j.Records.Select(x => x.Sequence));
            Assert.Equal(new[] { "wilds-mods", "wilds-files", "wilds-stop" }, j.Records.Take(3).Select(x => x.ActionId));
            // A full journal still decodes.
            Assert.Equal(ActionJournal.MaxRecords, ActionJournal.Decode(j.Encode()).Records.Count);
        }

        [Fact]
        public void RecordComparesOnlyAttemptsOfOneSession()
        {
            DateTime now = DateTime.UtcNow; Guid session = Guid.NewGuid();
            Func<int, bool, Snapshot> snap = (minutes, admin) =>
            {
                // Both snapshots share the session, each gets its own AttemptId and complete admin
                // and GPU reads, and they are five minutes apart.
                var s = new Snapshot { Game = GameKind.Wilds, Symptom = GameSymptom.Launch, TargetSession = session, StartUtc = now.AddMinutes(minutes), EndUtc = now.AddMinutes(minutes + 1) };
                s.AttemptId = Guid.NewGuid(); s.Wilds.CompatibilityStatus = ReadStatus.Complete; s.Wilds.GameAdminFlag = admin;
                s.Hardware.GpuStatus = ReadStatus.Complete; s.Hardware.Gpus.Add(new GpuFact { Vendor = "NVIDIA", DriverVersion = "31.0.15.5222" });
                return s;
            };
            Snapshot before = snap(-10, true), after = snap(-5, false);
            // Only after sees a root module, so SteamBefore stays Unknown.
            after.Steam.Modules.Add(new SteamModuleFact { Location = ModuleLocation.SteamRoot });
            var j = Journal();
            j.Record("wilds-admin-flag", StepState.Tried, ActionOutcome.Resolved, before, after);
            // Comparison results survive Encode and Decode.
            var r = ActionJournal.Decode(j.Encode()).Latest("wilds-admin-flag");
            Assert.True(r.SameSessionComparison);
            Assert.Equal(ObservedChange.Changed, r.AdminChange);
            Assert.Equal(ObservedChange.Same, r.DriverChange);
            Assert.Equal(SteamObservation.Unknown, r.SteamBefore);
            Assert.Equal(SteamObservation.RootModuleObserved, r.SteamAfter);
            // after is reused, so its new driver version differs from before's and DriverChange
            // becomes Changed.
            after.Hardware.Gpus[0].DriverVersion = "32.0.15.6094";
            j.Record("wilds-driver", StepState.Tried, ActionOutcome.Improved, before, after);
            Assert.Equal(ObservedChange.Changed, j.Latest("wilds-driver").DriverChange);
            // A different session, or the same AttemptId on both sides, turns off the comparison:
            // admin change is NotCompared and Steam stays Unknown.
            after.TargetSession = Guid.NewGuid();
            j.Record("wilds-mods", StepState.Tried, ActionOutcome.Unchanged, before, after);
            after.TargetSession = session; after.AttemptId = before.AttemptId;
            j.Record("wilds-capture", StepState.Tried, ActionOutcome.Unchanged, before, after);
            foreach (var x in new[] { j.Latest("wilds-mods"), j.Latest("wilds-capture") })
                Assert.True(!x.SameSessionComparison && x.AdminChange == ObservedChange.NotCompared && x.SteamAfter == SteamObservation.Unknown);
        }
    }
}
