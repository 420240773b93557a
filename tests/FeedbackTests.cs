/*
 * Checks FeedbackExport.Build, which turns action records, plus coarse environment facts from a
 * snapshot when allowed, into a JSON string. Snap builds a launch snapshot from an OS version and
 * a list of GPU vendor and driver pairs. Json parses the output with the framework JSON reader
 * into XML elements, so fields can be read by name. Build either writes every record it is given
 * or throws FormatException; no test expects it to drop records to fit.
 */
using System;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace Welvinix.Diagnostics.Tests
{
    public class FeedbackTests
    {
        /// <summary>
        /// State defaults to Tried, which pairs with real outcomes; tests pass Skipped together
        /// with NotTried.
        /// </summary>
        static ActionRecord R(string id, ActionOutcome outcome, StepState state = StepState.Tried)
        {
            return new ActionRecord { ActionId = id, State = state, Outcome = outcome };
        }

        // gpus: "vendor/driver;vendor/driver"
        static Snapshot Snap(string os, string gpus, GameKind game = GameKind.Wilds)
        {
            var s = new Snapshot { Game = game, Symptom = GameSymptom.Launch };
            s.Hardware.OsVersion = os;
            // Empty input adds no GPU; each entry is split on '/', so vendor names must not
            // contain one.
            foreach (string g in gpus.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                s.Hardware.Gpus.Add(new GpuFact { Vendor = g.Split('/')[0], DriverVersion = g.Split('/')[1] });
            return s;
        }

        // Parsing also proves the hand-built text is valid JSON.
        static XElement Json(string text)
        {
            // The framework reader maps JSON keys to element names and array items to child
            // elements; Max quotas lift its size limits.
            using (var r = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(text), XmlDictionaryReaderQuotas.Max))
                return XElement.Load(r);
        }

        [Fact]
        public void BuildWritesChosenRecordsAndEnvironment()
        {
            var records = new[] { R("wilds-driver", ActionOutcome.Improved), R("wilds-mods", ActionOutcome.NotTried, StepState.Skipped) };
            var snap = Snap("10.0.22631", "NVIDIA/31.0.15.5222");
            // The third argument allows environment fields; a single-GPU snapshot yields both
            // vendor and driver.
            var json = Json(FeedbackExport.Build(records, snap, true, "launch-crash"));
            Assert.Equal("launch-crash", (string)json.Element("symptom"));
            Assert.Equal("1", (string)json.Element("schema_version"));
            // Records keep their order, and outcomes are written as lowercase hyphenated names.
            Assert.Equal(new[] { "wilds-driver:improved", "wilds-mods:not-tried" },
                json.Element("actions").Elements().Select(x => (string)x.Element("action_id") + ":" + (string)x.Element("outcome")));
            Assert.Equal("windows-11", (string)json.Element("os_family"));
            Assert.Equal("nvidia", (string)json.Element("gpu_vendor"));
            Assert.Equal("31.0.15.5222", (string)json.Element("driver_version"));
            // Environment is left out both when the flag is false and when no snapshot is given;
            // both calls also omit the symptom argument, which is written as unknown.
            foreach (var plain in new[] { Json(FeedbackExport.Build(records, snap, false)), Json(FeedbackExport.Build(records, null, true)) })
            {
                Assert.Equal("unknown", (string)plain.Element("symptom"));
                Assert.Null(plain.Element("os_family"));
                Assert.Null(plain.Element("gpu_vendor"));
                Assert.Null(plain.Element("driver_version"));
            }
        }

        [Theory]
        [InlineData("unknown-outcome")]
        [InlineData("nine")]
        [InlineData("repeated")]
        [InlineData("general")]
        [InlineData("none")]
        [InlineData("not-allowed")]
        [InlineData("inconsistent")]
        [InlineData("symptom")]
        public void BuildRefusesInsteadOfTrimming(string fault)
        {
            // Eight allowed ids with Resolved form a valid base; nine needs AllowedActions to hold
            // at least nine ids, and none gives an empty list.
            var records = FeedbackExport.AllowedActions.Take(fault == "nine" ? 9 : fault == "none" ? 0 : 8).Select(x => R(x, ActionOutcome.Resolved)).ToList();
            if (fault == "unknown-outcome") records[0].Outcome = ActionOutcome.Unknown;
            if (fault == "repeated") records[1].ActionId = records[0].ActionId;
            // files is a step id outside AllowedActions.
            if (fault == "not-allowed") records[0].ActionId = "files";
            if (fault == "inconsistent") records[0].State = StepState.Skipped;
            // A General snapshot is refused even with valid records.
            var snap = Snap("10.0.19045", "", fault == "general" ? GameKind.General : GameKind.Wilds);
            // freeze is not an accepted symptom value, while in-game-crash is.
            string symptom = fault == "symptom" ? "freeze" : "in-game-crash";
            Assert.Throws<FormatException>(() => FeedbackExport.Build(records, snap, true, symptom));
            // The first eight of the same records pass, so eight is the most Build accepts.
            if (fault == "nine") Assert.NotNull(FeedbackExport.Build(records.Take(8).ToList(), snap, true, symptom));
        }

        [Theory]
        [InlineData("10.0.22631", "windows-11")]
        [InlineData("10.0.22000", "windows-11")]
        [InlineData("10.0.19045", "windows-10")]
        [InlineData("6.1.7601", "unknown")]
        [InlineData("10.0.22631.1", "unknown")]
        [InlineData(null, "unknown")]
        public void OsFamilyMapsOnlyWindowsTenBuilds(string os, string family)
        {
            // Only three-part 10.0 versions are mapped: builds 22000 and above give windows-11,
            // 19045 gives windows-10, and the four-part 10.0.22631.1 gives unknown.
            var json = Json(FeedbackExport.Build(new[] { R("wilds-files", ActionOutcome.Resolved) }, Snap(os, ""), true));
            Assert.Equal(family, (string)json.Element("os_family"));
        }

        [Theory]
        [InlineData("NVIDIA Corporation/31.0.15.5222;NVIDIA Corporation/31.0.15.5222", "nvidia", "31.0.15.5222")]
        [InlineData("Advanced Micro Devices, Inc./31.0.24033.1003", "amd", "31.0.24033.1003")]
        [InlineData("Intel(R) Corporation/31.0.101.5333", "intel", "31.0.101.5333")]
        [InlineData("Qualcomm/31.0.1000.1", "other", "31.0.1000.1")]
        [InlineData("NVIDIA/31.0.15.5222;Intel/31.0.101.5333", "unknown", null)]
        [InlineData("", "unknown", null)]
        [InlineData("NVIDIA/1.2.3.4", "nvidia", null)]
        [InlineData("NVIDIA/31.0.15.5222.1", "nvidia", null)]
        public void GpuVendorAndSharedDriverVersion(string gpus, string vendor, string driver)
        {
            // Vendor names are reduced to short lowercase tags, and two GPUs with the same vendor
            // and driver count as one.
            var json = Json(FeedbackExport.Build(new[] { R("wilds-files", ActionOutcome.Resolved) }, Snap("10.0.19045", gpus), true));
            // Mixed vendors give unknown with no driver; a driver version of another shape is
            // dropped while the vendor stays.
            Assert.Equal(vendor, (string)json.Element("gpu_vendor"));
            Assert.Equal(driver, (string)json.Element("driver_version"));
        }
    }
}
