/*
 * Plain data holders for a diagnostic capture: event-log and hardware facts, the Snapshot that
 * groups them with Steam, game and archive facts, and finding and guide-step records.
 */
using System;
using System.Collections.Generic;

namespace Welvinix.Diagnostics {
public sealed class EventFact {
 public EventKind Kind;
 public MatchKind Match;
 public ModuleKind Module;
 public DateTime TimeUtc;
 /// <summary>
 /// Text and array fields start empty rather than null, and ModuleTargetMatch starts at NameOnly.
 /// </summary>
 public string LocalModuleName="";
 internal string ModuleIdentityToken="";
 public bool ModuleNameUnavailable;
 public MatchKind ModuleTargetMatch=MatchKind.NameOnly;
 public int[] AppVersionParts=new int[0],ModuleVersionParts=new int[0];
 public ulong? FaultOffset;public string ExceptionCode="";
}
/// <summary>
/// Events is read-only and created with the object, so it is never null.
/// </summary>
public sealed class LogFacts { public ReadStatus Status; public int Examined,Unsupported; public bool LimitReached; public readonly List<EventFact> Events=new List<EventFact>(); }
public sealed class GpuFact { public string Vendor; public string DriverVersion; }
public sealed class DiskFact { public bool IsSystem; public long? FreeMiB,TotalMiB; }
public sealed class HardwareFacts {
 /// <summary>
 /// Each status covers its group of fields; ActionJournal.Record compares GPU data only when
 /// GpuStatus is Complete on both sides.
 /// </summary>
 public ReadStatus OsStatus,CpuStatus,GpuStatus,DiskStatus;
 public string OsVersion,CpuVendor,LocalCpuName;
 public int? LogicalProcessors;
 public long? TotalMemoryMiB,FreeMemoryMiB;
 public readonly List<GpuFact> Gpus=new List<GpuFact>();
 public readonly List<DiskFact> Disks=new List<DiskFact>();
 public readonly List<string> LocalGpuNames=new List<string>();
}
public sealed class Snapshot {
 public GameKind Game;public GameSymptom Symptom;
 public DateTime StartUtc,EndUtc,CollectedUtc;
 public Guid TargetSession;
 /// <summary>
 /// Set by CaptureWorkflow.TryCommit, kept on a refresh and newly generated otherwise;
 /// ActionJournal.Record uses it to tell attempts apart.
 /// </summary>
 internal Guid AttemptId;
 public CaptureOrigin Origin;
 public int RefreshCount;
 public bool PriorRestartObserved;
 public CrashArchiveFacts Archive=new CrashArchiveFacts();
 /// <summary>
 /// These fact objects are created with the snapshot and cannot be replaced, while Archive is a
 /// settable field.
 /// </summary>
 public readonly SteamFacts Steam=new SteamFacts();public readonly WildsFacts Wilds=new WildsFacts();public readonly HardwareFacts Hardware=new HardwareFacts();
 public readonly LogFacts Application=new LogFacts(),System=new LogFacts();
}
public sealed class Finding { public string Evidence,Candidate,Unknown,StepId; }
public sealed class GuideStep {
 public string Id,Title,Instructions,Warning;
 string guideUrl,officialUrl;
 /// <summary>
 /// The raw value is stored, and each read passes it through L.GuideUrl or L.OfficialUrl.
 /// </summary>
 public string GuideUrl{get{return L.GuideUrl(guideUrl);}set{guideUrl=value;}}
 public string OfficialUrl{get{return L.OfficialUrl(officialUrl);}set{officialUrl=value;}}
}
}
