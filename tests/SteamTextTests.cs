/*
 * Checks SteamText, which reads the quoted key-value text of a library folder list and of an app
 * manifest. It throws FormatException for text the grammar does not allow.
 */
using System;
using Xunit;

namespace Welvinix.Diagnostics.Tests
{
    public class SteamTextTests
    {
        [Fact]
        public void LibraryPathsReadsNumberedLocalFoldersOnce()
        {
            const string vdf = "\"libraryfolders\"\n{\n\t\"contentstatsid\"\t\"123\"\n"
                + "\t\"0\"\n\t{\n\t\t\"path\"\t\t\"C:\\\\Program Files (x86)\\\\Steam\"\n\t\t\"apps\" { \"2246340\" \"1\" }\n\t}\n"
                + "\t\"1\"\t{ \"path\" \"D:\\\\SteamLibrary\" } // second drive\n"
                + "\t\"2\"\t{ \"path\" \"d:\\\\steamlibrary\" }\n"
                + "\t\"3\"\t{ \"path\" \"\\\\\\\\nas\\\\games\" }\n"
                + "\t\"4\"\t\"E:/Games\"\n}\n";
            // Entries 0, 1 and 4 are kept in order. Entry 2 repeats entry 1 apart from case and
            // entry 3 is a network share, so both drop out. The non-numbered contentstatsid key
            // and the trailing // comment are passed over, and entry 4, a bare string value, still
            // counts as a path.
            Assert.Equal(new[] { @"C:\Program Files (x86)\Steam", @"D:\SteamLibrary", "E:/Games" }, SteamText.LibraryPaths(vdf));
            Assert.Empty(SteamText.LibraryPaths("\"other\" { }"));
        }

        [Fact]
        public void InstallDirectoryNeedsTheWildsAppIdAndOnePlainFolderName()
        {
            Func<string, string, string> acf = (id, dir) => "\"AppState\"\n{\n\t\"appid\"\t\"" + id + "\"\n\t\"name\"\t\"Monster Hunter Wilds\"\n\t\"installdir\"\t\"" + dir + "\"\n}\n";
            Assert.Equal("MonsterHunterWilds", SteamText.InstallDirectory(acf("2246340", "MonsterHunterWilds")));
            // An app id one digit off, an install directory of "..", one containing a backslash,
            // and one ending in a dot each give null.
            Assert.Null(SteamText.InstallDirectory(acf("2246341", "MonsterHunterWilds")));
            Assert.Null(SteamText.InstallDirectory(acf("2246340", "..")));
            Assert.Null(SteamText.InstallDirectory(acf("2246340", "a\\\\b")));
            Assert.Null(SteamText.InstallDirectory(acf("2246340", "Wilds.")));
        }

        [Theory]
        [InlineData("\"a\" \"1\" \"A\" \"2\"")]
        [InlineData("\"a\" \"x\\ny\"")]
        [InlineData("\"a\" { \"b\" \"1\"")]
        [InlineData("\"a\" \"1\" }")]
        [InlineData("\"a\" { \"b\" { \"c\" { \"d\" { \"e\" { \"f\" { \"g\" { \"h\" { \"i\" { } } } } } } } } }")]
        [InlineData("\"a\" \"unclosed")]
        [InlineData("a \"1\"")]
        public void ParseRefusesWhatTheGrammarDoesNotAllow(string text)
        {
            // Each input breaks one rule: a key repeated in another case, a raw newline inside a
            // value, an unclosed brace, a stray closing brace, braces nested nine deep, an
            // unclosed quote, or an unquoted key.
            Assert.Throws<FormatException>(() => SteamText.Parse(text));
        }
    }
}
