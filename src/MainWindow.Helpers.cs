/*
 * Small helpers for the main window: two refresh methods that just call the loaders, a
 * case-insensitive check of a car's physics value against the opened one, two setters for the
 * progress status text, and a holder for one track ini section.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;

namespace TalneRo
{
    /// <summary>
    /// Interakční logika pro MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private void RefreshCarsData()
        {
            LoadCarsData();
        }

        private bool IsOpenedCarPhysics(Dictionary<string, string> car)
        {
            // Ordinal case-insensitive comparison, so "ABC" and "abc" count as the same physics.
            return string.Equals(GetCsvValue(car, "physics"), currentOpenedCarPhysics, StringComparison.OrdinalIgnoreCase);
        }

        private void ShowExtractingStatus()
        {
            // If no element named TxtProgressStatus exists or it is not a TextBlock, the message
            // is skipped without error.
            if (FindName("TxtProgressStatus") is TextBlock statusText)
            {
                statusText.Text = T("TxtExtractingMoving", "Rozbaluji a přesouvám soubory...");
            }
        }

        private void ShowFixingPhysicsStatus()
        {
            if (FindName("TxtProgressStatus") is TextBlock statusText)
            {
                statusText.Text = T("TxtFixingPhysicsLsp", "Opravuji a zapisuji physics.lsp do physics.rbz...");
            }
        }

        private void RefreshNgpInstallation()
        {
            CheckNgpInstallation();
        }

        /// <summary>
        /// All three properties start empty rather than null.
        /// </summary>
        private class TrackIniSection
        {
            public string Header { get; set; } = "";
            public List<string> Lines { get; set; } = new List<string>();
            public string StageName { get; set; } = "";
        }
    }
}
