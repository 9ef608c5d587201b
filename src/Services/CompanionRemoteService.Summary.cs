using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels;
using PraxismanagerV2.ViewModels.Pages;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Services;

public static partial class CompanionRemoteService
{
    /// <summary>
    /// Progress summary of one companion plan: intake adherence (last 14 days and overall, by
    /// preparation and time of day), symptom course per diary category, check-ins and nutrition.
    /// An archived plan is evaluated up to its archive date, an active one up to today.
    /// </summary>
    public static CompanionSummaryReport BuildSummaryReport(PatientEntity patient, CompanionSessionInfo plan)
    {
        var state = plan?.State ?? new CompanionPatientState();
        var items = plan?.Items ?? new List<CompanionPlanItemDto>();
        var checks = state.DailyChecks ?? new Dictionary<string, List<string>>();
        DateTime refEnd = plan != null && plan.IsArchived ? (plan.ArchivedAt ?? plan.UpdatedAt).Date : DateTime.Today;
        DateTime start = plan?.CreatedAt.Date ?? refEnd;

        var report = new CompanionSummaryReport
        {
            PatientName = patient?.DisplayName ?? string.Empty,
            IsArchived = plan?.IsArchived ?? false,
            PlanTitle = string.IsNullOrWhiteSpace(plan?.PlanTitle) ? "Therapieplan" : plan!.PlanTitle,
            PeriodText = $"{start:dd.MM.yyyy} – {refEnd:dd.MM.yyyy}",
            ActiveCheckDaysCount = checks.Count(kv => kv.Value != null && kv.Value.Count > 0),
            TotalMedicationsCount = items.Select(i => (i.Title ?? string.Empty).Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            CheckinCount = state.Checkins?.Count ?? 0,
        };

        // Intake: the share of the daily items ticked, averaged over the days that have an entry.
        int totalDaily = Math.Max(0, items.Count > 0 ? items.Count : plan?.TotalDailyItems ?? 0);
        string todayKey = refEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        int todayChecked = checks.TryGetValue(todayKey, out var todayList) && todayList != null ? todayList.Count : 0;
        report.TodayStatusText = totalDaily > 0 ? $"{todayChecked} / {totalDaily}" : $"{todayChecked}";
        if (totalDaily > 0 && checks.Count > 0)
        {
            double DayShare(KeyValuePair<string, List<string>> kv) => Math.Min(1.0, (kv.Value?.Count ?? 0) / (double)totalDaily);
            var recent = checks.Where(kv => DateTime.TryParse(kv.Key, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                                            && d.Date >= refEnd.AddDays(-14) && d.Date <= refEnd).ToList();
            if (recent.Count > 0)
            {
                report.Adherence14DaysPercent = Math.Round(recent.Average(DayShare) * 100);
                report.Adherence14DaysText = $"{report.Adherence14DaysPercent:0} %";
            }
            report.AdherenceOverallPercent = Math.Round(checks.Average(DayShare) * 100);
            report.AdherenceOverallText = $"{report.AdherenceOverallPercent:0} %";
        }

        // Per preparation: one row, its daytime slots and its slot-less items.
        int activeDays = Math.Max(1, checks.Count);
        foreach (var grp in items.GroupBy(x => (x.Title ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var list = grp.ToList();
            var fixedSlots = list.Where(x => NormalizeSummarySlot(x.TimeSlot) != "Allgemein").ToList();
            var row = new CompanionSummaryMedRow
            {
                Title = string.IsNullOrWhiteSpace(grp.Key) ? "Präparat" : list[0].Title.Trim(),
                DoseText = string.Join(", ", list.Select(m => m.DoseText).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct()),
                HasDaytimeSlots = fixedSlots.Count > 0,
                MorningSlot = BuildSummarySlotCell("Morgens", "🌅 Morgens", fixedSlots, checks, activeDays),
                NoonSlot = BuildSummarySlotCell("Mittags", "☀️ Mittags", fixedSlots, checks, activeDays),
                EveningSlot = BuildSummarySlotCell("Abends", "🌙 Abends", fixedSlots, checks, activeDays),
                NightSlot = BuildSummarySlotCell("Nachts", "🌌 Nachts", fixedSlots, checks, activeDays),
                GeneralSlot = BuildSummarySlotCell("Allgemein", "🌿 Allgemein", list, checks, activeDays, isGeneral: true),
            };
            var cells = new[] { row.MorningSlot, row.NoonSlot, row.EveningSlot, row.NightSlot, row.GeneralSlot };
            row.FullSummaryToolTip = string.Join("\n", new[] { row.Title }.Concat(cells.Where(c => c.IsScheduled).Select(c => "• " + c.ToolTipText)));
            report.MedicationRows.Add(row);
        }

        // Symptom course per diary category, oldest check-in first; scores are out of 10.
        var checkins = (state.Checkins ?? new List<CompanionDiaryEntry>())
            .OrderBy(c => DateTime.TryParse(c.Date, out var d) ? d : DateTime.MinValue).ToList();
        var categories = (plan?.DiaryCategories ?? new List<string>())
            .Concat(checkins.SelectMany(c => c.Scores?.Keys ?? Enumerable.Empty<string>()))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var cat in categories)
        {
            var scores = checkins.Where(c => c.Scores != null && c.Scores.ContainsKey(cat)).Select(c => c.Scores[cat]).ToList();
            if (scores.Count == 0) continue;
            double avg = scores.Average();
            int first = scores[0], latest = scores[^1];
            report.SymptomRows.Add(new CompanionSummarySymptomRow
            {
                CategoryName = cat,
                FirstScore = first,
                LatestScore = latest,
                AverageScore = Math.Round(avg, 1),
                MinScore = scores.Min(),
                MaxScore = scores.Max(),
                Percentage = Math.Round(avg * 10),
                ProgressText = $"{first} → {latest}",
                AverageText = $"Ø {avg:0.0}/10",
                TrendBadgeText = latest > first ? "↑ besser" : latest < first ? "↓ schlechter" : "→ gleich",
                TrailText = string.Join(" · ", scores.TakeLast(7)),
            });
        }

        // Nutrition: days with a log and the mean of the water amounts given.
        var nutrition = state.NutritionLogs ?? new List<CompanionNutritionEntry>();
        report.NutritionDaysCount = nutrition.Select(n => n.Date).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct().Count();
        var water = nutrition.Where(n => n.WaterLiters > 0).Select(n => n.WaterLiters).ToList();
        if (water.Count > 0)
        {
            report.AverageWaterLiters = Math.Round(water.Average(), 1);
            report.AverageWaterText = $"{report.AverageWaterLiters:0.0} l";
        }

        report.RecentCheckins = checkins.AsEnumerable().Reverse().Take(10).ToList();
        report.RecentNutritionEntries = nutrition.OrderByDescending(n => DateTime.TryParse(n.Date, out var d) ? d : DateTime.MinValue).Take(10).ToList();
        report.ExecutiveSummaryText = BuildExecutiveSummaryText(report);
        return report;
    }

    /// <summary>Gross less paid, rounded to cents, never below zero.</summary>
    private static decimal GetInvoiceOpenAmount(InvoiceEntity i) => Math.Round(Math.Max(0m, i.SummeBrutto - i.BetragBezahlt), 2);

    /// <summary>Invoice date plus the payment term, as dd.MM.yyyy.</summary>
    private static string GetInvoiceDueDate(InvoiceEntity i, int zahlungsziel) => i.RechnungsDatum.AddDays(zahlungsziel).ToString("dd.MM.yyyy");

    /// <summary>"Überfällig" past the due date, else "Teilweise bezahlt" after a part payment, else "Offen".</summary>
    private static string GetInvoiceStatusLabel(InvoiceEntity i, int zahlungsziel)
    {
        if (DateTime.Today > i.RechnungsDatum.Date.AddDays(zahlungsziel)) return "Überfällig";
        return i.BetragBezahlt > 0m ? "Teilweise bezahlt" : "Offen";
    }

    /// <summary>
    /// Announces the patient's new uploads (photos, lab reports) once per session in the
    /// notification list and, if asked, in a snackbar; the same way as new messages.
    /// </summary>
    public static async Task NotifyPendingUploadsForPatientAsync(
        PraxismanagerV2.Core.Interfaces.IDatabaseService db,
        string patientId,
        IEnumerable<CompanionUploadMeta>? uploads,
        bool showSnackbar = true)
    {
        if (uploads == null || string.IsNullOrWhiteSpace(patientId)) return;
        var fresh = uploads.Where(u => u != null && !string.IsNullOrWhiteSpace(u.UploadId) && !_notifiedUploadIdsInSession.Contains(u.UploadId)).ToList();
        if (fresh.Count == 0) return;

        string patName = "Patient/in";
        try
        {
            var pat = await db.GetPatientAsync(patientId);
            if (pat != null && !string.IsNullOrWhiteSpace(pat.DisplayName)) patName = pat.DisplayName;
        }
        catch { }

        foreach (var u in fresh)
        {
            string key = "begleiter_upload:" + u.UploadId;
            bool alreadySeen = NotificationStateStore.IsSeen(key);
            if (!_notifiedUploadIdsInSession.Add(u.UploadId)) continue;

            DateTime createdAt = DateTime.TryParse(u.CreatedAt, out var parsed) ? parsed.ToLocalTime() : DateTime.Now;
            string kind = u.UploadType == "photo" ? "ein Foto" : "einen Befund";
            string title = "Neuer Upload von " + patName;
            string message = $"📎 {patName} hat {kind} hochgeladen: „{u.FileName}“";

            Application.Current?.Dispatcher.Invoke(() =>
            {
                var mainVm = App.Services?.GetService(typeof(MainViewModel)) as MainViewModel;
                if (mainVm != null && !mainVm.Notifications.Any(n => n.Key == key))
                {
                    mainVm.Notifications.Insert(0, new NotificationItem
                    {
                        Id = key,
                        PersistKey = key,
                        Title = title,
                        Message = message,
                        Type = "begleiter",
                        TargetType = NotificationTarget.Begleiter,
                        TargetId = patientId,
                        Timestamp = createdAt,
                        IsRead = alreadySeen
                    });
                    if (!alreadySeen)
                    {
                        mainVm.HasUnreadNotifications = true;
                        mainVm.UnreadNotificationCount = mainVm.Notifications.Count(x => !x.IsRead);
                    }
                }
                if (!alreadySeen && showSnackbar)
                {
                    var snackbar = App.Services?.GetService(typeof(ISnackbarService)) as ISnackbarService;
                    snackbar?.Show(title, message, ControlAppearance.Info, new SymbolIcon(SymbolRegular.DocumentAdd24), TimeSpan.FromSeconds(8));
                }
            });
        }
    }
}
