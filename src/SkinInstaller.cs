using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Reprise.Launcher
{
    /// <summary>
    /// Skins from the skins list, in a build's Skins folder: a skin is the folder of its name there,
    /// and the one in use is the folder the build's settings file names as its Skin.
    /// </summary>
    internal static class SkinInstaller
    {
        public static string SkinsFolder(Build build, bool fallback)
        {
            return Path.Combine(Paths.BuildDirectory(build.Id, build.UsesFallback(fallback)), "Skins");
        }

        public static bool IsInstalled(Build build, bool fallback, Skin skin)
        {
            return Directory.Exists(Path.Combine(SkinsFolder(build, fallback), skin.Name));
        }

        public static bool InUse(Build build, bool fallback, Skin skin)
        {
            Dictionary<string, string> values = GameSettings.Read(build, fallback);
            string current;
            return values != null && values.TryGetValue("Skin", out current) && string.Equals(current, skin.Name, StringComparison.OrdinalIgnoreCase);
        }

        public static async Task InstallAsync(ManifestSource source, Build build, bool fallback, Skin skin, IProgress<double> progress)
        {
            string archive = Path.Combine(Paths.Cache, skin.Id + ".osk.part");
            try
            {
                await DownloadAsync(source, skin, archive, progress);
                progress.Report(-1);
                string target = Path.Combine(SkinsFolder(build, fallback), skin.Name);
                await Task.Run(() => Installer.Unpack(archive, target));
                // a small skin unpacks at once: let the reports posted to the window come in
                // before the caller shows the result
                await Task.Yield();
            }
            finally
            {
                if (File.Exists(archive)) File.Delete(archive);
            }
        }

        public static void Use(Build build, bool fallback, Skin skin)
        {
            // Write changes a file that is there; a build that never wrote one gets an empty one
            string path = GameSettings.ConfigPath(build, fallback);
            if (!File.Exists(path)) File.WriteAllText(path, "");
            GameSettings.Write(build, fallback, new Dictionary<string, string> { { "Skin", skin.Name } });
        }

        /// <summary>
        /// A self-installing build takes the .osk in itself; the file stays in the cache for it.
        /// </summary>
        public static async Task GiveToAsync(ManifestSource source, Build build, Skin skin, IProgress<double> progress)
        {
            string file = Path.Combine(Paths.Cache, skin.Name + ".osk");
            await DownloadAsync(source, skin, file, progress);
            Installer.Import(build, false, new[] { file });
        }

        private static async Task DownloadAsync(ManifestSource source, Skin skin, string path, IProgress<double> progress)
        {
            Directory.CreateDirectory(Paths.Cache);
            await Installer.DownloadAsync(source.Resolve(skin.Download), path, skin.Size, progress);
            if (!string.IsNullOrEmpty(skin.Sha256) && !string.Equals(Installer.Sha256Of(path), skin.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The download is damaged (its checksum doesn't match), please try again.");
        }
    }
}
