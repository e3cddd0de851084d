/*
 * Checks how PlayerInfo formats a player's summary lines and how ServerInfo.LastUsername finds the
 * newest remembered username among the per-build settings files under Data.
 */
using System;
using System.IO;
using Xunit;

namespace Reprise.Launcher.Tests
{
    public class ServerInfoTests : LauncherTest
    {
        [Fact]
        public void APlayersLinesShowTheRankOrUnrankedAndRelaxOnlyWithRelaxPp()
        {
            var ranked = new PlayerInfo { Rank = 1234, Pp = 4321.6, Accuracy = 98.456, Level = 87, RelaxPp = 6543.4, RelaxRank = 321 };
            var unranked = new PlayerInfo { Pp = 152.2, Accuracy = 91.2, Level = 12, RelaxPp = 10 };

            // Pp is rounded to a whole number (4321.6 shows as 4,322) and accuracy to two decimals
            // (98.456 shows as 98.46%).
            Assert.Equal("#1,234  ·  4,322pp  ·  98.46%  ·  Lv87", ranked.Line);
            Assert.Equal("Relax  #321  ·  6,543pp", ranked.RelaxLine);
            Assert.Equal("unranked  ·  152pp  ·  91.20%  ·  Lv12", unranked.Line);
            Assert.Equal("Relax  unranked  ·  10pp", unranked.RelaxLine);
            // With no RelaxPp there is no relax line at all; a zero rank shows as "unranked"
            // instead.
            Assert.Null(new PlayerInfo { Pp = 100 }.RelaxLine);
        }

        [Fact]
        public void TheUsernameComesFromTheNewestSettingsFileThatHasOne()
        {
            Assert.Null(ServerInfo.LastUsername());
            DateTime now = DateTime.UtcNow;
            File.SetLastWriteTimeUtc(Write("Reprise/Builds/b20130715/osu!.a.cfg", "Username = wren\n"), now.AddHours(-2));
            File.SetLastWriteTimeUtc(Write("Reprise/Builds/b20140323/osu!.b.cfg", "VolumeMusic = 40\nUsername = kite\n"), now.AddHours(-1));
            // The newest file has no Username line, so it is skipped and the next newest one that
            // has one, "kite", wins over the older "wren".
            File.SetLastWriteTimeUtc(Write("Reprise/Builds/b20140323@fallback/osu!.c.cfg", "VolumeMusic = 60\n"), now);

            Assert.Equal("kite", ServerInfo.LastUsername());
        }
    }
}
