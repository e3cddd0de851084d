using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Reprise.Launcher
{
    /// <summary>
    /// The launcher's own choices, kept as JSON in its folder.
    /// </summary>
    internal class LauncherSettings
    {
        public bool AutoStart { get; set; }
        public bool UseFallback { get; set; }
        public string SelectedBuild { get; set; }
        public bool ShareFolders { get; set; }
        public bool SyncGameSettings { get; set; }

        private static string FilePath
        {
            get { return Path.Combine(Paths.Root, "settings.json"); }
        }

        /// <summary>
        /// The defaults when the file is missing or can't be read.
        /// </summary>
        public static LauncherSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return new JavaScriptSerializer().Deserialize<LauncherSettings>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new LauncherSettings();
            }
            catch (Exception)
            {
            }
            return new LauncherSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(Paths.Root);
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }
    }
}
