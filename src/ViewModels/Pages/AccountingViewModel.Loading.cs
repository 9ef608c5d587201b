/*
 * Loads invoices, cashbook entries, commissions, recurring expenses and held invoice drafts
 * through the database service into cached lists, then derives revenue, expenses, profit, a tax
 * reserve and the § 19 UStG turnover figure from those caches. LoadDataAsync runs
 * LoadDataCoreAsync under _loadDataLock, so only one reload fills the caches at a time.
 * LoadDataCoreAsync books due recurring expenses first, rebuilds the profile and practitioner
 * filter lists, refills _allLoadedInvoices, OverdueInvoices, HeldInvoiceGroups, _allLoadedExpenses
 * and _rawCommissions, and only then calls CalculateTotalsAndApplyFilters, which reads those
 * caches. After the lock is released, attachment file names are collected and a background sync is
 * started without being awaited.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Windows;
using PraxismanagerV2.Views.Pages;
using Wpf.Ui;
using Wpf.Ui.Controls;
using SysMath = System.Math;


namespace PraxismanagerV2.ViewModels.Pages;


public partial class AccountingViewModel : ObservableObject
{
    /// <summary>
    /// Works only on the in-memory caches, so it must run after LoadDataCoreAsync has filled them.
    /// A null profile selection or the "ALL" entry leaves invoices, expenses and commissions
    /// unfiltered.
    /// </summary>
    public void CalculateTotalsAndApplyFilters()
    {
        ApplyFilter();

        var filteredExpenses = _allLoadedExpenses.AsEnumerable();
        var filteredInvoices = _allLoadedInvoices.AsEnumerable();
        var filteredCommissions = _rawCommissions.AsEnumerable();

        if (SelectedExpenseProfile != null && SelectedExpenseProfile.Id != "ALL")
        {
            filteredExpenses = filteredExpenses.Where(e => e.Entry.ProfilId == SelectedExpenseProfile.Id);
            filteredInvoices = filteredInvoices.Where(i => i.Invoice.ProfilId == SelectedExpenseProfile.Id);
            filteredCommissions = filteredCommissions.Where(c => c.ProfilId == SelectedExpenseProfile.Id);
        }

        // Nur Ausgehende anzeigen
        CashbookEntries = new ObservableCollection<ExpenseDisplayModel>(
            filteredExpenses.Where(e => e.Entry.BetragAusgang != 0));

        // Invoices with Zahlart "Storno" count only when the invoice they reference was paid,
        // either by having a ZahlungsDatum or a BetragBezahlt above zero, and when no filtered
        // expense shares their invoice number. Such invoices are summed without a reminder fee,
        // while all other invoices include their Mahngebuehr.
        decimal revenue = 0;
        foreach (var inv in filteredInvoices)
        {
            if (inv.Invoice.Zahlart == "Storno")
            {
                // The original is looked up in the full invoice cache rather than the
                // profile-filtered set, so it is found even when it belongs to a different
                // profile.
                var matchingOriginal = _allLoadedInvoices.FirstOrDefault(x => x.Invoice.Id == inv.Invoice.StornoReferenceId);
                if (matchingOriginal != null && (matchingOriginal.Invoice.ZahlungsDatum.HasValue || matchingOriginal.Invoice.BetragBezahlt > 0))
                {
                    bool isExc = filteredExpenses.Any(e => e.Entry.BelegNummer == inv.Invoice.RechnungsNummer);
                    if (!isExc)
                    {
                        revenue += inv.Invoice.GetRevenueFlowsWithTax(0).Sum(f => f.Item3);
                    }
                }
            }
            else
            {
                revenue += inv.Invoice.GetRevenueFlowsWithTax(inv.Mahngebuehr).Sum(f => f.Item3);
            }
        }
        
        revenue += filteredCommissions.Sum(c => c.BetragNetto);

        // Profit is revenue minus outgoing cashbook amounts. For example, revenue 3,000 and
        // expenses 1,200 give a TotalProfit of 1,800.
        var expenses = filteredExpenses.Sum(x => x.Entry.BetragAusgang);

        TotalRevenue = revenue;
        TotalExpenses = expenses;
        TotalProfit = TotalRevenue - expenses;

        // §19 UStG — Umsätze = bezahlte Rechnungsteile (netto) im Kalenderjahr + Kommissionen.
        var praxisForKu = GetPraxisSettings();
        int curYear = DateTime.Today.Year;
        decimal totalUmsatzKu = 0m;
        decimal taxBuffer = 0m;

        // This second pass covers only the current calendar year and skips canceled invoices. Tax
        // from revenue flows that include the reminder fee is added to the buffer before the
        // exclusion check, so invoices excluded from the § 19 statistic still feed the tax buffer.
        // Net turnover is taken from flows without the fee.
        foreach (var inv in filteredInvoices)
        {
            if (inv.Invoice.IsCanceled)
                continue;

            bool isExcluded = IsInvoiceExcludedFromKuStatistic(inv.Invoice);
            foreach (var rev in inv.Invoice.GetRevenueFlowsWithTax(inv.Mahngebuehr))
            {
                if (rev.Date.Year == curYear)
                    taxBuffer += rev.TaxAmount;
            }
            if (isExcluded)
                continue;

            foreach (var rev in inv.Invoice.GetRevenueFlowsWithTax(0))
            {
                if (rev.Date.Year == curYear)
                    totalUmsatzKu += rev.NetAmount;
            }
        }

        // A commission is left out of the § 19 turnover only when it is a legacy entry with
        // KategorieKey "Altsystem", no VAT amount, a rate of zero or below, and a profile in
        // small-business mode. Its VAT amount is added to the tax buffer in every case.
        foreach (var c in filteredCommissions.Where(c => c.Datum.Year == curYear))
        {
            bool isKuLegacy = c.KategorieKey == "Altsystem" && c.MwStBetrag == 0 && c.MwStProzent <= 0
                              && IsKleinunternehmerTaxMode(GetProfileTaxMode(praxisForKu, c.ProfilId));
            if (!isKuLegacy)
                totalUmsatzKu += c.BetragNetto + c.MwStBetrag;
            
            taxBuffer += c.MwStBetrag;
        }

        // Turnover is clamped at zero, so the percentage and the info text never show a negative
        // value.
        totalUmsatzKu = SysMath.Max(0m, totalUmsatzKu);
        // A reserve of 25 % is taken only on positive profit and rounded to cents, with halves
        // rounded away from zero. For example, a profit of 1,000.02 gives 250.005, which becomes
        // 250.01; a loss gives 0.
        var ustVorauszahlung = TotalProfit > 0 ? SysMath.Round(TotalProfit * 0.25m, 2, MidpointRounding.AwayFromZero) : 0m;
        EstimatedTaxReserve = ustVorauszahlung + SysMath.Max(0m, taxBuffer);
        // This value can become negative when the reserve is larger than the profit.
        NetAvailableAfterTax = TotalProfit - EstimatedTaxReserve;

        // The bar is capped at 100 % against the 25,000 € limit. For example, a turnover of 12,500
        // € gives 50 %. Above 25,000 € the text switches to the over-limit wording, while the bar
        // stays at 100.
        double percentKu = SysMath.Min(100, (double)(totalUmsatzKu / 25000m * 100));
        KleinunternehmerProgressPercent = SysMath.Max(0, percentKu);
        KleinunternehmerInfoText = totalUmsatzKu <= 25000m
            ? $"§ 19 UStG ({curYear}): {totalUmsatzKu:N0} € / 25.000 € ({percentKu:N0} %)"
            : $"§ 19 UStG ({curYear}): {totalUmsatzKu:N0} € (> 25.000 € Vorjahresgrenze)";

        // Summed over every overdue invoice, without applying the profile filter used above.
        OverdueTotalAmount = OverdueInvoices.Sum(x => x.OffenerBetrag);
    }

    /// <summary>
    /// _isCheckingRecurring makes a second call return immediately while a booking run is still in
    /// progress; the finally block clears the flag even after a failure. Errors are swallowed, so
    /// any entries booked before the failure stay saved.
    /// </summary>
    private async Task CheckAndBookRecurringExpensesAsync()
    {
        if (_isCheckingRecurring) return;
        _isCheckingRecurring = true;

        try
        {
            var recurrings = await _databaseService.GetAllRecurringExpensesAsync();
            bool anyBooked = false;
            int bookedCount = 0;

            foreach (var abo in recurrings.Where(a => a.IsActive))
            {
                // Solange der Buchungs-Termin heute oder in der Vergangenheit liegt, Eingaben anlegen
                while (abo.NextDueDate.Date <= DateTime.Today)
                {
                    // The receipt number combines the due date as yyMMdd with four uppercase hex
                    // characters taken from a new GUID. When the item has no tax treatment set,
                    // "Standard" is used.
                    var entry = new CashbookEntryEntity
                    {
                        Datum = abo.NextDueDate,
                        BelegNummer = $"AUTO-{abo.NextDueDate:yyMMdd}-{Guid.NewGuid().ToString("N").Substring(0, 4).ToUpper()}",
                        Beschreibung = abo.Beschreibung + " (Auto-Buchung)",
                        Kategorie = abo.Kategorie,
                        Zahlart = "EÜR",
                        BetragAusgang = abo.BetragAusgang,
                        BetragEingang = 0,
                        TaxTreatment = string.IsNullOrWhiteSpace(abo.TaxTreatment) ? "Standard" : abo.TaxTreatment,
                        ReverseChargeTaxRate = abo.ReverseChargeTaxRate,
                        ReverseChargeTaxAmount = abo.ReverseChargeTaxAmount,
                        ProfilId = abo.ProfilId,
                        AttachmentFile = abo.AttachmentFile
                    };

                    await _databaseService.SaveCashbookEntryAsync(entry);

                    // Nächstes Fälligkeitsdatum fortschreiben
                    if (abo.Interval == "Wöchentlich") abo.NextDueDate = abo.NextDueDate.AddDays(7);
                    else if (abo.Interval == "Monatlich") abo.NextDueDate = abo.NextDueDate.AddMonths(1);
                    else if (abo.Interval == "Vierteljährlich") abo.NextDueDate = abo.NextDueDate.AddMonths(3);
                    else if (abo.Interval == "Jährlich") abo.NextDueDate = abo.NextDueDate.AddYears(1);
                    else abo.NextDueDate = abo.NextDueDate.AddMonths(1);

                    // The item is saved after each booking, so its stored due date always moves
                    // forward together with the entries already written.
                    await _databaseService.SaveRecurringExpenseAsync(abo);
                    anyBooked = true;
                    bookedCount++;
                }
            }

            if (anyBooked)
            {
                _snackbarService.Show(
                    "Abo-Buchung",
                    $"{bookedCount} wiederkehrende Ausgabe(n) wurden automatisch verbucht.",
                    ControlAppearance.Info,
                    new SymbolIcon(SymbolRegular.Checkmark24, 14),
                    TimeSpan.FromSeconds(6));
            }
        }
        catch (Exception)
        {
            // Hintergrund-Buchung ist bestmöglich, UI soll nicht blockieren
        }
        finally
        {
            _isCheckingRecurring = false;
        }
    }

    /// <summary>
    /// The list is cleared first. If the database call fails, the error is swallowed and the list
    /// may remain empty.
    /// </summary>
    private async Task LoadRecurringExpensesListAsync()
    {
        try
        {
            var all = await _databaseService.GetAllRecurringExpensesAsync();
            RecurringExpenses.Clear();
            foreach (var r in all.OrderBy(x => x.NextDueDate))
            {
                RecurringExpenses.Add(new RecurringExpenseDisplayModel { Entity = r });
            }
        }
        catch { }
    }

    /// <summary>
    /// The lock makes concurrent reloads run one after another. The attachment sync runs after the
    /// lock is released and fetches commissions a second time, because _rawCommissions is only read
    /// under the lock.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        await _loadDataLock.WaitAsync();
        try
        {
            await LoadDataCoreAsync();
        }
        finally
        {
            _loadDataLock.Release();
        }

        try
        {
            var comms = await _databaseService.GetAllCommissionsAsync();
            var belegNamen = _allLoadedExpenses.Select(e => e.Entry.AttachmentFile)
                .Concat(RecurringExpenses.Select(r => r.Entity.AttachmentFile))
                .Concat(comms.Select(c => c.AttachmentFile))
                .ToList();
            // The sync task is started and not awaited, so its errors do not reach this method or
            // its caller.
            _ = Task.Run(() => BelegCloudHelper.SyncMissingAsync(belegNamen));
        }
        catch { }
    }

    private async Task LoadDataCoreAsync()
    {
        // Booking runs first so that newly created recurring entries are already present when the
        // cashbook is loaded below.
        await CheckAndBookRecurringExpensesAsync();

        // Ordner-Filter für Auswertungen und Buchhaltung (nur Premium+ Tarif)
        var praxis = GetPraxisSettings();
        bool isPro = praxis.LicenseTier == "PREM" || praxis.LicenseTier == "PREMIUM" || praxis.LicenseTier == "ULTRA";
        // The previous selection is restored by its id. If that profile no longer exists, the
        // first entry ("ALL") is selected.
        string previousProfileId = SelectedExpenseProfile?.Id ?? "ALL";
        AvailableProfiles.Clear();
        AvailableProfiles.Add(new StammdatenProfil { Id = "ALL", ProfilName = "Alle Geschäftszweige (Gesamt)" });
        var mainProf = new StammdatenProfil
        {
            Id = "MAIN",
            ProfilName = string.IsNullOrWhiteSpace(praxis.PraxisName)
                ? "Hauptprofil"
                : "Hauptprofil (" + praxis.PraxisName + ")"
        };
        AvailableProfiles.Add(mainProf);
        // Extra profiles are offered only for the PREM, PREMIUM and ULTRA tiers, and only when at
        // least one extra profile exists; otherwise the selector is hidden.
        if (isPro && praxis.ZusatzProfile != null && praxis.ZusatzProfile.Any())
        {
            foreach (var p in praxis.ZusatzProfile)
                AvailableProfiles.Add(p);
            ShowProfileSelector = true;
        }
        else
        {
            ShowProfileSelector = false;
        }
        SelectedExpenseProfile = AvailableProfiles.FirstOrDefault(p => p.Id == previousProfileId)
                                 ?? AvailableProfiles.FirstOrDefault();

        // 1. Alle Rechnungen laden (für Umsatz & Offene)
        var allInvoices = await _databaseService.GetAllInvoicesAsync();

        // Held invoices are kept out of the main list and sorted by invoice number as strings,
        // newest first.
        var sortedInvoices = allInvoices
            .Where(i => !i.IsZurueckgehalten)
            .OrderByDescending(i => i.RechnungsNummer)
            .ToList();
            
        // Held invoices are passed on here, excluding canceled ones.
        await LoadHeldInvoicesAsync(allInvoices.Where(i => i.IsZurueckgehalten && !i.IsCanceled).ToList());

        PatientInvoiceDisplayModel.ApplyPraxisSettings(praxis);
        _allLoadedInvoices.Clear();
        OverdueInvoices.Clear();

        foreach (var inv in sortedInvoices)
        {
            // The patient is fetched separately for each invoice. When no patient is found, a
            // fallback name is taken from the invoice itself.
            var pat = await _databaseService.GetPatientAsync(inv.PatientId);
            string patientName = pat != null ? pat.DisplayName : inv.GetFallbackPatientDisplayName();

            // Mahngebühr berechnen
            decimal fee = 0m;
            // A reminder fee applies only to invoices that are not canceled, not a "Storno", not
            // waived, and whose reminder level has reached the configured level.
            if (!inv.IsCanceled && 
                inv.ReminderLevel >= praxis.MahngebuehrAbStufe && 
                inv.Zahlart != "Storno" && 
                !inv.IsMahngebuehrErlassen)
            {
                fee = praxis.Mahngebuehr;
            }

            var model = new InvoiceDisplayModel
            {
                Invoice = inv,
                PatientName = patientName,
                Mahngebuehr = fee
            };
            _allLoadedInvoices.Add(model);

            if (model.IsOffen && model.DaysOverdue > 0)
            {
                OverdueInvoices.Add(model);
            }
        }

        // 2. Kassenbuch & Ausgaben
        var allRawExpenses = await _databaseService.GetAllCashbookEntriesAsync();

        _allLoadedExpenses.Clear();
        // Entries are ordered newest first, by booking date and then by creation time.
        foreach (var exp in allRawExpenses.OrderByDescending(e => e.Datum).ThenByDescending(x => x.CreatedAt))
        {
            // The name stays "Hauptprofil" for MAIN and for any id not found in AvailableProfiles.
            // This includes extra profiles when the tier does not list them.
            string pName = "Hauptprofil";
            if (exp.ProfilId != "MAIN")
            {
                var p = AvailableProfiles.FirstOrDefault(x => x.Id == exp.ProfilId);
                if (p != null) pName = p.ProfilName;
            }

            _allLoadedExpenses.Add(new ExpenseDisplayModel { Entry = exp, ProfilName = pName });
        }

        _rawCommissions = await _databaseService.GetAllCommissionsAsync();

        // Ultra: Behandler aus Nutzerverwaltung (voller Umfang der dropdownList), ergänzt durch Snapshot der Rechnungen.
        IsUltraMode = AppSession.IsUltra
                      || string.Equals(praxis.LicenseTier, "ULTRA", StringComparison.OrdinalIgnoreCase);
        if (IsUltraMode)
        {
            var prevPract = SelectedPractitionerFilter;
            var practSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hasUnassigned = false;
            // Each user is labelled with the trimmed display name, or the username if that is
            // blank. Blank labels and "System Admin" are skipped. If loading users fails, only the
            // names taken from invoices are used.
            try
            {
                var allUsers = await _databaseService.GetAllUsersAsync();
                foreach (var u in allUsers)
                {
                    var label = string.IsNullOrWhiteSpace(u.DisplayName)
                        ? (u.Username?.Trim() ?? "")
                        : u.DisplayName.Trim();
                    if (string.IsNullOrWhiteSpace(label)) continue;
                    if (string.Equals(label, "System Admin", StringComparison.OrdinalIgnoreCase)) continue;
                    practSet.Add(label);
                }
            }
            catch { }

            // Invoices with no practitioner name snapshot add the "Ohne Zuordnung" option. The set
            // ignores case, so names that differ only in case appear once, using the spelling seen
            // first.
            foreach (var im in _allLoadedInvoices)
            {
                if (string.IsNullOrWhiteSpace(im.Invoice.Snapshot_DocumentName))
                    hasUnassigned = true;
                else
                    practSet.Add(im.Invoice.Snapshot_DocumentName.Trim());
            }

            // The option order is "Alle Behandler", then the names sorted case-insensitively in
            // the current culture, then "Ohne Zuordnung" when needed.
            var opts = new List<string> { "Alle Behandler" };
            opts.AddRange(practSet.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));
            if (hasUnassigned)
                opts.Add("Ohne Zuordnung");

            PractitionerFilterOptions = new ObservableCollection<string>(opts);
            // The earlier choice is kept if it still exists; otherwise the selection falls back to
            // "Alle Behandler".
            SelectedPractitionerFilter = opts.FirstOrDefault(x =>
                string.Equals(x, prevPract, StringComparison.OrdinalIgnoreCase)) ?? "Alle Behandler";
        }

        // Totals are computed only after all caches have been refilled. The recurring list is
        // reloaded afterwards and does not affect the totals.
        CalculateTotalsAndApplyFilters();
        await LoadRecurringExpensesListAsync();
    }

    private async Task LoadHeldInvoicesAsync(List<InvoiceEntity> heldInvoices)
    {
        var groups = new List<HeldInvoiceGroup>();
        // Drafts are grouped by patient and profile, with a null profile treated as MAIN. Two
        // drafts for the same patient under different profiles therefore form separate groups.
        var groupedByIdAndProfile = heldInvoices.GroupBy(i => new { i.PatientId, ProfilId = i.ProfilId ?? "MAIN" });

        var allPatients = await _databaseService.GetAllPatientsAsync();
        var praxis = GetPraxisSettings();

        foreach (var g in groupedByIdAndProfile)
        {
            var p = allPatients.FirstOrDefault(x => x.Id == g.Key.PatientId) ?? g.First().CreateFallbackPatient();
            string profName = "Hauptprofil";
            // Profile names are resolved from the practice settings directly, not from
            // AvailableProfiles, so they appear regardless of the license tier.
            if (g.Key.ProfilId != "MAIN" && praxis.ZusatzProfile != null)
            {
                var matched = praxis.ZusatzProfile.FirstOrDefault(x => x.Id == g.Key.ProfilId);
                if (matched != null) profName = matched.ProfilName;
            }

            groups.Add(new HeldInvoiceGroup
            {
                Patient = p,
                ProfilId = g.Key.ProfilId,
                ProfilName = profName,
                Invoices = g.OrderBy(i => i.BehandlungsDatum).ToList()
            });
        }

        // Groups are sorted by the patient's last name, and the invoices within each group by
        // treatment date.
        groups = groups.OrderBy(g => g.Patient.Nachname).ToList();

        // Update on UI thread
        Application.Current.Dispatcher.Invoke(() =>
        {
            HeldInvoiceGroups.Clear();
            foreach (var g in groups) HeldInvoiceGroups.Add(g);
        });
    }

    [RelayCommand]
    private async Task EditDraftAsync(InvoiceEntity draft)
    {
        if (draft == null) return;
        var invoicesVm = App.Services.GetRequiredService<InvoicesViewModel>();
        var nav = App.Services.GetRequiredService<INavigationService>();
        // The draft is loaded before navigating, so the invoices page opens with it already in
        // place.
        await invoicesVm.LoadDraftAsync(draft);
        nav.Navigate(typeof(InvoicesPage));
    }

    [RelayCommand]
    private async Task DeleteDraftAsync(InvoiceEntity draft)
    {
        if (draft == null) return;
        // Nothing is deleted unless the user confirms. After deleting, a full reload rebuilds
        // every list and total.
        var res = AppDialog.Show($"Möchtest du diesen Entwurf vom {draft.BehandlungsDatum:dd.MM.yyyy} wirklich verwerfen?",
                                 "Verwerfen", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (res == System.Windows.MessageBoxResult.Yes)
        {
            await _databaseService.DeleteInvoiceAsync(draft);
            await LoadDataAsync();
        }
    }

    // Exemption text of a document's profile: a blank id or "MAIN" (or an extra profile without its
    // own text) uses the practice-wide value.
    private static string GetProfileTaxMode(PracticeSettingsModel praxis, string? profilId)
    {
        if (!string.IsNullOrWhiteSpace(profilId) && profilId != "MAIN" && praxis.ZusatzProfile != null)
        {
            // Profile ids are compared without regard to case. A matching profile with a blank
            // exemption text falls through to the practice-wide value.
            var sp = praxis.ZusatzProfile.FirstOrDefault(p => string.Equals(p.Id, profilId, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(sp?.UmsatzsteuerBefreiung))
                return sp.UmsatzsteuerBefreiung;
        }
        // A null practice value becomes an empty string, so callers can use Contains without a
        // null check.
        return praxis.UmsatzsteuerBefreiung ?? string.Empty;
    }

    /// <summary>
    /// This is a plain substring test. For example, "Kleinunternehmer gemäß §19 UStG" matches,
    /// while a blank value never does.
    /// </summary>
    private static bool IsKleinunternehmerTaxMode(string? ust) =>
        !string.IsNullOrWhiteSpace(ust) &&
        (ust.Contains("§ 19", StringComparison.OrdinalIgnoreCase) ||
         ust.Contains("§19", StringComparison.OrdinalIgnoreCase) ||
         ust.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase));

    // Turnover exempt under § 4 Nr. 14 UStG (medical treatment) does not count toward the § 19 limit.
    private bool IsInvoiceExcludedFromKuStatistic(InvoiceEntity invoice)
    {
        // An invoice with any VAT amount other than zero always counts toward the statistic,
        // whatever its exemption text says.
        if (invoice.SummeMwSt != 0m) return false;
        // The invoice's own exemption text takes precedence; only when it is blank is the profile
        // or practice text used.
        string ust = string.IsNullOrWhiteSpace(invoice.UmsatzsteuerBefreiung)
            ? GetProfileTaxMode(GetPraxisSettings(), invoice.ProfilId)
            : invoice.UmsatzsteuerBefreiung;
        return ust.Contains("§ 4", StringComparison.OrdinalIgnoreCase) ||
               ust.Contains("§4", StringComparison.OrdinalIgnoreCase) ||
               ust.Contains("Nr. 14", StringComparison.OrdinalIgnoreCase) ||
               ust.Contains("Heilpraktiker", StringComparison.OrdinalIgnoreCase) ||
               ust.Contains("Heilbehandlung", StringComparison.OrdinalIgnoreCase);
    }
}
