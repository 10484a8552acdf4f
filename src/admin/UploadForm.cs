/*
 * Lists driver packages from two sources: the drivers installed on this machine, read on a
 * background worker, or a chosen folder of INF files. It lets the user tick which packages to send
 * and uploads the ticked ones to a server on a second background worker. The shared model is
 * allPackages, and each DriverPackage's Selected flag is the truth: ShowPackages rebuilds the
 * CheckedListBox from those flags, and OnItemCheck writes clicks back to them. SetBusy locks the
 * controls while a worker runs; leaving busy calls UpdateCount, which decides whether sending is
 * allowed. Sending needs a VIP session, removes duplicate ticks, then hands server, token and list
 * to Uploader.SendAll, which can be cancelled through the stop flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace KhoChrome
{
    /// <summary>Desktop tool: install list → upload to VIP server private storage.</summary>
    public sealed class UploadForm : Form
    {
        /// <summary>
        /// Fallback server address used by CurrentServer and SavedServer; a null argument is stored
        /// as an empty string, so later code never checks it for null.
        /// </summary>
        readonly string _defaultServer;
        /// <summary>
        /// ResolveToken uses this token only if it is at least 16 characters long and does not
        /// contain the "CUA_MAY" marker; otherwise it looks in token files.
        /// </summary>
        readonly string _machineToken;
        /// <summary>
        /// When true, the server box and login button are never built, so serverBox and loginButton
        /// stay null and every use of them checks for null first.
        /// </summary>
        readonly bool _hostedFromMain;

        /// <summary>
        /// Vendor re-applies each package's ShouldAutoSelect result, None clears every tick, and
        /// All sets every tick.
        /// </summary>
        enum CheckMode { Vendor, None, All }

        readonly TextBox serverBox;
        readonly Label hint;
        readonly Label countLabel;
        readonly Label authLabel;
        readonly CheckedListBox listBox;
        readonly TextBox logBox;
        readonly ThemeButton vendorButton;
        readonly ThemeButton noneButton;
        readonly ThemeButton allButton;
        readonly ThemeButton loginButton;
        readonly ThemeButton sendButton;
        readonly ThemeButton folderButton;
        readonly ThemeButton rescanButton;
        readonly Label listCaption;
        readonly BackgroundWorker loadWorker;
        readonly BackgroundWorker sendWorker;
        /// <summary>
        /// The only list of packages the form knows; the list box holds the same objects, so a tick
        /// in the box and Selected here refer to one object.
        /// </summary>
        readonly List<DriverPackage> allPackages = new List<DriverPackage>();
        /// <summary>
        /// Last folder successfully loaded by OnPickInfFolder, used to reopen the picker there;
        /// empty when the list came from a machine scan.
        /// </summary>
        string folderRoot = "";
        /// <summary>
        /// Chooses which hint text UpdateCount shows; true only after a non-empty INF folder load.
        /// </summary>
        bool listFromFolder;
        /// <summary>
        /// Written on the UI thread when the form closes and read on the send worker's thread
        /// through the cancel callback, hence volatile.
        /// </summary>
        volatile bool stop;

        public UploadForm(string defaultServer, string machineToken) : this(defaultServer, machineToken, false)
        {
        }

        /// <summary>
        /// Builds the layout top to bottom; shellRow counts the rows used so far, so each card
        /// lands in the next row whether or not the server row exists.
        /// </summary>
        public UploadForm(string defaultServer, string machineToken, bool hostedFromMain)
        {
            _defaultServer = defaultServer ?? "";
            _machineToken = machineToken ?? "";
            _hostedFromMain = hostedFromMain;
            Text = "Driver Thiên Hà · Thu thập gói lên kho";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            ClientSize = new Size(1180, 720);
            MinimumSize = Size;
            MaximumSize = Size;
            UiTheme.ApplyForm(this);

            var shell = new TableLayoutPanel();
            shell.Dock = DockStyle.Fill;
            shell.BackColor = UiTheme.Bg;
            shell.ColumnCount = 1;
            shell.Padding = new Padding(20, 14, 20, 14);
            // Standalone mode adds an 88 px server row above the four shared rows (actions 56,
            // list filling the rest, status 40, log 132), so the row styles line up with the cards
            // in the order they are added.
            shell.RowCount = _hostedFromMain ? 4 : 5;
            int shellRow = 0;
            if (!_hostedFromMain)
            {
                shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 88f));
            }
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 132f));
            Controls.Add(shell);

            // ——— thanh trạng thái (card) ———
            hint = new Label();
            hint.Text = "Đang liệt kê gói driver đã cài trên máy…";
            hint.BackColor = UiTheme.Panel;
            hint.ForeColor = UiTheme.BrandDeep;
            hint.AutoEllipsis = true;
            hint.Dock = DockStyle.Fill;
            hint.TextAlign = ContentAlignment.MiddleLeft;
            hint.Padding = new Padding(4, 0, 8, 0);
            hint.Font = new Font("Segoe UI", 9.25f);

            countLabel = new Label();
            countLabel.Text = "Đã chọn: 0";
            countLabel.BackColor = UiTheme.Panel;
            countLabel.ForeColor = UiTheme.Ink;
            countLabel.Dock = DockStyle.Fill;
            countLabel.TextAlign = ContentAlignment.MiddleRight;
            countLabel.Font = new Font("Segoe UI Semibold", 9.5f);
            countLabel.Padding = new Padding(8, 0, 8, 0);

            authLabel = new Label();
            authLabel.Text = "";
            authLabel.BackColor = UiTheme.Panel;
            authLabel.ForeColor = UiTheme.BrandDeep;
            authLabel.Dock = DockStyle.Fill;
            authLabel.TextAlign = ContentAlignment.MiddleRight;
            authLabel.Font = new Font("Segoe UI Semibold", 9.25f);
            authLabel.AutoEllipsis = true;
            authLabel.Padding = new Padding(8, 0, 4, 0);

            // Readonly fields may only be set in the constructor; in hosted mode they are left
            // null here and never assigned later.
            if (_hostedFromMain)
            {
                serverBox = null;
                loginButton = null;
            }

            if (!_hostedFromMain)
            {
                var serverCard = new DoubleBufferedPanel();
                serverCard.Dock = DockStyle.Fill;
                serverCard.BackColor = UiTheme.Bg;
                serverCard.Margin = new Padding(0, 0, 0, 10);
                serverCard.Paint += (s,e) => UiTheme.PaintElevated(e.Graphics, serverCard.ClientRectangle, UiTheme.Bg, 10);
                shell.Controls.Add(serverCard, 0, shellRow++);

                UiTheme.MakeCaption(serverCard, "URL máy chủ kho", 14, 10);
                serverBox = new TextBox();
                // Pre-fills the box from the saved server file, or from the fallback chain in
                // SavedServer.
                serverBox.Text = SavedServer();
                UiTheme.MakeField(serverCard, serverBox, 14, 36, 1100, 36, AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            }

            var actionCard = new DoubleBufferedPanel();
            actionCard.Dock = DockStyle.Fill;
            actionCard.BackColor = UiTheme.Bg;
            actionCard.Margin = new Padding(0, 0, 0, 10);
            actionCard.Paint += (s, e) => UiTheme.PaintElevated(e.Graphics, actionCard.ClientRectangle, UiTheme.Bg, 10);
            shell.Controls.Add(actionCard, 0, shellRow++);

            var actionFlow = new FlowLayoutPanel();
            actionFlow.Dock = DockStyle.Fill;
            actionFlow.BackColor = UiTheme.Panel;
            actionFlow.Padding = new Padding(10, 8, 10, 8);
            actionFlow.WrapContents = false;
            actionFlow.FlowDirection = FlowDirection.LeftToRight;
            actionCard.Controls.Add(actionFlow);

            // Buttons appear left to right in the order they are created, because MakeUploadAction
            // adds each one to the flow panel.
            sendButton = MakeUploadAction(actionFlow, 176, "\uE898", "Gửi lên Server", true);
            sendButton.Click += OnSend;

            vendorButton = MakeUploadAction(actionFlow, 176, "\uE73A", "Chọn gói nên thu", false);
            vendorButton.Click += (s,e) => SetChecks(CheckMode.Vendor);

            noneButton = MakeUploadAction(actionFlow, 140, "\uE711", "Bỏ chọn hết", false);
            noneButton.Click += (s,e) => SetChecks(CheckMode.None);

            allButton = MakeUploadAction(actionFlow, 136, "\uE8B3", "Chọn tất cả", false);
            allButton.Click += (s,e) => SetChecks(CheckMode.All);

            folderButton = MakeUploadAction(actionFlow, 176, "\uE8B7", "Nhập thư mục INF", false);
            folderButton.Click += OnPickInfFolder;

            rescanButton = MakeUploadAction(actionFlow, 150, "\uE72C", "Quét máy này", false);
            rescanButton.Click += OnRescanInstalled;

            if (!_hostedFromMain)
            {
                loginButton = MakeUploadAction(actionFlow, 148, "\uE8D7", "Đăng nhập VIP", false);
                loginButton.Click += OnLoginVip;
            }

            // ——— danh sách gói ———
            var listCard = new DoubleBufferedPanel();
            listCard.Dock = DockStyle.Fill;
            listCard.BackColor = UiTheme.Bg;
            listCard.Margin = new Padding(0, 0, 0, 10);
            listCard.Paint += (s,e) => UiTheme.PaintElevated(e.Graphics, listCard.ClientRectangle, UiTheme.Bg, 10);
            shell.Controls.Add(listCard, 0, shellRow++);

            var listLayout = new TableLayoutPanel();
            listLayout.Dock = DockStyle.Fill;
            listLayout.BackColor = UiTheme.Panel;
            listLayout.ColumnCount = 1;
            listLayout.RowCount = 2;
            listLayout.Padding = new Padding(14, 8, 14, 12);
            listLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            listLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            listCard.Controls.Add(listLayout);

            listCaption = new Label();
            listCaption.Text = "Gói driver trên máy";
            listCaption.Dock = DockStyle.Fill;
            listCaption.Font = new Font("Segoe UI Semibold", 9.5f);
            listCaption.ForeColor = UiTheme.Ink;
            listCaption.BackColor = UiTheme.Panel;
            listCaption.TextAlign = ContentAlignment.MiddleLeft;
            listLayout.Controls.Add(listCaption, 0, 0);

            listBox = new CheckedListBox();
            listBox.CheckOnClick = true;
            listBox.Dock = DockStyle.Fill;
            listBox.HorizontalScrollbar = true;
            listBox.Margin = new Padding(0);
            UiTheme.StyleList(listBox);
            // Connected here and temporarily removed by ShowPackages while it refills the list.
            listBox.ItemCheck += OnItemCheck;
            listLayout.Controls.Add(listBox, 0, 1);

            // ——— thống kê ———
            var statusCard = new DoubleBufferedPanel();
            statusCard.Dock = DockStyle.Fill;
            statusCard.BackColor = UiTheme.Bg;
            statusCard.Margin = new Padding(0, 0, 0, 10);
            statusCard.Paint += (s,e) => UiTheme.PaintElevated(e.Graphics, statusCard.ClientRectangle, UiTheme.Bg, 8);
            shell.Controls.Add(statusCard, 0, shellRow++);

            var statusLayout = new TableLayoutPanel();
            statusLayout.Dock = DockStyle.Fill;
            statusLayout.BackColor = UiTheme.Panel;
            statusLayout.ColumnCount = 3;
            statusLayout.RowCount = 1;
            statusLayout.Padding = new Padding(12, 0, 12, 0);
            statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            statusCard.Controls.Add(statusLayout);
            statusLayout.Controls.Add(hint, 0, 0);
            statusLayout.Controls.Add(countLabel, 1, 0);
            statusLayout.Controls.Add(authLabel, 2, 0);

            // ——— nhật ký ———
            var logCard = new DoubleBufferedPanel();
            logCard.Dock = DockStyle.Fill;
            logCard.BackColor = UiTheme.Bg;
            logCard.Margin = new Padding(0);
            logCard.Paint += (s,e) => UiTheme.PaintElevated(e.Graphics, logCard.ClientRectangle, UiTheme.Bg, 10);
            // The log card takes the final row, so shellRow is not advanced after it.
            shell.Controls.Add(logCard, 0, shellRow);

            var logLayout = new TableLayoutPanel();
            logLayout.Dock = DockStyle.Fill;
            logLayout.BackColor = UiTheme.Panel;
            logLayout.ColumnCount = 1;
            logLayout.RowCount = 2;
            logLayout.Padding = new Padding(14, 8, 14, 10);
            logLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            logLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            logCard.Controls.Add(logLayout);

            var logCaption = new Label();
            logCaption.Text = "Nhật ký phiên";
            logCaption.Dock = DockStyle.Fill;
            logCaption.Font = new Font("Segoe UI Semibold", 9f);
            logCaption.ForeColor = UiTheme.Muted;
            logCaption.BackColor = UiTheme.Panel;
            logCaption.TextAlign = ContentAlignment.MiddleLeft;
            logLayout.Controls.Add(logCaption, 0, 0);

            logBox = new TextBox();
            logBox.Dock = DockStyle.Fill;
            logBox.Margin = new Padding(0);
            UiTheme.StyleLog(logBox);
            logLayout.Controls.Add(logBox, 0, 1);

            loadWorker = new BackgroundWorker();
            loadWorker.WorkerReportsProgress = true;
            loadWorker.DoWork += OnLoadPackages;
            // ProgressChanged runs on the UI thread, so worker messages can be written to the log
            // box here.
            loadWorker.ProgressChanged += (s, e) => Log((string)e.UserState);
            loadWorker.RunWorkerCompleted += OnPackagesLoaded;

            sendWorker = new BackgroundWorker();
            sendWorker.WorkerReportsProgress = true;
            sendWorker.DoWork += OnSendPackages;
            sendWorker.ProgressChanged += (s, e) => Log((string)e.UserState);
            // Any exception thrown inside Uploader.SendAll arrives here as e.Error and is logged;
            // SetBusy(false) then re-enables the controls and recounts the ticks.
            sendWorker.RunWorkerCompleted += (s, e) =>
            {
                if (e.Error != null)
                {
                    Log(e.Error.Message);
                }
                SetBusy(false);
            };

            // Only raises the cancel flag; the send worker keeps running until Uploader.SendAll
            // checks the callback.
            FormClosing += (s, e) => { stop = true; };

            // The first scan starts when the window is shown, with the controls locked until
            // OnPackagesLoaded calls SetBusy(false); a saved local login is restored only in
            // standalone mode.
            Shown += (s,e) =>
            {
                string server = CurrentServer();
                if (!_hostedFromMain)
                {
                    UserAuth.TryRestoreLocal(server);
                }
                RefreshAuthHint();
                SetBusy(true);
                sendButton.Enabled = false;
                Log("Đang đọc phần cứng. Chỉ hiện gói hãng đáng thu (ẩn Microsoft / VPN / máy ảo).");
                Log("Hoặc bấm «Nhập thư mục INF» để chọn folder có sẵn file .inf rồi gửi lên kho.");
                if (_hostedFromMain)
                {
                    Log("Máy chủ: " + server + " · phiên VIP từ màn hình chính.");
                }
                else
                {
                    Log("Gửi lên kho cần tài khoản VIP — bấm «Đăng nhập VIP» trước khi gửi.");
                }
                loadWorker.RunWorkerAsync();
            };
        }

        /// <summary>
        /// Creates one 36 px high toolbar button with an 8 px gap on its right, styled as the
        /// filled primary action or as a ghost button, and adds it to the parent.
        /// </summary>
        static ThemeButton MakeUploadAction(Control parent, int width, string glyph, string text, bool primary)
        {
            var btn = new ThemeButton();
            btn.Size = new Size(width, 36);
            btn.Margin = new Padding(0, 0, 8, 0);
            if (primary) UiTheme.StylePrimary(btn, glyph, text);
            else UiTheme.StyleGhost(btn, glyph, text);
            parent.Controls.Add(btn);
            return btn;
        }

        /// <summary>
        /// Order of precedence: the text in the server box, then the constructor's default, then
        /// SavedServer. Trailing slashes are removed, so a box containing "  abc//  " yields "abc",
        /// and a blank box falls through to the default.
        /// </summary>
        string CurrentServer()
        {
            if (serverBox != null)
            {
                string fromBox = (serverBox.Text ?? "").Trim().TrimEnd('/');
                if (fromBox.Length > 0) return fromBox;
            }
            if (!string.IsNullOrEmpty(_defaultServer))
            {
                return _defaultServer.Trim().TrimEnd('/');
            }
            return SavedServer();
        }

        /// <summary>
        /// Ignored while either worker runs. The folder is scanned synchronously on the UI thread,
        /// so the window does not respond until PackageList.LoadFromInfFolder returns.
        /// </summary>
        void OnPickInfFolder(object sender, EventArgs e)
        {
            if (loadWorker.IsBusy || sendWorker.IsBusy)
            {
                return;
            }
            using (var d = new FolderBrowserDialog())
            {
                d.Description = "Chọn thư mục chứa gói driver (.inf). Mỗi thư mục con có INF = một gói.";
                d.ShowNewFolderButton = false;
                // Reopens the picker at the last loaded folder if that folder still exists.
                if (!string.IsNullOrEmpty(folderRoot) && Directory.Exists(folderRoot))
                {
                    d.SelectedPath = folderRoot;
                }
                if (d.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                string root = d.SelectedPath;
                try
                {
                    SetBusy(true);
                    Log("Đang quét thư mục INF: " + root);
                    List<DriverPackage> packages = PackageList.LoadFromInfFolder(root);
                    // An empty result leaves the previous list, folderRoot and listFromFolder
                    // untouched; only the busy state is reset.
                    if (packages.Count == 0)
                    {
                        MessageBox.Show(this,
                            "Không thấy file .inf hợp lệ.\nHãy để mỗi bộ driver trong một thư mục con (có .inf + file kèm).",
                            "Thư mục INF", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        SetBusy(false);
                        return;
                    }
                    // The list is replaced only after a non-empty scan, and every folder package
                    // starts ticked.
                    folderRoot = root;
                    listFromFolder = true;
                    allPackages.Clear();
                    foreach (DriverPackage p in packages)
                    {
                        p.Selected = true;
                        allPackages.Add(p);
                    }
                    listCaption.Text = "Gói từ thư mục INF";
                    ShowPackages();
                    Log("Tìm thấy " + packages.Count + " gói INF trong thư mục. Đã tick hết — chọn bớt nếu cần rồi bấm Gửi.");
                    SetBusy(false);
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                    SetBusy(false);
                }
            }
        }

        /// <summary>
        /// Clears the list and redraws the empty box at once, then starts loadWorker;
        /// OnPackagesLoaded fills the list again and unlocks the controls.
        /// </summary>
        void OnRescanInstalled(object sender, EventArgs e)
        {
            if (loadWorker.IsBusy || sendWorker.IsBusy)
            {
                return;
            }
            listFromFolder = false;
            folderRoot = "";
            listCaption.Text = "Gói driver trên máy";
            allPackages.Clear();
            ShowPackages();
            SetBusy(true);
            sendButton.Enabled = false;
            Log("Đang quét lại driver đã cài trên máy…");
            loadWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Requires a non-empty server and a resolvable token before opening LoginForm. A
        /// successful dialog is still rejected unless the resulting session is VIP, in which case
        /// only the status label is refreshed.
        /// </summary>
        void OnLoginVip(object sender, EventArgs e)
        {
            string server = CurrentServer();
            if (server.Length == 0)
            {
                MessageBox.Show(this, "Hãy nhập URL máy chủ kho trước.", "Đăng nhập VIP",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string tok = ResolveToken();
            if (string.IsNullOrEmpty(tok))
            {
                MessageBox.Show(this, "Chưa có mã kết nối máy chủ.", "Đăng nhập VIP",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (var login = new LoginForm(server, tok, true))
            {
                if (login.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
            }
            if (UserAuth.Current == null || !UserAuth.Current.IsVip)
            {
                MessageBox.Show(this,
                    "Cần tài khoản VIP (không phải Khách/Pro) để gửi gói lên kho.",
                    "Đăng nhập VIP",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshAuthHint();
                return;
            }
            RefreshAuthHint();
            Log("Đã đăng nhập VIP: " + UserAuth.Current.Username + " — có thể gửi gói lên kho.");
        }

        /// <summary>
        /// Checks run in order: a VIP session comes first, then an elevated non-VIP session, then
        /// hosted mode, then the plain not-logged-in text.
        /// </summary>
        string AuthStatusText()
        {
            if (UserAuth.Current != null && UserAuth.Current.IsVip)
            {
                return "VIP · " + UserAuth.Current.Username + " · sẵn sàng gửi";
            }
            if (UserAuth.Current != null && UserAuth.Current.IsElevated)
            {
                return "PRO · " + UserAuth.Current.Username + " · cần VIP để gửi";
            }
            if (_hostedFromMain)
            {
                return "Cần VIP trên màn hình chính";
            }
            return "Chưa đăng nhập VIP";
        }

        /// <summary>
        /// Any non-VIP state is shown in a fixed warning color instead of the brand color. The
        /// login button's caption shows the VIP username when there is one; in hosted mode there is
        /// no button to update.
        /// </summary>
        void RefreshAuthHint()
        {
            bool isVip = UserAuth.Current != null && UserAuth.Current.IsVip;
            authLabel.Text = AuthStatusText();
            authLabel.ForeColor = isVip ? UiTheme.BrandDeep : Color.FromArgb(180, 100, 10);
            if (loginButton != null)
            {
                if (isVip)
                {
                    UiTheme.StyleGhost(loginButton, "\uE8D7",
                        "VIP · " + UserAuth.Current.Username);
                }
                else
                {
                    UiTheme.StyleGhost(loginButton, "\uE8D7", "Đăng nhập VIP");
                }
            }
        }

        /// <summary>
        /// The fast path needs a VIP session whose session token is non-empty and does not start
        /// with "local-guest-". Otherwise, hosted mode only explains where to log in and returns
        /// false. Standalone mode opens LoginForm and then checks IsVip alone, without repeating
        /// the token test.
        /// </summary>
        bool EnsureVipBeforeSend()
        {
            if (UserAuth.Current != null && UserAuth.Current.IsVip &&
                !string.IsNullOrEmpty(UserAuth.Current.SessionToken) &&
                !UserAuth.Current.SessionToken.StartsWith("local-guest-", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (_hostedFromMain)
            {
                MessageBox.Show(this,
                    "Phiên VIP đã hết hoặc chưa đăng nhập.\nHãy đóng cửa sổ này và đăng nhập VIP trên màn hình chính.",
                    "Gửi lên kho", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            string server = CurrentServer();
            string tok = ResolveToken();
            using (var login = new LoginForm(server, tok, true))
            {
                if (login.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }
            }
            bool vip = UserAuth.Current != null && UserAuth.Current.IsVip;
            if (!vip)
            {
                MessageBox.Show(this,
                    "Cần tài khoản VIP để gửi gói lên kho.",
                    "Gửi lên kho", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshAuthHint();
                return false;
            }
            RefreshAuthHint();
            return true;
        }

        /// <summary>
        /// Runs on loadWorker's thread, so it touches no controls and sends messages only through
        /// ReportProgress. It reads the map of INF files in use, loads the package rows, binds
        /// hardware names to them, drops rows that fail ShouldListForCollect while counting them,
        /// and sorts the rest. The list is passed on as e.Result.
        /// </summary>
        void OnLoadPackages(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            worker.ReportProgress(0, "Đang đọc tên phần cứng như Windows (Device Manager)...");
            Dictionary<string, List<string>> hardware = PackageList.LoadUsedInfDevices();
            worker.ReportProgress(0, "Đang lọc gói nên thu vào kho (" + hardware.Count + " INF đang dùng)...");
            List<DriverPackage> rows = PackageList.Load();
            List<DriverPackage> bound = PackageList.BindHardwareRows(rows, hardware);
            var packages = new List<DriverPackage>();
            int hidden = 0;
            foreach (DriverPackage p in bound)
            {
                if (!p.ShouldListForCollect())
                {
                    hidden++;
                    continue;
                }
                packages.Add(p);
            }
            packages.Sort(ComparePackages);
            worker.ReportProgress(0, "Đã ẩn " + hidden + " mục Microsoft / ảo / không đáng thu.");
            e.Result = packages;
        }

        /// <summary>
        /// Lower ranks sort first: 0 means auto-selected, 1 means not Microsoft and having a
        /// specific ID, 2 means any other non-Microsoft package, and 3 means Microsoft.
        /// </summary>
        static int SendRank(DriverPackage package)
        {
            if (package.ShouldAutoSelect())
            {
                return 0;
            }
            if (!package.BelongsToMicrosoft() && package.HasSpecificId)
            {
                return 1;
            }
            if (!package.BelongsToMicrosoft())
            {
                return 2;
            }
            return 3;
        }

        /// <summary>
        /// Ties on rank are broken by device name, ignoring case and treating null as empty, and
        /// then by ToString. For example, rank 2 against rank 0 gives 2, so the second package
        /// sorts first.
        /// </summary>
        static int ComparePackages(DriverPackage a, DriverPackage b)
        {
            int rank = SendRank(a) - SendRank(b);
            if (rank != 0)
            {
                return rank;
            }
            string na = a.DeviceName ?? "";
            string nb = b.DeviceName ?? "";
            int cmp = string.Compare(na, nb, StringComparison.CurrentCultureIgnoreCase);
            if (cmp != 0)
            {
                return cmp;
            }
            return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Runs on the UI thread after OnLoadPackages. On error the list is left as it was (empty
        /// after a rescan) and sending stays disabled.
        /// </summary>
        void OnPackagesLoaded(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Log(e.Error.Message);
                SetBusy(false);
                sendButton.Enabled = false;
                return;
            }
            var packages = (List<DriverPackage>)e.Result;
            allPackages.Clear();
            int preselected = 0;
            foreach (DriverPackage package in packages)
            {
                package.Selected = package.ShouldAutoSelect();
                if (package.Selected) preselected++;
                allPackages.Add(package);
            }
            // ShowPackages counts while listFromFolder may still be true from a folder load;
            // SetBusy(false) below calls UpdateCount again after the flag and caption are reset.
            ShowPackages();
            listFromFolder = false;
            listCaption.Text = "Gói driver trên máy";
            Log("Đọc xong. Hiện " + allPackages.Count + " gói nên xem để thu vào kho (tên như Device Manager).");
            Log("Đã tick sẵn " + preselected + " gói: hãng + HWID cụ thể + mạng/VGA/âm thanh/chipset…");
            Log("Chưa tick: chưa có HWID cụ thể. Đã ẩn: Microsoft, VPN, VMware và gói phần mềm phụ.");
            SetBusy(false);
        }

        /// <summary>
        /// The handler is disconnected while items are added with their stored check state, so
        /// refilling the box cannot run OnItemCheck and change Selected.
        /// </summary>
        void ShowPackages()
        {
            listBox.ItemCheck -= OnItemCheck;
            listBox.Items.Clear();
            foreach (DriverPackage package in allPackages)
            {
                listBox.Items.Add(package, package.Selected);
            }
            listBox.ItemCheck += OnItemCheck;
            UpdateCount();
        }

        /// <summary>
        /// ItemCheck fires before the box applies the new state, so the model is set from
        /// e.NewValue. The recount is queued with BeginInvoke so it runs after the event has
        /// finished.
        /// </summary>
        void OnItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Ignores indexes outside the current item range.
            if (e.Index < 0 || e.Index >= listBox.Items.Count)
            {
                return;
            }
            var package = (DriverPackage)listBox.Items[e.Index];
            package.Selected = e.NewValue == CheckState.Checked;
            BeginInvoke(new Action(UpdateCount));
        }

        /// <summary>
        /// Changes only the model, then rebuilds the box so the ticks match it.
        /// </summary>
        void SetChecks(CheckMode mode)
        {
            foreach (DriverPackage package in allPackages)
            {
                if (mode == CheckMode.All)
                {
                    package.Selected = true;
                }
                else if (mode == CheckMode.None)
                {
                    package.Selected = false;
                }
                else
                {
                    package.Selected = package.ShouldAutoSelect();
                }
            }
            ShowPackages();
        }

        /// <summary>
        /// Every package counts as either having a specific ID or being generic, so the two numbers
        /// add up to the total. For example, 5 packages with 3 specific IDs and 2 ticked show "2"
        /// as the count and 5, 3 and 2 in the hint.
        /// </summary>
        void UpdateCount()
        {
            if (countLabel == null)
            {
                return;
            }
            int checkedCount = 0;
            int withId = 0;
            int generic = 0;
            foreach (DriverPackage package in allPackages)
            {
                if (package.HasSpecificId)
                {
                    withId++;
                }
                else
                {
                    generic++;
                }
                if (package.Selected)
                {
                    checkedCount++;
                }
            }
            countLabel.Text = "Đã chọn: " + checkedCount;
            if (listFromFolder)
            {
                if (allPackages.Count > 0)
                {
                    hint.Text = "Thư mục INF · " + allPackages.Count + " gói · HWID cụ thể: " + withId +
                                ", chưa có: " + generic;
                }
                else
                {
                    hint.Text = "Thư mục INF chưa có gói — chọn lại folder hoặc quét máy.";
                }
            }
            else if (allPackages.Count > 0)
            {
                hint.Text = "Kho thu thập: " + allPackages.Count + " gói · HWID cụ thể: " + withId +
                            ", chưa có: " + generic;
            }
            else
            {
                hint.Text = "Không có gói hãng đủ điều kiện thu thập trên máy này.";
            }
            hint.ForeColor = UiTheme.BrandDeep;
            RefreshAuthHint();
            // Send is allowed only when at least one package is ticked and the list is enabled; a
            // disabled list means a worker is running.
            bool can = checkedCount > 0;
            sendButton.Enabled = can && listBox.Enabled;
            UiTheme.SetPrimaryState(sendButton, "\uE898", "Gửi lên Server", can);
        }

        /// <summary>
        /// Locks or unlocks every input. Unlocking does not enable Send directly but lets
        /// UpdateCount decide from the current ticks.
        /// </summary>
        void SetBusy(bool busy)
        {
            bool en = !busy;
            if (serverBox != null) serverBox.Enabled = en;
            listBox.Enabled = en;
            vendorButton.Enabled = en;
            noneButton.Enabled = en;
            allButton.Enabled = en;
            if (loginButton != null) loginButton.Enabled = en;
            folderButton.Enabled = en;
            rescanButton.Enabled = en;
            if (!en)
            {
                sendButton.Enabled = false;
                UiTheme.SetPrimaryState(sendButton, "\uE898", "Gửi lên Server", false);
            }
            else
            {
                UpdateCount();
            }
        }

        /// <summary>
        /// Reads the server last saved by OnSend from the KhoDriver folder under roaming AppData.
        /// Read errors and an empty file are ignored; the fallbacks are the constructor default,
        /// then a built-in address.
        /// </summary>
        string SavedServer()
        {
            try
            {
                string file = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "KhoDriver", "may-chu.txt");
                if (File.Exists(file))
                {
                    string s = File.ReadAllText(file).Trim();
                    if (s.Length > 0) return s;
                }
            }
            catch
            {
            }
            if (!string.IsNullOrEmpty(_defaultServer))
            {
                return _defaultServer.Trim().TrimEnd('/');
            }
            return "http://driver-store.example/driver";
        }

        /// <summary>
        /// Steps run in order: a server must exist, a VIP session is enforced, the server is saved
        /// in standalone mode only, and the ticked packages are copied into a new list before the
        /// worker starts.
        /// </summary>
        void OnSend(object sender, EventArgs e)
        {
            string server = CurrentServer();
            if (server.Length == 0)
            {
                Log("Chưa có URL máy chủ kho.");
                return;
            }
            if (!EnsureVipBeforeSend())
            {
                Log("Chưa đăng nhập VIP — hủy gửi.");
                return;
            }
            if (!_hostedFromMain)
            {
                // Saving the server is best effort, and a failed write does not stop the upload.
                try
                {
                    string dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "KhoDriver");
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "may-chu.txt"), server);
                }
                catch
                {
                }
            }
            var selected = new List<DriverPackage>();
            // Duplicates are found by a key that ignores case: folder packages use "folder|" plus
            // their local folder, and others use their published name. Ticked rows for "A.inf" and
            // "a.inf" send only the first. A package with an empty key is never treated as a
            // duplicate.
            var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (DriverPackage package in allPackages)
            {
                if (!package.Selected)
                {
                    continue;
                }
                string key = package.IsFromFolder()
                    ? "folder|" + (package.LocalFolder ?? "")
                    : (package.PublishedName ?? "");
                if (key.Length > 0 && seen.ContainsKey(key))
                {
                    continue;
                }
                if (key.Length > 0)
                {
                    seen[key] = true;
                }
                selected.Add(package);
            }
            // Also reached when nothing is ticked, though UpdateCount normally keeps Send disabled
            // in that case.
            if (selected.Count == 0)
            {
                Log("Hãy chọn ít nhất một gói để gửi lên kho.");
                return;
            }
            SetBusy(true);
            logBox.Clear();
            // Cleared so that a flag left from an earlier close request cannot cancel this run.
            stop = false;
            Log("Phiên VIP: " + (UserAuth.Current != null ? UserAuth.Current.Username : "?"));
            // The worker gets a copy of the ticked packages, so ticking changes during the upload
            // do not affect it.
            sendWorker.RunWorkerAsync(new object[] { server, selected });
        }

        /// <summary>
        /// Runs on sendWorker's thread. The token is resolved here, so the token files are read off
        /// the UI thread. Each log line from the uploader goes through ReportProgress to the UI
        /// thread, and the cancel callback reads the stop flag.
        /// </summary>
        void OnSendPackages(object sender, DoWorkEventArgs e)
        {
            var source = (BackgroundWorker)sender;
            object[] args = (object[])e.Argument;
            Uploader.SendAll(
                (string)args[0],
                ResolveToken(),
                (List<DriverPackage>)args[1],
                delegate(string line) { source.ReportProgress(0, line); },
                delegate { return stop; });
        }

        /// <summary>
        /// Takes the first usable token. The constructor token is tried first, then four files in
        /// order: storage and the app folder, the parent's storage, and the KhoDriver folder under
        /// AppData. A candidate must be at least 16 characters and not contain "CUA_MAY", so a
        /// 10-character file is skipped. Unreadable files are skipped, and the result is "" when
        /// nothing passes.
        /// </summary>
        string ResolveToken()
        {
            if (!string.IsNullOrEmpty(_machineToken) && _machineToken.Length >= 16 &&
                _machineToken.IndexOf("CUA_MAY", StringComparison.Ordinal) < 0)
            {
                return _machineToken;
            }
            string[] paths =
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "token.txt"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "token.txt"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "storage", "token.txt"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KhoDriver", "token.txt")
            };
            foreach (string path in paths)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    string line = File.ReadAllText(path).Trim();
                    if (line.Length >= 16 && line.IndexOf("CUA_MAY", StringComparison.Ordinal) < 0)
                    {
                        return line;
                    }
                }
                catch
                {
                }
            }
            return "";
        }

        /// <summary>
        /// Does nothing once the log box is disposed. Otherwise it appends a line and moves the
        /// caret to the end so the newest line stays in view.
        /// </summary>
        void Log(string line)
        {
            if (logBox.IsDisposed)
            {
                return;
            }
            logBox.AppendText(line + Environment.NewLine);
            logBox.SelectionStart = logBox.TextLength;
            logBox.ScrollToCaret();
        }
    }
}
