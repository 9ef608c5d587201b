/*
 * Lays out a therapy companion summary PDF with QuestPDF, using the report and praxis fields and
 * colour fields shared across this partial class. Title and practice columns fill the header, and
 * ComposeContent builds the body: a row of four KPI boxes, then four numbered sections that each
 * hold a table, a list or a muted italic placeholder. Member methods are passed to QuestPDF as
 * delegates, and each delegate is cached in a field the first time it is needed, so one layout
 * instance reuses the same delegate. Each table's header builder and its row builder must use the
 * same relative column weights, or the columns will not line up.
 */
using System;
using System.Linq;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services;

public static partial class CompanionRemoteService
{
    private sealed partial class SummaryPdfLayout
    {
        /// <summary>
        /// Stacks three lines: a small spaced caption, the plan title, and a muted line that joins
        /// patient name and period with spaced middle dots.
        /// </summary>
        internal void ComposeTitleColumn(global::QuestPDF.Fluent.ColumnDescriptor c)
        {
            c.Item().Text("THERAPIE-BEGLEITER · AUSWERTUNG & ZUSAMMENFASSUNG").FontSize(8.5f).Bold().FontColor(primaryColor)
                .LetterSpacing(0.05f);
            c.Item().PaddingTop(2f).Text(report.PlanTitle).FontSize(16f).Bold().FontColor(colorTextMain);
            c.Item().PaddingTop(2f).Text("Patient: " + report.PatientName + "   ·   Zeitraum: " + report.PeriodText).FontSize(9.5f).FontColor(colorTextMuted);
        }

        /// <summary>
        /// Right-aligns the practice name, and adds the owner line only when Inhaber has visible
        /// text.
        /// </summary>
        internal void ComposePracticeColumn(global::QuestPDF.Fluent.ColumnDescriptor c)
        {
            c.Item().AlignRight().Text(praxis.PraxisName).FontSize(10.5f).SemiBold().FontColor(primaryColor);
            if (!string.IsNullOrWhiteSpace(praxis.Inhaber))
            {
                c.Item().AlignRight().Text(praxis.Inhaber).FontSize(8.5f).FontColor(colorTextMuted);
            }
        }

        /// <summary>
        /// Every section heading is written whatever the data holds. Sections 2 to 4 show a
        /// placeholder sentence when their list is empty, while section 1 shows only its heading.
        /// </summary>
        internal void ComposeContent(global::QuestPDF.Fluent.ColumnDescriptor col)
        {
            // The ?? assignment creates the delegate on first use and stores it in the field, so
            // later renders reuse it. The sgq, sgs, sgt and sgu lines below follow the same
            // pattern.
            col.Item().PaddingBottom(14f).Row(kpiRow ?? (kpiRow = new Action<RowDescriptor>(BuildKpiRow)));
            col.Item().PaddingBottom(6f).Text("1. Befindlichkeits- & Symptomverlauf („Wie geht's dir heute?“)").FontSize(11.5f).Bold().FontColor(primaryColor);
            if (report.SymptomRows.Count > 0)
            {
                col.Item().PaddingBottom(14f).Border(1f).BorderColor(colorLine).Column(sgq ?? (sgq = new Action<ColumnDescriptor>(BuildSymptomTable)));
            }

            col.Item().PaddingBottom(6f).Text("2. Einnahme-Treue nach Präparat & Tageszeit").FontSize(11.5f).Bold().FontColor(primaryColor);
            if (report.MedicationRows.Count > 0)
            {
                col.Item().PaddingBottom(14f).Border(1f).BorderColor(colorLine).Column(sgs ?? (sgs = new Action<ColumnDescriptor>(BuildMedicationTable)));
            }
            else
            {
                col.Item().PaddingBottom(14f).Text("Keine Präparate in diesem Therapieplan hinterlegt.").FontSize(9f).FontColor(colorTextMuted)
                    .Italic();
            }

            col.Item().PaddingBottom(6f).Text("3. Chronologische Tages-Check-ins & Rückmeldungen des Patienten").FontSize(11.5f).Bold().FontColor(primaryColor);
            if (report.RecentCheckins.Count > 0)
            {
                col.Item().PaddingBottom(14f).Column(sgt ?? (sgt = new Action<ColumnDescriptor>(BuildCheckinList)));
            }
            else
            {
                col.Item().PaddingBottom(14f).Text("Noch keine Tages-Check-ins vom Patienten übermittelt.").FontSize(9f).FontColor(colorTextMuted)
                    .Italic();
            }

            col.Item().PaddingBottom(6f).Text("4. Ernährungs- & Trink-Tagebuch").FontSize(11.5f).Bold().FontColor(primaryColor);
            if (report.RecentNutritionEntries.Count > 0)
            {
                // The return skips the placeholder that follows, so that placeholder appears only
                // when the nutrition list is empty.
                col.Item().Column(sgu ?? (sgu = new Action<ColumnDescriptor>(sht)));
                return;
            }

            col.Item().Text("Noch keine Einträge im Ernährungs- & Trink-Tagebuch vorhanden.").FontSize(9f).FontColor(colorTextMuted)
                .Italic();
        }

        /// <summary>
        /// Gives the four boxes equal relative width. The outer boxes carry 6 points of padding on
        /// their outer-facing side and the middle boxes 3 points on each side, which leaves similar
        /// gaps between the boxes.
        /// </summary>
        internal void BuildKpiRow(RowDescriptor kpiRow)
        {
            kpiRow.RelativeItem().PaddingRight(6f).Element(sgk ?? (sgk = new Action<IContainer>(KpiAdherence)));
            kpiRow.RelativeItem().PaddingHorizontal(3f).Element(sgl ?? (sgl = new Action<IContainer>(KpiActiveDays)));
            kpiRow.RelativeItem().PaddingHorizontal(3f).Element(sgm ?? (sgm = new Action<IContainer>(KpiCheckins)));
            kpiRow.RelativeItem().PaddingLeft(6f).Element(sgn ?? (sgn = new Action<IContainer>(KpiWater)));
        }

        /// <summary>
        /// Draws one bordered KPI card with a muted label, a large value in the primary colour and
        /// an optional sub line. The sub line is left out when sub is null, empty or whitespace.
        /// </summary>
        internal void KpiBox(IContainer box, string label, string val, string sub)
        {
            box.Border(1f).BorderColor(colorLine).Background(colorBgSubtle)
                .Padding(8f).Column(delegate(ColumnDescriptor c)
            {
                c.Item().Text(label).FontSize(8f).SemiBold().FontColor(colorTextMuted);
                c.Item().PaddingTop(2f).Text(val).FontSize(13f).Bold()
                    .FontColor(primaryColor);
                if (!string.IsNullOrWhiteSpace(sub))
                {
                    c.Item().PaddingTop(1f).Text(sub).FontSize(7.5f).FontColor(colorTextMuted);
                }
            });
        }

        internal void KpiAdherence(IContainer b)
        {
            // The custom format "0" rounds to a whole number, so an overall value of 87.6 shows as
            // "Gesamt: 88 %".
            KpiBox(b, "Einnahme-Treue (14 Tage)", report.Adherence14DaysText, $"Gesamt: {report.AdherenceOverallPercent:0} %");
        }

        internal void KpiActiveDays(IContainer b)
        {
            KpiBox(b, "Aktive Protokoll-Tage", $"{report.ActiveCheckDaysCount} Tage", $"{report.TotalMedicationsCount} Präparate im Plan");
        }

        internal void KpiCheckins(IContainer b)
        {
            KpiBox(b, "Symptom-Check-ins", $"{report.CheckinCount} Einträge", "Skala 1 – 10");
        }

        internal void KpiWater(IContainer b)
        {
            // Only a positive average is printed, with two decimals: 1.5 becomes "1.50 L". Zero or
            // a negative value shows a dash instead.
            KpiBox(b, "Ø Trinkmenge / Tag", (report.AverageWaterLiters > 0.0) ? $"{report.AverageWaterLiters:0.00} L" : "–", $"{report.NutritionDaysCount} Tage Ernährungstagebuch");
        }

        /// <summary>
        /// Writes a shaded header row, then one top-bordered row per symptom row in list order, so
        /// the number of table rows equals report.SymptomRows.Count.
        /// </summary>
        internal void BuildSymptomTable(ColumnDescriptor symCol)
        {
            symCol.Item().Background(colorBgSubtle).PaddingHorizontal(8f).PaddingVertical(5f)
                .Row(sgp ?? (sgp = new Action<RowDescriptor>(BuildSymptomHeader)));
            foreach (CompanionSummarySymptomRow s in report.SymptomRows)
            {
                symCol.Item().BorderTop(0.5f).BorderColor(colorLine).PaddingHorizontal(8f)
                    .PaddingVertical(6f)
                    .Row(delegate(RowDescriptor r)
                    {
                        r.RelativeItem(2.2f).Text(s.Category).FontSize(9f).SemiBold()
                            .FontColor(colorTextMain);
                        // The format "0.##" drops trailing zeros, so a first value of 7.0 and a
                        // latest value of 5.5 show as "7 → 5.5".
                        r.RelativeItem(1.3f).Text($"{s.FirstValue:0.##} → {s.LatestValue:0.##}").FontSize(9f).FontColor(colorTextMain);
                        r.RelativeItem(1.6f).Text($"Ø {s.Average:0.00}   ·   {s.MinValue:0.00} – {s.MaxValue:0.00}").FontSize(9f).FontColor(colorTextMuted);
                        r.RelativeItem(1.3f).Text(s.TrendText).FontSize(9f).FontColor(colorTextMuted);
                        r.RelativeItem(2f).Text($"{s.LatestDateText} · {s.LatestNumericValueText}").FontSize(8.5f).FontColor(colorTextMuted);
                    });
            }
        }

        /// <summary>
        /// The weights 2.2, 1.3, 1.6, 1.3 and 2 add up to 8.4 and must match the row weights in
        /// BuildSymptomTable. For example, Kategorie gets 2.2/8.4, about 26 % of the width.
        /// </summary>
        internal void BuildSymptomHeader(RowDescriptor hdr)
        {
            hdr.RelativeItem(2.2f).Text("Kategorie").FontSize(8.5f).Bold().FontColor(colorTextMuted);
            hdr.RelativeItem(1.3f).Text("Start → Aktuell").FontSize(8.5f).Bold().FontColor(colorTextMuted);
            hdr.RelativeItem(1.6f).Text("Durchschnitt / Spanne").FontSize(8.5f).Bold().FontColor(colorTextMuted);
            hdr.RelativeItem(1.3f).Text("Trend").FontSize(8.5f).Bold().FontColor(colorTextMuted);
            hdr.RelativeItem(2f).Text("Letzte Werte").FontSize(8.5f).Bold().FontColor(colorTextMuted);
        }

        /// <summary>
        /// Builds one row per medication, with the name in a wide column and four centred counts of
        /// taken days against ActivePlanDays, one count per time of day.
        /// </summary>
        internal void BuildMedicationTable(ColumnDescriptor medCol)
        {
            medCol.Item().Background(colorBgSubtle).PaddingHorizontal(8f).PaddingVertical(5f)
                .Row(sgr ?? (sgr = new Action<RowDescriptor>(BuildMedicationHeader)));
            foreach (CompanionSummaryMedRow m in report.MedicationRows)
            {
                medCol.Item().BorderTop(0.5f).BorderColor(colorLine).PaddingHorizontal(8f)
                    .PaddingVertical(5f)
                    .Row(delegate(RowDescriptor r)
                    {
                        // Trim removes the two separator spaces when DoseInfo is empty, so the
                        // cell does not end in trailing spaces.
                        r.RelativeItem(3.4f).Text((m.MedicationName + "  " + m.DoseInfo).Trim()).FontSize(9f).FontColor(colorTextMain);
                        // A morning count of 12 against 14 plan days reads "12 / 14 d". The noon,
                        // evening and night cells follow the same pattern.
                        r.RelativeItem(1f).AlignCenter().Text($"{m.MorningTakenDays:0} / {m.ActivePlanDays:0} d").FontSize(8.5f).FontColor(colorTextMain);
                        r.RelativeItem(1f).AlignCenter().Text($"{m.NoonTakenDays:0} / {m.ActivePlanDays:0} d").FontSize(8.5f).FontColor(colorTextMain);
                        r.RelativeItem(1f).AlignCenter().Text($"{m.EveningTakenDays:0} / {m.ActivePlanDays:0} d").FontSize(8.5f).FontColor(colorTextMain);
                        r.RelativeItem(1f).AlignCenter().Text($"{m.NightTakenDays:0} / {m.ActivePlanDays:0} d").FontSize(8.5f).FontColor(colorTextMain);
                    });
            }
        }

        /// <summary>
        /// The weights 3.4 and four times 1 must match the cells in BuildMedicationTable. The name
        /// column takes 3.4/7.4, about 46 % of the width.
        /// </summary>
        internal void BuildMedicationHeader(RowDescriptor hdr)
        {
            hdr.RelativeItem(3.4f).Text("Präparat / Maßnahme").FontSize(8.5f).Bold().FontColor(colorTextMuted);
            hdr.RelativeItem(1f).AlignCenter().Text("Morgens").FontSize(8.5f).Bold().FontColor(colorTextMuted);
            hdr.RelativeItem(1f).AlignCenter().Text("Mittags").FontSize(8.5f).Bold().FontColor(colorTextMuted);
            hdr.RelativeItem(1f).AlignCenter().Text("Abends").FontSize(8.5f).Bold().FontColor(colorTextMuted);
            hdr.RelativeItem(1f).AlignCenter().Text("Nachts").FontSize(8.5f).Bold().FontColor(colorTextMuted);
        }

        internal void BuildCheckinList(ColumnDescriptor ciCol)
        {
            // Take(20) caps the output at the first twenty entries in list order; any later
            // entries are not shown.
            foreach (CompanionDiaryEntry ci in report.RecentCheckins.Take(20))
            {
                ciCol.Item().PaddingBottom(5f).Border(0.75f).BorderColor(colorLine)
                    .Padding(7f)
                    .Column(delegate(ColumnDescriptor c)
                    {
                        c.Item().Row(delegate(RowDescriptor r)
                        {
                            // AutoItem sizes the date cell to its text, and the score text fills
                            // the rest of the row.
                            r.AutoItem().PaddingRight(10f).Text(ci.DisplayDate).FontSize(9f).Bold()
                                .FontColor(primaryColor);
                            r.RelativeItem().Text(ci.SummaryScoreText).FontSize(8.5f).FontColor(colorTextMain);
                        });
                        // Notes that are null or only whitespace are skipped. Other notes are
                        // trimmed and set in German quotation marks.
                        if (!string.IsNullOrWhiteSpace(ci.Note))
                        {
                            c.Item().PaddingTop(3f).Text("💬 Notiz: „" + ci.Note.Trim() + "“").FontSize(8.5f)
                                .FontColor(colorTextMuted)
                                .Italic();
                        }
                    });
            }
        }
    }
}
