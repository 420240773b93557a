/*
 * Collects optional evidence about the game folder and crash archives, turning every read failure
 * into a status value instead of an exception. ReadGameTraces fills the snapshot's Wilds facts in
 * two passes. First it records one TraceFact for each known trace name beside the game executable,
 * lowering TraceStatus to Partial on any unclear entry. Then it classifies the Steam launch
 * history from the app manifest two folder levels above the game folder. ReadArchive copies a
 * crash archive into memory under a size cap and hands the bytes to CrashArchive.Read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Welvinix.Diagnostics
{
    internal static class OptionalChecks
    {
        /// <summary>
        /// TraceStatus starts Complete and is only lowered by a problem. A cancellation returns at
        /// once, before HistoryStatus and History are touched.
        /// </summary>
        internal static void ReadGameTraces(Snapshot s, string game, CancellationToken token)
        {
            var w = s.Wilds;
            w.TraceStatus = ReadStatus.Complete;
            // dir is the folder that holds the game executable, and every trace name is looked up
            // directly inside it.
            string dir = Path.GetDirectoryName(game);
            foreach (TraceDefinition d in TraceEvidence.KnownFiles)
            {
                if (token.IsCancellationRequested) { w.TraceStatus = ReadStatus.Cancelled; return; }
                // The fact is added before probing, so every definition reached has an entry even
                // when probing throws. Summary finds entries by Id.
                var fact = new TraceFact { Id = d.Id }; w.Traces.Add(fact);
                string path = Path.Combine(dir, d.Name);
                try
                {
                    // A missing file or folder is an ordinary Absent result and, unlike the
                    // failures handled below, does not lower TraceStatus.
                    FileAttributes attrs; try { attrs = File.GetAttributes(path); } catch (FileNotFoundException) { fact.State = TraceState.Absent; continue; } catch (DirectoryNotFoundException) { fact.State = TraceState.Absent; continue; }
                    // The inner != binds tighter than ||, so the second test reads "is a directory
                    // differs from the definition's Directory flag". Example: a folder named
                    // dxgi.dll gives true != false, so it is marked Unsupported. Reparse points
                    // are never followed.
                    if ((attrs & FileAttributes.ReparsePoint) != 0 || (attrs & FileAttributes.Directory) != 0 != d.Directory)
                    { fact.State = TraceState.Unsupported; w.TraceStatus = ReadStatus.Partial; continue; }
                    fact.State = TraceState.Present;
                    if (d.Dll)
                    {
                        // Version info is read only for DLLs that LocalGuard allows and that are
                        // at most 32 MiB (33,554,432 bytes). Otherwise the fact stays Present with
                        // no marker.
                        if (LocalGuard.Allowed(path,false) && new FileInfo(path).Length <= 32 * 1024 * 1024)
                        {
                            var v = FileVersionInfo.GetVersionInfo(path);
                            fact.Marker = TraceEvidence.ProductMarker(v.ProductName, v.FileDescription);
                        }
                    }
                }
                catch (UnauthorizedAccessException) { fact.State = TraceState.Denied; w.TraceStatus = ReadStatus.Partial; }
                catch { fact.State = TraceState.Unsupported; w.TraceStatus = ReadStatus.Partial; }
            }
            // Starts as Unavailable so that each early return below, taken when the folder layout
            // does not match, leaves history reported as unavailable.
            w.HistoryStatus = ReadStatus.Unavailable;
            try
            {
                // Expects dir to be ...\steamapps\common\<install folder> and walks up one level
                // at a time to reach the library's steamapps folder.
                string steamCommon=Path.GetDirectoryName(dir), steamApps=Path.GetDirectoryName(steamCommon);
                if (!string.Equals(Path.GetFileName(steamCommon), "common", StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(steamApps), "steamapps", StringComparison.OrdinalIgnoreCase)) return;
                // The manifest for the app id is read with a 128 KiB cap. A parse error in the
                // steps below lands in the catch-all and leaves the status Unavailable.
                string acf = LocalGuard.ReadSmall(Path.Combine(steamApps, "appmanifest_" + WildsProfile.AppId + ".acf"), 128 * 1024);
                // The manifest's installdir must name this same folder, so a manifest belonging to
                // a different install in the same library supplies no history.
                if (!string.Equals(SteamText.InstallDirectory(acf), Path.GetFileName(dir), StringComparison.OrdinalIgnoreCase)) return;
                w.History = TraceEvidence.LaunchHistory(acf, s.CollectedUtc); w.HistoryStatus = ReadStatus.Complete;
            }
            catch (UnauthorizedAccessException) { w.HistoryStatus = ReadStatus.AccessDenied; }
            catch { w.HistoryStatus = ReadStatus.Unavailable; }
        }
        internal static CrashArchiveFacts ReadArchive(string path, CancellationToken token, SteamModuleContext context=null)
        {
            // Any exception, including one from CrashArchive.Read, becomes an Unavailable result.
            try
            {
                if (!LocalGuard.Allowed(path,false)) return new CrashArchiveFacts{Status=ArchiveStatus.Unavailable};
                using (var source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
                using (var output=new MemoryStream())
                {
                    // Oversized files are rejected before copying. The per-chunk check below also
                    // caps what is actually read.
                    if (source.Length>CrashArchive.MaxZip) return new CrashArchiveFacts{Status=ArchiveStatus.Rejected};
                    byte[] buffer=new byte[8192];
                    // Copies in 8 KiB chunks so the cancellation token is checked between reads.
                    for (int n; (n=source.Read(buffer,0,buffer.Length))>0;)
                    {
                        if (token.IsCancellationRequested) return new CrashArchiveFacts{Status=ArchiveStatus.Cancelled};
                        if (output.Length+n>CrashArchive.MaxZip) return new CrashArchiveFacts{Status=ArchiveStatus.Rejected};
                        output.Write(buffer,0,n);
                    }
                    return CrashArchive.Read(output.ToArray(), context);
                }
            }
            catch { return new CrashArchiveFacts{Status=ArchiveStatus.Unavailable}; }
        }
    }
}
