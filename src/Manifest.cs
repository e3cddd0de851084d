using System.Collections.Generic;

namespace Reprise.Launcher
{
    /// <summary>
    /// The update manifest: the build list by category, the newest launcher, and where the
    /// changelog and the skins list are.
    /// </summary>
    public class Manifest
    {
        public List<Category> Categories { get; set; }
        public LauncherRelease Launcher { get; set; }
        public string Changelog { get; set; }
        public string Skins { get; set; }

        /// <summary>
        /// The build with this id, or null.
        /// </summary>
        public Build Find(string id)
        {
            if (id == null) return null;
            foreach (Build build in AllBuilds())
                if (build.Id == id) return build;
            return null;
        }

        /// <summary>
        /// Every build of every category, in list order.
        /// </summary>
        public IEnumerable<Build> AllBuilds()
        {
            if (Categories == null) yield break;
            foreach (Category category in Categories)
            {
                if (category.Builds == null) continue;
                foreach (Build build in category.Builds) yield return build;
            }
        }
    }
}
