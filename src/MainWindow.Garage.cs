using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace TalneRo
{
    public partial class MainWindow : Window
    {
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
            var slots = string.IsNullOrEmpty(currentGamePath) ? new List<RbrCar>() : new RbrManager(currentGamePath).GetInstalledCars();
            activeSlotCars = new string[8];
            foreach (var slot in slots)
            {
                string slotIni = (slot.IniFile ?? "").Replace('/', '\\');
                var row = csvCarData.Values.FirstOrDefault(d => string.Equals(CarIniRelativePath(d), slotIni, StringComparison.OrdinalIgnoreCase));
                if (row != null) activeSlotCars[slot.SlotIndex] = GetCsvValue(row, "physics");
            }

            if (FindName("ListSlots") is ItemsControl listSlots)
            {
                listSlots.ItemsSource = Enumerable.Range(0, 8)
                    .Select(i => new KeyValuePair<int, string>(i, $"{i + 1}. " + (slots.FirstOrDefault(s => s.SlotIndex == i)?.CarName ?? T("TxtEmptySlot", "Prázdný slot"))))
                    .ToList();
            }

            string search = (FindName("TxtSearchCars") as TextBox)?.Text.Trim() ?? "";
            var cards = new List<(RbrApiItem Car, Dictionary<string, string> Row)>();
            foreach (var car in allServerCars)
            {
                if (!csvCarData.TryGetValue(car.Id, out var row)) continue;
                string folder = GetCsvValue(row, "folder");
                string physics = GetCsvValue(row, "physics");
                string savedVersion = string.IsNullOrEmpty(currentGamePath) ? "" : ReadIni("Cars", car.Id.ToString(), VersionsIniPath, "");
                string serverVersion = car.Files?.FirstOrDefault(f => !string.IsNullOrEmpty(f.UrlLauncher))?.Version;

                car.DisplayName = car.Name;
                car.FolderName = folder;
                car.DisplayDrivetrain = GetCsvValue(row, "drivetrain");
                car.DisplayYear = GetCsvValue(row, "year");
                car.IsInstalled = !string.IsNullOrEmpty(currentGamePath) && folder != "" && Directory.Exists(Path.Combine(currentGamePath, "Cars", folder));
                car.UpdateAvailable = car.IsInstalled && !string.IsNullOrEmpty(serverVersion) && serverVersion != savedVersion;
                car.AssignedSlot = Array.FindIndex(activeSlotCars, p => !string.IsNullOrEmpty(p) && p.Equals(physics, StringComparison.OrdinalIgnoreCase));
                car.SelectedSlotIndex = Math.Max(car.AssignedSlot, 0);

                if (search == "" || Matches(car.DisplayName, search)) cards.Add((car, row));
            }

            object sortBy = (FindName("CmbSortCars") as ComboBox)?.SelectedItem;
            string sortColumn = sortBy == FindName("CmbSortCarsClass") ? "class"
                : sortBy == FindName("CmbSortCarsDrive") ? "drivetrain"
                : sortBy == FindName("CmbSortCarsYear") ? "year" : null;
            Func<(RbrApiItem Car, Dictionary<string, string> Row), string> sortKey = c => sortColumn == null ? c.Car.DisplayName : GetCsvValue(c.Row, sortColumn);
            bool descending = (FindName("CmbSortDir") as ComboBox)?.SelectedItem == FindName("CmbSortDirDesc");
            var sorted = descending ? cards.OrderByDescending(sortKey, StringComparer.CurrentCultureIgnoreCase) : cards.OrderBy(sortKey, StringComparer.CurrentCultureIgnoreCase);

            if (FindName("ListCars") is ItemsControl listCars)
            {
                listCars.ItemsSource = sorted.ThenBy(c => c.Car.DisplayName, StringComparer.CurrentCultureIgnoreCase).Select(c => c.Car).ToList();
            }
        }

        private void CmbSortCars_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadCarsData();
        }

        private void TxtSearchCars_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (FindName("TxtSearchCarsPlaceholder") is UIElement placeholder && sender is TextBox box) placeholder.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
            LoadCarsData();
        }
    }
}
