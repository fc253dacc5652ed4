/*
 * Makes sure the WebView2 runtime is present before the launcher starts. IsInstalled looks for a
 * version value in machine-wide and per-user registry keys. When none is found, EnsureInstalled
 * asks the user, downloads the bootstrapper to the temp folder under a small progress window, and
 * runs it elevated and silent. It then checks the registry again to report success or a warning,
 * and every exception ends in a message box while startup continues.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace RaltaBex
{
    internal static class WebView2Installer
    {
        private const string BOOTSTRAPPER_URL = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        private const string BOOTSTRAPPER_NAME = "MicrosoftEdgeWebview2Setup.exe";

        public static void EnsureInstalled()
        {
            if (IsInstalled()) return;

            var result = MessageBox.Show(
                "RaltaBex requires the Microsoft WebView2 Runtime for the patch notes panel.\n\n" +
                "Would you like to install it now? (~100 MB, one-time)\n\n" +
                "Clicking 'No' will still allow patching and launching — only the patch notes display will be unavailable.",
                "WebView2 Runtime Required",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            // Any answer but Yes skips the install, and the caller continues either way.
            if (result != DialogResult.Yes) return;

            try
            {
                using var progressForm = new Form
                {
                    Text = "Installing WebView2 Runtime",
                    Size = new System.Drawing.Size(380, 100),
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterScreen,
                    ControlBox = false
                };
                var lbl = new Label
                {
                    Text = "Downloading installer...",
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter
                };
                progressForm.Controls.Add(lbl);
                progressForm.Show();
                // The UI thread stays busy with the download and installer below, so messages are
                // pumped by hand to let the progress window paint.
                Application.DoEvents();

                // The name is fixed, so the download overwrites any file already at this path.
                string tempPath = Path.Combine(Path.GetTempPath(), BOOTSTRAPPER_NAME);

                using (var client = new WebClient())
                {
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        lbl.Text = $"Downloading WebView2 installer... {e.ProgressPercentage}%";
                        Application.DoEvents();
                    };
                    // The client posts its progress and completion events to this thread, so it
                    // pumps messages until the download ends; a plain Wait would never return.
                    var download = client.DownloadFileTaskAsync(new Uri(BOOTSTRAPPER_URL), tempPath);
                    while (!download.IsCompleted)
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(10);
                    }
                    // Wait rethrows a failed or cancelled download as an AggregateException, which
                    // the outer catch turns into the failure message.
                    download.Wait();
                }

                lbl.Text = "Installing... this may take a minute.";
                Application.DoEvents();

                // The "runas" verb needs UseShellExecute and asks for elevation, and declining the
                // prompt makes Process.Start throw into the catch below. WaitForExit blocks this
                // thread without pumping messages until the installer ends.
                var startInfo = new ProcessStartInfo(tempPath, "/silent /install")
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(startInfo)?.WaitForExit();
                progressForm.Close();

                // The registry is checked again rather than relying on the installer's outcome.
                if (IsInstalled())
                {
                    MessageBox.Show("WebView2 Runtime installed successfully!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Installation may have failed. You can install manually from:\nhttps://developer.microsoft.com/microsoft-edge/webview2/", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                try { File.Delete(tempPath); } catch { }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not install WebView2 Runtime automatically.\n\n" +
                    "Error: " + ex.Message + "\n\n" +
                    "Please install manually from:\nhttps://developer.microsoft.com/microsoft-edge/webview2/",
                    "Installation Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        internal static bool IsInstalled()
        {
            // The same key is checked in the 64-bit and 32-bit views of HKLM.
            string[] paths = new[]
            {
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
            };

            foreach (var path in paths)
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                if (key != null)
                {
                    var pv = key.GetValue("pv") as string;
                    if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0")
                        return true;
                }
            }

            // For a per-user install, only the first path is checked under HKCU.
            using var hkcuKey = Registry.CurrentUser.OpenSubKey(paths[0]);
            if (hkcuKey != null)
            {
                var pv = hkcuKey.GetValue("pv") as string;
                if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0")
                    return true;
            }

            return false;
        }
    }
}
