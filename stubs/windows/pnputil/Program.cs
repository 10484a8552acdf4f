// Stand-in for Windows' pnputil.exe: /enum-drivers and /export-driver over the driver store of the
// sample machine (folder in KHO_SAMPLE_MACHINE, subfolder driver-store/oemN holding the package oemN.inf).
using System;
using System.Collections.Generic;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        string store = Path.Combine(Environment.GetEnvironmentVariable("KHO_SAMPLE_MACHINE") ?? "", "driver-store");
        if (args.Length == 1 && args[0].Equals("/enum-drivers", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("Microsoft PnP Utility");
            Console.WriteLine();
            string[] folders = Directory.GetDirectories(store);
            Array.Sort(folders, StringComparer.Ordinal);
            foreach (string folder in folders)
            {
                string inf = Directory.GetFiles(folder, "*.inf")[0];
                Dictionary<string, string> version = ReadVersion(inf);
                string provider = Value(version, "Provider");
                Console.WriteLine("Published Name:     " + Path.GetFileName(folder) + ".inf");
                Console.WriteLine("Original Name:      " + Path.GetFileName(inf));
                Console.WriteLine("Provider Name:      " + provider);
                Console.WriteLine("Class Name:         " + Value(version, "Class"));
                Console.WriteLine("Class GUID:         " + Value(version, "ClassGuid"));
                Console.WriteLine("Driver Version:     " + Value(version, "DriverVer").Replace(',', ' '));
                // The signer here is fixed by whether Provider equals "Microsoft", unlike pnputil,
                // which reports the package's actual signer.
                Console.WriteLine("Signer Name:        " + (provider == "Microsoft" ? "Microsoft Windows" : "Microsoft Windows Hardware Compatibility Publisher"));
                Console.WriteLine();
            }
            return 0;
        }
        if (args.Length == 3 && args[0].Equals("/export-driver", StringComparison.OrdinalIgnoreCase))
        {
            // Only a single oemN.inf name works here. pnputil also accepts * to export every
            // package, which this stub treats as a missing package.
            string package = Path.Combine(store, Path.GetFileNameWithoutExtension(args[1]));
            if (!Directory.Exists(package))
            {
                Console.WriteLine("Failed to export driver package: The system cannot find the file specified.");
                return 2;
            }
            Directory.CreateDirectory(args[2]);
            foreach (string file in Directory.GetFiles(package))
                File.Copy(file, Path.Combine(args[2], Path.GetFileName(file)), true);
            Console.WriteLine("Exporting driver package:   " + args[1]);
            Console.WriteLine("Driver package exported successfully.");
            return 0;
        }
        Console.WriteLine("Usage: pnputil /enum-drivers | /export-driver <oem#.inf> <target directory>");
        return 1;
    }

    // [Version] keys, with %name% taken from [Strings].
    static Dictionary<string, string> ReadVersion(string inf)
    {
        Dictionary<string, string> version = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> section = null;
        foreach (string raw in File.ReadAllLines(inf))
        {
            string line = raw.Trim();
            if (line.StartsWith("["))
            {
                string name = line.Trim('[', ']');
                section = name.Equals("Version", StringComparison.OrdinalIgnoreCase) ? version
                    : name.Equals("Strings", StringComparison.OrdinalIgnoreCase) ? strings : null;
                continue;
            }
            int eq = line.IndexOf('=');
            if (section != null && eq > 0)
                section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"');
        }
        foreach (string key in new List<string>(version.Keys))
        {
            string value = version[key];
            if (value.StartsWith("%") && value.EndsWith("%") && strings.ContainsKey(value.Trim('%')))
                version[key] = strings[value.Trim('%')];
        }
        return version;
    }

    static string Value(Dictionary<string, string> values, string key)
    {
        return values.ContainsKey(key) ? values[key] : "";
    }
}
