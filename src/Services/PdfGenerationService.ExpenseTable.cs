/*
 * Builds pieces of a QuestPDF report: a five-column expense table of cashbook entries, and pairs
 * of vertical bars for two charts. The table method takes its column layout and colors from the
 * caller. It writes one header row, then five cells per entry in header order. Each bar method
 * adds two bottom-aligned bars, split by a 1-point gap, to a row. Both bars are scaled against a
 * maximum the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// Every entry adds exactly five cells, so columnsDefinition must define five columns to
        /// keep each entry on its own row. periodExpenses must not be null; an empty list yields
        /// only the header.
        /// </summary>
        private static void ComposeExpenseTable(TableDescriptor table, Action<TableColumnsDefinitionDescriptor> columnsDefinition, List<CashbookEntryEntity> periodExpenses, string colorLine, string colorTextMuted, string colorTextMain)
        {
            table.ColumnsDefinition(columnsDefinition);

            table.Header(h =>
            {
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).Text("DATUM").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).Text("KATEGORIE").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).Text("BELEG / TEXT").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).Text("ZAHLART").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).AlignRight().Text("BETRAG").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
            });

            foreach (var e in periodExpenses)
            {
                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).Text($"{e.Datum:dd.MM.yy}").FontSize(7.5f).FontColor(colorTextMuted);
                // Entries with a blank or whitespace category fall back to a fixed label.
                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).Text(string.IsNullOrWhiteSpace(e.Kategorie) ? "Sonstige Ausgaben" : e.Kategorie).SemiBold().FontSize(7.5f).FontColor(colorTextMain);

                string publicBookingText = e.Beschreibung ?? "";
                // A missing description becomes empty, so receipt number R-17 with description
                // Miete gives "[R-17] Miete", and with no description gives "[R-17] ".
                if (!string.IsNullOrWhiteSpace(e.BelegNummer)) publicBookingText = "[" + e.BelegNummer + "] " + publicBookingText;

                if (string.Equals(e.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.TaxTreatment, "ReverseChargeOther", StringComparison.OrdinalIgnoreCase))
                {
                    string rcLabel = string.Equals(e.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase) ? "§ 13b EU" : "§ 13b Drittland";
                    // The format always shows a sign, so 19 becomes +19.00 and zero becomes +0.00,
                    // using the culture's decimal separator. Trim removes the leading space when
                    // the text before it was empty.
                    publicBookingText = $"{publicBookingText} [{rcLabel}: {e.ReverseChargeTaxAmount:+0.00;-0.00} € USt]".Trim();
                }

                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).Text(publicBookingText).FontSize(7.5f).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).Text(e.Zahlart).FontSize(7.5f).FontColor(colorTextMuted);
                // The sign is inverted for display. An outgoing amount of 12.5 shows as "-12.50
                // €", a negative amount shows with "+", and zero shows as "-0.00 €".
                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{(e.BetragAusgang < 0 ? '+' : '-')}{Math.Abs(e.BetragAusgang):N2} €").FontColor(Colors.Red.Medium).FontSize(7.5f);
            }
        }

        private void ComposeYearComparisonBars(RowDescriptor r, PracticeSettingsModel praxis, (string, decimal, decimal) d, decimal roundedMax2)
        {
            // Heights scale to at most 65 points, so 300 against a maximum of 600 gives 32.5. A
            // zero maximum throws DivideByZeroException.
            float hAkt = (float)(d.Item2 / roundedMax2 * 65m);
            float hVor = (float)(d.Item3 / roundedMax2 * 65m);
            // Small positive values are raised to 2 points so they stay visible; for example, 10
            // of 1000 gives 0.65, which becomes 2. Zero or negative heights draw no bar.
            if (hAkt > 0f && hAkt < 2f) hAkt = 2f;
            if (hVor > 0f && hVor < 2f) hVor = 2f;

            r.RelativeItem(1f).AlignBottom().Column(c =>
            {
                if (hAkt > 0f) c.Item().Height(hAkt).Background(GetSafeColor(praxis.PdfColor, "#3A5A40"));
            });
            r.ConstantItem(1f);
            r.RelativeItem(1f).AlignBottom().Column(c =>
            {
                if (hVor > 0f) c.Item().Height(hVor).Background(Colors.Grey.Lighten2);
            });
        }

        /// <summary>
        /// Scales exactly like the year comparison bars. The first value is drawn in the practice
        /// color and the second in red.
        /// </summary>
        private void ComposeIncomeExpenseBars(RowDescriptor r, PracticeSettingsModel praxis, (string, decimal, decimal) d, decimal roundedMax1)
        {
            float hEin = (float)(d.Item2 / roundedMax1 * 65m);
            float hAus = (float)(d.Item3 / roundedMax1 * 65m);
            if (hEin > 0f && hEin < 2f) hEin = 2f;
            if (hAus > 0f && hAus < 2f) hAus = 2f;

            r.RelativeItem(1f).AlignBottom().Column(c =>
            {
                if (hEin > 0f) c.Item().Height(hEin).Background(GetSafeColor(praxis.PdfColor, "#3A5A40"));
            });
            r.ConstantItem(1f);
            r.RelativeItem(1f).AlignBottom().Column(c =>
            {
                if (hAus > 0f) c.Item().Height(hAus).Background("#C62828");
            });
        }
    }
}
