/*
 * Finds installs of one Steam game on local fixed drives. It gathers candidate Steam roots from
 * the current user's registry value and the Program Files folders, reads each root's
 * libraryfolders.vdf for more libraries, then reads each library's app manifest for the install
 * directory. Every path goes through LocalGuard.Allowed before use, and file text is read only
 * through ReadSmall with a byte cap. Failures and cancellation do not throw; they set Incomplete,
 * and the result keeps whatever entries were already found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Welvinix.Diagnostics
{
    internal static class LocalGuard
    {
        /// <summary>
        /// Walks the full path one component at a time from the drive root, rejecting non-fixed
        /// drives and any component that is a reparse point. A missing component passes only when
        /// allowMissingLeaf is set and it is the last one: C:\Games\X with only X missing passes,
        /// but with Games missing it fails. Any other exception gives false.
        /// </summary>
        internal static bool Allowed(string path, bool allowMissingLeaf = false)
        {
            if (!SteamText.IsLocalDirectory(path)) return false;
            try
            {
                string full = Path.GetFullPath(path), root = Path.GetPathRoot(full);
                if (new DriveInfo(root).DriveType != DriveType.Fixed) return false;
                string[] parts = full.Substring(root.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                string current = root;
                for (int i = 0; i < parts.Length; i++)
                {
                    current = Path.Combine(current, parts[i]);
                    try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false; }
                    catch (FileNotFoundException) { return allowMissingLeaf && i == parts.Length - 1; }
                    catch (DirectoryNotFoundException) { return allowMissingLeaf && i == parts.Length - 1; }
                }
                return true;
            }
            catch { return false; }
        }
        internal static string ReadSmall(string path, int maxBytes)
        {
            if (!Allowed(path)) throw new IOException("Not an allowed local file.");
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (s.Length > maxBytes) throw new IOException("File too large.");
                // The buffer is one byte larger than the cap, so a file that grew after the length
                // check fills past maxBytes and is caught below.
                byte[] b = new byte[maxBytes + 1];
                int n = 0, r;
                while (n < b.Length && (r = s.Read(b, n, b.Length - n)) > 0) n += r;
                if (n > maxBytes) throw new IOException("File grew too large.");
                // The strict decoder throws on invalid UTF-8, and a leading byte-order mark is
                // removed.
                return new UTF8Encoding(false, true).GetString(b, 0, n).TrimStart('\uFEFF');
            }
        }
    }

    internal sealed class DiscoveryResult { internal bool Incomplete; internal readonly List<SteamEntry> Entries = new List<SteamEntry>(); }
    internal static class SteamDiscovery
    {
        internal static DiscoveryResult Find(CancellationToken cancel)
        {
            DiscoveryResult result = new DiscoveryResult();
            var roots = new List<string>();
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    string p = k == null ? null : k.GetValue("SteamPath") as string;
                    if (SteamText.IsLocalDirectory(p)) roots.Add(Path.GetFullPath(SteamText.NormalizeLocalPath(p)));
                }
            }
            catch { result.Incomplete = true; }
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                string p = Environment.GetFolderPath(f); if (!String.IsNullOrEmpty(p)) roots.Add(Path.Combine(p, "Steam"));
            }
            // Candidates are normalized and deduplicated case-insensitively, and at most three are
            // scanned. The registry root comes first because it was added first.
            foreach (string root in roots.Select(x => Path.GetFullPath(SteamText.NormalizeLocalPath(x))).Distinct(StringComparer.OrdinalIgnoreCase).Take(3))
            {
                if (cancel.IsCancellationRequested) { result.Incomplete = true; break; }
                if (!LocalGuard.Allowed(root)) continue;
                string exe = Path.Combine(root, "steam.exe");
                // A steam.exe that fails the guard leaves the entry without a launcher, but the
                // root's libraries are still searched.
                if (!LocalGuard.Allowed(exe)) exe = null;
                var libs = new List<string> { root };
                string vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                if (LocalGuard.Allowed(vdf) && File.Exists(vdf))
                {
                    try { libs.AddRange(SteamText.LibraryPaths(LocalGuard.ReadSmall(vdf, 1024 * 1024)).Select(x => Path.GetFullPath(SteamText.NormalizeLocalPath(x)))); }
                    catch { result.Incomplete = true; }
                }
                // The root itself is the first library, and at most 16 distinct libraries are
                // checked per root.
                foreach (string lib in libs.Distinct(StringComparer.OrdinalIgnoreCase).Take(16))
                {
                    if (cancel.IsCancellationRequested) { result.Incomplete = true; break; }
                    if (!LocalGuard.Allowed(lib)) continue;
                    string manifest = Path.Combine(lib, "steamapps", "appmanifest_" + WildsProfile.AppId + ".acf");
                    if (!LocalGuard.Allowed(manifest) || !File.Exists(manifest)) continue;
                    try
                    {
                        string install = SteamText.InstallDirectory(LocalGuard.ReadSmall(manifest, 128 * 1024));
                        // A manifest with no readable install directory is skipped and marked
                        // incomplete rather than guessed.
                        if (install == null) { result.Incomplete = true; continue; }
                        string game = Path.GetFullPath(Path.Combine(lib, "steamapps", "common", install, WildsProfile.ExeName));
                        if (!LocalGuard.Allowed(game) || !WildsProfile.IsTarget(game)) continue;
                        // When two roots lead to the same game but different steam.exe paths,
                        // SteamExe is cleared so no launcher is picked, and the result is marked
                        // incomplete.
                        SteamEntry old = result.Entries.FirstOrDefault(x => String.Equals(x.GamePath, game, StringComparison.OrdinalIgnoreCase));
                        if (old == null) result.Entries.Add(new SteamEntry { GamePath = game, SteamExe = exe });
                        else if (!String.Equals(old.SteamExe, exe, StringComparison.OrdinalIgnoreCase)) { old.SteamExe = null; result.Incomplete = true; }
                    }
                    catch { result.Incomplete = true; }
                }
            }
            return result;
        }
    }
}
