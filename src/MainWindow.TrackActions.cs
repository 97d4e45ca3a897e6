/*
 * Drives the track list and the graphics tab. TrackViewModel turns one server track item and its
 * local install state into the text, colours and button state of a track card. The track button
 * handler either confirms an update or a removal, or installs directly. Removal covers every track
 * that shares the same launcher archive URL: it deletes their files under Maps, strips their
 * sections from tracks.ini and clears their saved versions. Install downloads that archive to a
 * temp folder, extracts it, copies the files into the game, merges tracks.ini and saves versions.
 * Both paths call LoadTracksData afterwards to rebuild the list. The graphics handler writes the
 * selected options into RichardBurnsRally.ini and into iniConfigPath, then applies the graphics
 * wrapper.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace TalneRo
{
    /// <summary>
    /// Binding object for one track card. Every brush, label and visibility is computed anew on
    /// each read from ApiItem, DisplaySurface, DonateLink, IsInstalled and UpdateAvailable.
    /// </summary>
    public class TrackViewModel
    {
        public RbrApiItem ApiItem { get; set; }
        public string DisplayName { get; set; }
        public string DisplayCountry { get; set; }
        public string DisplaySurface { get; set; }
        public string DisplayLength { get; set; }
        public string DonateLink { get; set; }
        public string ImageUrl { get; set; }
        public double SizeMB { get; set; }
        public bool IsInstalled { get; set; }
        public bool UpdateAvailable { get; set; }
        
        /// <summary>
        /// Null when ApiItem is null, so the readers below use null-conditional access.
        /// </summary>
        public List<RbrApiFile> Files => ApiItem?.Files;

        public Brush SurfaceColorBrush
        {
            get
            {
                // A null surface becomes an empty string and gets the grey default. The Czech and
                // English words are matched in lower case, so "Sníh" and "Snow" both count as
                // snow. Snow is tested first, so a surface naming both gets the snow colour.
                string surface = DisplaySurface?.ToLower() ?? "";
                if (surface.Contains("sníh") || surface.Contains("snow"))
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38bdf8"));
                if (surface.Contains("šotolina") || surface.Contains("gravel"))
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f59e0b"));
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94a3b8"));
            }
        }

        /// <summary>
        /// A green border and the thicker 2-pixel outline below mark installed tracks.
        /// </summary>
        public Brush TrackBorderBrush => IsInstalled 
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22c55e")) 
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));

        public Thickness CardBorderThickness => IsInstalled ? new Thickness(2) : new Thickness(1);
        /// <summary>
        /// The donate button is collapsed when there is no link at all or the link is empty.
        /// </summary>
        public Visibility DonateVisibility => string.IsNullOrEmpty(DonateLink) ? Visibility.Collapsed : Visibility.Visible;

        public string DonateTooltipText
        {
            get => MainWindow.T("TooltipDonate", "Podpořit tvůrce tratě");
        }

        public string ServerVersionLabel
        {
            get => MainWindow.T("LabelServerVersion", "Verze tratě na serveru: ");
        }

        /// <summary>
        /// Only the first file's version is shown. A missing file list, no files, or an empty
        /// version all fall back to the base-version text.
        /// </summary>
        public string DisplayServerVersion
        {
            get
            {
                string ver = Files?.FirstOrDefault()?.Version;
                if (string.IsNullOrEmpty(ver))
                    return MainWindow.T("TextBaseVersion", "Základní verze");
                return ver;
            }
        }

        /// <summary>
        /// Three states: not installed shows download and install, installed with an update shows
        /// update, and installed without an update shows remove.
        /// </summary>
        public string TrackActionText => !IsInstalled ? MainWindow.T("BtnDownloadInstall", "Stáhnout a instalovat") : (UpdateAvailable ? MainWindow.T("BtnUpdate", "Aktualizovat") : MainWindow.T("BtnRemove", "Odstranit"));
        /// <summary>
        /// This has only two cases, so the update state uses the same red brush as remove.
        /// </summary>
        public Brush TrackActionBrush => !IsInstalled ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563eb")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ef4444"));
    }

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Needs a game path and a TrackViewModel as the button's DataContext. Installed tracks ask
        /// to confirm either an update or a removal. A removal finishes and returns here. A
        /// confirmed update, or any track that is not installed, continues to InstallTrackAsync at
        /// the end.
        /// </summary>
        private async void BtnTrackActionItem_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(currentGamePath)) return;
            var trackVm = (sender as Button)?.DataContext as TrackViewModel;
            if (trackVm == null) return;

            // The first file that has a non-empty launcher URL is treated as the install archive,
            // and its trimmed URL identifies the pack.
            var launcherFile = trackVm.ApiItem.Files?.FirstOrDefault(f => !string.IsNullOrEmpty(f.UrlLauncher));
            var urlLauncher = launcherFile?.UrlLauncher?.Trim();

            // DETEKCE BALÍČKU PODLE URL====================================================================
            var sharedUrlLower = urlLauncher?.ToLower();
            // The URL is lower-cased so matching against other tracks ignores case. If there is no
            // URL, it is null and the list holds only this track.
            var relatedTracks = GetRelatedTracks(trackVm, sharedUrlLower);
            //==============================================================================================

            // Řízení odinstalace a aktualizace
            if (trackVm.IsInstalled)
            {
                // Only the removal branch sets this. After a confirmed update it stays false, so
                // the block below is skipped and control reaches the install call.
                bool proceedUninstall = false;

                if (trackVm.UpdateAvailable)
                {
                    var t = CustomMessageBox.Show(
                        string.Format(T("MsgConfirmUpdate", "Trať '{0}' má dostupnou novou verzi.\nChceš ji nyní stáhnout a aktualizovat?"), trackVm.DisplayName), 
                        T("TitleUpdateAvailable", "Dostupná aktualizace"), 
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                    
                    // Declining the update leaves everything untouched. Yes falls through to
                    // install while IsInstalled is still true.
                    if (t != MessageBoxResult.Yes) return;
                }
                else
                {
                    string confirmMsg = string.Format(T("MsgConfirmRemoveTrack", "Opravdu chceš odstranit trať '{0}' z disku?"), trackVm.DisplayName);
                    // More than one related track means the archive is shared. For example, with 3
                    // tracks the message warns that the whole pack of 3 is removed.
                    if (relatedTracks.Count > 1)
                    {
                        confirmMsg = string.Format(T("MsgConfirmRemoveShared", "Trať '{0}' je součástí balíčku {1} tratí.\n\nOdstraněním se ze hry smaže celý tento balíček tratí.\nOpravdu chceš pokračovat?"), 
                            trackVm.DisplayName, relatedTracks.Count);
                    }

                    var t = CustomMessageBox.Show(confirmMsg, T("TitleRemoveTrack", "Odstranit trať"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (t == MessageBoxResult.Yes) proceedUninstall = true;
                    else return;
                }

                if (proceedUninstall)
                {
                    // Track files and tracks.ini both live directly in the game's Maps folder.
                    string mapsPath = Path.Combine(currentGamePath, "Maps");
                    string localTracksIniPath = Path.Combine(mapsPath, "tracks.ini");

                    // The ini is read once, every related section is removed in memory, and the
                    // file is written once after the loop. If the file is missing, nothing is
                    // written back.
                    string iniContent = File.Exists(localTracksIniPath) ? File.ReadAllText(localTracksIniPath, Encoding.Default) : "";

                    // For each track in the pack: delete its files, drop its [MapN] section from
                    // the in-memory ini, and reset its saved version.
                    foreach (var relatedTrack in relatedTracks)
                    {
                        // Číslo ID tratě (např. "30")
                        string trackId = relatedTrack.ApiItem.Id.ToString();
                        
                        // Sekce v tracks.ini se jmenuje [Map30]
                        string expectedSectionName = "[Map" + trackId + "]";

                        try
                        {
                            if (Directory.Exists(mapsPath))
                            {
                                // Musíme mazat výhradně soubory začínající prefixem "track-" plus číslem trasy
                                string expectedFilePrefix = "track-" + trackId;

                                // The wildcard "track-30*.*" also matches files of track 300 or
                                // 301. The name check below filters those out.
                                string[] fileEntries = Directory.GetFiles(mapsPath, expectedFilePrefix + "*.*", SearchOption.TopDirectoryOnly);
                                foreach (string engineMapFile in fileEntries)
                                {
                                    // Example for id 30: "track-30.rbrsp" gives "track-30" and is
                                    // deleted. "track-30_x.ini" starts with "track-30_" and is
                                    // deleted. "track-301_x.dat" passes neither test and is kept.
                                    string fileNameOnly = Path.GetFileNameWithoutExtension(engineMapFile);
                                    
                                    // Bezpečnostní kontrola: Maže se jen soubor "track-30.rbrsp" 
                                    // nebo správný formát "track-30_přípona.ini", nic cizího!
                                    if (fileNameOnly.Equals(expectedFilePrefix, StringComparison.OrdinalIgnoreCase) ||
                                        fileNameOnly.StartsWith(expectedFilePrefix + "_", StringComparison.OrdinalIgnoreCase))
                                    {
                                        try 
                                        { 
                                            // Clearing attributes first lets read-only files be
                                            // deleted. Each file's failure is swallowed, so the
                                            // remaining files are still tried.
                                            File.SetAttributes(engineMapFile, FileAttributes.Normal);
                                            File.Delete(engineMapFile); 
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        catch (Exception) { /* Tiché ošetření výjimky mazání souborů */ }

                        // Smazání bloku jen a právě sekce s číslem tratě [Map30]
                        if (!string.IsNullOrEmpty(iniContent))
                        {
                            // Skipped when tracks.ini was missing or empty. Each pass removes one
                            // section, such as "[Map30]", from the accumulated text.
                            iniContent = RemoveIniSection(iniContent, expectedSectionName);
                        }

                        // Runs even when file deletion failed, because those errors are swallowed
                        // above.
                        SaveTrackVersion(relatedTrack.ApiItem.Id, "");
                    }

                    // If removing the sections leaves nothing, the file is written empty.
                    if (File.Exists(localTracksIniPath))
                    {
                        // The edited text is sorted and reformatted before the single write, in
                        // the same Encoding.Default used to read it.
                        iniContent = SortTracksIniContent(iniContent);
                        File.WriteAllText(localTracksIniPath, CleanIniFormatting(iniContent), Encoding.Default);
                    }

                    CustomMessageBox.Show(relatedTracks.Count > 1 
                        ? T("MsgSharedRemoved", "Celý balíček tratí byl úspěšně odstraněn.") 
                        : string.Format(T("MsgTrackRemoved", "Trať '{0}' byla úspěšně odstraněna."), trackVm.DisplayName), 
                        T("TitleRemoved", "Odstraněno"), MessageBoxButton.OK, MessageBoxImage.Information);
                    
                    // Reloading rebuilds the cards so the removed tracks show as not installed.
                    // The return keeps control from reaching the install call.
                    LoadTracksData();
                    return;
                }
            }

            // Reached for tracks that are not installed and for confirmed updates, with the same
            // archive and related tracks used for removal.
            await InstallTrackAsync(trackVm, launcherFile, urlLauncher, relatedTracks);
        }

        /// <summary>
        /// The tracks installed or removed together with trackVm: those sharing its launcher URL
        /// (lower case), or trackVm alone without one.
        /// </summary>
        private List<TrackViewModel> GetRelatedTracks(TrackViewModel trackVm, string sharedUrlLower)
        {
            // The URL is trimmed and lower-cased on both sides of the comparison. With a URL, the
            // result is every loaded track whose file list contains it. It can be the single track
            // itself when no other track shares the archive.
            return !string.IsNullOrEmpty(sharedUrlLower) 
                ? trackViewModels.Where(t => t.Files != null && t.Files.Any(f => f.UrlLauncher?.Trim().ToLower() == sharedUrlLower)).ToList()
                : new List<TrackViewModel> { trackVm };
        }

        /// <summary>
        /// Downloads the shared archive, extracts it, copies files into the game and merges
        /// tracks.ini. It then saves a version for every related track, because one archive
        /// installs all of them.
        /// </summary>
        private async Task InstallTrackAsync(TrackViewModel trackVm, RbrApiFile launcherFile, string urlLauncher, List<TrackViewModel> relatedTracks)
        {
            // STAŽENÍ INSTALACE==================================================================================
            if (launcherFile == null || string.IsNullOrEmpty(urlLauncher))
            {
                // Covers both a file list without any launcher URL and a URL that is empty after
                // trimming.
                CustomMessageBox.Show(T("MsgNoArchive", "Trať zatím nemá v API instalační archiv."), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // For example, with 3 related tracks the title is the clicked track's name plus a
            // suffix that counts 2 more stages.
            string packDisplayName = trackVm.DisplayName + (relatedTracks.Count > 1 ? string.Format(T("TxtTrackPackSuffixLong", " (+ {0} další RZ v balíku)"), relatedTracks.Count - 1) : "");

            var progressArea = FindName("InlineProgressArea") as Border;
            if (progressArea != null) progressArea.Visibility = Visibility.Visible;

            var txtDownloadingLabel = FindName("TxtDownloadingLabel") as TextBlock;
            if (txtDownloadingLabel != null) txtDownloadingLabel.Text = trackVm.UpdateAvailable ? T("TxtUpdating", "Aktualizace: ") : T("TxtDownloading", "Stahování: ");

            var txtProgressTitle = FindName("TxtProgressTitle") as TextBlock;
            if (txtProgressTitle != null) txtProgressTitle.Text = packDisplayName;

            // The token comes from StartCancellableDownload and is paired with
            // EndCancellableDownload in the finally block, on every outcome.
            var token = StartCancellableDownload();

            // Eight GUID characters keep archive names from colliding with earlier leftovers in
            // the temp folder.
            string archivePath = Path.Combine(Path.GetTempPath(), "trackpack_" + Guid.NewGuid().ToString().Substring(0, 8) + ".7z");
            string tempExtractPath = null;
            
            try
            {
                await DownloadFileWithProgressAsync(urlLauncher, archivePath, packDisplayName, token);
                // A cancel that arrives just after the download completes still stops the run
                // before anything is extracted.
                token.ThrowIfCancellationRequested(); 
                UnblockFile(archivePath);

                // Each install extracts into its own fresh folder, so files from other runs are
                // not mixed in.
                tempExtractPath = Path.Combine(Path.GetTempPath(), "RBR_Track_API_" + Guid.NewGuid().ToString().Substring(0, 8));
                Directory.CreateDirectory(tempExtractPath);
                
                Dispatcher.Invoke(() => ShowInlineProgress(T("TxtExtracting", "Rozbaluji data: "), packDisplayName));
                await ExtractArchiveAsync(archivePath, tempExtractPath);
                
                // Files are copied before tracks.ini is merged, so the ini never lists a stage
                // whose files were not copied. The temp folder is removed after both steps
                // finish, and again in finally if a step fails.
                CopyTrackFilesSafe(tempExtractPath, currentGamePath);
                UpdateLocalTracksIni(tempExtractPath, currentGamePath);
                SafeDeleteDirectory(tempExtractPath);

                foreach (var relatedTrack in relatedTracks)
                {
                    // First cannot fail here. Every related track matched the shared URL, and in
                    // the single-track case launcherFile was checked non-null above.
                    var primaryFile = relatedTrack.ApiItem.Files.First(f => !string.IsNullOrEmpty(f.UrlLauncher));
                    // The saved value is the server version, or a date fallback, worked out by
                    // GetVersionToSave.
                    SaveTrackVersion(relatedTrack.ApiItem.Id, GetVersionToSave(primaryFile));
                }
                
                Dispatcher.Invoke(() => CustomMessageBox.Show(T("MsgTracksProcessed", "Vše úspěšně zpracováno!"), T("MsgDone", "Hotovo"), MessageBoxButton.OK, MessageBoxImage.Information));
            }
            catch (OperationCanceledException) 
            {
                // Files already copied before the cancel stay in place. Only the archive and the
                // temp folder are cleaned up.
                CustomMessageBox.Show(T("MsgDownloadCanceled", "Stahování bylo zrušeno. Dokončené tratě jsou nainstalované."), T("TitleCanceled", "Zrušeno"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) 
            {
                // Any other failure in download, extraction, copy or ini merge shows the exception
                // message. Versions are then not saved, because that loop comes after the failing
                // step.
                CustomMessageBox.Show(string.Format(T("MsgGenericError", "Chyba:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // A failed delete of the archive is ignored. tempExtractPath is still null here if
                // the download failed or was cancelled before the folder was made.
                if (File.Exists(archivePath)) { try { File.Delete(archivePath); } catch {} }
                SafeDeleteDirectory(tempExtractPath);
                EndCancellableDownload();

                // Runs after success, cancel or error, so the cards always reflect what is now on
                // disk.
                LoadTracksData();
            }
        }

        /// <summary>
        /// The version saved for an installed file: its version string, else its date.
        /// </summary>
        private string GetVersionToSave(RbrApiFile primaryFile)
        {
            // A non-empty Version is returned as is. Otherwise a positive Date, in Unix seconds,
            // becomes a local "yyyy-MM-dd" string. If Date is 0 or negative and the version is
            // empty, the empty or null version is returned unchanged.
            string exactServerVersion = primaryFile.Version;
            string fallbackDate = "";
            if (primaryFile.Date > 0)
            {
                fallbackDate = DateTime.UnixEpoch.AddSeconds(primaryFile.Date).ToLocalTime().ToString("yyyy-MM-dd");
            }
            if (string.IsNullOrEmpty(exactServerVersion) && !string.IsNullOrEmpty(fallbackDate)) exactServerVersion = fallbackDate;
            return exactServerVersion;
        }

        /// <summary>
        /// Requires a game path and an existing RichardBurnsRally.ini. Each WriteIni result is
        /// folded into saved with &amp;=, which does not short-circuit, so every write is still
        /// attempted after one fails. Any failure is reported only after the wrapper has been
        /// applied.
        /// </summary>
        private async void BtnSaveGraphics_Click(object? sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(currentGamePath))
            {
                CustomMessageBox.Show(T("MsgSetPathFirst", "Nejdřív nastav cestu ke hře v záložce Začínáme!"), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var rbriniPath = Path.Combine(currentGamePath, "RichardBurnsRally.ini");
            if (!File.Exists(rbriniPath))
            {
                CustomMessageBox.Show(T("MsgRbrIniNotFound", "Soubor RichardBurnsRally.ini nebyl nalezen."), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                bool saved = true;
                var cmbRes = FindName("CmbRes") as ComboBox;
                if (cmbRes != null && cmbRes.SelectedItem is ComboBoxItem resSel)
                {
                    // An item like "1920x1080" splits into width and height. Any text without
                    // exactly one 'x' writes no resolution.
                    var parts = resSel.Content.ToString()?.Split('x');
                    if (parts != null && parts.Length == 2)
                    {
                        saved &= WriteIni("Settings", "XRes", parts[0], rbriniPath);
                        saved &= WriteIni("Settings", "YRes", parts[1], rbriniPath);
                    }
                }

                var cmbWindowMode = FindName("CmbWindowMode") as ComboBox;
                if (cmbWindowMode != null)
                {
                    // Index 0 is exclusive fullscreen, 1 is windowed, and 2 is a borderless
                    // fullscreen window through the NGP section. Any other index writes nothing.
                    // ScreenMode is 0 only when windowed.
                    if (cmbWindowMode.SelectedIndex == 0)
                    {
                        saved &= WriteIni("Settings", "Fullscreen", "true", rbriniPath);
                        saved &= WriteIni("NGP", "fullscreenWindow", "0", rbriniPath);
                        saved &= WriteIni("Settings", "ScreenMode", "1", rbriniPath);
                    }
                    else if (cmbWindowMode.SelectedIndex == 1)
                    {
                        saved &= WriteIni("Settings", "Fullscreen", "false", rbriniPath);
                        saved &= WriteIni("NGP", "fullscreenWindow", "0", rbriniPath);
                        saved &= WriteIni("Settings", "ScreenMode", "0", rbriniPath);
                    }
                    else if (cmbWindowMode.SelectedIndex == 2)
                    {
                        saved &= WriteIni("Settings", "Fullscreen", "false", rbriniPath);
                        saved &= WriteIni("NGP", "fullscreenWindow", "1", rbriniPath);
                        saved &= WriteIni("Settings", "ScreenMode", "1", rbriniPath);
                    }
                }

                var cmbRenderQuality = FindName("CmbRenderQuality") as ComboBox;
                if (cmbRenderQuality != null)
                    saved &= WriteIni("Settings", "RenderQuality", cmbRenderQuality.SelectedIndex == 1 ? "low" : "high", rbriniPath);

                var cmbParticleQuality = FindName("CmbParticleQuality") as ComboBox;
                if (cmbParticleQuality != null)
                {
                    // Index 1 is low and 2 is off. Any other index, including no selection, stays
                    // high.
                    string val = "high";
                    if (cmbParticleQuality.SelectedIndex == 1) val = "low";
                    else if (cmbParticleQuality.SelectedIndex == 2) val = "off";
                    saved &= WriteIni("Settings", "ParticleQuality", val, rbriniPath);
                }

                var chkReflections = FindName("ChkReflections") as CheckBox;
                if (chkReflections != null)
                    saved &= WriteIni("Settings", "UseCubicEnvironmentMaps", chkReflections.IsChecked == true ? "true" : "false", rbriniPath);

                var chkCarShadows = FindName("ChkCarShadows") as CheckBox;
                if (chkCarShadows != null)
                    saved &= WriteIni("Settings", "RenderCarShadow", chkCarShadows.IsChecked == true ? "true" : "false", rbriniPath);

                // A missing control counts as index 0 or unchecked.
                int selectedApi = (FindName("CmbGraphicsApi") as ComboBox)?.SelectedIndex ?? 0;
                int selectedAa = (FindName("CmbAntiAliasing") as ComboBox)?.SelectedIndex ?? 0;
                int selectedVulkanVersion = (FindName("CmbVulkanVersion") as ComboBox)?.SelectedIndex ?? 0;
                bool showHud = (FindName("ChkFpsHud") as CheckBox)?.IsChecked == true;
                bool vSyncVal = (FindName("ChkVsync") as CheckBox)?.IsChecked == true;

                // The in-game FPS counter is enabled only for API index 0 with the HUD checked.
                // For other APIs ShowFPS is written false.
                bool showSoftwareFps = (selectedApi == 0) && showHud;

                // These two audio settings are forced on every save, whatever the UI shows.
                saved &= WriteIni("Settings", "UseSoftwareAudio", "true", rbriniPath);
                saved &= WriteIni("Settings", "UseEAX", "false", rbriniPath);
                saved &= WriteIni("Settings", "ShowFPS", showSoftwareFps ? "true" : "false", rbriniPath);

                saved &= WriteIni("NGP", "vSyncActive", vSyncVal ? "1" : "0", rbriniPath);

                // These four writes to the program's own ini are not added to saved, so a failure
                // here does not trigger the error below.
                var fullIni = Path.GetFullPath(iniConfigPath);
                WriteIni("Graphics", "API", selectedApi.ToString(), fullIni);
                WriteIni("Graphics", "AA", selectedAa.ToString(), fullIni);
                WriteIni("Graphics", "VulkanVersion", selectedVulkanVersion.ToString(), fullIni);
                WriteIni("Graphics", "ShowHUD", showHud ? "true" : "false", fullIni);

                // Runs before the saved check, so the wrapper is applied even if a
                // RichardBurnsRally.ini write failed.
                await ApplyGraphicsWrapperAsync(selectedApi, selectedAa, selectedVulkanVersion, showHud);

                // The thrown exception is caught below, so its text appears inside the general
                // graphics-save error message.
                if (!saved) throw new IOException(string.Format(T("MsgWriteError", "Chyba při zápisu: {0}"), rbriniPath));
                CustomMessageBox.Show(T("MsgGraphicsSaved", "Nastavení grafiky bylo úspěšně uloženo!"), T("TitleSaved", "Uloženo"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(string.Format(T("MsgGraphicsSaveError", "Došlo k chybě při ukládání grafiky:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
