/*
 * Builds a small JSON feedback document listing the troubleshooting actions a user tried for one
 * game and how each turned out, optionally with a coarse environment summary. Build checks every
 * input against fixed allow-lists and throws FormatException on any violation instead of returning
 * output. It then writes the JSON by hand, inserting only strings from those lists, fixed literals
 * or validated version strings. Finally the result is rejected if its UTF-8 size exceeds MaxBytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvinix.Diagnostics {
  public static class FeedbackExport {
    public const int SchemaVersion = 1;
    /// <summary>
    /// Upper limit, in UTF-8 bytes, for the whole document. Build checks it only after the text is
    /// fully assembled.
    /// </summary>
    public const int MaxBytes = 4096;
    public const string RuleVersion = "0.6.0";
    public const bool PublicIntakeVerified = false;
    public const string PageUrl =
      "https://tool-site.example/diagnostic-feedback";
    /// <summary>
    /// These are the only action ids Build accepts. Ids are written into the JSON without escaping,
    /// so entries must not contain quotes or backslashes.
    /// </summary>
    public static readonly string[] AllowedActions = {
      "wilds-files", "wilds-driver", "wilds-capture",
      "wilds-admin-flag", "wilds-compatibility", "wilds-mods",
      "wilds-traces", "wilds-textures", "wilds-security",
      "wilds-requirements", "wilds-records", "wilds-stop",
      "wilds-steam-client-review"
    };
    public static readonly string[] Symptoms = {
      "unknown", "launch-crash", "black-screen",
      "graphics-error", "shader-preparation", "in-game-crash"
    };

    /// <summary>
    /// Accepts one to four dot-separated groups of up to five digits, such as "0.6.0" or
    /// "31.0.15.5222". Unlike CrashDetails.VersionParts, it does not limit a group to 65535.
    /// </summary>
    public static bool ValidVersion(string value) {
      return value != null && value.Length <= 23 && Regex.IsMatch(
        value, "\\A[0-9]{1,5}(\\.[0-9]{1,5}){0,3}\\z");
    }

    /// <summary>
    /// Maps each outcome to a fixed wire string, and any other value gives "unknown". Build rejects
    /// undefined and Unknown outcomes before this is called.
    /// </summary>
    public static string Outcome(ActionOutcome value) {
      switch (value) {
        case ActionOutcome.Resolved: return "resolved";
        case ActionOutcome.Improved: return "improved";
        case ActionOutcome.Unchanged: return "unchanged";
        case ActionOutcome.Worse: return "worse";
        case ActionOutcome.NotTried: return "not-tried";
        default: return "unknown";
      }
    }

    public static string Build(IList<ActionRecord> selected,
        Snapshot snapshot, bool includeEnvironment,
        string symptom = "unknown") {
      // A null snapshot is allowed and only leaves out the environment fields; a snapshot for any
      // other game is rejected.
      if (snapshot != null && snapshot.Game != GameKind.Wilds) {
        throw new FormatException();
      }
      if (!Symptoms.Contains(symptom)) {
        throw new FormatException();
      }
      // Requires one to eight actions with distinct, allowed ids. Each must have a defined outcome
      // other than Unknown, and ActionJournal.Consistent must accept its recorded state together
      // with that outcome.
      if (selected == null || selected.Count < 1 ||
          selected.Count > 8 || selected.Select(x => x.ActionId)
            .Distinct().Count() != selected.Count ||
          selected.Any(x => !AllowedActions.Contains(x.ActionId) ||
            !Enum.IsDefined(typeof(ActionOutcome), x.Outcome) ||
            x.Outcome == ActionOutcome.Unknown ||
            !ActionJournal.Consistent(x.State, x.Outcome))) {
        throw new FormatException();
      }
      if (!ValidVersion(Rules.Version) || !ValidVersion(RuleVersion)) {
        throw new FormatException();
      }
      var sb = new StringBuilder("{\n");
      sb.Append("  \"schema_version\": " + SchemaVersion + ",\n");
      sb.Append("  \"game_id\": \"monster-hunter-wilds\",\n");
      sb.Append("  \"symptom\": \"" + symptom + "\",\n");
      sb.Append("  \"source\": \"native-windows\",\n");
      sb.Append("  \"tool_version\": \"" + Rules.Version + "\",\n");
      sb.Append("  \"rule_version\": \"" + RuleVersion + "\"");
      if (includeEnvironment && snapshot != null) {
        string os = "unknown";
        var parts = (snapshot.Hardware.OsVersion ?? "").Split('.');
        int major, minor, build;
        // Only a three-part "10.0.build" version is classified. A build of 22000 or higher counts
        // as windows-11, so "10.0.22631" gives windows-11 and "10.0.19045" gives windows-10;
        // anything else stays "unknown".
        if (parts.Length == 3 && int.TryParse(parts[0], out major) &&
            int.TryParse(parts[1], out minor) &&
            int.TryParse(parts[2], out build) &&
            major == 10 && minor == 0) {
          os = build >= 22000 ? "windows-11" : "windows-10";
        }
        sb.Append(",\n  \"os_family\": \"" + os + "\"");
        var vendors = snapshot.Hardware.Gpus.Select(x =>
          Rules.VendorCode(x.Vendor)).Distinct().ToArray();
        // Exactly one distinct vendor code is mapped. No GPUs or mixed vendors give "unknown", and
        // a single vendor that is not on the list gives "other".
        var gpuVendor = vendors.Length == 1 ?
          vendors[0] == "NVIDIA" ? "nvidia" :
          vendors[0] == "AMD" ? "amd" :
          vendors[0] == "Intel" ? "intel" : "other" : "unknown";
        sb.Append(",\n  \"gpu_vendor\": \"" + gpuVendor + "\"");
        var versions = snapshot.Hardware.Gpus
          .Select(x => x.DriverVersion).Distinct().ToArray();
        // The driver version is written only when all GPUs report the same one and it passes both
        // version checks. Otherwise the field is left out entirely.
        if (versions.Length == 1 && ValidVersion(versions[0]) &&
            Rules.NumericVersionValue(versions[0]) != null) {
          sb.Append(",\n  \"driver_version\": \"" + versions[0] + "\"");
        }
      }
      sb.Append(",\n  \"actions\": [\n");
      for (int i = 0; i < selected.Count; i++) {
        var item = selected[i];
        sb.Append("    {\"action_id\":\"" + item.ActionId +
          "\",\"outcome\":\"" + Outcome(item.Outcome) +
          "\",\"evidence\":\"self-report\"}");
        // Leaving out the comma after the last element keeps the array valid JSON.
        sb.Append(i + 1 < selected.Count ? ",\n" : "\n");
      }
      sb.Append("  ]\n}\n");
      var text = sb.ToString();
      if (Encoding.UTF8.GetByteCount(text) > MaxBytes) throw new FormatException();
      return text;
    }
  }
}
