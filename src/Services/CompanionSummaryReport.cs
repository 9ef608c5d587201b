/*
 * Data holders for a companion summary report: a report object with headline counts, adherence
 * figures and ready-formatted texts, plus row types for symptom scores, medication intake per time
 * of day and daily trend points. Strings default to empty or "–" and lists to empty, so a report
 * with nothing filled in still shows placeholders instead of nulls.
 */
using System.Collections.Generic;

namespace PraxismanagerV2.Services
{
    public class CompanionSummaryReport
    {
        public string PatientName { get; set; } = string.Empty;
        public bool IsArchived { get; set; }
        public string PlanTitle { get; set; } = string.Empty;
        public string PeriodText { get; set; } = string.Empty;
        
        /// <summary>
        /// Shown as "0 / 0" until today's status is computed.
        /// </summary>
        public string TodayStatusText { get; set; } = "0 / 0";
        public int ActiveCheckDaysCount { get; set; }
        public int TotalMedicationsCount { get; set; }
        
        /// <summary>
        /// Each adherence figure is a display text paired with its numeric percent; "–" marks a
        /// value that has not been computed.
        /// </summary>
        public string Adherence14DaysText { get; set; } = "–";
        public double Adherence14DaysPercent { get; set; }
        
        public string AdherenceOverallText { get; set; } = "–";
        public double AdherenceOverallPercent { get; set; }

        public int CheckinCount { get; set; }
        public int NutritionDaysCount { get; set; }
        public string AverageWaterText { get; set; } = "–";
        public double AverageWaterLiters { get; set; }

        public string ExecutiveSummaryText { get; set; } = string.Empty;

        /// <summary>
        /// Lists start empty so views can iterate them without null checks.
        /// </summary>
        public List<CompanionSummarySymptomRow> SymptomRows { get; set; } = new();
        public List<CompanionSummaryMedRow> MedicationRows { get; set; } = new();

        public List<CompanionDiaryEntry> RecentCheckins { get; set; } = new();
        public List<CompanionNutritionEntry> RecentNutritionEntries { get; set; } = new();

        /// <summary>Days from the plan's start to its end (or today), both included.</summary>
        public int IntervalDaysCount { get; set; }
        /// <summary>Daily intake share of the last 14 days, oldest first.</summary>
        public List<CompanionTrendPoint> TrendPointsDto { get; set; } = new();
        /// <summary>Intake adherence per time of day, only the slots the plan uses.</summary>
        public List<PraxismanagerV2.ViewModels.Pages.CompanionSlotAdherenceCell> SlotAdherenceCells { get; set; } = new();
        public string PatternSummary { get; set; } = string.Empty;
        /// <summary>Weekdays with the most intakes ticked, most first.</summary>
        public List<string> PeakDays { get; set; } = new();
        public string PeakDaysText { get; set; } = "–";
    }

    public class CompanionTrendPoint
    {
        public string DateText { get; set; } = string.Empty;
        public double Pct { get; set; }
    }

    /// <summary>
    /// One row per symptom category, holding the first and latest scores, the spread and
    /// preformatted texts for display.
    /// </summary>
    public class CompanionSummarySymptomRow
    {
        public string CategoryName { get; set; } = string.Empty;
        public int FirstScore { get; set; }
        public int LatestScore { get; set; }
        public double AverageScore { get; set; }
        public int MinScore { get; set; }
        public int MaxScore { get; set; }
        public double Percentage { get; set; }
        public string ProgressText { get; set; } = string.Empty;
        public string AverageText { get; set; } = string.Empty;
        public string TrendBadgeText { get; set; } = string.Empty;
        public string TrailText { get; set; } = string.Empty;
    }

    /// <summary>
    /// One row per medication, with a cell for each of the four times of day plus a general cell,
    /// each created empty.
    /// </summary>
    public class CompanionSummaryMedRow
    {
        public string Title { get; set; } = string.Empty;
        public string DoseText { get; set; } = string.Empty;
        public string FullSummaryToolTip { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a row counts as general-only only after this is set to false.
        /// </summary>
        public bool HasDaytimeSlots { get; set; } = true;
        public PraxismanagerV2.ViewModels.Pages.CompanionSlotAdherenceCell MorningSlot { get; set; } = new();
        public PraxismanagerV2.ViewModels.Pages.CompanionSlotAdherenceCell NoonSlot { get; set; } = new();
        public PraxismanagerV2.ViewModels.Pages.CompanionSlotAdherenceCell EveningSlot { get; set; } = new();
        public PraxismanagerV2.ViewModels.Pages.CompanionSlotAdherenceCell NightSlot { get; set; } = new();
        public PraxismanagerV2.ViewModels.Pages.CompanionSlotAdherenceCell GeneralSlot { get; set; } = new();

        public bool IsGeneralOnly => !HasDaytimeSlots;
    }
}
