/*
 * Builds two tables for a statistics PDF report with QuestPDF: a list of a practitioner's open
 * invoices in the period and a list of the period's commissions. Each table method sets its column
 * layout, registers its header composer, then appends one row of cells per entity in the same
 * order as the header cells. The methods read builder state shared with the rest of the partial
 * class (practitionerOpenInPeriod, periodCommissions, patientNames, praxis and the colour fields),
 * which has to be set before they run.
 */
using System;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        private sealed partial class StatisticsReportBuilder
        {
            /// <summary>
            /// Fills a QuestPDF table with one five-cell row per entry of practitionerOpenInPeriod;
            /// an empty sequence leaves only the header.
            /// </summary>
            internal void ComposeOpenInvoicesTable(TableDescriptor table)
            {
                // The layout must define exactly five columns, because each loop pass emits five
                // cells and QuestPDF places cells left to right, wrapping to the next row.
                table.ColumnsDefinition(ColumnLayouts.Instance.DefineFiveColumnDetail);
                table.Header(ComposeOpenInvoicesHeader);

                foreach (InvoiceEntity invoice in practitionerOpenInPeriod)
                {
                    // Uses the preloaded name for the patient id and falls back to the invoice's
                    // own display name when the dictionary has no entry.
                    string patientName = patientNames.ContainsKey(invoice.PatientId)
                        ? patientNames[invoice.PatientId]
                        : invoice.GetFallbackPatientDisplayName();
                    // The reminder fee counts only once ReminderLevel reaches
                    // praxis.MahngebuehrAbStufe and the fee is not waived; for example, with a
                    // threshold of 2, levels 0 and 1 add nothing.
                    decimal reminderFee = invoice.ReminderLevel >= praxis.MahngebuehrAbStufe && !invoice.IsMahngebuehrErlassen
                        ? praxis.Mahngebuehr
                        : decimal.Zero;
                    decimal total = invoice.SummeBrutto + reminderFee;
                    // The open amount is clamped at zero so overpayments never show as negative;
                    // for example, SummeBrutto 100, fee 5 and paid 110 give a total of 105 and an
                    // open amount of 0.
                    decimal openAmount = Math.Max(decimal.Zero, total - invoice.BetragBezahlt);

                    // The cell order (date, number, patient, total, open) must match the header
                    // order in ComposeOpenInvoicesHeader.
                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3f)
                        .Text($"{invoice.RechnungsDatum:dd.MM.yy}").FontSize(7.5f).FontColor(colorTextMuted);
                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3f)
                        .Text(invoice.RechnungsNummer).SemiBold().FontSize(7.5f).FontColor(colorTextMain);
                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3f)
                        .Text(patientName).FontSize(7.5f).FontColor(colorTextMain);
                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3f).AlignRight()
                        .Text($"{total:N2} €").FontSize(7.5f).FontColor(colorTextMuted);
                    // The open amount uses a fixed amber hex colour instead of the shared colour
                    // fields.
                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3f).AlignRight()
                        .Text($"{openAmount:N2} €").SemiBold().FontSize(7.5f).FontColor("#D97706");
                }
            }

            /// <summary>
            /// Emits the five header cells that QuestPDF repeats when the table spans pages; their
            /// count and order have to match the row cells.
            /// </summary>
            internal void ComposeOpenInvoicesHeader(TableCellDescriptor header)
            {
                header.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4f)
                    .Text("DATUM").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                header.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4f)
                    .Text("RECHNUNG").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                header.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4f)
                    .Text("PATIENT").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                header.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4f).AlignRight()
                    .Text("GESAMT").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                header.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4f).AlignRight()
                    .Text("OFFEN").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
            }

            /// <summary>
            /// Fills the commissions table with one six-cell row per entry of periodCommissions.
            /// Net, VAT and gross are printed as stored, not recomputed.
            /// </summary>
            internal void ComposeCommissionsTable(TableDescriptor table)
            {
                table.ColumnsDefinition(ColumnLayouts.Instance.DefineSixColumns);
                table.Header(ComposeCommissionsHeader);

                foreach (CommissionEntity commission in periodCommissions)
                {
                    // Only the exact key "Provision" shows the bare partner name; any other key
                    // appends its display label, giving "Partner (Label)".
                    string partner = commission.KategorieKey == "Provision"
                        ? commission.Partner
                        : commission.Partner + " (" + commission.KategorieAnzeige + ")";

                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3f)
                        .Text($"{commission.Datum:dd.MM.yy}").FontSize(7.5f).FontColor(colorTextMuted);
                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3f)
                        .Text(partner).SemiBold().FontSize(7.5f).FontColor(colorTextMain);
                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3f)
                        .Text(commission.BelegNummer).FontSize(7.5f).FontColor(colorTextMuted);
                    // Amounts use the N2 format, so separators follow the current culture, while
                    // the euro sign is fixed text.
                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3f).AlignRight()
                        .Text($"{commission.BetragNetto:N2} €").FontSize(7.5f).FontColor(colorTextMain);
                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3f).AlignRight()
                        .Text($"{commission.MwStBetrag:N2} €").FontColor(colorTextMuted).FontSize(7.5f);
                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3f).AlignRight()
                        .Text($"{commission.BetragBrutto:N2} €").SemiBold().FontSize(7.5f).FontColor(colorTextMain);
                }
            }

            /// <summary>
            /// Six header cells, matching the six cells each commission row emits.
            /// </summary>
            internal void ComposeCommissionsHeader(TableCellDescriptor header)
            {
                header.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4f)
                    .Text("DATUM").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                header.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4f)
                    .Text("PARTNER").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                header.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4f)
                    .Text("BELEG").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                header.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4f).AlignRight()
                    .Text("NETTO").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                header.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4f).AlignRight()
                    .Text("MWST").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
                header.Cell().BorderBottom(1f).BorderColor(colorLine).PaddingBottom(4f).AlignRight()
                    .Text("BRUTTO").FontColor(colorTextMuted).SemiBold().FontSize(6.5f);
            }
        }
    }
}
