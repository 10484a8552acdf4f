using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using KhoChrome;
using Xunit;

namespace KhoDriver.Tests
{
    public class PackageTests
    {
        [Fact]
        public void ScanListsVendorPackagesByDeviceAndTicksTheOnesWorthCollecting()
        {
            Harness.Login(null);
            using (UploadForm form = Harness.OpenUpload(false))
            {
                CheckedListBox list = Harness.All<CheckedListBox>(form)[0];
                List<DriverPackage> rows = list.Items.Cast<DriverPackage>().ToList();
                Assert.Equal(new[] { "NVIDIA GeForce GTX 1650", "Realtek PCIe GbE Family Controller",
                    "Realtek PCIe GbE Family Controller #2", "Synaptics SMBus TouchPad", "" }, rows.Select(p => p.DeviceName));
                Assert.Equal("oem3.inf", rows[4].PublishedName);
                Assert.StartsWith("cnprint.inf  —  Canon", rows[4].ToString());
                Assert.Equal(new[] { 0, 1, 2 }, list.CheckedIndices.Cast<int>());
                Assert.Contains("Đã ẩn 4 mục", Harness.Log(form));
            }
        }

        [Fact]
        public void SelectionButtonsAndClicksUpdateCountAndSendButton()
        {
            Harness.Login(null);
            using (UploadForm form = Harness.OpenUpload(false))
            {
                Label count = Harness.All<Label>(form).Find(l => l.Text.StartsWith("Đã chọn"));
                ThemeButton send = Harness.Button(form, "Gửi lên Server");

                Harness.Button(form, "Bỏ chọn hết").PerformClick();
                Assert.Equal("Đã chọn: 0", count.Text);
                Assert.False(send.Enabled);
                Assert.True(send.Dimmed);

                Harness.Button(form, "Chọn tất cả").PerformClick();
                Assert.Equal("Đã chọn: 5", count.Text);
                Assert.True(send.Enabled);
                Assert.False(send.Dimmed);

                Harness.Button(form, "Chọn gói nên thu").PerformClick();
                Assert.Equal("Đã chọn: 3", count.Text);

                Harness.All<CheckedListBox>(form)[0].SetItemChecked(4, true);
                Harness.Pump(() => count.Text == "Đã chọn: 4");
            }
        }

        [Fact]
        public void InfFolderGivesOnePackagePerFolderWithAnInf()
        {
            string root = Harness.NewFolder();
            Harness.WriteInf(Path.Combine(root, "lan"), "%Nic%=Nic.ndi,PCI\\VEN_8086&DEV_15B8 ; I219-V");
            Harness.WriteInf(Path.Combine(root, "lan", "generic"), "%Nic%=Nic.ndi,PCI\\CC_0200");
            Directory.CreateDirectory(Path.Combine(root, "readme-only"));
            File.WriteAllText(Path.Combine(root, "readme-only", "readme.txt"), "no inf");

            List<DriverPackage> packages = PackageList.LoadFromInfFolder(root);
            Assert.Equal(2, packages.Count);
            Assert.Equal(Path.Combine(root, "lan"), packages[0].LocalFolder);
            Assert.True(packages[0].IsFromFolder());
            Assert.Equal("pkg.inf", packages[0].OriginalName);
            Assert.Equal("Intel", packages[0].Provider);
            Assert.Equal("{4d36e972-e325-11ce-bfc1-08002be10318}", packages[0].ClassGuid);
            Assert.Equal("01/02/2024 2.0.0.1", packages[0].DriverVersion);
            Assert.True(packages[0].HasSpecificId);
            Assert.True(packages[0].ShouldAutoSelect());
            Assert.False(packages[1].HasSpecificId);
            Assert.False(packages[1].ShouldAutoSelect());

            Assert.Empty(PackageList.LoadFromInfFolder(Path.Combine(root, "readme-only")));
        }

        [Fact]
        public void RulesHideMicrosoftVirtualAndAddOnPackagesAndTickOnlyCollectClasses()
        {
            DriverPackage net = new DriverPackage { Provider = "Intel", ClassGuid = "{4D36E972-E325-11CE-BFC1-08002BE10318}", HasSpecificId = true };
            Assert.True(net.ShouldAutoSelect());
            Assert.False(new DriverPackage { Provider = "Microsoft", ClassGuid = net.ClassGuid, HasSpecificId = true }.ShouldListForCollect());
            Assert.False(new DriverPackage { Provider = "Oracle Corporation", DeviceName = "VirtualBox Host-Only Ethernet Adapter" }.ShouldListForCollect());
            Assert.False(new DriverPackage { Provider = "Intel", ClassGuid = "{e2f84ce7-8efa-411c-aa69-97454ca4cb57}" }.ShouldListForCollect());
            Assert.False(new DriverPackage { Provider = "Logitech", ClassGuid = "{745a17a0-74d3-11d0-b6fe-00a0c90f57da}", HasSpecificId = true }.ShouldAutoSelect());
        }
    }
}
