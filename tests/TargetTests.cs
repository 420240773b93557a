/*
 * Checks which executable paths GameProfile.Accepts takes for each game kind, and when the Wilds
 * step rules and catalog replace the general ones.
 */
using System;
using Xunit;

namespace Welvinix.Diagnostics.Tests
{
    public class TargetTests
    {
        [Theory]
        [InlineData(@"C:\Games\Some Game\game.exe", GameKind.General, true)]
        [InlineData(@"d:\Games\game.EXE", GameKind.General, true)]
        [InlineData(@"\\server\share\game.exe", GameKind.General, false)]
        [InlineData(@"Games\game.exe", GameKind.General, false)]
        [InlineData(@"C:\Games\game.exe:stream.exe", GameKind.General, false)]
        [InlineData(@"C:\Games\..\game.exe", GameKind.General, false)]
        [InlineData(@"C:\Games\game.dll", GameKind.General, false)]
        [InlineData(@"C:\Steam\steamapps\common\MonsterHunterWilds\MonsterHunterWilds.exe", GameKind.Wilds, true)]
        [InlineData(@"C:\Steam\steamapps\common\MonsterHunterWilds\monsterhunterwilds.exe", GameKind.Wilds, true)]
        [InlineData(@"C:\Steam\steamapps\common\MonsterHunterWilds\game.exe", GameKind.Wilds, false)]
        [InlineData(@"C:\Games\game.exe", (GameKind)7, false)]
        public void AcceptsOnlyLocalDriveLetterExesThatFitTheProfile(string path, GameKind kind, bool accepted)
        {
            // Local drive-letter paths ending in .exe are accepted in any case. UNC, relative,
            // alternate-stream and ".." paths are refused, as are other extensions, a Wilds path
            // with a different file name, and a kind cast from 7.
            Assert.Equal(accepted, GameProfile.Accepts(path, kind));
        }

        [Fact]
        public void OnlyAWildsLaunchProblemUsesTheWildsRules()
        {
            Assert.True(GameProfile.UsesWildsRules(GameKind.Wilds, GameSymptom.Launch));
            Assert.False(GameProfile.UsesWildsRules(GameKind.Wilds, GameSymptom.Crash));
            Assert.False(GameProfile.UsesWildsRules(GameKind.General, GameSymptom.Launch));
            // Only Wilds with Launch starts from the Wilds steps. Wilds with Freeze gets a catalog
            // exactly as long as the general steps.
            Assert.Equal(WildsProfile.Steps[0].Id, GameProfile.Catalog(GameKind.Wilds, GameSymptom.Launch)[0].Id);
            Assert.Equal(GameProfile.Steps.Length, GameProfile.Catalog(GameKind.Wilds, GameSymptom.Freeze).Length);
        }
    }
}
