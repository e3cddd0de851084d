namespace Reprise.Launcher
{
    /// <summary>
    /// One downloadable package of a build, as the manifest lists it.
    /// </summary>
    public class Package
    {
        /// <summary>
        /// Compared with InstalledPackage.Version: a higher one here means an update.
        /// </summary>
        public int Version { get; set; }
        public string Download { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }
}
