/*
 * Holds one driver package, read from pnputil's driver-store listing or from an INF folder, and
 * decides whether it is shown and preselected for collection. ShouldListForCollect rejects
 * packages whose Provider contains "Microsoft", whose class GUID is in AddOnClasses, or whose
 * provider, original name, device name or class name contains a HiddenWords entry.
 * ShouldAutoSelect also needs HasSpecificId and a class in CollectClasses. ForDevice clones a
 * package so that one store package can become one row per device.
 */
using System;

namespace KhoChrome
{
    /// <summary>Một gói driver: từ kho driver của máy (pnputil) hoặc từ thư mục INF.</summary>
    public sealed class DriverPackage
    {
        // Lớp thiết bị nên thu trước: mạng, VGA, âm thanh, chipset/hệ thống, Bluetooth, điều khiển lưu trữ.
        static readonly string[] CollectClasses =
        {
            "{4d36e972-e325-11ce-bfc1-08002be10318}", // Net
            "{4d36e968-e325-11ce-bfc1-08002be10318}", // Display
            "{4d36e96c-e325-11ce-bfc1-08002be10318}", // MEDIA
            "{4d36e97d-e325-11ce-bfc1-08002be10318}", // System (chipset)
            "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}", // Bluetooth
            "{4d36e97b-e325-11ce-bfc1-08002be10318}"  // SCSIAdapter
        };

        // Gói phần mềm phụ: SoftwareComponent, Extension.
        static readonly string[] AddOnClasses =
        {
            "{5c4c3332-344d-483c-8739-259e934c9cc8}",
            "{e2f84ce7-8efa-411c-aa69-97454ca4cb57}"
        };

        /// <summary>
        /// These words are matched as case-insensitive substrings anywhere in the combined text, so
        /// a word also excludes any longer name that contains it.
        /// </summary>
        static readonly string[] HiddenWords =
        {
            "vpn", "tap-windows", "wintun", "wireguard",
            "vmware", "virtualbox", "vbox", "hyper-v", "parallels"
        };

        /// <summary>
        /// This is the driver-store name from pnputil. It stays empty for packages read from a
        /// folder, because ReadInf never sets it.
        /// </summary>
        public string PublishedName = "";
        public string OriginalName = "";
        public string Provider = "";
        public string ClassName = "";
        public string ClassGuid = "";
        public string DriverVersion = "";
        public string Signer = "";
        public string DeviceName = "";
        /// <summary>
        /// A non-empty value marks a folder package. IsFromFolder and ToString branch on it.
        /// </summary>
        public string LocalFolder = "";
        public bool Selected;
        /// <summary>
        /// ReadInf sets this to true when a model line carries a VEN/DEV or VID/PID id. ForDevice
        /// sets it to true. BindHardwareRows resets it to false when no device uses the package.
        /// </summary>
        public bool HasSpecificId;

        public bool IsFromFolder()
        {
            return !string.IsNullOrEmpty(LocalFolder);
        }

        public bool BelongsToMicrosoft()
        {
            return (Provider ?? "").IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public bool ShouldListForCollect()
        {
            if (BelongsToMicrosoft() || IsClass(AddOnClasses))
            {
                return false;
            }
            // The fields default to "", and string concatenation treats null as empty, so the
            // substring search never meets null.
            string text = Provider + " " + OriginalName + " " + DeviceName + " " + ClassName;
            foreach (string word in HiddenWords)
            {
                if (text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }
            }
            return true;
        }

        public bool ShouldAutoSelect()
        {
            return HasSpecificId && ShouldListForCollect() && IsClass(CollectClasses);
        }

        bool IsClass(string[] guids)
        {
            // The GUID is trimmed and lower-cased because the arrays hold lower-case braced GUIDs.
            // For example, " {4D36E972-E325-11CE-BFC1-08002BE10318} " matches, but a GUID written
            // without braces does not.
            return Array.IndexOf(guids, (ClassGuid ?? "").Trim().ToLowerInvariant()) >= 0;
        }

        public DriverPackage ForDevice(string deviceName)
        {
            // The shallow copy is enough because every field is a string or a bool. Selected
            // carries over to each copy.
            DriverPackage copy = (DriverPackage)MemberwiseClone();
            copy.DeviceName = deviceName;
            copy.HasSpecificId = true;
            return copy;
        }

        public override string ToString()
        {
            // For example, with device "NIC", provider "P", class "Net", version "1.0" and store
            // name oem5.inf from net.inf, the result reads "NIC  —  P · Net · 1.0 · oem5.inf
            // (net.inf)".
            string lead = string.IsNullOrEmpty(DeviceName) ? OriginalName : DeviceName;
            string source = IsFromFolder() ? LocalFolder : PublishedName + " (" + OriginalName + ")";
            return lead + "  —  " + Provider + " · " + ClassName + " · " + DriverVersion + " · " + source;
        }
    }
}
