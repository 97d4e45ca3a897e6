/*
 * Manages the launcher's game-folder and menu workflow: choosing and checking the game folder,
 * switching tabs, launching the game, saving login data and force-feedback values, and comparing
 * the installed physics version with the one the server publishes. Settings are kept in INI text
 * files through ReadIni and WriteIni, which work line by line rather than through a parser. The
 * shared state is currentGamePath, set by the folder browser and read by almost every other
 * method. BtnBrowseFolder_Click is the entry point that stores this path and then reloads every
 * dependent view. CheckUpdatesAsync also caches the server's version and download links in fields
 * that other code reads later.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.IO.Compression;
using SevenZipExtractor;

namespace TalneRo
{
    public partial class MainWindow : Window
    {
        private void BtnApplyGlobalFFB_Click(object sender, RoutedEventArgs e)
        {
            // Nothing can be written until a game folder is chosen, so without one the click does
            // nothing and shows no message.
            if (string.IsNullOrEmpty(currentGamePath)) return;

            string settingsPath = Path.Combine(currentGamePath, "RichardBurnsRally.ini");
            string savedCarsPath = Path.Combine(currentGamePath, "TalneRo", "savedCars.ini");
            // The workspace INI path is resolved to an absolute path, so the writes do not depend
            // on the process's current directory.
            string fullIni = Path.GetFullPath(iniConfigPath);

            // If a slider is not found by name, its value falls back to 500.
            double valA = (FindName("SliderGlobalAsfalt") as Slider)?.Value ?? 500;
            double valG = (FindName("SliderGlobalSotolina") as Slider)?.Value ?? 500;
            double valS = (FindName("SliderGlobalSnih") as Slider)?.Value ?? 500;

            // The values are rounded and written with the invariant culture, so the INI gets plain
            // integers. For example, 623.7 becomes "624". Math.Round rounds halves to even, so
            // 622.5 becomes "622".
            string strA = Math.Round(valA).ToString(System.Globalization.CultureInfo.InvariantCulture);
            string strG = Math.Round(valG).ToString(System.Globalization.CultureInfo.InvariantCulture);
            string strS = Math.Round(valS).ToString(System.Globalization.CultureInfo.InvariantCulture);

            // 1. Zapíšeme se do hlavního souboru hry a do lokálního workspace
            bool saved = WriteIni("NGP", "ForceFeedbackSensitivityTarmac", strA, settingsPath);
            // Only the writes to the game's INI feed the saved flag. A failed write to the
            // workspace defaults below is ignored and produces no error message.
            saved &= WriteIni("NGP", "ForceFeedbackSensitivityGravel", strG, settingsPath);
            saved &= WriteIni("NGP", "ForceFeedbackSensitivitySnow", strS, settingsPath);

            WriteIni("Defaults", "ffbTarmac", strA, fullIni);
            WriteIni("Defaults", "ffbGravel", strG, fullIni);
            WriteIni("Defaults", "ffbSnow", strS, fullIni);

            // 2. Aplikujeme výchozí FFB na všechny sloty, auta s uloženým nastavením si ponechají své hodnoty
            for (int i = 0; i < 8; i++)
            {
                string applyA = strA;
                string applyG = strG;
                string applyS = strS;

                // Each of the eight slots starts with the global values. An occupied slot instead
                // takes the values stored for its car in savedCars.ini, and each key falls back to
                // the global value when it is not stored there.
                if (!string.IsNullOrEmpty(activeSlotCars[i]))
                {
                    // A slot holds a physics name, not a car ID. The name is matched
                    // case-insensitively against the CSV "physics" column of each server car to
                    // find that car's ID.
                    string physics = activeSlotCars[i];
                    var car = allServerCars.FirstOrDefault(c => {
                        return csvCarData.TryGetValue(c.Id, out var d) && GetCsvValue(d, "physics").Equals(physics, StringComparison.OrdinalIgnoreCase);
                    });
                    // If no server car matches, the physics name itself becomes the section
                    // suffix. For example, physics "abc" with no match gives the section
                    // "Car_abc".
                    string carId = car?.Id.ToString() ?? physics;

                    string sect = "Car_" + carId;
                    
                    applyA = ReadIni(sect, "forcefeedbacksensitivitytarmac", savedCarsPath, strA);
                    applyG = ReadIni(sect, "forcefeedbacksensitivitygravel", savedCarsPath, strG);
                    applyS = ReadIni(sect, "forcefeedbacksensitivitysnow", savedCarsPath, strS);
                }

                // Per-slot keys carry a "_Car{i}" suffix, giving keys from _Car0 to _Car7.
                // WriteIni does not confuse them with the global keys, because after the shared
                // prefix "_Car0=" does not start with "=".
                saved &= WriteIni("NGP", $"ForceFeedbackSensitivityTarmac_Car{i}", applyA, settingsPath);
                saved &= WriteIni("NGP", $"ForceFeedbackSensitivityGravel_Car{i}", applyG, settingsPath);
                saved &= WriteIni("NGP", $"ForceFeedbackSensitivitySnow_Car{i}", applyS, settingsPath);
            }

            // The error is shown if any single game-INI write failed, but the writes that
            // succeeded are not rolled back.
            if (!saved) { CustomMessageBox.Show(string.Format(T("MsgWriteError", "Chyba při zápisu: {0}"), settingsPath), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error); return; }

            CustomMessageBox.Show(T("MsgGlobalFFBSaved", "Výchozí Force Feedback uložen a aplikován na všechny sloty, uložená auta zůstávají beze změny!"), T("TitleDone", "Hotovo"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns the value of the first line in the section whose key matches case-insensitively.
        /// It returns defaultVal when the file is missing, the key is absent or reading throws.
        /// </summary>
        private string ReadIni(string section, string key, string path, string defaultVal = "")
        {
            if (!File.Exists(path)) return defaultVal;
            try
            {
                var lines = File.ReadAllLines(path, System.Text.Encoding.Default);
                // With an empty section name, lookup starts as "inside", so only the lines before
                // the first header are searched.
                bool inSect = string.IsNullOrEmpty(section);

                foreach (var line in lines)
                {
                    string t = line.Trim();
                    // Each header line recomputes the flag, so leaving the wanted section stops
                    // matching without ending the loop.
                    if (t.StartsWith("[") && t.EndsWith("]"))
                    {
                        inSect = !string.IsNullOrEmpty(section) && t.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                    }
                    else if (inSect && t.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                    {
                        // The remainder must start with "=" after spaces are removed. This stops
                        // key "ffbTarmac" from matching "ffbTarmacX=1". For example, the line
                        // "ffbTarmac = 500" leaves "= 500", which yields "500".
                        string remainder = t.Substring(key.Length).TrimStart();
                        if (remainder.StartsWith("="))
                        {
                            // Splitting into at most two parts keeps any further "=" characters
                            // inside the value.
                            string[] kv = remainder.Split(new[] { '=' }, 2);
                            if (kv.Length == 2) return kv[1].Trim();
                        }
                    }
                }
            }
            catch { }
            return defaultVal;
        }

        /// <summary>
        /// Replaces the first matching key in the section, or inserts it. Creates the folder, the
        /// file and the section when they are missing. Any failure is swallowed and returns false,
        /// so a caller that reports success checks the result.
        /// </summary>
        private bool WriteIni(string section, string key, string value, string path, bool useSpaces = false)
        {
            try
            {
                string? dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                if (!File.Exists(path))
                {
                    // An empty file is created first, so the read below always has a file to load.
                    File.WriteAllText(path, "", System.Text.Encoding.Default);
                }

                // The whole file is loaded, edited in memory and written back with the same
                // default encoding it was read with.
                var lines = new System.Collections.Generic.List<string>(File.ReadAllLines(path, System.Text.Encoding.Default));
                string sectionHeader = string.IsNullOrEmpty(section) ? "" : "[" + section + "]";
                
                int sectionIndex = -1;
                if (!string.IsNullOrEmpty(sectionHeader))
                {
                    sectionIndex = lines.FindIndex(l => l.Trim().Equals(sectionHeader, StringComparison.OrdinalIgnoreCase));
                }

                // The useSpaces setting only changes the separator: "key = value" or "key=value".
                string newLine = useSpaces ? key + " = " + value : key + "=" + value;

                // Section doesn't exist, create it and write key
                if (sectionIndex == -1 && !string.IsNullOrEmpty(sectionHeader))
                {
                    // Remove trailing empty lines at end of file to keep things clean
                    while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines.Last()))
                    {
                        lines.RemoveAt(lines.Count - 1);
                    }
                    // A blank spacer line is added only when the file already has content, so a
                    // new file starts directly with the header.
                    if (lines.Count > 0)
                    {
                        lines.Add(""); // spacer
                    }
                    lines.Add(sectionHeader);
                    lines.Add(newLine);
                }
                else
                {
                    // Section exists, look for key
                    int keyIndex = -1;
                    // The initial insert point is just after the header. When there is no section,
                    // it is the end of the file and the scan covers the lines before the first
                    // header.
                    int insertIndex = sectionIndex == -1 ? lines.Count : sectionIndex + 1;

                    for (int i = sectionIndex + 1; i < lines.Count; i++)
                    {
                        string trimmedLine = lines[i].Trim();
                        // The scan stops at the next header, so a key with the same name in a
                        // later section is never touched.
                        if (trimmedLine.StartsWith("[")) break; // Next section starting, stop searching

                        // As in ReadIni, a prefix match counts only when "=" follows the key, so
                        // "ForceFeedbackSensitivityTarmac" does not match
                        // "ForceFeedbackSensitivityTarmac_Car0".
                        if (trimmedLine.StartsWith(key, StringComparison.OrdinalIgnoreCase) && 
                            trimmedLine.Substring(key.Length).TrimStart().StartsWith("="))
                        {
                            keyIndex = i;
                            break;
                        }
                        
                        // Remember insert position after the last non-empty line in the section
                        if (!string.IsNullOrWhiteSpace(trimmedLine))
                        {
                            // A new key goes after the last non-empty line of the section. For
                            // example, with the header at index 3, "a=1" at 4, a blank line at 5
                            // and "[Next]" at 6, insertIndex ends at 5, so the key lands before
                            // the blank line.
                            insertIndex = i + 1;
                        }
                    }

                    if (keyIndex != -1)
                    {
                        // Only the first matching line is replaced. Later duplicates in the same
                        // section stay as they are.
                        lines[keyIndex] = newLine;
                    }
                    else
                    {
                        lines.Insert(insertIndex, newLine);
                    }
                }

                // The file is rewritten in full for every single key, so callers that write many
                // keys reread and rewrite the file each time.
                File.WriteAllLines(path, lines, System.Text.Encoding.Default);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose content text equals the given text exactly
        /// (case-sensitive). Otherwise it falls back to the first item.
        /// </summary>
        private void SetComboBoxByText(ComboBox cmb, string text)
        {
            if (cmb == null) return;
            for (int i = 0; i < cmb.Items.Count; i++)
            {
                // Items that are not ComboBoxItem instances are skipped, even if their text would
                // match.
                if (cmb.Items[i] is ComboBoxItem item && item.Content.ToString() == text)
                {
                    cmb.SelectedIndex = i;
                    return;
                }
            }
            cmb.SelectedIndex = 0;
        }

        /// <summary>
        /// Passes wheel scrolling from a control to its visual parent, so an inner control does not
        /// take scrolling away from its container.
        /// </summary>
        private void UIElement_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is UIElement element && !e.Handled)
            {
                // Marking the original event handled stops the element from processing the wheel
                // itself. A new MouseWheel event carrying the same delta is then raised on the
                // parent.
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = sender
                };
                // If the visual parent is not a UIElement, the scroll is dropped.
                if (System.Windows.Media.VisualTreeHelper.GetParent(element) is UIElement parentElement)
                {
                    parentElement.RaiseEvent(eventArg);
                }
            }
        }

        // --- NAVIGACE A ZÁLOŽKY ---
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's x:Name chooses the tab. For a name not in this list, targetTab stays
            // null, so ShowTab hides every tab and only highlights the button.
            var clickedBtn = sender as Button;
            UIElement? targetTab = null;

            if (clickedBtn != null)
            {
                if (clickedBtn.Name == "BtnGettingStarted")
                {
                    targetTab = FindName("TabGettingStarted") as UIElement;
                    // The update check starts without being awaited, so the tab appears at once
                    // and the version labels fill in when the check finishes.
                    _ = CheckUpdatesAsync();
                }
                else if (clickedBtn.Name == "BtnTrate")
                {
                    targetTab = FindName("TabTrate") as UIElement;
                }
                else if (clickedBtn.Name == "BtnAuta")
                {
                    targetTab = FindName("TabAuta") as UIElement;
                    // Car data is reloaded each time the Cars tab is opened.
                    LoadCarsData();
                }
                else if (clickedBtn.Name == "BtnGraphics")
                {
                    targetTab = FindName("TabGraphics") as UIElement;
                }
                else if (clickedBtn.Name == "BtnSettings")
                {
                    targetTab = FindName("TabSettings") as UIElement;
                }
            }

            ShowTab(clickedBtn, targetTab);
        }

        private void ImgLogo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://rally-community.example/index.php") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Failure to open the browser is reported in a message box rather than thrown.
                CustomMessageBox.Show(string.Format(T("MsgOpenLinkError", "Nelze otevřít odkaz:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets all five menu buttons to the inactive colors and collapses all five tabs, then
        /// highlights the given button in red and shows the given tab. Either argument may be null.
        /// </summary>
        private void ShowTab(Button? activeBtn, UIElement? activeTab)
        {
            if (FindName("BtnGettingStarted") is Button bStart)
            {
                bStart.Background = System.Windows.Media.Brushes.Transparent;
                bStart.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#cbd5e1");
            }
            if (FindName("BtnTrate") is Button bTra)
            {
                bTra.Background = System.Windows.Media.Brushes.Transparent;
                bTra.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#cbd5e1");
            }
            if (FindName("BtnAuta") is Button bAuta)
            {
                bAuta.Background = System.Windows.Media.Brushes.Transparent;
                bAuta.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#cbd5e1");
            }
            if (FindName("BtnGraphics") is Button bGr)
            {
                bGr.Background = System.Windows.Media.Brushes.Transparent;
                bGr.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#cbd5e1");
            }
            if (FindName("BtnSettings") is Button bSet) 
            { 
                bSet.Background = System.Windows.Media.Brushes.Transparent; 
                bSet.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#cbd5e1"); 
            }

            // Collapsed takes the hidden tabs out of layout, so only the visible tab takes up
            // space.
            if (FindName("TabGettingStarted") is UIElement tStart) tStart.Visibility = Visibility.Collapsed;
            if (FindName("TabTrate") is UIElement tTra) tTra.Visibility = Visibility.Collapsed;
            if (FindName("TabAuta") is UIElement tAuta) tAuta.Visibility = Visibility.Collapsed;
            if (FindName("TabGraphics") is UIElement tGr) tGr.Visibility = Visibility.Collapsed;
            if (FindName("TabSettings") is UIElement tSet) tSet.Visibility = Visibility.Collapsed;

            if (activeBtn != null)
            {
                activeBtn.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#dc2626");
                activeBtn.Foreground = System.Windows.Media.Brushes.White;
            }
            if (activeTab != null)
            {
                activeTab.Visibility = Visibility.Visible;
            }
        }

        // --- NASTAVENÍ CESTY HRY A NAČTENÍ OBSAHU ---
        private async void BtnBrowseFolder_Click(object? sender, RoutedEventArgs e)
        {
            // OpenFolderDialog is a WPF folder picker. Cancelling it leaves the current path and
            // settings untouched.
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = T("TitleSelectGameFolder", "Vyber hlavní složku s hrou Richard Burns Rally") };
            if (dialog.ShowDialog() == true)
            {
                string selectedPath = dialog.FolderName;
                if (Directory.Exists(selectedPath))
                {
                    // A folder that contains RallySimFans.ini is rejected before anything is
                    // stored, so the earlier game path remains in use.
                    if (File.Exists(Path.Combine(selectedPath, "RallySimFans.ini")))
                    {
                        CustomMessageBox.Show(T("MsgRsfConflict", "POZOR! Ve složce s hrou máš pravděpodobně nainstalovaný RSF plugin! Plugin SOLVEZA a RSF nelze kombinovat v jedné instalaci hry.\nPro SOLVEZA si prosím připrav čistou instalaci RBR."), T("TitleRsfConflict", "Detekován konflikt pluginů"), MessageBoxButton.OK, MessageBoxImage.Stop);
                        return;
                    }
                    currentGamePath = selectedPath;
                    // A trailing backslash is added so the stored path has a consistent form.
                    if (!currentGamePath.EndsWith("\\")) currentGamePath += "\\";
                    
                    if (FindName("TxtGamePath") is TextBox txtGamePath)
                    {
                        txtGamePath.Text = currentGamePath;
                    }
                    
                    // The path is saved under [General] GamePath in the workspace INI, which is
                    // written apart from the game's own files.
                    WriteIni("General", "GamePath", currentGamePath, Path.GetFullPath(iniConfigPath));
                    
                    // These loaders all read from the new currentGamePath, so they must run after
                    // it is assigned.
                    LoadCredentials();
                    LoadGraphicsSettings();
                    LoadGameSettingsUI();
                    LoadGlobalSettingsUI();
                    UpdateDiskSpace();
                    CheckSolvezaInstallation();
                    CheckNgpInstallation();
                    CheckSystemRequirements();
                    CheckPacenoteInstallation();
                    // The update check is awaited before the catalog load. The check can replace
                    // listCarsUrl and listTracksUrl, which the catalog load may read.
                    await CheckUpdatesAsync();
                    await LoadCatalogDataAsync();
                    
                    // The success message appears only after both awaited loads finish. Because
                    // the handler is async void, an exception from them is not caught here.
                    CustomMessageBox.Show(T("MsgPathSaved", "Cesta k RBR byla úspěšně uložena a obsah načten!"), T("TitleDone", "Hotovo"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void UpdateDiskSpace()
        {
            if (string.IsNullOrEmpty(currentGamePath)) return;
            try
            {
                // The root of the game path names the drive. For example, "D:\Games\RBR\" gives
                // "D:\".
                string? driveLetter = Path.GetPathRoot(currentGamePath);
                if (string.IsNullOrEmpty(driveLetter)) return;

                var driveInfo = new DriveInfo(driveLetter);
                if (driveInfo.IsReady)
                {
                    // Bytes are converted to GiB. For example, 53,687,091,200 bytes gives 50.0,
                    // shown as "50.0 GB".
                    double freeSpaceGB = driveInfo.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0);
                    // Dispatcher.Invoke applies the labels on the UI thread. Called from the UI
                    // thread, it runs immediately.
                    Dispatcher.Invoke(() =>
                    {
                        if (FindName("RunDiskLetter") is System.Windows.Documents.Run runLetter)
                        {
                            runLetter.Text = driveLetter;
                        }
                        if (FindName("RunDiskSpace") is System.Windows.Documents.Run runSpace)
                        {
                            runSpace.Text = $"{freeSpaceGB:F1} GB";
                        }
                    });
                }
            }
            catch (Exception) { }
        }

        private void BtnLaunchGame_Click(object sender, RoutedEventArgs e)
        {
            string gameExe = Path.Combine(currentGamePath, "RichardBurnsRally_SSE.exe");
            if (File.Exists(gameExe))
            {
                try
                {
                    // The working directory is set to the game folder, so relative paths the game
                    // uses resolve against that folder.
                    Process.Start(new ProcessStartInfo { FileName = gameExe, WorkingDirectory = currentGamePath });
                    // Aplikace se nezavře, zůstane otevřená pro živou editaci v menu
                }
                catch (Exception ex) { CustomMessageBox.Show(string.Format(T("MsgGenericError", "Chyba:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error); }
            }
            else CustomMessageBox.Show(T("MsgExeNotFound", "Nenalezeno! Zkontroluj cestu v kroku 1."), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // --- LOGIN SERVISU A OVLÁDÁNÍ PASSWORD ---
        private void LoadCredentials()
        {
            // Without a game folder or INI, the login fields are left as they are rather than
            // cleared.
            if (string.IsNullOrEmpty(currentGamePath)) return;
            string iniPath = Path.Combine(currentGamePath, "RichardBurnsRally.ini");
            if (!File.Exists(iniPath)) return;

            // The name and password are read from the [SOLVEZASettings] section of the game INI.
            // Missing keys become empty strings.
            string pName = ReadIni("SOLVEZASettings", "AutoLoginName", iniPath, "");
            string pPass = ReadIni("SOLVEZASettings", "AutoLoginPassword", iniPath, "");

            Dispatcher.Invoke(() =>
            {
                if (FindName("TxtPlayerName") is TextBox txtPlayer)
                {
                    txtPlayer.Text = pName;
                }
                if (FindName("TxtPassword") is PasswordBox txtPassword)
                {
                    txtPassword.Password = pPass;
                }
            });
        }

        private void BtnSaveCredentials_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(currentGamePath)) { CustomMessageBox.Show(T("MsgSetPathFirst", "Nejdřív nastav cestu ke hře v záložce Začínáme!"), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            string iniPath = Path.Combine(currentGamePath, "RichardBurnsRally.ini");
            if (!File.Exists(iniPath)) { CustomMessageBox.Show(T("MsgIniNotFound", "Soubor RichardBurnsRally.ini nebyl nalezen. Zkontroluj cestu ke hře."), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error); return; }

            // The name is trimmed but the password is stored exactly as typed.
            string pName = (FindName("TxtPlayerName") as TextBox)?.Text.Trim() ?? "";
            string pPass = (FindName("TxtPassword") as PasswordBox)?.Password ?? "";

            try
            {
                // A failed write is turned into an IOException carrying the INI path, so one
                // handler reports both kinds of failure. If the name write fails, the password
                // write is skipped.
                if (!WriteIni("SOLVEZASettings", "AutoLoginName", pName, iniPath) || !WriteIni("SOLVEZASettings", "AutoLoginPassword", pPass, iniPath)) throw new IOException(iniPath);
                CustomMessageBox.Show(T("MsgCredentialsSaved", "Přihlašovací údaje uloženy!"), T("TitleSaved", "Uloženo"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { CustomMessageBox.Show(string.Format(T("MsgWriteError", "Chyba při zápisu: {0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void TxtPlayerName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (FindName("LblPlayerNameWatermark") is UIElement lblWatermark && sender is TextBox textBox)
            {
                // Hidden, not Collapsed, keeps the watermark's space in the layout while the box
                // has text.
                lblWatermark.Visibility = string.IsNullOrEmpty(textBox.Text) ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private void TxtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (FindName("LblPasswordWatermark") is UIElement lblWatermark && sender is PasswordBox passwordBox)
            {
                lblWatermark.Visibility = string.IsNullOrEmpty(passwordBox.Password) ? Visibility.Visible : Visibility.Hidden;
            }
        }

        // --- AUTOMATICKÁ AKTUALIZACE Z WEBU A OBSLUHA WEBOVÝCH ODKAZŮ ---
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the system open the URL in the default browser. The event
                // is marked handled only when the launch succeeds.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch (Exception ex) { CustomMessageBox.Show(string.Format(T("MsgOpenLinkError", "Nelze otevřít odkaz:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Shows the installed physics version, fetches the server's version and download links
        /// once, and then styles the install button to show whether to install, update or do
        /// nothing.
        /// </summary>
        private async System.Threading.Tasks.Task CheckUpdatesAsync()
        {
            if (string.IsNullOrEmpty(currentGamePath)) return;
            
            string notInstalled = T("TxtNotInstalled", "Nenainstalováno");
            // The label defaults to the "not installed" text, which is kept when no DLL path is
            // found or reading its version fails.
            string localVersionFull = notInstalled;
            string physicsDllPath = FindNgpDllPath();

            if (physicsDllPath != null)
            {
                try 
                { 
                    var versionInfo = FileVersionInfo.GetVersionInfo(physicsDllPath);
                    var rawVer = versionInfo.FileVersion ?? versionInfo.ProductVersion ?? T("TxtUnknownVersion", "Neznámá verze");
                    localVersionFull = rawVer.Replace(", ", "."); 
                } 
                catch { }
            }

            Dispatcher.Invoke(() =>
            {
                if (FindName("TxtLocalNgpVersion") is TextBlock txtLocal) txtLocal.Text = localVersionFull;
            });

            try
            {
                // The server data is fetched only while latestNgpVersion is empty. A successful
                // parse caches it for later calls. A response without the version leaves it empty,
                // so the next call fetches again.
                if (string.IsNullOrEmpty(latestNgpVersion))
                {
                    // When the configured URL contains either marker string, the server label asks
                    // for a URL to be set and no request is sent.
                    if (updateConfigUrl.Contains("ZDE_VLOZ") || updateConfigUrl.Contains("dummy"))
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (FindName("TxtServerNgpVersion") is TextBlock txtServer) txtServer.Text = T("TxtSetUrlInCode", "Nastav URL v kódu!");
                        });
                        return;
                    }

                    string jsonContent = await httpClient.GetStringAsync(updateConfigUrl);
                    // Each regex pulls the first string value of one named field from the response
                    // text without parsing the JSON. A missing field gives an empty string.
                    latestNgpVersion = Regex.Match(jsonContent, "\\\"NgpVersion\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"").Groups[1].Value;
                    latestNgpDownloadUrl = Regex.Match(jsonContent, "\\\"NgpUrl\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"").Groups[1].Value;
                    solvezaDownloadUrl = Regex.Match(jsonContent, "\\\"SolvezaUrl\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"").Groups[1].Value;
                    pacenoteDownloadUrl = Regex.Match(jsonContent, "\\\"PacenoteUrl\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"").Groups[1].Value;
                    wrappersDownloadUrl = Regex.Match(jsonContent, "\\\"WrappersUrl\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"").Groups[1].Value;
                    // The cars list URL is read from either field name. Both list URLs are
                    // replaced only when found, so the earlier values stay otherwise.
                    string extractedCarsUrl = Regex.Match(jsonContent, "\\\"(?:listCarsUrl|carSpecsUrl)\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"").Groups[1].Value;
                    if (!string.IsNullOrEmpty(extractedCarsUrl)) listCarsUrl = extractedCarsUrl;
                    string extractedTracksUrl = Regex.Match(jsonContent, "\\\"listTracksUrl\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"").Groups[1].Value;
                    if (!string.IsNullOrEmpty(extractedTracksUrl)) listTracksUrl = extractedTracksUrl;
                }

                // The install button changes only when both the server version and the physics
                // download URL are known.
                if (!string.IsNullOrEmpty(latestNgpVersion) && !string.IsNullOrEmpty(latestNgpDownloadUrl))
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (FindName("TxtServerNgpVersion") is TextBlock txtServer) txtServer.Text = latestNgpVersion;
                        // Only the first dotted number is taken from the local text. The "not
                        // installed" and "unknown version" texts contain none, so both count as
                        // not installed.
                        var versionMatch = Regex.Match(localVersionFull, @"(\d+\.\d+(?:\.\d+)*)");
                        string cleanLocalVersion = versionMatch.Value;

                        if (FindName("BtnInstallNGP") is Button btnInstallNGP)
                        {
                            if (string.IsNullOrEmpty(cleanLocalVersion))
                            {
                                // Není nainstalováno - Enabled (zelená)
                                btnInstallNGP.Content = T("BtnDownloadInstall", "Stáhnout a nainstalovat");
                                btnInstallNGP.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#10b981");
                                btnInstallNGP.Foreground = System.Windows.Media.Brushes.White;
                                btnInstallNGP.BorderThickness = new System.Windows.Thickness(0);
                                btnInstallNGP.IsEnabled = true;
                                btnInstallNGP.IsHitTestVisible = true;
                                btnInstallNGP.Cursor = System.Windows.Input.Cursors.Hand;
                            }
                            else if (cleanLocalVersion == latestNgpVersion)
                            {
                                // Aktuální verze - Disabled (šedá)
                                btnInstallNGP.Content = T("BtnUpToDate", "Máš aktuální verzi");
                                btnInstallNGP.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#0f172a");
                                btnInstallNGP.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#94a3b8");
                                btnInstallNGP.BorderThickness = new System.Windows.Thickness(1);
                                // The button stays enabled, but hit testing is turned off, so
                                // clicks do not reach it. The arrow cursor matches this.
                                btnInstallNGP.IsEnabled = true;
                                btnInstallNGP.IsHitTestVisible = false;
                                btnInstallNGP.Cursor = System.Windows.Input.Cursors.Arrow;
                            }
                            else
                            {
                                // Nová verze k dispozici - Enabled (oranžová)
                                btnInstallNGP.Content = T("BtnUpdatePhysics", "Aktualizovat fyziku");
                                btnInstallNGP.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#ea580c");
                                btnInstallNGP.Foreground = System.Windows.Media.Brushes.White;
                                btnInstallNGP.BorderThickness = new System.Windows.Thickness(0);
                                btnInstallNGP.IsEnabled = true;
                                btnInstallNGP.IsHitTestVisible = true;
                                btnInstallNGP.Cursor = System.Windows.Input.Cursors.Hand;
                            }
                        }
                    });
                }
            }
            catch (Exception) { }
        }
    }
}
