/*
 * Lays out the EÜR section of a statistics PDF report with QuestPDF: ComposeEuerContent stacks KPI
 * cards, two bar charts with legends, a summary table, an optional reverse-charge box and then
 * numbered detail tables. Each Compose method is a callback handed to a QuestPDF descriptor, and
 * it reads builder fields such as totals, chart data, axis steps, colors and the practitioner
 * filter flag, so those must be set before composition runs. When the report is filtered to one
 * practitioner, the cards show billed and open invoices instead of practice totals, and the
 * reverse-charge box is left out.
 */
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Linq;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        private sealed partial class StatisticsReportBuilder
        {
            /// <summary>
            /// Sections 1 to 3 are numbered in fixed strings; the two page breaks start the summary
            /// table on a fresh page and then start the detail tables on another.
            /// </summary>
            internal void ComposeEuerContent(ColumnDescriptor col)
            {
                col.Item().PaddingBottom(10).Row(ComposeKpiCards);

                col.Item().PaddingBottom(5).Text("1. Einnahmen und Ausgaben pro Monat")
                    .FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                col.Item().Border(0.5f).BorderColor(colorLine).Padding(10).Height(95).Row(ComposeMonthlyChart);
                col.Item().PaddingTop(4).PaddingBottom(10).Row(ComposeMonthlyLegend);

                col.Item().PaddingBottom(5).Text("2. Einnahmen-Vergleich zum Vorjahr")
                    .FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                col.Item().Border(0.5f).BorderColor(colorLine).Padding(10).Height(95).Row(ComposeYearComparisonChart);
                col.Item().PaddingTop(4).PaddingBottom(15).Row(BuildLegend);

                col.Item().PageBreak();

                col.Item().PaddingBottom(5).Text("3. EÜR Zusammenfassung")
                    .FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                col.Item().PaddingBottom(10).Table(ComposeJournalTable);

                if (!isPractitionerFiltered)
                {
                    // The box is drawn only when at least one of the three amounts is nonzero, so
                    // a period without such amounts gets no empty box.
                    if (rcEuNet != 0m || rcOtherNet != 0m || paidVatKz186 != 0m)
                    {
                        col.Item().PaddingTop(4).PaddingBottom(10).Background(colorBgSoft)
                            .Border(0.5f).BorderColor(colorLine).Padding(8)
                            .Column(ComposeReverseChargeSection);
                    }
                }

                col.Item().PageBreak();

                // Detail sections count up from 4 and the counter advances only when a section is
                // emitted, so skipped sections leave no gaps. For example, with no open invoices
                // but both commissions and expenses, those two become sections 5 and 6.
                int sectionNo = 4;

                col.Item().PaddingBottom(5).Text($"{sectionNo++}. {einnahmenTitel}")
                    .FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                col.Item().PaddingBottom(15).Table(ComposeInvoiceTable);

                // The open-invoice table appears only in practitioner mode and only when that list
                // has entries.
                if (isPractitionerFiltered && practitionerOpenInPeriod.Any())
                {
                    col.Item().PaddingBottom(5).Text($"{sectionNo++}. Offene Rechnungen des Behandlers (im Zeitraum gestellt)")
                        .FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                    col.Item().PaddingBottom(15).Table(ComposeOpenInvoicesTable);
                }

                if (periodCommissions.Any())
                {
                    col.Item().PaddingBottom(5).Text($"{sectionNo++}. Provisionen & sonstige Einnahmen")
                        .FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                    col.Item().PaddingBottom(15).Table(ComposeCommissionsTable);
                }

                if (periodExpenses.Any())
                {
                    col.Item().PaddingBottom(5).Text($"{sectionNo++}. Betriebsausgaben (Einzelnachweise)")
                        .FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
                    col.Item().PaddingBottom(15).Table(ComposeExpensesTable);
                }
            }

            /// <summary>
            /// The three cards share the width equally; the 5-point side paddings add up to a
            /// 10-point gap between neighbours.
            /// </summary>
            internal void ComposeKpiCards(RowDescriptor row)
            {
                row.RelativeItem().PaddingRight(5).Background(colorBgSoft).Padding(10).Column(ComposeRevenueCard);
                row.RelativeItem().PaddingHorizontal(5).Background(colorBgSoft).Padding(10).Column(ComposeBilledOrExpenseCard);
                row.RelativeItem().PaddingLeft(5).Background("#F4FBF5").Padding(10).Column(ComposeResultCard);
            }

            internal void ComposeRevenueCard(ColumnDescriptor c)
            {
                c.Item().Text(isPractitionerFiltered ? "Vereinnahmte Umsätze (Zufluss)" : "Gesamteinnahmen")
                    .FontSize(7.5f).FontColor(colorTextMuted);
                // Commission net is added to revenue in both modes, so the first card is never
                // revenue alone.
                c.Item().PaddingTop(2).Text($"{totalRev + totalCommNet:N2} €")
                    .FontSize(typo.SubSize).FontFamily(typo.SubFont).FontColor(typo.SubColor);
            }

            internal void ComposeBilledOrExpenseCard(ColumnDescriptor c)
            {
                c.Item().Text(isPractitionerFiltered ? $"Gestellte Rechnungen ({practitionerBilledInPeriod.Count})" : "Betriebsausgaben")
                    .FontSize(7.5f).FontColor(colorTextMuted);
                // Unfiltered, expenses are shown with a leading minus in red; filtered, the billed
                // total is shown without a sign in the main text color.
                c.Item().PaddingTop(2).Text(isPractitionerFiltered ? $"{practitionerBilledTotal:N2} €" : $"-{totalExp:N2} €")
                    .FontSize(typo.SubSize).FontFamily(typo.SubFont)
                    .FontColor(isPractitionerFiltered ? colorTextMain : "#C62828");
            }

            internal void ComposeResultCard(ColumnDescriptor c)
            {
                c.Item().Text(isPractitionerFiltered ? $"Offene Posten ({practitionerOpenInPeriod.Count})" : "Vorläufiger Gewinn")
                    .FontSize(7.5f).FontColor(colorTextMuted).SemiBold();
                // Amber is used only in practitioner mode with a positive open total; every other
                // case, including the unfiltered profit whatever its sign, is green.
                c.Item().PaddingTop(2).Text(isPractitionerFiltered ? $"{practitionerOpenTotal:N2} €" : $"{totalProfit:N2} €")
                    .FontSize(typo.SubSize).FontFamily(typo.SubFont)
                    .FontColor(isPractitionerFiltered && practitionerOpenTotal > 0m ? "#D97706" : "#2E7D32");
            }

            internal void ComposeMonthlyChart(RowDescriptor mainRow)
            {
                // The fixed 30-point column holds the axis labels, and the chart area takes the
                // rest of the width.
                mainRow.ConstantItem(30).Column(ComposeMonthlyYAxis);
                mainRow.RelativeItem().Layers(ComposeMonthlyChartLayers);
            }

            internal void ComposeMonthlyYAxis(ColumnDescriptor yAxis)
            {
                // The 65-point label area matches the bar area height and the 10-point spacer
                // matches the month label row, which keeps axis labels level with the bars.
                yAxis.Item().Height(65).Column(ComposeMonthlyYAxisLabels);
                yAxis.Item().Height(10);
            }

            internal void ComposeMonthlyYAxisLabels(ColumnDescriptor yCol)
            {
                // Labels run from the highest value down, one per cell of height 65/steps1 with
                // the text at its top. For example, with steps1 = 5 and stepSize1 = 100 the labels
                // read 500, 400, 300, 200, 100 in 13-point cells, and the baseline gets no label.
                for (int step = steps1; step >= 1; step--)
                {
                    yCol.Item().Height(65f / steps1).AlignTop().Text($"{step * stepSize1}")
                        .FontSize(5.5f).FontColor(colorTextMuted);
                }
            }

            internal void ComposeMonthlyChartLayers(LayersDescriptor layers)
            {
                // The grid goes on a plain background layer, while the bars form the primary layer
                // that sets the size of the stack.
                layers.Layer().Column(ComposeMonthlyGridLayer);
                layers.PrimaryLayer().Column(ComposeMonthlyBarsLayer);
            }

            internal void ComposeMonthlyGridLayer(ColumnDescriptor bg)
            {
                bg.Item().Height(65).Column(ComposeMonthlyGridLines);
            }

            internal void ComposeMonthlyGridLines(ColumnDescriptor bgCol)
            {
                for (int step = steps1; step >= 1; step--)
                {
                    // Each cell draws a 0.5-point line at its top, level with the matching axis
                    // label from the loop above.
                    bgCol.Item().Height(65f / steps1).AlignTop().Container().Height(0.5f).Background(colorLine);
                }
            }

            internal void ComposeMonthlyBarsLayer(ColumnDescriptor fg)
            {
                fg.Item().Height(65).Row(ComposeMonthlyBars);
                fg.Item().Height(10).Row(ComposeMonthlyLabels);
            }

            internal void ComposeMonthlyBars(RowDescriptor barRow)
            {
                foreach (var month in chart1Data)
                {
                    // Each month gets an equal-width slot, and bottom alignment makes the bars
                    // drawn by ComposeMonthlyBar grow upward from the baseline.
                    barRow.RelativeItem().PaddingHorizontal(3).AlignBottom().Row(bars => ComposeMonthlyBar(bars, month));
                }
            }

            internal void ComposeMonthlyLabels(RowDescriptor labelRow)
            {
                foreach (var month in chart1Data)
                {
                    // The labels iterate chart1Data in the same order as the bars, so each name
                    // sits under its own slot.
                    labelRow.RelativeItem().AlignCenter().PaddingTop(3).Text(month.Item1)
                        .FontSize(5.5f).FontColor(colorTextMuted);
                }
            }

            internal void ComposeMonthlyLegend(RowDescriptor r)
            {
                // The income swatch uses the practice PDF color, passing "#3A5A40" to GetSafeColor
                // as the fallback.
                r.AutoItem().Width(8).Height(8).Background(service.GetSafeColor(praxis.PdfColor, "#3A5A40"));
                r.AutoItem().PaddingLeft(4).Text("Einnahmen").FontSize(7).FontColor(colorTextMuted);
                // The expense swatch uses the same red as the expense value on the KPI card.
                r.AutoItem().PaddingLeft(15).Width(8).Height(8).Background("#C62828");
                r.AutoItem().PaddingLeft(4).Text("Ausgaben").FontSize(7).FontColor(colorTextMuted);
            }

            internal void ComposeYearComparisonChart(RowDescriptor mainRow)
            {
                // The year comparison uses the same 30-point axis and layered layout as the
                // monthly chart, but draws it with BuildYAxis and BuildChartLayers.
                mainRow.ConstantItem(30).Column(BuildYAxis);
                mainRow.RelativeItem().Layers(BuildChartLayers);
            }
        }
    }
}
