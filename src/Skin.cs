namespace Reprise.Launcher
{
    /// <summary>
    /// A skin from the skins list: what the Extras tab shows of it, and its .osk download.
    /// </summary>
    public class Skin
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }
        public string Preview { get; set; }
        /// <summary>
        /// May be missing; the preview's cache file then goes by the skin's own Sha256.
        /// </summary>
        public string PreviewSha256 { get; set; }
        public string Download { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }
}
