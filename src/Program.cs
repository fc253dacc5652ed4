/*
 * Starts the launcher: it opts into DPI awareness on Windows Vista and later, allows a single
 * instance through a named mutex, offers to install the WebView2 runtime, and then runs the main
 * form.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace RaltaBex
{
    static class Program
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            if (Environment.OSVersion.Version.Major >= 6)
            {
                SetProcessDPIAware();
            }

            bool relaunched = Array.Exists(args, a => a == "-updated");

            bool createdNew;
            using var mutex = new Mutex(true, "ObtetixAutopatch_SingleInstance", out createdNew);

            // A relaunch that passes "-updated" may start even while another instance holds the
            // mutex. The mutex stays owned until Main returns.
            if (!createdNew && !relaunched)
            {
                MessageBox.Show(
                    "RaltaBex is already running.",
                    "Honor Battle",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            WebView2Installer.EnsureInstalled();

            Application.Run(new LauncherForm());
        }
    }
}
