/*
 * Builds the practice's yearly statistics screen: it loads every invoice, cashbook, commission,
 * recurring-expense, patient and appointment record, hands them to
 * BusinessAnalyticsService.BuildReport together with the chosen year, business profile and tax
 * rate, and copies the resulting report into bindable properties and row collections. The year
 * list is filled in the constructor. The profile list is filled on the first load from the
 * practice settings file, which GetPraxisSettings reads fresh on each call. LoadDataAsync is the
 * single entry point that refreshes everything, and it ends by updating the DATEV and ELSTER
 * preview.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class StatisticsViewModel : ObservableObject
{
    /// <summary>
    /// Data source for LoadDataAsync; each load reads full tables from it.
    /// </summary>
    private readonly IDatabaseService _db;
    private readonly IPdfGenerationService _pdf;
    private readonly ISnackbarService _snackbar;

    [ObservableProperty] private ObservableCollection<string> _availableYears = new();

    [ObservableProperty] private string _selectedYear = string.Empty;

    public StatisticsViewModel(IDatabaseService db, IPdfGenerationService pdf, ISnackbarService snackbar)
    {
        _db = db;
        _pdf = pdf;
        _snackbar = snackbar;
        
        // If the current year is Y, the list holds Y, Y-1 … Y-9 in descending order, and Y is
        // preselected.
        int year = DateTime.Today.Year;
        for (int i = 0; i < 10; i++)
        {
            AvailableYears.Add((year - i).ToString());
        }
        SelectedYear = year.ToString();
    }

    /// <summary>
    /// Latest report built by LoadDataAsync; it stays null until the first successful load.
    /// </summary>
    private BusinessAnalyticsReport? _currentReport;
    /// <summary>
    /// True only while LoadDataAsync fills the profile list and sets its initial selection; the
    /// finally block resets it even if that step throws.
    /// </summary>
    private bool _isUpdatingSelection;

    /// <summary>
    /// Swaps invalid file-name characters and spaces for underscores, turns each non-overlapping
    /// "__" into "_", then drops parentheses, e.g. "Praxis (Nord)" becomes "Praxis_(Nord)" and then
    /// "Praxis_Nord". Null, empty or whitespace input yields "Export".
    /// </summary>
    private string GetSafeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Export";
        char[] invalids = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalids.Contains(c) ? '_' : c).ToArray());
        return safe.Replace(" ", "_").Replace("__", "_").Replace("(", "").Replace(")", "");
    }

    [ObservableProperty] private ObservableCollection<StammdatenProfil> _availableProfiles = new();
    [ObservableProperty] private StammdatenProfil? _selectedProfile;
    [ObservableProperty] private bool _showProfileSelector;
    /// <summary>
    /// Display strings; ParseSelectedTaxRate strips the percent sign to get the number.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _taxRateOptions = new() { "15 %", "20 %", "25 %", "30 %", "35 %", "42 %" };
    [ObservableProperty] private string _selectedTaxRateText = "25 %";

    /// <summary>
    /// Returns the rate as a percent number, not a fraction: "42 %" becomes "42" and then 42m. A
    /// null selection is read as "25", and any text that doesn't parse under invariant culture also
    /// falls back to 25m.
    /// </summary>
    private decimal ParseSelectedTaxRate()
    {
        string raw = (SelectedTaxRateText ?? "25").Replace("%", "").Trim();
        return decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var rate) ? rate : 25m;
    }

    // --- BWA & KPIs ---
    [ObservableProperty] private decimal _totalPraxisRevenue;
    [ObservableProperty] private decimal _totalExpenses;
    [ObservableProperty] private string _revenueYoYText = "—";
    [ObservableProperty] private string _profitYoYText = "—";
    [ObservableProperty] private string _breakEvenSummaryText = string.Empty;
    [ObservableProperty] private string _kleinunternehmerStatusText = string.Empty;
    [ObservableProperty] private string _kleinunternehmerStatusColor = "#10B981";
    [ObservableProperty] private string _taxRegimeTitle = "Heilpraktiker (§ 4 Nr. 14 UStG)";
    [ObservableProperty] private string _taxRegimeDescription = "Umsatzsteuerbefreite heilkundliche Tätigkeit gem. § 4 Nr. 14 UStG – keine 25.000-€-Kleinunternehmergrenze.";
    [ObservableProperty] private string _openReverseChargeInfoText = string.Empty;
    [ObservableProperty] private decimal _returningCustomersRatePercent;
    [ObservableProperty] private decimal _averageRevenuePerCustomer;
    [ObservableProperty] private decimal _averageVisitsPerCustomer;

    // --- DSO & Altersstruktur der Forderungen ---
    [ObservableProperty] private decimal _totalOpenReceivables;
    [ObservableProperty] private decimal _overdueReceivables;
    [ObservableProperty] private int _openInvoicesCount;
    [ObservableProperty] private int _overdueInvoicesCount;
    [ObservableProperty] private double _averagePaymentDays;
    [ObservableProperty] private decimal _onTimePaymentRatePercent;
    [ObservableProperty] private decimal _collectionRatePercent;

    // --- Breakdown Collections ---
    [ObservableProperty] private ObservableCollection<BwaMonthRow> _monthlyRows = new();
    [ObservableProperty] private ObservableCollection<BwaMonthRow> _quarterlyRows = new();
    [ObservableProperty] private ObservableCollection<ExpenseCategoryBreakdownRow> _expenseCategories = new();
    [ObservableProperty] private ObservableCollection<RevenueStreamRow> _revenueStreams = new();
    [ObservableProperty] private ObservableCollection<ServiceRankingRow> _topServices = new();
    [ObservableProperty] private ObservableCollection<PaymentMethodBreakdownRow> _paymentMethods = new();
    [ObservableProperty] private ObservableCollection<InsuranceBreakdownRow> _insuranceBreakdown = new();
    [ObservableProperty] private ObservableCollection<TopCustomerRow> _topCustomers = new();
    [ObservableProperty] private ObservableCollection<ReceivablesAgingBucket> _agingBuckets = new();

    // --- DATEV Export Builder & ELSTER Spickzettel ---
    [ObservableProperty] private string _datevConfigSummaryText = "SKR03 · Bank 1200 · § 4 Nr. 14: 8100";
    [ObservableProperty] private string _elsterSpickzettelHint = string.Empty;

    [ObservableProperty] private bool _isExporting;
    [ObservableProperty] private double _exportProgress;
    [ObservableProperty] private string _exportStatusMessage = string.Empty;

    /// <summary>
    /// Reads the settings JSON from the roaming AppData folder under "PraxismanagerV2" with
    /// case-insensitive property names. A missing file, unreadable or malformed JSON, or a missing
    /// Praxis section all yield a default PracticeSettingsModel, because exceptions are swallowed.
    /// </summary>
    private PracticeSettingsModel GetPraxisSettings()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
        if (File.Exists(path))
        {
            try
            {
                var settings = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (settings?.Praxis != null) return settings.Praxis;
            }
            catch { }
        }
        return new PracticeSettingsModel();
    }

    /// <summary>
    /// The toolkit generates LoadDataCommand from this method and drops the Async suffix.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        // An empty or non-numeric year leaves every displayed value unchanged.
        if (string.IsNullOrWhiteSpace(SelectedYear) || !int.TryParse(SelectedYear, out int year)) return;

        var praxis = GetPraxisSettings();
        // The tier check ignores case and accepts only PREM, PREMIUM or ULTRA; a null tier matches
        // none of them.
        bool isPremium = string.Equals(praxis.LicenseTier, "PREM", StringComparison.OrdinalIgnoreCase) || string.Equals(praxis.LicenseTier, "PREMIUM", StringComparison.OrdinalIgnoreCase) || string.Equals(praxis.LicenseTier, "ULTRA", StringComparison.OrdinalIgnoreCase);

        // The current selection is captured before the list may be rebuilt, so it can be restored
        // by Id afterwards.
        string currentProfileId = SelectedProfile?.Id ?? "ALL";

        // The profile list is built only while it is empty, so profile changes in the settings
        // file after the first load don't show up here.
        if (AvailableProfiles.Count == 0)
        {
            _isUpdatingSelection = true;
            try
            {
                AvailableProfiles.Add(new StammdatenProfil { Id = "ALL", ProfilName = "Alle Geschäftszweige (Gesamt)" });
                AvailableProfiles.Add(new StammdatenProfil { Id = "MAIN", ProfilName = string.IsNullOrWhiteSpace(praxis.PraxisName) ? "Hauptprofil" : $"Hauptprofil ({praxis.PraxisName})" });
                // Extra profiles appear, and the selector is shown, only for premium tiers with at
                // least one extra profile.
                if (isPremium && praxis.ZusatzProfile != null && praxis.ZusatzProfile.Any())
                {
                    foreach (var p in praxis.ZusatzProfile) AvailableProfiles.Add(p);
                    ShowProfileSelector = true;
                }
                // Restores the earlier profile by Id, or falls back to the first entry, "ALL".
                SelectedProfile = AvailableProfiles.FirstOrDefault(p => p.Id == currentProfileId) ?? AvailableProfiles.First();
            }
            finally { _isUpdatingSelection = false; }
        }

        // Daten asynchron laden
        var allInvoices = await _db.GetAllInvoicesAsync();
        var allInvoiceItems = await _db.GetAllInvoiceItemsAsync();
        var allCashbook = await _db.GetAllCashbookEntriesAsync();
        var allCommissions = await _db.GetAllCommissionsAsync();
        var allRecurring = await _db.GetAllRecurringExpensesAsync();
        var allPatients = await _db.GetAllPatientsAsync();
        var allAppointments = await _db.GetAllAppointmentsAsync();

        // The selection is read again here because the block above may just have set it.
        string profId = SelectedProfile?.Id ?? "ALL";
        string profName = SelectedProfile?.ProfilName ?? "Alle Geschäftszweige (Gesamt)";
        decimal taxRate = ParseSelectedTaxRate();

        // The report is built on a thread-pool thread to keep the UI responsive; the await resumes
        // on the captured context, so the property assignments below run where the view's bindings
        // expect them.
        var report = await Task.Run(() => BusinessAnalyticsService.BuildReport(
            year, profId, profName, taxRate,
            allInvoices, allInvoiceItems, allCashbook, allCommissions, allRecurring, allPatients, allAppointments, praxis));

        // Kept so that other members of this class can use the last report without rebuilding it.
        _currentReport = report;

        // Map to UI
        TotalPraxisRevenue = report.TotalRevenue;
        TotalExpenses = report.TotalExpenses;
        TotalProfit = report.TotalProfit;
        RevenueYoYText = report.RevenueYoYText;
        ProfitYoYText = report.ProfitYoYText;
        ProfitMarginPercent = report.ProfitMarginPercent;
        ExpenseRatioPercent = report.ExpenseRatioPercent;
        ForecastYearRevenue = report.ForecastYearRevenue;
        ForecastYearProfit = report.ForecastYearProfit;
        RecommendedTaxReserve = report.TotalRecommendedTaxReserve;
        NetAvailableProfit = report.NetAvailableProfit;
        MonthlyFixedCosts = report.MonthlyFixedCostsFromRecurring;
        BreakEvenSummaryText = report.BreakEvenSummaryText;
        IsKleinunternehmerRegime = report.IsKleinunternehmerRegime;
        KleinunternehmerPercent = report.KleinunternehmerPercent;
        KleinunternehmerStatusText = report.KleinunternehmerStatusText;
        KleinunternehmerStatusColor = report.KleinunternehmerStatusColor;
        TaxRegimeTitle = report.TaxRegimeTitle;
        TaxRegimeDescription = report.TaxRegimeDescription;
        // A liability of exactly zero or below hides the reverse-charge notice and clears its
        // text; a positive amount is shown with two decimals.
        HasOpenReverseChargeLiability = report.OpenReverseChargeVatLiability > 0m;
        OpenReverseChargeInfoText = report.OpenReverseChargeVatLiability > 0m ? $"Offene §-13b-USt-Rückstellung: {report.OpenReverseChargeVatLiability:N2} € (in Steuerrücklage berücksichtigt)" : string.Empty;
        EffectiveHourlyRate = report.EffectiveHourlyRate;
        SingleTreatmentHourlyRate = report.SingleTreatmentHourlyRate;
        CourseHourlyRate = report.CourseHourlyRate;
        TotalAppointmentHours = report.TotalAppointmentHours;
        AverageInvoiceAmount = report.AverageInvoiceAmount;
        BilledInvoicesCount = report.BilledInvoicesCount;
        ActiveCustomersInYear = report.ActiveCustomersInYear;
        NewCustomersInYear = report.NewCustomersInYear;
        ReturningCustomersRatePercent = report.ReturningCustomersRatePercent;
        AverageRevenuePerCustomer = report.AverageRevenuePerCustomer;
        AverageVisitsPerCustomer = report.AverageVisitsPerCustomer;
        TotalOpenReceivables = report.TotalOpenReceivables;
        OverdueReceivables = report.OverdueReceivables;
        OpenInvoicesCount = report.OpenInvoicesCount;
        OverdueInvoicesCount = report.OverdueInvoicesCount;
        AveragePaymentDays = report.AveragePaymentDays;
        OnTimePaymentRatePercent = report.OnTimePaymentRatePercent;
        CollectionRatePercent = report.CollectionRatePercent;

        // Each collection is replaced as a whole, which raises one property change instead of a
        // change per item.
        MonthlyRows = new ObservableCollection<BwaMonthRow>(report.MonthlyRows);
        QuarterlyRows = new ObservableCollection<BwaMonthRow>(report.QuarterlyRows);
        ExpenseCategories = new ObservableCollection<ExpenseCategoryBreakdownRow>(report.ExpenseCategories);
        RevenueStreams = new ObservableCollection<RevenueStreamRow>(report.RevenueStreams);
        TopServices = new ObservableCollection<ServiceRankingRow>(report.TopServices);
        PaymentMethods = new ObservableCollection<PaymentMethodBreakdownRow>(report.PaymentMethods);
        InsuranceBreakdown = new ObservableCollection<InsuranceBreakdownRow>(report.InsuranceBreakdown);
        TopCustomers = new ObservableCollection<TopCustomerRow>(report.TopCustomers);
        AgingBuckets = new ObservableCollection<ReceivablesAgingBucket>(report.AgingBuckets);

        // The preview gets the same year, profile Id and unfiltered cashbook that the report was
        // built from.
        UpdateDatevAndElsterPreview(year, profId, praxis, allCashbook);
    }
}
