/*
 * Runs the launcher's main window, a form with three tabs. Select lists the builds from a
 * manifest, installs or updates them and starts the chosen one. Changelog shows the release notes,
 * and Extras offers skins, the player's profile, tools for one build and an editor for that
 * build's game settings file. Loading begins once the window is shown: the manifest is fetched and
 * the launcher may update and restart itself, then async loaders fill in the list, changelog,
 * screenshots and skins, resuming on the window's thread. Most actions are gated by one busy flag,
 * which SetBusy sets around installs, uninstalls, skin installs and sharing changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace Reprise.Launcher
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Base address for the website, rankings and beatmaps buttons and for the changelog view;
        /// the rankings and beatmaps buttons append their paths to it.
        /// </summary>
        private const string SiteUrl = "https://www.server.example";
        /// <summary>
        /// Width of both list sidebars and the x of both page dividers; page content begins at
        /// SidebarWidth + 1 + 20 = 236 in page coordinates.
        /// </summary>
        private const int SidebarWidth = 215;
        private readonly ManifestSource source;
        /// <summary>
        /// Null until LoadAsync succeeds; Chosen, InstalledBuilds and ShowBuild's empty text all
        /// check for that.
        /// </summary>
        private Manifest manifest;
        /// <summary>
        /// True while an install, uninstall, skin install, sharing change or self-update runs; set
        /// only through SetBusy so the buttons follow it.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set by any mouse or key press in the Extras list, and never cleared; SetExtrasItems
        /// reads it to decide whether "Your profile" was really picked or is only the initial
        /// highlight.
        /// </summary>
        private bool extrasPicked;
        /// <summary>
        /// The profile shown on Extras, or null; the view profile button does nothing while it is
        /// null.
        /// </summary>
        private PlayerInfo player;
        /// <summary>
        /// Loaded once when the form is built; every change is written back through SaveSettings,
        /// which ignores failures.
        /// </summary>
        private readonly LauncherSettings settings = LauncherSettings.Load();
        private readonly TabStrip tabStrip = new TabStrip();
        private readonly TabButton selectTab = new TabButton { Text = "Select" };
        private readonly TabButton changelogTab = new TabButton { Text = "Changelog" };
        private readonly TabButton extrasTab = new TabButton { Text = "Extras" };
        private readonly PictureBox logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        private readonly BorderPanel selectPage = new BorderPanel();
        private readonly BuildList buildList = new BuildList();
        private readonly PreviewBox preview = new PreviewBox();
        private readonly StatusLine status = new StatusLine();
        private readonly TextBlock description = new TextBlock();
        private readonly FlatButton selectButton = new FlatButton { Text = "select" };
        private readonly FlatButton osekaiButton = new FlatButton { Text = "view on osekai archive" };
        private readonly BorderPanel changelogPage = new BorderPanel();
        private readonly ChangelogView changelog = new ChangelogView(SiteUrl);
        private readonly BorderPanel extrasPage = new BorderPanel();
        private readonly Panel footer = new Panel();
        private readonly FlatCheckBox autoStart = new FlatCheckBox { Text = "Automatically start osu! after updating" };
        private readonly FlatCheckBox useFallback = new FlatCheckBox { Text = "Use fallback" };
        private readonly FlatButton startButton = new FlatButton { Text = "start osu!" };
        /// <summary>
        /// Decoded screenshots by build Id, kept for the life of the form so switching builds never
        /// refetches.
        /// </summary>
        private readonly Dictionary<string, Image> screenshots = new Dictionary<string, Image>();
        /// <summary>
        /// Build Ids whose screenshot is being fetched right now, so the preload loop and an
        /// on-demand fetch never download the same image twice at once.
        /// </summary>
        private readonly HashSet<string> fetchingScreenshots = new HashSet<string>();
        private readonly BuildList extrasList = new BuildList();
        /// <summary>
        /// Fixed pseudo-builds that are shown in the Extras list's "Other" category; their "page:"
        /// Ids are what SetExtrasItems matches when it restores a selection.
        /// </summary>
        private readonly Build profileItem = new Build { Id = "page:profile", Name = "Your profile" };
        private readonly Build buildItem = new Build { Id = "page:build", Name = "This build" };

        // skin items live in the Skins category
        private readonly Dictionary<Build, Skin> skinItems = new Dictionary<Build, Skin>();
        /// <summary>
        /// Decoded skin previews by skin Id; unlike screenshots there is no in-flight set, only
        /// this cache is checked before fetching.
        /// </summary>
        private readonly Dictionary<string, Image> skinPreviews = new Dictionary<string, Image>();
        private readonly PreviewBox skinPreview = new PreviewBox();
        private readonly StatusLine skinStatus = new StatusLine();
        private readonly TextBlock skinDescription = new TextBlock();
        private readonly FlatButton useSkinButton = new FlatButton { Text = "use this skin" };
        private readonly FlatButton skinsFolderButton = new FlatButton { Text = "open skins folder" };
        private readonly TextBlock profileHeader = Header("Your profile");
        private readonly PictureBox avatar = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Panel };
        private readonly TextBlock profileName = new TextBlock { TextFont = Theme.Bold(18) };
        private readonly TextBlock profileLine = new TextBlock { TextFont = Theme.Regular(14) };
        private readonly TextBlock profileRelaxLine = new TextBlock { TextFont = Theme.Regular(13), TextColor = Theme.TextMuted };
        private readonly FlatButton profileButton = new FlatButton { Text = "view profile" };
        private readonly TextBlock serverHeader = Header("Server");
        private readonly TextBlock serverLine = new TextBlock { TextFont = Theme.Regular(14) };
        private readonly TextBlock linksHeader = Header("Links");
        private readonly FlatButton websiteButton = new FlatButton { Text = "website" };
        private readonly FlatButton oldWebsiteButton = new FlatButton { Text = "old website" };
        private readonly FlatButton rankingsButton = new FlatButton { Text = "rankings" };
        private readonly FlatButton beatmapsButton = new FlatButton { Text = "beatmaps" };
        private readonly TextBlock buildHeader = Header("");
        private readonly FlatButton folderButton = new FlatButton { Text = "open its folder" };
        private readonly FlatButton importButton = new FlatButton { Text = "import maps or skins..." };
        private readonly FlatButton repairButton = new FlatButton { Text = "repair" };
        private readonly FlatButton uninstallButton = new FlatButton { Text = "uninstall" };
        private readonly TextBlock sharingHeader = Header("Songs and Skins");
        private readonly FlatCheckBox shareFolders = new FlatCheckBox { Text = "Share Songs and Skins between builds" };
        private readonly TextBlock sharingNote = new TextBlock { TextFont = Theme.Regular(13), TextColor = Theme.TextMuted };
        private readonly FlatButton sharedFolderButton = new FlatButton { Text = "open the shared folder" };
        /// <summary>
        /// Time of the last profile refresh in UTC; MinValue makes the next visit to the profile
        /// refresh at once.
        /// </summary>
        private DateTime extrasRefreshed = DateTime.MinValue;

        // game settings of the selected build
        private readonly Build settingsItem = new Build { Id = "page:settings", Name = "Game settings" };
        private readonly TextBlock settingsHeader = Header("");
        private readonly TextBlock settingsNote = new TextBlock { TextFont = Theme.Regular(13), TextColor = Theme.TextMuted };
        private readonly Panel settingsPanel = new Panel { AutoScroll = true, BackColor = Color.White };
        private readonly FlatButton saveSettingsButton = new FlatButton { Text = "save settings" };
        private readonly FlatButton settingsFileButton = new FlatButton { Text = "open the settings file" };
        private readonly Font settingsFont = new Font("Segoe UI", 10);
        private readonly FlatCheckBox syncSettings = new FlatCheckBox { Text = "The same settings and keys in every build" };
        /// <summary>
        /// One entry per offered setting, in display order: the setting and a closure that returns
        /// the control's current value as the string the file uses. Cleared and refilled by
        /// ShowGameSettings.
        /// </summary>
        private readonly List<KeyValuePair<SettingInfo, Func<string>>> settingsReaders = new List<KeyValuePair<SettingInfo, Func<string>>>();
        /// <summary>
        /// The build whose settings are on screen; SaveGameSettings writes to this build, not to
        /// whatever is highlighted later.
        /// </summary>
        private Build settingsBuild;
        /// <summary>
        /// The settings read from the file, or null when none could be read; null also keeps the
        /// save button disabled.
        /// </summary>
        private Dictionary<string, string> settingsValues;

        /// <summary>
        /// Builds every control once and wires its events, then lays out the window. Nothing is
        /// fetched here: the manifest is loaded in OnShown, so the window first appears with an
        /// empty list and "loading the build list...".
        /// </summary>
        public MainForm(ManifestSource manifestSource)
        {
            source = manifestSource;
            Text = "Reprise";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;

            ClientSize = new Size(820, 665);
            // The window cannot shrink below the 820 × 665 client size, the size the fixed Y
            // offsets in Arrange and ArrangeExtras are laid out for.
            MinimumSize = SizeFromClientSize(ClientSize);
            BackColor = Color.White;
            DoubleBuffered = true;
            // If the embedded icon is missing or unreadable, the form keeps its default icon and
            // the tab strip shows no logo.
            try
            {
                using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("app.ico"))
                {
                    Icon = new Icon(s);
                    logo.Image = new Icon(Icon, 48, 48).ToBitmap();
                }
            }
            catch (Exception) { }

            // Each tab is sized to its text first; Arrange then places them side by side using
            // those widths.
            foreach (TabButton button in new[] { selectTab, changelogTab, extrasTab })
            {
                button.FitToText();
                tabStrip.Controls.Add(button);
            }
            tabStrip.Controls.Add(logo);
            selectTab.Click += delegate { ShowPage(selectTab); };
            changelogTab.Click += delegate { ShowPage(changelogTab); };
            extrasTab.Click += delegate { ShowPage(extrasTab); };
            Controls.Add(tabStrip);

            selectPage.DividerX = SidebarWidth;
            buildList.SelectedChanged += delegate { ShowBuild(buildList.Selected); };
            selectButton.Click += delegate { SelectClicked(); };
            osekaiButton.Click += delegate { OpenOsekai(); };
            selectPage.Controls.AddRange(new Control[] { buildList, preview, status, description, selectButton, osekaiButton });
            Controls.Add(selectPage);

            changelogPage.Controls.Add(changelog);
            Controls.Add(changelogPage);

            SetUpExtras();
            Controls.Add(extrasPage);

            footer.BackColor = Theme.Panel;
            autoStart.FitToText();
            useFallback.FitToText();
            // The checkboxes take their saved values before their handlers are attached, so
            // loading them triggers no save.
            autoStart.Checked = settings.AutoStart;
            useFallback.Checked = settings.UseFallback;
            autoStart.CheckedChanged += delegate { settings.AutoStart = autoStart.Checked; SaveSettings(); };
            // Turning fallback on or off changes which package every build installs from, so the
            // list marks and the current build's status are recomputed right away.
            useFallback.CheckedChanged += delegate
            {
                settings.UseFallback = useFallback.Checked;
                SaveSettings();
                buildList.RefreshStatus();
                ShowBuild(buildList.Selected);
            };
            startButton.Click += delegate { StartClicked(); };
            footer.Controls.AddRange(new Control[] { autoStart, useFallback, startButton });
            Controls.Add(footer);

            // ShowBuild(null) runs before any manifest exists, so the Select page shows "loading
            // the build list..." with its buttons disabled.
            ShowPage(selectTab);
            ShowBuild(null);
            Arrange();
        }

        /// <summary>
        /// Loading waits until the window is on screen; async void, so a failure that escapes
        /// LoadAsync is not caught here.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await LoadAsync();
        }

        /// <summary>
        /// Every resize recomputes all bounds from the client size, since no control uses anchoring
        /// or docking.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Arrange();
            Invalidate();
        }

        /// <summary>
        /// Places every control from the client size. At the minimum 820 × 665 client size: inner
        /// width 800, footer at y 559 with height 96, content rectangle (10, 39, 800, 520).
        /// </summary>
        private void Arrange()
        {
            if (footer == null) return;
            int width = ClientSize.Width, height = ClientSize.Height, innerWidth = width - 20;
            tabStrip.Bounds = new Rectangle(10, 10, innerWidth, 30);
            int x = 2;
            // Tabs are packed left to right starting at x 2, each advancing x by its own width.
            foreach (TabButton tab in new[] { selectTab, changelogTab, extrasTab }) { tab.Location = new Point(x, 2); tab.Height = 28; x += tab.Width; }
            logo.Bounds = new Rectangle(tabStrip.Width - 26, 2, 24, 24);
            tabStrip.BringToFront();

            footer.Bounds = new Rectangle(10, height - 10 - 96, innerWidth, 96);
            autoStart.Location = new Point(20, 19);
            useFallback.Location = new Point(innerWidth - 20 - useFallback.Width, 19);
            startButton.Bounds = new Rectangle(0, 58, innerWidth, 38);

            // Content starts at y 39 (the strip's 30 pixels overlap its border by one) and ends
            // where the footer begins.
            Rectangle content = new Rectangle(10, 10 + 29, innerWidth, footer.Top - (10 + 29));
            foreach (BorderPanel page in new[] { selectPage, changelogPage, extrasPage }) page.Bounds = content;
            buildList.Bounds = new Rectangle(1, 1, SidebarWidth - 1, content.Height - 2);

            // page geometry, in the page's coordinates
            int left = SidebarWidth + 1 + 20;                 // sidebar, its divider, the margin
            // Despite its name this is a width: content width minus sidebar, divider, two border
            // pixels and two 20-pixel margins; 800 gives 543.
            int right = content.Width - SidebarWidth - 1 - 1 - 40;
            // Top of the bottom button row: one border pixel, 16 margin and a 38-pixel button
            // above the page bottom; 520 gives 465.
            int buttonsTop = content.Height - 1 - 16 - 38;
            // The preview grows with the page: 363 high at a 520 page, never under 150; status
            // then sits at 390, description at 415 with height 40.
            preview.Bounds = new Rectangle(left, 17, right, Math.Max(150, content.Height - 520 + 363));
            status.Bounds = new Rectangle(left, preview.Bottom + 10, right, 15);
            description.Bounds = new Rectangle(left, status.Bottom + 10, right, Math.Max(17, buttonsTop - 10 - (status.Bottom + 10)));
            // Two buttons share the row with an 8-pixel gap; 543 gives 267 and 268, the odd pixel
            // going to the right button.
            int half = (right - 8) / 2;
            selectButton.Bounds = new Rectangle(left, buttonsTop, half, 38);
            osekaiButton.Bounds = new Rectangle(left + half + 8, buttonsTop, right - half - 8, 38);

            changelog.Bounds = new Rectangle(1, 1, content.Width - 2, content.Height - 2);

            ArrangeExtras(content);
        }

        /// <summary>
        /// Shows exactly one page and marks its tab; opening Extras also refreshes whichever Extras
        /// item is highlighted, which can start a profile refresh.
        /// </summary>
        private void ShowPage(TabButton tab)
        {
            selectTab.Active = tab == selectTab;
            changelogTab.Active = tab == changelogTab;
            extrasTab.Active = tab == extrasTab;
            selectPage.Visible = tab == selectTab;
            changelogPage.Visible = tab == changelogTab;
            extrasPage.Visible = tab == extrasTab;
            if (tab == extrasTab) ShowExtrasItem();
        }

        /// <summary>
        /// Order matters: manifest, then self-update, then list and loaders, then the automatic
        /// update of the chosen build. If the manifest fails the form stays usable only as a
        /// message, with no builds listed.
        /// </summary>
        private async Task LoadAsync()
        {
            try { manifest = await source.LoadAsync(); }
            catch (Exception ex)
            {
                status.Set(null, "Couldn't get the build list: " + ex.Message, Color.Firebrick);
                changelog.SetMessage("Couldn't get the build list.");
                return;
            }

            // update the launcher itself before anything else: the one build list is already there,
            // and installing from it — which would start osu! — waits until this passes
            LauncherRelease release = SelfUpdate.Newer(manifest);
            string[] args = Environment.GetCommandLineArgs();
            if (release != null && Array.IndexOf(args, "--screenshot") < 0 && Array.IndexOf(args, "--updated") < 0)
            {
                SetBusy(true);
                // A negative progress value is shown as 0%.
                Progress<double> progress = new Progress<double>(
                    value => status.Set(null, "Updating the launcher to " + release.Version + "... " + (int)(Math.Max(0, value) * 100) + "%", Theme.TextMuted));
                // On success the new launcher is started and this one closes before any build is
                // touched; on failure the form carries on with the current version.
                if (await SelfUpdate.InstallAsync(source, release, progress))
                {
                    SelfUpdate.Restart();
                    Close();
                    return;
                }
                SetBusy(false);
            }

            // after an update, show the launcher's notes once
            if (Array.IndexOf(args, "--updated") >= 0 && manifest.Launcher != null && !string.IsNullOrWhiteSpace(manifest.Launcher.Notes))
            {
                string notes = manifest.Launcher.Notes.Trim();
                BeginInvoke(new Action(delegate
                {
                    MessageBox.Show(this, notes, "What's new in the launcher " + SelfUpdate.Current.ToString(3),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));
            }

            // The list asks Installer for each build's status through this callback, so
            // RefreshStatus later recomputes marks with the fallback setting in force at that
            // moment.
            buildList.SetBuilds(manifest, build => Installer.StatusOf(build, settings.UseFallback));
            // The saved selection is highlighted if the manifest still has it, otherwise the first
            // build; setting Selected raises SelectedChanged, which calls ShowBuild.
            buildList.Selected = manifest.Find(settings.SelectedBuild) ?? FirstBuild();
            // These three loaders are async void and not awaited: they run on in the background,
            // each catching its own errors.
            LoadChangelogAsync();
            PreloadScreenshotsAsync();
            LoadSkinsAsync();

            // A chosen build with an update pending is updated at once and, when auto start is on
            // and the update succeeded, started straight away, which closes the window.
            Build chosen = Chosen();
            if (chosen != null && Installer.StatusOf(chosen, settings.UseFallback) == BuildStatus.UpdateAvailable)
            {
                if (await InstallAsync(chosen) && settings.AutoStart) StartAndClose(chosen);
            }
        }

        /// <summary>
        /// Any failure, including a null manifest, leaves a short message in the changelog instead
        /// of an exception.
        /// </summary>
        private async void LoadChangelogAsync()
        {
            try { changelog.SetChangelog(await source.LoadChangelogAsync(manifest)); }
            catch (Exception) { changelog.SetMessage("Couldn't get the changelog right now."); }
        }

        /// <summary>
        /// First build in manifest order, or null when the manifest has none; callers must handle
        /// null.
        /// </summary>
        private Build FirstBuild()
        {
            foreach (Build build in manifest.AllBuilds()) return build;
            return null;
        }

        /// <summary>
        /// The build Start and the skins act on: the saved one if it still exists, otherwise the
        /// first build. It may differ from the highlighted buildList.Selected.
        /// </summary>
        private Build Chosen()
        {
            return manifest == null ? null : manifest.Find(settings.SelectedBuild) ?? FirstBuild();
        }

        /// <summary>
        /// Shows one build on the Select page; called on every highlight change and after installs,
        /// uninstalls and sharing changes. The Extras build tools are refreshed first so they
        /// always follow the highlight.
        /// </summary>
        private void ShowBuild(Build build)
        {
            UpdateExtrasBuild();
            if (build == null)
            {
                // With no build, all three action buttons are disabled, start included.
                preview.Display("", "", null, manifest == null ? "loading the build list..." : "no builds yet");
                status.Set(null, "", Theme.TextMuted);
                description.Text = "";
                selectButton.Enabled = osekaiButton.Enabled = startButton.Enabled = false;
                return;
            }
            Image image;
            screenshots.TryGetValue(build.Id, out image);
            preview.Display(build.DisplayName, build.ReleasedText, image, null);
            // A screenshot that is not cached yet is fetched now; the preview is updated when it
            // arrives, if this build is still highlighted.
            if (image == null && !string.IsNullOrEmpty(build.Screenshot)) LoadScreenshotAsync(build);
            description.Text = build.Description ?? "";
            osekaiButton.Text = build.PageText;
            // The page button needs both an idle form and a page address on the build.
            osekaiButton.Enabled = !busy && !string.IsNullOrEmpty(build.Page);
            UpdateStatus(build);
        }

        /// <summary>
        /// Sets the status line and the select button from the build's install state. The button
        /// text reads "select", "selected", "update" or "install"; "selected" is disabled since it
        /// would change nothing.
        /// </summary>
        private void UpdateStatus(Build build)
        {
            bool fallback = settings.UseFallback;
            BuildStatus state = Installer.StatusOf(build, fallback);
            bool selected = Chosen() == build;
            // The suffix appears when fallback is on but the build has no fallback package, so its
            // usual package is what StatusOf judged.
            string suffix = fallback && !build.UsesFallback(true) ? " (no fallback version, the usual one is used)" : "";
            switch (state)
            {
                case BuildStatus.Installed:
                    // For a build that updates itself the suffix is not added; only the "up to
                    // date" text gets it.
                    status.Set(state, build.InstallsItself ? "Installed — keeps itself up to date" : "Installed — up to date" + suffix, Theme.Installed);
                    selectButton.Text = selected ? "selected" : "select";
                    selectButton.Enabled = !busy && !selected;
                    break;
                case BuildStatus.UpdateAvailable:
                    status.Set(state, "Installed — update available" + suffix, Theme.Update);
                    selectButton.Text = "update";
                    selectButton.Enabled = !busy;
                    break;
                default:
                    // Not installed: the button offers install only if the package for the current
                    // fallback setting has a download address.
                    bool available = !string.IsNullOrEmpty(build.PackageFor(fallback).Download);
                    status.Set(state, (available ? "Not installed" : "Not available yet") + suffix, Theme.TextMuted);
                    selectButton.Text = "install";
                    selectButton.Enabled = !busy && available;
                    break;
            }
            // Start uses the chosen build, not the highlighted one, so it is enabled whenever any
            // build is chosen.
            startButton.Enabled = !busy && Chosen() != null;
        }

        /// <summary>
        /// Fire-and-forget wrapper so ShowBuild can start a fetch without awaiting it.
        /// </summary>
        private async void LoadScreenshotAsync(Build build)
        {
            await FetchScreenshotAsync(build);
        }

        // fetch every screenshot ahead of time and keep the images: switching between
        // build pages then only swaps the drawing, with nothing to wait for
        private async void PreloadScreenshotsAsync()
        {
            // Downloads run one after another in manifest order; a build already fetched, being
            // fetched, or without a screenshot is skipped inside FetchScreenshotAsync.
            foreach (Build build in manifest.AllBuilds())
                await FetchScreenshotAsync(build);
        }

        /// <summary>
        /// Loads a build's screenshot from the disk cache or its source, stores it in screenshots
        /// and shows it if the build is still highlighted. Any failure is ignored and leaves no
        /// entry, so the next ShowBuild of that build tries again.
        /// </summary>
        private async Task FetchScreenshotAsync(Build build)
        {
            if (string.IsNullOrEmpty(build.Screenshot) || screenshots.ContainsKey(build.Id) || fetchingScreenshots.Contains(build.Id)) return;
            fetchingScreenshots.Add(build.Id);
            try
            {
                // Cache file name is the build Id plus a 12-character hash of the screenshot
                // reference, so a changed reference gets a new file rather than a stale image.
                string path = Path.Combine(Paths.Cache, "screenshots", build.Id + "-" + CacheKey(build.Screenshot) + ".img");
                byte[] bytes;
                if (File.Exists(path)) bytes = File.ReadAllBytes(path);
                else
                {
                    string resolved = source.Resolve(build.Screenshot);
                    // The reference is resolved against the manifest source: remote addresses are
                    // downloaded with the shared HttpClient, anything else is read as a local
                    // file.
                    bytes = ManifestSource.IsRemote(resolved) ? await ManifestSource.Http.GetByteArrayAsync(resolved) : File.ReadAllBytes(resolved);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, bytes);
                }
                // The stream is left open, since the image may need it later.
                Image image = Image.FromStream(new MemoryStream(bytes));
                screenshots[build.Id] = image;
                if (buildList.Selected == build) preview.SetImage(image);
            }
            catch (Exception) { }
            finally { fetchingScreenshots.Remove(build.Id); }
        }

        /// <summary>
        /// Short lowercase hex key: SHA-1 of the UTF-8 text, first 6 bytes only. Bytes 0A 1B 2C 3D
        /// 4E 5F would give "0a1b2c3d4e5f".
        /// </summary>
        private static string CacheKey(string text)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)), 0, 6).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Makes the highlighted build the chosen one, installing or updating it first when it
        /// isn't fully installed. A failed install leaves the saved selection unchanged.
        /// </summary>
        private async void SelectClicked()
        {
            Build build = buildList.Selected;
            if (build == null || busy) return;
            // Anything other than Installed, an available update included, goes through
            // InstallAsync first.
            if (Installer.StatusOf(build, settings.UseFallback) != BuildStatus.Installed && !await InstallAsync(build)) return;
            settings.SelectedBuild = build.Id;
            SaveSettings();
            // The list marks follow the saved selection, so they are refreshed before the button
            // text.
            buildList.RefreshStatus();
            if (buildList.Selected != null) UpdateStatus(buildList.Selected);   // shows "selected" on the button
        }

        /// <summary>
        /// Starts the chosen build, installing or updating it first if needed.
        /// </summary>
        private async void StartClicked()
        {
            Build build = Chosen();
            if (build == null || busy) return;
            if (Installer.StatusOf(build, settings.UseFallback) != BuildStatus.Installed && !await InstallAsync(build)) return;
            StartAndClose(build);
        }

        /// <summary>
        /// Closes the launcher only once Start returned; if starting throws, a warning appears and
        /// the window stays open.
        /// </summary>
        private void StartAndClose(Build build)
        {
            try
            {
                // a fresh install is started for the first time here: give it the shared
                // settings first, so already the very first start stays there too
                if (settings.SyncGameSettings)
                    try { GameSettings.Sync(build, settings.UseFallback, InstalledBuilds()); }
                    catch (Exception) { }            // a settings file trouble doesn't stop osu! starting
                // Start runs with the same fallback setting that status and install used.
                Installer.Start(build, settings.UseFallback);
                Close();
            }
            catch (Exception ex) { MessageBox.Show(this, "osu! couldn't be started: " + ex.Message, "Reprise", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        // true when the build ended up installed
        private async Task<bool> InstallAsync(Build build)
        {
            SetBusy(true);
            // Negative values mean the download is over and files are being put in place;
            // otherwise value is a 0–1 fraction, 0.42 showing as 42%.
            Progress<double> progress = new Progress<double>(value =>
            {
                if (buildList.Selected != build) return;
                status.Set(null, value < 0 ? "Installing " + build.DisplayName + "..." : "Downloading " + build.DisplayName + "... " + (int)(value * 100) + "%", Theme.TextMuted);
            });
            try
            {
                await Installer.InstallAsync(source, build, settings.UseFallback, progress);
                // with sharing on, the freshly installed build uses the shared Songs and Skins
                if (settings.ShareFolders && !build.InstallsItself) SharedFolders.Link(Paths.BuildDirectory(build.Id, build.UsesFallback(settings.UseFallback)));
                return true;
            }
            catch (Exception ex)
            {
                // The error is shown here and false returned, so callers only need to check the
                // result.
                MessageBox.Show(this, build.DisplayName + " couldn't be installed: " + ex.Message, "Reprise", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally
            {
                // Runs on success and failure alike: re-enables the controls, then recomputes the
                // list marks and status, which replace the plain enabled state SetBusy just gave
                // the select button.
                SetBusy(false);
                buildList.RefreshStatus();
                if (buildList.Selected != null) UpdateStatus(buildList.Selected);
            }
        }

        /// <summary>
        /// Disables the main buttons while busy; on release it enables them plainly, and callers
        /// follow with UpdateStatus to restore the exact state. The Extras controls are recomputed
        /// every time.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            selectButton.Enabled = startButton.Enabled = useFallback.Enabled = !value;
            UpdateExtrasBuild();
        }

        /// <summary>
        /// Opens the build's page through the shell's default handler; nothing happens without an
        /// address.
        /// </summary>
        private void OpenOsekai()
        {
            Build build = buildList.Selected;
            if (build != null && !string.IsNullOrEmpty(build.Page))
                Process.Start(new ProcessStartInfo(build.Page) { UseShellExecute = true });
        }

        /// <summary>For --screenshot: capture the window.</summary>
        public void ScreenshotTo(string path, string tab)
        {
            // The capture runs after the window is shown: 1.5 s for loading to settle, then the
            // requested page, then 300 ms to repaint. Any other tab value keeps Select.
            Shown += async delegate
            {
                await Task.Delay(1500);
                if (tab == "changelog") ShowPage(changelogTab);
                else if (tab == "extras") ShowPage(extrasTab);
                else if (tab == "settings") { ShowPage(extrasTab); extrasList.Selected = settingsItem; }
                await Task.Delay(300);
                // Captures the whole window, frame included, as PNG, from the screen (Mono's
                // DrawToBitmap leaves out the child controls). The window then closes.
                using (var bmp = new Bitmap(Width, Height)) { using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(Location, Point.Empty, Size); bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png); }
                Close();
            };
        }

        /// <summary>
        /// Settings are saved after each change; a failed save is ignored and the values stay in
        /// memory for this run.
        /// </summary>
        private void SaveSettings()
        {
            try { settings.Save(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Section heading used across Extras: bold 16, cut with an ellipsis, vertically centered.
        /// </summary>
        private static TextBlock Header(string text)
        {
            return new TextBlock { Text = text, TextFont = Theme.Bold(16), Flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter };
        }

        /// <summary>The Extras page: the skins, your profile, the links and the build's own settings.</summary>
        private void SetUpExtras()
        {
            profileName.Flags = profileLine.Flags = profileRelaxLine.Flags = serverLine.Flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
            profileButton.Click += delegate { if (player != null) Open(ServerInfo.ProfileUrl(player.Id)); };
            websiteButton.Click += delegate { Open(SiteUrl); };
            oldWebsiteButton.Click += delegate { Open("https://legacy.server.example"); };
            rankingsButton.Click += delegate { Open(SiteUrl + "/rankings/osu/performance"); };
            beatmapsButton.Click += delegate { Open(SiteUrl + "/beatmapsets"); };
            // Folder, import, repair and uninstall act on the highlighted build; skins act on the
            // chosen one.
            folderButton.Click += delegate { WithBuild(build => Installer.OpenFolder(build, settings.UseFallback)); };
            importButton.Click += delegate { ImportClicked(); };
            repairButton.Click += delegate { RepairClicked(); };
            uninstallButton.Click += delegate { UninstallClicked(); };
            shareFolders.FitToText();
            shareFolders.Checked = settings.ShareFolders;
            shareFolders.CheckedChanged += delegate { SharingChanged(); };
            sharedFolderButton.Click += delegate
            {
                Directory.CreateDirectory(Paths.Shared);
                Process.Start(new ProcessStartInfo(Paths.Shared) { UseShellExecute = true });
            };
            sharingNote.Text = "Every build then uses the same maps and skins, kept once instead of in each build. Reprise Lazer keeps its own.";

            extrasPage.DividerX = SidebarWidth;
            extrasList.SelectedChanged += delegate { ShowExtrasItem(); };
            // remember only deliberate picks: among the skins first (a reload must not
            // jump back to "Your profile" over a skin you're exploring), the profile
            // only while nothing else is there
            extrasList.MouseDown += delegate { extrasPicked = true; };
            extrasList.KeyDown += delegate { extrasPicked = true; };
            useSkinButton.Click += delegate { UseSkinClicked(); };
            skinsFolderButton.Click += delegate
            {
                // Skins go to the chosen build; a build that installs itself has no skins folder
                // here.
                Build build = Chosen();
                if (build == null || build.InstallsItself) return;
                string folder = SkinInstaller.SkinsFolder(build, settings.UseFallback);
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            };
            // All groups share the page and overlap in place; ShowExtrasItem shows only the group
            // matching the highlighted item.
            extrasPage.Controls.AddRange(new Control[] { extrasList, skinPreview, skinStatus, skinDescription, useSkinButton, skinsFolderButton,
                profileHeader, avatar, profileName, profileLine, profileRelaxLine, profileButton,
                serverHeader, serverLine, linksHeader, websiteButton, oldWebsiteButton, rankingsButton, beatmapsButton,
                buildHeader, folderButton, importButton, repairButton, uninstallButton,
                sharingHeader, shareFolders, sharingNote, sharedFolderButton });
            SetUpGameSettings();
            ShowPlayer(null, "Log in once in a build to see your profile here.");
            serverLine.Text = "";
            SetExtrasItems(new List<Skin>());
        }

        /// <summary>
        /// Skins reuse the Select page geometry; the profile, build and settings groups sit at
        /// fixed Y offsets from the top, so each one fits the 520-pixel minimum page height.
        /// </summary>
        private void ArrangeExtras(Rectangle content)
        {
            extrasList.Bounds = new Rectangle(1, 1, SidebarWidth - 1, content.Height - 2);
            int left = SidebarWidth + 1 + 20, right = content.Width - SidebarWidth - 1 - 1 - 40;
            int half = (right - 8) / 2, buttonsTop = content.Height - 1 - 16 - 38;
            // skins: preview as on Select, with the status and buttons under the description
            skinPreview.Bounds = new Rectangle(left, 17, right, Math.Max(150, content.Height - 520 + 363));
            skinStatus.Bounds = new Rectangle(left, skinPreview.Bottom + 10, right, 15);
            skinDescription.Bounds = new Rectangle(left, skinStatus.Bottom + 10, right, Math.Max(17, buttonsTop - 10 - (skinStatus.Bottom + 10)));
            useSkinButton.Bounds = new Rectangle(left, buttonsTop, half, 38);
            skinsFolderButton.Bounds = new Rectangle(left + half + 8, buttonsTop, right - half - 8, 38);
            profileHeader.Bounds = new Rectangle(left, 16, right, 24);
            avatar.Bounds = new Rectangle(left, 48, 64, 64);
            // Text to the right of the 64-pixel avatar, with a 12-pixel gap.
            profileName.Bounds = new Rectangle(left + 76, 50, right - 76, 28);
            profileLine.Bounds = new Rectangle(left + 76, 76, right - 76, 24);
            profileRelaxLine.Bounds = new Rectangle(left + 76, 100, right - 76, 20);
            profileButton.Bounds = new Rectangle(left, 124, half, 38);
            serverHeader.Bounds = new Rectangle(left, 184, right, 24);
            serverLine.Bounds = new Rectangle(left, 212, right, 24);
            linksHeader.Bounds = new Rectangle(left, 258, right, 24);
            websiteButton.Bounds = new Rectangle(left, 290, half, 38);
            oldWebsiteButton.Bounds = new Rectangle(left + half + 8, 290, right - half - 8, 38);
            rankingsButton.Bounds = new Rectangle(left, 336, half, 38);
            beatmapsButton.Bounds = new Rectangle(left + half + 8, 336, right - half - 8, 38);
            buildHeader.Bounds = new Rectangle(left, 16, right, 24);
            folderButton.Bounds = new Rectangle(left, 48, half, 38);
            importButton.Bounds = new Rectangle(left + half + 8, 48, right - half - 8, 38);
            repairButton.Bounds = new Rectangle(left, 94, half, 38);
            uninstallButton.Bounds = new Rectangle(left + half + 8, 94, right - half - 8, 38);
            sharingHeader.Bounds = new Rectangle(left, 160, right, 24);
            shareFolders.Location = new Point(left, 192);
            sharingNote.Bounds = new Rectangle(left, 222, right, 40);
            sharedFolderButton.Bounds = new Rectangle(left, 270, half, 38);
            ArrangeGameSettings(left, right, half, buttonsTop);
        }

        /// <summary>
        /// Rebuilds the Extras list: a Skins category if any skins exist, then the three fixed
        /// items. Skin items are new objects each time, so the previous highlight is found again by
        /// Id, not by reference.
        /// </summary>
        private void SetExtrasItems(List<Skin> skins)
        {
            string wanted = extrasList.Selected != null ? extrasList.Selected.Id : null;
            skinItems.Clear();
            var builds = new List<Build>();
            foreach (Skin skin in skins)
            {
                // A "skin:" prefix keeps skin Ids apart from the "page:" Ids of the fixed items.
                var item = new Build { Id = "skin:" + skin.Id, Name = skin.Name };
                skinItems[item] = skin;
                builds.Add(item);
            }
            var categories = new List<Category>();
            if (builds.Count > 0) categories.Add(new Category { Name = "Skins", Builds = builds });
            categories.Add(new Category { Name = "Other", Builds = new List<Build> { profileItem, buildItem, settingsItem } });
            extrasList.SetBuilds(new Manifest { Categories = categories }, SkinStatus);
            Build found = null;
            // When no item has the wanted Id, found stays null and the first skin, or else the
            // profile, is used.
            foreach (Category category in categories) foreach (Build item in category.Builds) if (item.Id == wanted) found = item;
            // the profile is the initial highlight (it's not a selection), so don't swap it out on a reload
            if (found == profileItem && !extrasPicked && builds.Count > 0) found = builds[0];
            extrasList.Selected = found ?? (builds.Count > 0 ? builds[0] : (Build)profileItem);
            ShowExtrasItem();
        }

        /// <summary>
        /// List mark for an item: Installed when it is a skin installed in the chosen build,
        /// NotInstalled for everything else, including the fixed items and the case with no chosen
        /// build.
        /// </summary>
        private BuildStatus SkinStatus(Build item)
        {
            Build build = Chosen();
            Skin skin;
            if (!skinItems.TryGetValue(item, out skin) || build == null) return BuildStatus.NotInstalled;
            return SkinInstaller.IsInstalled(build, settings.UseFallback, skin) ? BuildStatus.Installed : BuildStatus.NotInstalled;
        }

        /// <summary>
        /// Any failure leaves the list with only the fixed items, and nothing is shown.
        /// </summary>
        private async void LoadSkinsAsync()
        {
            try
            {
                List<Skin> skins = await source.LoadSkinsAsync(manifest);
                SetExtrasItems(skins);
                // Previews are fetched one by one after the list is in place, so the list appears
                // without waiting for images.
                foreach (Skin skin in skins) await FetchSkinPreviewAsync(skin);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fire-and-forget wrapper so ShowSkin can start a fetch without awaiting it.
        /// </summary>
        private async void LoadSkinPreview(Skin skin)
        {
            await FetchSkinPreviewAsync(skin);
        }

        /// <summary>
        /// Same disk-cache scheme as the screenshots, but errors leave no trace and there is no
        /// guard against two fetches of one skin running together.
        /// </summary>
        private async Task FetchSkinPreviewAsync(Skin skin)
        {
            if (string.IsNullOrEmpty(skin.Preview) || skinPreviews.ContainsKey(skin.Id)) return;
            try
            {
                // The key mixes the preview reference with the preview hash, or the skin hash when
                // there is none, so changed content gets a new cache file.
                string path = Path.Combine(Paths.Cache, "skins", skin.Id + "-" + CacheKey(skin.Preview + (skin.PreviewSha256 ?? skin.Sha256)) + ".img");
                byte[] bytes;
                if (File.Exists(path)) bytes = File.ReadAllBytes(path);
                else
                {
                    string resolved = source.Resolve(skin.Preview);
                    bytes = ManifestSource.IsRemote(resolved) ? await ManifestSource.Http.GetByteArrayAsync(resolved) : File.ReadAllBytes(resolved);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, bytes);
                }
                skinPreviews[skin.Id] = Image.FromStream(new MemoryStream(bytes));
                Skin selected;
                // The image is shown only if the highlighted Extras item is still this skin.
                if (extrasList.Selected != null && skinItems.TryGetValue(extrasList.Selected, out selected) && selected == skin)
                    skinPreview.SetImage(skinPreviews[skin.Id]);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Picks the visible group from the highlighted item: a skin, the profile, the build tools
        /// or the game settings. With no item highlighted every group is hidden.
        /// </summary>
        private void ShowExtrasItem()
        {
            Build item = extrasList.Selected;
            Skin skin = null;
            bool skinMode = item != null && skinItems.TryGetValue(item, out skin);
            bool profileMode = item == profileItem;
            bool buildMode = item == buildItem;
            foreach (Control control in new Control[] { skinPreview, skinStatus, skinDescription, useSkinButton, skinsFolderButton })
                control.Visible = skinMode;
            foreach (Control control in new Control[] { profileHeader, avatar, profileName, profileLine, profileRelaxLine, profileButton,
                serverHeader, serverLine, linksHeader, websiteButton, oldWebsiteButton, rankingsButton, beatmapsButton })
                control.Visible = profileMode;
            foreach (Control control in new Control[] { buildHeader, folderButton, importButton, repairButton, uninstallButton,
                sharingHeader, shareFolders, sharingNote, sharedFolderButton })
                control.Visible = buildMode;
            bool settingsMode = item == settingsItem;
            foreach (Control control in SettingsControls()) control.Visible = settingsMode;
            // The settings are reread on every visit, so edits made in the game since the last
            // visit show up.
            if (settingsMode) ShowGameSettings(true);
            // Refreshing is throttled inside RefreshExtrasAsync, so switching to the profile often
            // costs nothing.
            if (profileMode) RefreshExtrasAsync();
            if (skinMode) ShowSkin(skin);
        }

        /// <summary>
        /// Fills the skin view from cached data; a missing preview is fetched and appears when
        /// ready.
        /// </summary>
        private void ShowSkin(Skin skin)
        {
            Image image;
            skinPreviews.TryGetValue(skin.Id, out image);
            skinPreview.Display(skin.Name, string.IsNullOrEmpty(skin.Author) ? "" : "by " + skin.Author, image, null);
            if (image == null) LoadSkinPreview(skin);
            skinDescription.Text = skin.Description ?? "";
            UpdateSkinStatus(skin);
        }

        /// <summary>
        /// Sets the skin's status and buttons against the chosen build. No build: both off. A
        /// self-installing build takes skins through the game and needs a full install, without a
        /// pending update. Others need any install, and the button is off once the skin is in use.
        /// </summary>
        private void UpdateSkinStatus(Skin skin)
        {
            Build build = Chosen();
            if (build == null)
            {
                skinStatus.Set(null, "Choose a build on Select first", Theme.TextMuted);
                useSkinButton.Enabled = skinsFolderButton.Enabled = false;
                return;
            }
            if (build.InstallsItself)
            {
                skinStatus.Set(null, "For " + build.DisplayName + ": it's added through the game itself", Theme.TextMuted);
                useSkinButton.Text = "add to " + build.DisplayName;
                useSkinButton.Enabled = !busy && Installer.StatusOf(build, settings.UseFallback) == BuildStatus.Installed;
                skinsFolderButton.Enabled = false;
                return;
            }
            bool installed = SkinInstaller.IsInstalled(build, settings.UseFallback, skin);
            // InUse is only asked for installed skins.
            bool inUse = installed && SkinInstaller.InUse(build, settings.UseFallback, skin);
            if (inUse) skinStatus.Set(BuildStatus.Installed, "Installed in " + build.DisplayName + " — in use", Theme.Installed);
            else if (installed) skinStatus.Set(BuildStatus.Installed, "Installed in " + build.DisplayName, Theme.Installed);
            else skinStatus.Set(null, "Not installed in " + build.DisplayName, Theme.TextMuted);
            useSkinButton.Text = inUse ? "in use" : installed ? "use this skin" : "install and use";
            bool buildReady = Installer.StatusOf(build, settings.UseFallback) != BuildStatus.NotInstalled;
            useSkinButton.Enabled = !busy && !inUse && buildReady;
            skinsFolderButton.Enabled = buildReady;
        }

        /// <summary>
        /// Installs the highlighted skin into the chosen build if needed and makes it the one in
        /// use; a self-installing build gets the skin handed over instead. Errors become a warning,
        /// and the status is recomputed either way.
        /// </summary>
        private async void UseSkinClicked()
        {
            Build build = Chosen();
            Skin skin;
            if (build == null || busy || extrasList.Selected == null || !skinItems.TryGetValue(extrasList.Selected, out skin)) return;
            SetBusy(true);
            // Same progress convention as InstallAsync: negative while installing, otherwise a 0–1
            // fraction.
            Progress<double> progress = new Progress<double>(value =>
                skinStatus.Set(null, value < 0 ? "Installing " + skin.Name + "..." : "Downloading " + skin.Name + "... " + (int)(value * 100) + "%", Theme.TextMuted));
            try
            {
                if (build.InstallsItself) await SkinInstaller.GiveToAsync(source, build, skin, progress);
                else
                {
                    if (!SkinInstaller.IsInstalled(build, settings.UseFallback, skin))
                        await SkinInstaller.InstallAsync(source, build, settings.UseFallback, skin, progress);
                    SkinInstaller.Use(build, settings.UseFallback, skin);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, skin.Name + " couldn't be installed: " + ex.Message, "Reprise", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                SetBusy(false);
                // The list marks follow the skin files, so they are recomputed after any attempt.
                extrasList.RefreshStatus();
                UpdateSkinStatus(skin);
            }
        }

        /// <summary>The profile and the server line, fetched in the background.</summary>
        private async void RefreshExtrasAsync()
        {
            // The timestamp is set before the first await, so a second call during the same 30 s
            // returns at once even while the first is still running.
            if ((DateTime.UtcNow - extrasRefreshed).TotalSeconds < 30) return;        // the player's total changes, but not by the second
            extrasRefreshed = DateTime.UtcNow;
            try
            {
                // Index 0 is the total and the next two are the per-client counts. {1, 1, 0} gives
                // "1 player in the game (1 on stable, 0 on …)"; a total of 0 gives "0 players in
                // the game" with no breakdown.
                int[] online = await ServerInfo.PlayersOnlineAsync();
                serverLine.TextColor = Theme.Installed;
                serverLine.Text = "●  " + online[0] + (online[0] == 1 ? " player" : " players") + " in the game" + (online[0] > 0 ? " (" + online[1] + " on stable, " + online[2] + " on lazer)" : "");
            }
            catch (Exception)
            {
                serverLine.TextColor = Color.Firebrick;
                serverLine.Text = "●  server.example can't be reached";
            }

            // The profile uses the last name a build logged in with; without one, the profile is
            // cleared.
            string username = ServerInfo.LastUsername();
            if (username == null) { ShowPlayer(null, "Log in once in a build to see your profile here."); return; }
            try
            {
                PlayerInfo info = await ServerInfo.PlayerAsync(username);
                ShowPlayer(info, info == null ? username + " isn't on server.example." : null);
                // The avatar arrives after the text, so name and lines can show a moment before
                // the picture.
                if (info != null) avatar.Image = await ServerInfo.AvatarAsync(info.Id);
            }
            catch (Exception) { ShowPlayer(null, "Your profile couldn't be loaded."); extrasRefreshed = DateTime.MinValue; }
        }

        /// <summary>
        /// With info null, note takes the place of the stats line, muted, and name, relax line and
        /// avatar are cleared.
        /// </summary>
        private void ShowPlayer(PlayerInfo info, string note)
        {
            player = info;
            profileName.Text = info != null ? info.Username : "";
            profileLine.TextColor = info != null ? Theme.Text : Theme.TextMuted;
            profileLine.Text = info != null ? info.Line : note;
            profileRelaxLine.Text = info != null ? info.RelaxLine ?? "" : "";
            profileButton.Enabled = info != null;
            if (info == null) avatar.Image = null;
        }

        /// <summary>
        /// Keeps the Extras tools in step with the highlighted build and the busy flag; called from
        /// ShowBuild and SetBusy. Tools need a build that is at least partly installed.
        /// </summary>
        private void UpdateExtrasBuild()
        {
            Build build = buildList.Selected;
            bool ready = build != null && Installer.StatusOf(build, settings.UseFallback) != BuildStatus.NotInstalled;
            buildHeader.Text = build == null ? "No build selected" : "This build: " + build.DisplayName;
            folderButton.Enabled = importButton.Enabled = repairButton.Enabled = uninstallButton.Enabled = !busy && ready;
            shareFolders.Enabled = !busy;
            // With again false the settings view is rebuilt only when the highlighted build
            // changed, so unsaved edits survive a busy toggle.
            if (extrasList.Selected == settingsItem) ShowGameSettings(false);
            saveSettingsButton.Enabled = !busy && settingsValues != null;
            Skin skin;
            if (extrasList.Selected != null && skinItems.TryGetValue(extrasList.Selected, out skin)) UpdateSkinStatus(skin);
            extrasList.RefreshStatus();                 // the skins' "in use" marks track the build's files
        }

        /// <summary>
        /// Runs an action on the highlighted build when idle; any exception becomes a warning box.
        /// </summary>
        private void WithBuild(Action<Build> action)
        {
            Build build = buildList.Selected;
            if (build == null || busy) return;
            try { action(build); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Reprise", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Copies the picked .osz and .osk files into the highlighted build. Only builds that don't
        /// install themselves get the confirmation, which counts the files: 1 gives "1 file is", 3
        /// gives "3 files are".
        /// </summary>
        private void ImportClicked()
        {
            WithBuild(build =>
            {
                using (var dialog = new OpenFileDialog { Title = "Import into " + build.DisplayName, Filter = "Maps and skins (*.osz, *.osk)|*.osz;*.osk", Multiselect = true })
                {
                    // Cancelling the dialog changes nothing.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    Installer.Import(build, settings.UseFallback, dialog.FileNames);
                    if (!build.InstallsItself) MessageBox.Show(this, dialog.FileNames.Length + (dialog.FileNames.Length == 1 ? " file is" : " files are") + " in " + build.DisplayName + ": maps are added when osu! starts.", "Reprise", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            });
        }

        /// <summary>
        /// Repair is a fresh run of InstallAsync on the highlighted build; the confirmation appears
        /// only when it returns true.
        /// </summary>
        private async void RepairClicked()
        {
            Build build = buildList.Selected;
            if (build == null || busy || !await InstallAsync(build)) return;
            MessageBox.Show(this, build.DisplayName + " is repaired: its own files are back as they came, your maps, skins and settings untouched.", "Reprise", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Asks first, with text that depends on how the build installs and whether folders are
        /// shared, then uninstalls the highlighted build while busy.
        /// </summary>
        private async void UninstallClicked()
        {
            Build build = buildList.Selected;
            if (build == null || busy) return;
            string remove = build.InstallsItself ? build.DisplayName + " will be removed with its own uninstaller."
                : build.DisplayName + " will be removed with everything in its folder: replays, screenshots, settings" + (settings.ShareFolders ? " (the shared Songs and Skins stay)." : ", and its Songs and Skins.");
            if (MessageBox.Show(this, remove + "\n\nUninstall it?", "Reprise", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            SetBusy(true);
            try
            {
                await Installer.UninstallAsync(build);
                // If the removed build was the saved choice, the choice is cleared, so Chosen
                // falls back to the first build.
                if (settings.SelectedBuild == build.Id) { settings.SelectedBuild = null; SaveSettings(); }
            }
            catch (Exception ex) { MessageBox.Show(this, build.DisplayName + " couldn't be uninstalled: " + ex.Message, "Reprise", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { SetBusy(false); buildList.RefreshStatus(); ShowBuild(buildList.Selected); }
        }

        /// <summary>
        /// Runs when the share checkbox changes, including when this method sets it back. The first
        /// check makes those reverts return at once, since the box then matches the saved setting
        /// again.
        /// </summary>
        private async void SharingChanged()
        {
            bool share = shareFolders.Checked;
            if (share == settings.ShareFolders) return;
            // Sharing needs a confirmation; stopping it does not.
            if (share && MessageBox.Show(this, "Each build's maps and skins move into one shared folder, and every build uses it from then on. Nothing is deleted: anything with the same name as something already there stays in the build's folder.\n\nShare them?", "Reprise", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            { shareFolders.Checked = false; return; }
            SetBusy(true);
            status.Set(null, share ? "Moving maps and skins into the shared folder..." : "Giving each build its own folders again...", Theme.TextMuted);
            try
            {
                // Moving folders runs on a worker thread so the window keeps painting;
                // ApplySharing touches only the file system.
                await Task.Run(() => ApplySharing(share));
                // The setting is saved only after every build folder was handled, so a failure
                // leaves the old value and puts the box back.
                settings.ShareFolders = share;
                SaveSettings();
                if (!share) MessageBox.Show(this, "Each build has its own (empty) Songs and Skins again. Your maps and skins are still in the shared folder.", "Reprise", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(this, "That didn't work for every build (is osu! still open?): " + ex.Message, "Reprise", MessageBoxButtons.OK, MessageBoxIcon.Warning); shareFolders.Checked = settings.ShareFolders; }
            finally { SetBusy(false); ShowBuild(buildList.Selected); }
        }

        /// <summary>
        /// Links or unlinks each subfolder of the builds directory; with no builds directory there
        /// is nothing to do.
        /// </summary>
        private void ApplySharing(bool share)
        {
            if (!Directory.Exists(Paths.Builds)) return;
            foreach (string folder in Directory.GetDirectories(Paths.Builds))
            {
                if (share) SharedFolders.Link(folder);
                else SharedFolders.Unlink(folder);
            }
        }

        /// <summary>
        /// Opens an address through the shell; failures to start a handler are ignored.
        /// </summary>
        private void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        // --- the build's own settings (the stable builds only: lazer keeps them in its data folder) ---

        private Control[] SettingsControls()
        {
            return new Control[] { settingsHeader, settingsNote, syncSettings, settingsPanel, saveSettingsButton, settingsFileButton };
        }

        /// <summary>
        /// Every build of the manifest not marked NotInstalled under the current fallback setting;
        /// empty before the manifest loads.
        /// </summary>
        private List<Build> InstalledBuilds()
        {
            var installed = new List<Build>();
            if (manifest != null)
                foreach (Build build in manifest.AllBuilds())
                    if (Installer.StatusOf(build, settings.UseFallback) != BuildStatus.NotInstalled) installed.Add(build);
            return installed;
        }

        /// <summary>
        /// Wires the game settings view. Switching sync on or off saves the choice and rereads the
        /// view, which syncs first when sync is on.
        /// </summary>
        private void SetUpGameSettings()
        {
            syncSettings.FitToText();
            syncSettings.Checked = settings.SyncGameSettings;
            syncSettings.CheckedChanged += delegate
            {
                settings.SyncGameSettings = syncSettings.Checked;
                SaveSettings();
                ShowGameSettings(true);
            };
            saveSettingsButton.Click += delegate { SaveGameSettings(); };
            settingsFileButton.Click += delegate
            {
                Build build = buildList.Selected;
                // Opens the file with a text editor only when it exists; the path is quoted so
                // spaces survive as one argument.
                if (build == null || !File.Exists(GameSettings.ConfigPath(build, settings.UseFallback))) return;
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + GameSettings.ConfigPath(build, settings.UseFallback) + "\""));
            };
            extrasPage.Controls.AddRange(SettingsControls());
        }

        /// <summary>
        /// The settings group uses the page's left margin and width; the panel fills the space to
        /// the button row, at least 60 pixels: a buttonsTop of 465 gives 339.
        /// </summary>
        private void ArrangeGameSettings(int x, int w, int half, int buttonsTop)
        {
            settingsHeader.Bounds = new Rectangle(x, 16, w, 24);
            settingsNote.Bounds = new Rectangle(x, 44, w, 36);
            syncSettings.Location = new Point(x, 84);
            settingsPanel.Bounds = new Rectangle(x, 116, w, Math.Max(60, buttonsTop - 10 - 116));
            saveSettingsButton.Bounds = new Rectangle(x, buttonsTop, half, 38);
            settingsFileButton.Bounds = new Rectangle(x + half + 8, buttonsTop, w - half - 8, 38);
            if (settingsBuild != null) LayOutSettings();
        }

        /// <summary>
        /// Rebuilds the settings editor for the highlighted build. With again false it stops early
        /// when that build's values are already shown. Each check that fails leaves a note and no
        /// fields: no build, a self-installing build, or a build not installed.
        /// </summary>
        private void ShowGameSettings(bool again)
        {
            Build build = buildList.Selected;
            if (!again && build == settingsBuild && settingsValues != null) return;
            settingsBuild = build;
            settingsValues = null;
            settingsReaders.Clear();
            // Disposing a control also takes it out of the panel, and frees its window.
            while (settingsPanel.Controls.Count > 0) settingsPanel.Controls[0].Dispose();
            saveSettingsButton.Enabled = settingsFileButton.Enabled = false;
            settingsHeader.Text = build == null ? "Game settings" : "Game settings: " + build.DisplayName;
            if (build == null) { settingsNote.Text = "Choose a build on Select first."; return; }
            if (build.InstallsItself) { settingsNote.Text = build.DisplayName + " has its own settings: change them in the game."; return; }
            if (Installer.StatusOf(build, settings.UseFallback) == BuildStatus.NotInstalled) { settingsNote.Text = build.DisplayName + " isn't installed."; return; }
            try
            {
                // A running build is not synced, since it may be writing its file; the values are
                // then read as they stand.
                if (settings.SyncGameSettings && !Installer.IsRunning(build))
                    GameSettings.Sync(build, settings.UseFallback, InstalledBuilds());
                settingsValues = GameSettings.Read(build, settings.UseFallback);
            }
            catch (IOException) { settingsValues = null; }        // osu! is writing it right now: read another time
            // A null result means the file has no settings yet, and it is treated like an
            // unreadable file.
            if (settingsValues == null) { settingsNote.Text = "Start " + build.DisplayName + " once: osu! writes its settings when it closes, and they show up here."; return; }
            settingsNote.Text = (settings.SyncGameSettings
                ? "Used the next time " + build.DisplayName + " starts, and by every build after it. Everything else is in the game's own options."
                : "Used the next time " + build.DisplayName + " starts. Everything else is in the game's own options.");
            settingsFileButton.Enabled = true;
            saveSettingsButton.Enabled = !busy;
            // Each offered setting gets its control and a reader, in the order Offered gives;
            // LayOutSettings places them in that order.
            foreach (SettingInfo info in GameSettings.Offered(build, settingsValues))
                settingsReaders.Add(new KeyValuePair<SettingInfo, Func<string>>(info, AddSetting(info, settingsValues[info.Key])));
            LayOutSettings();
        }

        /// <summary>
        /// Adds the controls for one setting and returns a closure that gives the control's value
        /// in the file's own text form, for SaveGameSettings to compare against the file.
        /// </summary>
        private Func<string> AddSetting(SettingInfo info, string current)
        {
            switch (info.Kind)
            {
                case SettingKind.Toggle:
                {
                    // A toggle is on only when the file holds exactly "1"; any other text starts
                    // unchecked.
                    var box = new FlatCheckBox { Text = info.Label, Checked = current == "1", Tag = info };
                    box.FitToText();
                    settingsPanel.Controls.Add(box);
                    return delegate { return box.Checked ? "1" : "0"; };
                }
                case SettingKind.Number:
                {
                    // The file's number is parsed with invariant rules, so "0.8" is read the same
                    // on every system.
                    decimal value = decimal.Parse(current, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture);
                    var number = new NumericUpDown
                    {
                        Minimum = Math.Min(info.Min, value), Maximum = Math.Max(info.Max, value),
                        DecimalPlaces = info.Decimals, Increment = info.Decimals > 0 ? (decimal)0.05 : 1,
                        Value = value, Font = settingsFont, Tag = info
                    };
                    AddLabel(info);
                    settingsPanel.Controls.Add(number);
                    // An untouched field returns the file's original text, so formatting alone
                    // never counts as a change.
                    return delegate { return number.Value == value ? current : GameSettings.Format(number.Value, info.Decimals); };
                }
                case SettingKind.Choice:
                {
                    var choices = GameSettings.ChoicesFor(info, current);
                    var list = NewDropDown(info);
                    foreach (SettingChoice choice in choices) list.Items.Add(choice.Label);
                    // A current value that is not among the choices selects the first choice.
                    list.SelectedIndex = Math.Max(0, choices.IndexOf(GameSettings.Find(info, current)));
                    AddLabel(info);
                    settingsPanel.Controls.Add(list);
                    return delegate { return GameSettings.Format(choices[list.SelectedIndex], current); };
                }
                // The resolution field lists the screen's sizes and always includes the file's
                // current size.
                default:        // the resolutions the screen has, with the game's own (maybe taller) one added
                {
                    int width, height;
                    GameSettings.Resolution(settingsValues, out width, out height);
                    List<Size> choices = ResolutionChoices(width, height);
                    var list = NewDropDown(info);
                    foreach (Size size in choices)
                        list.Items.Add(size.Width >= 9999 ? "the window's own (not chosen yet)" : size.Width + " × " + size.Height);
                    // ResolutionChoices always adds the current size, so this index is always
                    // found.
                    list.SelectedIndex = choices.IndexOf(new Size(width, height));
                    AddLabel(info);
                    settingsPanel.Controls.Add(list);
                    // Written as "WIDTHxHEIGHT" with invariant digits, e.g. "1600x900";
                    // SaveGameSettings splits it on "x".
                    return delegate { Size size = choices[list.SelectedIndex]; return size.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" + size.Height.ToString(System.Globalization.CultureInfo.InvariantCulture); };
                }
            }
        }

        /// <summary>
        /// Drop-down lists only allow picking from their items, never typing.
        /// </summary>
        private ComboBox NewDropDown(SettingInfo info)
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = settingsFont, Tag = info };
        }

        /// <summary>
        /// Labels share the setting as their Tag, which is how LayOutSettings pairs each label with
        /// its field.
        /// </summary>
        private void AddLabel(SettingInfo info)
        {
            settingsPanel.Controls.Add(new TextBlock
            {
                Text = info.Label, TextFont = Theme.Regular(15), Tag = info,
                Flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter
            });
        }

        // the standard sizes the primary screen can show, plus its own,
        // plus the one the settings file already has (when it isn't among them)
        private static List<Size> ResolutionChoices(int width, int height)
        {
            Size screen = Screen.PrimaryScreen.Bounds.Size;
            var sizes = new List<Size>();
            foreach (Size size in new[] { new Size(800, 600), new Size(1024, 768), new Size(1280, 720), new Size(1280, 800), new Size(1280, 1024),
                                          new Size(1366, 768), new Size(1440, 900), new Size(1600, 900), new Size(1680, 1050),
                                          new Size(1920, 1080), new Size(1920, 1200), new Size(2560, 1440), new Size(3840, 2160) })
                if (size.Width <= screen.Width && size.Height <= screen.Height) sizes.Add(size);
            if (!sizes.Contains(screen)) sizes.Add(screen);
            if (!sizes.Contains(new Size(width, height))) sizes.Add(new Size(width, height));
            sizes.Sort((a, b) => a.Width == b.Width ? a.Height.CompareTo(b.Height) : a.Width.CompareTo(b.Width));
            return sizes;
        }

        /// <summary>
        /// Places the settings rows in reader order: a group heading wherever the group changes, 34
        /// pixels per setting, 30 per heading and 10 more before each later group. Settings of one
        /// group must be next to each other, or the heading repeats.
        /// </summary>
        private void LayOutSettings()
        {
            settingsPanel.SuspendLayout();
            // Old headings are found by their "group" name and copied into a list before removal,
            // so the collection is not changed while it is being walked.
            foreach (Control header in new List<Control>(settingsPanel.Controls.Find("group", false))) { settingsPanel.Controls.Remove(header); header.Dispose(); }
            // Example: a client width of 543 and a 17-pixel scroll bar give width 522, label width
            // 240 and field width 260.
            int row = 0, width = settingsPanel.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4, labelWidth = Math.Min(240, width / 2), fieldWidth = Math.Min(260, width - labelWidth - 8);
            string group = null;
            // AutoScrollPosition.Y is zero or negative once scrolled, so adding it keeps rows in
            // place when the layout is redone mid-scroll.
            int scroll = settingsPanel.AutoScrollPosition.Y;     // positions are relative to the scrolled view
            foreach (KeyValuePair<SettingInfo, Func<string>> reader in settingsReaders)
            {
                SettingInfo info = reader.Key;
                if (info.Group != group)
                {
                    if (group != null) row += 10;
                    group = info.Group;
                    var header = new TextBlock { Name = "group", Text = group, TextFont = Theme.Bold(15), Flags = TextFormatFlags.Bottom };
                    header.Bounds = new Rectangle(0, row + scroll, width, 26);
                    settingsPanel.Controls.Add(header);
                    row += 30;
                }
                foreach (Control control in settingsPanel.Controls)
                {
                    // Controls are matched to their setting by reference on Tag; the headings have
                    // no Tag and are skipped.
                    if (!ReferenceEquals(control.Tag, info)) continue;
                    if (control is TextBlock) control.Bounds = new Rectangle(0, row + scroll, labelWidth, 30);
                    else if (control is FlatCheckBox) control.Location = new Point(0, row + scroll + 5);
                    else control.SetBounds(labelWidth + 8, row + scroll + 3, fieldWidth, 0, BoundsSpecified.X | BoundsSpecified.Y | BoundsSpecified.Width);
                }
                row += 34;
            }
            settingsPanel.ResumeLayout();
        }

        /// <summary>
        /// Compares every reader with the values read from the file and writes only the keys that
        /// differ, for the build whose settings are shown. Keys are matched without regard to case.
        /// </summary>
        private void SaveGameSettings()
        {
            Build build = settingsBuild;
            if (build == null || settingsValues == null || busy) return;
            var changed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<SettingInfo, Func<string>> reader in settingsReaders)
            {
                string value = reader.Value();
                // One resolution field stands for up to four keys: it is compared with the file's
                // resolution, then written to the width and height keys the file already has.
                // "1600x900" sets Width and WidthFullscreen to "1600" where present.
                if (reader.Key.Kind == SettingKind.Resolution)
                {
                    int width, height;
                    GameSettings.Resolution(settingsValues, out width, out height);
                    if (value == width + "x" + height) continue;
                    string[] parts = value.Split('x');
                    foreach (string key in new[] { "Width", "WidthFullscreen" })
                        if (settingsValues.ContainsKey(key)) changed[key] = parts[0];
                    foreach (string key in new[] { "Height", "HeightFullscreen" })
                        if (settingsValues.ContainsKey(key)) changed[key] = parts[1];
                }
                else if (settingsValues[reader.Key.Key] != value) changed[reader.Key.Key] = value;
            }
            if (changed.Count == 0) { settingsNote.Text = "Nothing changed."; return; }
            try
            {
                GameSettings.Write(build, settings.UseFallback, changed);
                settingsNote.Text = "Saved: " + build.DisplayName + " uses them the next time it starts.";
                // The written values replace those read, so pressing save again without edits
                // reports "Nothing changed.".
                foreach (var pair in changed) settingsValues[pair.Key] = pair.Value;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The settings couldn't be saved: " + ex.Message, "Reprise", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
