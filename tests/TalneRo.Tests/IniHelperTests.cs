/*
 * Checks IniHelper's reads and writes in a fresh temp folder and checks that parts JSON
 * deserialises into CarUpgrade objects with default options.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using Xunit;

namespace TalneRo.Tests
{
    public class IniHelperTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, deleted
        /// recursively in Dispose.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "talnero_ini_" + Guid.NewGuid().ToString("N"));

        public IniHelperTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void WriteCreatesFileAndSectionAndReadMatchesWholeKeysInTheirSectionOnly()
        {
            string path = Path.Combine(folder, "new.ini");
            var ini = new IniHelper(path);
            // Reading from a file that does not exist yet gives "".
            Assert.Equal("", ini.Read("Key", "Section"));

            ini.Write("Key", "1", "Section");
            // A section added by hand after [Section] means the later writes must insert into
            // [Section], not append at the end of the file.
            File.AppendAllText(path, "[Other]\r\nKey=other\r\n");
            // A different case of the section name must hit the same section, and "KeyLonger" must
            // not be taken for "Key".
            ini.Write("KeyLonger", "2", "section");
            ini.Write("key", "3", "SECTION");

            // "key" replaced Key's value in place and kept the stored spelling "Key".
            Assert.Equal(new[] { "[Section]", "Key=3", "KeyLonger=2", "[Other]", "Key=other" }, File.ReadAllLines(path));
            Assert.Equal("3", ini.Read("KEY", "section"));
            Assert.Equal("", ini.Read("Key", "Missing"));
            // A key found only in another section reads as "".
            Assert.Equal("", ini.Read("Missing", "Other"));
        }

        [Fact]
        public void PartsJsonDeserialisesWithoutOptionsAndAbsentMidStaysNull()
        {
            string json = "{\"xsara\":[{\"id\":\"lights1\",\"type\":\"daylights\",\"label\":\"Day lights\",\"targets\":[" +
                "{\"file\":\"settings\",\"section\":\"Lights\",\"key\":\"Day\",\"on\":\"1\",\"off\":\"0\",\"mid\":\"2\"}," +
                "{\"file\":\"car\",\"section\":\"Lamp\",\"key\":\"Switch\",\"on\":\"True\",\"off\":\"False\"}]}]}";

            // Uses default serializer options, so the test fails unless these JSON names map onto
            // the model's properties by themselves.
            var upgrades = JsonSerializer.Deserialize<Dictionary<string, List<CarUpgrade>>>(json)["xsara"];

            var upgrade = Assert.Single(upgrades);
            Assert.Equal(("lights1", "daylights", "Day lights"), (upgrade.Id, upgrade.Type, upgrade.Label));
            var first = upgrade.Targets[0];
            Assert.Equal(("settings", "Lights", "Day", "1", "0", "2"), (first.File, first.Section, first.Key, first.OnValue, first.OffValue, first.MidValue));
            // The second target has no "mid" field, so MidValue stays null.
            Assert.Null(upgrade.Targets[1].MidValue);
        }
    }
}
