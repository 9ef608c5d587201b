/*
 * Part of a WPF page view model that lists therapy companion sessions and offers actions on them.
 * LoadCompanionsAsync reads notes of category "BegleiterLink", turns each note's JSON into session
 * info, joins it to the patient records, keeps one session per patient, and caches the result in
 * _allCompanionItems. ApplyCompanionFilter then builds the bound list, the empty flag and the tab
 * header from that cache on the UI dispatcher. The commands reload the list, sync every active
 * companion with the server and reload, copy the link or PIN, open a details dialog, or jump to
 * the patient record. HookContracts subscribes to contract refresh events so contracts reload on
 * the dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using Wpf.Ui;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;
using Wpf.Ui.Appearance;
using WpfControls = System.Windows.Controls;
using WpfButton = System.Windows.Controls.Button;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AnamneseInboxViewModel : ObservableObject
{
    /// <summary>
    /// Read by ApplyCompanionFilter: when false, only items with IsActive stay in the visible list.
    /// </summary>
    [ObservableProperty] private bool _showInactiveCompanions = false;
    /// <summary>
    /// Set for the whole run of SyncAllCompanionsAsync so a second click returns at once instead of
    /// starting a parallel sync.
    /// </summary>
    [ObservableProperty] private bool _isSyncingAllCompanions = false;

    private readonly IDatabaseService _db;
    private readonly ISnackbarService _snackbar;
    private readonly INavigationService _navigationService;
    private readonly IPdfGenerationService _pdf;
    private readonly DispatcherTimer _backgroundTimer;

    // General State
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocked))]
    private bool _isUnlocked = false;

    [ObservableProperty]
    private bool _isLoading = false;

    [ObservableProperty]
    private bool _isLimitWarningVisible = false;

    // Form config: Profil-Verwaltung (Multi-Formular-Builder)
    private bool _isSyncingFormProfile;
    private AnamneseFormProfileModel? _activeProfileBacking;

    private const string PendingNoteCategory = "AnamneseAnfrage";

    // Guard gegen mehrere gleichzeitig geöffnete Nachfrage-Dialoge
    private bool _isPromptingUnsavedConfig;

    // ==========================================
    // THERAPIE-BEGLEITER (Patienten-Companion-Modell)
    // ==========================================

    public async Task LoadCompanionsAsync()
    {
        try
        {
            // Each companion session is stored as a patient note whose Inhalt holds the session as
            // JSON.
            var notes = await _db.GetNotesByCategoryAsync("BegleiterLink");
            // Patients are fetched only when there are notes. GroupBy before ToDictionary keeps
            // the first record for a repeated Id, because ToDictionary would throw on duplicate
            // keys.
            var patients = notes.Count == 0
                ? new Dictionary<string, PatientEntity>()
                : (await _db.GetAllPatientsAsync()).GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
            // Case-insensitive matching lets JSON property names bind whatever their casing.
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var items = notes
                .Select(n =>
                {
                    // The per-note try means one malformed note is dropped as null instead of
                    // aborting the whole load.
                    try
                    {
                        if (string.IsNullOrWhiteSpace(n.Inhalt)) return null;
                        var info = JsonSerializer.Deserialize<CompanionSessionInfo>(n.Inhalt, opts);
                        // A session without a SessionId is treated as unusable and skipped.
                        if (info == null || string.IsNullOrWhiteSpace(info.SessionId)) return null;
                        // A missing state or list counts as zero rather than failing.
                        var checkins = info.State?.Checkins?.Count ?? 0;
                        var pendingUploads = info.PendingUploads?.Count ?? 0;
                        return new CompanionOverviewItem
                        {
                            Info = info,
                            Note = n,
                            PatientId = n.PatientId,
                            PatientName = patients.TryGetValue(n.PatientId, out var pat) ? pat.DisplayName : "(Akte nicht gefunden)",
                            CheckinCount = checkins,
                            PendingUploadCount = pendingUploads
                        };
                    }
                    catch { return null; }
                })
                .Where(i => i != null)
                .Select(i => i!)
                // Nur die aktuellste Begleiter-Sitzung pro Patient (alte Sitzungen bleiben als Akten-Notiz erhalten)
                .GroupBy(i => i.PatientId)
                .Select(g => g.OrderByDescending(x => x.UpdatedAt).First())
                .ToList();

            // The unfiltered cache is reused by ApplyCompanionFilter and SyncAllCompanionsAsync
            // without another database read.
            _allCompanionItems = items;
            // The filter replaces bound properties, so it is marshalled to the UI thread. After
            // the awaits above, this method may no longer be running on it.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => ApplyCompanionFilter());
        }
        catch { /* best effort */ }
    }

    private void ApplyCompanionFilter()
    {
        // Before the first load the cache is null, and the filter then works on an empty list.
        var source = _allCompanionItems ?? new List<CompanionOverviewItem>();
        // Counted over the whole cache, not the filtered list, so the header shows totals whatever
        // the search or inactive setting.
        var activeCount = source.Count(i => i.IsActive);
        var expiredCount = source.Count(i => i.IsExpired);

        var query = (CompanionSearchText ?? string.Empty).Trim();

        // Sorts active items first, then by earliest expiry, then newest update. Unlimited
        // sessions sort as DateTime.MaxValue, so they come after every session that has an expiry.
        var filtered = source
            .Where(i => ShowInactiveCompanions || i.IsActive)
            .Where(i =>
                string.IsNullOrEmpty(query) ||
                (i.PatientName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (i.PlanTitle?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (i.StatusText?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderByDescending(i => i.IsActive)
            .ThenBy(i => i.IsUnlimited ? DateTime.MaxValue : i.ExpiresAt)
            .ThenByDescending(i => i.UpdatedAt)
            .ToList();

        // A new collection is assigned instead of mutating the old one, so the bound list is
        // replaced in one property change.
        CompanionItems = new System.Collections.ObjectModel.ObservableCollection<CompanionOverviewItem>(filtered);
        CompanionsEmpty = filtered.Count == 0;

        var header = "Therapie-Begleiter";
        if (activeCount > 0 || expiredCount > 0)
        {
            // Null parts are dropped before joining: 2 active and 0 expired gives
            // "Therapie-Begleiter (2 aktiv)", and 2 and 1 gives "Therapie-Begleiter (2 aktiv, 1
            // abgelaufen)".
            header += $" ({string.Join(", ", new[] { activeCount > 0 ? $"{activeCount} aktiv" : null, expiredCount > 0 ? $"{expiredCount} abgelaufen" : null }.Where(x => x != null))})";
        }
        CompanionTabHeader = header;
    }

    [RelayCommand]
    private async Task RefreshCompanionsAsync()
    {
        await LoadCompanionsAsync();
    }

    [RelayCommand]
    private async Task SyncAllCompanionsAsync()
    {
        // No server sync runs in sandbox mode or while a sync is already in progress.
        if (IsSyncingAllCompanions || _db.IsSandboxMode) return;
        IsSyncingAllCompanions = true;
        try
        {
            // Uses the cache from the last load, deduplicating patient ids case-insensitively so
            // each patient is synced once.
            var activeIds = (_allCompanionItems ?? new List<CompanionOverviewItem>())
                .Where(c => c.IsActive)
                .Select(c => c.PatientId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            int synced = 0;
            foreach (var pid in activeIds)
            {
                // Patients are synced one after another. Only results whose first item is true add
                // to the count shown in the snackbar.
                var r = await CompanionRemoteService.SyncPatientCompanionAsync(_db, pid);
                if (r.Item1) synced++;
            }

            // Reloads so the list reflects what the sync wrote.
            await LoadCompanionsAsync();
            _snackbar.Show("Therapie-Begleiter aktualisiert", $"{synced} aktive Therapie-Begleiter wurden mit dem Server abgeglichen.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.ArrowSync24), TimeSpan.FromSeconds(3));
        }
        finally
        {
            // In finally so an exception during sync still re-enables the command.
            IsSyncingAllCompanions = false;
        }
    }

    [RelayCommand]
    private async Task OpenCompanionDetailsAsync(CompanionOverviewItem? item)
    {
        // When invoked without a parameter, the currently selected row is used.
        if (item == null) item = SelectedCompanionItem;
        if (item == null) return;
        var patient = (await _db.GetAllPatientsAsync()).FirstOrDefault(p => p.Id == item.PatientId);
        if (patient == null)
        {
            // If the record is gone, a minimal patient with just the id and name lets the dialog
            // still open.
            patient = new PatientEntity { Id = item.PatientId, Nachname = item.PatientName };
        }
        var settings = GetPraxisSettings();
        var w = new CompanionShareWindow(patient, item.Info, settings,
            () => _ = OpenCompanionPatientAsync(item)) { Owner = System.Windows.Application.Current.MainWindow };
        w.ShowDialog();
    }

    [RelayCommand]
    private void CopyCompanionLink(CompanionOverviewItem? item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Link)) return;
        // If the clipboard call throws, the method returns quietly and shows no success message.
        try { Clipboard.SetText(item.Link); } catch { return; }
        _snackbar.Show("Link kopiert", $"Der Begleiter-Link für {item.PatientName} liegt in der Zwischenablage.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Link24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private void CopyCompanionPin(CompanionOverviewItem? item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Info.Pin)) return;
        try { Clipboard.SetText(item.Info.Pin); } catch { return; }
        _snackbar.Show("PIN kopiert", $"Der 6-stellige PIN ({item.PinDisplay}) für {item.PatientName} liegt in der Zwischenablage.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Copy24), TimeSpan.FromSeconds(3));
    }

    [RelayCommand]
    private async Task OpenCompanionPatientAsync(CompanionOverviewItem? item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.PatientId)) return;
        var patient = (await _db.GetAllPatientsAsync()).FirstOrDefault(p => p.Id == item.PatientId);
        if (patient == null)
        {
            _snackbar.Show("Fehler", "Patient konnte nicht gefunden werden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
            return;
        }
        // The patient is opened in the patients view model before navigating, so the page shows
        // that record.
        await App.Services.GetRequiredService<PatientsViewModel>().OpenPatientDirectlyByIdAsync(patient.Id, 11);
        _navigationService.Navigate(typeof(PatientsPage));
        // The short delay after navigating comes before the lookup of the page and its tab below.
        await Task.Delay(80);
        try
        {
            var pPage = App.Services?.GetService(typeof(Views.Pages.PatientsPage)) as Views.Pages.PatientsPage;
            // Selects the companion tab if the page and a TabItem of that name are found. Any
            // failure here is ignored.
            if (pPage is System.Windows.FrameworkElement fe && fe.FindName("PatientBegleiterTabItem") is WpfControls.TabItem tab) tab.IsSelected = true;
        }
        catch { }
    }

    private void HookContracts()
    {
        try
        {
            var svc = App.Services?.GetService<ContractRemoteService>();
            if (svc == null) return;
            // The handler posts LoadContractsAsync to the dispatcher because the event may be
            // raised off the UI thread.
            svc.ContractsRefreshed += () =>
            {
                // If Application.Current is null, the null-conditional skips the reload.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () => await LoadContractsAsync());
            };
        }
        catch { }
    }
}
