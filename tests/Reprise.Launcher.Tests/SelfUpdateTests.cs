/*
 * Tests the launcher's own update path: SelfUpdate.Newer filters the manifest's release,
 * InstallAsync refuses a download whose hash does not match, and Replace swaps the running
 * executable with a downloaded one while keeping the old copy as ".old".
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Reprise.Launcher.Tests
{
    public class SelfUpdateTests : LauncherTest
    {
        /// <summary>
        /// Wraps one release in a manifest with a Download set, so only the version decides whether
        /// Newer offers it.
        /// </summary>
        private static LauncherRelease Offered(string version)
        {
            return SelfUpdate.Newer(new Manifest { Launcher = new LauncherRelease { Version = version, Download = "launcher/Reprise.Launcher.exe" } });
        }

        [Fact]
        public void OnlyANewerVersionThatParsesIsOffered()
        {
            Assert.NotNull(Offered("99.0"));
            Assert.Null(Offered(SelfUpdate.Current.ToString()));
            Assert.Null(Offered("0.9"));
            Assert.Null(Offered("next"));
            // Even a newer version is not offered without a Download, and an empty manifest offers
            // nothing.
            Assert.Null(SelfUpdate.Newer(new Manifest { Launcher = new LauncherRelease { Version = "99.0" } }));
            Assert.Null(SelfUpdate.Newer(new Manifest()));
        }

        [Fact]
        public async Task AReleaseWhoseHashDoesntMatchIsRefused()
        {
            string download = Write("Reprise.Launcher.exe", "not the launcher");
            var release = new LauncherRelease { Version = "99.0", Download = download, Sha256 = new string('0', 64) };

            // A hash mismatch is reported as false rather than an exception, and no ".new" file
            // may be left beside the executable.
            Assert.False(await SelfUpdate.InstallAsync(new ManifestSource(download), release, new Progress<double>()));
            Assert.False(File.Exists(Application.ExecutablePath + ".new"));
        }

        [Fact]
        public void TheOldExeMakesWayAndComesBackWhenTheNewOneCant()
        {
            string exe = Write("launcher.exe", "old");
            string downloaded = Write("launcher.exe.new", "new");

            SelfUpdate.Replace(exe, downloaded);
            Assert.Equal("new", File.ReadAllText(exe));
            Assert.Equal("old", File.ReadAllText(exe + ".old"));

            // The downloaded file was moved by the first call, so this swap cannot finish; it must
            // throw and put the current executable back, leaving "new" in place.
            Assert.ThrowsAny<IOException>(() => SelfUpdate.Replace(exe, downloaded));
            Assert.Equal("new", File.ReadAllText(exe));
        }
    }
}
