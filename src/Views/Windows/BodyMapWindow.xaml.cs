/*
 * Implements a dialog for placing numbered markers on body images, grouped into views per gender
 * group and, where image files exist, into layers. Saved marker state arrives as JSON in the
 * constructor and is loaded into a dictionary of marker lists keyed by view storage key. The view
 * list is rebuilt whenever the gender choice changes. Selecting a view points CurrentMarkers at
 * that view's list, loads its background image and layer toolbar, and redraws the pins on a
 * canvas. Mouse, wheel and touch handlers share zoom and pan state held in two transforms, and
 * positions are stored as fractions of the rendered image. Saving serializes the populated views
 * back to JSON, builds a numbered text legend and renders each populated view, per used layer, to
 * PNG files in the temp folder before closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Path = System.IO.Path;

namespace PraxismanagerV2.Views.Windows
{
    public partial class BodyMapWindow : Wpf.Ui.Controls.FluentWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Patient data passed to the constructor. The gender text drives the initial gender
        /// filter, and together with the name it fills the header badge. The reference date
        /// supplies the date part of exported file names, and today's date is used when it is null.
        /// </summary>
        private readonly string? _patientGender;
        private readonly string? _patientName;
        private readonly DateTime? _referenceDate;

        /// <summary>
        /// Options for the gender combo box. Their keys are the three values
        /// ResolveInitialGenderKey can return and RebuildViewsForGender understands, and "both"
        /// shows every current view.
        /// </summary>
        private static readonly IReadOnlyList<BodyMapGenderOption> GenderCatalog = new List<BodyMapGenderOption>
        {
            new BodyMapGenderOption { Key = "female", ShortName = "Weiblich", Emoji = "👩" },
            new BodyMapGenderOption { Key = "male", ShortName = "Männlich", Emoji = "👨" },
            new BodyMapGenderOption { Key = "both", ShortName = "Beide Geschlechter (Alle)", Emoji = "👥" }
        };

        /// <summary>
        /// Set while the constructor fills the combo box, so that its SelectionChanged handler does
        /// not rebuild the view list before the constructor rebuilds it itself.
        /// </summary>
        private bool _suppressGenderSelectionChanged;
        /// <summary>
        /// The view currently shown. Its storage key, gender group and view code feed every layer
        /// lookup, and it stays null until the first list selection.
        /// </summary>
        private BodyMapViewItem? _currentViewItem;
        /// <summary>
        /// Ghost-skeleton preference for views that have no entry in _viewLayerStates yet. Toggling
        /// the ghost on any view updates it.
        /// </summary>
        private bool _preferredGhost = false;

        /// <summary>
        /// Current views. Layer images for each entry are looked up as
        /// BodyMaps/{GenderGroup}/{layer}/{ViewCode}.png, so the surface layer path equals
        /// ResourceRelativePath, and the fallback image is used when a layer file cannot be loaded.
        /// StorageKey is the key under which markers are kept and serialized.
        /// </summary>
        private static readonly IReadOnlyList<BodyMapViewItem> AllViewCatalog = new List<BodyMapViewItem>
        {
            // --- WEIBLICH ---
            new BodyMapViewItem
            {
                // The storage key joins the gender group and the view code with a colon, and
                // BuildSafeExportKey turns that colon into an underscore for file names.
                StorageKey = "female:anterior",
                ViewCode = "anterior",
                GenderGroup = "female",
                Title = "Vorne (Frontalansicht) ♀",
                OverlayLabel = "Weiblich · Vorne (Frontalansicht)",
                LegendTitle = "Vorne ♀",
                ResourceRelativePath = "BodyMaps/female/surface/anterior.png",
                FallbackResourceRelativePath = "BodyMaps/female/body_front_back.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "female:posterior",
                ViewCode = "posterior",
                GenderGroup = "female",
                Title = "Hinten (Dorsalansicht) ♀",
                OverlayLabel = "Weiblich · Hinten (Dorsalansicht)",
                LegendTitle = "Hinten ♀",
                ResourceRelativePath = "BodyMaps/female/surface/posterior.png",
                FallbackResourceRelativePath = "BodyMaps/female/body_front_back.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "female:side",
                ViewCode = "side",
                GenderGroup = "female",
                Title = "Seite (Links & Rechts) ♀",
                OverlayLabel = "Weiblich · Seite (Links & Rechts)",
                LegendTitle = "Seite (L/R) ♀",
                ResourceRelativePath = "BodyMaps/female/surface/side.png",
                FallbackResourceRelativePath = "BodyMaps/female/body_side.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "female:pelvis",
                ViewCode = "pelvis",
                GenderGroup = "female",
                Title = "Becken & Intimbereich ♀",
                OverlayLabel = "Weiblich · Becken & Intimbereich",
                LegendTitle = "Becken ♀",
                ResourceRelativePath = "BodyMaps/female/surface/pelvis.png",
                FallbackResourceRelativePath = "BodyMaps/female/genital_female.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "female:head_front",
                ViewCode = "head_front",
                GenderGroup = "female",
                Title = "Kopf & Hals (Vorne) ♀",
                OverlayLabel = "Weiblich · Kopf & Hals (Vorne)",
                LegendTitle = "Kopf Vorne ♀",
                ResourceRelativePath = "BodyMaps/female/surface/head_front.png",
                FallbackResourceRelativePath = "BodyMaps/female/head_front.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "female:head_profile",
                ViewCode = "head_profile",
                GenderGroup = "female",
                Title = "Kopf & Kiefer (Profil L & R) ♀",
                OverlayLabel = "Weiblich · Kopf & Kiefer (Profil Links & Rechts)",
                LegendTitle = "Kopf Profil (L/R) ♀",
                ResourceRelativePath = "BodyMaps/female/surface/head_profile.png",
                FallbackResourceRelativePath = "BodyMaps/female/head_side_front.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "female:head_back",
                ViewCode = "head_back",
                GenderGroup = "female",
                Title = "Hinterkopf & Nacken ♀",
                OverlayLabel = "Weiblich · Hinterkopf & Nacken",
                LegendTitle = "Hinterkopf & Nacken ♀",
                ResourceRelativePath = "BodyMaps/female/surface/head_back.png",
                FallbackResourceRelativePath = "BodyMaps/female/head_side_back.png"
            },

            // --- MÄNNLICH ---
            new BodyMapViewItem
            {
                StorageKey = "male:anterior",
                ViewCode = "anterior",
                GenderGroup = "male",
                Title = "Vorne (Frontalansicht) ♂",
                OverlayLabel = "Männlich · Vorne (Frontalansicht)",
                LegendTitle = "Vorne ♂",
                ResourceRelativePath = "BodyMaps/male/surface/anterior.png",
                FallbackResourceRelativePath = "BodyMaps/male/body_front_back.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "male:posterior",
                ViewCode = "posterior",
                GenderGroup = "male",
                Title = "Hinten (Dorsalansicht) ♂",
                OverlayLabel = "Männlich · Hinten (Dorsalansicht)",
                LegendTitle = "Hinten ♂",
                ResourceRelativePath = "BodyMaps/male/surface/posterior.png",
                FallbackResourceRelativePath = "BodyMaps/male/body_front_back.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "male:side",
                ViewCode = "side",
                GenderGroup = "male",
                Title = "Seite (Links & Rechts) ♂",
                OverlayLabel = "Männlich · Seite (Links & Rechts)",
                LegendTitle = "Seite (L/R) ♂",
                ResourceRelativePath = "BodyMaps/male/surface/side.png",
                FallbackResourceRelativePath = "BodyMaps/male/body_side.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "male:pelvis",
                ViewCode = "pelvis",
                GenderGroup = "male",
                Title = "Becken & Intimbereich ♂",
                OverlayLabel = "Männlich · Becken & Intimbereich",
                LegendTitle = "Becken ♂",
                ResourceRelativePath = "BodyMaps/male/surface/pelvis.png",
                FallbackResourceRelativePath = "BodyMaps/male/genital_male.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "male:head_front",
                ViewCode = "head_front",
                GenderGroup = "male",
                Title = "Kopf & Hals (Vorne) ♂",
                OverlayLabel = "Männlich · Kopf & Hals (Vorne)",
                LegendTitle = "Kopf Vorne ♂",
                ResourceRelativePath = "BodyMaps/male/surface/head_front.png",
                FallbackResourceRelativePath = "BodyMaps/male/head_front.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "male:head_profile",
                ViewCode = "head_profile",
                GenderGroup = "male",
                Title = "Kopf & Kiefer (Profil L & R) ♂",
                OverlayLabel = "Männlich · Kopf & Kiefer (Profil Links & Rechts)",
                LegendTitle = "Kopf Profil (L/R) ♂",
                ResourceRelativePath = "BodyMaps/male/surface/head_profile.png",
                FallbackResourceRelativePath = "BodyMaps/male/head_side_front.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "male:head_back",
                ViewCode = "head_back",
                GenderGroup = "male",
                Title = "Hinterkopf & Nacken ♂",
                OverlayLabel = "Männlich · Hinterkopf & Nacken",
                LegendTitle = "Hinterkopf & Nacken ♂",
                ResourceRelativePath = "BodyMaps/male/surface/head_back.png",
                FallbackResourceRelativePath = "BodyMaps/male/head_side_back.png"
            },

            // --- GESCHLECHTSÜBERGREIFEND (SHARED) ---
            new BodyMapViewItem
            {
                StorageKey = "shared:hands",
                ViewCode = "hands",
                GenderGroup = "shared",
                Title = "Hände (Dorsal, Palmar & Profil)",
                OverlayLabel = "Hände · Dorsal, Palmar & Seitenprofil (L & R)",
                LegendTitle = "Hände",
                ResourceRelativePath = "BodyMaps/shared/surface/hands.png",
                FallbackResourceRelativePath = "hands.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "shared:feet",
                ViewCode = "feet",
                GenderGroup = "shared",
                Title = "Füße (Dorsal, Plantar, Lateral & Medial)",
                OverlayLabel = "Füße · Dorsal, Plantar, Außen- & Innenansicht",
                LegendTitle = "Füße",
                ResourceRelativePath = "BodyMaps/shared/surface/feet.png",
                FallbackResourceRelativePath = "feet.png"
            },
            new BodyMapViewItem
            {
                StorageKey = "shared:ears",
                ViewCode = "ears",
                GenderGroup = "shared",
                Title = "Ohren (Außen-, Rückseite & Innenohr L/R)",
                OverlayLabel = "Ohren · Außen- & Rückseite sowie Innenohr (L & R)",
                LegendTitle = "Ohren",
                ResourceRelativePath = "BodyMaps/shared/surface/ears.png",
                FallbackResourceRelativePath = "ears.png"
            }
        };

        /// <summary>
        /// Views from older marker states. Entries flagged IsLegacy and entries without a ViewCode
        /// appear in the list only when markers are stored under their key. Entries without a
        /// ViewCode never get layers, because HasLayerResource rejects an empty view code. Their
        /// storage keys are display titles, matched exactly against the keys in loaded JSON.
        /// </summary>
        private static readonly IReadOnlyList<BodyMapViewItem> LegacyViewsCatalog = new List<BodyMapViewItem>
        {
            new BodyMapViewItem { StorageKey = "female:side_left", ViewCode = "side_left", GenderGroup = "female", Title = "Seite Links (Lateral) ♀ [Alt]", OverlayLabel = "Weiblich · Seite Links (Lateral)", LegendTitle = "Seite Links ♀", ResourceRelativePath = "BodyMaps/female/surface/side_left.png", FallbackResourceRelativePath = "BodyMaps/female/body_side.png", IsLegacy = true },
            new BodyMapViewItem { StorageKey = "female:side_right", ViewCode = "side_right", GenderGroup = "female", Title = "Seite Rechts (Lateral) ♀ [Alt]", OverlayLabel = "Weiblich · Seite Rechts (Lateral)", LegendTitle = "Seite Rechts ♀", ResourceRelativePath = "BodyMaps/female/surface/side_right.png", FallbackResourceRelativePath = "BodyMaps/female/body_side.png", IsLegacy = true },
            new BodyMapViewItem { StorageKey = "male:side_left", ViewCode = "side_left", GenderGroup = "male", Title = "Seite Links (Lateral) ♂ [Alt]", OverlayLabel = "Männlich · Seite Links (Lateral)", LegendTitle = "Seite Links ♂", ResourceRelativePath = "BodyMaps/male/surface/side_left.png", FallbackResourceRelativePath = "BodyMaps/male/body_side.png", IsLegacy = true },
            new BodyMapViewItem { StorageKey = "male:side_right", ViewCode = "side_right", GenderGroup = "male", Title = "Seite Rechts (Lateral) ♂ [Alt]", OverlayLabel = "Männlich · Seite Rechts (Lateral)", LegendTitle = "Seite Rechts ♂", ResourceRelativePath = "BodyMaps/male/surface/side_right.png", FallbackResourceRelativePath = "BodyMaps/male/body_side.png", IsLegacy = true },

            new BodyMapViewItem { StorageKey = "Ganzkörper (Vorne & Hinten)", GenderGroup = "female", Title = "Ganzkörper (Vorne & Hinten) ♀", OverlayLabel = "Weiblich · Ganzkörper (Vorne & Hinten)", LegendTitle = "Ganzkörper ♀", ResourceRelativePath = "BodyMaps/female/body_front_back.png", FallbackResourceRelativePath = "body_front_back.png" },
            new BodyMapViewItem { StorageKey = "Torso / Rumpf", GenderGroup = "female", Title = "Ganzkörper Seite / Rumpf ♀", OverlayLabel = "Weiblich · Seite / Rumpf", LegendTitle = "Seite / Rumpf ♀", ResourceRelativePath = "BodyMaps/female/body_side.png", FallbackResourceRelativePath = "body_side.png" },
            new BodyMapViewItem { StorageKey = "Becken & Geschlechtsteile (♀)", GenderGroup = "female", Title = "Becken & Geschlechtsteile ♀", OverlayLabel = "Weiblich · Becken & Geschlechtsteile", LegendTitle = "Becken / Geschlechtsteile ♀", ResourceRelativePath = "BodyMaps/female/genital_female.png", FallbackResourceRelativePath = "BodyMaps/female/body_front_back.png" },
            new BodyMapViewItem { StorageKey = "Kopf & Gesicht", GenderGroup = "female", Title = "Kopf & Gesicht ♀", OverlayLabel = "Weiblich · Kopf & Gesicht", LegendTitle = "Kopf & Gesicht ♀", ResourceRelativePath = "BodyMaps/female/head_front.png", FallbackResourceRelativePath = "head_front.png" },
            new BodyMapViewItem { StorageKey = "Kopf Seite Vorne", GenderGroup = "female", Title = "Kopf (Schrägprofil) ♀", OverlayLabel = "Weiblich · Kopf (Schrägprofil)", LegendTitle = "Kopf (Schrägprofil) ♀", ResourceRelativePath = "BodyMaps/female/head_side_front.png", FallbackResourceRelativePath = "head_side_front.png" },
            new BodyMapViewItem { StorageKey = "Kopf Seite Hinten", GenderGroup = "female", Title = "Kopf & Nacken (Hinten) ♀", OverlayLabel = "Weiblich · Kopf & Nacken (Hinten)", LegendTitle = "Kopf & Nacken ♀", ResourceRelativePath = "BodyMaps/female/head_side_back.png", FallbackResourceRelativePath = "head_side_back.png" },

            new BodyMapViewItem { StorageKey = "Ganzkörper (Vorne & Hinten) ♂", GenderGroup = "male", Title = "Ganzkörper (Vorne & Hinten) ♂", OverlayLabel = "Männlich · Ganzkörper (Vorne & Hinten)", LegendTitle = "Ganzkörper ♂", ResourceRelativePath = "BodyMaps/male/body_front_back.png", FallbackResourceRelativePath = "body_front_back.png" },
            new BodyMapViewItem { StorageKey = "Torso / Rumpf ♂", GenderGroup = "male", Title = "Ganzkörper Seite / Rumpf ♂", OverlayLabel = "Männlich · Seite / Rumpf", LegendTitle = "Seite / Rumpf ♂", ResourceRelativePath = "BodyMaps/male/body_side.png", FallbackResourceRelativePath = "body_side.png" },
            new BodyMapViewItem { StorageKey = "Becken & Geschlechtsteile (♂)", GenderGroup = "male", Title = "Becken & Geschlechtsteile ♂", OverlayLabel = "Männlich · Becken & Geschlechtsteile", LegendTitle = "Becken / Geschlechtsteile ♂", ResourceRelativePath = "BodyMaps/male/genital_male.png", FallbackResourceRelativePath = "BodyMaps/male/body_front_back.png" },
            new BodyMapViewItem { StorageKey = "Kopf & Gesicht ♂", GenderGroup = "male", Title = "Kopf & Gesicht ♂", OverlayLabel = "Männlich · Kopf & Gesicht", LegendTitle = "Kopf & Gesicht ♂", ResourceRelativePath = "BodyMaps/male/head_front.png", FallbackResourceRelativePath = "head_front.png" },
            new BodyMapViewItem { StorageKey = "Kopf Seite Vorne ♂", GenderGroup = "male", Title = "Kopf (Schrägprofil) ♂", OverlayLabel = "Männlich · Kopf (Schrägprofil)", LegendTitle = "Kopf (Schrägprofil) ♂", ResourceRelativePath = "BodyMaps/male/head_side_front.png", FallbackResourceRelativePath = "head_side_front.png" },
            new BodyMapViewItem { StorageKey = "Kopf Seite Hinten ♂", GenderGroup = "male", Title = "Kopf & Nacken (Hinten) ♂", OverlayLabel = "Männlich · Kopf & Nacken (Hinten)", LegendTitle = "Kopf & Nacken ♂", ResourceRelativePath = "BodyMaps/male/head_side_back.png", FallbackResourceRelativePath = "head_side_back.png" },

            new BodyMapViewItem { StorageKey = "Arme & Hände", GenderGroup = "shared", Title = "Arme & Hände", OverlayLabel = "Arme & Hände", LegendTitle = "Arme & Hände", ResourceRelativePath = "hands.png" },
            new BodyMapViewItem { StorageKey = "Beine & Füße", GenderGroup = "shared", Title = "Beine & Füße", OverlayLabel = "Beine & Füße", LegendTitle = "Beine & Füße", ResourceRelativePath = "feet.png" },
            new BodyMapViewItem { StorageKey = "Ohren", GenderGroup = "shared", Title = "Ohren (Ohrakupunktur)", OverlayLabel = "Ohren (Ohrakupunktur)", LegendTitle = "Ohren", ResourceRelativePath = "ears.png" }
        };

        /// <summary>
        /// Layer keys in display order. This order sets the order of the layer buttons, and it
        /// decides which layer a view falls back to when the stored or preferred layer has no
        /// image: the first one found.
        /// </summary>
        private static readonly (string Key, string Label)[] LayerOrder =
        {
            ("surface", "Äußerlich"),
            ("muscular", "Muskulär"),
            ("skeletal", "Skelett"),
            ("organs", "Organe")
        };

        /// <summary>
        /// Maps a layer key to its short label for the legend, ignoring case and surrounding
        /// spaces. Null, empty or unknown keys give an empty string, which makes BtnSave_Click
        /// leave the layer out of the legend line.
        /// </summary>
        internal static string GetLayerShortLabel(string layerKey)
        {
            return (layerKey ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "surface" => "Äußerlich",
                "muscular" => "Muskulär",
                "skeletal" => "Skelett",
                "organs" => "Organe",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Marker lists keyed by view storage key. CurrentMarkers normally refers to one of these
        /// same list instances, so adding to CurrentMarkers adds to the stored state. Only the
        /// multi-layer export in BtnSave_Click assigns a filtered copy instead.
        /// </summary>
        private readonly Dictionary<string, ObservableCollection<BodyMarker>> _markers = new();
        /// <summary>
        /// Layer and ghost choice remembered per storage key. It is seeded from loaded markers and
        /// updated when a multi-layer view is shown or its buttons are used.
        /// </summary>
        private readonly Dictionary<string, (string LayerKey, bool GhostEnabled)> _viewLayerStates = new();
        /// <summary>
        /// Storage key of the shown view. BtnClear_Click clears the list stored under this key.
        /// </summary>
        private string _currentCategory = "female:anterior";

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<BodyMarker> CurrentMarkers
        {
            get => _currentMarkers;
            // The setter raises PropertyChanged on every assignment, even when the same list is
            // assigned again. RecalculateNumbers relies on this to make bindings re-read the
            // markers.
            set
            {
                _currentMarkers = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentMarkers)));
            }
        }

        private ObservableCollection<BodyMarker> _currentMarkers = null!;
        /// <summary>
        /// Layer used for views without saved layer state. BtnSelectLayer_Click updates it, so
        /// switching views tends to keep the same layer.
        /// </summary>
        private string _preferredLayer = "surface";
        /// <summary>
        /// Hex color given to new markers. It must equal a pin-color button's Tag for that button
        /// to be highlighted.
        /// </summary>
        private string _selectedPinColor = "#EF4444";

        /// <summary>
        /// Copies of catalog entries shown in the view list, with MarkerCount kept current by
        /// RefreshCounts.
        /// </summary>
        public ObservableCollection<BodyMapViewItem> AvailableViews { get; } = new();
        /// <summary>
        /// Outputs read after the dialog closes: the full paths of exported PNG files, the marker
        /// state JSON (empty when no view has markers) and the legend text. Only BtnSave_Click sets
        /// them.
        /// </summary>
        public List<string> GeneratedImages { get; private set; } = new();
        public string ResultMarkerStateJson { get; private set; } = string.Empty;
        public string ResultLegendText { get; private set; } = string.Empty;

        /// <summary>
        /// Current scale, kept between MinZoom and MaxZoom by ApplyZoomAtPoint. Several checks
        /// treat the view as unzoomed when the scale is within a small tolerance of MinZoom.
        /// </summary>
        private double _currentZoom = 1.0;
        private const double MinZoom = 1.0;
        private const double MaxZoom = 2.0;
        /// <summary>
        /// Distance in device-independent pixels that a press must travel before it counts as a pan
        /// rather than a click. Touch also uses it as a threshold for cumulative translation.
        /// </summary>
        private const double PanDragThresholdPx = 5d;
        /// <summary>
        /// Mouse pan state: whether a press started on the zoomed canvas, whether it has become a
        /// drag, and where the pointer and the translation were at the start.
        /// </summary>
        private bool _isPointerDownOnCanvas;
        private bool _isDraggingPan;
        private Point _pointerDownInDrawingGrid;
        private double _panStartTranslateX;
        private double _panStartTranslateY;
        /// <summary>
        /// Time of the last significant touch gesture. Mouse clicks within 180 ms of it are
        /// ignored, so the mouse events WPF promotes from touch do not add a stray marker. MinValue
        /// lets the first click through.
        /// </summary>
        private DateTime _lastTouchManipulationUtc = DateTime.MinValue;

        /// <summary>
        /// The order of steps matters. Markers must be loaded before ResolveInitialGenderKey, which
        /// inspects them, and before the view list is built, so that counts and the first populated
        /// view are known.
        /// </summary>
        public BodyMapWindow(
            string existingMarkerStateJson,
            DateTime? referenceDate = null,
            string? patientGender = null,
            string? patientName = null)
        {
            _referenceDate = referenceDate;
            _patientGender = patientGender;
            _patientName = patientName;

            InitializeComponent();
            DataContext = this;
            // Marks the default red pin button as selected. The buttons exist only after
            // InitializeComponent.
            UpdateSelectedPinColorVisuals();

            LoadExistingMarkerState(existingMarkerStateJson);
            var initialGenderKey = ResolveInitialGenderKey(patientGender);

            ConfigureActivePatientHeaderBadge();

            // With the flag set, assigning SelectedValue does not trigger a rebuild. If the key
            // matches no item, the first option is used instead.
            _suppressGenderSelectionChanged = true;
            cmbGender.ItemsSource = GenderCatalog;
            cmbGender.SelectedValue = initialGenderKey;
            if (cmbGender.SelectedIndex < 0)
            {
                cmbGender.SelectedIndex = 0;
            }
            _suppressGenderSelectionChanged = false;

            // Builds the list once and selects the first view that has markers, which loads that
            // view.
            RebuildViewsForGender(initialGenderKey, selectFirstPopulated: true);
            RefreshCounts();

            // The rendered image rectangle moves whenever the container resizes, so the
            // translation is clamped again and the pins are redrawn at their new positions.
            zoomContainer.SizeChanged += (_, _) =>
            {
                ClampZoomTranslation();
                DrawMarkers();
            };
        }

        /// <summary>
        /// Parses JSON that maps each storage key to a marker array. Empty or whitespace input
        /// leaves the state empty, and malformed JSON is swallowed, so the window starts with no
        /// markers. Views with an empty or null list are skipped and never enter _markers.
        /// </summary>
        private void LoadExistingMarkerState(string existingMarkerStateJson)
        {
            if (string.IsNullOrWhiteSpace(existingMarkerStateJson))
            {
                return;
            }

            try
            {
                var obj = JsonSerializer.Deserialize<Dictionary<string, ObservableCollection<BodyMarker>>>(existingMarkerStateJson);
                if (obj == null) return;
                foreach (var kvp in obj)
                {
                    if (kvp.Value == null || kvp.Value.Count == 0)
                    {
                        continue;
                    }

                    // Unknown keys resolve to a generated entry without a view code, so their
                    // markers get an empty hint.
                    var resolvedViewCode = ResolveMetadata(kvp.Key).ViewCode;
                    string? storedLayerKey = null;
                    var anyGhostActive = false;
                    // The last marker with a non-empty layer decides the stored layer, and a
                    // single marker with GhostSkeleton turns the ghost on for the whole view.
                    // Example: markers with layers surface, skeletal and empty give skeletal.
                    foreach (var marker in kvp.Value)
                    {
                        if (marker != null)
                        {
                            marker.ViewCodeHint = resolvedViewCode;
                            if (!string.IsNullOrWhiteSpace(marker.Layer))
                            {
                                storedLayerKey = marker.Layer;
                            }
                            if (marker.GhostSkeleton)
                            {
                                anyGhostActive = true;
                            }
                        }
                    }

                    _markers[kvp.Key] = kvp.Value;
                    // Layer state is recorded only when the markers carry some layer or ghost
                    // information. Otherwise the view later falls back to the global preferences.
                    if (!string.IsNullOrWhiteSpace(storedLayerKey) || anyGhostActive)
                    {
                        _viewLayerStates[kvp.Key] = (storedLayerKey ?? "surface", anyGhostActive);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Markers under both a female and a male key force "both", so that none are hidden.
        /// Otherwise the patient gender text decides. Only when that text is missing or
        /// unrecognised do the stored markers choose, with "both" as the final default. Keys that
        /// appear in neither catalog count as neither gender.
        /// </summary>
        private string ResolveInitialGenderKey(string? patientGender)
        {
            var allViews = AllViewCatalog.Concat(LegacyViewsCatalog).ToList();
            var hasFemalePayload = allViews.Any(v => v.GenderGroup == "female" && _markers.TryGetValue(v.StorageKey, out var markers) && markers.Count > 0);
            var hasMalePayload = allViews.Any(v => v.GenderGroup == "male" && _markers.TryGetValue(v.StorageKey, out var markers) && markers.Count > 0);

            if (hasFemalePayload && hasMalePayload) return "both";

            if (!string.IsNullOrWhiteSpace(patientGender))
            {
                var normalized = patientGender.Trim().ToLowerInvariant();
                // The female test runs first, and "male" is compared for equality only, so
                // "female" is not read as male. Examples: "Frau" and "W" give female, "Herr" and
                // "männlich" give male, and "divers" falls through.
                if (normalized.Contains("weiblich") || normalized == "w" || normalized == "f" || normalized == "female" || normalized.Contains("frau")) return "female";
                if (normalized.Contains("männlich") || normalized == "m" || normalized == "male" || normalized.Contains("herr") || normalized.Contains("mann")) return "male";
            }

            if (hasMalePayload && !hasFemalePayload) return "male";
            if (hasFemalePayload && !hasMalePayload) return "female";
            return "both";
        }

        /// <summary>
        /// Shows the name and gender in the header badge, joined by a middle dot. Blank values are
        /// skipped, as is the value "Keine Angabe" regardless of case. With nothing to show, the
        /// badge collapses.
        /// </summary>
        private void ConfigureActivePatientHeaderBadge()
        {
            var pieces = new List<string>();
            if (!string.IsNullOrWhiteSpace(_patientName)) pieces.Add(_patientName.Trim());
            if (!string.IsNullOrWhiteSpace(_patientGender) && !string.Equals(_patientGender.Trim(), "Keine Angabe", StringComparison.OrdinalIgnoreCase)) pieces.Add(_patientGender.Trim());

            if (pieces.Count > 0)
            {
                TxtActivePatientInfoBadge.Text = "👤 " + string.Join(" · ", pieces);
                ActivePatientInfoBadge.Visibility = Visibility.Visible;
            }
            else
            {
                ActivePatientInfoBadge.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns the stored list for the key. When the key is missing, it creates and registers
        /// an empty list, so markers added through CurrentMarkers are kept under that key.
        /// </summary>
        private ObservableCollection<BodyMarker> GetOrCreateMarkerList(string storageKey)
        {
            if (!_markers.TryGetValue(storageKey, out var markers))
            {
                markers = new ObservableCollection<BodyMarker>();
                _markers[storageKey] = markers;
            }
            return markers;
        }

        /// <summary>
        /// Fills AvailableViews first with copies of catalog entries, so MarkerCount never changes
        /// the static catalog. It then adds entries for stored keys that no catalog knows.
        /// </summary>
        private void RebuildViewsForGender(string genderKey, bool selectFirstPopulated)
        {
            AvailableViews.Clear();
            foreach (var defaultView in AllViewCatalog.Concat(LegacyViewsCatalog))
            {
                // A legacy view, or a view without a view code, is shown only when it holds
                // markers. A current view is shown for "both", for the shared group, for the
                // matching gender, or when it holds markers from the other gender. Example: with
                // "female" chosen, "male:side" appears only if it has markers.
                int currentCount = _markers.TryGetValue(defaultView.StorageKey, out var markers) ? markers.Count : 0;

                bool visibleForGender = defaultView.IsLegacy || string.IsNullOrWhiteSpace(defaultView.ViewCode)
                                        ? currentCount > 0
                                        : genderKey == "both" ||
                                          defaultView.GenderGroup == "shared" ||
                                          string.Equals(defaultView.GenderGroup, genderKey, StringComparison.OrdinalIgnoreCase) ||
                                          currentCount > 0;

                if (!visibleForGender) continue;

                AvailableViews.Add(new BodyMapViewItem
                {
                    StorageKey = defaultView.StorageKey,
                    ViewCode = defaultView.ViewCode,
                    GenderGroup = defaultView.GenderGroup,
                    Title = defaultView.Title,
                    OverlayLabel = defaultView.OverlayLabel,
                    LegendTitle = defaultView.LegendTitle,
                    ResourceRelativePath = defaultView.ResourceRelativePath,
                    FallbackResourceRelativePath = defaultView.FallbackResourceRelativePath,
                    MarkerCount = currentCount
                });
            }

            // Find any legacy/extra keys from _markers that aren't in the catalog yet
            foreach (var kvp in _markers)
            {
                // A key with no catalog entry gets a shared entry without a view code, titled with
                // the raw key and drawn on body_front_back.png. Keys with empty lists are skipped.
                if (kvp.Value == null || kvp.Value.Count == 0) continue;
                if (AvailableViews.Any(v => v.StorageKey == kvp.Key)) continue;

                AvailableViews.Add(new BodyMapViewItem
                {
                    StorageKey = kvp.Key,
                    GenderGroup = "shared",
                    Title = kvp.Key,
                    OverlayLabel = kvp.Key,
                    LegendTitle = kvp.Key,
                    ResourceRelativePath = "body_front_back.png",
                    MarkerCount = kvp.Value.Count
                });
            }

            // Index 0 is used when no view has markers or when selectFirstPopulated is false.
            // Setting SelectedIndex changes the list selection, and LstBodyParts_SelectionChanged
            // then loads the view. With no views, nothing is selected.
            int targetIndex = 0;
            if (selectFirstPopulated)
            {
                for (int i = 0; i < AvailableViews.Count; i++)
                {
                    if (AvailableViews[i].MarkerCount > 0)
                    {
                        targetIndex = i;
                        break;
                    }
                }
            }

            if (AvailableViews.Count > 0)
            {
                lstBodyParts.SelectedIndex = targetIndex;
            }
        }

        /// <summary>
        /// Ignored while the constructor fills the combo box. Otherwise it rebuilds the list for
        /// the chosen key and selects the first populated view.
        /// </summary>
        private void CmbGender_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressGenderSelectionChanged) return;
            if (cmbGender.SelectedItem is BodyMapGenderOption getOption)
            {
                RebuildViewsForGender(getOption.Key, selectFirstPopulated: true);
            }
        }

        /// <summary>
        /// Switches to the selected view. CurrentMarkers is set before ApplyViewLayerAndVisuals
        /// because the layer buttons count its markers per layer. The zoom is reset without
        /// redrawing, so DrawMarkers runs only once on the new view. A cleared selection is
        /// ignored.
        /// </summary>
        private void LstBodyParts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstBodyParts.SelectedItem is BodyMapViewItem item)
            {
                _currentViewItem = item;
                _currentCategory = item.StorageKey;
                CurrentMarkers = GetOrCreateMarkerList(_currentCategory);
                ApplyViewLayerAndVisuals(item);
                ResetZoom(redrawMarkers: false);
                DrawMarkers();
                RefreshCounts();
            }
        }

        /// <summary>
        /// Chooses the canvas background from the top-left pixel of the image. A dark pixel becomes
        /// a frozen brush of its own color, so the plate continues the image edge; any other pixel
        /// gives white. Null images and read failures also give white.
        /// </summary>
        private static (Brush Brush, bool IsDark) ResolvePlateBackground(BitmapSource? source)
        {
            if (source == null) return (Brushes.White, false);
            try
            {
                var cropped = new CroppedBitmap(source, new Int32Rect(0, 0, 1, 1));
                var pixel = new FormatConvertedBitmap(cropped, PixelFormats.Bgra32, null, 0);
                byte[] buf = new byte[4];
                pixel.CopyPixels(buf, 4, 0);
                byte b = buf[0], g = buf[1], r = buf[2];
                // Weighted luminance whose weights sum to 256, so the shift yields 0 to 255.
                // Example: r 30, g 20, b 10 gives (2310 + 3000 + 290) >> 8 = 21, which is below 80
                // and counts as dark.
                int lum = (r * 77 + g * 150 + b * 29) >> 8;
                if (lum < 80)
                {
                    var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
                    brush.Freeze();
                    return (brush, true);
                }
            }
            catch { }
            return (Brushes.White, false);
        }

        /// <summary>
        /// Loads the background, plate color, overlay label, layer toolbar and skeleton ghost for a
        /// view from its resolved layer state.
        /// </summary>
        private void ApplyViewLayerAndVisuals(BodyMapViewItem item)
        {
            var resolved = ResolveViewLayerState(item.StorageKey, item.GenderGroup, item.ViewCode);
            var layers = resolved.Layers;

            // With no layer images, the view's ResourceRelativePath is drawn. With exactly one
            // layer, that layer's path is built: female, side and surface give
            // BodyMaps/female/surface/side.png. In both cases no toolbar, no ghost and no state
            // entry are kept.
            if (layers.Count <= 1)
            {
                layerToolbar.Visibility = Visibility.Collapsed;
                txtActiveViewOverlay.Text = string.IsNullOrWhiteSpace(resolved.ActiveLabel) ? item.OverlayLabel : item.OverlayLabel + " · " + resolved.ActiveLabel;

                var rel = layers.Count == 1 ? $"BodyMaps/{item.GenderGroup}/{layers[0].Key}/{item.ViewCode}.png" : item.ResourceRelativePath;
                var renderBmp = LoadBitmapWithFallback(rel, item.FallbackResourceRelativePath);
                imgBackground.Source = renderBmp;
                var plate = ResolvePlateBackground(renderBmp);
                drawingGrid.Background = plate.Brush;
                imgSkeletonOverlay.Source = null;
                imgSkeletonOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            // Storing the resolved state pins the view to a layer that exists, even when the
            // remembered or preferred layer had no image.
            _viewLayerStates[item.StorageKey] = (resolved.ActiveLayerKey, resolved.GhostEnabled);

            var hasSkeletal = HasLayerResource(item.GenderGroup, item.ViewCode, "skeletal");
            layerToolbar.Visibility = Visibility.Visible;
            RebuildLayerButtonsUi(layers, resolved.ActiveLayerKey, resolved.GhostEnabled, hasSkeletal);

            txtActiveViewOverlay.Text = item.OverlayLabel + " · " + resolved.ActiveLabel;
            var bmp = LoadBitmapWithFallback($"BodyMaps/{item.GenderGroup}/{resolved.ActiveLayerKey}/{item.ViewCode}.png", item.FallbackResourceRelativePath);
            imgBackground.Source = bmp;
            var (bgBrush, isDark) = ResolvePlateBackground(bmp);
            drawingGrid.Background = bgBrush;

            // The ghost is laid over any non-skeletal layer when a skeletal image exists and the
            // ghost is on. Dark plates get more opacity (0.42 against 0.28). If the ghost bitmap
            // cannot be built, the overlay stays collapsed.
            if (hasSkeletal && !string.Equals(resolved.ActiveLayerKey, "skeletal", StringComparison.OrdinalIgnoreCase) && resolved.GhostEnabled)
            {
                var overlaySource = $"BodyMaps/{item.GenderGroup}/skeletal/{item.ViewCode}.png";
                imgSkeletonOverlay.Source = GetOrCreateSkeletonGhostBitmap(overlaySource, item.FallbackResourceRelativePath);
                imgSkeletonOverlay.Opacity = isDark ? 0.42 : 0.28;
                imgSkeletonOverlay.Visibility = imgSkeletonOverlay.Source != null ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                imgSkeletonOverlay.Source = null;
                imgSkeletonOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Recreates one button per available layer, highlighting the active one, and updates the
        /// ghost toggle. The buttons are rebuilt rather than restyled, so their marker count badges
        /// reflect CurrentMarkers at the time of the call.
        /// </summary>
        private void RebuildLayerButtonsUi(IReadOnlyList<BodyMapLayerOption> layers, string activeLayerKey, bool ghostActive, bool hasSkeletal)
        {
            pnlLayerButtons.Children.Clear();
            var tealBrush = new SolidColorBrush(Color.FromRgb(23, 78, 86));
            tealBrush.Freeze();
            var whiteBrush = Brushes.White;
            var borderReg = tealBrush;
            var borderInact = new SolidColorBrush(Color.FromRgb(203, 213, 225));
            borderInact.Freeze();
            var textInact = new SolidColorBrush(Color.FromRgb(51, 65, 85));
            textInact.Freeze();

            foreach (var layer in layers)
            {
                bool isActive = string.Equals(layer.Key, activeLayerKey, StringComparison.OrdinalIgnoreCase);

                // A minimal template: a rounded Border whose background, border and padding are
                // template-bound to the button, so the per-button brushes set below show through,
                // with the content centered.
                var trigger = new System.Windows.FrameworkElementFactory(typeof(Border));
                trigger.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                trigger.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
                trigger.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
                trigger.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
                trigger.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));

                var presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
                presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                trigger.AppendChild(presenter);

                var template = new ControlTemplate(typeof(Button)) { VisualTree = trigger };

                var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                content.Children.Add(new TextBlock { Text = layer.Label, FontSize = 11, FontWeight = isActive ? FontWeights.Bold : FontWeights.SemiBold, Foreground = isActive ? Brushes.White : textInact, VerticalAlignment = VerticalAlignment.Center });

                // Markers with no layer count as surface, matching DrawMarkers. The badge is added
                // only when the count is above zero.
                var markerCount = CurrentMarkers?.Count(m => string.Equals(string.IsNullOrWhiteSpace(m.Layer) ? "surface" : m.Layer, layer.Key, StringComparison.OrdinalIgnoreCase)) ?? 0;
                if (markerCount > 0)
                {
                    content.Children.Add(new Border
                    {
                        Background = isActive ? Brushes.White : tealBrush,
                        CornerRadius = new CornerRadius(7.5),
                        MinWidth = 15,
                        Height = 15,
                        Padding = new Thickness(4, 0, 4, 0),
                        Margin = new Thickness(5, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = markerCount.ToString(),
                            FontSize = 9.5,
                            FontWeight = FontWeights.Bold,
                            Foreground = isActive ? tealBrush : Brushes.White,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    });
                }

                // The layer key travels in Tag, where BtnSelectLayer_Click reads it back.
                var btn = new Button
                {
                    Tag = layer.Key,
                    Height = 24,
                    MinHeight = 24,
                    MinWidth = 0,
                    Padding = new Thickness(10, 0, 10, 0),
                    Margin = new Thickness(0, 0, 4, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = isActive ? tealBrush : whiteBrush,
                    BorderBrush = isActive ? borderReg : borderInact,
                    BorderThickness = new Thickness(1),
                    Template = template,
                    Content = content
                };
                btn.Click += BtnSelectLayer_Click;
                pnlLayerButtons.Children.Add(btn);
            }

            // Without a skeletal image, the toggle and its separator are hidden. While the
            // skeletal layer itself is active, the toggle is disabled and dimmed. It looks pressed
            // only when the ghost is on and another layer is active.
            var hasVis = hasSkeletal ? Visibility.Visible : Visibility.Collapsed;
            sepSkeletonGhost.Visibility = hasVis;
            btnToggleSkeletonGhost.Visibility = hasVis;
            if (!hasSkeletal) return;

            var skeletalActive = string.Equals(activeLayerKey, "skeletal", StringComparison.OrdinalIgnoreCase);
            btnToggleSkeletonGhost.IsEnabled = !skeletalActive;
            btnToggleSkeletonGhost.Opacity = skeletalActive ? 0.45 : 1.0;
            var tealGhostBg = new SolidColorBrush(Color.FromRgb(20, 184, 166));
            tealGhostBg.Freeze();
            var tealGhostBorder = new SolidColorBrush(Color.FromRgb(13, 148, 136));
            tealGhostBorder.Freeze();
            var showActiveGhost = !skeletalActive && ghostActive;
            btnToggleSkeletonGhost.Background = showActiveGhost ? tealGhostBg : whiteBrush;
            btnToggleSkeletonGhost.BorderBrush = showActiveGhost ? tealGhostBorder : borderInact;
            btnToggleSkeletonGhost.BorderThickness = new Thickness(1);
            txtSkeletonGhostBtn.Foreground = showActiveGhost ? Brushes.White : textInact;
        }

        /// <summary>
        /// Switches the current view to the layer in the button's Tag, keeping the view's ghost
        /// setting or else the global one. It also makes that layer the preference for views
        /// without state. DrawMarkers follows because only markers of the active layer are drawn.
        /// </summary>
        private void BtnSelectLayer_Click(object sender, RoutedEventArgs e)
        {
            if (_currentViewItem == null) return;
            if (sender is Button b && b.Tag is string layerKey && !string.IsNullOrWhiteSpace(layerKey))
            {
                bool ghost = _viewLayerStates.TryGetValue(_currentViewItem.StorageKey, out var s) ? s.GhostEnabled : _preferredGhost;
                _preferredLayer = layerKey;
                _viewLayerStates[_currentViewItem.StorageKey] = (layerKey, ghost);
                ApplyViewLayerAndVisuals(_currentViewItem);
                DrawMarkers();
            }
        }

        /// <summary>
        /// Flips the ghost overlay for the current view. It does nothing for views with one layer
        /// or while the skeletal layer is active. The new value also becomes the default for views
        /// without state. Markers are not redrawn, because the ghost does not affect which markers
        /// are shown.
        /// </summary>
        private void BtnToggleSkeletonGhost_Click(object sender, RoutedEventArgs e)
        {
            if (_currentViewItem == null) return;
            var resolved = ResolveViewLayerState(_currentViewItem.StorageKey, _currentViewItem.GenderGroup, _currentViewItem.ViewCode);
            if (resolved.Layers.Count <= 1 || string.Equals(resolved.ActiveLayerKey, "skeletal", StringComparison.OrdinalIgnoreCase)) return;
            var next = !resolved.GhostEnabled;
            _preferredGhost = next;
            _viewLayerStates[_currentViewItem.StorageKey] = (resolved.ActiveLayerKey, next);
            ApplyViewLayerAndVisuals(_currentViewItem);
        }

        /// <summary>
        /// Loads a frozen image by relative path, first from a Resources folder on disk and then
        /// from the application's packed resources under Resources/. Backslashes become slashes and
        /// leading slashes are dropped. OnLoad caching decodes during EndInit, so a missing or bad
        /// image throws inside the try and yields null rather than failing later.
        /// </summary>
        private static BitmapImage? LoadBitmapFromResource(string resourceRelativePath)
        {
            if (string.IsNullOrWhiteSpace(resourceRelativePath)) return null;
            string normalized = resourceRelativePath.Replace("\\", "/").TrimStart('/');

            if (TryResolveLocalResourceFile(normalized, out var localPath))
            {
                try
                {
                    var localBitmap = new BitmapImage();
                    localBitmap.BeginInit();
                    localBitmap.UriSource = new Uri(localPath, UriKind.Absolute);
                    localBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    localBitmap.EndInit();
                    localBitmap.Freeze();
                    return localBitmap;
                }
                catch { }
            }

            try
            {
                string packUri = "pack://application:,,,/Resources/" + normalized;
                var b = new BitmapImage();
                b.BeginInit();
                b.UriSource = new Uri(packUri, UriKind.Absolute);
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.EndInit();
                b.Freeze();
                return b;
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries the preferred path first. It then tries the fallback, unless the fallback is blank
        /// or the same path ignoring case. Returns null when both fail.
        /// </summary>
        private static BitmapImage? LoadBitmapWithFallback(string preferredRelativePath, string? fallbackRelativePath)
        {
            var preferred = LoadBitmapFromResource(preferredRelativePath);
            if (preferred != null) return preferred;
            if (!string.IsNullOrWhiteSpace(fallbackRelativePath) && !string.Equals(preferredRelativePath, fallbackRelativePath, StringComparison.OrdinalIgnoreCase))
                return LoadBitmapFromResource(fallbackRelativePath);
            return null;
        }

        /// <summary>
        /// Looks first for Resources/relative under the base directory. Failing that, it walks from
        /// the base directory up at most five levels to the first folder whose Resources subfolder
        /// contains BodyMaps, and checks only there, so a miss at that root ends the search.
        /// Example: from a/b/c/d it tries a/b/c/d, then a/b/c, a/b and a.
        /// </summary>
        private static bool TryResolveLocalResourceFile(string normalizedRelativePath, out string fullPath)
        {
            var relWin = normalizedRelativePath.Replace("/", Path.DirectorySeparatorChar.ToString());
            var basePath = AppDomain.CurrentDomain.BaseDirectory;
            var direct = Path.Combine(basePath, "Resources", relWin);
            if (File.Exists(direct))
            {
                fullPath = direct;
                return true;
            }

            var dirCursor = new DirectoryInfo(basePath);
            for (int i = 0; i < 5 && dirCursor != null; i++, dirCursor = dirCursor.Parent!)
            {
                var root = Path.Combine(dirCursor.FullName, "Resources");
                if (!Directory.Exists(Path.Combine(root, "BodyMaps"))) continue;
                var candidate = Path.Combine(root, relWin);
                if (File.Exists(candidate))
                {
                    fullPath = candidate;
                    return true;
                }
                break;
            }

            fullPath = string.Empty;
            return false;
        }

        /// <summary>
        /// Reports whether the image for a gender group, view and layer exists on disk or in the
        /// packed resources. Blank arguments give false, so views without a view code never have
        /// layers. The resource stream is opened only to test for existence and is disposed at
        /// once. A missing packed resource ends in the catch.
        /// </summary>
        private static bool HasLayerResource(string genderGroup, string viewCode, string layerKey)
        {
            if (string.IsNullOrWhiteSpace(genderGroup) || string.IsNullOrWhiteSpace(viewCode) || string.IsNullOrWhiteSpace(layerKey))
            {
                return false;
            }

            var relativePath = $"BodyMaps/{genderGroup}/{layerKey}/{viewCode}.png";
            if (TryResolveLocalResourceFile(relativePath, out _))
            {
                return true;
            }

            try
            {
                var resourceInfo = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/" + relativePath, UriKind.Absolute));
                if (resourceInfo != null)
                {
                    resourceInfo.Stream.Dispose();
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Lists the layers of a view that have an image, in LayerOrder order. Nothing is cached,
        /// so every call probes up to four paths, and it runs through ResolveViewLayerState on each
        /// view switch, redraw and click.
        /// </summary>
        private static IReadOnlyList<BodyMapLayerOption> GetAvailableLayers(string genderGroup, string viewCode)
        {
            if (string.IsNullOrWhiteSpace(viewCode))
            {
                return Array.Empty<BodyMapLayerOption>();
            }

            var layers = new List<BodyMapLayerOption>(LayerOrder.Length);
            foreach (var (key, label) in LayerOrder)
            {
                if (HasLayerResource(genderGroup, viewCode, key))
                {
                    layers.Add(new BodyMapLayerOption(key, label));
                }
            }
            return layers;
        }

        /// <summary>
        /// Returns the layer to show for a view: the stored layer, else the global preference,
        /// falling back to the first available layer when that key has no image. Example: the
        /// preference organs on a view with only surface and skeletal yields surface. The ghost
        /// setting comes from the stored state or the global preference. With no layers, the key
        /// and label are empty.
        /// </summary>
        private (string ActiveLayerKey, bool GhostEnabled, string ActiveLabel, IReadOnlyList<BodyMapLayerOption> Layers) ResolveViewLayerState(string storageKey, string genderGroup, string viewCode)
        {
            var layers = GetAvailableLayers(genderGroup, viewCode);
            if (layers.Count == 0)
            {
                return (string.Empty, false, string.Empty, layers);
            }

            var candidateLayer = _viewLayerStates.TryGetValue(storageKey, out var layerState) ? layerState.LayerKey : _preferredLayer;
            var ghostEnabled = _viewLayerStates.TryGetValue(storageKey, out var ghostState) ? ghostState.GhostEnabled : _preferredGhost;
            var active = layers.FirstOrDefault(l => string.Equals(l.Key, candidateLayer, StringComparison.OrdinalIgnoreCase)) ?? layers[0];
            return (active.Key, ghostEnabled, active.Label, layers);
        }

        /// <summary>
        /// Ghost bitmaps shared by all instances, keyed by the skeletal path and the fallback path.
        /// Only successful builds are stored, so a failed load is retried the next time.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource?> SkeletonGhostCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Turns a skeletal image into a translucent overlay. The top-left pixel's luminance
        /// decides whether the background is dark. Pixels near the background become fully
        /// transparent, and the rest get an alpha ramp from their luminance, with their colors
        /// unchanged.
        /// </summary>
        private static BitmapSource? GetOrCreateSkeletonGhostBitmap(string skeletalRelativePath, string? fallbackRelativePath)
        {
            var cacheKey = $"{skeletalRelativePath}|{fallbackRelativePath}";
            if (SkeletonGhostCache.TryGetValue(cacheKey, out var cached)) return cached;

            var source = LoadBitmapWithFallback(skeletalRelativePath, fallbackRelativePath);
            if (source == null) return null;

            try
            {
                var fmt = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
                int w = fmt.PixelWidth, h = fmt.PixelHeight, stride = w * 4;
                var pixels = new byte[h * stride];
                fmt.CopyPixels(pixels, stride, 0);

                int borderLum = ((pixels[2] * 77) + (pixels[1] * 150) + (pixels[0] * 29)) >> 8;
                bool isDark = borderLum < 80;

                for (int i = 0; i < pixels.Length; i += 4)
                {
                    byte b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
                    int lum = ((r * 77) + (g * 150) + (b * 29)) >> 8;
                    if (isDark)
                    {
                        // Dark background: pixels up to 18 above the background luminance vanish,
                        // and brighter ones fade in over 160 levels. Example: background 20 and
                        // pixel 118 give (118 - 38) * 255 / 160 = 127.
                        if (lum <= borderLum + 18)
                        {
                            pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = 0;
                        }
                        else
                        {
                            int a = ((lum - (borderLum + 18)) * 255) / 160;
                            pixels[i + 3] = (byte)Math.Clamp(a, 0, 255);
                        }
                    }
                    else
                    {
                        // Light background: pixels at 248 or brighter vanish, and darker ones get
                        // (250 - lum) * 255 / 190. So lum 155 gives 127, and lum 60 or darker
                        // reaches the clamp at 255.
                        if (lum >= 248)
                        {
                            pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = 0;
                        }
                        else
                        {
                            int a = ((250 - lum) * 255) / 190;
                            pixels[i + 3] = (byte)Math.Clamp(a, 0, 255);
                        }
                    }
                }

                // The result is written at 96 DPI, so its size in device-independent units equals
                // its pixel size. It is frozen before caching.
                var bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                bmp.WritePixels(new Int32Rect(0, 0, w, h), pixels, stride, 0);
                bmp.Freeze();
                SkeletonGhostCache[cacheKey] = bmp;
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Numbers run across all views, so a new marker gets the highest number anywhere plus one.
        /// Example: 1 and 2 in one view and 5 in another give 6. With no markers it gives 1.
        /// </summary>
        private int GetNextGlobalNumber()
        {
            var max = 0;
            foreach (var list in _markers.Values)
            {
                foreach (var m in list)
                {
                    if (m.Number > max) max = m.Number;
                }
            }
            return max + 1;
        }

        /// <summary>
        /// Closes gaps after deletions by renumbering all markers from 1 to n in order of their
        /// current number. Example: 1, 2, 4, 5 become 1, 2, 3, 4. Equal numbers keep dictionary
        /// order.
        /// </summary>
        private void RecalculateNumbers()
        {
            var all = _markers.Values.SelectMany(m => m).OrderBy(m => m.Number).ToList();
            for (int i = 0; i < all.Count; i++)
            {
                all[i].Number = i + 1;
            }
            // Refresh list view to reflect changes
            var temp = CurrentMarkers;
            // Assigning null and then the same list raises PropertyChanged twice, so bindings to
            // CurrentMarkers re-read the list and show the new numbers.
            CurrentMarkers = null!;
            CurrentMarkers = temp;
        }

        /// <summary>
        /// Updates the per-view counts, the empty hint for the shown view and the grand total,
        /// which stays blank at zero. When the layer toolbar is visible, its buttons are rebuilt so
        /// their count badges match.
        /// </summary>
        private void RefreshCounts()
        {
            foreach (var item in AvailableViews)
            {
                item.MarkerCount = _markers.TryGetValue(item.StorageKey, out var markers) ? markers.Count : 0;
            }

            var currentCount = CurrentMarkers?.Count ?? 0;
            emptyMarkersHint.Visibility = currentCount == 0 ? Visibility.Visible : Visibility.Collapsed;

            var total = _markers.Values.Sum(l => l.Count);
            txtTotalMarkersCount.Text = total > 0 ? $"Gesamt: {total}" : string.Empty;

            if (_currentViewItem != null && layerToolbar.Visibility == Visibility.Visible)
            {
                var resolved = ResolveViewLayerState(_currentViewItem.StorageKey, _currentViewItem.GenderGroup, _currentViewItem.ViewCode);
                if (resolved.Layers.Count > 1)
                {
                    var hasSkel = HasLayerResource(_currentViewItem.GenderGroup, _currentViewItem.ViewCode, "skeletal");
                    RebuildLayerButtonsUi(resolved.Layers, resolved.ActiveLayerKey, resolved.GhostEnabled, hasSkel);
                }
            }
        }

        /// <summary>
        /// Thickens the border of the pin color button whose Tag equals the selected color,
        /// ignoring case, and gives the others a thin light border. The null check covers buttons
        /// not yet created.
        /// </summary>
        private void UpdateSelectedPinColorVisuals()
        {
            var buttons = new[] { btnPinColorRed, btnPinColorAmber, btnPinColorBlue, btnPinColorGreen };
            foreach (var btn in buttons)
            {
                if (btn != null)
                {
                    var isSelected = string.Equals(btn.Tag as string, _selectedPinColor, StringComparison.OrdinalIgnoreCase);
                    btn.BorderBrush = isSelected ? new SolidColorBrush(Color.FromRgb(15, 23, 42)) : new SolidColorBrush(Color.FromRgb(203, 213, 225));
                    btn.BorderThickness = isSelected ? new Thickness(2.5) : new Thickness(1.25);
                }
            }
        }

        /// <summary>
        /// Sets the color for new markers from the button's Tag. Existing markers keep their color.
        /// </summary>
        private void BtnSelectPinColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string colorHex && !string.IsNullOrWhiteSpace(colorHex))
            {
                _selectedPinColor = colorHex;
                UpdateSelectedPinColorVisuals();
            }
        }

        /// <summary>
        /// Recolors one marker. Tag carries the marker and CommandParameter the hex color, which
        /// also becomes the color for new pins. The canvas is redrawn because its ellipses are
        /// built from the markers rather than bound to them.
        /// </summary>
        private void BtnChangeMarkerColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is BodyMarker marker && b.CommandParameter is string colorHex)
            {
                if (!string.IsNullOrWhiteSpace(colorHex))
                {
                    marker.Color = colorHex;
                    _selectedPinColor = colorHex;
                    UpdateSelectedPinColorVisuals();
                    DrawMarkers();
                }
            }
        }

        /// <summary>
        /// Returns to zoom 1 with no translation and ends any pan in progress. Redrawing is
        /// optional, so callers that redraw anyway do it only once.
        /// </summary>
        private void ResetZoom(bool redrawMarkers = true)
        {
            _currentZoom = MinZoom;
            _isPointerDownOnCanvas = false;
            _isDraggingPan = false;

            if (zoomScaleTransform != null)
            {
                zoomScaleTransform.ScaleX = 1.0;
                zoomScaleTransform.ScaleY = 1.0;
            }

            if (zoomTranslateTransform != null)
            {
                zoomTranslateTransform.X = 0.0;
                zoomTranslateTransform.Y = 0.0;
            }

            if (drawingGrid != null)
            {
                drawingGrid.Cursor = System.Windows.Input.Cursors.Cross;
            }

            if (redrawMarkers)
            {
                DrawMarkers();
            }
        }

        /// <summary>
        /// Keeps the zoomed content covering the grid: X may range from width minus width times
        /// zoom up to 0, and likewise for Y. Example: width 400 at zoom 1.5 allows X from -200 to
        /// 0. At zoom 1, or before layout gives the grid a size, the translation is forced to 0.
        /// </summary>
        private void ClampZoomTranslation()
        {
            if (drawingGrid == null || zoomTranslateTransform == null)
            {
                return;
            }

            var viewportWidth = drawingGrid.ActualWidth;
            var viewportHeight = drawingGrid.ActualHeight;
            if (viewportWidth <= 0 || viewportHeight <= 0 || _currentZoom <= MinZoom + 0.0001)
            {
                zoomTranslateTransform.X = 0;
                zoomTranslateTransform.Y = 0;
                return;
            }

            var minTranslateX = viewportWidth - (viewportWidth * _currentZoom);
            var minTranslateY = viewportHeight - (viewportHeight * _currentZoom);
            var maxTranslateX = 0.0;
            var maxTranslateY = 0.0;

            zoomTranslateTransform.X = Math.Clamp(zoomTranslateTransform.X, minTranslateX, maxTranslateX);
            zoomTranslateTransform.Y = Math.Clamp(zoomTranslateTransform.Y, minTranslateY, maxTranslateY);
        }

        /// <summary>
        /// Zooms to the clamped target while keeping the content point under the focal point fixed.
        /// That point is found in unscaled coordinates, and the translation is then set so it maps
        /// back to the same spot. Example: at zoom 1 with no translation, focal point (100, 50) and
        /// target 2 give translation (-100, -50).
        /// </summary>
        private void ApplyZoomAtPoint(double targetZoom, Point focalPointInDrawingGrid)
        {
            if (zoomScaleTransform == null || zoomTranslateTransform == null)
            {
                return;
            }

            var clampedTarget = Math.Clamp(targetZoom, MinZoom, MaxZoom);
            // Changes below 0.0005, such as further wheel turns at a zoom limit, return before any
            // redraw.
            if (Math.Abs(clampedTarget - _currentZoom) < 0.0005)
            {
                return;
            }

            var oldZoom = _currentZoom;
            var contentX = (focalPointInDrawingGrid.X - zoomTranslateTransform.X) / oldZoom;
            var contentY = (focalPointInDrawingGrid.Y - zoomTranslateTransform.Y) / oldZoom;

            _currentZoom = clampedTarget;
            zoomScaleTransform.ScaleX = _currentZoom;
            zoomScaleTransform.ScaleY = _currentZoom;
            zoomTranslateTransform.X = focalPointInDrawingGrid.X - (contentX * _currentZoom);
            zoomTranslateTransform.Y = focalPointInDrawingGrid.Y - (contentY * _currentZoom);

            ClampZoomTranslation();
            // Pins are redrawn because their size depends on the zoom.
            DrawMarkers();
        }

        /// <summary>
        /// Zooms around the cursor by 1.0015 raised to the wheel delta, so one 120 notch scales by
        /// about 1.197 and a negative delta zooms out. Marking the event handled keeps parent
        /// controls from scrolling.
        /// </summary>
        private void DrawingGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta == 0)
            {
                return;
            }

            e.Handled = true;
            var drawingPos = e.GetPosition(drawingGrid);
            var zoomFactor = Math.Pow(1.0015, e.Delta);
            ApplyZoomAtPoint(_currentZoom * zoomFactor, drawingPos);
        }

        /// <summary>
        /// Routes touch manipulation to the drawing grid, so origins and translations arrive in its
        /// coordinates, and allows only scaling and translation.
        /// </summary>
        private void DrawingGrid_ManipulationStarting(object sender, System.Windows.Input.ManipulationStartingEventArgs e)
        {
            e.ManipulationContainer = drawingGrid;
            e.Mode = ManipulationModes.Scale | ManipulationModes.Translate;
            e.Handled = true;
        }

        /// <summary>
        /// Handles pinch and drag. A gesture that passes small thresholds (2 percent cumulative
        /// scale or 5 px of travel) records the time, so promoted mouse events are ignored for 180
        /// ms, and cancels any mouse pan. At zoom 1 a pure drag is not recorded. The X and Y scales
        /// are averaged, and panning applies only when zoomed in.
        /// </summary>
        private void DrawingGrid_ManipulationDelta(object sender, System.Windows.Input.ManipulationDeltaEventArgs e)
        {
            var scaleVector = e.DeltaManipulation.Scale;
            var translation = e.DeltaManipulation.Translation;
            var scaleDelta = (scaleVector.X + scaleVector.Y) / 2.0;
            var hasScale = Math.Abs(scaleDelta - 1.0) > 0.001;
            var hasTranslation = Math.Abs(translation.X) > 0.5 || Math.Abs(translation.Y) > 0.5;
            var hasSignificantGesture =
                hasScale ||
                Math.Abs(((e.CumulativeManipulation.Scale.X + e.CumulativeManipulation.Scale.Y) / 2.0) - 1.0) > 0.02 ||
                e.CumulativeManipulation.Translation.Length >= PanDragThresholdPx;
            if (hasSignificantGesture && (hasScale || _currentZoom > MinZoom + 0.001))
            {
                _lastTouchManipulationUtc = DateTime.UtcNow;
                _isPointerDownOnCanvas = false;
                _isDraggingPan = false;
            }

            if (hasScale)
            {
                ApplyZoomAtPoint(_currentZoom * scaleDelta, e.ManipulationOrigin);
            }

            if (hasTranslation && _currentZoom > MinZoom + 0.001 && zoomTranslateTransform != null)
            {
                zoomTranslateTransform.X += translation.X;
                zoomTranslateTransform.Y += translation.Y;
                ClampZoomTranslation();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Computes the rectangle the background image fills inside zoomContainer, assuming it is
        /// scaled uniformly and centered in the space left after its margin. An image without a
        /// size is treated as 896 by 896. Example: an 800 by 600 container, no margin and an 896
        /// square image give scale 0.67, a 600 by 600 image and offset (100, 0).
        /// </summary>
        private bool TryGetRenderedImageRect(out Rect imageRect)
        {
            imageRect = Rect.Empty;
            if (zoomContainer == null || imgBackground == null)
            {
                return false;
            }

            var containerW = zoomContainer.ActualWidth;
            var containerH = zoomContainer.ActualHeight;
            if (containerW <= 0 || containerH <= 0)
            {
                return false;
            }

            var insideMargin = imgBackground.Margin;
            var availW = Math.Max(1, containerW - insideMargin.Left - insideMargin.Right);
            var availH = Math.Max(1, containerH - insideMargin.Top - insideMargin.Bottom);

            var sourceW = imgBackground.Source != null && imgBackground.Source.Width > 0 ? imgBackground.Source.Width : 896;
            var sourceH = imgBackground.Source != null && imgBackground.Source.Height > 0 ? imgBackground.Source.Height : 896;
            var scale = Math.Min(availW / sourceW, availH / sourceH);
            var renderW = sourceW * scale;
            var renderH = sourceH * scale;

            var offsetX = insideMargin.Left + (availW - renderW) / 2.0;
            var offsetY = insideMargin.Top + (availH - renderH) / 2.0;

            imageRect = new Rect(offsetX, offsetY, renderW, renderH);
            return renderW > 0 && renderH > 0;
        }

        /// <summary>
        /// When both coordinates are at most 1.5, they are taken as fractions of the image and
        /// clamped to 0..1. Otherwise they are mapped linearly from 38 to 580 for X and from 38 to
        /// 600 for Y, then clamped. Example: (309, 319) maps to (0.5, 0.5).
        /// </summary>
        private static (double X, double Y) ResolveNormalizedCoords(BodyMarker m)
        {
            if (m.X <= 1.5 && m.Y <= 1.5)
            {
                return (Math.Clamp(m.X, 0.0, 1.0), Math.Clamp(m.Y, 0.0, 1.0));
            }

            var normalizedX = Math.Clamp((m.X - 38.0) / (580.0 - 38.0), 0.0, 1.0);
            var normalizedY = Math.Clamp((m.Y - 38.0) / (600.0 - 38.0), 0.0, 1.0);
            return (normalizedX, normalizedY);
        }

        /// <summary>
        /// Adds a marker at a point in zoomContainer coordinates, ignoring points outside the drawn
        /// image. The position is stored as a fraction of the image, rounded to six decimals.
        /// Example: with image rectangle (100, 0, 600, 600), a click at (400, 150) stores (0.5,
        /// 0.25).
        /// </summary>
        private void AddMarkerAtZoomContainerPoint(Point clickPoint)
        {
            if (!TryGetRenderedImageRect(out var imageRect))
            {
                return;
            }

            if (clickPoint.X < imageRect.Left || clickPoint.X > imageRect.Right ||
                clickPoint.Y < imageRect.Top || clickPoint.Y > imageRect.Bottom)
            {
                return;
            }

            // The marker is stamped with the active layer and the ghost state. Views without a
            // view code, and views with no layer images, leave the layer empty, which DrawMarkers
            // and the layer badges treat as surface.
            var activeLayerKey = string.Empty;
            var ghostActive = false;
            var contextViewCode = string.Empty;
            if (_currentViewItem != null && !string.IsNullOrWhiteSpace(_currentViewItem.ViewCode))
            {
                var resolved = ResolveViewLayerState(_currentViewItem.StorageKey, _currentViewItem.GenderGroup, _currentViewItem.ViewCode);
                activeLayerKey = resolved.ActiveLayerKey;
                ghostActive = resolved.GhostEnabled;
                contextViewCode = _currentViewItem.ViewCode;
            }

            var marker = new BodyMarker
            {
                X = Math.Round((clickPoint.X - imageRect.Left) / imageRect.Width, 6),
                Y = Math.Round((clickPoint.Y - imageRect.Top) / imageRect.Height, 6),
                Number = GetNextGlobalNumber(),
                Color = _selectedPinColor,
                Layer = activeLayerKey,
                GhostSkeleton = ghostActive,
                ViewCodeHint = contextViewCode
            };

            // CurrentMarkers is the stored list, so the marker is kept under the current view.
            CurrentMarkers?.Add(marker);
            DrawMarkers();
            RefreshCounts();
        }

        /// <summary>
        /// At zoom 1, a press adds a marker at once. When zoomed in, it only starts a possible pan:
        /// the mouse is captured so a drag keeps reporting outside the grid, and any marker is
        /// added on release. Presses within 180 ms of a touch gesture are ignored.
        /// </summary>
        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((DateTime.UtcNow - _lastTouchManipulationUtc).TotalMilliseconds < 180)
            {
                return;
            }

            if (_currentZoom <= MinZoom + 0.001)
            {
                var clickPoint = e.GetPosition(zoomContainer);
                AddMarkerAtZoomContainerPoint(clickPoint);
                return;
            }

            _isPointerDownOnCanvas = true;
            _isDraggingPan = false;
            _pointerDownInDrawingGrid = e.GetPosition(drawingGrid);
            _panStartTranslateX = zoomTranslateTransform?.X ?? 0.0;
            _panStartTranslateY = zoomTranslateTransform?.Y ?? 0.0;
            drawingGrid.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Pans once the press has moved at least PanDragThresholdPx. The translation is set from
        /// the start value plus the total movement, rather than by accumulating steps. If the
        /// button is found released without an up event, the pan state and mouse capture are reset.
        /// </summary>
        private void DrawingGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPointerDownOnCanvas || zoomTranslateTransform == null)
            {
                return;
            }

            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _isPointerDownOnCanvas = false;
                _isDraggingPan = false;
                if (drawingGrid.IsMouseCaptured)
                {
                    drawingGrid.ReleaseMouseCapture();
                }
                drawingGrid.Cursor = System.Windows.Input.Cursors.Cross;
                return;
            }

            var current = e.GetPosition(drawingGrid);
            var delta = current - _pointerDownInDrawingGrid;

            if (!_isDraggingPan && delta.Length >= PanDragThresholdPx)
            {
                _isDraggingPan = true;
                drawingGrid.Cursor = System.Windows.Input.Cursors.SizeAll;
            }

            if (_isDraggingPan)
            {
                zoomTranslateTransform.X = _panStartTranslateX + delta.X;
                zoomTranslateTransform.Y = _panStartTranslateY + delta.Y;
                ClampZoomTranslation();
            }
        }

        /// <summary>
        /// Ends a press that started while zoomed. A press that never became a drag counts as a
        /// click and adds a marker, unless a touch gesture happened within 180 ms. GetPosition on
        /// zoomContainer maps the point through the zoom, so the marker lands on the right spot of
        /// the image.
        /// </summary>
        private void DrawingGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isPointerDownOnCanvas)
            {
                return;
            }

            var wasDragging = _isDraggingPan;
            _isPointerDownOnCanvas = false;
            _isDraggingPan = false;

            if (drawingGrid.IsMouseCaptured)
            {
                drawingGrid.ReleaseMouseCapture();
            }

            drawingGrid.Cursor = System.Windows.Input.Cursors.Cross;

            if (!wasDragging && (DateTime.UtcNow - _lastTouchManipulationUtc).TotalMilliseconds >= 180)
            {
                var clickPoint = e.GetPosition(zoomContainer);
                AddMarkerAtZoomContainerPoint(clickPoint);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Opens or closes the pain scale of the marker in the sender's Tag.
        /// </summary>
        private void BtnToggleMarkerPainScale_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement el && el.Tag is BodyMarker marker)
            {
                marker.IsPainScaleOpen = !marker.IsPainScaleOpen;
            }
        }

        /// <summary>
        /// Writes a pain score from the button's CommandParameter into the marker description.
        /// Choosing the score the marker already has clears it (null), and other values are clamped
        /// to 0 to 10. Text that is not an integer is ignored.
        /// </summary>
        private void BtnApplyMarkerPainScale_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is BodyMarker marker && b.CommandParameter != null)
            {
                var parameterText = b.CommandParameter.ToString();
                if (int.TryParse(parameterText, out var parsed))
                {
                    int? next = marker.CurrentPainScore == parsed ? null : Math.Clamp(parsed, 0, 10);
                    marker.Description = BodyMarker.UpsertPainScaleDescription(marker.Description, next);
                }
            }
        }

        /// <summary>
        /// Removes the marker from the first list that holds it. It then renumbers all markers so
        /// the numbers stay gapless, redraws the canvas and updates the counts.
        /// </summary>
        private void BtnDeleteMarker_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement el && el.Tag is BodyMarker marker)
            {
                foreach (var list in _markers.Values)
                {
                    if (list.Contains(marker))
                    {
                        list.Remove(marker);
                        break;
                    }
                }
                RecalculateNumbers();
                DrawMarkers();
                RefreshCounts();
            }
        }

        /// <summary>
        /// Rebuilds the pin canvas for the shown view. When the view has more than one layer, only
        /// markers of the active layer appear, with an empty layer counted as surface. Otherwise
        /// all markers are drawn. Nothing is drawn before layout gives the container a size.
        /// </summary>
        private void DrawMarkers()
        {
            markerCanvas.Children.Clear();
            if (CurrentMarkers == null || CurrentMarkers.Count == 0) return;

            if (!TryGetRenderedImageRect(out var imageRect))
            {
                return;
            }

            string? selectedLayerKey = null;
            if (_currentViewItem != null && !string.IsNullOrWhiteSpace(_currentViewItem.ViewCode))
            {
                var resolved = ResolveViewLayerState(_currentViewItem.StorageKey, _currentViewItem.GenderGroup, _currentViewItem.ViewCode);
                if (resolved.Layers.Count > 1 && !string.IsNullOrWhiteSpace(resolved.ActiveLayerKey))
                {
                    selectedLayerKey = resolved.ActiveLayerKey;
                }
            }

            // Sizes shrink in inverse proportion to the zoom: at zoom 2 a pin is 8.5 units wide,
            // with a 0.75 stroke and a 4.75 label font.
            var zoomScale = Math.Clamp(_currentZoom, MinZoom, MaxZoom);
            var markerSize = 17.0 / zoomScale;
            var markerRadius = markerSize / 2.0;
            var strokeThickness = 1.5 / zoomScale;
            var labelFontSize = 9.5 / zoomScale;

            foreach (var m in CurrentMarkers)
            {
                if (!string.IsNullOrWhiteSpace(selectedLayerKey))
                {
                    var markerLayer = string.IsNullOrWhiteSpace(m.Layer) ? "surface" : m.Layer;
                    if (!string.Equals(markerLayer, selectedLayerKey, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                var coords = ResolveNormalizedCoords(m);
                var normalizedX = coords.X;
                var normalizedY = coords.Y;
                // Positions are computed from the stored fractions and the image rectangle, so
                // pins follow the image when the container is resized.
                var pixelX = imageRect.X + (normalizedX * imageRect.Width);
                var pixelY = imageRect.Y + (normalizedY * imageRect.Height);

                var ellipse = new Ellipse
                {
                    Width = markerSize,
                    Height = markerSize,
                    Fill = m.MarkerCanvasBrush,
                    Stroke = Brushes.White,
                    StrokeThickness = strokeThickness
                };
                Canvas.SetLeft(ellipse, pixelX - markerRadius);
                Canvas.SetTop(ellipse, pixelY - markerRadius);
                markerCanvas.Children.Add(ellipse);

                var text = new TextBlock
                {
                    Text = m.Number.ToString(),
                    Foreground = Brushes.White,
                    FontSize = labelFontSize,
                    FontWeight = FontWeights.Bold,
                    IsHitTestVisible = false
                };
                // The label is measured first so it can be centered on the pin. It is not
                // hit-testable, so it does not take clicks.
                text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(text, pixelX - (text.DesiredSize.Width / 2.0));
                Canvas.SetTop(text, pixelY - (text.DesiredSize.Height / 2.0));
                markerCanvas.Children.Add(text);
            }
        }

        /// <summary>
        /// Clears only the shown view's markers, then renumbers the remaining ones across all
        /// views, resets the zoom and redraws once. Nothing happens if the view has no stored list.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_currentCategory) && _markers.TryGetValue(_currentCategory, out var markers))
            {
                markers.Clear();
                RecalculateNumbers();
                ResetZoom(redrawMarkers: false);
                DrawMarkers();
                RefreshCounts();
            }
        }

        /// <summary>
        /// Closes with a false dialog result, leaving the result properties empty.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Finds the catalog entry for a storage key, checking current views first and then legacy
        /// ones. An unknown key gets a new shared entry without a view code that draws
        /// body_front_back.png, so it has no layers.
        /// </summary>
        private static BodyMapViewItem ResolveMetadata(string storageKey)
        {
            var match = AllViewCatalog.FirstOrDefault(v => v.StorageKey == storageKey)
                     ?? LegacyViewsCatalog.FirstOrDefault(v => v.StorageKey == storageKey);

            if (match != null)
            {
                return match;
            }

            return new BodyMapViewItem
            {
                StorageKey = storageKey,
                GenderGroup = "shared",
                Title = storageKey,
                OverlayLabel = storageKey,
                LegendTitle = storageKey,
                ResourceRelativePath = "body_front_back.png"
            };
        }

        /// <summary>
        /// Lists views with markers in catalog order. Current views sort by their index, legacy
        /// views at 100 plus their index, and unknown keys at 999, in dictionary order because
        /// OrderBy is stable. Example: male:side sorts at 9 and the legacy Ohren key at 118.
        /// </summary>
        private List<KeyValuePair<string, ObservableCollection<BodyMarker>>> GetOrderedPopulatedViews()
        {
            return _markers
                .Where(kvp => kvp.Value != null && kvp.Value.Count > 0)
                .OrderBy(kvp => {
                    var allKeys = AllViewCatalog.Select(v => v.StorageKey).ToList();
                    var idx = allKeys.IndexOf(kvp.Key);
                    if (idx >= 0) return idx;
                    var legacyIdx = LegacyViewsCatalog.ToList().FindIndex(v => v.StorageKey == kvp.Key);
                    return legacyIdx >= 0 ? 100 + legacyIdx : 999;
                })
                .ToList();
        }

        /// <summary>
        /// Makes a storage key usable in a file name. Colons, spaces, slashes and ampersands become
        /// underscores, parentheses are dropped and the gender symbols are written as w and m.
        /// Example: "Kopf &amp; Gesicht ♂" becomes "Kopf___Gesicht_m". Other characters stay as
        /// they are.
        /// </summary>
        private static string BuildSafeExportKey(string storageKey)
        {
            return storageKey.Replace(":", "_").Replace(" ", "_").Replace("/", "_").Replace("&", "_").Replace("(", "").Replace(")", "").Replace("♀", "w").Replace("♂", "m");
        }

        /// <summary>
        /// Encodes the render as PNG, creating the file or overwriting an existing one.
        /// </summary>
        private static void SaveRenderTargetPng(RenderTargetBitmap renderBitmap, string filePath)
        {
            using var fileStream = new FileStream(filePath, FileMode.Create);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
            encoder.Save(fileStream);
        }

        /// <summary>
        /// Produces all dialog results and closes. The window is disabled while it runs, because it
        /// reuses the visible canvas to render each export and changes the shown view,
        /// CurrentMarkers and layer state as it goes. These are not restored, since the window
        /// closes at the end.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            GeneratedImages.Clear();
            var tempFolder = Path.GetTempPath();
            var orderedPopulatedViews = GetOrderedPopulatedViews();

            // Each view's ghost setting is copied onto its markers before serializing, so
            // LoadExistingMarkerState can rebuild it from GhostSkeleton the next time.
            foreach (var kvp in orderedPopulatedViews)
            {
                if (_viewLayerStates.TryGetValue(kvp.Key, out var curLayerState))
                {
                    foreach (var marker in kvp.Value)
                    {
                        marker.GhostSkeleton = curLayerState.GhostEnabled;
                    }
                }
            }

            // Only populated views are serialized, in export order. With none, the JSON is empty.
            var markersToSave = orderedPopulatedViews.ToDictionary(k => k.Key, v => v.Value);
            ResultMarkerStateJson = markersToSave.Count > 0 ? JsonSerializer.Serialize(markersToSave) : string.Empty;

            // Only markers with a description get a legend line, sorted by global number. An
            // example line is "3 (Vorne ♀ · Muskulär · label): text", where label is the marker's
            // ColorLabel. The layer part is left out when the layer key has no short label.
            var legendLines = new List<(int Number, string Line)>();
            foreach (var kvp in orderedPopulatedViews)
            {
                var meta = ResolveMetadata(kvp.Key);
                foreach (var m in kvp.Value)
                {
                    if (!string.IsNullOrWhiteSpace(m.Description))
                    {
                        var layerLabel = GetLayerShortLabel(m.Layer);
                        var viewTitle = string.IsNullOrWhiteSpace(layerLabel)
                            ? meta.LegendTitle + " · " + m.ColorLabel
                            : $"{meta.LegendTitle} · {layerLabel} · {m.ColorLabel}";
                        legendLines.Add((m.Number, $"{m.Number} ({viewTitle}): {m.Description.Trim()}"));
                    }
                }
            }
            ResultLegendText = legendLines.Count > 0 ? string.Join("\n", legendLines.OrderBy(x => x.Number).Select(x => x.Line)) : string.Empty;

            // File names combine the reference date, or today, with the current time of day.
            // exportIndex keeps names distinct within one save.
            var datePart = (_referenceDate ?? DateTime.Today).ToString("yyyyMMdd");
            var timePart = DateTime.Now.ToString("HHmmss");

            // Exports are rendered unzoomed, with the image filling the grid.
            ResetZoom(redrawMarkers: false);

            int exportIndex = 1;
            foreach (var kvp in orderedPopulatedViews)
            {
                var meta = ResolveMetadata(kvp.Key);
                var safeCategoryName = BuildSafeExportKey(kvp.Key);

                // The current view fields are pointed at the exported view, so DrawMarkers and the
                // layer lookups work on it.
                var exportLayers = GetAvailableLayers(meta.GenderGroup, meta.ViewCode);
                _currentCategory = kvp.Key;
                _currentViewItem = meta;

                // A view with at most one layer, or without a view code, yields one image with all
                // its markers. It is drawn the way ApplyViewLayerAndVisuals draws it, without the
                // ghost.
                if (exportLayers.Count <= 1 || string.IsNullOrWhiteSpace(meta.ViewCode))
                {
                    CurrentMarkers = kvp.Value;
                    txtActiveViewOverlay.Text = exportLayers.Count == 1 ? meta.OverlayLabel + " · " + exportLayers[0].Label : meta.OverlayLabel;
                    var er = exportLayers.Count == 1 ? $"BodyMaps/{meta.GenderGroup}/{exportLayers[0].Key}/{meta.ViewCode}.png" : meta.ResourceRelativePath;
                    var eb = LoadBitmapWithFallback(er, meta.FallbackResourceRelativePath);
                    imgBackground.Source = eb;
                    drawingGrid.Background = ResolvePlateBackground(eb).Brush;
                    imgSkeletonOverlay.Source = null;
                    imgSkeletonOverlay.Visibility = Visibility.Collapsed;

                    DrawMarkers();
                    // Layout is updated and the loop yields 70 ms before capturing, letting the
                    // dispatcher process the new image and pins. The grid is then rendered at 96
                    // DPI at its layout size, and a zero size skips the image.
                    drawingGrid.UpdateLayout();
                    await Task.Delay(70);

                    int w = (int)drawingGrid.ActualWidth, h = (int)drawingGrid.ActualHeight;
                    if (w > 0 && h > 0)
                    {
                        var rb = new RenderTargetBitmap(w, h, 96d, 96d, PixelFormats.Pbgra32);
                        rb.Render(drawingGrid);
                        var fn = $"BodyMap_{safeCategoryName}_{datePart}_{timePart}_{exportIndex++}.png";
                        var fp = Path.Combine(tempFolder, fn);
                        SaveRenderTargetPng(rb, fp);
                        GeneratedImages.Add(fp);
                    }
                    continue;
                }

                // A multi-layer view exports one image per layer its markers use. Markers without
                // a layer count toward the remembered layer, or else the first available one. If
                // no used layer has an image, the remembered or first layer is exported alone. The
                // ghost follows the remembered state, or any marker flagged for it.
                var defaultLayer = _viewLayerStates.TryGetValue(kvp.Key, out var cur) ? cur.LayerKey : exportLayers[0].Key;
                var ghostEnabled = _viewLayerStates.TryGetValue(kvp.Key, out var gs) ? gs.GhostEnabled : kvp.Value.Any(m => m.GhostSkeleton);
                var usedLayerKeys = kvp.Value.Select(m => string.IsNullOrWhiteSpace(m.Layer) ? defaultLayer : m.Layer)
                                             .Distinct(StringComparer.OrdinalIgnoreCase)
                                             .ToHashSet(StringComparer.OrdinalIgnoreCase);

                var targetLayers = exportLayers.Where(l => usedLayerKeys.Contains(l.Key)).ToList();
                if (targetLayers.Count == 0)
                {
                    var fallback = exportLayers.FirstOrDefault(l => string.Equals(l.Key, defaultLayer, StringComparison.OrdinalIgnoreCase)) ?? exportLayers[0];
                    targetLayers.Add(fallback);
                }

                bool hasSkeletal = HasLayerResource(meta.GenderGroup, meta.ViewCode, "skeletal");
                bool multiLayerExport = targetLayers.Count > 1;

                foreach (var layerOpt in targetLayers)
                {
                    // With several target layers, each image gets a filtered copy holding that
                    // layer's markers, and the file name carries the layer key. With a single
                    // target layer, the stored list is used. Setting the layer state makes
                    // DrawMarkers filter by this layer.
                    CurrentMarkers = multiLayerExport
                        ? new ObservableCollection<BodyMarker>(kvp.Value.Where(m => string.Equals(string.IsNullOrWhiteSpace(m.Layer) ? defaultLayer : m.Layer, layerOpt.Key, StringComparison.OrdinalIgnoreCase)))
                        : kvp.Value;

                    _viewLayerStates[kvp.Key] = (layerOpt.Key, ghostEnabled);
                    txtActiveViewOverlay.Text = meta.OverlayLabel + " · " + layerOpt.Label;

                    var er = $"BodyMaps/{meta.GenderGroup}/{layerOpt.Key}/{meta.ViewCode}.png";
                    var eb = LoadBitmapWithFallback(er, meta.FallbackResourceRelativePath);
                    imgBackground.Source = eb;
                    var (bgBrush, isDark) = ResolvePlateBackground(eb);
                    drawingGrid.Background = bgBrush;

                    if (hasSkeletal && !string.Equals(layerOpt.Key, "skeletal", StringComparison.OrdinalIgnoreCase) && ghostEnabled)
                    {
                        var sk = $"BodyMaps/{meta.GenderGroup}/skeletal/{meta.ViewCode}.png";
                        imgSkeletonOverlay.Source = GetOrCreateSkeletonGhostBitmap(sk, meta.FallbackResourceRelativePath);
                        imgSkeletonOverlay.Opacity = isDark ? 0.42 : 0.28;
                        imgSkeletonOverlay.Visibility = imgSkeletonOverlay.Source != null ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else
                    {
                        imgSkeletonOverlay.Source = null;
                        imgSkeletonOverlay.Visibility = Visibility.Collapsed;
                    }

                    DrawMarkers();
                    drawingGrid.UpdateLayout();
                    await Task.Delay(70);

                    int w = (int)drawingGrid.ActualWidth, h = (int)drawingGrid.ActualHeight;
                    if (w > 0 && h > 0)
                    {
                        var rb = new RenderTargetBitmap(w, h, 96d, 96d, PixelFormats.Pbgra32);
                        rb.Render(drawingGrid);
                        var fn = multiLayerExport ? $"BodyMap_{safeCategoryName}_{layerOpt.Key}_{datePart}_{timePart}_{exportIndex++}.png" : $"BodyMap_{safeCategoryName}_{datePart}_{timePart}_{exportIndex++}.png";
                        var fp = Path.Combine(tempFolder, fn);
                        SaveRenderTargetPng(rb, fp);
                        GeneratedImages.Add(fp);
                    }
                }
            }

            // A true dialog result tells the caller that the result properties are ready.
            DialogResult = true;
            Close();
        }
    }
}
