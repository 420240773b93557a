/*
 * Declares the enumerations shared by the collectors: read and archive statuses, event, module and
 * trace kinds, and user-reported outcomes. None assigns explicit values, so each type's first
 * member is its zero value and the default for any field not yet assigned.
 */
namespace Welvinix.Diagnostics {
    public enum VerifyResult { NotDone, Unknown, NoFilesReacquired, FilesReacquired }
    public enum TrialOutcome { NotTested, Better, Same, Worse, Unsure }
    public enum SteamItemId { OpenSteamTool, CloudRedirect, Dwmapi, Xinput14, LocalDwmapi, ToolConfig }
    public enum StepState { NotStarted, Checked, Tried, Skipped }
    public enum ActionOutcome { Unrecorded, Resolved, Improved, Unchanged, Worse, NotTried, Unknown }
    public enum Answer { Unknown, No, Yes }
    /// <summary>
    /// Stays at NotRequested unless archive reading is requested. The crash-folder scan then starts
    /// it at NotFound and lowers it to Unavailable or Cancelled on failure.
    /// </summary>
    public enum ArchiveStatus { NotRequested, NotFound, Read, Rejected, Unavailable, Cancelled }
    public enum CaptureMode { InitialAttempt, InitialRecent, Retest, Refresh }
    public enum CaptureOrigin { Unknown, TimedAttempt, RecentWindow }
    public enum EventKind { ApplicationCrash, ApplicationHang, DisplayRecovery, UncleanRestart }
    public enum Frequency { Unknown, Always, Sometimes }
    public enum GameKind { General, Wilds }
    public enum GameScene { Unknown, Startup, Menu, Gameplay, Everywhere }
    public enum GameStore { Unknown, Steam, Other }
    public enum GameSymptom { Launch, Crash, BlackScreen, Freeze, LowFps, Stutter, Other }
    public enum GraphicsTrial { Unrecorded, NotTried, Better, Same, Worse, Unsure }
    public enum LaunchHistoryKind { Unknown, NoUsefulValue, TimestampValue, Invalid }
    public enum LaunchStage { ImmediateExit, CrashReporter, ShaderPreparation, GraphicsError, SecurityNotice, Other, UnhandledException }
    public enum MatchKind { ExactPath, NameOnly, SystemContext }
    public enum ModuleKind { Unknown, WindowsCore, Graphics, VisualCpp, Other, TargetExecutable, SteamOverlay }
    public enum ModuleLocation { Unknown, SteamRoot, WindowsSystem, Other }
    public enum ObservedChange { NotCompared, Changed, Same, Unknown }
    /// <summary>
    /// Only Accepted events are stored. Malformed and Unsupported both raise the log's unsupported
    /// count, which turns a finished read into Partial, while NotTarget is dropped without being
    /// counted.
    /// </summary>
    public enum ParseOutcome { Accepted, NotTarget, Unsupported, Malformed }
    public enum ProductMark { None, ReShade, ReFramework }
    public enum ReadStatus { NotRead, Complete, AccessDenied, Unavailable, TimedOut, Partial, Cancelled }
    public enum SteamObservation { Unknown, RootModuleObserved, KnownSystemOnly, KnownModulesNotListed }
    public enum TraceId { DirectInputProxy, DxgiProxy, D3d11Proxy, VersionProxy, ReShadeConfig, ReShadeShaders, ReFrameworkDirectory }
    public enum TraceState { Unknown, Absent, Present, Denied, Unsupported }
}
