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
        /// Writes one header row and one row per expense, each five cells wide. The caller's
        /// columnsDefinition must declare exactly five columns, or the cells spill into the wrong
        /// columns. An empty list leaves just the header.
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
                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).Text(string.IsNullOrWhiteSpace(e.Kategorie) ? "Sonstige Ausgaben" : e.Kategorie).SemiBold().FontSize(7.5f).FontColor(colorTextMain);

                string publicBookingText = e.Beschreibung ?? "";
                // The receipt number goes in front of the description in square brackets.
                if (!string.IsNullOrWhiteSpace(e.BelegNummer)) publicBookingText = "[" + e.BelegNummer + "] " + publicBookingText;

                // The match ignores case, and only these two treatments get a § 13b label.
                if (string.Equals(e.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.TaxTreatment, "ReverseChargeOther", StringComparison.OrdinalIgnoreCase))
                {
                    string rcLabel = string.Equals(e.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase) ? "§ 13b EU" : "§ 13b Drittland";
                    // The "+0.00;-0.00" format always prints a sign, and zero comes out as
                    // "+0.00". Trim removes the leading space left when both the description and
                    // the receipt number are empty.
                    publicBookingText = $"{publicBookingText} [{rcLabel}: {e.ReverseChargeTaxAmount:+0.00;-0.00} € USt]".Trim();
                }

                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).Text(publicBookingText).FontSize(7.5f).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).Text(e.Zahlart).FontSize(7.5f).FontColor(colorTextMuted);
                // Positive outgoing amounts are printed with a minus and negative ones (refunds)
                // with a plus. For example, 12.5 shows as "-12.50 €" and -3 shows as "+3.00 €",
                // with separators following the current culture.
                table.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{(e.BetragAusgang < 0 ? '+' : '-')}{Math.Abs(e.BetragAusgang):N2} €").FontColor(Colors.Red.Medium).FontSize(7.5f);
            }
        }

        private void ComposeYearComparisonBars(RowDescriptor r, PracticeSettingsModel praxis, (string, decimal, decimal) d, decimal roundedMax2)
        {
            // Bar height is value / max * 65 points. For example, 300 / 1200 * 65 = 16.25.
            // roundedMax2 must not be zero, because decimal division by zero throws. Values above
            // the max draw taller than 65.
            float hAkt = (float)(d.Item2 / roundedMax2 * 65m);
            float hVor = (float)(d.Item3 / roundedMax2 * 65m);
            // A non-zero value that would be under 2 points is raised to 2 so it stays visible.
            // For example, 10 / 10000 * 65 = 0.065 becomes 2. Zero and negative heights stay as
            // they are and are not drawn.
            if (hAkt > 0f && hAkt < 2f) hAkt = 2f;
            if (hVor > 0f && hVor < 2f) hVor = 2f;

            r.RelativeItem(1f).AlignBottom().Column(c =>
            {
                // The column is still added when there is no bar, so each pair keeps its two slots
                // and stays aligned with its neighbours.
                if (hAkt > 0f) c.Item().Height(hAkt).Background(GetSafeColor(praxis.PdfColor, "#3A5A40"));
            });
            // This is a 1-point gap between the two bars of a pair.
            r.ConstantItem(1f);
            r.RelativeItem(1f).AlignBottom().Column(c =>
            {
                if (hVor > 0f) c.Item().Height(hVor).Background(Colors.Grey.Lighten2);
            });
        }

        /// <summary>
        /// This uses the same scaling and 2-point minimum as the year comparison: income in the
        /// practice colour, expenses in red. roundedMax1 must not be zero.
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

        public void CreateProfessionalInvoiceLedgerReport(PracticeSettingsModel praxis, List<InvoiceEntity> allInvoices, List<StammdatenProfil> allProfiles, List<PatientStammdaten> allPatients, DateTime startDate, DateTime endDate, string targetPath, string profileId = null, string practitionerFilter = null, bool isTaxExport = false)
        {
            // An export counts as shareable when it is limited to a profile or to a practitioner
            // filter other than "System_Gesamt".
            bool isShareableExport = profileId != null || (practitionerFilter != null && practitionerFilter != "System_Gesamt");
            string docTitleSub = "Allgemeiner Gesamtbericht";
            // Title precedence: tax export first, then the profile's display name, then the
            // practitioner name, otherwise the general report title.
            if (isTaxExport || (isShareableExport && practitionerFilter == "System_Ausgeblendet"))
            {
                    docTitleSub = "Steuerlicher Export";
            }
            else if (profileId != null)
            {
                var targetProfile = allProfiles.FirstOrDefault(p => p.Id == profileId);
                // If the profileId is not found, the general title stays, but invoices are still
                // filtered by that id below.
                if (targetProfile != null) docTitleSub = targetProfile.DisplayName;
            }
            else if (practitionerFilter != null && practitionerFilter != "System_Gesamt" && practitionerFilter != "System_Doctors" && practitionerFilter != "System_Ausgeblendet")
            {
                docTitleSub = practitionerFilter;
            }

            var typo = GetExportTypography(praxis);
            string periodText = startDate.ToString("dd.MM.yyyy") + " bis " + endDate.ToString("dd.MM.yyyy");
            string colorLine = GetSafeColor(praxis.PdfColorBorder, "#EEEEEE");
            string colorTextMuted = GetSafeColor(praxis.PdfColorTextMuted, "#555555");

            IEnumerable<InvoiceEntity> invoiceQuery = allInvoices;
            // Dates are compared on .Date, so invoices from any time on endDate are included.
            // Held-back invoices and those numbered "ENTWURF" are always left out.
            if (profileId != null) invoiceQuery = invoiceQuery.Where(i => i.ProfilId == profileId);
            // The sort goes descending by sequence number, then invoice number, then Id, so the
            // row order is fixed even when sequence numbers repeat.
            var periodInvoices = invoiceQuery
                .Where(i => MatchesPractitionerFilter(i, practitionerFilter))
                .Where(i => i.RechnungsDatum.Date >= startDate.Date && i.RechnungsDatum.Date <= endDate.Date && !i.IsZurueckgehalten && i.RechnungsNummer != "ENTWURF")
                .OrderByDescending(i => i.SequenceNumber).ThenByDescending(i => i.RechnungsNummer).ThenByDescending(i => i.Id)
                .ToList();

            // ToDictionary throws if two patients share a PatID or if a PatID is null.
            var patientNames = allPatients.ToDictionary(p => p.PatID, p => p.GetFullName());

            // The whole document is built here and written to targetPath through the helper.
            QuestPdfMarkdownHelper.GeneratePdfSafe(QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The sandbox watermark is drawn behind the page content.
                    if (_databaseService.IsSandboxMode)
                    {
                        page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("SANDBOX - TEST").FontSize(100).FontColor(Colors.Red.Lighten4).SemiBold();
                    }

                    page.MarginTop(0.5f, QuestPDF.Infrastructure.Unit.Centimetre);
                    page.MarginBottom(1.5f, QuestPDF.Infrastructure.Unit.Centimetre);
                    page.MarginLeft(1f, QuestPDF.Infrastructure.Unit.Centimetre);
                    page.MarginRight(1f, QuestPDF.Infrastructure.Unit.Centimetre);

                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

                    // The test-licence watermark is added only for the "TEST" tier.
                    if (praxis.LicenseTier == "TEST")
                    {
                        page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("TESTVERSION").FontSize(35).FontColor(Colors.Grey.Lighten3).SemiBold();
                    }

                    page.Header().Column(header =>
                    {
                        BuildCustomHeader(header, praxis, "RECHNUNGSAUSGANGSBUCH", "Mandant / Profil: " + docTitleSub, $"Zeitraum: {periodText} | Erstellt am: {DateTime.Today:dd.MM.yyyy}", GetSafeColor(praxis.PdfColor, "#3A5A40"), typo.TitleSize);
                    });

                    page.Content().PaddingHorizontal(1f, QuestPDF.Infrastructure.Unit.Centimetre).PaddingVertical(10).Column(col =>
                    {
                        col.Item().PaddingBottom(10).Table(table =>
                {
                    // Six columns. The month and total rows span all six and lay out their sums in
                    // a fixed 570-point block on the right.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(3f);
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(h => h.BorderBottom(1f).BorderColor(praxis.PdfColorBorder ?? "#DEE2E6").PaddingBottom(4))
                              .Text("RECH-NR.").SemiBold().FontSize(6.5f).FontColor(praxis.PdfColorTextMuted ?? "#555555");

                        header.Cell().Element(h => h.BorderBottom(1f).BorderColor(praxis.PdfColorBorder ?? "#DEE2E6").PaddingBottom(4))
                              .Text("RECH.-DATUM").SemiBold().FontSize(6.5f).FontColor(praxis.PdfColorTextMuted ?? "#555555");

                        header.Cell().Element(h => h.BorderBottom(1f).BorderColor(praxis.PdfColorBorder ?? "#DEE2E6").PaddingBottom(4))
                              .Text("FAELLIG").SemiBold().FontSize(6.5f).FontColor(praxis.PdfColorTextMuted ?? "#555555");

                        header.Cell().Element(h => h.BorderBottom(1f).BorderColor(praxis.PdfColorBorder ?? "#DEE2E6").PaddingBottom(4))
                              .Text("DATUM").SemiBold().FontSize(6.5f).FontColor(praxis.PdfColorTextMuted ?? "#555555");

                        header.Cell().Element(h => h.BorderBottom(1f).BorderColor(praxis.PdfColorBorder ?? "#DEE2E6").PaddingBottom(4).AlignRight())
                              .Text("BRUTTO (=)").SemiBold().FontSize(6.5f).FontColor(praxis.PdfColorTextMuted ?? "#555555");

                        header.Cell().Element(h => h.BorderBottom(1f).BorderColor(praxis.PdfColorBorder ?? "#DEE2E6").PaddingBottom(4))
                              .Text("KUNDE / BETREFF").SemiBold().FontSize(6.5f).FontColor(praxis.PdfColorTextMuted ?? "#555555");
                    });

                    // Running totals collect every printed invoice for the closing total row.
                    decimal runningNet = 0m;
                    decimal runningTax = 0m;
                    decimal runningGross = 0m;
                    string currentMonthYearGroup = "";

                    string exportHideDesc = praxis.ExportHideDescriptionColumn;
                    string exportReceiptPdf = praxis.ExportReceiptPdf;

                    string colorSuccess = GetSafeColor(praxis.PdfColorSuccess, "#2E8B57");
                    string colorError = GetSafeColor(praxis.PdfColorError, "#C62828");
                    string colorTextMain = GetSafeColor(praxis.PdfColorTextMain, "#212529");

                    foreach (var inv in periodInvoices)
                    {
                        // A month header is written whenever the month text differs from the
                        // previous row's. Grouping therefore depends on same-month invoices being
                        // next to each other in the sequence-number order. The month names follow
                        // the current culture.
                        string invMonthYear = inv.RechnungsDatum.ToString("MMMM yyyy");
                        if (invMonthYear != currentMonthYearGroup)
                        {
                            currentMonthYearGroup = invMonthYear;

                            // Monthly sums cover every invoice of that month in the filtered list,
                            // not only the adjacent rows.
                            var monthlyInvoices = periodInvoices.Where(i => i.RechnungsDatum.ToString("MMMM yyyy") == invMonthYear).ToList();
                            decimal monthlyNetTotal = monthlyInvoices.Sum(i => i.Netto);
                            // Tax is gross minus net. For example, 119.00 - 100.00 = 19.00.
                            decimal monthlyTaxTotal = monthlyInvoices.Sum(i => i.Brutto - i.Netto);
                            decimal monthlyGrossTotal = monthlyInvoices.Sum(i => i.Brutto);

                            table.Cell().ColumnSpan(6).PaddingTop(8).PaddingBottom(4).Row(row =>
                            {
                                row.RelativeItem().AlignLeft().Text(currentMonthYearGroup.ToUpper()).Bold().FontSize(9f).FontColor(colorTextMain);
                                row.ConstantItem(570).Row(nestedSumRow => {
                                    nestedSumRow.RelativeItem(1.2f).AlignRight().Text(monthlyNetTotal.ToString("N2") + " €").SemiBold().FontSize(8.5f).FontColor(colorSuccess);
                                    nestedSumRow.RelativeItem(1.2f).AlignRight().Text(monthlyTaxTotal.ToString("N2") + " €").SemiBold().FontSize(8.5f).FontColor(colorSuccess);
                                    nestedSumRow.RelativeItem(1.2f).AlignRight().Text(monthlyGrossTotal.ToString("N2") + " €").NormalWeight().FontSize(8.5f).FontColor(colorSuccess);
                                    nestedSumRow.RelativeItem(1.2f);
                                    nestedSumRow.RelativeItem(1.2f);
                                    nestedSumRow.RelativeItem(3f);
                                });
                            });
                        }
                        string customerName = "Privat";
                        // An empty or unknown PatID shows the customer as "Privat".
                        if (!string.IsNullOrWhiteSpace(inv.PatID) && patientNames.ContainsKey(inv.PatID))
                        {
                            customerName = patientNames[inv.PatID];
                        }

                        // For performance-period tax-neutral invoices only the gross goes into the
                        // running totals, and their net and tax count as zero. The monthly sums
                        // above include their full net and tax.
                        decimal invNetAmount = inv.IsPerformancePeriodTaxNeutral ? 0m : inv.Netto;
                        decimal invTaxAmount = inv.IsPerformancePeriodTaxNeutral ? 0m : inv.Brutto - inv.Netto;
                        decimal invGrossAmount = inv.Brutto;

                        runningNet += invNetAmount;
                        runningTax += invTaxAmount;
                        runningGross += invGrossAmount;

                        table.Cell().Element(cell => cell.BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3)).Text(inv.RechnungsNummer).FontSize(7.5f).FontColor(colorTextMuted);
                        table.Cell().Element(cell => cell.BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3)).Text(inv.RechnungsDatum.ToString("dd.MM.yy")).FontSize(7.5f).FontColor(colorTextMuted);
                        table.Cell().Element(cell => cell.BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3)).Text(inv.FaelligAm.ToString("dd.MM.yy")).FontSize(7.5f).FontColor(colorTextMuted);
                        // A RechnungsDatum of DateTime.MinValue prints as "Entwurf" instead of a
                        // date.
                        table.Cell().Element(cell => cell.BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3)).Text(inv.RechnungsDatum == DateTime.MinValue ? "Entwurf" : inv.RechnungsDatum.ToString("dd.MM.yyyy")).FontSize(7.5f).FontColor(colorTextMuted);
                        table.Cell().Element(cell => cell.BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3).AlignRight())
                             .Text(inv.Brutto.ToString("N2") + " €").SemiBold().FontSize(7.5f).FontColor(colorSuccess);

                        table.Cell().Element(cell => cell.BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(3)).Column(colContent =>
                        {
                            // The customer name and service line are hidden only when the setting
                            // equals AppTrue. The invoice text below is always printed.
                            if (exportHideDesc != DatabaseService.AppTrue)
                            {
                                colContent.Item().Text(customerName).SemiBold().FontSize(7.5f).FontColor(colorTextMain);
                                // The wording refers to an attached receipt only when receipt PDF
                                // export is set to AppTrue.
                                string svcPlainText = exportReceiptPdf == DatabaseService.AppTrue ? "Vorsorge, ambulante/häusliche Krankenpflege, Heil- und Hilfsmittel laut beigefügtem Beleg." : "Vorsorge, ambulante/häusliche Krankenpflege, Heil- und Hilfsmittel laut Leistungsbeschreibung.";
                                colContent.Item().PaddingTop(1).Text(svcPlainText).FontSize(7f).FontColor(colorTextMain);
                            }
                            colContent.Item().Text(GetSafeInvoiceText(inv, false)).FontSize(7.5f).FontColor(colorTextMuted);
                        });
                    }

                    table.Cell().ColumnSpan(6).PaddingTop(8).Row(row =>
                    {
                        // This closing row sums all filtered invoices of the period, across all
                        // months.
                        row.RelativeItem().AlignRight().Text("GESAMTSUMME (VIEWPORT)").Bold().FontSize(8.5f).FontColor(colorTextMain);
                        row.ConstantItem(570).Row(nestedSumRow =>
                        {
                            nestedSumRow.RelativeItem(1.2f).Element(cell => cell.BorderTop(1f).BorderColor(colorTextMain).PaddingTop(4).AlignRight()).Text(runningNet.ToString("N2") + " €").SemiBold().FontSize(8f).FontColor(colorSuccess);
                            nestedSumRow.RelativeItem(1.2f).Element(cell => cell.BorderTop(1f).BorderColor(colorTextMain).PaddingTop(4).AlignRight()).Text(runningTax.ToString("N2") + " €").SemiBold().FontSize(8f).FontColor(colorSuccess);
                            nestedSumRow.RelativeItem(1.2f).Element(cell => cell.BorderTop(1f).BorderColor(colorTextMain).PaddingTop(4).AlignRight()).Text(runningGross.ToString("N2") + " €").SemiBold().FontSize(8f).FontColor(colorSuccess);
                            nestedSumRow.RelativeItem(1.2f);
                            nestedSumRow.RelativeItem(1.2f);
                            nestedSumRow.RelativeItem(3f);
                        });
                    });
                });
                    });

                    BuildProfessionalFooter(page, praxis, colorLine, colorTextMuted, false, 1.0f);
                });
            }), targetPath);
        }
    }
}
