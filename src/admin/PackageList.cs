/*
 * Reads driver packages from the Windows driver store or from an INF folder tree and shapes them
 * into list rows. Load runs pnputil /enum-drivers through Run and parses its "key: value" blocks.
 * LoadUsedInfDevices maps each published INF name to the device names given by
 * Uploader.LoadSignedDrivers, and BindHardwareRows then expands each package into one row per
 * device. LoadFromInfFolder instead builds one package per folder by parsing the sections of that
 * folder's first INF.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace KhoChrome
{
    /// <summary>Đọc gói driver: kho driver của Windows (pnputil + WMI) hoặc thư mục INF.</summary>
    public static class PackageList
    {
        // Mã phần cứng cụ thể (hãng + thiết bị), không phải mã chung / mã tương thích.
        static readonly Regex SpecificId = new Regex(@"(VEN|VID)_[0-9A-F]{4}&(DEV|PID)_[0-9A-F]{4}", RegexOptions.IgnoreCase);

        /// <summary>
        /// Standard error is read asynchronously while standard output is read synchronously, so
        /// neither pipe can fill up and stall the child. The result is the output followed by the
        /// error text, with no exit code, so callers judge success from the text alone.
        /// </summary>
        public static string Run(string exe, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        public static List<DriverPackage> Load()
        {
            List<DriverPackage> packages = new List<DriverPackage>();
            DriverPackage current = null;
            // The output is split on '\n', so each line keeps a trailing '\r', which Trim then
            // removes. Lines without a colon, such as blank lines, are skipped. Keys that come
            // before the first "Published Name" are dropped because current is still null.
            foreach (string raw in Run("pnputil.exe", "/enum-drivers").Split('\n'))
            {
                // Only the first colon splits the line, so any later colons stay in the value.
                int colon = raw.IndexOf(':');
                if (colon < 0) continue;
                string key = raw.Substring(0, colon).Trim();
                string value = raw.Substring(colon + 1).Trim();
                // Keys are compared exactly. Each "Published Name" line opens a new package, and
                // the lines after it fill that package until the next one appears.
                if (key == "Published Name")
                {
                    current = new DriverPackage();
                    current.PublishedName = value;
                    packages.Add(current);
                }
                else if (current == null) continue;
                else if (key == "Original Name") current.OriginalName = value;
                else if (key == "Provider Name") current.Provider = value;
                else if (key == "Class Name") current.ClassName = value;
                else if (key == "Class GUID") current.ClassGuid = value;
                else if (key == "Driver Version") current.DriverVersion = value;
                else if (key == "Signer Name") current.Signer = value;
            }
            return packages;
        }

        /// <summary>INF đang dùng → tên thiết bị như Device Manager.</summary>
        public static Dictionary<string, List<string>> LoadUsedInfDevices()
        {
            // Keys are compared without case so that lookups by PublishedName in BindHardwareRows
            // still match when the casing differs. Devices with empty names are dropped, so a key
            // can map to an empty list, which BindHardwareRows treats as an unused package.
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<DeviceInfo>> pair in Uploader.LoadSignedDrivers())
            {
                List<string> names = new List<string>();
                foreach (DeviceInfo device in pair.Value)
                {
                    if (!string.IsNullOrEmpty(device.Name)) names.Add(device.Name);
                }
                result[pair.Key] = names;
            }
            return result;
        }

        /// <summary>Mỗi thiết bị đang dùng gói = một dòng; gói không thiết bị nào dùng giữ một dòng.</summary>
        public static List<DriverPackage> BindHardwareRows(List<DriverPackage> rows, Dictionary<string, List<string>> hardware)
        {
            List<DriverPackage> bound = new List<DriverPackage>();
            foreach (DriverPackage row in rows)
            {
                List<string> names;
                // A null PublishedName is looked up as "". Folder packages have an empty
                // PublishedName and normally land in the else branch.
                if (hardware.TryGetValue(row.PublishedName ?? "", out names) && names.Count > 0)
                {
                    // The original row is replaced by its copies. For example, oem12.inf used by
                    // two devices yields two rows, each with HasSpecificId set to true.
                    foreach (string name in names) bound.Add(row.ForDevice(name));
                }
                else
                {
                    // This mutates the caller's row in place rather than a copy.
                    row.HasSpecificId = false;
                    bound.Add(row);
                }
            }
            return bound;
        }

        /// <summary>Mỗi thư mục (kể cả gốc) có file .inf = một gói.</summary>
        public static List<DriverPackage> LoadFromInfFolder(string root)
        {
            List<string> folders = new List<string>();
            folders.Add(root);
            // The search covers the root and every descendant folder. Sorting them
            // case-insensitively gives the packages in path order.
            folders.AddRange(Directory.GetDirectories(root, "*", SearchOption.AllDirectories));
            folders.Sort(StringComparer.OrdinalIgnoreCase);
            List<DriverPackage> packages = new List<DriverPackage>();
            foreach (string folder in folders)
            {
                List<string> infs = new List<string>();
                foreach (string file in Directory.GetFiles(folder))
                {
                    if (file.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) infs.Add(file);
                }
                if (infs.Count == 0) continue;
                // Only the INF that sorts first alphabetically is read. For a folder holding a.inf
                // and b.inf, only a.inf becomes the package.
                infs.Sort(StringComparer.OrdinalIgnoreCase);
                packages.Add(ReadInf(folder, infs[0]));
            }
            return packages;
        }

        /// <summary>
        /// Builds a map from section name to content lines. Lines before the first header are
        /// dropped because lines is still null. A repeated section header appends to the same list.
        /// Whole-line ';' comments are skipped here, and trailing comments are cut later in Pairs.
        /// </summary>
        static DriverPackage ReadInf(string folder, string inf)
        {
            Dictionary<string, List<string>> sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> lines = null;
            foreach (string raw in File.ReadAllLines(inf))
            {
                string line = raw.Trim();
                // Requiring a ']' after position 0 keeps a lone "[" or a line without a closing
                // bracket from being read as a header.
                if (line.StartsWith("[") && line.IndexOf(']') > 0)
                {
                    string name = line.Substring(1, line.IndexOf(']') - 1).Trim();
                    if (!sections.TryGetValue(name, out lines))
                    {
                        lines = new List<string>();
                        sections[name] = lines;
                    }
                }
                else if (lines != null && line.Length > 0 && !line.StartsWith(";"))
                {
                    lines.Add(line);
                }
            }
            // [Strings] is parsed without substitution first, so that the values in [Version] and
            // [Manufacturer] can be resolved through it.
            Dictionary<string, string> strings = Pairs(sections, "Strings", null);
            Dictionary<string, string> version = Pairs(sections, "Version", strings);

            DriverPackage package = new DriverPackage();
            package.LocalFolder = folder;
            package.OriginalName = Path.GetFileName(inf);
            package.Provider = Value(version, "Provider");
            package.ClassName = Value(version, "Class");
            package.ClassGuid = Value(version, "ClassGuid");
            package.DriverVersion = Value(version, "DriverVer").Replace(',', ' ');

            // [Manufacturer]: %Hãng% = Models, NTamd64 → các mục Models, Models.NTamd64
            foreach (string models in Pairs(sections, "Manufacturer", strings).Values)
            {
                // Only the value of each [Manufacturer] entry is used. For example,
                // "Models,NTamd64" gives the section names "Models" and "Models.NTamd64", and
                // sections that do not exist are skipped.
                string[] parts = models.Split(',');
                List<string> names = new List<string>();
                names.Add(parts[0].Trim());
                for (int i = 1; i < parts.Length; i++) names.Add(parts[0].Trim() + "." + parts[i].Trim());
                foreach (string name in names)
                {
                    List<string> modelLines;
                    if (!sections.TryGetValue(name, out modelLines)) continue;
                    foreach (string line in modelLines)
                    {
                        int eq = line.IndexOf('=');
                        // The comma is searched from the '=' onward, and Math.Max turns a missing
                        // '=' (-1) into 0. Only the text from that comma on, the id list, is
                        // tested. For example, "%Dev% = Inst, PCI\VEN_8086&DEV_1234" matches, and
                        // a single matching line is enough to set the flag.
                        int comma = line.IndexOf(',', Math.Max(eq, 0));
                        if (eq > 0 && comma > 0 && SpecificId.IsMatch(line.Substring(comma))) package.HasSpecificId = true;
                    }
                }
            }
            return package;
        }

        /// <summary>
        /// Turns a section's "key = value" lines into a dictionary. Lines with no '=' or a leading
        /// '=' are skipped, and a later duplicate key overwrites an earlier one. When strings is
        /// given, a value made of a single %token% found in it is replaced, and unknown tokens stay
        /// as written.
        /// </summary>
        static Dictionary<string, string> Pairs(Dictionary<string, List<string>> sections, string section, Dictionary<string, string> strings)
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> lines;
            if (!sections.TryGetValue(section, out lines)) return pairs;
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string value = line.Substring(eq + 1);
                int comment = value.IndexOf(';');
                if (comment >= 0) value = value.Substring(0, comment);
                // A trailing ';' comment is removed before the quotes are trimmed, so a ';' inside
                // a quoted value also ends the value.
                value = value.Trim().Trim('"');
                string key = value.Trim('%');
                if (strings != null && value.StartsWith("%") && value.EndsWith("%") && strings.ContainsKey(key)) value = strings[key];
                pairs[line.Substring(0, eq).Trim()] = value;
            }
            return pairs;
        }

        static string Value(Dictionary<string, string> values, string key)
        {
            string value;
            // A missing key gives "", so callers can chain Replace and concatenation without a
            // null check.
            return values.TryGetValue(key, out value) ? value : "";
        }
    }
}
