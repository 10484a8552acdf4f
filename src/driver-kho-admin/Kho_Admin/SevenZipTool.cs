/*
 * Finds a 7-Zip executable and uses it, through PackageList.Run, to pack a folder into a .7z
 * archive. ResolveExe tries the program's own folder, then Program Files, then each PATH directory
 * for 7z.exe, 7z and 7zz, and throws when none of them exists. CompressDirectory treats output
 * without "Everything is Ok", or a missing archive, as failure.
 */
using System;
using System.IO;

namespace KhoChrome
{
    /// <summary>Nén gói bằng 7-Zip (.7z, LZMA2): 7z.exe cạnh chương trình / Program Files, hoặc 7z / 7zz trên PATH.</summary>
    public static class SevenZipTool
    {
        public static string ResolveExe()
        {
            string[] fixedPaths =
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "7-Zip", "7z.exe")
            };
            foreach (string path in fixedPaths)
            {
                // GetFolderPath returns "" when the folder is unavailable, and Combine would then
                // give a relative path. The rooted check keeps that path from resolving against
                // the current directory.
                if (Path.IsPathRooted(path) && File.Exists(path)) return path;
            }
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                foreach (string name in new[] { "7z.exe", "7z", "7zz" })
                {
                    string path = Path.Combine(dir.Trim(), name);
                    // Empty PATH entries are skipped because Combine("", name) would probe the
                    // current directory.
                    if (dir.Trim().Length > 0 && File.Exists(path)) return path;
                }
            }
            throw new InvalidOperationException("Không tìm thấy 7-Zip (7z.exe / 7z / 7zz). Hãy cài 7-Zip rồi gửi lại.");
        }

        /// <summary>Nén nội dung thư mục (đường dẫn tương đối so với thư mục) thành .7z LZMA2.</summary>
        public static void CompressDirectory(string folder, string archive, Action<string> log)
        {
            log("  Đang nén 7z (LZMA2): " + Path.GetFileName(archive) + "…");
            // The wildcard inside the folder stores the entries relative to it. The "a" command
            // adds to an archive that already exists rather than recreating it.
            string output = PackageList.Run(ResolveExe(),
                "a -t7z -m0=lzma2 -mx=7 -y \"" + archive + "\" \"" + Path.Combine(folder, "*") + "\"");
            if (output.IndexOf("Everything is Ok", StringComparison.OrdinalIgnoreCase) < 0 || !File.Exists(archive))
                throw new InvalidOperationException("7-Zip nén lỗi: " + output.Trim());
        }
    }
}
