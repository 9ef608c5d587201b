/*
 * Holds the state of the patients page as one part of a partial view model: fields for the
 * anamnesis, companion, treatment, notes, documents, lab, timeline and master-data areas, the
 * injected services, and the constructor. Fields marked [ObservableProperty] are turned by the
 * CommunityToolkit source generator into public properties that raise PropertyChanged, and
 * [NotifyPropertyChangedFor] adds change events for the dependent properties it names. Collections
 * exposed as get-only properties keep one instance for the object's whole life, so they are
 * changed with Clear and Add rather than replaced. Field initializers run first, so every
 * collection exists before the constructor body runs. The body stores the five services and then
 * calls the setup helpers in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;

using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel : ObservableObject
{
    /// <summary>
    /// Assigning a new collection through the generated PatientAnamnesen setter raises
    /// PropertyChanged, while adding or removing items raises only the collection's own
    /// CollectionChanged events.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<WebAnamneseDto> _patientAnamnesen = new();
    [ObservableProperty]
    private ObservableCollection<DynamicCategoryItem> _dynamicAnamneseView = new();

    /// <summary>
    /// The initializer calls the static LoadShowStatusQuoPref once per instance. Because it runs
    /// before the constructor body, it cannot rely on the injected services.
    /// </summary>
    [ObservableProperty]
    private bool _showStatusQuoCard = LoadShowStatusQuoPref();

    [ObservableProperty]
    private string _anamneseLimitText = string.Empty;

    /// <summary>
    /// These are only the starting values of the generated properties; assigning AnamneseLockTitle
    /// or AnamneseLockMessage replaces them.
    /// </summary>
    [ObservableProperty]
    private string _anamneseLockTitle = "Premium Addon: Web-Anamnese";

    [ObservableProperty]
    private string _anamneseLockMessage = "Dieses Modul befindet sich in der Entwicklung und ist ein kostenpflichtiges Zusatz-Addon. Schalte es in den Einstellungen unter 'Addons' frei, um Patientenfragebögen direkt online empfangen und hier in der Akte verwalten zu können.";

    // --- Therapie-Begleiter: Akten-Integration & Plan-Historie-Card ---
    [ObservableProperty]
    private string _begleiterPlanTitle = "Kein aktiver Therapie-Begleiter";

    /// <summary>
    /// These placeholder texts stay in place until code assigns the generated Begleiter*Text
    /// properties.
    /// </summary>
    [ObservableProperty]
    private string _begleiterValidityStatusText = "Noch kein Begleiter-Zugang aktiv";

    [ObservableProperty]
    private string _begleiterComplianceText = "–";

    [ObservableProperty]
    private string _begleiterTodayStatusText = "0 / 0 abgehakt";

    [ObservableProperty]
    private string _begleiterLastSyncText = "Noch nicht synchronisiert";

    /// <summary>
    /// The collection is get-only and never reassigned, so any binding to it stays attached;
    /// refreshing it means clearing and refilling it.
    /// </summary>
    public ObservableCollection<CompanionSessionInfo> BegleiterPlanHistory { get; } = new();

    // --- Ablaufdatum-Auswahl beim Ausstellen (PC-Seite) ---
    public ObservableCollection<string> BegleiterExpiryOptions { get; } = new()
    {
        "14 Tage", "30 Tage", "60 Tage", "90 Tage (Standard)", "180 Tage", "Unbegrenzt"
    };

    /// <summary>
    /// The default string is identical to the fourth entry of BegleiterExpiryOptions. If that
    /// option's text is changed, this default must be changed with it, or the two stop matching.
    /// </summary>
    [ObservableProperty]
    private string _selectedBegleiterExpiryOption = "90 Tage (Standard)";

    // --- Erweiterter Begleiter-Plan-Editor (Medikamente + Prozeduren) ---
    public ObservableCollection<string> BegleiterTimeSlotOptions { get; } = new()
    {
        "Morgens", "Mittags", "Abends", "Nachts", "Allgemein"
    };

    /// <summary>
    /// The default equals the first entry of BegleiterTimeSlotOptions, "Morgens".
    /// </summary>
    [ObservableProperty]
    private string _newBegleiterMedTimeSlot = "Morgens";

    [ObservableProperty]
    private string _newBegleiterMedTitle = string.Empty;

    [ObservableProperty]
    private string _newBegleiterMedDose = string.Empty;

    [ObservableProperty]
    private string _newBegleiterMedHint = string.Empty;

    // =============================================================
    // THERAPIE-BEGLEITER 2.1 Eigenschaften
    // =============================================================

    public ObservableCollection<string> BegleiterDiaryCategories { get; } = new();
    /// <summary>
    /// The emoji prefix is part of each preset string itself. Comparing a preset against other text
    /// therefore has to include the emoji.
    /// </summary>
    public ObservableCollection<string> BegleiterCategoryPresets { get; } = new()
    {
        "⚡ Energie & Antrieb",
        "😴 Schlafqualität",
        "🌿 Bauchgefühl / Verdauung",
        "🤕 Kopfschmerzen / Migräne",
        "🌸 Hautbild / Juckreiz",
        "🦴 Gelenk- & Muskelschmerzen",
        "🧘 Innere Ruhe / Stresslevel",
        "💨 Blähungen / Stuhlgang",
        "🌡️ Hitzewallungen",
        "😊 Stimmung & Wohlbefinden"
    };

    [ObservableProperty]
    private string _newBegleiterCategoryText = string.Empty;

    /// <summary>
    /// Setting IsBegleiterAdherenceExpanded also raises PropertyChanged for
    /// BegleiterAdherenceToggleText and IsBegleiterAdherenceTableVisible, so bindings to both
    /// refresh on every toggle. It starts as true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BegleiterAdherenceToggleText), nameof(IsBegleiterAdherenceTableVisible))]
    private bool _isBegleiterAdherenceExpanded = true;
    /// <summary>
    /// Like the other get-only companion collections below, this one keeps a single instance that
    /// bindings hold on to.
    /// </summary>
    public ObservableCollection<CompanionPlanItemDto> BegleiterPlanItems { get; } = new();

    public ObservableCollection<CompanionDayProgressItem> BegleiterDailyProgressDays { get; } = new();
    public ObservableCollection<CompanionMedAdherenceItem> BegleiterMedicationAdherenceList { get; } = new();
    public ObservableCollection<CompanionSymptomTrendItem> BegleiterSymptomTrends { get; } = new();

    /// <summary>
    /// The diary, nutrition, upload and message collections are separate instances, each filled on
    /// its own.
    /// </summary>
    public ObservableCollection<CompanionDiaryEntry> BegleiterDiaryEntries { get; } = new();
    public ObservableCollection<CompanionNutritionEntry> BegleiterNutritionEntries { get; } = new();
    public ObservableCollection<CompanionUploadMeta> BegleiterPendingUploads { get; } = new();
    public ObservableCollection<CompanionMessageEntry> BegleiterMessages { get; } = new();
    /// <summary>
    /// This is a separate instance from BegleiterMessages. Adding to or clearing one leaves the
    /// other unchanged.
    /// </summary>
    public ObservableCollection<CompanionMessageEntry> FilteredBegleiterMessages { get; } = new();

    /// <summary>
    /// These fields carry no [ObservableProperty], so nothing is generated for them. Any property
    /// built on them has to raise its own change events.
    /// </summary>
    private string _begleiterMessageSearchText = string.Empty;

    private string _begleiterReplyText = string.Empty;

    // ── Behandlungs- & Billing-Eigenschaften ──
    private ObservableCollection<BehandlungPosition> _behandlungPositionen = new();
    /// <summary>
    /// The treatment fields are plain backing fields and raise no notifications by themselves.
    /// </summary>
    private string _behandlungNotizen = string.Empty;
    private string _behandlungDiagnose = string.Empty;
    private string _behandlungSuchtext = string.Empty;
    private ObservableCollection<GebuehCode> _gebuehSuchergebnisse = new();
    /// <summary>
    /// A plain List rather than an ObservableCollection, so changes to it raise no collection
    /// events.
    /// </summary>
    private System.Collections.Generic.List<BehandlungPosition> _lastSavedPositionen = new();
    private string _lastSavedDiagnose = string.Empty;

    [ObservableProperty]
    private string _openTreatmentButtonText = "🩺 SplitScreen-Behandlung";

    [ObservableProperty]
    private ObservableCollection<ContractRequestInfo> _patientContractRequests = new();

    [ObservableProperty]
    private bool _isPatientListVisible = true;
    [ObservableProperty]
    private ObservableCollection<TodoEntity> _patientTodos = new();
    [ObservableProperty]
    private string _newPatientTodoText = string.Empty;

    [ObservableProperty]
    private string _openTreatmentTooltip = "Zwischengespeicherte offene Behandlung fortsetzen";

    /// <summary>
    /// Each of the three dashboard fields raises its own Has* property plus
    /// HasAnyDashboardClinicalInfo and IsDashboardClinicalEmpty. This way the combined flags
    /// refresh when any one of them changes; for example, setting only the diagnosis still updates
    /// IsDashboardClinicalEmpty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDashboardMainComplaint), nameof(HasAnyDashboardClinicalInfo), nameof(IsDashboardClinicalEmpty))]
    private string _dashboardMainComplaint = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDashboardSecondaryComplaint), nameof(HasAnyDashboardClinicalInfo), nameof(IsDashboardClinicalEmpty))]
    private string _dashboardSecondaryComplaint = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDashboardLatestDiagnosis), nameof(HasAnyDashboardClinicalInfo), nameof(IsDashboardClinicalEmpty))]
    private string _dashboardLatestDiagnosis = string.Empty;

    /// <summary>
    /// The edit copies have no [NotifyPropertyChangedFor]. Typing into them raises nothing for the
    /// displayed DashboardMainComplaint or for the Has* flags.
    /// </summary>
    [ObservableProperty]
    private string _editDashboardMainComplaint = string.Empty;

    [ObservableProperty]
    private string _editDashboardSecondaryComplaint = string.Empty;

    [ObservableProperty]
    private string _noteTranscriptionMessage = string.Empty;

    [ObservableProperty]
    private ObservableCollection<PatientNoteEntity> _patientDokus = new();

    [ObservableProperty]
    private string _selectedDokuText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _selectedDokuImages = new();
    
    [ObservableProperty]
    private ObservableCollection<DokuNachtragItem> _selectedDokuNachtraege = new();
    
    [ObservableProperty]
    private ObservableCollection<DokuHistoryItem> _dokuHistoryItems = new();

    [ObservableProperty]
    private string _fullscreenImageUrl = string.Empty;

    /// <summary>
    /// This is protected, unlike the surrounding private fields, and is a plain List, so changing
    /// it notifies nothing.
    /// </summary>
    protected System.Collections.Generic.List<string> _currentFullscreenImageList = new();

    [ObservableProperty]
    private ObservableCollection<PatientNoteEntity> _patientNotes = new();

    [ObservableProperty]
    private string _newNoteText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<PatientNoteEntity> _patientHomework = new();

    [ObservableProperty]
    private ObservableCollection<PatientNoteEntity> _patientDocuments = new();

    [ObservableProperty]
    private ObservableCollection<DocumentTemplateItem> _availableTemplates = new();

    [ObservableProperty]
    private string _documentSearchText = string.Empty;

    [ObservableProperty]
    private string _documentRenameText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<DocumentColorFilterChip> _documentColorFilterChips = new();

    /// <summary>
    /// "ALL" is a string value that stands for no color filter, not a color name.
    /// </summary>
    [ObservableProperty]
    private string _selectedDocumentColorFilter = "ALL";

    [ObservableProperty]
    private ObservableCollection<DocumentColorCategoryEditItem> _editableColorCategories = new();

    [ObservableProperty]
    private ObservableCollection<PatientInvoiceDisplayModel> _patientInvoices = new();

    [ObservableProperty]
    private ObservableCollection<InvoiceEntity> _heldInvoices = new();

    [ObservableProperty]
    private ObservableCollection<PassCardModel> _patientPassCards = new();

    [ObservableProperty]
    private ObservableCollection<PatientMedicationEntity> _patientMedications = new();

    [ObservableProperty]
    private ObservableCollection<RezeptItem> _medikamentenBibliothek = new();

    [ObservableProperty]
    private ObservableCollection<RezeptItem> _filteredMedikamentenBibliothek = new();

    private string _searchBibliothekText = string.Empty;

    // --- Bibliothek-Editor Properties ---
    [ObservableProperty]
    private string _editBibPraeparat = string.Empty;

    [ObservableProperty]
    private string _editBibPzn = string.Empty;

    [ObservableProperty]
    private string _editBibDosierung = string.Empty;

    [ObservableProperty]
    private string _editBibMenge = string.Empty;

    [ObservableProperty]
    private string _editBibDarreichungsform = string.Empty;

    [ObservableProperty]
    private string _editBibZusammensetzung = string.Empty;

    [ObservableProperty]
    private ObservableCollection<EmailHistoryModel> _patientEmails = new();

    /// <summary>
    /// The initializer runs once per instance. The ! only suppresses the nullable warning, so an
    /// empty LabTemplateCatalog.Presets leaves this field null.
    /// </summary>
    [ObservableProperty]
    private LabTemplatePreset _selectedLabPreset = LabTemplateCatalog.Presets.FirstOrDefault()!;

    /// <summary>
    /// The literal is the same string as the LabTabAll constant further down. Changing one without
    /// the other makes them differ.
    /// </summary>
    [ObservableProperty]
    private string _selectedLabCategoryTab = "__ALL__";

    [ObservableProperty]
    private ObservableCollection<LabMeasurementColumn> _labColumns = new();

    [ObservableProperty]
    private ObservableCollection<LabParameterRow> _labRows = new();

    [ObservableProperty]
    private string _labTherapistNotes = string.Empty;

    [ObservableProperty]
    private bool _labIncludeNotesInPdf = true;

    [ObservableProperty]
    private bool _labIncludeOptimalRangeInPdf = true;

    /// <summary>
    /// DateTime.Today is read once, when the view model is built. It is not refreshed if the page
    /// stays open past midnight.
    /// </summary>
    [ObservableProperty]
    private DateTime? _newLabMeasurementDate = DateTime.Today;

    [ObservableProperty]
    private string _newLabMeasurementLabel = string.Empty;

    [ObservableProperty]
    private string _newLabCategory = "Allgemein";

    [ObservableProperty]
    private string _newLabParameterName = string.Empty;

    [ObservableProperty]
    private string _newLabUnit = string.Empty;

    [ObservableProperty]
    private string _newLabNormMin = string.Empty;

    [ObservableProperty]
    private string _newLabNormMax = string.Empty;

    [ObservableProperty]
    private string _newLabOptMin = string.Empty;

    [ObservableProperty]
    private string _newLabOptMax = string.Empty;

    [ObservableProperty]
    private ObservableCollection<TimelineEventModel> _patientTimelineEvents = new();

    [ObservableProperty]
    private ObservableCollection<TimelineEventModel> _filteredTimelineEvents = new();

    [ObservableProperty]
    private ObservableCollection<TimelineColumnModel> _timelineColumns = new();

    [ObservableProperty]
    private ObservableCollection<TimelinePhaseModel> _patientTimelinePhases = new();

    [ObservableProperty]
    private string _newTimelineEvent = string.Empty;

    [ObservableProperty]
    private string _newTimelineAge = string.Empty;

    [ObservableProperty]
    private string _newTimelineEndAge = string.Empty;

    [ObservableProperty]
    private string _newTimelineYear = string.Empty;

    [ObservableProperty]
    private string _newTimelineEndYear = string.Empty;

    [ObservableProperty]
    private string _newTimelineComment = string.Empty;

    [ObservableProperty]
    private string _newPhaseName = string.Empty;

    [ObservableProperty]
    private string _newPhaseFromAge = string.Empty;

    [ObservableProperty]
    private string _newPhaseToAge = string.Empty;

    /// <summary>
    /// A plain List of eight label and hex pairs, so adding entries at runtime does not notify
    /// bindings.
    /// </summary>
    public List<TimelinePhaseColorOption> TimelinePhaseColors { get; } = new()
    {
        new() { Label = "Blau", Hex = "#0EA5E9" },
        new() { Label = "Grün", Hex = "#22C55E" },
        new() { Label = "Bernstein", Hex = "#F59E0B" },
        new() { Label = "Lila", Hex = "#8B5CF6" },
        new() { Label = "Rosa", Hex = "#EC4899" },
        new() { Label = "Rot", Hex = "#EF4444" },
        new() { Label = "Petrol", Hex = "#14B8A6" },
        new() { Label = "Grau", Hex = "#64748B" }
    };

    [ObservableProperty]
    private string _timelineSearchText = string.Empty;

    [ObservableProperty]
    private string _timelineClusterBannerText = string.Empty;

    [ObservableProperty]
    private string _newNoteTitle = string.Empty;

    /// <summary>
    /// The default "Notiz" matches the only composer chip created with IsSelected = true. The
    /// string and the chip flag must be kept in sync.
    /// </summary>
    [ObservableProperty]
    private string _newNoteCategory = "Notiz";

    /// <summary>
    /// The default "Alle" matches the only filter chip created with IsSelected = true.
    /// </summary>
    [ObservableProperty]
    private string _selectedNoteFilter = "Alle";

    [ObservableProperty]
    private string _noteSearchText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<PatientNoteDisplayItem> _filteredPatientNotes = new();

    /// <summary>
    /// Each chip's Key equals its Label, and only the first chip starts selected.
    /// </summary>
    public ObservableCollection<NoteCategoryChipItem> NoteComposerCategories { get; } = new()
    {
        new() { Key = "Notiz", Label = "Notiz", Icon = "📝", AccentHex = "#5A8F69", IsSelected = true },
        new() { Key = "Telefonat", Label = "Telefonat", Icon = "📞", AccentHex = "#0284C7" },
        new() { Key = "Beratung", Label = "Beratung", Icon = "💬", AccentHex = "#7C3AED" },
        new() { Key = "Verlauf", Label = "Verlauf", Icon = "📈", AccentHex = "#D97706" },
        new() { Key = "Befund", Label = "Befund", Icon = "🩺", AccentHex = "#DC2626" }
    };

    /// <summary>
    /// These are the same five keys as the composer chips, with "Alle" added first.
    /// </summary>
    public ObservableCollection<NoteCategoryChipItem> NoteFilterChips { get; } = new()
    {
        new() { Key = "Alle", Label = "Alle", Icon = "🗂️", AccentHex = "#475569", IsSelected = true },
        new() { Key = "Notiz", Label = "Notiz", Icon = "📝", AccentHex = "#5A8F69" },
        new() { Key = "Telefonat", Label = "Telefonat", Icon = "📞", AccentHex = "#0284C7" },
        new() { Key = "Beratung", Label = "Beratung", Icon = "💬", AccentHex = "#7C3AED" },
        new() { Key = "Verlauf", Label = "Verlauf", Icon = "📈", AccentHex = "#D97706" },
        new() { Key = "Befund", Label = "Befund", Icon = "🩺", AccentHex = "#DC2626" }
    };

    /// <summary>
    /// readonly fixes only the dictionary reference; entries can still be added. One postal-code
    /// key maps to a list because several (Stadt, Bundesland) pairs can share it. The constructor
    /// calls LoadPlzData after this dictionary already exists.
    /// </summary>
    private readonly Dictionary<string, List<(string Stadt, string Bundesland)>> _plzData = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _selectedPatientAgeString = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _availableOrte = new();

    /// <summary>
    /// These five insurance types are the starting contents. The collection can still be changed or
    /// replaced through the generated property.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _verfuegbareVersicherungsarten = new() { "Privat", "Beihilfe", "PostB (PBeaKK)", "Gesetzlich", "Selbstzahler" };

    /// <summary>
    /// The birthday and snapshot strings are plain fields and start empty.
    /// </summary>
    private string _selectedPatientBirthdayString = string.Empty;
    private string _originalPatientSnapshot = string.Empty;
    private string _originalPatientComparisonSnapshot = string.Empty;

    [ObservableProperty]
    private ObservableCollection<TagItem> _availableTags = new();

    [ObservableProperty]
    private ObservableCollection<TagItem> _patientTags = new();

    [ObservableProperty]
    private ObservableCollection<PatientAppointmentDisplayModel> _upcomingPatientAppointments = new();

    [ObservableProperty]
    private ObservableCollection<PatientAppointmentDisplayModel> _pastPatientAppointments = new();

    /// <summary>
    /// LabTabAll and LabTabAbnormal use double-underscore strings. They are compared as plain
    /// strings, just like the initial SelectedLabCategoryTab value.
    /// </summary>
    private const string LabTabAll = "__ALL__";
    private const string LabTabAbnormal = "__ABNORMAL__";
    private const int DraftsTabIndex = 12;
    private const string NoteLockFooterMarker = "[FESTGESCHRIEBEN §630f BGB]";

    /// <summary>
    /// The five services are readonly and are set only in the constructor.
    /// </summary>
    private readonly IDatabaseService _databaseService;
    private readonly ISnackbarService _snackbarService;
    private readonly INavigationService _navigationService;
    private readonly IPdfGenerationService _pdfService;
    private readonly IOfflineDictationService _dictationService;

    /// <summary>
    /// The state fields from here to the handler field raise no change events. Bindings see changes
    /// only through properties that raise events themselves.
    /// </summary>
    private PatientEntity? _selectedPatient;
    private int _selectedTabIndex;
    private string? _pendingOpenPatientId;
    private string? _patientListFilterMode;
    private bool _isDbBusy;
    private bool _isSuppressingUnsavedPrompt;
    private bool _isSuppressingSearchDebounce;
    private bool _isSuppressingLabSave;
    private bool _isSwitchingBegleiterHistory;
    private bool _contractEventsHooked;
    private bool _tourTemporarilyUnlockedBegleiter;
    private bool _tourTemporarilyUnlockedLabor;
    private bool _hasTourDemoBegleiter;
    private bool _hasTourDemoLabSheet;
    private bool _isBehandlungActive;
    private bool _isDokuCommunicationSubView;
    private int _currentFullscreenImageIndex;
    private string? _fullscreenOverrideText;
    private PatientNoteEntity? _documentToRename;
    private PatientNoteEntity? _currentLabNote;
    private PatientNoteEntity? _currentBegleiterNote;
    private CompanionSessionInfo? _currentBegleiterSession;
    private IcdSearchViewModel? _behandlungDiagnoseSearch;
    /// <summary>
    /// Each of the two search sources is nullable and stays null until code creates one.
    /// </summary>
    private System.Threading.CancellationTokenSource? _searchCts;
    private System.Threading.CancellationTokenSource? _bibSearchCts;
    private System.Collections.Specialized.NotifyCollectionChangedEventHandler? _patientNotesChangedHandler;

    [ObservableProperty]
    private WebAnamneseDto? _selectedAnamnese;

    [ObservableProperty]
    private bool _isAnamneseLimitWarningVisible;

    /// <summary>
    /// Changing HasActiveBegleiter also raises PropertyChanged for HasNoActiveBegleiter, so both
    /// stay in step for bindings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoActiveBegleiter))]
    private bool _hasActiveBegleiter;

    [ObservableProperty]
    private bool _isViewingArchivedBegleiterPlan;

    /// <summary>
    /// Dependency injection supplies all five services.
    /// </summary>
    public PatientsViewModel(IDatabaseService databaseService, ISnackbarService snackbarService, INavigationService navigationService, IPdfGenerationService pdfService, IOfflineDictationService dictationService)
    {
        // The services are assigned before any setup helper is called, so each helper that follows
        // sees them already set.
        _databaseService = databaseService;
        _snackbarService = snackbarService;
        _navigationService = navigationService;
        _pdfService = pdfService;
        _dictationService = dictationService;

        // The setup runs in order: settings, document color categories, postal-code data, the
        // held-invoice handler, and finally the notes hook.
        LoadSettingsData();
        RefreshDocumentColorCategories();
        LoadPlzData();
        // The handler is attached to the HeldInvoices instance that exists at this moment. Every
        // add, remove or clear on it calls UpdateHeldInvoicesBadgeState. Assigning a different
        // collection through the HeldInvoices setter does not move this handler over to the new
        // instance.
        HeldInvoices.CollectionChanged += (_, _) => UpdateHeldInvoicesBadgeState();
        HookPatientNotesCollection();
    }
}
