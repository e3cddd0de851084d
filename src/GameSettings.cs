using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Reprise.Launcher
{
    /// <summary>
    /// Reads and writes a build's settings file (osu!.UserName.cfg), which lives with the build and is
    /// the game's own save format: lines of "Key = value". Numbers are written invariant, whatever this
    /// PC's language.
    /// </summary>
    internal static class GameSettings
    {
        /// <summary>
        /// The number is what older files store and the name is what newer ones store, so both must
        /// stay as the game writes them.
        /// </summary>
        private static readonly SettingChoice[] ScreenModes = new[]
        {
            new SettingChoice(0, "Windowed", "Windowed"),
            new SettingChoice(1, "Fullscreen", "Fullscreen"),
            new SettingChoice(2, "BorderlessWindow", "Borderless window"),
        };
        /// <summary>
        /// Listed in the order the player sees them, not by number; Translate picks "Unlimited" by
        /// its place in this array, so reordering it changes that fallback.
        /// </summary>
        private static readonly SettingChoice[] FrameLimits = new[]
        {
            new SettingChoice(1, "VSync", "VSync"),
            new SettingChoice(3, "LowLatencyVSync", "Low latency VSync"),
            new SettingChoice(0, "Limit120", "120 fps"),
            new SettingChoice(5, "Limit240", "240 fps"),
            new SettingChoice(2, "Unlimited", "Unlimited"),
            new SettingChoice(4, "CompletelyUnlimited", "Completely unlimited"),
        };

        /// <summary>
        /// Order here is the order Offered shows settings in, and Translate only carries a key
        /// listed here or in Shared.
        /// </summary>
        private static readonly SettingInfo[] All =
        {
            new SettingInfo { Group = "Screen", Key = "Fullscreen", Label = "Screen mode", Kind = SettingKind.Choice, Choices = ScreenModes },
            new SettingInfo { Group = "Screen", Key = "Width", Label = "Resolution", Kind = SettingKind.Resolution },
            new SettingInfo { Group = "Screen", Key = "FrameSync", Label = "Frame limiter", Kind = SettingKind.Choice, Choices = FrameLimits },
            new SettingInfo { Group = "Screen", Key = "FpsCounter", Label = "Show the frame rate", Kind = SettingKind.Toggle },
            new SettingInfo { Group = "Sound", Key = "VolumeUniversal", Label = "Master volume", Kind = SettingKind.Number, Min = 0, Max = 100 },
            new SettingInfo { Group = "Sound", Key = "VolumeMusic", Label = "Music volume", Kind = SettingKind.Number, Min = 0, Max = 100 },
            new SettingInfo { Group = "Sound", Key = "VolumeEffect", Label = "Effects volume", Kind = SettingKind.Number, Min = 0, Max = 100 },
            new SettingInfo { Group = "Sound", Key = "Offset", Label = "Universal offset (ms)", Kind = SettingKind.Number, Min = -300, Max = 300 },
            new SettingInfo { Group = "Mouse", Key = "MouseSpeed", Label = "Sensitivity", Kind = SettingKind.Number, Min = 0.4m, Max = 6, Decimals = 2 },
            new SettingInfo { Group = "Mouse", Key = "RawInput", Label = "Raw input", Kind = SettingKind.Toggle },
            new SettingInfo { Group = "Mouse", Key = "MouseDisableButtons", Label = "No mouse buttons while playing", Kind = SettingKind.Toggle },
            new SettingInfo { Group = "Mouse", Key = "MouseDisableWheel", Label = "No mouse wheel while playing", Kind = SettingKind.Toggle },
            new SettingInfo { Group = "Gameplay", Key = "DimLevel", Label = "Background dim (%)", Kind = SettingKind.Number, Min = 0, Max = 100 },
            new SettingInfo { Group = "Gameplay", Key = "Video", Label = "Background videos", Kind = SettingKind.Toggle },
            new SettingInfo { Group = "Gameplay", Key = "HitLighting", Label = "Hit lighting", Kind = SettingKind.Toggle },
            new SettingInfo { Group = "Gameplay", Key = "ComboBurst", Label = "Combo bursts", Kind = SettingKind.Toggle },
            new SettingInfo { Group = "Gameplay", Key = "ShowUnicode", Label = "Titles in their own language", Kind = SettingKind.Toggle },
        };

        // Keys every build writes the same way, carried over as they are
        private static readonly string[] Shared =
        {
            "Width", "Height", "WidthFullscreen", "HeightFullscreen", "Skin", "Username", "Language", "CursorSize", "ScoreMeter", "ScoreMeterScale",
            "KeyOverlay", "IgnoreBeatmapSamples", "IgnoreBeatmapSkins", "ShowInterface",
        };

        /// <summary>Where a build's settings file lives: it sits with the build's own files.</summary>
        public static string ConfigPath(Build build, bool fallback)
        {
            // The file name carries this PC's user name, so each Windows account has its own
            // settings file per build.
            return Path.Combine(Paths.BuildDirectory(build.Id, build.UsesFallback(fallback)), "osu!." + Environment.UserName + ".cfg");
        }

        public static Dictionary<string, string> Read(Build build, bool fallback)
        {
            string path = ConfigPath(build, fallback);
            // A build that installs itself is left alone
            if (build.InstallsItself || !File.Exists(path))
                return null;
            // Keys compare without case, matching how the game's own keys are looked up; a key
            // written twice keeps its last value.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path))
            {
                string key, val;
                if (Split(line, out key, out val))
                    values[key] = val;
            }
            return values;
        }

        /// <summary>The settings this build supports, in the order the player sees them, with the
        /// values it has. Keys the build does not write are left out, so the window never offers one
        /// the game would forget, and values it cannot decode are left out as well.</summary>
        public static List<SettingInfo> Offered(Build build, Dictionary<string, string> values)
        {
            List<SettingInfo> offered = new List<SettingInfo>();
            foreach (SettingInfo info in All)
            {
                string value;
                if (!values.TryGetValue(info.Key, out value))
                    continue;
                // Older builds store Fullscreen as a plain on/off value
                if (info.Key == "Fullscreen" && IsOnOff(build))
                {
                    // A fresh entry is built so the shared screen-mode entry in All keeps its
                    // Choice kind for newer builds.
                    offered.Add(new SettingInfo { Group = info.Group, Key = info.Key, Label = "Fullscreen", Kind = SettingKind.Toggle });
                    continue;
                }
                bool usable;
                switch (info.Kind)
                {
                    case SettingKind.Choice:
                        usable = Find(info, value) != null;
                        break;
                    case SettingKind.Resolution:
                        int tw, th;
                        // Width is offered as one resolution setting, so both halves must be
                        // present and positive.
                        usable = values.ContainsKey("Height") && Resolution(values, out tw, out th);
                        break;
                    case SettingKind.Number:
                        decimal number;
                        usable = decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out number);
                        break;
                    default:
                        // Toggles are stored as 0 or 1; any other value keeps the setting off the
                        // window.
                        usable = value == "0" || value == "1";
                        break;
                }
                if (usable)
                    offered.Add(info);
            }
            return offered;
        }

        /// <summary>The choices to offer for one setting.</summary>
        public static List<SettingChoice> ChoicesFor(SettingInfo info, string current)
        {
            List<SettingChoice> choices = new List<SettingChoice>();
            // The file's current value tells whether this build stores the limiter as a number or
            // a name.
            bool numbers = IsNumber(current);
            foreach (SettingChoice choice in info.Choices)
            {
                // A file that holds the frame limiter as a number gets no 240 fps choice
                if (numbers && info.Key == "FrameSync" && choice.Value == 5)
                    continue;
                choices.Add(choice);
            }
            return choices;
        }

        public static SettingChoice Find(SettingInfo info, string value)
        {
            foreach (SettingChoice choice in info.Choices)
            {
                // InvariantCulture: a number is how the game writes one, whatever this PC's language
                if (string.Equals(choice.Name, value, StringComparison.OrdinalIgnoreCase) ||
                    (IsNumber(value) && choice.Value.ToString(CultureInfo.InvariantCulture) == value))
                    return choice;
            }
            return null;
        }

        /// <summary>How a choice is written back, to the kind of value the file already holds.</summary>
        public static string Format(SettingChoice choice, string current)
        {
            return IsNumber(current)
                ? choice.Value.ToString(CultureInfo.InvariantCulture)
                : choice.Name;
        }

        /// <summary>Rounded to the given decimals and written with a point, whatever this PC's language.</summary>
        public static string Format(decimal number, int decimals)
        {
            decimal rounded = Math.Round(number, decimals);
            // Trailing zeros past the first decimal are dropped: 1.5 with two decimals gives
            // "1.5", 1.25 gives "1.25", 2 gives "2.0".
            return rounded.ToString(decimals > 0 ? "0.0#" : "0", CultureInfo.InvariantCulture);
        }

        /// <summary>Both halves, or not at all.</summary>
        public static bool Resolution(Dictionary<string, string> values, out int width, out int height)
        {
            width = height = 0;
            string w, h;
            return values.TryGetValue("Width", out w) && values.TryGetValue("Height", out h)
                && int.TryParse(w, out width) && int.TryParse(h, out height)
                && width > 0 && height > 0;
        }

        /// <summary>Builds before 20130801 store Fullscreen as on/off.</summary>
        private static bool IsOnOff(Build build)
        {
            // Build ids compare as text on their first nine characters, which works because they
            // begin with "b" and an eight-digit date: "b20130715" sorts before "b20130801".
            return build.Id.Length >= 9 && build.Id.StartsWith("b20", StringComparison.Ordinal)
                && string.CompareOrdinal(build.Id.Substring(0, 9), "b20130801") < 0;
        }

        /// <summary>Builds from 20140323 on write choices by name.</summary>
        private static bool WritesNames(Build build)
        {
            // Ids shorter than nine characters count as writing numbers.
            return build.Id.Length >= 9 && string.CompareOrdinal(build.Id.Substring(0, 9), "b20140323") >= 0;
        }

        private static bool IsNumber(string value)
        {
            int number;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }

        private static bool Split(string line, out string key, out string value)
        {
            key = value = null;
            int at = line.IndexOf('=');
            // A line without "=" or starting with "=" is not a setting, and neither is a comment
            // line.
            if (at <= 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                return false;
            key = line.Substring(0, at).Trim();
            value = line.Substring(at + 1).Trim();
            return true;
        }

        /// <summary>Writes the changed keys into a build's settings file, keeping the rest of the file and
        /// its order.</summary>
        public static void Write(Build build, bool fallback, IDictionary<string, string> changes)
        {
            // The game writes its settings when it closes and would overwrite anything written
            // now.
            if (Installer.IsRunning(build))
                throw new InvalidOperationException(build.DisplayName + " is running: close it first (it writes its own settings when it closes).");
            string path = ConfigPath(build, fallback);
            List<string> lines = new List<string>(File.ReadAllLines(path));
            // Copied so matched keys can be removed; what is left is appended at the end.
            Dictionary<string, string> pending = new Dictionary<string, string>(changes, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> wanted = new Dictionary<string, string>(pending, StringComparer.OrdinalIgnoreCase);
            for (int at = 0; at < lines.Count; at++)
            {
                string key, value, replacement;
                if (Split(lines[at], out key, out value) && wanted.TryGetValue(key, out replacement))
                {
                    // The key keeps the spelling the file already uses, and every line of it is
                    // replaced, since the game reads the last one.
                    lines[at] = key + " = " + replacement;
                    pending.Remove(key);
                }
            }
            foreach (KeyValuePair<string, string> left in pending)
                lines.Add(left.Key + " = " + left.Value);   // a build that did not write the key yet
            // Written without a byte order mark so the game reads the first key as it is.
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
        }

        /// <summary>Carries the settings of the build whose file was written most recently over to the
        /// one being started: the choices that both keep are copied in a form the target can read, and
        /// the keys it cannot express are left alone. Returns the build the settings came from.</summary>
        public static Build Sync(Build target, bool fallback, IEnumerable<Build> builds)
        {
            if (target.InstallsItself)
                return null;
            string targetPath = ConfigPath(target, fallback);
            // A target with no file starts from the earliest time, so any other build's file is
            // newer.
            DateTime targetStamp = File.Exists(targetPath) ? File.GetLastWriteTimeUtc(targetPath) : DateTime.MinValue;
            Build source = null;
            DateTime stamp = targetStamp;
            foreach (Build other in builds)
            {
                if (other == target || other.InstallsItself)
                    continue;
                string path = ConfigPath(other, fallback);
                // Only a file newer than the target's counts, so a target already newest gets
                // nothing copied.
                if (File.Exists(path) && File.GetLastWriteTimeUtc(path) > stamp)
                {
                    source = other;
                    stamp = File.GetLastWriteTimeUtc(path);
                }
            }
            if (source == null)
                return null;
            Dictionary<string, string> from = Read(source, fallback);
            Dictionary<string, string> to = Read(target, fallback);
            bool created = to == null;
            if (created) to = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> changes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in from)
            {
                string key = pair.Key;
                string value = pair.Value;
                // A target that has its own file only gets the keys it already writes
                if (!created && !to.ContainsKey(key))
                    continue;
                // Values starting with "const_" are not carried over.
                if (value.StartsWith("const_", StringComparison.Ordinal))
                    continue;
                string translated = Translate(key, value, source, target, fallback, to);
                if (translated == null)
                    continue;
                string held;
                if (!to.TryGetValue(key, out held) || held != translated)
                    changes[key] = translated;
            }
            if (changes.Count > 0)
            {
                // Write reads the file first, so an empty one must exist before a first write.
                if (created)
                    File.WriteAllText(targetPath, "");
                Write(target, fallback, changes);
            }
            // The target takes the source's write time, a second earlier
            if (File.Exists(targetPath))
                File.SetLastWriteTimeUtc(targetPath, stamp.AddSeconds(-1));
            return source;
        }

        // What a setting means for the target, when it can be said at all: anything else is left out
        // of the carried-over file rather than guessed at
        private static string Translate(string key, string value, Build source, Build target, bool fallback, Dictionary<string, string> to)
        {
            // Key bindings such as "keyLeft" are copied as they are; "key" followed by a lowercase
            // letter is not treated as one.
            if (key.StartsWith("key", StringComparison.Ordinal) && key.Length > 3 && char.IsUpper(key[3]))
                return value;
            // A skin is only carried over when the target has it
            if (key == "Skin")
            {
                // "Default" always exists; any other skin needs a folder of that name in the
                // target's skins folder.
                if (value != "Default" && !Directory.Exists(Path.Combine(SkinInstaller.SkinsFolder(target, fallback), value)))
                    return null;
                return value;
            }
            foreach (string shared in Shared)
            {
                if (key == shared)
                    return value;
            }
            foreach (SettingInfo info in All)
            {
                if (info.Key != key)
                    continue;
                if (info.Kind == SettingKind.Number || info.Kind == SettingKind.Toggle)
                    return value;
                if (info.Kind != SettingKind.Choice)
                    return null;
                SettingChoice chosen;
                if (key == "Fullscreen" && IsOnOff(source))
                    chosen = info.Choices[value == "1" ? 1 : 0];
                else
                    chosen = Find(info, value);
                if (chosen == null)
                    return null;
                if (key == "Fullscreen" && IsOnOff(target))
                    return chosen.Value == 0 ? "0" : "1";
                string existing;
                // A value already in the target decides the form; without one, the build's date
                // decides it.
                bool writesNumbers = to.TryGetValue(key, out existing) ? IsNumber(existing) : !WritesNames(target);
                // 240 fps has no number: such a file gets "Unlimited"
                if (writesNumbers && info.Key == "FrameSync" && chosen.Value == 5)
                    chosen = info.Choices[4];
                return writesNumbers ? chosen.Value.ToString(CultureInfo.InvariantCulture) : chosen.Name;
            }
            return null;
        }
    }
}
