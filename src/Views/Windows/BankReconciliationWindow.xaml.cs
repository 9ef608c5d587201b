/*
 * Imports bank statement files, shows each transaction with a suggested match and action, and
 * writes the rows the user selects into invoices, cashbook expenses or commission incomes. The
 * constructor loads the persisted reconciliation state and the usable profiles. LoadStatementFiles
 * parses the files, builds one row view model per transaction and wires each row's change callback
 * to the footer summary. ExecuteReconciliation_Click applies the selected rows one after another
 * and records processed fingerprints and learned vendor categories in the shared state, which it
 * then saves. The public HasAppliedChanges and ResultSummaryMessage report the outcome once the
 * window closes.
 */
using Microsoft.Win32;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PraxismanagerV2.Views.Windows
{
    public partial class BankReconciliationWindow : Wpf.Ui.Controls.FluentWindow
    {
        private readonly IDatabaseService _databaseService;
        /// <summary>
        /// Invoices, expenses, commissions and recurring expenses are stored as the references
        /// passed in. They are handed to BuildReconciliationItems as the matching sources on every
        /// load.
        /// </summary>
        private readonly List<InvoiceDisplayModel> _allInvoices;
        private readonly List<ExpenseDisplayModel> _allExpenses;
        private readonly List<CommissionEntity> _allCommissions;
        private readonly List<RecurringExpenseDisplayModel> _recurringExpenses;
        private readonly List<StammdatenProfil> _profiles;
        /// <summary>
        /// Loaded once in the constructor and passed into item building. Execution adds processed
        /// fingerprints and learned vendor data to it and persists it through SaveState.
        /// </summary>
        private readonly BankReconciliationState _state;

        /// <summary>
        /// Holds every row of the most recent load. Each LoadStatementFiles call replaces it rather
        /// than appending. Counts, footer totals and execution all read from this list, never from
        /// the filtered view.
        /// </summary>
        private List<BankReconciliationItemViewModel> _allItems = new List<BankReconciliationItemViewModel>();
        /// <summary>
        /// Bound to the grid once in the constructor. ApplyFilter clears and refills this same
        /// instance, so the binding never has to be reset.
        /// </summary>
        private ObservableCollection<BankReconciliationItemViewModel> _filteredItems = new ObservableCollection<BankReconciliationItemViewModel>();
        /// <summary>
        /// Filled from the service's stored history by RefreshStatementHistory. Exposed publicly
        /// because DataContext is this window.
        /// </summary>
        public ObservableCollection<BankStatementHistoryEntry> StatementHistory { get; } = new ObservableCollection<BankStatementHistoryEntry>();

        /// <summary>
        /// Supplied by the opener. It is used both for binding and as the category list passed to
        /// BuildReconciliationItems.
        /// </summary>
        public List<string> ExpenseCategories { get; }
        /// <summary>
        /// These are display labels, not keys. BookIncome maps the chosen label back to a key by
        /// comparing it with the same GetKategorieAnzeige results, and any other value falls back
        /// to "Sonstige".
        /// </summary>
        public List<string> IncomeCategories { get; } = new List<string> { CommissionEntity.GetKategorieAnzeige("Sonstige"), CommissionEntity.GetKategorieAnzeige("Provision"), CommissionEntity.GetKategorieAnzeige("Altsystem") };

        /// <summary>
        /// Never the "ALL" pseudo-profile. It is the profile given to new rows, and its Id is the
        /// fallback for rows that have no SelectedProfile of their own.
        /// </summary>
        private StammdatenProfil _defaultProfile;
        /// <summary>
        /// Cleared once the picker has been scheduled, so a later Loaded event does not open it
        /// again.
        /// </summary>
        private bool _promptFileOnLoaded;

        /// <summary>
        /// Becomes true only after an execution pass that reaches its end without an exception.
        /// Close_Click passes it on as the DialogResult.
        /// </summary>
        public bool HasAppliedChanges { get; private set; } = false;
        public string ResultSummaryMessage { get; private set; } = string.Empty;

        public BankReconciliationWindow(
            IDatabaseService databaseService,
            List<InvoiceDisplayModel> allInvoices,
            List<ExpenseDisplayModel> allExpenses,
            List<CommissionEntity> allCommissions,
            List<RecurringExpenseDisplayModel> recurringExpenses,
            List<StammdatenProfil> availableProfiles,
            StammdatenProfil selectedProfile,
            List<string> expenseCategories,
            bool promptFileOnLoaded = true)
        {
            // Named controls only exist after this call, and the code below immediately uses
            // PanelDefaultProfile, CmbDefaultProfile and ReconciliationDataGrid.
            InitializeComponent();
            // Makes ExpenseCategories, IncomeCategories and StatementHistory available to the XAML
            // bindings.
            DataContext = this;

            _databaseService = databaseService;
            _allInvoices = allInvoices;
            _allExpenses = allExpenses;
            _allCommissions = allCommissions;
            _recurringExpenses = recurringExpenses;
            ExpenseCategories = expenseCategories;
            _promptFileOnLoaded = promptFileOnLoaded;
            _state = BankStatementReconciliationService.LoadState();

            // "ALL" is dropped because it is not a real booking target. If nothing remains, a
            // "MAIN" placeholder is added so the First() calls below cannot throw on an empty
            // list.
            _profiles = availableProfiles.Where(p => p.Id != "ALL").ToList();
            if (_profiles.Count == 0) _profiles.Add(new StammdatenProfil { Id = "MAIN", ProfilName = "Hauptprofil" });

            // Two examples: a selected profile with Id "ALL" falls back to the first usable
            // profile, and a selected Id that is missing from the filtered list also falls back to
            // the first.
            _defaultProfile = (selectedProfile == null || selectedProfile.Id == "ALL") 
                ? _profiles.First() 
                : _profiles.FirstOrDefault(p => p.Id == selectedProfile.Id) ?? _profiles.First();

            // The profile picker is shown only when there is a real choice. Setting SelectedItem
            // here may raise SelectionChanged, but _allItems is still empty then, so only
            // _defaultProfile is reassigned.
            if (_profiles.Count > 1)
            {
                PanelDefaultProfile.Visibility = Visibility.Visible;
                CmbDefaultProfile.ItemsSource = _profiles;
                CmbDefaultProfile.SelectedItem = _defaultProfile;
            }

            ReconciliationDataGrid.ItemsSource = _filteredItems;
            RefreshStatementHistory();
            Loaded += BankReconciliationWindow_Loaded;
        }

        private void BankReconciliationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The count check skips the prompt if the public LoadStatementFiles has already been
            // called before the window finished loading.
            if (_promptFileOnLoaded && _allItems.Count == 0)
            {
                _promptFileOnLoaded = false;
                // ContextIdle priority runs the picker after the dispatcher's pending layout and
                // render work, so the dialog opens over a fully drawn window.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    OpenFilePickerAndLoad();
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        private void SelectFiles_Click(object sender, RoutedEventArgs e)
        {
            OpenFilePickerAndLoad();
        }

        /// <summary>
        /// Multiple files can be chosen at once. If the dialog is cancelled or returns no files,
        /// the current list is left untouched.
        /// </summary>
        private void OpenFilePickerAndLoad()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Kontoauszug auswählen (CSV / CAMT.053 XML / SWIFT MT940 / ZIP)",
                Filter = "Kontoauszüge (*.csv;*.xml;*.camt;*.sta;*.mt940;*.txt;*.zip)|*.csv;*.xml;*.camt;*.sta;*.mt940;*.txt;*.zip|SWIFT MT940 (*.sta;*.mt940;*.txt)|*.sta;*.mt940;*.txt|CSV-Kontoauszug (*.csv;*.txt)|*.csv;*.txt|CAMT.053 / ISO 20022 XML (*.xml;*.camt;*.zip)|*.xml;*.camt;*.zip|Alle Dateien (*.*)|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog(this) == true && dialog.FileNames.Length > 0)
            {
                LoadStatementFiles(dialog.FileNames);
            }
        }

        public void LoadStatementFiles(IEnumerable<string> filePaths)
        {
            // The sequence is materialized once because it is used both for parsing and for
            // building the subtitle's file label.
            var pathList = filePaths.ToList();
            var (rawTxs, parseWarnings) = BankStatementReconciliationService.ParseFiles(pathList);

            // Loading aborts only when warnings exist and no transaction was read. Zero
            // transactions with zero warnings still continue and show the empty-state panel.
            if (parseWarnings.Count > 0 && rawTxs.Count == 0)
            {
                AppDialog.Show("Beim Einlesen des Kontoauszugs ist ein Hinweis aufgetreten:\n\n" + string.Join("\n", parseWarnings), "Kontoauszug einlesen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Replaces the previous list entirely, so rows from an earlier load and any selections
            // made on them are discarded.
            _allItems = BankStatementReconciliationService.BuildReconciliationItems(
                rawTxs, _allInvoices, _allExpenses, _allCommissions, _recurringExpenses, _profiles, _defaultProfile, ExpenseCategories, _state
            );

            foreach (var item in _allItems)
            {
                // Any edit to a row's selection or action recomputes the footer immediately.
                item.OnSelectionOrActionChanged = UpdateSummaryFooter;
            }

            EmptyStatePanel.Visibility = _allItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            
            // With no rows the subtitle is not touched and keeps whatever text it had before.
            if (_allItems.Count > 0)
            {
                var minDate = _allItems.Min(x => x.Transaction.BookingDate);
                var maxDate = _allItems.Max(x => x.Transaction.BookingDate);
                // One file shows its file name; three files show "3 Dateien".
                var fileLabel = pathList.Count == 1 ? Path.GetFileName(pathList[0]) : $"{pathList.Count} Dateien";
                TxtSubtitle.Text = $"{_allItems.Count} Kontoumsätze aus {fileLabel} geladen · Zeitraum: {minDate:dd.MM.yyyy} – {maxDate:dd.MM.yyyy}";
            }

            // Counts are refreshed first so the radio labels match the new list before the visible
            // rows are rebuilt and the footer totals are recalculated.
            UpdateFilterCounts();
            ApplyFilter();
            UpdateSummaryFooter();
            RefreshStatementHistory();

            // These are warnings from a partly successful import. Only the first five are shown.
            if (parseWarnings.Count > 0)
            {
                AppDialog.Show("Einige Zeilen/Dateien enthielten Hinweise:\n\n" + string.Join("\n", parseWarnings.Take(5)), "Hinweis zum Import", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Changing the default overwrites SelectedProfile on every row that is not already
        /// processed, including rows where the user picked a different profile by hand.
        /// </summary>
        private void CmbDefaultProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbDefaultProfile.SelectedItem is StammdatenProfil newDefault)
            {
                _defaultProfile = newDefault;
                foreach (var item in _allItems.Where(x => x.Confidence != BankMatchConfidence.AlreadyProcessed))
                {
                    item.SelectedProfile = newDefault;
                }
            }
        }

        private void UpdateFilterCounts()
        {
            // Returns without doing anything if the filter radio buttons do not exist yet.
            if (RbFilterAll == null) return;
            // "Alle" counts every row. The other four labels each count one confidence value.
            int countAll = _allItems.Count;
            int countAuto = _allItems.Count(x => x.Confidence == BankMatchConfidence.AutoMatch);
            int countConfirm = _allItems.Count(x => x.Confidence == BankMatchConfidence.NeedsConfirmation);
            int countUnmatched = _allItems.Count(x => x.Confidence == BankMatchConfidence.Unmatched);
            int countDone = _allItems.Count(x => x.Confidence == BankMatchConfidence.AlreadyProcessed);

            RbFilterAll.Content = $"Alle ({countAll})";
            RbFilterAuto.Content = $"Automatisch erkannt ({countAuto})";
            RbFilterConfirm.Content = $"Rückfragen / Prüfen ({countConfirm})";
            RbFilterUnmatched.Content = $"Offen / Nachtragen ({countUnmatched})";
            RbFilterDone.Content = $"Bereits erledigt ({countDone})";
        }

        private void FilterRadio_Checked(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// The first checked radio among Auto, Confirm, Unmatched and Done narrows the list. If
        /// none of these is checked, which includes the "Alle" case, every row passes. The text
        /// search is then applied on top of that filter.
        /// </summary>
        private void ApplyFilter()
        {
            if (_filteredItems == null) return;

            IEnumerable<BankReconciliationItemViewModel> visible = _allItems;

            if (RbFilterAuto?.IsChecked == true) visible = visible.Where(x => x.Confidence == BankMatchConfidence.AutoMatch);
            else if (RbFilterConfirm?.IsChecked == true) visible = visible.Where(x => x.Confidence == BankMatchConfidence.NeedsConfirmation);
            else if (RbFilterUnmatched?.IsChecked == true) visible = visible.Where(x => x.Confidence == BankMatchConfidence.Unmatched);
            else if (RbFilterDone?.IsChecked == true) visible = visible.Where(x => x.Confidence == BankMatchConfidence.AlreadyProcessed);

            // The search is a case-insensitive substring test over counterparty, purpose, status
            // text, edited description, formatted amount and the chosen invoice candidate's text.
            // For example, "miete" matches a purpose of "MIETE MAERZ".
            var search = TxtSearch?.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(search))
            {
                visible = visible.Where(x =>
                    (x.CounterpartyDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                     x.PurposeDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                     x.StatusReason.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                     x.EditDescription.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                     x.FormattedAmount.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                     (x.SelectedInvoiceCandidate?.DisplayText?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false))
                );
            }

            // Rebuilding the same collection keeps the grid binding intact. Row objects are shared
            // with _allItems, so their selection state is kept.
            _filteredItems.Clear();
            foreach (var item in visible) _filteredItems.Add(item);
        }

        /// <summary>
        /// Only visible rows that are not yet processed and have a real action are selected. Rows
        /// hidden by the current filter keep their previous state.
        /// </summary>
        private void SelectVisible_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _filteredItems)
            {
                if (item.Confidence != BankMatchConfidence.AlreadyProcessed && item.SelectedAction != BankReconciliationAction.None)
                {
                    item.IsSelected = true;
                }
            }
            UpdateSummaryFooter();
        }

        /// <summary>
        /// Clears the selection on every visible row, whatever its action or confidence, and leaves
        /// hidden rows alone.
        /// </summary>
        private void DeselectVisible_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _filteredItems)
            {
                item.IsSelected = false;
            }
            UpdateSummaryFooter();
        }

        private void AttachRowFile_Click(object sender, RoutedEventArgs e)
        {
            // The row's view model travels in the button's Tag. Choosing a file only stores its
            // path and name on the row and selects the row. The file is copied when the row is
            // executed.
            if (sender is FrameworkElement fe && fe.Tag is BankReconciliationItemViewModel item)
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Beleg für diese Buchung auswählen",
                    Filter = "Belege (PDF / Bild / XML)|*.pdf;*.jpg;*.jpeg;*.png;*.xml|Alle Dateien (*.*)|*.*"
                };

                if (dialog.ShowDialog(this) == true)
                {
                    item.AttachmentFullPath = dialog.FileName;
                    item.AttachmentFileName = Path.GetFileName(dialog.FileName);
                    item.IsSelected = true;
                    UpdateSummaryFooter();
                }
            }
        }

        private void InnerComboBox_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // While the dropdown is closed, the wheel event is marked handled and re-raised as a
            // new MouseWheel event on the combo's visual parent. This way scrolling over a row
            // moves the surrounding view instead of being consumed by the combo box.
            if (sender is ComboBox cb && !cb.IsDropDownOpen)
            {
                e.Handled = true;
                var args = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = sender };
                (VisualTreeHelper.GetParent(cb) as UIElement)?.RaiseEvent(args);
            }
        }

        private void UpdateSummaryFooter()
        {
            if (TxtExecutionSummary == null || BtnExecuteReconciliation == null) return;

            // Works on all loaded rows, not just the visible ones, so selections hidden by a
            // filter still count.
            var selectedItems = _allItems.Where(x => x.IsSelected && x.SelectedAction != BankReconciliationAction.None).ToList();
            int count = selectedItems.Count;

            int invCount = selectedItems.Count(x => x.SelectedAction == BankReconciliationAction.PayInvoice);
            // Only positive amounts count toward the invoice total. For example, selected amounts
            // of 100 and -20 give a total of 100.
            decimal invTotal = selectedItems.Where(x => x.SelectedAction == BankReconciliationAction.PayInvoice).Sum(x => Math.Max(0, x.Transaction.Amount));

            // The expense count includes refunds, but the expense total below sums only
            // BookExpense amounts. A refund raises the count without changing the total.
            int expCount = selectedItems.Count(x => x.SelectedAction == BankReconciliationAction.BookExpense || x.SelectedAction == BankReconciliationAction.BookExpenseRefund);
            decimal expTotal = selectedItems.Where(x => x.SelectedAction == BankReconciliationAction.BookExpense).Sum(x => Math.Abs(x.Transaction.Amount));

            int incCount = selectedItems.Count(x => x.SelectedAction == BankReconciliationAction.BookIncome);
            decimal incTotal = selectedItems.Where(x => x.SelectedAction == BankReconciliationAction.BookIncome).Sum(x => Math.Abs(x.Transaction.Amount));

            int ignCount = selectedItems.Count(x => x.SelectedAction == BankReconciliationAction.Ignore);

            // With nothing selected, the execute button is disabled, which makes this footer the
            // gate for running execution.
            if (count == 0)
            {
                TxtExecutionSummary.Text = "0 Buchungen zur Übernahme ausgewählt";
                BtnExecuteReconciliation.IsEnabled = false;
                return;
            }

            // Example result: "Ausgewählt (3): 2 Rechnung(en) als bezahlt buchen (+250,00 €) · 1
            // als erledigt/ignoriert merken". Number formatting follows the current culture.
            var parts = new List<string>();
            if (invCount > 0) parts.Add($"{invCount} Rechnung(en) als bezahlt buchen (+{invTotal:N2} €)");
            if (expCount > 0) parts.Add($"{expCount} Ausgabe(n) in EÜR nachtragen (-{expTotal:N2} €)");
            if (incCount > 0) parts.Add($"{incCount} Einnahme(n) nachtragen (+{incTotal:N2} €)");
            if (ignCount > 0) parts.Add($"{ignCount} als erledigt/ignoriert merken");

            TxtExecutionSummary.Text = $"Ausgewählt ({count}): {string.Join(" · ", parts)}";
            BtnExecuteReconciliation.IsEnabled = true;
        }

        private async void ExecuteReconciliation_Click(object sender, RoutedEventArgs e)
        {
            var selected = _allItems.Where(x => x.IsSelected && x.SelectedAction != BankReconciliationAction.None).ToList();
            if (selected.Count == 0) return;

            // PayInvoice needs either a chosen candidate with an invoice or more than one
            // multi-matched invoice. Otherwise nothing is saved and the user is asked to complete
            // the choice.
            var missingInvoiceItems = selected.Where(x => x.SelectedAction == BankReconciliationAction.PayInvoice && x.SelectedInvoiceCandidate?.InvoiceModel == null && x.MultiMatchedInvoices.Count <= 1).ToList();
            if (missingInvoiceItems.Count > 0)
            {
                AppDialog.Show($"Bei {missingInvoiceItems.Count} ausgewählten Position(en) ist 'Rechnung als bezahlt buchen' gewählt, aber noch keine offene Rechnung im Dropdown ausgewählt.\n\nBitte wähle dort eine Rechnung aus oder stelle die Aktion auf 'Als Einnahme nachtragen' bzw. 'Ignorieren'.", "Zuordnung unvollständig", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabled during the awaited saves so the pass cannot be started twice. The
            // UpdateSummaryFooter call afterwards, in both the success and the error path, sets
            // the button state again.
            BtnExecuteReconciliation.IsEnabled = false;

            int paidInvoicesCount = 0;
            int bookedExpensesCount = 0;
            int bookedIncomesCount = 0;
            int ignoredCount = 0;

            // Rows without their own SelectedProfile are booked to the default profile, or to
            // "MAIN" if no default is set.
            string profileId = _defaultProfile?.Id ?? "MAIN";

            try
            {
                // Rows are processed one at a time, and each save is awaited before the next row
                // starts. If a save throws, the rows before it are already stored and marked
                // processed, and the loop stops there.
                foreach (var item in selected)
                {
                    var tx = item.Transaction;
                    var itemProfileId = item.SelectedProfile?.Id ?? profileId;

                    switch (item.SelectedAction)
                    {
                        case BankReconciliationAction.PayInvoice:
                            // For a multi-match, each invoice that is still open is paid in full
                            // with its own open amount, independent of the transaction amount.
                            // Invoices that are no longer open are skipped, and paidInvoicesCount
                            // counts invoices, not transactions.
                            if (item.MultiMatchedInvoices.Count > 1)
                            {
                                foreach (var multiInv in item.MultiMatchedInvoices)
                                {
                                    if (multiInv.IsOffen)
                                    {
                                        decimal offen = multiInv.OffenerBetrag;
                                        multiInv.Invoice.BetragBezahlt += offen;
                                        multiInv.Invoice.ZahlungsDatum = tx.BookingDate;
                                        var items = await _databaseService.GetInvoiceItemsAsync(multiInv.Invoice.Id);
                                        await _databaseService.SaveInvoiceAsync(multiInv.Invoice, items);
                                        // The companion refresh is started but not awaited, so it
                                        // does not hold up the loop.
                                        _ = PraxismanagerV2.Services.CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, multiInv.Invoice.PatientId);
                                        paidInvoicesCount++;
                                    }
                                }
                            }
                            else if (item.SelectedInvoiceCandidate?.InvoiceModel != null)
                            {
                                var multiInv = item.SelectedInvoiceCandidate.InvoiceModel;
                                // A negative transaction amount adds nothing. A 0.01 tolerance
                                // decides between a full and a partial payment. Example: gross
                                // 100, dunning fee 5, already paid 0 and a payment of 104.995
                                // gives 104.995 ≥ 104.99, so the invoice is paid and the payment
                                // date is set. A payment of 50 is recorded as a partial payment
                                // instead.
                                decimal payAmount = Math.Max(0, tx.Amount);
                                multiInv.Invoice.BetragBezahlt += payAmount;
                                if (multiInv.Invoice.BetragBezahlt >= multiInv.Invoice.SummeBrutto + multiInv.Mahngebuehr - 0.01m)
                                {
                                    multiInv.Invoice.ZahlungsDatum = tx.BookingDate;
                                }
                                else
                                {
                                    multiInv.Invoice.AddPartialPayment(tx.BookingDate, payAmount);
                                }
                                // The invoice's existing line items are loaded so they can be
                                // passed back together with the updated invoice on save.
                                var items = await _databaseService.GetInvoiceItemsAsync(multiInv.Invoice.Id);
                                await _databaseService.SaveInvoiceAsync(multiInv.Invoice, items);
                                _ = PraxismanagerV2.Services.CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, multiInv.Invoice.PatientId);
                                paidInvoicesCount++;
                            }
                            // The fingerprint is recorded even when no invoice was changed, for
                            // example when no multi-matched invoice was still open.
                            _state.ProcessedFingerprints.Add(tx.Fingerprint);

                            // Every case ends the same way: the row is marked processed, its
                            // action and selection are cleared, and its status text is set between
                            // BeginInit and EndInit, after which NotifyBadgeChanged is called.
                            item.BeginInit();
                            item.Confidence = BankMatchConfidence.AlreadyProcessed;
                            item.SelectedAction = BankReconciliationAction.None;
                            item.IsSelected = false;
                            item.StatusReason = "Erfolgreich abgeglichen und als bezahlt verbucht.";
                            item.EndInit();
                            item.NotifyBadgeChanged();
                            break;

                        case BankReconciliationAction.BookExpense:
                        case BankReconciliationAction.BookExpenseRefund:
                            // The attachment is copied before the entry is built. A missing file
                            // or a failed copy or upload yields an empty name, and the booking is
                            // still saved without an attachment.
                            string expenseAttachFile = await CopyAndUploadAttachmentIfPresentAsync(item.AttachmentFullPath, tx.BookingDate);
                            decimal absAmountExp = Math.Abs(tx.Amount);
                            // A refund is stored as a negative expense. For example, a charge of
                            // -45 books 45, while a refund of +45 books -45.
                            decimal finalExpenseAmount = (item.SelectedAction == BankReconciliationAction.BookExpenseRefund) ? -absAmountExp : absAmountExp;

                            // Empty edits fall back to defaults: receipt number "BANK-" plus the
                            // booking date as yyMMdd, description from the counterparty, and
                            // category "Sonstige Ausgaben".
                            var entry = new CashbookEntryEntity
                            {
                                Datum = tx.BookingDate,
                                BelegNummer = string.IsNullOrWhiteSpace(item.EditReceiptNumber) ? $"BANK-{tx.BookingDate:yyMMdd}" : item.EditReceiptNumber.Trim(),
                                Beschreibung = string.IsNullOrWhiteSpace(item.EditDescription) ? item.CounterpartyDisplay : item.EditDescription.Trim(),
                                Kategorie = string.IsNullOrWhiteSpace(item.SelectedExpenseCategory) ? "Sonstige Ausgaben" : item.SelectedExpenseCategory,
                                Zahlart = "EÜR",
                                BetragAusgang = finalExpenseAmount,
                                BetragEingang = 0m,
                                ProfilId = itemProfileId,
                                AttachmentFile = expenseAttachFile
                            };

                            await _databaseService.SaveCashbookEntryAsync(entry);
                            bookedExpensesCount++;

                            // The chosen category is remembered under the normalized counterparty
                            // key, and the vendor is taken out of the learned-ignored set. Nothing
                            // is learned if the key is empty.
                            string vendorKey1 = BankStatementReconciliationService.NormalizeVendorKey(tx.CounterpartyName);
                            if (!string.IsNullOrEmpty(vendorKey1))
                            {
                                _state.LearnedVendorCategories[vendorKey1] = entry.Kategorie;
                                _state.LearnedIgnoredVendors.Remove(vendorKey1);
                            }
                            _state.ProcessedFingerprints.Add(tx.Fingerprint);

                            item.BeginInit();
                            item.Confidence = BankMatchConfidence.AlreadyProcessed;
                            item.SelectedAction = BankReconciliationAction.None;
                            item.IsSelected = false;
                            item.StatusReason = "In Ausgaben & Belege (EÜR) unter '" + entry.Kategorie + "' nachgetragen.";
                            item.EndInit();
                            item.NotifyBadgeChanged();
                            break;

                        case BankReconciliationAction.BookIncome:
                            string incomeAttachFile = await CopyAndUploadAttachmentIfPresentAsync(item.AttachmentFullPath, tx.BookingDate);
                            // The display label is matched against the two specific labels; any
                            // other value, including an empty one, becomes "Sonstige".
                            string katKey = "Sonstige";
                            if (item.SelectedIncomeCategory == CommissionEntity.GetKategorieAnzeige("Provision")) katKey = "Provision";
                            else if (item.SelectedIncomeCategory == CommissionEntity.GetKategorieAnzeige("Altsystem")) katKey = "Altsystem";

                            decimal absAmountInc = Math.Abs(tx.Amount);
                            // Without a counterparty name, the partner field uses the category's
                            // display name.
                            string partnerName = !string.IsNullOrWhiteSpace(tx.CounterpartyName) ? tx.CounterpartyName.Trim() : CommissionEntity.GetKategorieAnzeige(katKey);

                            // Income is stored with no VAT, so net and gross are the same absolute
                            // amount.
                            var commEntry = new CommissionEntity
                            {
                                Datum = tx.BookingDate,
                                Partner = partnerName,
                                Beschreibung = string.IsNullOrWhiteSpace(item.EditDescription) ? tx.Purpose : item.EditDescription.Trim(),
                                BelegNummer = string.IsNullOrWhiteSpace(item.EditReceiptNumber) ? $"BANK-{tx.BookingDate:yyMMdd}" : item.EditReceiptNumber.Trim(),
                                BetragNetto = absAmountInc,
                                MwStProzent = 0m,
                                MwStBetrag = 0m,
                                BetragBrutto = absAmountInc,
                                Kategorie = katKey,
                                ProfilId = itemProfileId,
                                AttachmentFile = incomeAttachFile,
                                CreatedAt = DateTime.Now,
                                ModifiedAt = DateTime.Now
                            };

                            await _databaseService.SaveCommissionAsync(commEntry);
                            bookedIncomesCount++;
                            _state.ProcessedFingerprints.Add(tx.Fingerprint);

                            item.BeginInit();
                            item.Confidence = BankMatchConfidence.AlreadyProcessed;
                            item.SelectedAction = BankReconciliationAction.None;
                            item.IsSelected = false;
                            item.StatusReason = "Als Einnahme (" + CommissionEntity.GetKategorieAnzeige(katKey) + ") nachgetragen.";
                            item.EndInit();
                            item.NotifyBadgeChanged();
                            break;

                        // Ignoring stores nothing in the database. Only the fingerprint is
                        // recorded, and the learned vendor data is not changed on this path.
                        case BankReconciliationAction.Ignore:
                            ignoredCount++;
                            _state.ProcessedFingerprints.Add(tx.Fingerprint);

                            item.BeginInit();
                            item.Confidence = BankMatchConfidence.AlreadyProcessed;
                            item.SelectedAction = BankReconciliationAction.None;
                            item.IsSelected = false;
                            item.StatusReason = "Als ignoriert / Privatbuchung vermerkt.";
                            item.EndInit();
                            item.NotifyBadgeChanged();
                            break;
                    }
                }

                // The state, including fingerprints and learned vendor data, is written after all
                // selected items have been handled, or in the catch block if a save fails.
                BankStatementReconciliationService.SaveState(_state);

                // The same parts form ResultSummaryMessage and the confirmation text. Example: "2
                // Rechnung(en) bezahlt · 1 ignoriert".
                var parts = new List<string>();
                if (paidInvoicesCount > 0) parts.Add($"{paidInvoicesCount} Rechnung(en) bezahlt");
                if (bookedExpensesCount > 0) parts.Add($"{bookedExpensesCount} Ausgabe(n) nachgetragen");
                if (bookedIncomesCount > 0) parts.Add($"{bookedIncomesCount} Einnahme(n) nachgetragen");
                if (ignoredCount > 0) parts.Add($"{ignoredCount} ignoriert");

                ResultSummaryMessage = string.Join(" · ", parts);
                HasAppliedChanges = true;

                UpdateFilterCounts();
                ApplyFilter();
                UpdateSummaryFooter();

                // Counts every row that is not processed, including rows that were never selected.
                // If none remain, the window closes without asking.
                int remainingOpenItems = _allItems.Count(x => x.Confidence != BankMatchConfidence.AlreadyProcessed);
                if (remainingOpenItems == 0)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    var choice = AppDialog.Show(
                        $"Abgleich erfolgreich durchgeführt:\n{ResultSummaryMessage}\n\nEs befinden sich noch {remainingOpenItems} nicht zugeordnete/ungeprüfte Buchungen in der Liste.\nMöchtest du im Kontoauszugs-Abgleich bleiben, um diese noch zu prüfen?",
                        "Abgleich übernommen",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    // Choosing "Yes" keeps the window open with the updated list, while "No"
                    // closes it with a positive result.
                    if (choice == MessageBoxResult.No)
                    {
                        DialogResult = true;
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Saving the state here keeps the fingerprints and learned data of the rows
                // handled before the failure. Any error from this save is discarded so the
                // original message can still be shown. HasAppliedChanges is not set on this path.
                try { BankStatementReconciliationService.SaveState(_state); } catch { }
                AppDialog.Show("Beim Speichern des Abgleichs ist ein Fehler aufgetreten:\n" + ex.Message, "Fehler beim Abgleich", MessageBoxButton.OK, MessageBoxImage.Error);
                // The failing row and every later row are still selected, so the footer re-enables
                // the button for another attempt.
                UpdateSummaryFooter();
            }
        }

        /// <summary>
        /// Returns the stored file name, or an empty string when no path is given, the file does
        /// not exist, or any step throws. If the copy succeeds and the upload then throws, the
        /// result is still empty.
        /// </summary>
        private static async Task<string> CopyAndUploadAttachmentIfPresentAsync(string? sourcePath, DateTime bookingDate)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return string.Empty;

            try
            {
                string belegeFolder = PraxismanagerV2.Helpers.BelegCloudHelper.BelegeFolder;
                if (!Directory.Exists(belegeFolder)) Directory.CreateDirectory(belegeFolder);

                string ext = Path.GetExtension(sourcePath);
                // Example: "scan.pdf" becomes "Beleg_" plus the booking date as yyyyMMdd, an
                // underscore, the first 8 hex characters of a new GUID, and ".pdf". The random
                // part keeps names from colliding when several receipts share a date.
                string newFileName = $"Beleg_{bookingDate:yyyyMMdd}_{Guid.NewGuid().ToString("N").Substring(0, 8)}{ext}";
                string destPath = Path.Combine(belegeFolder, newFileName);
                File.Copy(sourcePath, destPath, true);

                await PraxismanagerV2.Helpers.BelegCloudHelper.UploadAsync(newFileName);
                return newFileName;
            }
            catch { return string.Empty; }
        }

        // ---- Verlauf / Protokoll (dimmer overlay) ----

        private void RefreshStatementHistory()
        {
            // Reloads the history from the service into the bound collection and updates the
            // button's count and the empty hint. Any exception is swallowed, so a failing load
            // never interrupts the constructor, an import or the overlay toggle.
            try
            {
                var entries = BankStatementReconciliationService.LoadStatementHistory();
                StatementHistory.Clear();
                foreach (var entry in entries)
                    StatementHistory.Add(entry);

                if (BtnShowHistory != null)
                    BtnShowHistory.Content = StatementHistory.Count > 0 ? $"📜 Verlauf ({StatementHistory.Count})" : "📜 Verlauf";
                if (HistoryEmptyHint != null)
                    HistoryEmptyHint.Visibility = StatementHistory.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        private void ToggleHistory_Click(object sender, RoutedEventArgs e)
        {
            // The history is reloaded on every toggle so the overlay reflects the latest stored
            // entries.
            RefreshStatementHistory();
            if (HistoryOverlayBorder != null)
                HistoryOverlayBorder.Visibility = HistoryOverlayBorder.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void CloseHistory_Click(object sender, RoutedEventArgs e)
        {
            if (HistoryOverlayBorder != null) HistoryOverlayBorder.Visibility = Visibility.Collapsed;
        }

        private void HistoryBackdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (HistoryOverlayBorder != null) HistoryOverlayBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Marking the event handled stops it from bubbling on to enclosing elements, so a click
        /// inside the card does not act as a backdrop click.
        /// </summary>
        private void HistoryCard_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // The result is false unless at least one execution pass completed, so the opener can
            // tell whether anything was booked.
            DialogResult = HasAppliedChanges;
            Close();
        }
    }
}
