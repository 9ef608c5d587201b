/*
 * Plain data models for a yearly business analytics report. BusinessAnalyticsReport holds year
 * totals and the tax-reserve, break-even, small-business, KPI and receivables figures, plus lists
 * of row types for months, quarters, expense categories, revenue streams, services, payment
 * methods, insurance, top customers and aging buckets. Callers set most values. The computed
 * properties derive profit, margins, averages and display text from whatever was last assigned, so
 * no call order is needed. Math.Round on decimals rounds half to even by default, so 2.25 rounded
 * to one place gives 2.2.
 */
namespace PraxismanagerV2.Services;

/// <summary>
/// Serves both for single months and for summary rows flagged by IsSummaryRow; MonthlyRows and
/// QuarterlyRows in the report both hold this type.
/// </summary>
public class BwaMonthRow
{
    public int MonthNumber { get; set; }
    public string MonthName { get; set; } = string.Empty;
    public string ShortMonthName { get; set; } = string.Empty;
    public bool IsSummaryRow { get; set; }

    // Erträge
    public int InvoiceCount { get; set; }
    public decimal RevenueInvoices { get; set; }
    public decimal RevenueCommissions { get; set; }
    public decimal TotalRevenue => RevenueInvoices + RevenueCommissions;

    // Aufwendungen & Ergebnis
    public decimal TotalExpenses { get; set; }
    public decimal Profit => TotalRevenue - TotalExpenses;
    /// <summary>
    /// Zero or negative revenue yields 0, which avoids a division by zero. Example: revenue 2000
    /// and expenses 1500 give profit 500 and a margin of 25.0; a loss with positive revenue gives a
    /// negative margin.
    /// </summary>
    public decimal MarginPercent => TotalRevenue > 0 ? Math.Round(Profit / TotalRevenue * 100m, 1) : 0;

    // Year-over-Year Vergleich
    public decimal PrevYearRevenue { get; set; }
    public decimal PrevYearProfit { get; set; }
    public string YoYDeltaText
    {
        get
        {
            // If both years are zero or negative the text is a dash, and if only the previous year
            // is, it is a fixed "+100 %". Otherwise, previous 1000 and current 1150 give 15.0,
            // shown as "+15.0 %". A negative delta already carries its minus sign, so only
            // non-negative values get a "+". N1 follows the current culture's decimal separator.
            if (PrevYearRevenue <= 0 && TotalRevenue <= 0) return "—";
            if (PrevYearRevenue <= 0) return "+100 %";
            decimal delta = Math.Round((TotalRevenue - PrevYearRevenue) / PrevYearRevenue * 100m, 1);
            return delta >= 0 ? $"+{delta:N1} %" : $"{delta:N1} %";
        }
    }
    /// <summary>
    /// Compares the raw values, so equal revenue counts as positive, including the case where both
    /// are zero and the text shows a dash.
    /// </summary>
    public bool IsYoYPositive => TotalRevenue >= PrevYearRevenue;
    public bool IsProfitPositive => Profit >= 0;

    // Optische Balkenwerte
    public double RevenueBarWidth { get; set; }
    public double ExpenseBarWidth { get; set; }
}

public class ExpenseCategoryBreakdownRow
{
    public string CategoryName { get; set; } = string.Empty;
    public string Skr03Account { get; set; } = "4900";
    public int EntryCount { get; set; }
    public decimal Amount { get; set; }
    public decimal ShareOfExpensesPercent { get; set; }
    public decimal ShareOfRevenuePercent { get; set; }
    public double BarWidth { get; set; }
}

public class RevenueStreamRow
{
    public string StreamName { get; set; } = string.Empty;
    public string Icon { get; set; } = "💼";
    public int Count { get; set; }
    public decimal Revenue { get; set; }
    public decimal SharePercent { get; set; }
    /// <summary>
    /// Zero count gives 0 instead of dividing.
    /// </summary>
    public decimal AvgPerItem => Count > 0 ? Math.Round(Revenue / Count, 2) : 0;
    public double BarWidth { get; set; }
}

public class ServiceRankingRow
{
    public int Rank { get; set; }
    public string Ziffer { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public decimal TotalQuantity { get; set; }
    public int InvoiceOccurrences { get; set; }
    public decimal TotalRevenue { get; set; }
    /// <summary>
    /// Divides by quantity, not by invoice occurrences: revenue 300 over quantity 4 gives 75.00.
    /// </summary>
    public decimal AveragePrice => TotalQuantity > 0 ? Math.Round(TotalRevenue / TotalQuantity, 2) : 0;
    public decimal ShareOfRevenuePercent { get; set; }

    // ABC-Analyse Klassifizierung
    public string AbcClass { get; set; } = "A"; // "A", "B", "C"
    /// <summary>
    /// Colors are #AARRGGBB strings. The background uses a low alpha for a tint, and the foreground
    /// is the opaque variant. Any class other than "A" or "B", including "C" or unexpected text,
    /// falls to gray.
    /// </summary>
    public string AbcBadgeBackground => AbcClass switch
    {
        "A" => "#2210B981", // Grün
        "B" => "#22F59E0B", // Orange
        _ => "#1F9CA3AF"     // Grau
    };
    public string AbcBadgeForeground => AbcClass switch
    {
        "A" => "#10B981",
        "B" => "#F59E0B",
        _ => "#9CA3AF"
    };
}

public class PaymentMethodBreakdownRow
{
    public string MethodName { get; set; } = string.Empty;
    public int InvoiceCount { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal SharePercent { get; set; }
    public double BarWidth { get; set; }
}

public class InsuranceBreakdownRow
{
    public string InsuranceName { get; set; } = string.Empty;
    public string Icon { get; set; } = "🛡️";
    public int PatientCount { get; set; }
    public int InvoiceCount { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal AveragePerInvoice => InvoiceCount > 0 ? Math.Round(TotalRevenue / InvoiceCount, 2) : 0;
    public decimal SharePercent { get; set; }
    public double BarWidth { get; set; }
}

public class TopCustomerRow
{
    public int Rank { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string InsuranceStatus { get; set; } = string.Empty;
    public int InvoiceCount { get; set; }
    public decimal TotalRevenue { get; set; }
    public double AvgPaymentDays { get; set; }
    /// <summary>
    /// Values at or below 0.1 days show the same-day text. Otherwise 3.46 shows as "Ø 3.5 Tage".
    /// </summary>
    public string AvgPaymentDaysText => AvgPaymentDays <= 0.1 ? "Am Rechnungstag" : $"Ø {AvgPaymentDays:N1} Tage";
}

public class ReceivablesAgingBucket
{
    public string BucketTitle { get; set; } = string.Empty;
    public string BadgeColor { get; set; } = "#10B981";
    public string TintBackground { get; set; } = "#1A10B981";
    public int InvoiceCount { get; set; }
    public decimal OpenAmount { get; set; }
    public decimal SharePercent { get; set; }
    public double BarWidth { get; set; }
}

public class BusinessAnalyticsReport
{
    public string ProfileId { get; set; } = "ALL";
    public string ProfileName { get; set; } = "Alle Geschäftszweige (Gesamt)";
    public int Year { get; set; }
    /// <summary>
    /// Set from local time when the object is constructed, not when the figures are filled in.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.Now;

    // Quartals- & Jahrestotale
    public decimal TotalRevenue { get; set; }
    public decimal TotalInvoicesRevenue { get; set; }
    public decimal TotalCommissionsRevenue { get; set; }
    public decimal TotalExpenses { get; set; }
    public decimal TotalProfit => TotalRevenue - TotalExpenses;
    public decimal ProfitMarginPercent => TotalRevenue > 0 ? Math.Round(TotalProfit / TotalRevenue * 100m, 1) : 0;
    /// <summary>
    /// Example: revenue 50000 and expenses 30000 give 60.0; zero revenue gives 0.
    /// </summary>
    public decimal ExpenseRatioPercent => TotalRevenue > 0 ? Math.Round(TotalExpenses / TotalRevenue * 100m, 1) : 0;

    // Year-over-Year
    public decimal PrevYearRevenue { get; set; }
    public decimal PrevYearExpenses { get; set; }
    public decimal PrevYearProfit => PrevYearRevenue - PrevYearExpenses;
    public string RevenueYoYText { get; set; } = "—";
    public string ProfitYoYText { get; set; } = "—";

    // Hochrechnung
    public decimal ForecastYearRevenue { get; set; }
    public decimal ForecastYearProfit { get; set; }

    // Steuer-Rücklage
    public decimal VatCollected { get; set; }
    public decimal ReverseChargeVatIncurred { get; set; }
    public decimal PaidVatToTaxOfficeKz186 { get; set; }
    public decimal OpenReverseChargeVatLiability { get; set; }
    public decimal TaxReserveRatePercent { get; set; } = 25m;
    /// <summary>
    /// Zero for a loss or break-even. Otherwise profit 40000 at the default 25 percent gives
    /// 10000.00.
    /// </summary>
    public decimal EstimatedIncomeTaxReserve
    {
        get
        {
            if (TotalProfit <= 0) return 0;
            return Math.Round(TotalProfit * (TaxReserveRatePercent / 100m), 2);
        }
    }
    /// <summary>
    /// Negative VAT or a negative open liability adds nothing because of the clamping. Example:
    /// reserve 10000, VAT 500 and liability -200 give 10500. ReverseChargeVatIncurred and
    /// PaidVatToTaxOfficeKz186 do not enter this sum.
    /// </summary>
    public decimal TotalRecommendedTaxReserve => EstimatedIncomeTaxReserve + Math.Max(0, VatCollected) + Math.Max(0, OpenReverseChargeVatLiability);
    /// <summary>
    /// Subtracts the income-tax reserve and the clamped open liability, but not VatCollected. For a
    /// loss the reserve is 0, so the result is the loss minus the liability.
    /// </summary>
    public decimal NetAvailableProfit => TotalProfit - EstimatedIncomeTaxReserve - Math.Max(0, OpenReverseChargeVatLiability);

    // Kostendeckungs- & Break-Even-Analyse
    public decimal MonthlyFixedCostsFromRecurring { get; set; }
    public decimal AvgMonthlyExpenses { get; set; }
    public decimal AvgMonthlyRevenue { get; set; }
    public int BreakEvenDayOfMonth { get; set; }
    public string BreakEvenSummaryText { get; set; } = string.Empty;

    // Kleinunternehmerregelung
    public bool IsKleinunternehmerRegime { get; set; }
    public decimal KleinunternehmerRelevantRevenue { get; set; }
    public decimal KleinunternehmerBaseLimit { get; set; } = 25000m;
    public decimal KleinunternehmerHardLimit { get; set; } = 100000m;
    /// <summary>
    /// Measured against the base limit only and capped at 100; the hard limit plays no part here.
    /// Negative revenue counts as 0. Example: 20000 against 25000 gives 80.0. The base limit must
    /// be nonzero, since decimal division by zero throws.
    /// </summary>
    public double KleinunternehmerPercent => Math.Min(100.0, (double)Math.Round(Math.Max(0m, KleinunternehmerRelevantRevenue) / KleinunternehmerBaseLimit * 100m, 1));
    public string KleinunternehmerStatusText { get; set; } = string.Empty;
    public string KleinunternehmerStatusColor { get; set; } = "#10B981";

    // Heilpraktiker § 4 Nr. 14 UStG vs. Normalbesteuerung
    public bool IsHeilpraktikerRegime { get; set; } = true;
    public string TaxRegimeTitle { get; set; } = "Heilpraktiker (§ 4 Nr. 14 UStG)";
    public string TaxRegimeDescription { get; set; } = string.Empty;

    // KPI - Zeit, Personal & Patienten
    public int PaidInvoicesCount { get; set; }
    public int BilledInvoicesCount { get; set; }
    public decimal BilledVolumeGross { get; set; }
    /// <summary>
    /// Gross billed volume per billed invoice: 9000 over 60 invoices gives 150.00; no billed
    /// invoices gives 0.
    /// </summary>
    public decimal AverageInvoiceAmount
    {
        get
        {
            if (BilledInvoicesCount <= 0) return 0;
            return Math.Round(BilledVolumeGross / BilledInvoicesCount, 2);
        }
    }
    public double TotalAppointmentHours { get; set; }
    /// <summary>
    /// Only computed above a quarter hour, so tiny hour totals don't inflate the rate. The double
    /// hours are cast to decimal. Example: revenue 30000 over 600 hours gives 50.00.
    /// </summary>
    public decimal EffectiveHourlyRate => TotalAppointmentHours > 0.25 ? Math.Round(TotalRevenue / (decimal)TotalAppointmentHours, 2) : 0;
    public decimal SingleTreatmentHourlyRate { get; set; }
    public decimal CourseHourlyRate { get; set; }
    public int CompletedAppointmentsCount { get; set; }
    public int GroupCoursesCount { get; set; }

    public int TotalCustomersInDb { get; set; }
    public int ActiveCustomersInYear { get; set; }
    public int NewCustomersInYear { get; set; }
    public decimal ReturningCustomersRatePercent { get; set; }
    public decimal AverageRevenuePerCustomer
    {
        get
        {
            int baseCount = ActiveCustomersInDbOrYear;
            if (baseCount <= 0) return 0;
            return Math.Round(TotalRevenue / baseCount, 2);
        }
    }
    /// <summary>
    /// Billed invoices per active customer at one decimal: 46 invoices over 20 customers give 2.3.
    /// </summary>
    public decimal AverageVisitsPerCustomer
    {
        get
        {
            int baseCount = ActiveCustomersInDbOrYear;
            if (baseCount <= 0) return 0;
            return Math.Round((decimal)BilledInvoicesCount / baseCount, 1);
        }
    }
    /// <summary>
    /// Floors the divisor at 1 for both per-customer averages. With zero active customers, average
    /// revenue therefore equals TotalRevenue and average visits equals the billed invoice count.
    /// </summary>
    private int ActiveCustomersInDbOrYear => Math.Max(1, ActiveCustomersInYear);

    // 🔍 Patienten-/Außenstands-Analyse (Debitorenmodul)
    public decimal TotalOpenReceivables { get; set; }
    public decimal OverdueReceivables { get; set; }
    public int OpenInvoicesCount { get; set; }
    public int OverdueInvoicesCount { get; set; }
    public double AveragePaymentDays { get; set; }
    public decimal OnTimePaymentRatePercent { get; set; }
    public decimal CollectionRatePercent { get; set; }

    // Bewegungsdaten
    public List<BwaMonthRow> MonthlyRows { get; set; } = new();
    public List<BwaMonthRow> QuarterlyRows { get; set; } = new();
    public List<ExpenseCategoryBreakdownRow> ExpenseCategories { get; set; } = new();
    public List<RevenueStreamRow> RevenueStreams { get; set; } = new();
    public List<ServiceRankingRow> TopServices { get; set; } = new();
    public List<PaymentMethodBreakdownRow> PaymentMethods { get; set; } = new();
    public List<InsuranceBreakdownRow> InsuranceBreakdown { get; set; } = new();
    public List<TopCustomerRow> TopCustomers { get; set; } = new();
    public List<ReceivablesAgingBucket> AgingBuckets { get; set; } = new();
}
