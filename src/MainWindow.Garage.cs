/*
 * Manages the garage tab: eight NGP car slots, a catalog of downloadable cars and a detail panel
 * for the car in each slot. LoadCarsData joins three sources: slots from Cars.ini, catalog cars
 * from the server list, and the cars CSV, which supplies folders, physics names and specs.
 * Downloads unpack into the game folder and into physics.rbz. Assigning a car writes its Cars.ini
 * entry and copies its physics into the slot's folder in physics.rbz. OpenCarDetail sets the
 * currentOpened* fields and currentSlotIndex, which the save and previous/next handlers then read,
 * so it must run before them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TalneRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The folder under Physics/ in physics.rbz from which NGP reads each slot's car.
        /// </summary>
        private static readonly string[] SlotPhysicsFolders = { "c_xsara", "h_accent", "mg_zr", "m_lancer", "p_206", "s_i2003", "t_coroll", "s_i2000" };

        // Force feedback surface (as in the NGP keys), the car detail's slider, the global slider.
        private static readonly (string Surface, string CarSlider, string GlobalSlider)[] CarFfbSurfaces =
        {
            ("Tarmac", "SliderCarAsfalt", "SliderGlobalAsfalt"),
            ("Gravel", "SliderCarSotolina", "SliderGlobalSotolina"),
            ("Snow", "SliderCarSnih", "SliderGlobalSnih")
        };

        /// <summary>
        /// Builds the car ini path relative to the game folder, with backslashes, from the CSV row;
        /// e.g. folder "abc" and inifile "abc" give @"Cars\abc\abc.ini".
        /// </summary>
        private string CarIniRelativePath(Dictionary<string, string> carRow)
        {
            return $@"Cars\{GetCsvValue(carRow, "folder")}\{GetCsvValue(carRow, "inifile")}.ini";
        }

        /// <summary>
        /// Reads the eight slots from Cars.ini into activeSlotCars (each slot's physics name, found
        /// through the cars CSV) and shows them, then shows the catalog cars that have a CSV row,
        /// filtered by the search box and sorted by the sort combos.
        /// </summary>
        private void LoadCarsData()
        {
            // Without a game path there are no slots, so every slot shows as empty and no car
            // counts as assigned.
            var slots = string.IsNullOrEmpty(currentGamePath) ? new List<RbrCar>() : new RbrManager(currentGamePath).GetInstalledCars();
            activeSlotCars = new string[8];
            foreach (var slot in slots)
            {
                // The slot's ini path is normalised to backslashes so it can be compared, ignoring
                // case, with the CSV-built path; a slot with no matching CSV row keeps null in
                // activeSlotCars.
                string slotIni = (slot.IniFile ?? "").Replace('/', '\\');
                var row = csvCarData.Values.FirstOrDefault(d => string.Equals(CarIniRelativePath(d), slotIni, StringComparison.OrdinalIgnoreCase));
                if (row != null) activeSlotCars[slot.SlotIndex] = GetCsvValue(row, "physics");
            }

            if (FindName("ListSlots") is ItemsControl listSlots)
            {
                // Pairs each slot index 0–7 with a 1-based label, e.g. index 2 gives "3. " plus
                // the car name or the empty-slot text.
                listSlots.ItemsSource = Enumerable.Range(0, 8)
                    .Select(i => new KeyValuePair<int, string>(i, $"{i + 1}. " + (slots.FirstOrDefault(s => s.SlotIndex == i)?.CarName ?? T("TxtEmptySlot", "Prázdný slot"))))
                    .ToList();
            }

            string search = (FindName("TxtSearchCars") as TextBox)?.Text.Trim() ?? "";
            var cards = new List<(RbrApiItem Car, Dictionary<string, string> Row)>();
            foreach (var car in allServerCars)
            {
                // Catalog cars with no CSV row are skipped entirely, because the folder, physics
                // and sort columns all come from that row.
                if (!csvCarData.TryGetValue(car.Id, out var row)) continue;
                string folder = GetCsvValue(row, "folder");
                string physics = GetCsvValue(row, "physics");
                // The installed version is what BtnCarDownload_Click stored under [Cars] with the
                // car id as key; "" when nothing was stored.
                string savedVersion = string.IsNullOrEmpty(currentGamePath) ? "" : ReadIni("Cars", car.Id.ToString(), VersionsIniPath, "");
                // The server version is taken from the first file that has a launcher URL, the
                // same file whose version is saved after install.
                string serverVersion = car.Files?.FirstOrDefault(f => !string.IsNullOrEmpty(f.UrlLauncher))?.Version;

                car.DisplayName = car.Name;
                car.FolderName = folder;
                car.DisplayDrivetrain = GetCsvValue(row, "drivetrain");
                car.DisplayYear = GetCsvValue(row, "year");
                car.IsInstalled = !string.IsNullOrEmpty(currentGamePath) && folder != "" && Directory.Exists(Path.Combine(currentGamePath, "Cars", folder));
                // A car installed without a stored version reports an update whenever the server
                // gives any version, since "" never equals it.
                car.UpdateAvailable = car.IsInstalled && !string.IsNullOrEmpty(serverVersion) && serverVersion != savedVersion;
                // The first slot whose physics name matches, ignoring case, or -1 when the car
                // sits in no slot.
                car.AssignedSlot = Array.FindIndex(activeSlotCars, p => !string.IsNullOrEmpty(p) && p.Equals(physics, StringComparison.OrdinalIgnoreCase));
                // An unassigned car's slot picker starts at slot 0 instead of -1.
                car.SelectedSlotIndex = Math.Max(car.AssignedSlot, 0);

                if (search == "" || Matches(car.DisplayName, search)) cards.Add((car, row));
            }

            object sortBy = (FindName("CmbSortCars") as ComboBox)?.SelectedItem;
            // The sort column is chosen by comparing the selected item object with the named combo
            // items; anything else sorts by display name. CSV values are compared as text, not
            // numbers.
            string sortColumn = sortBy == FindName("CmbSortCarsClass") ? "class"
                : sortBy == FindName("CmbSortCarsDrive") ? "drivetrain"
                : sortBy == FindName("CmbSortCarsYear") ? "year" : null;
            Func<(RbrApiItem Car, Dictionary<string, string> Row), string> sortKey = c => sortColumn == null ? c.Car.DisplayName : GetCsvValue(c.Row, sortColumn);
            bool descending = (FindName("CmbSortDir") as ComboBox)?.SelectedItem == FindName("CmbSortDirDesc");
            var sorted = descending ? cards.OrderByDescending(sortKey, StringComparer.CurrentCultureIgnoreCase) : cards.OrderBy(sortKey, StringComparer.CurrentCultureIgnoreCase);

            if (FindName("ListCars") is ItemsControl listCars)
            {
                // Display name breaks ties, always ascending, even when the main order is
                // descending.
                listCars.ItemsSource = sorted.ThenBy(c => c.Car.DisplayName, StringComparer.CurrentCultureIgnoreCase).Select(c => c.Car).ToList();
            }
        }

        private void CmbSortCars_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every sort change rebuilds the whole list, rereading Cars.ini and the versions ini.
            LoadCarsData();
        }

        private void TxtSearchCars_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder is visible only while the box is empty.
            if (FindName("TxtSearchCarsPlaceholder") is UIElement placeholder && sender is TextBox box) placeholder.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
            LoadCarsData();
        }

        /// <summary>
        /// Downloads each of the car's files and copies them into the game folder; the files under
        /// physics\ go into physics.rbz instead, as the NGP install keeps physics out of the game
        /// folder.
        /// </summary>
        private async void BtnCarDownload_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(currentGamePath)) { CustomMessageBox.Show(T("MsgSetPathFirst", "Nejdřív nastav cestu ke hře v záložce Začínáme!"), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (!((sender as Button)?.DataContext is RbrApiItem car)) return;
            // Files without a launcher URL are ignored; a car with none at all cannot be
            // installed.
            var files = car.Files?.Where(f => !string.IsNullOrEmpty(f.UrlLauncher)).ToList() ?? new List<RbrApiFile>();
            if (files.Count == 0)
            {
                CustomMessageBox.Show(T("MsgNoCarArchive", "Auto zatím nemá v API instalační archiv."), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ShowInlineProgress(car.UpdateAvailable ? T("TxtUpdating", "Aktualizace: ") : T("TxtDownloading", "Stahování: "), car.DisplayName);
            // The token's source must be released by EndCancellableDownload, which the finally
            // block always calls.
            var token = StartCancellableDownload();

            // One archive path is reused for every file; each download overwrites the previous
            // archive.
            string archivePath = Path.Combine(Path.GetTempPath(), "carpack_" + Guid.NewGuid().ToString().Substring(0, 8) + ".7z");
            string tempExtractPath = Path.Combine(Path.GetTempPath(), "RBR_Car_API_" + Guid.NewGuid().ToString().Substring(0, 8));

            // A car may have several archives; each is downloaded, unpacked and installed in turn
            // before the next starts.
            try
            {
                foreach (var file in files)
                {
                    await DownloadFileWithProgressAsync(file.UrlLauncher.Trim(), archivePath, $"{car.DisplayName} ({file.Name})", token);
                    // Catches a cancel clicked after the download finished, before extraction
                    // starts.
                    token.ThrowIfCancellationRequested();
                    UnblockFile(archivePath);

                    // The extraction folder is wiped for each file, so InstallCarFiles sees only
                    // the current archive's contents.
                    SafeDeleteDirectory(tempExtractPath);
                    Directory.CreateDirectory(tempExtractPath);
                    ShowExtractingStatus();
                    await ExtractArchiveAsync(archivePath, tempExtractPath);
                    InstallCarFiles(tempExtractPath);
                }

                // The version is written only after every file installed, so a cancel or error
                // leaves the stored version unchanged.
                WriteIni("Cars", car.Id.ToString(), GetVersionToSave(files[0]) ?? "", VersionsIniPath);

                RefreshCarsData();
                RefreshNgpInstallation();
                CustomMessageBox.Show(string.Format(T("MsgCarInstalled", "Auto '{0}' bylo úspěšně nainstalováno!"), car.DisplayName), T("TitleDone", "Hotovo"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                CustomMessageBox.Show(T("MsgCarDownloadCanceled", "Stahování auta bylo zrušeno."), T("TitleCanceled", "Zrušeno"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(string.Format(T("MsgGenericError", "Chyba:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot hide the message already shown.
                if (File.Exists(archivePath)) { try { File.Delete(archivePath); } catch { } }
                SafeDeleteDirectory(tempExtractPath);
                EndCancellableDownload();
                RefreshCarsData();
            }
        }

        private void InstallCarFiles(string extractDir)
        {
            var physicsFiles = new List<KeyValuePair<string, string>>();
            foreach (var file in Directory.GetFiles(extractDir, "*.*", SearchOption.AllDirectories))
            {
                // The path relative to the extraction folder, e.g. "physics\abc\car.lsp" from
                // "<extractDir>\physics\abc\car.lsp".
                string relativePath = file.Substring(extractDir.Length).TrimStart('\\', '/').Replace('/', '\\');
                if (relativePath.StartsWith("physics\\", StringComparison.OrdinalIgnoreCase))
                {
                    // Maps to a zip entry name with forward slashes: "physics\abc\car.lsp" becomes
                    // "Physics/abc/car.lsp".
                    physicsFiles.Add(new KeyValuePair<string, string>("Physics/" + relativePath.Substring("physics\\".Length).Replace('\\', '/'), file));
                    continue;
                }
                // Every other file is copied into the game folder at the same relative path,
                // overwriting existing files.
                string dest = Path.Combine(currentGamePath, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest, true);
            }
            // physics.rbz is not opened when the archive has no physics files.
            if (physicsFiles.Count == 0) return;

            ShowFixingPhysicsStatus();
            using (var rbz = OpenPhysicsRbz())
            {
                foreach (var physicsFile in physicsFiles)
                {
                    // Entries with the same name are deleted first, because ZipArchive in update
                    // mode would otherwise keep both under one name.
                    foreach (var old in rbz.Entries.Where(x => RbzEntryName(x).Equals(physicsFile.Key, StringComparison.OrdinalIgnoreCase)).ToList()) old.Delete();
                    rbz.CreateEntryFromFile(physicsFile.Value, physicsFile.Key, CompressionLevel.Optimal);
                }
            }
        }

        private ZipArchive OpenPhysicsRbz()
        {
            // A missing physics.rbz is created; the caller owns the archive, and disposing it
            // writes the changes and closes this stream.
            var stream = new FileStream(Path.Combine(currentGamePath, "physics.rbz"), FileMode.OpenOrCreate, FileAccess.ReadWrite);
            return new ZipArchive(stream, ZipArchiveMode.Update);
        }

        private static string RbzEntryName(ZipArchiveEntry entry)
        {
            // Normalises entry names so leading slashes and backslashes compare equal to the
            // "Physics/..." names built here.
            return entry.FullName.TrimStart('/', '\\').Replace('\\', '/');
        }

        /// <summary>
        /// Puts an installed car into the slot chosen on its card: Cars.ini gets the slot's entry
        /// and the car's physics are copied to the slot's folder in physics.rbz.
        /// </summary>
        private void BtnAssignCar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(currentGamePath)) { CustomMessageBox.Show(T("MsgSetPathFirst", "Nejdřív nastav cestu ke hře v záložce Začínáme!"), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (!((sender as Button)?.DataContext is RbrApiItem car) || !csvCarData.TryGetValue(car.Id, out var row)) return;
            int slot = car.SelectedSlotIndex;
            // Only slots 0–7 have a physics folder; anything else is ignored.
            if (slot < 0 || slot >= SlotPhysicsFolders.Length) return;

            try
            {
                string carsIni = Path.Combine(currentGamePath, "Cars", "Cars.ini");
                // The section name is "Car0" plus the slot index, e.g. slot 3 gives "Car03".
                string section = $"Car0{slot}";
                string carIni = CarIniRelativePath(row);
                WriteIni(section, "CarName", $"\"{car.DisplayName}\"", carsIni, true);
                // The model path is the ini path with .sgc in place of .ini, e.g.
                // "Cars\abc\abc.sgc".
                WriteIni(section, "FileName", $"\"{Path.ChangeExtension(carIni, ".sgc")}\"", carsIni, true);
                WriteIni(section, "IniFile", $"\"{carIni}\"", carsIni, true);
                CopyPhysicsToSlot(GetCsvValue(row, "physics"), SlotPhysicsFolders[slot]);

                RefreshCarsData();
                CustomMessageBox.Show(string.Format(T("MsgCarAssigned", "Auto '{0}' je připraveno ve slotu {1}."), car.DisplayName, slot + 1), T("TitleDone", "Hotovo"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(string.Format(T("MsgGenericError", "Chyba:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the entries under Physics/&lt;slotFolder&gt;/ in physics.rbz with copies of those
        /// under Physics/&lt;physicsName&gt;/.
        /// </summary>
        private void CopyPhysicsToSlot(string physicsName, string slotFolder)
        {
            string source = "Physics/" + physicsName + "/";
            string target = "Physics/" + slotFolder + "/";
            using (var rbz = OpenPhysicsRbz())
            {
                // All source files are read into memory before the target folder is cleared, so
                // copying works even when source and target are the same folder.
                var files = new List<KeyValuePair<string, byte[]>>();
                // Entries with an empty Name are folder entries and are skipped.
                foreach (var entry in rbz.Entries.Where(x => x.Name != "" && RbzEntryName(x).StartsWith(source, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    using (var input = entry.Open())
                    using (var buffer = new MemoryStream())
                    {
                        input.CopyTo(buffer);
                        // Stored relative to the source folder, e.g. "Physics/abc/car.lsp" becomes
                        // "car.lsp".
                        files.Add(new KeyValuePair<string, byte[]>(RbzEntryName(entry).Substring(source.Length), buffer.ToArray()));
                    }
                }
                // Throws before anything is deleted, so the slot's existing physics remain intact
                // when the source is missing.
                if (files.Count == 0) throw new Exception(string.Format(T("ExcCarPhysicsMissing", "V physics.rbz chybí fyzika '{0}'."), physicsName));

                // Everything under the slot folder is removed, so no files from the previous car
                // remain.
                foreach (var old in rbz.Entries.Where(x => RbzEntryName(x).StartsWith(target, StringComparison.OrdinalIgnoreCase)).ToList()) old.Delete();
                foreach (var file in files)
                {
                    using (var output = rbz.CreateEntry(target + file.Key, CompressionLevel.Optimal).Open()) output.Write(file.Value, 0, file.Value.Length);
                }
            }
        }

        private void BtnSlot_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the slot index; other tag values are ignored.
            if ((sender as Button)?.Tag is int slot) OpenCarDetail(slot);
        }

        /// <summary>
        /// Opens the car detail of a filled slot: specs from the cars CSV, cockpit switches from
        /// the car ini, force feedback from savedCars.ini, else the slot's NGP keys, else the
        /// global sliders, and the car's upgrades.
        /// </summary>
        private void OpenCarDetail(int slot)
        {
            if (string.IsNullOrEmpty(currentGamePath)) return;
            // The slot is reread from Cars.ini; an empty slot opens nothing.
            var slotCar = new RbrManager(currentGamePath).GetInstalledCars().FirstOrDefault(c => c.SlotIndex == slot);
            if (slotCar == null) return;

            currentSlotIndex = slot;
            // The physics name comes from activeSlotCars, so LoadCarsData must have run since
            // Cars.ini last changed.
            currentOpenedCarPhysics = activeSlotCars[slot] ?? "";
            // With no physics name, row is the default pair with a null Value, and the lookups
            // below get null.
            var row = currentOpenedCarPhysics == "" ? default : csvCarData.FirstOrDefault(kv => IsOpenedCarPhysics(kv.Value));
            // The savedCars section key: the CSV key when a row matched, otherwise the physics
            // name itself.
            currentOpenedCarIdKey = row.Value != null ? row.Key.ToString() : currentOpenedCarPhysics;
            currentOpenedCarFolder = GetCsvValue(row.Value, "folder");
            currentOpenedCarIniPath = Path.Combine(currentGamePath, slotCar.IniFile ?? "");

            if (FindName("TxtModalCarName") is TextBlock txtName) txtName.Text = slotCar.CarName;
            foreach (string spec in new[] { "Engine", "Power", "Torque", "Transmission", "Drivetrain", "Degrees", "Weight", "Year" })
            {
                // Spec names map to lower-case CSV columns, e.g. "Engine" reads column "engine".
                if (FindName("TxtSpec" + spec) is TextBlock txtSpec) txtSpec.Text = GetCsvValue(row.Value, spec.ToLower());
            }

            if (FindName("ChkCarWheel") is CheckBox chkWheel) chkWheel.IsChecked = IsCockpitSwitchOn("i_steeringwheel");
            if (FindName("ChkCarWipers") is CheckBox chkWipers) chkWipers.IsChecked = IsCockpitSwitchOn("i_wiper_l");
            if (FindName("ChkCarWindshield") is CheckBox chkWindshield) chkWindshield.IsChecked = IsCockpitSwitchOn("i_window_f");

            string savedCarsPath = Path.Combine(currentGamePath, "TalneRo", "savedCars.ini");
            string settingsPath = Path.Combine(currentGamePath, "RichardBurnsRally.ini");
            foreach (var ffb in CarFfbSurfaces)
            {
                if (!(FindName(ffb.CarSlider) is Slider slider)) continue;
                // Fallback order: the global slider (500 when it is missing), then the slot's NGP
                // key, then the car's own saved value, which wins when present.
                string globalValue = ((FindName(ffb.GlobalSlider) as Slider)?.Value ?? 500).ToString(CultureInfo.InvariantCulture);
                string slotValue = ReadIni("NGP", $"ForceFeedbackSensitivity{ffb.Surface}_Car{slot}", settingsPath, globalValue);
                string value = ReadIni("Car_" + currentOpenedCarIdKey, "forcefeedbacksensitivity" + ffb.Surface.ToLower(), savedCarsPath, slotValue);
                // An unparseable value leaves the slider at its current position.
                if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double strength)) slider.Value = strength;
            }

            GenerateCarUpgradesUI(currentOpenedCarFolder, currentOpenedCarIniPath);
            if (FindName("CarDetailOverlay") is UIElement overlay) overlay.Visibility = Visibility.Visible;
        }

        private bool IsCockpitSwitchOn(string section)
        {
            // A missing section, key or file counts as switched on.
            return ReadIni(section, "Switch", currentOpenedCarIniPath, "True").Equals("True", StringComparison.OrdinalIgnoreCase);
        }

        private void BtnPrevCar_Click(object sender, RoutedEventArgs e)
        {
            MoveCarDetail(-1);
        }

        private void BtnNextCar_Click(object sender, RoutedEventArgs e)
        {
            MoveCarDetail(1);
        }

        // Opens the filled slot step places away from the open one, wrapping round.
        private void MoveCarDetail(int step)
        {
            // Slots are stepped through in the order GetInstalledCars returns them.
            var filled = new RbrManager(currentGamePath).GetInstalledCars().Select(c => c.SlotIndex).ToList();
            if (filled.Count == 0) return;
            int position = filled.IndexOf(currentSlotIndex);
            // Adding the count keeps the index non-negative; with filled slots [0, 2, 5], slot 0
            // and step -1 give (0 - 1 + 3) % 3 = 2, which opens slot 5. When the open slot is
            // gone, the first filled slot opens.
            OpenCarDetail(filled[position == -1 ? 0 : (position + step + filled.Count) % filled.Count]);
        }

        private void BtnCloseCarDetail_Click(object sender, RoutedEventArgs e)
        {
            if (FindName("CarDetailOverlay") is UIElement overlay) overlay.Visibility = Visibility.Collapsed;
            // -1 marks that no detail is open, and BtnSaveCarVisuals_Click checks for it.
            currentSlotIndex = -1;
        }

        /// <summary>
        /// Writes the cockpit switches into the car ini and the force feedback into savedCars.ini
        /// and the slot's NGP keys.
        /// </summary>
        private void BtnSaveCarVisuals_Click(object sender, RoutedEventArgs e)
        {
            if (currentSlotIndex < 0 || string.IsNullOrEmpty(currentGamePath)) return;

            // Switches are written only when the car ini exists.
            if (File.Exists(currentOpenedCarIniPath))
            {
                string wheel = (FindName("ChkCarWheel") as CheckBox)?.IsChecked == true ? "True" : "False";
                string wipers = (FindName("ChkCarWipers") as CheckBox)?.IsChecked == true ? "True" : "False";
                string windshield = (FindName("ChkCarWindshield") as CheckBox)?.IsChecked == true ? "True" : "False";
                WriteIni("i_steeringwheel", "Switch", wheel, currentOpenedCarIniPath, true);
                WriteIni("i_wiper_l", "Switch", wipers, currentOpenedCarIniPath, true);
                // One checkbox drives both wipers; when the detail opens, its state is read from
                // the left one only.
                WriteIni("i_wiper_r", "Switch", wipers, currentOpenedCarIniPath, true);
                WriteIni("i_window_f", "Switch", windshield, currentOpenedCarIniPath, true);
            }

            string savedCarsPath = Path.Combine(currentGamePath, "TalneRo", "savedCars.ini");
            string settingsPath = Path.Combine(currentGamePath, "RichardBurnsRally.ini");
            bool saved = true;
            foreach (var ffb in CarFfbSurfaces)
            {
                // Slider values are rounded to whole numbers, e.g. 512.6 is stored as "513".
                string value = Math.Round((FindName(ffb.CarSlider) as Slider)?.Value ?? 500).ToString(CultureInfo.InvariantCulture);
                if (currentOpenedCarIdKey != "") WriteIni("Car_" + currentOpenedCarIdKey, "forcefeedbacksensitivity" + ffb.Surface.ToLower(), value, savedCarsPath);
                // Only the NGP writes count toward success; the savedCars.ini result is not
                // checked.
                saved &= WriteIni("NGP", $"ForceFeedbackSensitivity{ffb.Surface}_Car{currentSlotIndex}", value, settingsPath);
            }

            if (!saved) { CustomMessageBox.Show(string.Format(T("MsgWriteError", "Chyba při zápisu: {0}"), settingsPath), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error); return; }

            CustomMessageBox.Show(T("MsgCarSettingsSaved", "Nastavení auta bylo uloženo!"), T("TitleSaved", "Uloženo"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
