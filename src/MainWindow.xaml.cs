/*
 * Runs the launcher's main window: on load it fetches translations, reads the game path from the
 * ini, checks the installation when a path is set, then loads updates and the car and track
 * catalog in the background. Each remote resource (language JSON, car and track CSVs, API catalog,
 * upgrade parts, stage thumbnails) is fetched with the shared static HttpClient and written to a
 * local cache, and that cache is read back when the download throws. Translated texts sit in the
 * static langStrings dictionary and are read through T, so any code can ask for a text with a
 * Czech fallback before or after loading. Car upgrades are drawn as toggle buttons whose state is
 * read from, and written back to, the car's ini files, and the panel is rebuilt after every click
 * so it matches the files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using SevenZipExtractor;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TalneRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the one HttpClient that every fetch in this class shares except the thumbnail
        /// sync, which creates its own. It follows redirects, keeps cookies between requests,
        /// unpacks gzip and deflate bodies, and sends a fixed User-Agent.
        /// </summary>
        static MainWindow()
        {
            // Allows TLS 1.2 and 1.3 for the legacy ServicePointManager networking stack.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            var handler = new System.Net.Http.HttpClientHandler
            {
                AllowAutoRedirect = true,
                UseCookies = true,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            httpClient = new System.Net.Http.HttpClient(handler);
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TalneRo/1.0");
        }

        /// <summary>
        /// Picks a language, then fills langStrings in this order: the server file for that
        /// language, its cached copy, the English server file, the English cache. The first step
        /// that works stops the chain. Whatever happens, the finally block applies translations on
        /// the UI thread, so the window always gets texts, falling back through T when nothing
        /// loaded.
        /// </summary>
        private async System.Threading.Tasks.Task LoadLanguageAsync()
        {
            try
            {
                string iniPath = System.IO.Path.GetFullPath(iniConfigPath);
                // An empty saved value means the user never chose a language, so the system UI
                // language is used and the choice is written back at the end.
                string savedLang = ReadIni("General", "Language", iniPath, "").Trim().ToLower();
                string sysLang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

                string targetLang = string.IsNullOrEmpty(savedLang) ? sysLang : savedLang;
                // Slovak maps to the Czech file, so a system language of "sk" loads lang_cs.json
                // and currentLang becomes "cs".
                if (targetLang == "cs" || targetLang == "sk")
                {
                    targetLang = "cs";
                    currentLang = "cs";
                    if (string.IsNullOrEmpty(savedLang)) WriteIni("General", "Language", "cs", iniPath, false);
                }

                string cacheDir = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cache", "language");
                System.IO.Directory.CreateDirectory(cacheDir);

                string url = "https://downloads.example/files/lang_" + targetLang + ".json";
                string cachePath = System.IO.Path.Combine(cacheDir, "lang_" + targetLang + ".json");
                bool downloadSuccess = false;

                try
                {
                    // A successful download also refreshes the cache; a failed cache write is
                    // ignored so it can't undo the download.
                    string json = await httpClient.GetStringAsync(url);
                    langStrings = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
                    currentLang = targetLang;
                    downloadSuccess = true;
                    try { File.WriteAllText(cachePath, json, Encoding.UTF8); } catch { }
                }
                catch
                {
                    // Internet failed, check cache
                    if (File.Exists(cachePath))
                    {
                        try
                        {
                            langStrings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(cachePath, Encoding.UTF8));
                            currentLang = targetLang;
                            downloadSuccess = true;
                        }
                        catch { }
                    }
                }

                // English is the second choice. currentLang is set to "en" before the attempt, so
                // if English fails as well, "en" is still what gets saved. For example, a system
                // language of "de" with no server and no cache leaves currentLang at "en".
                if (!downloadSuccess && targetLang != "en")
                {
                    currentLang = "en";
                    url = "https://downloads.example/files/lang_en.json";
                    cachePath = System.IO.Path.Combine(cacheDir, "lang_en.json");

                    try
                    {
                        string json = await httpClient.GetStringAsync(url);
                        langStrings = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
                        downloadSuccess = true;
                        try { File.WriteAllText(cachePath, json, Encoding.UTF8); } catch { }
                    }
                    catch
                    {
                        if (File.Exists(cachePath))
                        {
                            try
                            {
                                langStrings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(cachePath, Encoding.UTF8));
                                downloadSuccess = true;
                            }
                            catch { }
                        }
                    }
                }

                // Reached only when all four sources failed. The message is shown on the UI thread
                // because the awaits above may resume elsewhere.
                if (!downloadSuccess)
                {
                    this.Dispatcher.Invoke(() =>
                        CustomMessageBox.Show("Unable to load translation files from the server or local cache.\nThe launcher will use the default language.\n\nPlease check your internet connection and ensure the 'cache' folder is present.",
                            "Language Error", MessageBoxButton.OK, MessageBoxImage.Warning)
                    );
                }

                // A language the user picked before is never overwritten; only a first run stores
                // the language that was resolved.
                if (string.IsNullOrEmpty(savedLang)) WriteIni("General", "Language", currentLang, iniPath, false);
            }
            finally
            {
                this.Dispatcher.Invoke(() =>
                {
                    ApplyTranslations();
                });
            }
        }
        // The loaded language's texts; null until LoadLanguageAsync has loaded a file.
        private static Dictionary<string, string> langStrings;
        /// <summary>
        /// Starts as "cs". LoadLanguageAsync sets it to the language that actually loaded, or to
        /// "en" once the English fallback is tried.
        /// </summary>
        private string currentLang = "cs";
        private static readonly HttpClient httpClient;
        // The running download's cancel source, null while nothing is downloading.
        private System.Threading.CancellationTokenSource _downloadCts;

        /// <summary>
        /// Win32 ini writer, used directly here for a single key in the game's own ini.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);

        /// <summary>
        /// The loaded language's text for key, else the Czech fallback (also while nothing is
        /// loaded).
        /// </summary>
        public static string T(string key, string fallback)
        {
            // Empty strings in the language file count as missing, so a blank translation never
            // hides the fallback.
            if (langStrings != null && langStrings.TryGetValue(key, out string text) && !string.IsNullOrEmpty(text)) return text;
            return fallback;
        }

        private string currentGamePath = "";
        private readonly string iniConfigPath = "TalneRo.ini";
        private readonly string updateConfigUrl = "https://downloads.example/files/files.json";

        private Dictionary<string, List<CarUpgrade>> carUpgradesDict = new Dictionary<string, List<CarUpgrade>>();

        private string listCarsUrl = "https://downloads.example/files/RBRCarsSpec.csv";
        private string listTracksUrl = "https://downloads.example/files/list_tracks.csv";
        private string latestNgpDownloadUrl = "";
        private string latestNgpVersion = "";
        private string solvezaDownloadUrl = "";
        private string pacenoteDownloadUrl = "";
        private string wrappersDownloadUrl = "";

        /// <summary>
        /// One car name per slot; the array is fixed at eight entries.
        /// </summary>
        private string[] activeSlotCars = new string[8];
        private List<RbrApiItem> allServerCars = new List<RbrApiItem>();
        /// <summary>
        /// Rows from the cars CSV, keyed by the integer in each row's first column (see
        /// ParseCsvToDict).
        /// </summary>
        private Dictionary<int, Dictionary<string, string>> csvCarData = new Dictionary<int, Dictionary<string, string>>();

        private List<RbrApiItem> allServerTracks = new List<RbrApiItem>();
        private Dictionary<int, Dictionary<string, string>> csvTrackData = new Dictionary<int, Dictionary<string, string>>();
        private List<TrackViewModel> trackViewModels = new List<TrackViewModel>();

        private string currentOpenedCarPhysics = "";
        private string currentOpenedCarIdKey = "";
        private string currentOpenedCarFolder = "";
        private string currentOpenedCarIniPath = "";
        /// <summary>
        /// Starts at -1.
        /// </summary>
        private int currentSlotIndex = -1;
        private int currentTracksLimit = 40;

        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Whether the ini existed is checked before LoadLanguageAsync, because that method may
        /// create the ini when it stores the language. Language loading is awaited so that every
        /// later T call sees the loaded texts. The launcher update check is not awaited and runs
        /// alongside the rest.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            bool iniExisted = File.Exists(System.IO.Path.GetFullPath(iniConfigPath));
            await LoadLanguageAsync();
            CheckLauncherUpdateAsync();
            var apiCombo = this.FindName("CmbGraphicsApi") as ComboBox;
            if (apiCombo != null) apiCombo.SelectionChanged += (s, ev) => UpdateGraphicsUI();

            string iniPath = System.IO.Path.GetFullPath(iniConfigPath);
            // An existing ini wins even if its GamePath is empty; the default folder is only
            // probed when no ini existed before LoadLanguageAsync wrote one.
            if (iniExisted)
                currentGamePath = ReadIni("General", "GamePath", iniPath, "");
            else if (System.IO.Directory.Exists(@"C:\Games\RBR\"))
                currentGamePath = @"C:\Games\RBR\";

            var txtPath = this.FindName("TxtGamePath") as TextBox;
            if (txtPath != null) txtPath.Text = string.IsNullOrEmpty(currentGamePath) ? T("MsgNotSetYet", "Zatím nenastaveno...") : currentGamePath;

            // The installation checks and settings loaders run only once a game path is known;
            // without one, the window shows only the "not set" text.
            if (!string.IsNullOrEmpty(currentGamePath))
            {
                CheckSolvezaInstallation();
                CheckNgpInstallation();
                CheckSystemRequirements();
                CheckPacenoteInstallation();
                LoadCredentials();
                LoadGraphicsSettings();
                LoadGlobalSettingsUI();
                LoadGameSettingsUI();
                UpdateDiskSpace();
            }

            ShowTab(this.FindName("BtnGettingStarted") as Button, this.FindName("TabGettingStarted") as UIElement);
            // Not awaited, so the Getting Started tab appears before the update check and catalog
            // download finish.
            InitializeDataAsync();
        }

        /// <summary>
        /// Update check first, then the catalog, one after the other.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeDataAsync()
        {
            await CheckUpdatesAsync();
            await LoadCatalogDataAsync();
        }

        private string GetCsvValue(Dictionary<string, string> dict, string key)
        {
            // Returns "" for a null row or a missing column. Values from ParseCsvToDict are
            // already trimmed; trimming here covers rows built any other way.
            if (dict != null && dict.TryGetValue(key, out string val)) return val.Trim();
            return "";
        }

        private void SetNgpHeadGasketDurability()
        {
            if (string.IsNullOrEmpty(currentGamePath)) return;
            string rbriniPath = System.IO.Path.Combine(currentGamePath, "richardburnsrally.ini");
            // WritePrivateProfileString can create a missing file, so the existence check keeps a
            // bare richardburnsrally.ini from being made in a folder that has none.
            if (File.Exists(rbriniPath))
            {
                WritePrivateProfileString("NGP", "headGasketDurability", "10", rbriniPath);
            }
        }


        /// <summary>
        /// Loads upgrade parts, then downloads the cars CSV, the tracks CSV and the API catalog in
        /// that order, saving each to the game's TalneRo\cache folder when a game path is set. An
        /// exception at any step drops to the catch, which reloads every cache file that exists.
        /// The finally rebuilds the car and track views on the UI thread in every case, including
        /// the early return when there is no cache folder.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCatalogDataAsync()
        {
            await LoadCarUpgradesAsync();

            string cacheDir = "";
            string carsCsvPath = "";
            string tracksCsvPath = "";
            string carsCachePath = "";
            string tracksCachePath = "";

            if (!string.IsNullOrEmpty(currentGamePath))
            {
                cacheDir = System.IO.Path.Combine(currentGamePath, "TalneRo", "cache");
                System.IO.Directory.CreateDirectory(cacheDir);

                carsCsvPath = System.IO.Path.Combine(cacheDir, "cars.csv");
                tracksCsvPath = System.IO.Path.Combine(cacheDir, "tracks.csv");
                carsCachePath = System.IO.Path.Combine(cacheDir, "api_cars.json");
                tracksCachePath = System.IO.Path.Combine(cacheDir, "api_tracks.json");
            }

            try
            {
                string carsCsv = await httpClient.GetStringAsync(listCarsUrl);
                if (!string.IsNullOrEmpty(carsCsvPath))
                    System.IO.File.WriteAllText(carsCsvPath, carsCsv, System.Text.Encoding.UTF8);

                // Clearing before parsing means a row missing from the new CSV won't survive from
                // an earlier load.
                csvCarData.Clear();
                ParseCsvToDict(carsCsv, csvCarData);

                string tracksCsv = await httpClient.GetStringAsync(listTracksUrl);
                if (!string.IsNullOrEmpty(tracksCsvPath))
                    System.IO.File.WriteAllText(tracksCsvPath, tracksCsv, System.Text.Encoding.UTF8);

                csvTrackData.Clear();
                ParseCsvToDict(tracksCsv, csvTrackData);

                RbrApiResponse response = await RbrApiManager.GetCatalogAsync();
                if (response != null && response.Items != null)
                {
                    // The combined catalog is split by Type; items with any other type are
                    // dropped.
                    allServerCars = response.Items.Where(i => i.Type == "car").ToList();
                    allServerTracks = response.Items.Where(i => i.Type == "track").ToList();

                    if (!string.IsNullOrEmpty(carsCachePath))
                    {
                        System.IO.File.WriteAllText(carsCachePath, JsonSerializer.Serialize(allServerCars), System.Text.Encoding.UTF8);
                        System.IO.File.WriteAllText(tracksCachePath, JsonSerializer.Serialize(allServerTracks), System.Text.Encoding.UTF8);
                    }
                }
            }
            catch (Exception)
            {
                // Without a game path there is no cache to fall back on, so the lists keep
                // whatever they held before. The finally block still runs after this return.
                if (string.IsNullOrEmpty(cacheDir)) return;

                try
                {
                    if (System.IO.File.Exists(carsCsvPath))
                    {
                        csvCarData.Clear();
                        ParseCsvToDict(System.IO.File.ReadAllText(carsCsvPath, System.Text.Encoding.UTF8), csvCarData);
                    }
                    if (System.IO.File.Exists(tracksCsvPath))
                    {
                        csvTrackData.Clear();
                        ParseCsvToDict(System.IO.File.ReadAllText(tracksCsvPath, System.Text.Encoding.UTF8), csvTrackData);
                    }
                    if (System.IO.File.Exists(carsCachePath))
                        allServerCars = JsonSerializer.Deserialize<List<RbrApiItem>>(System.IO.File.ReadAllText(carsCachePath, System.Text.Encoding.UTF8)) ?? new List<RbrApiItem>();
                    if (System.IO.File.Exists(tracksCachePath))
                        allServerTracks = JsonSerializer.Deserialize<List<RbrApiItem>>(System.IO.File.ReadAllText(tracksCachePath, System.Text.Encoding.UTF8)) ?? new List<RbrApiItem>();
                }
                catch { }
            }
            finally
            {
                // Invoke waits for the UI thread, so both views are rebuilt before the task
                // completes.
                this.Dispatcher.Invoke(() => { LoadCarsData(); LoadTracksData(); });
            }
        }

        private async System.Threading.Tasks.Task LoadCarUpgradesAsync()
        {
            // The tick count makes each request URL unique, so every call asks the server for a
            // fresh copy.
            string url = $"https://downloads.example/files/parts.json?v={DateTime.Now.Ticks}";
            string cachePath = "";

            if (!string.IsNullOrEmpty(currentGamePath))
            {
                string cacheDir = System.IO.Path.Combine(currentGamePath, "TalneRo", "cache");
                System.IO.Directory.CreateDirectory(cacheDir);
                cachePath = System.IO.Path.Combine(cacheDir, "parts.json");
            }
            else
            {
                // With no game path, the parts cache goes to the user's temp folder instead, so an
                // offline start can still reuse a previous download.
                cachePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "solveza_parts.json");
            }

            try
            {
                string json = await httpClient.GetStringAsync(url);
                carUpgradesDict = JsonSerializer.Deserialize<Dictionary<string, List<CarUpgrade>>>(json) ?? new Dictionary<string, List<CarUpgrade>>();
                if (!string.IsNullOrEmpty(cachePath))
                {
                    try { System.IO.File.WriteAllText(cachePath, json, System.Text.Encoding.UTF8); } catch { }
                }
            }
            catch (Exception)
            {
                // If the download and the cache both fail, carUpgradesDict keeps its earlier
                // contents, which is empty on the first load.
                if (!string.IsNullOrEmpty(cachePath) && System.IO.File.Exists(cachePath))
                {
                    try
                    {
                        var cachedJson = System.IO.File.ReadAllText(cachePath, System.Text.Encoding.UTF8);
                        carUpgradesDict = JsonSerializer.Deserialize<Dictionary<string, List<CarUpgrade>>>(cachedJson) ?? new Dictionary<string, List<CarUpgrade>>();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Rebuilds the upgrade buttons for one car. It looks up the car's upgrades by its
        /// lower-cased folder name, reads each target's current value from the car ini or its
        /// _settings.ini, and sets each button's state from those values. Any exception clears
        /// nothing further and is shown in a message box.
        /// </summary>
        private void GenerateCarUpgradesUI(string carFolderName, string carIniPath)
        {
            try
            {
                var panel = this.FindName("PanelCarUpgrades") as WrapPanel;
                if (panel == null) return;
                // Cleared before the early returns, so a car with no name or no upgrades ends up
                // with an empty panel.
                panel.Children.Clear();
                if (string.IsNullOrEmpty(carFolderName) || carUpgradesDict == null) return;

                if (carUpgradesDict.TryGetValue(carFolderName.ToLower(), out var upgrades))
                {
                    foreach (var upgrade in upgrades)
                    {
                        // An upgrade with no targets has nothing to read or write, so it gets no
                        // button.
                        if (upgrade.Targets == null || upgrade.Targets.Count == 0) continue;

                        // A button has three states if any target defines a mid value. Targets
                        // without one then use their off value as their mid value.
                        bool isThreeState = upgrade.Targets.Any(t => t.MidValue != null);
                        bool? isChecked = false;

                        if (isThreeState)
                        {
                            bool allOn = true; bool allMid = true;
                            foreach (var t in upgrade.Targets)
                            {
                                // A target whose File is "settings" uses the sibling settings ini;
                                // for example, "C:\cars\evo.ini" becomes
                                // "C:\cars\evo_settings.ini".
                                string targetFile = t.File == "settings" ? carIniPath.Replace(".ini", "_settings.ini") : carIniPath;
                                string val = ReadIni(t.Section, t.Key, targetFile, t.OffValue ?? "");

                                if (!string.Equals(val, t.OnValue, StringComparison.OrdinalIgnoreCase)) allOn = false;
                                string expectedMid = t.MidValue ?? t.OffValue;
                                if (!string.Equals(val, expectedMid, StringComparison.OrdinalIgnoreCase)) allMid = false;
                            }
                            // "All on" is tested first. For example, with targets A (on "1", mid
                            // "2", off "0") and B (on "1", no mid, off "0"): values A=2, B=0 give
                            // the mid state (null); A=1, B=1 give checked; A=1, B=0 give
                            // unchecked.
                            if (allOn) isChecked = true; else if (allMid) isChecked = null; else isChecked = false;
                        }
                        else
                        {
                            // Two-state buttons read only the first target; the other targets are
                            // written on click but not read here.
                            var t0 = upgrade.Targets[0];
                            string targetFile = t0.File == "settings" ? carIniPath.Replace(".ini", "_settings.ini") : carIniPath;
                            string val = ReadIni(t0.Section, t0.Key, targetFile, t0.OffValue ?? "");
                            isChecked = (val ?? "").Equals(t0.OnValue ?? "", StringComparison.OrdinalIgnoreCase);
                        }

                        var container = new Grid { Width = 30, Height = 22, Margin = new Thickness(2, 0, 2, 0), Background = Brushes.Transparent };
                        // Per-type icon width inside the fixed 30×22 container; unknown types get
                        // 26.
                        double iconSize = upgrade.Type.ToLower() switch
                        {
                            "daylights" => 26, "headlights" => 26, "extralights" => 26,
                            "bumper" => 30, "safari" => 20, "mudflaps" => 20,
                            "roofintake" => 32, "bonnetvents" => 28, _ => 26
                        };

                        var path = new System.Windows.Shapes.Path
                        {
                            Data = System.Windows.Media.Geometry.Parse(GetIconForType(upgrade.Type)),
                            Stretch = System.Windows.Media.Stretch.Uniform,
                            Width = iconSize,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Fill = new System.Windows.Media.SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(GetColorForType(upgrade.Type)))
                        };

                        container.Children.Add(path);

                        // These five types use the white button style; all others use the default
                        // upgrade style.
                        bool isWhiteButton = upgrade.Type.ToLower() == "mudflaps" || upgrade.Type.ToLower() == "bumper" || upgrade.Type.ToLower() == "safari" || upgrade.Type.ToLower() == "bonnetvents" || upgrade.Type.ToLower() == "roofintake";
                        Style btnStyle = isWhiteButton ? this.TryFindResource("CarUpgradeButtonStyleWhite") as Style : this.TryFindResource("CarUpgradeButtonStyle") as Style;

                        // The Tag carries the upgrade and the ini path, so the click handler needs
                        // no lookup.
                        var btn = new System.Windows.Controls.Primitives.ToggleButton
                        {
                            Content = container,
                            ToolTip = T("Upg_" + upgrade.Id, upgrade.Label ?? "Doplněk"),
                            IsThreeState = isThreeState,
                            IsChecked = isChecked,
                            Style = btnStyle,
                            Tag = new Tuple<CarUpgrade, string>(upgrade, carIniPath),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 5, 0)
                        };

                        btn.Click += BtnUpgrade_Click;
                        panel.Children.Add(btn);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Chyba při vykreslování tlačítek doplňků:\n" + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the values for the state the button has reached into each target's file, then
        /// rebuilds the panel from the files for the car that is open now.
        /// </summary>
        private void BtnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Primitives.ToggleButton btn) || btn.Tag == null) return;
            var data = (Tuple<CarUpgrade, string>)btn.Tag;
            var upgrade = data.Item1;
            string path = data.Item2;

            bool isThreeState = upgrade.Targets.Any(t => t.MidValue != null);

            // WPF advances a three-state ToggleButton before Click fires, in the order off, on,
            // mid, off, so the state it reached is the one to write.
            var state = btn.IsChecked;

            foreach (var target in upgrade.Targets)
            {
                // The off value is the default. Checked writes the on value; the mid state writes
                // the mid value, or the off value when the target has none.
                string valueToWrite = target.OffValue;
                if (state == true) valueToWrite = target.OnValue;
                else if (state == null && isThreeState) valueToWrite = target.MidValue ?? target.OffValue;

                string targetFile = path;
                if (target.File == "settings") targetFile = path.Replace(".ini", "_settings.ini");

                // Targets whose file doesn't exist are skipped, so a car without a _settings.ini
                // still gets its main ini updated.
                if (System.IO.File.Exists(targetFile))
                {
                    WriteIni(target.Section, target.Key, valueToWrite, targetFile, true);
                }
            }

            // Rebuilding reads the values back from the files, so a write that didn't happen, or a
            // missing file, shows up as the button's real state.
            if (!string.IsNullOrEmpty(currentOpenedCarFolder))
            {
                GenerateCarUpgradesUI(currentOpenedCarFolder, currentOpenedCarIniPath);
            }
        }

        /// <summary>
        /// Reads semicolon-separated text whose first line holds the headers. Each row whose first
        /// column parses as an integer becomes a case-insensitive column→value map stored under
        /// that integer. Later rows with the same integer replace earlier ones, and rows whose
        /// first column isn't an integer are skipped. For example, "Id;Name\n5; Lancer " yields {5:
        /// {Id: "5", Name: "Lancer"}}.
        /// </summary>
        private void ParseCsvToDict(string csvData, Dictionary<int, Dictionary<string, string>> targetDict)
        {
            // Blank lines are removed, so the header is the first non-empty line.
            var lines = csvData.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length <= 0) return;

            var headers = lines[0].Split(';');

            for (int i = 1; i < lines.Length; i++)
            {
                var values = lines[i].Split(';');
                if (values.Length > 0 && int.TryParse(values[0], out int idMap))
                {
                    var rowDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Values past the last header, and headers past the last value, are both
                    // dropped, so short rows just lack those keys.
                    for (int j = 0; j < values.Length && j < headers.Length; j++)
                    {
                        rowDict[headers[j].Trim()] = values[j].Trim();
                    }
                    targetDict[idMap] = rowDict;
                }
            }
        }

        /// <summary>
        /// Downloads a preview JPEG for each track that has none in the app's images\stage_previews
        /// folder. A failed download leaves a .missing marker that suppresses retries for three
        /// days. This is async void, so callers can't await it or see its exceptions.
        /// </summary>
        private async void SyncMissingThumbnailsAsync(IEnumerable<TrackViewModel> tracks)
        {
            string cacheDir = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "images", "stage_previews");
            if (!System.IO.Directory.Exists(cacheDir)) System.IO.Directory.CreateDirectory(cacheDir);

            bool downloadedAnyNewImage = false;

            using (HttpClient client = new HttpClient())
            {
                foreach (var track in tracks)
                {
                    string localPath = System.IO.Path.Combine(cacheDir, $"{track.ApiItem.Id}.jpg");
                    string missingPath = System.IO.Path.Combine(cacheDir, $"{track.ApiItem.Id}.missing");

                    if (!System.IO.File.Exists(localPath))
                    {
                        if (System.IO.File.Exists(missingPath))
                        {
                            // The marker's write time counts as the last failure: a marker two
                            // days old skips the track, and one four days old allows another try.
                            if ((DateTime.Now - System.IO.File.GetLastWriteTime(missingPath)).TotalDays < 3) continue;
                        }

                        string downloadUrl = $"https://downloads.example/files/stage_previews/{track.ApiItem.Id}.jpg";

                        try
                        {
                            var bytes = await client.GetByteArrayAsync(downloadUrl);
                            System.IO.File.WriteAllBytes(localPath, bytes);

                            // A successful download removes an old marker so it can't block a
                            // later refresh.
                            if (System.IO.File.Exists(missingPath)) System.IO.File.Delete(missingPath);

                            // Points the view model at the local file so its bound image can
                            // switch to it.
                            track.ImageUrl = localPath;
                            downloadedAnyNewImage = true;
                        }
                        catch
                        {
                            // Writing the marker again also resets its time, so a track that keeps
                            // failing is retried at most once every three days.
                            System.IO.File.WriteAllText(missingPath, "");
                        }

                        // A 50 ms pause follows each attempted download; tracks that already have
                        // an image, or a fresh marker, go by without a wait.
                        await System.Threading.Tasks.Task.Delay(50);
                    }
                }
            }

            // The track list is refreshed once, after the loop, and only if at least one new image
            // arrived.
            if (downloadedAnyNewImage)
            {
                FilterAndSortTracks();
            }
        }
    }
}
