using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalneRo
{
    /// <summary>
    /// One optional part of a car from parts.json (lights, bumper, mudflaps...), switched by
    /// writing its targets' values into the car's ini files.
    /// </summary>
    public class CarUpgrade
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("type")] public string Type { get; set; }
        [JsonPropertyName("label")] public string Label { get; set; }
        [JsonPropertyName("targets")] public List<CarUpgradeTarget> Targets { get; set; }
    }

    public class CarUpgradeTarget
    {
        // "car" for the car ini, "settings" for its _settings.ini companion.
        [JsonPropertyName("file")] public string File { get; set; }
        [JsonPropertyName("section")] public string Section { get; set; }
        [JsonPropertyName("key")] public string Key { get; set; }
        [JsonPropertyName("on")] public string OnValue { get; set; }
        [JsonPropertyName("off")] public string OffValue { get; set; }
        // Absent for two-state upgrades.
        [JsonPropertyName("mid")] public string MidValue { get; set; }
    }
}
