namespace Reprise.Launcher
{
    /// <summary>
    /// One build of the game, as the manifest lists it. The Extras list reuses this class for its
    /// own items, which set only Id and Name.
    /// </summary>
    public class Build
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ReleasedText { get; set; }
        public string Description { get; set; }
        public string Screenshot { get; set; }
        /// <summary>
        /// The build's page on the web, and the text of the button that opens it.
        /// </summary>
        public string Page { get; set; }
        public string PageText { get; set; }
        /// <summary>
        /// A build whose download is its own installer. Executable is where that installer puts the
        /// game (environment variables such as %LOCALAPPDATA% are expanded).
        /// </summary>
        public bool InstallsItself { get; set; }
        public string Executable { get; set; }
        public Package Package { get; set; }
        public Package Fallback { get; set; }

        /// <summary>
        /// The name the lists, buttons and messages show.
        /// </summary>
        public string DisplayName
        {
            get { return Name; }
        }

        /// <summary>
        /// Only a fallback package that can be downloaded is used; otherwise the usual one is.
        /// </summary>
        public bool UsesFallback(bool fallback)
        {
            return fallback && Fallback != null && !string.IsNullOrEmpty(Fallback.Download);
        }

        /// <summary>
        /// Never null: a build the manifest lists without a package gets an empty one, with no
        /// download.
        /// </summary>
        public Package PackageFor(bool fallback)
        {
            if (UsesFallback(fallback)) return Fallback;
            return Package ?? new Package();
        }
    }
}
