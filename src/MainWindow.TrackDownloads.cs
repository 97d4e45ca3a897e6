/*
 * Installs every track that is not yet installed by grouping the missing tracks under the launcher
 * archive URL they share, so each archive is downloaded and extracted only once per run. The
 * archive is downloaded with progress to a temporary file, unblocked and extracted into its own
 * temp folder. The extracted files are then merged into the game folder, the local tracks INI is
 * updated and a version is recorded for every track in the group. A failing archive is recorded
 * and skipped, while cancellation stops the whole run. The track list reloads at the end, and a
 * separate handler opens a track's donate link in the browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Net.Http;
using System.IO.Compression;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Automation;


namespace TalneRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Being async void, any exception that escapes the handled paths here goes to the
        /// dispatcher rather than to a caller.
        /// </summary>
        private async void BtnDownloadMissingTracks_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(currentGamePath))
            {
                CustomMessageBox.Show(T("MsgSetPathFirst", "Nejdřív nastav cestu ke hře v záložce Začínáme!"),
                                      T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A track counts as missing only when IsInstalled is false, so tracks with a recorded
            // version are left out of the bulk run.
            var missingTracks = trackViewModels.Where(t => !t.IsInstalled).ToList();
            if (missingTracks.Count == 0)
            {
                CustomMessageBox.Show(T("MsgAllTracksDownloaded", "Máš nainstalované všechny tratě!"),
                                      T("MsgDone", "Hotovo"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // SESKUPENÍ TRATÍ PODLE SDÍLENÝCH ARCHIVŮ
            var groupedTracks = missingTracks
                .Where(t => t.ApiItem?.Files != null && t.ApiItem.Files.Any(f => !string.IsNullOrEmpty(f.UrlLauncher)))
                .GroupBy(t => t.ApiItem.Files.First(f => !string.IsNullOrEmpty(f.UrlLauncher)).UrlLauncher.Trim().ToLower())
                .ToList();

            // Tracks with no launcher URL are dropped from the groups but stay in missingTracks,
            // so the final count cannot reach the total for them. The grouping key is the trimmed,
            // lowercased URL. Only the first track of each group adds its size, since the group
            // shares one archive. Example: groups of 500 and 700 MB give 1200, which is over 1000,
            // so 1200/1024 shows as "~1.2 GB".
            double totalExpectedMB = groupedTracks.Sum(g => g.First().SizeMB);
            string sizeDisplay = totalExpectedMB > 0
                ? (totalExpectedMB > 1000 ? $"~{totalExpectedMB / 1024.0:F1} GB" : $"~{totalExpectedMB:F0} MB")
                : "(velikost neznámá)";

            // The track count is passed as {0} although the default text only uses {1} and {2};
            // string.Format ignores unused arguments, so a translation may show it or not.
            var confirmResult = CustomMessageBox.Show(
                string.Format(T("MsgConfirmBulkDownload",
                "Opravdu chceš stáhnout a nainstalovat všechny chybějící soubory s tratěmi?\n" +
                "Bude staženo {1} sdílených archivů.\n\n" +
                "Celková velikost ke stažení: {2}\n" +
                "Kompletní balík všech tratí ke stažení má po rozbalení více jak 100 GB\n\n" +
                "Tento proces poběží na pozadí a může to trvat delší dobu."), missingTracks.Count, groupedTracks.Count, sizeDisplay),
                T("TitleBulkDownload", "Hromadné stahování"), MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (confirmResult != MessageBoxResult.Yes) return;

            // NASTAVENÍ PROSTŘEDÍ A VIZUÁLNÍ PRVKY
            if (sender is Button btn) btn.IsEnabled = false;

            // The element is looked up by name and null-checked, so the handler still runs if the
            // layout lacks the progress area.
            var progressArea = FindName("InlineProgressArea") as Border;
            if (progressArea != null) progressArea.Visibility = Visibility.Visible;

            // The returned token is checked between steps; EndCancellableDownload in the outer
            // finally pairs with this call on every exit path.
            var token = StartCancellableDownload();

            int successCount = 0;
            int archiveIndex = 1;
            var failedArchives = new System.Collections.Generic.List<string>();

            try
            {
                foreach (var group in groupedTracks)
                {
                    // Checking here stops the loop before the next archive is downloaded once
                    // cancel is pressed.
                    token.ThrowIfCancellationRequested();

                    // The download uses the first member's URL with its original casing; only the
                    // grouping key is lowercased.
                    string downloadUrl = group.First().ApiItem.Files.First(f => !string.IsNullOrEmpty(f.UrlLauncher)).UrlLauncher.Trim();
                    string trackName = group.First().DisplayName;
                    // A group of three tracks gives " (+ 2 další RZ)", so packInfo reads like
                    // "Name (+ 2 další RZ) (1/5)".
                    string groupSuffix = group.Count() > 1 ? string.Format(T("TxtTrackPackSuffix", " (+ {0} další RZ)"), group.Count() - 1) : string.Empty;
                    string packInfo = $"{trackName}{groupSuffix} ({archiveIndex}/{groupedTracks.Count})";

                    // Nastavení UI textu a štítkování aktuálního stavu
                    var tDownloading = FindName("TxtDownloadingLabel") as TextBlock;
                    if (tDownloading != null) tDownloading.Text = T("TxtDownloading", "Stahování: ");

                    var tTitle = FindName("TxtProgressTitle") as TextBlock;
                    if (tTitle != null) tTitle.Text = packInfo;

                    // Jedinečný dočasný soubor pro stahovaný archiv
                    string tempArchive = Path.Combine(Path.GetTempPath(), "trackpack_" + Guid.NewGuid().ToString().Substring(0, 8) + ".7z");
                    // The first eight Guid characters keep archive and folder names apart across
                    // archives and runs in the shared temp folder.
                    string tempExtractDir = Path.Combine(Path.GetTempPath(), "RBR_Track_API_" + Guid.NewGuid().ToString().Substring(0, 8));

                    // A failure in one archive only skips that group and leaves its tracks
                    // uncounted; the final message lists the archive and the reason. Cancellation
                    // is rethrown so the outer handler ends the whole loop.
                    try
                    {
                        // Stažení s progress trackerem
                        await DownloadFileWithProgressAsync(downloadUrl, tempArchive, packInfo, token);
                        // This catches a cancel that arrives after the download has finished,
                        // before extraction starts.
                        token.ThrowIfCancellationRequested();

                        // Odblokování a izolované rozbalení
                        UnblockFile(tempArchive);

                        Directory.CreateDirectory(tempExtractDir);

                        // Aktualizace textu stavu rozbalování a zápisu
                        Dispatcher.Invoke(() =>
                        {
                            // The status text is set through the dispatcher so the TextBlock is
                            // updated on the UI thread.
                            var tStatus = FindName("TxtProgressStatus") as TextBlock;
                            if (tStatus != null) tStatus.Text = T("TxtExtractingWriting", "Rozbaluji a zapisuji data do hry...");
                        });

                        // Spustí rozbalování archivu
                        await ExtractArchiveAsync(tempArchive, tempExtractDir);

                        // COPY-MERGE styl - kopíruje soubory bez mazání původních souborů tratí
                        CopyTrackFilesSafe(tempExtractDir, currentGamePath);

                        // Aktualizace lokálního INI souboru s informacemi o nově přidaných tratích
                        UpdateLocalTracksIni(tempExtractDir, currentGamePath);

                        // Uložení nainstalované verze, aby se tratě okamžitě vyhodnotily jako nainstalované
                        foreach (var vm in group)
                        {
                            // Each track takes its own first launcher file entry. The saved
                            // version falls back to the file date when no version string is
                            // present.
                            var firstFile = vm.ApiItem.Files.First(f => !string.IsNullOrEmpty(f.UrlLauncher));
                            string actualVersion = string.IsNullOrEmpty(firstFile.Version) ? firstFile.Date.ToString() : firstFile.Version;
                            SaveTrackVersion(vm.ApiItem.Id, actualVersion);
                            // successCount counts tracks, not archives, so one archive can add
                            // several to the total.
                            successCount++;
                        }

                        // Čisté smazání dočasného extrakčního adresáře v TEMPu
                        SafeDeleteDirectory(tempExtractDir);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Chyba při stahování nebo extrakci - v hromadném stahování nepřerušujeme chod celého cyklu
                        failedArchives.Add(packInfo + ": " + ex.Message);
                    }
                    finally
                    {
                        // Okamžité smazání 7z archivu po zpracování nebo chybě
                        if (File.Exists(tempArchive)) { try { File.Delete(tempArchive); } catch { } }
                        // This runs again so the extract folder is also removed when extraction or
                        // copying threw before the in-try deletion.
                        SafeDeleteDirectory(tempExtractDir);
                    }
                    // The index also advances for failed archives, so the "n/total" label stays in
                    // step with the groups.
                    archiveIndex++;
                }

                // Failed archives, each with its reason, are appended below the summary only when
                // there is at least one.
                CustomMessageBox.Show(string.Format(T("MsgBulkDownloadFinished", "Hromadné stahování dokončeno!\nÚspěšně nainstalováno tratí: {0} z {1}."), successCount, missingTracks.Count) + (failedArchives.Count > 0 ? "\n\n" + string.Join("\n", failedArchives) : ""),
                                      T("TitleDone", "Hotovo"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                // Versions are saved per group right after its files are copied, so groups
                // finished before the cancel remain installed.
                CustomMessageBox.Show(T("MsgDownloadCanceled", "Stahování bylo zrušeno. Dokončené tratě jsou nainstalované."),
                                      T("TitleCanceled", "Zrušeno"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Úklid UI elementů a aktualizace seznamu v GUI
                EndCancellableDownload();
                if (sender is Button btn2) btn2.IsEnabled = true;

                // Reloading lets IsInstalled reflect the newly saved versions, so the next bulk
                // run skips them.
                LoadTracksData(); // Znovu načte stav nainstalovaných tratí v uživatelském rozhraní
            }
        }

        private void BtnCancelDownload_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no download has set up _downloadCts.
            if (_downloadCts != null)
            {
                _downloadCts.Cancel();
                // Disabling the button and showing the canceling text shows that the request was
                // taken while the running step finishes.
                BtnCancelDownload.IsEnabled = false;
                BtnCancelDownload.Content = T("BtnCanceling", "Ruším...");
            }
        }

        private void BtnDonate_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var track = btn?.DataContext as TrackViewModel;
            // Only absolute http or https links are opened; any other or malformed link is ignored
            // without a message.
            if (track != null && !string.IsNullOrEmpty(track.DonateLink)
                && Uri.TryCreate(track.DonateLink.Trim(), UriKind.Absolute, out Uri donateUri)
                && (donateUri.Scheme == Uri.UriSchemeHttp || donateUri.Scheme == Uri.UriSchemeHttps))
            {
                try
                {
                    // UseShellExecute hands the URL to the shell, which opens it in the default
                    // browser.
                    Process.Start(new ProcessStartInfo(donateUri.AbsoluteUri) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(string.Format(T("MsgOpenLinkError", "Nelze otevřít odkaz:\n{0}"), ex.Message),
                        T("MsgError", "Chyba"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }
    }
}
