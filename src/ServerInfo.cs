using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Reprise.Launcher
{
    // What the landing page can say about the server: who's about and how they
    // stack up. It comes from a handful of small GET endpoints on the Web.

    // A player, as the launcher has it: just the figures the strip shows, not the
    // whole of /web/launcher/user.
    public class PlayerInfo
    {
        public int Id;
        public string Username;
        public double Pp;
        public int? Rank;       // where the player sits by performance

        public double Accuracy;
        public int Level;

        public double RelaxPp;
        public int? RelaxRank;

        // The strip's own text for these figures - spelt out so the strip, which
        // only draws it, needn't know how they're laid out.
        public string Line
        {
            get
            {
                List<string> parts = new List<string>();
                parts.Add(Rank != null
                    ? "#" + Rank.Value.ToString("N0", CultureInfo.InvariantCulture)
                    : "unranked");
                // Pp is rounded before formatting: 1234.6 gives "1,235pp", with commas from the
                // invariant culture.
                parts.Add(Math.Round(Pp).ToString("N0", CultureInfo.InvariantCulture) + "pp");
                // Two decimals always: 98.5 shows as "98.50%".
                parts.Add(Accuracy.ToString("0.00", CultureInfo.InvariantCulture) + "%");
                parts.Add("Lv" + Level);
                return string.Join("  ·  ", parts);
            }
        }

        // The same for Relax, which is a second row of figures: where the player
        // sits there and what they're worth. Nothing - no row at all - without a
        // score there.
        public string RelaxLine
        {
            get
            {
                // Zero or negative Relax pp means no row; the strip gets null, not an empty
                // string.
                if (RelaxPp <= 0) return null;
                return "Relax  " + (RelaxRank != null
                    ? "#" + RelaxRank.Value.ToString("N0", CultureInfo.InvariantCulture)
                    : "unranked")
                    + "  ·  " + Math.Round(RelaxPp).ToString(
                        "N0", CultureInfo.InvariantCulture) + "pp";
            }
        }
    }

    internal static class ServerInfo
    {
        // The server and the Web, both served over HTTPS.
        public const string Site = "https://osu.gameserver.example"; // profiles live here
        private const string Api = "https://osu.gameserver.example/web/launcher/";
        private const string Avatars = "https://a.gameserver.example/";

        // Who's on, out of how many of each client: {online, stable, lazer}.
        public static async Task<int[]> PlayersOnlineAsync()
        {
            string text = await ManifestSource.Http.GetStringAsync(Api + "status");
            Dictionary<string, object> json = Parse(text);
            // Missing or null fields come back as 0, so the array always has three entries in this
            // order.
            return new[] { Int(json, "online"), Int(json, "stable"), Int(json, "lazer") };
        }

        // One player, or null if there's no such user - the page keeps nothing
        // rather than saying the server is down, which it isn't.
        public static async Task<PlayerInfo> PlayerAsync(string username)
        {
            using (HttpResponseMessage response = await ManifestSource.Http.GetAsync(
                Api + "user?u=" + Uri.EscapeDataString(username)))
            {
                // A 404 means no such player and gives null; any other failure throws from
                // EnsureSuccessStatusCode.
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                response.EnsureSuccessStatusCode();

                string text = await response.Content.ReadAsStringAsync();
                Dictionary<string, object> json = Parse(text);

                object rank, relaxRank;
                // Rank stays nullable: an absent or null rank means unranked, not rank 0.
                json.TryGetValue("rank", out rank);
                json.TryGetValue("relax_rank", out relaxRank);

                return new PlayerInfo
                {
                    Id = Int(json, "id"),
                    Username = json["username"] as string,
                    Pp = Double(json, "pp"),
                    Rank = rank == null ? (int?)null : Convert.ToInt32(rank, CultureInfo.InvariantCulture),
                    Accuracy = Double(json, "accuracy"),
                    Level = Int(json, "level"),
                    RelaxPp = Double(json, "relax_pp"),
                    RelaxRank = relaxRank == null ? (int?)null : Convert.ToInt32(relaxRank, CultureInfo.InvariantCulture)
                };
            }
        }

        // A player's avatar.
        public static async Task<Image> AvatarAsync(int userId)
        {
            byte[] data = await ManifestSource.Http.GetByteArrayAsync(Avatars + userId);

            // The stream is left open, as GDI+ may read from it for as long as the Image lives.
            return Image.FromStream(new MemoryStream(data));
        }

        public static string ProfileUrl(int userId)
        {
            return Site + "/users/" + userId;
        }

        // Who's signed in, or null if nobody has been - or if it can't be told.
        public static string LastUsername()
        {
            if (!Directory.Exists(Paths.Builds)) return null;

            string username = null;
            DateTime newest = DateTime.MinValue;

            // Every osu! folder here might be playing, and whichever was played
            // most recently is the one the strip means.
            foreach (string folder in Directory.GetDirectories(Paths.Builds))
            {
                // Matches per-user settings files such as osu!.name.cfg in each build folder.
                foreach (string cfg in Directory.GetFiles(folder, "osu!.*.cfg"))
                {
                    DateTime modified = File.GetLastWriteTimeUtc(cfg);
                    // Only strictly newer files are read; on equal write times the first one
                    // listed wins.
                    if (modified <= newest) continue;

                    string name = UsernameIn(cfg);
                    // A file with no usable Username line leaves the newest time unchanged, so an
                    // older file with a name can still win.
                    if (name != null) { username = name; newest = modified; }
                }
            }

            return username;
        }

        // The Username line of a settings file - "Username = name".
        private static string UsernameIn(string cfg)
        {
            try
            {
                foreach (string line in File.ReadAllLines(cfg))
                {
                    int equals = line.IndexOf('=');
                    // A line with no '=', or one beginning with '=', has no key and is skipped.
                    if (equals <= 0) continue;

                    if (!string.Equals(line.Substring(0, equals).Trim(), "Username",
                            StringComparison.OrdinalIgnoreCase)) continue;

                    string value = line.Substring(equals + 1).Trim();
                    // The first Username line decides, even if its value is empty.
                    return value.Length == 0 ? null : value;
                }
            }
            catch (IOException)
            {
                // Locked by the running client, or gone between the listing and
                // here - no name this time.
            }
            return null;
        }

        private static Dictionary<string, object> Parse(string json)
        {
            // A null reply becomes an empty dictionary, so the callers never
            // need to check for one.
            return new JavaScriptSerializer().Deserialize<
                       Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
        }

        private static int Int(Dictionary<string, object> json, string key)
        {
            object value;
            // JavaScriptSerializer gives numbers as int, long or decimal; Convert handles each,
            // and a missing key or null gives 0.
            return json.TryGetValue(key, out value) && value != null
                ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0;
        }

        private static double Double(Dictionary<string, object> json, string key)
        {
            object value;
            return json.TryGetValue(key, out value) && value != null
                ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 0;
        }
    }
}
