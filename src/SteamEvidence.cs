/*
 * Gathers and reports evidence about the Steam client install that the user selected.
 * SteamLocal.Read first checks the folder of the chosen steam.exe for every item in
 * SteamEvidence.Items. It then inspects up to four running processes named steam whose main module
 * is that same executable, and records where any listed module was loaded from. SteamEvidence
 * classifies module folders, reduces the collected SteamFacts to one observation and renders a
 * localized summary. Both parts share the Items table, so an entry added there is probed on disk
 * and, if Module is set, also watched for among loaded modules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Welvinix.Diagnostics
{
    /// <summary>
    /// Module marks items that may also appear as loaded modules. Only those are recorded by
    /// AddModule and listed in Summary's module section. The config entry has Module false, so it
    /// is checked as a file only.
    /// </summary>
    public sealed class SteamItemDefinition { public SteamItemId Id; public string Name; public bool Module; }
    public sealed class SteamFileFact { public SteamItemId Id; public TraceState State; public bool Hidden; }
    public sealed class SteamModuleFact { public SteamItemId Id; public ModuleLocation Location; }
    /// <summary>
    /// Reference folders used to classify where a module was loaded from. ClassifyLocation ignores
    /// any entry that is null or not a valid local path.
    /// </summary>
    public sealed class SteamModuleContext
    {
        public string SteamRoot;
        public string WindowsSystem;
        public string WindowsX86;
    }
    /// <summary>
    /// Filled by SteamLocal.Read and read by Observation, NeedsReview and Summary. The limit flags
    /// record why the process results may be incomplete.
    /// </summary>
    public sealed class SteamFacts
    {
        public ReadStatus FileStatus;
        public ReadStatus ProcessStatus;
        public bool RootSelected, MatchingProcessFound, ProcessLimitReached, ModuleLimitReached;
        public readonly List<SteamFileFact> Files=new List<SteamFileFact>();
        public readonly List<SteamModuleFact> Modules=new List<SteamModuleFact>();
    }
    public static class SteamEvidence
    {
        public static readonly SteamItemDefinition[] Items = {
            new SteamItemDefinition{Id=SteamItemId.OpenSteamTool,Name="OpenSteamTool.dll",Module=true}, new SteamItemDefinition{Id=SteamItemId.CloudRedirect,Name="cloud_redirect.dll",Module=true},
            new SteamItemDefinition{Id=SteamItemId.Dwmapi,Name="dwmapi.dll",Module=true}, new SteamItemDefinition{Id=SteamItemId.Xinput14,Name="xinput1_4.dll",Module=true}, new SteamItemDefinition{Id=SteamItemId.LocalDwmapi,Name="localdwmapi.dll",Module=true}, new SteamItemDefinition{Id=SteamItemId.ToolConfig,Name="opensteamtool.toml"}
        };
        /// <summary>
        /// Case-insensitive name lookup that returns null for names not in Items.
        /// </summary>
        public static SteamItemDefinition Known(string name) { return Items.FirstOrDefault(x=>string.Equals(x.Name,name,StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Builds a comparison key. It is null unless the path passes IsLocalDirectory. Otherwise
        /// slashes become backslashes, trailing backslashes are trimmed and the text is
        /// upper-cased, so the equality tests below are effectively case-insensitive. Example:
        /// "c:/Steam/" becomes "C:\STEAM".
        /// </summary>
        private static string Full(string path){ return SteamText.IsLocalDirectory(path)?SteamText.NormalizeLocalPath(path)?.TrimEnd('\\').ToUpperInvariant():null; }
        public static ModuleLocation ClassifyLocation(string fullModulePath, string steamRoot, string windowsSystem, string windowsX86)
        {
            string module=Full(fullModulePath), root=Full(steamRoot), system=Full(windowsSystem), x86=Full(windowsX86);
            // Without a usable module path, or without any usable reference folder, no location
            // can be determined.
            if (module==null || (root==null && system==null && x86==null)) return ModuleLocation.Unknown;
            // A separator index below 3 rejects a module directly in a drive root, such as
            // "C:\X.DLL" (index 2), and a path without any backslash (-1).
            int separator=module.LastIndexOf('\\');
            if (separator<3) return ModuleLocation.Unknown;
            string directory=module.Substring(0,separator);
            // Only the module's immediate folder counts, so a module in a subfolder of the Steam
            // root is Other. The Steam root is tested first and wins if it equals a system folder.
            if (root!=null && directory==root) return ModuleLocation.SteamRoot;
            if ((system!=null && directory==system) || (x86!=null && directory==x86)) return ModuleLocation.WindowsSystem;
            return ModuleLocation.Other;
        }
        public static void AddModule(SteamFacts facts,string name,string path,string steamRoot,string system,string systemX86)
        {
            // Names missing from Items, or not marked Module, are ignored.
            SteamItemDefinition def=Known(name); if(def==null||!def.Module)return;
            ModuleLocation location=ClassifyLocation(path,steamRoot,system,systemX86);
            // Repeats of the same id and location collapse into one fact. The same id loaded from
            // two different folders yields two facts.
            if (!facts.Modules.Any(x=>x.Id==def.Id && x.Location==location)) facts.Modules.Add(new SteamModuleFact{Id=def.Id,Location=location});
        }
        /// <summary>
        /// Order matters. A module seen in the Steam root decides the result even when the process
        /// read was partial. Every other outcome needs a complete read of a matching process, with
        /// no limit hit and no module of unclear location. Example: only system-folder modules on a
        /// complete read gives KnownSystemOnly, and no listed modules at all gives
        /// KnownModulesNotListed.
        /// </summary>
        public static SteamObservation Observation(SteamFacts facts)
        {
            if (facts.Modules.Any(x=>x.Location==ModuleLocation.SteamRoot)) return SteamObservation.RootModuleObserved;
            if (facts.ProcessStatus!=ReadStatus.Complete || facts.MatchingProcessFound==false || facts.ProcessLimitReached || facts.ModuleLimitReached) return SteamObservation.Unknown;
            if (facts.Modules.Any(x=>x.Location==ModuleLocation.Other || x.Location==ModuleLocation.Unknown)) return SteamObservation.Unknown;
            if (facts.Modules.Count == 0) return SteamObservation.KnownModulesNotListed;
            return SteamObservation.KnownSystemOnly;
        }
        /// <summary>
        /// True when any item file exists beside steam.exe, hidden or not and including the config
        /// file, or when any listed module was loaded from the Steam root. Plan uses it to add the
        /// Steam client review step.
        /// </summary>
        public static bool NeedsReview(SteamFacts facts){ return facts.Files.Any(x=>x.State==TraceState.Present)||facts.Modules.Any(x=>x.Location==ModuleLocation.SteamRoot); }
        public static string LocationText(ModuleLocation location)
        {
            // Unknown and any unlisted value share the default text.
            switch(location){ case ModuleLocation.Other: return L.T("SteamEvidence.003"); case ModuleLocation.WindowsSystem: return L.T("SteamEvidence.002"); case ModuleLocation.SteamRoot: return L.T("SteamEvidence.001"); default: return L.T("SteamEvidence.004"); }
        }
        public static string ObservationText(SteamObservation observation)
        {
            switch(observation){
                case SteamObservation.KnownModulesNotListed: return L.T("SteamEvidence.007");
                case SteamObservation.KnownSystemOnly: return L.T("SteamEvidence.006");
                case SteamObservation.RootModuleObserved: return L.T("SteamEvidence.005");
                default: return L.T("SteamEvidence.008");
            }
        }
        /// <summary>
        /// File lines follow the order of facts.Files, which Read fills in Items order. The
        /// observation line is recomputed from the facts on every call.
        /// </summary>
        public static string Summary(SteamFacts facts)
        {
            StringBuilder b=new StringBuilder(L.T("SteamEvidence.009"));
            b.AppendLine(L.T("SteamEvidence.010")+Rules.StatusText(facts.FileStatus));
            // Present files get an extra suffix for hidden or visible. States other than Present,
            // Absent and Denied all share one text.
            foreach(SteamFileFact fact in facts.Files){ SteamItemDefinition def=Items.FirstOrDefault(x=>x.Id==fact.Id); if(def!=null) b.AppendLine("  "+def.Name+": "+(fact.State==TraceState.Present?L.T("SteamEvidence.011")+(fact.Hidden?L.T("SteamEvidence.012"):L.T("SteamEvidence.013")):fact.State==TraceState.Absent?L.T("SteamEvidence.014"):fact.State==TraceState.Denied?L.T("SteamEvidence.015"):L.T("SteamEvidence.016"))); }
            b.AppendLine(L.T("SteamEvidence.017")+Rules.StatusText(facts.ProcessStatus));
            // Only items marked Module are printed here, each with the text for its location.
            foreach(SteamModuleFact fact in facts.Modules){ SteamItemDefinition def=Items.FirstOrDefault(x=>x.Id==fact.Id); if(def!=null&&def.Module) b.AppendLine("  "+def.Name+L.T("SteamEvidence.018")+LocationText(fact.Location)); }
            b.AppendLine(ObservationText(Observation(facts)));
            b.AppendLine(L.T("SteamEvidence.019"));
            b.AppendLine(L.T("SteamEvidence.020"));
            return b.ToString();
        }
    }
    internal static class SteamLocal
    {
        /// <summary>
        /// SteamRoot is the folder of the given steam.exe, or null when the path is empty or
        /// LocalGuard refuses it. The system folders come from the current environment.
        /// </summary>
        internal static SteamModuleContext Context(string steam){ return new SteamModuleContext{SteamRoot=!string.IsNullOrEmpty(steam) && LocalGuard.Allowed(steam,false)?Path.GetDirectoryName(Path.GetFullPath(steam)):null, WindowsSystem=Environment.GetFolderPath(Environment.SpecialFolder.System), WindowsX86=Environment.GetFolderPath(Environment.SpecialFolder.SystemX86)}; }
        internal static void Read(SteamFacts facts,string selectedSteam,CancellationToken token)
        {
            // Only a file literally named steam.exe that LocalGuard allows is examined. Otherwise
            // both statuses become Unavailable, no facts are added and RootSelected stays false.
            if (string.IsNullOrEmpty(selectedSteam) || !string.Equals(Rules.FileName(selectedSteam),"steam.exe",StringComparison.OrdinalIgnoreCase) || !LocalGuard.Allowed(selectedSteam,false)) { facts.FileStatus=facts.ProcessStatus=ReadStatus.Unavailable; return; }
            string selected=Path.GetFullPath(selectedSteam), root=Path.GetDirectoryName(selected);
            facts.RootSelected=true; facts.FileStatus=ReadStatus.Complete;
            foreach(SteamItemDefinition d in SteamEvidence.Items)
            {
                if(token.IsCancellationRequested){facts.FileStatus=facts.ProcessStatus=ReadStatus.Cancelled;return;}
                SteamFileFact fact=new SteamFileFact{Id=d.Id}; facts.Files.Add(fact);
                string path=Path.Combine(root,d.Name);
                try
                {
                    FileAttributes a=File.GetAttributes(path);
                    // A directory or reparse point carrying an item's name is marked Unsupported
                    // and is not followed.
                    if((a & (FileAttributes.Directory|FileAttributes.ReparsePoint))!=0){ fact.State=TraceState.Unsupported; facts.FileStatus=ReadStatus.Partial; continue; }
                    fact.State=TraceState.Present; fact.Hidden=(a & FileAttributes.Hidden)!=0;
                }
                catch(FileNotFoundException){ fact.State=TraceState.Absent; }
                catch(DirectoryNotFoundException){ fact.State=TraceState.Absent; }
                catch(UnauthorizedAccessException){ fact.State=TraceState.Denied; facts.FileStatus=ReadStatus.Partial; }
                catch{ fact.State=TraceState.Unsupported; facts.FileStatus=ReadStatus.Partial; }
            }
            // processes starts as null, so the finally block disposes only what GetProcessesByName
            // returned. It disposes every element, including those past the first four.
            Process[] processes=null;
            // One stopwatch covers all processes and their modules. Passing 10 seconds stops the
            // read with TimedOut.
            Stopwatch elapsed=Stopwatch.StartNew();
            facts.ProcessStatus=ReadStatus.Complete;
            try
            {
                processes=Process.GetProcessesByName("steam");
                // At most four processes are examined. More than that sets ProcessLimitReached and
                // Partial, which makes Observation return Unknown unless a root module was already
                // seen.
                if(processes.Length>4){facts.ProcessLimitReached=true;facts.ProcessStatus=ReadStatus.Partial;}
                foreach(Process p in processes.Take(4))
                {
                    if(token.IsCancellationRequested){facts.ProcessStatus=ReadStatus.Cancelled;return;}
                    if(elapsed.Elapsed>TimeSpan.FromSeconds(10)){facts.ProcessStatus=ReadStatus.TimedOut;return;}
                    // A failure on one process sets the status and moves on to the next process.
                    // Native error 5 becomes AccessDenied and other errors become Partial. A later
                    // success never restores Complete.
                    try
                    {
                        p.Refresh();
                        string exe=p.MainModule?.FileName;
                        // Only a process running exactly the selected executable counts. Other
                        // steam processes are skipped without changing the status.
                        if(exe==null||!string.Equals(Path.GetFullPath(exe),selected,StringComparison.OrdinalIgnoreCase)) continue;
                        facts.MatchingProcessFound=true;
                        ProcessModuleCollection modules=p.Modules;
                        // Modules follow the same pattern: the first 1024 are examined, and more
                        // sets ModuleLimitReached and Partial.
                        if(modules.Count>1024){facts.ModuleLimitReached=true;facts.ProcessStatus=ReadStatus.Partial;}
                        for(int i=0;i<Math.Min(1024,modules.Count);i++)
                        {
                            if(token.IsCancellationRequested){facts.ProcessStatus=ReadStatus.Cancelled;return;}
                            if(elapsed.Elapsed>TimeSpan.FromSeconds(10)){facts.ProcessStatus=ReadStatus.TimedOut;return;}
                            ProcessModule m=modules[i]; SteamItemDefinition def=SteamEvidence.Known(m.ModuleName);
                            if(def!=null&&def.Module)
                            {
                                // Modules are compared with the folder of the selected steam.exe,
                                // not with a context built by SteamLocal.Context.
                                string full=m.FileName, system=Environment.GetFolderPath(Environment.SpecialFolder.System), systemX86=Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                                SteamEvidence.AddModule(facts,def.Name,full,root,system,systemX86);
                            }
                        }
                    }
                    catch(System.ComponentModel.Win32Exception x){ facts.ProcessStatus=x.NativeErrorCode==5?ReadStatus.AccessDenied:ReadStatus.Partial; }
                    catch(UnauthorizedAccessException){ facts.ProcessStatus=ReadStatus.AccessDenied; }
                    catch(System.Security.SecurityException){ facts.ProcessStatus=ReadStatus.AccessDenied; }
                    catch{ facts.ProcessStatus=ReadStatus.Partial; }
                }
                // A Complete read with no matching process means nothing was running from the
                // selected path, which is reported as Unavailable.
                if(!facts.MatchingProcessFound&&facts.ProcessStatus==ReadStatus.Complete) facts.ProcessStatus=ReadStatus.Unavailable;
            }
            catch(UnauthorizedAccessException){ facts.ProcessStatus=ReadStatus.AccessDenied; }
            catch{ facts.ProcessStatus=ReadStatus.Unavailable; }
            finally{ if(processes!=null) foreach(Process p in processes) p.Dispose(); }
        }
    }
}
