namespace Welvinix.Diagnostics{public sealed class SteamEntry{public string GamePath,SteamExe;}}
