/*
 * Pushes localized text into the main window's controls and application resources, then runs the
 * installation and update checks. ApplyTranslations finds each element by its XAML name with
 * FindName. When the element exists and has the expected control type, it sets its Text, Content,
 * ToolTip or hyperlink inlines from T, which is called with a key and a Czech default string.
 * Placeholders that other code in the class replaces with live data are translated only while they
 * still show a known placeholder, so real values survive a repeated call. Four strings go into
 * Application.Current.Resources instead of a control. The method ends by calling the Check*
 * methods and CheckUpdatesAsync in a fixed order.
 */
using System.Media;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using SevenZipExtractor;

namespace TalneRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each assignment is guarded by an `is` pattern. FindName returns null for an unknown
        /// name, and a null or wrongly typed result fails the pattern, so a missing or renamed
        /// element is silently skipped instead of throwing. The checks against both Czech and
        /// English placeholder literals further down show the method is meant to run again after
        /// the language changes. Every control-text assignment is idempotent, so repeated calls
        /// only overwrite the same properties.
        /// </summary>
        private void ApplyTranslations()
        {
            // The logo gets only a tooltip, since its visible content is an image.
            if (FindName("ImgLogo") is Image imgLogo) imgLogo.ToolTip = T("ToolTipLogo", "Otevřít web RBR onlineracing");
            // The path box is overwritten only while currentGamePath is null or empty, so a folder
            // the user already chose is never replaced by the "not set" placeholder.
            if (FindName("TxtGamePath") is TextBox txtGamePath && string.IsNullOrEmpty(currentGamePath)) txtGamePath.Text = T("MsgNotSetYet", "Zatím nenastaveno...");
            if (FindName("BtnBrowseFolder") is Button btnBrowse) btnBrowse.Content = T("BtnBrowseFolder", "Zvolit složku");

            // Sidebar menu buttons take their caption through Content, not Text.
            if (FindName("BtnGettingStarted") is Button btnStarted) btnStarted.Content = T("MenuGettingStarted", "Začínáme");
            if (FindName("BtnTrate") is Button btnTrate) btnTrate.Content = T("MenuTracks", "Správa tratí");
            if (FindName("BtnAuta") is Button btnAuta) btnAuta.Content = T("MenuCars", "Garáž");
            if (FindName("BtnGraphics") is Button btnGraph) btnGraph.Content = T("MenuGraphics", "Grafika & zobrazení");
            if (FindName("BtnSettings") is Button btnSett) btnSett.Content = T("MenuSettings", "Nastavení");
            if (FindName("BtnLaunchGame") is Button btnLaunch) btnLaunch.Content = T("BtnLaunchGame", "SPUSTIT RBR");

            // Texts of the getting-started page, grouped by its numbered steps.
            if (FindName("TxtWelcomeTitle") is TextBlock txtWelT) txtWelT.Text = T("WelcomeTitle", "Začínáme s SOLVEZA");
            if (FindName("TxtWelcomeSub") is TextBlock txtWelS) txtWelS.Text = T("WelcomeSub", "Připrav si vše na pár kliknutí a vydej se vstříc rychlostním zkouškám na legendárním českém pluginu.");
            if (FindName("TxtStep1Title") is TextBlock txtStep1T) txtStep1T.Text = T("Step1Title", "1. Výběr složky s hrou");
            if (FindName("TxtStep1Sub") is TextBlock txtStep1S) txtStep1S.Text = T("Step1Sub", "Nainstaluj Richard Burns Rally a vyber cestu ke složce:");
            if (FindName("TxtStep1Warn") is TextBlock txtStep1W) txtStep1W.Text = T("Step1Warn", "Nedoporučuje se instalovat do Program Files, Users a na plochu.");
            
            if (FindName("TxtStep2Title") is TextBlock txtStep2T) txtStep2T.Text = T("Step2Title", "2. Nezbytné herní pluginy");
            if (FindName("TxtStep2Desc1") is TextBlock txtS2d1) txtS2d1.Text = T("Step2Desc1", "Základní kámen pro hraní online turnajů v RBR.");
            if (FindName("TxtStep2Desc2") is TextBlock txtS2d2) txtS2d2.Text = T("Step2Desc2", "Snadná a rychlá instalace, obsahuje i pár drobných vylepšení.");
            
            if (FindName("TxtNgpDesc") is TextBlock txtNgpDesc) txtNgpDesc.Text = T("DescNgp", "Kompletně nová a realistická fyzika aut včetně nových zvuků.");
            // The label strings carry their own spaces and a pipe separator (e.g. "  |  Na
            // serveru: "), because they sit directly beside the version TextBlocks. Translations
            // need the same spacing or the line runs together.
            if (FindName("TxtNgpInstalledLabel") is TextBlock txtNgpInstL) txtNgpInstL.Text = T("LabelInstalled", "Nainstalováno: ");
            if (FindName("TxtNgpServerLabel") is TextBlock txtNgpServL) txtNgpServL.Text = T("LabelOnServer", "  |  Na serveru: ");
            // Only the local version text is inspected, because it may already hold a detected
            // version number that must not be overwritten.
            if (FindName("TxtLocalNgpVersion") is TextBlock txtLocV)
            {
                // The Czech and English placeholder forms are both accepted, so after a switch
                // from either language the placeholder is still recognized and re-translated. Any
                // other text, such as a real version string like "1.2", matches neither branch and
                // is left untouched.
                if (txtLocV.Text == "nezjištěno" || txtLocV.Text == "Unknown version") txtLocV.Text = T("VersionUnknown", "nezjištěno");
                else if (txtLocV.Text == "Nenainstalováno" || txtLocV.Text == "Not installed") txtLocV.Text = T("TxtNotInstalled", "Nenainstalováno");
            }
            // The server version is only ever reset from the "unknown" placeholder. Unlike the
            // local field, there is no "not installed" case here.
            if (FindName("TxtServerNgpVersion") is TextBlock txtSrvV)
            {
                if (txtSrvV.Text == "nezjištěno" || txtSrvV.Text == "Unknown version") txtSrvV.Text = T("VersionUnknown", "nezjištěno");
            }

            if (FindName("TxtLoginTitle") is TextBlock txtLoginT) txtLoginT.Text = T("LoginTitle", "3. Přihlášení do online turnajů");
            if (FindName("TxtLoginUser") is TextBlock txtLoginU) txtLoginU.Text = T("LoginUser", "Jméno:");
            if (FindName("TxtLoginPass") is TextBlock txtLoginP) txtLoginP.Text = T("LoginPass", "Heslo:");
            if (FindName("BtnSaveLogin") is Button btnSaveL) btnSaveL.Content = T("BtnSave", "Uložit");
            // A Hyperlink has no Text property, so its content lives in Inlines. Clear runs first
            // because Add(string) appends a new Run; without the Clear, each call would append
            // another copy of the link text.
            if (FindName("LinkRegister") is System.Windows.Documents.Hyperlink linkReg) { linkReg.Inlines.Clear(); linkReg.Inlines.Add(T("LinkRegister", "Nová registrace")); }
            if (FindName("LinkForgot") is System.Windows.Documents.Hyperlink linkForg) { linkForg.Inlines.Clear(); linkForg.Inlines.Add(T("LinkForgotPass", "Zapomenuté heslo")); }

            // Section 4 texts of the getting-started page describe the DirectX and Visual C++
            // runtime requirements.
            if (FindName("TxtSysReqTitle") is TextBlock txtSysReqT) txtSysReqT.Text = T("TitleSysReq", "4. Systémové požadavky (nutné pro chod hry)");
            if (FindName("TxtDxDesc") is TextBlock txtDxD) txtDxD.Text = T("DescDirectX", "Nutné pro spuštění pacenote pluginu a starších grafických prvků RBR.");
            if (FindName("TxtVcDesc") is TextBlock txtVcD) txtVcD.Text = T("DescVCRedist", "Moderní 32bitové knihovny nutné pro novou fyziku NGP a pluginy.");

            if (FindName("TxtOptionalTitle") is TextBlock txtOptT) txtOptT.Text = T("TitleOptional", "5. Volitelné doplňky");
            if (FindName("TxtPacenoteDesc") is TextBlock txtPacD) txtPacD.Text = T("DescPacenote", "Upravuj si rozpisy podle sebe přímo ve hře a na odkazu níže si vyber z bohaté nabídky nových spolujezdců, kteří tě bezpečně provedou i těmi nejtěžšími erzetami!");
            // Same Clear-then-Add pattern as the login links, so repeated calls replace the link
            // text instead of extending it.
            if (FindName("LinkCodrivers") is System.Windows.Documents.Hyperlink linkCod) { linkCod.Inlines.Clear(); linkCod.Inlines.Add(T("LinkCodrivers", "Compatible Co-driver mods")); }
            if (FindName("TxtSimHubDesc") is TextBlock txtSimD) txtSimD.Text = T("DescSimHub", "Skvělá aplikace pro telemetrii a připojení externích displejů, budíků, bass shakerů nebo LED diod k RBR.");
            if (FindName("BtnOpenSimHub") is Button btnSimO) btnSimO.Content = T("BtnOpenSimHub", "Otevřít web SimHub");

            // Track manager page texts start here.
            if (FindName("TxtTracksTitle") is TextBlock txtTracksT) txtTracksT.Text = T("TitleTracks", "Správa tratí");
            if (FindName("TxtTracksSubtitle") is TextBlock txtTracksS) txtTracksS.Text = T("SubtitleTracks", "Kompaktní seznam všech erzet ke stažení.");
            
            // These are Run elements inside a TextBlock, which FindName can reach because they are
            // named in XAML. The prefix and suffix keep their spaces so they join with the drive
            // name and the free space value around them.
            if (FindName("TxtDiskPrefix") is System.Windows.Documents.Run r1) r1.Text = T("DiskPrefix", "Na disku ");
            if (FindName("TxtDiskSuffix") is System.Windows.Documents.Run r2) r2.Text = T("DiskSuffix", " zbývá: ");
            // The disk space Run is translated only while it still holds the Czech "calculating"
            // text. Once a measured value has been written, the comparison fails and the value
            // stays.
            if (FindName("RunDiskSpace") is System.Windows.Documents.Run rDisk && rDisk.Text == "zjišťuji...") rDisk.Text = T("DiskCalculating", "zjišťuji...");

            if (FindName("CmbFilterAll") is ComboBoxItem cmbA) cmbA.Content = T("CmbFilterAll", "Všechny tratě");
            if (FindName("CmbFilterInstalled") is ComboBoxItem cmbI) cmbI.Content = T("CmbFilterInstalled", "Nainstalované");
            if (FindName("CmbFilterNotInstalled") is ComboBoxItem cmbNI) cmbNI.Content = T("CmbFilterNotInstalled", "Nenainstalované");
            // The download button itself only gets a tooltip. Its visible caption comes from the
            // separate TextBlock below, followed by the missing-track count.
            if (FindName("BtnDownloadMissingTracks") is Button btnDlMissT) btnDlMissT.ToolTip = T("TooltipDownloadMissing", "Stáhne a nainstaluje všechny tratě, které ještě nemáš");
            // The default text ends with a space so that the count TextBlock placed after it does
            // not touch the words.
            if (FindName("TxtDownloadMissingText") is TextBlock txtDlMissT) txtDlMissT.Text = T("BtnDownloadMissing", "Stáhnout chybějící tratě ");
            // As with the disk space, the count is replaced only while it still shows the Czech
            // placeholder, so a computed count is kept.
            if (FindName("TxtMissingTracksCount") is TextBlock txtMissC && txtMissC.Text == "(zjišťuji)") txtMissC.Text = T("TracksCalculating", "(zjišťuji)");
            if (FindName("TxtSearchPlaceholder") is TextBlock txtSeaPlace) txtSeaPlace.Text = T("SearchPlaceholder", "Hledat trať, lokaci, ID nebo autora...");

            if (FindName("TxtGarageTitle") is TextBlock txtGarT) txtGarT.Text = T("TitleGarage", "Garáž");
            if (FindName("TxtGarageSubtitle") is TextBlock txtGarS) txtGarS.Text = T("SubtitleGarage", "Spravuj konfiguraci svých osmi aktivních vozů a doplňuj vozový park o další speciály ze seznamu.");
            if (FindName("TxtAvailableCarsTitle") is TextBlock txtACarT) txtACarT.Text = T("TitleAvailableCars", "Seznam dostupných aut");
            if (FindName("TxtAvailableCarsSubtitle") is TextBlock txtACarS) txtACarS.Text = T("SubtitleAvailableCars", "Vyber si ze široké nabídky vozů napříč všemi výkonnostními třídami");
            if (FindName("TxtSortCarsLabel") is TextBlock txtSortCL) txtSortCL.Text = T("LabelSortCars", "Seřadit:");
            // Sort-field and sort-direction captions are set on individual ComboBoxItems, not on
            // the ComboBox. This does not change which item is selected.
            if (FindName("CmbSortCarsClass") is ComboBoxItem csC) csC.Content = T("SortClass", "dle třídy");
            if (FindName("CmbSortCarsName") is ComboBoxItem csN) csN.Content = T("SortName", "dle názvu");
            if (FindName("CmbSortCarsDrive") is ComboBoxItem csD) csD.Content = T("SortDrive", "dle pohonu");
            if (FindName("CmbSortCarsYear") is ComboBoxItem csY) csY.Content = T("SortYear", "dle roku");
            if (FindName("CmbSortDirAsc") is ComboBoxItem csDA) csDA.Content = T("SortAscending", "vzestupně");
            if (FindName("CmbSortDirDesc") is ComboBoxItem csDD) csDD.Content = T("SortDescending", "sestupně");
            if (FindName("TxtSearchCarsPlaceholder") is TextBlock txtSeaCarP) txtSeaCarP.Text = T("SearchCarsPlaceholder", "Hledat auto (např. Ford)...");

            if (FindName("TxtGraphicsTitle") is TextBlock txtGraphT) txtGraphT.Text = T("TitleGraphics", "Grafika & zobrazení");
            if (FindName("TxtGraphicsSubtitle") is TextBlock txtGraphS) txtGraphS.Text = T("SubtitleGraphics", "Nastav si zobrazení podle výkonu své sestavy. Pro moderní grafickou kartu využij grafické rozhraní DXVK.");
            if (FindName("TxtResLabel") is TextBlock txtResL) txtResL.Text = T("LabelResolution", "Rozlišení obrazovky");
            if (FindName("TxtWinModeLabel") is TextBlock txtWinML) txtWinML.Text = T("LabelWindowMode", "Režim obrazovky");
            // Window-mode items are translated one by one through their Content.
            if (FindName("CmbWinModeFullscreen") is ComboBoxItem cWFS) cWFS.Content = T("WinModeFullscreen", "Celá obrazovka (Fullscreen)");
            if (FindName("CmbWinModeWindowed") is ComboBoxItem cWWt) cWWt.Content = T("WinModeWindowed", "Okno (Windowed)");
            if (FindName("CmbWinModeBorderless") is ComboBoxItem cWBl) cWBl.Content = T("WinModeBorderless", "Okno bez okrajů (Borderless)");
            if (FindName("TxtGraphicsApiLabel") is TextBlock txtApiL) txtApiL.Text = T("LabelGraphicsApi", "Grafické rozhraní");
            // Only the DirectX 9 item of the graphics API combo gets text here. Any other items
            // keep their XAML content.
            if (FindName("CmbApiDx9") is ComboBoxItem cApiDx9) cApiDx9.Content = T("ApiDx9", "Základní (DirectX 9)");
            if (FindName("TxtVulkanVersionLabel") is TextBlock txtVulL) txtVulL.Text = T("LabelVulkanVersion", "Verze Vulkanu");
            if (FindName("TxtRenderQualityLabel") is TextBlock txtRenL) txtRenL.Text = T("LabelRenderQuality", "Kvalita vykreslování");
            if (FindName("TxtParticleQualityLabel") is TextBlock txtPartL) txtPartL.Text = T("LabelParticleQuality", "Kvalita částic (prach, sníh)");
            if (FindName("TxtAntiAliasingLabel") is TextBlock txtAaL) txtAaL.Text = T("LabelAntiAliasing", "Vyhlazování hran (Anti-Aliasing)");
            // The same keys OptHigh and OptLow feed both the render and the particle combos, so
            // one translation entry changes both lists.
            if (FindName("CmbRenderHigh") is ComboBoxItem cRenH) cRenH.Content = T("OptHigh", "Vysoká");
            if (FindName("CmbRenderLow") is ComboBoxItem cRenL) cRenL.Content = T("OptLow", "Nízká");
            if (FindName("CmbParticleHigh") is ComboBoxItem cPartH) cPartH.Content = T("OptHigh", "Vysoká");
            if (FindName("CmbParticleLow") is ComboBoxItem cPartL) cPartL.Content = T("OptLow", "Nízká");
            if (FindName("CmbParticleOff") is ComboBoxItem cPartO) cPartO.Content = T("OptOff", "Vypnuto");
            // Only the off/x1 anti-aliasing item gets a caption here. The other levels keep their
            // XAML content.
            if (FindName("CmbAaOffX1") is ComboBoxItem cAaOff) cAaOff.Content = T("OptOffX1", "Vypnuto (x1)");
            if (FindName("TxtAdvancedDetailsLabel") is TextBlock txtAdvL) txtAdvL.Text = T("LabelAdvancedDetails", "Pokročilé detaily");
            if (FindName("ChkReflections") is CheckBox chkRef) chkRef.Content = T("ChkReflections", "Vysoká kvalita odlesků na autech");
            if (FindName("ChkCarShadows") is CheckBox chkShad) chkShad.Content = T("ChkCarShadows", "Vykreslovat dynamické stíny aut");
            if (FindName("TxtDisplayLabel") is TextBlock txtDispL) txtDispL.Text = T("LabelDisplay", "Zobrazení");
            if (FindName("ChkVsync") is CheckBox chkVsy) chkVsy.Content = T("ChkVsync", "Vertikální synchronizace V-SYNC");
            if (FindName("ChkFpsHud") is CheckBox chkFps) chkFps.Content = T("ChkFpsHud", "Zobrazovat FPS");
            if (FindName("BtnSaveGraphics") is Button btnSGraph) btnSGraph.Content = T("BtnSaveGraphics", "Uložit nastavení grafiky");

            // Settings page texts, split into the game-and-controls section and the global vehicle
            // defaults section.
            if (FindName("TxtSettingsTitle") is TextBlock txtSetT) txtSetT.Text = T("TitleSettings", "Nastavení");
            if (FindName("TxtSettingsSubtitle") is TextBlock txtSetS) txtSetS.Text = T("SubtitleSettings", "Přizpůsob si chování hry a nastav si výchozí hodnoty pro svá vozidla.");
            if (FindName("TxtSettingsGameCtrlTitle") is TextBlock txtSetGCT) txtSetGCT.Text = T("TitleGameControl", "1. Hra a ovládání");
            if (FindName("TxtSettingsInversionTitle") is TextBlock txtSetInvT) txtSetInvT.Text = T("TitleInversion", "Inverze os pedálů a ruční brzdy");
            // The four inversion checkboxes take their caption through Content, like other
            // checkbox labels here.
            if (FindName("ChkRevThrottle") is CheckBox chkRev1) chkRev1.Content = T("ChkThrottle", "Plyn");
            if (FindName("ChkRevBrake") is CheckBox chkRev2) chkRev2.Content = T("ChkBrake", "Brzda");
            if (FindName("ChkRevClutch") is CheckBox chkRev3) chkRev3.Content = T("ChkClutch", "Spojka");
            if (FindName("ChkRevHandbrake") is CheckBox chkRev4) chkRev4.Content = T("ChkHandbrake", "Ruční brzda");
            if (FindName("TxtFovTitle") is TextBlock txtSetFovT) txtSetFovT.Text = T("TitleFov", "Zorné pole kamery (FOV)");
            if (FindName("TxtFovValueLabel") is TextBlock txtFovVal) txtFovVal.Text = T("LabelFovValue", "Hodnota FOV");
            if (FindName("TxtTelemetryTitle") is TextBlock txtSetTelT) txtSetTelT.Text = T("TitleTelemetry", "Telemetrie UDP");
            if (FindName("ChkTelemetry") is CheckBox chkTel) chkTel.Content = T("ChkEnable", "Povolit");
            if (FindName("ChkSkipIntro") is CheckBox chkSki) chkSki.Content = T("ChkSkipIntro", "Vypnout úvodní videa při spuštění hry");
            if (FindName("BtnSaveGameSettings") is Button btnSaveGameS) btnSaveGameS.Content = T("BtnSaveGameSettings", "Uložit nastavení hry");

            if (FindName("TxtSettingsGlobalTitle") is TextBlock txtSetGloT) txtSetGloT.Text = T("TitleGlobalSettings", "2. Globální nastavení vozidel");
            if (FindName("TxtSettingsVisualTitle") is TextBlock txtSetVisT) txtSetVisT.Text = T("TitleVisualDefaults", "Výchozí vizuál kokpitu");
            // ChkWheel, ChkWipers and ChkWindshield are reused below for the per-car checkboxes in
            // the car detail panel. The global and per-car labels therefore always read the same.
            if (FindName("ChkGlobalWheel") is CheckBox chkGlobW) chkGlobW.Content = T("ChkWheel", "Volant");
            if (FindName("ChkGlobalWipers") is CheckBox chkGlobWi) chkGlobWi.Content = T("ChkWipers", "Stěrače");
            if (FindName("ChkGlobalWindshield") is CheckBox chkGlobWs) chkGlobWs.Content = T("ChkWindshield", "Čelní sklo");
            if (FindName("TxtSettingsFfbTitle") is TextBlock txtSetFfbT) txtSetFfbT.Text = T("TitleFfbDefaults", "Výchozí citlivost Force Feedback (NGP)");
            if (FindName("TxtSettingsFfbDesc") is TextBlock txtSetFfbDesc) txtSetFfbDesc.Text = T("DescFfbDefaults", "Nižší hodnoty dělají Force Feedback méně detailním, ale silnějším a snižují sílu náhlých nárazů.");
            // Surface_* keys are shared with the car detail panel, so the surface names match in
            // both FFB editors.
            if (FindName("TxtFfbSurfaceTarmac") is TextBlock txtFfbTar) txtFfbTar.Text = T("Surface_Tarmac", "Asfalt");
            if (FindName("TxtFfbSurfaceGravel") is TextBlock txtFfbGrv) txtFfbGrv.Text = T("Surface_Gravel", "Šotolina");
            if (FindName("TxtFfbSurfaceSnow") is TextBlock txtFfbSno) txtFfbSno.Text = T("Surface_Snow", "Sníh");
            if (FindName("BtnApplyGlobalVisuals") is Button btnApplyGlobalV) btnApplyGlobalV.Content = T("BtnApplyVisuals", "Aplikovat vizuál");
            if (FindName("BtnApplyGlobalFFB") is Button btnApplyGlobalF) btnApplyGlobalF.Content = T("BtnApplyFfb", "Aplikovat");

            // Download progress panel texts follow.
            if (FindName("TxtDownloadingLabel") is TextBlock txtProLbl) txtProLbl.Text = T("LabelDownloading", "Stahování:");
            // The title and status lines of the progress panel are translated only while they show
            // their initial Czech text. During an active download they hold live file and status
            // text, which these comparisons leave alone.
            if (FindName("TxtProgressTitle") is TextBlock txtProTitle && txtProTitle.Text == "Soubor...") txtProTitle.Text = T("ProgressFile", "Soubor...");
            if (FindName("TxtProgressStatus") is TextBlock txtProStatus && txtProStatus.Text == "Navazuji spojení...") txtProStatus.Text = T("ProgressConnecting", "Navazuji spojení...");

            // Car detail panel texts follow. The navigation and close buttons get tooltips only,
            // as their content is left to XAML.
            if (FindName("BtnPrevCar") is Button btnPrevC) btnPrevC.ToolTip = T("ToolTipPrevCar", "Předchozí auto (slot)");
            if (FindName("BtnNextCar") is Button btnNextC) btnNextC.ToolTip = T("ToolTipNextCar", "Další auto (slot)");
            if (FindName("BtnCloseCarDetail") is Button btnCloseD) btnCloseD.ToolTip = T("ToolTipClose", "Zavřít detail");
            if (FindName("TxtModalVisualsTitle") is TextBlock txtModVT) txtModVT.Text = T("LabelModalVisualsTitle", "VIZUÁL KOKPITU");
            if (FindName("ChkCarWheel") is CheckBox chkCarW) chkCarW.Content = T("ChkWheel", "Volant");
            if (FindName("ChkCarWipers") is CheckBox chkCarWi) chkCarWi.Content = T("ChkWipers", "Stěrače");
            if (FindName("ChkCarWindshield") is CheckBox chkCarWs) chkCarWs.Content = T("ChkWindshield", "Čelní sklo");
            if (FindName("BtnSaveCarVisuals") is Button btnSaveCarV) btnSaveCarV.Content = T("BtnSaveSettings", "Uložit nastavení");
            if (FindName("BtnManageFmod") is Button btnFmod) btnFmod.ToolTip = T("ToolTipManageFmod", "Vybrat jinou zvukovou banku");
            // The tooltip text states a size and format limit. Nothing in this method enforces it.
            if (FindName("BtnSelectCarImage") is Button btnSelCImg) btnSelCImg.ToolTip = T("ToolTipSelectImage", "Nahrát obrázek (max 3 MB, JPG/PNG)");
            if (FindName("TxtLabelTechSpec") is TextBlock txtTechSpec) txtTechSpec.Text = T("LabelTechSpec", "TECHNICKÉ SPECIFIKACE");
            // Technical specification labels end with a colon and a value is shown next to each,
            // so translations should keep that shape.
            if (FindName("TxtLabelEngine") is TextBlock txtLabElng) txtLabElng.Text = T("LabelEngine", "Motor:");
            if (FindName("TxtLabelPower") is TextBlock txtLabPwr) txtLabPwr.Text = T("LabelPower", "Výkon:");
            if (FindName("TxtLabelTorque") is TextBlock txtLabTrq) txtLabTrq.Text = T("LabelTorque", "Točivý moment:");
            if (FindName("TxtLabelTransmission") is TextBlock txtLabTrns) txtLabTrns.Text = T("LabelTransmission", "Převodovka:");
            if (FindName("TxtLabelDrivetrain") is TextBlock txtLabDrv) txtLabDrv.Text = T("LabelDrivetrain", "Pohon:");
            if (FindName("TxtLabelDegrees") is TextBlock txtLabDegs) txtLabDegs.Text = T("LabelDegrees", "Rozsah volantu:");
            if (FindName("TxtLabelWeight") is TextBlock txtLabWt) txtLabWt.Text = T("LabelWeight", "Hmotnost:");
            if (FindName("TxtLabelYear") is TextBlock txtLabYr) txtLabYr.Text = T("LabelYear", "Rok výroby:");
            if (FindName("TxtModalFfbForCar") is TextBlock txtModFfb) txtModFfb.Text = T("LabelFfbForCar", "Pro toto auto");
            if (FindName("TxtModalSurfaceTarmac") is TextBlock txtModTar) txtModTar.Text = T("Surface_Tarmac", "Asfalt");
            if (FindName("TxtModalSurfaceGravel") is TextBlock txtModGrv) txtModGrv.Text = T("Surface_Gravel", "Šotolina");
            if (FindName("TxtModalSurfaceSnow") is TextBlock txtModSno) txtModSno.Text = T("Surface_Snow", "Sníh");
            // A Slider has no caption, so the volume control gets only a tooltip.
            if (FindName("SliderFmodVolume") is Slider sldFmodVol) sldFmodVol.ToolTip = T("ToolTipFmodVol", "Hlasitost FMODu");

            // These strings go into application-wide resources instead of a named control, for
            // elements that refer to them by key. Replacing a resource value is seen only by
            // DynamicResource lookups; a StaticResource reference keeps the value it resolved
            // first.
            Application.Current.Resources["FmodTooltipStr"] = T("TooltipFmod", "Toto auto obsahuje originální FMod");
            Application.Current.Resources["LabelAuthorStr"] = T("LabelAuthor", "Autor: ");
            Application.Current.Resources["LabelModelStr"] = T("LabelModel", "Model: ");
            Application.Current.Resources["LabelPhysicsStr"] = T("LabelPhysics", " | Fyzika: ");

            // The checks run after all texts are set. The first two are not wrapped, so an
            // exception from either one propagates out of ApplyTranslations and the remaining
            // calls are skipped.
            CheckSolvezaInstallation();
            CheckNgpInstallation();
            // The system requirement and pacenote checks are wrapped in empty catch blocks, so any
            // exception they throw is swallowed and the method still reaches the update check.
            try { CheckSystemRequirements(); } catch { }
            try { CheckPacenoteInstallation(); } catch { }
            // CheckUpdatesAsync is called without await, because ApplyTranslations is not async.
            // Control returns to the caller once that method yields, and its completion is not
            // observed here.
            CheckUpdatesAsync();
        }
    }
}
