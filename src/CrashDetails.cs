/*
 * Normalizes the raw fields of a crash event (module name and path, application and module
 * versions, fault offset, exception code) into an EventFact and turns crash events into localized
 * text. Attach fills the normalized fields and a SHA-256 module identity token. CompleteSignature
 * then decides which crashes are fully described. Signature joins the token, both versions, the
 * exception code and the offset into the key that PatternReport groups by. For malformed input the
 * parsers return an empty array, null or an empty string rather than throwing, and the text
 * helpers show these as a localized placeholder.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvinix.Diagnostics {
  public static class CrashDetails {
    /// <summary>
    /// Accepts exactly four dot-separated groups of one to five ASCII digits. Because the regex
    /// caps each group at 99999, int.Parse cannot overflow. Null or malformed input, such as
    /// "1.2.3" or "1.2.3.4.5", returns an empty array.
    /// </summary>
    public static int[] VersionParts(string value) {
      if (value == null || !Regex.IsMatch(
        value, "\\A[0-9]{1,5}(\\.[0-9]{1,5}){3}\\z")) {
        return new int[0];
      }
      var parts = value.Split('.').Select(x => int.Parse(
        x, CultureInfo.InvariantCulture)).ToArray();
      // A group that passes the regex but is above 65535, as in "1.70000.0.0", rejects the whole
      // version, so callers get either four 16-bit parts or none.
      return parts.All(x => x <= UInt16.MaxValue) ? parts : new int[0];
    }

    /// <summary>
    /// Joins valid parts with " / ", so {1,2,3,4} gives "1 / 2 / 3 / 4". An empty or out-of-range
    /// array gets the localized placeholder that OffsetText also uses.
    /// </summary>
    public static string VersionText(int[] parts) {
      return !ValidVersion(parts) ?
        L.T("CrashDetails.001") :
        string.Join(" / ", parts.Select(x =>
          x.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Applies the VersionParts range rule to any array. Null, a length other than four, or any
    /// part that is negative or above 65535 fails.
    /// </summary>
    public static bool ValidVersion(int[] parts) {
      return parts != null && parts.Length == 4 &&
        parts.All(x => x >= 0 && x <= UInt16.MaxValue);
    }

    /// <summary>
    /// Parses one to sixteen hex digits, with an optional 0x or 0X prefix, into a 64-bit offset.
    /// Null, malformed input or more than sixteen digits gives null.
    /// </summary>
    public static ulong? Offset(string value) {
      if (value == null || !Regex.IsMatch(
        value, "\\A(?:0[xX])?[a-fA-F0-9]{1,16}\\z")) {
        return null;
      }
      ulong parsed;
      // The prefix is removed because AllowHexSpecifier does not accept "0x". The case-insensitive
      // test also strips the "0X" form that the regex allows.
      var digits = value.StartsWith("0x",
        StringComparison.OrdinalIgnoreCase) ? value.Substring(2) : value;
      return ulong.TryParse(digits, NumberStyles.AllowHexSpecifier,
        CultureInfo.InvariantCulture, out parsed) ? (ulong?)parsed : null;
    }

    /// <summary>
    /// Formats the offset as fixed-width uppercase hex, so 0x1A2B becomes "0x0000000000001A2B" and
    /// equal offsets always render the same inside signatures.
    /// </summary>
    public static string OffsetText(ulong? value) {
      return !value.HasValue ? L.T("CrashDetails.001") :
        "0x" + value.Value.ToString("X16", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts exactly eight hex digits with an optional 0x prefix and keeps the last eight,
    /// uppercased, so "0xabcd1234" becomes "ABCD1234". Anything else gives "", which
    /// CompleteSignature treats as missing.
    /// </summary>
    public static string Exception(string value) {
      return value == null || !Regex.IsMatch(
        value, "\\A(?:0[xX])?[A-Fa-f0-9]{8}\\z") ? "" :
        value.Substring(value.Length - 8).ToUpperInvariant();
    }

    /// <summary>
    /// KnownName compares names against this list without regard to case. Entries starting with
    /// gameoverlayrenderer make Attach classify the module as SteamOverlay.
    /// </summary>
    private static readonly string[] KnownNames = new[] {
      "ntdll.dll", "kernelbase.dll", "kernel32.dll", "nvwgf2umx.dll",
      "nvwgf2um.dll", "nvldumdx.dll", "atidxx64.dll", "atidxx32.dll",
      "amdxx64.dll", "igd10iumd64.dll", "igd12umd64.dll", "dxgi.dll",
      "d3d11.dll", "d3d12.dll", "vcruntime140.dll", "vcruntime140_1.dll",
      "msvcp140.dll", "msvcr120.dll", "ucrtbase.dll",
      "gameoverlayrenderer64.dll", "gameoverlayrenderer.dll"
    };

    /// <summary>
    /// Reduces a name to its file-name part through Rules.FileName. It returns "" when that part is
    /// empty, longer than 120 characters, or contains a control or Unicode format character.
    /// </summary>
    public static string LocalBasename(string name) {
      var leaf = Rules.FileName(name);
      return leaf.Length == 0 || leaf.Length > 120 ||
        leaf.Any(c => char.IsControl(c) ||
          char.GetUnicodeCategory(c) ==
          UnicodeCategory.Format) ? "" : leaf;
    }

    /// <summary>
    /// Returns the list's own spelling of a case-insensitive match. With no match, or null input,
    /// it returns "", so callers can use Length or StartsWith without a null check.
    /// </summary>
    public static string KnownName(string name) {
      return KnownNames.FirstOrDefault(x => string.Equals(
        name, x, StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    /// <summary>
    /// Normalizes a path for equality tests: slashes become backslashes, surrounding whitespace and
    /// then quotes are removed, and the result is uppercased. For example, " \"c:/games/app.exe\" "
    /// becomes C:\GAMES\APP.EXE, and null becomes "".
    /// </summary>
    private static string Canonical(string path) {
      return (path ?? "").Replace('/', '\\').Trim()
        .Trim('"').ToUpperInvariant();
    }

    /// <summary>
    /// Fills the normalized crash fields of e from raw event strings, and the order of steps
    /// matters. The name checks come first because ModuleNameUnavailable gates classification,
    /// target matching and the identity token. The overlay check runs after target matching so that
    /// it overrides it.
    /// </summary>
    public static void Attach(EventFact e, string target, string module,
        string modulePath, string appVersion, string moduleVersion,
        string offset) {
      e.LocalModuleName = LocalBasename(module);
      // The literal "unknown" is treated like a missing name, so such a module never matches the
      // target and never gets a token.
      e.ModuleNameUnavailable = string.IsNullOrWhiteSpace(e.LocalModuleName) ||
        string.Equals(e.LocalModuleName.Trim(), "unknown",
          StringComparison.OrdinalIgnoreCase);
      // Cleared first so that an event without a usable name keeps an empty token and fails
      // CompleteSignature.
      e.ModuleIdentityToken = "";
      e.AppVersionParts = VersionParts(appVersion);
      e.ModuleVersionParts = VersionParts(moduleVersion);
      e.FaultOffset = Offset(offset);
      // ClassifyModule receives the raw module string, not the filtered basename.
      e.Module = e.ModuleNameUnavailable ? ModuleKind.Unknown :
        Rules.ClassifyModule(module);
      bool pathKnown = !string.IsNullOrWhiteSpace(modulePath) &&
        !string.Equals(modulePath.Trim(), "unknown", StringComparison.OrdinalIgnoreCase);
      // If a module path is given, the module counts as the target only when its canonical path
      // equals the target's. A different path keeps the ClassifyModule result. With no path, or
      // the placeholder "unknown", a name match alone is accepted and recorded as NameOnly.
      if (!e.ModuleNameUnavailable &&
          string.Equals(e.LocalModuleName, Rules.FileName(target),
            StringComparison.OrdinalIgnoreCase)) {
        if (pathKnown) {
          if (Canonical(modulePath) == Canonical(target)) {
            e.Module = ModuleKind.TargetExecutable;
            e.ModuleTargetMatch = MatchKind.ExactPath;
          }
        } else {
          e.Module = ModuleKind.TargetExecutable;
          e.ModuleTargetMatch = MatchKind.NameOnly;
        }
      }
      // An overlay name wins even over a target match because this check comes later. KnownName
      // returns "" for unlisted names, so StartsWith never runs on null.
      if (KnownName(e.LocalModuleName).StartsWith("gameoverlayrenderer",
          StringComparison.Ordinal)) {
        e.Module = ModuleKind.SteamOverlay;
      }
      if (!e.ModuleNameUnavailable) {
        // Hashes the canonical path when a path is known and the uppercased name otherwise. The
        // NAME: and PATH: prefixes keep the two kinds of hash input distinct. The token is the
        // Base64 form of the 32-byte digest.
        var input = !pathKnown ?
          "NAME:" + e.LocalModuleName.ToUpperInvariant() :
          "PATH:" + Canonical(modulePath);
        using (var sha = SHA256.Create()) {
          e.ModuleIdentityToken = Convert.ToBase64String(
            sha.ComputeHash(Encoding.UTF8.GetBytes(input)));
        }
      }
    }

    /// <summary>
    /// Maps the classification to a localized label. An unavailable name takes precedence over
    /// Module, and a target match is split into ExactPath and every other match kind.
    /// </summary>
    public static string ModuleText(EventFact e, bool knownNames = false) {
      var basis = e.ModuleNameUnavailable ? L.T("CrashDetails.002") :
        e.Module == ModuleKind.TargetExecutable ?
          (e.ModuleTargetMatch == MatchKind.ExactPath ?
            L.T("CrashDetails.003") : L.T("CrashDetails.004")) :
        e.Module == ModuleKind.SteamOverlay ? L.T("CrashDetails.005") :
        e.Module == ModuleKind.Graphics ? L.T("CrashDetails.006") :
        e.Module == ModuleKind.VisualCpp ? L.T("CrashDetails.007") :
        e.Module == ModuleKind.WindowsCore ? L.T("CrashDetails.008") :
        e.Module == ModuleKind.Other ? L.T("CrashDetails.009") :
        L.T("CrashDetails.010");
      // When knownNames is set and the name is on the list, the list's spelling is appended in
      // brackets, as in label + " [ntdll.dll]".
      var known = KnownName(e.LocalModuleName);
      return basis + (knownNames && known.Length > 0 ? " [" + known + "]" : "");
    }

    /// <summary>
    /// A crash is grouped only when it is an application crash, its own Match is ExactPath, and
    /// every signature part is present and valid. PatternReport counts current crashes that fail
    /// any of these tests as incomplete.
    /// </summary>
    public static bool CompleteSignature(EventFact e) {
      return e.Kind == EventKind.ApplicationCrash &&
        e.Match == MatchKind.ExactPath &&
        !e.ModuleNameUnavailable &&
        !string.IsNullOrEmpty(e.ModuleIdentityToken) &&
        ValidVersion(e.AppVersionParts) &&
        ValidVersion(e.ModuleVersionParts) &&
        e.FaultOffset.HasValue &&
        Exception(e.ExceptionCode).Length == 8;
    }

    /// <summary>
    /// Joins the five parts with "|" into the grouping key. It is called only for events that pass
    /// CompleteSignature, so the version and offset texts are never the placeholder.
    /// </summary>
    private static string Signature(EventFact e) {
      return e.ModuleIdentityToken + "|" +
        VersionText(e.AppVersionParts) + "|" +
        VersionText(e.ModuleVersionParts) + "|" +
        Exception(e.ExceptionCode) + "|" +
        OffsetText(e.FaultOffset);
    }

    /// <summary>
    /// Builds a localized text report that groups crashes with identical signatures. When the
    /// baseline is comparable, it gives each pattern's count in the baseline and in the current
    /// snapshot.
    /// </summary>
    public static string PatternReport(Snapshot current, Snapshot baseline,
        bool knownNames = false) {
      var sb = new StringBuilder(
        L.T("CrashDetails.011"));
      var currentCrashes = current.Application.Events.Where(x =>
        x.Kind == EventKind.ApplicationCrash).ToArray();
      // The baseline is used only if it is a different object for the same target session, it
      // ended before the current snapshot started, and its AttemptId is empty or differs from the
      // current one. Otherwise its crashes are ignored completely.
      bool comparable = baseline != null && !ReferenceEquals(
        baseline, current) &&
        baseline.TargetSession == current.TargetSession &&
        baseline.EndUtc < current.StartUtc &&
        (baseline.AttemptId == Guid.Empty ||
          baseline.AttemptId != current.AttemptId);
      var baseCrashes = comparable ? baseline.Application.Events.Where(x =>
        x.Kind == EventKind.ApplicationCrash).ToArray() : new EventFact[0];
      // Patterns come from both snapshots, so a pattern seen only in the baseline still gets a
      // line, with a current count of zero.
      var matched = baseCrashes.Concat(currentCrashes)
        .Where(CompleteSignature).ToArray();
      // Only current crashes count as incomplete; incomplete baseline crashes are not reported.
      int incomplete = currentCrashes.Count(x => !CompleteSignature(x));
      if (matched.Length == 0) {
        sb.AppendLine(L.T("CrashDetails.012"));
      }
      int index = 0;
      // Patterns are numbered P01, P02 and so on in first-seen order, baseline first. For example,
      // one baseline crash and two current crashes with the same key form one group, and its count
      // line shows 1 and 2.
      foreach (var group in matched.GroupBy(Signature)) {
        var e = group.First();
        var key = group.Key;
        sb.AppendLine("P" + (++index).ToString("00",
          CultureInfo.InvariantCulture) + ": " +
          ModuleText(e, knownNames) + L.T("CrashDetails.013") + Exception(e.ExceptionCode) +
          L.T("CrashDetails.014") + OffsetText(e.FaultOffset));
        sb.AppendLine(L.T("CrashDetails.015") +
          VersionText(e.AppVersionParts) + L.T("CrashDetails.016") +
          VersionText(e.ModuleVersionParts));
        // Counts are recomputed for each snapshot from the key. Without a comparable baseline,
        // only the current count is shown.
        sb.AppendLine(comparable ?
          L.T("CrashDetails.017") +
          baseCrashes.Count(x => CompleteSignature(x) && Signature(x) == key)
          + L.T("CrashDetails.018") +
          currentCrashes.Count(x => CompleteSignature(x) && Signature(x) == key) + L.T("CrashDetails.019")
          : L.T("CrashDetails.020") +
          currentCrashes.Count(x => CompleteSignature(x) && Signature(x) == key) + L.T("CrashDetails.019"));
      }
      if (currentCrashes.Any(x => x.ModuleNameUnavailable)) {
        sb.AppendLine(L.T("CrashDetails.021"));
      }
      if (incomplete > 0) {
        sb.AppendLine(L.T("CrashDetails.022") + incomplete + L.T("CrashDetails.023"));
      }
      sb.AppendLine(L.T("CrashDetails.024"));
      sb.AppendLine(L.T("CrashDetails.025"));
      // A partial read of either snapshot in use adds a note. The baseline's status matters only
      // when the baseline was comparable.
      if (current.Application.Status != ReadStatus.Complete ||
          (comparable && baseline.Application.Status != ReadStatus.Complete)) {
        sb.AppendLine(L.T("CrashDetails.026"));
      }
      return sb.ToString();
    }

    /// <summary>
    /// Lists at most the first 20 crash events of one snapshot, in event order, with no grouping or
    /// completeness filter. An empty module name is shown as a localized placeholder.
    /// </summary>
    public static string LocalDetails(Snapshot s) {
      var sb = new StringBuilder(L.T("CrashDetails.027"));
      foreach (var e in s.Application.Events.Where(x =>
          x.Kind == EventKind.ApplicationCrash).Take(20)) {
        sb.AppendLine(L.T("CrashDetails.028") + (e.LocalModuleName.Length > 0 ?
          e.LocalModuleName : L.T("CrashDetails.029")) + " / " + ModuleText(e) +
          L.T("CrashDetails.013") + Exception(e.ExceptionCode) + L.T("CrashDetails.030") +
          OffsetText(e.FaultOffset) + L.T("CrashDetails.031") +
          VersionText(e.AppVersionParts) + L.T("CrashDetails.016") +
          VersionText(e.ModuleVersionParts));
      }
      return sb.ToString();
    }
  }
}
