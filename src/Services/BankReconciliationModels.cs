/*
 * Holds the data shapes and the per-row view model for reconciling bank statement transactions
 * against invoices, expenses and income. BankReconciliationItemViewModel wraps one raw transaction
 * together with the action options and invoice candidates offered for that row. From the
 * transaction and SelectedAction it derives display strings, status badge values and editor
 * visibility flags. Changing the action, the invoice candidate or the expense category sets
 * IsSelected automatically, except between BeginInit and EndInit. BankReconciliationState keeps
 * case-insensitive collections of processed fingerprints and learned vendor choices, and
 * BankStatementHistoryEntry records one imported statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Drives the three StatusBadge properties; for Unmatched the badge text also depends on
    /// whether the amount is a credit or a debit.
    /// </summary>
    public enum BankMatchConfidence
    {
        AutoMatch,
        NeedsConfirmation,
        Unmatched,
        AlreadyProcessed
    }

    /// <summary>
    /// Value held in SelectedAction: None deselects the row, PayInvoice shows the invoice picker,
    /// BookExpense and BookExpenseRefund show the expense editor, and BookIncome shows the income
    /// editor.
    /// </summary>
    public enum BankReconciliationAction
    {
        None,
        PayInvoice,
        PayInvoicePartial,
        BookExpense,
        BookExpenseRefund,
        BookIncome,
        CopayOnly,
        Ignore
    }

    /// <summary>
    /// One dropdown entry; SelectedActionOption returns the first entry whose Action matches, so a
    /// later entry with the same Action is never returned by its getter.
    /// </summary>
    public class BankActionOption
    {
        public BankReconciliationAction Action { get; set; }
        public string DisplayText { get; set; } = string.Empty;
    }

    public class InvoiceCandidateOption
    {
        public InvoiceDisplayModel? InvoiceModel { get; set; }
        public string DisplayText { get; set; } = string.Empty;
        /// <summary>
        /// Yields an empty string when no invoice model is attached.
        /// </summary>
        public string RechnungsNummer => InvoiceModel?.Invoice.RechnungsNummer ?? string.Empty;
    }

    /// <summary>
    /// One booking line as read from a statement; a positive or zero Amount is treated as a credit
    /// and a negative one as a debit.
    /// </summary>
    public class BankTransactionRaw
    {
        public DateTime BookingDate { get; set; } = DateTime.Today;
        public DateTime? ValueDate { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; } = "EUR";
        public string CounterpartyName { get; set; } = string.Empty;
        public string CounterpartyIban { get; set; } = string.Empty;
        public string Purpose { get; set; } = string.Empty;
        public string EndToEndRef { get; set; } = string.Empty;
        public string BankReference { get; set; } = string.Empty;
        public string SourceFile { get; set; } = string.Empty;
        /// <summary>
        /// Checked against BankReconciliationState.ProcessedFingerprints, which compares ignoring
        /// case.
        /// </summary>
        public string Fingerprint { get; set; } = string.Empty;
    }

    public class BankReconciliationState
    {
        /// <summary>
        /// All three collections use OrdinalIgnoreCase, so keys differing only in letter case count
        /// as the same entry.
        /// </summary>
        public HashSet<string> ProcessedFingerprints { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> LearnedVendorCategories { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> LearnedIgnoredVendors { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Display properties are marked JsonIgnore, so only the raw values are serialized.
    /// </summary>
    public sealed class BankStatementHistoryEntry
    {
        public DateTime ImportedAt { get; set; } = DateTime.Now;
        public string FileName { get; set; } = string.Empty;
        public string Format { get; set; } = "CSV";
        public int TransactionCount { get; set; }
        public DateTime? PeriodStart { get; set; }
        public DateTime? PeriodEnd { get; set; }
        public decimal? OpeningBalance { get; set; }
        public decimal? ClosingBalance { get; set; }
        public string Currency { get; set; } = "EUR";

        [JsonIgnore]
        public string ImportedAtDisplay => ImportedAt.ToString("dd.MM.yyyy HH:mm");

        [JsonIgnore]
        public string PeriodDisplay
        {
            get
            {
                // A period is shown only when both bounds are known; if either one is missing, a
                // dash is returned.
                if (PeriodStart == null || PeriodEnd == null)
                {
                    return "—";
                }

                return $"{PeriodStart.Value:dd.MM.yyyy} – {PeriodEnd.Value:dd.MM.yyyy}";
            }
        }

        /// <summary>
        /// With a German culture, an OpeningBalance of 1234.5 and Currency "EUR" render as
        /// "1.234,50 EUR", because N2 follows the current culture.
        /// </summary>
        [JsonIgnore]
        public string OpeningBalanceDisplay => OpeningBalance == null
            ? "—"
            : $"{OpeningBalance.Value:N2} {Currency}";

        [JsonIgnore]
        public string ClosingBalanceDisplay => ClosingBalance == null
            ? "—"
            : $"{ClosingBalance.Value:N2} {Currency}";
    }

    public partial class BankReconciliationItemViewModel : ObservableObject
    {
        public BankTransactionRaw Transaction { get; }
        public List<BankActionOption> AvailableActions { get; }
        public List<InvoiceCandidateOption> InvoiceCandidates { get; }

        /// <summary>
        /// Replaced by an empty list whenever an invoice is picked from the dropdown outside init
        /// mode.
        /// </summary>
        public List<InvoiceDisplayModel> MultiMatchedInvoices { get; set; } = new();

        /// <summary>Wird nach jeder Checkbox-/Aktions-Änderung aufgerufen.</summary>
        public Action? OnSelectionOrActionChanged { get; set; }

        /// <summary>
        /// Setting this runs OnIsSelectedChanged, which calls OnSelectionOrActionChanged.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;

        /// <summary>
        /// Only the generated change notification for Confidence is raised; callers use
        /// NotifyBadgeChanged to refresh the badge properties derived from it.
        /// </summary>
        [ObservableProperty]
        private BankMatchConfidence _confidence;

        [ObservableProperty]
        private BankReconciliationAction _selectedAction;

        [ObservableProperty]
        private InvoiceCandidateOption? _selectedInvoiceCandidate;

        [ObservableProperty]
        private string _statusReason = string.Empty;

        [ObservableProperty]
        private string _selectedExpenseCategory = "Sonstige Ausgaben";

        /// <summary>
        /// Evaluated once per instance when the object is constructed.
        /// </summary>
        [ObservableProperty]
        private string _selectedIncomeCategory = CommissionEntity.GetKategorieAnzeige("Sonstige");

        [ObservableProperty]
        private string _editDescription = string.Empty;

        [ObservableProperty]
        private string _editReceiptNumber = string.Empty;

        [ObservableProperty]
        private StammdatenProfil? _selectedProfile;

        [ObservableProperty]
        private string _attachmentFullPath = string.Empty;

        [ObservableProperty]
        private string _attachmentFileName = string.Empty;

        /// <summary>
        /// True between BeginInit and EndInit; it blocks the automatic setting of IsSelected in the
        /// change handlers, but not the OnSelectionOrActionChanged callback in the action and
        /// candidate handlers.
        /// </summary>
        private bool _suppressAutoSelect;

        /// <summary>
        /// The lists are stored as passed, without null checks.
        /// </summary>
        public BankReconciliationItemViewModel(BankTransactionRaw tx, List<BankActionOption> availableActions, List<InvoiceCandidateOption> invoiceCandidates)
        {
            Transaction = tx;
            AvailableActions = availableActions;
            InvoiceCandidates = invoiceCandidates;
        }

        /// <summary>Während BeginInit/EndInit wird keine automatische Auswahl (Auto-Select) vorgenommen</summary>
        public void BeginInit() => _suppressAutoSelect = true;

        /// <summary>Beendet den Initialisierungsmodus</summary>
        public void EndInit() => _suppressAutoSelect = false;

        // UI-Darstellung (Bank-App-Standard):
        // Gutschrift (positiv) = Einnahme, Lastschrift (negativ) = Ausgabe
        public bool IsCredit => Transaction.Amount >= 0;          // nicht HBCI-Minus → Einnahme
        /// <summary>
        /// A zero amount counts as a credit here, because IsCredit uses &gt;= 0.
        /// </summary>
        public bool IsDebit => Transaction.Amount < 0;            // HBCI-Minus → Ausgabe
        /// <summary>
        /// An amount of -12.5 becomes "- 12,50 €" with a German culture; the sign is written
        /// explicitly and the digits come from the absolute value.
        /// </summary>
        public string FormattedAmount => Transaction.Amount >= 0
            ? $"+ {Transaction.Amount:N2} €"
            : $"- {Math.Abs(Transaction.Amount):N2} €";
        /// <summary>
        /// Uses the name first, then the IBAN, then a dash when both are blank.
        /// </summary>
        public string CounterpartyDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Transaction.CounterpartyName))
                {
                    return Transaction.CounterpartyName;
                }

                return string.IsNullOrWhiteSpace(Transaction.CounterpartyIban)
                    ? "—"
                    : Transaction.CounterpartyIban;
            }
        }

        /// <summary>
        /// Empty when there is no IBAN or when the IBAN is already shown as the main counterparty
        /// line, so it is never displayed twice.
        /// </summary>
        public string CounterpartySubline =>
            string.IsNullOrWhiteSpace(Transaction.CounterpartyIban) ||
            string.Equals(CounterpartyDisplay, Transaction.CounterpartyIban, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : Transaction.CounterpartyIban;

        public bool HasCounterpartySubline => !string.IsNullOrWhiteSpace(CounterpartySubline);

        public string PurposeDisplay => string.IsNullOrWhiteSpace(Transaction.Purpose)
            ? "— (Kein Verwendungszweck)"
            : Transaction.Purpose;

        /// <summary>
        /// Computed on every read from Confidence and IsCredit.
        /// </summary>
        public string StatusBadgeText => Confidence switch
        {
            BankMatchConfidence.AutoMatch => "🟢 Automatisch erkannt",
            BankMatchConfidence.NeedsConfirmation => "🟡 Bitte prüfen",
            BankMatchConfidence.Unmatched => IsCredit ? "🔴 Offene Einnahme" : "🔴 Offene Ausgabe",
            BankMatchConfidence.AlreadyProcessed => "⚪ Bereits erledigt",
            _ => "Offen"
        };

        public string StatusBadgeBackground => Confidence switch
        {
            BankMatchConfidence.AutoMatch => "#2210B981",
            BankMatchConfidence.NeedsConfirmation => "#24F59E0B",
            BankMatchConfidence.Unmatched => "#22EF4444",
            BankMatchConfidence.AlreadyProcessed => "#1F9CA3AF",
            _ => "#1F9CA3AF"
        };

        public string StatusBadgeForeground => Confidence switch
        {
            BankMatchConfidence.AutoMatch => "#10B981",
            BankMatchConfidence.NeedsConfirmation => "#F59E0B",
            BankMatchConfidence.Unmatched => "#EF4444",
            BankMatchConfidence.AlreadyProcessed => "#9CA3AF",
            _ => "#9CA3AF"
        };

        // ====================
        // INLINE-EDITOR-SICHTBARKEIT
        // ====================
        public bool IsInvoicePickerVisible => SelectedAction == BankReconciliationAction.PayInvoice;
        public bool IsExpenseEditorVisible => SelectedAction == BankReconciliationAction.BookExpense ||
                                              SelectedAction == BankReconciliationAction.BookExpenseRefund;
        public bool IsIncomeEditorVisible => SelectedAction == BankReconciliationAction.BookIncome;
        public bool IsBookDetailsVisible => IsExpenseEditorVisible || IsIncomeEditorVisible;
        public bool IsIgnoreOrNoneSelected => SelectedAction == BankReconciliationAction.Ignore ||
                                              SelectedAction == BankReconciliationAction.None;
        public bool HasAttachment => !string.IsNullOrWhiteSpace(AttachmentFileName);

        /// <summary>
        /// Needed after changing Confidence, since the badge properties are computed and raise no
        /// notification of their own.
        /// </summary>
        public void NotifyBadgeChanged()
        {
            OnPropertyChanged(nameof(StatusBadgeText));
            OnPropertyChanged(nameof(StatusBadgeBackground));
            OnPropertyChanged(nameof(StatusBadgeForeground));
        }

        /// <summary>Dropdown-Binding: gibt die passende Option aus AvailableActions zurück</summary>
        public BankActionOption? SelectedActionOption
        {
            // Null when no entry in AvailableActions matches the current action.
            get => AvailableActions.FirstOrDefault(a => a.Action == SelectedAction);
            // A null value is ignored, and nothing is raised when the action is unchanged.
            set
            {
                if (value != null && SelectedAction != value.Action)
                {
                    SelectedAction = value.Action;
                    OnPropertyChanged(nameof(SelectedActionOption));
                }
            }
        }

        partial void OnIsSelectedChanged(bool value)
        {
            OnSelectionOrActionChanged?.Invoke();
        }

        // Aktion geändert → Checkbox automatisch setzen (außer im Initialisierungsmodus)
        partial void OnSelectedActionChanged(BankReconciliationAction value)
        {
            // These flags are computed from SelectedAction, so each one needs an explicit
            // notification to refresh the UI.
            OnPropertyChanged(nameof(IsInvoicePickerVisible));
            OnPropertyChanged(nameof(IsExpenseEditorVisible));
            OnPropertyChanged(nameof(IsIncomeEditorVisible));
            OnPropertyChanged(nameof(IsBookDetailsVisible));
            OnPropertyChanged(nameof(IsIgnoreOrNoneSelected));
            OnPropertyChanged(nameof(SelectedActionOption));

            // Outside init mode, None clears the selection and any other action selects the row;
            // inside init mode, IsSelected is left as it was.
            if (!_suppressAutoSelect)
            {
                if (value == BankReconciliationAction.None)
                {
                    // "Nicht zuordnen" → Zeile zurück in den offenen Zustand
                    IsSelected = false;
                }
                else
                {
                    IsSelected = true;
                }
            }
            // Invoked even during init mode and even when IsSelected did not change.
            OnSelectionOrActionChanged?.Invoke();
        }

        partial void OnSelectedInvoiceCandidateChanged(InvoiceCandidateOption? value)
        {
            // A null candidate or one without an invoice model skips all of this, but the callback
            // below still runs.
            if (!_suppressAutoSelect && value?.InvoiceModel != null)
            {
                // Drop-down-Auswahl überschreibt Multi-Match-Liste
                MultiMatchedInvoices.Clear();

                // The action is switched to PayInvoice only if some action other than None is
                // already set; with None the row is still selected but the action stays None.
                if (SelectedAction != BankReconciliationAction.None)
                {
                    SelectedAction = BankReconciliationAction.PayInvoice;
                }

                IsSelected = true;

                // Kontextsensitive Hinweise
                if (Math.Abs(value.InvoiceModel.OffenerBetrag - Transaction.Amount) < 0.01m)
                {
                    StatusReason = $"Manuell zugeordnet: Rechnung {value.InvoiceModel.Invoice.RechnungsNummer} ({value.InvoiceModel.PatientName}) – Betrag stimmt exakt überein.";
                }
                else if (Transaction.Amount < value.InvoiceModel.OffenerBetrag)
                {
                    StatusReason = $"Teilzahlung ({Transaction.Amount:N2} € von {value.InvoiceModel.OffenerBetrag:N2} € offen) zu Rechnung {value.InvoiceModel.Invoice.RechnungsNummer}.";
                }
                else
                {
                    StatusReason = $"Zahlung ({Transaction.Amount:N2} €) zu Rechnung {value.InvoiceModel.Invoice.RechnungsNummer} (Offen: {value.InvoiceModel.OffenerBetrag:N2} €).";
                }
            }
            OnSelectionOrActionChanged?.Invoke();
        }

        /// <summary>
        /// Selects the row only while one of the two expense actions is active and init mode is
        /// off; it never deselects.
        /// </summary>
        partial void OnSelectedExpenseCategoryChanged(string value)
        {
            // Eine manuelle Kategorie-Wahl markiert die Zeile sofort als ausgewählt
            if (_suppressAutoSelect) return;

            if (SelectedAction == BankReconciliationAction.BookExpense || SelectedAction == BankReconciliationAction.BookExpenseRefund)
            {
                IsSelected = true;
            }
        }

        /// <summary>
        /// HasAttachment is computed from the file name, so it needs its own notification.
        /// </summary>
        partial void OnAttachmentFileNameChanged(string value)
        {
            OnPropertyChanged(nameof(HasAttachment));
        }
    }
}
