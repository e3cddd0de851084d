namespace Reprise.Launcher
{
    /// <summary>
    /// The newest launcher, as the manifest offers it to SelfUpdate.
    /// </summary>
    public class LauncherRelease
    {
        /// <summary>
        /// Text such as "1.2.0", parsed by SelfUpdate.
        /// </summary>
        public string Version { get; set; }
        public string Download { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public string Notes { get; set; }
    }
}
