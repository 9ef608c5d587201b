/*
 * Holds the per-item data the dashboard binds to: one chart month with its values and bar heights,
 * one appointment-owner filter choice, and one birthday row. DashboardViewModel creates these and
 * computes the bar heights; the items themselves only derive a tooltip, an all-owners flag and
 * whether a greeting can be opened.
 */
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages;

public class RevenueDataPoint
{
    public string Month { get; set; } = string.Empty;
    public double RevenueValue { get; set; }
    public double ProfitValue { get; set; }
    public double LastYearValue { get; set; }
    public double LastYearProfitValue { get; set; }
    public double RevenueBarHeight { get; set; }
    public double ProfitBarHeight { get; set; }
    public double LastYearBarHeight { get; set; }

    public double ExpenseValue { get; set; }
    public double ExpenseBarHeight { get; set; }

    public bool ShowProfitLine { get; set; } = true;
    public bool ShowExpenses { get; set; }
    public bool ShowCompare { get; set; }

    /// <summary>
    /// In compare mode the tooltip adds last year's profit, with last year's revenue in brackets;
    /// the expense line is added in either mode only when ShowExpenses is set.
    /// </summary>
    public string ToolTipText => ShowCompare 
        ? $"{Month}\nUmsatz (Aktuell): {RevenueValue:N2} €\nGewinn (Aktuell): {ProfitValue:N2} €\nGewinn (Vorjahr): {LastYearProfitValue:N2} € (Umsatz VJ: {LastYearValue:N2} €)" + (ShowExpenses ? $"\nAusgaben: {ExpenseValue:N2} €" : "")
        : $"{Month}\nUmsatz: {RevenueValue:N2} €\nGewinn: {ProfitValue:N2} €" + (ShowExpenses ? $"\nAusgaben: {ExpenseValue:N2} €" : "");
}

public class DashboardApptOwnerFilterOption
{
    public string UserId { get; init; } = "ALL";
    public string Label { get; init; } = "Alle";
    public string ColorHex { get; init; } = "#64748B";
    public bool IsMasterUser { get; init; }
    /// <summary>
    /// The value "ALL" marks the entry that turns owner filtering off, so an option built with the
    /// default UserId is the all option.
    /// </summary>
    public bool IsAll => UserId == "ALL";
}

public class DashboardBirthdayItem
{
    public PatientEntity? Patient { get; init; }
    public string DisplayText { get; init; } = string.Empty;
    public bool IsPlaceholder { get; init; }
    public bool IsGreetingSent { get; init; }
    public bool IsToday { get; init; }
    /// <summary>
    /// Placeholder rows ("no birthdays") and rows without a patient cannot open the greeting
    /// dialog.
    /// </summary>
    public bool CanOpenGreeting => !IsPlaceholder && Patient != null;
}
