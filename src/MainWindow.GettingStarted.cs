/*
 * Shows which game plugins and system prerequisites are present in the getting-started panel,
 * offers a newer launcher build, and installs plugin packs. Each check turns files under the
 * game's Plugins folder, the system folder or the registry into a bool and passes it to
 * SetInstallState, which finds a status text and a button by name and restyles them; NGP shows its
 * file version instead. InstallPluginPackAsync downloads to a temp archive, extracts it to a temp
 * folder, copies the files into the game, merges tracks.ini entries, then runs the caller's
 * refresh callback, and it removes the temp files afterwards on success or failure. An element
 * missing from the window just skips its update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace TalneRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The installed NGP plugin's path, or null. Plugin file names are tried in order NGP.dll,
        /// physics.dll, physicsNG.dll. The first one that exists is used.
        /// </summary>
        private string FindNgpDllPath()
        {
            // Without a game path there is no Plugins folder to probe, and Path.Combine would
            // throw on a null path.
            if (string.IsNullOrEmpty(currentGamePath)) return null;
            // FirstOrDefault(File.Exists) stops at the first candidate that exists, so with both
            // physics.dll and physicsNG.dll present physics.dll wins; if none exists the result is
            // null.
            return new[] { "NGP.dll", "physics.dll", "physicsNG.dll" }.Select(n => Path.Combine(currentGamePath, "Plugins", n)).FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Shows the installed NGP version.
        /// </summary>
        private void CheckNgpInstallation()
        {
            // Returns quietly when the window has no such TextBlock, so the method does nothing on
            // a layout without the NGP row.
            if (!(FindName("TxtLocalNgpVersion") is TextBlock txtLocal)) return;
            string dllPath = FindNgpDllPath();
            if (dllPath == null)
            {
                txtLocal.Text = T("TxtNotInstalled", "Nenainstalováno");
                return;
            }
            // Any failure reading the file's version resource shows the unknown text instead of an
            // error.
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(dllPath);
                string rawVer = versionInfo.FileVersion ?? versionInfo.ProductVersion;
                txtLocal.Text = string.IsNullOrEmpty(rawVer) ? T("VersionUnknown", "nezjištěno") : rawVer.Replace(", ", ".");
            }
            catch { txtLocal.Text = T("VersionUnknown", "nezjištěno"); }
        }

        /// <summary>
        /// Presence means only that Plugins\SOLVEZA.dll exists; its version is not checked.
        /// </summary>
        private void CheckSolvezaInstallation()
        {
            bool installed = !string.IsNullOrEmpty(currentGamePath) && File.Exists(Path.Combine(currentGamePath, "Plugins", "SOLVEZA.dll"));
            SetInstallState("TxtSolvezaStatus", "BtnInstallSolveza", installed);
        }

        /// <summary>
        /// As with SOLVEZA, only the existence of Plugins\PaceNote.dll is checked.
        /// </summary>
        private void CheckPacenoteInstallation()
        {
            bool installed = !string.IsNullOrEmpty(currentGamePath) && File.Exists(Path.Combine(currentGamePath, "Plugins", "PaceNote.dll"));
            SetInstallState("TxtPacenoteStatus", "BtnInstallPacenote", installed);
        }

        /// <summary>
        /// DirectX 9 counts as present when d3dx9_43.dll is in the 32-bit system folder, Visual C++
        /// x86 when its runtime key says Installed = 1.
        /// </summary>
        private void CheckSystemRequirements()
        {
            // SystemX86 is the folder 32-bit processes load system DLLs from: SysWOW64 on 64-bit
            // Windows, System32 on 32-bit Windows.
            bool hasDirectX = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "d3dx9_43.dll"));
            SetInstallState("TxtDirectXStatus", "BtnInstallDirectX", hasDirectX);

            // The path is chosen by the bitness of the OS, not of this process, because the x86
            // runtime key sits under WOW6432Node on 64-bit Windows.
            string vcKey = Environment.Is64BitOperatingSystem
                ? @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86"
                : @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";
            using (var key = Registry.LocalMachine.OpenSubKey(vcKey))
            {
                // A missing key or value fails the pattern and counts as not installed; the value
                // must be a DWORD equal to 1, so a string "1" also counts as not installed.
                SetInstallState("TxtVCRedistStatus", "BtnInstallVCRedist", key?.GetValue("Installed") is int installed && installed == 1);
            }
        }

        /// <summary>
        /// An installed component's button turns grey and lets clicks pass through, as the NGP
        /// button does when its version is current.
        /// </summary>
        private void SetInstallState(string statusName, string buttonName, bool installed)
        {
            if (FindName(statusName) is TextBlock txtStatus) txtStatus.Text = installed ? T("TxtInstalled", "Nainstalováno") : T("TxtNotInstalled", "Nenainstalováno");
            if (FindName(buttonName) is Button btn)
            {
                btn.Content = installed ? T("BtnInstalled", "Nainstalováno") : T("BtnDownloadInstall", "Stáhnout a nainstalovat");
                // Each call parses the hex colour again with a new BrushConverter.
                btn.Background = (Brush)new BrushConverter().ConvertFrom(installed ? "#0f172a" : "#10b981");
                btn.Foreground = installed ? (Brush)new BrushConverter().ConvertFrom("#94a3b8") : Brushes.White;
                // With hit testing off, clicks on an installed component's button never reach its
                // handler, so it cannot start a reinstall; the arrow cursor signals the same.
                btn.IsHitTestVisible = !installed;
                btn.Cursor = installed ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Hand;
            }
        }

        /// <summary>
        /// Offers the launcher's new version when files.json names one newer than this build. A
        /// network failure is silent.
        /// </summary>
        private async Task CheckLauncherUpdateAsync()
        {
            try
            {
                // An HTTP or network exception from here lands in the empty catch, so no message
                // is shown.
                string jsonContent = await httpClient.GetStringAsync(updateConfigUrl);
                // Values are taken by regex, not by a JSON parser: the first quoted
                // "LauncherVersion" value wins, and a missing key gives an empty string, not null.
                string serverVersion = Regex.Match(jsonContent, "\\\"LauncherVersion\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"").Groups[1].Value;
                string launcherUrl = Regex.Match(jsonContent, "\\\"LauncherUrl\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"").Groups[1].Value;
                // Both values are required; an empty or malformed version such as "1.x" ends the
                // check here.
                if (!Version.TryParse(serverVersion, out Version latest) || string.IsNullOrEmpty(launcherUrl)) return;
                if (latest <= Assembly.GetExecutingAssembly().GetName().Version) return;

                var answer = CustomMessageBox.Show(string.Format(T("MsgLauncherUpdate", "Je k dispozici nová verze launcheru ({0}).\nChceš ji nyní stáhnout?"), serverVersion),
                    T("TitleUpdateAvailable", "Dostupná aktualizace"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                // UseShellExecute hands the URL to the default handler; without it, Process.Start
                // would try to run the URL as an executable.
                if (answer == MessageBoxResult.Yes) Process.Start(new ProcessStartInfo(launcherUrl) { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        private async void BtnInstallSolveza_Click(object sender, RoutedEventArgs e)
        {
            // The callback runs only after a successful install: night settings are applied first,
            // then the button state is refreshed.
            await InstallPluginPackAsync(solvezaDownloadUrl, "SOLVEZA", () =>
            {
                ApplySolvezaNightSettings();
                CheckSolvezaInstallation();
            });
        }

        private async void BtnInstallPacenote_Click(object sender, RoutedEventArgs e)
        {
            // The title is localised and appears in the progress line and in both result messages.
            await InstallPluginPackAsync(pacenoteDownloadUrl, T("TxtPacenotePlugin", "Pacenote plugin"), CheckPacenoteInstallation);
        }

        /// <summary>
        /// Downloads a plugin pack and copies it into the game folder as a track pack is copied,
        /// since it may carry stage entries for tracks.ini, then runs afterInstall.
        /// </summary>
        private async Task InstallPluginPackAsync(string url, string title, Action afterInstall)
        {
            // Installing needs a game folder, so the user is warned and nothing is downloaded.
            if (string.IsNullOrEmpty(currentGamePath)) { CustomMessageBox.Show(T("MsgSetPathFirst", "Nastav cestu ke hře!"), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // An empty download URL ends without any message.
            if (string.IsNullOrEmpty(url)) return;

            // Eight characters of a new GUID give each run its own temp names, so leftovers from
            // earlier runs are not reused.
            string tempArchive = Path.Combine(Path.GetTempPath(), "plugin_" + Guid.NewGuid().ToString().Substring(0, 8) + ".7z");
            string tempExt = Path.Combine(Path.GetTempPath(), "plugin_ext_" + Guid.NewGuid().ToString().Substring(0, 8));

            try
            {
                ShowInlineProgress(T("TxtDownloading", "Stahování: "), title);
                await DownloadFileWithProgressAsync(url, tempArchive, title);
                UnblockFile(tempArchive);

                Directory.CreateDirectory(tempExt);
                ShowExtractingStatus();
                await ExtractArchiveAsync(tempArchive, tempExt);
                CopyTrackFilesSafe(tempExt, currentGamePath);
                UpdateLocalTracksIni(tempExt, currentGamePath);

                // Reached only when every step above succeeded; if the callback throws, the
                // success message is skipped and its exception is reported as an install error.
                afterInstall();
                CustomMessageBox.Show(string.Format(T("MsgPluginInstalled", "{0} úspěšně nainstalován!"), title), T("TitleDone", "Hotovo"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                // Files already copied into the game before a failure are left in place.
                CustomMessageBox.Show(string.Format(T("MsgInstallError", "Chyba instalace:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleanup runs on success and on failure; a failed delete is swallowed so it
                // cannot replace the message already shown.
                if (File.Exists(tempArchive)) try { File.Delete(tempArchive); } catch { }
                SafeDeleteDirectory(tempExt);
                // Hides the progress area that ShowInlineProgress opened.
                if (FindName("InlineProgressArea") is Border border) border.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnOpenSimHub_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.simhubdash.com/") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // If the link cannot be opened, its error text is shown instead of being thrown
                // out of the click handler.
                CustomMessageBox.Show(string.Format(T("MsgOpenLinkError", "Nelze otevřít odkaz:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
