/*
 * Turns a patient's companion-plan data into two summaries: a short plain-text digest and a
 * one-page-layout A4 PDF drawn with QuestPDF. Both read a CompanionSummaryReport from
 * BuildSummaryReport, so the text and the PDF show the same adherence, water, symptom, check-in
 * and nutrition figures. Slot helpers map free-text intake times to canonical day slots and turn
 * daily check lists into per-slot adherence cells with percentages, colours and tooltips. The
 * partial class also holds process-wide static state (an HttpClient, logo cache strings, sets of
 * already notified IDs) plus small helpers for hex colours and open invoices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Services
{
    public static partial class CompanionRemoteService
    {
        /// <summary>
        /// Builds bullet lines from the report. The symptom block, last check-in note and last
        /// nutrition note are each added only when matching data exists, so a sparse report gives
        /// just the three header lines.
        /// </summary>
        private static string BuildExecutiveSummaryText(CompanionSummaryReport r)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"📱 Begleiter-Zusammenfassung: {r.PlanTitle} ({r.PeriodText})");
            sb.AppendLine($"• Einnahme-Treue (14 Tage): {r.Adherence14DaysText}  |  Gesamt: {r.AdherenceOverallText}");
            sb.AppendLine($"• Trinkmenge: {r.AverageWaterText}");

            // Rows with LatestScore of 0 or less are dropped; if none remain, the symptom heading
            // is left out too.
            var validRows = r.SymptomRows.Where(s => s.LatestScore > 0).ToList();
            if (validRows.Count > 0)
            {
                sb.AppendLine("• Befindlichkeits- & Symptomverlauf:");
                foreach (var sym in validRows)
                {
                    sb.AppendLine($"   - {sym.CategoryName}: {sym.ProgressText} ({sym.AverageText}, {sym.TrendBadgeText})");
                }
            }

            // Takes the first entry in RecentCheckins order whose note is not blank, so "last"
            // depends on how the report orders that list.
            var lastFeedback = r.RecentCheckins.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.Note));
            if (lastFeedback != null)
            {
                sb.AppendLine($"• Letzte Patienten-Rückmeldung ({lastFeedback.DisplayDate}): „{lastFeedback.Note.Trim()}“");
            }

            // Same rule as the check-in note: the first entry in list order with a non-blank
            // tolerance note wins, and the line is skipped if there is none.
            var lastNutritionNote = r.RecentNutritionEntries.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n.ToleranceNote));
            if (lastNutritionNote != null)
            {
                sb.AppendLine($"• Letzte Ernährungs-/Bekömmlichkeits-Notiz ({lastNutritionNote.DisplayDate}): „{lastNutritionNote.ToleranceNote.Trim()}“");
            }

            // Trim removes the newline that the final AppendLine leaves at the end.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Falls back to LoadDefaultPraxis when no profile is passed, builds the report, reads the
        /// optional logo, then lays out and writes the PDF to targetPath on a thread-pool thread.
        /// Any exception from layout or file writing surfaces when the returned task is awaited.
        /// </summary>
        public static async Task GenerateSummaryPdfAsync(
            PatientEntity patient,
            CompanionSessionInfo planInfo,
            PracticeSettingsModel praxisProfile,
            string targetPath)
        {
            var praxis = praxisProfile ?? LoadDefaultPraxis();
            CompanionSummaryReport report = BuildSummaryReport(patient, planInfo);

            // ---- Theme ----
            string fontModern = "Segoe UI";
            string colorTextMain = "#1F2937";
            string colorTextMuted = "#6B7280";
            string colorLine = "#E5E7EB";
            string colorBgSubtle = "#F9FAFB";
            // The practice colour is used only when it is non-blank and starts with '#'. Anything
            // else gets the default green, and no further format check happens here.
            string primaryColor = (!string.IsNullOrWhiteSpace(praxis.PdfColor) && praxis.PdfColor.StartsWith("#"))
                                  ? praxis.PdfColor : "#3A5A40";

            byte[]? logoBytes = null;
            if (!string.IsNullOrWhiteSpace(praxis.LogoPath) && File.Exists(praxis.LogoPath))
            {
                // A failed read is ignored; logoBytes stays null and the header shows the practice
                // name block instead.
                try { logoBytes = await File.ReadAllBytesAsync(praxis.LogoPath); }
                catch { }
            }

            // QuestPDF generation is synchronous, so it runs inside Task.Run to keep the caller's
            // thread free while the document is laid out and saved.
            await Task.Run(() =>
            {
                Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.MarginTop(1.2f, Unit.Centimetre);
                        page.MarginBottom(1.4f, Unit.Centimetre);
                        page.MarginLeft(1.4f, Unit.Centimetre);
                        page.MarginRight(1.4f, Unit.Centimetre);
                        page.PageColor(Colors.White);
                        page.DefaultTextStyle(x => x.FontFamily(fontModern).FontSize(9.5f).FontColor(colorTextMain));

                        // ---- Kopfzeile: Logo & Praxis-Info ----
                        page.Header()
                            .PaddingBottom(10)
                            .BorderBottom(1, Unit.Point).BorderColor(colorLine)
                            .Row(row =>
                            {
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text(report.PatientName).FontSize(14).SemiBold().FontFamily(fontModern).FontColor(colorTextMain);
                                    c.Item().Text($"Plan: {report.PlanTitle}").FontSize(11).SemiBold().FontFamily(fontModern).FontColor(primaryColor);
                                    c.Item().Text($"Auswertungszeitraum: {report.PeriodText} ({report.IntervalDaysCount} Tage)").FontSize(8.5f).FontFamily(fontModern).FontColor(colorTextMuted);
                                });

                                // A readable logo takes precedence. The name block appears only
                                // without logo bytes and with a non-blank practice name; otherwise
                                // the right side of the header stays empty.
                                if (logoBytes?.Length > 0)
                                {
                                    row.ConstantItem(110).AlignRight().AlignMiddle().MaxHeight(48).Image(logoBytes).FitArea();
                                }
                                else if (!string.IsNullOrWhiteSpace(praxis.PraxisName))
                                {
                                    row.AutoItem().AlignRight().AlignMiddle().Column(c =>
                                    {
                                        c.Item().Text(praxis.PraxisName).FontSize(11).SemiBold().FontFamily(fontModern).FontColor(colorTextMain);
                                        if (!string.IsNullOrWhiteSpace(praxis.Inhaber))
                                            c.Item().Text(praxis.Inhaber).FontSize(8).FontFamily(fontModern).FontColor(colorTextMuted);
                                    });
                                }
                            });

                        page.Content().PaddingTop(12).Column(col =>
                        {
                            col.Spacing(10);

                            // ---- Therapieverlauf & Adhärenz ----
                            col.Item().Column(c =>
                            {
                                c.Item().Text("Einnahme-Treue & Therapieverlauf").SemiBold().FontSize(10).FontColor(primaryColor).FontFamily(fontModern);
                                c.Item().PaddingTop(4).Row(row =>
                                {
                                    row.Spacing(16);
                                    row.RelativeItem().Column(sub =>
                                    {
                                        sub.Item().Text($"14-Tage-Treue: {report.Adherence14DaysText}").FontSize(10).SemiBold().FontColor(colorTextMain);
                                        sub.Item().Text("Trendlinie eingenommener Dosierungen").FontSize(8).FontColor(colorTextMuted);
                                        // This 45-point item with a horizontal line is always
                                        // added, whether or not a chart follows below it.
                                        sub.Item().PaddingTop(4).Height(45).LineHorizontal(1).LineColor(colorLine);
                                        // A line needs at least two points. Percentages are scaled
                                        // to 0–1, so a Pct of 75 becomes 0.75.
                                        if (report.TrendPointsDto != null && report.TrendPointsDto.Count > 1)
                                        {
                                            double[] pts = report.TrendPointsDto.Select(p => p.Pct / 100.0).ToArray();
                                            sub.Item().PaddingTop(4).Height(45).Canvas((ctx, size) =>
                                            {
                                                new PdfLineChart(pts, "#16A34A").Draw(ctx, size);
                                            });
                                        }
                                    });
                                    row.RelativeItem().Column(sub =>
                                    {
                                        sub.Item().Text($"Gesamt-Treue: {report.AdherenceOverallText}").FontSize(10).SemiBold().FontColor(colorTextMain);
                                        sub.Item().Text($"Trinkmenge: {report.AverageWaterText}").FontSize(10).SemiBold().FontColor(colorTextMain);
                                        sub.Item().Text("Verankert in der täglichen Routine").FontSize(8).FontFamily(fontModern).FontColor(colorTextMuted);
                                    });
                                });
                            });

                            // ---- Therapiekalender (Slot-Treue) ----
                            if (report.SlotAdherenceCells != null && report.SlotAdherenceCells.Count > 0)
                            {
                                // One bordered box per slot cell, side by side with equal widths,
                                // each holding the percentage text and a bar.
                                col.Item().BorderTop(0.5f, Unit.Point).BorderColor(colorLine).PaddingTop(8).Column(c =>
                                {
                                    c.Item().Text("Persönlicher Therapiekalender (Slot-Treue)").SemiBold().FontSize(10).FontColor(primaryColor).FontFamily(fontModern);
                                    c.Item().Text("Zeigt, wie gewissenhaft einzelne Einnahmen über die Woche hinweg absolviert wurden.").FontSize(8).FontColor(colorTextMuted);
                                    c.Item().PaddingTop(5).Row(row =>
                                    {
                                        row.Spacing(8);
                                        foreach (var cell in report.SlotAdherenceCells)
                                        {
                                            row.RelativeItem().Border(1, Unit.Point).BorderColor(colorLine).Background(colorBgSubtle).Padding(6).Column(sub =>
                                            {
                                                sub.Item().Text(cell.DisplayText).FontSize(9).SemiBold().FontColor(colorTextMain);
                                                sub.Item().PaddingTop(2).Height(4).LineHorizontal(1).LineColor(colorLine);
                                                sub.Item().PaddingTop(1).Height(4).Border(0.5f, Unit.Point).BorderColor(colorLine)
                                                    .Row(bar =>
                                                    {
                                                        // The bar is two relative items whose weights add to
                                                        // 100. For example, 62 % gives a filled item of
                                                        // weight 62 and an empty one of 38; at 0 or 100 only
                                                        // one item is added.
                                                        float filled = (float)Math.Clamp(cell.Percentage, 0, 100);
                                                        if (filled > 0) bar.RelativeItem(filled).Background(primaryColor);
                                                        if (filled < 100) bar.RelativeItem(100 - filled);
                                                    });
                                            });
                                        }
                                    });
                                });
                            }

                            // ---- Symptom- & Rückmeldungs-Verlauf ----
                            if (report.SymptomRows.Count > 0)
                            {
                                // The section appears whenever any symptom rows exist. The table
                                // only lists rows with LatestScore above 0, so it can end up
                                // showing just the header.
                                col.Item().BorderTop(0.5f, Unit.Point).BorderColor(colorLine).PaddingTop(8).Column(c =>
                                {
                                    c.Item().Text("Befindlichkeits- & Symptomverlauf (Skala 1-10, höher ist besser)").SemiBold().FontSize(10).FontColor(primaryColor).FontFamily(fontModern);
                                    c.Item().Table(table =>
                                    {
                                        // Static local style shared by the four header cells:
                                        // 9-point text with 2 points of vertical padding.
                                        static IContainer cellStyle(IContainer container)
                                        {
                                            return container.DefaultTextStyle(x => x.FontSize(9)).PaddingVertical(2);
                                        }

                                        // Category and progress columns have fixed widths of 80
                                        // and 100 points, the chart column takes the remaining
                                        // width, and the trend column is 35 points.
                                        table.ColumnsDefinition(columns =>
                                        {
                                            columns.ConstantColumn(80);
                                            columns.RelativeColumn(1);
                                            columns.ConstantColumn(100);
                                            columns.ConstantColumn(35);
                                        });

                                        table.Header(header =>
                                        {
                                            header.Cell().Element(cellStyle).Text("Kategorie").SemiBold().FontSize(9).FontFamily(fontModern);
                                            header.Cell().Element(cellStyle).Text("Verlauf").SemiBold().FontSize(9).FontFamily(fontModern);
                                            header.Cell().Element(cellStyle).AlignRight().Text("Fortschritt (Anfang → Ø Letzte 7d)").SemiBold().FontSize(9).FontFamily(fontModern);
                                            header.Cell().Element(cellStyle).AlignCenter().Text("Tr").SemiBold().FontSize(9).FontFamily(fontModern);
                                        });

                                        // At most six qualifying rows are shown, in the order they
                                        // appear in SymptomRows.
                                        foreach (var sym in report.SymptomRows.Where(s => s.LatestScore > 0).Take(6))
                                        {
                                            table.Cell().BorderBottom(1, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text(sym.CategoryName).FontSize(9).SemiBold().FontFamily(fontModern);

                                            // Scores are on a 1–10 scale. The midpoint of baseline
                                            // and latest is scaled to 0–1 and repeated five times;
                                            // for example, baseline 4 and latest 8 give 0.6 at all
                                            // five points.
                                            double[] pts = Enumerable.Repeat((sym.FirstScore + sym.LatestScore) / 2.0 / 10.0, 5).ToArray();
                                            // Colour comes from comparing the latest score with
                                            // the first: higher is lime, lower is amber, equal is
                                            // grey. The same three-way comparison drives the arrow
                                            // text and its colour below.
                                            string lineCol = sym.LatestScore > sym.FirstScore ? "#84CC16" : (sym.LatestScore < sym.FirstScore ? "#F59E0B" : "#9CA3AF");

                                            table.Cell().BorderBottom(1, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Height(22).Canvas((ctx, size) =>
                                            {
                                                // pts is built with exactly five values, so this
                                                // check always passes for these rows.
                                                if (pts.Length > 1)
                                                {
                                                    new PdfLineChart(pts, lineCol).Draw(ctx, size);
                                                }
                                            });

                                            // For example, first 4 and latest 8 print "4 → 8 ▲
                                            // Besserung" in #16A34A, while 6 and 6 print "=
                                            // Stabil" in grey.
                                            string arrow = sym.LatestScore > sym.FirstScore ? "▲ Besserung" : (sym.LatestScore < sym.FirstScore ? "▼ Verschlechterung" : "= Stabil");
                                            string tCol = sym.LatestScore > sym.FirstScore ? "#16A34A" : (sym.LatestScore < sym.FirstScore ? "#DC2626" : "#6B7280");
                                            table.Cell().BorderBottom(1, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{sym.FirstScore} → {sym.LatestScore} {arrow}")
                                                .FontSize(8).FontColor(tCol).FontFamily(fontModern);

                                            // The trend column shows a fixed letter, tinted with
                                            // the same colour as the row's line.
                                            table.Cell().BorderBottom(1, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignCenter().Text("L").FontSize(9).FontColor(lineCol);
                                        }
                                    });

                                    // The pattern summary is printed under the table whenever the
                                    // symptom section is shown.
                                    c.Item().PaddingTop(4).Text("📌 Backend-Optimierungshinweise & wiederkehrende Muster:").FontSize(8).SemiBold().FontFamily(fontModern).FontColor(colorTextMuted);
                                    c.Item().Text(report.PatternSummary).FontSize(8).FontFamily(fontModern).FontColor(colorTextMain);

                                    // This two-column block is added only when there are check-ins
                                    // or peak days. Nutrition notes alone do not cause it to
                                    // appear, because they live inside its right column.
                                    if (report.RecentCheckins.Count > 0 || report.PeakDays.Count > 0)
                                    {
                                        c.Item().PaddingTop(4).Row(row =>
                                        {
                                            row.RelativeItem().Column(sub =>
                                            {
                                                sub.Item().Text("💡 Subjektive Patienten-Rückmeldungen:").FontSize(8).SemiBold().FontFamily(fontModern).FontColor(colorTextMuted);
                                                foreach (var ch in report.RecentCheckins)
                                                {
                                                    // The quoted note is appended only when it is not
                                                    // blank; otherwise only the date and score text are
                                                    // printed.
                                                    sub.Item().Text($"• {ch.DisplayDate}: {ch.SummaryScoreText}{(string.IsNullOrWhiteSpace(ch.Note) ? "" : $" - „{ch.Note.Trim()}“")}").FontSize(8).FontFamily(fontModern).FontColor(colorTextMain);
                                                }
                                            });
                                            row.RelativeItem().Column(sub =>
                                            {
                                                sub.Item().Text("📈 Aktivste Behandlungstage der Woche:").FontSize(8).SemiBold().FontFamily(fontModern).FontColor(colorTextMuted);
                                                sub.Item().Text(report.PeakDaysText).FontSize(8).FontFamily(fontModern).FontColor(colorTextMain).Italic();

                                                if (report.RecentNutritionEntries.Count > 0)
                                                {
                                                    sub.Item().PaddingTop(4).Text("🥗 Letzte Ernährungs-Notizen:").FontSize(8).SemiBold().FontFamily(fontModern).FontColor(colorTextMuted);
                                                    foreach (var nt in report.RecentNutritionEntries.Take(3))
                                                    {
                                                        // When there is no tolerance note, water and meal
                                                        // count are shown instead. At most three nutrition
                                                        // entries are listed.
                                                        string noteStr = !string.IsNullOrWhiteSpace(nt.ToleranceNote) ? $"„{nt.ToleranceNote.Trim()}“" : $"{nt.WaterDisplay}, {nt.MealCount} Mahlzeiten";
                                                        sub.Item().Text($"• {nt.DisplayDate}: {noteStr}").FontSize(8).FontFamily(fontModern).FontColor(colorTextMain);
                                                    }
                                                }
                                            });
                                        });
                                    }
                                });
                            }
                        });

                        // ---- Fußzeile ----
                        page.Footer()
                            .PaddingTop(6)
                            .BorderTop(0.5f, Unit.Point).BorderColor(colorLine)
                            .Row(row =>
                            {
                                row.RelativeItem().Text(x =>
                                {
                                    // A null owner or job title prints as empty, leaving the
                                    // separator alone.
                                    x.Span(praxis.Inhaber ?? "").FontSize(8).FontColor(colorTextMuted).FontFamily(fontModern);
                                    x.Span("  |  ").FontSize(8).FontColor(colorTextMuted);
                                    x.Span(praxis.Berufsbezeichnung ?? "").FontSize(8).FontColor(colorTextMuted).FontFamily(fontModern);
                                });
                                // The timestamp is local time at the moment the footer is laid
                                // out, formatted day-first with a 24-hour clock.
                                row.RelativeItem().AlignRight().Text(x =>
                                {
                                    x.Span("Generiert am ").FontSize(8).FontColor(colorTextMuted).FontFamily(fontModern);
                                    x.Span(DateTime.Now.ToString("dd.MM.yyyy HH:mm")).FontSize(8).FontColor(colorTextMuted).FontFamily(fontModern);
                                });
                            });
                    });
                })
                .GeneratePdf(targetPath);
            });
        }

        /// <summary>
        /// Maps free-text slots to four canonical names by case-insensitive substring, checked in
        /// the order Morgen, Mittag, Abend, Nacht, so the first match wins. For example, "vor dem
        /// Abendessen" gives "Abends" and "Vormittags" gives "Mittags". Blank or unmatched text
        /// gives "Allgemein".
        /// </summary>
        private static string NormalizeSummarySlot(string rawSlot)
        {
            if (string.IsNullOrWhiteSpace(rawSlot)) return "Allgemein";
            string slot = rawSlot.Trim();
            if (slot.Contains("Morgen", StringComparison.OrdinalIgnoreCase)) return "Morgens";
            if (slot.Contains("Mittag", StringComparison.OrdinalIgnoreCase)) return "Mittags";
            if (slot.Contains("Abend", StringComparison.OrdinalIgnoreCase)) return "Abends";
            if (slot.Contains("Nacht", StringComparison.OrdinalIgnoreCase)) return "Nachts";
            return "Allgemein";
        }

        /// <summary>
        /// Finds the plan items whose normalized slot equals slotKey and derives one calendar cell
        /// from them. A slot with no items gets a greyed "not scheduled" cell. Otherwise the
        /// percentage is the share of days in dailyChecks on which at least one of those items was
        /// checked, measured against activeDaysCount.
        /// </summary>
        private static CompanionSlotAdherenceCell BuildSummarySlotCell(
            string slotKey,
            string slotLabelWithIcon,
            List<CompanionPlanItemDto> items,
            Dictionary<string, List<string>> dailyChecks,
            int activeDaysCount,
            bool isGeneral = false)
        {
            // Each item's TimeSlot goes through NormalizeSummarySlot, so slotKey must be one of
            // its canonical results, such as "Morgens" or "Allgemein", to match anything.
            var matching = items.Where(x => NormalizeSummarySlot(x.TimeSlot) == slotKey).ToList();
            if (matching.Count == 0)
            {
                // An unscheduled slot shows a dash with faint ARGB colours, a transparent fill and
                // 0.35 text opacity.
                return new CompanionSlotAdherenceCell
                {
                    SlotName = slotKey,
                    IsScheduled = false,
                    Percentage = 0,
                    DisplayText = "–",
                    BoxBackgroundHex = "#0A64748B",
                    BorderColorHex = "#2264748B",
                    FillColorHex = "#00000000",
                    TextOpacity = 0.35,
                    ToolTipText = slotLabelWithIcon + ": Nicht eingeplant"
                };
            }

            // A day counts once if any matching item ID is in its checked list, no matter how many
            // match. Days with a null list are not counted.
            int doneDays = dailyChecks.Values.Count(checkedList => checkedList != null && matching.Any(m => checkedList.Contains(m.Id)));
            // Math.Round here uses banker's rounding: 5 done of 8 active days is 62.5, which
            // rounds to 62, and 7 of 7 is 100. The result is capped at 100 and is 0 when
            // dailyChecks is empty.
            double pct = dailyChecks.Count > 0 ? Math.Min(100, Math.Round((double)doneDays / activeDaysCount * 100)) : 0;

            // Fill colours are ARGB with alpha 4D: green at 80 % or more, amber above 0,
            // transparent at 0.
            string fillHex = pct >= 80 ? "#4D16A34A" : pct > 0 ? "#4DD97706" : "#00000000";
            string borderHex;
            if (pct >= 80)
            {
                // At 80 % or more, the border uses the app's NdAccentBrush colour with alpha 88
                // when that resource is a SolidColorBrush. Otherwise it uses a fixed green.
                borderHex = System.Windows.Application.Current?.Resources["NdAccentBrush"] is System.Windows.Media.SolidColorBrush accent
                    ? $"#88{accent.Color.R:X2}{accent.Color.G:X2}{accent.Color.B:X2}"
                    : "#8816A34A";
            }
            else
            {
                borderHex = pct > 0 ? "#88D97706" : "#4064748B";
            }

            // Distinct, non-blank dose texts of the matching items are joined with commas and
            // added to the tooltip in parentheses.
            string doses = string.Join(", ", matching.Select(m => m.DoseText).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct());
            string doseSuffix = !string.IsNullOrWhiteSpace(doses) ? " (" + doses + ")" : "";
            // For example, 5 of 7 days reads "71 % (5 von 7 aktiven Tagen)". An empty dailyChecks
            // gives the fixed "no active days" wording.
            string detail = dailyChecks.Count > 0
                ? $"{pct:0} % ({doneDays} von {activeDaysCount} aktiven Tagen)"
                : "0 % (noch keine aktiven Tage)";

            return new CompanionSlotAdherenceCell
            {
                SlotName = slotKey,
                IsScheduled = true,
                Percentage = pct,
                DisplayText = isGeneral ? $"🌿 Allgemein · {pct:0} %" : $"{pct:0} %",
                BoxBackgroundHex = "#1864748B",
                BorderColorHex = borderHex,
                FillColorHex = fillHex,
                TextOpacity = pct > 0 ? 1 : 0.82,
                ToolTipText = slotLabelWithIcon + doseSuffix + ": " + detail
            };
        }

        /// <summary>
        /// One static client for the whole class, with a 30-second timeout applied to each request
        /// sent through it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Logo cache key and Base64 text start empty and are static, so they are shared by all
        /// callers for the life of the process.
        /// </summary>
        private static string _cachedLogoCacheKey = string.Empty;
        private static string _cachedLogoBase64 = string.Empty;
        /// <summary>
        /// Static sets of string IDs shared by all callers; adding an ID that is already present
        /// leaves the set unchanged.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _notifiedUploadIdsInSession = new();
        private static readonly System.Collections.Generic.HashSet<string> _notifiedMessageIdsInSession = new();

        /// <summary>
        /// Trims the input, adds a missing '#', drops the alpha byte from 9-character ARGB, then
        /// accepts only 7-character hex. For example, "3a5a40" becomes "#3a5a40" with case kept,
        /// "#FF3A5A40" becomes "#3A5A40", and "#12345" or "#GGGGGG" return the fallback.
        /// </summary>
        internal static string NormalizeHexColor(string? hex, string fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            string h = hex.Trim();
            if (!h.StartsWith("#")) h = "#" + h;
            if (h.Length == 9) h = "#" + h.Substring(3); // ARGB to RGB
            if (h.Length != 7) return fallback;
            try {
                // The parsed number is discarded; the call only checks that all six characters are
                // hex digits, and a parse failure falls through to the fallback.
                Convert.ToInt32(h.Substring(1), 16);
                return h;
            } catch { return fallback; }
        }

        /// <summary>
        /// An invoice is open only if it is not withheld, not cancelled, not marked with the exact,
        /// case-sensitive Zahlart "Storno" and has no payment date, and more than 0.009 of the
        /// gross total remains unpaid.
        /// </summary>
        internal static bool IsInvoiceOpen(InvoiceEntity i)
        {
            if (i.IsZurueckgehalten || i.IsCanceled || i.Zahlart == "Storno") return false;
            // Any payment date closes the invoice, even if part of the amount is still
            // outstanding.
            if (i.ZahlungsDatum.HasValue) return false;
            // The 0.009 threshold treats sub-cent remainders as paid: 100.00 minus 99.995 leaves
            // 0.005 and is closed, while 100.00 minus 99.99 leaves 0.01 and is open.
            return (i.SummeBrutto - i.BetragBezahlt) > 0.009m;
        }
    }
}
