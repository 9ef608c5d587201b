/*
 * Previews a prescription for one patient as A6 pages, with a practice header taken from a
 * passed-in practice or from the JSON settings file under AppData. The constructor fills the
 * header fields, logo placement and page models before setting the window as its own DataContext,
 * so XAML bindings read the finished values. Saving runs in a fixed order: the prescription JSON
 * goes into a patient note, then medications are updated, the PDF is generated and recorded as a
 * document note, Ultra sessions upload an encrypted copy, and the dialog closes with true. The
 * settings file is read at construction and rewritten whenever the open-after-save checkbox is
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PraxismanagerV2.Core;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Helpers;
using System.Windows.Media.Imaging;

namespace PraxismanagerV2.Views.Windows
{
    public partial class RezeptPreviewWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Patient whose data fills the header and to whom every saved note and medication is
        /// attached.
        /// </summary>
        private PatientEntity _patient;
        /// <summary>
        /// Note that holds the prescription JSON; null means the next save creates a new note.
        /// SaveJsonDraftAsync replaces it with the note it creates.
        /// </summary>
        private PatientNoteEntity? _existingPlan;
        private IDatabaseService _db;
        private IPdfGenerationService _pdf;
        /// <summary>
        /// Blocks a second run of the async save handler while its awaits are still pending.
        /// </summary>
        private bool _isSaving;
        
        /// <summary>
        /// These properties are plain binding sources without change notification; they are all set
        /// before DataContext is assigned.
        /// </summary>
        public RezeptData Rezept { get; set; }
        public PracticeSettingsModel Praxis { get; set; }
        public string PraxisName { get; set; } = string.Empty;
        public string Inhaber { get; set; } = string.Empty;
        public string Anschrift { get; set; } = string.Empty;
        public string Kontakt { get; set; } = string.Empty;
        public string LogoPath { get; set; } = string.Empty;
        public bool HideTextInHeader { get; set; }
        public BitmapImage? LogoImageSource { get; set; }
        /// <summary>
        /// Base logo width in header units; InitializeLogoProperties multiplies it by the saved
        /// scale.
        /// </summary>
        public double LogoWidth { get; set; } = 150;
        public double LogoLeft { get; set; } = 0;
        public double LogoTop { get; set; } = 0;
        /// <summary>
        /// True only when InitializeLogoProperties managed to load the logo file.
        /// </summary>
        public bool HasLogo => LogoImageSource != null;
        
        /// <summary>
        /// One model per A6 chunk, filled by BuildPreviewPages.
        /// </summary>
        public List<RezeptPreviewPageModel> Pages { get; set; } = new();
        /// <summary>
        /// Read by the caller after the dialog closes; both are set only when the save reaches the
        /// document note.
        /// </summary>
        public bool SavedAsPdf { get; private set; }
        public string SavedNoteId { get; private set; }

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException when the window was not shown with
        /// ShowDialog, so that case is caught and the window is still closed.
        /// </summary>
        private void CloseDialogSafe(bool dialogResult)
        {
            try
            {
                // DialogResult can only be set while the dialog is considered active.
                DialogResult = dialogResult;
            }
            catch (InvalidOperationException)
            {
                // ignore, we'll still close
            }

            // Close runs in every case; any exception, such as one from a window already closed by
            // setting DialogResult, is swallowed.
            try
            {
                Close();
            }
            catch
            {
                // ignore
            }
        }
        
        /// <summary>
        /// Trim drops the separator when a part is empty; for example, Vorname "" and Nachname
        /// "Muster" give "Muster".
        /// </summary>
        public string PatientName => (_patient.Vorname + " " + _patient.Nachname).Trim();
        public string PatientGeburtstag 
        { 
            get 
            { 
                // Empty when no birthday is stored; otherwise the date follows a star, in
                // day.month.year form.
                return _patient.Geburtstag.HasValue ? $"* {_patient.Geburtstag.Value:dd.MM.yyyy}" : "";
            } 
        }
        /// <summary>
        /// No trimming here, so missing parts leave separators; empty street and number with PLZ
        /// "12345" and Ort "Berg" give " , 12345 Berg".
        /// </summary>
        public string PatientAnschrift => $"{_patient.Strasse} {_patient.Hausnummer}, {_patient.PLZ} {_patient.Ort}";
        public string Ausstellungsdatum => Rezept.Ausstellungsdatum.ToString("dd.MM.yyyy");

        /// <summary>
        /// existingPlan is the note to update on save, or null for a new one; a non-null
        /// selectedPraxis is used instead of the practice stored on disk.
        /// </summary>
        public RezeptPreviewWindow(RezeptData rezept, PatientEntity patient, PatientNoteEntity existingPlan, IDatabaseService db, PracticeSettingsModel? selectedPraxis = null)
        {
            // Runs first so that named controls such as ChkOpenPdfAfterSave exist before
            // LoadOpenPdfPreference touches them.
            InitializeComponent();

            // Centering: Dialog should open on top of the active window (e.g. the Voucher/Rezept window)
            var owner = Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.IsActive && w.IsVisible && !ReferenceEquals(w, this) && w is not AppDialog);

            // If no other window is active, the main window becomes the owner; AppDialog windows
            // are never chosen as owner.
            owner ??= Application.Current?.MainWindow;
            // The ReferenceEquals check keeps the window from being made its own owner, which WPF
            // rejects.
            if (owner != null && !ReferenceEquals(owner, this))
                Owner = owner;
            
            Rezept = rezept;
            _patient = patient;
            _existingPlan = existingPlan;
            _db = db;
            // GetRequiredService throws if no PDF service is registered.
            _pdf = App.Services.GetRequiredService<IPdfGenerationService>();
            
            // Lade Praxis-Daten
            if (selectedPraxis != null)
            {
                Praxis = selectedPraxis;
                PraxisName = Praxis.PraxisName;
                Inhaber = Praxis.Inhaber;
                Anschrift = Praxis.Strasse + " • " + Praxis.PlzOrt;
                Kontakt = $"Tel: {Praxis.Telefon} | Mail: {Praxis.Email}";
                LogoPath = Praxis.LogoPath;
                HideTextInHeader = Praxis.HideTextInHeader;
            }
            else
            {
                // The same AppData path is read again in LoadOpenPdfPreference and written in
                // ChkOpenPdfAfterSave_Click.
                string settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PraxismanagerV2", AppSession.SettingsFileName);
                // This read has no try block, so an unreadable or malformed file throws out of the
                // constructor.
                if (File.Exists(settingsPath))
                {
                    string json = File.ReadAllText(settingsPath);
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A null result or a missing Praxis section falls back to default practice
                    // settings.
                    Praxis = settings?.Praxis ?? new PracticeSettingsModel();
                    PraxisName = Praxis.PraxisName;
                    Inhaber = Praxis.Inhaber;
                    Anschrift = Praxis.Strasse + " • " + Praxis.PlzOrt;
                    Kontakt = $"Tel: {Praxis.Telefon} | Mail: {Praxis.Email}";
                    LogoPath = Praxis.LogoPath;
                    HideTextInHeader = Praxis.HideTextInHeader;
                }
                else
                {
                    // Without a settings file the header strings keep their empty defaults,
                    // because they are not copied from the new model.
                    Praxis = new PracticeSettingsModel();
                }
            }
            
            // Lade Logo
            InitializeLogoProperties();
            
            // Runs after the logo setup and before DataContext is set, so the first binding
            // already sees the full page list.
            BuildPreviewPages();
            LoadOpenPdfPreference();
            DataContext = this;
        }

        /// <summary>
        /// Reads the checkbox state from the settings file rather than from Praxis, so a passed-in
        /// practice only decides it when the file or its Praxis section is missing.
        /// </summary>
        private void LoadOpenPdfPreference()
        {
            try
            {
                string settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PraxismanagerV2", AppSession.SettingsFileName);

                if (File.Exists(settingsPath))
                {
                    var json = File.ReadAllText(settingsPath);
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions {PropertyNameCaseInsensitive = true});
                    if (settings?.Praxis != null && ChkOpenPdfAfterSave != null)
                    {
                        ChkOpenPdfAfterSave.IsChecked = settings.Praxis.OpenPdfAfterSaveRezept;
                        return;
                    }
                }
            }
            catch
            {
                // ignore
            }

            // Reached when the file is missing, has no Praxis section, or could not be read; with
            // no practice at all the box starts checked.
            if (ChkOpenPdfAfterSave != null) ChkOpenPdfAfterSave.IsChecked = Praxis?.OpenPdfAfterSaveRezept ?? true;
        }

        /// <summary>
        /// Saves the choice immediately with a read, change and write of the whole settings file,
        /// so other stored settings are kept.
        /// </summary>
        private void ChkOpenPdfAfterSave_Click(object sender, RoutedEventArgs e)
        {
            bool enabled = ChkOpenPdfAfterSave?.IsChecked == true;

            // The in-memory practice changes too, and the window later passes it to the PDF
            // service.
            if (Praxis != null)
                Praxis.OpenPdfAfterSaveRezept = enabled;

            try
            {
                string settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PraxismanagerV2", AppSession.SettingsFileName);

                AppSettingsModel settings;
                if (!File.Exists(settingsPath))
                {
                    settings = new AppSettingsModel();
                }
                else
                {
                    string existingJson = File.ReadAllText(settingsPath);
                    // An empty or null deserialization result is replaced by fresh settings, so
                    // the write below still succeeds.
                    settings = JsonSerializer.Deserialize<AppSettingsModel>(existingJson, new JsonSerializerOptions {PropertyNameCaseInsensitive = true}) ?? new AppSettingsModel();
                }

                settings.Praxis ??= new PracticeSettingsModel();
                settings.Praxis.OpenPdfAfterSaveRezept = enabled;

                string newJson = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                SafeFile.WriteAllText(settingsPath, newJson);

                // Sync with in-memory ViewModel so PatientsView uses the updated value immediately
                var settingsVm = App.Services?.GetService<SettingsViewModel>();
                // Only updated when a SettingsViewModel is registered and its practice is loaded.
                if (settingsVm?.Praxis != null)
                    settingsVm.Praxis.OpenPdfAfterSaveRezept = enabled;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Loads the logo and clamps the saved offsets so the logo stays inside the header canvas;
        /// nothing changes when the path is blank or the file is missing.
        /// </summary>
        private void InitializeLogoProperties()
        {
            if (!string.IsNullOrWhiteSpace(LogoPath) && File.Exists(LogoPath))
            {
                try
                {
                    // Load logo
                    var logoImage = new BitmapImage();
                    logoImage.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the file is not held open
                    // afterwards.
                    logoImage.CacheOption = BitmapCacheOption.OnLoad;
                    logoImage.UriSource = new Uri(LogoPath);
                    logoImage.EndInit();
                    LogoImageSource = logoImage;

                    // Apply saved offsets from settings
                    double scaleMultiplier = Praxis?.LogoScaleRezept > 0 ? Praxis.LogoScaleRezept : 1.0;
                    // A missing or non-positive scale counts as 1.0; a scale of 1.2 gives a width
                    // of 180.
                    LogoWidth = 150 * scaleMultiplier;
                    
                    double rawOffsetX = Praxis?.LogoOffsetRezeptX ?? 0;
                    double rawOffsetY = Praxis?.LogoOffsetRezeptY ?? 0;
                    // NaN and infinite offsets are reset to 0, because Math.Min and Math.Max would
                    // pass NaN through the clamping below.
                    if (double.IsNaN(rawOffsetX) || double.IsInfinity(rawOffsetX)) rawOffsetX = 0;
                    if (double.IsNaN(rawOffsetY) || double.IsInfinity(rawOffsetY)) rawOffsetY = 0;

                    const double CanvasWidth = 269.3;
                    const double CanvasHeight = 60;
                    double currentLogoWidth = LogoWidth;

                    // With a width of 180, maxLeft is 89.3, so an X offset of 120 becomes 89.3 and
                    // a negative one becomes 0; a logo wider than the canvas gets maxLeft 0.
                    double maxLeft = Math.Max(0, CanvasWidth - currentLogoWidth);
                    LogoLeft = Math.Max(0, Math.Min(rawOffsetX, maxLeft));
                    // The top limit is always 50, whatever the logo height; a Y offset of 70
                    // becomes 50.
                    double maxTop = Math.Max(0, CanvasHeight - 10);
                    LogoTop  = Math.Max(0, Math.Min(rawOffsetY, maxTop));
                }
                catch { }
            }
        }

        private void BuildPreviewPages()
        {
            // A null prescription yields one empty page.
            var chunks = Rezept?.SplitIntoA6Pages(295) ?? new List<List<RezeptItem>> { new() };

            int total = Math.Max(1, chunks.Count);
            Pages = new List<RezeptPreviewPageModel>();

            // Each chunk becomes one page; three chunks give pages 1/3, 2/3 and 3/3.
            for (int i = 0; i < chunks.Count; i++)
            {
                Pages.Add(new RezeptPreviewPageModel
                {
                    PageNumber = i + 1,
                    TotalPages = total,
                    Items = chunks[i]
                });
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Returns false only when the user cancels. Yes overwrites the loaded note, and No leaves
        /// it unchanged and stores the JSON in a new note.
        /// </summary>
        private async Task<bool> SaveJsonDraftAsync()
        {
            if (_existingPlan != null)
            {
                var result = AppDialog.Show("Möchtest du die Änderungen überschreiben?\n\n[Ja] = Überschreiben\n[Nein] = Kopie speichern\n[Abbrechen] = Zurück", 
                    "Speichern", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Cancel) return false;
                // Clearing the reference sends the code below into the create branch, so the
                // original note is kept as it was.
                if (result == MessageBoxResult.No) _existingPlan = null;
            }

            // The whole prescription becomes the note content, serialized with default options.
            string json = JsonSerializer.Serialize(Rezept);

            if (_existingPlan == null)
            {
                _existingPlan = new PatientNoteEntity
                {
                    PatientId = _patient.Id,
                    Kategorie = "Rezept",
                    Inhalt = json,
                    CreatedAt = DateTime.Now
                };
                await _db.SavePatientNoteAsync(_existingPlan);
            }
            else
            {
                _existingPlan.Inhalt = json;
                _existingPlan.ModifiedAt = DateTime.Now;
                await _db.SavePatientNoteAsync(_existingPlan);
            }

            return true;
        }

        /// <summary>
        /// Updates or creates patient medications, matched to existing records by preparation name
        /// with case ignored. The existing list is loaded once, so two items with the same new name
        /// each create a record.
        /// </summary>
        private async Task SyncMedicationsAsync()
        {
            if (_patient == null || _db == null || Rezept == null || Rezept.Items == null) return;

            var existingMeds = await _db.GetMedicationsForPatientAsync(_patient.Id);
            
            foreach (var item in Rezept.Items)
            {
                // Items without a preparation name are skipped.
                if (string.IsNullOrWhiteSpace(item.Praeparat)) continue;

                // Called before any field of the item is read.
                item.SyncLegacyAndSchemaFields();
                // A mixture always gets the category "Mischung"; otherwise a blank category
                // becomes "Medikament".
                string kat = item.IsMischung ? "Mischung" : (string.IsNullOrWhiteSpace(item.Kategorie) ? "Medikament" : item.Kategorie);

                var existing = existingMeds.FirstOrDefault(m => m.Praeparat != null && m.Praeparat.Equals(item.Praeparat, StringComparison.OrdinalIgnoreCase));

                if (existing != null)
                {
                    // Dosierung, PZN and Kategorie are overwritten even with empty values. The
                    // fields below only change when the item has a non-blank value; an item Menge
                    // of "" keeps the stored Menge.
                    existing.Dosierung = item.Dosierung ?? "";
                    existing.PZN = item.PZN ?? "";
                    existing.Kategorie = kat;
                    existing.Darreichungsform = string.IsNullOrWhiteSpace(item.Darreichungsform) ? existing.Darreichungsform : item.Darreichungsform;
                    existing.Menge = string.IsNullOrWhiteSpace(item.Menge) ? existing.Menge : item.Menge;
                    existing.Zusammensetzung = string.IsNullOrWhiteSpace(item.Zusammensetzung) ? existing.Zusammensetzung : item.Zusammensetzung;
                    existing.SchemaMo = string.IsNullOrWhiteSpace(item.SchemaMo) ? existing.SchemaMo : item.SchemaMo;
                    existing.SchemaMi = string.IsNullOrWhiteSpace(item.SchemaMi) ? existing.SchemaMi : item.SchemaMi;
                    existing.SchemaAb = string.IsNullOrWhiteSpace(item.SchemaAb) ? existing.SchemaAb : item.SchemaAb;
                    existing.SchemaNa = string.IsNullOrWhiteSpace(item.SchemaNa) ? existing.SchemaNa : item.SchemaNa;
                    existing.Einheit = string.IsNullOrWhiteSpace(item.Einheit) ? existing.Einheit : item.Einheit;
                    existing.Einnahmezeitpunkt = string.IsNullOrWhiteSpace(item.Einnahmezeitpunkt) ? existing.Einnahmezeitpunkt : item.Einnahmezeitpunkt;
                    if (!string.IsNullOrWhiteSpace(item.Link)) existing.Link = item.Link;
                    // A matched medication is reactivated and given the prescription's issue date.
                    existing.VerordnetAm = Rezept.Ausstellungsdatum;
                    existing.IsActive = true;
                    existing.EnsureSchemaParsed();
                    await _db.SaveMedicationAsync(existing);
                }
                else
                {
                    // New records store null item fields as empty strings.
                    var newMed = new PatientMedicationEntity
                    {
                        PatientId = _patient.Id,
                        Praeparat = item.Praeparat,
                        PZN = item.PZN ?? "",
                        Dosierung = item.Dosierung ?? "",
                        Kategorie = kat,
                        Darreichungsform = item.Darreichungsform ?? "",
                        Menge = item.Menge ?? "",
                        Zusammensetzung = item.Zusammensetzung ?? "",
                        SchemaMo = item.SchemaMo ?? "",
                        SchemaMi = item.SchemaMi ?? "",
                        SchemaAb = item.SchemaAb ?? "",
                        SchemaNa = item.SchemaNa ?? "",
                        Einheit = item.Einheit ?? "",
                        Einnahmezeitpunkt = item.Einnahmezeitpunkt ?? "",
                        Link = item.Link ?? "",
                        VerordnetAm = Rezept.Ausstellungsdatum,
                        IsActive = true,
                        Vermerk = ""
                    };
                    newMed.EnsureSchemaParsed();
                    await _db.SaveMedicationAsync(newMed);
                }
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseDialogSafe(false);
        }

        /// <summary>
        /// The sender is disabled and _isSaving is set during the save, and both are reset in
        /// finally. Early returns leave the window open.
        /// </summary>
        private async void BtnSavePdf_Click(object sender, RoutedEventArgs e)
        {
            if (_isSaving) return;
            _isSaving = true;
            if (sender is UIElement el) el.IsEnabled = false;
            try
            {
                // On cancel nothing else is saved, and the window stays open.
                if (!await SaveJsonDraftAsync())
                {
                    return;
                }

                // Medications are synced before the PDF exists, so a later PDF failure leaves the
                // note and the medications already saved.
                await SyncMedicationsAsync();

                // The patients view reloads its medications only when it shows this same patient.
                var ps = App.Services?.GetService<PraxismanagerV2.ViewModels.Pages.PatientsViewModel>();
                if (ps?.SelectedPatient?.Id == _patient.Id)
                {
                    await ps.LoadMedicationsAsync(_patient.Id);
                }

                string patDir = SafeFile.GetWritablePatientDocFolder(_patient.Id);
                // The timestamp goes down to the second, so two saves within one second produce
                // the same file name.
                string pdfPath = Path.Combine(patDir, $"Rezept_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

                if (_pdf != null)
                {
                    try
                    {
                        await _pdf.GenerateRezeptPdfAsync(Rezept, _patient, pdfPath, Praxis);
                    }
                    catch (Exception ex)
                    {
                        // On failure the error is shown and no document note is written.
                        AppDialog.Show($"Das Rezept-PDF konnte nicht gespeichert werden:\n{ex.Message}", "Speicherfehler", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // If the file is not at the planned path, the fallback path from
                    // SafeFile.MapToAppDataFallbackPath is used when a file exists there.
                    if (!File.Exists(pdfPath))
                    {
                        var fallback = SafeFile.MapToAppDataFallbackPath(pdfPath);
                        if (File.Exists(fallback)) pdfPath = fallback;
                    }
                }

                // The note stores only the file name, not the folder.
                var noteEntity = new PatientNoteEntity
                {
                    PatientId = _patient.Id,
                    Kategorie = "Dokument",  // Sicherstellen, dass es bei 'Befunde & Dokumente' angezeigt wird
                    Inhalt = Path.GetFileName(pdfPath),
                    CreatedAt = DateTime.Now
                };
                await _db.SavePatientNoteAsync(noteEntity);

                // --- Cloud Sync: Dokument hochladen (Ultra Only) ---
                if (AppSession.IsUltra)
                {
                    try
                    {
                        // A new CryptoService is used when the container provides none.
                        var crypto = App.Services?.GetService(typeof(PraxismanagerV2.Core.Interfaces.ICryptoService)) as PraxismanagerV2.Core.Interfaces.ICryptoService
                                     ?? new PraxismanagerV2.Services.CryptoService();
                        var encKey = crypto.RetrieveAndUnprotectDbKey();
                        // Without a key the upload is skipped.
                        if (!string.IsNullOrEmpty(encKey))
                        {
                            string documentsFolder = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "PraxismanagerV2", "Dokumente", _patient.Id);
                            if (!Directory.Exists(documentsFolder)) Directory.CreateDirectory(documentsFolder);
                            // The encrypted copy goes to
                            // AppData\PraxismanagerV2\Dokumente\<patient id> with ".aes" added,
                            // and it is uploaded under the plain PDF file name.
                            string encPath = Path.Combine(documentsFolder, Path.GetFileName(pdfPath) + ".aes");
                            await PraxismanagerV2.Helpers.FileSecurityHelper.EncryptFileAsync(pdfPath, encPath, encKey);
                            byte[] encBytes = await File.ReadAllBytesAsync(encPath);
                            await _db.UploadCloudDocumentAsync(_patient.Id, Path.GetFileName(pdfPath), encBytes);
                        }
                    }
                    catch { /* Upload-Fehler blockieren nicht den Lokalen Flow */ }
                }
                SavedAsPdf = true;
                // This is the id of the document note, not of the prescription JSON note.
                SavedNoteId = noteEntity.Id;

                // PDF nach dem Speichern optional direkt im Lesemodus öffnen
                if (ChkOpenPdfAfterSave?.IsChecked == true)
                {
                    try
                    {
                        // UseShellExecute opens the PDF in the program the system links to that
                        // file type.
                        Process.Start(new ProcessStartInfo(pdfPath) { UseShellExecute = true });
                    }
                    catch
                    {
                        // Darstellung ist optional; Datei ist bereits gespeichert.
                    }
                }

                // Reached only after the document note is saved; the finally block still runs
                // afterwards.
                CloseDialogSafe(true);
            }
            finally
            {
                _isSaving = false;
                if (sender is UIElement el2) el2.IsEnabled = true;
            }
        }
    }
}
