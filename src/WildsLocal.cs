/*
 * Gathers game-specific local facts into a Snapshot: the executable's file version, and
 * compatibility-layer flags from the registry for the game and Steam executables. For the Wilds
 * profile it also runs optional trace checks and scans the game's CrashReport folder. Collect runs
 * these stages in order after a cancellation check and a path guard. Each stage records its own
 * ReadStatus instead of throwing, so a failure in one leaves the others intact. The crash scan
 * keeps the newest zip by write time and passes it to the archive reader only when archive reading
 * is requested.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace Welvinix.Diagnostics {
    internal static class WildsLocal {
        /// <summary>
        /// Cancellation and a rejected path both set all three Wilds statuses at once and return
        /// before any file or registry access. Is64BitWindows is assigned first, so it is filled
        /// even then.
        /// </summary>
        internal static void Collect(Snapshot s, string game, string steam, CancellationToken cancel, bool readTraces = false, bool readArchive = false, bool readSteam = false, bool wildsProfile = true) {
            s.Wilds.Is64BitWindows = Environment.Is64BitOperatingSystem;
            if (cancel.IsCancellationRequested) {
                s.Wilds.FileStatus = s.Wilds.CompatibilityStatus = s.Wilds.CrashFolderStatus = ReadStatus.Cancelled;
                return;
            }
            if (!LocalGuard.Allowed(game, false)) {
                s.Wilds.FileStatus = s.Wilds.CompatibilityStatus = s.Wilds.CrashFolderStatus = ReadStatus.Unavailable;
                if (readArchive) s.Archive.Status = ArchiveStatus.Unavailable;
                return;
            }

            try {
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(game);
                s.Wilds.GameVersionParts = string.IsNullOrEmpty(v.FileVersion) ? new int[0] : new[] { v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart };
                s.Wilds.FileStatus = ReadStatus.Complete;
            } catch (UnauthorizedAccessException) { s.Wilds.FileStatus = ReadStatus.AccessDenied; }
            catch { s.Wilds.FileStatus = ReadStatus.Unavailable; }

            ReadCompatibility(s.Wilds, game, steam);
            // Traces and crash metadata are read only when the Wilds profile is on and the profile
            // accepts the game path. Steam module context is built only when Steam reading is
            // requested; otherwise null is passed.
            if (wildsProfile && WildsProfile.IsTarget(game)) {
                if (readTraces) OptionalChecks.ReadGameTraces(s, game, cancel);
                ReadCrashMetadata(s, game, cancel, readArchive, readSteam ? SteamLocal.Context(steam) : null);
            }
        }

        /// <summary>
        /// Looks up the Layers value named by the full executable path in both the user and machine
        /// hives, in both 64-bit and 32-bit views. The flags are ORed, so a mark in any of the four
        /// places counts. Status starts as Partial when no Steam path is given. Each failing pass
        /// overwrites it, so the last failure decides, and a later success does not restore it.
        /// </summary>
        private static void ReadCompatibility(WildsFacts facts, string game, string steam) {
            facts.CompatibilityStatus = string.IsNullOrEmpty(steam) ? ReadStatus.Partial : ReadStatus.Complete;
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) {
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
                    try {
                        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey key = root.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers")) {
                            string g = key == null ? null : key.GetValue(game) as string;
                            facts.GameCompatibility |= WildsProfile.HasCompatibilityFlag(g);
                            facts.GameAdminFlag |= WildsProfile.HasAdminFlag(g);
                            if (!string.IsNullOrEmpty(steam)) facts.SteamCompatibility |= WildsProfile.HasCompatibilityFlag(key == null ? null : key.GetValue(steam) as string);
                        }
                    } catch (UnauthorizedAccessException) { facts.CompatibilityStatus = ReadStatus.AccessDenied; }
                    catch (SecurityException) { facts.CompatibilityStatus = ReadStatus.AccessDenied; }
                    catch { facts.CompatibilityStatus = ReadStatus.Partial; }
                }
            }
        }

        private static void ReadCrashMetadata(Snapshot s, string game, CancellationToken cancel, bool readArchive, SteamModuleContext context) {
            string folder = Path.Combine(Path.GetDirectoryName(game), "CrashReport");
            string newest = null;
            DateTime newestTime = DateTime.MinValue;
            if (readArchive) s.Archive.Status = ArchiveStatus.NotFound;
            try {
                FileAttributes folderAttributes;
                try { folderAttributes = File.GetAttributes(folder); }
                catch (DirectoryNotFoundException) { s.Wilds.CrashFolderStatus = ReadStatus.Complete; return; }
                catch (FileNotFoundException) { s.Wilds.CrashFolderStatus = ReadStatus.Complete; return; }
                // A reparse point or a non-directory is refused, so a linked CrashReport folder is
                // not enumerated.
                if ((folderAttributes & FileAttributes.ReparsePoint) != 0 || (folderAttributes & FileAttributes.Directory) == 0) {
                    s.Wilds.CrashFolderStatus = ReadStatus.Unavailable;
                    if (readArchive) s.Archive.Status = ArchiveStatus.Unavailable;
                    return;
                }
                s.Wilds.CrashFolderPresent = true;
                int examined = 0;
                foreach (string path in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)) {
                    if (cancel.IsCancellationRequested) { s.Wilds.CrashFolderStatus = ReadStatus.Cancelled; if (readArchive) s.Archive.Status = ArchiveStatus.Cancelled; return; }
                    // At most 64 entries of any type are examined. The 65th entry stops the loop
                    // with CrashLimitReached set and the status Partial.
                    if (examined++ >= 64) { s.Wilds.CrashLimitReached = true; s.Wilds.CrashFolderStatus = ReadStatus.Partial; break; }
                    if (!string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase)) continue;
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue;
                    s.Wilds.CrashFilesExamined++;
                    DateTime written = File.GetLastWriteTimeUtc(path);
                    if (written > newestTime) { newest = path; newestTime = written; }
                    if (written >= s.StartUtc && written <= s.EndUtc) s.Wilds.CrashFilesInWindow++;
                }
                if (!s.Wilds.CrashLimitReached) s.Wilds.CrashFolderStatus = ReadStatus.Complete;
                if (readArchive && newest != null) s.Archive = OptionalChecks.ReadArchive(newest, cancel, context);
            } catch (UnauthorizedAccessException) { s.Wilds.CrashFolderStatus = ReadStatus.AccessDenied; if (readArchive) s.Archive.Status = ArchiveStatus.Unavailable; }
            catch (SecurityException) { s.Wilds.CrashFolderStatus = ReadStatus.AccessDenied; if (readArchive) s.Archive.Status = ArchiveStatus.Unavailable; }
            catch { s.Wilds.CrashFolderStatus = ReadStatus.Unavailable; if (readArchive) s.Archive.Status = ArchiveStatus.Unavailable; }
        }
    }
}
