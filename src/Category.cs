using System.Collections.Generic;

namespace Reprise.Launcher
{
    /// <summary>
    /// A heading of the build list and the builds under it.
    /// </summary>
    public class Category
    {
        public string Name { get; set; }
        public List<Build> Builds { get; set; }
    }
}
