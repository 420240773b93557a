/*
 * Defines the trace files and folders looked for beside the game executable. It also turns a DLL's
 * version strings and the Steam manifest's LastPlayed value into small classifications, and
 * renders the trace section of the report. OptionalChecks.ReadGameTraces fills Snapshot.Wilds
 * using KnownFiles, ProductMarker and LaunchHistory, and Summary and HasTrace read those facts
 * back.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvinix.Diagnostics
{
    /// <summary>
    /// Directory says whether the name must be a folder. Dll says whether version info is read to
    /// look for a product marker.
    /// </summary>
    public sealed class TraceDefinition { public TraceId Id; public string Name; public bool Directory, Dll; }
    public sealed class TraceFact { public TraceId Id; public TraceState State; public ProductMark Marker; }
    public static class TraceEvidence
    {
        /// <summary>
        /// Four DLL names, one config file and two folders, probed in this order and listed in this
        /// order by Summary.
        /// </summary>
        public static readonly TraceDefinition[] KnownFiles = {
            new TraceDefinition{Id=TraceId.DirectInputProxy,Name="dinput8.dll",Dll=true}, new TraceDefinition{Id=TraceId.DxgiProxy,Name="dxgi.dll",Dll=true},
            new TraceDefinition{Id=TraceId.D3d11Proxy,Name="d3d11.dll",Dll=true}, new TraceDefinition{Id=TraceId.VersionProxy,Name="version.dll",Dll=true},
            new TraceDefinition{Id=TraceId.ReShadeConfig,Name="ReShade.ini"}, new TraceDefinition{Id=TraceId.ReShadeShaders,Name="reshade-shaders",Directory=true}, new TraceDefinition{Id=TraceId.ReFrameworkDirectory,Name="reframework",Directory=true}
        };
        /// <summary>
        /// Needs an exact, case-insensitive match on either the product name or the file
        /// description, so a marker name inside a longer string does not count. The first check
        /// wins.
        /// </summary>
        public static ProductMark ProductMarker(string product,string description)
        {
            if(new[]{product,description}.Any(x=>string.Equals(x,"ReShade",StringComparison.OrdinalIgnoreCase))) return ProductMark.ReShade;
            if(new[]{product,description}.Any(x=>string.Equals(x,"REFramework",StringComparison.OrdinalIgnoreCase))) return ProductMark.ReFramework;
            return ProductMark.None;
        }
        public static LaunchHistoryKind LaunchHistory(string text,DateTime nowUtc)
        {
            // Returns Unknown when the manifest has no AppState or names a different appid. Parse
            // exceptions reach the caller, which reports them as Unavailable.
            KvNode state; if(!SteamText.Parse(text).Children.TryGetValue("AppState",out state)||state.Text("appid")!=WildsProfile.AppId) return LaunchHistoryKind.Unknown;
            // A missing value, or "0", is NoUsefulValue rather than Invalid.
            string raw=state.Text("LastPlayed"); if(string.IsNullOrEmpty(raw)||raw=="0") return LaunchHistoryKind.NoUsefulValue;
            // Only 9 or 10 digits are accepted, meaning seconds from 100000000 to 9999999999.
            // Signs, spaces and other lengths are Invalid.
            if(!Regex.IsMatch(raw,@"\A[0-9]{9,10}\z")) return LaunchHistoryKind.Invalid;
            ulong seconds; if(!ulong.TryParse(raw,out seconds)) return LaunchHistoryKind.Invalid;
            try
            {
                // The catch maps any failure of the date arithmetic to Invalid. Only the kind of
                // result is kept, not the timestamp itself.
                DateTime played=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(seconds);
                // A time up to one day past the collection time is accepted. Anything later is
                // Invalid.
                return played>nowUtc.AddDays(1)?LaunchHistoryKind.Invalid:LaunchHistoryKind.TimestampValue;
            }
            catch { return LaunchHistoryKind.Invalid; }
        }
        public static bool HasTrace(Snapshot s){ return s.Wilds.Traces.Any(x=>x.State==TraceState.Present); }
        public static string Summary(Snapshot s,WildsAnswers a)
        {
            StringBuilder b=new StringBuilder(L.T("TraceEvidence.001"));
            b.AppendLine(L.T("TraceEvidence.002")+WildsProfile.AnswerText(a.WorkedBefore)+L.T("TraceEvidence.003")+WildsProfile.AnswerText(a.DemoWorked));
            b.AppendLine(L.T("TraceEvidence.004"));
            b.AppendLine(L.T("TraceEvidence.005")+Rules.StatusText(s.Wilds.TraceStatus));
            foreach(TraceDefinition def in KnownFiles)
            {
                TraceFact f=s.Wilds.Traces.FirstOrDefault(x=>x.Id==def.Id);
                // A definition gets a line only if a fact with its Id was recorded, so entries not
                // reached before a cancellation are omitted.
                if(f!=null) b.AppendLine("  "+def.Name+": "+(f.State==TraceState.Present?L.T("TraceEvidence.006"):f.State==TraceState.Absent?L.T("TraceEvidence.007"):f.State==TraceState.Denied?L.T("TraceEvidence.008"):L.T("TraceEvidence.009"))+(f.Marker==ProductMark.ReShade?L.T("TraceEvidence.010"):f.Marker==ProductMark.ReFramework?L.T("TraceEvidence.011"):""));
            }
            b.AppendLine(L.T("TraceEvidence.012"));
            // Invalid and Unknown share one text.
            string h=s.Wilds.History==LaunchHistoryKind.TimestampValue?L.T("TraceEvidence.013"):s.Wilds.History==LaunchHistoryKind.NoUsefulValue?L.T("TraceEvidence.014"):L.T("TraceEvidence.015");
            b.AppendLine(L.T("TraceEvidence.016")+h+" / "+Rules.StatusText(s.Wilds.HistoryStatus));
            b.AppendLine(L.T("TraceEvidence.017"));
            return b.ToString();
        }
    }
}
