using System;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    internal static class Program
    {
        // Where the manifest is when no location is given on the command line.
        private const string DefaultManifest = "https://www.server.example/launcher/manifest.json";

        // Reprise.Launcher.exe [manifest location] [--screenshot FILE [select|changelog|extras|settings]]
        // Every argument stays on the command line: SelfUpdate.Restart hands them on, and
        // MainForm reads --updated and --screenshot itself.
        [STAThread]
        private static void Main(string[] args)
        {
            // before any control: Theme's fonts take the family this settles on
            Gdi.LoadFonts();
            SelfUpdate.CleanUp();

            string location = null, screenshot = null, tab = "select";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--screenshot" && i + 1 < args.Length)
                {
                    screenshot = args[++i];
                    if (i + 1 < args.Length && Array.IndexOf(new[] { "select", "changelog", "extras", "settings" }, args[i + 1]) >= 0) tab = args[++i];
                }
                else if (!args[i].StartsWith("--", StringComparison.Ordinal) && location == null) location = args[i];
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm(new ManifestSource(location ?? DefaultManifest));
            if (screenshot != null) form.ScreenshotTo(screenshot, tab);
            Application.Run(form);
        }
    }
}
