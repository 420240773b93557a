/*
 * Mutable record of what one crash archive yielded: whether its text and dump parts were read and
 * with what error, entry and module counts, the fault event, and facts about the client modules.
 */
using System;
using System.Collections.Generic;

namespace Welvinix.Diagnostics
{
    public sealed class CrashArchiveFacts
    {
        public ArchiveStatus Status;
        public string TextException = "";
        public bool TextRead;
        public bool TextAdminFlag;
        public bool DumpRead;
        public string DumpException = "";
        public bool UnsupportedParts;
        public int EntryCount;
        public int ModuleCount;
        public EventFact Fault = new EventFact();
        public bool SteamOverlayListed;
        public DateTime? DumpCreatedUtc;
        public bool ClientModulesChecked;
        public readonly List<SteamModuleFact> GameClientModules = new List<SteamModuleFact>();
    }
}
