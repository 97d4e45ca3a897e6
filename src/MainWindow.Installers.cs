/*
 * Installs add-ons into the game folder held in currentGamePath and keeps its track ini files
 * consistent. Night lighting sections are appended to Maps\tracksettings.ini, and the NGP physics
 * package is downloaded, extracted and copied in, with its physics files packed into physics.rbz.
 * The DirectX and Visual C++ redistributables are downloaded to the temp folder and run through
 * the shell; each installer removes its temp files and hides InlineProgressArea in its finally
 * block. For track packages, UpdateLocalTracksIni merges each tracks.ini or tracksettings.ini with
 * MergeIniData, which depends on RemoveIniSection, and then runs SortTracksIniContent and
 * CleanIniFormatting before writing.
 */
using Microsoft.Win32; using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Net.Http; using System.Security.Cryptography; using System.Windows; using System.Windows.Media; using System.Diagnostics; using System.Text.Json; using System.IO.Compression; using System.IO.Pipes; using System.Runtime.InteropServices; using System.Windows.Media.Imaging; using System.Threading; using System.Threading.Tasks; using System.Text.RegularExpressions; using System.Windows.Controls;
using System.Windows.Threading; using System.Net.Http.Json; using System.Globalization; using System.Text; using System.Collections; using System.Collections.ObjectModel;

namespace TalneRo;
public partial class MainWindow : Window
{
    // =====================================================================
    // SOLVEZA NIGHT SETTINGS
    // =====================================================================
    private void ApplySolvezaNightSettings()
    {
        // With no game folder chosen there is nowhere to write, so the method does nothing.
        if (string.IsNullOrEmpty(currentGamePath)) return;
        string tracksettingsPath = Path.Combine(currentGamePath, "Maps", "tracksettings.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(tracksettingsPath));

        // A missing file is treated as empty text, so the append below creates the file.
        string currentContent = File.Exists(tracksettingsPath) ? File.ReadAllText(tracksettingsPath, Encoding.Default) : "";

        // Finding the first generated header means the block was already appended, which makes
        // repeated calls harmless. Only this one header is checked, not all forty.
        if (currentContent.Contains("[10O_N_hazy_heavycloud]")) return;

        string[] nightTracks = new string[] { "10O_N", "11O_N", "12O_E", "13O_E", "14O_M", "15O_M", "16O_E", "17O_E", "20O_N", "21O_M", "22O_N", "23O_E", "24O_M", "25O_M", "26O_M", "27O_E", "48O_E", "41O_M", "42O_M", "43O_N", "44O_E", "45O_N", "46O_E", "47O_N", "50O_M", "51O_N", "52O_M", "53O_N", "54O_M", "55O_M", "56O_M", "57O_N", "60O_M", "61O_M", "62O_M", "63O_N", "64O_E", "65O_N", "66O_E", "67O_E" };

        // The verbatim string starts with a line break; TrimStart removes it so the keys follow
        // the header line directly.
        string nightTemplate = @"
AmbientBlue = 0.700000
AmbientGreen = 0.700000
AmbientRed = 0.700000
Car_Ambient_Lighting = 5.740000
Car_Diffuse_Lighting = 0.500000
Car_Shadow_Alpha = 0.500000
Character_Lighting = 1.000000
CloudName = Us_clear
Cloud_Scale = 0.000000
DiffuseBlue = 0.000005
DiffuseGreen = 0.000005
DiffuseRed = 0.000005
Extinction = 0.300260
FogStart = -9.000008
FogEnd = 78.000000
FogBlue = 0.007200
FogGreen = 0.007200
FogRed = 0.007200
Greenstein_Value = -0.080000
Inscattering = 1.120000
Mie_Multiplier = 0.001000
MipMapBias = -2.880000
MipMip_Bias = -0.000000
Particle_Lighting = 3.000000
Rayleigh_Multiplier = 0.070930
SkyboxName = Morning_clear
SkyboxSaturation = 0.085000
Skybox_Scale = 100.000000
Specular_Alpha = 0.120000
Specular_Glossiness = 2.500000
SunDir = 0.003803 -0.999955 -0.000924
SunOffset = 1.500000
Sun_Intensity = 100.000000
SuperbowlFogEnd = 999.999939
SuperbowlFogStart = -3890.000244
Superbowl_Scale = 0.200000
Terrain_Reflectance = 0.100000
Terrain_Reflectance_Blue = 0.560000
Terrain_Reflectance_Green = 0.560000
Terrain_Reflectance_Red = 0.530000
Turbidity = 0.000000
UseFog = true".TrimStart();

        StringBuilder sb = new StringBuilder();
        sb.AppendLine(); // Jeden odstęp od ostatniej linii

        foreach (string track in nightTracks)
        {
            // The header line carries a trailing " - night" label after the bracket, so it reads,
            // for example, "[10O_N_hazy_heavycloud] - night", and the check above still finds it
            // as a substring.
            sb.AppendLine($"[{track}_hazy_heavycloud] - night");
            sb.AppendLine(nightTemplate);
            sb.AppendLine(); // Odstęp pomiędzy dwoma sekcjami nocy
        }

        // Only appends: existing sections are kept, and the block starts with a blank line so it
        // does not run into the last existing line.
        File.AppendAllText(tracksettingsPath, sb.ToString(), Encoding.Default);
    }

    // =====================================================================
    // PHYSICS NGP INSTALLER (PLUG-AND-PLAY DLA NOWYCH FOLDERÓW FIZYKI)
    // =====================================================================
    private async void BtnInstallNGP_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(currentGamePath)) { CustomMessageBox.Show(T("MsgSetPathFirst", "Nastav cestu ke hře!"), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (string.IsNullOrEmpty(latestNgpDownloadUrl)) return;

        // The archive keeps a fixed name and is overwritten on every run. The extraction folder
        // gets eight characters of a new GUID so each run unpacks into an empty folder.
        string tempZip = Path.Combine(Path.GetTempPath(), "ngp_update.7z");
        string tempExt = Path.Combine(Path.GetTempPath(), "ngp_ext_" + Guid.NewGuid().ToString().Substring(0, 8));

        try
        {
            await DownloadFileWithProgressAsync(latestNgpDownloadUrl, tempZip, T("TxtNgpPhysics", "NGP fyzika"));

            // Natychmiastowe odblokowanie pobranego archiwum
            UnblockFile(tempZip);

            Dispatcher.Invoke(() => ShowPluginCount(CountLocalMods()));
            CheckSolvezaInstallation();

            Directory.CreateDirectory(tempExt);
            await ExtractArchiveAsync(tempZip, tempExt);

            string extractSourceDir = tempExt;
            // The first match wins in this order: NGP.dll, then physics.dll, then physicsNG.dll,
            // searched through all subfolders.
            string foundNgpDll = Directory.GetFiles(tempExt, "NGP.dll", SearchOption.AllDirectories).FirstOrDefault()
                              ?? Directory.GetFiles(tempExt, "physics.dll", SearchOption.AllDirectories).FirstOrDefault()
                              ?? Directory.GetFiles(tempExt, "physicsNG.dll", SearchOption.AllDirectories).FirstOrDefault();

            // When the DLL sits below the extraction root, its grandparent folder is taken as the
            // package root. For example, tempExt\pkg\Plugins\NGP.dll gives tempExt\pkg, so files
            // copy as Plugins\NGP.dll. A DLL directly in tempExt keeps tempExt as the root.
            if (foundNgpDll != null && Path.GetDirectoryName(foundNgpDll).Length > tempExt.Length)
            {
                extractSourceDir = Path.GetDirectoryName(Path.GetDirectoryName(foundNgpDll));
            }

            foreach (var file in Directory.GetFiles(extractSourceDir, "*.*", SearchOption.AllDirectories))
            {
                string fileName = Path.GetFileName(file).ToLower();
                string relativePath = file.Substring(extractSourceDir.Length).TrimStart('\\', '/').Replace('/', '\\');
                
                // Anything under a physics subfolder and any physics.rbz file is skipped here.
                // Those files are only used further down as sources for the entries injected into
                // the game's physics.rbz.
                if (!relativePath.StartsWith("physics\\", StringComparison.OrdinalIgnoreCase) && fileName != "physics.rbz")
                {
                    string dest = Path.Combine(currentGamePath, relativePath);
                    string destDir = Path.GetDirectoryName(dest);
                    if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
                    File.Copy(file, dest, true);
                }
            }

            // The loose physics.lsp is removed from the game's physics folder, and the folder too
            // once it is empty, so the copy packed into physics.rbz below is the one left in
            // place.
            string gameUnpackedLsp = Path.Combine(currentGamePath, "physics", "physics.lsp");
            if (File.Exists(gameUnpackedLsp)) File.Delete(gameUnpackedLsp);
            
            string gamePhysicsFolder = Path.Combine(currentGamePath, "physics");
            if (Directory.Exists(gamePhysicsFolder) && !Directory.EnumerateFileSystemEntries(gamePhysicsFolder).Any()) Directory.Delete(gamePhysicsFolder);

            // This runs after the copy loop, so any of these names that the package itself placed
            // in Plugins is also deleted.
            string[] filesToDelete = { "PhysicsNG.dll", "fixUp.dll", "Z.dll", "AudioFMOD.dll" };
            foreach (string fileName in filesToDelete)
            {
                string fullPath = Path.Combine(currentGamePath, "Plugins", fileName);
                if (File.Exists(fullPath)) File.Delete(fullPath);
            }

            string physicsLspDir = null;
            // A loose physics.lsp anywhere in the package is preferred. Its folder becomes the
            // source for the files injected into physics.rbz.
            string foundLspInArchive = Directory.GetFiles(extractSourceDir, "physics.lsp", SearchOption.AllDirectories).FirstOrDefault();
            if (foundLspInArchive != null)
            {
                physicsLspDir = Path.GetDirectoryName(foundLspInArchive);
            }
            else
            {
                string foundRbzSource = Directory.GetFiles(extractSourceDir, "physics.rbz", SearchOption.AllDirectories).FirstOrDefault();
                if (foundRbzSource != null)
                {
                    // The staging folder sits inside tempExt, so the finally block removes it with
                    // everything else.
                    physicsLspDir = Path.Combine(tempExt, "extracted_base_physics");
                    Directory.CreateDirectory(physicsLspDir);
                    using (ZipArchive sourceRbzZip = ZipFile.OpenRead(foundRbzSource))
                    {
                        foreach (var entry in sourceRbzZip.Entries)
                        {
                            string normalizedEntry = entry.FullName.Replace('\\', '/');
                            // Only entries directly under physics/ pass. For example,
                            // "physics/physics.lsp" is taken, while "physics/cars/a.lsp" fails the
                            // slash test and "data/physics.lsp" fails the prefix test.
                            if (normalizedEntry.StartsWith("physics/", StringComparison.OrdinalIgnoreCase) && !normalizedEntry.Substring("physics/".Length).Contains("/"))
                            {
                                string ext = Path.GetExtension(entry.Name).ToLower();
                                if (ext == ".lsp" || ext == ".dat")
                                {
                                    entry.ExtractToFile(Path.Combine(physicsLspDir, entry.Name), true);
                                }
                            }
                        }
                    }
                }
            }

            // Either source may still lack physics.lsp. The exception goes to the catch below,
            // which shows its message, and the finally block still cleans up.
            if (physicsLspDir == null || !Directory.GetFiles(physicsLspDir, "physics.lsp").Any())
            {
                throw new Exception(T("ExcMissingPhysicsLsp", "V archivu chybí základní soubor 'physics.lsp' s fyzikou."));
            }

            Dispatcher.Invoke(() => ShowPluginCount(CountLocalMods()));

            string mainRbzPath = Path.Combine(currentGamePath, "physics.rbz");
            
            // FileMode.Open below throws if the file is missing, so an empty archive is created
            // first.
            if (!File.Exists(mainRbzPath))
            {
                using (FileStream fs = new FileStream(mainRbzPath, FileMode.Create)) { using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create)) {} }
            }
            
            using (FileStream fs = new FileStream(mainRbzPath, FileMode.Open, FileAccess.ReadWrite))
            {
                using (ZipArchive mainZip = new ZipArchive(fs, ZipArchiveMode.Update))
                {
                    // Only physics.lsp, physics.dat and localphysics.lsp, matched without regard
                    // to case, are injected. Other files in the source folder are ignored.
                    var filesToInject = Directory.GetFiles(physicsLspDir, "*.*", SearchOption.TopDirectoryOnly);
                    foreach (var filePath in filesToInject)
                    {
                        string fName = Path.GetFileName(filePath).ToLower();
                        if (fName == "physics.lsp" || fName == "physics.dat" || fName == "localphysics.lsp")
                        {
                            string targetEntry = "Physics/" + Path.GetFileName(filePath);
                            
                            // Old copies are matched both under Physics/ and at the archive root,
                            // ignoring case, with leading slashes dropped and backslashes
                            // normalized. For example, "\physics\physics.lsp" becomes
                            // "physics/physics.lsp" and matches "Physics/physics.lsp". ToList
                            // takes a snapshot because deleting entries while enumerating Entries
                            // would change the collection.
                            var existingEntries = mainZip.Entries.Where(x => {
                                string norm = x.FullName.TrimStart('/', '\\').Replace('\\', '/');
                                return norm.Equals(targetEntry, StringComparison.OrdinalIgnoreCase) || norm.Equals(Path.GetFileName(filePath), StringComparison.OrdinalIgnoreCase);
                            }).ToList();
                            
                            foreach(var ex in existingEntries) ex.Delete();

                            // Every injected file is written under "Physics/" with the casing of
                            // its source file name, whatever casing the removed entry had.
                            mainZip.CreateEntryFromFile(filePath, targetEntry, CompressionLevel.Optimal);
                        }
                    }
                }
            }

            string audioFmodFolder = Path.Combine(currentGamePath, "AudioFMOD");
            // The AudioFMOD folder and an empty AudioFMOD.ini are created only when they are
            // missing; an existing ini is left untouched.
            if (!Directory.Exists(audioFmodFolder)) Directory.CreateDirectory(audioFmodFolder);
            string iniPath = Path.Combine(audioFmodFolder, "AudioFMOD.ini");
            if (!File.Exists(iniPath)) File.WriteAllText(iniPath, "");

            SetNgpHeadGasketDurability();
           
            await Task.Delay(500); // Czas na systemowy handshake po zwolnieniu blokad
            Application.Current.Dispatcher.Invoke(() => ShowSuccess(0.95));
            CustomMessageBox.Show(T("MsgNgpInstalled", "Fyzika NGP úspěšně nainstalována!"), T("TitleDone", "Hotovo"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            CheckUpdatesAsync();
        }
        catch (Exception ex) 
        { 
            CustomMessageBox.Show(string.Format(T("MsgInstallError", "Chyba instalace:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error); 
        }
        finally 
        { 
            // Cleanup failures are swallowed so that a locked temp file cannot replace the success
            // or error message already shown. The progress area is hidden on both paths.
            if (File.Exists(tempZip)) try { File.Delete(tempZip); } catch { }
            if (Directory.Exists(tempExt)) try { Directory.Delete(tempExt, true); } catch { }
            if (FindName("InlineProgressArea") is System.Windows.Controls.Border border) border.Visibility = Visibility.Collapsed; 
        }
    }

    // =====================================================================
    // AUTOMATYCZNA INSTALACJA DIRECTX (NATYWNY INSTALATOR INLINE)
    // =====================================================================
    private async void BtnInstallDirectX_Click(object sender, RoutedEventArgs e)
    {
        string dxUrl = "https://download.microsoft.com/download/8/4/a/84a35bf1-dafe-4ae8-82af-ad2ae20b6b14/directx_Jun2010_redist.exe";
        string tempExe = Path.Combine(Path.GetTempPath(), "dxredist_full.exe");
        // Each run gets its own extraction folder, so files from an earlier run cannot be mistaken
        // for this package's DXSETUP.exe.
        string extractDir = Path.Combine(Path.GetTempPath(), "dx_extract_" + Guid.NewGuid().ToString().Substring(0, 8));

        try
        {
            await DownloadFileWithProgressAsync(dxUrl, tempExe, "DirectX Runtimes (Plná verze)");

            // Natychmiastowe odblokowanie pobranego archiwum
            UnblockFile(tempExe);

            Dispatcher.Invoke(() => 
            { 
                if (FindName("TxtProgressStatus") is TextBlock txt) txt.Text = T("TxtExtractingInstallPackage", "Rozbaluji instalační balíček..."); 
            });

            Directory.CreateDirectory(extractDir);
            // The arguments ask the package to unpack quietly into extractDir. UseShellExecute
            // lets Windows show an elevation prompt if the executable needs one. The wait runs on
            // a pool thread so the window keeps responding.
            using (var pExt = Process.Start(new ProcessStartInfo(tempExe, $"/Q /T:\"{extractDir}\"") { UseShellExecute = true }))
            {
                await Task.Run(() => pExt!.WaitForExit());
            }

            string dxSetupPath = Path.Combine(extractDir, "DXSETUP.exe");
            // DXSETUP.exe is looked for only at the top of the extraction folder; if it is not
            // there, the exception below goes to the catch and its message is shown.
            if (File.Exists(dxSetupPath))
            {
                Dispatcher.Invoke(() => 
                { 
                    if (FindName("TxtProgressStatus") is TextBlock txt) txt.Text = T("TxtInstallingDirectX", "Instaluji DirectX (může vyskočit žádost o práva)..."); 
                });

                // The installer is started with the "/silent" argument. Its exit code is not read,
                // so only the later requirements check shows the result.
                using (var pInst = Process.Start(new ProcessStartInfo(dxSetupPath, "/silent") { UseShellExecute = true }))
                {
                    await Task.Run(() => pInst!.WaitForExit());
                }
            }
            else
            {
                throw new Exception(T("ExcDxSetupNotFound", "Nepodařilo se najít soubor DXSETUP.exe uvnitř balíčku."));
            }

            // The requirements display is refreshed after the installer exits, and the success
            // message follows whatever that check reports.
            Dispatcher.Invoke(() => { CheckSystemRequirements(); });
            CustomMessageBox.Show(T("MsgDxInstallSuccess", "Instalační proces DirectX byl úspěšně dokončen!"), T("TitleDone", "Hotovo"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show(string.Format(T("MsgDxInstallError", "Chyba při instalaci DirectX:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (File.Exists(tempExe)) try { File.Delete(tempExe); } catch { }
            if (Directory.Exists(extractDir)) try { Directory.Delete(extractDir, true); } catch { }
            if (FindName("InlineProgressArea") is System.Windows.Controls.Border border) border.Visibility = Visibility.Collapsed;
        }
    }

    // =====================================================================
    // AUTOMATYCZNA INSTALACJA VISUAL C++ REDIST (X86)
    // =====================================================================
    private async void BtnInstallVCRedist_Click(object sender, RoutedEventArgs e)
    {
        string vcUrl = "https://aka.ms/vs/17/release/vc_redist.x86.exe";
        // Fixed temp name, so a file left by an earlier run is overwritten by the next download.
        string tempExe = Path.Combine(Path.GetTempPath(), "vc_redist.x86.exe");

        try
        {
            await DownloadFileWithProgressAsync(vcUrl, tempExe, "Visual C++ Redist");

            // Natychmiastowe odblokowanie pobranego pliku
            UnblockFile(tempExe);

            Dispatcher.Invoke(() => 
            { 
                if (FindName("TxtProgressStatus") is TextBlock txt) txt.Text = T("TxtInstallingVC", "Instaluji Visual C++ ..."); 
            });

            // The arguments ask for a quiet install without a reboot. Running through the shell
            // allows an elevation prompt, and the wait is moved off the UI thread.
            using (var p = Process.Start(new ProcessStartInfo(tempExe, "/install /quiet /norestart") { UseShellExecute = true }))
            {
                await Task.Run(() => p!.WaitForExit());
            }

            Dispatcher.Invoke(() => { CheckSystemRequirements(); });
            CustomMessageBox.Show(T("MsgVcInstallSuccess", "Visual C++ Redist byl úspěšně nainstalován!"), T("TitleDone", "Hotovo"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show(string.Format(T("MsgVcInstallError", "Chyba při instalaci VC Redist:\n{0}"), ex.Message), T("MsgError", "Chyba"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (File.Exists(tempExe)) try { File.Delete(tempExe); } catch { }
            if (FindName("InlineProgressArea") is Border border) border.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Moves every file in the tree into destDir, keeping relative paths and overwriting files that
    /// already exist. tracks.ini and tracksettings.ini are skipped at any depth and stay in the
    /// source, since these are merged separately rather than overwritten.
    /// </summary>
    private void CopyTrackFilesSafe(string sourceDir, string destDir)
    {
        foreach (var file in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
        {
            string fileName = Path.GetFileName(file).ToLower();
            if (fileName == "tracks.ini" || fileName == "tracksettings.ini") continue;

            // Directory.GetFiles returns paths that start with sourceDir as passed, so cutting
            // that prefix gives the relative path. For example, sourceDir C:\t and file
            // C:\t\Maps\a.trk give Maps\a.trk, and TrimStart also handles a trailing separator on
            // sourceDir.
            string relativePath = file.Substring(sourceDir.Length).TrimStart('\\', '/').Replace('/', '\\');
            string destFile = Path.Combine(destDir, relativePath);

            Directory.CreateDirectory(Path.GetDirectoryName(destFile));
            File.Copy(file, destFile, true);
            // The source is deleted only after a successful copy. If the delete fails the file
            // stays behind, while the copy already exists in destDir.
            try { File.Delete(file); } catch { } // Czyścimy po sobie
        }
    }

    /// <summary>
    /// Tries the recursive delete twice, with a 500 ms pause between attempts that blocks the
    /// calling thread. A second failure is ignored, so the folder may still exist afterwards.
    /// </summary>
    private void SafeDeleteDirectory(string targetDir)
    {
        if (!Directory.Exists(targetDir)) return;
        try
        {
            Directory.Delete(targetDir, true);
        }
        catch
        {
            Thread.Sleep(500); // Czas na wypuszczenie rączek
            try { Directory.Delete(targetDir, true); } catch { }
        }
    }

    /// <summary>
    /// Removes every block whose trimmed header equals sectionHeader, ignoring case, from its
    /// header line up to the next header. The header must include the brackets. Lines before the
    /// first header are kept. For example, removing "[A]" from "[A]\nx=1\n[B]\ny=2" gives
    /// "[B]\r\ny=2".
    /// </summary>
    private string RemoveIniSection(string content, string sectionHeader)
    {
        if (string.IsNullOrEmpty(content)) return "";
        var lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).ToList();
        bool inTargetSection = false;

        for (int i = 0; i < lines.Count; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                inTargetSection = trimmed.Equals(sectionHeader, StringComparison.OrdinalIgnoreCase);
            }
            if (inTargetSection) lines[i] = null; // Mark for removal
        }
        // Lines set to null are the removed ones. The rest are joined with CRLF whatever line
        // endings came in.
        return string.Join("\r\n", lines.Where(l => l != null));
    }

    /// <summary>
    /// Merges every tracks.ini and tracksettings.ini found at any depth of the extracted package
    /// into the game's Maps copies. Returns true only when a file was rewritten; any exception also
    /// gives false, so the caller cannot tell a failure from having nothing to merge.
    /// </summary>
    private bool UpdateLocalTracksIni(string tempExtractDir, string gamePath)
    {
        try
        {
            string localTracksPath = Path.Combine(gamePath, "Maps", "tracks.ini");
            string localSettingsPath = Path.Combine(gamePath, "Maps", "tracksettings.ini");
            
            Directory.CreateDirectory(Path.Combine(gamePath, "Maps"));
            
            // Empty files are created first so the reads below cannot fail on a fresh install.
            if (!File.Exists(localTracksPath)) File.WriteAllText(localTracksPath, "", Encoding.Default);
            if (!File.Exists(localSettingsPath)) File.WriteAllText(localSettingsPath, "", Encoding.Default);

            string localTracksContent = File.ReadAllText(localTracksPath, Encoding.Default);
            string localSettingsContent = File.ReadAllText(localSettingsPath, Encoding.Default);
            
            bool modifiedTracks = false;
            bool modifiedSettings = false;

            var allExtractedFiles = Directory.GetFiles(tempExtractDir, "*.*", SearchOption.AllDirectories);

            // Files are merged in enumeration order, so when two package files carry the same
            // section, the one read later replaces the earlier one.
            foreach (var sourceFile in allExtractedFiles)
            {
                string fileName = Path.GetFileName(sourceFile);

                if (fileName.Equals("tracks.ini", StringComparison.OrdinalIgnoreCase))
                {
                    if (MergeIniData(sourceFile, ref localTracksContent)) modifiedTracks = true;
                }
                else if (fileName.Equals("tracksettings.ini", StringComparison.OrdinalIgnoreCase))
                {
                    if (MergeIniData(sourceFile, ref localSettingsContent)) modifiedSettings = true;
                }
            }

            if (modifiedTracks)
            {
                // Only tracks.ini is sorted. tracksettings.ini keeps its merged order and only has
                // its line breaks tidied.
                localTracksContent = SortTracksIniContent(localTracksContent);
                File.WriteAllText(localTracksPath, CleanIniFormatting(localTracksContent), Encoding.Default);
            }

            if (modifiedSettings)
            {
                File.WriteAllText(localSettingsPath, CleanIniFormatting(localSettingsContent), Encoding.Default);
            }

            return modifiedTracks || modifiedSettings;
        }
        catch (Exception) { return false; }
    }

    // Scala sekcje z pliku źródłowego z zawartością gry; istniejące sekcje o tej samej nazwie są zastępowane
    private bool MergeIniData(string sourceFile, ref string gameContent)
    {
        bool changed = false;
        // Lines are read whole and written back unchanged. The ';' stripping below is used only to
        // recognise headers, so a header such as "[X] ; note" is matched as "[X]" but written with
        // its comment.
        string[] lines = File.ReadAllLines(sourceFile, Encoding.Default);
        
        string currentSectionHeader = null;
        string currentSectionHeaderRaw = null;
        StringBuilder currentSectionData = new StringBuilder();
        StringBuilder generalData = new StringBuilder();

        foreach (var line in lines)
        {
            string trimmed = line.Trim();
            int commentIdx = trimmed.IndexOf(';');
            string cleanLine = commentIdx != -1 ? trimmed.Substring(0, commentIdx).Trim() : trimmed;
            
            if (cleanLine.StartsWith("[") && cleanLine.EndsWith("]"))
            {
                // A section is flushed when the next header starts or when the input ends. Any
                // existing section with that name is removed, a line break is added if the content
                // does not end in one, and the raw header plus its collected lines are appended.
                // For example, game "[T1]\r\nStageName=Old\r\n" and source "[T1]\nStageName=New"
                // give "[T1]\r\nStageName=New\r\n".
                if (currentSectionHeader != null)
                {
                    gameContent = RemoveIniSection(gameContent, currentSectionHeader);
                    if (gameContent.Length > 0 && !gameContent.EndsWith("\n")) gameContent += "\r\n";
                    gameContent += currentSectionHeaderRaw + "\r\n" + currentSectionData.ToString(); 
                    changed = true; 
                }
                else if (generalData.Length > 0)
                {
                    if (gameContent.Length > 0 && !gameContent.EndsWith("\n")) gameContent += "\r\n";
                    gameContent += generalData.ToString();
                }
                currentSectionHeader = cleanLine;
                currentSectionHeaderRaw = line;
                currentSectionData.Clear();
            }
            else if (currentSectionHeader != null) currentSectionData.AppendLine(line);
            else generalData.AppendLine(line);
        }
        // A source with the same header twice keeps only its last block, because each flush
        // removes the block appended before it. An empty source leaves gameContent unchanged and
        // returns false.
        if (currentSectionHeader != null) 
        { 
            gameContent = RemoveIniSection(gameContent, currentSectionHeader);
            if (gameContent.Length > 0 && !gameContent.EndsWith("\n")) gameContent += "\r\n";
            gameContent += currentSectionHeaderRaw + "\r\n" + currentSectionData.ToString(); 
            changed = true; 
        }
        else if (generalData.Length > 0)
        {
            if (gameContent.Length > 0 && !gameContent.EndsWith("\n")) gameContent += "\r\n";
            gameContent += generalData.ToString();
            changed = true;
        }

        return changed;
    }

    // Łagodny cleaner, który delikatnie dba o parę pustych linii i ujednolica końcówki
    private string CleanIniFormatting(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return "";
        content = content.Trim();
        // Three or more line breaks in a row are collapsed to two. Blank lines that hold spaces
        // break the match and are left as they are.
        content = Regex.Replace(content, @"(\r?\n){3,}", "\r\n\r\n"); // Trzymamy co najwyżej jeden pusty wiersz z rzędu
        return content + "\r\n";
    }

   /// <summary>
   /// Rebuilds tracks.ini as sections ordered as the lines below set out, and drops track sections
   /// that end up with no StageName and are not listed in KeepWithoutStageName.
   /// </summary>
   private string SortTracksIniContent(string content)
{
    if (string.IsNullOrWhiteSpace(content)) return "";
    
    var linesArr = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
    var sections = new List<TrackIniSection>();
    TrackIniSection currentSection = null;

    // Rozbijanie na sekcje
    foreach (var l in linesArr)
    {
        string trimmed = l.Trim();
        if (trimmed.StartsWith("[") && trimmed.EndsWith("]")) 
        { 
            // A header is recognised only when the whole trimmed line is in brackets, so a line
            // with text after the closing bracket is kept as an ordinary line of the section above
            // it.
            currentSection = new TrackIniSection { Header = trimmed }; 
            sections.Add(currentSection); 
        }
        else if (currentSection != null)
        { 
            currentSection.Lines.Add(l); 
            if (trimmed.StartsWith("StageName", StringComparison.OrdinalIgnoreCase))
            {
                var parts = trimmed.Split(new[] { '=' }, 2);
                // The value after the first '=' is stored with spaces and quotes trimmed, so
                // StageName = "Abc" gives Abc. A later StageName line in the same section replaces
                // the earlier value.
                if (parts.Length == 2) currentSection.StageName = parts[1].Trim(' ', '"'); 
            } 
        }
        else 
        { 
            // Lines before the first header form one headerless section; later lines before the
            // first header are added to it through the branch above.
            currentSection = new TrackIniSection { Header = "" }; 
            currentSection.Lines.Add(l); 
            sections.Add(currentSection); 
        }
    }

    // Czyszczenie niekompletnych i śmieciowych sekcji
    var trackSections = new List<TrackIniSection>();
    foreach (var s in sections)
    {
        // The headerless block and [General] are always kept as they are, including any trailing
        // blank lines.
        if (string.IsNullOrEmpty(s.Header) || s.Header.Equals("[General]", StringComparison.OrdinalIgnoreCase)) 
        {
            trackSections.Add(s); 
        }
        else
        {
            string baseName = s.Header.Trim('[', ']');
            while (s.Lines.Count > 0 && string.IsNullOrWhiteSpace(s.Lines.Last())) s.Lines.RemoveAt(s.Lines.Count - 1);
            
            // Trailing blank lines are removed first, so a StageName line added from
            // OriginalTrackNames follows the last real line of the section.
            if (string.IsNullOrEmpty(s.StageName) && OriginalTrackNames.TryGetValue(baseName, out string orgName))
            {
                s.StageName = orgName;
                s.Lines.Add($"StageName=\"{orgName}\"");
            }
            
            if (!string.IsNullOrEmpty(s.StageName) || KeepWithoutStageName.Contains(baseName)) trackSections.Add(s);
        }
    }

    // Logiczne sortowanie: Komentarze -> General -> Trasy (A-Z)
    var sortedSections = trackSections.OrderBy(s => 
    {
        // OrderBy is stable, so sections with the same key keep their file order. Tracks are then
        // ordered by StageName, or by header when no StageName is set, using the default
        // culture-sensitive string comparison.
        if (string.IsNullOrEmpty(s.Header)) return 0; // Topmost comments
        if (s.Header.Equals("[General]", StringComparison.OrdinalIgnoreCase)) return 1; // Priority base block
        return 2; // Standard track entries
    })
    .ThenBy(s => s.StageName ?? s.Header)
    .ToList();

    var sb = new StringBuilder();
    bool isFirst = true;

    // A blank line is written before every headed section except one that comes first. The
    // headerless block has no header line, so only its own lines are written.
    foreach (var s in sortedSections)
    {
        if (!string.IsNullOrEmpty(s.Header))
        {
            if (!isFirst) sb.AppendLine(); // Idealny odstępnik pomiędzy sekcjami
            sb.AppendLine(s.Header);
        }
        foreach (var l in s.Lines) sb.AppendLine(l);
        isFirst = false;
    }
    return sb.ToString();
}

    /// <summary>
    /// Keeps the panel visibility in step with the current combo box selection.
    /// </summary>
    private void CmbGraphicsApi_SelectionChanged(object sender, SelectionChangedEventArgs e) { UpdateGraphicsUI(); }

    private void UpdateGraphicsUI()
    {
        // FindName returns nothing while the named controls do not exist yet, and the pattern
        // checks then skip the update instead of throwing.
        if (FindName("CmbGraphicsApi") is not System.Windows.Controls.ComboBox cmb) return;
        int selectedIndex = cmb.SelectedIndex; 
        
        // Only selected index 1 shows the PanelVulkanVersion and PanelAntiAliasing panels. Any
        // other index, including -1 for no selection, collapses both.
        if (FindName("PanelVulkanVersion") is StackPanel pnlVkVersion) 
            pnlVkVersion.Visibility = (selectedIndex == 1) ? Visibility.Visible : Visibility.Collapsed;
            
        if (FindName("PanelAntiAliasing") is StackPanel pnlAA) 
            pnlAA.Visibility = (selectedIndex == 1) ? Visibility.Visible : Visibility.Collapsed;
    }
}
