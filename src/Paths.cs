using System;
using System.IO;

namespace Reprise.Launcher
{
    /// <summary>
    /// Where the launcher keeps its files: one folder under the user's local application data.
    /// </summary>
    internal static class Paths
    {
        public static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reprise"); }
        }

        /// <summary>
        /// One folder per installed build.
        /// </summary>
        public static string Builds
        {
            get { return Path.Combine(Root, "Builds"); }
        }

        /// <summary>
        /// The Songs and Skins every build shares, when sharing is on.
        /// </summary>
        public static string Shared
        {
            get { return Path.Combine(Root, "Shared"); }
        }

        /// <summary>
        /// Downloads on their way in, screenshots and previews.
        /// </summary>
        public static string Cache
        {
            get { return Path.Combine(Root, "Cache"); }
        }

        /// <summary>
        /// A build's folder; its fallback version has a folder of its own beside it.
        /// </summary>
        public static string BuildDirectory(string id, bool fallback)
        {
            return Path.Combine(Builds, fallback ? id + "@fallback" : id);
        }
    }
}
