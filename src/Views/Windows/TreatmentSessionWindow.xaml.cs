/*
 * Builds a WPF treatment workspace window for one patient. The constructor checks its required
 * arguments, wires the window and date-picker events, binds the observable collections to their
 * item controls, and applies the first layout mode and left tab. Once the window is loaded, it
 * clamps itself to the screen work area, fills the header from the patient record, awaits
 * LoadAllPatientDataAsync and then shows any active tour step. The fields hold cached record data
 * for client-side filtering, draft-note autosave state behind a one-slot semaphore, and state for
 * mirroring the sheet to a tablet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Controls;
using PraxismanagerV2.Views.Pages;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using DatePicker = System.Windows.Controls.DatePicker;
using UiTextBox = Wpf.Ui.Controls.TextBox;
using WpfUiXmlReader = System.Windows.Markup.XamlReader;
using PraxismanagerV2.ViewModels;
using PraxismanagerV2.ViewModels.Pages;
namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// Akten-Arbeitsplatz mit beidseitig verschiebbarem SplitPane-Trenner.
    /// </summary>
    public partial class TreatmentSessionWindow : FluentWindow
    {
        public const string DraftNoteCategory = "OffeneBehandlung";
        #region Services & Felder

        private readonly IDatabaseService _databaseService;
        /// <summary>
        /// May be null when neither the caller nor the app's service container supplies a dictation
        /// service.
        /// </summary>
        private readonly IOfflineDictationService _dictationService;
        private PatientEntity _patient;
        /// <summary>
        /// Optional; stays null when the caller passes no callback.
        /// </summary>
        private readonly Func<Task>? _onDataChangedCallback;
        public PatientEntity? CurrentPatient => _patient;
        private readonly Action<List<BehandlungPosition>, string>? _onCreateInvoiceRequested;

        // Quick-Switch (Springe zu Fremdakte)
        private List<QuickSwitchPatientItemVm> _quickSwitchAllPatients = new();
        private bool _isSwitchingPatient = false;
        public bool IsClosingFromTourManager { get; set; } = false;

        // ICD Diagnosen-Katalog-Suche
        private readonly IcdSearchViewModel _icdSearch = new IcdSearchViewModel();

        // Windows-API
        private const int SW_RESTORE = 9;
        /// <summary>
        /// Win32 imports; ShowWindow takes the SW_RESTORE command constant declared just above.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

        // Gebühren-Positionen (Live-Abrechnung)
        private readonly ObservableCollection<BehandlungPosition> _servicePositions = new();
        private string _sessionDiagnose = string.Empty;
        private bool _suppressDiagnoseTextChanged = false;
        private string _lastSavedDraftBillingFingerprint = string.Empty;

        // Layout-Mode (0 = Links vollflächig, 1 = Split-Ansicht, 2 = Rechts vollflächig)
        private int _layoutMode = 0;
        /// <summary>
        /// Starts at the same tab that the constructor opens through SwitchLeftTab, so the field
        /// and the UI agree from the start.
        /// </summary>
        private string _activeLeftTab = "Spickzettel";

        // Cached Akten-Daten für clientseitige Filterung
        private List<PatientNoteEntity> _allNotes = new();
        private List<PatientMedicationEntity> _medications = new();
        private List<TodoEntity> _allTodos = new();
        private List<WebAnamneseDto> _anamnesen = new();
        private List<TreatmentAnamneseCatVm> _currentAnamneseCats = new();

        private List<TreatmentDokuItemVm> _allDokuItems = new();
        private List<TreatmentNoteItemVm> _allNoteItems = new();
        private List<TreatmentDocumentItemVm> _allDocumentItems = new();
        private List<TreatmentTimelineEventVm> _timelineEvents = new();
        private List<TreatmentTimelinePhaseVm> _timelinePhases = new();
        private List<TimelineColumnModel> _timelineColumns = new();
        private ObservableCollection<TreatmentTodoItemVm> _openTodos = new();
        private List<TreatmentMedItemVm> _activeMedItems = new();
        private List<BriefingLabItem> _abnormalLabItems = new();
        private CompanionSessionInfo? _begleiterSession;

        private string _lastDokuFullText = string.Empty;

        // Dokumente: Farbfilter-Chips + Filter-Status
        private readonly ObservableCollection<DocumentColorFilterChip> _sessionDocColorChips = new();
        /// <summary>
        /// Holds ALL until another color chip is chosen.
        /// </summary>
        private string _selectedSessionDocColorFilter = "ALL";

        // Inline-Vorschau
        private readonly ObservableCollection<InlineDocPageVm> _inlinePreviewPages = new();
        private CancellationTokenSource? _inlinePreviewCts;
        private TreatmentDocumentItemVm? _currentPreviewDoc;
        private double _inlinePreviewZoom = 1.0;
        private PatientMedicationEntity? _editingMedEntity;
        private RezeptItem? _pickedLibraryMedItem;
        private bool _isSuppressingMedSuggestTextChanged = false;

        // Diktat-Status
        private bool _isDictating;
        private bool _isTranscribing;

        // Tablet-Spiegel
        private TcpListener? _mirrorListener;
        private CancellationTokenSource? _mirrorCts;
        /// <summary>
        /// Marked volatile so that a write on one thread is seen by reads on other threads without
        /// a lock.
        /// </summary>
        private volatile bool _isMirrorSessionClosed = false;
        private int _mirrorPort = 52840;
        private string _mirrorToken = string.Empty;
        private string _selectedLocalIp = "127.0.0.1";
        private long _sheetVersion = 1;
        private long _dataVersion = 1;
        private bool _suppressTextChangedSync = false;
        private DateTime _lastTabletPingUtc = DateTime.MinValue;
        private string _lastTabletUserAgent = string.Empty;
        private string _lastSaveFeedbackBanner = string.Empty;

        /// <summary>
        /// The date string is captured in yyyy-MM-dd form when the window instance is created, not
        /// when it is read.
        /// </summary>
        private volatile string _cachedSheetText = string.Empty;
        private volatile string _cachedTreatmentDate = DateTime.Today.ToString("yyyy-MM-dd");

        private PatientNoteEntity? _openDraftNote = null;
        private string _lastSavedDraftText = string.Empty;
        private string _lastSavedDraftMarkerState = string.Empty;
        private DateTime _lastSavedDraftDate = DateTime.Today;
        private string _lastConvertedText = string.Empty;
        private string _lastConvertedMarkerState = string.Empty;
        private string _lastConvertedBillingFingerprint = string.Empty;
        private bool _initialDraftLoaded = false;
        private bool _isLoadingInitialDraft = false;
        private bool _isClosingAfterDraftSave = false;
        private DispatcherTimer? _autoSaveDraftTimer;
        /// <summary>
        /// Created with an initial and maximum count of one, so only one holder can be inside the
        /// guarded draft-save section at a time.
        /// </summary>
        private readonly SemaphoreSlim _draftSaveLock = new(1, 1);

        private string _sessionMarkerState = string.Empty;
        private readonly List<string> _sessionBodyMapImages = new();
        private readonly bool _isTourDemo = false;
        private UltraTourStep? _activeTourStep;
        private bool _tourRingShown = false;
        private bool _tourBubblePlaced = false;
        private Rect _tourHoleRect = Rect.Empty;

        private bool _isInternalSheetUpdating;
        /// <summary>
        /// Keyed by the Button instance itself, so each button keeps its own stored label.
        /// </summary>
        private readonly Dictionary<Button, string> _originalSnippetButtonLabels = new();
        private bool _isCopiedStateUpdateScheduled;

        #endregion

        #region Initialisierung

        /// <summary>
        /// Throws ArgumentNullException if patient or databaseService is null. Every other argument
        /// is optional.
        /// </summary>
        public TreatmentSessionWindow(
            PatientEntity patient,
            IDatabaseService databaseService,
            IOfflineDictationService? dictationService = null,
            Func<Task>? onDataChangedCallback = null,
            bool isTourDemo = false,
            Action<List<BehandlungPosition>, string>? onCreateInvoiceRequested = null)
        {
            _patient = patient ?? throw new ArgumentNullException(nameof(patient));
            _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
            // Falls back to the application's service container when no dictation service is
            // passed.
            _dictationService = dictationService ?? App.Services?.GetService<IOfflineDictationService>();
            _onDataChangedCallback = onDataChangedCallback;
            _onCreateInvoiceRequested = onCreateInvoiceRequested;
            _isTourDemo = isTourDemo;

            // Must run before any named control is used below, because those fields are only
            // assigned while the XAML is loaded.
            InitializeComponent();
            ConnectLayoutEvents();
            InitializeLiveBillingControls();

            // The tour overlay gets the shared MainViewModel only if the container can resolve
            // one; otherwise its DataContext is left untouched.
            if (App.Services?.GetService(typeof(MainViewModel)) is MainViewModel mainVmSingleton)
            {
                TreatmentTourOverlay.DataContext = mainVmSingleton;
            }

            // Repositions the active tour step on every resize, without animation, so the
            // highlight follows the layout.
            this.SizeChanged += (_, _) =>
            {
                if (_activeTourStep != null) PositionTreatmentTour(_activeTourStep, animate: false);
            };

            // SourceInitialized fires once the window handle exists, before the first display. The
            // Loaded handler clamps a second time.
            this.SourceInitialized += (_, _) => ClampWindowToWorkArea();

            // Datum-Picker auf heute voreinstellen
            TreatmentDatePicker.SelectedDate = DateTime.Today;
            // The handler is attached after the default date is set, so that assignment triggers
            // no save. Later changes schedule an autosave only after the initial draft has loaded
            // and while neither a draft load nor a sync suppression is running.
            TreatmentDatePicker.SelectedDateChanged += (_, _) =>
            {
                if (_initialDraftLoaded && !_isLoadingInitialDraft && !_suppressTextChangedSync)
                    ScheduleAutoSaveDraft();
            };

            // These are observable collections, so later adds and removes appear in the item
            // controls without rebinding.
            SpickzettelTodosItemsControl.ItemsSource = _openTodos;
            SessionDocColorChipsItemsControl.ItemsSource = _sessionDocColorChips;
            InlinePreviewPagesItemsControl.ItemsSource = _inlinePreviewPages;
            RefreshSessionDocColorChips();

            // The Begleiter tab appears only in an Ultra session or in the tour demo.
            bool isUltraOrTour = AppSession.IsUltra || _isTourDemo;
            TabBtnBegleiter.Visibility = isUltraOrTour ? Visibility.Visible : Visibility.Collapsed;
            
            // Mode 0 is the full-width left pane, as the field comment on the layout modes
            // describes.
            ApplyLayoutMode(0);
            SwitchLeftTab("Spickzettel");

            // The header is filled before the data load starts. Any active tour step is shown only
            // after the awaited load has finished.
            this.Loaded += async (_, _) =>
            {
                ClampWindowToWorkArea();
                PopulatePatientHeader();
                await LoadAllPatientDataAsync();
                if (_activeTourStep != null)
                {
                    await ShowTourStepAsync(_activeTourStep);
                }
            };
        }

        /// <summary>
        /// Shrinks the window to 16 px under the work-area size, but never below MinWidth or
        /// MinHeight, and keeps a 4 px margin on every edge. The size is fixed first, so the
        /// position checks use the new size. Example: the work area is 1920 wide from 0, the window
        /// is 2000 wide at Left 100. Width becomes 1904, and the right edge 2004 exceeds 1916, so
        /// Left becomes max(4, 1920 - 1904 - 4) = 12.
        /// </summary>
        private void ClampWindowToWorkArea()
        {
            var wa = SystemParameters.WorkArea;
            if (this.Width > wa.Width - 16) this.Width = Math.Max(MinWidth, wa.Width - 16);
            if (this.Height > wa.Height - 16) this.Height = Math.Max(MinHeight, wa.Height - 16);
            if (this.Top < wa.Top + 4) this.Top = wa.Top + 4;
            if (this.Left < wa.Left + 4) this.Left = wa.Left + 4;
            if (this.Top + this.Height > wa.Bottom - 4)
                this.Top = Math.Max(wa.Top + 4, wa.Bottom - this.Height - 4);
            if (this.Left + this.Width > wa.Right - 4)
                this.Left = Math.Max(wa.Left + 4, wa.Right - this.Width - 4);
        }

        private void PopulatePatientHeader()
        {
            // Takes the first character after trimming, uppercased. A first name of "  anna" gives
            // "A", and a blank name gives an empty part.
            var vn = !string.IsNullOrWhiteSpace(_patient.Vorname) ? _patient.Vorname.Trim()[0].ToString().ToUpperInvariant() : "";
            var nn = !string.IsNullOrWhiteSpace(_patient.Nachname) ? _patient.Nachname.Trim()[0].ToString().ToUpperInvariant() : "";
            var initials = (vn + nn).Trim();
            // If both names are blank, the initials badge shows "P".
            PatientInitialsText.Text = string.IsNullOrEmpty(initials) ? "P" : initials;

            // If title, first name and last name are all blank, the header falls back to
            // DisplayName.
            PatientNameText.Text = $"{_patient.Titel} {_patient.Vorname} {_patient.Nachname}".Trim();
            if (string.IsNullOrWhiteSpace(PatientNameText.Text))
                PatientNameText.Text = _patient.DisplayName;

            // A customer number of zero or below shows as "KN: -".
            PatientKnText.Text = _patient.Kundennummer > 0 ? $"KN: {_patient.Kundennummer}" : "KN: -";
            PatientInsuranceText.Text = _patient.InsuranceTextDisplay;

            var subParts = new List<string>();
            if (_patient.Geburtstag.HasValue)
            {
                var bday = _patient.Geburtstag.Value.Date;
                int age = CalculateAge(bday, DateTime.Today);
                // Shows the birth date with the age in whole years as of today, for example "(23
                // J.)".
                subParts.Add($"* {bday:dd.MM.yyyy} ({age} J.)");
            }
            if (!string.IsNullOrWhiteSpace(_patient.Beruf)) subParts.Add($"💼 {_patient.Beruf.Trim()}");
            if (!string.IsNullOrWhiteSpace(_patient.Hauptbeschwerde)) subParts.Add($"🎯 {_patient.Hauptbeschwerde.Trim()}");
            // Occupation and main complaint are added only if they are not blank. With no parts at
            // all, a fixed caption is shown instead.
            PatientSubInfoText.Text = subParts.Count > 0 ? string.Join("   ·   ", subParts) : "Behandlungs-Arbeitsplatz";

            if (!string.IsNullOrWhiteSpace(_patient.WichtigeInfo))
            {
                // "\r\n" is replaced before "\n", so a Windows line break becomes one space rather
                // than two, and the note fits the single-line badge.
                HeaderCaveText.Text = _patient.WichtigeInfo.Replace("\r\n", " ").Replace("\n", " ").Trim();
                HeaderCaveBadge.Visibility = Visibility.Visible;
            }
            else
            {
                HeaderCaveBadge.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Counts full years by subtracting the years, then takes one off if the birthday has not
        /// yet come in the reference year. Example: with a 24-year gap and the birthday one day
        /// after the reference day, referenceDate.AddYears(-24) falls one day before the birth
        /// date, so the age drops to 23. Because AddYears maps 29 February to 28 February in
        /// non-leap years, someone born on 29 February only reaches the new age on 1 March in those
        /// years.
        /// </summary>
        private static int CalculateAge(DateTime birthDate, DateTime referenceDate)
        {
            var age = referenceDate.Year - birthDate.Year;
            if (birthDate.Date > referenceDate.AddYears(-age)) age--;
            // A birth date after the reference date would give a negative count, so the result is
            // clamped to 0.
            return Math.Max(0, age);
        }
        #endregion
    }
}
