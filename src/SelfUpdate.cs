using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    // Keeping the launcher itself up to date. It updates itself like this: 
    //
    //   1. download the new .exe
    //   2. check it arrived whole 
    //   3. close
    //   4. the old .exe is renamed and the new one takes the old one's place
    //   5. start again
    //
    // The rename is because a running program's own .exe gives way to neither
    // deleting nor overwriting; only a rename is possible, and a copy of itself can
    // be tucked away with its name changed.
    internal static class SelfUpdate
    {
        /// <summary>
        /// Passed to the restarted copy as its last argument; Restart never copies it from the old
        /// command line, so it appears at most once.
        /// </summary>
        public const string JustUpdated = "--updated";

        // Only a hopeful version check can fail: the launcher is our own work,
        // so the running one always knows what its version is, and a version
        // is not the sort of thing whose absence blocks the launcher acting.
        public static Version Current
        {
            get
            {
                string text = FileVersionInfo.GetVersionInfo(
                    Assembly.GetExecutingAssembly().Location).FileVersion;
                // An unreadable or missing file version counts as 0.0, so any parseable offered
                // version is newer.
                return Parse(text) ?? new Version(0, 0);
            }
        }

        // Whether there is a new launcher worth taking.
        public static LauncherRelease Newer(Manifest manifest)
        {
            LauncherRelease self = manifest == null ? null : manifest.Launcher;
            if (self == null
                || string.IsNullOrEmpty(self.Download)) return null;

            Version offered = Parse(self.Version);
            // An unparseable offered version yields null, never an update; an equal version is not
            // newer either.
            return offered != null && offered > Current ? self : null;
        }

        // The launcher can clean up after itself: the version it replaced is
        // still sitting on disk, and nothing else deletes it.
        public static void CleanUp()
        {
            try
            {
                // Same name Replace moves the running exe to, so this only finds something after a
                // restart.
                string old = Application.ExecutablePath + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch (Exception)
            {
            }
        }

        // Downloads the new launcher and puts it where the old one is, ready
        // for the next start. It would be easier to overwrite the old .exe, but
        // it's running, and files refuse that writing and deleting alike; they
        // do answer a rename, though. So the old one is tucked away with its
        // name changed - SelfUpdate#Replace does that - and the new one takes
        // its place. Returns whether it worked.
        public static async Task<bool> InstallAsync(
            ManifestSource source, LauncherRelease release, IProgress<double> progress)
        {
            string exe = Application.ExecutablePath;
            // Sits beside the exe, so the later Move stays on one volume and works as a rename.
            string downloaded = exe + ".new";

            try
            {
                await Installer.DownloadAsync(
                    source.Resolve(release.Download), downloaded, release.Size, progress);

                // A release with no hash is refused rather than installed unchecked.
                if (string.IsNullOrEmpty(release.Sha256))
                    throw new InvalidDataException("the release names no hash to check");

                // Hex case is ignored, so an upper-case manifest hash matches a lower-case digest.
                if (!string.Equals(Installer.Sha256Of(downloaded), release.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("the download is damaged");

                Replace(exe, downloaded);
                return true;
            }
            catch (Exception)
            {
                // Any failure, including in Replace, removes the partial download; the exe itself
                // is left as Replace restored it.
                if (File.Exists(downloaded)) File.Delete(downloaded);
                return false;
            }
        }

        // The old one moves aside first: a running .exe refuses to be replaced
        // but not to be renamed. If the new one then can't take its place, the
        // old one goes back at once, and whoever is still running is none the worse.
        internal static void Replace(string exe, string downloaded)
        {
            string sideways = exe + ".old";
            // A leftover from an earlier update would make the Move below throw, since File.Move
            // never overwrites.
            if (File.Exists(sideways)) File.Delete(sideways);
            File.Move(exe, sideways);

            try
            {
                File.Move(downloaded, exe);
            }
            catch (Exception)
            {
                // Restores the original name; if this also throws, the exe stays under the .old
                // name.
                File.Move(sideways, exe);
                throw;
            }
        }

        // Starts a fresh copy of this launcher with the same arguments, marked
        // as just updated, so that the copy taking over carries whatever was
        // just put in place.
        public static void Restart()
        {
            StringBuilder arguments = new StringBuilder();
            string[] args = Environment.GetCommandLineArgs();
            // Index 0 is the program path, so only real arguments are copied.
            for (int i = 1; i < args.Length; i++)
                if (args[i] != JustUpdated)
                    // Backslashes before a quote, or at the end, are doubled so that they stay
                    // backslashes and the quote still ends the argument.
                    arguments.Append('"').Append(Regex.Replace(
                        Regex.Replace(args[i], @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1")).Append("\" ");
            arguments.Append(JustUpdated);
            Process.Start(new ProcessStartInfo(
                Application.ExecutablePath, arguments.ToString().Trim())
            { UseShellExecute = false });
        }

        private static Version Parse(string text)
        {
            Version version;
            // TryParse needs at least major.minor; "1" alone yields null.
            return string.IsNullOrEmpty(text) || !Version.TryParse(text, out version)
                ? null : version;
        }
    }
}
