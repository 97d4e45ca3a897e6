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
using static TalneRo.Themes;

namespace TalneRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps a variant label to a hex colour string; labels not listed below get the same grey
        /// as a null or empty label.
        /// </summary>
        private string GetColorForType(string type)
        {
            if (string.IsNullOrEmpty(type)) return "#94a3b8";

            // ToLower makes matching case-insensitive, so "Safari" and "SAFARI" both give yellow.
            switch (type.ToLower())
            {
                // Day and head lights share one green.
                case "daylights": return "#12985d";
                case "headlights": return "#12985d";
                case "extralights": return "#0179f0";
                case "safari": return "#eab308";
                default: return "#94a3b8"; // Default color
            }
        }
    }
}
