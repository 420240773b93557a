/*
 * Reads a crash-report zip held in memory into a CrashArchiveFacts record, and renders that record
 * as text. Read first runs CheckZip over the raw bytes to enforce size, entry-count and ratio
 * limits taken from the central directory. It then opens the archive with ZipArchive, checks entry
 * names, and hands the text entry to ParseText and the dump entry to ParseDump, each read through
 * ReadEntry's length caps. Binary fields are little-endian and pass through Bounds, so a bad
 * offset surfaces as FormatException, which Read turns into a partial or Rejected result. Summary
 * only reads the facts and compares them with a scan Snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace Welvinix.Diagnostics
{
  public static class CrashArchive
  {
    /// <summary>
    /// Caps the whole archive in bytes; CheckZip also uses it as the ceiling for one entry's
    /// compressed size.
    /// </summary>
    public const int MaxZip = 8 * 1024 * 1024;
    /// <summary>
    /// Caps one uncompressed entry; CheckZip allows twice this across all entries, so 32 MiB in
    /// total.
    /// </summary>
    public const int MaxDump = 16 * 1024 * 1024;
    /// <summary>
    /// Caps the text entry both as raw bytes in ReadEntry and as decoded characters in ParseText.
    /// </summary>
    public const int MaxText = 65536;
    private sealed class Module
    {
      internal ulong Base;
      internal uint Size;
      internal string Path;
      /// <summary>
      /// Four 16-bit version parts, or an empty array when the module entry lacks the version
      /// signature, which joins to an empty string.
      /// </summary>
      internal int[] Version;
    }
    /// <summary>
    /// The little-endian readers check the range first, so a bad offset throws FormatException
    /// instead of IndexOutOfRangeException.
    /// </summary>
    private static ushort U16(byte[] b, int p)
    {
      Bounds(b, p, 2);
      return (ushort)(b[p] | b[p + 1] << 8);
    }
    private static uint U32(byte[] b, int p)
    {
      Bounds(b, p, 4);
      return b[p] | (uint)b[p + 1] << 8 | (uint)b[p + 2] << 16 | (uint)b[p + 3] << 24;
    }
    private static ulong U64(byte[] b, int p)
    {
      return U32(b, p) | (ulong)U32(b, p + 4) << 32;
    }
    /// <summary>
    /// Takes long arguments so that uint sizes fit without int overflow, and compares count with
    /// Length - p rather than p + count. Example: with Length 100 and p 96, count 4 passes and
    /// count 5 throws.
    /// </summary>
    private static void Bounds(byte[] b, long p, long count)
    {
      if (p < 0 || count < 0 || p > b.Length || count > b.Length - p) throw new FormatException();
    }
    /// <summary>
    /// Turns a uint file offset into an int, refusing values that would go negative.
    /// </summary>
    private static int Pos(uint p)
    {
      if (p > int.MaxValue) throw new FormatException();
      return (int)p;
    }
    private static void CheckZip(byte[] bytes)
    {
      if (bytes == null || bytes.Length < 22 || bytes.Length > MaxZip) throw new FormatException();
      int eocd = -1;
      // The end record is 22 bytes plus a comment of at most 65535 bytes, so the search covers
      // only the last 65557 bytes. A candidate counts only if its comment length makes it end
      // exactly at the file end, which skips signature bytes inside a comment.
      for (int i = bytes.Length - 22; i >= Math.Max(0, bytes.Length - 65557); i--)
        if (U32(bytes, i) == 0x06054b50 && i + 22 + U16(bytes, i + 20) == bytes.Length)
        {
          eocd = i;
          break;
        }
      // Both disk-number fields must be zero, so split archives are refused.
      if (eocd < 0 || U16(bytes, eocd + 4) != 0 || U16(bytes, eocd + 6) != 0) throw new FormatException();
      int n = U16(bytes, eocd + 10);
      if (n < 1 || n > 16 || U16(bytes, eocd + 8) != n) throw new FormatException();
      long off = U32(bytes, eocd + 16), size = U32(bytes, eocd + 12);
      // Sizes are held in long so off + size cannot overflow; the central directory must end
      // before the end record starts.
      if (size > 1024L * 1024 || off + size > eocd) throw new FormatException();
      int p = checked((int)off);
      long total = 0;
      for (int i = 0; i < n; i++)
      {
        Bounds(bytes, p, 46);
        if (U32(bytes, p) != 0x02014b50) throw new FormatException();
        ushort flags = U16(bytes, p + 8), method = U16(bytes, p + 10);
        // Refuses entries with the encryption bit set, methods other than stored (0) or deflate
        // (8), or a nonzero starting disk.
        if ((flags & 1) != 0 || (method != 0 && method != 8) || U16(bytes, p + 34) != 0) throw new FormatException();
        uint comp = U32(bytes, p + 20), uncomp = U32(bytes, p + 24), ext = U32(bytes, p + 38), local = U32(bytes, p + 42);
        // A nonzero uncompressed size needs nonzero compressed data, and expansion is capped at
        // 300 to 1: with comp 1000, uncomp 300000 passes and 300001 throws.
        if (uncomp > MaxDump || comp > MaxZip || (uncomp > 0 && comp == 0) || (comp > 0 && uncomp > comp * 300UL)) throw new FormatException();
        total += uncomp;
        // Entries whose Unix file-type bits, in the high half of the external attributes, mark a
        // symbolic link are refused.
        if (total > MaxDump * 2L || (ext >> 16 & 0xf000) == 0xa000) throw new FormatException();
        Bounds(bytes, local, 30);
        // The local header that each central entry points to must exist, carry its own signature
        // and also lack the encryption bit.
        if (U32(bytes, checked((int)local)) != 0x04034b50 || (U16(bytes, checked((int)local) + 6) & 1) != 0) throw new FormatException();
        int name = U16(bytes, p + 28), extra = U16(bytes, p + 30), comment = U16(bytes, p + 32);
        Bounds(bytes, p + 46, name + extra + comment);
        p = checked(p + 46 + name + extra + comment);
      }
      // The walked headers must fill the declared central directory exactly, with no gap or
      // trailing bytes.
      if (p != off + size) throw new FormatException();
    }
    /// <summary>
    /// Trusts neither the declared length nor the stream. It throws before writing a chunk that
    /// would pass the limit or the declared Length, and again if the stream ends short of Length.
    /// </summary>
    private static byte[] ReadEntry(ZipArchiveEntry entry, int limit)
    {
      if (entry.Length > limit) throw new FormatException();
      using (Stream s = entry.Open())
      using (MemoryStream m = new MemoryStream())
      {
        byte[] b = new byte[8192];
        int r;
        while ((r = s.Read(b, 0, b.Length)) > 0)
        {
          if (m.Length + r > limit || m.Length + r > entry.Length) throw new FormatException();
          m.Write(b, 0, r);
        }
        if (m.Length != entry.Length) throw new FormatException();
        return m.ToArray();
      }
    }
    /// <summary>
    /// Any failure outside the part handlers yields a fresh facts object with only Status set to
    /// Rejected.
    /// </summary>
    public static CrashArchiveFacts Read(byte[] archive, SteamModuleContext context = null)
    {
      CrashArchiveFacts f = new CrashArchiveFacts();
      try
      {
        CheckZip(archive);
        using (MemoryStream ms = new MemoryStream(archive, false))
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read, false))
        {
          if (zip.Entries.Count > 16) throw new FormatException();
          HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
          foreach (ZipArchiveEntry e in zip.Entries)
          {
            string n = e.FullName;
            // Names must be single flat names of at most 100 characters, with no separator, colon,
            // NUL, control or format character, and unique ignoring case. That uniqueness means
            // the case-insensitive lookups below find at most one entry each.
            if (string.IsNullOrWhiteSpace(n) || n.Length > 100 || n == "." || n == ".." || n.IndexOfAny(new char[] { '/', '\\', ':', '\0' }) >= 0 || n.Any(delegate (char c) { return char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format; }) || !names.Add(n)) throw new FormatException();
          }
          f.EntryCount = zip.Entries.Count;
          ZipArchiveEntry text = zip.Entries.FirstOrDefault(delegate (ZipArchiveEntry x) { return string.Equals(x.FullName, "CrashReport.txt", StringComparison.OrdinalIgnoreCase); });
          if (text != null)
          {
            try
            {
              // Parsed into a scratch object, so a throw midway leaves none of its fields in f.
              CrashArchiveFacts part = new CrashArchiveFacts();
              // The decoder throws on invalid UTF-8, which the catch turns into UnsupportedParts;
              // a leading byte-order mark is stripped.
              ParseText(new UTF8Encoding(false, true).GetString(ReadEntry(text, MaxText)).TrimStart('\uFEFF'), part);
              f.TextRead = part.TextRead;
              // A text entry without an ExceptionCode line counts as unsupported.
              if (!f.TextRead) f.UnsupportedParts = true;
              f.TextException = part.TextException;
              f.TextAdminFlag = part.TextAdminFlag;
            }
            catch { f.UnsupportedParts = true; }
          }
          ZipArchiveEntry dump = zip.Entries.FirstOrDefault(delegate (ZipArchiveEntry x) { return string.Equals(x.FullName, "MiniDump.dmp", StringComparison.OrdinalIgnoreCase); });
          if (dump != null)
          {
            // ParseDump writes into f directly, so the catch resets the fields it sets, including
            // the client-module list it may already have filled.
            try { ParseDump(ReadEntry(dump, MaxDump), f, context); }
            catch { f.DumpRead = false; f.UnsupportedParts = true; f.Fault = new EventFact(); f.DumpException = ""; f.ModuleCount = 0; f.SteamOverlayListed = false; f.DumpCreatedUtc = null; f.ClientModulesChecked = false; f.GameClientModules.Clear(); }
          }
          // The archive counts as read when at least one of the two parts parsed; a valid zip
          // holding neither is rejected.
          f.Status = f.TextRead || f.DumpRead ? ArchiveStatus.Read : ArchiveStatus.Rejected;
        }
      }
      catch { f = new CrashArchiveFacts { Status = ArchiveStatus.Rejected }; }
      return f;
    }
    /// <summary>
    /// Only lines inside the [Process Information] section count, and any line starting with [ ends
    /// or restarts that state. ExceptionCode must appear there exactly once and match its pattern,
    /// or the whole text throws. A Mode line that fails its pattern is ignored, and a later Mode
    /// line overwrites an earlier one.
    /// </summary>
    private static void ParseText(string text, CrashArchiveFacts facts)
    {
      if (text.Length > MaxText) throw new FormatException();
      bool section = false, exists = false;
      foreach (string raw in text.Split('\n'))
      {
        string line = raw.Trim();
        if (line.StartsWith("[", StringComparison.Ordinal)) section = line == "[Process Information]";
        else if (section)
        {
          if (line.StartsWith("ExceptionCode", StringComparison.Ordinal))
          {
            if (exists) throw new FormatException();
            exists = true;
            // Accepts eight hex digits with an optional 0x and an optional upper-case name in
            // parentheses: ExceptionCode: 0x1234ABCD(SOME_NAME) captures 0x1234ABCD.
            Match m = Regex.Match(line, @"\AExceptionCode\s*:\s*((?:0[xX])?[A-Fa-f0-9]{8})(?:\([A-Z_0-9]+\))?\z");
            if (!m.Success) throw new FormatException();
            facts.TextException = CrashDetails.Exception(m.Groups[1].Value);
          }
          if (line.StartsWith("Mode", StringComparison.Ordinal))
          {
            Match m = Regex.Match(line, @"\AMode\s*:\s*([~ A-Za-z0-9_]{0,200})\z");
            if (m.Success) facts.TextAdminFlag = WildsProfile.HasAdminFlag(m.Groups[1].Value);
          }
        }
      }
      facts.TextRead = exists;
    }
    private static void ParseDump(byte[] dump, CrashArchiveFacts facts, SteamModuleContext context)
    {
      Bounds(dump, 0, 32);
      if (U32(dump, 0) != 0x504d444d || (U32(dump, 4) & 0xffff) != 0xa793) throw new FormatException();
      uint count = U32(dump, 8); int directory = Pos(U32(dump, 12));
      if (count < 1 || count > 64) throw new FormatException();
      // Each directory entry is 12 bytes (type, size, offset), and count * 12L is computed in
      // long.
      Bounds(dump, directory, checked(count * 12L));
      int ml = -1, el = -1; uint ms = 0, es = 0;
      for (int i = 0; i < count; i++)
      {
        int p = directory + i * 12; uint t = U32(dump, p), size = U32(dump, p + 4); int loc = Pos(U32(dump, p + 8));
        // The range of every stream is checked, including types not used later.
        Bounds(dump, loc, size);
        // Type 4 is read below as the module list and type 6 as the exception record; a duplicate
        // of either is refused.
        if (t == 4) { if (ml >= 0) throw new FormatException(); ml = loc; ms = size; }
        if (t == 6) { if (el >= 0) throw new FormatException(); el = loc; es = size; }
      }
      if (ml < 0 || el < 0 || ms < 4 || es < 168) throw new FormatException();
      uint n = U32(dump, ml);
      // Entries are 108 bytes each after the 4-byte count and must all fit inside the stream's
      // size; the ulong arithmetic keeps n * 108 from overflowing.
      if (n < 1 || n > 512 || 4UL + n * 108UL > ms) throw new FormatException();
      List<Module> modules = new List<Module>();
      for (int i = 0; i < n; i++)
      {
        int p = ml + 4 + i * 108; ulong b = U64(dump, p); uint size = U32(dump, p + 8);
        // A zero-sized module, or one whose range would wrap past the top of the address space, is
        // refused.
        if (size == 0 || b > ulong.MaxValue - size) throw new FormatException();
        // The name offset points to a 32-bit byte length followed by UTF-16 text; the length must
        // be even and between 2 and 2048.
        int nloc = Pos(U32(dump, p + 20)); uint nb = U32(dump, nloc);
        if (nb < 2 || nb > 2048 || nb % 2 != 0) throw new FormatException();
        Bounds(dump, nloc + 4, nb);
        // Decoded with throwOnInvalid set, so unpaired surrogates throw.
        string path = new UnicodeEncoding(false, false, true).GetString(dump, nloc + 4, checked((int)nb));
        if (path.Any(delegate (char c) { return char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format; })) throw new FormatException();
        int[] ver = new int[0];
        if (U32(dump, p + 24) == 0xfeef04bd)
        {
          uint versionMs = U32(dump, p + 32), versionLs = U32(dump, p + 36);
          // Splits two 32-bit words into four 16-bit parts: 0x00010002 and 0x00030004 give 1, 2,
          // 3, 4.
          ver = new int[] { (int)(versionMs >> 16), (int)(versionMs & 0xffff), (int)(versionLs >> 16), (int)(versionLs & 0xffff) };
        }
        modules.Add(new Module { Base = b, Size = size, Path = path, Version = ver });
      }
      uint code = U32(dump, el + 8); ulong address = U64(dump, el + 24);
      if (U32(dump, el + 32) > 15) throw new FormatException();
      // Subtracting before comparing avoids overflow near the top of the address space; if
      // overlapping modules both contain the address, the dump is refused.
      Module[] addressModules = modules.Where(delegate (Module m) { return address >= m.Base && address - m.Base < m.Size; }).ToArray();
      if (addressModules.Length > 1) throw new FormatException();
      Module[] exes = modules.Where(delegate (Module m) { return string.Equals(Rules.FileName(m.Path), WildsProfile.ExeName, StringComparison.OrdinalIgnoreCase); }).ToArray();
      // Exactly one loaded module must carry the game executable's file name.
      if (exes.Length != 1) throw new FormatException();
      Module exe = exes[0];
      EventFact fault = new EventFact { Kind = EventKind.ApplicationCrash, Match = MatchKind.NameOnly, ExceptionCode = code.ToString("X8", CultureInfo.InvariantCulture) };
      if (addressModules.Length == 1)
      {
        Module m = addressModules[0];
        // The offset is relative to the containing module: address 0x140001234 in a module based
        // at 0x140000000 gives 1234. With no containing module the fault keeps only the code.
        CrashDetails.Attach(fault, exe.Path, Rules.FileName(m.Path), m.Path, string.Join(".", exe.Version), string.Join(".", m.Version), (address - m.Base).ToString("X", CultureInfo.InvariantCulture));
      }
      uint stamp = U32(dump, 20);
      // Read as seconds since the Unix epoch; zero leaves the creation time unknown.
      if (stamp > 0) facts.DumpCreatedUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(stamp);
      facts.Fault = fault; facts.DumpException = fault.ExceptionCode; facts.ModuleCount = modules.Count; facts.SteamOverlayListed = modules.Any(delegate (Module m) { return new[] { "gameoverlayrenderer64.dll", "gameoverlayrenderer.dll" }.Contains(Rules.FileName(m.Path).ToLowerInvariant()); });
      // Client modules are checked only when the caller supplies a context with the install roots.
      if (context != null)
      {
        SteamFacts sf = new SteamFacts();
        foreach (Module m in modules) SteamEvidence.AddModule(sf, Rules.FileName(m.Path), m.Path, context.SteamRoot, context.WindowsSystem, context.WindowsX86);
        facts.GameClientModules.AddRange(sf.Modules);
        facts.ClientModulesChecked = true;
      }
      // Set last, so any throw above leaves DumpRead false.
      facts.DumpRead = true;
    }
    /// <summary>
    /// Statuses other than Read stop after one line. For a parsed dump, it compares the creation
    /// time with the scan window and the fault signature with the scan's complete crash events.
    /// </summary>
    public static string Summary(CrashArchiveFacts f, Snapshot scan, bool knownNames = false)
    {
      StringBuilder s = new StringBuilder(L.T("CrashArchive.001"));
      if (f.Status == ArchiveStatus.NotRequested) return s.AppendLine(L.T("CrashArchive.002")).ToString();
      if (f.Status == ArchiveStatus.NotFound) return s.AppendLine(L.T("CrashArchive.003")).ToString();
      if (f.Status != ArchiveStatus.Read) return s.AppendLine(L.T("CrashArchive.004")).ToString();
      s.AppendLine("ZIP " + f.EntryCount + L.T("CrashArchive.005"));
      if (f.UnsupportedParts) s.AppendLine(L.T("CrashArchive.006"));
      if (f.TextRead) s.AppendLine(L.T("CrashArchive.007") + CrashDetails.Exception(f.TextException) + (f.TextAdminFlag ? L.T("CrashArchive.008") : ""));
      if (!f.DumpRead) s.AppendLine(L.T("CrashArchive.009"));
      if (f.DumpRead)
      {
        s.AppendLine(L.T("CrashArchive.010") + CrashDetails.Exception(f.DumpException) + " / " + (f.Fault.Module == ModuleKind.TargetExecutable ? L.T("CrashArchive.011") : CrashDetails.ModuleText(f.Fault, knownNames)) + L.T("CrashArchive.012") + CrashDetails.OffsetText(f.Fault.FaultOffset));
        s.AppendLine(L.T("CrashArchive.013") + CrashDetails.VersionText(f.Fault.AppVersionParts) + L.T("CrashArchive.014") + CrashDetails.VersionText(f.Fault.ModuleVersionParts));
        // The window is inclusive at both ends.
        bool covers = f.DumpCreatedUtc != null && f.DumpCreatedUtc >= scan.StartUtc && f.DumpCreatedUtc <= scan.EndUtc;
        if (f.DumpCreatedUtc == null) s.AppendLine(L.T("CrashArchive.015"));
        else if (!covers) s.AppendLine(L.T("CrashArchive.016"));
        else s.AppendLine(L.T("CrashArchive.017"));
        EventFact[] matches = scan.Application.Events.Where(CrashDetails.CompleteSignature).ToArray();
        if (matches.Length > 0)
        {
          // An exact match needs the same code, offset, both version strings and module name
          // (ignoring case); complete events that differ in any of these yield only the weaker
          // line.
          bool exact = matches.Any(delegate (EventFact e) { return e.ExceptionCode == f.DumpException && e.FaultOffset == f.Fault.FaultOffset && CrashDetails.VersionText(e.AppVersionParts) == CrashDetails.VersionText(f.Fault.AppVersionParts) && CrashDetails.VersionText(e.ModuleVersionParts) == CrashDetails.VersionText(f.Fault.ModuleVersionParts) && string.Equals(e.LocalModuleName, f.Fault.LocalModuleName, StringComparison.OrdinalIgnoreCase); });
          s.AppendLine(exact ? L.T("CrashArchive.018") : L.T("CrashArchive.019"));
        }
        s.AppendLine(L.T("CrashArchive.020") + f.ModuleCount + L.T("CrashArchive.021") + (f.SteamOverlayListed ? L.T("CrashArchive.022") : L.T("CrashArchive.023")));
        if (f.ClientModulesChecked)
        {
          s.AppendLine(L.T("CrashArchive.024"));
          if (f.GameClientModules.Count == 0) s.AppendLine(L.T("CrashArchive.025"));
          foreach (SteamModuleFact m in f.GameClientModules)
          {
            // Modules without a known item definition are skipped.
            SteamItemDefinition d = SteamEvidence.Items.FirstOrDefault(delegate (SteamItemDefinition x) { return x.Id == m.Id; });
            if (d != null) s.AppendLine("  " + d.Name + L.T("CrashArchive.026") + SteamEvidence.LocationText(m.Location));
          }
          s.AppendLine(L.T("CrashArchive.027"));
        }
      }
      // Compared as raw strings, so the two codes count as equal only in identical form.
      if (f.TextRead && f.DumpRead && f.TextException != f.DumpException) s.AppendLine(L.T("CrashArchive.028"));
      if (f.TextException == "C000001D" || f.DumpException == "C000001D") s.AppendLine(L.T("CrashArchive.029"));
      s.AppendLine(L.T("CrashArchive.030"));
      return s.ToString();
    }
  }
}
