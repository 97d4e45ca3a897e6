/*
 * Builds the track cards and their list. LoadTracksData joins the server catalog with the CSV rows
 * by id and with the versions stored in TalneRo\versions.ini under the game folder.
 * FilterAndSortTracks filters those cards by the filter combo and the search text, sorts them and
 * shows a page that grows by 40 on each "show more" click. A track counts as installed only when
 * versions.ini holds a non-empty version for it, which SaveTrackVersion writes. Tracks can also be
 * installed by id, together with the tracks that share their archive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TalneRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The stock stages' names by their tracks.ini section.
        /// </summary>
        private static readonly Dictionary<string, string> OriginalTrackNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Map10"] = "Kaihuavaara", ["Map11"] = "Mustaselka", ["Map12"] = "Sikakama", ["Map13"] = "Autiovaara",
            ["Map14"] = "Kaihuavaara II", ["Map15"] = "Mustaselka II",
            ["Map20"] = "Harwood Forest", ["Map21"] = "Falstone", ["Map22"] = "Chirdonhead", ["Map23"] = "Shepherds Shield",
            ["Map24"] = "Harwood Forest II", ["Map25"] = "Chirdonhead II",
            ["Map31"] = "NewBobs", ["Map32"] = "Greenhills", ["Map33"] = "Mineshaft", ["Map34"] = "East-West",
            ["Map35"] = "NewBobs II", ["Map36"] = "East-West II",
            ["Map41"] = "Cote D'Arbroz", ["Map42"] = "Joux Verte", ["Map43"] = "Bisanne", ["Map44"] = "Joux Plane",
            ["Map45"] = "Joux Verte II", ["Map46"] = "Cote D'Arbroz II",
            ["Map51"] = "Noiker", ["Map52"] = "Sipirkakim", ["Map53"] = "Pirka Menoko", ["Map54"] = "Tanner",
            ["Map55"] = "Noiker II", ["Map56"] = "Tanner II",
            ["Map61"] = "Fraizer Wells", ["Map62"] = "Prospect Ridge", ["Map63"] = "Diamond Creek", ["Map64"] = "Hualapai Nation",
            ["Map65"] = "Prospect Ridge II", ["Map66"] = "Diamond Creek II",
            ["Map71"] = "Rally School Stage"
        };

        /// <summary>
        /// Stock maps with night settings (ApplySolvezaNightSettings) and no stock stage name; their
        /// tracks.ini sections are kept although they carry no StageName.
        /// </summary>
        private static readonly HashSet<string> KeepWithoutStageName = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Map16", "Map17", "Map26", "Map27", "Map47", "Map48", "Map50", "Map57", "Map60", "Map67"
        };

        /// <summary>
        /// Rebuilt from currentGamePath on every read, so it follows a path change; LoadTracksData
        /// checks for an empty game path before reading it.
        /// </summary>
        private string VersionsIniPath => Path.Combine(currentGamePath, "TalneRo", "versions.ini");

        /// <summary>
        /// Builds the track cards from the catalog tracks that have a row in the tracks CSV.
        /// </summary>
        private void LoadTracksData()
        {
            string previewDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "stage_previews");
            var list = new List<TrackViewModel>();
            foreach (var track in allServerTracks)
            {
                // Catalog tracks without a CSV row get no card at all, so they can be neither
                // searched nor counted as missing.
                if (!csvTrackData.TryGetValue(track.Id, out var row)) continue;

                // Without a game path every track reads as not installed, because the saved
                // version is "".
                string savedVersion = string.IsNullOrEmpty(currentGamePath) ? "" : ReadIni("Tracks", track.Id.ToString(), VersionsIniPath, "");
                // Only the first file entry with a launcher URL supplies the server version; later
                // entries are ignored.
                string serverVersion = track.Files?.FirstOrDefault(f => !string.IsNullOrEmpty(f.UrlLauncher))?.Version;
                bool installed = !string.IsNullOrEmpty(savedVersion);
                // A size that does not parse leaves sizeMb at 0; the invariant culture reads
                // "12.5" as 12.5 even where the decimal separator is a comma.
                double.TryParse(GetCsvValue(row, "size"), NumberStyles.Any, CultureInfo.InvariantCulture, out double sizeMb);
                string preview = Path.Combine(previewDir, $"{track.Id}.jpg");

                // UpdateAvailable means the version strings differ, not that the server's is
                // newer: saved "1.1" with server "1.0" still shows an update.
                list.Add(new TrackViewModel
                {
                    ApiItem = track,
                    DisplayName = track.Name,
                    DisplayCountry = GetCsvValue(row, "country"),
                    DisplaySurface = GetCsvValue(row, "surface"),
                    DisplayLength = GetCsvValue(row, "length"),
                    DonateLink = GetCsvValue(row, "donate"),
                    ImageUrl = File.Exists(preview) ? preview : null,
                    SizeMB = sizeMb,
                    IsInstalled = installed,
                    UpdateAvailable = installed && !string.IsNullOrEmpty(serverVersion) && serverVersion != savedVersion
                });
            }
            // The previous card list is replaced whole, so any filtering afterwards works on the
            // new data.
            trackViewModels = list;

            // Counts missing tracks over all cards, not only the page shown.
            if (FindName("TxtMissingTracksCount") is TextBlock txtMissing) txtMissing.Text = $"({trackViewModels.Count(t => !t.IsInstalled)})";
            FilterAndSortTracks();
            // Called without being awaited, so the cards are shown before their thumbnails are
            // synchronised.
            SyncMissingThumbnailsAsync(trackViewModels);
        }

        /// <summary>
        /// Shows the tracks that pass the filter combo and the search box, sorted by name, at most
        /// currentTracksLimit of them.
        /// </summary>
        private void FilterAndSortTracks()
        {
            if (!(FindName("ListTracks") is ItemsControl listTracks)) return;
            // The selection is compared by reference with the combo items found by name; any other
            // item, including no selection, lets every track through.
            object filter = (FindName("CmbTrackFilter") as ComboBox)?.SelectedItem;
            // Trimming means "  Tanner " finds Tanner; with no search box the search is "" and
            // matches everything.
            string search = (FindName("TxtSearchTracks") as TextBox)?.Text.Trim() ?? "";

            // Search is a substring match on name, country, id and file authors, so "4" matches
            // ids 4, 14 and 41.
            var filtered = trackViewModels.Where(t =>
                (filter != FindName("CmbFilterInstalled") || t.IsInstalled) &&
                (filter != FindName("CmbFilterNotInstalled") || !t.IsInstalled) &&
                (search == "" || Matches(t.DisplayName, search) || Matches(t.DisplayCountry, search) || Matches(t.ApiItem.Id.ToString(), search)
                    || (t.Files != null && t.Files.Any(f => Matches(f.Author, search)))))
                .OrderBy(t => t.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Only the first currentTracksLimit sorted matches are shown; ToList gives the list a
            // fixed copy of that page.
            listTracks.ItemsSource = filtered.Take(currentTracksLimit).ToList();
            // The button shows only while matches remain hidden: 95 matches with a limit of 80
            // shows it, 80 matches hides it.
            if (FindName("BtnShowMoreTracks") is Button btnMore) btnMore.Visibility = filtered.Count > currentTracksLimit ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Null text never matches; comparison is ordinal and ignores case.
        /// </summary>
        private static bool Matches(string text, string search)
        {
            return text != null && text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void BtnShowMoreTracks_Click(object sender, RoutedEventArgs e)
        {
            // The limit is never lowered here, so each click adds 40 more rows to whatever the
            // current filter shows.
            currentTracksLimit += 40;
            FilterAndSortTracks();
        }

        private void CmbTrackFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FilterAndSortTracks();
        }

        private void TxtSearchTracks_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder is visible only while the box is empty; whitespace alone hides it.
            if (FindName("TxtSearchPlaceholder") is UIElement placeholder && sender is TextBox box) placeholder.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
            FilterAndSortTracks();
        }

        private void SaveTrackVersion(int id, string version)
        {
            // Keyed by numeric id under [Tracks]; a non-empty value is what marks the track
            // installed on the next load.
            WriteIni("Tracks", id.ToString(), version, VersionsIniPath);
        }

        /// <summary>
        /// True when Maps\tracks.ini already has the stage's [Map&lt;id&gt;] section.
        /// </summary>
        private bool IsDuplicateTrack(string id)
        {
            string tracksIni = Path.Combine(currentGamePath, "Maps", "tracks.ini");
            // A line counts only when, once trimmed, it equals [Map<id>] ignoring case: id "45"
            // matches "  [map45]" but not "[Map45] ;note".
            return File.Exists(tracksIni) && File.ReadLines(tracksIni, System.Text.Encoding.Default)
                .Any(l => l.Trim().Equals("[Map" + id + "]", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Installs the catalog track with this id, with the tracks sharing its archive, as a
        /// track card's install does.
        /// </summary>
        private async Task DownloadAndInstallByIdAsync(string id)
        {
            // An id that does not parse leaves trackId at 0, so only a catalog track with id 0
            // could be found.
            int.TryParse(id, out int trackId);
            var apiItem = allServerTracks.FirstOrDefault(t => t.Id == trackId);
            if (apiItem == null)
            {
                CustomMessageBox.Show(string.Format(T("MsgTrackNotInCatalog", "Trať s ID '{0}' v katalogu není."), id), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A track without a card (for example, no CSV row) gets a minimal view model so it can
            // still be installed.
            var trackVm = trackViewModels.FirstOrDefault(t => t.ApiItem.Id == apiItem.Id) ?? new TrackViewModel { ApiItem = apiItem, DisplayName = apiItem.Name };
            var launcherFile = apiItem.Files?.FirstOrDefault(f => !string.IsNullOrEmpty(f.UrlLauncher));
            string urlLauncher = launcherFile?.UrlLauncher?.Trim();
            // The launcher URL is passed lowercased, or null when the track has no launcher file.
            var relatedTracks = GetRelatedTracks(trackVm, urlLauncher?.ToLower());
            // Makes sure the requested track is in the install set exactly once.
            if (!relatedTracks.Contains(trackVm)) relatedTracks.Add(trackVm);

            await InstallTrackAsync(trackVm, launcherFile, urlLauncher, relatedTracks);
        }
    }
}
