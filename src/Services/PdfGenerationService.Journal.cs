/*
 * Fills the journal table of the statistics report with rows of three cells: a label, the
 * income-or-expense mapping text and a right-aligned euro amount. It first works out the tax mode:
 * it takes the practice's master data and lets a selected additional profile override it. It then
 * sorts that mode into exactly one of three cases: taxable, Kleinunternehmer or tax-free. Revenue,
 * commission and other-income rows are printed only for amounts that pass their conditions, while
 * the collected-VAT row is always printed. Expense groups, optional practitioner reference rows
 * and a closing total follow. Every amount is read from the builder's fields, so they must hold
 * their computed values before this method runs.
 */
using System;
using System.Linq;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services;

public partial class PdfGenerationService
{
    private sealed partial class StatisticsReportBuilder
    {
        internal void ComposeJournalTable(TableDescriptor table)
        {
            // The column and header delegates are created once and cached with ??=, so later
            // tables reuse them. Cells flow left to right, so every block below must add a full
            // set of three cells. A missing or extra cell would shift every later row by one
            // column.
            table.ColumnsDefinition(ColumnLayouts.ThreeColumns ??= new System.Action<TableColumnsDefinitionDescriptor>(ColumnLayouts.Instance.DefineThreeColumns));
            table.Header(journalHeader ??= new System.Action<TableCellDescriptor>(ComposeJournalHeader));
            // A null exemption text becomes empty, so the Contains checks below never see null.
            var taxMode = praxis.UmsatzsteuerBefreiung ?? string.Empty;
            // For "ALL" and "MAIN" no additional profile is consulted, and the practice's own tax
            // mode is used.
            if (profileId != "ALL" && profileId != "MAIN")
            {
                // If ZusatzProfile is null or nothing matches, prof is null and the
                // IsNullOrWhiteSpace check keeps the practice mode. A profile with a blank
                // exemption text also leaves the practice mode in place.
                var prof = praxis.ZusatzProfile?.FirstOrDefault(isSelectedProfile ??= new System.Func<StammdatenProfil, bool>(IsSelectedProfile));
                if (!string.IsNullOrWhiteSpace(prof?.UmsatzsteuerBefreiung))
                {
                    taxMode = prof.UmsatzsteuerBefreiung;
                }
            }

            var taxable = InvoicesViewModel.IsTaxableMode(taxMode);
            // Kleinunternehmer is chosen only if the mode is not taxable and the text contains one
            // of the markers, ignoring case. For example, "§19 UStG" matches through "§19", while
            // "§ 4 Nr. 14 UStG" matches none of them and falls through to tax-free.
            var kleinunternehmer = !taxable && (taxMode.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase) || taxMode.Contains("§ 19", StringComparison.OrdinalIgnoreCase) || taxMode.Contains("§19", StringComparison.OrdinalIgnoreCase));
            // Exactly one of taxable, kleinunternehmer and taxFree is true.
            var taxFree = !taxable && !kleinunternehmer;
            // A negative amount also counts as filled, because the test is != 0.
            var hasFullBuckets = (revHeilbehandlung != 0m || revKleinunternehmer != 0m || revTaxableNet != 0m);
            // A bucket row appears when its amount is nonzero, or when all three buckets are zero
            // and the bucket matches the mode, in which case it shows 0,00 €. For example, with
            // the mode tax-free and only revKleinunternehmer = 500, the Heilbehandlung row is left
            // out and the Kleinunternehmer row is shown.
            if (revHeilbehandlung != 0m || (!hasFullBuckets && taxFree))
            {
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Heilbehandlungen (Steuerfrei)").FontSize(7.5f).FontColor(colorTextMain);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Einnahmen -> Steuerfreie Betriebseinnahmen (§ 4 Nr. 14 UStG)").FontSize(7).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{revHeilbehandlung:N2} €").FontSize(7.5f).SemiBold().FontColor(colorTextMain);
            }

            if (revKleinunternehmer != 0m || (!hasFullBuckets && kleinunternehmer))
            {
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Einnahmen (Kleinunternehmer)").FontSize(7.5f).FontColor(colorTextMain);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Einnahmen -> Betriebseinnahmen gem. § 19 UStG (Kleinunternehmer)").FontSize(7).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{revKleinunternehmer:N2} €").FontSize(7.5f).SemiBold().FontColor(colorTextMain);
            }

            if (revTaxableNet != 0m || (!hasFullBuckets && taxable))
            {
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Einnahmen (Steuerpflichtig, Netto)").FontSize(7.5f).FontColor(colorTextMain);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Einnahmen -> Umsatzsteuerpflichtige Betriebseinnahmen").FontSize(7).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{revTaxableNet:N2} €").FontSize(7.5f).SemiBold().FontColor(colorTextMain);
            }

            if (totalAltsystem != 0m)
            {
                // The legacy carry-over has no bucket of its own, so it takes the mapping text of
                // the current tax mode.
                var altDesc = taxable ? "Einnahmen -> Umsatzsteuerpflichtige Betriebseinnahmen" : (kleinunternehmer ? "Einnahmen -> Betriebseinnahmen gem. § 19 UStG (Kleinunternehmer)" : "Einnahmen -> Steuerfreie Betriebseinnahmen (§ 4 Nr. 14 UStG)");
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Übertrag aus Altsystem").FontSize(7.5f).FontColor(colorTextMain);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text(altDesc).FontSize(7).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{totalAltsystem:N2} €").FontSize(7.5f).SemiBold().FontColor(colorTextMain);
            }

            // The taxable commission row also appears as a 0,00 € line when both commission totals
            // are zero. Because the test is > 0, a negative taxable total is not printed.
            if (totalCommTaxable > 0m || (totalCommTaxable == 0m && totalCommTaxFree == 0m))
            {
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Provisionen (Steuerpflichtig, Netto)").FontSize(7.5f).FontColor(colorTextMain);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Einnahmen -> Umsatzsteuerpflichtige Betriebseinnahmen").FontSize(7).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{totalCommTaxable:N2} €").FontSize(7.5f).SemiBold().FontColor(colorTextMain);
            }

            // Unlike the revenue rows, tax-free commissions are shown only when positive.
            if (totalCommTaxFree > 0m)
            {
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Provisionen (Steuerfrei)").FontSize(7.5f).FontColor(colorTextMain);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Einnahmen -> Umsatzsteuerfreie Betriebseinnahmen").FontSize(7).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{totalCommTaxFree:N2} €").FontSize(7.5f).SemiBold().FontColor(colorTextMain);
            }

            // The other-income rows are printed for any nonzero amount, negative ones included,
            // and never as zero placeholders.
            if (totalSonstigeTaxable != 0m)
            {
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Sonstige Einnahmen (Steuerpflichtig, Netto)").FontSize(7.5f).FontColor(colorTextMain);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Einnahmen -> Umsatzsteuerpflichtige Betriebseinnahmen").FontSize(7).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{totalSonstigeTaxable:N2} €").FontSize(7.5f).SemiBold().FontColor(colorTextMain);
            }

            if (totalSonstigeTaxFree != 0m)
            {
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Sonstige Einnahmen (Steuerfrei)").FontSize(7.5f).FontColor(colorTextMain);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Einnahmen -> Umsatzsteuerfreie Betriebseinnahmen").FontSize(7).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{totalSonstigeTaxFree:N2} €").FontSize(7.5f).SemiBold().FontColor(colorTextMain);
            }

            // Vereinnahmte USt
            table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Vereinnahmte USt").FontSize(7.5f).FontColor(colorTextMain);
            // This row has no condition, so collected VAT is printed even when it is 0,00 €.
            table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Einnahmen -> Vereinnahmte Umsatzsteuer").FontSize(7).FontColor(colorTextMuted);
            table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{totalVatCollected:N2} €").FontSize(7.5f).SemiBold().FontColor(colorTextMain);

            // Expense groups are printed in the order expGroups yields them, with one row per
            // group. The mapping column text comes from the service for each group's category
            // name.
            foreach (var group in expGroups)
            {
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text(group.Category).FontSize(7.5f).FontColor(colorTextMain);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text(service.GetSteuerhilfeMapping(group.Category)).FontSize(7).FontColor(colorTextMuted);
                // The minus sign is part of the text, and group.Total is printed after it as is.
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"-{group.Total:N2} €").FontSize(7.5f).SemiBold().FontColor(Colors.Red.Darken2);
            }

            // These two rows only use the practitioner lists and totals, and none of them is added
            // into totalProfit here. They are drawn in the muted color so they stand apart from
            // the booked rows.
            if (isPractitionerFiltered)
            {
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text($"Gestellte Rechnungen ({practitionerBilledInPeriod.Count} Belege)").FontSize(7.5f).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Nachrichtlich: Summe aller im Zeitraum gestellten Rechnungen").FontSize(7).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{practitionerBilledTotal:N2} €").FontSize(7.5f).SemiBold().FontColor(colorTextMuted);

                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text($"Offene Forderungen ({practitionerOpenInPeriod.Count} Belege)").FontSize(7.5f).FontColor(colorTextMuted);
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).Text("Nachrichtlich: Noch nicht beglichene Rechnungen aus diesem Zeitraum").FontSize(7).FontColor(colorTextMuted);
                // The open amount switches to amber only when it is above zero, and otherwise
                // stays muted.
                table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(colorLine).PaddingVertical(3).AlignRight().Text($"{practitionerOpenTotal:N2} €").FontSize(7.5f).SemiBold().FontColor(practitionerOpenTotal > 0m ? "#D97706" : colorTextMuted);
            }

            // The label spans two columns, so together with the amount cell it fills the
            // three-column row. Only the label text depends on the practitioner filter. The amount
            // is totalProfit in both cases.
            table.Cell().ColumnSpan(2).PaddingTop(8).PaddingBottom(3).Text(isPractitionerFiltered ? "VEREINNAHMTER UMSATZ (ZUFLUSS)" : "GEWINN / VERLUST").FontFamily(typo.SubFont).FontSize(typo.SubSize).FontColor(typo.SubColor);
            table.Cell().PaddingTop(8).PaddingBottom(3).AlignRight().Text($"{totalProfit:N2} €").FontFamily(typo.SubFont).FontSize(typo.SubSize).FontColor(typo.SubColor);
        }
    }
}
