/*
 * Maps an upgrade type to the colour and the icon path data of its upgrade button. Matching
 * ignores case, and null, empty or unknown types fall back to a neutral default.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Threading;
using SevenZipExtractor;
using System.Net.Http;
using System.Text.Json;
using System;
using Animation = System.Windows.Media.Animation;
using System.IO.Compression;

namespace TalneRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Daylights and headlights share a colour, as they share a shape in GetIconForType;
        /// bumper, mudflaps and the other shaped types get the default colour.
        /// </summary>
        private string GetColorForType(string type)
        {
            if (string.IsNullOrEmpty(type)) return "#94a3b8";

            switch (type.ToLower())
            {
                case "daylights": return "#12985d";
                case "headlights": return "#12985d";
                case "extralights": return "#0179f0";
                case "safari": return "#eab308";
                default: return "#94a3b8"; // Default color
            }
        }

        /// <summary>
        /// Path data for an upgrade button's icon: one plain placeholder shape per type.
        /// </summary>
        private string GetIconForType(string type)
        {
            // Null becomes "" and so falls to the default square.
            switch ((type ?? "").ToLower())
            {
                case "daylights":
                case "headlights": return "M 0,5 A 5,5 0 1 1 10,5 A 5,5 0 1 1 0,5 Z";
                // Two circles of the same size, the second shifted 12 units right, leaving a
                // 2-unit gap.
                case "extralights": return "M 0,5 A 5,5 0 1 1 10,5 A 5,5 0 1 1 0,5 Z M 12,5 A 5,5 0 1 1 22,5 A 5,5 0 1 1 12,5 Z";
                case "bumper": return "M 0,2 H 20 V 8 H 0 Z";
                case "safari": return "M 0,0 H 10 V 10 H 0 Z M 2,2 V 8 H 8 V 2 Z";
                case "mudflaps": return "M 0,0 H 6 V 12 H 0 Z";
                case "roofintake": return "M 0,8 L 6,0 L 12,8 Z";
                case "bonnetvents": return "M 0,0 H 12 V 2 H 0 Z M 0,4 H 12 V 6 H 0 Z M 0,8 H 12 V 10 H 0 Z";
                default: return "M 0,0 H 10 V 10 H 0 Z";
            }
        }
    }
}
