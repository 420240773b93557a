/*
 * Builds a Snapshot of local facts for one target executable and time window. It runs WMI queries
 * for installed memory, OS, processor, video adapters and the system and game disks. It then reads
 * Application and System event log entries in the window, then game-specific facts and optional
 * Steam data. Inputs are validated before the snapshot exists, and each reader stores its own
 * ReadStatus instead of throwing. Query and ReadEvents both bound their result counts, apply
 * timeouts, check cancellation between items, and map exceptions to AccessDenied, TimedOut or
 * Unavailable.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security;
using System.Threading;

namespace Welvinix.Diagnostics {
    internal static class WindowsCollector {
        internal static Snapshot Collect(string targetPath, Guid targetSession, DateTime startUtc, DateTime endUtc, CancellationToken cancel, string steamExe = null, bool readTraces = false, bool readArchive = false, bool readSteam = false, GameKind gameKind = GameKind.General, GameSymptom symptom = GameSymptom.Launch) {
            // Throws before any reading when the game kind rejects the path, the symptom is not a
            // defined value, or the window fails the rule check against the current time.
            if (!GameProfile.Accepts(targetPath, gameKind) || !Enum.IsDefined(typeof(GameSymptom), symptom) || !Rules.ValidWindow(startUtc, endUtc, DateTime.UtcNow)) throw new ArgumentException("Invalid local selection or time window.");
            Snapshot snapshot = new Snapshot { Game = gameKind, Symptom = symptom, TargetSession = targetSession, StartUtc = startUtc, EndUtc = endUtc, CollectedUtc = DateTime.UtcNow };
            long installed = 0; bool anyInstalled = false; bool invalidInstalled = false;
            // Sums up to 16 module capacities in MiB. A capacity that is missing, zero or at least
            // 16777216 MiB marks the read invalid, which downgrades Complete to Partial and
            // withholds the total. For example, two 8589934592-byte modules give 8192 + 8192 =
            // 16384 MiB.
            snapshot.Wilds.InstalledRamStatus = Query("SELECT Capacity FROM Win32_PhysicalMemory", 16, cancel, o => {
                long? capacity = Nonnegative(o["Capacity"], 1048576);
                if (capacity.HasValue && capacity.Value > 0 && capacity.Value < 16777216) { installed += capacity.Value; anyInstalled = true; }
                else invalidInstalled = true;
            });
            if (invalidInstalled && snapshot.Wilds.InstalledRamStatus == ReadStatus.Complete) snapshot.Wilds.InstalledRamStatus = ReadStatus.Partial;
            if (anyInstalled && !invalidInstalled && snapshot.Wilds.InstalledRamStatus == ReadStatus.Complete) snapshot.Wilds.InstalledRamMiB = installed;
            snapshot.Hardware.OsStatus = Query("SELECT Version,TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem", 1, cancel, o => {
                snapshot.Hardware.OsVersion = Rules.NumericVersionValue(o["Version"]);
                snapshot.Hardware.TotalMemoryMiB = Nonnegative(o["TotalVisibleMemorySize"], 1024);
                snapshot.Hardware.FreeMemoryMiB = Nonnegative(o["FreePhysicalMemory"], 1024);
            });
            snapshot.Hardware.CpuStatus = Query("SELECT Name,Manufacturer,NumberOfLogicalProcessors FROM Win32_Processor", 1, cancel, o => {
                snapshot.Hardware.LocalCpuName = Rules.LocalLabel(o["Name"]);
                snapshot.Hardware.CpuVendor = Rules.VendorCode(o["Manufacturer"]);
                long? processors = Nonnegative(o["NumberOfLogicalProcessors"], 1);
                snapshot.Hardware.LogicalProcessors = processors.HasValue && processors.Value <= 4096 ? (int?)processors.Value : null;
            });
            snapshot.Hardware.GpuStatus = Query("SELECT Name,AdapterCompatibility,DriverVersion FROM Win32_VideoController", 8, cancel, o => {
                snapshot.Hardware.LocalGpuNames.Add(Rules.LocalLabel(o["Name"]));
                snapshot.Hardware.Gpus.Add(new GpuFact { Vendor = Rules.VendorCode(o["AdapterCompatibility"]), DriverVersion = Rules.NumericVersionValue(o["DriverVersion"]) });
            });
            // Starts as Complete, and each CollectDisk lowers it on a non-Complete result, so the
            // last failing disk decides. The system disk entry precedes the game disk entry even
            // when both share a root.
            snapshot.Hardware.DiskStatus = ReadStatus.Complete;
            CollectDisk(snapshot, Path.GetPathRoot(Environment.SystemDirectory), true, cancel);
            CollectDisk(snapshot, Path.GetPathRoot(targetPath), false, cancel);
            ReadEvents(snapshot.Application, "Application", "((EventID=1000 and Provider[@Name='Application Error']) or (EventID=1002 and Provider[@Name='Application Hang']))", targetPath, startUtc, endUtc, cancel);
            ReadEvents(snapshot.System, "System", "((EventID=4101 and Provider[@Name='Display']) or (EventID=41 and Provider[@Name='Microsoft-Windows-Kernel-Power']))", targetPath, startUtc, endUtc, cancel);
            // The Wilds profile is on only for GameKind.Wilds. Steam facts are read afterwards
            // regardless of what WildsLocal found, even when its path guard rejected the game.
            WildsLocal.Collect(snapshot, targetPath, steamExe, cancel, readTraces, readArchive, readSteam, gameKind == GameKind.Wilds);
            if (readSteam) SteamLocal.Read(snapshot.Steam, steamExe, cancel);
            return snapshot;
        }
        /// <summary>
        /// Adds one DiskFact per call, even on cancellation or a bad root. Only a three-character
        /// root starting with a letter and a colon is queried, as an upper-case drive such as "C:"
        /// restricted to DriveType 3, with sizes converted from bytes to MiB.
        /// </summary>
        private static void CollectDisk(Snapshot s, string root, bool isSystem, CancellationToken cancel) { DiskFact disk = new DiskFact { IsSystem = isSystem }; s.Hardware.Disks.Add(disk); if (cancel.IsCancellationRequested) { s.Hardware.DiskStatus = ReadStatus.Cancelled; return; } if (string.IsNullOrEmpty(root) || root.Length != 3 || root[1] != ':' || !((root[0] >= 'A' && root[0] <= 'Z') || (root[0] >= 'a' && root[0] <= 'z'))) { s.Hardware.DiskStatus = ReadStatus.Partial; return; } string drive = char.ToUpperInvariant(root[0]) + ":"; ReadStatus status = Query("SELECT FreeSpace,Size FROM Win32_LogicalDisk WHERE DeviceID='" + drive + "' AND DriveType=3", 1, cancel, o => { disk.FreeMiB = Nonnegative(o["FreeSpace"], 1048576); disk.TotalMiB = Nonnegative(o["Size"], 1048576); }); if (status != ReadStatus.Complete) s.Hardware.DiskStatus = status; }
        /// <summary>
        /// Parses the invariant-culture text as an unsigned integer and divides it. It returns null
        /// for null, negative or non-numeric input and for a quotient above long.MaxValue. For
        /// example, 3221225472 bytes divided by 1048576 gives 3072.
        /// </summary>
        private static long? Nonnegative(object value, long divisor) { ulong amount; if (value == null || !ulong.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out amount)) return null; unchecked { return amount / (ulong)divisor > (ulong)long.MaxValue ? (long?)null : (long)(amount / (ulong)divisor); } }
        /// <summary>
        /// Runs the query in root\cimv2 one object at a time with a 5-second timeout. A row past
        /// the limit returns Partial unconsumed, so a second processor row makes the CPU read
        /// Partial. No rows gives Unavailable, and cancellation between rows gives Cancelled.
        /// </summary>
        private static ReadStatus Query(string query, int limit, CancellationToken cancel, Action<ManagementBaseObject> consume) { if (cancel.IsCancellationRequested) return ReadStatus.Cancelled; try { EnumerationOptions options = new EnumerationOptions { ReturnImmediately = false, Rewindable = false, Timeout = TimeSpan.FromSeconds(5), BlockSize = 1 }; using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope("root\\cimv2"), new ObjectQuery(query), options))
        using (ManagementObjectCollection collection = searcher.Get()) { int returned = 0; foreach (ManagementBaseObject item in collection) using (item) { if (cancel.IsCancellationRequested) return ReadStatus.Cancelled; if (returned >= limit) return ReadStatus.Partial; consume(item); returned++; } return returned == 0 ? ReadStatus.Unavailable : ReadStatus.Complete; } }
 catch (UnauthorizedAccessException) { return ReadStatus.AccessDenied; } catch (SecurityException) { return ReadStatus.AccessDenied; } catch (ManagementException e) { return e.ErrorCode == ManagementStatus.AccessDenied ? ReadStatus.AccessDenied : e.ErrorCode == ManagementStatus.Timedout ? ReadStatus.TimedOut : ReadStatus.Unavailable; } catch (Exception) { return ReadStatus.Unavailable; } }
        /// <summary>
        /// Reads newest-first in batches of 16, waiting up to 3 seconds per record. It stops with
        /// Cancelled, with TimedOut after 15 seconds in total, or with Partial when a 301st record
        /// arrives. Reaching the end gives Complete unless some record counted as unsupported.
        /// </summary>
        private static void ReadEvents(LogFacts target, string channel, string selector, string targetPath, DateTime start, DateTime end, CancellationToken cancel) {
            if (cancel.IsCancellationRequested) { target.Status = ReadStatus.Cancelled; return; }
            string window = "TimeCreated[@SystemTime >= '" + start.ToString("o", CultureInfo.InvariantCulture) + "' and @SystemTime <= '" + end.ToString("o", CultureInfo.InvariantCulture) + "']";
            EventLogQuery query = new EventLogQuery(channel, PathType.LogName, "*[System[" + selector + " and " + window + "]]") { ReverseDirection = true, TolerateQueryErrors = false };
            Stopwatch time = Stopwatch.StartNew();
            try { using (EventLogReader reader = new EventLogReader(query)) { reader.BatchSize = 16; while (true) { if (cancel.IsCancellationRequested) { target.Status = ReadStatus.Cancelled; return; } if (time.Elapsed > TimeSpan.FromSeconds(15)) { target.Status = ReadStatus.TimedOut; return; } using (EventRecord record = reader.ReadEvent(TimeSpan.FromSeconds(3))) { if (record == null) { target.Status = target.Unsupported == 0 ? ReadStatus.Complete : ReadStatus.Partial; return; } if (target.Examined >= 300) { target.LimitReached = true; target.Status = ReadStatus.Partial; return; } target.Examined++; EventFact fact; ParseOutcome outcome = Rules.ParseEvent(record.ToXml(), targetPath, start, end, out fact); if (outcome == ParseOutcome.Accepted) target.Events.Add(fact); else if (outcome == ParseOutcome.Malformed || outcome == ParseOutcome.Unsupported) target.Unsupported++; } } } }
 catch (UnauthorizedAccessException) { target.Status = ReadStatus.AccessDenied; } catch (SecurityException) { target.Status = ReadStatus.AccessDenied; } catch (TimeoutException) { target.Status = ReadStatus.TimedOut; } catch (EventLogException) { target.Status = ReadStatus.Unavailable; } catch (Exception) { target.Status = ReadStatus.Unavailable; } }
    }
}
