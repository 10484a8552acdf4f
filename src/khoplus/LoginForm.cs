/*
 * Shows a modal dialog that sends a username and password to UserAuth.Login, using the server and
 * machine token given to the constructor. On success the dialog closes with DialogResult.OK. Any
 * exception's message is shown in the red label and the dialog stays open for another try. Enter
 * and Esc trigger the login and cancel buttons through AcceptButton and CancelButton.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace KhoChrome
{
    /// <summary>Hộp đăng nhập tài khoản Pro / VIP (người gọi tự kiểm tra quyền).</summary>
    public sealed class LoginForm : Form
    {
        readonly string _server;
        readonly string _machineToken;
        readonly TextBox userBox;
        readonly TextBox passwordBox;
        readonly Label messageLabel;

        public LoginForm(string server, string machineToken, bool vip)
        {
            // A null server or token becomes "", so Login always receives strings.
            _server = server ?? "";
            _machineToken = machineToken ?? "";
            Text = vip ? "Đăng nhập VIP" : "Đăng nhập Pro / VIP";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 300);
            UiTheme.ApplyForm(this);

            var card = new DoubleBufferedPanel();
            card.Bounds = new Rectangle(16, 16, 408, 268);
            card.BackColor = UiTheme.Bg;
            // The card background is redrawn on every paint, and DoubleBufferedPanel keeps that
            // from flickering.
            card.Paint += (s, e) => UiTheme.PaintElevated(e.Graphics, card.ClientRectangle, UiTheme.Bg, 10);
            Controls.Add(card);

            UiTheme.MakeCaption(card, vip ? "Tài khoản VIP — cần để gửi gói lên kho" : "Tài khoản Pro / VIP", 16, 12);
            UiTheme.MakeCaption(card, "Tên đăng nhập", 16, 40);
            userBox = new TextBox();
            UiTheme.MakeField(card, userBox, 16, 62, 376, 34, AnchorStyles.Top | AnchorStyles.Left);
            UiTheme.MakeCaption(card, "Mật khẩu", 16, 104);
            passwordBox = new TextBox();
            passwordBox.UseSystemPasswordChar = true;
            UiTheme.MakeField(card, passwordBox, 16, 126, 376, 34, AnchorStyles.Top | AnchorStyles.Left);

            messageLabel = new Label();
            messageLabel.Bounds = new Rectangle(16, 166, 376, 44);
            messageLabel.ForeColor = Color.FromArgb(185, 28, 28);
            messageLabel.BackColor = UiTheme.Panel;
            card.Controls.Add(messageLabel);

            var loginButton = new ThemeButton();
            loginButton.Bounds = new Rectangle(16, 218, 180, 36);
            UiTheme.StylePrimary(loginButton, "\uE8D7", "Đăng nhập");
            loginButton.Click += OnLogin;
            card.Controls.Add(loginButton);

            var cancelButton = new ThemeButton();
            cancelButton.Bounds = new Rectangle(212, 218, 120, 36);
            UiTheme.StyleGhost(cancelButton, "\uE711", "Hủy");
            // A button with a DialogResult closes the modal dialog by itself, so no click handler
            // is needed.
            cancelButton.DialogResult = DialogResult.Cancel;
            card.Controls.Add(cancelButton);

            AcceptButton = loginButton;
            CancelButton = cancelButton;
        }

        void OnLogin(object sender, EventArgs e)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // Login runs synchronously on the UI thread under a wait cursor, so the dialog
                // does not respond until it returns or throws.
                UserAuth.Login(_server, _machineToken, userBox.Text, passwordBox.Text);
                // Setting DialogResult on a modal form closes it. This line is reached only when
                // Login did not throw.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                messageLabel.Text = ex.Message;
            }
            finally
            {
                // The finally block restores the cursor after both success and failure.
                Cursor = Cursors.Default;
            }
        }
    }
}
