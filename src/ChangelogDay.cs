using System.Collections.Generic;

namespace Reprise.Launcher
{
    /// <summary>
    /// One day of the changelog: its date as the list shows it, and that day's changes.
    /// </summary>
    public class ChangelogDay
    {
        public string DateText { get; set; }
        public List<ChangelogEntry> Entries { get; set; }
    }
}
