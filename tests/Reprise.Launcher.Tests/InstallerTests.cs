/*
 * Exercises the launcher's build installer end to end against the generated update site: each test
 * loads a fresh manifest, installs a build into the per-test data folder, and then checks what
 * StatusOf, the folder layout, Import or UninstallAsync report. The boolean passed beside a build
 * picks the usual package (false) or the fallback one (true), and it must match between install
 * and status calls.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

namespace Reprise.Launcher.Tests
{
    public class InstallerTests : LauncherTest
    {
        private readonly ManifestSource source = new ManifestSource(SiteManifest);
        private readonly Progress<double> progress = new Progress<double>();

        /// <summary>
        /// Reloads the whole manifest on every call, so each test works on its own Build objects
        /// and can change them freely.
        /// </summary>
        private async Task<Build> BuildAsync(string id)
        {
            return (await source.LoadAsync()).Find(id);
        }

        [Fact]
        public async Task AnInstalledBuildFollowsTheManifestsVersion()
        {
            Build build = await BuildAsync("b20130715");
            Assert.Equal(BuildStatus.NotInstalled, Installer.StatusOf(build, false));

            await Installer.InstallAsync(source, build, false, progress);
            Assert.Equal(BuildStatus.Installed, Installer.StatusOf(build, false));
            Assert.True(Directory.Exists(Path.Combine(Paths.BuildDirectory(build.Id, false), "Songs")));

            // Raising the manifest's version above the one just installed is what turns the status
            // into UpdateAvailable, so the installed version must be recorded and compared with
            // the manifest.
            build.Package.Version++;
            Assert.Equal(BuildStatus.UpdateAvailable, Installer.StatusOf(build, false));
        }

        [Fact]
        public async Task ADamagedDownloadIsRefusedAndLeavesNoBuild()
        {
            Build build = await BuildAsync("b20130715");
            // Overwriting the expected digest is the damage under test: the install must throw,
            // mention "checksum", and leave neither a build folder nor a cached download behind.
            build.Package.Sha256 = new string('0', 64);

            InvalidDataException error = await Assert.ThrowsAsync<InvalidDataException>(() => Installer.InstallAsync(source, build, false, progress));
            Assert.Contains("checksum", error.Message);
            Assert.False(Directory.Exists(Paths.BuildDirectory(build.Id, false)));
            Assert.Empty(Directory.GetFiles(Paths.Cache));
        }

        [Fact]
        public async Task TheFallbackPackageLandsInItsOwnFolder()
        {
            Build build = await BuildAsync("b20140323");

            await Installer.InstallAsync(source, build, true, progress);
            Assert.Equal(BuildStatus.Installed, Installer.StatusOf(build, true));
            // Installing the fallback must not mark the usual package as installed: the two live
            // in separate build directories.
            Assert.Equal(BuildStatus.NotInstalled, Installer.StatusOf(build, false));
            Assert.Equal("b20140323 fallback", File.ReadAllText(Path.Combine(Paths.BuildDirectory(build.Id, true), "readme.txt")).Trim());
        }

        [Fact]
        public async Task ImportsGoIntoSongsAndSkinsAndUninstallRemovesBothFolders()
        {
            Build build = await BuildAsync("b20140323");
            await Installer.InstallAsync(source, build, false, progress);
            await Installer.InstallAsync(source, build, true, progress);
            string map = Write("Some Map.osz", "map");
            string skin = Path.Combine(Data, "Handmade.osk");
            // The inner StreamWriter is disposed first, flushing skin.ini into its entry before
            // the archive itself is closed and written out.
            using (ZipArchive zip = ZipFile.Open(skin, ZipArchiveMode.Create))
            using (StreamWriter ini = new StreamWriter(zip.CreateEntry("skin.ini").Open()))
                ini.Write("[General]");

            // The .osz file is copied into Songs under its own name, while the .osk archive is
            // unpacked into Skins under its file name without extension; the Songs/_tmp folder
            // must not survive the import.
            Installer.Import(build, false, new[] { map, skin });
            string folder = Paths.BuildDirectory(build.Id, false);
            Assert.Equal("map", File.ReadAllText(Path.Combine(folder, "Songs", "Some Map.osz")));
            Assert.True(File.Exists(Path.Combine(folder, "Skins", "Handmade", "skin.ini")));
            Assert.False(Directory.Exists(Path.Combine(folder, "Songs", "_tmp")));

            // One uninstall call removes both the usual and the fallback folders of the build.
            await Installer.UninstallAsync(build);
            Assert.False(Directory.Exists(folder));
            Assert.False(Directory.Exists(Paths.BuildDirectory(build.Id, true)));
        }

        [Fact]
        public async Task ASelfInstallingBuildRunsItsSetupAndItsUninstaller()
        {
            Build build = await BuildAsync("lazer");

            await Installer.InstallAsync(source, build, false, progress);
            Assert.Equal(BuildStatus.Installed, Installer.StatusOf(build, false));
            // This build installs itself under LOCALAPPDATA, which LauncherTest points at Data, so
            // its executable path must start there.
            Assert.StartsWith(Data, Installer.ExecutablePath(build, false));

            await Installer.UninstallAsync(build);
            Assert.Equal(BuildStatus.NotInstalled, Installer.StatusOf(build, false));
        }
    }
}
