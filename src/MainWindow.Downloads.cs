using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SevenZipExtractor;

namespace TalneRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Streams url into path through the shared HttpClient, showing the progress area with
        /// title. Throws on a failed status and when the token is cancelled.
        /// </summary>
        private async Task DownloadFileWithProgressAsync(string url, string path, string title, CancellationToken token = default)
        {
            if (FindName("InlineProgressArea") is Border area) area.Visibility = Visibility.Visible;
            if (FindName("TxtProgressTitle") is TextBlock txtTitle) txtTitle.Text = title;
            var bar = FindName("ProgressDownload") as ProgressBar;
            var txtStatus = FindName("TxtProgressStatus") as TextBlock;
            if (bar != null) { bar.IsIndeterminate = false; bar.Value = 0; }
            if (txtStatus != null) txtStatus.Text = T("ProgressConnecting", "Navazuji spojení...");

            using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                if (bar != null) bar.IsIndeterminate = !(total > 0);

                using (var source = await response.Content.ReadAsStreamAsync(token))
                using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read, token);
                        done += read;
                        string doneMb = (done / 1048576.0).ToString("F1");
                        if (total > 0)
                        {
                            if (bar != null) bar.Value = (double)done / total.Value;
                            if (txtStatus != null) txtStatus.Text = $"{doneMb} / {total.Value / 1048576.0:F1} MB";
                        }
                        else if (txtStatus != null) txtStatus.Text = $"{doneMb} MB";
                    }
                }
            }
        }

        /// <summary>
        /// Creates the cancel source and shows the cancel button. The source is stored in a field
        /// so the cancel button can reach it; EndCancellableDownload disposes it and sets it back
        /// to null.
        /// </summary>
        private CancellationToken StartCancellableDownload()
        {
            _downloadCts = new CancellationTokenSource();
            if (FindName("BtnCancelDownload") is Button btnCancel)
            {
                btnCancel.Visibility = Visibility.Visible;
                btnCancel.IsEnabled = true;
                btnCancel.Content = T("BtnCancel", "Zrušit");
            }
            return _downloadCts.Token;
        }

        /// <summary>
        /// Hides the progress area and the cancel button and disposes the cancel source. The field
        /// is cleared so a later cancel click cannot touch a disposed source.
        /// </summary>
        private void EndCancellableDownload()
        {
            if (FindName("InlineProgressArea") is Border area) area.Visibility = Visibility.Collapsed;
            if (FindName("BtnCancelDownload") is Button btnCancel) btnCancel.Visibility = Visibility.Collapsed;
            _downloadCts?.Dispose();
            _downloadCts = null;
        }

        /// <summary>
        /// Removes the Zone.Identifier stream Windows adds to downloaded files.
        /// </summary>
        private void UnblockFile(string path)
        {
            string zoneStream = path + ":Zone.Identifier";
            if (File.Exists(zoneStream)) File.Delete(zoneStream);
        }

        private void ExtractArchive(string archivePath, string outputFolder)
        {
            using (var archive = new ArchiveFile(archivePath))
            {
                archive.Extract(outputFolder, true);
            }
        }

        private Task ExtractArchiveAsync(string archivePath, string outputFolder)
        {
            return Task.Run(() => ExtractArchive(archivePath, outputFolder));
        }

        private void ShowInlineProgress(string label, string title)
        {
            if (FindName("TxtDownloadingLabel") is TextBlock txtLabel) txtLabel.Text = label;
            if (FindName("TxtProgressTitle") is TextBlock txtTitle) txtTitle.Text = title;
            if (FindName("InlineProgressArea") is Border area) area.Visibility = Visibility.Visible;
        }

        private void ShowSuccess(double fraction)
        {
            if (FindName("ProgressDownload") is ProgressBar bar) { bar.IsIndeterminate = false; bar.Value = fraction; }
            if (FindName("TxtProgressStatus") is TextBlock txtStatus) txtStatus.Text = T("ProgressDone", "Hotovo");
        }

        /// <summary>
        /// The number of plugin DLLs in the game's Plugins folder.
        /// </summary>
        private int CountLocalMods()
        {
            if (string.IsNullOrEmpty(currentGamePath)) return 0;
            string pluginsDir = Path.Combine(currentGamePath, "Plugins");
            return Directory.Exists(pluginsDir) ? Directory.GetFiles(pluginsDir, "*.dll").Length : 0;
        }

        private void ShowPluginCount(int count)
        {
            if (FindName("TxtProgressStatus") is TextBlock txtStatus) txtStatus.Text = string.Format(T("TxtPluginsFound", "Nalezeno pluginů: {0}"), count);
        }
    }
}
