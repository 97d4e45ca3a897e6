/*
 * Reads and writes the game's INI files under the configured game folder. Login details go to and
 * from one section of the main INI, and the installed car list is read from eight fixed sections
 * of the cars INI. Cockpit visibility reuses that list to find each car's own INI and writes
 * switch values into it. Every call opens its files fresh through IniHelper, so results reflect
 * what is on disk at call time.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace TalneRo
{
    public class RbrCar
    {
        public int SlotIndex { get; set; }
        public string CarName { get; set; }
        public string FileName { get; set; }
        public string IniFile { get; set; }
    }

    public class RbrManager
    {
        public string GameFolder { get; set; }

        public RbrManager(string gameFolder)
        {
            GameFolder = gameFolder;
        }

        public (string Username, string Password) GetRbrCzLogin()
        {
            string iniPath = Path.Combine(GameFolder, "RichardBurnsRally.ini");
            // When the main INI is missing, the method returns a pair of empty strings without
            // opening the file.
            if (!File.Exists(iniPath)) return ("", "");

            var ini = new IniHelper(iniPath);
            string un = ini.Read("AutoLoginName", "SOLVEZASettings");
            string pw = ini.Read("AutoLoginPassword", "SOLVEZASettings");
            return (un, pw);
        }

        public void SaveRbrCzLogin(string username, string password)
        {
            // Unlike the read, this method makes no existence check before writing.
            var ini = new IniHelper(Path.Combine(GameFolder, "RichardBurnsRally.ini"));
            ini.Write("AutoLoginName", username, "SOLVEZASettings");
            ini.Write("AutoLoginPassword", password, "SOLVEZASettings");
        }

        public List<RbrCar> GetInstalledCars()
        {
            var list = new List<RbrCar>();
            string carsIni = Path.Combine(GameFolder, @"Cars\Cars.ini");
            if (!File.Exists(carsIni)) return list;

            var ini = new IniHelper(carsIni);
            // Slots 0 to 7 map to sections Car00 through Car07; for example, i = 3 reads "Car03".
            // The fixed leading zero works only because i stays below 10.
            for (int i = 0; i <= 7; i++)
            {
                string section = $"Car0{i}";
                string carName = ini.Read("CarName", section);
                string fileName = ini.Read("FileName", section);
                string iniFile = ini.Read("IniFile", section);

                // A slot counts as filled when either its name or its file name is non-empty.
                // Empty slots are skipped, so the SlotIndex values in the list can have gaps.
                if (!string.IsNullOrEmpty(carName) || !string.IsNullOrEmpty(fileName))
                {
                    list.Add(new RbrCar { SlotIndex = i, CarName = carName, FileName = fileName, IniFile = iniFile });
                }
            }
            return list;
        }

        public void ApplyCockpitVisibility(bool showSteeringWheel, bool showWipers, bool showWindshield)
        {
            var cars = GetInstalledCars();
            foreach (var car in cars)
            {
                // IniFile is combined with the game folder, and a car whose INI file is absent is
                // skipped without error.
                string carIni = Path.Combine(GameFolder, car.IniFile);
                if (File.Exists(carIni))
                {
                    var ini = new IniHelper(carIni);
                    // Each switch is written as the text True or False, and both wiper sections
                    // follow the single showWipers flag.
                    ini.Write("Switch", showSteeringWheel ? "True" : "False", "i_steeringwheel");
                    ini.Write("Switch", showWipers ? "True" : "False", "i_wiper_l");
                    ini.Write("Switch", showWipers ? "True" : "False", "i_wiper_r");
                    ini.Write("Switch", showWindshield ? "True" : "False", "i_window_f");
                }
            }
        }
    }
}
