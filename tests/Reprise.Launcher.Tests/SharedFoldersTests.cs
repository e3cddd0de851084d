/*
 * Tests that SharedFolders.Link moves a build's Songs into Paths.Shared and replaces both Songs
 * and Skins with links, keeping clashing entries aside, and that Unlink and RemoveLinks undo the
 * links without touching the shared contents.
 */
using System.IO;
using Xunit;

namespace Reprise.Launcher.Tests
{
    public class SharedFoldersTests : LauncherTest
    {
        /// <summary>
        /// Properties rather than fields, because field initializers run before the LauncherTest
        /// constructor has pointed XDG_DATA_HOME at this test's folder.
        /// </summary>
        private string first
        {
            get { return Paths.BuildDirectory("b20140323", false); }
        }

        private string second
        {
            get { return Paths.BuildDirectory("b20130715", false); }
        }

        [Fact]
        public void LinkMovesABuildsFoldersIntoTheSharedOneAndKeepsClashesAside()
        {
            Write("Reprise/Shared/Songs/100 A/a.osu", "shared");
            Write("Reprise/Builds/b20140323/Songs/100 A/a.osu", "build's own");
            Write("Reprise/Builds/b20140323/Songs/200 B/b.osu", "b");

            SharedFolders.Link(first);

            Assert.True(SharedFolders.IsLink(Path.Combine(first, "Songs")));
            // Skins is linked even though this build had no Skins folder of its own.
            Assert.True(SharedFolders.IsLink(Path.Combine(first, "Skins")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(Paths.Shared, "Songs", "200 B", "b.osu")));
            Assert.Equal("shared", File.ReadAllText(Path.Combine(first, "Songs", "100 A", "a.osu")));
            // On a name clash the shared copy wins, and the build's own folder is kept under
            // "Songs (before sharing)".
            Assert.Equal("build's own", File.ReadAllText(Path.Combine(first, "Songs (before sharing)", "100 A", "a.osu")));
        }

        [Fact]
        public void UnlinkAndRemoveLinksLeaveTheSharedContents()
        {
            Write("Reprise/Builds/b20140323/Songs/200 B/b.osu", "b");
            Directory.CreateDirectory(second);
            SharedFolders.Link(first);
            SharedFolders.Link(second);

            SharedFolders.Unlink(first);
            SharedFolders.RemoveLinks(second);

            Assert.False(SharedFolders.IsLink(Path.Combine(first, "Songs")));
            // Unlink leaves an empty real Songs folder, while RemoveLinks leaves none, and neither
            // deletes the shared files.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(first, "Songs")));
            Assert.False(Directory.Exists(Path.Combine(second, "Songs")));
            Assert.True(File.Exists(Path.Combine(Paths.Shared, "Songs", "200 B", "b.osu")));
        }
    }
}
