/*
 * Base class for every launcher test: it gives each test instance a fresh temporary data folder,
 * points the per-user data variables at it, and deletes it in Dispose. The update site is built
 * once per process by a Python script and its manifest location is shared through SiteManifest.
 * Environment variables are process-wide, so parallel test runs are switched off for the assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Reprise.Launcher.Tests
{
    // Each test gets its own launcher folder (Mono takes local application data from
    // XDG_DATA_HOME, the self-installing build from %LOCALAPPDATA%), the cmd.exe stand-in on
    // PATH, and the update-site stand-in, laid out once.
    public abstract class LauncherTest : IDisposable
    {
        /// <summary>
        /// FindRepo walks up from the test binaries until it meets a folder holding "stubs", which
        /// becomes the repository root.
        /// </summary>
        protected static readonly string Repo = FindRepo();
        /// <summary>
        /// Lazy makes the site script run only on first use and only once per process, however many
        /// tests ask for it.
        /// </summary>
        private static readonly Lazy<string> site = new Lazy<string>(MakeSite);
        /// <summary>
        /// A new GUID per instance means no two tests share a data folder, even when a previous run
        /// left one behind.
        /// </summary>
        protected readonly string Data = Path.Combine(Path.GetTempPath(), "reprise-test-" + Guid.NewGuid().ToString("N"));

        static LauncherTest()
        {
            // Prepending stubs/bin makes programs placed there win over same-named ones elsewhere
            // on PATH; the static constructor does this once per process.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        protected LauncherTest()
        {
            Directory.CreateDirectory(Data);
            // Both variables are reset in every constructor so that launcher paths computed during
            // a test resolve inside this test's Data folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Data);
        }

        public void Dispose()
        {
            // Recursive delete removes everything the test and the code under test wrote.
            Directory.Delete(Data, true);
        }

        protected static string SiteManifest
        {
            get { return site.Value; }
        }

        /// <summary>
        /// Writes text to a path relative to Data, creating any missing parent folders, and returns
        /// the full path.
        /// </summary>
        protected string Write(string relative, string text)
        {
            string path = Path.Combine(Data, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static string FindRepo()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }

        private static string MakeSite()
        {
            string output = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site");
            var start = new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "site", "make_site.py") + "\" \"" + output + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process make = Process.Start(start))
            {
                // The script prints the manifest location on standard output; reading it to the
                // end before WaitForExit keeps a full output pipe from blocking the child.
                string manifest = make.StandardOutput.ReadToEnd().Trim();
                make.WaitForExit();
                if (make.ExitCode != 0) throw new InvalidOperationException("make_site.py failed");
                return manifest;
            }
        }
    }
}
