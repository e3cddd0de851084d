using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Reprise.Launcher
{
    // The part of osu! that belongs to whoever is playing, rather than to the
    // install: - the Songs folder (what has been downloaded) and the Skins folder.
    // They are shared between every build instead, so a beatmap or a skin downloaded
    // once is there for the next update and for every install rather than being
    // fetched all over again.
    //
    // The folders are shared with a directory junction - the link Explorer has
    // as a shortcut, except to a folder - so osu! keeps reading and writing a
    // folder under its own install and it still lands in the one copy every
    // install will see.
    internal static class SharedFolders
    {
        public static readonly string[] Names = { "Songs", "Skins" };

        // Throws if the link can't be made, which - with the folder empty and
        // osu! shut down - is something the player needs to hear about.
        public static void Link(string buildFolder)
        {
            foreach (string name in Names)
            {
                string link = Path.Combine(buildFolder, name);
                string target = Path.Combine(Paths.Shared, name);
                // The shared target is made first, so the junction never points at nothing.
                Directory.CreateDirectory(target);

                // Already linked builds are skipped, so Link can run again.
                if (IsLink(link)) continue;

                // The real folder's contents are moved into the shared one first
                // and it becomes a junction, so only duplicates are dealt with,
                // and they're put somewhere out of the way instead of being
                // thrown away.
                if (Directory.Exists(link))
                {
                    MoveInto(link, target, Path.Combine(
                        buildFolder, name + " (before sharing)"));
                    // Delete without recursion: it only succeeds because MoveInto left the folder
                    // empty.
                    Directory.Delete(link);
                }

                CreateJunction(link, target);
            }
        }

        // Turned back into an ordinary folder, empty for now.
        public static void Unlink(string buildFolder)
        {
            foreach (string name in Names)
            {
                string link = Path.Combine(buildFolder, name);
                if (!IsLink(link)) continue;

                RemoveJunction(link);
                Directory.CreateDirectory(link); // the folder it was; empty for now
            }
        }

        // Removed without anything being put in their place: what uninstalling
        // is after. The folders themselves stay where they are.
        public static void RemoveLinks(string buildFolder)
        {
            foreach (string name in Names)
            {
                string link = Path.Combine(buildFolder, name);
                if (IsLink(link)) RemoveJunction(link);
            }
        }

        // A junction is a directory with its reparse point bit set.
        public static bool IsLink(string path)
        {
            return Directory.Exists(path)
                && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        private static void MoveInto(string from, string to, string leftovers)
        {
            foreach (string entry in Directory.GetFileSystemEntries(from))
            {
                string name = Path.GetFileName(entry);
                bool asFolder = Directory.Exists(entry);

                string inPlace = Path.Combine(to, name);
                if (Directory.Exists(inPlace) || File.Exists(inPlace))
                {
                    Directory.CreateDirectory(leftovers);
                    inPlace = Path.Combine(leftovers, name);
                    // If the name is taken in the leftovers folder too, the entry stays put, and
                    // the emptiness check below throws.
                    if (Directory.Exists(inPlace) || File.Exists(inPlace)) continue;
                }

                if (asFolder) Directory.Move(entry, inPlace);
                else File.Move(entry, inPlace);
            }

            // Fails loudly rather than let the non-recursive Delete in Link fail on a folder still
            // holding files.
            if (Directory.GetFileSystemEntries(from).Length > 0)
                throw new IOException(from + " couldn't be emptied into the shared folder.");
        }

        private static void CreateJunction(string link, string target)
        {
            // The paths go through cmd, which would expand or split on these.
            if (link.IndexOfAny(new[] { '"', '%' }) >= 0
                || target.IndexOfAny(new[] { '"', '%' }) >= 0)
                throw new IOException("Windows didn't make the link " + link + ".");

            ProcessStartInfo start = new ProcessStartInfo(
                "cmd.exe", "/c mklink /J \"" + link + "\" \"" + target + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };

            using (Process make = Process.Start(start))
                make.WaitForExit();

            // mklink's exit code is ignored; whether the junction exists is what counts.
            if (!IsLink(link))
                throw new IOException("Windows didn't make the link " + link + ".");
        }

        // Deleting a junction removes the link and leaves the target alone; to a
        // shared folder that's the difference between being turned off and being
        // deleted.
        private static void RemoveJunction(string link)
        {
            // Non-recursive delete of a reparse point removes only the link, never the shared
            // contents.
            Directory.Delete(link);
        }
    }
}
