/*
 * Downloads a JSON car catalog over HTTP and turns it into item objects that a WPF grid binds to.
 * GetCatalogAsync fetches the text with one shared client, deserializes it into a response that
 * holds the item list, and returns null on any failure, so callers must check for null. Each item
 * holds the JSON fields plus non-serialized state such as install status, assigned slot and
 * display text, which other code sets after loading. Computed properties derive border,
 * visibility, button colour and label values from that state every time they are read.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;

using System.Windows.Media;

namespace TalneRo
{
    public class RbrApiItem
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("type")] public string Type { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("properties")] public RbrApiProperties Properties { get; set; }
        [JsonPropertyName("files")] public List<RbrApiFile> Files { get; set; }

        /// <summary>
        /// Each author comes from the first file entry whose Name matches exactly. A null Files
        /// list or no match falls back to the placeholder text, except the sound author, which
        /// falls back to an empty string.
        /// </summary>
        public string DisplayAuthorModel => Files?.FirstOrDefault(f => f.Name == "Model")?.Author ?? "Neznámý";
        public string DisplayAuthorPhysics => Files?.FirstOrDefault(f => f.Name == "Physics")?.Author ?? "Neznámý";
        public string DisplayAuthorFmod => Files?.FirstOrDefault(f => f.Name == "Sound banks")?.Author ?? "";
        /// <summary>
        /// A null Files list makes the comparison with true fail, so the sound section collapses
        /// unless at least one entry is named "Sound banks".
        /// </summary>
        public Visibility FmodVisibility => (Files?.Any(f => f.Name == "Sound banks") == true) ? Visibility.Visible : Visibility.Collapsed;

        [JsonIgnore]
        public string DisplayName { get; set; }
        [JsonIgnore]
        public string FolderName { get; set; }
        [JsonIgnore]
        public bool IsInstalled { get; set; }
        [JsonIgnore]
        public bool UpdateAvailable { get; set; }
        [JsonIgnore]
        public int SelectedSlotIndex { get; set; }

        [JsonIgnore]
        public string DisplayDrivetrain { get; set; }
        [JsonIgnore]
        public string DisplayYear { get; set; }

        // Barvy a viditelnost pro grid
        [JsonIgnore]
        public Brush CardBorderBrush => IsInstalled ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22c55e")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3b82f6"));
        [JsonIgnore]
        public Thickness CardBorderThickness => IsInstalled ? new Thickness(2) : new Thickness(1);
        [JsonIgnore]
        public Visibility InstalledUIVisibility => IsInstalled ? Visibility.Visible : Visibility.Collapsed;

        // Texty pro tlačítka
        [JsonIgnore]
        public string TextPrepare => MainWindow.T("BtnAssign", "Připravit");
        [JsonIgnore]
        public string TextDownload => MainWindow.T("BtnDownload", "Stáhnout");
        [JsonIgnore]
        public string TextUpdate => MainWindow.T("BtnUpdateCar", "Aktualizovat");
        /// <summary>
        /// The default AssignedSlot of -1 gives the first colour; any other value, including 0,
        /// gives the second.
        /// </summary>
        [JsonIgnore]
        public Brush AssignButtonBgBrush => (AssignedSlot == -1) ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16a34a")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284c7"));
        /// <summary>
        /// -1 stands for no slot assigned; slot numbers from the car list run 0 to 7.
        /// </summary>
        [JsonIgnore]
        public int AssignedSlot { get; set; } = -1;
    }

    public class RbrApiFile
    {
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("author")] public string Author { get; set; }
        [JsonPropertyName("url_launcher")] public string UrlLauncher { get; set; }
        [JsonPropertyName("version")] public string Version { get; set; }
        // Unix seconds.
        [JsonPropertyName("date")] public long Date { get; set; }
    }

    // The catalog's "properties" object; no member of it is read yet.
    public class RbrApiProperties
    {
    }

    public class RbrApiResponse
    {
        [JsonPropertyName("items")] public List<RbrApiItem> Items { get; set; }
    }

    public class RbrApiManager
    {
        /// <summary>
        /// A single static client serves every call; the static constructor creates it once and
        /// gives it a fixed User-Agent header.
        /// </summary>
        private static readonly HttpClient httpClient;
        private const string API_URL = "https://rbr.catalog.example/api.php?q=dl";

        static RbrApiManager()
        {
            httpClient = new HttpClient();
            // TryAddWithoutValidation adds the header without parsing its value.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TalneRo/1.0");
        }

        public static async Task<RbrApiResponse> GetCatalogAsync()
        {
            try
            {
                string jsonString = await httpClient.GetStringAsync(API_URL);
                // Case-insensitive matching lets JSON keys that differ only in case still bind to
                // the names in the JsonPropertyName attributes.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                return JsonSerializer.Deserialize<RbrApiResponse>(jsonString, options);
            }
            catch (Exception)
            {
                // Network and parse failures both end here as null. A body that is the literal
                // JSON null also deserializes to null.
                return null;
            }
        }
    }
}
