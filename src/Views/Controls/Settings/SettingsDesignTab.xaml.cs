/*
 * Backs the design settings tab. It writes appearance choices (colour theme, dark mode, following
 * the system theme, calm mode, high-contrast text, font scale and density) into the
 * SettingsViewModel's Praxis model, reapplies them through App.ApplyThemeAndContrast or the main
 * window, and saves each change at once through SaveSettings. It also manages the practice logo: a
 * chosen image is first checked with QuestPDF, then copied into the roaming application data
 * folder and shown as a preview. Two preview buttons save the settings, build sample invoice or
 * prescription data for the profile picked in CmbPreviewProfile, and open the generated PDF. The
 * handlers share the _isInitializing flag with UserControl_Loaded, so values set while loading are
 * not treated as user edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels;
using PraxismanagerV2.ViewModels.Pages;
using WpfColor = System.Windows.Media.Color;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.Views.Controls.Settings
{
    /// <summary>
    /// Describes one selectable UI colour theme. Key is the value stored in Praxis.UiColorTheme,
    /// and both hex strings default to black when they are not set.
    /// </summary>
    public class UiThemePreset
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string PrimaryHex { get; set; } = "#000000";
        public string AccentHex { get; set; } = "#000000";
    }

    public partial class SettingsDesignTab : UserControl
    {
        /// <summary>
        /// Each Key here is a candidate value for Praxis.UiColorTheme. "Green" is also the key
        /// UserControl_Loaded falls back to when no theme is stored, and DesignSetting_Changed
        /// reads the key from a ComboBox whose SelectedValuePath is "Key".
        /// </summary>
        public List<UiThemePreset> AvailableUiThemes { get; } = new List<UiThemePreset>
        {
            new UiThemePreset { Key = "Green", Name = "Natura Grün (Standard)", PrimaryHex = "#2E7D32", AccentHex = "#4CAF50" },
            new UiThemePreset { Key = "Mint", Name = "Mintgrün & Eukalyptus", PrimaryHex = "#0D9488", AccentHex = "#2DD4BF" },
            new UiThemePreset { Key = "Ocean", Name = "Nordic Ocean (Blau)", PrimaryHex = "#0369A1", AccentHex = "#0EA5E9" },
            new UiThemePreset { Key = "Terracotta", Name = "Warm Terracotta", PrimaryHex = "#B45339", AccentHex = "#E07A5F" },
            new UiThemePreset { Key = "Berry", Name = "Royal Berry (Beere)", PrimaryHex = "#7A284D", AccentHex = "#B54878" },
            new UiThemePreset { Key = "Pink", Name = "Pink & Rosé", PrimaryHex = "#AD1457", AccentHex = "#EC407A" },
            new UiThemePreset { Key = "Purple", Name = "Lila & Violett", PrimaryHex = "#5B21B6", AccentHex = "#8B5CF6" },
            new UiThemePreset { Key = "Gray", Name = "Edle Grautöne", PrimaryHex = "#374151", AccentHex = "#6B7280" },
            new UiThemePreset { Key = "Slate", Name = "Anthrazit & Bronze", PrimaryHex = "#334155", AccentHex = "#B4864D" },
            new UiThemePreset { Key = "BlackGold", Name = "Schwarz & Gold", PrimaryHex = "#18181B", AccentHex = "#D4AF37" }
        };

        /// <summary>
        /// Size labels for the logo, in the order small, medium, large.
        /// </summary>
        public List<string> LogoSizes { get; } = new List<string> { "Klein", "Mittel", "Groß" };

        /// <summary>
        /// Font family names held as plain strings; this code does not check them against the fonts
        /// installed on the machine.
        /// </summary>
        public List<string> AvailableFonts { get; } = new List<string>
        {
            "Segoe UI",
            "Arial",
            "Verdana",
            "Tahoma",
            "Trebuchet MS",
            "Georgia",
            "Times New Roman",
            "Palatino Linotype",
            "Consolas",
            "Calibri",
            "Comic Sans MS",
            "Gabriola",
            "Brush Script MT",
            "Century Gothic",
            "Corbel"
        };

        /// <summary>
        /// Named text colour choices, each Hex being a six-digit #RRGGBB string.
        /// </summary>
        public List<ColorPreset> AvailableColors { get; } = new List<ColorPreset>
        {
            new ColorPreset { Name = "Klassisch Schwarz", Hex = "#333333" },
            new ColorPreset { Name = "Dunkelgrau (Dezent)", Hex = "#666666" },
            new ColorPreset { Name = "Hellgrau", Hex = "#999999" },
            new ColorPreset { Name = "Natura Grün (Standard)", Hex = "#3A5A40" },
            new ColorPreset { Name = "Natura Hellgrün", Hex = "#577A5E" },
            new ColorPreset { Name = "Mintgrün", Hex = "#0D9488" },
            new ColorPreset { Name = "Dunkelblau (Business)", Hex = "#0277BD" },
            new ColorPreset { Name = "Elegantes Marineblau", Hex = "#1A237E" },
            new ColorPreset { Name = "Weinrot (Premium)", Hex = "#880E4F" },
            new ColorPreset { Name = "Pink / Rosé", Hex = "#D81B60" },
            new ColorPreset { Name = "Zartes Rosa", Hex = "#F48FB1" },
            new ColorPreset { Name = "Lila / Lavendel", Hex = "#7C3AED" },
            new ColorPreset { Name = "Kräftiges Violett", Hex = "#4A148C" },
            new ColorPreset { Name = "Edles Gold", Hex = "#C59B27" },
            new ColorPreset { Name = "Goldgelb", Hex = "#FFB300" },
            new ColorPreset { Name = "Warmes Orange", Hex = "#E65100" },
            new ColorPreset { Name = "Terracotta", Hex = "#C25E42" },
            new ColorPreset { Name = "Sanftes Braun", Hex = "#8D6E63" },
            new ColorPreset { Name = "Medizinisch Türkis", Hex = "#00838F" },
            new ColorPreset { Name = "Petrol", Hex = "#00695C" }
        };

        /// <summary>
        /// Starts true, so change events raised before UserControl_Loaded finishes are ignored.
        /// Loaded sets it again on every load and clears it in finally, so an exception while
        /// loading cannot leave the handlers switched off.
        /// </summary>
        private bool _isInitializing = true;

        public SettingsDesignTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loaded can fire more than once in WPF, for example when the tab is shown again, so each
        /// step here is written to be safe to repeat.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _isInitializing = true;
            try
            {
                if (DataContext is SettingsViewModel vm)
                {
                    // Blank values in the model are filled with defaults here; the guard flag
                    // keeps the resulting binding updates from triggering a save or a theme
                    // reapply.
                    if (string.IsNullOrWhiteSpace(vm.Praxis.UiColorTheme))
                    {
                        vm.Praxis.UiColorTheme = "Green";
                    }

                    if (string.IsNullOrWhiteSpace(vm.Praxis.UiFontScale))
                    {
                        vm.Praxis.UiFontScale = "Normal";
                    }

                    // The manual dark-mode switch only matters when the system theme is not
                    // followed, so it is disabled while UseSystemThemeAuto is true.
                    if (ManualDarkModeToggle != null)
                        ManualDarkModeToggle.IsEnabled = !vm.Praxis.UseSystemThemeAuto;
                }

                LoadLogoPreview();
                LoadProfilesForPreview();

                if (CmbPreviewProfile != null)
                {
                    // Removing the handler before adding it keeps exactly one subscription however
                    // often Loaded runs. Subscribing twice would rebuild the list twice on each
                    // opening.
                    CmbPreviewProfile.DropDownOpened -= CmbPreviewProfile_DropDownOpened;
                    CmbPreviewProfile.DropDownOpened += CmbPreviewProfile_DropDownOpened;
                }
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Opens the logo position editor for the invoice logo; ShowDialog blocks until that window
        /// is closed.
        /// </summary>
        private void BtnOpenLogoEditor_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SettingsViewModel vm)
            {
                var editorWindow = new Views.Windows.LogoPositionWindow(vm);
                editorWindow.ShowDialog();
            }
        }

        private void BtnOpenLogoEditorRezept_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SettingsViewModel vm)
            {
                // isRezept: true opens the editor for the logo on the prescription instead of the
                // invoice.
                var editorWindow = new Views.Windows.LogoPositionWindow(vm, isRezept: true);
                editorWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Rebuilds the profile list each time the drop-down opens, so profiles added since the
        /// last load appear.
        /// </summary>
        private void CmbPreviewProfile_DropDownOpened(object sender, EventArgs e)
        {
            LoadProfilesForPreview();
        }

        /// <summary>
        /// Builds the preview choices. A synthetic main entry with Id "MAIN" always comes first,
        /// followed by the extra profiles only when the practice is premium. Because the list is
        /// new each time, the previous selection is restored by Id; if that Id is gone, the main
        /// entry is chosen instead. Example: "P2" was selected and has since been removed, so Find
        /// returns null and providers[0] is selected.
        /// </summary>
        private void LoadProfilesForPreview()
        {
            if (DataContext is SettingsViewModel vm)
            {
                var providers = new List<StammdatenProfil>();
                // Example: PraxisName "Naturheilpraxis" gives "Hauptprofil (Naturheilpraxis)",
                // while a blank name gives just "Hauptprofil".
                string mainName = string.IsNullOrWhiteSpace(vm.Praxis.PraxisName) ? "Hauptprofil" : $"Hauptprofil ({vm.Praxis.PraxisName})";
                providers.Add(new StammdatenProfil { Id = "MAIN", ProfilName = mainName });

                if (vm.IsPremium && vm.ZusatzProfileList != null)
                {
                    foreach (var p in vm.ZusatzProfileList)
                    {
                        providers.Add(p);
                    }
                }

                // Read before ItemsSource is replaced, because the old selected object is not part
                // of the new list.
                var currentSelection = (CmbPreviewProfile.SelectedItem as StammdatenProfil)?.Id;
                CmbPreviewProfile.ItemsSource = providers;
                if (currentSelection != null)
                {
                    var match = providers.Find(x => x.Id == currentSelection);
                    CmbPreviewProfile.SelectedItem = (object?)match ?? providers[0];
                }
                else
                {
                    CmbPreviewProfile.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Stores the system-following flag and enables or disables the manual switch to match. It
        /// then reapplies the theme, with App.ResolveEffectiveDarkMode deciding dark mode from the
        /// stored manual choice and the new flag. During loading the early return skips all of
        /// this, including the save.
        /// </summary>
        private void SystemThemeAuto_Changed(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded || _isInitializing) return;

            if (DataContext is SettingsViewModel vm)
            {
                bool useSystemAuto = SystemThemeAutoToggle?.IsChecked == true;
                vm.Praxis.UseSystemThemeAuto = useSystemAuto;

                if (ManualDarkModeToggle != null)
                    ManualDarkModeToggle.IsEnabled = !useSystemAuto;

                App.ApplyThemeAndContrast(App.ResolveEffectiveDarkMode(vm.Praxis.IsDarkMode, useSystemAuto), vm.Praxis.HighContrastText, vm.Praxis.UiColorTheme, vm.Praxis.CalmModeEnabled);
            }

            SaveSettings();
        }

        /// <summary>
        /// Shared handler for several design controls, told apart by the sender. Toggle switches
        /// are matched by name or by content text, checked in order, so a switch whose text
        /// contains "Beruhigter" sets calm mode even if it also mentions contrast. A ComboBox
        /// counts as the theme picker only when its SelectedValuePath is "Key". Any other sender
        /// changes nothing in the model but still causes a reapply and a save.
        /// </summary>
        private void DesignSetting_Changed(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded || _isInitializing) return;

            if (DataContext is SettingsViewModel vm)
            {
                if (sender is Wpf.Ui.Controls.ToggleSwitch toggle)
                {
                    if (toggle.Name == "CalmModeToggle" || toggle.Content?.ToString()?.Contains("Beruhigter") == true)
                    {
                        vm.Praxis.CalmModeEnabled = toggle.IsChecked == true;
                    }
                    else if (toggle.Content?.ToString()?.Contains("Kontrast") == true)
                    {
                        vm.Praxis.HighContrastText = toggle.IsChecked == true;
                    }
                }
                else if (sender is ComboBox cmb && cmb.SelectedValuePath == "Key")
                {
                    // A blank selected value is ignored, so the stored theme is never cleared to
                    // an empty string.
                    string? val = cmb.SelectedValue as string;
                    if (!string.IsNullOrWhiteSpace(val))
                        vm.Praxis.UiColorTheme = val;
                }

                // All four appearance values are reapplied together, so changing one keeps the
                // others as stored.
                App.ApplyThemeAndContrast(App.ResolveEffectiveDarkMode(vm.Praxis.IsDarkMode, vm.Praxis.UseSystemThemeAuto), vm.Praxis.HighContrastText, vm.Praxis.UiColorTheme, vm.Praxis.CalmModeEnabled);
            }

            SaveSettings();
        }

        /// <summary>
        /// Records dark mode as the manual choice; whether it actually shows depends on
        /// App.ResolveEffectiveDarkMode and the system-following flag. Without a SettingsViewModel
        /// the theme is still switched, but SaveSettings then has nothing to save.
        /// </summary>
        private void ThemeToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded || _isInitializing) return;

            if (DataContext is SettingsViewModel vm)
            {
                vm.Praxis.IsDarkMode = true;
                App.ApplyThemeAndContrast(App.ResolveEffectiveDarkMode(true, vm.Praxis.UseSystemThemeAuto), vm.Praxis.HighContrastText, vm.Praxis.UiColorTheme, vm.Praxis.CalmModeEnabled);
            }
            else
            {
                App.ApplyThemeAndContrast(true);
            }
            SaveSettings();
        }

        /// <summary>
        /// Mirror of ThemeToggle_Checked with dark mode turned off.
        /// </summary>
        private void ThemeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded || _isInitializing) return;

            if (DataContext is SettingsViewModel vm)
            {
                vm.Praxis.IsDarkMode = false;
                App.ApplyThemeAndContrast(App.ResolveEffectiveDarkMode(false, vm.Praxis.UseSystemThemeAuto), vm.Praxis.HighContrastText, vm.Praxis.UiColorTheme, vm.Praxis.CalmModeEnabled);
            }
            else
            {
                App.ApplyThemeAndContrast(false);
            }
            SaveSettings();
        }

        /// <summary>
        /// Saves first and only then asks the main window to update its density, the same order as
        /// UiDensity_SelectionChanged. Nothing is refreshed when the main window is not a
        /// MainWindow.
        /// </summary>
        private void UiFontScale_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.IsLoaded || _isInitializing) return;
            SaveSettings();

            if (Application.Current?.MainWindow is Views.Windows.MainWindow mw)
            {
                mw.UpdateUiDensity();
            }
        }

        /// <summary>
        /// Same steps as UiFontScale_SelectionChanged, used for the density selector.
        /// </summary>
        private void UiDensity_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.IsLoaded || _isInitializing) return;
            SaveSettings();

            if (Application.Current?.MainWindow is Views.Windows.MainWindow mw)
            {
                mw.UpdateUiDensity();
            }
        }

        /// <summary>
        /// Single save path for all design handlers; it does nothing when the DataContext is not a
        /// SettingsViewModel.
        /// </summary>
        private void SaveSettings()
        {
            if (DataContext is SettingsViewModel vm)
            {
                vm.SaveDesignSettingsImmediate();
            }
        }

        /// <summary>
        /// Shows the stored logo. The preview is cleared when the path is blank, the file is
        /// missing, or the image cannot be decoded.
        /// </summary>
        private void LoadLogoPreview()
        {
            if (DataContext is SettingsViewModel vm && !string.IsNullOrWhiteSpace(vm.Praxis.LogoPath) && File.Exists(vm.Praxis.LogoPath))
            {
                try
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad makes EndInit decode the whole image at once, so the MemoryStream can
                    // be disposed right after. Reading the bytes first also leaves no open handle
                    // on the logo file, which lets BtnSelectLogo_Click delete older copies.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    var bytes = File.ReadAllBytes(vm.Praxis.LogoPath);
                    using (var ms = new MemoryStream(bytes))
                    {
                        bitmap.StreamSource = ms;
                        bitmap.EndInit();
                        imgLogoPreview.Source = bitmap;
                    }
                }
                catch
                {
                    imgLogoPreview.Source = null;
                }
            }
            else
            {
                imgLogoPreview.Source = null;
            }
        }

        /// <summary>
        /// Validates a chosen image and copies it under a new timestamped name into the
        /// PraxismanagerV2 folder in roaming application data. It then removes earlier copies,
        /// points Praxis.LogoPath at the new file, refreshes the preview and saves. Each failing
        /// step shows a dialog and returns before the stored path is changed.
        /// </summary>
        private void BtnSelectLogo_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Praxis-Logo auswählen",
                Filter = "Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // The extension is checked again because a typed file name can get past the dialog
                // filter; ToLower lets ".PNG" or ".JPG" pass.
                string ext = Path.GetExtension(openFileDialog.FileName).ToLower();
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg")
                {
                    Views.Windows.AppDialog.Show("Nicht unterstütztes Dateiformat. Bitte wähle eine reguläre PNG- oder JPG-Datei aus.", "Inkompatibles Format", icon: System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // Prüfen, ob der PDF-Generator das Bild verarbeiten kann.
                try
                {
                    // QuestPDF requires a license type before use. Loading the bytes as a QuestPDF
                    // image throws for data it cannot decode, so the library that prints the logo
                    // also decides whether it is accepted.
                    QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
                    QuestPDF.Infrastructure.Image.FromBinaryData(File.ReadAllBytes(openFileDialog.FileName));
                }
                catch
                {
                    Views.Windows.AppDialog.Show("Das Bild ist beschädigt oder hat ein intern inkompatibles Format. Bitte speichere es nochmal in einem Grafikprogramm als Standard-PNG oder JPG ab.", "Bild fehlerhaft", icon: System.Windows.MessageBoxImage.Error);
                    return;
                }

                if (DataContext is SettingsViewModel vm)
                {
                    try
                    {
                        // Zeitstempel im Dateinamen statt Cache-Buster am Pfad.
                        string safePath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "PraxismanagerV2",
                            $"praxis_logo_{DateTime.Now:yyyyMMddHHmmss}{ext}");

                        File.Copy(openFileDialog.FileName, safePath, true);

                        // Vorgänger-Logos wegräumen, sonst wächst der AppData-Ordner unbegrenzt.
                        try
                        {
                            // Deletes every file matching praxis_logo*.* in that folder except the
                            // new copy. Files that cannot be deleted stay until a later selection,
                            // and a failing listing does not stop the new logo from being used.
                            foreach (var otherLogo in Directory.GetFiles(Path.GetDirectoryName(safePath)!, "praxis_logo*.*"))
                            {
                                if (string.Equals(otherLogo, safePath, StringComparison.OrdinalIgnoreCase)) continue;
                                try { File.Delete(otherLogo); } catch { /* in Benutzung → übergehen */ }
                            }
                        }
                        catch { /* best-effort */ }

                        // Set before LoadLogoPreview, because that method reads the path from the
                        // model.
                        vm.Praxis.LogoPath = safePath;
                        
                        LoadLogoPreview();
                        
                        // Replacing vm.Praxis with a fresh model and then restoring the same
                        // instance makes two real assignments. Assigning the same instance once
                        // would leave the value unchanged.
                        var tempModel = vm.Praxis;
                        vm.Praxis = new PracticeSettingsModel();
                        vm.Praxis = tempModel;
                        
                        SaveSettings();
                        // The snackbar is optional; with no service container or no registered
                        // snackbar service, the message is simply skipped.
                        App.Services?.GetService<Wpf.Ui.ISnackbarService>()?.Show("Logo gespeichert", "Das Logo wurde erfolgreich übernommen.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24, 14), TimeSpan.FromSeconds(4));
                    }
                    catch (Exception ex)
                    {
                        Views.Windows.AppDialog.Show("Fehler beim Kopieren des Logos: " + ex.Message, "Fehler", icon: System.Windows.MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Clears only the stored path; the copied file stays on disk until the next logo selection
        /// removes it. The same reassignment of vm.Praxis as in BtnSelectLogo_Click follows before
        /// saving.
        /// </summary>
        private void BtnDeleteLogo_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SettingsViewModel vm)
            {
                vm.Praxis.LogoPath = string.Empty;
                LoadLogoPreview();

                var tempModel = vm.Praxis;
                vm.Praxis = new PracticeSettingsModel();
                vm.Praxis = tempModel;

                SaveSettings();
                App.Services?.GetService<Wpf.Ui.ISnackbarService>()?.Show("Logo gelöscht", "Das Praxis-Logo wurde entfernt und wird nicht mehr gedruckt.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Delete24, 14), TimeSpan.FromSeconds(4));
            }
        }

        /// <summary>
        /// Saves, then builds a one-line sample invoice for the selected profile and renders it to
        /// a uniquely named PDF in the temp folder, which is opened in the default viewer. The
        /// totals match the single item: 1 × 100.00 × factor 1.0 gives 100.00 net, no VAT and
        /// 100.00 gross.
        /// </summary>
        private async void BtnPreviewDesign_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SettingsViewModel vm)
            {
                // Vorschau immer auf dem gespeicherten Stand → erst speichern.
                if (vm.SaveSettingsCommand.CanExecute(null))
                {
                    if (vm.SaveSettingsCommand is CommunityToolkit.Mvvm.Input.IAsyncRelayCommand asyncSave)
                        await asyncSave.ExecuteAsync(null);
                    else
                    {
                        vm.SaveSettingsCommand.Execute(null);
                        await System.Threading.Tasks.Task.Delay(400);
                    }
                }

                // Defaults used when nothing is selected: the main profile, the prefix "MUSTER"
                // and a fixed exemption text.
                string selectedProfileId = "MAIN";
                string prefix = "MUSTER";
                string currentExemptionTemplate = "Heilpraktiker (§ 4 Nr. 14 UStG)";

                if (CmbPreviewProfile.SelectedItem is StammdatenProfil profile)
                {
                    selectedProfileId = profile.Id;
                    // An extra profile brings its own prefix, falling back to "MUSTER" when blank,
                    // and its own exemption text taken as it is. The main profile keeps "MUSTER"
                    // and uses the practice's exemption. Example: prefix "HP" gives the number
                    // "HP-1234".
                    if (profile.Id != "MAIN")
                    {
                        prefix = string.IsNullOrWhiteSpace(profile.InvoicePrefix) ? "MUSTER" : profile.InvoicePrefix;
                        currentExemptionTemplate = profile.UmsatzsteuerBefreiung;
                    }
                    else
                    {
                        currentExemptionTemplate = vm.Praxis.UmsatzsteuerBefreiung;
                    }
                }

                var dummyInvoice = new InvoiceEntity
                {
                    RechnungsNummer = prefix + "-1234",
                    RechnungsDatum = DateTime.Today,
                    BehandlungsDatum = DateTime.Today,
                    EmpfaengerAnschrift = "Max Mustermann\nMusterstraße 1\n12345 Musterstadt",
                    SummeNetto = 100.00m,
                    SummeMwSt = 0.00m,
                    SummeBrutto = 100.00m,
                    Zahlart = "Überweisung",
                    ProfilId = selectedProfileId,
                    UmsatzsteuerBefreiung = currentExemptionTemplate
                };

                var dummyPatient = new PatientEntity
                {
                    Vorname = "Max",
                    Nachname = "Mustermann"
                };

                var dummyItems = new System.Collections.Generic.List<InvoiceItemEntity>
                {
                    new InvoiceItemEntity
                    {
                        Ziffer = "1",
                        LeistungText = "Beispielhafte Heilbehandlung",
                        Menge = 1,
                        Einzelpreis = 100.00m,
                        Faktor = 1.0m
                    }
                };

                var pdfService = App.Services.GetRequiredService<IPdfGenerationService>();
                // The GUID in "N" format is 32 hex digits without hyphens, so every click writes a
                // new file instead of overwriting one a viewer may still hold open.
                string tempPdf = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Design_Vorschau_{Guid.NewGuid():N}.pdf");

                // Generation runs on a thread-pool thread, so the UI thread is not blocked while
                // the PDF is written.
                await System.Threading.Tasks.Task.Run(async () =>
                {
                    await pdfService.GeneratePdfFromDataAsync(dummyInvoice, dummyPatient, dummyItems, tempPdf, true);
                });

                try
                {
                    // UseShellExecute opens the file with the program registered for PDF files.
                    // Any failure to launch is ignored, and the file stays in the temp folder.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPdf) { UseShellExecute = true });
                }
                catch { }
            }
        }

        /// <summary>
        /// Works like BtnPreviewDesign_Click but for a prescription. After saving, it renders two
        /// sample items using a settings model adjusted to the selected profile. Unlike the invoice
        /// preview, generation is awaited directly, without Task.Run.
        /// </summary>
        private async void BtnPreviewRezept_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SettingsViewModel vm)
            {
                if (vm.SaveSettingsCommand.CanExecute(null))
                {
                    if (vm.SaveSettingsCommand is CommunityToolkit.Mvvm.Input.IAsyncRelayCommand asyncSave)
                        await asyncSave.ExecuteAsync(null);
                    else
                    {
                        vm.SaveSettingsCommand.Execute(null);
                        await System.Threading.Tasks.Task.Delay(400);
                    }
                }

                var intendedProfile = new PracticeSettingsModel();
                // The serialize and deserialize round trip yields a separate copy, so the profile
                // overrides below never change the live vm.Praxis. If deserialization returns
                // null, a blank model is used.
                intendedProfile = System.Text.Json.JsonSerializer.Deserialize<PracticeSettingsModel>(
                    System.Text.Json.JsonSerializer.Serialize(vm.Praxis)) ?? new PracticeSettingsModel();

                // Overrides apply only to an extra profile flagged as having its own data. Text
                // fields replace the practice values only when non-blank, so an empty field keeps
                // the main practice value. The prescription logo scale, offsets and
                // HideTextInHeader are always taken from the profile, even when they hold default
                // values.
                if (CmbPreviewProfile.SelectedItem is StammdatenProfil selectedP &&
                    selectedP.Id != "MAIN" && selectedP.HasAbweichendeDaten)
                {
                    if (!string.IsNullOrWhiteSpace(selectedP.PraxisName)) intendedProfile.PraxisName = selectedP.PraxisName;
                    if (!string.IsNullOrWhiteSpace(selectedP.PraxisZusatz)) intendedProfile.PraxisZusatz = selectedP.PraxisZusatz;
                    if (!string.IsNullOrWhiteSpace(selectedP.Strasse)) intendedProfile.Strasse = selectedP.Strasse;
                    if (!string.IsNullOrWhiteSpace(selectedP.PlzOrt)) intendedProfile.PlzOrt = selectedP.PlzOrt;
                    if (!string.IsNullOrWhiteSpace(selectedP.Telefon)) intendedProfile.Telefon = selectedP.Telefon;
                    if (!string.IsNullOrWhiteSpace(selectedP.Email)) intendedProfile.Email = selectedP.Email;
                    if (!string.IsNullOrWhiteSpace(selectedP.Webseite)) intendedProfile.Webseite = selectedP.Webseite;
                    if (!string.IsNullOrWhiteSpace(selectedP.LogoPath)) intendedProfile.LogoPath = selectedP.LogoPath;
                    intendedProfile.LogoScaleRezept = selectedP.LogoScaleRezept;
                    intendedProfile.LogoOffsetRezeptX = selectedP.LogoOffsetRezeptX;
                    intendedProfile.LogoOffsetRezeptY = selectedP.LogoOffsetRezeptY;
                    intendedProfile.HideTextInHeader = selectedP.HideTextInHeader;
                }

                string tempPdf = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Rezept_Vorschau_{Guid.NewGuid():N}.pdf");

                var dummyPatient = new PatientEntity
                {
                    Vorname = "Max",
                    Nachname = "Mustermann"
                };

                var dummyData = new RezeptData
                {
                    Ausstellungsdatum = DateTime.Today,
                    Items = new System.Collections.Generic.List<RezeptItem>
                    {
                        new RezeptItem
                        {
                            Kategorie = "Medikament",
                            Praeparat = "Mariendistel-Urtinktur (Ceres)",
                            Darreichungsform = "Tropfen",
                            Menge = "50 ml",
                            Dosierung = "2 x täglich 5 Tropfen vor dem Essen einnehmen."
                        },
                        new RezeptItem
                        {
                            Kategorie = "Medikament",
                            Praeparat = "Vitamin D3 + K2 Tropfen",
                            Darreichungsform = "Tropfen",
                            Menge = "30 ml",
                            Dosierung = "1 x täglich 2 Tropfen zu einer Mahlzeit einnehmen."
                        }
                    }
                };

                var pdfService = App.Services.GetRequiredService<IPdfGenerationService>();
                // The adjusted copy is passed in explicitly as the settings to print with.
                await pdfService.GenerateRezeptPdfAsync(dummyData, dummyPatient, tempPdf, intendedProfile);

                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPdf) { UseShellExecute = true });
                }
                catch { }
            }
        }

        /// <summary>
        /// Normalises a colour string: it adds a missing "#", accepts only #RRGGBB (7 characters)
        /// or #AARRGGBB (9 characters), and requires the digits to parse as base 16. Examples:
        /// "2E7D32" becomes "#2E7D32"; "#ABC" has length 4 and returns the fallback; "#GG0000"
        /// fails to parse and returns the fallback.
        /// </summary>
        private string GetSafeHex(string hexColor, string fallback)
        {
            if (string.IsNullOrWhiteSpace(hexColor)) return fallback;
            if (!hexColor.StartsWith("#")) hexColor = "#" + hexColor;
            if (hexColor.Length != 7 && hexColor.Length != 9) return fallback;
            try
            {
                Convert.ToInt32(hexColor.Substring(1), 16);
                return hexColor;
            }
            catch
            {
                return fallback;
            }
        }
    }
}
