using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using KhoChrome;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KhoDriver.Tests
{
    /// <summary>The stand-in kho server and sample machine that tests/run.sh starts, and window helpers.</summary>
    static class Harness
    {
        public static readonly string Server = Environment.GetEnvironmentVariable("KHO_SERVER");
        public static readonly string Token = Environment.GetEnvironmentVariable("KHO_TOKEN");

        public static void Login(string name)
        {
            UserAuth.Clear();
            if (name != null) UserAuth.Login(Server, Token, name, name);
        }

        public static void Pump(Func<bool> done, int seconds = 60)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Opens the upload form as the program does and waits for the machine scan.</summary>
        public static UploadForm OpenUpload(bool hosted)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            UploadForm form = new UploadForm(Server, Token, hosted);
            form.Show();
            Pump(() => Log(form).Contains("Đọc xong."));
            return form;
        }

        public static List<T> All<T>(Control root) where T : Control
        {
            List<T> found = new List<T>();
            foreach (Control child in root.Controls)
            {
                if (child is T) found.Add((T)child);
                found.AddRange(All<T>(child));
            }
            return found;
        }

        public static ThemeButton Button(Control root, string text)
        {
            return All<ThemeButton>(root).Find(b => b.Text == text);
        }

        public static string Log(Control root)
        {
            return All<TextBox>(root).Find(b => b.Multiline).Text;
        }

        public static string Send(Form form)
        {
            Button(form, "Gửi lên Server").PerformClick();
            Pump(() => Log(form).Contains("Xong."));
            return Log(form);
        }

        public static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "kho-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void WriteInf(string folder, string models)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "pkg.inf"),
                "[Version]\nClass=Net\nClassGuid={4d36e972-e325-11ce-bfc1-08002be10318}\nProvider=%Mfg%\nDriverVer=01/02/2024,2.0.0.1\n" +
                "[Manufacturer]\n%Mfg%=Models,NTamd64\n[Models.NTamd64]\n" + models + "\n[Strings]\nMfg=\"Intel\" ; hãng\n; " + Guid.NewGuid() + "\n");
        }
    }
}
