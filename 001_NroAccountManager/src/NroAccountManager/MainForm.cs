/*
 * Keeps a list of game accounts, launches game clients for them and sends control commands to
 * linked game windows through a local LinkServer, all from one WinForms window. The constructor
 * loads accounts, settings, custom auto items and per-account launch tabs. It then builds five tab
 * pages whose controls edit settings and call Send. Send takes the selected grid rows as targets,
 * or every account when none is selected, and delivers a numbered command to peers that match on
 * username, server and, when required, link mode. When smokeReport is non-null the form runs as a
 * UI preview: data comes from a fixture folder, saving, launching and sending are suppressed, and
 * CaptureSmoke saves a screenshot of each tab and then closes the form. The launching and
 * initializing flags block re-entry during a launch and block saves during construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NroProtocol;
using NroStorage;

namespace NroAccountManager {
    public sealed class MainForm : Form {
    /// <summary>
    /// Display names for Account.Mode, which is stored 1-based, so Mode 1 is index 0. RefreshRows,
    /// FillEditor and SaveAccount rely on this offset, and Send callers pass literal modes 1 and 2,
    /// so reordering the entries changes which accounts receive mode-restricted commands.
    /// </summary>
    static readonly string[] LinkModes = { "ControlGame", "Control Account Up", "Loại 3 — Hỗ trợ đậu" };
        /// <summary>
        /// Preferences key under which SaveLaunchTab stores the Base64 binary map from account Id
        /// to game tab.
        /// </summary>
        const string LaunchTabsKey = "Game1.IXSATIA.AccountTabs.v1";
        readonly TextBox username = new TextBox();
        readonly TextBox password = new TextBox();
        readonly ComboBox serverChoice = new ComboBox();
        readonly ComboBox mode = new ComboBox();
        readonly ComboBox gameTab = new ComboBox();
        readonly TextBox width = new TextBox();
        readonly TextBox height = new TextBox();
        /// <summary>
        /// User-added auto items. AddCustomItem replaces the whole list with a new copy, while
        /// checkbox toggles in RenderAutoItems change items in place.
        /// </summary>
        List<CustomAutoItem> customItems;
        GroupBox customItemsBox;
        /// <summary>
        /// Set while a failed toggle puts its checkbox back, so the CheckedChanged handler does not
        /// save and send a second time.
        /// </summary>
        bool restoringItemCheck;
        readonly ToolTip customItemTips = new ToolTip();
        readonly SystemResourceMonitor resourceMonitor = new SystemResourceMonitor();
        readonly Timer resourceTimer = new Timer { Interval = 1000 };
        Label cpuUsage;
        Label ramUsage;
        ProgressBar cpuBar;
        ProgressBar ramBar;
        readonly string root;
        readonly string store;
        readonly string settingsFile;
        readonly string smokeReport;
        readonly List<Account> accounts;
        readonly ManagerSettings settings;
        readonly GameWindows windows = new GameWindows();
        readonly TabControl tabs = new TabControl();
        readonly DataGridView grid = new DataGridView();
        readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
        /// <summary>
        /// Flag checkboxes keyed by their settings.Flags index, so flags 0 and 1 can uncheck each
        /// other. RenderAutoItems registers indices 18 to 25 again on every rebuild, and the newest
        /// checkbox replaces the entry.
        /// </summary>
        readonly Dictionary<int, CheckBox> flags = new Dictionary<int, CheckBox>();
        /// <summary>
        /// Debounce timer: Changed restarts it on every edit, so a quick run of edits results in a
        /// single command 15 once 300 ms pass without a change.
        /// </summary>
        readonly Timer autoTimer = new Timer { Interval = 300 };
        readonly List<Button> launchButtons = new List<Button>();
        LinkServer server;
        string[] servers;
        /// <summary>
        /// True while Login awaits game launches. It blocks account edits, deletes, cache clearing,
        /// Close All, a second Login and closing the form.
        /// </summary>
        bool launching;
        /// <summary>
        /// True until the constructor finishes, so building the checkboxes and text boxes does not
        /// write settings or the Mod file.
        /// </summary>
        bool initializing = true;
        /// <summary>
        /// Account Id to game tab (1 or 2). Accounts with no entry are treated as tab 1 by
        /// LaunchTab.
        /// </summary>
        readonly Dictionary<string, int> launchTabs = new Dictionary<string, int>();

        /// <summary>
        /// In preview mode (smokeReport non-null) data points at a fixture folder and starts from
        /// an empty account list and default settings. Custom items and launch tabs load before the
        /// pages are built because AccountUp renders the items and RefreshRows reads the tabs.
        /// </summary>
        public MainForm(string root, string smokeReport, bool captureSmoke = true) {
            this.root = root;
            this.smokeReport = smokeReport;
            // With smokeReport "out/run", for example, data goes to "out/ixsatia-ui-fixture"
            // rather than under root.
            string dataRoot = smokeReport == null ? root : Path.Combine(Path.GetDirectoryName(smokeReport), "ixsatia-ui-fixture");
            if (smokeReport == null) Directory.CreateDirectory(Path.Combine(dataRoot, "Data"));
            store = Path.Combine(dataRoot, "Data", "IXSATIA.accounts.json");
            settingsFile = Path.Combine(dataRoot, "Data", "IXSATIA.settings.json");
            accounts = smokeReport == null ? AccountStore.Load(store) : new List<Account>();
            settings = smokeReport == null ? ManagerSettings.Load(settingsFile) : new ManagerSettings();
            // Starts with the server list for game 1. PopulateServers replaces it whenever the
            // game tab combo changes.
            servers = ServerCatalog.Current(root, 1);
            LoadCustomItems();
            LoadLaunchTabs();
            Text = "IXSATIA V.NORRITEC";
            Font = new Font("Segoe UI", 10);
            BackColor = Color.FromArgb(248, 248, 248);
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(1010, 570);
            MinimumSize = new Size(1026, 609);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StatusStrip strip = new StatusStrip { SizingGrip = false, BackColor = BackColor };
            status.Spring = true;
            status.TextAlign = ContentAlignment.MiddleLeft;
            strip.Items.Add(status);
            tabs.Dock = DockStyle.Fill;
            tabs.SizeMode = TabSizeMode.Fixed;
            tabs.ItemSize = new Size(197, 31);
            // Owner-drawn tabs: the selected tab is filled with the form background, the others
            // light grey, and every caption is centred.
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabs.DrawItem += (sender, e) => {
                using (SolidBrush brush = new SolidBrush(e.Index == tabs.SelectedIndex ? BackColor : Color.FromArgb(241, 241, 241)))
                    e.Graphics.FillRectangle(brush, e.Bounds);
                e.Graphics.DrawRectangle(Pens.Gainsboro, e.Bounds);
                TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Font, e.Bounds, Color.Black,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            Controls.Add(tabs);
            Controls.Add(strip);
            foreach (string name in new[] { "Dashboard", "ControlGame", "Control Account Up", "Tutorial", "Infomation" })
                tabs.TabPages.Add(new TabPage(name) { BackColor = BackColor, Padding = new Padding(0), AutoScroll = true });
            // Layout is forced and every page is fixed at 1002x509 before the builders run, so the
            // anchored controls they add keep their offsets from that size.
            PerformLayout();
            tabs.PerformLayout();
            foreach (TabPage page in tabs.TabPages) page.Size = new Size(1002, 509);
            Dashboard(tabs.TabPages[0]);
            ControlGame(tabs.TabPages[1]);
            AccountUp(tabs.TabPages[2]);
            Tutorial(tabs.TabPages[3]);
            Information(tabs.TabPages[4]);
            // The timer stops itself, so each burst of changes sends the auto payload once, and
            // only to peers whose account has Mode 2.
            autoTimer.Tick += delegate { autoTimer.Stop(); Send(15, settings.AutoPayload(), 2); };
            resourceTimer.Tick += delegate { UpdateResourceDisplay(); };
            // Fills the grid with nothing selected, so FillEditor leaves the editor at its
            // defaults.
            RefreshRows(null);
            // Cleared only after every page exists, so the checkbox states and text values applied
            // while building the pages do not trigger saves.
            initializing = false;
            // The server starts only after the window is shown, because OnUi drops any callback
            // that arrives before the window handle exists.
            Shown += delegate {
                StartServer();
                UpdateResourceDisplay();
                resourceTimer.Start();
                if (smokeReport != null && captureSmoke) CaptureSmoke();
                int locked = accounts.Count(account => account.NeedsPassword);
                if (locked > 0)
                    Status(locked + " tài khoản cần nhập lại mật khẩu. Chọn dòng, nhập mật khẩu rồi bấm Sửa.");
            };
            // Closing is refused while Login is still handing accounts to game processes.
            FormClosing += (sender, e) => {
                if (launching) {
                    e.Cancel = true;
                    MessageBox.Show(this, "Đang mở game. Chờ game nhận tài khoản rồi đóng IXSATIA.", Text);
                }
            };
            // Stops the launch broker and the timers and releases the link server after the window
            // closes.
            FormClosed += delegate {
                ManagerLaunchBroker.Stop();
                resourceTimer.Stop();
                resourceTimer.Dispose();
                autoTimer.Dispose();
                customItemTips.Dispose();
                if (server != null) server.Dispose();
            };
        }

        /// <summary>
        /// Account grid on the left and editor on the right. Each grid row's Tag holds its Account,
        /// which Selected and the connection handler read back.
        /// </summary>
        void Dashboard(TabPage page) {
            grid.Location = new Point(6, 7);
            grid.Size = new Size(580, 480);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            grid.BackgroundColor = Color.FromArgb(170, 170, 170);
            grid.RowHeadersVisible = false; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = true;
            grid.ColumnHeadersHeight = 28;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.RowTemplate.Height = 28;
            grid.Columns.Add("Id", "ID"); grid.Columns[0].FillWeight = 7;
            grid.Columns.Add("Username", "T\u00e0i Kho\u1ea3n"); grid.Columns[1].FillWeight = 36;
            grid.Columns.Add("LinkMode", "Lo\u1ea1i li\u00ean k\u1ebft"); grid.Columns[2].FillWeight = 34;
            grid.Columns.Add("Server", "Server"); grid.Columns[3].FillWeight = 23;
            grid.Columns.Add("GameTab", "Tab"); grid.Columns[4].FillWeight = 16;
            grid.SelectionChanged += delegate { FillEditor(); };
            page.Controls.Add(grid);

            Panel right = new Panel { Location = new Point(602, 7), Size = new Size(394, 480),
                Anchor = AnchorStyles.Top | AnchorStyles.Right };
            page.Controls.Add(right);
            string[] fields = { "T\u00e0i Kho\u1ea3n", "M\u1eadt Kh\u1ea9u", "Server", "Lo\u1ea1i Li\u00ean K\u1ebft", "Tab game" };
            // Vertical offsets of the five field labels, matching the editor controls placed
            // below.
            int[] ys = { 0, 36, 76, 116, 156 };
            for (int i = 0; i < fields.Length; i++) LabelAt(right, fields[i], 0, ys[i], 108);
            Position(right, username, 110, 0, 276);
            Position(right, password, 110, 36, 276); password.UseSystemPasswordChar = true;
            Position(right, serverChoice, 110, 76, 276);
            serverChoice.DropDownStyle = ComboBoxStyle.DropDownList;
            PopulateServers();
            Position(right, mode, 110, 116, 276); mode.DropDownStyle = ComboBoxStyle.DropDownList;
            // Combo index i stands for Mode i+1.
            mode.Items.AddRange(LinkModes); mode.SelectedIndex = 0;
            Position(right, gameTab, 110, 156, 276); gameTab.DropDownStyle = ComboBoxStyle.DropDownList;
            gameTab.Items.AddRange(new object[] { "Game1", "Game2" }); gameTab.SelectedIndex = 0;
            // Switching the game tab reloads the server list for that game and resets the choice
            // to the first server.
            gameTab.SelectedIndexChanged += delegate { PopulateServers(); };
            LabelAt(right, "Size Game", 0, 192, 105);
            Position(right, width, 110, 192, 74); width.Text = settings.Width.ToString();
            LabelAt(right, "X", 191, 192, 22);
            Position(right, height, 220, 192, 74); height.Text = settings.Height.ToString();
            // Buttons created with true are disabled in preview mode. Contact and all ControlGame
            // buttons stay enabled.
            ButtonAt(right, "OK", 304, 191, 82, 29, SaveSize, true);
            ButtonAt(right, "Th\u00eam", 1, 228, 90, 36, delegate { SaveAccount(false); }, true);
            ButtonAt(right, "S\u1eeda", 151, 228, 90, 36, delegate { SaveAccount(true); }, true);
            ButtonAt(right, "X\u00f3a", 296, 228, 90, 36, DeleteAccounts, true);
            launchButtons.Add(ButtonAt(right, "Login", 1, 270, 90, 36, delegate { Login(false); }, true));
            launchButtons.Add(ButtonAt(right, "Login All", 151, 270, 90, 36, delegate { Login(true); }, true));
            // Reports how many tracked windows CloseAll asked to close. Nothing happens during a
            // launch.
            ButtonAt(right, "Close All", 296, 270, 90, 36, delegate {
                if (!launching)
                    Status("\u0110\u00e3 g\u1eedi y\u00eau c\u1ea7u \u0111\u00f3ng " + windows.CloseAll() +
                        " c\u1eeda s\u1ed5 do IXSATIA n\u00e0y m\u1edf.");
            }, true);
            ButtonAt(right, "S\u1eafp X\u1ebfp", 1, 312, 90, 36, delegate {
                // Arrange uses the primary screen's working area and the saved size, not any
                // unsaved values in the size boxes.
                Status("\u0110\u00e3 s\u1eafp x\u1ebfp " + windows.Arrange(Screen.PrimaryScreen.WorkingArea, settings.Width, settings.Height) +
                    " c\u1eeda s\u1ed5.");
            }, true);
            ButtonAt(right, "X\u00f3a Data", 151, 312, 90, 36, this.ClearGameData, true);
            ButtonAt(right, "Li\u00ean H\u1ec7", 296, 312, 90, 36, OpenContact, false);

            GroupBox resources = new GroupBox { Text = "T\u00e0i nguy\u00ean h\u1ec7 th\u1ed1ng",
                Location = new Point(0, 364), Size = new Size(386, 109) };
            right.Controls.Add(resources);
            LabelAt(resources, "CPU", 14, 18, 150);
            // Placeholder text until the first UpdateResourceDisplay call on Shown.
            cpuUsage = LabelAt(resources, "…", 282, 18, 88); cpuUsage.TextAlign = ContentAlignment.MiddleRight;
            cpuBar = new ProgressBar { Location = new Point(15, 44), Size = new Size(355, 11), Minimum = 0, Maximum = 100 };
            resources.Controls.Add(cpuBar);
            LabelAt(resources, "RAM", 14, 59, 150);
            ramUsage = LabelAt(resources, "…", 282, 59, 88); ramUsage.TextAlign = ContentAlignment.MiddleRight;
            ramBar = new ProgressBar { Location = new Point(15, 85), Size = new Size(355, 11), Minimum = 0, Maximum = 100 };
            resources.Controls.Add(ramBar);
            customItemTips.SetToolTip(resources,
                "Mức sử dụng CPU và RAM của toàn máy, cập nhật mỗi giây.");
        }

        /// <summary>
        /// Tab index 1 loads game 2's servers and any other index loads game 1's. The first entry
        /// is selected, so callers that need a particular server, such as FillEditor, set it
        /// afterwards.
        /// </summary>
        void PopulateServers() {
            servers = ServerCatalog.Current(root, gameTab.SelectedIndex == 1 ? 2 : 1);
            serverChoice.Items.Clear();
            foreach (string entry in servers) serverChoice.Items.Add(ServerCatalog.Name(entry));
            if (serverChoice.Items.Count > 0) serverChoice.SelectedIndex = 0;
        }

        /// <summary>
        /// Adds a new account or replaces the selected one. Every failed check throws, and
        /// ButtonAt's TryAction shows the message. Server and Mode are taken 1-based from the combo
        /// indexes. The accounts list changes only after AccountStore.Save succeeds on a copy.
        /// </summary>
        void SaveAccount(bool editing) {
            if (launching || smokeReport != null) return;
            // Editing always applies to the first selected row in grid order.
            Account existing = editing ? Selected().FirstOrDefault() : null;
            if (editing && existing == null) throw new InvalidOperationException("Ch\u1ecdn d\u00f2ng c\u1ea7n s\u1eeda.");
            Account account = new Account { Username = username.Text.Trim(), Label = existing == null ? "" : existing.Label,
                Server = serverChoice.SelectedIndex + 1, Mode = mode.SelectedIndex + 1 };
            // An account whose stored secret cannot be used here must be given a new password
            // before the edit is accepted.
            if (existing != null && existing.NeedsPassword && password.Text.Length == 0)
                throw new InvalidOperationException("M\u1eadt kh\u1ea9u \u0111\u00e3 l\u01b0u kh\u00f4ng d\u00f9ng \u0111\u01b0\u1ee3c tr\u00ean Windows n\u00e0y. Nh\u1eadp l\u1ea1i m\u1eadt kh\u1ea9u r\u1ed3i b\u1ea5m S\u1eeda.");
            // The existing Id and Secret are carried over, so an edit with an empty password box
            // keeps the stored password.
            if (existing != null) { account.Id = existing.Id; account.Secret = existing.Secret; }
            if (password.Text.Length > 0) account.SetPassword(password.Text);
            if (string.IsNullOrEmpty(account.Secret)) throw new InvalidDataException("Nh\u1eadp m\u1eadt kh\u1ea9u t\u00e0i kho\u1ea3n.");
            AccountStore.Validate(account);
            // Duplicates are checked case-insensitively per server, skipping the account itself:
            // "Foo" and "foo" both on server 2 clash, but "foo" on server 3 does not.
            if (accounts.Any(a => a.Id != account.Id && a.Username.Equals(account.Username, StringComparison.OrdinalIgnoreCase) && a.Server == account.Server))
                throw new InvalidOperationException("T\u00e0i kho\u1ea3n \u0111\u00e3 c\u00f3 \u1edf server n\u00e0y.");
            // Built on a copy so that, if saving throws, the in-memory list still matches the
            // file.
            List<Account> next = new List<Account>(accounts);
            if (existing == null) next.Add(account); else next[accounts.IndexOf(existing)] = account;
            AccountStore.Save(store, next); accounts.Clear(); accounts.AddRange(next);
            // The game tab is kept in the preferences store, separate from the account file.
            SaveLaunchTab(account, gameTab.SelectedIndex + 1);
            RefreshRows(account.Id); password.Clear(); Status("\u0110\u00e3 l\u01b0u t\u00e0i kho\u1ea3n.");
        }

        /// <summary>
        /// The selected list holds the same Account instances that the row Tags point to, so Except
        /// removes exactly those rows.
        /// </summary>
        void DeleteAccounts() {
            if (launching || smokeReport != null) return;
            List<Account> selected = Selected(); if (selected.Count == 0) return;
            if (MessageBox.Show(this, "X\u00f3a " + selected.Count + " t\u00e0i kho\u1ea3n \u0111\u00e3 ch\u1ecdn?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            List<Account> next = accounts.Except(selected).ToList();
            AccountStore.Save(store, next); accounts.Clear(); accounts.AddRange(next);
            RefreshRows(null); Status("\u0110\u00e3 x\u00f3a t\u00e0i kho\u1ea3n.");
        }

        /// <summary>
        /// Opens the contact page through the shell. If that fails, the same address is shown in a
        /// message box instead.
        /// </summary>
        void OpenContact() {
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    ("https://zalo.me/0900000000") { UseShellExecute = true });
            } catch (Exception) {
                MessageBox.Show(this, "M\u1edf tr\u00ecnh duy\u1ec7t v\u00e0 truy c\u1eadp: https://zalo.me/0900000000",
                    "Li\u00ean h\u1ec7", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// async void, so every exception is caught inside. Accounts launch one after another, each
        /// awaited before the next. If any target needs a password, the whole batch is refused
        /// before anything starts. The buttons are enabled again in finally whatever the outcome.
        /// </summary>
        async void Login(bool all) {
            if (launching || smokeReport != null) return;
            List<Account> targets = all ? accounts.ToList() : Selected();
            if (targets.Count == 0) { Status("Th\u00eam v\u00e0 ch\u1ecdn t\u00e0i kho\u1ea3n tr\u01b0\u1edbc khi Login."); return; }
            Account missingPassword = targets.FirstOrDefault(account => account.NeedsPassword);
            if (missingPassword != null) {
                Status("T\u00e0i kho\u1ea3n " + missingPassword.Username + " c\u1ea7n nh\u1eadp l\u1ea1i m\u1eadt kh\u1ea9u: ch\u1ecdn d\u00f2ng, nh\u1eadp m\u1eadt kh\u1ea9u r\u1ed3i b\u1ea5m S\u1eeda.");
                return;
            }
            launching = true;
            foreach (Button button in launchButtons) button.Enabled = false;
            try {
                foreach (Account account in targets) {
                    // The number shown and passed to Launch is the account's 1-based position in
                    // the full list, not in targets: logging in only the third row reports 3.
                    Status("\u0110ang m\u1edf t\u00e0i kho\u1ea3n " + (accounts.IndexOf(account) + 1) + "\u2026");
                    await LegacyLogin.Launch(root, account, accounts.IndexOf(account) + 1, windows.Track, LaunchTab(account));
                }
                Status("Game \u0111\u00e3 nh\u1eadn t\u00e0i kho\u1ea3n. \u0110ang ch\u1edd li\u00ean k\u1ebft sau khi v\u00e0o nh\u00e2n v\u1eadt.");
            } catch (Exception exception) {
                MessageBox.Show(this, exception.Message, "Login", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                launching = false;
                foreach (Button button in launchButtons) button.Enabled = true;
            }
        }

        /// <summary>
        /// Width must be 320 to 7680 and Height 240 to 4320. The game reads the size from Data/Size
        /// under root as text such as "1280x720", so it applies from the next launch.
        /// </summary>
        void SaveSize() {
            settings.Width = Number(width, 320, 7680); settings.Height = Number(height, 240, 4320);
            File.WriteAllText(Path.Combine(root, "Data", "Size"), settings.Width + "x" + settings.Height);
            SaveSettings(); Status("\u0110\u00e3 l\u01b0u Size Game; \u00e1p d\u1ee5ng l\u1ea7n m\u1edf game ti\u1ebfp theo.");
        }

        /// <summary>
        /// Refused during a launch, in preview mode, or while the game executable is running. After
        /// confirmation, the cache path is checked before anything is deleted.
        /// </summary>
        void ClearGameData() {
            if (launching || smokeReport != null) return;
            if (GameWindows.IsRunning(LaunchConfig.ResolveGame(root)))
                throw new InvalidOperationException("\u0110\u00f3ng c\u00e1c c\u1eeda s\u1ed5 game tr\u01b0\u1edbc khi x\u00f3a Data.");
            if (MessageBox.Show(this, "X\u00f3a d\u1eef li\u1ec7u cache game? Danh s\u00e1ch t\u00e0i kho\u1ea3n \u0111\u01b0\u1ee3c gi\u1eef l\u1ea1i.", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            string cachePath = Path.GetFullPath(GameCache.GetDirectory(root));
            // The trailing separator stops a sibling folder that shares the prefix, such as root
            // "Tool" against "Tool2", from passing the StartsWith test.
            string managerRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The cache must lie under root and its own folder must be named "Data Game",
            // otherwise nothing is cleared.
            if (!cachePath.StartsWith(managerRoot, StringComparison.OrdinalIgnoreCase) ||
                new DirectoryInfo(cachePath).Name != "Data Game")
                throw new IOException("\u0110\u01b0\u1eddng d\u1eabn cache kh\u00f4ng h\u1ee3p l\u1ec7.");
            GameCache.Clear(root);
            Status("\u0110\u00e3 x\u00f3a cache Data Game; gi\u1eef t\u00e0i kho\u1ea3n.");                
        }

        /// <summary>
        /// Each button calls Send(command, argument, requiredMode). Requiring mode 1 limits the
        /// command to linked games of Mode 1 accounts, while text settings use 0 and reach every
        /// mode.
        /// </summary>
        void ControlGame(TabPage page) {
            LabelAt(page, "K\u0129 N\u0103ng", 10, 4);
            // Each loop copies i into its own local so every closure keeps its own value. Skill
            // buttons labelled 1 to 8 send 0 to 7.
            for (int i = 0; i < 8; i++) { int skill = i; ButtonAt(page, (i + 1).ToString(), 12 + i * 123, 29, 90, 39, delegate { Send(1, skill, 1); }, false); }
            LabelAt(page, "Khu V\u1ef1c", 10, 72);
            for (int i = 0; i < 6; i++) { int zone = i; ButtonAt(page, i.ToString(), 12 + i * 123, 98, 90, 39, delegate { Send(2, zone, 1); }, false); }
            TextBox customZone = TextAt(page, "Khu", 750, 102, 90);
            // Zone numbers typed in the box must be 0 to 200.
            ButtonAt(page, "V\u00e0o", 876, 98, 90, 39, delegate { Send(2, Number(customZone, 0, 200), 1); }, false);
            LabelAt(page, "N\u1ed9i Dung Auto Chat", 10, 149, 350);
            TextBox chat = TextAt(page, settings.Chat, 12, 174, 340);
            // Update stores the text in settings, writes it to the named file under Data, saves
            // the settings file and then sends it.
            ButtonAt(page, "Update", 388, 172, 90, 38, delegate { settings.Chat = chat.Text; SaveSettingText("AutoChat", chat.Text); Send(11, chat.Text, 0); }, false);
            LabelAt(page, "N\u1ed9i Dung Auto Chat Th\u1ebf Gi\u1edbi", 510, 149, 350);
            TextBox world = TextAt(page, settings.WorldChat, 510, 174, 340);
            ButtonAt(page, "Update", 884, 172, 90, 38, delegate { settings.WorldChat = world.Text; SaveSettingText("AutoChatTG", world.Text); Send(12, world.Text, 0); }, false);
            LabelAt(page, "Teleport", 10, 216);
            // Teleport takes any positive integer. The default text is only a starting value.
            TextBox tele = TextAt(page, "180400", 12, 242, 340);
            ButtonAt(page, "Tele", 388, 239, 90, 38, delegate { Send(3, Number(tele, 1, int.MaxValue), 1); }, false);
            LabelAt(page, "Nh\u1eefng \u0110\u1ed3 C\u1ea7n V\u1ee9t", 510, 216, 340);
            TextBox discard = TextAt(page, settings.DiscardItems, 510, 242, 340);
            ButtonAt(page, "Update", 884, 239, 90, 38, delegate { settings.DiscardItems = discard.Text; SaveSettingText("VutDo", discard.Text); Send(13, discard.Text, 0); }, false);
            LabelAt(page, "Speed Game", 10, 283);
            // Speed must be 1 to 10.
            TextBox speed = TextAt(page, "2", 12, 309, 340);
            ButtonAt(page, "Update", 388, 306, 90, 38, delegate { Send(10, Number(speed, 1, 10), 1); }, false);
            LabelAt(page, "Boss C\u1ea7n L\u1ecdc", 510, 283, 340);
            TextBox boss = TextAt(page, settings.BossFilter, 510, 309, 340);
            ButtonAt(page, "Update", 884, 306, 90, 38, delegate { settings.BossFilter = boss.Text; SaveSettingText("bossCanLoc", boss.Text); Send(14, boss.Text, 0); }, false);
            ButtonAt(page, "V\u1ec1 Nh\u00e0", 12, 363, 118, 39, delegate { Send(4, 0, 1); }, false);
            ButtonAt(page, "H\u1ed3i Sinh T\u1ea1i Ch\u1ed7", 140, 363, 168, 39, delegate { Send(5, 0, 1); }, false);
            ButtonAt(page, "B\u00f4ng Tai", 318, 363, 128, 39, delegate { Send(6, 0, 1); }, false);
            ButtonAt(page, "Focus Boss", 456, 363, 128, 39, delegate { Send(7, 0, 1); }, false);
            ButtonAt(page, "Kh\u00e1ng L\u1ea1nh", 594, 363, 128, 39, delegate { Send(16, 0, 1); }, false);
            // The placeholder text "ID Map" fails Number, so the user must replace it before Đến
            // Map sends anything. The "ID Item" box below works the same way.
            TextBox map = TextAt(page, "ID Map", 758, 369, 90);
            ButtonAt(page, "\u0110\u1ebfn Map", 886, 363, 90, 39, delegate { Send(8, Number(map, 0, 2000), 1); }, false);
            string[] itemNames = { "Cu\u1ed3ng N\u1ed9", "B\u1ed5 Huy\u1ebft", "B\u1ed5 Kh\u00ed", "Gi\u00e1p X\u00ean", "\u1ea8n Danh" };
            // Parallel to itemNames: button i sends itemIds[i] with command 9.
            int[] itemIds = { 381, 382, 383, 384, 379 };
            for (int i = 0; i < itemNames.Length; i++) { int item = itemIds[i]; ButtonAt(page, itemNames[i], 12 + i * 142, 428, 118, 39, delegate { Send(9, item, 1); }, false); }
            TextBox itemId = TextAt(page, "ID Item", 758, 434, 90);
            ButtonAt(page, "D\u00f9ng", 886, 428, 90, 39, delegate { Send(9, Number(itemId, 0, 32767), 1); }, false);
        }

        /// <summary>
        /// Each checkbox stands for one slot in settings.Flags. ids maps names to slots and is not
        /// in order, for example Nhặt Đồ Đệ uses 28. The layout puts five per row: entry 7 sits in
        /// column 2, row 1, at x=12+2*193=398 and y=28+35=63.
        /// </summary>
        void AccountUp(TabPage page) {
            GroupBox buffs = new GroupBox { Text = "Ch\u1ee9c N\u0103ng", Location = new Point(12, 12), Size = new Size(982, 180), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            page.Controls.Add(buffs);
            string[] names = { "X\u00f3a Background", "Wallpaper", "X\u00f3a \u0110\u1ecba H\u00ecnh", "Check Lag", "Nh\u1eb7t \u0110\u1ed3 \u0110\u1ec7", "Gi\u1ea3m Dung L\u01b0\u1ee3ng", "Auto Login", "Auto Khu", "Up \u0110\u1ec7 KOK", "Auto Pem", "Auto C\u1edd", "V\u1ee9t \u0110\u1ed3", "Auto H\u1ed3i Sinh", "Auto Mua \u0110\u1eadu", "Auto \u0102n Nho", "Auto Xin \u0110\u1eadu" };
            int[] ids = { 0, 1, 2, 3, 28, 4, 5, 6, 7, 8, 9, 10, 11, 12, 26, 27 };
            for (int i = 0; i < names.Length; i++) Flag(buffs, names[i], ids[i], 12 + (i % 5) * 193, 28 + (i / 5) * 35);
            GroupBox training = new GroupBox { Text = "T\u1ef1 \u0110\u1ed9ng Luy\u1ec7n T\u1eadp Free", Location = new Point(12, 215),
                Size = new Size(982, 72), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            page.Controls.Add(training);
            string[] trainingNames = { "T\u00e0n S\u00e1t", "V\u01b0\u1ee3t \u0110\u1ecba H\u00ecnh", "Auto Nh\u1eb7t", "Tele Qu\u00e1i", "N\u00e9 Si\u00eau Qu\u00e1i" };
            // The training checkboxes use flags 13 to 17, one row.
            for (int i = 0; i < trainingNames.Length; i++) Flag(training, trainingNames[i], 13 + i, 12 + i * 193, 29);
            GroupBox location = new GroupBox { Text = "C\u1ed1 \u0110\u1ecbnh", Location = new Point(12, 308), Size = new Size(982, 67), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            page.Controls.Add(location);
            // Negative stored values mean unset and show as blank. OptionalNumber stores -1 again
            // when a box is blank.
            LabelAt(location, "Map Up:", 12, 26, 78); TextBox map = TextAt(location, settings.Map < 0 ? "" : settings.Map.ToString(), 90, 25, 58);
            LabelAt(location, "-  Khu Up:", 156, 26, 90); TextBox zone = TextAt(location, settings.Zone < 0 ? "" : settings.Zone.ToString(), 250, 25, 58);
            // Map must be 0 to 2000 and zone 0 to 200. Changed then writes the Mod file and
            // schedules the auto payload.
            ButtonAt(location, "Update Khu", 320, 24, 120, 30, delegate { settings.Map = OptionalNumber(map, 2000); settings.Zone = OptionalNumber(zone, 200); Changed(); });
            LabelAt(location, "T\u1ecda \u0110\u1ed9 X:", 465, 26, 95); TextBox x = TextAt(location, settings.X < 0 ? "" : settings.X.ToString(), 560, 25, 58);
            LabelAt(location, "-   Y:", 630, 26, 58); TextBox y = TextAt(location, settings.Y < 0 ? "" : settings.Y.ToString(), 690, 25, 58);
            // Coordinates must be 0 to 100000, or blank for -1.
            ButtonAt(location, "Update T\u1ecda \u0110\u1ed9", 775, 24, 140, 30, delegate { settings.X = OptionalNumber(x, 100000); settings.Y = OptionalNumber(y, 100000); Changed(); });
            customItemsBox = new GroupBox { Text = "Auto Item", Location = new Point(12, 390),
                Size = new Size(982, 106), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            page.Controls.Add(customItemsBox);
            RenderAutoItems();
        }

        /// <summary>
        /// Checked is set in the initializer before the handler is attached, so creating a checkbox
        /// does not fire it. Flags 0 and 1 cannot both be on: checking one unchecks the other,
        /// which runs the other's handler too and clears its flag.
        /// </summary>
        void Flag(Control parent, string text, int index, int x, int y) {
            CheckBox check = new CheckBox { Text = text, Location = new Point(x, y), AutoSize = true, Checked = settings.Flags[index] };
            check.CheckedChanged += delegate {
                settings.Flags[index] = check.Checked;
                if (check.Checked && (index == 0 || index == 1)) {
                    int other = index == 0 ? 1 : 0; if (flags.ContainsKey(other)) flags[other].Checked = false;
                }
                Changed();
            };
            // Registers the checkbox by flag index. A later rebuild replaces it.
            flags[index] = check; parent.Controls.Add(check);
        }

        void Tutorial(TabPage page) {
            string text = "1. Phím Tắt\r\n\r\n- A: Bật/Tắt tự đánh\r\n- B: Mở danh sách bạn bè\r\n- C: Sử dụng capsule nhanh\r\n- D: Bật/Tắt đóng băng chiêu hiện tại\r\n- E: Bật/Tắt tự động hồi sinh\r\n- F: Hợp thể/Tách Hợp thể (Đệ tử về nhà khi tách hợp thể - có thể cài đặt bật tắt)\r\n- H: Bật/tắt khóa chạy sang map\r\n- I: Khóa mục tiêu khi có trong map\r\n- J: Dịch map trái\r\n- K:\r\n  • Dịch map giữa (sẽ dịch đến giữa map nếu k có map giữa)\r\n  • Trong Ngọc Rồng Đen sẽ dịch đến Ngọc Rồng, nếu không có sẽ dịch đến NPC\r\n- L: Dịch map phải\r\n- M: Mở bảng đổi khu\r\n- N: Bật/Tắt nhặt\r\n- U: Capsule đi hồi chiêu tại Đại hội võ thuật 23\r\n- V: Dịch đến mục tiêu\r\n- X: Mở menu tiện ích (Tất cả các tính năng đều ở trong này)\r\n- S:\r\n  • Trỏ đến Boss\r\n  • Trong Ngọc Rồng Đen sẽ trỏ đến người ôm Ngọc Rồng\r\n- Z: Bật tính năng Dịch chuyển tức thời + Kame (cần cài dcttX - X là ngưỡng máu để combo Dịch chuyển tức thời + kame)\r\n- -: Sử dụng set trang bị 1\r\n- +: Sử dụng set trang bị 2\r\n- <: Bật tắt auto khiên\r\n- /: Tắt auto load map, auto giảm sức mạnh, auto nvhn, auto ghép sách, auto whis\r\n- ;: Mở menu NRD\r\n- ‘: Auto sử dụng chiêu đang chọn (giữa dấu ; và enter ở 1 số bàn phím)\r\n- .: Mở menu tàn sát (dấu chấm)\r\n- [: đổi khu lùi lại 1\r\n- ]: đổi khu tiến lên 1\r\n\r\n\r\n2. Lệnh Chat\r\n\r\n- ts: bật tàn sát\r\n- tts: tắt tàn sát\r\n- tsa: tàn sát all quái\r\n- tsiX: tàn sát quái id X\r\n- gb: bật goback\r\n- tgb: tắt goback\r\n- dcttX: chỉnh HP để combo Dịch chuyển tức thời + Kame. (Bấm Z để sử dụng)\r\n- nrdX_Y: chỉnh map Ngọc Rồng Đen: map X (1-7), khu Y. (Bấm O để sử dụng)\r\n- kX: đổi khu X\r\n- ak: Bật/Tắt tự đánh\r\n- gmX: chạy đến map ID X\r\n- sX: tốc độ di chuyển X\r\n- Auto đập đồ, ép đồ: Chon menu dòng 3 rồi ấn auto dòng 2. Tắt bấm nút ngưng combine ở giữa";
            // Turns any mix of \r\n, \r and \n into \r\n, the line break a multiline TextBox
            // displays.
            text = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
            page.Controls.Add(new TextBox {
                Name = "TutorialCommands", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                WordWrap = false, Dock = DockStyle.Fill, Text = text, BackColor = Color.Gray,
                ForeColor = Color.LightBlue, Font = new Font("Segoe UI", 12), BorderStyle = BorderStyle.None,
                Margin = new Padding(0), HideSelection = true, TabStop = false
            });
        }

        /// <summary>
        /// The lower label is enlarged and anchored to the bottom and both sides, so it stays at
        /// the foot of the page when resized.
        /// </summary>
        void Information(TabPage page) {
            LabelAt(page, "hjhj", 30, 45, 600);
            Label donate = LabelAt(page, "N\u1ebfu Ae Mu\u1ed1n Donate Th\u00ec MBBank/Momo : 0900000000 nh\u00e9 =))", 30, 423, 950);
            donate.Font = new Font("Segoe UI", 20); donate.ForeColor = Color.Red; donate.Height = 46;
            donate.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        }

        /// <summary>
        /// Scans root for folders matching "*_Data" and takes vendor and product from the first two
        /// non-empty lines of the first app.info found, otherwise the built-in defaults. The scan
        /// runs again on every preferences read or write.
        /// </summary>
        IxsatiaWindowsPreferences GamePreferences() {
            string vendor = "Brasanix", product = "Chú Bé Rồng";
            foreach (string directory in Directory.GetDirectories(root, "*_Data", SearchOption.TopDirectoryOnly)) {
                string info = Path.Combine(directory, "app.info");
                if (!File.Exists(info)) continue;
                string[] lines = File.ReadAllLines(info);
                if (lines.Length >= 2 && lines[0].Length > 0 && lines[1].Length > 0) {
                    vendor = lines[0]; product = lines[1]; break;
                }
            }
            return new IxsatiaWindowsPreferences(@"Software\" + vendor + @"\" + product);
        }

        /// <summary>
        /// Preview mode starts with no custom items and does not read preferences.
        /// </summary>
        void LoadCustomItems() {
            customItems = smokeReport == null
                ? CustomAutoItems.Decode(GamePreferences().Read("Game1.IXSATIA.CustomItems.v1"))
                : new List<CustomAutoItem>();
        }

        /// <summary>
        /// Encoding always runs, so its errors surface even in preview, but the value is written
        /// only in normal mode.
        /// </summary>
        void SaveCustomItems(IList<CustomAutoItem> value) {
            string encoded = CustomAutoItems.Encode(value);
            if (smokeReport == null) GamePreferences().Write("Game1.IXSATIA.CustomItems.v1", encoded);
        }

        /// <summary>
        /// Payload for command 18, sent to Mode 2 peers when they link.
        /// </summary>
        string CustomAutoItemsPayload() { return CustomAutoItems.Encode(customItems); }

        /// <summary>
        /// Rebuilds the Auto Item box. Disposing a child removes it from Controls, so the while
        /// loop ends. Eight built-in items map to flags 18 to 25, custom items follow in the same
        /// six-column grid, and the add button comes last.
        /// </summary>
        void RenderAutoItems() {
            customItemsBox.SuspendLayout();
            while (customItemsBox.Controls.Count > 0) customItemsBox.Controls[0].Dispose();
            string[] names = { "Cu\u1ed3ng N\u1ed9", "B\u1ed5 Huy\u1ebft", "B\u1ed5 Kh\u00ed", "Gi\u00e1p X\u00ean", "\u1ea8n Danh",
                "M\u00e1y D\u00f2 CSKB", "Kh\u1ea9u Trang", "M\u1edf CSKB" };
            for (int index = 0; index < names.Length; index++)
                Flag(customItemsBox, names[index], 18 + index, 12 + (index % 6) * 155, 26 + (index / 6) * 40);
            for (int index = 0; index < customItems.Count; index++) {
                CustomAutoItem item = customItems[index];
                // Custom items continue the numbering after the built-ins: the first custom item
                // is slot 8, which is column 2, row 1.
                int slot = index + names.Length;
                CheckBox check = new CheckBox {
                    Name = "CustomItem_" + item.Id,
                    Text = item.Name, Checked = item.Enabled,
                    Location = new Point(12 + (slot % 6) * 155, 26 + (slot / 6) * 40),
                    Size = new Size(148, 28), AutoEllipsis = true
                };
                customItemTips.SetToolTip(check, item.Name + " — ID " + item.Id +
                    ". Tự dùng mỗi 3 giây khi chưa có hiệu ứng cùng icon.");
                // Updates the item in place, saves and sends the whole list. If either step
                // throws, Enabled and the checkbox are put back to their previous values.
                check.CheckedChanged += delegate {
                    if (restoringItemCheck) return;
                    bool previous = item.Enabled;
                    item.Enabled = check.Checked;
                    try {
                        SaveCustomItems(customItems);
                        Send(18, CustomAutoItems.Encode(customItems), 2);
                    } catch (Exception exception) {
                        item.Enabled = previous;
                        restoringItemCheck = true;
                        check.Checked = previous;
                        restoringItemCheck = false;
                        MessageBox.Show(this, exception.Message, Text);
                    }
                };
                customItemsBox.Controls.Add(check);
            }
            // With 3 custom items, addIndex is 11: column 5 at x=787, row 1 at y=64.
            int addIndex = names.Length + customItems.Count;
            ButtonAt(customItemsBox, "+ Thêm item", 12 + (addIndex % 6) * 155,
                24 + (addIndex / 6) * 40, 140, 30, AddCustomItem, false);
            // The box grows one 40-pixel row at a time. With addIndex 13 (row 2) its height is
            // 26+3*40=146, and it never drops below 106.
            customItemsBox.Height = Math.Max(106, 26 + (addIndex / 6 + 1) * 40);
            customItemsBox.ResumeLayout();
        }

        /// <summary>
        /// Modal dialog that adds a disabled item. If the ID is not 0 to 32767, Number throws,
        /// TryAction shows the message and the dialog stays open because DialogResult is still
        /// unset.
        /// </summary>
        void AddCustomItem() {
            using (Form dialog = new Form {
                Text = "Thêm item", ClientSize = new Size(370, 185),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, Font = Font,
                ShowInTaskbar = false
            }) {
                LabelAt(dialog, "Tên item", 15, 15, 85);
                TextBox name = TextAt(dialog, "", 105, 15, 245); name.MaxLength = 64;
                LabelAt(dialog, "ID item", 15, 55, 85);
                TextBox id = TextAt(dialog, "", 105, 55, 245); id.MaxLength = 5;
                LabelAt(dialog, "Item mới chưa bật. Tích ô để tự dùng vật phẩm.", 15, 95, 340);
                Button ok = ButtonAt(dialog, "OK", 165, 140, 85, 30, delegate {
                    int value = Number(id, 0, 32767);
                    // The new list replaces customItems only after SaveCustomItems succeeds. The
                    // box is then rebuilt and the list sent with command 18.
                    List<CustomAutoItem> next = new List<CustomAutoItem>(customItems);
                    next.Add(new CustomAutoItem { Id = value, Name = name.Text.Trim(), Enabled = false });
                    SaveCustomItems(next); customItems = next; RenderAutoItems();
                    Send(18, CustomAutoItems.Encode(customItems), 2);
                    // Setting DialogResult closes the modal dialog.
                    dialog.DialogResult = DialogResult.OK;
                }, false);
                Button cancel = new Button { Text = "Hủy", Location = new Point(265, 140), Size = new Size(85, 30),
                    DialogResult = DialogResult.Cancel };
                dialog.Controls.Add(cancel);
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                dialog.Shown += delegate { name.Focus(); };
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// A missing CPU reading shows "…" and a missing RAM reading shows "N/A", and both bars
        /// drop to 0. A CPU of 37.46 shows "37.5%" with the bar at 37.
        /// </summary>
        void UpdateResourceDisplay() {
            resourceMonitor.Update();
            double? cpu = resourceMonitor.CpuPercent;
            int? ram = resourceMonitor.RamPercent;
            cpuUsage.Text = cpu.HasValue
                ? cpu.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%" : "…";
            ramUsage.Text = ram.HasValue ? ram.Value + "%" : "N/A";
            cpuBar.Value = cpu.HasValue ? (int)Math.Round(cpu.Value) : 0;
            ramBar.Value = ram.HasValue ? ram.Value : 0;
        }

        /// <summary>
        /// Labels are 24 pixels high, left-aligned and vertically centred, 150 wide unless w is
        /// given.
        /// </summary>
        Label LabelAt(Control parent, string text, int x, int y, int w = 150) {
            Label label = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, 24), TextAlign = ContentAlignment.MiddleLeft };
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Every click goes through TryAction, so exceptions become message boxes.
        /// </summary>
        Button ButtonAt(Control parent, string text, int x, int y, int w, int h, Action action, bool disabledInSmoke = false) {
            Button button = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h),
                BackColor = Color.White, UseVisualStyleBackColor = false };
            button.Click += delegate { TryAction(action); };
            if (disabledInSmoke && smokeReport != null) button.Enabled = false;
            parent.Controls.Add(button);
            return button;
        }

        TextBox TextAt(Control parent, string text, int x, int y, int w) {
            TextBox box = new TextBox { Text = text };
            Position(parent, box, x, y, w);
            return box;
        }

        /// <summary>
        /// Text inputs and combos are 28 pixels high.
        /// </summary>
        void Position(Control parent, Control control, int x, int y, int w) {
            control.Location = new Point(x, y);
            control.Size = new Size(w, 28);
            parent.Controls.Add(control);
        }

        /// <summary>
        /// Returns the selected accounts in grid order, whatever order the rows were clicked in.
        /// </summary>
        List<Account> Selected() {
            return grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(row => row.Index).Select(row => (Account)row.Tag).ToList();
        }

        /// <summary>
        /// Rebuilds every row. The ID column shows the 1-based position, not Account.Id. The server
        /// name comes from the server list of the account's own game tab. An out-of-range Server,
        /// such as 3 when that tab lists two servers, shows "Máy chủ 3". Afterwards the row whose
        /// Id equals selectId is selected again; null leaves no selection.
        /// </summary>
        void RefreshRows(string selectId) {
            grid.Rows.Clear();
            for (int i = 0; i < accounts.Count; i++) {
                Account account = accounts[i];
                string[] tabServers = ServerCatalog.Current(root, LaunchTab(account));
                string serverName = account.Server > 0 && account.Server <= tabServers.Length
                    ? ServerCatalog.Name(tabServers[account.Server - 1]) : "Máy chủ " + account.Server;
                string linkMode = account.Mode >= 1 && account.Mode <= LinkModes.Length ? LinkModes[account.Mode - 1] : "Không xác định";
                int row = grid.Rows.Add(i + 1, account.Username, linkMode, serverName, "Game" + LaunchTab(account));
                grid.Rows[row].Tag = account;
                // Accounts that need a password again are shown in orange with a tooltip on the
                // username cell.
                if (account.NeedsPassword) {
                    grid.Rows[row].DefaultCellStyle.ForeColor = Color.DarkOrange;
                    grid.Rows[row].Cells[1].ToolTipText = "Cần nhập lại mật khẩu trên Windows này. Nhập mật khẩu rồi bấm Sửa.";
                }
            }
            // Removes any selection the grid made while rows were added, so at most the row
            // matching selectId stays selected.
            grid.ClearSelection();
            foreach (DataGridViewRow row in grid.Rows)
                if (((Account)row.Tag).Id == selectId) row.Selected = true;
            FillEditor();
        }

        /// <summary>
        /// Nothing changes when no row is selected. Setting gameTab already triggers
        /// PopulateServers through its event; the server index is applied only after the list for
        /// that tab is loaded, and becomes -1 if Server is out of range.
        /// </summary>
        void FillEditor() {
            Account account = Selected().FirstOrDefault();
            if (account == null) return;
            username.Text = account.Username;
            password.Clear();
            gameTab.SelectedIndex = LaunchTab(account) - 1;
            PopulateServers();
            serverChoice.SelectedIndex = account.Server > 0 && serverChoice.Items.Count >= account.Server ? account.Server - 1 : -1;
            mode.SelectedIndex = account.Mode - 1;
        }

        /// <summary>
        /// Writes only after construction and never in preview mode.
        /// </summary>
        void SaveSettings() {
            if (!initializing && smokeReport == null) settings.Save(settingsFile);
        }

        /// <summary>
        /// Writes the value to the plain file Data/name under root for the game to read, then saves
        /// the settings file.
        /// </summary>
        void SaveSettingText(string name, string value) {
            if (smokeReport == null) File.WriteAllText(Path.Combine(root, "Data", name), value);
            SaveSettings();
        }

        /// <summary>
        /// Writes the auto payload to Data/Mod for games not yet linked and restarts the 300 ms
        /// debounce that sends command 15.
        /// </summary>
        void Changed() {
            if (initializing) return;
            SaveSettings();
            if (smokeReport == null) File.WriteAllText(Path.Combine(root, "Data", "Mod"), settings.AutoPayload());
            autoTimer.Stop();
            autoTimer.Start();
        }

        /// <summary>
        /// A requiredMode of 0 allows any mode. A peer reporting a server below 1 matches any
        /// server: peer "abc" on server 0 matches account "ABC" on server 4.
        /// </summary>
        bool Matches(ClientLink peer, IList<Account> targets, int requiredMode) {
            return targets.Any(a => (requiredMode == 0 || a.Mode == requiredMode) &&
                a.Username.Equals(peer.Username, StringComparison.OrdinalIgnoreCase) &&
                (peer.Server < 1 || peer.Server == a.Server));
        }

        /// <summary>
        /// Targets are the selected rows, or every account when none are selected. Before Shown the
        /// server is null, nothing is sent, and the status reports that the configuration was only
        /// saved.
        /// </summary>
        void Send(int cmd, object data, int requiredMode) {
            if (smokeReport != null) { Status("Kiểm tra giao diện: không gửi lệnh vào game thật."); return; }
            List<Account> targets = Selected();
            if (targets.Count == 0) targets = accounts.ToList();
            int sent = server == null ? 0 : server.SendTo(peer => Matches(peer, targets, requiredMode), cmd, data);
            Status(sent > 0 ? "Đã gửi lệnh tới " + sent + " cửa sổ game."
                : "Đã lưu cấu hình. Chưa có game liên kết đúng loại tài khoản đang chọn.");
        }

        /// <summary>
        /// Called when a peer announces itself with packet 2020. The first account matching
        /// username and server, of any mode, is used. Unknown peers get nothing. Every linked game
        /// receives the four text settings, and only Mode 2 accounts also get the auto payload and
        /// custom items.
        /// </summary>
        void InitializeLink(ClientLink peer) {
            if (smokeReport != null) return;
            Account account = accounts.FirstOrDefault(a => a.Username.Equals(peer.Username, StringComparison.OrdinalIgnoreCase) &&
                (peer.Server < 1 || peer.Server == a.Server));
            if (account == null) return;
            TryAction(delegate {
                peer.Send(11, settings.Chat);
                peer.Send(12, settings.WorldChat);
                peer.Send(13, settings.DiscardItems);
                peer.Send(14, settings.BossFilter);
                if (account.Mode == 2) {
                    peer.Send(15, settings.AutoPayload());
                    peer.Send(18, CustomAutoItemsPayload());
                }
            });
        }

        /// <summary>
        /// All LinkServer events go through OnUi, so the grid and status label are updated on the
        /// UI thread. Normal mode listens on port 772, and preview mode asks for port 0 so the
        /// system picks a free one.
        /// </summary>
        void StartServer() {
            server = new LinkServer();
            server.Error += text => OnUi(delegate { Status(text); });
            server.Connection += (name, linked) => OnUi(delegate {
                foreach (DataGridViewRow row in grid.Rows) {
                    // Every row with that username is coloured, whatever its server.
                    if (((Account)row.Tag).Username.Equals(name, StringComparison.OrdinalIgnoreCase)) {
                        row.DefaultCellStyle.ForeColor = linked ? Color.DarkGreen : Color.Black;
                        row.Cells[0].ToolTipText = linked ? "Đã liên kết" : "Mất liên kết";
                    }
                }
                Status(linked ? "Game đã liên kết với IXSATIA." : "Một cửa sổ game đã ngắt liên kết.");
            });
            server.Packet += (peer, cmd, data) => OnUi(delegate {
                // Packet 2020 starts the link setup. Packet 2007 carries a status text under key
                // "1" for the status bar.
                if (cmd == 2020) InitializeLink(peer);
                if (cmd == 2007) {
                    Dictionary<string, object> values = data as Dictionary<string, object>;
                    if (values != null && values.ContainsKey("1")) Status(Convert.ToString(values["1"]));
                }
            });
            try {
                server.Start(smokeReport == null ? 772 : 0);
                Status(smokeReport == null
                    ? "IXSATIA sẵn sàng. Chọn dòng Dashboard để điều khiển; bỏ chọn để gửi cho tất cả game cùng loại."
                    : "Xem trước giao diện; không mở hoặc điều khiển game thật.");
            } catch (Exception) {
                Status("Cổng 772 đang được dùng. Đóng IXSATIA khác rồi mở lại để liên kết game.");
            }
        }

        /// <summary>
        /// Parses the trimmed text and checks the inclusive range: "  12 " with 0 to 200 gives 12,
        /// while "201" or "abc" throws InvalidDataException with a message naming the range.
        /// </summary>
        static int Number(TextBox input, int minimum, int maximum) {
            int value;
            if (!int.TryParse(input.Text.Trim(), out value) || value < minimum || value > maximum)
                throw new InvalidDataException("Nhập số từ " + minimum + " đến " + maximum + ".");
            return value;
        }

        /// <summary>
        /// Blank or whitespace means unset and returns -1. Anything else must be 0 to maximum.
        /// </summary>
        static int OptionalNumber(TextBox input, int maximum) {
            return string.IsNullOrWhiteSpace(input.Text) ? -1 : Number(input, 0, maximum);
        }

        void Status(string text) { status.Text = text; }

        /// <summary>
        /// Shows any exception's message as an information box, so a failed button action never
        /// ends the UI thread.
        /// </summary>
        void TryAction(Action action) {
            try {
                action();
            } catch (Exception exception) {
                MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Does nothing once the form is disposed or before its handle exists. BeginInvoke queues
        /// the action, and the exception raised when the handle disappears between the check and
        /// the call is ignored.
        /// </summary>
        void OnUi(Action action) {
            if (IsDisposed || !IsHandleCreated) return;
            try {
                BeginInvoke(action);
            } catch (InvalidOperationException) {
            }
        }

        /// <summary>
        /// Ticks every 250 ms. The first tick only selects tab 0. Each later tick saves the current
        /// tab and then selects the next. On the sixth tick index is 5, equal to TabCount:
        /// Infomation is captured, the marker file written and the form closed. The Dashboard image
        /// is also saved as the plain report png.
        /// </summary>
        void CaptureSmoke() {
            int index = 0;
            Timer timer = new Timer { Interval = 250 };
            timer.Tick += delegate {
                if (index > 0) {
                    string name = new[] { "Dashboard", "ControlGame", "ControlAccountUp", "Tutorial", "Infomation" }[index - 1];
                    using (Bitmap bitmap = new Bitmap(Width, Height)) {
                        DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
                        bitmap.Save(smokeReport + "." + name + ".png");
                        if (index == 1) bitmap.Save(smokeReport + ".png");
                    }
                }
                if (index == tabs.TabCount) {
                    timer.Stop();
                    timer.Dispose();
                    File.WriteAllText(smokeReport + ".ui.txt",
                        "IXSATIA_UI_OK; five tabs captured; 29 auto flags; no game launched; ephemeral loopback only");
                    Close();
                    return;
                }
                tabs.SelectedIndex = index++;
            };
            timer.Start();
        }

        /// <summary>
        /// Accounts without a stored tab open in Game1.
        /// </summary>
        int LaunchTab(Account account) {
            int tab;
            return launchTabs.TryGetValue(account.Id, out tab) ? tab : 1;
        }

        /// <summary>
        /// Format: int32 version 1, int32 count from 0 to 10000, then count pairs of a
        /// length-prefixed string Id and an int32 tab. Pairs with an Id over 128 characters or a
        /// tab outside 1 and 2 are skipped. Any read or Base64 error clears the whole map rather
        /// than keeping part of it.
        /// </summary>
        void LoadLaunchTabs() {
            if (smokeReport != null) return;
            string encoded = GamePreferences().Read(LaunchTabsKey);
            if (string.IsNullOrEmpty(encoded)) return;
            try {
                using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(encoded), false))
                using (BinaryReader reader = new BinaryReader(stream)) {
                    if (reader.ReadInt32() != 1) return;
                    int count = reader.ReadInt32();
                    if (count < 0 || count > 10000) return;
                    for (int i = 0; i < count; i++) {
                        string id = reader.ReadString();
                        int tab = reader.ReadInt32();
                        if (id.Length <= 128 && tab >= 1 && tab <= 2) launchTabs[id] = tab;
                    }
                }
            } catch (Exception) {
                launchTabs.Clear();
            }
        }

        /// <summary>
        /// Writes the whole map in the format LoadLaunchTabs reads, replacing the stored value. For
        /// one account on tab 2: version 1, count 1, its Id, then 2.
        /// </summary>
        void SaveLaunchTab(Account account, int tab) {
            if (smokeReport != null) return;
            launchTabs[account.Id] = tab;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream)) {
                writer.Write(1);
                writer.Write(launchTabs.Count);
                foreach (KeyValuePair<string, int> entry in launchTabs) {
                    writer.Write(entry.Key);
                    writer.Write(entry.Value);
                }
                // Flushes before ToArray so any buffered bytes reach the stream.
                writer.Flush();
                GamePreferences().Write(LaunchTabsKey, Convert.ToBase64String(stream.ToArray()));
            }
        }
    }
}
