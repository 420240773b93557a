/*
 * Plain data holders for three things: the user's answers about the launch failure, the facts read
 * from the game and the system, and one suggested plan step together with the reason it was
 * chosen.
 */
using System;
using System.Collections.Generic;

namespace Welvinix.Diagnostics
{
    public sealed class WildsAnswers { public LaunchStage Stage; public Answer WorkedBefore, DemoWorked, CaptureTools, Mods, TexturePack, WholePcIssue; public VerifyResult Verification; }
    public sealed class WildsFacts
    {
        public ReadStatus TraceStatus, HistoryStatus, FileStatus, CompatibilityStatus, CrashFolderStatus, InstalledRamStatus;
        public LaunchHistoryKind History;
        public readonly List<TraceFact> Traces=new List<TraceFact>();
        public bool GameCompatibility, SteamCompatibility, GameAdminFlag, CrashFolderPresent, CrashLimitReached;
        public int CrashFilesExamined, CrashFilesInWindow;
        /// <summary>
        /// Starts empty. GameVersionText needs exactly four parts, so an empty array is reported as
        /// unknown.
        /// </summary>
        public int[] GameVersionParts=new int[0];
        public long? InstalledRamMiB;
        public bool? Is64BitWindows;
    }
    public sealed class ActionPlanItem { public GuideStep Step; public string Reason; }
}
