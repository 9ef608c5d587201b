using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.DTOs;
using PraxismanagerV2.Core.Interfaces;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        public async Task GenerateEurPdfAsync(DateTime startDate, DateTime endDate, List<InvoiceEntity> allInvoices, Dictionary<string, string> patientNames, List<CashbookEntryEntity> allExpenses, List<CommissionEntity> allCommissions, string targetPath, string profileId = "ALL", string profileName = "Alle Geschäftszweige", string practitionerFilter = "ALL")
        {
            // Force load custom header/footer settings
            var praxis = GetPraxisSettings();
            string docTitleSub = "Alle Geschäftszweige (Gesamt)";
            string einnahmenTitel = "Einnahmen";
            if (profileId != "ALL")
            {
                // For "MAIN", or for an id with no matching additional profile, the subtitle is
                // the passed profileName and the letterhead stays unchanged.
                docTitleSub = profileName;
                if (profileId != "MAIN")
                {
                    var prof = praxis.ZusatzProfile?.FirstOrDefault(p => p.Id == profileId);
                    if (prof != null)
                    {
                        docTitleSub = prof.ProfilName;
                        // Profiles whose exemption text lacks that word get the commercial-income
                        // heading for the revenue table.
                        if (!prof.UmsatzsteuerBefreiung.Contains("Heilpraktiker")) einnahmenTitel = "Einnahmen aus gewerblicher Tätigkeit";
                        // Optional: override tax number or other settings if needed for report header
                        if (!string.IsNullOrWhiteSpace(prof.Steuernummer)) praxis.Steuernummer = prof.Steuernummer;
                        // With deviating data, text fields replace the practice values only when
                        // they are non-blank, so blanks fall back to the main practice. Logo
                        // scale, offsets and the hide flag are always copied, even when empty.
                        if (prof.HasAbweichendeDaten)
                        {
                            if (!string.IsNullOrWhiteSpace(prof.PraxisName)) praxis.PraxisName = prof.PraxisName;
                            if (!string.IsNullOrWhiteSpace(prof.PraxisZusatz)) praxis.PraxisZusatz = prof.PraxisZusatz;
                            if (!string.IsNullOrWhiteSpace(prof.Strasse)) praxis.Strasse = prof.Strasse;
                            if (!string.IsNullOrWhiteSpace(prof.PlzOrt)) praxis.PlzOrt = prof.PlzOrt;
                            if (!string.IsNullOrWhiteSpace(prof.Telefon)) praxis.Telefon = prof.Telefon;
                            if (!string.IsNullOrWhiteSpace(prof.Email)) praxis.Email = prof.Email;
                            if (!string.IsNullOrWhiteSpace(prof.Webseite)) praxis.Webseite = prof.Webseite;
                            if (!string.IsNullOrWhiteSpace(prof.LogoPath)) praxis.LogoPath = prof.LogoPath;
                            if (!string.IsNullOrWhiteSpace(prof.Bank)) praxis.Bank = prof.Bank;
                            if (!string.IsNullOrWhiteSpace(prof.Iban)) praxis.Iban = prof.Iban;
                            if (!string.IsNullOrWhiteSpace(prof.Bic)) praxis.Bic = prof.Bic;
                            praxis.LogoScale = prof.LogoScale;
                            praxis.LogoScaleRezept = prof.LogoScaleRezept;
                            praxis.LogoOffsetX = prof.LogoOffsetX;
                            praxis.LogoOffsetY = prof.LogoOffsetY;
                            praxis.LogoOffsetRezeptX = prof.LogoOffsetRezeptX;
                            praxis.LogoOffsetRezeptY = prof.LogoOffsetRezeptY;
                            praxis.HideTextInHeader = prof.HideTextInHeader;
                        }
                    }
                }
            }

            // __BASIS_HEADER_VORLAGE_START__
            var typo = ResolvePdfTypography(praxis, 16f, 11f, 8.5f, 7.5f);
            string bodyFont = typo.BodyFont;
            string colorTextMain = typo.BodyColor;
            string colorTextMuted = "#666666";
            string colorLine = "#EAE6DF";
            string colorBgSoft = "#F9F9F9";
            // __BASIS_HEADER_VORLAGE_END__

            // Filter analytics by profile
            if (profileId != "ALL")
            {
                // The profile filter runs before the practitioner filter and before the
                // cancellation check, so a cancellation only finds an original in the same
                // profile. "MAIN" is matched here as an ordinary profile id.
                allInvoices = allInvoices.Where(i => i.ProfilId == profileId).ToList();
                allExpenses = allExpenses.Where(e => e.ProfilId == profileId).ToList();
                allCommissions = allCommissions.Where(c => c.ProfilId == profileId).ToList();
            }

            // Blank, "ALL" and both display spellings of "all practitioners" mean no filter,
            // compared case-insensitively.
            bool isPractitionerFiltered = !string.IsNullOrWhiteSpace(practitionerFilter)
                && !string.Equals(practitionerFilter, "ALL", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(practitionerFilter, "Alle Behandler", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(practitionerFilter, "Alle Behandler (Gesamtpraxis)", StringComparison.OrdinalIgnoreCase);
            // "UNASSIGNED" and its display text both print as "Ohne Zuordnung". Any other value is
            // printed as passed.
            string practitionerFilterText = string.Equals(practitionerFilter, "UNASSIGNED", StringComparison.OrdinalIgnoreCase) || string.Equals(practitionerFilter, "Ohne Zuordnung", StringComparison.OrdinalIgnoreCase) ? "Ohne Zuordnung" : (practitionerFilter ?? "Alle Behandler");

            if (isPractitionerFiltered)
            {
                docTitleSub += $" | Behandler: {practitionerFilterText}";
                // Under a practitioner filter, an expense survives only if its receipt number
                // equals the number of one of that practitioner's invoices, ignoring case.
                // Expenses without a receipt number always drop out. Commissions are cleared
                // completely, so the statement, VAT box and profit show no commission income.
                allInvoices = allInvoices.Where(i => MatchesPractitionerFilter(i, practitionerFilter)).ToList();
                var invNumbers = new HashSet<string>(allInvoices.Select(i => i.RechnungsNummer).Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.OrdinalIgnoreCase);
                allExpenses = allExpenses.Where(e => !string.IsNullOrWhiteSpace(e.BelegNummer) && invNumbers.Contains(e.BelegNummer)).ToList();
                allCommissions = new List<CommissionEntity>();
            }

            // Load practitioner-relevant invoices first, so the EÜR can keep the full detailed booking list.
            var practitionerBilledInPeriod = allInvoices
                .Where(i => i.RechnungsDatum >= startDate && i.RechnungsDatum <= endDate)
                .OrderBy(i => i.RechnungsDatum)
                .ThenBy(i => i.RechnungsNummer)
                .ToList();
            decimal practitionerBilledTotal = practitionerBilledInPeriod.Sum(i => i.SummeBrutto);
            var practitionerOpenInPeriod = practitionerBilledInPeriod
                .Where(i => i.ZahlungsDatum == null)
                .ToList();
            decimal practitionerOpenTotal = practitionerOpenInPeriod.Sum(i => i.SummeBrutto);

            // Cancellation invoices ("Storno") stay only if their original was paid (payment date
            // set or an amount paid) and no cashbook entry carries the cancellation's own number.
            // This keeps a refund already booked as an expense from counting twice, and keeps the
            // cancellation of an unpaid invoice out of the cash figures. A cancellation whose
            // original is not in the list is dropped. All other invoices are kept unchanged.
            var filteredInvoices = new List<InvoiceEntity>();
            foreach (var inv in allInvoices)
            {
                if (inv.Zahlart == "Storno")
                {
                    // The original is looked up in the list as it stands before this loop: after
                    // the profile and practitioner filters, but before any cancellations are
                    // removed.
                    var original = allInvoices.FirstOrDefault(x => x.Id == inv.StornoReferenceId);
                    if (original != null)
                    {
                        bool originalWasPaid = original.ZahlungsDatum != null || original.BetragBezahlt > 0;
                        // The invoice number is matched exactly, case included, unlike the
                        // case-insensitive number set used for the practitioner filter.
                        bool hasCashbookEntry = allExpenses.Any(e => e.BelegNummer == inv.RechnungsNummer);
                        if (originalWasPaid && !hasCashbookEntry)
                        {
                            filteredInvoices.Add(inv);
                        }
                    }
                }
                else
                {
                    filteredInvoices.Add(inv);
                }
            }
            allInvoices = filteredInvoices;

            // Each invoice can yield several payment flows, for example one per partial payment.
            // Only flows whose payment date lies within the period, both ends included, count. The
            // invoice date plays no part here.
            var periodFlows = allInvoices
                .SelectMany(i => 
                {
                    // The dunning fee is passed into the flows only from reminder level 3 on and
                    // only if it has not been waived.
                    decimal fee = i.ReminderLevel >= 3 && !i.IsMahngebuehrErlassen ? praxis.Mahngebuehr : 0m;
                    return i.GetRevenueFlowsWithTax(fee).Select(f => (Invoice: i, PaymentDate: f.Item1, PaidAmount: f.Item2, NetRevenue: f.Item3, VatCollected: f.Item4));
                })
                .Where(x => x.PaymentDate >= startDate && x.PaymentDate <= endDate)
                .OrderBy(x => x.PaymentDate)
                .ToList();

            var periodExpenses = allExpenses
                .Where(e => e.Datum >= startDate && e.Datum <= endDate)
                .OrderBy(e => e.Datum)
                .ToList();

            var periodCommissions = allCommissions
                .Where(c => c.Datum >= startDate && c.Datum <= endDate)
                .OrderBy(c => c.Datum)
                .ToList();

            // AGGREGATION
            decimal revHeilbehandlung = 0, revKleinunternehmer = 0, revTaxableNet = 0;
            // The buckets depend on the treatment string: "Taxable", "Kleinunternehmer", and
            // anything else counts as Heilbehandlung. A flow with any collected VAT goes to the
            // taxable bucket, whatever its treatment.
            foreach (var flow in periodFlows)
            {
                string treatment = GetInvoiceRevenueTreatment(flow.Invoice);

                // Cash accounting: count the net service revenue when the payment flow is recognized.
                // This respects partial payments and avoids taking open receivables at invoice date.
                if (flow.VatCollected != 0 || treatment == "Taxable")
                    revTaxableNet += flow.NetRevenue;
                else if (treatment == "Kleinunternehmer")
                    revKleinunternehmer += flow.NetRevenue;
                else
                    revHeilbehandlung += flow.NetRevenue;
            }
            decimal totalRev = revHeilbehandlung + revKleinunternehmer + revTaxableNet;

            decimal totalExp = periodExpenses.Sum(e => e.BetragAusgang);

            // Only these three category keys appear in the summary lines. Commissions with any
            // other key still count in totalCommNet and totalCommTax, and so in the income total,
            // the VAT and the profit.
            var commMR = periodCommissions.Where(c => c.KategorieKey == "Provision").ToList();
            var commLA = periodCommissions.Where(c => c.KategorieKey == "Altsystem").ToList();
            var commSonst = periodCommissions.Where(c => c.KategorieKey == "Sonstige").ToList();

            // The split is made on MwStBetrag. Zero or negative VAT counts as tax-free.
            decimal totalCommTaxable = commMR.Where(c => c.MwStBetrag > 0).Sum(c => c.BetragNetto);
            decimal totalCommTaxFree = commMR.Where(c => c.MwStBetrag <= 0).Sum(c => c.BetragNetto);
            decimal totalAltsystem = commLA.Sum(c => c.BetragNetto);
            decimal totalSonstigeTaxable = commSonst.Where(c => c.MwStBetrag > 0).Sum(c => c.BetragNetto);
            decimal totalSonstigeTaxFree = commSonst.Where(c => c.MwStBetrag <= 0).Sum(c => c.BetragNetto);

            decimal totalCommNet = periodCommissions.Sum(c => c.BetragNetto);
            decimal totalCommTax = periodCommissions.Sum(c => c.MwStBetrag);

            // In EÜR: inflows count net revenue, commissions and the collected VAT.
            decimal totalVatCollected = periodFlows.Sum(x => x.VatCollected) + totalCommTax;
            // Profit adds the collected VAT on top of net income. Example: 1,000 net revenue + 190
            // VAT + 200 commissions − 300 expenses = 1,090.
            decimal totalProfit = totalRev + totalCommNet + totalVatCollected - totalExp;

            var expGroups = periodExpenses
                .GroupBy(e => string.IsNullOrWhiteSpace(e.Kategorie) ? "Sonstige Ausgaben" : e.Kategorie)
                .Select(g => new { Kat = g.Key, Sum = g.Sum(e => e.BetragAusgang) })
                .OrderBy(g => g.Kat)
                .ToList();

            decimal rcEuNet = 0, rcEuTax = 0, rcOtherNet = 0, rcOtherTax = 0, rcKz67 = 0;
            decimal paidVatKz186 = 0;
            foreach (var e in periodExpenses)
            {
                if (BusinessAnalyticsService.IsPaidVatToTaxOfficeCategory(e.Kategorie))
                {
                    paidVatKz186 += e.BetragAusgang;
                }
                bool isClaimable = BusinessAnalyticsService.IsVatDeductibleForProfile(e.ProfilId, praxis.VatDeductibleMode, praxis.VatDeductibleKill);

                if (string.Equals(e.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase))
                {
                    decimal rcRate = e.ReverseChargeTaxRate > 0 ? e.ReverseChargeTaxRate : 0.19m;
                    decimal rcAmt = e.ReverseChargeTaxAmount != 0 ? e.ReverseChargeTaxAmount : Math.Round(e.BetragAusgang * rcRate, 2, MidpointRounding.AwayFromZero);

                    rcEuNet += e.BetragAusgang;
                    rcEuTax += rcAmt;
                    if (isClaimable) rcKz67 += rcAmt;
                }
                else if (string.Equals(e.TaxTreatment, "ReverseChargeOther", StringComparison.OrdinalIgnoreCase))
                {
                    decimal rcRate = e.ReverseChargeTaxRate > 0 ? e.ReverseChargeTaxRate : 0.19m;
                    decimal rcAmt = e.ReverseChargeTaxAmount != 0 ? e.ReverseChargeTaxAmount : Math.Round(e.BetragAusgang * rcRate, 2, MidpointRounding.AwayFromZero);

                    rcOtherNet += e.BetragAusgang;
                    rcOtherTax += rcAmt;
                    if (isClaimable) rcKz67 += rcAmt;
                }
            }
            decimal rcKz46 = rcEuNet >= 0 ? Math.Floor(rcEuNet) : Math.Ceiling(rcEuNet);
            decimal rcKz84 = rcOtherNet >= 0 ? Math.Floor(rcOtherNet) : Math.Ceiling(rcOtherNet);
            decimal rcNetPayable = Math.Round(rcEuTax + rcOtherTax - rcKz67, 2);

            // Charts Data Preparation
            var monthsToProcess = new List<DateTime>();
            var currentMonth = new DateTime(startDate.Year, startDate.Month, 1);
            while (currentMonth <= endDate)
            {
                monthsToProcess.Add(currentMonth);
                currentMonth = currentMonth.AddMonths(1);
            }
            if (monthsToProcess.Count > 15) monthsToProcess = monthsToProcess.Skip(monthsToProcess.Count - 12).ToList();

            var chart1Data = new List<(string Month, decimal Rev, decimal Exp)>();
            var chart2Data = new List<(string Month, decimal Rev, decimal LastYearRev)>();

            foreach (var m in monthsToProcess)
            {
                string label = m.ToString("MMM yy");
                decimal rev = periodFlows
                    .Where(x => x.PaymentDate.Year == m.Year && x.PaymentDate.Month == m.Month)
                    .Sum(x => x.NetRevenue);
                decimal comm = periodCommissions
                    .Where(c => c.Datum.Year == m.Year && c.Datum.Month == m.Month)
                    .Sum(c => c.BetragNetto);
                decimal exp = periodExpenses.Where(e => e.Datum.Year == m.Year && e.Datum.Month == m.Month).Sum(e => e.BetragAusgang);
                chart1Data.Add((label, rev + comm, exp));

                DateTime lastYearMonth = m.AddYears(-1);
                decimal revLastYear = 0;
                foreach (var inv in allInvoices)
                {
                    decimal fee = inv.ReminderLevel >= praxis.MahngebuehrAbStufe && !inv.IsMahngebuehrErlassen && !inv.IsCanceled && inv.Zahlart != "Storno" ? praxis.Mahngebuehr : 0m;
                    var flows = inv.GetRevenueFlowsWithTax(fee);
                    foreach (var flow in flows)
                    {
                        if (flow.PaymentDate.Year == lastYearMonth.Year && flow.PaymentDate.Month == lastYearMonth.Month)
                        {
                            revLastYear += flow.NetRevenue;
                        }
                    }
                }
                decimal commLastYear = allCommissions
                    .Where(c => c.Datum.Year == lastYearMonth.Year && c.Datum.Month == lastYearMonth.Month)
                    .Sum(c => c.BetragNetto);

                chart2Data.Add((label, rev + comm, revLastYear + commLastYear));
            }

            decimal maxVal1 = chart1Data.Any() ? chart1Data.Max(x => Math.Max(x.Rev, x.Exp)) : 1m;
            decimal stepSize1 = 500m;
            if (maxVal1 > 50000m) stepSize1 = 20000m;
            else if (maxVal1 > 20000m) stepSize1 = 10000m;
            else if (maxVal1 > 10000m) stepSize1 = 5000m;
            else if (maxVal1 > 5000m) stepSize1 = 2000m;
            else if (maxVal1 > 2500m) stepSize1 = 1000m;
            else if (maxVal1 > 1000m) stepSize1 = 500m;
            else if (maxVal1 > 500m) stepSize1 = 200m;
            else stepSize1 = 100m;

            decimal roundedMax1 = Math.Ceiling(maxVal1 / stepSize1) * stepSize1;
            if (roundedMax1 == 0) roundedMax1 = stepSize1;
            int steps1 = (int)(roundedMax1 / stepSize1);

            decimal maxVal2 = chart2Data.Any() ? chart2Data.Max(x => Math.Max(x.Rev, x.LastYearRev)) : 1m;
            decimal stepSize2 = 500m;
            if (maxVal2 > 50000m) stepSize2 = 20000m;
            else if (maxVal2 > 20000m) stepSize2 = 10000m;
            else if (maxVal2 > 10000m) stepSize2 = 5000m;
            else if (maxVal2 > 5000m) stepSize2 = 2000m;
            else if (maxVal2 > 2500m) stepSize2 = 1000m;
            else if (maxVal2 > 1000m) stepSize2 = 500m;
            else if (maxVal2 > 500m) stepSize2 = 200m;
            else stepSize2 = 100m;

            decimal roundedMax2 = Math.Ceiling(maxVal2 / stepSize2) * stepSize2;
            if (roundedMax2 == 0) roundedMax2 = stepSize2;
            int steps2 = (int)(roundedMax2 / stepSize2);

            // The fiscal-year wording is used only when both dates fall in the same year, the
            // start is on day 1 and the end is 31 December. Otherwise the exact dd.MM.yyyy range
            // is printed.
            string periodText = startDate.Year == endDate.Year && startDate.Day == 1 && endDate.Day == 31 && endDate.Month == 12
                ? $"Geschäftsjahr {startDate.Year}"
                : $"{startDate:dd.MM.yyyy} - {endDate:dd.MM.yyyy}";

            // Document assembly on background thread
            await Task.Run(() =>
            {
                // Any failure while building or writing the PDF surfaces to the caller through the
                // awaited task. The file at targetPath is written by GeneratePdf.
                Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.MarginTop(2.5f, Unit.Centimetre);
                        page.MarginBottom(3.0f, Unit.Centimetre);
                        page.MarginLeft(2.2f, Unit.Centimetre);
                        page.MarginRight(2.0f, Unit.Centimetre);
                        var baseTextStyle = TextStyle.Default
                            .FontFamily(bodyFont)
                            .FontSize(typo.BodySize)
                            .FontColor(colorTextMain);
                        page.DefaultTextStyle(baseTextStyle);

                        page.Header().Column(col =>
                        {
                            col.Item().Row(row =>
                            {
                                float resFooterFontSize = typo.FooterSize;

                                // __BASIS_HEADER_VORLAGE_START__
                                string headerName = praxis.PraxisName;
                                // Hiding the header text also suppresses the Zusatz line here and
                                // the name in the footer's address block. The footer's leading
                                // name span is not affected.
                                if (praxis.HideTextInHeader)
                                {
                                    headerName = "";
                                }
                                row.RelativeItem().Column(c => { if (!string.IsNullOrWhiteSpace(headerName)) { c.Item().Text(headerName).FontSize(typo.TitleSize).Bold().FontColor(typo.TitleColor); } if (praxis.ShowZusatzInHeader && !string.IsNullOrWhiteSpace(praxis.PraxisZusatz) && !praxis.HideTextInHeader) c.Item().Text(praxis.PraxisZusatz).FontSize(typo.SubSize).Bold().FontColor(typo.TitleColor); });
                                // The logo box is 140×50 points scaled by LogoScale in percent,
                                // with 100 when unset. For example, 80 gives 112×40. The logo is
                                // drawn only when the path resolves to an existing file. Address,
                                // website, e-mail and phone are joined with " | ", and each flag
                                // counts as on when null. The tax number may be the profile's own
                                // from the override above.
                                row.ConstantItem(140).AlignRight().Column(c => { string? logoPath = praxis != null ? ResolveAssetPath(praxis.LogoPath) : null; if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath)) { c.Item().AlignRight().Width(140 * (praxis.LogoScale ?? 100) / 100f).Height(50 * (praxis.LogoScale ?? 100) / 100f).Image(logoPath).FitArea(); c.Item().Height(0.5f); } var parts = new System.Collections.Generic.List<string>(); if (praxis?.HeaderShowAdresse ?? true) parts.Add(praxis?.FullAddress ?? ""); if ((praxis?.HeaderShowWebseite ?? true) && (praxis?.ShowWebseiteInHeader ?? true) && !string.IsNullOrWhiteSpace(praxis?.Webseite)) parts.Add(CleanText(praxis.Webseite)); if ((praxis?.HeaderShowEmail ?? true) && !string.IsNullOrWhiteSpace(praxis?.Email)) parts.Add(praxis?.Email ?? ""); if ((praxis?.HeaderShowTelefon ?? true) && !string.IsNullOrWhiteSpace(praxis?.Telefon)) parts.Add(praxis?.Telefon ?? ""); string hl1 = string.Join(" | ", parts); if (!string.IsNullOrWhiteSpace(hl1)) { c.Item().AlignRight().Text(hl1).FontSize(resFooterFontSize).FontColor(colorTextMuted); } var parts2 = new System.Collections.Generic.List<string>(); if (!string.IsNullOrWhiteSpace(praxis?.Steuernummer)) parts2.Add("Steuer-Nr: " + (praxis?.Steuernummer ?? "")); if (!string.IsNullOrWhiteSpace(praxis?.UstId)) parts2.Add("USt-ID: " + (praxis?.UstId ?? "")); string hl2 = string.Join(" | ", parts2); if (!string.IsNullOrWhiteSpace(hl2)) { c.Item().AlignRight().Text(hl2).FontSize(resFooterFontSize).FontColor(colorTextMuted); } });
                                // __BASIS_HEADER_VORLAGE_END__
                            });
                            col.Item().PaddingTop(15).BorderBottom(1).BorderColor(colorLine);

                            col.Item().PaddingTop(15).Row(row =>
                            {
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text("EINNAHMEN-ÜBERSCHUSS-RECHNUNG").FontSize(16).Bold().FontFamily(bodyFont).FontColor(colorTextMain);
                                    c.Item().Text($"{docTitleSub} • {periodText}").FontSize(typo.BodySize).FontFamily(bodyFont).FontColor(colorTextMuted).Medium();
                                });
                                row.ConstantItem(160).AlignRight().Column(c =>
                                {
                                    // The timestamp is the generation time, so two runs over the
                                    // same data differ here.
                                    c.Item().Text("Stand: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm")).FontSize(typo.FooterSize).FontColor(colorTextMuted);
                                    if (isPractitionerFiltered)
                                    {
                                        c.Item().Text("Behandler: " + practitionerFilterText).FontSize(typo.BodySize - 0.5f).FontFamily(bodyFont).FontColor(colorTextMuted).Medium();
                                    }
                                });
                            });
                        });

                        page.Content().PaddingVertical(15).Column(col =>
                        {
                            col.Item().PaddingTop(10).PaddingBottom(5).Text($"EINNAHMEN ÜBERSICHT ({einnahmenTitel.ToUpper()})").FontSize(10).Bold().FontFamily(bodyFont).FontColor(colorTextMuted);
                            // Column widths are 100 for the date, flexible for the label, and 90
                            // each for net and VAT. The table header repeats on every page the
                            // table spans.
                            col.Item().PaddingTop(5).Border(0.5f).BorderColor(colorLine).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.ConstantColumn(100);
                                    columns.RelativeColumn();
                                    columns.ConstantColumn(90);
                                    columns.ConstantColumn(90);
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Background("#F9F9F9").BorderBottom(1).BorderColor(colorLine).Padding(4).Text("Datum").Bold();
                                    header.Cell().Background("#F9F9F9").BorderBottom(1).BorderColor(colorLine).Padding(4).Text("Rechnungsnr. / Patient").Bold();
                                    header.Cell().Background("#F9F9F9").BorderBottom(1).BorderColor(colorLine).Padding(4).AlignRight().Text("Netto (€)").Bold();
                                    header.Cell().Background("#F9F9F9").BorderBottom(1).BorderColor(colorLine).Padding(4).AlignRight().Text("MwSt (€)").Bold();
                                });

                                // There is one row per payment flow, so a partially paid invoice
                                // appears once per payment. Commission rows follow all invoice
                                // rows rather than being merged by date.
                                foreach (var item in periodFlows)
                                {
                                    string treatment = GetInvoiceRevenueTreatment(item.Invoice);
                                    bool isTaxable = item.VatCollected != 0 || treatment == "Taxable";
                                    // A flow with collected VAT is labelled taxable unless the
                                    // invoice's treatment is Kleinunternehmer.
                                    string detailLabel = treatment == "Kleinunternehmer"
                                        ? item.Invoice.RechnungsNummer + " / " + CleanText(item.Invoice.GetFallbackPatientDisplayName()) + " (Kleinunternehmer)"
                                        : isTaxable
                                        ? item.Invoice.RechnungsNummer + " / " + CleanText(item.Invoice.GetFallbackPatientDisplayName()) + " (Umsatzsteuerpflichtig)"
                                        : item.Invoice.RechnungsNummer + " / " + CleanText(item.Invoice.GetFallbackPatientDisplayName()) + " (Heilbehandlung § 4 Nr. 14)";

                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).Text(item.PaymentDate.ToString("dd.MM.yyyy"));
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).Text(detailLabel);
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).AlignRight().Text(FormatCurrency(item.NetRevenue));
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).AlignRight().Text(FormatCurrency(item.VatCollected));
                                }

                                foreach (var c in periodCommissions)
                                {
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).Text(c.Datum.ToString("dd.MM.yyyy"));
                                    // A commission is labelled taxable only when MwStBetrag > 0,
                                    // the same split used in the summary.
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).Text($"Curacoach / {c.Kommentar} ({(c.MwStBetrag > 0 ? "Umsatzsteuerpflichtig" : "Steuerfrei")})");
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).AlignRight().Text(FormatCurrency(c.BetragNetto));
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).AlignRight().Text(FormatCurrency(c.MwStBetrag));
                                }
                            });

                            col.Item().PaddingTop(10).PaddingBottom(5).Text("BETRIEBSAUSGABEN ÜBERSICHT (SACHLICHER ZUSAMMENHANG)").FontSize(10).Bold().FontFamily(bodyFont).FontColor(colorTextMuted);
                            col.Item().PaddingTop(5).Border(0.5f).BorderColor(colorLine).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.ConstantColumn(100);
                                    columns.RelativeColumn();
                                    columns.ConstantColumn(90);
                                    columns.ConstantColumn(90);
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Background("#F9F9F9").BorderBottom(1).BorderColor(colorLine).Padding(4).Text("Datum").Bold();
                                    header.Cell().Background("#F9F9F9").BorderBottom(1).BorderColor(colorLine).Padding(4).Text("Beleg-Nr. / Kategorie").Bold();
                                    header.Cell().Background("#F9F9F9").BorderBottom(1).BorderColor(colorLine).Padding(4).AlignRight().Text("Netto (€)").Bold();
                                    header.Cell().Background("#F9F9F9").BorderBottom(1).BorderColor(colorLine).Padding(4).AlignRight().Text("Vorsteuer (€)").Bold();
                                });

                                foreach (var e in periodExpenses)
                                {
                                    string reverseChargeSuffix = BusinessAnalyticsService.GetReverseChargeDisplaySuffix(e.TaxTreatment);
                                    string leistungsartSuffix = BusinessAnalyticsService.GetLeistungsartDisplaySuffix(e.Leistungsart);
                                    // Only non-blank suffixes are joined. When both are blank, no
                                    // parentheses are added.
                                    string suffixParts = string.Join(", ", new[] { reverseChargeSuffix, leistungsartSuffix }.Where(s => !string.IsNullOrWhiteSpace(s)));
                                    string suffixText = string.IsNullOrWhiteSpace(suffixParts) ? "" : " (" + BusinessAnalyticsService.LegalizeGermanBillingText(suffixParts) + ")";

                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).Text(e.Datum.ToString("dd.MM.yyyy"));
                                    // The receipt number and the " / " separator appear only when
                                    // a receipt number exists.
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).Text((string.IsNullOrWhiteSpace(e.BelegNummer) ? "" : e.BelegNummer + " / ") + e.Kategorie + suffixText);
                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).AlignRight().Text(FormatCurrency(e.BetragAusgang));
                                    
                                    // This column shows only the stored reverse-charge amount.
                                    // "(Bezug)" marks it as deductible for the expense's profile,
                                    // "(Kosten)" otherwise. A zero stored amount shows "0,00 €".
                                    bool isClaimable = BusinessAnalyticsService.IsVatDeductibleForProfile(e.ProfilId, praxis.VatDeductibleMode, praxis.VatDeductibleKill);
                                    string vstDisplay = "0,00 €";
                                    if (e.ReverseChargeTaxAmount != 0)
                                    {
                                        vstDisplay = isClaimable ? FormatCurrency(e.ReverseChargeTaxAmount) + " (Bezug)" : FormatCurrency(e.ReverseChargeTaxAmount) + " (Kosten)";
                                    }

                                    table.Cell().BorderBottom(0.5f).BorderColor(colorLine).Padding(4).AlignRight().Text(vstDisplay);
                                }
                            });

                            col.Item().PaddingTop(15).PaddingBottom(5).Background(colorBgSoft).Border(0.5f).BorderColor(colorLine).Padding(10).Column(c => {
                                c.Item().Text("BERECHNUNG & AUSWEIS ZUR UMSATZSTEUER-VORANMELDUNG (KUSt)").FontSize(10).Bold().FontFamily(bodyFont).FontColor(colorTextMuted);

                                c.Item().PaddingTop(6).BorderBottom(0.5f).BorderColor(colorLine).PaddingBottom(4).Row(row => {
                                    row.RelativeItem().Text("Umsatzsteuer-Schuld - EÜR Zahlungsstimmung (§ 20):").Bold().FontColor(colorTextMuted);
                                    // This figure includes the VAT on commissions as well as the
                                    // VAT from invoice payments.
                                    row.ConstantItem(120).AlignRight().Text(FormatCurrency(totalVatCollected) + " €").Bold().FontColor(colorTextMain);
                                });
                                c.Item().PaddingTop(8).Background(colorBgSoft).BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(4).Row(row => { 
                                    row.RelativeItem().Text("Abziehbare Vorsteuerbeträge (§ 19 Abs. 4 UStG):").Bold().FontColor(colorTextMuted); 
                                    row.ConstantItem(120).AlignRight().Text(FormatCurrency(totalExp / 7m) + " €").Bold().FontColor(colorTextMain); 
                                });
                            });

                            col.Item().PaddingTop(20).Row(row =>
                            {
                                row.RelativeItem();
                                // The empty relative item pushes the 300-point summary box to the
                                // right edge.
                                row.ConstantItem(300).Column(c =>
                                {
                                    c.Item().Background(colorBgSoft).Border(0.5f).BorderColor(colorLine).Padding(12).Column(c2 =>
                                    {
                                        c2.Item().Text("EINNAHMEN-ÜBERSCHUSS-RECHNUNG (EÜR) - ZUSAMMENFASSUNG").FontSize(11).Bold().FontFamily(bodyFont).FontColor(colorTextMuted);
                                        c2.Item().PaddingTop(5).Text("Dienstleistungen (KZ 210):").Bold().FontColor(colorTextMuted);
                                        c2.Item().PaddingTop(2).Row(rEns => { rEns.RelativeItem().Text("Heilbehandlungen § 4 Nr. 14 UStG (steuerfrei):").FontColor(colorTextMuted); rEns.ConstantItem(100).AlignRight().Text(FormatCurrency(revHeilbehandlung) + " €").FontColor(colorTextMuted); });
                                        c2.Item().PaddingTop(2).Row(rEns => { rEns.RelativeItem().Text("Kleinunternehmer § 19 UStG (steuerfrei):").FontColor(colorTextMuted); rEns.ConstantItem(100).AlignRight().Text(FormatCurrency(revKleinunternehmer) + " €").FontColor(colorTextMuted); });
                                        c2.Item().PaddingTop(2).Row(rEns => { rEns.RelativeItem().Text("Umsatzsteuerpflichtig & Reiner Verkauf (netto):").FontColor(colorTextMuted); rEns.ConstantItem(100).AlignRight().Text(FormatCurrency(revTaxableNet) + " €").FontColor(colorTextMuted); });
                                        c2.Item().PaddingTop(8).Text("Provisionen & Altsystem (KZ 280):").Bold().FontColor(colorTextMuted);
                                        c2.Item().PaddingTop(2).Row(rCom1 => { rCom1.RelativeItem().Text("Provision MedReport (umsatzsteuerpflichtig - netto):").FontColor(colorTextMuted); rCom1.ConstantItem(100).AlignRight().Text(FormatCurrency(totalCommTaxable) + " €").FontColor(colorTextMuted); });
                                        c2.Item().Row(rCom2 => { rCom2.RelativeItem().Text("Provision MedReport (steuerfrei):").FontColor(colorTextMuted); rCom2.ConstantItem(100).AlignRight().Text(FormatCurrency(totalCommTaxFree) + " €").FontColor(colorTextMuted); });
                                        c2.Item().Row(rCom3 => { rCom3.RelativeItem().Text("Provision Altsystem LA Abrechnung (netto):").FontColor(colorTextMuted); rCom3.ConstantItem(100).AlignRight().Text(FormatCurrency(totalAltsystem) + " €").FontColor(colorTextMuted); });
                                        c2.Item().Row(rSonst1 => { rSonst1.RelativeItem().Text("Sonstige Einnahmen (umsatzsteuerpflichtig - netto):").FontColor(colorTextMuted); rSonst1.ConstantItem(100).AlignRight().Text(FormatCurrency(totalSonstigeTaxable) + " €").FontColor(colorTextMuted); });
                                        c2.Item().Row(rSonst2 => { rSonst2.RelativeItem().Text("Sonstige Einnahmen (steuerfrei):").FontColor(colorTextMuted); rSonst2.ConstantItem(100).AlignRight().Text(FormatCurrency(totalSonstigeTaxFree) + " €").FontColor(colorTextMuted); });
                                        // This line shows net income without VAT, while the profit
                                        // below includes it. Income minus expenses as printed
                                        // therefore differs from the profit by totalVatCollected.
                                        c2.Item().PaddingTop(8).Row(r1 => { r1.RelativeItem().Text("Betriebseinnahmen eingegangen:").Bold().FontColor(colorTextMuted); r1.ConstantItem(100).AlignRight().Text(FormatCurrency(totalRev + totalCommNet) + " €").Bold().FontColor(colorTextMuted); });
                                        c2.Item().PaddingTop(2).Row(r2 => { r2.RelativeItem().Text("Ausgaben geleistet:").Bold().FontColor(colorTextMuted); r2.ConstantItem(100).AlignRight().Text("-" + FormatCurrency(totalExp) + " €").Bold().FontColor(colorTextMuted); });
                                        c2.Item().PaddingTop(6).BorderBottom(1).BorderColor(colorLine);
                                        c2.Item().PaddingTop(6).Row(r3 => { r3.RelativeItem().Text("GEWINN NACH EÜR:").Bold().FontColor(colorTextMain); r3.ConstantItem(100).AlignRight().Text(FormatCurrency(totalProfit) + " €").Bold().FontColor(colorTextMain); });
                                    });
                                });
                            });

                        });

                        page.Footer().Element(container =>
                        {
                            // The footer is laid out as one unit and is never split.
                            container.AlignLeft().ShowEntire().Text(text =>
                            {
                                text.DefaultTextStyle(TextStyle.Default.FontSize(7).FontFamily(bodyFont).FontColor(colorTextMuted));
                                text.Span($"{CleanText(praxis.PraxisName)} \u2022 EÜR ");

                                if (praxis != null)
                                {
                                    if (praxis.ShowAdresseInFooter)
                                    {
                                        string footerName = praxis.PraxisName;
                                        if (praxis.HideTextInHeader)
                                        {
                                            footerName = "";
                                        }
                                        // The Zusatz is appended with " / " only when it is set
                                        // and the header text is not hidden.
                                        string pFooterAdr = CleanText(footerName + (!string.IsNullOrWhiteSpace(praxis.PraxisZusatz) && !praxis.HideTextInHeader ? " / " + praxis.PraxisZusatz : "") + ", " + praxis.FullAddress);
                                        text.Span(" \u2022 " + pFooterAdr);
                                    }
                                    if (praxis.ShowKontaktInFooter)
                                    {
                                        // Each contact part starts with a space. Parts after the
                                        // first are separated by " / ".
                                        string pCont = "";
                                        if (!string.IsNullOrWhiteSpace(praxis.Telefon)) pCont += " Tel: " + praxis.Telefon;
                                        if (!string.IsNullOrWhiteSpace(praxis.Email))
                                        {
                                            if (!string.IsNullOrWhiteSpace(pCont)) pCont += " / ";
                                            pCont += " E-Mail: " + praxis.Email;
                                        }
                                        if (!string.IsNullOrWhiteSpace(praxis.Webseite))
                                        {
                                            if (!string.IsNullOrWhiteSpace(pCont)) pCont += " / ";
                                            pCont += " " + CleanText(praxis.Webseite);
                                        }
                                        if (!string.IsNullOrWhiteSpace(pCont)) text.Span(" \u2022" + pCont);
                                    }
                                    if (praxis.ShowLogoInFooter)
                                    {
                                        string? footerLogoPath = ResolveAssetPath(praxis.LogoPath);
                                        if (!string.IsNullOrEmpty(footerLogoPath) && File.Exists(footerLogoPath))
                                        {
                                            // The separator is emitted before the image is tried,
                                            // so it stays even if the logo fails and is skipped.
                                            text.Span(" \u2022 ");
                                            try
                                            {
                                                // FooterLogoScale may be given with or without "%".
                                                // Unparsable text gives 100, then the value is
                                                // clamped to 25–200. The height is 18 points and the
                                                // width 120 points times that percentage: "150%"
                                                // gives 27×180, "10%" becomes 25 and gives 4.5×30.
                                                string pFtrHeightStr = praxis?.FooterLogoScale ?? "100%";
                                                float pFtrPct = 100f;
                                                string pNumStr = pFtrHeightStr.Replace("%", "").Trim();
                                                if (float.TryParse(pNumStr, out float parsedPct)) pFtrPct = parsedPct;
                                                pFtrPct = Math.Clamp(pFtrPct, 25f, 200f);
                                                
                                                float pFtrAbsoluteHeight = 18f * (pFtrPct / 100f);

                                                text.Element(c => {
                                                    c.Height(pFtrAbsoluteHeight, Unit.Point).Width(120 * (pFtrPct / 100f), Unit.Point).Image(footerLogoPath).FitArea();
                                                });
                                            }
                                            catch { }
                                        }
                                    }
                                    if (praxis.ShowTaxNumberInFooter)
                                    {
                                        // Tax number and bank details print at 7.5 points,
                                        // slightly larger than the 7-point footer default.
                                        string pTaxStr = praxis.GetSteuerLegal();
                                        if (!string.IsNullOrWhiteSpace(pTaxStr)) text.Span(" \u2022 " + pTaxStr).FontSize(7.5f);
                                    }
                                    if (praxis.ShowBankInFooter)
                                    {
                                        string pBnkFooterStr = "";
                                        // Each bank part carries a trailing space, which is
                                        // trimmed before printing.
                                        if (!string.IsNullOrWhiteSpace(praxis.Bank)) pBnkFooterStr += " Bank: " + praxis.Bank + " ";
                                        if (!string.IsNullOrWhiteSpace(praxis.Iban)) pBnkFooterStr += " IBAN: " + praxis.Iban + " ";
                                        if (!string.IsNullOrWhiteSpace(praxis.Bic)) pBnkFooterStr += " BIC: " + praxis.Bic + " ";
                                        if (!string.IsNullOrWhiteSpace(pBnkFooterStr)) text.Span(" \u2022 " + pBnkFooterStr.Trim()).FontSize(7.5f);
                                    }
                                }
                            });
                        });
                    });
                }).GeneratePdf(targetPath);
            });
        }
    }
}
