/*
 * Loads the accounting page's invoices, expenses, recurring expenses and commissions from
 * DatabaseManager.Database. It keeps the rows of the selected profile, or those with a blank
 * ProfilId when no profile is selected, and caches them as display models. For the selected year
 * it then totals the invoices, expenses and commissions that count as medically exempt before
 * ApplyFilter builds the visible lists. The cached lists _allLoadedInvoices, _allLoadedExpenses
 * and _allLoadedCommissions are shared state: they stay null until the first LoadDataAsync, and
 * CalculateTotalsAndApplyFilters does nothing before then. Each command here that saves or deletes
 * a row calls LoadDataAsync afterwards, so lists, years and totals are always rebuilt from the
 * database rather than patched. The edit forms for one-off and recurring expenses exclude each
 * other, because opening one cancels the other.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Localization;
using PraxismanagerV2.Core.Processing;
using Microsoft.Win32;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AccountingViewModel : ObservableObject
    {
        /// <summary>
        /// Default uses a comma as decimal separator; SaveEditRecurringAsync parses the text with
        /// MoneyParser.TryParse, and EditRecurringExpense overwrites it with the stored amount
        /// formatted as "N2".
        /// </summary>
        [ObservableProperty] private string _editRecurringAmount = "0,00";
        [ObservableProperty] private string _editRecurringTaxTreatment = TaxTreatments.RegularWithMwSt19;
        [ObservableProperty] private string _editRecurringReverseChargeRate = TaxTreatments.ReverseChargeRateRegular;
        /// <summary>
        /// Display text for the recurring edit form: either the attached file's name or the
        /// placeholder "Keine Datei verknüpft", set by EditRecurringExpense,
        /// SelectEditRecurringAttachment and RemoveEditRecurringAttachmentAsync.
        /// </summary>
        [ObservableProperty] private string? _editRecurringAttachmentName;
        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private string? _selectedFilter;
        [ObservableProperty] private string? _selectedPractitionerFilter;

        /// <summary>
        /// Each of these three handlers re-runs ApplyFilter at once, so the visible lists follow
        /// every change of search text or filter without reloading from the database.
        /// </summary>
        partial void OnSearchTextChanged(string value) => ApplyFilter();
        partial void OnSelectedFilterChanged(string? value) => ApplyFilter();
        partial void OnSelectedPractitionerFilterChanged(string? value) => ApplyFilter();

        [ObservableProperty]
        private StammdatenProfil? _selectedExpenseProfile;

        partial void OnSelectedExpenseProfileChanged(StammdatenProfil? value)
        {
            // Only reloads once a load has happened. It queries the database for the new profile
            // before the totals are recalculated.
            if (value != null && _allLoadedExpenses != null)
            {
                // The returned task is discarded, so the property setter returns before the reload
                // and the recalculation of totals have finished.
                _ = LoadDataAsync();
            }
        }

        [ObservableProperty]
        private string _newExpenseAmount = string.Empty;

        /// <summary>
        /// The reverse-charge preview depends on the typed amount, so only that property is
        /// re-announced here.
        /// </summary>
        partial void OnNewExpenseAmountChanged(string value) => OnPropertyChanged(nameof(ReverseChargePreviewText));

        [ObservableProperty]
        private string _selectedTaxTreatment = TaxTreatments.RegularWithMwSt19;

        /// <summary>
        /// A tax treatment change affects three dependent properties, and each one is announced
        /// explicitly so bound views re-read them.
        /// </summary>
        partial void OnSelectedTaxTreatmentChanged(string value)
        {
            OnPropertyChanged(nameof(IsReverseChargeSelected));
            OnPropertyChanged(nameof(ExpenseAmountLabelText));
            OnPropertyChanged(nameof(ReverseChargePreviewText));
        }

        [ObservableProperty]
        private string _selectedReverseChargeRate = TaxTreatments.ReverseChargeRateRegular;

        partial void OnSelectedReverseChargeRateChanged(string value) => OnPropertyChanged(nameof(ReverseChargePreviewText));

        /// <summary>
        /// The edit form for recurring expenses has no reverse-charge preview, so only the
        /// visibility flag for its rate selector is refreshed.
        /// </summary>
        partial void OnEditRecurringTaxTreatmentChanged(string value) => OnPropertyChanged(nameof(IsEditRecurringReverseCharge));

        /// <summary>
        /// Reloads everything from the database, narrows it by profile, rebuilds AvailableYears and
        /// finishes through CalculateTotalsAndApplyFilters. All rows are read first and filtered in
        /// memory.
        /// </summary>
        [RelayCommand]
        private async Task LoadDataAsync()
        {
            var allExpenses = await DatabaseManager.Database.GetAllAsync<ExpenseEntity>();
            var allRecurring = await DatabaseManager.Database.GetAllAsync<RecurringExpenseEntity>();
            var allCommissions = await DatabaseManager.Database.GetAllAsync<CommissionEntity>();
            
            // With a profile, a row belongs to it when its ProfilId equals the profile's Id.
            // Without one, only rows with a blank ProfilId are kept, which is how the main
            // profile's rows are stored.
            if (SelectedExpenseProfile != null)
            {
                allExpenses = allExpenses.Where(x => x.ProfilId == SelectedExpenseProfile.Id).ToList();
                allRecurring = allRecurring.Where(x => x.ProfilId == SelectedExpenseProfile.Id).ToList();
                
                var allInvoices = await DatabaseManager.Database.GetAllAsync<InvoiceEntity>();
                _allLoadedInvoices = allInvoices
                    .Where(x => x.ProfilId == SelectedExpenseProfile.Id)
                    .Select(x => new InvoiceDisplayModel(x))
                    .ToList();

                var allComms = await DatabaseManager.Database.GetAllAsync<CommissionEntity>();
                // Commissions follow the same profile rule as expenses; the list read at the start
                // of the method is used only in the branch without a profile.
                _allLoadedCommissions = allComms.Where(c => c.ProfilId == SelectedExpenseProfile.Id).ToList();
            }
            else
            {
                allExpenses = allExpenses.Where(x => string.IsNullOrWhiteSpace(x.ProfilId)).ToList();
                allRecurring = allRecurring.Where(x => string.IsNullOrWhiteSpace(x.ProfilId)).ToList();
                _allLoadedCommissions = allCommissions.Where(c => string.IsNullOrWhiteSpace(c.ProfilId)).ToList();
                var allInvoices = await DatabaseManager.Database.GetAllAsync<InvoiceEntity>();
                _allLoadedInvoices = allInvoices
                    .Where(x => string.IsNullOrWhiteSpace(x.ProfilId))
                    .Select(x => new InvoiceDisplayModel(x))
                    .ToList();
            }

            // Expenses are kept newest first.
            _allLoadedExpenses = allExpenses.Select(x => new ExpenseDisplayModel(x)).OrderByDescending(x => x.Entry.Date).ToList();
            // Active recurring entries come first, then larger monthly amounts. Example: active
            // 50, inactive 100 and active 20 sort as 50, 20, 100.
            _allRecurringExpenses = allRecurring.Select(x => new RecurringExpenseDisplayModel(x)).OrderByDescending(x => x.Entry.IsActive).ThenByDescending(x => x.Entry.MonthlyAmount).ToList();
            
            // Update dynamic years for invoices and expenses
            var invYears = _allLoadedInvoices.Select(x => x.DisplayYear);
            var expYears = _allLoadedExpenses.Select(x => x.Entry.Date.Year);
            var comYears = _allLoadedCommissions.Select(x => x.Datum.Year);
            // Years from all three sources are merged without duplicates, newest first. Example:
            // invoices in 2023, an expense in 2024 and a commission in 2023 give [2024, 2023].
            var allYears = invYears.Concat(expYears).Concat(comYears).Distinct().OrderByDescending(y => y).ToList();
            // Keeps the list non-empty, so AvailableYears.First() below cannot throw when a
            // profile has no data at all.
            if (!allYears.Any()) allYears.Add(DateTime.Today.Year);
            
            AvailableYears = allYears;
            // After a profile switch the previously selected year may not exist for the new
            // profile; the newest available year is then selected instead.
            if (!AvailableYears.Contains(YEK))
            {
                YEK = AvailableYears.First();
            }

            CalculateTotalsAndApplyFilters();
        }

        /// <summary>
        /// Filters the cached lists to the year in YEK and computes two display strings. Invoices
        /// count when they carry no VAT and their exemption text names a medical exemption.
        /// Expenses count by their own exemption text, and all commissions of the year count.
        /// </summary>
        private void CalculateTotalsAndApplyFilters()
        {
            // Before the first load nothing is totalled. Without a selected profile nothing is
            // totalled either, but ApplyFilter still runs on the loaded lists.
            if (_allLoadedInvoices == null || _allLoadedExpenses == null || _allLoadedCommissions == null) return;
            if (SelectedExpenseProfile == null) { ApplyFilter(); return; }

            // The practice settings provide the fallback exemption texts and the owner name used
            // below.
            var praxisForKu = _settingsService.GetPracticeSettings();
            int curYear = YEK;

            // Case-insensitive substring test; null or blank text never matches. Example:
            // "Heilpraktiker (§ 4 Nr. 14 UStG)" matches on its first marker.
            bool IsMedicalExemption(string? ust) =>
                !string.IsNullOrWhiteSpace(ust) &&
                (ust.Contains("§ 4", StringComparison.OrdinalIgnoreCase) ||
                 ust.Contains("§4", StringComparison.OrdinalIgnoreCase) ||
                 ust.Contains("Nr. 14", StringComparison.OrdinalIgnoreCase) ||
                 ust.Contains("Heilpraktiker", StringComparison.OrdinalIgnoreCase) ||
                 ust.Contains("Heilbehandlung", StringComparison.OrdinalIgnoreCase));

            // Secondary profiles are searched by Id, ignoring case, except for a blank Id or
            // "MAIN". A secondary profile's own non-blank exemption wins. Otherwise the
            // practice-level value is used, and the fixed default text is used only when that
            // value is null. An empty practice value is returned as is and then fails
            // IsMedicalExemption.
            string ResolveProfileExemption(string? profId)
            {
                if (!string.IsNullOrWhiteSpace(profId) && profId != "MAIN" && praxisForKu.ZusatzProfile != null)
                {
                    var sp = praxisForKu.ZusatzProfile.FirstOrDefault(p => string.Equals(p.Id, profId, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrWhiteSpace(sp?.UmsatzsteuerBefreiung))
                        return sp.UmsatzsteuerBefreiung;
                }
                return praxisForKu.UmsatzsteuerBefreiung ?? "Heilpraktiker (§ 4 Nr. 14 UStG)";
            }

            _filteredKleinunternehmerInvoices = _allLoadedInvoices
                .Where(x => x.Invoice.Datum.Year == curYear)
                .Where(inv =>
                {
                    // Any invoice with VAT, positive or negative, is excluded before its exemption
                    // text is looked at.
                    if (inv.Invoice.SummeMwSt != 0m) return false;
                    string ust = inv.Invoice.UmsatzsteuerBefreiung ?? string.Empty;

                    // Storno entries have empty UmsatzsteuerBefreiung — resolve via the original document
                    if (string.IsNullOrWhiteSpace(ust)
                        && inv.Invoice.Zahlart == "Storno"
                        && !string.IsNullOrWhiteSpace(inv.Invoice.StornoReferenceId))
                    {
                        // The original is searched only among the already loaded invoices of this
                        // profile. If it carries VAT, the counter-document is excluded too, so the
                        // pair stays together; if it is not found, the profile fallback below
                        // applies.
                        var original = _allLoadedInvoices.FirstOrDefault(x => x.Invoice.Id == inv.Invoice.StornoReferenceId)?.Invoice;
                        if (original != null && original.SummeMwSt != 0m)
                            return false;
                        ust = original?.UmsatzsteuerBefreiung ?? string.Empty;
                    }

                    // Fallback: Werte aus dem Profil des Dokuments ziehen
                    if (string.IsNullOrWhiteSpace(ust))
                        ust = ResolveProfileExemption(inv.Invoice.ProfilId);

                    return IsMedicalExemption(ust);
                })
                .ToList();

            // Expenses get no profile fallback: one with a blank exemption text is never counted.
            _filteredKleinunternehmerExpenses = _allLoadedExpenses
                .Where(x => x.Entry.Date.Year == curYear)
                .Where(x => IsMedicalExemption(x.Entry.UmsatzsteuerBefreiung))
                .ToList();

            // Commissions are not tested for an exemption; every commission dated in the year is
            // subtracted.
            _filteredKleinunternehmerCommissions = _allLoadedCommissions
                .Where(c => c.Datum.Year == curYear)
                .ToList();

            // Net income minus gross commissions minus exempt expenses. Example: invoices 1000
            // net, commissions 100 and expenses 250 give 650. A cancelled invoice of 200 and its
            // counter-document of -200 add nothing.
            decimal valueToString = _filteredKleinunternehmerInvoices.Sum(x => x.Invoice.BetragNetto)
                                  - _filteredKleinunternehmerCommissions.Sum(c => c.BetragBrutto)
                                  - _filteredKleinunternehmerExpenses.Sum(x => x.Entry.Amount);

            // This figure is the expense sum alone, shown under the practitioner's name.
            decimal uncertainExpenses = _filteredKleinunternehmerExpenses.Sum(x => x.Entry.Amount);
            // The main profile, or one with an empty Id, shows the practice owner, or the literal
            // "Inhaber" when that name is blank; any other profile shows its own Inhaber.
            var prectitionerName = (SelectedExpenseProfile.Id == "MAIN" || string.IsNullOrEmpty(SelectedExpenseProfile.Id))
                ? (string.IsNullOrWhiteSpace(praxisForKu.Inhaber) ? "Inhaber" : praxisForKu.Inhaber)
                : SelectedExpenseProfile.Inhaber;

            // "C2" formats as currency with two decimals in the current culture; under de-DE, 250
            // becomes "250,00 €".
            UncertainExpenses = $"{prectitionerName}: {uncertainExpenses.ToString("C2", CultureInfo.CurrentCulture)}";
            UncertainValue = $"Kann nicht zugeordnet werden: {valueToString.ToString("C2", CultureInfo.CurrentCulture)}";
            ApplyFilter();
        }

        /// <summary>
        /// Starts as null despite the non-nullable type; the cancel and save paths reset it to
        /// null! as well, so readers must check it.
        /// </summary>
        [ObservableProperty]
        private RecurringExpenseDisplayModel _selectedRecurringExpense = null!;

        /// <summary>
        /// Opens only drafts, meaning documents whose Zahlart starts with DraftPrefix, ignoring
        /// case. The invoice window is modal, and the page reloads only when it closes with a true
        /// result.
        /// </summary>
        [RelayCommand]
        private async Task EditDraftAsync(InvoiceEntity? invoice)
        {
            if (invoice == null || !invoice.Zahlart.StartsWith(InvoicePaymentState.DraftPrefix, StringComparison.OrdinalIgnoreCase))
                return;
            var window = new PraxismanagerV2.Views.Windows.CreateInvoiceWindow(invoice);
            if (window.ShowDialog() == true && window.DialogResult.HasValue && window.DialogResult == true)
            {
                await LoadDataAsync();
            }
        }

        /// <summary>
        /// Uses the same draft guard as EditDraftAsync, so finished documents can never be deleted
        /// here; the row is removed only after the primary button is confirmed.
        /// </summary>
        [RelayCommand]
        private async Task DeleteDraftAsync(InvoiceEntity? invoice)
        {
            if (invoice == null || !invoice.Zahlart.StartsWith(InvoicePaymentState.DraftPrefix, StringComparison.OrdinalIgnoreCase))
                return;

            var dialog = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Entwurf löschen",
                Content = $"Möchten Sie den Entwurf '{invoice.NummerAlsText}' wirklich unwiderruflich löschen?",
                PrimaryButtonText = "Löschen",
                CloseButtonText = "Abbrechen"
            };

            var result = await dialog.ShowDialogAsync();
            if (result == Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                await DatabaseManager.Database.DeleteAsync(invoice);
                await LoadDataAsync();
            }
        }

        /// <summary>
        /// Merges held documents into one invoice. It needs at least one selected item and the same
        /// KundenId on every selected item; either failure shows a notice and stops.
        /// </summary>
        [RelayCommand]
        private async Task CreateSammelrechnungAsync(HeldInvoiceGroup? group)
        {
            if (group == null || group.Items == null || group.Items.Count == 0) return;

            var selected = group.Items.Where(x => x.IsSelected).Select(x => x.Invoice).ToList();
            if (selected.Count == 0)
            {
                var w = new Wpf.Ui.Controls.MessageBox
                {
                    Title = "Hinweis",
                    Content = "Bitte wählen Sie mindestens ein zurückgehaltenes Dokument aus.",
                    CloseButtonText = "OK"
                };
                await w.ShowDialogAsync();
                return;
            }

            // Every item is compared with the first one's KundenId. Example: customers A, A, B are
            // rejected, A, A, A pass.
            var selPatientId = selected.First().KundenId;
            if (selected.Any(x => x.KundenId != selPatientId))
            {
                var w2 = new Wpf.Ui.Controls.MessageBox
                {
                    Title = "Hinweis",
                    Content = "Es dürfen nur Dokumente desselben Patienten zusammengeführt werden.",
                    CloseButtonText = "OK"
                };
                await w2.ShowDialogAsync();
                return;
            }

            // Prefills a new invoice for that customer dated today, with Zahlart set to "Null";
            // positions come from the selected items rather than from this entity.
            var prefillEntity = new InvoiceEntity
            {
                DokumentArt = "Rechnung",
                KundenId = selPatientId,
                Datum = DateTime.Today,
                Zahlart = "Null"
            };

            var window = new PraxismanagerV2.Views.Windows.CreateInvoiceWindow(prefillEntity)
            {
                IsSammelrechnungMode = true
            };
            // The selected items are handed to the window as a new collection, so the group's own
            // list is not the one the window edits.
            window.WarteschlangePositions = new ObservableCollection<WarteschlangeItem>(selected);

            // A reload follows only a true dialog result; cancelling leaves the held items
            // unchanged.
            if (window.ShowDialog() == true)
            {
                await LoadDataAsync();
            }
        }

        /// <summary>
        /// Lets the user pick a PDF or XML file and reports the chosen file name in a message.
        /// </summary>
        [RelayCommand]
        private void ImportZugferd()
        {
            try
            {
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "ZUGFeRD-Dateien (*.pdf;*.xml)|*.pdf;*.xml|Alle Dateien|*.*",
                    Title = "ZUGFeRD-Datei auswählen"
                };

                if (ofd.ShowDialog() == true)
                {
                    var w = new Wpf.Ui.Controls.MessageBox
                    {
                        Title = "Import vorbereitet",
                        Content = $"Datei '{System.IO.Path.GetFileName(ofd.FileName)}' wurde zur Analyse ausgewählt.",
                        CloseButtonText = "OK"
                    };
                    // The method is synchronous, so the message box task is discarded and not
                    // awaited. Any exception raised while the dialogs are shown goes only to debug
                    // output.
                    _ = w.ShowDialogAsync();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AccountingViewModel] Fehler bei ZUGFeRD-Import-Dialog: {ex}");
            }
        }

        [RelayCommand]
        private async Task StornoAsync(InvoiceDisplayModel? invoice)
        {
            // Reminders cannot be cancelled, nor can a cancelled document or its counter-document;
            // every other document type can.
            if (invoice == null || invoice.Invoice == null || invoice.Invoice.DokumentArt == "Mahnung" || invoice.Invoice.Zahlart == InvoicePaymentState.Storno) return;

            // Picks the German article and noun for the confirmation sentence; "Sonstiges..." and
            // every unknown type share the same wording.
            string label = invoice.Invoice.DokumentArt switch
            {
                "Rechnung" => "die Rechnung",
                "Angebot" => "das Angebot",
                "Lieferschein" => "den Lieferschein",
                "Kostenvoranschlag" => "den Kostenvoranschlag",
                "Sonstiges..." => "den Beleg",
                _ => "den Beleg"
            };

            var w = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Storno bestätigen",
                Content = $"Soll {label} {invoice.Invoice.NummerAlsText} wirklich storniert werden?\n\nEs wird ein digital signierter Storno-Beleg (§ 147 AO) generiert, der den Gegenbeleg dokumentiert. Der exakte steuerliche Rückbuchungs-Effekt hängt von der jeweiligen Rechtseinschätzung und Ihrer Buchführung ab.",
                PrimaryButtonText = "Verbindlich stornieren",
                CloseButtonText = "Abbrechen"
            };

            var res = await w.ShowDialogAsync();
            if (res == Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                // The original keeps its amounts and gets the status Storno. A counter-document
                // with the negated amounts refers to it, so together they count zero in the totals.
                invoice.Invoice.Zahlart = InvoicePaymentState.Storno;
                await DatabaseManager.Database.SaveAsync(invoice.Invoice);
                // Only the listed fields are set on the counter-document: type, customer, profile,
                // today's date, the Storno status and negated amounts. Example: net 100, VAT 0 and
                // paid 100 become -100, 0 and -100. CalculateTotalsAndApplyFilters finds the
                // original through StornoReferenceId.
                await DatabaseManager.Database.SaveAsync(new InvoiceEntity
                {
                    DokumentArt = invoice.Invoice.DokumentArt,
                    KundenId = invoice.Invoice.KundenId,
                    ProfilId = invoice.Invoice.ProfilId,
                    Datum = DateTime.Today,
                    Zahlart = InvoicePaymentState.Storno,
                    StornoReferenceId = invoice.Invoice.Id,
                    BetragNetto = -invoice.Invoice.BetragNetto,
                    SummeMwSt = -invoice.Invoice.SummeMwSt,
                    BetragBezahlt = -invoice.Invoice.BetragBezahlt
                });
                await LoadDataAsync();

                // Sent after the reload so other views refresh for this customer; a null KundenId
                // is sent as an empty string.
                WeakReferenceMessenger.Default.Send(new InvoiceChangedMessage(invoice.Invoice.KundenId ?? ""));
            }
        }

        [RelayCommand]
        private async Task SendReminderAsync(InvoiceDisplayModel? invoice)
        {
            if (invoice == null) return;
            // The reminder dialog is parented to the active window, or to the main window when
            // none is active; the reload is passed as a callback for the service to call.
            var parent = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;
            await _actionCenterService.ShowReminderDialogAsync(invoice, parent, () => LoadDataAsync());
        }

        [RelayCommand]
        private async Task SendReminderEmailAsync(InvoiceDisplayModel? invoice)
        {
            if (invoice == null) return;
            // The main view model may be null, in which case the completion notification does
            // nothing.
            await _actionCenterService.DispatchReminderEmailAsync(invoice, notifyMain: () => _mainViewModel?.OnEmailSendingFinished());
        }

        [RelayCommand]
        private async Task SendInvoiceEmailAsync(InvoiceDisplayModel? invoice)
        {
            if (invoice == null || invoice.Invoice == null) return;
            
            // Without a matching customer the command returns without any message.
            var customer = await DatabaseManager.Database.GetByIdAsync<CustomerEntity>(invoice.Invoice.KundenId);
            if (customer == null) return;

            var praxis = _settingsService.GetPracticeSettings();
            await _actionCenterService.DispatchInvoiceManualResendAsync(invoice.Invoice, customer, praxis);
        }

        [RelayCommand]
        private async Task ExportPractitionerEurPdfAsync()
        {
            // A profile chosen in the panel is used only when its Id is neither blank nor "MAIN".
            // Otherwise the active profile from the settings is used, and a missing or blank Id
            // there stops the export with an error message.
            var panelHasProfile = SelectedExpenseProfile != null
                && !string.IsNullOrWhiteSpace(SelectedExpenseProfile.Id)
                && SelectedExpenseProfile.Id != "MAIN";
            var activeProfile = panelHasProfile
                ? SelectedExpenseProfile
                : _settingsService.GetActiveProfile();
            if (activeProfile == null || string.IsNullOrWhiteSpace(activeProfile.Id))
            {
                var wNoProf = new Wpf.Ui.Controls.MessageBox
                {
                    Title = "Fehler",
                    Content = "Kein gültiges Profil aktiv.",
                    CloseButtonText = "OK"
                };
                await wNoProf.ShowDialogAsync();
                return;
            }

            // The year passed as baseYear to the PDF service is derived from YEK. For a past year
            // it is the next year, capped at today's year: 2022 in 2024 gives 2023, and 2023 in
            // 2024 gives 2024.
            var requestedYear = YEK;
            var currentYear = DateTime.Today.Year;
            int baseYear;
            if (requestedYear < currentYear)
            {
                baseYear = Math.Min(requestedYear + 1, currentYear);
            }
            else
            {
                // For the current or a future year, today's year is used when it has data.
                // Otherwise the newest available year below the requested one is used, or the
                // requested year minus one if none exists. Example: requested 2025, today 2024,
                // available [2025, 2022] gives 2022.
                var yields = AvailableYears.ToList();
                if (yields.Contains(currentYear)) baseYear = currentYear;
                else baseYear = AvailableYears.Where(y => y < requestedYear).OrderByDescending(y => y).FirstOrDefault(requestedYear - 1);
            }

            var allInvoices = await DatabaseManager.Database.GetAllAsync<InvoiceEntity>();
            // Invoices and expenses must match the profile's Id exactly, so rows with a blank
            // ProfilId never appear in a secondary profile's export. Customers are filtered by
            // profile only, not by year.
            var invoices = allInvoices.Where(i => i.ProfilId == activeProfile.Id && i.Datum.Year == requestedYear).ToList();
            
            var allExpenses = await DatabaseManager.Database.GetAllAsync<ExpenseEntity>();
            var expenses = allExpenses.Where(e => e.ProfilId == activeProfile.Id && e.Date.Year == requestedYear).ToList();

            var allCustomers = await DatabaseManager.Database.GetAllAsync<CustomerEntity>();
            var customers = allCustomers.Where(c => c.ProfilId == activeProfile.Id).ToList();

            var allCommissions = await DatabaseManager.Database.GetAllAsync<CommissionEntity>();
            // Wichtig: Provisionen NICHT nach profil filtern! Partner-Rabatte/-Provisionen
            // sind immer dem Hauptprofil zugeordnet (ProfilId=NULL oder ""), egal welches
            // Panel/Profil gerade aktiv ist. Gefiltert wird stattdessen nur nach Jahr.
            var commissions = allCommissions.Where(c => c.Datum.Year == requestedYear).ToList();

            var praxisSettings = _settingsService.GetPracticeSettings();
            var sfd = new SaveFileDialog
            {
                Title = PraxismanagerV2.Core.Localization.LocalizationManager.GetString("AccountingPdf_SaveDialog_Title"),
                Filter = PraxismanagerV2.Core.Localization.LocalizationManager.GetString("AccountingPdf_SaveDialog_Filter"),
                FileName = $"Einnahmen-Ueberschuss-{requestedYear}.pdf"
            };

            if (sfd.ShowDialog() != true) return;

            // The PDF is built on a worker thread so the window stays responsive. The lists and
            // the file name were all prepared beforehand, and no view model state is touched
            // inside.
            await System.Threading.Tasks.Task.Run(() =>
            {
                var pdfService = new PractitionerEurPdfService();
                pdfService.CreateEurPdf(sfd.FileName, activeProfile, praxisSettings, invoices, customers, expenses, commissions, requestedYear, baseYear);
            });

            var w = new Wpf.Ui.Controls.MessageBox
            {
                Title = PraxismanagerV2.Core.Localization.LocalizationManager.GetString("AccountingPdf_Success_Title"),
                Content = $"Das PDF wurde erfolgreich gespeichert:\n{sfd.FileName}",
                PrimaryButtonText = "Öffnen",
                CloseButtonText = "OK"
            };

            var res = await w.ShowDialogAsync();
            if (res == Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                // The PDF is already saved at this point; if the shell cannot open it, the error
                // is ignored and nothing is shown.
                try 
                {
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = sfd.FileName,
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Takes one statement file and leaves parsing and matching to the action center service,
        /// which receives the reload as its refresh callback. Any exception goes only to debug
        /// output.
        /// </summary>
        [RelayCommand]
        private async Task OpenBankReconciliationAsync()
        {
            try
            {
                var ofd = new OpenFileDialog
                {
                    Filter = "Ausgleichs- und Kontoumsatzdateien (*.csv;*.asc;*.pdf;*.mt940)|*.csv;*.asc;*.pdf;*.mt940|Alle Dateien (*.*)|*.*",
                    Title = LocalizationManager.GetString("Accounting_BankReconciliationTitle"),
                    Multiselect = false
                };

                if (ofd.ShowDialog() == true)
                {
                    var parent = ActionCenterService.GetActiveParent();
                    await _actionCenterService.HandleBankReconciliationAsync(ofd.FileName, parent, () => LoadDataAsync());
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AccountingViewModel] Fehler beim Abgleich: {ex}");
            }
        }

        /// <summary>
        /// Asks how to print, renders the document into a temporary file and opens it with the
        /// shell's default program.
        /// </summary>
        [RelayCommand]
        private async Task OpenPdfAsync(InvoiceDisplayModel? invoice)
        {
            if (invoice == null || invoice.Invoice == null) return;
            
            var dialog = new DocumentPrintDialogWindow(invoice.Invoice.NummerAlsText);
            
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The file is named after the document number inside a fixed folder below the
                    // user's temp path, so opening the same document again overwrites the earlier
                    // copy.
                    string tempDir = Path.Combine(Path.GetTempPath(), "Praxismanager", "Open");
                    Directory.CreateDirectory(tempDir);
                    
                    string tempPath = Path.Combine(tempDir, $"{invoice.Invoice.NummerAlsText}.pdf");

                    var settings = _settingsService.GetPracticeSettings();
                    // A missing customer is replaced by an empty one so the PDF can still be
                    // rendered.
                    var customer = await DatabaseManager.Database.GetByIdAsync<CustomerEntity>(invoice.Invoice.KundenId) ?? new CustomerEntity();
                    bool isReminder = invoice.Invoice.DokumentArt == "Mahnung";

                    // The standard formula for an invoice produces a copy at its own path, which
                    // is then copied to the temporary name; every other choice goes through the
                    // routing helper first.
                    if (dialog.PrintType == DocumentPrintType.Invoice && dialog.UseStandardFormula)
                    {
                        var pdfService = new PdfService();
                        var exactPath = pdfService.GenerateInvoiceCopyPdf(invoice.Invoice, customer, settings);
                        System.IO.File.Copy(exactPath, tempPath, overwrite: true);
                    }
                    else
                    {
                        // When the routing helper returns a result, its finished PDF is used; a
                        // null result falls back to the generic generator below.
                        var handled = await Services.WeChatPdfRouting.TryCreateAsync(invoice.Invoice.Id);
                        if (handled is not null)
                        {
                            System.IO.File.Copy(handled.FinalPdfPath, tempPath, overwrite: true);
                        }
                        else
                        {
                            PdfGeneratorService.CreatePdf(tempPath, customer, invoice.Invoice, settings, isReminder, false); // false to use UserProfile Signature
                        }
                    }

                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = tempPath,
                        UseShellExecute = true
                    };
                    // Any failure, from generation to launching the viewer, ends in the error
                    // message below.
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception ex)
                {
                    var errorDialog = new Wpf.Ui.Controls.MessageBox
                    {
                        Title = "Fehler",
                        Content = $"PDF Konnte nicht geöffnet werden:\n{ex.Message}",
                        CloseButtonText = "OK"
                    };
                    await errorDialog.ShowDialogAsync();
                }
            }
        }

        /// <summary>
        /// Validates the new-expense form, stores the entry, optionally reads data from its
        /// attachment, then resets the form and reloads.
        /// </summary>
        [RelayCommand]
        private async Task SaveExpenseAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(NewExpenseName))
                {
                    IsExpenseSaveError = true;
                    // The error flag clears itself after four seconds. The continuation runs on
                    // the UI synchronization context because the flag is bound to the view.
                    _ = Task.Delay(4000).ContinueWith(_ => IsExpenseSaveError = false, TaskScheduler.FromCurrentSynchronizationContext());
                    return;
                }
                
                // An amount that MoneyParser cannot read is rejected the same way as a blank name,
                // and nothing is saved.
                if (!MoneyParser.TryParse(NewExpenseAmount, out decimal parsedAmount))
                {
                    IsExpenseSaveError = true;
                    _ = Task.Delay(4000).ContinueWith(_ => IsExpenseSaveError = false, TaskScheduler.FromCurrentSynchronizationContext());
                    return;
                }

                // Name and Description both take the typed name. A reverse-charge rate is stored
                // only for the reverse-charge treatment and is null otherwise.
                var entry = new ExpenseEntity
                {
                    Id = Guid.NewGuid().ToString(),
                    Date = NewExpenseDate,
                    Category = NewExpenseCategory,
                    Description = NewExpenseName,
                    Name = NewExpenseName,
                    Amount = parsedAmount,
                    Notes = "",
                    AttachmentPath = NewExpenseAttachmentPath ?? "",
                    TaxTreatment = SelectedTaxTreatment,
                    ReverseChargeTaxRate = SelectedTaxTreatment == TaxTreatments.ReverseCharge ? SelectedReverseChargeRate : null
                };

                bool writeback = false;
                if (!string.IsNullOrWhiteSpace(entry.AttachmentPath))
                {
                    var settings = _settingsService.GetActiveExportSettings();
                    bool archiveEnabled = settings.EnableExpenseAttachmentAutoArchive;
                    
                    // Extraction may move or copy the attachment depending on the archive setting;
                    // its FinalPath replaces the chosen path.
                    var extractResult = PraxismanagerV2.Core.Services.ExpenseRepository.ExtractMetadata(entry.AttachmentPath!, archiveEnabled);
                    
                    if (extractResult.Success)
                    {
                        // The document date wins. Without one, the typed date is kept when an
                        // amount was found, or the file's last write time is used otherwise.
                        // Example: no date and a gross amount of 119 keep the typed date and store
                        // 119.
                        DateTime docDate = extractResult.DocumentDate ?? (extractResult.GrossAmount != null ? NewExpenseDate.Date : extractResult.FileLastWriteTime);
                        entry.Date = docDate;
                        entry.Amount = extractResult.GrossAmount ?? entry.Amount;
                        entry.AttachmentPath = extractResult.FinalPath;
                        writeback = true;
                    }
                }

                // The row is saved first, and metadata is written into the file only afterwards,
                // and only when extraction succeeded.
                await DatabaseManager.Database.SaveAsync(entry);
                
                if (writeback)
                {
                    PraxismanagerV2.Core.Services.ExpenseRepository.WriteMetadataBackToPdf(
                        entry.AttachmentPath!, entry.Amount, entry.Date, true);
                }

                // Resets the form to the same defaults as the field initializers so the next entry
                // starts clean.
                NewExpenseName = "";
                NewExpenseAmount = "";
                NewExpenseAttachmentPath = null;
                NewExpenseDate = DateTime.Today;
                NewExpenseCategory = "Bürobedarf & Software";
                SelectedTaxTreatment = TaxTreatments.RegularWithMwSt19;
                SelectedReverseChargeRate = TaxTreatments.ReverseChargeRateRegular;

                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AccountingViewModel] Fehler beim Speichern des Belegs: {ex}");
                IsExpenseSaveError = true;
                _ = Task.Delay(4000).ContinueWith(_ => IsExpenseSaveError = false, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Only stores the chosen path; metadata extraction waits for SaveExpenseAsync.
        /// </summary>
        [RelayCommand]
        private void SelectAttachment()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Dokumente & Rechnungen (*.pdf;*.xml;*.jpg;*.jpeg;*.png;*.doc;*.docx;*.xls;*.xlsx)|*.pdf;*.xml;*.jpg;*.jpeg;*.png;*.doc;*.docx;*.xls;*.xlsx|Alle Dateien (*.*)|*.*",
                Title = "Beleg oder Rechnung auswählen"
            };

            if (dialog.ShowDialog() == true)
            {
                NewExpenseAttachmentPath = dialog.FileName;
            }
        }

        /// <summary>
        /// Closes any open recurring edit first, then copies the entry into the edit form. The
        /// amount is shown with "N2" in the current culture.
        /// </summary>
        [RelayCommand]
        private void EditExpense(ExpenseDisplayModel? model)
        {
            if (model == null) return;
            CancelEditRecurring();

            SelectedEditExpense = model;
            EditExpenseName = model.Entry.Name;
            EditExpenseAmount = model.Entry.Amount.ToString("N2");
            EditExpenseDate = model.Entry.Date;
            EditExpenseCategory = model.Entry.Category;
            EditExpenseAttachmentPath = model.Entry.AttachmentPath;
            IsEditExpenseMode = true;
        }

        [RelayCommand]
        private void CancelEditExpense()
        {
            IsEditExpenseMode = false;
            SelectedEditExpense = null!;
        }

        /// <summary>
        /// Clears only the stored path; no file is deleted, as the confirmation text says, and the
        /// success message follows the reload.
        /// </summary>
        [RelayCommand]
        private async Task RemoveAttachmentAsync(ExpenseDisplayModel? model)
        {
            if (model == null || string.IsNullOrWhiteSpace(model.Entry.AttachmentPath)) return;

            var dialog = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Anhang entfernen?",
                Content = $"Möchten Sie den verknüpften Beleg '{Path.GetFileName(model.Entry.AttachmentPath)}' wirklich aus dieser Ausgabe entfernen?\n\nDie Datei auf der Festplatte bleibt erhalten.",
                PrimaryButtonText = "Entfernen",
                CloseButtonText = "Abbrechen"
            };

            var result = await dialog.ShowDialogAsync();
            if (result == Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                model.Entry.AttachmentPath = null;
                await DatabaseManager.Database.SaveAsync(model.Entry);
                
                await LoadDataAsync();
                
                var successDialog = new Wpf.Ui.Controls.MessageBox
                {
                    Title = "Anhang entfernt!",
                    Content = "Der Beleg wurde erfolgreich von der Ausgabe getrennt.",
                    CloseButtonText = "OK"
                };
                await successDialog.ShowDialogAsync();
            }
        }

        /// <summary>
        /// Flips IsActive and saves at once; after the reload the entry moves within the list
        /// because active entries sort first.
        /// </summary>
        [RelayCommand]
        private async Task ToggleRecurringExpenseAsync(RecurringExpenseDisplayModel? model)
        {
            if (model == null || model.Entry == null) return;
            model.Entry.IsActive = !model.Entry.IsActive;
            await DatabaseManager.Database.SaveAsync(model.Entry);
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task DeleteRecurringExpenseAsync(RecurringExpenseDisplayModel? model)
        {
            if (model == null || model.Entry == null) return;

            var dialog = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Wiederkehrende Ausgabe löschen?",
                Content = $"Möchten Sie die wiederkehrende Ausgabe '{model.Entry.Name}' wirklich löschen?",
                PrimaryButtonText = "Löschen",
                CloseButtonText = "Abbrechen"
            };

            var result = await dialog.ShowDialogAsync();
            if (result == Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                await DatabaseManager.Database.DeleteAsync(model.Entry);
                await LoadDataAsync();
            }
        }

        /// <summary>
        /// Closes any open one-off edit first. Null category, tax treatment and rate fall back to
        /// the same defaults as a new entry.
        /// </summary>
        [RelayCommand]
        private void EditRecurringExpense(RecurringExpenseDisplayModel? model)
        {
            if (model == null || model.Entry == null) return;
            CancelEditExpense();

            SelectedRecurringExpense = model;
            EditRecurringCategory = model.Entry.Category ?? "Bürobedarf & Software";
            EditRecurringName = model.Entry.Name;
            EditRecurringAmount = model.Entry.MonthlyAmount.ToString("N2");
            EditRecurringDayOfMonth = model.Entry.DayOfMonth.ToString();
            EditRecurringTaxTreatment = model.Entry.TaxTreatment ?? TaxTreatments.RegularWithMwSt19;
            EditRecurringReverseChargeRate = model.Entry.ReverseChargeTaxRate ?? TaxTreatments.ReverseChargeRateRegular;
            EditRecurringAttachmentPath = model.Entry.AttachmentPath;
            EditRecurringAttachmentName = string.IsNullOrWhiteSpace(model.Entry.AttachmentPath)
                ? "Keine Datei verknüpft"
                : System.IO.Path.GetFileName(model.Entry.AttachmentPath);
            IsEditRecurringMode = true;
        }

        [RelayCommand]
        private void CancelEditRecurring()
        {
            IsEditRecurringMode = false;
            SelectedRecurringExpense = null!;
        }

        /// <summary>
        /// Validates the recurring edit form, writes the values into the selected entry and saves
        /// it. If no entry is selected, nothing is saved and the form stays open.
        /// </summary>
        [RelayCommand]
        private async Task SaveEditRecurringAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(EditRecurringName))
                {
                    IsRecurringSaveError = true;
                    _ = Task.Delay(4000).ContinueWith(_ => IsRecurringSaveError = false, TaskScheduler.FromCurrentSynchronizationContext());
                    return;
                }
                
                if (!MoneyParser.TryParse(EditRecurringAmount, out decimal parsedMonthly))
                {
                    IsRecurringSaveError = true;
                    _ = Task.Delay(4000).ContinueWith(_ => IsRecurringSaveError = false, TaskScheduler.FromCurrentSynchronizationContext());
                    return;
                }
                
                // The day of the month must be an integer from 1 to 31; "0", "32" and "15a" all
                // set the error flag.
                if (!int.TryParse(EditRecurringDayOfMonth, out int parsedDay) || parsedDay < 1 || parsedDay > 31)
                {
                    IsRecurringSaveError = true;
                    _ = Task.Delay(4000).ContinueWith(_ => IsRecurringSaveError = false, TaskScheduler.FromCurrentSynchronizationContext());
                    return;
                }
                
                if (SelectedRecurringExpense != null && SelectedRecurringExpense.Entry != null)
                {
                    var entry = SelectedRecurringExpense.Entry;
                    entry.Category = EditRecurringCategory;
                    entry.Name = EditRecurringName;
                    entry.MonthlyAmount = parsedMonthly;
                    entry.DayOfMonth = parsedDay;
                    entry.TaxTreatment = EditRecurringTaxTreatment;
                    // As for new expenses, the reverse-charge rate is kept only for the
                    // reverse-charge treatment.
                    entry.ReverseChargeTaxRate = EditRecurringTaxTreatment == TaxTreatments.ReverseCharge ? EditRecurringReverseChargeRate : null;
                    entry.AttachmentPath = EditRecurringAttachmentPath;
                    // The four listed steps are stored as lower-case words; any other EditStep
                    // value keeps the stored override unchanged.
                    entry.StepOverride = EditRecurringStepOverride switch
                    {
                        EditStep.Weekly => "weekly",
                        EditStep.Monthly => "monthly",
                        EditStep.Quarterly => "quarterly",
                        EditStep.Yearly => "yearly",
                        _ => entry.StepOverride
                    };
                    
                    await DatabaseManager.Database.SaveAsync(entry);
                    IsEditRecurringMode = false;
                    SelectedRecurringExpense = null!;
                    await LoadDataAsync();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AccountingViewModel] Failed saving recurring edit: {ex}");
                IsRecurringSaveError = true;
                _ = Task.Delay(4000).ContinueWith(_ => IsRecurringSaveError = false, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Changes only the form fields; the entry gets the new path when SaveEditRecurringAsync
        /// runs.
        /// </summary>
        [RelayCommand]
        private void SelectEditRecurringAttachment()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Dokumente & Rechnungen (*.pdf;*.xml;*.jpg;*.jpeg;*.png;*.doc;*.docx;*.xls;*.xlsx)|*.pdf;*.xml;*.jpg;*.jpeg;*.png;*.doc;*.docx;*.xls;*.xlsx|Alle Dateien (*.*)|*.*",
                Title = "Beleg oder Rechnung auswählen"
            };

            if (dialog.ShowDialog() == true)
            {
                EditRecurringAttachmentPath = dialog.FileName;
                EditRecurringAttachmentName = System.IO.Path.GetFileName(dialog.FileName);
            }
        }

        /// <summary>
        /// Unlike choosing a file, removal is saved at once, before the rest of the form is saved.
        /// The file itself stays on disk.
        /// </summary>
        [RelayCommand]
        private async Task RemoveEditRecurringAttachmentAsync()
        {
            if (SelectedRecurringExpense == null || string.IsNullOrWhiteSpace(EditRecurringAttachmentPath)) return;

            var dialog = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Anhang entfernen?",
                Content = $"Möchten Sie den verknüpften Beleg '{System.IO.Path.GetFileName(EditRecurringAttachmentPath)}' wirklich aus diesem Abo entfernen?\n\nDie Datei auf der Festplatte bleibt erhalten.",
                PrimaryButtonText = "Entfernen",
                CloseButtonText = "Abbrechen"
            };

            var result = await dialog.ShowDialogAsync();
            if (result == Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                if (SelectedRecurringExpense.Entry != null)
                {
                    SelectedRecurringExpense.Entry.AttachmentPath = null;
                    await DatabaseManager.Database.SaveAsync(SelectedRecurringExpense.Entry);
                }
                
                EditRecurringAttachmentPath = null;
                EditRecurringAttachmentName = "Keine Datei verknüpft";

                await LoadDataAsync();

                var successMsg = new Wpf.Ui.Controls.MessageBox
                {
                    Title = "Anhang entfernt!",
                    Content = "Der Beleg wurde erfolgreich vom Abo abgetrennt.",
                    CloseButtonText = "OK"
                };
                await successMsg.ShowDialogAsync();
            }
        }

        /// <summary>
        /// Opens the attached file with the shell's default program if it exists, or shows a
        /// not-found message; any exception is ignored.
        /// </summary>
        [RelayCommand]
        private async Task OpenRecurringAttachmentAsync(RecurringExpenseDisplayModel? model)
        {
            if (model == null || model.Entry == null || string.IsNullOrWhiteSpace(model.Entry.AttachmentPath)) return;
            try 
            {
                if (System.IO.File.Exists(model.Entry.AttachmentPath))
                {
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = model.Entry.AttachmentPath,
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(psi);
                }
                else
                {
                    var dialog = new Wpf.Ui.Controls.MessageBox
                    {
                        Title = "Datei nicht gefunden",
                        Content = "Der zugehörige Beleg wurde nicht im Dateisystem gefunden.",
                        CloseButtonText = "OK"
                    };
                    await dialog.ShowDialogAsync();
                }
            }
            catch { }
        }

        /// <summary>
        /// Links a file to an already stored expense. If extraction fails, the chosen path is
        /// linked unchanged and the date and amount stay as they were.
        /// </summary>
        [RelayCommand]
        private async Task AddAttachmentToExistingExpenseAsync(ExpenseDisplayModel? model)
        {
            if (model == null) return;
            
            var settings = _settingsService.GetActiveExportSettings();
            var ofd = new OpenFileDialog
            {
                Filter = "Dokumente & Rechnungen (*.pdf;*.xml;*.jpg;*.jpeg;*.png;*.doc;*.docx;*.xls;*.xlsx)|*.pdf;*.xml;*.jpg;*.jpeg;*.png;*.doc;*.docx;*.xls;*.xlsx|Alle Dateien (*.*)|*.*",
                Title = "Beleg oder Rechnung auswählen"
            };

            if (ofd.ShowDialog() == true)
            {
                bool archiveEnabled = settings.EnableExpenseAttachmentAutoArchive;
                var extractResult = ExpenseRepository.ExtractMetadata(ofd.FileName, archiveEnabled);
                
                model.Entry.AttachmentPath = extractResult.Success ? extractResult.FinalPath : ofd.FileName;
                
                if (extractResult.Success)
                {
                    // Same date rule as for new expenses, except that the entry's existing date,
                    // not a typed one, is kept when only an amount was found.
                    DateTime docDate = extractResult.DocumentDate ?? (extractResult.GrossAmount != null ? model.Entry.Date : extractResult.FileLastWriteTime);
                    model.Entry.Date = docDate;
                    model.Entry.Amount = extractResult.GrossAmount ?? model.Entry.Amount;
                }

                await DatabaseManager.Database.SaveAsync(model.Entry);
                
                if (extractResult.Success)
                {
                    ExpenseRepository.WriteMetadataBackToPdf(
                        model.Entry.AttachmentPath!, model.Entry.Amount, model.Entry.Date, true);
                }

                await LoadDataAsync();

                var successMsg = new Wpf.Ui.Controls.MessageBox
                {
                    Title = "Beleg verknüpft!",
                    Content = $"Der {(extractResult.DocumentDate != null ? "Beleg-Stempel" : "Datei")} wurde erfolgreich mit dem Eintrag von {model.Entry.Date:dd.MM.yyyy} verknüpft.",
                    CloseButtonText = "OK"
                };
                await successMsg.ShowDialogAsync();
            }
        }

        /// <summary>
        /// Same behaviour as OpenRecurringAttachmentAsync, for one-off expenses.
        /// </summary>
        [RelayCommand]
        private async Task OpenExpenseAttachmentAsync(ExpenseDisplayModel? model)
        {
            if (model == null || string.IsNullOrWhiteSpace(model.Entry.AttachmentPath)) return;
            try 
            {
                if (File.Exists(model.Entry.AttachmentPath))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = model.Entry.AttachmentPath,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
                else
                {
                    var dialog = new Wpf.Ui.Controls.MessageBox
                    {
                        Title = "Datei nicht gefunden",
                        Content = "Der zugehörige Beleg wurde nicht im Dateisystem gefunden.",
                        CloseButtonText = "OK"
                    };
                    await dialog.ShowDialogAsync();
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Deletes only after confirmation; an attached file is not touched.
        /// </summary>
        [RelayCommand]
        private async Task DeleteExpenseAsync(ExpenseDisplayModel? model)
        {
            if (model == null) return;

            var dialog = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Ausgabe löschen?",
                Content = $"Möchten Sie die Ausgabe '{model.Entry.Name}' wirklich löschen?",
                PrimaryButtonText = "Löschen",
                CloseButtonText = "Abbrechen"
            };

            var result = await dialog.ShowDialogAsync();
            if (result == Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                await DatabaseManager.Database.DeleteAsync(model.Entry);
                await LoadDataAsync();
            }
        }

        /// <summary>
        /// Starts with the localized button text and is then replaced by the progress text that
        /// BatchSendRemindersAsync reports.
        /// </summary>
        [ObservableProperty]
        private string _batchReminderText = LocalizationManager.GetString("Dashboard_BulkReminderButton");

        [RelayCommand]
        private async Task BatchSendRemindersAsync()
        {
            // Reminders go to _filteredOpenInvoices, the open invoices left after the current
            // filters, not to all loaded invoices. The service drives IsBusy, the button text, the
            // reload and the main view notification through these callbacks.
            await _actionCenterService.BulkSendRemindersAsync(
                invoices: _filteredOpenInvoices,
                setBusy: b => IsBusy = b,
                reportProgress: p => BatchReminderText = p,
                refresh: () => LoadDataAsync(),
                notifyMain: () => _mainViewModel?.OnEmailSendingFinished());
        }
    }
}
