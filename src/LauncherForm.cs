/*
 * A Windows Forms launcher window that installs, updates and starts one game from a chosen folder,
 * and installs mod ZIPs into that folder. The constructor loads the saved install path, wires a
 * BackgroundWorker and builds the controls. DoWork runs the download on a worker thread, while
 * ProgressChanged and RunWorkerCompleted update the controls on the UI thread. The host of the
 * built-in source address picks the route: a GitHub release index (a multi-ZIP first install or a
 * chain of hash-matched patches) or a MEGA shared folder. Both routes end in GameUpdate or
 * PatchUpdate writing files into the destination. The isDownloading and isLaunching flags, plus a
 * two-second timer that calls RefreshLaunchState, keep the Play and Install buttons in step with
 * whether the game exe exists and is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CG.Web.MegaApiClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelvaVik
{
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// Release feed address. Its host decides the route: IsMegaLink sends an https mega.nz
        /// address to DownloadMega, and anything else goes through DownloadGithubRelease.
        /// </summary>
        private const string OfficialSource = "https://raw.githubusercontent.com/example-publisher/example-site/main/downloads/game-release.json";
        private const string PreviousMegaLink = "https://mega.nz/folder/PLACEHOLDER#PLACEHOLDER_KEY";
        /// <summary>
        /// Settings file under local application data. It is set once in the constructor, before
        /// LoadSettings reads it or SaveSettings writes it.
        /// </summary>
        private readonly string configPath;
        private TextBox pathBox;
        private TextBox linkBox;
        private Label statusLabel;
        private Label progressLabel;
        private Label detailsLabel;
        private ProgressBar progressBar;
        private Button installButton;
        private Button launchButton;
        private CheckBox redownloadBox;
        private Panel sidePanel;
        private Panel contentPanel;
        private Panel heroPanel;
        private Panel featuredPanel;
        private PictureBox gameLogo;
        private Panel installCard;
        private Label topTitleLabel;
        private Label sectionLabel;
        private Label footLabel;
        private Panel libraryPage;
        private Panel modsPage;
        private Label modsSummary;
        private ListView modsList;
        private Label libraryNav;
        private Label modsNav;
        private Label modsHint;
        /// <summary>
        /// Default or loaded install folder. SaveSettings overwrites it from pathBox, and the
        /// helpers fall back to it only while pathBox has not been created.
        /// </summary>
        private string installPath;
        /// <summary>
        /// Byte counters for the MEGA whole-folder copy. InstallGame resets both to zero before
        /// each run. DownloadGithubRelease declares its own local totalBytes, so these fields only
        /// follow the MEGA route.
        /// </summary>
        private long totalBytes, completedBytes;
        /// <summary>
        /// Started in InstallGame and restarted after each throttled progress report. ApplyManifest
        /// and DownloadMega read its elapsed time to get bytes per second since the last report, so
        /// it must exist before the worker runs.
        /// </summary>
        private Stopwatch speedWatch;
        /// <summary>
        /// isDownloading holds from InstallGame until OnDownloadComplete. isLaunching holds only
        /// while the boot dialog is open. RefreshLaunchState reads both to decide which buttons are
        /// enabled.
        /// </summary>
        private bool isDownloading, isLaunching;
        private readonly Color background = Color.FromArgb(17, 19, 23);
        private readonly Color panel = Color.FromArgb(27, 30, 36);
        private readonly Color muted = Color.FromArgb(157, 163, 174);
        private readonly Color gold = Color.FromArgb(255, 205, 0);
        /// <summary>
        /// Runs DownloadGame off the UI thread. Cancellation is cooperative: InstallGame calls
        /// CancelAsync, and every download loop polls CancellationPending and throws
        /// OperationCanceledException.
        /// </summary>
        private readonly BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// Polls every 2000 ms so the Play button notices the game starting or exiting outside the
        /// launcher. It ticks on the UI thread and is disposed when the form closes.
        /// </summary>
        private readonly Timer launchMonitor = new Timer { Interval = 2000 };

        public LauncherForm()
        {
            Text = "Peldelix Games Launcher";
            MinimumSize = new Size(1100, 700);
            Size = new Size(1280, 800);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = background;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10f);

            // The icon is optional. If the file is not beside the executable, the form keeps its
            // default icon.
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Peldelix.ico");
            if (File.Exists(iconPath))
                Icon = new Icon(iconPath);

            string settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldelix Games Launcher");
            configPath = Path.Combine(settingsFolder, "settings.ini");

            // Must run before BuildInterface, because pathBox is created with installPath as its
            // starting text.
            LoadSettings();

            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += DownloadGame;
            worker.ProgressChanged += OnProgress;
            worker.RunWorkerCompleted += OnDownloadComplete;

            // Resize is wired only after BuildInterface, since LayoutPanels sets bounds on nearly
            // every control it creates and guards against null only for the two outer panels.
            BuildInterface();
            Resize += (s, e) => LayoutPanels();
            LayoutPanels();
            // Sets the Play and Install text right away instead of waiting two seconds for the
            // first timer tick.
            RefreshLaunchState();
            launchMonitor.Tick += (s, e) => RefreshLaunchState();
            launchMonitor.Start();
            FormClosed += (s, e) => launchMonitor.Dispose();
        }

        private void LoadSettings()
        {
            // The default folder is set first, so a missing file, a missing key or any read error
            // leaves this default in place.
            installPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Peldelix", "Games", "GTAus2");

            try
            {
                // When this launcher's own settings file is missing, it reads settings.ini from a
                // second application-data folder instead. SaveSettings always writes to
                // configPath.
                string readPath = File.Exists(configPath)
                    ? configPath
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "GARTATO Games Launcher", "settings.ini");

                if (!File.Exists(readPath)) return;

                foreach (string line in File.ReadAllLines(readPath))
                {
                    // A line without '=' gives -1 and a line starting with '=' gives 0. Both are
                    // skipped because they have no key. For example, 'key = D:\Games' yields the
                    // key 'key' and the value 'D:\Games', both trimmed.
                    int split = line.IndexOf('=');
                    if (split <= 0) continue;

                    string key = line.Substring(0, split).Trim();
                    string value = line.Substring(split + 1).Trim();

                    // Only the install-path key is used. An empty value keeps the default, and if
                    // the key repeats, the last non-empty value wins.
                    if (key.Equals("GTAus2InstallPath", StringComparison.OrdinalIgnoreCase)
                        && value.Length > 0)
                    {
                        installPath = value;
                    }
                }
            }
            catch { }
        }

        private void SaveSettings()
        {
            // Reads pathBox, so this must only be called after BuildInterface. IO errors propagate
            // to the caller.
            installPath = pathBox.Text.Trim();

            Directory.CreateDirectory(Path.GetDirectoryName(configPath));

            // Other lines in the file are kept as they are. Only the install-path and source keys
            // are rewritten, so unrelated settings survive a save.
            List<string> lines = File.Exists(configPath)
                ? File.ReadAllLines(configPath).ToList()
                : new List<string>();

            // Removing before appending prevents duplicate keys. The source key is removed and not
            // written back; only the install path is appended.
            lines.RemoveAll(line =>
                line.StartsWith("GTAus2InstallPath=", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("GTAus2Source=", StringComparison.OrdinalIgnoreCase));

            lines.Add("GTAus2InstallPath=" + installPath);

            File.WriteAllLines(configPath, lines, Encoding.UTF8);
        }

        private void BuildInterface()
        {
            // Two columns: a fixed-width side navigation and a scrolling content panel holding two
            // stacked pages. Positions given here are starting values; LayoutPanels sets the final
            // bounds whenever the window resizes.
            sidePanel = new Panel
            {
                BackColor = Color.Black,
                Padding = new Padding(0)
            };
            Controls.Add(sidePanel);

            PictureBox emblem = new PictureBox
            {
                Image = LauncherArt.GameLogo,
                Location = new Point(20, 18),
                Size = new Size(54, 54),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            sidePanel.Controls.Add(emblem);

            Label brandLabel = new Label
            {
                Text = "PELDELIX GAMES",
                Location = new Point(84, 31),
                Size = new Size(160, 28),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.White
            };
            sidePanel.Controls.Add(brandLabel);

            Label libraryHeading = new Label
            {
                Text = "NOW AVAILABLE",
                Location = new Point(26, 127),
                Size = new Size(210, 23),
                ForeColor = Color.FromArgb(215, 215, 215),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            sidePanel.Controls.Add(libraryHeading);

            // The two side entries act as tabs. Clicking one calls ShowLibrary or ShowMods, which
            // swap page visibility and highlight colours.
            libraryNav = new Label
            {
                Text = "  Grand Theft Aus 2",
                Location = new Point(18, 161),
                Size = new Size(228, 42),
                BackColor = Color.FromArgb(28, 28, 30),
                ForeColor = Color.White,
                Padding = new Padding(11, 11, 0, 0),
                Font = new Font("Segoe UI", 9.5f),
                Cursor = Cursors.Hand
            };
            libraryNav.Click += ShowLibrary;
            sidePanel.Controls.Add(libraryNav);

            Label myLibraryHeading = new Label
            {
                Text = "MY LIBRARY",
                Location = new Point(26, 229),
                Size = new Size(210, 23),
                ForeColor = Color.FromArgb(215, 215, 215),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            sidePanel.Controls.Add(myLibraryHeading);

            modsNav = new Label
            {
                Text = "  Grand Theft Aus 2  |  Mods",
                Location = new Point(18, 263),
                Size = new Size(228, 42),
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(180, 180, 180),
                Padding = new Padding(11, 11, 0, 0),
                Font = new Font("Segoe UI", 9.5f),
                Cursor = Cursors.Hand
            };
            modsNav.Click += ShowMods;
            sidePanel.Controls.Add(modsNav);

            Label sideFooter = new Label
            {
                Text = "PELDELIX GAMES  |  SUPPORT",
                Location = new Point(22, 0),
                Size = new Size(220, 22),
                ForeColor = Color.FromArgb(125, 125, 125),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            sidePanel.Controls.Add(sideFooter);

            // AutoScroll lets the pages scroll when the window is shorter than they are.
            // LayoutPanels makes the pages at least 860 pixels tall.
            contentPanel = new PatternBackgroundPanel(112)
            {
                BackColor = Color.Black,
                AutoScroll = true
            };
            Controls.Add(contentPanel);

            // Both pages get the same bounds in LayoutPanels. Only one is Visible at a time,
            // starting with the library page.
            libraryPage = new Panel { BackColor = Color.Transparent };
            modsPage = new Panel { BackColor = Color.FromArgb(18, 18, 19), Visible = false };
            contentPanel.Controls.Add(libraryPage);
            contentPanel.Controls.Add(modsPage);

            topTitleLabel = new Label
            {
                Text = "GAMES        STORE        GTA+        SETTINGS",
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            libraryPage.Controls.Add(topTitleLabel);

            heroPanel = new Panel { BackColor = Color.Transparent };
            libraryPage.Controls.Add(heroPanel);

            gameLogo = new PictureBox
            {
                Image = LauncherArt.GameLogo,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            heroPanel.Controls.Add(gameLogo);

            Label gameNameLabel = new Label
            {
                Text = "GRAND THEFT AUS 2",
                Location = new Point(45, 223),
                Size = new Size(420, 24),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            heroPanel.Controls.Add(gameNameLabel);

            // An alpha of 228 makes this a mostly opaque dark box over the patterned background.
            featuredPanel = new Panel { BackColor = Color.FromArgb(228, 0, 0, 0) };
            heroPanel.Controls.Add(featuredPanel);

            Label featuredLabel = new Label
            {
                Text = "FEATURED",
                Location = new Point(24, 20),
                Size = new Size(280, 20),
                ForeColor = Color.FromArgb(202, 202, 202),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            featuredPanel.Controls.Add(featuredLabel);

            Label featuredTitle = new Label
            {
                Text = "WELCOME TO MELBOURNE",
                Location = new Point(24, 65),
                Size = new Size(410, 72),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 20f, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            featuredPanel.Controls.Add(featuredTitle);

            Label featuredText = new Label
            {
                Text = "Explore the city, take on the streets and make your own story in Grand Theft Aus 2.",
                Location = new Point(25, 152),
                Size = new Size(400, 58),
                ForeColor = Color.FromArgb(218, 218, 218),
                Font = new Font("Segoe UI", 10f),
                BackColor = Color.Transparent
            };
            featuredPanel.Controls.Add(featuredText);

            Label websiteLabel = new Label
            {
                Text = "FIND OUT MORE ON GAME-SITE.EXAMPLE",
                Location = new Point(25, 251),
                Size = new Size(400, 26),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            // UseShellExecute opens the address with the system's default handler, a browser,
            // instead of trying to run it as a program.
            websiteLabel.Click += (s, e) => Process.Start(new ProcessStartInfo("https://game-site.example") { UseShellExecute = true });
            featuredPanel.Controls.Add(websiteLabel);

            statusLabel = new Label { Text = "Ready to install", Location = new Point(45, 262), Size = new Size(420, 24), ForeColor = muted, BackColor = Color.Transparent };
            heroPanel.Controls.Add(statusLabel);

            // Starts as PLAY. RefreshLaunchState rewrites its text and enabled state from the
            // install folder as soon as the constructor calls it.
            launchButton = MakeButton("PLAY", Color.FromArgb(238, 238, 238), Color.Black, 250, 58);
            launchButton.Location = new Point(42, 298);
            launchButton.Click += LaunchGame;
            heroPanel.Controls.Add(launchButton);

            sectionLabel = new Label
            {
                Text = "GAME INSTALLATION & UPDATES",
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
                Padding = new Padding(0, 7, 0, 0)
            };
            libraryPage.Controls.Add(sectionLabel);

            installCard = new Panel { BackColor = panel, Padding = new Padding(22) };
            libraryPage.Controls.Add(installCard);

            Label folderLabel = new Label { Text = "GAME FOLDER", Location = new Point(22, 20), Size = new Size(190, 22), ForeColor = muted, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            installCard.Controls.Add(folderLabel);
            // Edits here are not saved until BrowseFolder or InstallGame calls SaveSettings. The
            // mods features and RefreshLaunchState read the live text.
            pathBox = new TextBox { Text = installPath, Location = new Point(22, 48), Size = new Size(685, 32), BackColor = Color.FromArgb(18, 20, 24), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // The null check keeps RefreshLaunchState from running before installButton is created
            // further down this method.
            pathBox.TextChanged += (s, e) => { if (installButton != null) RefreshLaunchState(); };
            installCard.Controls.Add(pathBox);
            // LayoutPanels finds this button by its text "BROWSE" to place it, so changing the
            // text stops it from moving on resize.
            Button browse = MakeButton("BROWSE", Color.FromArgb(57, 60, 67), Color.White, 100, 32);
            browse.Location = new Point(0, 47);
            browse.Click += BrowseFolder;
            installCard.Controls.Add(browse);

            Label linkLabel = new Label { Text = "OFFICIAL DOWNLOAD SOURCE", Location = new Point(22, 96), Size = new Size(420, 22), ForeColor = muted, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            installCard.Controls.Add(linkLabel);
            // Read-only label naming the feed type, decided by the same IsMegaLink test
            // DownloadGame uses. The address itself is not shown.
            linkBox = new TextBox { Text = IsMegaLink(OfficialSource) ? "Peldelix Games release feed - MEGA" : "Peldelix Games release feed - GitHub", ReadOnly = true, TabStop = false, Location = new Point(22, 124), Size = new Size(797, 31), BackColor = Color.FromArgb(18, 20, 24), ForeColor = Color.FromArgb(213, 215, 220), BorderStyle = BorderStyle.FixedSingle, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            installCard.Controls.Add(linkBox);

            progressLabel = new Label { Text = "Download progress", Location = new Point(22, 169), Size = new Size(380, 23), ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold) };
            installCard.Controls.Add(progressLabel);
            detailsLabel = new Label { Text = "Install the game or update an existing installation using compatible patches.", Location = new Point(22, 193), Size = new Size(795, 22), ForeColor = muted, Font = new Font("Segoe UI", 8.5f) };
            installCard.Controls.Add(detailsLabel);

            // A Maximum of 1000 gives tenths of a percent. OnProgress maps Done/Total onto 0–1000.
            progressBar = new ProgressBar
            {
                Location = new Point(22, 224),
                Size = new Size(797, 13),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Minimum = 0,
                Maximum = 1000,
                Style = ProgressBarStyle.Continuous,
                ForeColor = gold
            };
            installCard.Controls.Add(progressBar);

            // Its Checked value becomes DownloadRequest.Redownload. On the MEGA route that
            // downloads files again even when a same-size file exists, and allows reinstalling
            // over a newer installed version.
            redownloadBox = new CheckBox
            {
                Text = "Redownload existing files (repair)",
                Visible = false,
                Location = new Point(22, 253),
                Size = new Size(320, 24),
                ForeColor = muted,
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.Flat
            };
            installCard.Controls.Add(redownloadBox);

            // The final X comes from LayoutPanels, which right-aligns the button at the card width
            // minus 194.
            installButton = MakeButton("INSTALL GAME", gold, Color.Black, 170, 42);
            installButton.Location = new Point(0, 265);
            installButton.Click += InstallGame;
            installCard.Controls.Add(installButton);

            footLabel = new Label
            {
                Text = "Downloads come from the official release feed. Updates verify files against the release manifest.",
                ForeColor = Color.FromArgb(112, 118, 128),
                Font = new Font("Segoe UI", 8f),
                Padding = new Padding(0, 12, 0, 0)
            };
            libraryPage.Controls.Add(footLabel);

            BuildModsPage();
        }

        private void BuildModsPage()
        {
            // Controls are placed for a default width. LayoutModsPage stretches the subtitle, list
            // and hint as the page resizes.
            Label title = new Label
            {
                Text = "MODS",
                Location = new Point(34, 25),
                Size = new Size(400, 38),
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 20f, FontStyle.Bold)
            };
            modsPage.Controls.Add(title);

            // LayoutModsPage finds this label by its Top of 68 to widen it, so moving it
            // vertically stops it from resizing.
            Label subtitle = new Label
            {
                Text = "Install community mods and manage the files in your game folder.",
                Location = new Point(34, 68),
                Size = new Size(760, 26),
                ForeColor = muted,
                Font = new Font("Segoe UI", 9.5f)
            };
            modsPage.Controls.Add(subtitle);

            Button installZip = MakeButton("INSTALL FROM ZIP", gold, Color.Black, 165, 40);
            installZip.Location = new Point(34, 115);
            installZip.Click += InstallModZip;
            modsPage.Controls.Add(installZip);

            Button openFolder = MakeButton("OPEN MODS FOLDER", Color.FromArgb(57, 60, 67), Color.White, 170, 40);
            openFolder.Location = new Point(211, 115);
            openFolder.Click += OpenModsFolder;
            modsPage.Controls.Add(openFolder);

            Button refresh = MakeButton("REFRESH", Color.FromArgb(57, 60, 67), Color.White, 100, 40);
            refresh.Location = new Point(393, 115);
            refresh.Click += (s, e) => RefreshModsList();
            modsPage.Controls.Add(refresh);

            modsSummary = new Label
            {
                Text = "Installed mods",
                Location = new Point(34, 178),
                Size = new Size(500, 24),
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold)
            };
            modsPage.Controls.Add(modsSummary);

            // Two columns, filled by RefreshModsList: the mod folder's name and its full path.
            modsList = new ListView
            {
                Location = new Point(34, 211),
                Size = new Size(800, 350),
                View = View.Details,
                FullRowSelect = true,
                GridLines = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BackColor = panel,
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.5f)
            };
            modsList.Columns.Add("MOD", 230);
            modsList.Columns.Add("LOCATION", 495);
            modsPage.Controls.Add(modsList);

            modsHint = new Label
            {
                Text = "Enable or disable installed mods from the game's in-game Mods menu.",
                Location = new Point(34, 575),
                Size = new Size(760, 24),
                ForeColor = muted,
                Font = new Font("Segoe UI", 8.5f)
            };
            modsPage.Controls.Add(modsHint);

            modsPage.Resize += (s, e) => LayoutModsPage();
        }

        private void LayoutModsPage()
        {
            // Returns early when called before the mods controls exist.
            if (modsPage == null || modsList == null) return;
            // Keeps a 34-pixel margin on each side (68 in total), with a minimum width of 420. For
            // example, a 1016-wide page gives 948.
            int width = Math.Max(420, modsPage.ClientSize.Width - 68);
            foreach (Control control in modsPage.Controls)
                if (control is Label && control.Top == 68) control.Width = width;
            modsList.Width = width;
            // The list fills the height below its 211-pixel top, with a 150 minimum. For example,
            // an 860-tall page gives 560, and the hint then sits 12 pixels under the list.
            modsList.Height = Math.Max(150, modsPage.ClientSize.Height - 300);
            modsHint.Location = new Point(34, modsList.Bottom + 12);
            // Column 0 stays 230 wide and column 1 takes the rest less 4, with a 120 minimum. With
            // a width of 948 that is 714.
            if (modsList.Columns.Count > 1)
                modsList.Columns[1].Width = Math.Max(120, width - modsList.Columns[0].Width - 4);
        }

        private void ShowLibrary(object sender, EventArgs e)
        {
            // The selected entry gets gold text on a lighter background, and the other entry goes
            // transparent with muted text.
            libraryPage.Visible = true;
            modsPage.Visible = false;
            libraryNav.BackColor = Color.FromArgb(39, 41, 45);
            libraryNav.ForeColor = gold;
            modsNav.BackColor = Color.Transparent;
            modsNav.ForeColor = muted;
        }

        private void ShowMods(object sender, EventArgs e)
        {
            libraryPage.Visible = false;
            modsPage.Visible = true;
            modsNav.BackColor = Color.FromArgb(39, 41, 45);
            modsNav.ForeColor = gold;
            libraryNav.BackColor = Color.Transparent;
            libraryNav.ForeColor = muted;
            // Lays out and rescans the mods folders on each visit, so the list follows whatever
            // folder pathBox holds now.
            LayoutModsPage();
            RefreshModsList();
        }

        private void LayoutPanels()
        {
            if (sidePanel == null || contentPanel == null)
                return;

            // The side panel keeps a fixed width of 264, and the content panel takes the rest. For
            // example, a client width of 1264 leaves 1000.
            const int sidePanelWidth = 264;

            sidePanel.Bounds = new Rectangle(
                0,
                0,
                sidePanelWidth,
                ClientSize.Height);

            contentPanel.Bounds = new Rectangle(
                sidePanelWidth,
                0,
                Math.Max(0, ClientSize.Width - sidePanelWidth),
                ClientSize.Height);

            // Pages are at least 860 tall so the install card (ending at 788) and the footer (800
            // to 838) fit. A shorter window scrolls through AutoScroll.
            int pageHeight = Math.Max(contentPanel.ClientSize.Height, 860);
            libraryPage.Bounds = new Rectangle(
                0, 0,
                contentPanel.ClientSize.Width,
                pageHeight);

            modsPage.Bounds = new Rectangle(
                0, 0,
                contentPanel.ClientSize.Width,
                pageHeight);

            // Page content keeps 28-pixel margins (56 in total) and is at least 440 wide.
            int pageWidth = Math.Max(440, libraryPage.ClientSize.Width - 56);

            topTitleLabel.Bounds = new Rectangle(
                28,
                8,
                pageWidth,
                52);

            heroPanel.Bounds = new Rectangle(
                28,
                63,
                pageWidth,
                356);

            // The logo takes half the page width less 20, capped at 420.
            gameLogo.Bounds = new Rectangle(
                32,
                28,
                Math.Min(420, pageWidth / 2 - 20),
                184);

            // The featured box starts at the page midpoint plus 5, but never left of 430, and is
            // at least 300 wide. For example, a pageWidth of 944 gives X 477 and width 455.
            int rightPanelX = Math.Max(pageWidth / 2 + 5, 430);
            featuredPanel.Bounds = new Rectangle(
                rightPanelX,
                23,
                Math.Max(300, pageWidth - rightPanelX - 12),
                300);

            launchButton.Location = new Point(42, 298);
            statusLabel.Location = new Point(45, 262);

            sectionLabel.Bounds = new Rectangle(
                28,
                428,
                pageWidth,
                40);

            installCard.Bounds = new Rectangle(
                28,
                468,
                pageWidth,
                320);

            footLabel.Bounds = new Rectangle(
                28,
                800,
                pageWidth,
                38);

            // Right-aligned: the card width minus 194 leaves 24 pixels beside the 170-pixel
            // button.
            installButton.Location = new Point(
                installCard.ClientSize.Width - 194,
                265);

            // pathBox spans from X 22 to the card width minus 154. Browse then sits 32 pixels to
            // its right, at the card width minus 122.
            pathBox.Width = Math.Max(
                180,
                installCard.ClientSize.Width - 176);

            // Browse has no field of its own, so it is found by its text among the card's
            // controls.
            Control browseButton = installCard.Controls
                .Cast<Control>()
                .FirstOrDefault(c => c.Text == "BROWSE");

            if (browseButton != null)
                browseButton.Location = new Point(
                    installCard.ClientSize.Width - 122,
                    47);

            linkBox.Width = Math.Max(
                180,
                installCard.ClientSize.Width - 44);

            detailsLabel.Width = Math.Max(
                180,
                installCard.ClientSize.Width - 44);

            progressBar.Width = Math.Max(
                180,
                installCard.ClientSize.Width - 44);

            // Runs here as well as on the mods page's own Resize, so the page fits even when its
            // size did not change.
            LayoutModsPage();
        }

        private Button MakeButton(string text, Color fill, Color fore, int width, int height)
        {
            // The shared flat, borderless style for launcher buttons. Callers set Location. The
            // FlatAppearance initializer sets BorderSize on the button's existing appearance
            // object.
            return new Button
            {
                Text = text,
                Width = width,
                Height = height,
                FlatStyle = FlatStyle.Flat,
                BackColor = fill,
                ForeColor = fore,
                Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
        }

        private void BrowseFolder(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose where the game should be installed";
                // Opens at the current path if that folder exists, otherwise at the desktop.
                dialog.SelectedPath = Directory.Exists(pathBox.Text)
                    ? pathBox.Text
                    : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Choosing a folder saves it at once and updates the Play and Install state.
                    // Cancelling the dialog changes nothing.
                    pathBox.Text = dialog.SelectedPath;
                    SaveSettings();
                    RefreshLaunchState();
                }
            }
        }

        private string GetModsRoot()
        {
            // Uses pathBox's current text, not the last saved path, and falls back to installPath
            // only before pathBox exists. Mods live under the game's data folder, in
            // StreamingAssets/Mods.
            string selected = pathBox == null ? installPath : pathBox.Text.Trim();
            return Path.Combine(selected, "GrandTheftAus_Data", "StreamingAssets", "Mods");
        }

        private void OpenModsFolder(object sender, EventArgs e)
        {
            try
            {
                string modsRoot = GetModsRoot();
                // The folder is created first so the shell has a folder to open. UseShellExecute
                // opens it in the file browser.
                Directory.CreateDirectory(modsRoot);
                Process.Start(new ProcessStartInfo { FileName = modsRoot, UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Could not open Mods folder", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void RefreshModsList()
        {
            if (modsList == null) return;
            modsList.Items.Clear();
            string selected = pathBox == null ? installPath : pathBox.Text.Trim();
            // Scans two roots: the data folder's Mods and a Mods folder directly in the game
            // folder. Missing roots are skipped.
            string[] roots = {
                Path.Combine(selected, "GrandTheftAus_Data", "StreamingAssets", "Mods"),
                Path.Combine(selected, "Mods")
            };
            int count = 0;
            foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(root)) continue;
                foreach (string dir in Directory.GetDirectories(root))
                {
                    // Only direct subfolders holding mod.cfg count. Loose files and deeper folders
                    // are not listed.
                    if (!File.Exists(Path.Combine(dir, "mod.cfg"))) continue;
                    ListViewItem item = new ListViewItem(Path.GetFileName(dir));
                    item.SubItems.Add(dir);
                    modsList.Items.Add(item);
                    count++;
                }
            }
            modsSummary.Text = count == 0 ? "No installed mods found" : $"Installed mods  ·  {count}";
        }

        private void InstallModZip(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose a mod ZIP";
                dialog.Filter = "Mod packages (*.zip)|*.zip|All files (*.*)|*.*";
                dialog.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                string modsRoot = GetModsRoot();
                // Extracts into a uniquely named folder inside the mods root. This keeps the final
                // Directory.Move on one volume, as that method requires, and leaves existing mods
                // untouched until the very end.
                string tempRoot = Path.Combine(modsRoot, ".gartatotmp-" + Guid.NewGuid().ToString("N"));
                // Declared outside try so the catch block can put a replaced mod back.
                string backup = null;
                string target = null;
                try
                {
                    Directory.CreateDirectory(modsRoot);
                    Directory.CreateDirectory(tempRoot);
                    using (ZipArchive zip = ZipFile.OpenRead(dialog.FileName))
                    {
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            string rel = entry.FullName.Replace('\\', '/');
                            if (string.IsNullOrWhiteSpace(rel)) continue;
                            string path = Path.GetFullPath(Path.Combine(tempRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
                            // Each entry must resolve under tempRoot. For example, with tempRoot
                            // C:\M\.t, the entry '../x' resolves to C:\M\x, which fails the prefix
                            // test and aborts the whole install.
                            if (!path.StartsWith(tempRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("The ZIP contains an unsafe file path.");
                            // Names ending in '/' are directory entries and only create the
                            // folder.
                            if (rel.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(path); continue; }
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                            using (Stream input = entry.Open())
                            using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                                input.CopyTo(output);
                        }
                    }

                    // The first mod.cfg found anywhere marks the mod's root. If the ZIP holds
                    // several, only the folder of the first one found is installed.
                    string cfg = Directory.GetFiles(tempRoot, "mod.cfg", SearchOption.AllDirectories).FirstOrDefault();
                    if (cfg == null) throw new InvalidDataException("This ZIP does not contain a mod.cfg file.");

                    string sourceRoot = Path.GetDirectoryName(cfg);
                    // A mod.cfg at the ZIP's top level takes its name from the ZIP file, so
                    // 'Cars.zip' becomes 'Cars'. Otherwise the name of mod.cfg's folder is used,
                    // and CleanName then replaces characters that are invalid in file names.
                    string modName = sourceRoot.Equals(tempRoot, StringComparison.OrdinalIgnoreCase)
                        ? Path.GetFileNameWithoutExtension(dialog.FileName)
                        : new DirectoryInfo(sourceRoot).Name;
                    modName = CleanName(modName);
                    target = Path.Combine(modsRoot, modName);

                    // A mod with the same name is moved aside, not deleted, until the new one is
                    // in place. Declining removes the extracted files and leaves everything else
                    // as it was.
                    if (Directory.Exists(target))
                    {
                        if (MessageBox.Show(this, "A mod named '" + modName + "' is already installed. Replace it?", "Replace mod", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        { Directory.Delete(tempRoot, true); return; }
                        backup = target + ".torviniabackup-" + Guid.NewGuid().ToString("N");
                        Directory.Move(target, backup);
                    }
                    // When mod.cfg sat at the top, the whole temp folder becomes the mod.
                    // Otherwise only its subfolder is moved and the rest of the extracted files
                    // are deleted.
                    if (sourceRoot.Equals(tempRoot, StringComparison.OrdinalIgnoreCase)) Directory.Move(tempRoot, target);
                    else { Directory.Move(sourceRoot, target); Directory.Delete(tempRoot, true); }
                    // The new mod is already in place, so a failure to delete the backup is
                    // ignored.
                    if (backup != null) { try { Directory.Delete(backup, true); } catch { } }
                    RefreshModsList();
                    MessageBox.Show(this, "Installed " + modName + ". Enable it from the game's in-game Mods menu.", "Mod installed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // On failure the temp folder is removed. If the old mod was moved aside but
                    // nothing reached target, the backup is moved back.
                    try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); } catch { }
                    try { if (backup != null && Directory.Exists(backup) && target != null && !Directory.Exists(target)) Directory.Move(backup, target); } catch { }
                    MessageBox.Show(this, ex.GetBaseException().Message, "Could not install mod", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void InstallGame(object sender, EventArgs e)
        {
            // While a download runs, the same button acts as Cancel. It asks the worker to stop
            // and stays disabled until OnDownloadComplete enables it again.
            if (isDownloading) { worker.CancelAsync(); statusLabel.Text = "Stopping download…"; installButton.Enabled = false; return; }
            if (string.IsNullOrWhiteSpace(pathBox.Text))
            {
                MessageBox.Show(this, "Choose a game folder first.", "Install folder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string destination;
            try
            {
                // GetFullPath throws on malformed path text. The catch reports that, or a
                // SaveSettings failure, as a settings error and starts nothing.
                destination = Path.GetFullPath(pathBox.Text.Trim());
                // Refuses to write files while the game exe from this exact folder is running.
                if (GameRunning(destination))
                {
                    MessageBox.Show(this, "Close Grand Theft Aus before installing or updating it.", "Game is running", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                SaveSettings();
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Installation settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Per-run UI state: flags, counters and stopwatch are reset, and Play and the inputs
            // are disabled. OnDownloadComplete reverses this.
            isDownloading = true;
            totalBytes = completedBytes = 0;
            speedWatch = Stopwatch.StartNew();
            progressBar.Value = 0;
            progressLabel.Text = "Connecting to the official release feed…";
            detailsLabel.Text = "Checking the release and any installed files.";
            installButton.Text = "CANCEL DOWNLOAD";
            launchButton.Enabled = false;
            pathBox.Enabled = linkBox.Enabled = redownloadBox.Enabled = false;
            // The worker gets a snapshot of the inputs, with the folder already resolved to a full
            // path, so it never reads controls from its own thread.
            worker.RunWorkerAsync(new DownloadRequest
            {
                Link = OfficialSource,
                Destination = destination,
                Redownload = redownloadBox.Checked
            });
        }

        private static bool IsMegaLink(string value)
        {
            Uri uri;
            // True only for an absolute https address whose host is exactly mega.nz. An http
            // address or a subdomain returns false.
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && uri.Host.Equals("mega.nz", StringComparison.OrdinalIgnoreCase);
        }

        private static bool GameRunning(string folder)
        {
            string exe = Path.Combine(folder, "GrandTheftAus.exe");

            // Finds processes by the exe's name, then compares each one's main module path with
            // this folder's exe, so a copy running from another folder does not count.
            foreach (Process process in Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension("GrandTheftAus.exe")))
            {
                // Each Process object is disposed, including when the early return leaves the
                // loop.
                using (process)
                {
                    try
                    {
                        if (process.MainModule.FileName.Equals(
                            exe,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch (Win32Exception)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            return false;
        }

        private sealed class DownloadRequest
        {
            /// <summary>
            /// Snapshot handed to the worker thread as the RunWorkerAsync argument.
            /// </summary>
            public string Link;
            public string Destination;
            public bool Redownload;
        }

        private void DownloadGame(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker w = (BackgroundWorker)sender;
            DownloadRequest request = (DownloadRequest)e.Argument;
            try
            {
                // The returned DownloadResult becomes RunWorkerCompletedEventArgs.Result for
                // OnDownloadComplete.
                e.Result = IsMegaLink(OfficialSource)
                    ? DownloadMega(w, request)
                    : DownloadGithubRelease(w, request);
            }
            catch (OperationCanceledException)
            {
                // A cancellation exception becomes a cancelled completion only when the user asked
                // to cancel. Otherwise it is rethrown and reported as an error.
                if (w.CancellationPending) e.Cancel = true;
                else throw;
            }
        }

        private DownloadResult DownloadGithubRelease(BackgroundWorker worker, DownloadRequest request)
        {
            // Reads the release index with a cancellation check. A missing index, an unparsable
            // version or an empty release tag stops the run here.
            GithubGameReleaseIndex index = GithubGameReleaseFeed.Read(() => worker.CancellationPending);
            Version remote;
            if (index == null || !Version.TryParse(index.version, out remote) || string.IsNullOrWhiteSpace(index.releaseTag))
                throw new InvalidDataException("The GitHub game release index is invalid.");

            string installed = GameUpdate.ReadInstalledVersion(request.Destination);
            // Any one of the exe, the manifest, version.txt or the managed-assemblies folder makes
            // GameInstallPolicy.Plan treat the folder as an existing install.
            bool existingInstallation = File.Exists(Path.Combine(request.Destination, "GrandTheftAus.exe"))
                || File.Exists(Path.Combine(request.Destination, "update-manifest.json"))
                || File.Exists(Path.Combine(request.Destination, "version.txt"))
                || Directory.Exists(Path.Combine(request.Destination, "GrandTheftAus_Data", "Managed"));
            GameInstallAction action = GameInstallPolicy.Plan(existingInstallation, installed, index.version);
            // Already current: returns the installed version with zero file counts.
            if (action == GameInstallAction.UpToDate) return new DownloadResult { Version = installed };
            if (action == GameInstallAction.PatchUpdate)
            {
                // Runs the patch chain and then reads the version again. It succeeds only if the
                // installed version now equals the index version; otherwise an error names both
                // versions.
                DownloadResult patched = ApplyGithubReleasePatches(worker, request, index);
                installed = GameUpdate.ReadInstalledVersion(request.Destination);
                Version current;
                if (Version.TryParse(installed, out current) && current == remote) return patched;
                throw new InvalidDataException(
                    "No compatible patch chain is available from installed version " + installed + " to " + index.version +
                    ". Your existing game has been kept. The full game is only downloaded for first-time installs.");
            }

            // A first install needs exactly 11 package ZIPs listed in the index.
            if (index.files == null || index.files.Length != 11)
                throw new InvalidDataException("The first-time installation package is incomplete.");

            long totalBytes = 0;
            Uri[] urls = new Uri[index.files.Length];
            // Every asset is validated against the release tag before any download starts. Sizes
            // are summed with checked arithmetic, so an overflowing total throws instead of
            // wrapping.
            for (int i = 0; i < index.files.Length; i++)
            {
                urls[i] = GithubGameReleaseFeed.ValidateAsset(index.files[i], index.releaseTag);
                totalBytes = checked(totalBytes + index.files[i].size);
            }
            // The total must be between 1 byte and 30 GiB.
            if (totalBytes < 1L || totalBytes > 30L * 1024L * 1024L * 1024L)
                throw new InvalidDataException("The GitHub game package total size is outside the allowed limit.");

            // Staging is a uniquely named folder beside the install folder, in its parent. The
            // finally block deletes it whether the install succeeds or fails.
            string parent = Path.GetDirectoryName(Path.GetFullPath(request.Destination));
            if (string.IsNullOrEmpty(parent)) throw new InvalidDataException("Choose a valid game installation folder.");
            Directory.CreateDirectory(parent);
            string staging = Path.Combine(parent, ".peldelix-game-release-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                long completed = 0;
                // Records every extracted file path across all ZIPs, ignoring case, so two ZIPs
                // cannot supply the same file.
                HashSet<string> staged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                byte[] buffer = new byte[1024 * 1024];
                for (int assetIndex = 0; assetIndex < index.files.Length; assetIndex++)
                {
                    if (worker.CancellationPending) throw new OperationCanceledException();
                    GithubGameReleaseAsset asset = index.files[assetIndex];
                    string zip = Path.Combine(staging, asset.name);
                    long downloadedAsset = 0;
                    using (Stream input = GithubGameReleaseFeed.OpenAsset(urls[assetIndex], asset.size))
                    using (FileStream output = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (worker.CancellationPending) throw new OperationCanceledException();
                            downloadedAsset += count;
                            // Reading past the declared size aborts at once. A short download is
                            // caught by the length check after the loop.
                            if (downloadedAsset > asset.size) throw new InvalidDataException("A GitHub game ZIP exceeded its declared size.");
                            output.Write(buffer, 0, count);
                            // Done counts bytes from earlier assets plus this asset so far,
                            // against the index-wide total. For example, after two 100 MB assets
                            // and 30 MB of the third, Done is 230 MB.
                            worker.ReportProgress(0, new ProgressInfo { Done = completed + downloadedAsset, Total = totalBytes, File = asset.name });
                        }
                    }
                    if (downloadedAsset != asset.size) throw new InvalidDataException("A GitHub game ZIP download was incomplete.");
                    string hash;
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream input = File.OpenRead(zip)) hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                    if (!hash.Equals(asset.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A GitHub game ZIP checksum did not match.");
                    completed += downloadedAsset;

                    using (ZipArchive archive = ZipFile.OpenRead(zip))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            if (worker.CancellationPending) throw new OperationCanceledException();
                            // Trailing slashes are trimmed for the path check, but the untrimmed
                            // name decides whether the entry is a directory.
                            string rel = entry.FullName.Replace('\\', '/').TrimEnd('/');
                            if (string.IsNullOrWhiteSpace(rel)) continue;
                            string destination = ResolvePackageEntryPath(staging, rel);
                            if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                            {
                                Directory.CreateDirectory(destination);
                            }
                            else
                            {
                                if (!staged.Add(destination)) throw new InvalidDataException("The GitHub game ZIPs contain a duplicate file path.");
                                string directory = Path.GetDirectoryName(destination);
                                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                                using (Stream input = entry.Open())
                                using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                    input.CopyTo(output, buffer.Length);
                            }
                        }
                    }
                    // Each ZIP is deleted after extraction, before the next one downloads.
                    File.Delete(zip);
                }

                string manifestPath = Path.Combine(staging, "update-manifest.json");
                if (!File.Exists(manifestPath)) throw new InvalidDataException("The GitHub game ZIPs are missing update-manifest.json.");
                // The manifest must decode as strict UTF-8, where invalid bytes throw, and must
                // carry exactly the index version.
                string json = File.ReadAllText(manifestPath, new UTF8Encoding(false, true));
                GameUpdate.Release release = GameUpdate.ParseManifest(json);
                if (!release.Version.Equals(index.version, StringComparison.Ordinal)) throw new InvalidDataException("The GitHub game ZIPs do not match the release index version.");

                Dictionary<string, GameUpdate.Content> files = new Dictionary<string, GameUpdate.Content>(StringComparer.OrdinalIgnoreCase);
                // Every manifest entry must exist in staging unless GameUpdate marks it optional.
                // Open is a deferred File.OpenRead, so each file opens only when GameUpdate reads
                // it.
                foreach (GameUpdate.Entry entry in release.Files)
                {
                    string path = ResolvePackageEntryPath(staging, entry.Path);
                    if (!File.Exists(path))
                    {
                        if (GameUpdate.IsOptional(entry.Path)) continue;
                        throw new InvalidDataException("The GitHub game ZIPs are missing " + entry.Path + ".");
                    }
                    FileInfo file = new FileInfo(path);
                    files.Add(entry.Path, new GameUpdate.Content { Size = file.Length, Open = () => File.OpenRead(path) });
                }
                // Applied while staging still exists. The finally block removes staging only after
                // ApplyManifest returns or throws.
                return ApplyManifest(worker, request, json, files);
            }
            finally
            {
                if (Directory.Exists(staging))
                {
                    try { Directory.Delete(staging, true); }
                    catch { }
                }
            }
        }

        private DownloadResult ApplyGithubReleasePatches(
            BackgroundWorker worker,
            DownloadRequest request,
            GithubGameReleaseIndex index)
        {
            // Starts from the installed version with zero counts, so no applicable patch returns
            // the state unchanged.
            DownloadResult aggregate = new DownloadResult
            {
                Version = GameUpdate.ReadInstalledVersion(request.Destination)
            };
            if (index.patches == null || index.patches.Length == 0) return aggregate;

            // One patch per round, until nothing fits. Each round reads the installed version and
            // hashes Assembly-CSharp.dll. It then picks the highest patch above that version, and
            // not above the index version, that lists the hash. For example, from 1.0 with hash A,
            // where 1.1 and 1.2 both support A, it jumps straight to 1.2.
            while (true)
            {
                if (worker.CancellationPending) throw new OperationCanceledException();
                Version installed;
                // An unreadable version or a missing assembly ends the chain quietly and returns
                // what has been applied so far.
                if (!Version.TryParse(GameUpdate.ReadInstalledVersion(request.Destination), out installed)) return aggregate;
                string assembly = GameUpdate.TargetPath(request.Destination, "GrandTheftAus_Data/Managed/Assembly-CSharp.dll");
                if (!File.Exists(assembly)) return aggregate;

                string assemblyHash;
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(assembly))
                    assemblyHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");

                GithubGameReleasePatch selected = index.patches
                    .Where(p => p != null &&
                        Version.TryParse(p.version, out var patchVersion) &&
                        patchVersion > installed &&
                        patchVersion <= Version.Parse(index.version) &&
                        p.supportedAssemblies != null &&
                        p.supportedAssemblies.Contains(assemblyHash, StringComparer.OrdinalIgnoreCase))
                    .OrderByDescending(p => Version.Parse(p.version))
                    .FirstOrDefault();
                if (selected == null) return aggregate;

                // The patch goes through the same asset validation as the install ZIPs, against
                // the same release tag.
                Uri source = GithubGameReleaseFeed.ValidateAsset(new GithubGameReleaseAsset
                {
                    name = selected.file,
                    url = selected.url,
                    size = selected.size,
                    sha256 = selected.sha256
                }, index.releaseTag);
                // A uniquely named ZIP in the system temp folder, deleted in finally after each
                // round, even on failure.
                string zipPath = Path.Combine(Path.GetTempPath(), "peldelix-game-patch-" + Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    long done = 0;
                    byte[] buffer = new byte[1024 * 1024];
                    using (Stream input = GithubGameReleaseFeed.OpenAsset(source, selected.size))
                    using (FileStream output = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (worker.CancellationPending) throw new OperationCanceledException();
                            done += count;
                            if (done > selected.size) throw new InvalidDataException("A GitHub patch exceeded its declared size.");
                            output.Write(buffer, 0, count);
                            // Progress is per patch here, so the bar starts again from zero for
                            // each patch.
                            worker.ReportProgress(0, new ProgressInfo { Done = done, Total = selected.size, File = selected.file });
                        }
                    }
                    if (done != selected.size) throw new InvalidDataException("A GitHub patch download was incomplete.");
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream stream = File.OpenRead(zipPath))
                    {
                        string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                        if (!hash.Equals(selected.sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("A GitHub patch checksum did not match.");
                    }

                    DownloadResult step = ApplyPatch(worker, request, zipPath);
                    aggregate.Files += step.Files;
                    aggregate.Removed += step.Removed;
                    // Counts add up across rounds. The version becomes whatever the last applied
                    // patch reports.
                    aggregate.Version = step.Version;
                }
                finally
                {
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                }
            }
        }

        private static string ResolvePackageEntryPath(string root, string relative)
        {
            // Rejects empty, rooted, drive-qualified or backslash paths. It also rejects any
            // empty, '.' or '..' segment, so 'a//b' and 'a/../b' both fail.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
                relative.Contains(":") || relative.Contains("\\"))
                throw new InvalidDataException("A GitHub game ZIP contains an unsafe file path.");
            foreach (string part in relative.Split('/'))
                if (part.Length == 0 || part == "." || part == "..")
                    throw new InvalidDataException("A GitHub game ZIP contains an unsafe file path.");

            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string requestedRoot = fullRoot + Path.DirectorySeparatorChar;
            string destination = Path.GetFullPath(Path.Combine(requestedRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The final prefix test on the resolved full path covers anything the segment checks
            // let through. For example, root C:\S with 'data/x.bin' returns C:\S\data\x.bin.
            if (!destination.StartsWith(requestedRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A GitHub game ZIP contains an unsafe file path.");
            return destination;
        }

        private DownloadResult ApplyWebsitePatches(
            BackgroundWorker worker,
            DownloadRequest request,
            Uri manifestUri,
            DownloadResult result)
        {
            WebsitePatchIndex index = JsonConvert.DeserializeObject<WebsitePatchIndex>(
                ReleaseFeed.ReadSmallJson(ReleaseFeed.FileUrl(manifestUri, "patch-index.json"), () => worker.CancellationPending, 4194304L));
            if (index == null || index.patches == null) throw new InvalidDataException("The official patch index is invalid.");

            while (true)
            {
                if (worker.CancellationPending) throw new OperationCanceledException();
                Version installed;
                if (!Version.TryParse(GameUpdate.ReadInstalledVersion(request.Destination), out installed)) return result;
                string assembly = GameUpdate.TargetPath(request.Destination, "GrandTheftAus_Data/Managed/Assembly-CSharp.dll");
                if (!File.Exists(assembly)) return result;

                string assemblyHash;
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(assembly))
                    assemblyHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");

                WebsitePatchIndex.Entry selected = index.patches
                    .Where(p => Version.TryParse(p.version, out var version) && version > installed &&
                        p.supportedAssemblies != null && p.supportedAssemblies.Contains(assemblyHash, StringComparer.OrdinalIgnoreCase))
                    .OrderByDescending(p => Version.Parse(p.version))
                    .FirstOrDefault();
                if (selected == null) return result;
                if (selected.size < 1 || selected.size > 1073741824 || !IsSha256(selected.sha256) ||
                    string.IsNullOrWhiteSpace(selected.file)) throw new InvalidDataException("The official patch index contains invalid metadata.");
                Uri source = new Uri(selected.url ?? "", UriKind.Absolute);
                string sourcePath = Uri.UnescapeDataString(source.AbsolutePath.TrimStart('/'));
                if (source.Scheme != Uri.UriSchemeHttps ||
                    !source.Host.Equals("patch-storage.example", StringComparison.OrdinalIgnoreCase) ||
                    sourcePath.Length == 0 || sourcePath.Contains("/") || sourcePath == "." || sourcePath == ".." ||
                    source.Query.Length != 0 || source.Fragment.Length != 0)
                    throw new InvalidDataException("The official patch URL is not allowed.");

                string zipPath = Path.Combine(Path.GetTempPath(), "peldelix-patch-" + Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    using (Stream input = ReleaseFeed.Open(source, selected.size))
                    using (FileStream output = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[1024 * 1024];
                        long done = 0;
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (worker.CancellationPending) throw new OperationCanceledException();
                            done += count;
                            if (done > selected.size) throw new InvalidDataException("Patch exceeded its declared download size.");
                            output.Write(buffer, 0, count);
                            worker.ReportProgress(0, new ProgressInfo { Done = done, Total = selected.size, File = selected.file });
                        }
                        if (done != selected.size) throw new InvalidDataException("Patch download was incomplete.");
                    }
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream stream = File.OpenRead(zipPath))
                        if (!BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").Equals(selected.sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Patch ZIP checksum did not match.");

                    DownloadResult step = ApplyPatch(worker, request, zipPath);
                    result.Files += step.Files;
                    result.Removed += step.Removed;
                    result.Version = step.Version;
                }
                finally { if (File.Exists(zipPath)) File.Delete(zipPath); }
            }
        }

        private static bool IsSha256(string value)
        {
            return value != null && value.Length == 64 && value.All(Uri.IsHexDigit);
        }

        private DownloadResult ApplyManifest(
            BackgroundWorker worker,
            DownloadRequest request,
            string json,
            IDictionary<string, GameUpdate.Content> files)
        {
            // Captured by the callback, so it keeps the byte count of the last report between
            // calls.
            long lastBytes = 0;
            // File comparison, writing and removal are done by GameUpdate.Apply. This method only
            // adapts its progress callback and result.
            GameUpdate.Result result = GameUpdate.Apply(
                request.Destination,
                json,
                files,
                request.Redownload,
                () => worker.CancellationPending,
                (done, total, file) =>
                {
                    // Reports at most once per 300 ms. Speed is bytes since the last report
                    // divided by elapsed time; for example, 6 MB in 300 ms gives 20 MB/s.
                    if (speedWatch.ElapsedMilliseconds >= 300)
                    {
                        double speed = (done - lastBytes) * 1000.0 / Math.Max(1, speedWatch.ElapsedMilliseconds);
                        worker.ReportProgress(0, new ProgressInfo
                        {
                            Done = done,
                            Total = total,
                            File = Path.GetFileName(file),
                            BytesPerSecond = speed
                        });
                        lastBytes = done;
                        speedWatch.Restart();
                    }
                });

            return new DownloadResult
            {
                Files = result.ChangedFiles,
                Removed = result.RemovedFiles,
                Version = result.Version
            };
        }

        private DownloadResult DownloadMega(BackgroundWorker bw, DownloadRequest request)
        {
            MegaApiClient client = new MegaApiClient();
            try
            {
                // Anonymous login, then lists every node reachable from the shared link. Logout
                // happens in finally.
                client.LoginAnonymous();
                List<INode> allNodes = client.GetNodesFromLink(new Uri(request.Link)).ToList();
                INode patch = NewerPatch(allNodes, request.Destination);
                // An installed game with a newer patch ZIP anywhere in the share is patched
                // instead of reinstalled.
                if (patch != null) return DownloadPatch(client, bw, request, patch);

                // The share's root is the first node of Root type or with no parent.
                INode sharedRoot = allNodes.FirstOrDefault(n => n.Type == NodeType.Root || n.ParentId == null);
                if (sharedRoot == null) throw new InvalidOperationException("The MEGA folder is empty or cannot be read.");

                // A top-level folder named 'unity' becomes the game root when present. Otherwise
                // the whole share is.
                INode gameFolder = allNodes.FirstOrDefault(n => n.Type == NodeType.Directory && n.ParentId == sharedRoot.Id && n.Name.Equals("unity", StringComparison.OrdinalIgnoreCase));
                if (gameFolder == null) gameFolder = sharedRoot;
                Dictionary<string, INode> byId = allNodes.ToDictionary(n => n.Id, n => n);
                // Files at any depth under the game root. The byId map lets IsInside and
                // RelativePath walk up the parent chains.
                List<INode> files = allNodes.Where(n => n.Type == NodeType.File && IsInside(n, gameFolder, byId)).ToList();
                INode manifest = files.FirstOrDefault(n => n.ParentId == gameFolder.Id && n.Name.Equals("update-manifest.json", StringComparison.OrdinalIgnoreCase));
                if (manifest != null)
                {
                    // A 16 MiB cap applies before the manifest is read fully into memory.
                    if (manifest.Size > 16L * 1024 * 1024) throw new InvalidDataException("The release manifest is too large.");
                    string json;
                    using (Stream input = client.Download(manifest)) using (StreamReader reader = new StreamReader(input, Encoding.UTF8, true)) json = reader.ReadToEnd();
                    Dictionary<string, GameUpdate.Content> sources = new Dictionary<string, GameUpdate.Content>(StringComparer.OrdinalIgnoreCase);
                    foreach (INode node in files)
                    {
                        if (node.Id == manifest.Id) continue;
                        string rel = RelativePath(node, gameFolder, byId).Replace('\\', '/');
                        // Keys are forward-slash relative paths, and Open downloads lazily. Two
                        // nodes with the same cleaned relative path make Add throw.
                        sources.Add(rel, new GameUpdate.Content { Size = node.Size, Open = () => client.Download(node) });
                    }
                    string installed = GameUpdate.ReadInstalledVersion(request.Destination);
                    Version installedVersion, manifestVersion;
                    // An installed version newer than the manifest's is kept as it is unless
                    // Redownload is set.
                    if (Version.TryParse(installed, out installedVersion) && Version.TryParse(GameUpdate.ParseManifest(json).Version, out manifestVersion) && installedVersion > manifestVersion && !request.Redownload)
                        return new DownloadResult { Version = installed };
                    DownloadResult full = ApplyManifest(bw, request, json, sources);
                    patch = NewerPatch(allNodes, request.Destination);
                    // After the full install, the patch search runs again, so a patch newer than
                    // the manifest version is applied on top.
                    return patch == null ? full : DownloadPatch(client, bw, request, patch);
                }

                // No manifest and the link is the official source: the share is reported as still
                // uploading. OnDownloadComplete shows that exception without an error dialog.
                if (new Uri(request.Link).AbsolutePath.TrimEnd('/').Equals(new Uri(OfficialSource).AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    throw new GameUpdate.ReleaseNotReadyException("This release is still uploading or its update-manifest.json is missing. Try again after the upload finishes.");
                // A folder that already has a manifest-based install is not overwritten by a share
                // without a manifest.
                if (File.Exists(Path.Combine(request.Destination, "update-manifest.json")))
                    throw new InvalidDataException("This MEGA share has no Grand Theft Aus 2 update manifest. Choose the release feed for the installed game.");

                // Negative node sizes count as zero in the total.
                totalBytes = files.Sum(n => Math.Max(0, n.Size));
                if (files.Count == 0) throw new InvalidOperationException("No game files were found in the MEGA folder.");

                string root = Path.GetFullPath(request.Destination);
                Directory.CreateDirectory(root);
                completedBytes = 0;
                long lastBytes = 0;

                foreach (INode file in files)
                {
                    if (bw.CancellationPending) throw new OperationCanceledException();
                    string relative = RelativePath(file, gameFolder, byId);
                    string target = SafeTarget(root, relative);
                    long length = file.Size;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));

                    // Without Redownload, a file with the same size counts as already present. Its
                    // content is not compared.
                    if (!request.Redownload && File.Exists(target) && new FileInfo(target).Length == length)
                    {
                        completedBytes += length;
                        lastBytes = completedBytes;
                        continue;
                    }

                    // Each file downloads to a temp file beside its target. The target is only
                    // replaced once the temp file is complete and has the expected size.
                    string temp = target + ".gartatotmp";
                    if (File.Exists(temp)) File.Delete(temp);

                    using (Stream input = client.Download(file))
                    using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024))
                    {
                        byte[] buffer = new byte[1024 * 1024];
                        int count;
                        // The loop stops early on cancellation. The check after the using block
                        // then deletes the partial temp file.
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0 && !bw.CancellationPending)
                        {
                            output.Write(buffer, 0, count);
                            completedBytes += count;

                            // Throttled to roughly one report per 400 ms of stopwatch time.
                            if (speedWatch.ElapsedMilliseconds > 400)
                            {
                                double speed = (completedBytes - lastBytes) * 1000.0 / Math.Max(1, speedWatch.ElapsedMilliseconds);
                                bw.ReportProgress(0, new ProgressInfo
                                {
                                    Done = completedBytes,
                                    Total = totalBytes,
                                    File = Path.GetFileName(target),
                                    BytesPerSecond = speed
                                });
                                lastBytes = completedBytes;
                                speedWatch.Restart();
                            }
                        }
                        output.Flush();
                    }

                    if (bw.CancellationPending)
                    {
                        if (File.Exists(temp)) File.Delete(temp);
                        throw new OperationCanceledException();
                    }

                    if (!File.Exists(temp) || new FileInfo(temp).Length != length)
                    {
                        if (File.Exists(temp)) File.Delete(temp);
                        throw new IOException("The downloaded file did not match its expected size: " + Path.GetFileName(target));
                    }

                    // An existing target is swapped with File.Replace. A new file is moved into
                    // place.
                    if (File.Exists(target)) File.Replace(temp, target, null);
                    else File.Move(temp, target);
                    // Reports after every file, so the bar moves even when small files finish
                    // between throttled reports.
                    double speedNow = (completedBytes - lastBytes) * 1000.0 / Math.Max(1, speedWatch.ElapsedMilliseconds);
                    bw.ReportProgress(0, new ProgressInfo { Done = completedBytes, Total = totalBytes, File = Path.GetFileName(target), BytesPerSecond = speedNow });
                    lastBytes = completedBytes;
                    speedWatch.Restart();
                }

                // No Version is set, which OnDownloadComplete reports with its version-less
                // message.
                return new DownloadResult { Files = files.Count };
            }
            finally
            {
                try { client.Logout(); } catch { }
            }
        }
        private static bool IsInside(INode node, INode folder, IDictionary<string,INode> map)
        {
            // Walks up through the parents until it reaches folder or a parent missing from the
            // map. A node also counts as inside itself. For example, file F in D in R, with folder
            // R: D, then R, gives true.
            for (string parent = node.ParentId; !string.IsNullOrEmpty(parent) && map.ContainsKey(parent); parent = map[parent].ParentId)
                if (parent == folder.Id) return true;
            return node.Id == folder.Id;
        }

        private static string RelativePath(INode node, INode folder, IDictionary<string,INode> map)
        {
            // Collects cleaned names from the node up to folder. If the chain leaves the map
            // first, the path starts at the highest known ancestor. For example,
            // R/textures/car.png with folder R gives textures\car.png.
            List<string> parts = new List<string>();
            INode current = node;
            while (current != null && current.Id != folder.Id)
            {
                parts.Insert(0, CleanName(current.Name));
                if (string.IsNullOrEmpty(current.ParentId) || !map.ContainsKey(current.ParentId)) break;
                current = map[current.ParentId];
            }
            return Path.Combine(parts.ToArray());
        }

        private static string CleanName(string name)
        {
            // Invalid file-name characters become '_', surrounding spaces and trailing dots are
            // removed, and empty, '.' or '..' becomes 'unnamed'. For example, 'my:mod. ' becomes
            // 'my_mod'.
            foreach (char ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
            name = name.Trim().TrimEnd('.');
            if (name.Length == 0 || name == "." || name == "..") return "unnamed";
            return name;
        }

        private static string SafeTarget(string root, string relative)
        {
            // root is expected to be a full path already, as DownloadMega passes it through
            // GetFullPath. The prefix test rejects anything that resolves outside it.
            string full = Path.GetFullPath(Path.Combine(root, relative));
            string rootFull = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The shared folder contains an unsafe file path.");
            return full;
        }

        private static INode NewerPatch(IEnumerable<INode> nodes, string destination)
        {
            // Only runs when the exe exists. An unreadable installed version counts as 0.0.0.
            if (!File.Exists(Path.Combine(destination, "GrandTheftAus.exe"))) return null;
            Version installed; if (!Version.TryParse(GameUpdate.ReadInstalledVersion(destination), out installed)) installed = new Version(0, 0, 0);
            INode selected = null;
            // Scans every file in the share, not only the game root, for names matching the patch
            // pattern with a three- or four-part version. It keeps the highest version above the
            // installed one; for example, from 1.2.0 with patches 1.2.1 and 1.3.0 it picks 1.3.0.
            foreach (INode node in nodes.Where(n => n.Type == NodeType.File))
            {
                Match match = Regex.Match(node.Name, @"^Grand-Theft-Aus-2-(?:[A-Za-z]+-)*Patch-(\d+\.\d+\.\d+(?:\.\d+)?)\.zip$", RegexOptions.IgnoreCase);
                Version value; if (match.Success && Version.TryParse(match.Groups[1].Value, out value) && value > installed) { selected = node; installed = value; }
            }
            return selected;
        }

        private DownloadResult DownloadPatch(MegaApiClient client, BackgroundWorker bw, DownloadRequest request, INode patch)
        {
            // A 1 GiB cap applies before downloading. A download shorter than the declared size is
            // reported as an unfinished upload.
            if (patch.Size > 1024L * 1024 * 1024) throw new InvalidDataException("Patch ZIP exceeds 1 GB.");
            string zip = Path.Combine(Path.GetTempPath(), "peldelix-patch-" + Guid.NewGuid().ToString("N") + ".zip");
            try { using (Stream input = client.Download(patch)) using (Stream output = File.Create(zip)) { byte[] buffer = new byte[1024*1024]; long done = 0; int count; while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { if (bw.CancellationPending) throw new OperationCanceledException(); done += count; if (done > patch.Size) throw new InvalidDataException("Patch exceeded its declared download size."); output.Write(buffer, 0, count); bw.ReportProgress(0, new ProgressInfo { Done=done, Total=patch.Size, File=patch.Name }); } if (done != patch.Size) throw new InvalidDataException("Patch upload is incomplete. Try again once uploading finishes."); } return ApplyPatch(bw, request, zip); }
            finally { if (File.Exists(zip)) File.Delete(zip); }
        }

        private DownloadResult ApplyPatch(BackgroundWorker bw, DownloadRequest request, string zip)
        {
            // Shared by the MEGA and GitHub patch routes. PatchUpdate applies the ZIP and reports
            // per-file progress without a speed.
            GameUpdate.Result result = PatchUpdate.Apply(zip, request.Destination, () => bw.CancellationPending, (done,total,file) => bw.ReportProgress(0, new ProgressInfo { Done=done, Total=total, File=Path.GetFileName(file) }));
            return new DownloadResult { Files = result.ChangedFiles, Removed = result.RemovedFiles, Version=result.Version };
        }

        private void OnProgress(object sender, ProgressChangedEventArgs e)
        {
            ProgressInfo info = (ProgressInfo)e.UserState;
            // Clamped into 0 to 1000; a Total of 0 shows 0. For example, Done 300 of Total 800
            // gives 375, shown as 37.5%. Reports without BytesPerSecond show 0.0 B/s.
            int percent = info.Total > 0 ? (int)Math.Max(0, Math.Min(1000, info.Done * 1000.0 / info.Total)) : 0;
            progressBar.Value = percent;
            progressLabel.Text = string.Format("{0:0.0}%", percent / 10.0);
            detailsLabel.Text = info.File + "   •   " + FormatBytes(info.Done) + " / " + FormatBytes(info.Total) + "   •   " + FormatBytes((long)info.BytesPerSecond) + "/s";
        }

        private sealed class ProgressInfo
        {
            public long Done;
            public long Total;
            public string File;
            public double BytesPerSecond;
        }

        /// <summary>
        /// Version null marks a result without a known version, and OnDownloadComplete words its
        /// message from that.
        /// </summary>
        private sealed class DownloadResult
        {
            public int Files;
            public int Removed;
            public string Version;
        }

        private sealed class WebsitePatchIndex
        {
            public Entry[] patches;

            public sealed class Entry
            {
                public string file;
                public string version;
                public string url;
                public long size;
                public string sha256;
                public string[] supportedAssemblies;
            }
        }

        private void OnDownloadComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // Inputs are enabled again for every outcome before the outcome is chosen.
            // RefreshLaunchState at the end restores the Install button's text now that
            // isDownloading is false.
            isDownloading = false;
            installButton.Enabled = true;
            pathBox.Enabled = linkBox.Enabled = redownloadBox.Enabled = true;

            // A release that is not ready is shown quietly in the labels. Other errors also open a
            // dialog with the innermost exception's message.
            if (e.Error is GameUpdate.ReleaseNotReadyException)
            {
                statusLabel.Text = "Release upload is not complete yet";
                detailsLabel.Text = e.Error.Message;
            }
            else if (e.Error != null)
            {
                statusLabel.Text = "Download stopped with an error";
                detailsLabel.Text = e.Error.GetBaseException().Message;
                MessageBox.Show(this, e.Error.GetBaseException().Message, "Game download failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (e.Cancelled)
            {
                statusLabel.Text = "Download cancelled";
                detailsLabel.Text = "Select Install or Update when you’re ready to try again.";
            }
            else
            {
                DownloadResult result = (DownloadResult)e.Result;
                progressBar.Value = 1000;
                progressLabel.Text = "100%   •   Game ready";
                detailsLabel.Text = result.Version == null
                    ? string.Format("{0} files checked in the legacy share.", result.Files)
                    : string.Format("{0} files installed or updated, {1} old files removed.", result.Files, result.Removed);
                statusLabel.Text = result.Version == null ? "Legacy release · ready to play" : "Installed v" + result.Version + " · ready to play";
            }
            RefreshLaunchState();
        }

        private void RefreshLaunchState()
        {
            if (launchButton == null) return;
            // State is read from disk, not remembered. Installed means the exe exists at the full
            // path, and running is checked only when it is installed. Path text that cannot be
            // resolved leaves both false.
            string folder = pathBox == null ? installPath : pathBox.Text.Trim();
            bool installed = false, running = false;
            if (!string.IsNullOrWhiteSpace(folder))
            {
                try
                {
                    folder = Path.GetFullPath(folder);
                    installed = File.Exists(Path.Combine(folder, "GrandTheftAus.exe"));
                    running = installed && GameRunning(folder);
                }
                catch (ArgumentException) { }
                catch (NotSupportedException) { }
                catch (PathTooLongException) { }
            }
            launchButton.Enabled = installed && !isDownloading && !isLaunching && !running;
            // Text priority: STARTING, then RUNNING, then PLAY, then NOT INSTALLED.
            launchButton.Text = isLaunching ? "STARTING…" : (running ? "RUNNING" : (installed ? "PLAY" : "NOT INSTALLED"));
            // During a download the Install button keeps its Cancel text and enabled state.
            if (!isDownloading)
            {
                installButton.Text = installed ? "CHECK / UPDATE" : "INSTALL GAME";
                installButton.Enabled = !isLaunching && !running;
            }
            // The version is shown only while the status still has its starting text, so messages
            // left by a download or failure are not overwritten.
            if (installed && statusLabel != null && !isDownloading && statusLabel.Text == "Ready to install")
            {
                string version = GameUpdate.ReadInstalledVersion(folder);
                statusLabel.Text = version == null ? "Installed · ready to play" : "Installed v" + version + " · ready to play";
            }
        }

        private void LaunchGame(object sender, EventArgs e)
        {
            // Ignored while a download or another launch is in progress. A game already running
            // from this folder does nothing.
            if (isDownloading || isLaunching) return;

            try
            {
                string folder = Path.GetFullPath(pathBox.Text.Trim());
                if (GameRunning(folder)) return;

                isLaunching = true;
                RefreshLaunchState();
                // The boot screen runs as a modal dialog, and isLaunching disables the buttons
                // meanwhile. A Failure it reports is rethrown into the same error dialog. A
                // started game minimises the launcher, and finally always clears the flag.
                using (BootScreen boot = new BootScreen(
                    folder,
                    Screen.FromControl(this),
                    false))
                {
                    boot.ShowDialog(this);

                    if (boot.Failure != null)
                        throw boot.Failure;

                    if (boot.GameStarted)
                        WindowState = FormWindowState.Minimized;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Could not launch game",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                isLaunching = false;
                RefreshLaunchState();
            }
        }

        private static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = Math.Max(0, bytes);
            int i = 0;
            // Divides by 1024 up to TB, with one decimal below 100 and none at or above it. For
            // example, 1536 gives '1.5 KB' and 157286400 gives '150 MB'; a negative value shows as
            // '0.0 B'.
            while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
            return value.ToString(value >= 100 ? "0" : "0.0") + " " + units[i];
        }
    }

}
