using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Reprise.Launcher.Tests
{
    public class ChangelogTests : LauncherTest
    {
        [Fact]
        public async Task TheChangelogLoadsWithItsDaysAndEntriesInOrder()
        {
            var source = new ManifestSource(SiteManifest);
            List<ChangelogDay> days = await source.LoadChangelogAsync(await source.LoadAsync());

            Assert.Equal(new[] { "12 December 2026", "3 December 2026", "20 November 2026", "2 November 2026" }, days.Select(d => d.DateText));
            Assert.Equal(new[] { "kite", "marlo", "" }, days[0].Entries.Select(e => e.Author));
            Assert.Equal("Server maintenance.", days[0].Entries[2].Text);
            Assert.Empty(await source.LoadChangelogAsync(new Manifest()));
        }
    }
}
