using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using KhoChrome;
using Xunit;

namespace KhoDriver.Tests
{
    public class SendTests
    {
        static string SendFolder(string root, Action<string> onLine = null)
        {
            StringBuilder log = new StringBuilder();
            Uploader.SendAll(Harness.Server, Harness.Token, PackageList.LoadFromInfFolder(root),
                line => { onLine?.Invoke(line); log.AppendLine(line); }, () => false);
            return log.ToString();
        }

        [Fact]
        public void StandaloneToolSendsTickedPackagesThenFindsThemStored()
        {
            Harness.Login("vip");
            using (UploadForm form = Harness.OpenUpload(false))
            {
                string first = Harness.Send(form);
                Assert.Contains("Kèm 2 linh kiện", first);
                Assert.Contains("Lỗi: 0.", first);
                Assert.Contains("Đã có sẵn: 2 (bỏ qua zip: 2). Lỗi: 0.", Harness.Send(form));
            }
            Assert.Equal(Harness.Server, File.ReadAllText(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KhoDriver", "may-chu.txt")));
        }

        [Fact]
        public void HostedFormSendsWithTheMainScreenVipSession()
        {
            Harness.Login("vip");
            using (UploadForm form = Harness.OpenUpload(true))
            {
                Assert.Single(Harness.All<System.Windows.Forms.TextBox>(form));
                Assert.Null(Harness.Button(form, "Đăng nhập VIP"));
                Assert.Contains("Lỗi: 0.", Harness.Send(form));
            }
        }

        [Fact]
        public void LargeFolderPackageGoesInChunksAndIsStoredNew()
        {
            Harness.Login("vip");
            string root = Harness.NewFolder();
            Harness.WriteInf(root, "%Gpu%=Gpu.inst,PCI\\VEN_1002&DEV_73BF");
            byte[] noise = new byte[17 * 1024 * 1024];
            new Random().NextBytes(noise);
            File.WriteAllBytes(Path.Combine(root, "gpu.bin"), noise);

            // After the first chunk an earlier upload of the same package has got further on the server.
            bool appended = false;
            string log = SendFolder(root, line =>
            {
                if (appended || !line.StartsWith("  Đã gửi ")) return;
                byte[] zip = File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "kho-driver-gui", Path.GetFileName(root) + ".7z"));
                string part = Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("KHO_SERVER_DATA"), "chunks"), "*.part")[0];
                using (FileStream stream = new FileStream(part, FileMode.Append))
                    stream.Write(zip, 8 * 1024 * 1024, zip.Length - 8 * 1024 * 1024 - 1024);
                appended = true;
            });
            Assert.Contains("Gửi theo đoạn", log);
            Assert.Contains("Gói mới: 1.", log);
            Assert.Contains("Đã có sẵn: 1", SendFolder(root));
        }

        [Fact]
        public void SendWithoutVipIsRefusedByTheServer()
        {
            Harness.Login("pro");
            string root = Harness.NewFolder();
            Harness.WriteInf(root, "%Nic%=Nic.ndi,PCI\\VEN_8086&DEV_15B8");
            string log = SendFolder(root);
            Assert.Contains("Cần tài khoản VIP", log);
            Assert.Contains("Lỗi: 1.", log);
        }

        [Fact]
        public void SevenZipKeepsPathsRelativeAndReportsFailure()
        {
            string root = Harness.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "x64"));
            File.WriteAllText(Path.Combine(root, "x64", "a.sys"), "driver");
            string archive = Path.Combine(Harness.NewFolder(), "a.7z");
            List<string> log = new List<string>();
            SevenZipTool.CompressDirectory(root, archive, log.Add);
            string listing = PackageList.Run(SevenZipTool.ResolveExe(), "l -slt \"" + archive + "\"");
            Assert.Contains("Path = x64" + Path.DirectorySeparatorChar + "a.sys", listing);
            Assert.Contains("Method = LZMA2", listing);
            Assert.Single(log);

            Assert.Throws<InvalidOperationException>(() => SevenZipTool.CompressDirectory(Path.Combine(root, "missing"), archive + "2", log.Add));
        }
    }
}
