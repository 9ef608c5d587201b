/*
 * Code-behind for a window that edits one patient's treatment plan: the constructor builds the
 * paths of five data files in a writable folder and starts InitialisiereDatenAsync without
 * awaiting it. That method loads practice profiles, the libraries, the chains and any given plan
 * from disk, then syncs the medication library, chains and plan settings with the cloud, reloads
 * from disk and picks which plan to show. The _isInitializing flag is shared by all loading paths:
 * while it is true, MarkAsUnsaved ignores collection and text changes, so only user edits set
 * _hasUnsavedChanges. OnClosing reads that flag to prompt before closing and uses _isClosing to
 * let its own queued second Close pass straight through.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using PraxismanagerV2.Core;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Core.Helpers;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using Wpf.Ui.Controls;
using WpfApp = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfCursors = System.Windows.Input.Cursors;
using WpfColor = System.Windows.Media.Color;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.Views.Windows
{
    public partial class PlanBuilderWindow : FluentWindow
    {
        /// <summary>
        /// True only while all four conditions hold: no close has been confirmed, OnClosed has not
        /// run, the window is loaded, and it is still attached to a presentation source.
        /// </summary>
        private bool IsWindowAlive => !_isClosing && !_isWindowClosed && IsLoaded && System.Windows.PresentationSource.FromVisual(this) != null;
        public PracticeSettingsModel SelectedPraxis { get; set; }
        /// <summary>
        /// _patient is dereferenced in the constructor, so a null patient already fails there and
        /// this property is only reached with a patient set.
        /// </summary>
        public string PatientId => _patient.Id;
        /// <summary>
        /// Null when no note is loaded, after the blank-plan action, or after the loaded note is
        /// deleted from the history popup.
        /// </summary>
        public string? ExistingNoteId => _behandlungsNote?.Id;
        public bool WasSaved { get; private set; } = false;

        public event Action PlanSaved;

        private PatientEntity _patient;
        /// <summary>
        /// The note being edited; replaced by a double-click in the history, by the newest history
        /// entry during startup, or cleared to null.
        /// </summary>
        private PatientNoteEntity _behandlungsNote;
        private IDatabaseService _db;
        /// <summary>
        /// Folder from SafeFile.GetWritableSubFolder; the library, chain and settings paths below
        /// are all combined onto it in the constructor.
        /// </summary>
        private string _docFolder;
        private string _medikamenteXml;
        private string _therapieXml;
        private string _hausaufgabenXml;
        private string _planKettenXml;
        private string _planSettingsJson;

        /// <summary>
        /// Set only through MarkAsUnsaved and only while _isInitializing is false; OnClosing asks
        /// to save when it is true, and startup will not replace the plan when it is true.
        /// </summary>
        private bool _hasUnsavedChanges = false;
        /// <summary>
        /// Starts true so the constructor and the first load do not count as edits; each
        /// programmatic load sets it to true again and back to false afterwards.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Set once closing is confirmed; it lets the queued second Close call pass OnClosing
        /// without a prompt and makes IsWindowAlive false.
        /// </summary>
        private bool _isClosing = false;
        private bool _isWindowClosed = false;
        private bool _isOpeningPreview = false;
        private bool _isSharingCompanion = false;
        private string _tempIntro = "";
        private string _tempOutro = "";
        private Point _dragStartPoint;
        private object? _draggedItem = null;
        
        private PlanTemplate? _selectedPlanTemplate;

        private System.Threading.CancellationTokenSource _searchCts = null;
        private List<PatientMedicationEntity> _patientMeds = new();
        private List<RezeptItem> _rawMedikamenteBib = new(); 

        private ICollectionView _medikamenteView = null;
        private ICollectionView _tinkturenView = null;
        private ICollectionView _therapieView = null;
        private ICollectionView _hausaufgabenView = null;

        private RezeptItemWrapper _editingMedWrapper;
        private RezeptItemWrapper _editingMixWrapper;
        private TherapieItem _editingTherapieItem;
        private HausaufgabeItem _editingOrdnungItem;
        private bool _isUpdatingBottomEditor;
        private bool _isLoadingTemplateSelection;

        public ObservableCollection<RezeptItemWrapper> BibliothekMedikamente { get; set; } = new ObservableCollection<RezeptItemWrapper>();
        public ObservableCollection<RezeptItemWrapper> BibliothekTinkturen { get; set; } = new ObservableCollection<RezeptItemWrapper>();
        public ObservableCollection<TherapieItem> BibliothekTherapie { get; set; } = new ObservableCollection<TherapieItem>();
        public ObservableCollection<HausaufgabeItem> BibliothekHausaufgaben { get; set; } = new ObservableCollection<HausaufgabeItem>();
        public ObservableCollection<PlanTemplate> PlanTemplates { get; set; } = new ObservableCollection<PlanTemplate>();
        public ObservableCollection<PlanItem> CurrentTemplateItems { get; set; } = new ObservableCollection<PlanItem>();
        public ObservableCollection<PlanItem> AktuellerPlan { get; set; } = new ObservableCollection<PlanItem>();
        public ObservableCollection<PatientPlanHistoryItem> VerlaufItems { get; set; } = new ObservableCollection<PatientPlanHistoryItem>();

        private string _cachedSearchFilter = string.Empty;

        /// <summary>
        /// XAML markup for a Button ControlTemplate: a white rounded border with a grey outline
        /// whose background darkens on hover and darkens further on press.
        /// </summary>
        private readonly string templateCancel = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border x:Name='bg' Background='White' BorderBrush='#D1D5DB' BorderThickness='1' CornerRadius='22.5'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' Margin='{TemplateBinding Padding}'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bg' Property='Background' Value='#F3F4F6'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='bg' Property='Background' Value='#E5E7EB'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
        /// <summary>
        /// Same rounded shape, but it takes the button's own Background and lowers the opacity to
        /// 0.85 on hover and 0.7 on press instead of changing colour.
        /// </summary>
        private readonly string templateFilled = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border x:Name='bg' Background='{TemplateBinding Background}' BorderThickness='0' CornerRadius='22.5'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' Margin='{TemplateBinding Padding}'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bg' Property='Opacity' Value='0.85'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='bg' Property='Opacity' Value='0.7'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";

        public PlanBuilderWindow(PatientEntity patient, PatientNoteEntity existingPlan, IDatabaseService db, IEnumerable<PatientMedicationEntity> passedMeds = null)
        {
            // Stays true while InitialisiereDatenAsync fills AktuellerPlan and the text boxes, so
            // loading is not counted as an unsaved change.
            _isInitializing = true;
            // Must run before any named control (txtPatientName, lvPlan, the grids) is touched
            // below.
            InitializeComponent();

            _patient = patient;
            _db = db;
            _docFolder = GetSafePraxisFolder();
            _medikamenteXml = Path.Combine(_docFolder, "rezept_bibliothek.xml");
            _therapieXml = Path.Combine(_docFolder, "therapie_bausteine.xml");
            _hausaufgabenXml = Path.Combine(_docFolder, "hausaufgaben_bibliothek.xml");
            _planKettenXml = Path.Combine(_docFolder, "plan_ketten.xml");
            _planSettingsJson = Path.Combine(_docFolder, "plan_settings.json");

            // Trim removes the joining space when one part is empty, e.g. Vorname "" and Nachname
            // "Muster" give "Muster"; if both are empty the result is "" and the window title
            // keeps its default.
            string patName = (_patient.Vorname + " " + _patient.Nachname).Trim();
            if (!string.IsNullOrWhiteSpace(patName))
            {
                this.Title = "Behandlungsplan Builder – " + patName;
            }
            txtPatientName.Text = patName;

            // Subscribed before any data is loaded, so every Add, Remove or Clear on the plan
            // calls MarkAsUnsaved, which does nothing while _isInitializing is true.
            AktuellerPlan.CollectionChanged += (s, e) => MarkAsUnsaved();
            lvPlan.ItemsSource = AktuellerPlan;
            dgVerlauf.ItemsSource = VerlaufItems;
            lbTemplates.ItemsSource = PlanTemplates;
            dgTemplateItems.ItemsSource = CurrentTemplateItems;

            // Restore column widths for library DataGrids
            DataGridColumnWidthPersistence.Attach(dgBibliothekMedikamente, "PlanBuilder_Medikamente");
            DataGridColumnWidthPersistence.Attach(dgBibliothekTinkturen, "PlanBuilder_Tinkturen");
            DataGridColumnWidthPersistence.Attach(dgBibliothekTherapie, "PlanBuilder_Therapie");
            DataGridColumnWidthPersistence.Attach(dgBibliothekHausaufgaben, "PlanBuilder_Hausaufgaben");
            DataGridColumnWidthPersistence.Attach(dgTemplateItems, "PlanBuilder_TemplateItems");

            _behandlungsNote = existingPlan;
            InitialisiereBottomEditorDropdowns();
            // Not awaited, so the constructor returns before the data is in place;
            // InitialisiereDatenAsync catches its own exceptions.
            _ = InitialisiereDatenAsync();
        }

        private static string GetSafePraxisFolder()
        {
            return SafeFile.GetWritableSubFolder();
        }

        /// <summary>
        /// Fills the profile dropdown from the app settings JSON in the roaming AppData folder:
        /// first the "Praxis" object as main profile, then each entry of its ZusatzProfile array.
        /// Any read or parse error is swallowed and keeps whatever profiles were added before it;
        /// an empty result falls back to one "Standard" entry with a default model.
        /// </summary>
        private void LadeProfile()
        {
            string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
            var profiles = new List<PlanProfileDropdownItem>();
            if (File.Exists(settingsPath))
            {
                try {
                    using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
                    var root = doc.RootElement;
                    
                    PracticeSettingsModel mainProfile = null;
                    if (root.TryGetProperty("Praxis", out var mainProp))
                    {
                        // Case-insensitive matching lets the JSON property casing differ from the
                        // model's property names.
                        mainProfile = JsonSerializer.Deserialize<PracticeSettingsModel>(mainProp.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (mainProfile != null)
                        {
                            profiles.Add(new PlanProfileDropdownItem
                            {
                                DisplayName = string.IsNullOrWhiteSpace(mainProfile.PraxisName) ? "Hauptprofil" : $"Hauptprofil ({mainProfile.PraxisName})",
                                PraxisModel = mainProfile
                            });
                        }

                        // From here on mainProfile is non-null, so when "Praxis" deserializes to
                        // null the additional profiles copy values from an empty default model.
                        if (mainProfile == null)
                        {
                            mainProfile = new PracticeSettingsModel();
                        }

                        // ZusatzProfile is read inside the "Praxis" object, not at the root of the
                        // file.
                        if (mainProp.TryGetProperty("ZusatzProfile", out var zusatzArr) && zusatzArr.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var el in zusatzArr.EnumerateArray())
                            {
                                var mod = JsonSerializer.Deserialize<PracticeSettingsModel>(el.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                                if (mod != null)
                                {
                                    string name = "Zusatzprofil";
                                    // A missing property or a JSON null gives "Zusatzprofil"; a
                                    // non-string value makes GetString throw, and the outer catch
                                    // then drops this and all later profiles.
                                    if (el.TryGetProperty("ProfilName", out var nameProp)) name = nameProp.GetString() ?? "Zusatzprofil";
                                    
                                    bool hasOwnData = false;
                                    // Defaults to false when absent; a non-boolean value throws
                                    // and ends the loop through the outer catch.
                                    if (el.TryGetProperty("HasAbweichendeDaten", out var havProp)) hasOwnData = havProp.GetBoolean();
                                    
                                    // Unless the profile sets HasAbweichendeDaten to true, it
                                    // shows the main profile's logo, logo placement and header
                                    // contact details.
                                    if (!hasOwnData && mainProfile != null)
                                    {
                                        mod.LogoPath = mainProfile.LogoPath;
                                        mod.LogoScale = mainProfile.LogoScale;
                                        mod.LogoOffsetX = mainProfile.LogoOffsetX;
                                        mod.LogoOffsetY = mainProfile.LogoOffsetY;
                                        mod.PraxisName = mainProfile.PraxisName;
                                        mod.PraxisZusatz = mainProfile.PraxisZusatz;
                                        mod.Inhaber = mainProfile.Inhaber;
                                        mod.Strasse = mainProfile.Strasse;
                                        mod.PlzOrt = mainProfile.PlzOrt;
                                        mod.Telefon = mainProfile.Telefon;
                                        mod.Email = mainProfile.Email;
                                        mod.Webseite = mainProfile.Webseite;
                                        mod.HideTextInHeader = mainProfile.HideTextInHeader;
                                    }
                                    
                                    // Merge main profile's layout properties for consistency
                                    if (mainProfile != null)
                                    {
                                        // Runs whatever HasAbweichendeDaten says, so PDF colour
                                        // and every font, size and colour from the additional
                                        // profile are overwritten by the main profile's values.
                                        mod.PdfColor = mainProfile.PdfColor;
                                        mod.FontDocumentTitle = mainProfile.FontDocumentTitle; mod.SizeDocumentTitle = mainProfile.SizeDocumentTitle; mod.ColorDocumentTitle = mainProfile.ColorDocumentTitle;
                                        mod.FontSubtitle = mainProfile.FontSubtitle; mod.SizeSubtitle = mainProfile.SizeSubtitle; mod.ColorSubtitle = mainProfile.ColorSubtitle;
                                        mod.FontBodyText = mainProfile.FontBodyText; mod.SizeBodyText = mainProfile.SizeBodyText; mod.ColorBodyText = mainProfile.ColorBodyText;
                                        mod.FontAddress = mainProfile.FontAddress; mod.SizeAddress = mainProfile.SizeAddress; mod.ColorAddress = mainProfile.ColorAddress;
                                        mod.FontCompanyName = mainProfile.FontCompanyName; mod.ColorCompanyName = mainProfile.ColorCompanyName; mod.SizeCompanyName = mainProfile.SizeCompanyName;
                                    }

                                    profiles.Add(new PlanProfileDropdownItem
                                    {
                                        DisplayName = name,
                                        PraxisModel = mod
                                    });
                                }
                            }
                        }
                    }
                } catch { }
            }

            if (!profiles.Any())
            {
                profiles.Add(new PlanProfileDropdownItem { DisplayName = "Standard", PraxisModel = new PracticeSettingsModel() });
            }

            CmbProfile.ItemsSource = profiles;
            // Selection is set before the handler below is attached, so SelectedPraxis must be
            // assigned directly on the next line.
            CmbProfile.SelectedIndex = 0;
            SelectedPraxis = profiles.First().PraxisModel;

            CmbProfile.SelectionChanged += (s, e) => {
                if (CmbProfile.SelectedItem is PlanProfileDropdownItem item) {
                    SelectedPraxis = item.PraxisModel;
                }
            };
        }

        /// <summary>
        /// A missing file, unreadable file, invalid JSON or a JSON null all give a fresh default
        /// PlanSettingsModel.
        /// </summary>
        private PlanSettingsModel LoadPlanSettings()
        {
            if (File.Exists(_planSettingsJson))
            {
                try { return JsonSerializer.Deserialize<PlanSettingsModel>(File.ReadAllText(_planSettingsJson)) ?? new PlanSettingsModel(); }
                catch { }
            }
            return new PlanSettingsModel();
        }

        /// <summary>
        /// Writes the JSON locally first; only when that succeeds and a non-sandbox database exists
        /// is the same text uploaded to the shared "__medlibrary__" store. The upload runs on the
        /// thread pool without being awaited, and its errors are ignored.
        /// </summary>
        private void SavePlanSettings(PlanSettingsModel model)
        {
            try
            {
                string json = JsonSerializer.Serialize(model);
                File.WriteAllText(_planSettingsJson, json);
                if (_db != null && !_db.IsSandboxMode)
                {
                    // The bytes are taken here, before Task.Run, so the upload sends exactly the
                    // text just written to disk.
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
                    _ = System.Threading.Tasks.Task.Run(async () => { try { await _db.UploadCloudDocumentAsync("__medlibrary__", "plan_settings.json", bytes); } catch { } });
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies one rule to plan_ketten.xml and then to plan_settings.json: with no cloud
        /// timestamp, a non-empty local file is uploaded; with no local file, or a cloud timestamp
        /// later than the local last-write time, a non-empty download overwrites the local file.
        /// Example: cloud 10:05 and local 10:00 downloads; equal times do nothing. An exception on
        /// the chains file also skips the settings file.
        /// </summary>
        private async Task SyncPlanKettenAndSettingsWithServerAsync()
        {
            // Sandbox mode and a missing database both skip all cloud traffic.
            if (_db == null || _db.IsSandboxMode) return;
            try
            {
                // Ketten
                var kTs = await _db.GetCloudDocumentTimestampAsync("__medlibrary__", "plan_ketten.xml");
                if (kTs == null)
                {
                    if (File.Exists(_planKettenXml))
                    {
                        var data = await File.ReadAllBytesAsync(_planKettenXml);
                        if (data.Length > 0) await _db.UploadCloudDocumentAsync("__medlibrary__", "plan_ketten.xml", data);
                    }
                }
                else if (!File.Exists(_planKettenXml) || kTs.Value > File.GetLastWriteTime(_planKettenXml))
                {
                    var data = await _db.DownloadCloudDocumentAsync("__medlibrary__", "plan_ketten.xml");
                    if (data != null && data.Length > 0) await File.WriteAllBytesAsync(_planKettenXml, data);
                }

                // Settings
                var sTs = await _db.GetCloudDocumentTimestampAsync("__medlibrary__", "plan_settings.json");
                if (sTs == null)
                {
                    if (File.Exists(_planSettingsJson))
                    {
                        var data = await File.ReadAllBytesAsync(_planSettingsJson);
                        if (data.Length > 0) await _db.UploadCloudDocumentAsync("__medlibrary__", "plan_settings.json", data);
                    }
                }
                else if (!File.Exists(_planSettingsJson) || sTs.Value > File.GetLastWriteTime(_planSettingsJson))
                {
                    var data = await _db.DownloadCloudDocumentAsync("__medlibrary__", "plan_settings.json");
                    if (data != null && data.Length > 0) await File.WriteAllBytesAsync(_planSettingsJson, data);
                }
            }
            catch { }
        }

        /// <summary>
        /// Startup sequence: profiles, premium labels, libraries, chains and a given note are shown
        /// from disk first; then patient medications, the medication library sync and the
        /// chain/settings sync run; then the libraries and chains are read from disk again and the
        /// history decides which plan is shown.
        /// </summary>
        private async Task InitialisiereDatenAsync()
        {
            try
            {
                // Runs first, so SelectedPraxis is set before any plan is loaded.
                LadeProfile();


                // Lock UI based on Premium
                if (IsPremium()) {
                    txtBtnKetten.Text = "Leistungsketten";
                    txtBtnSaveKette.Text = "Als Kette speichern";
                } else {
                    txtBtnKetten.Text = "Ketten (Premium)";
                    txtBtnSaveKette.Text = "Als Kette (Premium)";
                }

                LadeBibliotheken();

                LadePlanKetten();

                if (_behandlungsNote != null)
                {
                    LadeBestehendenPlan();
                }

                // The disk content is shown now, so edits made while the sync calls below are
                // awaited count as unsaved changes.
                _isInitializing = false;

                var meds = await _db.GetMedicationsForPatientAsync(_patient.Id);
                // A null result keeps the empty list set at field initialisation.
                if (meds != null) _patientMeds = meds.ToList();

                // 1. Sync with Medication Library FIRST
                await PraxismanagerV2.Services.MedicationLibraryService.LoadAndSyncWithPatientMedicationsAsync(_db);

                // 2. Sync Kette & Settings (downloads from server if newer)
                await SyncPlanKettenAndSettingsWithServerAsync();

                // 3. Refresh UI from disk AFTER all sync is done (so downloaded changes actually appear)
                _isInitializing = true;
                // The flag is true during this reload, so rebuilding the collections does not
                // count as an edit; a _hasUnsavedChanges already set by the user during the sync
                // stays set.
                LadeBibliotheken();
                LadePlanKetten();
                _isInitializing = false;

                // 4. Verlauf laden
                await LadeVerlaufAsync();

                // Decides which plan to show, and only when the plan is empty and nothing was
                // edited: with no note given, the first history entry, which is the newest because
                // LadeVerlaufAsync sorts descending; with a note given, that note again; with
                // neither a note nor history, LadeBestehendenPlan runs with a null note.
                _isInitializing = true;
                // Wenn kein expliziter Plan übergeben wurde, lade den neuesten aus dem Verlauf (frisch nach Sync)
                if (_behandlungsNote == null && AktuellerPlan.Count == 0 && !_hasUnsavedChanges && VerlaufItems.Count > 0 && VerlaufItems[0].Note != null)
                {
                    _behandlungsNote = VerlaufItems[0].Note;
                    LadeBestehendenPlan();
                }
                else if (_behandlungsNote != null && AktuellerPlan.Count == 0 && !_hasUnsavedChanges)
                {
                    LadeBestehendenPlan();
                }
                else if (_behandlungsNote == null && AktuellerPlan.Count == 0 && !_hasUnsavedChanges)
                {
                    LadeBestehendenPlan();
                }
            }
            catch { }

            // Reset after the try block, so an exception swallowed above does not leave change
            // tracking switched off.
            _isInitializing = false;

            RefreshActiveLibraryView();
        }

        /// <summary>
        /// Keeps notes of the four plan-related categories and sorts them by the later of
        /// ModifiedAt and CreatedAt, newest first. Example: a note created on day 1 and modified on
        /// day 5 sorts ahead of one created on day 3 and never modified. The button then reads e.g.
        /// "Verlauf (3)", or just "Verlauf" when the list is empty.
        /// </summary>
        private async Task LadeVerlaufAsync()
        {
            if (_patient == null || _db == null) return;

            try
            {
                var allNotes = await _db.GetNotesForPatientAsync(_patient.Id);
                var verlaufNotes = allNotes
                    .Where(n => n.Kategorie == "Behandlungsplan" || n.Kategorie == "Therapieplan" || n.Kategorie == "Ordnungstherapie" || n.Kategorie == "Hausaufgabe")
                    .OrderByDescending(n => n.ModifiedAt > n.CreatedAt ? n.ModifiedAt : n.CreatedAt)
                    .ToList();

                // Cleared only after the fetch has returned, so a failed fetch leaves the previous
                // list in place.
                VerlaufItems.Clear();
                foreach (var n in verlaufNotes)
                {
                    VerlaufItems.Add(PatientPlanHistoryItem.CreateFromNote(n));
                }

                if (txtVerlaufBtn != null)
                {
                    txtVerlaufBtn.Text = VerlaufItems.Count > 0 ? $"Verlauf ({VerlaufItems.Count})" : "Verlauf";
                }
            }
            catch { }
        }

        private async void BtnVerlauf_Click(object sender, RoutedEventArgs e)
        {
            // Reloaded on every open, so the popup shows notes saved or deleted since the last
            // load.
            await LadeVerlaufAsync();
            popupVerlauf.IsOpen = true;
        }

        private void DgVerlauf_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgVerlauf.SelectedItem is PatientPlanHistoryItem item && item.Note != null)
            {
                popupVerlauf.IsOpen = false;
                _behandlungsNote = item.Note;
                // Loading the chosen note runs with the flag set, so replacing the plan does not
                // mark it as unsaved.
                _isInitializing = true;
                LadeBestehendenPlan();
                _isInitializing = false;
            }
        }

        private void BtnNewBlankPlanFromVerlauf_Click(object sender, RoutedEventArgs e)
        {
            popupVerlauf.IsOpen = false;
            // With a null note, LadeBestehendenPlan starts an empty plan; the title is reset while
            // the flag is set so the text change is not counted as an edit.
            _behandlungsNote = null;
            _isInitializing = true;
            
            // Set title
            txtTitel.Text = "Behandlungsplan";
            
            LadeBestehendenPlan();
            _isInitializing = false;
        }

        private async void BtnDeleteVerlaufItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.DataContext is PatientPlanHistoryItem histItem && histItem.Note != null)
            {
                // The popup is closed while the confirmation dialog is shown and reopened on every
                // path, including after a failed delete.
                popupVerlauf.IsOpen = false;
                if (AppDialog.Show($"Möchtest du '{histItem.WasDisplay}' vom {histItem.DatumDisplay} wirklich löschen?", "Eintrag löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    try { await _db.DeletePatientNoteAsync(histItem.Note); }
                    catch (Exception ex)
                    {
                        AppDialog.Show($"Der Eintrag konnte nicht gelöscht werden:\n\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                        popupVerlauf.IsOpen = true;
                        return;
                    }
                    // Compared by Id; clearing the note keeps ExistingNoteId from reporting a note
                    // that no longer exists.
                    if (_behandlungsNote != null && _behandlungsNote.Id == histItem.Note.Id)
                    {
                        _behandlungsNote = null;
                    }
                    await LadeVerlaufAsync();
                }
                popupVerlauf.IsOpen = true;
            }
        }

        /// <summary>
        /// SpeicherePlanKetten runs on every close attempt, including the second pass queued below.
        /// </summary>
        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Ketten immer lokal sichern – auch bei ungespeicherten Änderungen und Abbruch.
            SpeicherePlanKetten();
            // The second pass comes from the queued Close call after the user has chosen Yes or
            // No, so it closes without another prompt.
            if (_isClosing) // already confirmed/saved via dialog below
            {
                base.OnClosing(e);
                return;
            }

            if (_hasUnsavedChanges)
            {
                // Cancel must be set before the first await: this method is async void, so WPF
                // reads the event args as soon as execution reaches the await.
                e.Cancel = true;
                var res = AppDialog.Show("Du hast ungespeicherte Änderungen im Behandlungsplan.\nMöchtest du diese speichern, bevor du den Builder verlässt?", "Ungespeicherte Änderungen", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                
                if (res == MessageBoxResult.Yes)
                {
                    await SaveEntwurfInternalAsync();
                    _isClosing = true;
                    // Close cannot be called from inside a Closing handler, so it is queued on the
                    // dispatcher to run once this handler has returned.
                    _ = WpfApp.Current.Dispatcher.InvokeAsync(() => this.Close());
                }
                else if (res == MessageBoxResult.No)
                {
                    // Cancel leaves e.Cancel true and _isClosing false, so the window stays open
                    // and the next close asks again.
                    _isClosing = true;
                    _ = WpfApp.Current.Dispatcher.InvokeAsync(() => this.Close());
                }
            }
            else
            {
                _isClosing = true;
                base.OnClosing(e);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Read by IsWindowAlive, which is false from here on.
            _isWindowClosed = true;
            base.OnClosed(e);
        }

        /// <summary>
        /// Public, so other code can report a change; calls made while a load is running are
        /// ignored.
        /// </summary>
        public void MarkAsUnsaved()
        {
            if (!_isInitializing)
            {
                _hasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// Every text edit counts as a change unless it happens during a load.
        /// </summary>
        private void UI_TextChanged(object sender, TextChangedEventArgs e) => MarkAsUnsaved();
    }
}
