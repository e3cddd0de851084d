// Stand-in for the game, which is not rebuilt here: it only shows that it was started.
// One program in three roles, by the name it is started under:
//   osu!.exe (the game)         adds a line with its arguments and working folder to
//                               game.log beside it, and exits;
//   *setup*.exe (an installer)  puts itself, as osu!.exe and Update.exe, into
//                               %LOCALAPPDATA%/reprise-lazer, where the site's manifest
//                               points the self-installing build's Executable;
//   Update.exe --uninstall      removes what the installer put there.
using System;
using System.IO;

internal static class Game
{
    private static void Main(string[] args)
    {
        string self = typeof(Game).Assembly.Location;
        string name = Path.GetFileName(self);
        string folder = Path.GetDirectoryName(self);
        if (name.IndexOf("setup", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "reprise-lazer");
            Directory.CreateDirectory(target);
            File.Copy(self, Path.Combine(target, "osu!.exe"), true);
            File.Copy(self, Path.Combine(target, "Update.exe"), true);
            Log(target, "installed by " + name);
        }
        else if (name == "Update.exe" && Array.IndexOf(args, "--uninstall") >= 0)
        {
            foreach (string file in new[] { "osu!.exe", "Update.exe", "game.log" })
                File.Delete(Path.Combine(folder, file));
            if (Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder);
        }
        else
            Log(folder, "started with [" + string.Join("] [", args) + "] in " + Environment.CurrentDirectory);
    }

    private static void Log(string folder, string line)
    {
        File.AppendAllText(Path.Combine(folder, "game.log"), DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
    }
}
