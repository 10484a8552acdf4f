// Stand-in for Windows WMI (System.Management), which Mono leaves unimplemented.
// Only the members the program calls. Win32_PnPEntity and Win32_PnPSignedDriver are answered from the
// devices of the sample machine (folder in KHO_SAMPLE_MACHINE, file devices.txt); Win32_OperatingSystem
// from this machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> values;

        internal ManagementObject(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public object this[string propertyName]
        {
            // An unknown property throws KeyNotFoundException in this stub, unlike WMI, which
            // raises ManagementException.
            get { return values[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>
        /// This Dispose does nothing, unlike the WMI class, which releases its underlying COM
        /// objects.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only the property list and the class name are read, so a WHERE clause is ignored and
            // every row is returned, unlike WMI, which filters.
            Match match = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)", RegexOptions.IgnoreCase);
            if (!match.Success) throw new ArgumentException("Invalid query: " + query);
            string[] wanted = match.Groups[1].Value.Split(',');
            List<ManagementObject> items = new List<ManagementObject>();
            foreach (Dictionary<string, object> row in Rows(match.Groups[2].Value))
            {
                Dictionary<string, object> picked = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in wanted)
                {
                    string property = name.Trim();
                    if (property == "*") picked = row;
                    else if (row.ContainsKey(property)) picked[property] = row[property];
                }
                items.Add(new ManagementObject(picked));
            }
            return new ManagementObjectCollection(items);
        }

        private static List<Dictionary<string, object>> Rows(string className)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            if (className.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                Dictionary<string, object> os = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                os["Caption"] = Environment.OSVersion.VersionString;
                os["BuildNumber"] = Environment.OSVersion.Version.Build.ToString();
                os["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
                rows.Add(os);
                return rows;
            }
            bool entity = className.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase);
            if (!entity && !className.Equals("Win32_PnPSignedDriver", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Class not held by the stand-in: " + className);

            string file = Path.Combine(Environment.GetEnvironmentVariable("KHO_SAMPLE_MACHINE") ?? "", "devices.txt");
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                string[] f = line.Split('|');
                for (int i = 0; i < f.Length; i++) f[i] = f[i].Trim();
                string[] hardwareIds = Ids(f[3]);
                Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                row["DeviceID"] = f[0];
                row["ClassGuid"] = f[2];
                if (entity)
                {
                    row["PNPDeviceID"] = f[0];
                    row["Name"] = f[1];
                    row["HardwareID"] = hardwareIds;
                    row["CompatibleID"] = Ids(f[4]);
                }
                else
                {
                    row["DeviceName"] = f[1];
                    row["HardWareID"] = hardwareIds.Length > 0 ? hardwareIds[0] : "";
                    row["InfName"] = f[5];
                }
                rows.Add(row);
            }
            return rows;
        }

        private static string[] Ids(string field)
        {
            return field.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
        }
    }
}
