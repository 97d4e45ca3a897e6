/*
 * Moves settings between the window's named controls and three ini files: RichardBurnsRally.ini
 * and input.ini in the game folder, and the launcher's own ini at iniConfigPath. The load methods
 * read each key with a fallback default and skip any control that FindName does not find. The save
 * handlers read the controls back and write the same keys. ApplyGraphicsWrapperAsync replaces the
 * d3d9 wrapper DLL and its config in the game folder, and downloads and extracts a wrapper archive
 * when the chosen Vulkan DLL is not on disk. The track download handler checks an ID, asks for
 * confirmation and then hands off to DownloadAndInstallByIdAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SevenZipExtractor;

namespace TalneRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills the graphics controls from RichardBurnsRally.ini and the launcher ini. With no
        /// game path, or no game ini, it returns before touching any control, so the controls keep
        /// whatever they showed before.
        /// </summary>
        private void LoadGraphicsSettings()
        {
            if (string.IsNullOrEmpty(currentGamePath)) return;
            string rbriniPath = Path.Combine(currentGamePath, "RichardBurnsRally.ini");
            if (!File.Exists(rbriniPath)) return;
            // A missing key falls back to 1920 and 1080. The two values are joined as "1920x1080"
            // so they can match a combo box item by its text.
            string xRes = ReadIni("Settings", "XRes", rbriniPath, "1920");
            string yRes = ReadIni("Settings", "YRes", rbriniPath, "1080");
            SetComboBoxByText(this.FindName("CmbRes") as ComboBox, $"{xRes}x{yRes}");
            string fullscreen = ReadIni("Settings", "Fullscreen", rbriniPath, "true").ToLower();
            string ngpFullscreenWindow = ReadIni("NGP", "fullscreenWindow", rbriniPath, "0");
            var cmbWindowMode = this.FindName("CmbWindowMode") as ComboBox;
            if (cmbWindowMode != null)
            {
                // NGP fullscreenWindow wins over Fullscreen. For example, fullscreenWindow=1
                // together with Fullscreen=false still selects index 2. Index 1 needs
                // Fullscreen=false, and any other value, including a missing key (which becomes
                // "true"), gives index 0.
                if (ngpFullscreenWindow == "1") cmbWindowMode.SelectedIndex = 2;
                else if (fullscreen == "false") cmbWindowMode.SelectedIndex = 1;
                else cmbWindowMode.SelectedIndex = 0;
            }
            string renderQuality = ReadIni("Settings", "RenderQuality", rbriniPath, "high").ToLower();
            var cmbRender = this.FindName("CmbRenderQuality") as ComboBox;
            // Only "low" gives index 1. Any other text, including unknown values, falls back to
            // index 0.
            if (cmbRender != null) cmbRender.SelectedIndex = renderQuality == "low" ? 1 : 0;
            string particleQuality = ReadIni("Settings", "ParticleQuality", rbriniPath, "high").ToLower();
            var cmbParticle = this.FindName("CmbParticleQuality") as ComboBox;
            if (cmbParticle != null)
            {
                // "off" maps to 2 and "low" to 1. Everything else maps to 0, so the order of these
                // checks does not matter.
                if (particleQuality == "off") cmbParticle.SelectedIndex = 2;
                else if (particleQuality == "low") cmbParticle.SelectedIndex = 1;
                else cmbParticle.SelectedIndex = 0;
            }
            var chkReflections = this.FindName("ChkReflections") as CheckBox;
            if (chkReflections != null) chkReflections.IsChecked = ReadIni("Settings", "UseCubicEnvironmentMaps", rbriniPath, "false").ToLower() == "true";
            var chkCarShadows = this.FindName("ChkCarShadows") as CheckBox;
            if (chkCarShadows != null) chkCarShadows.IsChecked = ReadIni("Settings", "RenderCarShadow", rbriniPath, "false").ToLower() == "true";
            // The API, AA, Vulkan version and HUD choices live in the launcher's ini, not in the
            // game's ini. The path is made absolute because iniConfigPath may be relative.
            string fullIni = Path.GetFullPath(iniConfigPath);
            var chkFpsHud = this.FindName("ChkFpsHud") as CheckBox;
            if (chkFpsHud != null) chkFpsHud.IsChecked = ReadIni("Graphics", "ShowHUD", fullIni, "false").ToLower() == "true";
            var chkVsync = this.FindName("ChkVsync") as CheckBox;
            // This is compared with "1" exactly, with no lowercasing, unlike the true/false keys
            // above.
            if (chkVsync != null) chkVsync.IsChecked = ReadIni("NGP", "vSyncActive", rbriniPath, "0") == "1";
            var cmbApi = this.FindName("CmbGraphicsApi") as ComboBox;
            // A stored index is applied only if it parses and is below the item count. A larger
            // value, left behind by a list that has since shrunk, is ignored and the current
            // selection stays.
            if (cmbApi != null && int.TryParse(ReadIni("Graphics", "API", fullIni, "0"), out int savedApi))
            {
                if (savedApi < cmbApi.Items.Count) cmbApi.SelectedIndex = savedApi;
            }
            var cmbAA = this.FindName("CmbAntiAliasing") as ComboBox;
            if (cmbAA != null && int.TryParse(ReadIni("Graphics", "AA", fullIni, "0"), out int savedAa))
            {
                if (savedAa < cmbAA.Items.Count) cmbAA.SelectedIndex = savedAa;
            }
            var cmbVulkan = this.FindName("CmbVulkanVersion") as ComboBox;
            // The default of 2 selects the third entry. This matches the vulkanIndex 2 branch in
            // ApplyGraphicsWrapperAsync, which picks the 1.3.2 DLL.
            if (cmbVulkan != null && int.TryParse(ReadIni("Graphics", "VulkanVersion", fullIni, "2"), out int savedVk))
            {
                if (savedVk < cmbVulkan.Items.Count) cmbVulkan.SelectedIndex = savedVk;
            }
            // Runs only after every control is set, so it works from the loaded values.
            UpdateGraphicsUI();
        }

        /// <summary>
        /// Removes any existing wrapper first, so apiIndex 0 leaves the game with no d3d9.dll,
        /// dxvk.conf or dgVoodoo.conf. This method deletes dgVoodoo.conf but does not recreate it.
        /// It expects currentGamePath to be set.
        /// </summary>
        private async Task ApplyGraphicsWrapperAsync(int apiIndex, int aaIndex, int vulkanIndex, bool showHud = false)
        {
            string d3d9Path = Path.Combine(currentGamePath, "d3d9.dll");
            string dxvkConf = Path.Combine(currentGamePath, "dxvk.conf");
            string dgConf = Path.Combine(currentGamePath, "dgVoodoo.conf");

            if (File.Exists(d3d9Path)) File.Delete(d3d9Path);
            if (File.Exists(dxvkConf)) File.Delete(dxvkConf);
            if (File.Exists(dgConf)) File.Delete(dgConf);

            // Index 0 stops here, after the cleanup, with nothing installed.
            if (apiIndex == 0) return;

            string wrappersDir = Path.Combine(currentGamePath, "TalneRo", "wrappers");
            Directory.CreateDirectory(wrappersDir);

            string vulkan12Dll = Path.Combine(wrappersDir, "d3d9_vulkan_1.2.dll");
            string vulkan13Dll = Path.Combine(wrappersDir, "d3d9_vulkan_1.3.dll");
            string vulkan13_2Dll = Path.Combine(wrappersDir, "d3d9_vulkan_1.3.2.dll");

            // vulkanIndex 1 picks 1.3 and 2 picks 1.3.2. Index 0, or any other value, stays on
            // 1.2.
            string vulkanDll = vulkan12Dll;
            if (vulkanIndex == 1) vulkanDll = vulkan13Dll;
            if (vulkanIndex == 2) vulkanDll = vulkan13_2Dll;

            // The archive is fetched only when the selected DLL is missing. Extracting it fills
            // wrappersDir, so later calls for any version it contains skip the download.
            if (!File.Exists(vulkanDll))
            {
                if (string.IsNullOrEmpty(wrappersDownloadUrl))
                    throw new Exception(T("ExcVulkanMissingUrl", "Vulkan chybí na disku a odkaz není dostupný."));

                // The temp file has a fixed name, so each download overwrites the previous one.
                string tempZip = Path.Combine(Path.GetTempPath(), "wrappers_temp.7z");
                await DownloadFileWithProgressAsync(wrappersDownloadUrl, tempZip, T("TxtVulkanLibs", "Vulkan knihovny"));

                if (this.FindName("TxtProgressStatus") is TextBlock txtStatus)
                    txtStatus.Text = T("TxtExtractingLibs", "Rozbaluji knihovny...");

                // The order is download, unblock, extract into wrappersDir, then delete the
                // archive. If an exception is thrown on the way, the later steps do not run.
                UnblockFile(tempZip);
                ExtractArchive(tempZip, wrappersDir);
                File.Delete(tempZip);
                
                // The progress area is collapsed only on this success path, after extraction.
                if (this.FindName("InlineProgressArea") is Border border) border.Visibility = Visibility.Collapsed;

                // Checked again because the archive might not contain the file for the chosen
                // version.
                if (!File.Exists(vulkanDll))
                    throw new Exception(T("ExcVulkanFileNotFound", "Chyba: Rozbalený archiv neobsahuje potřebný soubor pro Vulkan."));
            }

            // Only apiIndex 1 copies the DLL over d3d9.dll and writes dxvk.conf. Any other
            // non-zero index returns here after making sure the DLL exists, without writing
            // anything to the game folder.
            if (apiIndex == 1) 
            {
                File.Copy(vulkanDll, d3d9Path, true);
                string msaa = "-1";
                string shading = "False";

                // Indexes 1 to 3 force MSAA at 2, 4 or 8 samples. Index 4 turns on sample-rate
                // shading alone. Indexes 5 to 7 combine shading with 2, 4 or 8 samples. For
                // example, aaIndex 6 writes forceSwapchainMSAA = 4 and forceSampleRateShading =
                // True. Index 0, or anything out of range, keeps -1 and False.
                if (aaIndex == 1) { msaa = "2"; shading = "False"; }
                else if (aaIndex == 2) { msaa = "4"; shading = "False"; }
                else if (aaIndex == 3) { msaa = "8"; shading = "False"; }
                else if (aaIndex == 4) { msaa = "-1"; shading = "True"; }
                else if (aaIndex == 5) { msaa = "2"; shading = "True"; }
                else if (aaIndex == 6) { msaa = "4"; shading = "True"; }
                else if (aaIndex == 7) { msaa = "8"; shading = "True"; }

                string hudLine = showHud ? "dxvk.hud = fps" : "";
                // Lines are joined with CRLF. With the HUD off, the file ends in an empty line
                // after allowFse.
                string dxvkContent = $"dxvk.enableAsync = True\r\nd3d9.forceSwapchainMSAA = {msaa}\r\nd3d9.forceSampleRateShading = {shading}\r\ndxvk.allowFse = False\r\n{hudLine}";
                File.WriteAllText(dxvkConf, dxvkContent);
            }
        }

        /// <summary>
        /// Fills the input, FOV, telemetry and force feedback controls. The input.ini and
        /// RichardBurnsRally.ini blocks run only when those files exist. FOV always comes from the
        /// launcher ini.
        /// </summary>
        private void LoadGameSettingsUI()
        {
            string fullIni = Path.GetFullPath(iniConfigPath);
            string rbriniPath = Path.Combine(currentGamePath, "RichardBurnsRally.ini");
            string inputIniPath = Path.Combine(currentGamePath, "input.ini");

            if (File.Exists(inputIniPath))
            {
                var chkRevThrottle = this.FindName("ChkRevThrottle") as CheckBox;
                if (chkRevThrottle != null) chkRevThrottle.IsChecked = ReadIni("Settings", "InvertThrottleAxis", inputIniPath, "false").ToLower() == "true";
                
                var chkRevBrake = this.FindName("ChkRevBrake") as CheckBox;
                if (chkRevBrake != null) chkRevBrake.IsChecked = ReadIni("Settings", "InvertBrakeAxis", inputIniPath, "false").ToLower() == "true";
                
                var chkRevHandbrake = this.FindName("ChkRevHandbrake") as CheckBox;
                if (chkRevHandbrake != null) chkRevHandbrake.IsChecked = ReadIni("Settings", "InvertHandbrakeAxis", inputIniPath, "false").ToLower() == "true";
                
                var chkRevClutch = this.FindName("ChkRevClutch") as CheckBox;
                if (chkRevClutch != null) chkRevClutch.IsChecked = ReadIni("Settings", "InvertClutchAxis", inputIniPath, "false").ToLower() == "true";
            }

            Slider? sliderFov = this.FindName("SliderFov") as Slider;
            if (sliderFov != null)
            {
                // Parsing uses the invariant culture, so "1.300000" still reads as 1.3 on systems
                // that use a comma as the decimal separator. Text that does not parse leaves the
                // slider unchanged.
                string fovStr = ReadIni("GameSettings", "FOV", fullIni, "1.300000");
                if (double.TryParse(fovStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double fov)) sliderFov.Value = fov;
            }

            if (File.Exists(rbriniPath))
            {
                // The check box is the inverse of the key: RunIntro=false shows as checked.
                string skipIntro = ReadIni("Settings", "RunIntro", rbriniPath, "true").ToLower();
                var chkSkipIntro = this.FindName("ChkSkipIntro") as CheckBox;
                if (chkSkipIntro != null) chkSkipIntro.IsChecked = (skipIntro == "false");

                string udpTelemetry = ReadIni("NGP", "udpTelemetry", rbriniPath, "0");
                var chkTelemetry = this.FindName("ChkTelemetry") as CheckBox;
                if (chkTelemetry != null) chkTelemetry.IsChecked = (udpTelemetry == "1");

                string endpointsStr = ReadIni("NGP", "udpTelemetryEndpoints", rbriniPath, "127.0.0.1:6776");
                string[] parts = endpointsStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length > 0)
                {
                    string[] ipPort1 = parts[0].Split(':');
                    if (ipPort1.Length == 2)
                    {
                        if (this.FindName("TxtUdpIp1") is TextBox txtUdpIp1) txtUdpIp1.Text = ipPort1[0].Trim();
                        if (this.FindName("TxtUdpPort1") is TextBox txtUdpPort1) txtUdpPort1.Text = ipPort1[1].Trim();
                    }
                }

                if (parts.Length > 1)
                {
                    string[] ipPort2 = parts[1].Split(':');
                    if (ipPort2.Length == 2)
                    {
                        if (this.FindName("TxtUdpIp2") is TextBox txtUdpIp2) txtUdpIp2.Text = ipPort2[0].Trim();
                        if (this.FindName("TxtUdpPort2") is TextBox txtUdpPort2) txtUdpPort2.Text = ipPort2[1].Trim();
                    }
                }
                else
                {
                    if (this.FindName("TxtUdpIp2") is TextBox txtUdpIp2) txtUdpIp2.Text = "";
                    if (this.FindName("TxtUdpPort2") is TextBox txtUdpPort2) txtUdpPort2.Text = "";
                }

                // Each surface sensitivity defaults to 500 and is parsed with the invariant
                // culture. A value that does not parse leaves its slider as it was.
                string asfaltStr = ReadIni("NGP", "ForceFeedbackSensitivityTarmac", rbriniPath, "500");
                if (double.TryParse(asfaltStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double asfalt) && this.FindName("SliderGlobalAsfalt") is Slider sliderAsfalt) sliderAsfalt.Value = asfalt;

                string sotolinaStr = ReadIni("NGP", "ForceFeedbackSensitivityGravel", rbriniPath, "500");
                if (double.TryParse(sotolinaStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double sotolina) && this.FindName("SliderGlobalSotolina") is Slider sliderSotolina) sliderSotolina.Value = sotolina;

                string snihStr = ReadIni("NGP", "ForceFeedbackSensitivitySnow", rbriniPath, "500");
                if (double.TryParse(snihStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double snih) && this.FindName("SliderGlobalSnih") is Slider sliderSnih) sliderSnih.Value = snih;
            }
        }

        /// <summary>
        /// Fills the global force feedback sliders and cockpit check boxes from TalneRo.ini
        /// [Defaults]; an absent key leaves its control as it is.
        /// </summary>
        private void LoadGlobalSettingsUI()
        {
            string fullIni = Path.GetFullPath(iniConfigPath);
            foreach (var (key, sliderName) in new[] { ("ffbTarmac", "SliderGlobalAsfalt"), ("ffbGravel", "SliderGlobalSotolina"), ("ffbSnow", "SliderGlobalSnih") })
            {
                if (double.TryParse(ReadIni("Defaults", key, fullIni, ""), NumberStyles.Any, CultureInfo.InvariantCulture, out double value) && this.FindName(sliderName) is Slider slider) slider.Value = value;
            }
            foreach (var (key, checkBoxName) in new[] { ("showWheel", "ChkGlobalWheel"), ("showWipers", "ChkGlobalWipers"), ("showWindshield", "ChkGlobalWindshield") })
            {
                string value = ReadIni("Defaults", key, fullIni, "");
                // Any non-empty value other than "true" (compared case-insensitively) unchecks the
                // box.
                if (value != "" && this.FindName(checkBoxName) is CheckBox checkBox) checkBox.IsChecked = value.ToLower() == "true";
            }
        }

        /// <summary>
        /// The choices are saved to [Defaults] in the launcher ini before RbrManager applies them,
        /// so they persist even if applying throws. A check box that is missing counts as
        /// unchecked.
        /// </summary>
        private void BtnApplyGlobalVisuals_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(currentGamePath))
            {
                CustomMessageBox.Show(T("MsgSetPathFirst", "Nejdřív nastav cestu ke hře v záložce Začínáme!"), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool showWheel = (this.FindName("ChkGlobalWheel") as CheckBox)?.IsChecked == true;
            bool showWipers = (this.FindName("ChkGlobalWipers") as CheckBox)?.IsChecked == true;
            bool showWindshield = (this.FindName("ChkGlobalWindshield") as CheckBox)?.IsChecked == true;

            string fullIni = Path.GetFullPath(iniConfigPath);
            WriteIni("Defaults", "showWheel", showWheel ? "true" : "false", fullIni);
            WriteIni("Defaults", "showWipers", showWipers ? "true" : "false", fullIni);
            WriteIni("Defaults", "showWindshield", showWindshield ? "true" : "false", fullIni);

            new RbrManager(currentGamePath).ApplyCockpitVisibility(showWheel, showWipers, showWindshield);
            CustomMessageBox.Show(T("MsgGlobalVisualsApplied", "Vizuál kokpitu byl aplikován na všechna auta ve slotech!"), T("TitleDone", "Hotovo"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Writes the axis inversions to input.ini, FOV to the launcher ini, and intro and
        /// telemetry to RichardBurnsRally.ini, which is written only if it exists. It also writes
        /// FOV into the internal camera section of each slotted car's ini. Any exception is shown
        /// as an error message.
        /// </summary>
        private void BtnSaveGameSettings_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(currentGamePath))
            {
                CustomMessageBox.Show(T("MsgSetPathFirst", "Nejdřív nastav cestu ke hře v záložce Začínáme!"), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string rbriniPath = Path.Combine(currentGamePath, "RichardBurnsRally.ini");
            string inputIniPath = Path.Combine(currentGamePath, "input.ini");
            string fullIni = Path.GetFullPath(iniConfigPath);

            try
            {
                bool revThrottle = (this.FindName("ChkRevThrottle") as CheckBox)?.IsChecked == true;
                bool revBrake = (this.FindName("ChkRevBrake") as CheckBox)?.IsChecked == true;
                bool revHandbrake = (this.FindName("ChkRevHandbrake") as CheckBox)?.IsChecked == true;
                
                // If the clutch check box is missing, the value already in input.ini is written
                // back, so saving does not reset it to false.
                bool revClutch = false;
                var chkRevClutch = this.FindName("ChkRevClutch") as CheckBox;
                if (chkRevClutch != null) revClutch = chkRevClutch.IsChecked == true;
                else revClutch = ReadIni("Settings", "InvertClutchAxis", inputIniPath, "false").ToLower() == "true";

                // Falls back to 1.3 when the slider is missing, which matches the load default.
                double fov = (this.FindName("SliderFov") as Slider)?.Value ?? 1.300;
                bool telemetry = (this.FindName("ChkTelemetry") as CheckBox)?.IsChecked == true;

                string ip1 = (this.FindName("TxtUdpIp1") as TextBox)?.Text.Trim() ?? "";
                string port1 = (this.FindName("TxtUdpPort1") as TextBox)?.Text.Trim() ?? "";
                string ip2 = (this.FindName("TxtUdpIp2") as TextBox)?.Text.Trim() ?? "";
                string port2 = (this.FindName("TxtUdpPort2") as TextBox)?.Text.Trim() ?? "";

                bool skipIntro = (this.FindName("ChkSkipIntro") as CheckBox)?.IsChecked == true;

                // The results of the input.ini and launcher ini writes are not checked. Only the
                // RichardBurnsRally.ini writes feed the saved flag.
                WriteIni("Settings", "InvertThrottleAxis", revThrottle ? "true" : "false", inputIniPath, false);
                WriteIni("Settings", "InvertBrakeAxis", revBrake ? "true" : "false", inputIniPath, false);
                WriteIni("Settings", "InvertHandbrakeAxis", revHandbrake ? "true" : "false", inputIniPath, false);
                WriteIni("Settings", "InvertClutchAxis", revClutch ? "true" : "false", inputIniPath, false);

                // Six fixed decimals with a dot. For example, 1.25 becomes "1.250000", the same
                // form the load default uses.
                string fovStr = fov.ToString("0.000000", CultureInfo.InvariantCulture);
                WriteIni("GameSettings", "FOV", fovStr, fullIni, false);

                bool saved = true;
                if (File.Exists(rbriniPath))
                {
                    // This is the inverse of the load step: a checked box writes RunIntro=false.
                    saved &= WriteIni("Settings", "RunIntro", skipIntro ? "false" : "true", rbriniPath, false);
                    saved &= WriteIni("NGP", "udpTelemetry", telemetry ? "1" : "0", rbriniPath, false);
                    
                    var endpointsList = new List<string>();
                    if (!string.IsNullOrEmpty(ip1) && !string.IsNullOrEmpty(port1)) endpointsList.Add($"{ip1}:{port1}");
                    if (!string.IsNullOrEmpty(ip2) && !string.IsNullOrEmpty(port2)) endpointsList.Add($"{ip2}:{port2}");
                    string endpoints = endpointsList.Count > 0 ? string.Join(",", endpointsList) : "127.0.0.1:6776";
                    
                    saved &= WriteIni("NGP", "udpTelemetryEndpoints", endpoints, rbriniPath, false);
                }

                // activeSlotCars holds a physics name for each of eight slots. Each name is
                // matched case-insensitively against the physics column of csvCarData, and the
                // first match supplies the folder and the ini file name under Cars.
                for (int i = 0; i < 8; i++)
                {
                    if (!string.IsNullOrEmpty(activeSlotCars[i]))
                    {
                        string physics = activeSlotCars[i];
                        var matchedEntry = csvCarData.Values.FirstOrDefault(d => string.Equals(GetCsvValue(d, "physics"), physics, StringComparison.OrdinalIgnoreCase));
                        if (matchedEntry != null)
                        {
                            string folder = GetCsvValue(matchedEntry, "folder");
                            string iniFile = GetCsvValue(matchedEntry, "inifile");
                            if (!string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(iniFile))
                            {
                                string carIniPath = Path.Combine(currentGamePath, "Cars", folder, iniFile + ".ini");
                                // The car's ini must already exist, because this step only updates
                                // an existing file.
                                if (File.Exists(carIniPath)) WriteIni("Cam_internal", "FOV", fovStr, carIniPath, true);
                            }
                        }
                    }
                }

                // Thrown after the car writes, so the car FOV values are already updated when the
                // game ini write fails. The catch below turns the exception into the error
                // message.
                if (!saved) throw new IOException(string.Format(T("MsgWriteError", "Chyba při zápisu: {0}"), rbriniPath));
                CustomMessageBox.Show(T("MsgGameSettingsSaved", "Nastavení hry a ovládání bylo úspěšně uloženo!"), T("TitleSaved", "Uloženo"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(string.Format(T("MsgGameSettingsSaveError", "Došlo k chybě při ukládání nastavení:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Needs a game path. The ID is then checked and confirmed, with a second prompt when the
        /// track is already installed, before the download starts.
        /// </summary>
        private async void BtnDownloadTrackFromApi_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(currentGamePath))
            {
                CustomMessageBox.Show(T("MsgSetPathFirst", "Nejdřív nastav cestu ke hře v záložce Začínáme!"), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string id = (this.FindName("TxtTrackIdDownload") as TextBox)?.Text.Trim() ?? "";
            // The ID must parse as an integer from 1 to 65535. The trimmed text, not the parsed
            // number, is what is passed on to the duplicate check and the download.
            if (string.IsNullOrEmpty(id) || !int.TryParse(id, out int trackId) || trackId < 1 || trackId > 65535)
            {
                CustomMessageBox.Show(T("MsgInputNumberID", "Zadej prosím platné číselné ID (1 až 65535)."), T("MsgInputRequired", "Vyžadováno"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A duplicate needs two Yes answers: this overwrite prompt and the general install
            // prompt below.
            if (IsDuplicateTrack(id))
            {
                var duplicateRes = CustomMessageBox.Show(
                    string.Format(T("MsgDuplicateTrackConfirm", "Trať s ID '{0}' je již v seznamu doplňků nainstalována.\n\nChceš si ji chtít opravdu stáhnout/přepsat?"), id), 
                    T("TitleDuplicate", "Duplicita"), 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Question);
                
                if (duplicateRes != MessageBoxResult.Yes) return;
            }

            var result = CustomMessageBox.Show(
                string.Format(T("MsgConfirmInstallTrack", "Opravdu si chceš stáhnout a nainstalovat trať s ID '{0}' z API databáze?"), id), 
                T("TitleConfirmInstallation", "Potvrdit instalaci"), 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Question);
            
            if (result != MessageBoxResult.Yes) return;

            // Runs only after a Yes to the install prompt.
            await DownloadAndInstallByIdAsync(id);
        }
    }
}
