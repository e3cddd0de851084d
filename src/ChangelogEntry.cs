namespace Reprise.Launcher
{
    /// <summary>
    /// One change: who made it (may be empty) and what it is.
    /// </summary>
    public class ChangelogEntry
    {
        public string Author { get; set; }
        public string Text { get; set; }
    }
}
