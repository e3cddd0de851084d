/*
 * Checks the skin catalogue and SkinInstaller: LoadSkinsAsync reads the skins listed by the
 * manifest, InstallAsync verifies and unpacks a skin into a build's skins folder, and Use records
 * the chosen skin in the build's game settings file. Each install test also expects the download
 * cache to be empty afterwards, whether the install succeeded or was refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Reprise.Launcher.Tests
{
    public class SkinTests : LauncherTest
    {
        private readonly ManifestSource source = new ManifestSource(SiteManifest);
        /// <summary>
        /// Only the Id is needed here; this build never has to come from the manifest.
        /// </summary>
        private readonly Build build = new Build { Id = "b20140323" };

        private async Task<List<Skin>> SkinsAsync()
        {
            return await source.LoadSkinsAsync(await source.LoadAsync());
        }

        [Fact]
        public async Task TheSkinsListLoads()
        {
            List<Skin> skins = await SkinsAsync();

            // Skins keep manifest order; a preview digest is optional, while the preview file
            // itself must still resolve to an existing path.
            Assert.Equal(new[] { "minimal-dark", "classic-blue" }, skins.Select(s => s.Id));
            Assert.NotNull(skins[0].PreviewSha256);
            Assert.Null(skins[1].PreviewSha256);
            Assert.True(File.Exists(source.Resolve(skins[1].Preview)));
            // A manifest with no skins yields an empty list, not null.
            Assert.Empty(await source.LoadSkinsAsync(new Manifest()));
        }

        [Fact]
        public async Task AnInstalledSkinIsInTheBuildsSkins()
        {
            Skin skin = (await SkinsAsync())[0];
            Assert.False(SkinInstaller.IsInstalled(build, false, skin));

            await SkinInstaller.InstallAsync(source, build, false, skin, new Progress<double>());
            Assert.True(SkinInstaller.IsInstalled(build, false, skin));
            // The skin is unpacked into a folder named after its display Name, not its Id.
            Assert.True(File.Exists(Path.Combine(SkinInstaller.SkinsFolder(build, false), skin.Name, "skin.ini")));
            Assert.Empty(Directory.GetFiles(Paths.Cache));
        }

        [Fact]
        public async Task ASkinWhoseChecksumDoesntMatchIsRefused()
        {
            Skin skin = (await SkinsAsync())[0];
            // Overwriting the expected digest must make the install throw and leave no installed
            // skin and no cached file.
            skin.Sha256 = new string('0', 64);

            await Assert.ThrowsAsync<InvalidDataException>(() => SkinInstaller.InstallAsync(source, build, false, skin, new Progress<double>()));
            Assert.False(SkinInstaller.IsInstalled(build, false, skin));
            Assert.Empty(Directory.GetFiles(Paths.Cache));
        }

        [Fact]
        public void TheSkinUsedIsTheOneTheSettingsFileNames()
        {
            var dark = new Skin { Name = "Minimal Dark" };
            var blue = new Skin { Name = "Classic Blue" };
            var other = new Build { Id = "b20130715" };
            Directory.CreateDirectory(Paths.BuildDirectory(build.Id, false));
            Directory.CreateDirectory(Paths.BuildDirectory(other.Id, false));
            // Use rewrites only the Skin line, so the Username written here must still read back
            // afterwards.
            File.WriteAllText(GameSettings.ConfigPath(build, false), "Skin = Default\nUsername = kite\n");

            SkinInstaller.Use(build, false, dark);
            // The other build has a folder but no settings file; Use must still record the choice
            // for it.
            SkinInstaller.Use(other, false, blue);

            Assert.True(SkinInstaller.InUse(build, false, dark));
            Assert.False(SkinInstaller.InUse(build, false, blue));
            Assert.Equal("kite", GameSettings.Read(build, false)["Username"]);
            Assert.True(SkinInstaller.InUse(other, false, blue));
        }
    }
}
