using System;
using System.IO;
using System.Windows.Forms;
using KhoChrome;
using Xunit;

namespace KhoDriver.Tests
{
    public class SessionTests
    {
        static readonly string SessionFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KhoDriver", "user-session.json");

        [Fact]
        public void MainScreenLogsInAsGuestThenRestoresTheSavedVipSession()
        {
            Harness.Login(null);
            using (new MainForm(Harness.Server, Harness.Token)) { }
            Assert.True(UserAuth.Current.IsGuest);
            Assert.False(UserAuth.Current.SessionToken.StartsWith("local-guest-"));

            Harness.Login("vip");
            UserAuth.Current = null;
            using (new MainForm(Harness.Server, Harness.Token)) { }
            Assert.True(UserAuth.Current.IsVip);
        }

        [Fact]
        public void SessionTheServerRefusesOrCannotReachFallsBackToGuest()
        {
            Harness.Login("pro");
            File.WriteAllText(SessionFile, File.ReadAllText(SessionFile).Replace(UserAuth.Current.SessionToken, new string('a', 48)));
            UserAuth.Current = null;
            UserAuth.BootstrapSession(Harness.Server, Harness.Token);
            Assert.True(UserAuth.Current.IsGuest);
            Assert.False(UserAuth.TryRestoreLocal("http://127.0.0.1:9"));

            UserAuth.Clear();
            UserAuth.BootstrapSession("http://127.0.0.1:9", Harness.Token);
            Assert.StartsWith("local-guest-", UserAuth.Current.SessionToken);
        }

        [Fact]
        public void ChipMenuLeavesVipForGuest()
        {
            Harness.Login("vip");
            using (MainForm main = new MainForm(Harness.Server, Harness.Token))
            {
                main.Show();
                ModeChip chip = Harness.All<ModeChip>(main)[0];
                Assert.Equal("VIP", Harness.Field(chip, "title"));
                typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(chip, new object[] { EventArgs.Empty });
                ToolStripItem exit = ((ContextMenuStrip)Harness.Field(chip, "menu")).Items[0];
                Assert.Equal("Thoát VIP → Khách", exit.Text);
                exit.PerformClick();
                Assert.True(UserAuth.Current.IsGuest);
                Assert.Equal("Khách", Harness.Field(chip, "title"));
            }
        }

        [Fact]
        public void LoginDialogShowsErrorsAndSavesTheVipSession()
        {
            Harness.Login(null);
            using (LoginForm form = new LoginForm(Harness.Server, Harness.Token, true))
            {
                form.Show();
                TextBox user = Harness.All<TextBox>(form)[0];
                TextBox password = Harness.All<TextBox>(form)[1];
                Label message = Harness.All<Label>(form).Find(l => l.ForeColor.R == 185);
                ThemeButton login = Harness.Button(form, "Đăng nhập");

                login.PerformClick();
                Assert.Equal("Hãy nhập tên đăng nhập.", message.Text);

                user.Text = "vip";
                password.Text = "sai";
                login.PerformClick();
                Assert.StartsWith("Sai tên đăng nhập hoặc mật khẩu", message.Text);
                Assert.Null(UserAuth.Current);
                Assert.NotEqual(DialogResult.OK, form.DialogResult);

                password.Text = "vip";
                login.PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            UserAuth.Current = null;
            Assert.True(UserAuth.TryRestoreLocal(Harness.Server));
            Assert.True(UserAuth.Current.IsVip);
        }
    }
}
