/*
 * Renders a business analytics report as an A4 PDF and returns the finished file as a byte array.
 * The page has a repeating header with the fiscal and comparison year, then three content
 * sections: a month-by-month result table with a totals row, a cost breakdown beside a KPI panel,
 * and a break-even line. A footer carries the reporting period and page numbering. Every figure is
 * read from the passed BusinessAnalyticsReport and shown as given; only the invoice count total
 * and the yearly change percentage are computed here.
 */
using System;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Elements.Table;
using PraxismanagerV2.Core.Interfaces;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        private byte[] BuildBusinessAnalyticsReportPdf(BusinessAnalyticsReport report)
        {
            // Practice settings and the typography derived from them are resolved once per build.
            // The typography values (BodyFont, TitleSize, FooterSize, SubColor, TitleColor) are
            // then captured by all the layout lambdas below.
            var company = GetPraxisSettings();
            var typo = ResolvePdfTypography(company);

            // Neutral palette shared by every section. The green "#1B5E20" and red "#B71C1C" used
            // for positive and negative amounts are written inline at each use, so a colour change
            // must be made at every literal.
            string colorTextMain = "#111111";
            string colorTextMuted = "#555555";
            string colorBgSoft = "#F7F7F7";
            string colorLine = "#E2E2E2";

            // Document.Create builds the layout and GeneratePdf renders it to bytes in memory, so
            // the method returns the complete PDF with no file or stream involved.
            return QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(15, Unit.Millimetre);
                    // The 8.5 pt body default only applies where a text sets no size. Nearly all
                    // table and KPI texts set their own smaller size.
                    page.DefaultTextStyle(x => x.FontSize(8.5f).FontFamily(typo.BodyFont).FontColor(colorTextMain));

                    // ─── HEADER ───────────────────────────────────────────────────────
                    page.Header().Column(col =>
                    {
                        col.Item().AlignCenter().Text(txt =>
                        {
                            // Title sizes are offsets from the company typography, so changing
                            // TitleSize or FooterSize scales every heading on this page together.
                            txt.Span("BETRIEBSWIRTSCHAFTLICHE AUSWERTUNG (BWA)")
                                .FontSize(typo.TitleSize - 4).SemiBold().FontColor(typo.SubColor);
                        });

                        col.Item().PaddingTop(6).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                // The comparison year is always report.Year - 1, matching the
                                // previous-year column header and the previous-year values in the
                                // table.
                                c.Item().Text($"Geschäftsjahr {report.Year}").Bold().FontSize(typo.TitleSize - 1).FontColor(typo.TitleColor);
                                c.Item().Text($"Vergleichsjahr {report.Year - 1}").FontSize(typo.FooterSize - 0.8f).FontColor(colorTextMuted);
                            });

                            row.RelativeItem().AlignRight().Column(c =>
                            {
                                c.Item().AlignRight().Text(company.Inhaber).Bold().FontSize(typo.TitleSize - 1);
                                // ToString("N0") rounds to a whole number with group separators
                                // from the current culture. Under a German culture, 123456.7
                                // becomes "123.457".
                                c.Item().AlignRight().Text($"Prognose Gesamtjahr in: ~ {report.ForecastYearRevenue.ToString("N0")} €")
                                    .FontSize(typo.FooterSize - 0.6f).Italic().FontColor(colorTextMuted);
                            });
                        });

                        // This empty item only draws its bottom border, which acts as a thin
                        // divider under the header.
                        col.Item().PaddingTop(6).BorderBottom(0.5f).BorderColor(colorLine);
                    });

                    // ─── CONTENT ─────────────────────────────────────────────────────
                    page.Content().PaddingTop(8).Column(col =>
                    {
                        // 1. TABELLE MONATS-BWA + VORJAHRESVGL
                        col.Item().PaddingBottom(4).Text($"1. Monats-Ergebnisrechnung (BWA {report.Year} inkl. Vorjahresvergleich)")
                            .FontSize(10).SemiBold().FontColor(typo.SubColor);

                        // Ten-column monthly table. QuestPDF fills cells left to right and wraps
                        // after the tenth, so the header, each month row and the totals row must
                        // each add exactly ten cells. One extra or missing cell shifts every
                        // following cell into the wrong column.
                        col.Item().Table(t =>
                        {
                            // Relative widths are shares of their sum, 9.1. The month column gets
                            // 1.2 / 9.1, roughly 13 % of the table width.
                            t.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(1.2f); // Monat
                                c.RelativeColumn(0.7f); // Rechn.
                                c.RelativeColumn(0.9f); // Praxis
                                c.RelativeColumn(0.9f); // Sonstiges
                                c.RelativeColumn(1.0f); // Einnahmen
                                c.RelativeColumn(1.0f); // Ausgaben
                                c.RelativeColumn(1.0f); // Ergebnis
                                c.RelativeColumn(0.7f); // Marge
                                c.RelativeColumn(0.9f); // Umsatz VJ
                                c.RelativeColumn(0.8f); // Delta YoY
                            });

                            // KOPF
                            t.Header(th =>
                            {
                                // All ten header cells share the same background, border and
                                // padding. Only the first is left-aligned, matching the
                                // left-aligned month names below. The header order must stay in
                                // step with ColumnsDefinition and with the cell order in the rows.
                                th.Cell().Element(th_cell => {
                                    th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).Text("MONAT").FontSize(7f).SemiBold().FontColor(colorTextMuted);
                                });
                                th.Cell().Element(th_cell => {
                                    th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).AlignRight().Text("RECHN.").FontSize(7f).SemiBold().FontColor(colorTextMuted);
                                });
                                th.Cell().Element(th_cell => {
                                    th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).AlignRight().Text("PRAXIS (€)").FontSize(7f).SemiBold().FontColor(colorTextMuted);
                                });
                                th.Cell().Element(th_cell => {
                                    th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).AlignRight().Text("SONSTIGES").FontSize(7f).SemiBold().FontColor(colorTextMuted);
                                });
                                th.Cell().Element(th_cell => {
                                    th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).AlignRight().Text("EINNAHMEN").FontSize(7f).SemiBold().FontColor(colorTextMuted);
                                });
                                th.Cell().Element(th_cell => {
                                    th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).AlignRight().Text("AUSGABEN").FontSize(7f).SemiBold().FontColor(colorTextMuted);
                                });
                                th.Cell().Element(th_cell => {
                                    th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).AlignRight().Text("ERGEBNIS").FontSize(7f).SemiBold().FontColor(colorTextMuted);
                                });
                                th.Cell().Element(th_cell => {
                                    th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).AlignRight().Text("MARGE").FontSize(7f).SemiBold().FontColor(colorTextMuted);
                                });
                                th.Cell().Element(th_cell => {
                                    // The previous-year label is one year before report.Year.
                                    th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).AlignRight().Text($"VJ ({report.Year - 1})").FontSize(7f).SemiBold().FontColor(colorTextMuted);
                                });
                                th.Cell().Element(th_cell => {
                                    th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).AlignRight().Text("Δ VJ %").FontSize(7f).SemiBold().FontColor(colorTextMuted);
                                });
                            });

                            // ZEILEN
                            foreach (var row in report.MonthlyRows)
                            {
                                // Shared styling for a body cell: a bottom hairline, padding, 7.3
                                // pt text, optional right alignment and semibold. A null colour
                                // falls back to colorTextMain.
                                IContainer CellBase(ITableCellContainer cell, string text, bool right = false, bool bold = false, string? color = null)
                                {
                                    var container = cell.BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).PaddingHorizontal(3);
                                    var span = right ? container.AlignRight().Text(text) : container.Text(text);
                                    span.FontSize(7.3f).FontColor(color ?? colorTextMain);
                                    if (bold) span.SemiBold();
                                    return container;
                                }

                                // Only the month name is left-aligned. Every numeric cell passes
                                // right = true so that digits line up.
                                CellBase(t.Cell(), row.MonthName, false, true);
                                CellBase(t.Cell(), row.InvoiceCount.ToString(), true);
                                CellBase(t.Cell(), FormatEuro(row.RevenueInvoices), true);
                                CellBase(t.Cell(), FormatEuro(row.RevenueCommissions), true);
                                // Revenue is always green and expenses always red. Profit is
                                // coloured by sign, and a profit of exactly 0 counts as
                                // non-negative, so it is green.
                                CellBase(t.Cell(), FormatEuro(row.TotalRevenue), true, true, "#1B5E20");
                                CellBase(t.Cell(), PdfFormatNegativeCurrency(row.TotalExpenses), true, false, "#B71C1C");
                                CellBase(t.Cell(), FormatEuro(row.Profit), true, true, row.Profit >= 0 ? "#1B5E20" : "#B71C1C");
                                CellBase(t.Cell(), FormatPercent(row.MarginPercent), true);
                                CellBase(t.Cell(), FormatEuro(row.PrevYearRevenue), true, false, colorTextMuted);
                                // The colour comes from the IsYoYPositive flag, not from parsing
                                // YoYDeltaText. The two must agree in the report data.
                                CellBase(t.Cell(), NonBreakingText(row.YoYDeltaText), true, false, row.IsYoYPositive ? "#1B5E20" : "#B71C1C");
                            }

                            // SUMMENZEILE
                            void SumCell(ITableCellContainer cell, string text, bool right = true, string? color = null)
                            {
                                // The totals row is set apart by the soft background and a 1 pt
                                // top border in the main text colour. Its text is bold at 7.6 pt,
                                // slightly larger than the 7.3 pt rows.
                                var container = cell.Background(colorBgSoft).BorderTop(1).BorderColor(colorTextMain).PaddingVertical(4).PaddingHorizontal(3);
                                (right ? container.AlignRight().Text(text) : container.Text(text))
                                    .FontSize(7.6f).Bold().FontColor(color ?? colorTextMain);
                            }

                            SumCell(t.Cell(), $"GESAMT {report.Year}", right: false);
                            // The invoice count total is summed here from the monthly rows. The
                            // money totals come from report fields and are not recomputed, so they
                            // only match the rows if the report builder made them consistent.
                            SumCell(t.Cell(), report.MonthlyRows.Sum(r => r.InvoiceCount).ToString());
                            SumCell(t.Cell(), FormatEuro(report.TotalInvoicesRevenue));
                            SumCell(t.Cell(), FormatEuro(report.TotalCommissionsRevenue));
                            SumCell(t.Cell(), FormatEuro(report.TotalRevenue), true, "#1B5E20");
                            SumCell(t.Cell(), PdfFormatNegativeCurrency(report.TotalExpenses), true, "#B71C1C");
                            SumCell(t.Cell(), FormatEuro(report.TotalProfit), true, report.TotalProfit >= 0 ? "#1B5E20" : "#B71C1C");
                            SumCell(t.Cell(), FormatPercent(report.ProfitMarginPercent));
                            SumCell(t.Cell(), FormatEuro(report.PrevYearRevenue));
                            // The yearly change is only computed when PrevYearRevenue is positive,
                            // which avoids dividing by zero. Otherwise a dash is shown. Example:
                            // 110000 against 100000 gives (10000 / 100000) * 100 = 10.0 after
                            // rounding to one decimal.
                            SumCell(t.Cell(), report.PrevYearRevenue > 0
                                ? FormatPercent(Math.Round((report.TotalRevenue - report.PrevYearRevenue) / report.PrevYearRevenue * 100, 1))
                                : "—");
                        });

                        // 2. KOSTENSTRUKTUR (links) + 3. KPI (rechts)
                        col.Item().PaddingTop(12).Row(r =>
                        {
                            // ShowEntire keeps the cost section together on one page instead of
                            // splitting it across a page break.
                            r.RelativeItem(1f).PaddingRight(8).ShowEntire().Column(sec2 =>
                            {
                                sec2.Item().PaddingBottom(4).Text("2. Kostenstruktur & Kostenquoten (EÜR)").FontSize(9.5f).SemiBold().FontColor(typo.SubColor);
                                // With no expense categories, a notice replaces the table, so no
                                // empty header is printed.
                                if (report.ExpenseCategories.Count == 0)
                                    sec2.Item().Text("Keine Betriebsausgaben im gewählten Zeitraum.").FontSize(8).FontColor(colorTextMuted);
                                else
                                    sec2.Item().Table(t =>
                                    {
                                        // Five relative widths summing to 6.0. The description
                                        // column takes 2.3 / 6.0, about 38 %. As in the monthly
                                        // table, each category must add exactly five cells.
                                        t.ColumnsDefinition(c =>
                                        {
                                            c.RelativeColumn(0.7f); // Konto
                                            c.RelativeColumn(2.3f); // Bezeichnung
                                            c.RelativeColumn(1.2f); // Betrag
                                            c.RelativeColumn(0.9f); // Ausgabenanteil
                                            c.RelativeColumn(0.9f); // Umsatzquote
                                        });

                                        t.Header(th =>
                                        {
                                            th.Cell().Element(th_cell => th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).Text("SKR 03").FontSize(7f).SemiBold().FontColor(colorTextMuted));
                                            th.Cell().Element(th_cell => th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).Text("KOSTENART / KATEGORIE").FontSize(7f).SemiBold().FontColor(colorTextMuted));
                                            th.Cell().Element(th_cell => th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).AlignRight().Text("BETRAG").FontSize(7f).SemiBold().FontColor(colorTextMuted));
                                            th.Cell().Element(th_cell => th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).AlignRight().Text("ANTEIL %").FontSize(7f).SemiBold().FontColor(colorTextMuted));
                                            th.Cell().Element(th_cell => th_cell.Background(colorBgSoft).BorderBottom(1).BorderColor(colorLine).PaddingVertical(4).PaddingHorizontal(3).AlignRight().Text("BETRAGSQUOTE").FontSize(7f).SemiBold().FontColor(colorTextMuted));
                                        });

                                        // Both percentage columns print the values precomputed in
                                        // each category. Nothing is derived from Amount here.
                                        foreach (var cat in report.ExpenseCategories)
                                        {
                                            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).Text(cat.Skr03Account).FontSize(7).FontColor(colorTextMuted);
                                            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).Text(cat.CategoryName).FontSize(7.2f);
                                            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatEuro(cat.Amount)).FontSize(7.2f).SemiBold();
                                            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatPercent(cat.ShareOfExpensesPercent)).FontSize(7f).FontColor(colorTextMuted);
                                            // The revenue-share figure is always drawn in red,
                                            // whatever its value.
                                            t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight().Text(FormatPercent(cat.ShareOfRevenuePercent)).FontSize(7f).FontColor("#B71C1C");
                                        }
                                    });
                            });

                            // The KPI column stacks four small boxes. Each box has a muted label,
                            // a main value at 8.5 pt and a smaller secondary line below it.
                            r.RelativeItem(1f).PaddingLeft(8).Column(sec3 =>
                            {
                                sec3.Item().PaddingBottom(4).Text("3. Finanz-KPIs & Steuerrückstellungen").FontSize(10).SemiBold().FontColor(typo.SubColor);

                                sec3.Item().Column(box =>
                                {
                                    box.Item().Text($"JAHRES-PROGNOSE {report.Year}").FontSize(7).FontColor(colorTextMuted).SemiBold();
                                    box.Item().PaddingTop(1).Text(FormatEuro(report.ForecastYearRevenue) + " Umsatz").FontSize(8.5f).SemiBold().FontColor(colorTextMain);
                                    box.Item().PaddingTop(1).Text("Ergebnis:\u00A0" + FormatEuro(report.ForecastYearProfit)).FontSize(7.5f).SemiBold().FontColor(report.ForecastYearProfit >= 0 ? "#1B5E20" : "#B71C1C");
                                });

                                sec3.Item().PaddingTop(6).Column(box =>
                                {
                                    box.Item().Text("STUNDENSATZ & Ø RECHNUNG").FontSize(7).FontColor(colorTextMuted).SemiBold();
                                    // N2 formats the hourly rate with two decimals, and
                                    // non-breaking spaces keep the number, currency sign and unit
                                    // together.
                                    box.Item().PaddingTop(1).Text($"{report.EffectiveHourlyRate:N2}\u00A0€\u00A0/\u00A0Std.").FontSize(8.5f).SemiBold().FontColor(colorTextMain);
                                    box.Item().PaddingTop(1).Text("Ø\u00A0Rechnung:\u00A0" + FormatEuro(report.AverageInvoiceAmount)).FontSize(7.5f).FontColor(colorTextMuted);
                                });

                                sec3.Item().PaddingTop(6).Column(box =>
                                {
                                    box.Item().Text("OFFENE FORDERUNGEN").FontSize(7).FontColor(colorTextMuted).SemiBold();
                                    box.Item().PaddingTop(1).Text(FormatEuro(report.TotalOpenReceivables)).FontSize(8.5f).SemiBold().FontColor(colorTextMain);
                                    // Overdue receivables switch to red only when they exceed 0.
                                    // Otherwise they stay in the muted colour.
                                    box.Item().PaddingTop(1).Text("Überfällig:\u00A0" + FormatEuro(report.OverdueReceivables)).FontSize(7.5f).FontColor(report.OverdueReceivables > 0 ? "#B71C1C" : colorTextMuted);
                                });

                                sec3.Item().PaddingTop(6).Column(box =>
                                {
                                    box.Item().Text("ZAHLUNGSEINGANG").FontSize(7).FontColor(colorTextMuted).SemiBold();
                                    // Average payment days are shown with one decimal via N1.
                                    box.Item().PaddingTop(1).Text($"Ø\u00A0{report.AveragePaymentDays:N1}\u00A0Tage").FontSize(8.5f).SemiBold().FontColor(colorTextMain);
                                    box.Item().PaddingTop(1).Text("Ø\u00A0Zahlungsdauer").FontSize(7.5f).FontColor(colorTextMuted);
                                });
                            });
                        });

                        // Break-Even
                        col.Item().PaddingTop(8).Text(txt =>
                        {
                            // The label and the report-supplied summary are separate spans in one
                            // text block, so they flow as a single paragraph with different
                            // colours.
                            txt.Span("Break-Even: ").FontSize(7.8f).SemiBold().FontColor(colorTextMain);
                            txt.Span(NonBreakingText(report.BreakEvenSummaryText)).FontSize(7.8f).FontColor(colorTextMuted);
                        });
                    });

                    // ─── FOOTER ────────────────────────────────────────────────────────
                    page.Footer().Column(foot =>
                    {
                        // As in the header, this empty item only draws a top border, separating
                        // the footer from the content.
                        foot.Item().BorderTop(0.5f).BorderColor(colorLine).PaddingTop(6);
                        // The relative item takes the remaining width and the AutoItem is sized to
                        // its content, which keeps the page counter flush right.
                        foot.Item().Row(fr =>
                        {
                            fr.RelativeItem().Text(t =>
                            {
                                // The period always starts on 1 January of report.Year and ends on
                                // the GeneratedAt date, both formatted as day.month.year.
                                t.Span($"Berichtszeitraum: 01.01.{report.Year} – {report.GeneratedAt:dd.MM.yyyy}");
                                t.Span(" · SolreTo Analytik").FontColor("#BBBBBB");
                            });
                            fr.AutoItem().Text(t =>
                            {
                                t.Span("Seite ").FontColor(colorTextMuted);
                                // CurrentPageNumber and TotalPages are placeholders that QuestPDF
                                // fills per page during rendering, so the footer stays correct
                                // when the table spills onto more pages.
                                t.CurrentPageNumber().FontColor(typo.TitleColor).SemiBold();
                                t.Span(" / ").FontColor(colorTextMuted);
                                t.TotalPages().FontColor(colorTextMuted);
                            });
                        });
                    });
                });
            }).GeneratePdf();
        }
    }
}
