/*
 * Checks RbrManager against a throwaway game folder: the login saved in RichardBurnsRally.ini, car
 * slots listed from Cars\Cars.ini, and cockpit part switches written into each car's ini. Files
 * are placed through GamePath with backslashed relative paths, the way RbrManager builds them.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TalneRo.Tests
{
    public class RbrManagerTests : IDisposable
    {
        /// <summary>
        /// Unique for each test instance, so tests never share game files.
        /// </summary>
        private readonly string gameFolder = Path.Combine(Path.GetTempPath(), "talnero_tests_" + Guid.NewGuid().ToString("N"));

        public RbrManagerTests()
        {
            Directory.CreateDirectory(gameFolder);
        }

        public void Dispose()
        {
            Directory.Delete(gameFolder, true);
        }

        // Paths are joined as RbrManager joins them, so the backslashes stay part of the name on Linux.
        private string GamePath(string relative) => Path.Combine(gameFolder, relative);

        private void WriteGameFile(string relative, string content)
        {
            // Creates the parent folders first, since File.WriteAllText does not.
            Directory.CreateDirectory(Path.GetDirectoryName(GamePath(relative)));
            File.WriteAllText(GamePath(relative), content);
        }

        [Fact]
        public void SavedLoginReadsBackAndMissingIniGivesEmptyStrings()
        {
            var manager = new RbrManager(gameFolder);
            // With no ini file yet, both login parts are empty strings.
            Assert.Equal(("", ""), manager.GetRbrCzLogin());

            // The file already holds another section and an old, spaced and quoted AutoLoginName
            // that the save must replace.
            WriteGameFile("RichardBurnsRally.ini", "[Settings]\r\nXRes=1920\r\n\r\n[SOLVEZASettings]\r\nAutoLoginName = \"old\"\r\n");
            // A password containing '=' checks that the value is not cut at the equals sign.
            manager.SaveRbrCzLogin("driver", "pa=ss");

            Assert.Equal(("driver", "pa=ss"), manager.GetRbrCzLogin());
            string ini = File.ReadAllText(GamePath("RichardBurnsRally.ini"));
            Assert.Contains("XRes=1920", ini);
            // Exactly one AutoLoginName line means the old one was replaced, not duplicated, and
            // XRes shows other settings survive.
            Assert.Single(ini.Split('\n'), l => l.Contains("AutoLoginName"));
        }

        [Fact]
        public void InstalledCarsListFilledSlotsAndSkipEmptyOnes()
        {
            // Car01 has an empty CarName, Car05 has unquoted values, and slots 2 to 4 are absent.
            WriteGameFile(@"Cars\Cars.ini",
                "[Car00]\r\nCarName = \"Citroen Xsara\"\r\nFileName = \"Cars\\Xsara\\xsara.sgc\"\r\nIniFile = \"Cars\\Xsara\\xsara.ini\"\r\n" +
                "[Car01]\r\nCarName =\r\n" +
                "[Car05]\r\nCarName = Subaru\r\nIniFile = Cars\\Subaru\\subaru.ini\r\n");

            var cars = new RbrManager(gameFolder).GetInstalledCars();

            // Slot numbers come from the section names; the empty Car01 slot is skipped.
            Assert.Equal(new[] { 0, 5 }, cars.Select(c => c.SlotIndex));
            Assert.Equal("Citroen Xsara", cars[0].CarName);
            // Quotes around the value are removed and the backslashes are kept.
            Assert.Equal(@"Cars\Xsara\xsara.ini", cars[0].IniFile);
            Assert.Equal("Subaru", cars[1].CarName);
        }

        [Fact]
        public void CockpitVisibilityIsWrittenIntoEachSlotCarIni()
        {
            // Car02's ini file is never created, so that slot must be skipped without creating it.
            WriteGameFile(@"Cars\Cars.ini",
                "[Car00]\r\nCarName=A\r\nIniFile=Cars\\A\\a.ini\r\n[Car01]\r\nCarName=B\r\nIniFile=Cars\\B\\b.ini\r\n[Car02]\r\nCarName=Missing\r\nIniFile=Cars\\C\\c.ini\r\n");
            WriteGameFile(@"Cars\A\a.ini", "[i_steeringwheel]\r\nSwitch = True\r\n[i_window_f]\r\nSwitch = True\r\n");
            WriteGameFile(@"Cars\B\b.ini", "[Cam_internal]\r\nFOV = 1.3\r\n");

            // As asserted below, the first flag sets i_steeringwheel, the second both wipers, the
            // third i_window_f.
            new RbrManager(gameFolder).ApplyCockpitVisibility(false, true, false);

            foreach (var carIni in new[] { @"Cars\A\a.ini", @"Cars\B\b.ini" })
            {
                var ini = new IniHelper(GamePath(carIni));
                Assert.Equal("False", ini.Read("Switch", "i_steeringwheel"));
                // The wiper sections exist in neither car ini, so they must be created.
                Assert.Equal("True", ini.Read("Switch", "i_wiper_l"));
                Assert.Equal("True", ini.Read("Switch", "i_wiper_r"));
                Assert.Equal("False", ini.Read("Switch", "i_window_f"));
            }
            // The existing line is rewritten in the file's "Switch = " spacing.
            Assert.Contains("Switch = False", File.ReadAllText(GamePath(@"Cars\A\a.ini")));
            // Keys unrelated to the cockpit parts keep their values.
            Assert.Equal("1.3", new IniHelper(GamePath(@"Cars\B\b.ini")).Read("FOV", "Cam_internal"));
            // A slot whose car ini is missing is skipped, not created.
            Assert.False(File.Exists(GamePath(@"Cars\C\c.ini")));
        }
    }
}
