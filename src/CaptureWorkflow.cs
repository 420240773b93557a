/*
 * Decides whether a newly captured snapshot may follow the current one and, if so, stamps it with
 * attempt, origin and refresh data and returns the baseline and outcome the caller should keep.
 * The capture mode picks the rule: a refresh extends the previous attempt within a 30-minute
 * window, a retest must start after the previous capture ends, and the initial modes require no
 * previous capture.
 */
using System;
using System.Linq;

namespace Welvinix.Diagnostics {
public sealed class CaptureTransition { public Snapshot Current,Baseline; public TrialOutcome Outcome; public bool PreserveStepRecords; }
public static class CaptureWorkflow {
 public const int MaxRefreshMinutes=30;
 public static string RefreshButtonText{get{return L.T("CaptureWorkflow.001");}}
 public static string FinishButtonText{get{return L.T("CaptureWorkflow.002");}}
 public static string MissingRecordHint{get{return L.T("CaptureWorkflow.003");}}
 /// <summary>
 /// Needs a UTC time no earlier than the previous end and at most 30 minutes after the previous
 /// start; a capture started at 10:00 can be refreshed until 10:30.
 /// </summary>
 public static bool CanRefresh(Snapshot previous,DateTime now){return previous!=null&&now.Kind==DateTimeKind.Utc&&now>=previous.EndUtc&&Rules.ValidWindow(previous.StartUtc,now,now)&&now-previous.StartUtc<=TimeSpan.FromMinutes(MaxRefreshMinutes);}
 public static bool TryCommit(Snapshot captured,Snapshot previous,Snapshot baseline,Guid expectedTarget,bool cancelled,CaptureMode mode,TrialOutcome outcome,out CaptureTransition transition){
  transition=null;
  if(!WildsProfile.AcceptsCapture(captured,expectedTarget,cancelled)||!Rules.ValidWindow(captured.StartUtc,captured.EndUtc,captured.EndUtc))return false;
  if(previous!=null){if(previous.TargetSession!=expectedTarget||previous.Game!=captured.Game||previous.Symptom!=captured.Symptom)return false;}
  // A refresh must reuse the previous start time and an attempt id that was already assigned.
  if(mode==CaptureMode.Refresh){if(!CanRefresh(previous,captured.EndUtc)||captured.StartUtc!=previous.StartUtc||previous.AttemptId==Guid.Empty)return false;}
  else if(mode==CaptureMode.Retest){if(previous==null||captured.StartUtc<=previous.EndUtc)return false;}
  else if(mode!=CaptureMode.InitialAttempt&&mode!=CaptureMode.InitialRecent||previous!=null)return false;
  bool refresh=mode==CaptureMode.Refresh;
  // The captured snapshot is changed in place. RefreshCount stops at 999: a previous count of 2
  // gives 3, while 999 stays 999.
  captured.AttemptId=refresh?previous.AttemptId:Guid.NewGuid();captured.Origin=refresh?previous.Origin:(mode==CaptureMode.InitialRecent?CaptureOrigin.RecentWindow:CaptureOrigin.TimedAttempt);captured.RefreshCount=refresh?Math.Min(999,previous.RefreshCount+1):0;
  // Once an earlier capture saw an unclean restart, the flag carries forward to every later
  // capture.
  captured.PriorRestartObserved|=previous!=null&&(previous.PriorRestartObserved||previous.System.Events.Any(e=>e.Kind==EventKind.UncleanRestart));
  // A refresh keeps the caller's baseline and outcome. A retest uses the previous capture as its
  // baseline and starts with a not-tested outcome. Step records are kept for both.
  transition=new CaptureTransition{Current=captured,Baseline=refresh?baseline:(mode==CaptureMode.Retest?previous:null),Outcome=refresh?outcome:TrialOutcome.NotTested,PreserveStepRecords=refresh||mode==CaptureMode.Retest};return true;
 }
 public static string Description(Snapshot s){return L.T("CaptureWorkflow.007")+(s.Origin==CaptureOrigin.TimedAttempt?L.T("CaptureWorkflow.004"):s.Origin==CaptureOrigin.RecentWindow?L.T("CaptureWorkflow.005"):L.T("CaptureWorkflow.006"))+(s.RefreshCount>0?L.T("CaptureWorkflow.008")+Math.Min(999,s.RefreshCount).ToString()+L.T("CaptureWorkflow.009"):"");}
}
}
