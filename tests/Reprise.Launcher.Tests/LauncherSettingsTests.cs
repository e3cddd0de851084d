/*
 * Checks that LauncherSettings round-trips through Save and Load, and that Load returns defaults
 * rather than throwing when settings.json under Paths.Root is absent or holds truncated JSON.
 */
using System.IO;
using Xunit;

namespace Reprise.Launcher.Tests
{
    public class LauncherSettingsTests : LauncherTest
    {
        [Fact]
        public void SavedSettingsComeBack()
        {
            new LauncherSettings { AutoStart = true, UseFallback = true, SelectedBuild = "b20140323", ShareFolders = true, SyncGameSettings = true }.Save();

            LauncherSettings loaded = LauncherSettings.Load();
            Assert.True(loaded.AutoStart && loaded.UseFallback && loaded.ShareFolders && loaded.SyncGameSettings);
            Assert.Equal("b20140323", loaded.SelectedBuild);
        }

        [Fact]
        public void AMissingOrBrokenFileGivesTheDefaults()
        {
            Assert.Null(LauncherSettings.Load().SelectedBuild);

            Directory.CreateDirectory(Paths.Root);
            // The JSON is cut off mid-literal, so Load has to recover from a parse failure, not
            // just from a missing file.
            File.WriteAllText(Path.Combine(Paths.Root, "settings.json"), "{ \"AutoStart\": tru");
            LauncherSettings loaded = LauncherSettings.Load();
            Assert.False(loaded.AutoStart);
            Assert.Null(loaded.SelectedBuild);
        }
    }
}
