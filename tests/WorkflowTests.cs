/*
 * Checks CaptureWorkflow.TryCommit, which decides whether a new capture is accepted in a given
 * mode and which baseline, outcome and step-record flag follow from it. It also checks CanRefresh,
 * and checks that Rules.Compare and ActionJournal compare two captures only when they are
 * distinct, non-overlapping attempts of one session. Each accepted transition's Current is fed
 * back as the previous capture of the next commit. On refusal the transition comes back null and
 * the capture keeps an empty attempt id, so a refused capture never looks committed.
 */
using System;
using System.Linq;
using Xunit;
using F = Welvinix.Diagnostics.Tests.CaptureFixtures;

namespace Welvinix.Diagnostics.Tests
{
    public class WorkflowTests
    {
        /// <summary>
        /// Leaves the attempt id unset, as a capture is before TryCommit stamps it.
        /// </summary>
        static Snapshot Cap(Guid session, DateTime start, DateTime end, params EventFact[] facts)
        {
            return F.Snap(session, start, end, GameKind.General, GameSymptom.Crash, facts);
        }

        /// <summary>
        /// Gives the capture a fresh attempt id, so it can serve as an already committed previous
        /// capture or baseline without going through TryCommit.
        /// </summary>
        static Snapshot Stamped(Guid session, DateTime start, DateTime end)
        {
            var s = Cap(session, start, end); s.AttemptId = Guid.NewGuid(); return s;
        }

        [Fact]
        public void FirstCaptureRefreshAndRetestChainAsTheFormCommitsThem()
        {
            var now = DateTime.UtcNow; var s = Guid.NewGuid(); CaptureTransition t;
            var first = Cap(s, now.AddMinutes(-20), now.AddMinutes(-15));
            // An initial attempt has no previous capture and no baseline. The caller's Better
            // outcome is reset to NotTested, and step records are not kept.
            Assert.True(CaptureWorkflow.TryCommit(first, null, null, s, false, CaptureMode.InitialAttempt, TrialOutcome.Better, out t));
            Assert.Same(first, t.Current);
            Assert.Null(t.Baseline);
            Assert.Equal(CaptureOrigin.TimedAttempt, first.Origin);
            Assert.NotEqual(Guid.Empty, first.AttemptId);
            Assert.Equal(TrialOutcome.NotTested, t.Outcome);
            Assert.False(t.PreserveStepRecords);

            var recent = Cap(s, now.AddMinutes(-10), now);
            // A recent-window initial capture gets the RecentWindow origin and an attempt id of
            // its own, separate from the timed attempt.
            Assert.True(CaptureWorkflow.TryCommit(recent, null, null, s, false, CaptureMode.InitialRecent, TrialOutcome.NotTested, out t));
            Assert.Equal(CaptureOrigin.RecentWindow, recent.Origin);
            Assert.NotEqual(first.AttemptId, recent.AttemptId);

            // A refresh rereads the same window: same start and attempt, counted, caller's baseline and outcome kept.
            var restart = F.Fact(F.Restart(now.AddMinutes(-12)), first.StartUtc, now);
            // The refreshed capture keeps first.StartUtc exactly. The next test shows that a start
            // one second later is refused for Refresh.
            var refreshed = Cap(s, first.StartUtc, now.AddMinutes(-10), restart);
            var older = Stamped(s, now.AddMinutes(-40), now.AddMinutes(-35));
            // Refresh is the only mode here that keeps the caller's baseline (older) and outcome
            // (Worse). It copies first's attempt id and origin and counts the refresh.
            Assert.True(CaptureWorkflow.TryCommit(refreshed, first, older, s, false, CaptureMode.Refresh, TrialOutcome.Worse, out t));
            Assert.Equal(first.AttemptId, refreshed.AttemptId);
            Assert.Equal(CaptureOrigin.TimedAttempt, refreshed.Origin);
            Assert.Equal(1, refreshed.RefreshCount);
            Assert.Same(older, t.Baseline);
            Assert.Equal(TrialOutcome.Worse, t.Outcome);
            Assert.True(t.PreserveStepRecords);

            // A retest compares against the previous capture, starts untested and inherits the earlier restart.
            var retest = Cap(s, now.AddMinutes(-5), now);
            // Retest ignores the caller's baseline older and takes the previous capture instead.
            // It resets the outcome to NotTested and the refresh count to 0, and keeps step
            // records.
            Assert.True(CaptureWorkflow.TryCommit(retest, refreshed, older, s, false, CaptureMode.Retest, TrialOutcome.Better, out t));
            Assert.Same(refreshed, t.Baseline);
            Assert.Equal(TrialOutcome.NotTested, t.Outcome);
            Assert.True(t.PreserveStepRecords);
            Assert.NotEqual(refreshed.AttemptId, retest.AttemptId);
            Assert.Equal(0, retest.RefreshCount);
            // The retest window holds no restart of its own, so this flag is carried over from the
            // restart event in refreshed.
            Assert.True(retest.PriorRestartObserved);
        }

        [Fact]
        public void TryCommitRefusesStaleCancelledOverlappingAndMisplacedCaptures()
        {
            var now = DateTime.UtcNow; var s = Guid.NewGuid(); CaptureTransition t;
            var prev = Cap(s, now.AddMinutes(-20), now.AddMinutes(-10));
            Assert.True(CaptureWorkflow.TryCommit(prev, null, null, s, false, CaptureMode.InitialAttempt, TrialOutcome.NotTested, out t));
            // Wraps TryCommit with no caller baseline, and on every refusal asserts that t is null
            // and the capture's attempt id is still empty.
            Func<Snapshot, Snapshot, bool, CaptureMode, bool> commit = (c, p, cancelled, mode) =>
            {
                bool ok = CaptureWorkflow.TryCommit(c, p, null, s, cancelled, mode, TrialOutcome.NotTested, out t);
                if (!ok) { Assert.Null(t); Assert.Equal(Guid.Empty, c.AttemptId); }
                return ok;
            };
            var late = now.AddMinutes(-5);
            // Refused in turn: another session, a cancelled capture, a start equal to the previous
            // end (overlap), a retest with no previous capture, and both initial modes while a
            // previous capture exists.
            Assert.False(commit(Cap(Guid.NewGuid(), late, now), prev, false, CaptureMode.Retest));
            Assert.False(commit(Cap(s, late, now), prev, true, CaptureMode.Retest));
            Assert.False(commit(Cap(s, prev.EndUtc, now), prev, false, CaptureMode.Retest));
            Assert.False(commit(Cap(s, late, now), null, false, CaptureMode.Retest));
            Assert.False(commit(Cap(s, late, now), prev, false, CaptureMode.InitialAttempt));
            Assert.False(commit(Cap(s, late, now), prev, false, CaptureMode.InitialRecent));
            // A previous capture from another session, or one with another symptom, also blocks a
            // retest.
            Assert.False(commit(Cap(s, late, now), Stamped(Guid.NewGuid(), prev.StartUtc, prev.EndUtc), false, CaptureMode.Retest));
            var otherSymptom = Stamped(s, prev.StartUtc, prev.EndUtc); otherSymptom.Symptom = GameSymptom.Freeze;
            Assert.False(commit(Cap(s, late, now), otherSymptom, false, CaptureMode.Retest));
            // Refresh needs the previous capture's exact start and a stamped previous capture. An
            // unstamped previous capture with the right start is refused too.
            Assert.False(commit(Cap(s, prev.StartUtc.AddSeconds(1), now), prev, false, CaptureMode.Refresh));
            Assert.False(commit(Cap(s, prev.StartUtc, now), Cap(s, prev.StartUtc, prev.EndUtc), false, CaptureMode.Refresh));
            // A window whose start is after its end is refused even when there is no previous
            // capture.
            Assert.False(commit(Cap(s, now, late), null, false, CaptureMode.InitialAttempt));
            // The same retest as the earlier cases, with none of their faults, commits.
            Assert.True(commit(Cap(s, late, now), prev, false, CaptureMode.Retest));
        }

        [Fact]
        public void RefreshIsAllowedOnlyWithinThirtyMinutesOfTheOriginalStart()
        {
            var now = DateTime.UtcNow; var s = Guid.NewGuid();
            var edge = Stamped(s, now.AddMinutes(-30), now.AddMinutes(-20));
            var stale = Stamped(s, now.AddMinutes(-30).AddSeconds(-1), now.AddMinutes(-20));
            // edge starts exactly 30 minutes before now and passes, while stale starts one second
            // earlier and fails, so 30:00 itself is still inside the limit.
            Assert.True(CaptureWorkflow.CanRefresh(edge, now));
            Assert.False(CaptureWorkflow.CanRefresh(stale, now));
            // A now before the capture's end, a now of Local kind and a null capture are each
            // refused, even though edge's start is in range.
            Assert.False(CaptureWorkflow.CanRefresh(edge, edge.EndUtc.AddSeconds(-1)));
            Assert.False(CaptureWorkflow.CanRefresh(edge, DateTime.SpecifyKind(now, DateTimeKind.Local)));
            Assert.False(CaptureWorkflow.CanRefresh(null, now));
            CaptureTransition t;
            // TryCommit applies the same 30-minute limit when the mode is Refresh.
            Assert.False(CaptureWorkflow.TryCommit(Cap(s, stale.StartUtc, now), stale, null, s, false, CaptureMode.Refresh, TrialOutcome.NotTested, out t));
            Assert.True(CaptureWorkflow.TryCommit(Cap(s, edge.StartUtc, now), edge, null, s, false, CaptureMode.Refresh, TrialOutcome.NotTested, out t));
        }

        [Fact]
        public void CompareRefusesCapturesThatAreNotTwoAttemptsOfOneSession()
        {
            L.SetLanguage("en");
            var now = DateTime.UtcNow; var s = Guid.NewGuid();
            var before = Stamped(s, now.AddMinutes(-20), now.AddMinutes(-15));
            var after = Stamped(s, now.AddMinutes(-10), now.AddMinutes(-5));
            // Copies after, including its attempt id, applies a single change and compares, so
            // each case differs from the valid pair in one field only.
            Func<Action<Snapshot>, string> with = change =>
            {
                var a = Cap(s, after.StartUtc, after.EndUtc); a.AttemptId = after.AttemptId; change(a);
                return Rules.Compare(before, a, TrialOutcome.Better);
            };
            // A valid pair with Better starts with the Core.067 and Core.063 texts. The cases
            // below each give a single refusal text instead.
            Assert.StartsWith(L.T("Core.067") + L.T("Core.063"), Rules.Compare(before, after, TrialOutcome.Better));
            // A null capture on either side gives Core.057.
            Assert.Equal(L.T("Core.057"), Rules.Compare(null, after, TrialOutcome.Better));
            Assert.Equal(L.T("Core.057"), Rules.Compare(before, null, TrialOutcome.Better));
            // A different symptom or game gives Core.058, a different session Core.059, the same
            // attempt id Core.060, and a start at before's end Core.061.
            Assert.Equal(L.T("Core.058"), with(a => a.Symptom = GameSymptom.Freeze));
            Assert.Equal(L.T("Core.058"), with(a => a.Game = GameKind.Wilds));
            Assert.Equal(L.T("Core.059"), with(a => a.TargetSession = Guid.NewGuid()));
            Assert.Equal(L.T("Core.060"), with(a => a.AttemptId = before.AttemptId));
            Assert.Equal(L.T("Core.061"), with(a => a.StartUtc = before.EndUtc));
            // Two captures that both have an empty session id are treated as different sessions,
            // not as a match.
            Assert.Equal(L.T("Core.059"), Rules.Compare(Cap(Guid.Empty, before.StartUtc, before.EndUtc), Cap(Guid.Empty, after.StartUtc, after.EndUtc), TrialOutcome.Better));
            // Captures never stamped with an attempt id are not taken for the same attempt.
            Assert.StartsWith(L.T("Core.067"), Rules.Compare(Cap(s, before.StartUtc, before.EndUtc), Cap(s, after.StartUtc, after.EndUtc), TrialOutcome.Better));
        }

        [Fact]
        public void RetestComparisonReportsEventCountsOfBothWindows()
        {
            L.SetLanguage("en");
            var now = DateTime.UtcNow; var s = Guid.NewGuid(); CaptureTransition t;
            Func<int, EventFact> crash = ago => F.Fact(F.Crash(now.AddMinutes(-ago)), now.AddHours(-1), now);
            // The baseline window runs 5 minutes with crashes at 19 and 17 minutes ago, and the
            // retest window runs 4 minutes with one crash 2 minutes ago. So the counts 2 and 1 sit
            // beside 5.0 and 4.0, the window lengths in minutes.
            Assert.True(CaptureWorkflow.TryCommit(Cap(s, now.AddMinutes(-20), now.AddMinutes(-15), crash(19), crash(17)), null, null, s, false, CaptureMode.InitialAttempt, TrialOutcome.NotTested, out t));
            Assert.True(CaptureWorkflow.TryCommit(Cap(s, now.AddMinutes(-4), now, crash(2)), t.Current, null, s, false, CaptureMode.Retest, TrialOutcome.NotTested, out t));
            // With Same as the outcome, the text starts with Core.064 where Better gave Core.063.
            var text = Rules.Compare(t.Baseline, t.Current, TrialOutcome.Same);
            Assert.StartsWith(L.T("Core.067") + L.T("Core.064"), text);
            Assert.Contains(L.T("Core.069") + 2 + L.T("Core.070") + "5.0" + L.T("Core.071") + 1 + L.T("Core.070") + "4.0" + L.T("Core.072"), text);
            Assert.DoesNotContain(L.T("Core.073"), text);
            Assert.Contains(L.T("Core.074"), text);
            // Core.073 appears only after LimitReached is set on the current capture's application
            // events.
            t.Current.Application.LimitReached = true;
            Assert.Contains(L.T("Core.073"), Rules.Compare(t.Baseline, t.Current, TrialOutcome.Same));
        }

        [Fact]
        public void JournalStoresSnapshotEvidenceOnlyForTwoAttemptsOfOneSession()
        {
            var now = DateTime.UtcNow; var s = Guid.NewGuid();
            var before = Stamped(s, now.AddMinutes(-20), now.AddMinutes(-15));
            // before has a module in the Steam root, complete GPU and compatibility reads, and a
            // fixed driver version. Each record below varies only the after capture.
            before.Steam.Modules.Add(new SteamModuleFact { Id = SteamItemId.Dwmapi, Location = ModuleLocation.SteamRoot });
            before.Hardware.GpuStatus = before.Wilds.CompatibilityStatus = ReadStatus.Complete;
            before.Hardware.Gpus.Add(new GpuFact { Vendor = "NVIDIA", DriverVersion = "31.0.15.3699" });
            // Builds a later attempt of the same session in which the Steam process was found but
            // no modules are listed, with the given driver version, compatibility status and admin
            // flag.
            Func<string, ReadStatus, bool, Snapshot> after = (driver, compat, admin) =>
            {
                var a = Stamped(s, now.AddMinutes(-10), now);
                a.Steam.ProcessStatus = ReadStatus.Complete; a.Steam.MatchingProcessFound = true;
                a.Hardware.GpuStatus = ReadStatus.Complete; a.Wilds.CompatibilityStatus = compat; a.Wilds.GameAdminFlag = admin;
                a.Hardware.Gpus.Add(new GpuFact { Vendor = "NVIDIA", DriverVersion = driver });
                return a;
            };
            var j = new ActionJournal();
            // The first record keeps the driver and admin flag the same, and the second changes
            // both. The third, with a Partial compatibility read and the driver text "beta", gives
            // Unknown for both.
            j.Record("files", StepState.Tried, ActionOutcome.Improved, before, after("31.0.15.3699", ReadStatus.Complete, false));
            j.Record("files", StepState.Tried, ActionOutcome.Worse, before, after("32.0.15.6094", ReadStatus.Complete, true));
            j.Record("files", StepState.Tried, ActionOutcome.Unchanged, before, after("beta", ReadStatus.Partial, true));
            var r = j.Records;
            Assert.All(r, x => Assert.True(x.SameSessionComparison));
            // before's root module and after's found process with no listed modules give these two
            // Steam observations.
            Assert.Equal(SteamObservation.RootModuleObserved, r[0].SteamBefore);
            Assert.Equal(SteamObservation.KnownModulesNotListed, r[0].SteamAfter);
            Assert.Equal(new[] { ObservedChange.Same, ObservedChange.Changed, ObservedChange.Unknown }, r.Select(x => x.DriverChange).ToArray());
            Assert.Equal(new[] { ObservedChange.Same, ObservedChange.Changed, ObservedChange.Unknown }, r.Select(x => x.AdminChange).ToArray());

            var sameAttempt = after("31.0.15.3699", ReadStatus.Complete, true); sameAttempt.AttemptId = before.AttemptId;
            var overlapping = after("31.0.15.3699", ReadStatus.Complete, true); overlapping.StartUtc = before.EndUtc;
            var otherSession = after("31.0.15.3699", ReadStatus.Complete, true); otherSession.TargetSession = Guid.NewGuid();
            // A record without captures, and records whose pair Compare would refuse (same
            // attempt, overlap, other session), get no comparison: default Steam observations and
            // NotCompared changes.
            j.Record("graphics", StepState.Checked, ActionOutcome.Unrecorded);
            j.Record("graphics", StepState.Tried, ActionOutcome.Improved, before, sameAttempt);
            j.Record("graphics", StepState.Tried, ActionOutcome.Improved, before, overlapping);
            j.Record("graphics", StepState.Tried, ActionOutcome.Improved, before, otherSession);
            Assert.All(r.Skip(3), x =>
            {
                Assert.False(x.SameSessionComparison);
                Assert.Equal(default(SteamObservation), x.SteamBefore);
                Assert.Equal(default(SteamObservation), x.SteamAfter);
                Assert.Equal(ObservedChange.NotCompared, x.DriverChange);
                Assert.Equal(ObservedChange.NotCompared, x.AdminChange);
            });
            // Sequence numbers run 1 to 7 across both steps in recording order, so they count per
            // journal, not per step.
            Assert.Equal(Enumerable.Range(1, 7), r.Select(x => x.Sequence));
        }
    }
}
