/*
 * Covers manifest loading and address resolution in ManifestSource, and the rule in Build that
 * picks the fallback package only when it has a download. Relative addresses resolve against the
 * manifest's own location, whether that is a local file or an HTTP URL, and absolute addresses
 * pass through unchanged.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Reprise.Launcher.Tests
{
    public class ManifestTests : LauncherTest
    {
        [Fact]
        public async Task TheManifestLoadsFromALocalPathAndItsAddressesResolve()
        {
            var source = new ManifestSource(SiteManifest);
            Manifest manifest = await source.LoadAsync();

            // Builds come back in manifest order, and Find returns null both for a null id and for
            // an id the manifest lacks.
            Assert.Equal(new[] { "b20140323", "b20130715", "b20150101", "lazer" }, manifest.AllBuilds().Select(b => b.Id));
            Assert.Null(manifest.Find(null));
            Assert.Null(manifest.Find("b19990101"));
            string download = source.Resolve(manifest.Find("b20140323").Package.Download);
            Assert.True(Path.IsPathRooted(download) && File.Exists(download));
            Assert.Equal(SiteManifest, source.Resolve(SiteManifest));

            var remote = new ManifestSource("http://localhost:8000/site/manifest.json");
            // For a remote manifest the relative path replaces the last segment:
            // ".../site/manifest.json" plus "builds/b20140323.zip" gives
            // ".../site/builds/b20140323.zip".
            Assert.Equal("http://localhost:8000/site/builds/b20140323.zip", remote.Resolve("builds/b20140323.zip"));
            Assert.Equal("https://cdn.example/b.zip", remote.Resolve("https://cdn.example/b.zip"));
        }

        [Fact]
        public void TheFallbackPackageAppliesOnlyWhenItCanBeDownloaded()
        {
            var usual = new Package { Version = 1, Download = "builds/a.zip" };
            var withFallback = new Build { Package = usual, Fallback = new Package { Version = 1, Download = "builds/a-fallback.zip" } };
            // This fallback has a version but no Download, so it counts as not usable.
            var fallbackNotReady = new Build { Package = usual, Fallback = new Package { Version = 1 } };

            Assert.Same(withFallback.Fallback, withFallback.PackageFor(true));
            Assert.Same(usual, withFallback.PackageFor(false));
            Assert.False(fallbackNotReady.UsesFallback(true));
            Assert.Same(usual, fallbackNotReady.PackageFor(true));
            // A default Build still returns a Package object, whose Download is simply null.
            Assert.Null(new Build().PackageFor(false).Download);
        }
    }
}
