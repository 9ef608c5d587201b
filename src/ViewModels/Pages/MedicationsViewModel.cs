/*
 * Backs a four-tab library page for medications, mixtures and tinctures, therapy building blocks
 * and Ordnungstherapie measures, all read and written through the static MedicationLibraryService.
 * Each tab has an unfiltered master list, a filtered ObservableCollection rebuilt from it by its
 * Refresh*Filter method, a selected item, and a separate editable clone, so the form does not edit
 * list instances directly. Commands write through the service, reload the affected master list,
 * call RefreshFilters and then reselect the stored item by Id. Data first arrives through
 * InitializeAsync or through the service's LibraryChanged event, which is moved onto the WPF
 * dispatcher before any list is touched.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WpfUiControls = Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class MedicationsViewModel : ObservableObject
{
    /// <summary>
    /// Used only in InitializeAsync, where it is handed to the service so the library can be
    /// synchronised with medications already recorded for patients.
    /// </summary>
    private readonly IDatabaseService _db;
    /// <summary>
    /// Shows the short confirmation, warning and error toasts after each command; blocking yes/no
    /// and result dialogs go through AppDialog instead.
    /// </summary>
    private readonly Wpf.Ui.ISnackbarService _snackbar;

    /// <summary>
    /// Index of the visible sub-tab: 0 medications, 1 mixtures, 2 therapy, 3 Ordnungstherapie. The
    /// attributes raise change notifications for the four Is*TabSelected flags, which are computed
    /// from this index and would otherwise not refresh in the view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMedikamenteTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsMischungenTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsTherapieTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsOrdnungstherapieTabSelected))]
    private int _selectedSubTabIndex;

    /// <summary>
    /// These five counters are written only by RefreshFilters and reflect the unfiltered master
    /// lists, not what the current search shows.
    /// </summary>
    [ObservableProperty] private int _medikamenteCount;
    [ObservableProperty] private int _mischungenCount;
    [ObservableProperty] private int _therapieCount;
    [ObservableProperty] private int _ordnungstherapieCount;
    [ObservableProperty] private int _totalCount;

    /// <summary>
    /// Each flag is true for exactly one index; an index outside 0 to 3 leaves all four false.
    /// </summary>
    public bool IsMedikamenteTabSelected => SelectedSubTabIndex == 0;
    public bool IsMischungenTabSelected => SelectedSubTabIndex == 1;
    public bool IsTherapieTabSelected => SelectedSubTabIndex == 2;
    public bool IsOrdnungstherapieTabSelected => SelectedSubTabIndex == 3;

    // ── Haupt-Bibliothek (unfiltered) ─────────────────────────
    private List<RezeptItem> _allItems = new();
    /// <summary>
    /// _allItems above holds medications and mixtures together, told apart by IsMischung in the
    /// filters; this list and the next hold therapy and Ordnungstherapie items. Reloads replace
    /// these references with fresh lists from the service, while only the tour demo methods add or
    /// remove entries in place.
    /// </summary>
    private List<TherapieItem> _allTherapieItems = new();
    private List<HausaufgabeItem> _allHausaufgabenItems = new();

    // ── Medikamente Tab Filter Properties ───────────────────────
    [ObservableProperty] private string _medikamenteSearchText = string.Empty;
    /// <summary>
    /// "Alle" is the sentinel for no form filter; RefreshMedikamenteFilter compares it
    /// case-insensitively after trimming, and a null or empty value also means no filter.
    /// </summary>
    [ObservableProperty] private string _selectedDarreichungFilter = "Alle";
    /// <summary>
    /// Rebuilt as a new collection on every filter run rather than edited, so the bound list gets
    /// one property change instead of many item notifications.
    /// </summary>
    [ObservableProperty] private ObservableCollection<RezeptItem> _filteredMedikamente = new();
    /// <summary>
    /// The row chosen in the list; setting it triggers OnSelectedMedikamentChanged, which copies it
    /// into EditingMedikament.
    /// </summary>
    [ObservableProperty] private RezeptItem? _selectedMedikament;

    /// <summary>
    /// Initial blank form before anything is selected; unlike NewMedikament it assigns no Id.
    /// </summary>
    [ObservableProperty] private RezeptItem _editingMedikament = new() { Kategorie = "Medikament", Applikation = "oral" };
    /// <summary>
    /// True while EditingMedikament is a clone of a stored item, false after NewMedikament.
    /// OnSelectedMedikamentChanged reads it to decide whether a reselection of the same Id may keep
    /// the current edits.
    /// </summary>
    [ObservableProperty] private bool _isEditingExistingMedikament;

    // ── Mischungen Tab Filter Properties ────────────────────────
    [ObservableProperty] private string _mischungenSearchText = string.Empty;
    /// <summary>
    /// Mixtures are the IsMischung entries of _allItems; this collection is filled only by
    /// RefreshMischungenFilter.
    /// </summary>
    [ObservableProperty] private ObservableCollection<RezeptItem> _filteredMischungen = new();

    /// <summary>
    /// Setting this starts OnSelectedMischungChanged, which clones the item into EditingMischung.
    /// </summary>
    [ObservableProperty] private RezeptItem? _selectedMischung;

    /// <summary>
    /// Blank mixture form with drops as form and unit; like the medication form it has no Id until
    /// NewMischung runs.
    /// </summary>
    [ObservableProperty] private RezeptItem _editingMischung = new() { Kategorie = "Mischung", Darreichungsform = "Tropfen", Einheit = "Trp.", Applikation = "oral" };
    /// <summary>
    /// Same role as IsEditingExistingMedikament, for the mixture editor.
    /// </summary>
    [ObservableProperty] private bool _isEditingExistingMischung;

    // ── Pakete & Therapie-Bausteine Properties ──────────────────
    [ObservableProperty] private string _therapieSearchText = string.Empty;
    /// <summary>
    /// "Alle" again means no category filter; any other value is matched as a case-insensitive
    /// substring of TherapieItem.Kategorie.
    /// </summary>
    [ObservableProperty] private string _selectedTherapieKategorieFilter = "Alle";
    /// <summary>
    /// Replaced on every RefreshTherapieFilter run, never edited in place.
    /// </summary>
    [ObservableProperty] private ObservableCollection<TherapieItem> _filteredTherapie = new();
    /// <summary>
    /// Selecting a therapy item copies it into EditingTherapie through OnSelectedTherapieChanged.
    /// </summary>
    [ObservableProperty] private TherapieItem? _selectedTherapie;

    /// <summary>
    /// Blank therapy form, defaulting to the first category of TherapieKategorienList.
    /// </summary>
    [ObservableProperty] private TherapieItem _editingTherapie = new() { Kategorie = "Infusionstherapie" };
    /// <summary>
    /// True while EditingTherapie is a clone of a stored therapy item.
    /// </summary>
    [ObservableProperty] private bool _isEditingExistingTherapie;

    // ── Ordnungstherapie Properties ───────────────────────────
    [ObservableProperty] private string _ordnungstherapieSearchText = string.Empty;
    /// <summary>
    /// "Alle" means no category filter for the Ordnungstherapie list.
    /// </summary>
    [ObservableProperty] private string _selectedOrdnungKategorieFilter = "Alle";
    /// <summary>
    /// Built from _allHausaufgabenItems by RefreshOrdnungstherapieFilter.
    /// </summary>
    [ObservableProperty] private ObservableCollection<HausaufgabeItem> _filteredOrdnungstherapie = new();
    /// <summary>
    /// Selecting an entry copies it into EditingOrdnungstherapie through
    /// OnSelectedOrdnungstherapieChanged.
    /// </summary>
    [ObservableProperty] private HausaufgabeItem? _selectedOrdnungstherapie;

    /// <summary>
    /// Blank Ordnungstherapie form, defaulting to the first entry of OrdnungKategorienList.
    /// </summary>
    [ObservableProperty] private HausaufgabeItem _editingOrdnungstherapie = new() { Kategorie = "Ernährung" };
    /// <summary>
    /// True while EditingOrdnungstherapie is a clone of a stored entry.
    /// </summary>
    [ObservableProperty] private bool _isEditingExistingOrdnungstherapie;

    // ── Shared Option Lists ───────────────────────────────────
    public List<string> DarreichungsformenList { get; } = new()
    {
        "Tropfen", "Kapseln", "Tabletten", "Urtinktur", "Tinktur", "Globuli", "Pulver",
        "Flüssigkeit", "Salbe", "Creme", "Gel", "Spray", "Teemischung", "Ölmischung",
        "Zäpfchen", "Ovula", "Ampullen", "Injektion"
    };

    /// <summary>
    /// Shorter than DarreichungsformenList and led by the "Alle" sentinel. Because the filter
    /// matches by substring, "Tropfen" also matches any stored form that contains that word.
    /// </summary>
    public List<string> DarreichungFilterList { get; } = new()
    {
        "Alle", "Tropfen", "Kapseln", "Tabletten", "Urtinktur", "Globuli", "Pulver", "Flüssigkeit", "Salbe"
    };

    /// <summary>
    /// Unit choices for the editor; SaveMedikament and SaveMischung fill a blank unit from
    /// MedicationLibraryService.GuessDefaultUnit instead.
    /// </summary>
    public List<string> EinheitenList { get; } = new()
    {
        "Stk.", "Kps.", "Trp.", "Tbl.", "Glob.", "ml", "TL", "EL", "ML", "Hub", "g", "Btl.", "Amp.", "Anw."
    };

    /// <summary>
    /// Application routes offered in the editor; new and moved items default to "oral".
    /// </summary>
    public List<string> ApplikationenList { get; } = new()
    {
        "oral", "sublingual", "äußerlich / lokal", "nasal", "inhalativ", "vaginal",
        "rektal", "s.c. / i.m. / i.v."
    };

    public List<string> EinnahmezeitpunkteList { get; } = new()
    {
        "", "vor dem Essen", "zum Essen", "nach dem Essen", "nüchtern",
        "vor dem Schlafen", "zwischen den Mahlzeiten", "mit reichlich Wasser"
    };

    /// <summary>
    /// Filter choices for the therapy tab. Categories that appear only in TherapieKategorienList,
    /// such as "Hausaufgabe", have no entry here, so items in them show up under "Alle" or under a
    /// filter value that happens to be a substring of their category.
    /// </summary>
    public List<string> TherapieKategorienFilterList { get; } = new()
    {
        "Alle", "Infusionstherapie", "Akupunktur", "Darmsanierung", "Ausleitung & Entgiftung",
        "Manuelle Therapie", "Neuraltherapie", "Phytotherapie", "Mikronährstofftherapie",
        "Ernährung", "Bewegung & Sport", "Schlaf & Regeneration", "Stress & Achtsamkeit",
        "Wickel & Hydrotherapie", "Alltag & Lebensstil", "Ordnungstherapie", "Sonstiges"
    };

    /// <summary>
    /// Category choices for editing a therapy item; SaveTherapie stores "Therapie" when the
    /// category is left blank, which is not one of these entries.
    /// </summary>
    public List<string> TherapieKategorienList { get; } = new()
    {
        "Infusionstherapie", "Akupunktur", "Darmsanierung", "Ausleitung & Entgiftung",
        "Manuelle Therapie", "Neuraltherapie", "Phytotherapie", "Mikronährstofftherapie",
        "Ozon- / Sauerstofftherapie", "Bioidentische Hormone", "Ernährung", "Bewegung & Sport",
        "Schlaf & Regeneration", "Stress & Achtsamkeit", "Wickel & Hydrotherapie",
        "Alltag & Lebensstil", "Hausaufgabe", "Ordnungstherapie", "Sonstiges"
    };

    /// <summary>
    /// Filter choices for the Ordnungstherapie tab, led by the "Alle" sentinel.
    /// </summary>
    public List<string> OrdnungKategorienFilterList { get; } = new()
    {
        "Alle", "Ernährung", "Bewegung & Sport", "Schlaf & Regeneration", "Stress & Achtsamkeit",
        "Wickel & Hydrotherapie", "Alltag & Lebensstil", "Ordnungstherapie"
    };

    /// <summary>
    /// Category choices for editing an Ordnungstherapie entry; a blank category is saved as
    /// "Ordnungstherapie".
    /// </summary>
    public List<string> OrdnungKategorienList { get; } = new()
    {
        "Ernährung", "Bewegung & Sport", "Schlaf & Regeneration", "Stress & Achtsamkeit",
        "Wickel & Hydrotherapie", "Alltag & Lebensstil", "Hausaufgabe", "Ordnungstherapie"
    };

    // ── Constructor & Initializer ──────────────────────────────
    public MedicationsViewModel(IDatabaseService db, Wpf.Ui.ISnackbarService snackbar)
    {
        _db = db;
        _snackbar = snackbar;
        // The service event is static, so every instance of this view model created subscribes
        // here and reloads whenever the library changes anywhere in the program.
        MedicationLibraryService.LibraryChanged += OnExternalLibraryChanged;
    }

    /// <summary>
    /// Reloads all three master lists from the service and rebuilds every filtered list. If
    /// Application.Current is null, the null-conditional skips the reload entirely; BeginInvoke
    /// queues the work, so the handler returns before the lists are replaced.
    /// </summary>
    private void OnExternalLibraryChanged()
    {
        // Da die Datenbank-Zugriffe/Update-Events unter Umständen aus Hintergrund-Threads 
        // (oder abgekoppelten Callern) feuern, stellen wir die UI-Aktualisierung sicher 
        // zum WPF-Haupt-Dispatcher hin um, damit keine Thread-Ausnahmen auftreten.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Bibliothek frisch einlesen
            _allItems = MedicationLibraryService.LoadLibrary();
            _allTherapieItems = MedicationLibraryService.LoadTherapieLibrary();
            _allHausaufgabenItems = MedicationLibraryService.LoadHausaufgabenLibrary();
            // RefreshFilters restores each tab's selection by Id, so the user's current row
            // survives an external change when it still passes the filter.
            RefreshFilters();
        }));
    }

    /// <summary>
    /// Loads the libraries when any master list is empty, sets default selections, then runs a
    /// synchronisation with patient medications and applies its result only if a list size changed.
    /// Repeated calls skip the first load once all three lists hold items but still run the
    /// synchronisation each time.
    /// </summary>
    public async Task InitializeAsync()
    {
        // One empty list is enough to reload all three, because the load below replaces every
        // list.
        if (_allItems.Count == 0 || _allTherapieItems.Count == 0 || _allHausaufgabenItems.Count == 0)
        {
            // The file reads run on a thread-pool thread; the await returns to the caller's
            // context, so when called from the UI thread RefreshFilters updates bound properties
            // on that thread.
            await Task.Run(() =>
            {
                _allItems = MedicationLibraryService.LoadLibrary();
                _allTherapieItems = MedicationLibraryService.LoadTherapieLibrary();
                _allHausaufgabenItems = MedicationLibraryService.LoadHausaufgabenLibrary();
            });
            RefreshFilters();
        }

        // Set default selection
        if (SelectedMedikament == null && FilteredMedikamente.Count > 0)
            SelectedMedikament = FilteredMedikamente[0];
        if (SelectedMischung == null && FilteredMischungen.Count > 0)
            SelectedMischung = FilteredMischungen[0];
        if (SelectedTherapie == null && FilteredTherapie.Count > 0)
            SelectedTherapie = FilteredTherapie[0];
        if (SelectedOrdnungstherapie == null && FilteredOrdnungstherapie.Count > 0)
            SelectedOrdnungstherapie = FilteredOrdnungstherapie[0];

        // Auto-Sync bei jedem Öffnen im Hintergrund
        int prevCount = _allItems.Count;
        int prevThCount = _allTherapieItems.Count;
        int prevHaCount = _allHausaufgabenItems.Count;
        // The medication library is synchronised with the patient data through the database
        // service, while the therapy and Ordnungstherapie libraries are simply read again without
        // synchronisation.
        List<RezeptItem> updated = await MedicationLibraryService.LoadAndSyncWithPatientMedicationsAsync(_db);
        List<TherapieItem> updatedTherapie = MedicationLibraryService.LoadTherapieLibrary();
        List<HausaufgabeItem> updatedHausaufgaben = MedicationLibraryService.LoadHausaufgabenLibrary();

        // Only apply changes if count changed or synchronization yielded changes
        if (updated.Count != prevCount ||
            updatedTherapie.Count != prevThCount ||
            updatedHausaufgaben.Count != prevHaCount ||
            _allItems.Count == 0)
        {
            // Reached only when at least one count differs or the medication list is still empty;
            // a synchronisation that changes content but keeps all three counts equal leaves the
            // current lists in place. For example, 40 items before and 42 after replaces all three
            // lists.
            _allItems = updated;
            _allTherapieItems = updatedTherapie;
            _allHausaufgabenItems = updatedHausaufgaben;
            RefreshFilters();

            // Selections are filled again because the first pass found nothing to select when the
            // lists were empty before this synchronisation.
            if (SelectedMedikament == null && FilteredMedikamente.Count > 0)
                SelectedMedikament = FilteredMedikamente[0];
            if (SelectedMischung == null && FilteredMischungen.Count > 0)
                SelectedMischung = FilteredMischungen[0];
            if (SelectedTherapie == null && FilteredTherapie.Count > 0)
                SelectedTherapie = FilteredTherapie[0];
            if (SelectedOrdnungstherapie == null && FilteredOrdnungstherapie.Count > 0)
                SelectedOrdnungstherapie = FilteredOrdnungstherapie[0];
        }
    }

    // ── Lokaler Suchtext-Debounce (weniger tief geschachtelt, nicht blockierend) ──

    private CancellationTokenSource? _medSearchCts;
    /// <summary>
    /// One token source per tab search box, so typing in one box cancels only that box's pending
    /// filter run.
    /// </summary>
    private CancellationTokenSource? _mischSearchCts;
    private CancellationTokenSource? _therapieSearchCts;
    private CancellationTokenSource? _ordnungSearchCts;

    /// <summary>
    /// Cancels the pending run for this box, stores a fresh token source in the caller's field
    /// through ref, and starts a delayed filter run without awaiting it. Typing three letters
    /// within 50 ms therefore runs the filter once, for the last text.
    /// </summary>
    private static void DebounceFilter(ref CancellationTokenSource? cts, string query, Action filterAction)
    {
        cts?.Cancel();
        var newCts = new CancellationTokenSource();
        // The field must point to the new source before the run starts, so the next keystroke
        // cancels exactly this run.
        cts = newCts;
        _ = RunFilterAfterDelayAsync(newCts.Token, filterAction);
    }

    /// <summary>
    /// Waits 50 ms and then runs the filter unless cancelled. The await captures the caller's
    /// synchronization context, so when the search text changed on the UI thread the filter action
    /// also runs there.
    /// </summary>
    private static async Task RunFilterAfterDelayAsync(CancellationToken token, Action filterAction)
    {
        try
        {
            await Task.Delay(50, token); // Minimale Wartezeit für flüssige Eingaben ohne Leistungsverlust
            // Covers a cancellation that arrives after the delay has finished but before this
            // check, when Task.Delay did not throw.
            if (!token.IsCancellationRequested)
            {
                // Any exception from the filter action itself escapes this method and is lost with
                // the discarded task; only cancellation is caught.
                filterAction();
            }
        }
        catch (TaskCanceledException) { }
    }

    // ── Reaktionen auf Eigenschaftsänderungen ──

    partial void OnMedikamenteSearchTextChanged(string value)
    {
        // Search text goes through the debounce, while the form filter below runs at once because
        // a dropdown change is a single event.
        DebounceFilter(ref _medSearchCts, value, RefreshMedikamenteFilter);
    }

    partial void OnSelectedDarreichungFilterChanged(string value)
    {
        RefreshMedikamenteFilter();
    }

    /// <summary>
    /// Copies the newly selected medication into the editor, so edits stay off the list instance
    /// until saved. A null selection, as set by NewMedikament or by an Id lookup that finds
    /// nothing, leaves the editor untouched.
    /// </summary>
    partial void OnSelectedMedikamentChanged(RezeptItem? value)
    {
        if (value == null) return;
        // Skips the copy when the editor already holds this Id as an existing item. RefreshFilters
        // and the save commands reassign the selection to a freshly loaded instance with the same
        // Id, and without this check unsaved edits in the form would be overwritten.
        if (IsEditingExistingMedikament && EditingMedikament != null &&
            !string.IsNullOrEmpty(value.Id) && EditingMedikament.Id == value.Id)
            return;

        // Clone gives the editor its own copy; the flag is set afterwards so a later reselection
        // of the same Id is recognised.
        EditingMedikament = value.Clone();
        IsEditingExistingMedikament = true;
    }

    partial void OnMischungenSearchTextChanged(string value)
    {
        // Same debounce as the medication search, with its own token source.
        DebounceFilter(ref _mischSearchCts, value, RefreshMischungenFilter);
    }

    /// <summary>
    /// Same rules as OnSelectedMedikamentChanged: a null selection is ignored, a reselection of the
    /// Id being edited keeps the form, and any other item is cloned into the editor.
    /// </summary>
    partial void OnSelectedMischungChanged(RezeptItem? value)
    {
        if (value == null) return;
        if (IsEditingExistingMischung && EditingMischung != null &&
            !string.IsNullOrEmpty(value.Id) && EditingMischung.Id == value.Id)
            return;

        EditingMischung = value.Clone();
        IsEditingExistingMischung = true;
    }

    partial void OnTherapieSearchTextChanged(string value)
    {
        // Debounced like the other search boxes.
        DebounceFilter(ref _therapieSearchCts, value, RefreshTherapieFilter);
    }

    partial void OnSelectedTherapieKategorieFilterChanged(string value)
    {
        // The category dropdown filters at once, without the debounce.
        RefreshTherapieFilter();
    }

    /// <summary>
    /// Copies the selected therapy item into EditingTherapie unless the same Id is already being
    /// edited.
    /// </summary>
    partial void OnSelectedTherapieChanged(TherapieItem? value)
    {
        if (value == null) return;
        if (IsEditingExistingTherapie && EditingTherapie != null &&
            !string.IsNullOrEmpty(value.Id) && EditingTherapie.Id == value.Id)
            return;

        EditingTherapie = value.Clone();
        IsEditingExistingTherapie = true;
    }

    partial void OnOrdnungstherapieSearchTextChanged(string value)
    {
        // Debounced with its own token source.
        DebounceFilter(ref _ordnungSearchCts, value, RefreshOrdnungstherapieFilter);
    }

    partial void OnSelectedOrdnungKategorieFilterChanged(string value)
    {
        // The category dropdown filters at once.
        RefreshOrdnungstherapieFilter();
    }

    /// <summary>
    /// Copies the selected Ordnungstherapie entry into the editor unless the same Id is already
    /// being edited.
    /// </summary>
    partial void OnSelectedOrdnungstherapieChanged(HausaufgabeItem? value)
    {
        if (value == null) return;
        if (IsEditingExistingOrdnungstherapie && EditingOrdnungstherapie != null &&
            !string.IsNullOrEmpty(value.Id) && EditingOrdnungstherapie.Id == value.Id)
            return;

        EditingOrdnungstherapie = value.Clone();
        IsEditingExistingOrdnungstherapie = true;
    }

    // ── Globale Filter-Aktualisierung ──

    public void RefreshFilters()
    {
        // Update counters
        int medCount = 0, mischCount = 0;
        // Splits the shared list by IsMischung. Example: 10 items of which 3 are mixtures gives
        // MedikamenteCount 7 and MischungenCount 3.
        for (int i = 0; i < _allItems.Count; i++)
        {
            if (_allItems[i].IsMischung) mischCount++;
            else medCount++;
        }

        MedikamenteCount = medCount;
        MischungenCount = mischCount;
        TherapieCount = _allTherapieItems.Count;
        OrdnungstherapieCount = _allHausaufgabenItems.Count;
        // TotalCount adds the medication library and the therapy library only; with the example
        // above and 5 therapy items it becomes 15, whatever the Ordnungstherapie count is.
        TotalCount = _allItems.Count + _allTherapieItems.Count;

        // All four filtered lists are rebuilt, each restoring its own selection by Id.
        RefreshMedikamenteFilter();
        RefreshMischungenFilter();
        RefreshTherapieFilter();
        RefreshOrdnungstherapieFilter();
    }

    /// <summary>
    /// Builds the medication list from the non-mixture entries of _allItems, applying the form
    /// filter first and then the free-text search. The previous selection is restored by Id when it
    /// still passes; otherwise SelectedMedikament keeps pointing at its old instance rather than
    /// becoming null.
    /// </summary>
    private void RefreshMedikamenteFilter()
    {
        // Both inputs are trimmed, so a search of only spaces counts as no search.
        string q = (MedikamenteSearchText ?? string.Empty).Trim();
        string df = (SelectedDarreichungFilter ?? "Alle").Trim();
        // Null, empty and "Alle" in any casing all mean no form filter.
        bool hasD = !string.IsNullOrEmpty(df) && !string.Equals(df, "Alle", StringComparison.OrdinalIgnoreCase);
        bool hasQ = !string.IsNullOrEmpty(q);

        // Read before the collection is replaced, because the list control may change
        // SelectedMedikament when its items source changes.
        string? prevId = SelectedMedikament?.Id;

        // Vorab-Zuweisung der Kapazität spart Arbeitsspeicher-Reallokationen
        var filtered = new List<RezeptItem>(_allItems.Count);
        for (int i = 0; i < _allItems.Count; i++)
        {
            RezeptItem item = _allItems[i];
            // Mixtures live in the same list and are excluded here; RefreshMischungenFilter keeps
            // only them.
            if (item.IsMischung) continue;

            if (hasD)
            {
                // Substring match, ignoring case: filter "Salbe" keeps an item whose form contains
                // "Salbe" and drops any item without a form.
                if (item.Darreichungsform == null ||
                    !item.Darreichungsform.Contains(df, StringComparison.OrdinalIgnoreCase))
                    continue;
            }

            if (hasQ)
            {
                // A hit in any one of the six fields is enough; null fields count as no hit.
                // Searching "kap" matches a form of "Kapseln" even when name and PZN do not
                // contain it.
                bool matches =
                    (item.Praeparat?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.PZN?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Darreichungsform?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Dosierung?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Beschreibung?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Anmerkung?.Contains(q, StringComparison.OrdinalIgnoreCase) == true);

                if (!matches) continue;
            }

            filtered.Add(item);
        }

        // The capacity set above only sizes this temporary list; the bound collection is a new
        // instance built from it.
        FilteredMedikamente = new ObservableCollection<RezeptItem>(filtered);

        if (prevId != null)
        {
            RezeptItem? match = filtered.FirstOrDefault(x => x.Id == prevId);
            // Assigning the matching reloaded instance fires OnSelectedMedikamentChanged, which
            // keeps the current editor because the Id is unchanged while an existing item is being
            // edited.
            if (match != null) SelectedMedikament = match;
        }
    }

    /// <summary>
    /// Like RefreshMedikamenteFilter but without a form filter, and the search covers
    /// Zusammensetzung in place of PZN and Beschreibung.
    /// </summary>
    private void RefreshMischungenFilter()
    {
        string q = (MischungenSearchText ?? string.Empty).Trim();
        bool hasQ = !string.IsNullOrEmpty(q);

        string? prevId = SelectedMischung?.Id;

        var filtered = new List<RezeptItem>(_allItems.Count);
        for (int i = 0; i < _allItems.Count; i++)
        {
            RezeptItem item = _allItems[i];
            // Only entries with IsMischung set belong to this tab.
            if (!item.IsMischung) continue;

            if (hasQ)
            {
                bool matches =
                    (item.Praeparat?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Zusammensetzung?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Darreichungsform?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Dosierung?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Anmerkung?.Contains(q, StringComparison.OrdinalIgnoreCase) == true);

                if (!matches) continue;
            }

            filtered.Add(item);
        }

        FilteredMischungen = new ObservableCollection<RezeptItem>(filtered);

        if (prevId != null)
        {
            RezeptItem? match = filtered.FirstOrDefault(x => x.Id == prevId);
            if (match != null) SelectedMischung = match;
        }
    }

    /// <summary>
    /// Filters the therapy library by category substring and then by text over name, category,
    /// dosage, duration, intake and note, restoring the selection by Id afterwards.
    /// </summary>
    private void RefreshTherapieFilter()
    {
        string q = (TherapieSearchText ?? string.Empty).Trim();
        string cf = (SelectedTherapieKategorieFilter ?? "Alle").Trim();
        bool hasCF = !string.IsNullOrEmpty(cf) && !string.Equals(cf, "Alle", StringComparison.OrdinalIgnoreCase);
        bool hasQ = !string.IsNullOrEmpty(q);

        string? prevId = SelectedTherapie?.Id;

        var filtered = new List<TherapieItem>(_allTherapieItems.Count);
        for (int i = 0; i < _allTherapieItems.Count; i++)
        {
            TherapieItem item = _allTherapieItems[i];

            // Case-insensitive substring match on Kategorie; an item with no category is dropped
            // whenever a filter is set.
            if (hasCF)
            {
                if (item.Kategorie == null ||
                    !item.Kategorie.Contains(cf, StringComparison.OrdinalIgnoreCase))
                    continue;
            }

            if (hasQ)
            {
                bool matches =
                    (item.Praeparat?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Kategorie?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Dosierung?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Dauer?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Einnahme?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Anmerkung?.Contains(q, StringComparison.OrdinalIgnoreCase) == true);

                if (!matches) continue;
            }

            filtered.Add(item);
        }

        FilteredTherapie = new ObservableCollection<TherapieItem>(filtered);

        if (prevId != null)
        {
            TherapieItem? match = filtered.FirstOrDefault(x => x.Id == prevId);
            if (match != null) SelectedTherapie = match;
        }
    }

    /// <summary>
    /// Filters the Ordnungstherapie list by category substring and text over title, category,
    /// content and duration, then restores the selection by Id.
    /// </summary>
    private void RefreshOrdnungstherapieFilter()
    {
        string q = (OrdnungstherapieSearchText ?? string.Empty).Trim();
        string cf = (SelectedOrdnungKategorieFilter ?? "Alle").Trim();
        bool hasCF = !string.IsNullOrEmpty(cf) && !string.Equals(cf, "Alle", StringComparison.OrdinalIgnoreCase);
        bool hasQ = !string.IsNullOrEmpty(q);

        string? prevId = SelectedOrdnungstherapie?.Id;

        var filtered = new List<HausaufgabeItem>(_allHausaufgabenItems.Count);
        for (int i = 0; i < _allHausaufgabenItems.Count; i++)
        {
            HausaufgabeItem item = _allHausaufgabenItems[i];

            if (hasCF)
            {
                if (item.Kategorie == null ||
                    !item.Kategorie.Contains(cf, StringComparison.OrdinalIgnoreCase))
                    continue;
            }

            if (hasQ)
            {
                bool matches =
                    (item.Titel?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Kategorie?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Inhalt?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Dauer?.Contains(q, StringComparison.OrdinalIgnoreCase) == true);

                if (!matches) continue;
            }

            filtered.Add(item);
        }

        FilteredOrdnungstherapie = new ObservableCollection<HausaufgabeItem>(filtered);

        if (prevId != null)
        {
            HausaufgabeItem? match = filtered.FirstOrDefault(x => x.Id == prevId);
            if (match != null) SelectedOrdnungstherapie = match;
        }
    }

    // ── Medikamente Tab Commands ──────────────────────────────

    [RelayCommand]
    private void NewMedikament()
    {
        // Clearing the selection first is harmless because the selection handler returns on null;
        // the editor is then replaced with a blank medication carrying a fresh Id.
        SelectedMedikament = null;
        // ToString("N") yields 32 hex digits without hyphens, the Id format used for every new
        // item in this class.
        EditingMedikament = new RezeptItem
        {
            Id = Guid.NewGuid().ToString("N"),
            Kategorie = "Medikament",
            Darreichungsform = "Kapseln",
            Einheit = "Kps.",
            Applikation = "oral"
        };
        // With the flag false, the next selected item of any Id is cloned into the editor,
        // replacing this blank form.
        IsEditingExistingMedikament = false;
    }

    [RelayCommand]
    private void SaveMedikament()
    {
        // Only the name is required; whitespace alone counts as missing and nothing is stored.
        if (EditingMedikament == null || string.IsNullOrWhiteSpace(EditingMedikament.Praeparat))
        {
            _snackbar.Show("Name fehlt", "Bitte gib einen Präparat-Namen ein.", WpfUiControls.ControlAppearance.Caution, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Warning24), TimeSpan.FromSeconds(3));
            return;
        }

        // The category is forced, so saving from this tab always stores a medication even if the
        // clone came from elsewhere.
        EditingMedikament.Kategorie = "Medikament";
        // A unit is guessed only when it is blank and a form is known; with both blank the unit
        // stays blank.
        if (string.IsNullOrWhiteSpace(EditingMedikament.Einheit) && !string.IsNullOrWhiteSpace(EditingMedikament.Darreichungsform))
        {
            EditingMedikament.Einheit = MedicationLibraryService.GuessDefaultUnit(EditingMedikament.Darreichungsform);
        }

        EditingMedikament.SyncLegacyAndSchemaFields();

        // The Id is captured before the reload, which replaces the instances in the master list.
        string targetId = EditingMedikament.Id;
        MedicationLibraryService.UpsertItem(EditingMedikament);
        _allItems = MedicationLibraryService.LoadLibrary();
        RefreshFilters();

        // Looks up the saved item by Id and falls back to a case-insensitive name match; if
        // neither passes the current search, the selection becomes null.
        SelectedMedikament = FilteredMedikamente.FirstOrDefault(x => x.Id == targetId)
                          ?? FilteredMedikamente.FirstOrDefault(x =>
                              string.Equals(x.Praeparat, EditingMedikament.Praeparat, StringComparison.OrdinalIgnoreCase));

        // Marks the form as holding a stored item, so later refreshes that reselect this Id keep
        // the editor as it is.
        IsEditingExistingMedikament = true;
        _snackbar.Show("Gespeichert", $"„{EditingMedikament.Praeparat}“ wurde in der Medikamenten-Datenbank gespeichert.", WpfUiControls.ControlAppearance.Success, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void DuplicateMedikament(RezeptItem? item)
    {
        // The command parameter comes from a list row; without one the current selection is
        // duplicated.
        RezeptItem? source = item ?? SelectedMedikament;
        if (source == null) return;

        var copy = source.Clone();
        // The clone gets a fresh Id so the upsert adds a new entry instead of touching the source.
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Kategorie = "Medikament";
        copy.SyncLegacyAndSchemaFields();

        MedicationLibraryService.UpsertItem(copy);
        _allItems = MedicationLibraryService.LoadLibrary();
        RefreshFilters();

        // Selecting the copy clones it into the editor through the handler; the explicit Clone
        // below sets the editor again even when the copy is hidden by the current filter and the
        // lookup returns null.
        SelectedMedikament = FilteredMedikamente.FirstOrDefault(x => x.Id == copy.Id);
        EditingMedikament = copy.Clone();
        IsEditingExistingMedikament = true;

        _snackbar.Show("Dupliziert", $"„{copy.Praeparat}“ wurde dupliziert. Du kannst unten direkt z.B. die Packungsgröße anpassen und speichern.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Copy24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void DeleteMedikament(RezeptItem? item)
    {
        RezeptItem? target = item ?? SelectedMedikament;
        if (target == null) return;

        // The dialog text states that entries already prescribed to patients are kept; only the
        // library template is deleted.
        MessageBoxResult confirm = AppDialog.Show($"Möchtest du „{target.Praeparat}“ wirklich aus der Vorlagen-Datenbank entfernen?\n\nHinweis: Bereits bei Patienten eingetragene Verordnungen bleiben selbstverständlich erhalten.", "Präparat aus Datenbank entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question);

        // Any answer other than Yes, including closing the dialog, cancels the deletion.
        if (confirm != MessageBoxResult.Yes) return;

        MedicationLibraryService.DeleteItem(target);
        _allItems = MedicationLibraryService.LoadLibrary();
        RefreshFilters();

        // Resets the form to a blank new medication so the deleted item cannot be saved back by
        // accident.
        NewMedikament();
        _snackbar.Show("Entfernt", $"„{target.Praeparat}“ wurde aus der Datenbank entfernt.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Delete24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void MoveToMischungen()
    {
        // Silently returns when no name is entered, as the move needs a stored item to find again.
        if (EditingMedikament == null || string.IsNullOrWhiteSpace(EditingMedikament.Praeparat)) return;

        // Changes the editor's own object and stores it, so the editor then holds a mixture while
        // the medication tab is left behind.
        EditingMedikament.Kategorie = "Mischung";

        // Pass drug description into composition by default
        if (string.IsNullOrWhiteSpace(EditingMedikament.Zusammensetzung) && !string.IsNullOrWhiteSpace(EditingMedikament.Beschreibung))
            EditingMedikament.Zusammensetzung = EditingMedikament.Beschreibung;

        // The Id stays the same, so the reloaded entry is found on the mixtures tab by this Id.
        string id = EditingMedikament.Id;
        MedicationLibraryService.UpsertItem(EditingMedikament);
        _allItems = MedicationLibraryService.LoadLibrary();
        RefreshFilters();

        // Navigate to Mischungen sub-tab
        SelectedSubTabIndex = 1;
        // The tab is switched first; the lookup returns null when the current mixture search hides
        // the entry.
        SelectedMischung = FilteredMischungen.FirstOrDefault(x => x.Id == id);
        _snackbar.Show("Verschoben", $"„{EditingMedikament.Praeparat}“ ist jetzt unter Eigene Tinkturen & Mischungen zu finden.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.FolderMove24), TimeSpan.FromSeconds(3));
    }

    // ── Mischungen Tab Commands ───────────────────────────────

    [RelayCommand]
    private void NewMischung()
    {
        // Blank mixture form with drops as form and unit and a fresh Id.
        SelectedMischung = null;
        EditingMischung = new RezeptItem
        {
            Id = Guid.NewGuid().ToString("N"),
            Kategorie = "Mischung",
            Darreichungsform = "Tropfen",
            Einheit = "Trp.",
            Applikation = "oral"
        };
        IsEditingExistingMischung = false;
    }

    [RelayCommand]
    private void SaveMischung()
    {
        // Only the name is required; the message asks for a mixture or tincture name.
        if (EditingMischung == null || string.IsNullOrWhiteSpace(EditingMischung.Praeparat))
        {
            _snackbar.Show("Name fehlt", "Bitte gib einen Namen für die Tinktur / Mischung ein (z.B. Einnistungstinktur).", WpfUiControls.ControlAppearance.Caution, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Warning24), TimeSpan.FromSeconds(3));
            return;
        }

        EditingMischung.Kategorie = "Mischung";
        // Unlike SaveMedikament, a blank form is set to "Tropfen" first, so the unit guess below
        // always has a form to work from.
        if (string.IsNullOrWhiteSpace(EditingMischung.Darreichungsform))
            EditingMischung.Darreichungsform = "Tropfen";
        if (string.IsNullOrWhiteSpace(EditingMischung.Einheit))
            EditingMischung.Einheit = MedicationLibraryService.GuessDefaultUnit(EditingMischung.Darreichungsform);

        EditingMischung.SyncLegacyAndSchemaFields();

        string targetId = EditingMischung.Id;
        MedicationLibraryService.UpsertItem(EditingMischung);
        _allItems = MedicationLibraryService.LoadLibrary();
        RefreshFilters();

        // Looks up by Id with a name fallback, exactly as SaveMedikament does.
        SelectedMischung = FilteredMischungen.FirstOrDefault(x => x.Id == targetId)
                        ?? FilteredMischungen.FirstOrDefault(x =>
                            string.Equals(x.Praeparat, EditingMischung.Praeparat, StringComparison.OrdinalIgnoreCase));

        IsEditingExistingMischung = true;
        _snackbar.Show("Tinktur gespeichert", $"„{EditingMischung.Praeparat}“ inkl. Zusammensetzung wurde gespeichert.", WpfUiControls.ControlAppearance.Success, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void DuplicateMischung(RezeptItem? item)
    {
        // Copies the row parameter or, without one, the selected mixture, under a fresh Id.
        RezeptItem? source = item ?? SelectedMischung;
        if (source == null) return;

        var copy = source.Clone();
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Kategorie = "Mischung";
        copy.SyncLegacyAndSchemaFields();

        MedicationLibraryService.UpsertItem(copy);
        _allItems = MedicationLibraryService.LoadLibrary();
        RefreshFilters();

        SelectedMischung = FilteredMischungen.FirstOrDefault(x => x.Id == copy.Id);
        EditingMischung = copy.Clone();
        IsEditingExistingMischung = true;

        _snackbar.Show("Dupliziert", $"„{copy.Praeparat}“ wurde dupliziert. Du kannst die Kopie unten direkt anpassen und speichern.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Copy24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void DeleteMischung(RezeptItem? item)
    {
        // Asks before deleting; the mixture editor is reset afterwards.
        RezeptItem? target = item ?? SelectedMischung;
        if (target == null) return;

        MessageBoxResult confirm = AppDialog.Show($"Möchtest du die Rezeptur „{target.Praeparat}“ wirklich aus der Datenbank entfernen?\n\nHinweis: Bereits bei Patienten gespeicherte Rezepte und Einträge bleiben erhalten.", "Tinktur / Mischung entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes) return;

        MedicationLibraryService.DeleteItem(target);
        _allItems = MedicationLibraryService.LoadLibrary();
        RefreshFilters();

        NewMischung();
        _snackbar.Show("Entfernt", $"„{target.Praeparat}“ wurde aus der Datenbank entfernt.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Delete24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void MoveToMedikamente()
    {
        if (EditingMischung == null || string.IsNullOrWhiteSpace(EditingMischung.Praeparat)) return;

        // Reverse of MoveToMischungen: the editor's object is stored as a medication under its
        // unchanged Id, and the view switches to tab 0.
        EditingMischung.Kategorie = "Medikament";
        string id = EditingMischung.Id;
        MedicationLibraryService.UpsertItem(EditingMischung);
        _allItems = MedicationLibraryService.LoadLibrary();
        RefreshFilters();

        // Navigate to Medikamente sub-tab
        SelectedSubTabIndex = 0;
        SelectedMedikament = FilteredMedikamente.FirstOrDefault(x => x.Id == id);
        _snackbar.Show("Verschoben", $"„{EditingMischung.Praeparat}“ ist jetzt unter Medikamente & Präparate zu finden.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.FolderMove24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void InsertIngredientTemplateLine()
    {
        // Appends a tab-separated sample ingredient line, ending in a gram amount, to the
        // composition text.
        if (EditingMischung == null) return;
        // The tab before the amount lines the quantity up in a column, and the trailing "10.0 g"
        // is in the form CalculateMixtureTotal recognises.
        string template = "Herba / Radix, Tinctura (Percol. 1:5 70% Alk.)\t10.0 g";

        if (string.IsNullOrWhiteSpace(EditingMischung.Zusammensetzung))
        {
            EditingMischung.Zusammensetzung = template;
        }
        else
        {
            // Trailing whitespace is trimmed first so the template starts on its own line without
            // blank lines in between.
            EditingMischung.Zusammensetzung = EditingMischung.Zusammensetzung.TrimEnd() + Environment.NewLine + template;
        }
    }

    [RelayCommand]
    private void CalculateMixtureTotal()
    {
        // Sums the first gram or millilitre amount on each line of the composition, writes the
        // total to Menge, and appends a "Gesamt:" line if none exists yet.
        if (EditingMischung == null || string.IsNullOrWhiteSpace(EditingMischung.Zusammensetzung)) return;
        string text = EditingMischung.Zusammensetzung;

        double total = 0;
        int count = 0;

        // CRLF is normalised to LF before splitting, so text typed on Windows does not leave
        // carriage returns at line ends.
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        foreach (var l in lines)
        {
            // Lines starting with "Gesamt" are skipped, so running the command again does not add
            // the earlier total into the new one.
            if (l.TrimStart().StartsWith("Gesamt", StringComparison.OrdinalIgnoreCase)) continue;
            // Matches a number with optional decimal point or comma followed by g or ml. Only the
            // first match per line counts. On the template line the "5" of "1:5" and the "70" of
            // "70%" fail, since no g or ml follows them, so only "10.0 g" is taken.
            var match = System.Text.RegularExpressions.Regex.Match(l, @"(\d+(?:[\.,]\d+)?)\s*(g|ml)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The comma is turned into a point and parsed with the invariant culture, so "15,5 g"
            // and "15.5 g" both give 15.5.
            if (match.Success && double.TryParse(match.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val))
            {
                total += val;
                count++;
            }
        }

        if (count > 0)
        {
            // The unit is ml only when the text contains "ml" and no " g"; any mix of units is
            // summed as plain numbers and labelled g. Example: lines of 10.0 g and 15,5 g give
            // 25.5 and the label "25.5 g".
            string unit = text.Contains("ml", StringComparison.OrdinalIgnoreCase) && !text.Contains(" g", StringComparison.OrdinalIgnoreCase) ? "ml" : "g";
            string res = $"{total:0.#} {unit}".Replace(',', '.');

            // Menge is written without a space, such as "25.5g", while the appended line and the
            // toast use the spaced form.
            EditingMischung.Menge = $"{total:0.#}{unit}";

            // An existing "Gesamt:" line is left unchanged even when the new total differs; only
            // Menge receives the new value.
            if (!text.Contains("Gesamt:", StringComparison.OrdinalIgnoreCase))
            {
                EditingMischung.Zusammensetzung = EditingMischung.Zusammensetzung.TrimEnd()
                    + Environment.NewLine + Environment.NewLine + "Gesamt:" + "\t" + res;
            }

            _snackbar.Show("Gesamtmenge berechnet", $"Summe aus {count} Bestandteilen: {res}", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Calculator24), TimeSpan.FromSeconds(3));
        }
        else
        {
            // Reached when no line holds a recognised amount; Menge and the text stay unchanged.
            _snackbar.Show("Keine Grammangaben erkannt", "Trage Bestandteile z.B. im Format '10.0 g' oder '15 ml' ein.", WpfUiControls.ControlAppearance.Caution, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(3));
        }
    }

    /// <summary>Bewegt ein in der Datenbank gespeicherts Medikament (RezeptItem) in eine andere Kategorie (z. B. Tinktur, Therapie).</summary>
    public void MoveRezeptItemToCategory(RezeptItem sourceItem, string targetCategory)
    {
        // Moves a stored medication or mixture into another group. "Therapie" converts it into a
        // new therapy item and deletes the source; "Mischung" or "Tinktur" makes it a mixture; any
        // other target makes it a medication.
        if (sourceItem == null || string.IsNullOrWhiteSpace(sourceItem.Praeparat)) return;

        // The target name is compared ignoring case, so "therapie" also takes this branch.
        if (string.Equals(targetCategory, "Therapie", StringComparison.OrdinalIgnoreCase))
        {
            // Joins composition, description and note, each trimmed, skipping blank ones. Example:
            // "A", a space and "B" become "A" and "B" on two lines.
            string mergedPhyto = string.Join(Environment.NewLine,
                new[] { sourceItem.Zusammensetzung?.Trim(), sourceItem.Beschreibung?.Trim(), sourceItem.Anmerkung?.Trim() }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));

            // Menge becomes the therapy duration and the joined text becomes the intake
            // instructions; the note also stays separately in Anmerkung.
            var therapie = new TherapieItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Kategorie = "Phytotherapie", // Eine sinnvolle Therapie-Kategorie
                Praeparat = sourceItem.Praeparat.Trim(),
                Dosierung = sourceItem.Dosierung?.Trim() ?? string.Empty,
                Dauer = sourceItem.Menge?.Trim() ?? string.Empty,
                Einnahme = mergedPhyto, // Zusammensetzung / Beschreibung als Durchführung
                Anmerkung = sourceItem.Anmerkung?.Trim() ?? string.Empty,
                Link = sourceItem.Link?.Trim() ?? string.Empty
            };
            // The therapy item is stored before the source is deleted, so the content is not lost
            // if the order were the other way and the second step failed.
            MedicationLibraryService.UpsertTherapieItem(therapie);
            MedicationLibraryService.DeleteItem(sourceItem);
            _allItems = MedicationLibraryService.LoadLibrary();
            _allTherapieItems = MedicationLibraryService.LoadTherapieLibrary();
            RefreshFilters();

            // Zu Therapie Tab wechseln
            SelectedSubTabIndex = 2;
            // The reloaded therapy item is selected by its new Id after switching to tab 2.
            SelectedTherapie = FilteredTherapie.FirstOrDefault(x => x.Id == therapie.Id);
            _snackbar.Show("Verschoben", $"„{therapie.PraeparatKurz}“ wurde nach „Therapie“ verschoben.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.FolderMove24), TimeSpan.FromSeconds(3));
        }
        else
        {
            // Only these two names select the mixture group; an empty or unknown target falls
            // through to medication.
            bool isTincture = string.Equals(targetCategory, "Mischung", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(targetCategory, "Tinktur", StringComparison.OrdinalIgnoreCase);

            // Returns without change when the item is already in the requested group.
            if (sourceItem.IsMischung == isTincture) return;

            // The clone keeps the source Id; no delete is issued, and the reloaded entry is looked
            // up by that Id.
            var moved = sourceItem.Clone();
            moved.Kategorie = isTincture ? "Mischung" : "Medikament";

            // Fills the empty text field of the new group from the other one: description becomes
            // composition for a mixture, composition becomes description for a medication.
            if (isTincture && string.IsNullOrWhiteSpace(moved.Zusammensetzung) && !string.IsNullOrWhiteSpace(moved.Beschreibung))
                moved.Zusammensetzung = moved.Beschreibung;
            else if (!isTincture && string.IsNullOrWhiteSpace(moved.Beschreibung) && !string.IsNullOrWhiteSpace(moved.Zusammensetzung))
                moved.Beschreibung = moved.Zusammensetzung;

            moved.SyncLegacyAndSchemaFields();

            MedicationLibraryService.UpsertItem(moved);
            _allItems = MedicationLibraryService.LoadLibrary();
            RefreshFilters();

            // Switches to the tab the item now belongs to and selects it there.
            if (isTincture)
            {
                SelectedSubTabIndex = 1;
                SelectedMischung = FilteredMischungen.FirstOrDefault(x => x.Id == moved.Id);
                _snackbar.Show("Verschoben", $"„{moved.Praeparat}“ ist jetzt unter Eigene Tinkturen & Mischungen zu finden.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.FolderMove24), TimeSpan.FromSeconds(3));
            }
            else
            {
                SelectedSubTabIndex = 0;
                SelectedMedikament = FilteredMedikamente.FirstOrDefault(x => x.Id == moved.Id);
                _snackbar.Show("Verschoben", $"„{moved.Praeparat}“ ist jetzt unter Medikamente & Präparate zu finden.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.FolderMove24), TimeSpan.FromSeconds(3));
            }
        }
    }

    /// <summary>Bewegt ein Therapie-Element (TherapieItem) in eine andere Kategorie (z. B. Medikamente oder Tinktur/Mischung).</summary>
    public void MoveTherapieItemToCategory(TherapieItem sourceTherapie, string targetCategory)
    {
        // Converts a therapy item into a new medication or mixture and deletes the therapy item;
        // "Therapie" as target returns without change.
        if (sourceTherapie == null || string.IsNullOrWhiteSpace(sourceTherapie.Praeparat)) return;
        if (string.Equals(targetCategory, "Therapie", StringComparison.OrdinalIgnoreCase)) return;

        // Mixture or tincture targets make a mixture; every other target makes a medication.
        bool isTincture = string.Equals(targetCategory, "Mischung", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(targetCategory, "Tinktur", StringComparison.OrdinalIgnoreCase);

        // Mirror of the therapy branch above: duration becomes Menge, and intake text goes to
        // composition for a mixture or to description for a medication, with default form and unit
        // per group.
        var newItem = new RezeptItem
        {
            Id = Guid.NewGuid().ToString("N"),
            Kategorie = isTincture ? "Mischung" : "Medikament",
            Praeparat = sourceTherapie.Praeparat.Trim(),
            Darreichungsform = isTincture ? "Tropfen" : "Kapseln",
            Einheit = isTincture ? "Trp." : "Kps.",
            Applikation = "oral",
            Menge = sourceTherapie.Dauer?.Trim() ?? string.Empty,
            Dosierung = sourceTherapie.Dosierung?.Trim() ?? string.Empty,
            Zusammensetzung = isTincture ? (sourceTherapie.Einnahme?.Trim() ?? string.Empty) : string.Empty,
            Beschreibung = isTincture ? string.Empty : (sourceTherapie.Einnahme?.Trim() ?? string.Empty),
            Anmerkung = sourceTherapie.Anmerkung?.Trim() ?? string.Empty,
            Link = sourceTherapie.Link?.Trim() ?? string.Empty
        };
        newItem.SyncLegacyAndSchemaFields();

        MedicationLibraryService.UpsertItem(newItem);
        // The new library item is stored before the therapy item is deleted.
        MedicationLibraryService.DeleteTherapieItem(sourceTherapie);
        _allItems = MedicationLibraryService.LoadLibrary();
        _allTherapieItems = MedicationLibraryService.LoadTherapieLibrary();
        RefreshFilters();

        // Switches to the tab the item now belongs to and selects it by its new Id.
        if (isTincture)
        {
            SelectedSubTabIndex = 1;
            SelectedMischung = FilteredMischungen.FirstOrDefault(x => x.Id == newItem.Id);
            _snackbar.Show("Verschoben", $"„{newItem.Praeparat}“ wurde nach „Eigene Tinkturen“ verschoben.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.FolderMove24), TimeSpan.FromSeconds(3));
        }
        else
        {
            SelectedSubTabIndex = 0;
            SelectedMedikament = FilteredMedikamente.FirstOrDefault(x => x.Id == newItem.Id);
            _snackbar.Show("Verschoben", $"„{newItem.Praeparat}“ wurde nach „Medikamente & Präparate“ verschoben.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.FolderMove24), TimeSpan.FromSeconds(3));
        }
    }

    // ── Therapie-Bausteine Commands ──────────────────────────

    [RelayCommand]
    private void NewTherapie()
    {
        // Clears the selection and starts a blank therapy item with a fresh Id and the default
        // category.
        SelectedTherapie = null;
        EditingTherapie = new TherapieItem
        {
            Id = Guid.NewGuid().ToString("N"),
            Kategorie = "Infusionstherapie"
        };
        IsEditingExistingTherapie = false;
    }

    [RelayCommand]
    private void SaveTherapie()
    {
        if (EditingTherapie == null || string.IsNullOrWhiteSpace(EditingTherapie.Praeparat))
        {
            _snackbar.Show("Titel fehlt", "Bitte gib einen Titel bzw. eine Maßnahme für den Therapie-Baustein ein.", WpfUiControls.ControlAppearance.Caution, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Warning24), TimeSpan.FromSeconds(3));
            return;
        }

        // A blank category is stored as "Therapie"; this value has no entry in the category filter
        // list, so such items appear only under "Alle".
        if (string.IsNullOrWhiteSpace(EditingTherapie.Kategorie))
            EditingTherapie.Kategorie = "Therapie";

        string targetId = EditingTherapie.Id;
        MedicationLibraryService.UpsertTherapieItem(EditingTherapie);
        _allTherapieItems = MedicationLibraryService.LoadTherapieLibrary();
        RefreshFilters();

        // Looks up the saved item by Id, falling back to a case-insensitive name match.
        SelectedTherapie = FilteredTherapie.FirstOrDefault(x => x.Id == targetId)
                        ?? FilteredTherapie.FirstOrDefault(x =>
                            string.Equals(x.Praeparat, EditingTherapie.Praeparat, StringComparison.OrdinalIgnoreCase));

        IsEditingExistingTherapie = true;
        _snackbar.Show("Therapie-Baustein gespeichert", $"„{EditingTherapie.Praeparat}“ wurde in der Therapie-Bibliothek gespeichert.", WpfUiControls.ControlAppearance.Success, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void DuplicateTherapie(TherapieItem? item)
    {
        TherapieItem? source = item ?? SelectedTherapie;
        if (source == null) return;

        var copy = source.Clone();
        // Only the Id is replaced on the copy; the category and all other fields stay as in the
        // source.
        copy.Id = Guid.NewGuid().ToString("N");

        MedicationLibraryService.UpsertTherapieItem(copy);
        _allTherapieItems = MedicationLibraryService.LoadTherapieLibrary();
        RefreshFilters();

        SelectedTherapie = FilteredTherapie.FirstOrDefault(x => x.Id == copy.Id);
        EditingTherapie = copy.Clone();
        IsEditingExistingTherapie = true;

        _snackbar.Show("Dupliziert", $"„{copy.PraeparatKurz}“ wurde dupliziert. Du kannst die Kopie unten direkt anpassen und speichern.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Copy24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void DeleteTherapie(TherapieItem? item)
    {
        TherapieItem? target = item ?? SelectedTherapie;
        if (target == null) return;

        MessageBoxResult confirm = AppDialog.Show($"Möchtest du den Therapie-Baustein „{target.PraeparatKurz}“ wirklich aus der Vorlagen-Bibliothek entfernen?\n\nHinweis: Bereits bei Patienten erstellte Therapiepläne bleiben selbstverständlich erhalten.", "Therapie-Baustein entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes) return;

        // Deletes after confirmation, reloads only the therapy library and resets the therapy
        // form.
        MedicationLibraryService.DeleteTherapieItem(target);
        _allTherapieItems = MedicationLibraryService.LoadTherapieLibrary();
        RefreshFilters();

        NewTherapie();
        _snackbar.Show("Entfernt", $"„{target.PraeparatKurz}“ wurde aus der Therapie-Bibliothek entfernt.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Delete24), TimeSpan.FromSeconds(3));
    }

    // ── Ordnungstherapie Tab Commands ──────────────────────────

    [RelayCommand]
    private void NewOrdnungstherapie()
    {
        // Clears the selection and starts a blank Ordnungstherapie entry with a fresh Id.
        SelectedOrdnungstherapie = null;
        EditingOrdnungstherapie = new HausaufgabeItem
        {
            Id = Guid.NewGuid().ToString("N"),
            Kategorie = "Ernährung"
        };
        IsEditingExistingOrdnungstherapie = false;
    }

    [RelayCommand]
    private void SaveOrdnungstherapie()
    {
        if (EditingOrdnungstherapie == null || string.IsNullOrWhiteSpace(EditingOrdnungstherapie.Titel))
        {
            _snackbar.Show("Titel fehlt", "Bitte gib eine Überschrift / einen Titel für die Ordnungstherapie-Maßnahme ein.", WpfUiControls.ControlAppearance.Caution, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Warning24), TimeSpan.FromSeconds(3));
            return;
        }

        // A blank category is stored as "Ordnungstherapie", which the filter list does offer.
        if (string.IsNullOrWhiteSpace(EditingOrdnungstherapie.Kategorie))
            EditingOrdnungstherapie.Kategorie = "Ordnungstherapie";

        string targetId = EditingOrdnungstherapie.Id;
        MedicationLibraryService.UpsertHausaufgabeItem(EditingOrdnungstherapie);
        _allHausaufgabenItems = MedicationLibraryService.LoadHausaufgabenLibrary();
        RefreshFilters();

        // Looks up the saved entry by Id, falling back to a case-insensitive title match.
        SelectedOrdnungstherapie = FilteredOrdnungstherapie.FirstOrDefault(x => x.Id == targetId)
                                ?? FilteredOrdnungstherapie.FirstOrDefault(x =>
                                    string.Equals(x.Titel, EditingOrdnungstherapie.Titel, StringComparison.OrdinalIgnoreCase));

        IsEditingExistingOrdnungstherapie = true;
        _snackbar.Show("Ordnungstherapie gespeichert", $"„{EditingOrdnungstherapie.Titel}“ wurde in der Ordnungstherapie-Bibliothek gespeichert.", WpfUiControls.ControlAppearance.Success, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Checkmark24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void DuplicateOrdnungstherapie(HausaufgabeItem? item)
    {
        HausaufgabeItem? source = item ?? SelectedOrdnungstherapie;
        if (source == null) return;

        var copy = source.Clone();
        // The copy keeps every field of the source except the Id.
        copy.Id = Guid.NewGuid().ToString("N");

        MedicationLibraryService.UpsertHausaufgabeItem(copy);
        _allHausaufgabenItems = MedicationLibraryService.LoadHausaufgabenLibrary();
        RefreshFilters();

        SelectedOrdnungstherapie = FilteredOrdnungstherapie.FirstOrDefault(x => x.Id == copy.Id);
        EditingOrdnungstherapie = copy.Clone();
        IsEditingExistingOrdnungstherapie = true;

        _snackbar.Show("Dupliziert", $"„{copy.Titel}“ wurde dupliziert. Du kannst die Kopie unten direkt anpassen und speichern.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Copy24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void DeleteOrdnungstherapie(HausaufgabeItem? item)
    {
        HausaufgabeItem? target = item ?? SelectedOrdnungstherapie;
        if (target == null) return;

        MessageBoxResult confirm = AppDialog.Show($"Möchtest du die Maßnahme „{target.Titel}“ wirklich aus der Ordnungstherapie-Bibliothek entfernen?\n\nHinweis: Bereits bei Patienten gespeicherte Pläne bleiben erhalten.", "Ordnungstherapie-Maßnahme entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes) return;

        // Deletes after confirmation, reloads only this library and resets the form.
        MedicationLibraryService.DeleteHausaufgabeItem(target);
        _allHausaufgabenItems = MedicationLibraryService.LoadHausaufgabenLibrary();
        RefreshFilters();

        NewOrdnungstherapie();
        _snackbar.Show("Entfernt", $"„{target.Titel}“ wurde aus der Bibliothek entfernt.", WpfUiControls.ControlAppearance.Info, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Delete24), TimeSpan.FromSeconds(3));
    }

    // ── System Commands ──────────────────────────────────────

    [RelayCommand]
    private void OpenLink(string? url)
    {
        // Empty or whitespace links do nothing.
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            string cleanUrl = url.Trim();
            if (!cleanUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !cleanUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                cleanUrl = "https://" + cleanUrl;
            }

            // UseShellExecute hands the URL to the shell, which opens it in the default browser;
            // with it off, Process.Start would try to run the URL as a program.
            Process.Start(new ProcessStartInfo(cleanUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure to start the browser is shown as a warning toast instead of escaping the
            // command.
            _snackbar.Show("Link konnte nicht geöffnet werden", ex.Message, WpfUiControls.ControlAppearance.Caution, new WpfUiControls.SymbolIcon(WpfUiControls.SymbolRegular.Warning24), TimeSpan.FromSeconds(3));
        }
    }

    [RelayCommand]
    private void ImportLemniscusJson()
    {
        // Lets the user pick a JSON file for import; the filter offers .json first and all files
        // second.
        var dlg = new OpenFileDialog
        {
            Title = "Lemniscus Therapien / Arzneimittel JSON importieren",
            Filter = "Lemniscus JSON-Datei (*.json)|*.json|Alle Dateien (*.*)|*.*",
            DefaultExt = ".json"
        };

        // Standardmäßig im gewünschten Import-Ordner öffnen
        string defaultPath = @"F:\VS App\HP Praxismanager V2\Lemniscus Import";
        // The start folder is set only when it exists on this machine; otherwise the dialog uses
        // its own default.
        if (Directory.Exists(defaultPath))
        {
            dlg.InitialDirectory = defaultPath;
        }

        // ShowDialog returns a nullable bool, so both Cancel and null end the command.
        if (dlg.ShowDialog() != true) return;

        // The import reports new entries, updated entries, and how many of them were medications
        // and mixtures; any exception from it lands in the error dialog below.
        try
        {
            (int added, int updated, int meds, int mixes) = MedicationLibraryService.ImportFromLemniscusJson(dlg.FileName);

            // Bibliothek neu einlesen und UI aktualisieren
            _allItems = MedicationLibraryService.LoadLibrary();
            // Only the medication library is reloaded; the therapy and Ordnungstherapie lists stay
            // as they were.
            RefreshFilters();

            // Fills a selection only where none exists, so a row the user was already editing
            // stays selected.
            if (FilteredMedikamente.Count > 0 && SelectedMedikament == null)
                SelectedMedikament = FilteredMedikamente[0];
            if (FilteredMischungen.Count > 0 && SelectedMischung == null)
                SelectedMischung = FilteredMischungen[0];

            // The counts come straight from the import result and are shown in a blocking dialog
            // rather than a toast.
            string summary = $"Der Lemniscus-Import wurde erfolgreich durchgeführt!\n\n" +
                             $"• Neu angelegt: {added} Einträge\n" +
                             $"• Bestehende ergänzt: {updated} Einträge\n" +
                             $"• Davon Medikamente & Präparate: {meds}\n" +
                             $"• Davon Eigene Tinkturen & Mischungen: {mixes}\n\n" +
                             $"Alle bestehenden Einträge in SolreTo blieben vollständig erhalten.";

            AppDialog.Show(summary, "Lemniscus-Import erfolgreich", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user; the lists keep their state from before
            // the import.
            AppDialog.Show("Fehler beim Lesen der Lemniscus-JSON-Datei:\n\n" + ex.Message, "Import-Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Adds one sample item to each group that is empty, so a guided tour has something to show,
    /// then switches to the requested tab and fills missing selections.
    /// </summary>
    public void EnsureTourDemoItems(int subTabIndex)
    {
        bool addedAny = false;
        // Medications and mixtures share _allItems, so each is checked separately by IsMischung.
        if (!_allItems.Any(x => !x.IsMischung))
        {
            // The samples are added to the in-memory list only; they are never passed to the
            // service, so the next reload from it drops them.
            _allItems.Add(new RezeptItem
            {
                Id = "TOUR_DEMO_MED",
                Kategorie = "Medikament",
                Praeparat = "Vitamin D3 + K2 Tropfen (Beispiel)",
                PZN = "14285910",
                Menge = "50 ml",
                Darreichungsform = "Tropfen",
                SchemaMo = "5",
                SchemaMi = "0",
                SchemaAb = "0",
                SchemaNa = "0",
                Dosierung = "5 - 0 - 0 - 0 Trp.",
                Einheit = "Trp.",
                Applikation = "oral",
                Einnahmezeitpunkt = "zum Essen",
                Beschreibung = "Zur Unterstützung des Immunsystems und Knochenstoffwechsels (8 Wochen)",
                Anmerkung = "Zu einer fetthaltigen Mahlzeit einnehmen"
            });
            addedAny = true;
        }

        if (!_allItems.Any(x => x.IsMischung))
        {
            _allItems.Add(new RezeptItem
            {
                Id = "TOUR_DEMO_MISCH",
                Kategorie = "Mischung",
                Praeparat = "Leber-Galle-Bittertinktur (Beispiel)",
                Menge = "100 ml",
                Darreichungsform = "Tinktur",
                SchemaMo = "20",
                SchemaMi = "20",
                SchemaAb = "20",
                SchemaNa = "0",
                Dosierung = "20 - 20 - 20 - 0 Trp.",
                Einheit = "Trp.",
                Applikation = "oral",
                Einnahmezeitpunkt = "vor dem Essen",
                Zusammensetzung = "Taraxacum Ø\t\t30.0 ml\nCarduus marianus Ø\t30.0 ml\nChelidonium D4\t\t20.0 ml\nCynara scolymus Ø\t20.0 ml\n\nGesamt:\t100.0 ml",
                Anmerkung = "In etwas lauwarmem Wasser 15 Min. vor den Mahlzeiten (6 Wochen)"
            });
            addedAny = true;
        }

        // The fixed Ids all start with "TOUR_DEMO_", which RemoveTourDemoItems uses to find them
        // again.
        if (_allTherapieItems.Count == 0)
        {
            _allTherapieItems.Add(new TherapieItem
            {
                Id = "TOUR_DEMO_THERAPIE",
                Kategorie = "Infusionstherapie",
                Praeparat = "Hochdosis Vitamin-C-Infusion (Beispiel)",
                Dosierung = "1x wöchentlich",
                Dauer = "4 Wochen",
                Einnahme = "7,5 g Ascorbinsäure in 250 ml NaCl 0,9 % langsam i.v. über ca. 45 Minuten. Bitte vor und nach der Infusion ausreichend stilles Wasser trinken."
            });
            addedAny = true;
        }

        if (_allHausaufgabenItems.Count == 0)
        {
            _allHausaufgabenItems.Add(new HausaufgabeItem
            {
                Id = "TOUR_DEMO_ORDNUNG",
                Kategorie = "Wickel & Hydrotherapie",
                Titel = "Feucht-warmer Leberwickel am Abend (Beispiel)",
                Inhalt = "Ein kleines Handtuch in heißes Wasser (oder Schafgarbentee) tauchen, kräftig auswringen, auf den rechten Oberbauch legen, Wärmflasche darüber und 30 Min. zugedeckt nachruhen."
            });
            addedAny = true;
        }

        // The filters are rebuilt only when a sample was added; otherwise the lists are already up
        // to date.
        if (addedAny)
        {
            RefreshFilters();
        }

        // Set before the selections, so the tab flags update even when nothing had to be added.
        SelectedSubTabIndex = subTabIndex;
        if (SelectedMedikament == null && FilteredMedikamente.Count > 0)
            SelectedMedikament = FilteredMedikamente[0];
        if (SelectedMischung == null && FilteredMischungen.Count > 0)
            SelectedMischung = FilteredMischungen[0];
        if (SelectedTherapie == null && FilteredTherapie.Count > 0)
            SelectedTherapie = FilteredTherapie[0];
        if (SelectedOrdnungstherapie == null && FilteredOrdnungstherapie.Count > 0)
            SelectedOrdnungstherapie = FilteredOrdnungstherapie[0];
    }

    /// <summary>
    /// Removes every entry whose Id starts with "TOUR_DEMO_" from the three master lists and resets
    /// any editor still showing one.
    /// </summary>
    public void RemoveTourDemoItems()
    {
        // Ordinal comparison matches the prefix exactly, case included; entries without an Id are
        // kept.
        int removedMeds = _allItems.RemoveAll(x => x.Id != null && x.Id.StartsWith("TOUR_DEMO_", StringComparison.Ordinal));
        int removedTherapien = _allTherapieItems.RemoveAll(x => x.Id != null && x.Id.StartsWith("TOUR_DEMO_", StringComparison.Ordinal));
        int removedOrdnung = _allHausaufgabenItems.RemoveAll(x => x.Id != null && x.Id.StartsWith("TOUR_DEMO_", StringComparison.Ordinal));

        // When nothing was removed, the lists and selections stay untouched.
        if (removedMeds + removedTherapien + removedOrdnung > 0)
        {
            RefreshFilters();
            // RefreshFilters does not clear a selection whose Id has vanished, so a removed sample
            // can still be selected here; the matching New* command clears it and gives the form a
            // blank item.
            if (SelectedMedikament?.Id?.StartsWith("TOUR_DEMO_", StringComparison.Ordinal) == true)
                NewMedikament();
            if (SelectedMischung?.Id?.StartsWith("TOUR_DEMO_", StringComparison.Ordinal) == true)
                NewMischung();
            if (SelectedTherapie?.Id?.StartsWith("TOUR_DEMO_", StringComparison.Ordinal) == true)
                NewTherapie();
            if (SelectedOrdnungstherapie?.Id?.StartsWith("TOUR_DEMO_", StringComparison.Ordinal) == true)
                NewOrdnungstherapie();
        }
    }
}
