/*
 * Lays out sections of a business analytics report PDF with QuestPDF. Each static helper takes a
 * column or table descriptor from its caller and appends content to it. Colors and typography are
 * passed in by the caller. The helpers provide a five-column header row for an SKR03 category
 * table, two revenue tables (sections 3 and 4), and the heading for section 5, whose table is
 * built by ComposeTopItemsTable. Amounts and shares come precomputed from BusinessAnalyticsReport
 * and are only formatted here through FormatCurrency and FormatPercent.
 */
using QuestPDF.Fluent;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services;

public partial class PdfGenerationService : IPdfGenerationService
{
    #region business analytics report

    /// <summary>
    /// Adds five header cells in a fixed order. QuestPDF places cells left to right, so the table
    /// that uses this header must define exactly five columns. With fewer columns, the surplus
    /// cells wrap into a second header row.
    /// </summary>
    private static void ComposeSkrCategoryHeader(TableCellDescriptor th, string colorLine, string colorTextMuted)
    {
        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).Text("SKR03").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).Text("KATEGORIE").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text("BETRAG").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text("ANTEIL").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
        th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text("QUOTE").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
    }

    /// <summary>
    /// Adds section 3 (revenue by business line) and section 4 (revenue by payer) to col, in that
    /// order. Each section is wrapped in ShowEntire, so QuestPDF moves the whole block to the next
    /// page instead of splitting it.
    /// </summary>
    private static void ComposeRevenueBreakdown(ColumnDescriptor col, PdfTypography typo, BusinessAnalyticsReport report, string colorLine, string colorTextMuted)
    {
        col.Item().PaddingBottom(8).ShowEntire().Column(spCol =>
        {
            spCol.Item().PaddingBottom(4).Text("3. Umsatz nach Geschäftssparte")
                .FontSize(9.5f).SemiBold().FontColor(typo.SubColor);
            spCol.Item().Table(t =>
            {
                t.ColumnsDefinition(c =>
                {
                    // Relative widths add up to 3 + 1.2 + 2.2 + 1.8 = 8.2, so the name column gets
                    // 3/8.2, about 37% of the table width. The same split is used in section 4, so
                    // the two tables line up.
                    c.RelativeColumn(3);
                    c.RelativeColumn(1.2f);
                    c.RelativeColumn(2.2f);
                    c.RelativeColumn(1.8f);
                });
                t.Header(th =>
                {
                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).Text("SPARTE").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text("ANZ.").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text("UMSATZ").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text("ANTEIL").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
                });
                // Each stream adds exactly four cells, which make one row matching the four
                // columns. An empty RevenueStreams list leaves only the header, with no
                // placeholder text, unlike section 4.
                foreach (var row in report.RevenueStreams)
                {
                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).Text(row.StreamName).FontSize(7.2f);
                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(row.Count.ToString()).FontSize(7.2f);
                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatCurrency(row.Revenue)).FontSize(7.2f).SemiBold();
                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatPercent(row.SharePercent))
                        .FontSize(7f).FontColor(colorTextMuted);
                }
            });
        });

        col.Item().ShowEntire().Column(insCol =>
        {
            insCol.Item().PaddingBottom(4).Text("4. Umsatz nach Kostenträger & Patientensegment")
                .FontSize(9.5f).SemiBold().FontColor(typo.SubColor);
            // With no payer rows, a message is shown instead of the table. The return leaves only
            // this lambda, so the section heading is already drawn and the method itself carries
            // on normally.
            if (report.InsuranceBreakdown.Count == 0)
            {
                insCol.Item().Text("Keine abgerechneten Belege im gewählten Zeitraum.")
                    .FontSize(8).FontColor(colorTextMuted);
                return;
            }
            insCol.Item().Table(t =>
            {
                t.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(3);
                    c.RelativeColumn(1.2f);
                    c.RelativeColumn(2.2f);
                    c.RelativeColumn(1.8f);
                });
                t.Header(th =>
                {
                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).Text("KOSTENTRÄGER").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text("RECHN.").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
                    // The no-break space keeps the average symbol and its label together so they
                    // don't wrap apart in the narrow column.
                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text("Ø\u00A0RECHN.").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
                    th.Cell().BorderBottom(1).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text("UMSATZ").FontSize(6.8f).SemiBold().FontColor(colorTextMuted);
                });
                foreach (var row in report.InsuranceBreakdown)
                {
                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).Text(row.InsuranceName).FontSize(7.2f);
                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(row.InvoiceCount.ToString()).FontSize(7.2f);
                    // The per-invoice average is read from the row and not recomputed from
                    // TotalRevenue and InvoiceCount here.
                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatCurrency(row.AveragePerInvoice)).FontSize(7.2f);
                    t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatCurrency(row.TotalRevenue)).FontSize(7.2f).SemiBold();
                }
            });
        });
    }

    /// <summary>
    /// Writes the section 5 heading and then hands the table body to ComposeTopItemsTable. There is
    /// no ShowEntire here, so the heading and table may be split across pages.
    /// </summary>
    private static void ComposeTopItemsSection(ColumnDescriptor topCol, PdfTypography typo, BusinessAnalyticsReport report, string colorLine, string colorTextMuted)
    {
        topCol.Item().PaddingBottom(4).Text("5. Top-Leistungen & GebüH-Ziffern (ABC-Pareto-Analyse)")
            .FontSize(9.5f).SemiBold().FontColor(typo.SubColor);
        topCol.Item().Table(t => ComposeTopItemsTable(t, typo, report, colorLine, colorTextMuted));
    }

    #endregion
}
