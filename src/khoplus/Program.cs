/*
 * Starts the application: "--upload" as the first argument opens UploadForm directly, and anything
 * else opens MainForm. The server and machine token are the next two arguments.
 */
using System;
using System.Windows.Forms;

namespace KhoChrome
{
    static class Program
    {
        /// <summary>KhoDriver.exe [máy chủ] [mã máy] · KhoDriver.exe --upload [máy chủ] [mã máy]</summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool upload = args.Length > 0 && args[0] == "--upload";
            int first = upload ? 1 : 0;
            // For example, "--upload srv tok" gives server srv and token tok, while "srv" alone
            // gives MainForm with an empty token.
            string server = args.Length > first ? args[first] : "";
            string token = args.Length > first + 1 ? args[first + 1] : "";
            if (upload)
            {
                Application.Run(new UploadForm(server, token));
            }
            else
            {
                Application.Run(new MainForm(server, token));
            }
        }
    }
}
