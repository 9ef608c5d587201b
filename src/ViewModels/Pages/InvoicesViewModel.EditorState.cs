/*
 * Holds the editor state of the invoice page: the invoice, template, pass-card, photo, appointment
 * and receipt editors each keep their data in observable fields here. The generated
 * property-change hooks keep SelectedInvoice in step with the VAT and treatment-date toggles. They
 * write practice defaults back into the settings JSON under the roaming application data folder
 * and, when the cloud database is enabled, push the result in the background. The shared
 * _isLoadingDraft flag must be set while a saved invoice is being loaded, so that the hooks skip
 * these write-backs and global defaults are not overwritten. The template hooks copy rows between
 * a template's Items list and editable InvoiceItemEntity collections, storing the previous
 * template's rows before loading the next.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using ClosedXML.Excel;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages
{
    /// <summary>
    /// ViewModel speciaal voor de Rekeningen pagina.
    /// </summary>
    public partial class InvoicesViewModel : ObservableObject
    {
        #region Properties

        /// <summary>
        /// Maps the VAT toggle onto the invoice's exemption text. The text is only rewritten when
        /// the toggle disagrees with what IsTaxableMode reads from the current text, so a toggle
        /// that already matches causes no change notifications.
        /// </summary>
        partial void OnApplyVatChanged(bool value)
        {
            if (SelectedInvoice != null && !_isLoadingDraft)
            {
                var isTaxable = IsTaxableMode(SelectedInvoice.UmsatzsteuerBefreiung);
                if (value != isTaxable)
                {
                    // true becomes "Keine Befreiung" and false becomes the § 19 small-business
                    // text. SelectedTaxMode and SelectedInvoice are then raised so that bindings
                    // re-read the changed exemption.
                    SelectedInvoice.UmsatzsteuerBefreiung = value ? "Keine Befreiung" : "Kleinunternehmer (§ 19 UStG)";
                    OnPropertyChanged(nameof(SelectedTaxMode));
                    OnPropertyChanged(nameof(SelectedInvoice));
                }
            }
            // Runs in every case, including when no invoice is selected or a draft is loading, so
            // the total always reflects the new toggle.
            CalculateTotal();
        }

        /// <summary>
        /// The value is copied onto SelectedInvoice even while a draft loads. Only the settings
        /// write-back below is skipped in that case.
        /// </summary>
        partial void OnHideBehandlungsdatumChanged(bool value)
        {
            // Sync to SelectedInvoice
            if (SelectedInvoice != null)
                SelectedInvoice.HideBehandlungsdatum = value;

            // Do not save settings to file when loading a saved invoice (preserve user's global default)
            if (_isLoadingDraft)
                return;

            // Save to settings (global practice default)
            var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
            // When no settings file exists, nothing is created, and the toggle then only affects
            // the current invoice.
            if (File.Exists(settingsPath))
            {
                try
                {
                    var opts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var jsonSave = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                    var json = File.ReadAllText(settingsPath);
                    var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(json, opts);
                    if (settings?.Praxis != null)
                    {
                        // Writes only when the stored default really differs, which also avoids a
                        // needless cloud push.
                        if (settings.Praxis.DefaultHideBehandlungsdatum != value)
                        {
                            settings.Praxis.DefaultHideBehandlungsdatum = value;
                            var jsonOut = System.Text.Json.JsonSerializer.Serialize(settings, jsonSave);
                            SafeFile.WriteAllText(settingsPath, jsonOut);
                            // Cloud-Backup + Cloud-Sync
                            if (settings.Praxis.UseCloudDatabase)
                            {
                                // The background task captures these locals. It runs after the
                                // handler has returned.
                                var settingsSnapshot = settings;
                                var jsonSnapshot = jsonOut;
                                // Fire-and-forget on the thread pool. The steps run in order:
                                // cloud settings backup (only when a database service exists),
                                // then invoice templates, then practice sync. An exception stops
                                // the remaining steps and is swallowed.
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        if (_databaseService != null)
                                            await _databaseService.UpdateCloudSettingsBackupAsync(jsonSnapshot);
                                        await PraxismanagerV2.Helpers.CatalogShareService.PushUserInvoiceTemplatesAsync(settingsSnapshot.InvoiceTemplates);
                                        await PraxismanagerV2.Helpers.PracticeSyncService.PushAsync(settingsSnapshot);
                                    }
                                    catch { }
                                });
                            }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Same read-modify-write of settings.json as the treatment-date hook, but for the
        /// open-PDF-after-save default. It skips the write while _suppressOpenPdfSettingSave or
        /// _isLoadingDraft is set.
        /// </summary>
        partial void OnOpenPdfAfterSaveInvoiceChanged(bool value)
        {
            // Während einer Settings-Rück-Synchronisation oder beim Laden eines Entwurfs
            // NICHT erneut in settings.json schreiben.
            if (_suppressOpenPdfSettingSave || _isLoadingDraft)
                return;

            // Without an existing settings file, the change stays in memory only. Read, parse and
            // write failures are swallowed by the catch below.
            var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
            if (File.Exists(settingsPath))
            {
                try
                {
                    var opts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var jsonSave = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                    var json = File.ReadAllText(settingsPath);
                    var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(json, opts);
                    // A missing Praxis section or an unchanged value leaves the file untouched.
                    if (settings?.Praxis != null && settings.Praxis.OpenPdfAfterSaveInvoice != value)
                    {
                        settings.Praxis.OpenPdfAfterSaveInvoice = value;
                        var jsonOut = System.Text.Json.JsonSerializer.Serialize(settings, jsonSave);
                        SafeFile.WriteAllText(settingsPath, jsonOut);

                        // Die Settings-View hält ihr eigenes Modell — aktualisier es still, ohne eine
                        // erneute JSON-Schreibvorgang in dieser Richtung auszulösen (Guard oben).
                        var settingsVm = App.Services?.GetService(typeof(SettingsViewModel)) as SettingsViewModel;
                        // The settings view model is resolved from App.Services. If it cannot be
                        // resolved, or has no Praxis model, only the file is updated.
                        if (settingsVm?.Praxis != null)
                            settingsVm.Praxis.OpenPdfAfterSaveInvoice = value;
                    }
                }
                catch { }
            }
        }

        // Neue Tab-Auswahl für Formulare
        [ObservableProperty] private InvoiceType _selectedTab = InvoiceType.Rechnung;

        // Quick-Dropdown Liste
        public ObservableCollection<InvoiceEntity> InvoiceList { get; } = new();

        /// <summary>
        /// Reloads profile data only when an invoice is open and no draft is loading.
        /// UpdateProfileAsync is started without being awaited, so its failures are not observed
        /// here.
        /// </summary>
        partial void OnSelectedProfileChanged(StammdatenProfil? value)
        {
            if (value != null && SelectedInvoice != null && !_isLoadingDraft)
            {
                _ = UpdateProfileAsync(value);
            }
        }

        // Editing Task/Referral
        [ObservableProperty]
        private TodoEntity? _editingTask;

        // Dashboard-Karten: Warteraum & offene Rechnungen
        public ObservableCollection<WartenItem> WaitingPatientsList { get; } = new();
        [ObservableProperty] private WartenItem? _selectedWaitingPatient;
        [ObservableProperty] private int _totalUnpaidCount;

        // Zubruchvermerk: Tag, Zeitpunkt, Behandler, Stornierungsgrund
        [ObservableProperty] private bool _isBrokenAppointment;
        /// <summary>
        /// The broken-appointment date and time are kept as plain strings, defaulting to empty.
        /// </summary>
        [ObservableProperty] private string _brokenDate = "";
        [ObservableProperty] private string _brokenTime = "";
        [ObservableProperty] private string _brokenTreatingPerson = "";
        [ObservableProperty] private string _brokenReason = "";          // Stornierungsgrund

        // Vorlagen-States
        [ObservableProperty] private ObservableCollection<LeistungItem> _templates = new();
        [ObservableProperty] private LeistungItem? _selectedTemplate;
        [ObservableProperty] private string _templateSearchText = "";
        
        // Vorlagen-Übersicht (Accordion)
        [ObservableProperty] private bool _isTemplateOverlayOpen;

        /// <summary>
        /// Order matters here. The old template's rows are stored back first, then the shared
        /// collection is cleared, then the new template's rows are loaded. Reversing the first two
        /// steps would lose the edits made to the old template.
        /// </summary>
        partial void OnSelectedEditTemplateChanged(InvoiceTemplate? oldValue, InvoiceTemplate? newValue)
        {
            if (oldValue != null)
            {
                oldValue.PropertyChanged -= OnSelectedTemplatePropertyChanged;
                // Rebuilds the old template's Items from the edited rows, mapping LeistungText to
                // Name and Einzelpreis to Preis. This replaces the list rather than merging into
                // it.
                oldValue.Items = CurrentTemplateItems.Select(i => new LeistungItem
                {
                    Ziffer = i.Ziffer,
                    Name = i.LeistungText,
                    Menge = i.Menge,
                    Faktor = i.Faktor,
                    Preis = i.Einzelpreis
                }).ToList();
            }

            CurrentTemplateItems.Clear();

            if (newValue != null)
            {
                // Unsubscribing before subscribing keeps exactly one handler attached, even if the
                // same template is selected again.
                newValue.PropertyChanged -= OnSelectedTemplatePropertyChanged;
                newValue.PropertyChanged += OnSelectedTemplatePropertyChanged;

                if (newValue.Items != null)
                {
                foreach (var item in newValue.Items)
                    {
                        // Converts each stored LeistungItem into an editable row, the inverse of
                        // the mapping above.
                        var entity = new InvoiceItemEntity
                        {
                            Ziffer = item.Ziffer,
                            LeistungText = item.Name,
                            Menge = item.Menge,
                            Faktor = item.Faktor,
                            Einzelpreis = item.Preis
                        };
                        // Listeners are attached before the row is added to the collection.
                        AttachTemplateItemListeners(entity);
                        CurrentTemplateItems.Add(entity);
                    }
                }
            }

            // Also runs when newValue is null, giving the total of an empty collection.
            CalculateTemplateTotal();

            if (oldValue != null)
            {
                // Saving only happens when a template was selected before. The first selection
                // from null writes nothing. Unlike the pass-card hook, there is no reload guard
                // here.
                SaveTemplatesToSettings();
            }
        }
        /// <summary>
        /// Display text of the template total, in German number format with " EUR".
        /// </summary>
        [ObservableProperty] private string _templateTotalDisplay = "0,00 EUR";

        /// <summary>
        /// Pass-card counterpart of the template hook, with the same store, clear, load order.
        /// SyncCurrentPassCardTemplateItemsToModel does the write-back for the old template.
        /// </summary>
        partial void OnSelectedEditPassCardTemplateChanged(PassCardTemplate? oldValue, PassCardTemplate? newValue)
        {
            if (oldValue != null)
            {
                oldValue.PropertyChanged -= OnSelectedPassCardTemplatePropertyChanged;
                SyncCurrentPassCardTemplateItemsToModel(oldValue);
            }

            CurrentPassCardTemplateItems.Clear();

            if (newValue != null)
            {
                // The remembered session count is clamped to at least 2: a template with 0 or 1
                // sessions yields 2, and one with 5 yields 5.
                _lastPassCardTemplateSessions = Math.Max(2, newValue.TotalSessions);
                newValue.PropertyChanged -= OnSelectedPassCardTemplatePropertyChanged;
                newValue.PropertyChanged += OnSelectedPassCardTemplatePropertyChanged;

                if (newValue.Items != null)
                {
                    foreach (var item in newValue.Items)
                    {
                        var entity = new InvoiceItemEntity
                        {
                            Ziffer = item.Ziffer,
                            LeistungText = item.Name,
                            Menge = item.Menge,
                            Faktor = item.Faktor,
                            Einzelpreis = item.Preis
                        };
                        AttachPassCardTemplateItemListeners(entity);
                        CurrentPassCardTemplateItems.Add(entity);
                    }
                }
            }

            CalculatePassCardTemplateTotal();

            // Skipped while templates are being reloaded, so that swapping in reloaded template
            // objects does not write settings back.
            if (oldValue != null && !_isReloadingTemplates)
            {
                SavePassCardTemplatesToSettings();
            }
        }

        /// <summary>
        /// Applies a quick-picked pass card to the invoice. Null (a cleared selection) is ignored,
        /// as is any change made while _isApplyingQuickPassCardTemplate is set.
        /// </summary>
        partial void OnSelectedQuickPassCardTemplateChanged(PassCardTemplate? value)
        {
            if (_isApplyingQuickPassCardTemplate || value == null)
                return;

            ApplyPassCardTemplateToInvoice(value);
        }

        // Entschwärzen
        [ObservableProperty] private bool _isPeekingDemographics;

        // Teeth masking toggle (Zahnarzt)
        [ObservableProperty] private bool _hideTeethSelection;
        
        // Profile Dropdown
        public ObservableCollection<StammdatenProfil> Profiles { get; } = new();
        /// <summary>
        /// Collapsed only when teeth hiding is on and IsDentalZahnarzt is also true. In every other
        /// combination the selection stays visible.
        /// </summary>
        public System.Windows.Visibility TeethSelectionVisibility => HideTeethSelection && IsDentalZahnarzt ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        // Choice Extras
        [ObservableProperty] private ObservableCollection<string> _predefinedPaymentMethods = new();
        [ObservableProperty] private ObservableCollection<double> _customDiscountChoices = new();
        /// <summary>
        /// Null means no custom discount is selected from CustomDiscountChoices.
        /// </summary>
        [ObservableProperty] private double? _selectedCustomDiscount;

        public ObservableCollection<string> ReferralRecipients { get; } = new();

        // Edit action confirmations
        [ObservableProperty] private bool _confirmEditPatientBufferAction;
        [ObservableProperty] private string _openEditActionType = "";

        // Quick AppointmentPublish properties
        [ObservableProperty] private DateTime? _selectedAppointmentDate;
        /// <summary>
        /// The time is kept as text, defaulting to "09:00".
        /// </summary>
        [ObservableProperty] private string _selectedAppointmentTime = "09:00";
        [ObservableProperty] private string _appointmentNotes = "";

        #region Patienten-Vorlage
        public LeistungsVorlagenViewModel PatientLeistungen { get; } = new();

        /// <summary>
        /// "Normal" plus four numeric string options, offered as plain strings.
        /// </summary>
        public string[] AusrichtungOptions { get; } = { "Normal", "0", "90", "180", "270" };

        private bool _isInitialized;

        // Modi
        [ObservableProperty] private bool _isEditorMode = true;

        [ObservableProperty] private bool _isTemplateMode;

        private InvoiceTemplate? _preTemplateDraft;

        // Foto/Dokument Editor State
        [ObservableProperty] private bool _isPhotoEditMode;
        [ObservableProperty] private DocumentTemplate? _selectedPhotoTemplate;
        [ObservableProperty] private DocumentTemplate? _editedPhotoTemplate;
        [ObservableProperty] private System.Windows.Media.Imaging.BitmapSource? _photoTemplateImage;
        [ObservableProperty] private double _photoElementWidth;
        [ObservableProperty] private double _photoElementHeight;
        [ObservableProperty] private ObservableCollection<PdfElement> _photoElements = new();
        [ObservableProperty] private PdfElement? _selectedPhotoElement;
        [ObservableProperty] private ObservableCollection<PdfElement> _photoEditSnapshot = new();

        // Termin Editor Mode State
        [ObservableProperty] private bool _isTerminEditMode;
        [ObservableProperty] private ObservableCollection<DocumentTemplate> _terminEditTemplates = new();
        [ObservableProperty] private DocumentTemplate? _selectedTerminTemplate;
        [ObservableProperty] private DocumentTemplate? _editedTerminTemplate;     // die gerade bearbeitete Kopie
        [ObservableProperty] private System.Windows.Media.Imaging.BitmapSource? _terminTemplateImage;
        [ObservableProperty] private ObservableCollection<PdfElement> _terminEditSnapshot = new();
        #endregion
        #region Karteikarten-Vorlagen Editor State

        [ObservableProperty] private bool _isReceiptEditMode;
        [ObservableProperty] private ObservableCollection<DocumentTemplate> _receiptEditTemplates = new();
        [ObservableProperty] private DocumentTemplate? _selectedReceiptTemplate;
        [ObservableProperty] private DocumentTemplate? _editedReceiptTemplate;
        [ObservableProperty] private System.Windows.Media.Imaging.BitmapSource? _receiptTemplateImage;
        [ObservableProperty] private ObservableCollection<PdfElement> _receiptEditSnapshot = new();

        [ObservableProperty] private bool _isAmbulantOpMode;
        [ObservableProperty] private PdfElement? _selectedReceiptElement;
        #endregion

        /// <summary>
        /// Raw total. TotalDisplayString holds its formatted text, starting at "0,00 EUR".
        /// </summary>
        [ObservableProperty] private double _totalAmount;

        // Formatted display value (rounded, German comma, " EUR")
        [ObservableProperty] private string _totalDisplayString = "0,00 EUR";

        /// <summary>
        /// Starts collapsed, so the overlay is hidden until something sets it to Visible.
        /// </summary>
        [ObservableProperty] private System.Windows.Visibility _wammOverlayVisibility = System.Windows.Visibility.Collapsed;

        // Wizard UI state
        [ObservableProperty] private bool _showPatientOverlay;

        [ObservableProperty] private System.Windows.Visibility _autoExtrasVisibility = System.Windows.Visibility.Collapsed;

        // Foto-Import: _importPhotoTargetElement = Ziel, auf das das importierte Bild gesetzt wird
        // (nur beim Drop direkt auf ein ImageElement), sonst null. _suppressImagePropChanged verhindert,
        // dass der ImagePath-PropertyChanged-Handler beim Anwenden erneut anschlägt.
        private PdfElement? _importPhotoTargetElement;
        private bool _suppressImagePropChanged;

        // Caches
        public ObservableCollection<LeistungItem> FilteredLeistungenCache { get; } = new();

        #endregion
    }
}
