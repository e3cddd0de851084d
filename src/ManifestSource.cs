using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Reprise.Launcher
{
    /// <summary>
    /// Where the manifest comes from: a web address or a local path. The addresses in it, and in
    /// the lists it names, are taken relative to the manifest's own location.
    /// </summary>
    public class ManifestSource
    {
        /// <summary>
        /// The one client every download and server call goes through.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient();

        private readonly string location;

        public ManifestSource(string location)
        {
            this.location = location;
        }

        public static bool IsRemote(string location)
        {
            return location.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An address made absolute against the manifest's location; an absolute one is returned as
        /// it is.
        /// </summary>
        public string Resolve(string address)
        {
            if (IsRemote(address)) return address;
            if (IsRemote(location)) return new Uri(new Uri(location), address).ToString();
            if (Path.IsPathRooted(address)) return address;
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(location)), address));
        }

        public async Task<Manifest> LoadAsync()
        {
            return new JavaScriptSerializer().Deserialize<Manifest>(await ReadAsync(location));
        }

        /// <summary>
        /// Empty when the manifest names no changelog.
        /// </summary>
        public async Task<List<ChangelogDay>> LoadChangelogAsync(Manifest manifest)
        {
            if (string.IsNullOrEmpty(manifest.Changelog)) return new List<ChangelogDay>();
            return new JavaScriptSerializer().Deserialize<List<ChangelogDay>>(await ReadAsync(Resolve(manifest.Changelog)));
        }

        /// <summary>
        /// Empty when the manifest names no skins list.
        /// </summary>
        public async Task<List<Skin>> LoadSkinsAsync(Manifest manifest)
        {
            if (string.IsNullOrEmpty(manifest.Skins)) return new List<Skin>();
            return new JavaScriptSerializer().Deserialize<List<Skin>>(await ReadAsync(Resolve(manifest.Skins)));
        }

        private static async Task<string> ReadAsync(string path)
        {
            if (IsRemote(path)) return await Http.GetStringAsync(path);
            using (StreamReader reader = new StreamReader(path, Encoding.UTF8))
                return await reader.ReadToEndAsync();
        }
    }
}
