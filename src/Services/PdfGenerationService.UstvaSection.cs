/*
 * Lays out the sales-tax parts of a statistics PDF with QuestPDF: a three-column tax table header,
 * a reverse-charge block with a heading, a table of ELSTER figures and a note, and a five-column
 * journal of invoice payment flows. The methods are handed to QuestPDF descriptors as callbacks,
 * such as Table(ComposeReverseChargeTable) and Header(ComposeInvoiceTableHeader). They read values
 * held by the builder (colors, typography, precomputed reverse-charge sums, period flows and
 * patient names) and do not change them here. Cells are placed in the order they are added, so
 * every row must add exactly as many cells as its table has columns.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        private sealed partial class StatisticsReportBuilder
        {
            /// <summary>
            /// Adds three header cells, so the table that uses it needs three columns for them to
            /// form a single header row.
            /// </summary>
            internal void ComposeUstvaHeader(TableCellDescriptor h)
            {
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4)
                    .Text("KATEGORIE").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4)
                    .Text("STEUER").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).AlignRight()
                    .Text("BETRAG").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
            }

            /// <summary>
            /// Adds the heading, the figures table and the explanatory note in that order, stacked
            /// top to bottom in the given column.
            /// </summary>
            internal void ComposeReverseChargeSection(ColumnDescriptor rcCol)
            {
                rcCol.Item().PaddingBottom(4)
                    .Text("§ 13b UStG (Reverse Charge) & ELSTER-Kennzahlen (UStVA / Anlage EÜR)")
                    .FontSize(8.5f).FontFamily(typo.SubFont).FontColor(typo.SubColor).SemiBold();

                rcCol.Item().Table(ComposeReverseChargeTable);

                rcCol.Item().PaddingTop(4)
                    .Text("Hinweis (§ 11 EStG): Bei Reverse-Charge fließt beim Lieferantenbeleg nur der Nettobetrag in die Sachkosten ein. Die §-13b-USt wird erst bei tatsächlicher Zahlung ans Finanzamt über die Kategorie „An das Finanzamt gezahlte Umsatzsteuer (§ 13b / USt)“ in KZ 186 gewinnmindernd erfasst (ggf. 10-Tage-Regel nach § 11 Abs. 2 S. 2 EStG zum Jahreswechsel beachten).")
                    .FontSize(6.3f).FontColor(colorTextMuted);
            }

            internal void ComposeReverseChargeTable(TableDescriptor rcTable)
            {
                // Uses a fixed 62-point column for the code label, a flexible column for the
                // description and a fixed 80-point column for the amount, so each RcRow call fills
                // exactly one row.
                rcTable.ColumnsDefinition(c =>
                {
                    c.ConstantColumn(62);
                    c.RelativeColumn();
                    c.ConstantColumn(80);
                });

                // Adds three cells, which form one full row of the three-column table; with
                // highlight set, all three turn semi-bold, the code takes the sub color and the
                // amount turns red.
                void RcRow(string kz, string label, string val, bool highlight = false)
                {
                    var kzText = rcTable.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2)
                        .Text(kz).FontSize(7f).FontColor(highlight ? typo.SubColor : colorTextMuted);
                    if (highlight)
                        kzText.SemiBold();

                    var labelText = rcTable.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2)
                        .Text(label).FontSize(7f).FontColor(colorTextMain);
                    if (highlight)
                        labelText.SemiBold();

                    var valueText = rcTable.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(2).AlignRight()
                        .Text(val).FontSize(7f).FontColor(highlight ? "#C62828" : colorTextMain);
                    if (highlight)
                        valueText.SemiBold();
                }

                // The EU pair appears only when the base or the tax is nonzero; with both at 0 the
                // two rows are left out. The label shows the exact base with two decimals, while
                // the amount column shows rcKz46 with no decimals.
                if (rcEuNet != 0m || rcEuTax != 0m)
                {
                    RcRow("UStVA KZ 46", $"§ 13b Abs. 1 UStG EU-Leistungen Bemessungsgrundlage (exakt {rcEuNet:N2} €, volle €)", $"{rcKz46:N0} €");
                    RcRow("UStVA KZ 47", "§ 13b Abs. 1 UStG selbst berechnete Umsatzsteuer (EU)", $"{rcEuTax:N2} €");
                }

                // Same rule for the third-country pair: it is skipped when both rcOtherNet and
                // rcOtherTax are zero.
                if (rcOtherNet != 0m || rcOtherTax != 0m)
                {
                    RcRow("UStVA KZ 84", $"§ 13b Abs. 2 UStG Drittland/Sonstige Bemessungsgrundlage (exakt {rcOtherNet:N2} €, volle €)", $"{rcKz84:N0} €");
                    RcRow("UStVA KZ 85", "§ 13b Abs. 2 UStG selbst berechnete Umsatzsteuer (Drittland)", $"{rcOtherTax:N2} €");
                }

                // These three rows are always shown, even when their amounts are zero.
                RcRow("UStVA KZ 67", "Abziehbare Vorsteuer aus § 13b UStG (0,00 € bei § 19 / § 4 Nr. 14 UStG)", $"{rcKz67:N2} €");
                // Highlighted only for a positive payable amount; a value of zero or a negative
                // value is shown in the plain style.
                RcRow("Zahllast", "Nachrichtlich: Aus § 13b UStG ans Finanzamt abzuführende USt (KZ 47 + KZ 85 − KZ 67)", $"{rcNetPayable:N2} €", rcNetPayable > 0m);
                RcRow("EÜR KZ 186", "Im Zeitraum an das Finanzamt gezahlte / verrechnete Umsatzsteuer (§ 11 EStG Abfluss)", $"{paidVatKz186:N2} €");
            }

            /// <summary>
            /// Adds one row of five cells per entry in periodFlows, with the header repeated on
            /// each page by QuestPDF. Only the invoice, the flow day and the net receipt are taken
            /// from each five-part tuple.
            /// </summary>
            internal void ComposeInvoiceTable(TableDescriptor table)
            {
                table.ColumnsDefinition(DefineFiveColumnJournalLayout);
                table.Header(ComposeInvoiceTableHeader);

                foreach (var (inv, flowDay, netReceipt, _, _) in periodFlows)
                {
                    // Uses the known patient name when the id is in patientNames, and otherwise
                    // the invoice's own fallback display name.
                    string patientName = patientNames.ContainsKey(inv.PatientId)
                        ? patientNames[inv.PatientId]
                        : inv.GetFallbackPatientDisplayName();

                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3)
                        .Text($"{flowDay:dd.MM.yy}").FontSize(7.5f).FontColor(colorTextMuted);
                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3)
                        .Text(inv.RechnungsNummer).SemiBold().FontSize(7.5f).FontColor(colorTextMain);
                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3)
                        .Text(patientName).FontSize(7.5f).FontColor(colorTextMain);

                    // The canceled flag is checked first, so a canceled invoice whose Zahlart is
                    // "Storno" still shows STORNIERT with a grey amount instead of STORNOBELEG in
                    // red.
                    if (inv.IsCanceled)
                    {
                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3)
                            .Text("STORNIERT").FontColor(Colors.Red.Medium).FontSize(7f).SemiBold();
                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).AlignRight()
                            .Text($"{netReceipt:N2} €").FontColor(Colors.Grey.Medium).FontSize(7.5f);
                    }
                    else if (inv.Zahlart == "Storno")
                    {
                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3)
                            .Text("STORNOBELEG").FontColor(Colors.Red.Medium).FontSize(7f).SemiBold();
                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).AlignRight()
                            .Text($"{netReceipt:N2} €").FontColor(Colors.Red.Medium).FontSize(7.5f);
                    }
                    else
                    {
                        // A flow counts as a partial payment when there is no payment date or the
                        // flow day differs from it. For example, a flow on the 3rd against a
                        // payment date of the 15th shows "Teilzahlung", while a flow on the 15th
                        // shows Zahlart.
                        bool isPartialPayment = !inv.ZahlungsDatum.HasValue || flowDay != inv.ZahlungsDatum.Value;

                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3)
                            .Text(isPartialPayment ? "Teilzahlung" : inv.Zahlart).FontSize(7.5f).FontColor(colorTextMuted);
                        table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).AlignRight()
                            .Text($"{netReceipt:N2} €").FontSize(7.5f).FontColor(colorTextMain);
                    }
                }
            }

            /// <summary>
            /// Adds five header cells in the same order as the body cells, with BETRAG
            /// right-aligned to sit over the right-aligned amounts.
            /// </summary>
            internal void ComposeInvoiceTableHeader(TableCellDescriptor h)
            {
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4)
                    .Text("DATUM").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4)
                    .Text("RECHNUNG").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4)
                    .Text("PATIENT").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4)
                    .Text("STATUS").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                h.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4).AlignRight()
                    .Text("BETRAG").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
            }
        }
    }
}
