/*
 * Supplies the business analysis report with small text formatters and the layout pieces its
 * composer calls: a table of the highest-revenue services, a table of expense categories by SKR03
 * account, four labelled summary figures and a break-even note. The static helpers take the
 * report, typography and colors as arguments, while the nested composer methods read the same
 * values from the composer's fields and forward them. Table cells are added in column order, so
 * each loop must add exactly as many cells per item as the table defines columns.
 */
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services;

// The parts of the business analysis layout that BusinessAnalyticsPdfComposer names.
public partial class PdfGenerationService
{
    /// <summary>
    /// Only the given text goes through ApplyNbsps; the fixed prefix is concatenated afterwards and
    /// keeps its ordinary space.
    /// </summary>
    private static string FormatYearOverYearText(string text) => "ggü. Vorjahr: " + ApplyNbsps(text);

    private static string FormatExpenseAmount(decimal v) => PdfFormatNegativeCurrency(v);

    private static void ComposeTopItemsTable(TableDescriptor t, PdfTypography typo, BusinessAnalyticsReport report, string colorLine, string colorTextMuted)
    {
        // Three fixed widths (22, 34 and 26 points) hold rank, quantity and ABC class. The five
        // relative columns split the rest in the ratio 1.8 : 4.6 : 1.5 : 1.6 : 1.5, so the service
        // name gets 4.6 of 11 parts, about 42 percent.
        t.ColumnsDefinition(c => { c.ConstantColumn(22); c.RelativeColumn(1.8f); c.RelativeColumn(4.6f); c.ConstantColumn(34); c.RelativeColumn(1.5f); c.RelativeColumn(1.6f); c.RelativeColumn(1.5f); c.ConstantColumn(26); });
        t.Header(th =>
        {
            // Eight labels for eight columns; adding or removing one without changing
            // ColumnsDefinition shifts every following cell into the wrong column.
            foreach (var label in new[] { "#", "ZIFFER", "LEISTUNG / BEHANDLUNG", "MENGE", "Ø PREIS", "UMSATZ", "ANTEIL", "ABC" })
                th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).Text(label).SemiBold().FontSize(6.8f).FontColor(colorTextMuted);
        });
        // At most twelve services are printed, in the order TopServices already has; an empty list
        // leaves only the header row.
        foreach (var p in report.TopServices.Take(12))
        {
            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).Text($"{p.Rank}.").FontSize(7.2f).FontColor(colorTextMuted);
            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).Text(p.Ziffer).SemiBold().FontSize(7.2f);
            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).Text(p.ServiceName).FontSize(7.2f);
            // One decimal in the current culture plus an x, so a quantity of 4 prints as 4,0x
            // under a German culture.
            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text($"{p.TotalQuantity:N1}x").FontSize(7.2f);
            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatCurrency(p.AveragePrice)).FontSize(7.2f);
            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatCurrency(p.TotalRevenue)).SemiBold().FontSize(7.2f);
            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatPercent(p.ShareOfRevenuePercent)).FontSize(7).FontColor(colorTextMuted);
            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignCenter().Text(p.AbcClass).Bold().FontSize(7.2f);
        }
    }

    private sealed partial class BusinessAnalyticsPdfComposer
    {
        private void ComposeMainSection(ColumnDescriptor col) => ComposeRevenueBreakdown(col, typo, report, colorLine, colorTextMuted);

        private void ComposeTopServices(ColumnDescriptor col) => ComposeTopItemsSection(col, typo, report, colorLine, colorTextMuted);

        // Expense categories by SKR03 account.
        private void ComposeDetailRow(RowDescriptor row)
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().PaddingBottom(4).Text("4. Kostenstruktur nach SKR03").FontSize(9.5f).SemiBold().FontColor(typo.SubColor);
                col.Item().Table(t =>
                {
                    // Account numbers sit in a fixed 40 point column; name, amount and the two
                    // percentages share the remaining width 3 : 1.6 : 1.2 : 1.2.
                    t.ColumnsDefinition(c => { c.ConstantColumn(40); c.RelativeColumn(3); c.RelativeColumn(1.6f); c.RelativeColumn(1.2f); c.RelativeColumn(1.2f); });
                    t.Header(th => ComposeSkrCategoryHeader(th, colorLine, colorTextMuted));
                    // Unlike the top services table there is no row limit; with no categories only
                    // the header appears.
                    foreach (var cat in report.ExpenseCategories)
                    {
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).Text(cat.Skr03Account).FontSize(7.2f).FontColor(colorTextMuted);
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).Text(cat.CategoryName).FontSize(7.2f);
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatEuro(cat.Amount)).FontSize(7.2f).SemiBold();
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatPercent(cat.ShareOfExpensesPercent)).FontSize(7f).FontColor(colorTextMuted);
                        // The last column relates the category to revenue instead of to total
                        // expenses and is printed in red, while the expense share before it is
                        // muted.
                        t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatPercent(cat.ShareOfRevenuePercent)).FontSize(7f).FontColor("#B71C1C");
                    }
                });
            });
        }

        /// <summary>
        /// Each summary method passes a fixed label and a report total formatted by FormatEuro to
        /// ComposeSummaryFigure.
        /// </summary>
        private void ComposeSummaryFirst(ColumnDescriptor c) => ComposeSummaryFigure(c, "RECHNUNGEN", FormatEuro(report.TotalInvoicesRevenue));
        private void ComposeSummarySecond(ColumnDescriptor c) => ComposeSummaryFigure(c, "PROVISIONEN", FormatEuro(report.TotalCommissionsRevenue));
        private void ComposeSummaryThird(ColumnDescriptor c) => ComposeSummaryFigure(c, "VORJAHR", FormatEuro(report.PrevYearRevenue));
        private void ComposeSummaryFourth(ColumnDescriptor c) => ComposeSummaryFigure(c, "PROGNOSE JAHR", FormatEuro(report.ForecastYearRevenue));

        /// <summary>
        /// Stacks two items: a 7 point muted label above a 9 point value in the main text color.
        /// </summary>
        private void ComposeSummaryFigure(ColumnDescriptor c, string label, string value)
        {
            c.Item().Text(label).FontSize(7f).FontColor(colorTextMuted).SemiBold();
            c.Item().Text(value).FontSize(9f).SemiBold().FontColor(colorTextMain);
        }

        /// <summary>
        /// The break-even text goes through NonBreakingText before it becomes one muted 7.8 point
        /// span.
        /// </summary>
        private void ComposeSummaryNote(TextDescriptor t) => t.Span(NonBreakingText(report.BreakEvenSummaryText)).FontSize(7.8f).FontColor(colorTextMuted);
    }
}
