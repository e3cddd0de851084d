/*
 * Installs, checks, launches, imports into and removes game builds, which come in two kinds:
 * builds that run their own setup program (InstallsItself) and builds unpacked from a zip into a
 * per-build folder, with a primary or a fallback variant. For zip builds, InstallAsync downloads
 * into the cache, checks the SHA-256 when one is given, unpacks while skipping unchanged files,
 * and then writes a JSON state file that Installed and StatusOf read back to compare versions.
 * Install and uninstall first refuse while any process runs from the build's folder. The other
 * methods find the build through ExecutablePath or Paths.BuildDirectory.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Reprise.Launcher
{
    public static class Installer
    {
        /// <summary>
        /// Written into a zip build's folder only after unpacking succeeds, so a first install that
        /// fails partway leaves none behind.
        /// </summary>
        private const string StateFile = ".reprise-launcher.json";

        /// <summary>
        /// Returns null both when the state file is missing and when it can't be read or parsed, so
        /// callers treat a damaged state file the same as no install.
        /// </summary>
        public static InstalledPackage Installed(Build build, bool fallback)
        {
            string path = Path.Combine(Paths.BuildDirectory(build.Id, build.UsesFallback(fallback)), StateFile);
            if (!File.Exists(path)) return null;
            try
            {
                return new JavaScriptSerializer().Deserialize<InstalledPackage>(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Self-installing builds keep no state file, so only the executable's existence counts.
        /// Zip builds need both the state file and the executable. The installed version is then
        /// compared with the manifest's: installed 3 against manifest 4 gives UpdateAvailable,
        /// while 4 or 5 gives Installed.
        /// </summary>
        public static BuildStatus StatusOf(Build build, bool fallback)
        {
            if (build.InstallsItself)
            {
                return File.Exists(ExecutablePath(build, fallback)) ? BuildStatus.Installed : BuildStatus.NotInstalled;
            }
            var installed = Installed(build, fallback);
            if (installed == null || !File.Exists(ExecutablePath(build, fallback))) return BuildStatus.NotInstalled;
            return installed.Version >= build.PackageFor(fallback).Version ? BuildStatus.Installed : BuildStatus.UpdateAvailable;
        }

        public static string ExecutablePath(Build build, bool fallback)
        {
            // Environment variables in the configured path are expanded, and the fallback flag has
            // no effect for this kind of build.
            if (build.InstallsItself) return Environment.ExpandEnvironmentVariables(build.Executable);
            return Path.Combine(Paths.BuildDirectory(build.Id, build.UsesFallback(fallback)), "osu!.exe");
        }

        /// <summary>
        /// Zip builds are checked in both the primary and the fallback folder, because either one
        /// may be running. Reading MainModule throws for processes that have exited or can't be
        /// inspected, and those are skipped.
        /// </summary>
        public static bool IsRunning(Build build)
        {
            string folder = build.InstallsItself ? Path.GetDirectoryName(ExecutablePath(build, false)) : Paths.BuildDirectory(build.Id, false);
            string folderFallback = Paths.BuildDirectory(build.Id, true);
            foreach (Process p in Process.GetProcesses())
            {
                // Disposes every Process handle, including the one that triggers the early return.
                using (p)
                {
                    try
                    {
                        var file = p.MainModule.FileName;
                        if (IsInside(file, folder) || (!build.InstallsItself && IsInside(file, folderFallback))) return true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return false;
        }

        private static bool IsInside(string file, string folder)
        {
            // The trailing backslash stops a sibling folder that shares the same prefix from
            // matching. With folder C:\G\b1 the prefix is C:\G\b1\, so C:\G\b10\x.exe is not
            // counted.
            return file.StartsWith(Path.GetFullPath(folder).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        private static void ThrowIfRunning(Build build)
        {
            if (IsRunning(build)) throw new InvalidOperationException("it's running. Close it first, then try again.");
        }

        /// <summary>
        /// Steps run in order: running check, download, hash check, unpack, shared folders, and the
        /// state file last. A new version is therefore recorded only after all its files are in
        /// place.
        /// </summary>
        public static async Task InstallAsync(ManifestSource source, Build build, bool fallback, IProgress<double> progress)
        {
            ThrowIfRunning(build);
            Package package = build.PackageFor(fallback);
            if (string.IsNullOrEmpty(package.Download)) throw new InvalidOperationException("This build has no download yet.");
            Directory.CreateDirectory(Paths.Cache);
            if (build.InstallsItself)
            {
                await RunInstallerAsync(source, build, package, progress);
                return;
            }
            string archive = Path.Combine(Paths.Cache, build.Id + (build.UsesFallback(fallback) ? "@fallback" : "") + ".zip.part");
            try
            {
                await DownloadAsync(source.Resolve(package.Download), archive, package.Size, progress);
                // Verification is skipped when the manifest gives no hash.
                if (!string.IsNullOrEmpty(package.Sha256))
                {
                    string actual = Sha256Of(archive);
                    if (!string.Equals(actual, package.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The download is damaged (its checksum doesn't match), please try again.");
                }
                // -1 is a value outside the 0 to 1 download range, reported before the unpack
                // step, which has no measured progress.
                progress.Report(-1);
                string target = Paths.BuildDirectory(build.Id, build.UsesFallback(fallback));
                // Unpacking and folder creation run on a worker thread so the caller's thread
                // isn't blocked by disk work.
                await Task.Run(() =>
                {
                    Unpack(archive, target);
                    foreach (string shared in SharedFolders.Names) Directory.CreateDirectory(Path.Combine(target, shared));
                });
                InstalledPackage state = new InstalledPackage { Version = package.Version, Sha256 = package.Sha256 };
                File.WriteAllText(Path.Combine(target, StateFile), new JavaScriptSerializer().Serialize(state), Encoding.UTF8);
            }
            finally
            {
                // Runs on success and on failure, so a damaged or partial archive never stays in
                // the cache.
                if (File.Exists(archive)) File.Delete(archive);
            }
        }

        /// <summary>
        /// The setup program is awaited on a worker thread. Success is judged only by whether the
        /// expected executable exists afterwards, not by the exit code.
        /// </summary>
        private static async Task RunInstallerAsync(ManifestSource source, Build build, Package package, IProgress<double> progress)
        {
            string setup = Path.Combine(Paths.Cache, build.Id + "-setup.exe");
            try
            {
                await DownloadAsync(source.Resolve(package.Download), setup, package.Size, progress);
                if (!string.IsNullOrEmpty(package.Sha256) && !string.Equals(Sha256Of(setup), package.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The download is damaged (its checksum doesn't match), please try again.");
                }
                progress.Report(-1);
                using (Process process = Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true }))
                {
                    await Task.Run(() => process.WaitForExit());
                }
                if (!File.Exists(ExecutablePath(build, false))) throw new InvalidOperationException("its installer didn't finish.");
            }
            finally
            {
                // A failed delete (the file may still be locked) is ignored so that cleanup can't
                // replace the exception already in flight.
                try
                {
                    if (File.Exists(setup)) File.Delete(setup);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Local sources are copied with overwrite and reported complete at once. Remote ones are
        /// streamed as soon as headers arrive. Content-Length is used when the server sends it,
        /// otherwise the manifest size. When the total is zero or less, no progress is reported.
        /// Example: 40,960 of 81,920 bytes reports 0.5, and Math.Min caps the value at 1 if more
        /// bytes arrive than expected.
        /// </summary>
        internal static async Task DownloadAsync(string location, string path, long expectedSize, IProgress<double> progress)
        {
            if (!ManifestSource.IsRemote(location))
            {
                File.Copy(location, path, true);
                progress.Report(1);
                return;
            }
            using (HttpResponseMessage response = await ManifestSource.Http.GetAsync(location, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? expectedSize;
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (FileStream output = File.Create(path))
                {
                    byte[] buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read);
                        done += read;
                        if (total > 0) progress.Report(Math.Min(1.0, (double)done / total));
                    }
                }
            }
        }

        /// <summary>
        /// Produces 64 lowercase hex characters; callers compare them to the manifest without
        /// regard to case.
        /// </summary>
        internal static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        internal static void Unpack(string archive, string target)
        {
            // The trailing separator makes the prefix test reject sibling folders with the same
            // leading name. Existing files that aren't in the archive are never deleted, only
            // overwritten or left.
            string root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string destination = Path.GetFullPath(Path.Combine(target, entry.FullName));
                    if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // keep unzipped files inside the game folder
                    // Entries ending in a slash are directory entries and carry no data.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    if (SameContent(entry, destination)) continue; // unchanged: leave the file (and any game locking it) alone
                    ExtractWithRetry(entry, destination);
                }
            }
        }

        /// <summary>
        /// Compares the length first, then the bytes chunk by chunk. The existing file is opened
        /// with ReadWrite and Delete sharing so it can be read even while another process holds it.
        /// An IOException returns false, which sends the entry on to extraction and its retries.
        /// </summary>
        private static bool SameContent(ZipArchiveEntry entry, string path)
        {
            FileInfo file = new FileInfo(path);
            if (!file.Exists || file.Length != entry.Length) return false;
            try
            {
                using (Stream source = entry.Open())
                using (FileStream existing = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    byte[] a = new byte[81920];
                    byte[] b = new byte[81920];
                    while (true)
                    {
                        // Both sides go through ReadFully so their chunks line up; a plain Read on
                        // the zip stream can return fewer bytes than asked.
                        int read = ReadFully(source, a);
                        if (read == 0) return true;
                        if (ReadFully(existing, b) != read) return false;
                        for (int i = 0; i < read; i++) if (a[i] != b[i]) return false;
                    }
                }
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps reading until the buffer is full or the stream ends, so a short count means end of
        /// stream.
        /// </summary>
        private static int ReadFully(Stream stream, byte[] buffer)
        {
            int done = 0;
            int read;
            while (done < buffer.Length && (read = stream.Read(buffer, done, buffer.Length - done)) > 0) done += read;
            return done;
        }

        /// <summary>
        /// Makes up to six attempts with 500 ms pauses between them, about 2.5 s of waiting in
        /// total. After the sixth failure the message names the holding processes when FileLocks
        /// finds any, otherwise it includes the original message, which is also kept as the inner
        /// exception.
        /// </summary>
        private static void ExtractWithRetry(ZipArchiveEntry entry, string destination)
        {
            // a file still in use may be released shortly; retry briefly instead of failing
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    entry.ExtractToFile(destination, true);
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (attempt >= 6)
                    {
                        string holders = FileLocks.Holders(destination);
                        throw new IOException(Path.GetFileName(destination) + " can't be replaced" + (holders.Length > 0 ? ": " + holders + " is using it. Close it, then try again." : " (" + ex.Message + ")"), ex);
                    }
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Per-user compatibility settings; each value is named by an executable's full path.
        /// </summary>
        private const string CompatibilityLayers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        private const string NoFullscreenOptimizations = "DISABLEDXMAXIMIZEDWINDOWEDMODE";

        /// <summary>
        /// Leaves the value alone if the flag is already present. Otherwise it keeps the other
        /// flags and rebuilds the leading "~": "~ RUNASADMIN" becomes "~ RUNASADMIN
        /// DISABLEDXMAXIMIZEDWINDOWEDMODE", and no value becomes "~
        /// DISABLEDXMAXIMIZEDWINDOWEDMODE".
        /// </summary>
        public static void DisableFullscreenOptimizations(string exe)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(CompatibilityLayers))
            {
                string value = key.GetValue(exe) as string ?? "";
                if (value.IndexOf(NoFullscreenOptimizations, StringComparison.OrdinalIgnoreCase) >= 0) return;
                string others = value.Trim().TrimStart('~').Trim();
                key.SetValue(exe, "~ " + (others.Length > 0 ? others + " " : "") + NoFullscreenOptimizations);
            }
        }

        public static void Start(Build build, bool fallback)
        {
            string exe = ExecutablePath(build, fallback);
            if (!build.InstallsItself)
            {
                // A registry failure is ignored so the game still launches.
                try
                {
                    DisableFullscreenOptimizations(exe);
                }
                catch (Exception)
                {
                }
            }
            // The working directory is set to the executable's folder, and the launcher doesn't
            // wait for the game.
            ProcessStartInfo start = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true };
            Process.Start(start);
        }

        /// <summary>
        /// Self-installing builds are removed by the Update.exe next to their executable, and the
        /// call waits for it to exit. Zip builds have both their primary and fallback folders
        /// deleted on a worker thread.
        /// </summary>
        public static async Task UninstallAsync(Build build)
        {
            ThrowIfRunning(build);
            if (build.InstallsItself)
            {
                string updater = Path.Combine(Path.GetDirectoryName(ExecutablePath(build, false)), "Update.exe");
                if (!File.Exists(updater)) throw new FileNotFoundException("its uninstaller isn't there.");
                using (Process process = Process.Start(new ProcessStartInfo(updater, "--uninstall") { UseShellExecute = true }))
                {
                    await Task.Run(() => process.WaitForExit());
                }
                return;
            }
            await Task.Run(() =>
            {
                foreach (bool fallback in new[] { false, true })
                {
                    string path = Paths.BuildDirectory(build.Id, fallback);
                    if (Directory.Exists(path))
                    {
                        // SharedFolders.RemoveLinks runs on each folder before the recursive
                        // delete.
                        SharedFolders.RemoveLinks(path);
                        Directory.Delete(path, true);
                    }
                }
            });
        }

        /// <summary>
        /// Skin files (.osk) are unpacked into Skins under the file's own name, so Blue.osk goes to
        /// Skins\Blue; all other files are copied into Songs.
        /// </summary>
        public static void Import(Build build, bool fallback, string[] files)
        {
            // an installer-based build takes the files in itself
            if (build.InstallsItself)
            {
                var installerLine = new System.Text.StringBuilder();
                // Each path is quoted and separated by a space, so paths containing spaces reach
                // the executable as single arguments; the launcher doesn't wait for it.
                foreach (string file in files) installerLine.Append('"').Append(file).Append("\" ");
                Process.Start(new ProcessStartInfo(ExecutablePath(build, fallback), installerLine.ToString().Trim()) { UseShellExecute = true });
                return;
            }
            string folder = Paths.BuildDirectory(build.Id, build.UsesFallback(fallback));
            foreach (string file in files)
            {
                if (string.Equals(Path.GetExtension(file), ".osk", StringComparison.OrdinalIgnoreCase))
                {
                    string skin = Path.Combine(folder, "Skins", Path.GetFileNameWithoutExtension(file));
                    Directory.CreateDirectory(skin);
                    // Unpack skips unchanged files, so importing the same skin again rewrites only
                    // the files that differ.
                    Unpack(file, skin);
                    continue;
                }
                string songs = Path.Combine(folder, "Songs");
                string inbox = Path.Combine(songs, "_tmp");
                Directory.CreateDirectory(inbox);
                string arriving = Path.Combine(inbox, Path.GetFileName(file));
                string destination = Path.Combine(songs, Path.GetFileName(file));
                // copy under its own name first, so the game doesn't start on a half-arrived file, then move it into place
                File.Copy(file, arriving, true);
                // An existing file is deleted first because File.Move fails when the destination
                // exists.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(arriving, destination);
                try
                {
                    // Removes the empty inbox; if it isn't empty the IOException is ignored and
                    // the folder stays.
                    Directory.Delete(inbox);
                }
                catch (IOException)
                {
                }
            }
        }

        public static void OpenFolder(Build build, bool fallback)
        {
            string folder = build.InstallsItself ? Path.GetDirectoryName(ExecutablePath(build, fallback)) : Paths.BuildDirectory(build.Id, build.UsesFallback(fallback));
            // Creating the folder first keeps the shell open from failing when nothing is
            // installed yet.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
    }
}
