/*
 * Shows the main window: an account chip and a button that opens the upload dialog. The
 * constructor calls UserAuth.BootstrapSession before the first ShowMode, so the chip starts with
 * whatever session that produces. A click on the chip either signs an elevated user out to a guest
 * session or opens LoginForm. After every dialog, ShowMode re-reads UserAuth.Current to redraw the
 * chip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace KhoChrome
{
    /// <summary>Màn hình chính: chip tài khoản (Khách / Pro / VIP) và nút thu thập gói lên kho.</summary>
    public sealed class MainForm : Form
    {
        readonly string _server;
        readonly string _machineToken;
        readonly ModeChip chip;

        public MainForm(string server, string machineToken)
        {
            _server = server ?? "";
            _machineToken = machineToken ?? "";
            Text = "Driver Thiên Hà";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(520, 160);
            UiTheme.ApplyForm(this);

            chip = new ModeChip();
            chip.Location = new Point(20, 20);
            chip.SetTip("Tài khoản trên máy chủ kho");
            chip.AuthClick += OnAuthClick;
            Controls.Add(chip);

            var collectButton = new ThemeButton();
            collectButton.Bounds = new Rectangle(20, 84, 240, 40);
            UiTheme.StylePrimary(collectButton, "\uE898", "Thu thập gói lên kho");
            collectButton.Click += delegate
            {
                using (var upload = new UploadForm(_server, _machineToken, true))
                {
                    upload.ShowDialog(this);
                }
                // The chip is refreshed after the dialog closes, so it matches whatever session
                // UserAuth holds at that point.
                ShowMode();
            };
            Controls.Add(collectButton);

            UserAuth.BootstrapSession(_server, _machineToken);
            ShowMode();
        }

        void OnAuthClick(object sender, EventArgs e)
        {
            // The result of the login dialog is not checked, because ShowMode reads
            // UserAuth.Current either way.
            if (UserAuth.Current != null && UserAuth.Current.IsElevated)
            {
                UserAuth.Clear();
                UserAuth.EnsureGuest(_server, _machineToken);
            }
            else
            {
                using (var login = new LoginForm(_server, _machineToken, false))
                {
                    login.ShowDialog(this);
                }
            }
            ShowMode();
        }

        void ShowMode()
        {
            // When there is no session, an empty UserSession supplies the role, title and name.
            UserSession session = UserAuth.Current ?? new UserSession();
            // VIP is tested before Pro, so a session flagged as both shows "VIP". For example, a
            // session that is neither shows "Khách".
            string title = session.IsVip ? "VIP" : (session.IsPro ? "Pro" : "Khách");
            chip.SetMode(session.Role, title, session.Username);
        }
    }
}
