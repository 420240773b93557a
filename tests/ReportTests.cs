/*
 * Checks the text reports built from captures: the step list and retest comparison from
 * Rules.BuildReport, the per-step summaries from GameProfile and WildsProfile, and crash grouping
 * and signature checks in CrashDetails. Each test sets English first, because the expected strings
 * are built from the same text lookups the reports use. Where a baseline is needed, captures are
 * committed through CaptureWorkflow.TryCommit, so the report is given the baseline and current
 * capture from the returned transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using F = Welvinix.Diagnostics.Tests.CaptureFixtures;

namespace Welvinix.Diagnostics.Tests
{
    public class ReportTests
    {
        /// <summary>Pattern lines start with "P01: ", "P02: "...; the explanatory text may name them too.</summary>
        static int Patterns(string report) { return System.Text.RegularExpressions.Regex.Matches(report, @"^P\d\d: ", System.Text.RegularExpressions.RegexOptions.Multiline).Count; }

        [Fact]
        public void BuildReportShowsStepStatesFindingsAndTheRetestComparison()
        {
            L.SetLanguage("en");
            var now = DateTime.UtcNow; var s = Guid.NewGuid(); CaptureTransition t;
            var crash = F.Fact(F.Crash(now.AddMinutes(-2)), now.AddHours(-1), now);
            Assert.True(CaptureWorkflow.TryCommit(F.Snap(s, now.AddMinutes(-20), now.AddMinutes(-15)), null, null, s, false, CaptureMode.InitialAttempt, TrialOutcome.NotTested, out t));
            // The retest passes t.Current as the previous capture, so the new transition holds the
            // crash-free first window as baseline and the crash window as current.
            Assert.True(CaptureWorkflow.TryCommit(F.Snap(s, now.AddMinutes(-5), now, GameKind.General, GameSymptom.Crash, crash), t.Current, null, s, false, CaptureMode.Retest, TrialOutcome.NotTested, out t));
            var states = new Dictionary<string, StepState> { { "graphics", StepState.Tried } };
            var steps = Rules.Steps.ToDictionary(x => x.Id);
            // Only graphics has a recorded state, so every other step, files included, is expected
            // to show NotStarted. Only the tried step's instructions are expected to appear.
            var report = Rules.BuildReport(t.Current, t.Baseline, TrialOutcome.Better, states);
            Assert.Contains(steps["graphics"].Title + ": " + Rules.StateText(StepState.Tried), report);
            Assert.Contains(steps["files"].Title + ": " + Rules.StateText(StepState.NotStarted), report);
            Assert.Contains(steps["graphics"].Instructions, report);
            Assert.DoesNotContain(steps["memory"].Instructions, report);
            // Passing false leaves the step list out, and passing the current capture as its own
            // baseline leaves out the comparison text that starts with Core.084.
            Assert.Contains(Rules.Compare(t.Baseline, t.Current, TrialOutcome.Better), report);
            // The export form leaves the step list out; the same object as baseline means no comparison.
            Assert.DoesNotContain(steps["graphics"].Title + ": ", Rules.BuildReport(t.Current, t.Baseline, TrialOutcome.Better, states, false));
            Assert.DoesNotContain(L.T("Core.084"), Rules.BuildReport(t.Current, t.Current, TrialOutcome.Better, states));
            // WMI gives AMD processors as "AuthenticAMD"; AMD stays a whole word elsewhere.
            Assert.Equal(new[] { "AMD", "other" }, new[] { "AuthenticAMD", "LAMDA" }.Select(Rules.VendorCode));
        }

        [Fact]
        public void SummariesListEveryPlannedStepWithItsState()
        {
            L.SetLanguage("en");
            var end = DateTime.UtcNow; var start = end.AddMinutes(-10);
            var s = F.Snap(Guid.NewGuid(), start, end, GameKind.General, GameSymptom.BlackScreen, F.Fact(F.Crash(end.AddMinutes(-3)), start, end));
            var a = new GameAnswers { Symptom = GameSymptom.BlackScreen, Store = GameStore.Steam };
            var states = new Dictionary<string, StepState> { { "graphics", StepState.Tried }, { "memory", StepState.Skipped } };
            // memory is marked Skipped in the states, yet the check below finds no line with the
            // Skipped label in this summary.
            var text = GameProfile.Summary(s, a, states);
            var plan = GameProfile.Plan(s, a);
            // A black-screen answer with a Steam store is expected to plan five steps. Each shows
            // as "[state] title", the GameProfile.089 separator and its reason, with every step
            // other than graphics shown as NotStarted.
            Assert.Equal(5, plan.Count);
            foreach (var item in plan)
                Assert.Contains("[" + Rules.StateText(item.Step.Id == "graphics" ? StepState.Tried : StepState.NotStarted) + "] " + item.Step.Title + L.T("GameProfile.089") + item.Reason, text);
            Assert.DoesNotContain("[" + Rules.StateText(StepState.Skipped) + "] ", text);

            var w = F.Snap(Guid.NewGuid(), start, end, GameKind.Wilds, GameSymptom.Launch);
            var wa = new GameAnswers { Symptom = GameSymptom.Launch, Shared = new WildsAnswers { WholePcIssue = Answer.Yes } };
            var wstates = new Dictionary<string, StepState> { { "wilds-stop", StepState.Checked } };
            var wtext = GameProfile.Summary(w, wa, wstates);
            var ws = WildsProfile.Steps.ToDictionary(x => x.Id);
            // For a Wilds launch problem, the general summary is expected to end with the Wilds
            // summary built from the shared answers.
            Assert.EndsWith(WildsProfile.Summary(w, wa.Shared, wstates), wtext);
            // Wilds steps are numbered in plan order, each with its state and its own reason text.
            // wilds-driver is expected to be left out of this plan, and the GameProfile.081 text
            // is absent.
            Assert.Contains("1. " + ws["wilds-stop"].Title + " [" + Rules.StateText(StepState.Checked) + L.T("WildsCore.088") + L.T("WildsCore.041"), wtext);
            Assert.Contains("2. " + ws["wilds-records"].Title + " [" + Rules.StateText(StepState.NotStarted) + L.T("WildsCore.088") + L.T("WildsCore.042"), wtext);
            Assert.DoesNotContain(ws["wilds-driver"].Title, wtext);
            Assert.DoesNotContain(L.T("GameProfile.081"), wtext);
        }

        [Fact]
        public void PatternReportGroupsCrashesWithTheSameSignature()
        {
            L.SetLanguage("en");
            var end = DateTime.UtcNow; var start = end.AddMinutes(-10); var session = Guid.NewGuid();
            // Each crash differs only in how many minutes before end it happened and in its offset
            // text.
            Func<int, string, EventFact> crash = (ago, offset) => F.Fact(F.Crash(end.AddMinutes(-ago), offset: offset), end.AddHours(-1), end);
            // "0x1A" and "1a" are expected to form one pattern with a count of 2, so the offset
            // compares equal with or without the prefix and in either case.
            var s = F.Snap(session, start, end, GameKind.General, GameSymptom.Crash, crash(8, "0x1A"), crash(6, "1a"));
            var one = CrashDetails.PatternReport(s, null);
            Assert.Equal(1, Patterns(one));
            Assert.Contains(L.T("CrashDetails.020") + 2 + L.T("CrashDetails.019"), one);
            // A third crash with offset "0x2B" adds a second pattern line, and the count of 1
            // checked below belongs to that new pattern.
            s.Application.Events.Add(crash(4, "0x2B"));
            var two = CrashDetails.PatternReport(s, null);
            Assert.Equal(2, Patterns(two));
            Assert.Contains(L.T("CrashDetails.020") + 1 + L.T("CrashDetails.019"), two);
            // An earlier attempt of the same session is counted per side under the shared pattern number.
            var before = F.Snap(session, end.AddMinutes(-30), end.AddMinutes(-20), GameKind.General, GameSymptom.Crash, crash(25, "0x1a"));
            // The earlier capture's "0x1a" crash joins the first pattern, so that line shows 1
            // before and 2 now. No third pattern line is added.
            var compared = CrashDetails.PatternReport(s, before);
            Assert.Contains(L.T("CrashDetails.017") + 1 + L.T("CrashDetails.018") + 2 + L.T("CrashDetails.019"), compared);
            Assert.Equal(2, Patterns(compared));
        }

        [Fact]
        public void CompleteSignatureNeedsAnExactPathMatchAndEveryField()
        {
            L.SetLanguage("en");
            var end = DateTime.UtcNow; var start = end.AddMinutes(-10); var t = end.AddMinutes(-3);
            Func<string, EventFact> parse = xml => F.Fact(xml, start, end);
            // A default crash gives a complete signature. Each case after it spoils one part: null
            // as the second argument gives a NameOnly match, and a bad code, a bad offset or an
            // unknown module each fail.
            Assert.True(CrashDetails.CompleteSignature(parse(F.Crash(t))));
            var named = parse(F.Crash(t, null));
            Assert.Equal(MatchKind.NameOnly, named.Match);
            Assert.False(CrashDetails.CompleteSignature(named));
            Assert.False(CrashDetails.CompleteSignature(parse(F.Crash(t, code: "boom"))));
            Assert.False(CrashDetails.CompleteSignature(parse(F.Crash(t, offset: "zz"))));
            Assert.False(CrashDetails.CompleteSignature(parse(F.Crash(t, module: "unknown"))));
            // A capture whose only crash is NameOnly gets no pattern lines. Instead it shows the
            // CrashDetails.012 text and a count of 1 between the CrashDetails.022 and 023 texts.
            var report = CrashDetails.PatternReport(F.Snap(Guid.NewGuid(), start, end, GameKind.General, GameSymptom.Crash, named), null);
            Assert.Equal(0, Patterns(report));
            Assert.Contains(L.T("CrashDetails.012"), report);
            Assert.Contains(L.T("CrashDetails.022") + 1 + L.T("CrashDetails.023"), report);
        }
    }
}
