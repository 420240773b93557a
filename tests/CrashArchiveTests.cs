/*
 * Checks CrashArchive.Read, which reads the bytes of a ZIP holding a crash report text and a
 * minidump. Also checks CrashArchive.Summary, which turns the read facts and a scan snapshot into
 * text. Dump writes a minimal little-endian minidump by hand, with two modules and one exception
 * stream. Zip packs the text and dump under fixed entry names, plus optional filler entries. Tests
 * then damage the bytes by setting ZIP encryption flags, appending a byte or overwriting one dump
 * field, and check whether the whole archive or only one part of it is refused.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Welvinix.Diagnostics.Tests
{
    public class CrashArchiveTests
    {
        const string Exe = @"C:\Games\MonsterHunterWilds.exe", Ntdll = @"C:\Windows\System32\ntdll.dll";
        /// <summary>
        /// The exe covers ExeBase to ExeBase + 0x100000 and ntdll covers NtBase to NtBase +
        /// 0x200000, matching the sizes Dump writes; an address inside a range yields that module
        /// and an offset from its base.
        /// </summary>
        const ulong ExeBase = 0x140000000UL, NtBase = 0x7FF800000000UL;
        const uint Stamp = 1700000000;
        /// <summary>
        /// One ExceptionCode line and an admin-mode line; Read reports the code as C0000005 and
        /// sets TextAdminFlag from this text.
        /// </summary>
        const string Text = "[Process Information]\r\nExceptionCode: 0xC0000005\r\nMode: RUNASADMIN\r\n";
        /// <summary>
        /// Stamp read as Unix seconds; DumpCreatedUtc must equal this value.
        /// </summary>
        static readonly DateTime DumpTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Stamp);

        /// <summary>
        /// Writes v little-endian into n bytes at p, lowest byte first; the default of 4 covers the
        /// 32-bit fields.
        /// </summary>
        static void W(byte[] b, int p, ulong v, int n = 4) { for (int i = 0; i < n; i++) b[p + i] = (byte)(v >> (8 * i)); }

        // Layout: header 0, directory 32 (module list, exception), module list 56, exception 276, names 444.
        static byte[] Dump(ulong address, uint code = 0xC0000005)
        {
            var mods = new[] { Tuple.Create(Exe, ExeBase, 0x100000u, 0x00010002u, 0x00030004u), Tuple.Create(Ntdll, NtBase, 0x200000u, 0x000A0000u, 0x585D0001u) };
            // Each module entry is 108 bytes after a 4-byte count and the exception stream is 168
            // bytes, so with two modules ex = 56 + 4 + 216 = 276 and names start at 444.
            byte[] b = new byte[1024]; int ml = 56, ex = ml + 4 + 108 * mods.Length, name = ex + 168;
            // Header fields at 0, 4, 8, 12 and 20 hold the signature, version, stream count of
            // two, directory offset 32 and time stamp.
            W(b, 0, 0x504D444D); W(b, 4, 0xA793); W(b, 8, 2); W(b, 12, 32); W(b, 20, Stamp);
            // Directory entries are type, size, offset; the module list size is ex - ml, 220
            // bytes.
            W(b, 32, 4); W(b, 36, (ulong)(ex - ml)); W(b, 40, (ulong)ml);
            W(b, 44, 6); W(b, 48, 168); W(b, 52, (ulong)ex);
            W(b, ml, (ulong)mods.Length);
            for (int i = 0; i < mods.Length; i++)
            {
                int p = ml + 4 + i * 108; var m = mods[i];
                // Each entry holds base, size and the offset of its name string; a name goes right
                // after the previous one, so name advances by 4 plus the UTF-16 byte length.
                W(b, p, m.Item2, 8); W(b, p + 8, m.Item3); W(b, p + 20, (ulong)name);
                // Fixed file info signature at +24, then the file version high and low words at
                // +32 and +36.
                W(b, p + 24, 0xFEEF04BD); W(b, p + 32, m.Item4); W(b, p + 36, m.Item5);
                byte[] s = Encoding.Unicode.GetBytes(m.Item1); W(b, name, (ulong)s.Length); s.CopyTo(b, name + 4); name += 4 + s.Length;
            }
            // Exception code at +8 and address at +24 of the stream; the parameter count at +32
            // stays zero.
            W(b, ex + 8, code); W(b, ex + 24, address, 8);
            return b;
        }

        /// <summary>
        /// filler adds one-byte entries named f0.txt, f1.txt and so on, to reach the entry-count
        /// limit.
        /// </summary>
        static byte[] Zip(string text, byte[] dump, int filler = 0)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the archive is disposed; disposing writes the
                // central directory, so ToArray must come after the inner using.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    Action<string, byte[]> add = (n, d) => { using (var s = zip.CreateEntry(n).Open()) s.Write(d, 0, d.Length); };
                    if (text != null) add("CrashReport.txt", Encoding.UTF8.GetBytes(text));
                    if (dump != null) add("MiniDump.dmp", dump);
                    for (int i = 0; i < filler; i++) add("f" + i + ".txt", new byte[] { 1 });
                }
                return ms.ToArray();
            }
        }

        static void Flag(byte[] b, uint signature, int at)
        {
            // Sets bit 0 of the general purpose flag, the ZIP encryption bit, at every offset
            // holding the signature; central headers keep that flag at +8 and local headers at +6.
            for (int p = 0; p + 4 <= b.Length; p++) if (BitConverter.ToUInt32(b, p) == signature) b[p + at] |= 1;
        }

        [Fact]
        public void ReadTakesTextAndDumpFromArchive()
        {
            var f = CrashArchive.Read(Zip(Text, Dump(NtBase + 0x1234)));
            Assert.Equal(ArchiveStatus.Read, f.Status);
            Assert.True(f.TextRead && f.DumpRead && f.TextAdminFlag);
            Assert.False(f.UnsupportedParts);
            Assert.Equal(2, f.EntryCount);
            Assert.Equal("C0000005", f.TextException);
            Assert.Equal("C0000005", f.DumpException);
            Assert.Equal(2, f.ModuleCount);
            Assert.Equal(DumpTime, f.DumpCreatedUtc);
            Assert.Equal(ModuleKind.WindowsCore, f.Fault.Module);
            Assert.Equal("ntdll.dll", f.Fault.LocalModuleName);
            Assert.Equal(0x1234UL, f.Fault.FaultOffset);
            Assert.Equal(new[] { 1, 2, 3, 4 }, f.Fault.AppVersionParts);
            Assert.Equal(new[] { 10, 0, 22621, 1 }, f.Fault.ModuleVersionParts);
        }

        [Theory]
        [InlineData(ExeBase + 0x10, ModuleKind.TargetExecutable, "MonsterHunterWilds.exe", 0x10L)]
        [InlineData(0x10UL, ModuleKind.Unknown, "", -1L)]
        public void FaultModuleFollowsExceptionAddress(ulong address, ModuleKind kind, string name, long offset)
        {
            var f = CrashArchive.Read(Zip(null, Dump(address)));
            Assert.True(f.DumpRead);
            Assert.Equal(kind, f.Fault.Module);
            Assert.Equal(name, f.Fault.LocalModuleName);
            Assert.Equal(offset < 0 ? null : (ulong?)offset, f.Fault.FaultOffset);
            if (kind == ModuleKind.TargetExecutable) Assert.Equal(MatchKind.ExactPath, f.Fault.ModuleTargetMatch);
        }

        [Theory]
        [InlineData("trailing")]
        [InlineData("encrypted")]
        [InlineData("encrypted-local")]
        [InlineData("too-many")]
        [InlineData("neither-part")]
        public void ReadRejectsUnsafeOrEmptyArchives(string fault)
        {
            // Two entries plus 15 filler make 17 and are refused; the check at the end shows that
            // 16 entries are still read.
            byte[] zip = Zip(Text, Dump(NtBase + 0x1234), fault == "too-many" ? 15 : 0);
            // One zero byte appended after the end of the archive is enough to refuse it.
            if (fault == "trailing") Array.Resize(ref zip, zip.Length + 1);
            if (fault == "encrypted") { Flag(zip, 0x02014b50, 8); Flag(zip, 0x04034b50, 6); }
            // Flagging only the local headers leaves them disagreeing with the central directory,
            // which is refused as well.
            if (fault == "encrypted-local") Flag(zip, 0x04034b50, 6);
            // Neither CrashReport.txt nor MiniDump.dmp is present, only one filler entry.
            if (fault == "neither-part") zip = Zip(null, null, 1);
            Assert.Equal(ArchiveStatus.Rejected, CrashArchive.Read(zip).Status);
            if (fault == "too-many") Assert.Equal(ArchiveStatus.Read, CrashArchive.Read(Zip(Text, Dump(NtBase + 0x1234), 14)).Status);
        }

        [Fact]
        public void SecondExceptionCodeLeavesTextUnreadButKeepsDump()
        {
            // A second ExceptionCode line leaves TextRead false and TextException empty, while the
            // dump is still used.
            var f = CrashArchive.Read(Zip(Text + "ExceptionCode: 0xC000001D\r\n", Dump(NtBase + 0x1234)));
            Assert.Equal(ArchiveStatus.Read, f.Status);
            Assert.False(f.TextRead);
            Assert.True(f.UnsupportedParts && f.DumpRead);
            Assert.Equal("", f.TextException);
        }

        // Each row breaks one dump rule: signature, version, exception stream size, parameter
        // count, and the game executable's name (".exx").
        [Theory]
        [InlineData(0, 0x504D444EUL, 4)]
        [InlineData(4, 0xA794UL, 4)]
        [InlineData(48, 167UL, 4)]
        [InlineData(276 + 32, 16UL, 4)]
        [InlineData(508, 0x78UL, 2)]
        public void BrokenDumpIsDroppedWithoutPartialFacts(int offset, ulong value, int width)
        {
            // Offsets follow the layout: 48 is the exception stream size in the directory, 276 +
            // 32 its parameter count, and 508 the last UTF-16 character of the exe name.
            byte[] dump = Dump(NtBase + 0x1234); W(dump, offset, value, width);
            var f = CrashArchive.Read(Zip(Text, dump));
            Assert.Equal(ArchiveStatus.Read, f.Status);
            // The damaged dump sets UnsupportedParts and resets every dump field, while the text
            // stays read.
            Assert.True(f.TextRead && f.UnsupportedParts);
            Assert.False(f.DumpRead);
            Assert.Equal("", f.DumpException);
            Assert.Equal(0, f.ModuleCount);
            Assert.Null(f.DumpCreatedUtc);
            Assert.Null(f.Fault.FaultOffset);
            // Without text the same dump leaves nothing readable, so the whole archive is
            // Rejected.
            Assert.Equal(ArchiveStatus.Rejected, CrashArchive.Read(Zip(null, dump)).Status);
        }

        [Theory]
        [InlineData(ArchiveStatus.NotRequested, "CrashArchive.002")]
        [InlineData(ArchiveStatus.NotFound, "CrashArchive.003")]
        [InlineData(ArchiveStatus.Rejected, "CrashArchive.004")]
        public void SummaryNamesArchiveThatWasNotRead(ArchiveStatus status, string key)
        {
            L.SetLanguage("en");
            string s = CrashArchive.Summary(new CrashArchiveFacts { Status = status }, new Snapshot());
            Assert.StartsWith(L.T("CrashArchive.001"), s);
            Assert.Contains(L.T(key), s);
            // The ZIP entry count line belongs only to a read archive.
            Assert.DoesNotContain("ZIP ", s);
        }

        [Fact]
        public void SummaryOfReadArchiveComparesDumpWithScan()
        {
            L.SetLanguage("en");
            // The text code becomes C000001D, so it differs from the dump's C0000005.
            var f = CrashArchive.Read(Zip(Text.Replace("C0000005", "C000001D"), Dump(NtBase + 0x1234)));
            // The scan window spans one minute on either side of the dump time.
            var scan = new Snapshot { StartUtc = DumpTime.AddMinutes(-1), EndUtc = DumpTime.AddMinutes(1) };
            var e = new EventFact { Kind = EventKind.ApplicationCrash, Match = MatchKind.ExactPath, ExceptionCode = "C0000005" };
            // Attach gives the event the same exe, module, versions and offset as the dump fault.
            CrashDetails.Attach(e, Exe, "ntdll.dll", Ntdll, "1.2.3.4", "10.0.22621.1", "1234");
            scan.Application.Events.Add(e);
            string s = CrashArchive.Summary(f, scan);
            // The summary must list the entry count, both codes, the 16-digit hex offset and both
            // version quadruples.
            foreach (string part in new[] { "ZIP 2", L.T("CrashArchive.007") + "C000001D" + L.T("CrashArchive.008"), L.T("CrashArchive.010") + "C0000005 / " + CrashDetails.ModuleText(f.Fault), "0x0000000000001234",
                "1 / 2 / 3 / 4", "10 / 0 / 22621 / 1", L.T("CrashArchive.017"), L.T("CrashArchive.018"), L.T("CrashArchive.028"), L.T("CrashArchive.029"), L.T("CrashArchive.020") + "2" })
                Assert.Contains(part, s);
            Assert.DoesNotContain(L.T("CrashArchive.006"), s);
            // A different event offset and a scan ending one second before the dump time switch
            // the summary to texts 016 and 019 and drop 018.
            e.FaultOffset = 0x99; scan.EndUtc = DumpTime.AddSeconds(-1);
            s = CrashArchive.Summary(f, scan);
            Assert.Contains(L.T("CrashArchive.016"), s);
            Assert.Contains(L.T("CrashArchive.019"), s);
            Assert.DoesNotContain(L.T("CrashArchive.018"), s);
        }
    }
}
