using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Reprise.Launcher.Tests
{
    public class GameSettingsTests : LauncherTest
    {
        private readonly Build current = new Build { Id = "b20140323", Name = "b20140323" };
        private readonly Build old = new Build { Id = "b20130715", Name = "b20130715" };

        private string SettingsFile(Build build, params string[] lines)
        {
            Directory.CreateDirectory(Paths.BuildDirectory(build.Id, false));
            File.WriteAllLines(GameSettings.ConfigPath(build, false), lines);
            return GameSettings.ConfigPath(build, false);
        }

        [Fact]
        public void OnlyWhatTheBuildWritesAndCanBeDecodedIsOffered()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Fullscreen", "BorderlessWindow" }, { "Width", "1280" }, { "Height", "720" }, { "FrameSync", "Sometimes" },
                { "VolumeMusic", "loud" }, { "Offset", "-12" }, { "RawInput", "2" }, { "Video", "1" }
            };
            Assert.Equal(new[] { "Fullscreen", "Width", "Offset", "Video" }, GameSettings.Offered(current, values).Select(s => s.Key));

            values["Fullscreen"] = "1";
            SettingInfo fullscreen = GameSettings.Offered(old, values)[0];
            Assert.Equal(SettingKind.Toggle, fullscreen.Kind);
            Assert.Equal(SettingKind.Choice, GameSettings.Offered(current, values)[0].Kind);
        }

        [Fact]
        public void WriteReplacesEveryLineOfAKeyInItsOwnSpellingAndAppendsTheRest()
        {
            string path = SettingsFile(current, "# the game's own", "volumemusic = 50", "VolumeMusic = 60", "Language = en");

            GameSettings.Write(current, false, new Dictionary<string, string> { { "VolumeMusic", "70" }, { "DimLevel", "20" } });

            Assert.Equal(new[] { "# the game's own", "volumemusic = 70", "VolumeMusic = 70", "Language = en", "DimLevel = 20" }, File.ReadAllLines(path));
        }

        [Fact]
        public void SyncCarriesTheNewestFileOverInTheFormTheTargetWrites()
        {
            string from = SettingsFile(current, "FrameSync = Limit240", "Fullscreen = BorderlessWindow", "Skin = Minimal Dark",
                "VolumeMusic = 40", "Language = const_auto", "keyOsuLeft = X", "DimLevel = 30");
            string to = SettingsFile(old, "FrameSync = 0", "Fullscreen = 0", "Skin = Default", "VolumeMusic = 80", "Language = en", "keyOsuLeft = Z");
            File.SetLastWriteTimeUtc(to, DateTime.UtcNow.AddHours(-1));

            Assert.Same(current, GameSettings.Sync(old, false, new[] { current, old }));
            Assert.Equal(new[] { "FrameSync = 2", "Fullscreen = 1", "Skin = Default", "VolumeMusic = 40", "Language = en", "keyOsuLeft = X" }, File.ReadAllLines(to));

            // the carried-over file takes a time just before its source: back the other way, the
            // source is the newest and nothing is carried
            Assert.Null(GameSettings.Sync(current, false, new[] { current, old }));
            Assert.Contains("FrameSync = Limit240", File.ReadAllLines(from));

            // a build that writes names gets a name for a number
            File.Delete(from);
            GameSettings.Sync(current, false, new[] { current, old });
            Assert.Contains("FrameSync = Unlimited", File.ReadAllLines(from));
        }
    }
}
