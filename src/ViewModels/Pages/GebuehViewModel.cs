/*
 * Keeps an editable catalog of fee codes (GebuehCode) in sync with its database table and with
 * other screens. LoadDataAsync makes sure the database exists, seeds the curated GOÄ entries,
 * sorts the codes and holds them in Leistungen. ApplyFilter rebuilds FilteredLeistungen from that
 * list each time the catalog filter, HideGebueh or the search text changes. The add, save, delete,
 * toggle and share commands each use a short-lived context and then call
 * SyncAndNotifyCatalogChangedAsync, which pushes the custom services and refreshes the settings
 * and invoice view models. HideGebueh and SelectedCatalogFilter mirror each other through their
 * change handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class GebuehViewModel : ObservableObject
{
    private readonly ISnackbarService _snackbarService;
    /// <summary>
    /// Set while one filter handler writes the other property. Example: choosing "GOÄ" while
    /// HideGebueh is true sets HideGebueh to false, and without this guard OnHideGebuehChanged
    /// would then reset the filter to "Alle".
    /// </summary>
    private bool _syncingFilter;

    [ObservableProperty]
    private ObservableCollection<GebuehCode> _leistungen = new();

    [ObservableProperty]
    private ObservableCollection<GebuehCode> _filteredLeistungen = new();

    [ObservableProperty]
    private GebuehCode? _selectedLeistung;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _hideGebueh;

    [ObservableProperty]
    private string _selectedCatalogFilter = "Alle";

    /// <summary>
    /// These flags are computed and raise no change events of their own, so NotifyFilterFlags must
    /// be called whenever SelectedCatalogFilter changes.
    /// </summary>
    public bool IsFilterAll => string.Equals(SelectedCatalogFilter, "Alle", StringComparison.OrdinalIgnoreCase);
    public bool IsFilterGebueh => string.Equals(SelectedCatalogFilter, "GebüH", StringComparison.OrdinalIgnoreCase);
    public bool IsFilterGoae => string.Equals(SelectedCatalogFilter, "GOÄ", StringComparison.OrdinalIgnoreCase);
    public bool IsFilterCustom => string.Equals(SelectedCatalogFilter, "Eigene", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Read from AppSession on each get, and LoadDataAsync raises their change events so bindings
    /// read them again after loading.
    /// </summary>
    public bool IsUltra => PraxismanagerV2.Core.AppSession.IsUltra;
    public bool IsUltraAndMaster => PraxismanagerV2.Core.AppSession.IsUltra && PraxismanagerV2.Core.AppSession.IsMaster;

    public GebuehViewModel(ISnackbarService snackbarService)
    {
        _snackbarService = snackbarService;
        // The load is started but not awaited, so both collections stay empty until it finishes on
        // the dispatcher.
        _ = LoadDataAsync();
    }

    public async Task LoadDataAsync()
    {
        using var db = new GebuehDbContext();
        await db.Database.EnsureCreatedAsync();
        // Seeding runs before the read so the curated GOÄ entries are part of the loaded list.
        await GoaeCatalogHelper.EnsureSeededAsync(db, false);
        var list = await db.GebuehCodes.ToListAsync();
        // Orders by the number the helper extracts from Ziffer, and uses the full Ziffer string
        // only to order codes that share that number.
        var sorted = list
            .OrderBy(x => GoaeCatalogHelper.ExtractSortNumber(x.Ziffer))
            .ThenBy(x => x.Ziffer)
            .ToList();

        // Bound collections must be changed on the UI thread, and the code after the awaits above
        // may not be running on it.
        Application.Current.Dispatcher.Invoke(() =>
        {
            OnPropertyChanged(nameof(IsUltra));
            OnPropertyChanged(nameof(IsUltraAndMaster));
            // Clearing and refilling keeps the same collection instance that the bindings already
            // hold.
            Leistungen.Clear();
            foreach (var item in sorted)
            {
                Leistungen.Add(item);
            }

            ApplyFilter();
        });
    }

    private void NotifyFilterFlags()
    {
        OnPropertyChanged(nameof(IsFilterAll));
        OnPropertyChanged(nameof(IsFilterGebueh));
        OnPropertyChanged(nameof(IsFilterGoae));
        OnPropertyChanged(nameof(IsFilterCustom));
    }

    [RelayCommand]
    private void SetCatalogFilter(string? mode)
    {
        // Null or blank falls back to "Alle". An unknown mode makes every IsFilter flag false, and
        // ApplyFilter then shows all catalogs, the same as "Alle".
        SelectedCatalogFilter = string.IsNullOrWhiteSpace(mode) ? "Alle" : mode!;
    }

    [RelayCommand]
    private async Task ImportGoaeCatalogAsync()
    {
        int changed;
        using (var db = new GebuehDbContext())
        {
            await db.Database.EnsureCreatedAsync();
            // The count returned by the helper only decides which message is shown below.
            changed = await GoaeCatalogHelper.EnsureSeededAsync(db, false);
        }

        await LoadDataAsync();
        // Switching to the GOÄ view runs OnSelectedCatalogFilterChanged, which clears HideGebueh
        // and filters the list again.
        SelectedCatalogFilter = "GOÄ";
        await SyncAndNotifyCatalogChangedAsync();

        var msg = changed > 0
            ? $"{changed} GOÄ-Positionen wurden in den Leistungskatalog aufgenommen."
            : $"Alle {GoaeCatalogHelper.CuratedEntries.Count} kuratierten GOÄ-Ziffern sind bereits im Katalog aktiv.";

        _snackbarService.Show("GOÄ-Katalog bereit", msg,
            Wpf.Ui.Controls.ControlAppearance.Success,
            new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(3));
    }

    private void ApplyFilter()
    {
        FilteredLeistungen.Clear();
        var filtered = Leistungen.AsEnumerable();

        // Checked first, so HideGebueh limits the list to custom items whatever catalog mode is
        // selected. The GOÄ branch keeps any code the helper marks as GOÄ, even a custom one.
        if (IsFilterCustom || HideGebueh)
        {
            filtered = filtered.Where(l => l.IsCustom);
        }
        else if (IsFilterGebueh)
        {
            filtered = filtered.Where(l => !l.IsCustom && !GoaeCatalogHelper.IsGoaeCode(l));
        }
        else if (IsFilterGoae)
        {
            filtered = filtered.Where(l => GoaeCatalogHelper.IsGoaeCode(l));
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Lowercases both the query and the fields and matches substrings, skipping null
            // fields. For example, "neu" matches a newly added item whose Ziffer is "NEU".
            var lower = SearchText.ToLower();
            filtered = filtered.Where(l =>
                (l.Leistung != null && l.Leistung.ToLower().Contains(lower)) ||
                (l.Ziffer != null && l.Ziffer.ToLower().Contains(lower)) ||
                (l.Profil != null && l.Profil.ToLower().Contains(lower)));
        }

        foreach (var item in filtered)
        {
            FilteredLeistungen.Add(item);
        }
    }

    [RelayCommand]
    private async Task AddNewCustomLeistungAsync()
    {
        // The item is saved before it appears in the list. It is placed at index 0 regardless of
        // the sort order, so it stays first until the next reload.
        var newItem = new GebuehCode
        {
            Ziffer = "NEU",
            Leistung = "Neue Eigene Leistung",
            Betrag = 0,
            Faktor = 1.0,
            IsCustom = true,
            Profil = "Standard"
        };

        using var db = new GebuehDbContext();
        db.GebuehCodes.Add(newItem);
        await db.SaveChangesAsync();

        Leistungen.Insert(0, newItem);
        ApplyFilter();
        // Selected after filtering. If the current search text excludes the item, it is selected
        // but not visible.
        SelectedLeistung = newItem;

        await SyncAndNotifyCatalogChangedAsync();
    }

    [RelayCommand]
    private async Task SaveLeistungAsync()
    {
        using var db = new GebuehDbContext();
        // Marks every code in the full list as modified, so the save writes all rows and not only
        // the edited ones.
        foreach (var item in Leistungen)
        {
            db.GebuehCodes.Update(item);
        }

        await db.SaveChangesAsync();
        await SyncAndNotifyCatalogChangedAsync();

        _snackbarService.Show("Gespeichert", "Der Katalog wurde erfolgreich aktualisiert.",
            Wpf.Ui.Controls.ControlAppearance.Success,
            new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Save24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private async Task DeleteLeistungAsync()
    {
        if (SelectedLeistung == null) return;

        // Only custom items may be removed. Official codes are stopped here with a warning.
        if (!SelectedLeistung.IsCustom)
        {
            _snackbarService.Show("Sperre", "Offizielle GebüH- und GOÄ-Ziffern können nicht gelöscht werden.",
                Wpf.Ui.Controls.ControlAppearance.Caution,
                new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.LockClosed24), TimeSpan.FromSeconds(3));
            return;
        }

        // Keeps the reference because SelectedLeistung is cleared afterwards and may change while
        // the save is awaited.
        var codeToDelete = SelectedLeistung;
        using var db = new GebuehDbContext();
        db.GebuehCodes.Remove(codeToDelete);
        await db.SaveChangesAsync();

        Leistungen.Remove(codeToDelete);
        ApplyFilter();
        SelectedLeistung = null;

        await SyncAndNotifyCatalogChangedAsync();

        _snackbarService.Show("Gelöscht", "Die eigene Leistung wurde erfolgreich entfernt.",
            Wpf.Ui.Controls.ControlAppearance.Success,
            new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Delete24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private async Task ToggleGlobalLeistungAsync()
    {
        // No flag is changed here. The selected custom item is written as it currently is, and the
        // other screens are then synced.
        if (SelectedLeistung == null || !SelectedLeistung.IsCustom) return;

        using (var db = new GebuehDbContext())
        {
            db.GebuehCodes.Update(SelectedLeistung);
            await db.SaveChangesAsync();
        }

        await SyncAndNotifyCatalogChangedAsync();
    }

    private async Task SyncAndNotifyCatalogChangedAsync()
    {
        // Pushes first, then refreshes the other view models. Each one that cannot be resolved
        // from App.Services is skipped.
        await PraxismanagerV2.Helpers.CatalogShareService.PushUserCustomServicesAsync();

        if (App.Services?.GetService(typeof(SettingsViewModel)) is SettingsViewModel settingsVm)
        {
            // The settings refresh is sent to the UI thread because this method may resume on
            // another thread after the push.
            Application.Current.Dispatcher.Invoke(() => settingsVm.RefreshSelectedPriceProfileCatalog());
        }

        if (App.Services?.GetService(typeof(InvoicesViewModel)) is InvoicesViewModel invoicesVm)
        {
            await invoicesVm.RefreshCatalogFromExternalAsync();
        }
    }

    [RelayCommand]
    private void ToggleSelectAllCustom()
    {
        var customItems = Leistungen.Where(l => l.IsCustom).ToList();
        if (!customItems.Any()) return;

        // If any custom item is unselected, all are selected; otherwise all are deselected.
        // Selecting also switches to the custom-only view, but deselecting leaves the filter as it
        // is.
        var anyNotSelected = customItems.Any(l => !l.IsSelected);
        foreach (var item in customItems)
        {
            item.IsSelected = anyNotSelected;
        }

        if (anyNotSelected && !HideGebueh)
        {
            HideGebueh = true;
        }
    }

    [RelayCommand]
    private async Task ShareCustomLeistungenAsync(GebuehCode? singleTarget = null)
    {
        // Writes the whole list before sharing so that the push and the dialog work with the
        // current edits. This happens even when no custom items exist.
        using (var db = new GebuehDbContext())
        {
            foreach (var item in Leistungen)
            {
                db.GebuehCodes.Update(item);
            }

            await db.SaveChangesAsync();
        }

        await SyncAndNotifyCatalogChangedAsync();

        var custom = Leistungen.Where(l => l.IsCustom).ToList();
        if (!custom.Any())
        {
            _snackbarService.Show("Hinweis", "Es sind noch keine eigenen Leistungen zum Teilen vorhanden.",
                Wpf.Ui.Controls.ControlAppearance.Caution,
                new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Info24), TimeSpan.FromSeconds(3));
            return;
        }

        // Receives every custom item plus the optional single target. The success message appears
        // only when the dialog returns true and at least one item was sent.
        var dlg = new PraxismanagerV2.Views.Windows.CatalogShareWindow("services", null, null, custom, singleTarget);
        if (dlg.ShowDialog() == true && dlg.SentCount > 0)
        {
            _snackbarService.Show("Geteilt", "Eigene Leistung(en) wurden an " + dlg.RecipientSummary + " gesendet (erscheint in der Glocke).",
                Wpf.Ui.Controls.ControlAppearance.Success,
                new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Send24), TimeSpan.FromSeconds(4));
        }
    }

    /// <summary>
    /// Each change to the search text filters the list again.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnHideGebuehChanged(bool value)
    {
        if (!_syncingFilter)
        {
            _syncingFilter = true;
            try
            {
                // True maps to "Eigene" and false to "Alle". Setting it runs the other handler,
                // which skips writing back because of the guard.
                SelectedCatalogFilter = value ? "Eigene" : "Alle";
                NotifyFilterFlags();
            }
            finally
            {
                _syncingFilter = false;
            }
        }

        ApplyFilter();
    }

    partial void OnSelectedCatalogFilterChanged(string value)
    {
        if (!_syncingFilter)
        {
            _syncingFilter = true;
            try
            {
                // Only "Eigene" turns HideGebueh on. Every other mode turns it off.
                HideGebueh = string.Equals(value, "Eigene", StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                _syncingFilter = false;
            }
        }

        NotifyFilterFlags();
        // Runs after both properties agree, so the list reflects the final combined filter state.
        ApplyFilter();
    }
}
