/*
 * Holds the statistics page's figures as observable fields, and each field starts at zero or
 * false. For each [ObservableProperty] field, CommunityToolkit's source generator creates a public
 * property, such as TotalProfit from _totalProfit, whose setter raises PropertyChanged only when
 * the value differs, so bound views refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class StatisticsViewModel : ObservableObject
{
    /// <summary>
    /// Money figures are decimal so sums keep exact cents, and the 0.00m literals carry two decimal
    /// places, which show when formatted.
    /// </summary>
    [ObservableProperty] private decimal _totalProfit = 0.00m;
    [ObservableProperty] private decimal _profitMarginPercent = 0.00m;
    [ObservableProperty] private decimal _expenseRatioPercent = 0.00m;
    [ObservableProperty] private decimal _forecastYearRevenue = 0.00m;
    [ObservableProperty] private decimal _forecastYearProfit = 0.00m;
    [ObservableProperty] private decimal _recommendedTaxReserve = 0.00m;
    [ObservableProperty] private decimal _netAvailableProfit = 0.00m;
    [ObservableProperty] private decimal _monthlyFixedCosts = 0.00m;

    [ObservableProperty] private bool _isKleinunternehmerRegime = false;
    /// <summary>
    /// This percentage is a double, unlike the decimal money fields, so combining them needs an
    /// explicit conversion.
    /// </summary>
    [ObservableProperty] private double _kleinunternehmerPercent = 0.0;
    [ObservableProperty] private bool _hasOpenReverseChargeLiability = false;

    [ObservableProperty] private decimal _elsterKz46Net = 0.00m;
    [ObservableProperty] private decimal _elsterKz47Tax = 0.00m;
    [ObservableProperty] private decimal _elsterKz84Net = 0.00m;
    [ObservableProperty] private decimal _elsterKz85Tax = 0.00m;
    [ObservableProperty] private decimal _elsterKz67Vorsteuer = 0.00m;
    [ObservableProperty] private decimal _elsterEurKz186 = 0.00m;

    [ObservableProperty] private decimal _effectiveHourlyRate = 0.00m;
    [ObservableProperty] private decimal _singleTreatmentHourlyRate = 0.00m;
    [ObservableProperty] private decimal _courseHourlyRate = 0.00m;
    /// <summary>
    /// The hours are a double while the rates are decimal, so deriving a rate from them needs a
    /// cast.
    /// </summary>
    [ObservableProperty] private double _totalAppointmentHours = 0.0;
    [ObservableProperty] private decimal _averageInvoiceAmount = 0.00m;
    [ObservableProperty] private int _billedInvoicesCount = 0;
    [ObservableProperty] private int _activeCustomersInYear = 0;
    [ObservableProperty] private int _newCustomersInYear = 0;
}
