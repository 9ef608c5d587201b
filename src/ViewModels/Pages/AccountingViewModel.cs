/*
 * A view model for an accounting page that holds an invoice list with search, status and
 * practitioner filters, a cashbook expense form that handles § 13b reverse charge, and fields for
 * editing recurring expense templates. Invoices are kept in the unfiltered list
 * _allLoadedInvoices, and ApplyFilter rebuilds the bound Invoices collection from it whenever a
 * filter input changes. Tax treatment and rate are held as display labels and turned into internal
 * codes or decimal fractions by static helpers, and label-derived properties are refreshed by the
 * generated On…Changed hooks. The constructor stores the injected services and pre-fills a receipt
 * number for the form.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Wpf.Ui;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Helpers;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AccountingViewModel : ObservableObject
    {
        private readonly IDatabaseService _databaseService;
        private readonly ISnackbarService _snackbarService;
        private readonly IPdfGenerationService _pdfService;
        private readonly IEmailService _emailService;

        /// <summary>
        /// CommunityToolkit generates a public property from each [ObservableProperty] field by
        /// dropping the underscore and capitalising, such as SelectedTabIndex here, and calls the
        /// matching partial On…Changed method declared further down when the value changes.
        /// </summary>
        [ObservableProperty]
        private int _selectedTabIndex;

        [ObservableProperty]
        private InvoiceDisplayModel? _selectedInvoiceItem;

        [ObservableProperty]
        private InvoiceDisplayModel? _selectedOverdueInvoice;

        [ObservableProperty]
        private decimal _overdueTotalAmount;

        [ObservableProperty]
        private decimal _totalRevenue;

        [ObservableProperty]
        private ExpenseDisplayModel? _selectedCashbookEntry;

        [ObservableProperty]
        private decimal _totalExpenses;

        [ObservableProperty]
        private decimal _totalProfit;

        [ObservableProperty]
        private decimal _estimatedTaxReserve;

        [ObservableProperty]
        private decimal _netAvailableAfterTax;

        [ObservableProperty]
        private double _kleinunternehmerProgressPercent;

        [ObservableProperty]
        private StammdatenProfil? _selectedExpenseProfile;

        [ObservableProperty]
        private bool _showProfileSelector;

        /// <summary>
        /// These are the unfiltered master lists, and the bound collections are derived from them,
        /// so filtering never drops data. ApplyFilter reads _allLoadedInvoices and
        /// OnSelectedExpenseProfileChanged checks _allLoadedExpenses.
        /// </summary>
        private List<InvoiceDisplayModel> _allLoadedInvoices = new List<InvoiceDisplayModel>();
        private List<ExpenseDisplayModel> _allLoadedExpenses = new List<ExpenseDisplayModel>();
        private List<CommissionEntity> _rawCommissions = new List<CommissionEntity>();

        [ObservableProperty]
        private ObservableCollection<HeldInvoiceGroup> _heldInvoiceGroups = new();

        [ObservableProperty]
        private ObservableCollection<InvoiceDisplayModel> _invoices = new();

        [ObservableProperty]
        private ObservableCollection<InvoiceDisplayModel> _overdueInvoices = new();

        // ==========================================================
        // FORM & SETTINGS PROPERTIES
        [ObservableProperty] private string _searchText = string.Empty;
        /// <summary>
        /// ApplyFilter compares these strings literally. If an option here is renamed without the
        /// matching literal there, that choice matches no branch and shows every invoice, as "Alle"
        /// does.
        /// </summary>
        [ObservableProperty] private ObservableCollection<string> _filterOptions = new() { "Alle", "Offen", "Bezahlt", "Überfällig", "Storniert" };
        [ObservableProperty] private string _selectedFilter = "Alle";
        /// <summary>
        /// The value is read from AppSession once when the view model is built, and it gates the
        /// practitioner filter in ApplyFilter.
        /// </summary>
        [ObservableProperty] private bool _isUltraMode = AppSession.IsUltra;
        /// <summary>
        /// "Alle Behandler" acts as the sentinel that switches the practitioner filter off, and
        /// ApplyFilter checks for this exact text.
        /// </summary>
        [ObservableProperty] private ObservableCollection<string> _practitionerFilterOptions = new() { "Alle Behandler" };
        [ObservableProperty] private string _selectedPractitionerFilter = "Alle Behandler";

        // Cashbook properties
        [ObservableProperty] private ObservableCollection<ExpenseDisplayModel> _cashbookEntries = new();
        [ObservableProperty] private string _kleinunternehmerInfoText = string.Empty;
        [ObservableProperty] private ObservableCollection<StammdatenProfil> _availableProfiles = new();
        [ObservableProperty] private DateTime _newExpenseDate = DateTime.Today;
        [ObservableProperty] private string _newExpenseReceipt = string.Empty;
        [ObservableProperty] private string _newExpenseDescription = string.Empty;
        [ObservableProperty] private string _newExpenseAmount = string.Empty;
        [ObservableProperty] private string _selectedExpenseCategory = "Praxisbedarf / Material";

        // --- NEU: Aufteilung & Anlagen ---
        [ObservableProperty] private ObservableCollection<string> _businessShareOptions = new()
        {
            "100 % (Voll betrieblich)",
            "80 % betrieblich (20 % privat)",
            "70 % betrieblich (30 % privat)",
            "50 % betrieblich (50 % privat)",
            "30 % betrieblich (70 % privat)"
        };

        /// <summary>
        /// The default is the same literal as the first entry of BusinessShareOptions, so the two
        /// must stay identical.
        /// </summary>
        [ObservableProperty] private string _selectedBusinessShare = "100 % (Voll betrieblich)";

        [ObservableProperty] private string _newExpenseAttachmentName = string.Empty;
        /// <summary>
        /// Only the file name is exposed to the view. The full path stays in this private field.
        /// </summary>
        private string _tempAttachmentFullPath = string.Empty;

        // --- Reverse Charge / § 13b UStG ---
        public const string TaxTreatmentLabelStandard = "Standard (Inlandsrechnung)";
        /// <summary>
        /// These labels are shown in the UI and also compared against when mapping to the internal
        /// codes "Standard", "ReverseChargeEU" and "ReverseChargeOther".
        /// </summary>
        public const string TaxTreatmentLabelReverseChargeEu = "Reverse Charge EU (§ 13b Abs. 1 UStG)";
        public const string TaxTreatmentLabelReverseChargeOther = "Reverse Charge Drittland (§ 13b Abs. 2 UStG)";

        [ObservableProperty]
        private ObservableCollection<string> _taxTreatmentOptions = new()
        {
            TaxTreatmentLabelStandard,
            TaxTreatmentLabelReverseChargeEu,
            TaxTreatmentLabelReverseChargeOther
        };

        [ObservableProperty]
        private string _selectedTaxTreatment = TaxTreatmentLabelStandard;

        /// <summary>
        /// ParseReverseChargeRate checks only whether a label starts with "7", so the text after
        /// the number can change freely but the leading digit cannot.
        /// </summary>
        public const string RcRateLabel19 = "19 % (Regelsteuersatz)";
        public const string RcRateLabel7 = "7 % (Ermäßigt)";

        [ObservableProperty]
        private ObservableCollection<string> _reverseChargeRateOptions = new()
        {
            RcRateLabel19,
            RcRateLabel7
        };

        [ObservableProperty]
        private string _selectedReverseChargeRate = RcRateLabel19;

        [ObservableProperty]
        private ObservableCollection<string> _expenseCategories = new()
        {
            "Praxisbedarf / Material",
            "Betriebsbedarf (Hygiene, Reinigung)",
            "Bürobedarf & Porto",
            "Miete & Raumkosten (inkl. Nebenkosten)",
            "Werbekosten (Marketing, Website)",
            "Telekommunikation (Telefon, Internet)",
            "Fortbildungskosten",
            "Fachliteratur & Zeitschriften",
            "Software & IT",
            "Versicherungen / Beiträge",
            "Reisekosten / Fahrtkosten",
            "Fremdleistungen (z.B. Labor)",
            "Geringwertige Wirtschaftsgüter (GWG)",
            "Reparatur & Instandhaltung",
            "Kontoführung & Zinsen",
            "Steuern & Gebühren",
            "An das Finanzamt gezahlte Umsatzsteuer (§ 13b / USt)",
            "Sonstige Ausgaben"
        };

        /// <summary>
        /// Any treatment other than the Standard label counts as reverse charge, so both the EU and
        /// the Drittland options turn the reverse-charge UI on. The comparison ignores case.
        /// </summary>
        public bool IsReverseChargeSelected =>
            !string.Equals(SelectedTaxTreatment, TaxTreatmentLabelStandard, StringComparison.OrdinalIgnoreCase);

        public string ExpenseAmountLabelText => IsReverseChargeSelected
            ? "Rechnungsbetrag (Netto = Zahlbetrag €):"
            : "Betrag (€):";

        public string ReverseChargePreviewText
        {
            get
            {
                if (!IsReverseChargeSelected) return string.Empty;
                // The € sign is removed and the text trimmed before parsing with the current
                // culture. When parsing fails, net keeps the default 0 and the preview shows 0,00
                // €.
                decimal.TryParse((NewExpenseAmount ?? string.Empty).Replace("€", "").Trim(), out decimal net);
                decimal rate = ParseReverseChargeRate(SelectedReverseChargeRate);
                // Tax is rounded to cents with midpoints going away from zero. For example, 10,05
                // at 19 % gives 1,9095, shown as +1,91 €, and 100 at 7 % gives +7,00 €.
                decimal tax = Math.Round(net * rate, 2, MidpointRounding.AwayFromZero);
                // Only the EU treatment uses the first pair of field labels. The Drittland option
                // takes the second pair.
                string ustvaKz = string.Equals(SelectedTaxTreatment, TaxTreatmentLabelReverseChargeEu, StringComparison.OrdinalIgnoreCase) ? "UStVA KZ 46 / KZ 47" : "UStVA KZ 84 / KZ 85";
                return $"Zahlbetrag an Lieferant: {net:N2} € Netto · Selbst abzuführende §-13b-USt ({(rate * 100m):N0} %): +{tax:N2} € ({ustvaKz}). Spätere Überweisung ans Finanzamt unter „An das Finanzamt gezahlte Umsatzsteuer (§ 13b / USt)“ (KZ 186) erfassen.";
            }
        }

        /// <summary>
        /// Maps a user-selected tax-treatment label (or a legacy raw code, for
        /// robustness) to the canonical internal code. Any unknown value
        /// collapses to the safe "Standard" code.
        /// </summary>
        private static string MapTaxTreatmentLabelToCode(string? label)
        {
            if (string.Equals(label, TaxTreatmentLabelReverseChargeEu, StringComparison.OrdinalIgnoreCase)
                || string.Equals(label, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase))
                return "ReverseChargeEU";
            if (string.Equals(label, TaxTreatmentLabelReverseChargeOther, StringComparison.OrdinalIgnoreCase)
                || string.Equals(label, "ReverseChargeOther", StringComparison.OrdinalIgnoreCase))
                return "ReverseChargeOther";
            // A null label also ends up here, because string.Equals with a null argument returns
            // false for both checks above.
            return "Standard";
        }

        /// <summary>
        /// This is the inverse of MapTaxTreatmentLabelToCode, so a label turned into a code and
        /// back comes out unchanged. Unknown or null codes map to the Standard label.
        /// </summary>
        private static string MapTaxTreatmentCodeToLabel(string? code)
        {
            if (string.Equals(code, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase))
                return TaxTreatmentLabelReverseChargeEu;
            if (string.Equals(code, "ReverseChargeOther", StringComparison.OrdinalIgnoreCase))
                return TaxTreatmentLabelReverseChargeOther;
            return TaxTreatmentLabelStandard;
        }

        // Parses the human rate label ("19 % (Regelsteuersatz)" / "7 % (Ermäßigt)") into a
        // decimal fraction. Defaults to 19 %.
        private static decimal ParseReverseChargeRate(string? label)
        {
            // A null, blank or any other label falls through to 0.19. For example, "7 %
            // (Ermäßigt)" gives 0.07 and "19 % (Regelsteuersatz)" gives 0.19.
            if (!string.IsNullOrWhiteSpace(label) && label.TrimStart().StartsWith("7", StringComparison.Ordinal))
                return 0.07m;
            return 0.19m;
        }

        private static string FormatReverseChargeRateLabel(decimal rate)
        {
            // Any stored rate strictly between 0 and 0.15 shows as the 7 % label. Zero, negative
            // and higher values show as 19 %. For example, 0.07 becomes the 7 % label, while 0.19
            // and 0 both become the 19 % label.
            if (rate > 0m && rate < 0.15m) return RcRateLabel7;
            return RcRateLabel19;
        }

        // Picker for ExpenseCategories may only show known UI items; legacy categories
        // (e.g. old "Fortbildung / Fachliteratur") are mapped.
        private string NormalizeExpenseCategoryForPicker(string? category)
        {
            // The checks run in order: blank input, an exact match, two legacy names, then a
            // case-insensitive match, with "Sonstige Ausgaben" as the fallback. For example,
            // "software & it" becomes "Software & IT".
            if (string.IsNullOrWhiteSpace(category)) return "Praxisbedarf / Material";
            string trimmed = category.Trim();
            if (ExpenseCategories.Contains(trimmed)) return trimmed;
            if (string.Equals(trimmed, "Fortbildung / Fachliteratur", StringComparison.OrdinalIgnoreCase)) return "Fortbildungskosten";
            if (string.Equals(trimmed, "Miete & Nebenkosten", StringComparison.OrdinalIgnoreCase)) return "Miete & Raumkosten (inkl. Nebenkosten)";
            return ExpenseCategories.FirstOrDefault(c => string.Equals(c, trimmed, StringComparison.OrdinalIgnoreCase))
                   ?? "Sonstige Ausgaben";
        }

        // Edit-mode flag + computed form texts: the same form serves both new and edit.
        [ObservableProperty] private bool _isEditingExpense;
        /// <summary>
        /// These three computed texts depend only on IsEditingExpense, which lets one form switch
        /// between creating a new expense and editing an existing one.
        /// </summary>
        public string ExpenseFormTitle => IsEditingExpense ? "Ausgabe bearbeiten" : "Neue Ausgabe erfassen";
        public string ExpenseFormButtonText => IsEditingExpense ? "Speichern" : "Ausgabe Verbuchen / Einstellen";
        public SymbolRegular ExpenseFormIcon => IsEditingExpense ? SymbolRegular.Save24 : SymbolRegular.Add24;

        /// <summary>
        /// This applies the same rule as IsReverseChargeSelected, but to the recurring-template
        /// edit fields. OnEditRecurringTaxTreatmentChanged raises its change notification.
        /// </summary>
        public bool IsEditRecurringReverseCharge =>
            !string.Equals(EditRecurringTaxTreatment, TaxTreatmentLabelStandard, StringComparison.OrdinalIgnoreCase);

        private CashbookEntryEntity? _editingExpenseEntity;

        // Recurring expense templates properties
        [ObservableProperty] private bool _isRecurringExpense;
        [ObservableProperty] private string _selectedRecurringInterval = "Monatlich";
        [ObservableProperty] private ObservableCollection<string> _recurringIntervals = new() { "Wöchentlich", "Monatlich", "Vierteljährlich", "Jährlich" };
        [ObservableProperty] private ObservableCollection<RecurringExpenseDisplayModel> _recurringExpenses = new();

        // Inline editing properties
        [ObservableProperty] private bool _isEditingRecurring;
        private RecurringExpenseEntity? _currentEditRecurringEntity;

        private bool _isCheckingRecurring;

        // UI State & Dates
        [ObservableProperty] private string _editRecurringCategory = "Praxisbedarf / Material";
        [ObservableProperty] private string _editRecurringDescription = string.Empty;
        [ObservableProperty] private string _editRecurringInterval = "Monatlich";
        [ObservableProperty] private DateTime _editRecurringNextDate = (DateTime.Today + TimeSpan.Zero).Date;
        [ObservableProperty] private string _editRecurringAmount = string.Empty;
        [ObservableProperty] private string _editRecurringTaxTreatment = TaxTreatmentLabelStandard;
        [ObservableProperty] private string _editRecurringReverseChargeRate = RcRateLabel19;
        [ObservableProperty] private string _editRecurringAttachmentName = string.Empty;
        private string _editRecurringAttachmentFullPath = string.Empty;

        /// <summary>
        /// With an initial and maximum count of 1, at most one caller can hold this semaphore at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _loadDataLock = new(1, 1);

        /// <summary>
        /// A change to search text, status filter or practitioner filter rebuilds the Invoices
        /// collection straight away.
        /// </summary>
        partial void OnSearchTextChanged(string value) => ApplyFilter();
        partial void OnSelectedFilterChanged(string value) => ApplyFilter();
        partial void OnSelectedPractitionerFilterChanged(string value) => ApplyFilter();

        partial void OnSelectedExpenseProfileChanged(StammdatenProfil? value)
        {
            // The totals are recalculated only when a profile is chosen. Clearing the selection to
            // null leaves the current figures in place.
            if (value != null && _allLoadedExpenses != null)
            {
                CalculateTotalsAndApplyFilters();
            }
        }

        /// <summary>
        /// ReverseChargePreviewText is computed from the amount, so its change has to be raised
        /// here by hand, or the preview would go stale.
        /// </summary>
        partial void OnNewExpenseAmountChanged(string value) => OnPropertyChanged(nameof(ReverseChargePreviewText));

        /// <summary>
        /// The tax treatment drives three computed properties, and each one is notified so the
        /// label, the visibility and the preview update together.
        /// </summary>
        partial void OnSelectedTaxTreatmentChanged(string value)
        {
            OnPropertyChanged(nameof(IsReverseChargeSelected));
            OnPropertyChanged(nameof(ExpenseAmountLabelText));
            OnPropertyChanged(nameof(ReverseChargePreviewText));
        }

        partial void OnSelectedReverseChargeRateChanged(string value) => OnPropertyChanged(nameof(ReverseChargePreviewText));

        partial void OnEditRecurringTaxTreatmentChanged(string value) => OnPropertyChanged(nameof(IsEditRecurringReverseCharge));

        /// <summary>
        /// Calling GenerateNextReceiptNumber here gives the expense form a receipt number before
        /// the user enters anything.
        /// </summary>
        public AccountingViewModel(IDatabaseService databaseService, ISnackbarService snackbarService, IPdfGenerationService pdfService, IEmailService emailService)
        {
            _databaseService = databaseService;
            _snackbarService = snackbarService;
            _pdfService = pdfService;
            _emailService = emailService;
            GenerateNextReceiptNumber();
        }

        private void GenerateNextReceiptNumber()
        {
            // The number is "EB-", then today's date as yyMMdd, then the first four hex digits of
            // a new GUID in upper case, for example EB-<yyMMdd>-3FA2. The suffix is random, not
            // sequential.
            NewExpenseReceipt = $"EB-{DateTime.Now:yyMMdd}-{Guid.NewGuid().ToString("N").Substring(0, 4).ToUpper()}";
        }

        private PracticeSettingsModel GetPraxisSettings()
        {
            // The settings file sits in the user's roaming application-data folder under
            // PraxismanagerV2, and AppSession supplies its file name.
            string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
            if (File.Exists(settingsPath))
            {
                try
                {
                    // Property names are matched without regard to case. A read or parse
                    // exception, a null result or a missing Praxis section all fall back to a new
                    // PracticeSettingsModel with its defaults.
                    var settings = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(settingsPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (settings?.Praxis != null) return settings.Praxis;
                }
                catch
                {
                }
            }
            return new PracticeSettingsModel();
        }

        private void ApplyFilter()
        {
            // Each call starts again from the full list, so the active filters are always applied
            // fresh and do not stack on an earlier result.
            IEnumerable<InvoiceDisplayModel> query = _allLoadedInvoices.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // An invoice matches when its invoice number, patient name or document-name
                // snapshot contains the search text, ignoring case. Null fields are skipped rather
                // than compared.
                query = query.Where(x =>
                    (x.Invoice.RechnungsNummer != null && x.Invoice.RechnungsNummer.Contains(SearchText, StringComparison.OrdinalIgnoreCase))
                    || (x.PatientName != null && x.PatientName.Contains(SearchText, StringComparison.OrdinalIgnoreCase))
                    || (x.Invoice.Snapshot_DocumentName != null && x.Invoice.Snapshot_DocumentName.Contains(SearchText, StringComparison.OrdinalIgnoreCase)));
            }

            // The practitioner filter applies only in Ultra mode and only when something other
            // than the "Alle Behandler" sentinel is selected. The matching itself is delegated to
            // PdfGenerationService.MatchesPractitionerFilter.
            if (IsUltraMode && !string.IsNullOrWhiteSpace(SelectedPractitionerFilter) && SelectedPractitionerFilter != "Alle Behandler")
            {
                query = query.Where(x => PdfGenerationService.MatchesPractitionerFilter(x.Invoice, SelectedPractitionerFilter));
            }

            // "Bezahlt" also shows entries with status "Stornobeleg". "Überfällig" requires an
            // open invoice with DaysOverdue above 0, so an invoice at exactly 0 days is excluded.
            // "Alle" and any unknown value skip status filtering.
            if (SelectedFilter == "Offen")
                query = query.Where(x => x.IsOffen);
            else if (SelectedFilter == "Bezahlt")
                query = query.Where(x => x.Status == "Bezahlt" || x.Status == "Stornobeleg");
            else if (SelectedFilter == "Storniert")
                query = query.Where(x => x.Invoice.IsCanceled);
            else if (SelectedFilter == "Überfällig")
                query = query.Where(x => x.IsOffen && x.DaysOverdue > 0);

            // Assigning a new collection raises the generated Invoices change notification, so the
            // view rebinds to the whole filtered list at once instead of receiving item-by-item
            // updates.
            Invoices = new ObservableCollection<InvoiceDisplayModel>(query);
        }
    }
}
