/*
 * Builds an income-surplus report PDF for a date range. It loads the practice settings and, for a
 * secondary profile, copies that profile's header, bank and logo data over them. It then filters
 * invoices, expenses and commissions by profile and practitioner, drops most storno invoices, and
 * expands invoices into dated payment flows. From those it totals revenue by tax category,
 * commissions, expenses, reverse-charge figures and monthly chart series with scaled axes. All
 * results are copied into fields of a StatisticsReportBuilder, whose GeneratePdf runs on a
 * background task, so every field must be set before that call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// profileId "ALL" disables profile filtering and "MAIN" skips the secondary-profile
        /// lookup. For practitionerFilter, blank, "ALL", "Alle Behandler" and "Alle Behandler
        /// (Gesamtpraxis)" all mean no practitioner filter. The list parameters are replaced by
        /// filtered copies with Where/ToList rather than edited in place.
        /// </summary>
        public async Task GenerateEurPdfAsync(DateTime startDate, DateTime endDate, List<InvoiceEntity> allInvoices, Dictionary<string, string> patientNames, List<CashbookEntryEntity> allExpenses, List<CommissionEntity> allCommissions, string targetPath, string profileId = "ALL", string profileName = "Alle Geschäftszweige", string practitionerFilter = "ALL")
        {
            // Force load custom header/footer settings
            var praxis = GetPraxisSettings();
            // These defaults apply only when profileId is "ALL"; every other profile starts from
            // the passed profileName.
            string docTitleSub = "Alle Geschäftszweige (Gesamt)";
            string einnahmenTitel = "Einnahmen";
            if (profileId != "ALL")
            {
                docTitleSub = profileName;
                if (profileId != "MAIN")
                {
                    // For "MAIN", or when ZusatzProfile is null or holds no matching Id, the
                    // subtitle stays profileName and the practice settings are left unchanged.
                    var prof = praxis.ZusatzProfile?.FirstOrDefault(p => p.Id == profileId);
                    if (prof != null)
                    {
                        docTitleSub = prof.ProfilName;
                        // The revenue heading switches to the commercial-activity wording when the
                        // profile's exemption text does not contain "Heilpraktiker".
                        if (!prof.UmsatzsteuerBefreiung.Contains("Heilpraktiker")) einnahmenTitel = "Einnahmen aus gewerblicher Tätigkeit";
                        // Optional: override tax number or other settings if needed for report header
                        if (!string.IsNullOrWhiteSpace(prof.Steuernummer)) praxis.Steuernummer = prof.Steuernummer;
                        // Text fields are overridden only when the profile value is not blank, so
                        // empty profile fields fall back to the main practice data.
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
                            // Unlike the text fields above, the logo scale, offsets and
                            // HideTextInHeader are copied unconditionally once HasAbweichendeDaten
                            // is set.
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
            // Only the body font and colour come from the resolved typography; the muted, line and
            // background colours below are fixed values.
            string bodyFont = typo.BodyFont;
            string colorTextMain = typo.BodyColor;
            string colorTextMuted = "#666666";
            string colorLine = "#EAE6DF";
            string colorBgSoft = "#F9F9F9";
            // __BASIS_HEADER_VORLAGE_END__
            var builder = new StatisticsReportBuilder { service = this, praxis = praxis, allInvoices = allInvoices, profileId = profileId };

            // Filter analytics by profile
            if (profileId != "ALL")
            {
                // Profile filtering happens after the builder was created with the unfiltered
                // invoice list; the builder's list is replaced again further down.
                allInvoices = allInvoices.Where(i => i.ProfilId == profileId).ToList();
                allExpenses = allExpenses.Where(e => e.ProfilId == profileId).ToList();
                allCommissions = allCommissions.Where(c => c.ProfilId == profileId).ToList();
            }

            // All sentinel comparisons ignore case, so "all" also means no practitioner filter.
            bool isPractitionerFiltered = !string.IsNullOrWhiteSpace(practitionerFilter)
                && !string.Equals(practitionerFilter, "ALL", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(practitionerFilter, "Alle Behandler", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(practitionerFilter, "Alle Behandler (Gesamtpraxis)", StringComparison.OrdinalIgnoreCase);
            // "UNASSIGNED" and "Ohne Zuordnung" both print as "Ohne Zuordnung"; any other value
            // prints as given, and null prints "Alle Behandler".
            string practitionerFilterText = string.Equals(practitionerFilter, "UNASSIGNED", StringComparison.OrdinalIgnoreCase) || string.Equals(practitionerFilter, "Ohne Zuordnung", StringComparison.OrdinalIgnoreCase) ? "Ohne Zuordnung" : (practitionerFilter ?? "Alle Behandler");

            if (isPractitionerFiltered)
            {
                docTitleSub += $" | Behandler: {practitionerFilterText}";
                // Expenses survive the practitioner filter only when their BelegNummer matches,
                // ignoring case, the number of a remaining invoice. Commissions are dropped
                // entirely, so every commission total and commission chart value becomes zero.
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
            // Both bounds are inclusive. This billed list is taken before the storno filtering
            // below, so storno invoices dated in the period are part of this total.
            decimal practitionerBilledTotal = practitionerBilledInPeriod.Sum(i => i.SummeBrutto);
            // An invoice counts as open only by a missing ZahlungsDatum, regardless of any partial
            // BetragBezahlt.
            var practitionerOpenInPeriod = practitionerBilledInPeriod
                .Where(i => i.ZahlungsDatum == null)
                .ToList();
            decimal practitionerOpenTotal = practitionerOpenInPeriod.Sum(i => i.SummeBrutto);

            var filteredInvoices = new List<InvoiceEntity>();
            foreach (var inv in allInvoices)
            {
                // A storno invoice is kept only when its original is found through
                // StornoReferenceId, that original was paid (ZahlungsDatum set or BetragBezahlt
                // above zero), and no expense carries the storno's own number as BelegNummer.
                // Storno invoices whose original is missing are dropped. All non-storno invoices
                // pass unchanged.
                if (inv.Zahlart == "Storno")
                {
                    var original = allInvoices.FirstOrDefault(x => x.Id == inv.StornoReferenceId);
                    if (original != null)
                    {
                        bool originalWasPaid = original.ZahlungsDatum != null || original.BetragBezahlt > 0;
                        // This check uses the expense list after profile and practitioner
                        // filtering, so an expense removed by those filters does not count here.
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
            // The builder must see the storno-filtered list, because later calls such as
            // GetTaxCategory and the PDF output read from it.
            builder.allInvoices = allInvoices;

            var periodFlows = allInvoices
                .SelectMany(i => 
                {
                    // The dunning fee is passed into the flows only from the configured reminder
                    // level (MahngebuehrAbStufe) on and only if it has not been waived.
                    decimal fee = i.ReminderLevel >= praxis.MahngebuehrAbStufe && !i.IsMahngebuehrErlassen ? praxis.Mahngebuehr : 0m;
                    // The unnamed flow tuple items are given names here; only flows whose payment
                    // date falls inside the inclusive period survive, so one invoice can add
                    // several flows, or none.
                    return i.GetRevenueFlowsWithTax(fee).Select(f => (Invoice: i, PaymentDate: f.Item1, PaidAmount: f.Item2, NetRevenue: f.Item3, VatCollected: f.Item4));
                })
                .Where(x => x.PaymentDate >= startDate && x.PaymentDate <= endDate)
                .OrderBy(x => x.PaymentDate)
                .ToList();

            // Expenses and commissions are selected by their own booking date, inclusive at both
            // ends, independent of any invoice dates.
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
            foreach (var flow in periodFlows)
            {
                // A flow with any collected VAT lands in the taxable bucket whatever its category.
                // Example: NetRevenue 100 with VatCollected 19 on an invoice categorised
                // "Kleinunternehmer" adds 100 to revTaxableNet. Every category other than
                // "Taxable" and "Kleinunternehmer" falls into revHeilbehandlung.
                string treatment = builder.GetTaxCategory(flow.Invoice);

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

            // This includes expenses booked as VAT paid to the tax office, which are also summed
            // separately into paidVatKz186 below.
            decimal totalExp = periodExpenses.Sum(e => e.BetragAusgang);

            // Keys are matched exactly. A commission with any other key still counts in
            // totalCommNet and totalCommTax but in none of the split totals below.
            var commMR = periodCommissions.Where(c => c.KategorieKey == "Provision").ToList();
            var commLA = periodCommissions.Where(c => c.KategorieKey == "Altsystem").ToList();
            var commSonst = periodCommissions.Where(c => c.KategorieKey == "Sonstige").ToList();

            // The split depends only on the sign of MwStBetrag: zero or negative VAT counts as
            // tax-free.
            decimal totalCommTaxable = commMR.Where(c => c.MwStBetrag > 0).Sum(c => c.BetragNetto);
            decimal totalCommTaxFree = commMR.Where(c => c.MwStBetrag <= 0).Sum(c => c.BetragNetto);
            decimal totalAltsystem = commLA.Sum(c => c.BetragNetto);
            decimal totalSonstigeTaxable = commSonst.Where(c => c.MwStBetrag > 0).Sum(c => c.BetragNetto);
            decimal totalSonstigeTaxFree = commSonst.Where(c => c.MwStBetrag <= 0).Sum(c => c.BetragNetto);

            decimal totalCommNet = periodCommissions.Sum(c => c.BetragNetto);
            decimal totalCommTax = periodCommissions.Sum(c => c.MwStBetrag);

            // In EÜR: inflows count net revenue, commissions and the collected VAT.
            decimal totalVatCollected = periodFlows.Sum(x => x.VatCollected) + totalCommTax;
            // Example: revenue 10,000, commissions 500, collected VAT 1,995 and expenses 4,000
            // give a profit of 8,495.
            decimal totalProfit = totalRev + totalCommNet + totalVatCollected - totalExp;

            // Blank categories are grouped under "Sonstige Ausgaben", and the groups are sorted by
            // name with the default string comparer.
            var expGroups = periodExpenses
                .GroupBy(e => string.IsNullOrWhiteSpace(e.Kategorie) ? "Sonstige Ausgaben" : e.Kategorie)
                .Select(g => new { Kat = g.Key, Sum = g.Sum(e => e.BetragAusgang) })
                .OrderBy(g => g.Kat)
                .ToList();

            // These reverse-charge accumulators stay zero unless an expense's TaxTreatment matches
            // one of the two values below, ignoring case.
            decimal rcEuNet = 0, rcEuTax = 0, rcOtherNet = 0, rcOtherTax = 0, rcKz67 = 0;
            decimal paidVatKz186 = 0;
            foreach (var e in periodExpenses)
            {
                if (BusinessAnalyticsService.IsPaidVatToTaxOfficeCategory(e.Kategorie))
                {
                    paidVatKz186 += e.BetragAusgang;
                }
                // Reverse-charge tax counts into rcKz67 only when the builder considers the
                // expense's profile taxable.
                bool isClaimable = builder.IsExpenseProfileTaxable(e.ProfilId);

                if (string.Equals(e.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase))
                {
                    // A rate of zero or less falls back to 0.19. A stored non-zero tax amount
                    // wins; otherwise the amount is computed and rounded half away from zero, e.g.
                    // 123.45 × 0.19 = 23.4555 gives 23.46.
                    decimal rcRate = e.ReverseChargeTaxRate > 0 ? e.ReverseChargeTaxRate : 0.19m;
                    decimal rcAmt = e.ReverseChargeTaxAmount != 0 ? e.ReverseChargeTaxAmount : Math.Round(e.BetragAusgang * rcRate, 2, MidpointRounding.AwayFromZero);

                    rcEuNet += e.BetragAusgang;
                    rcEuTax += rcAmt;
                    if (isClaimable) rcKz67 += rcAmt;
                }
                else if (string.Equals(e.TaxTreatment, "ReverseChargeOther", StringComparison.OrdinalIgnoreCase))
                {
                    // Same rate and amount rules as the EU branch, kept in separate totals.
                    decimal rcRate = e.ReverseChargeTaxRate > 0 ? e.ReverseChargeTaxRate : 0.19m;
                    decimal rcAmt = e.ReverseChargeTaxAmount != 0 ? e.ReverseChargeTaxAmount : Math.Round(e.BetragAusgang * rcRate, 2, MidpointRounding.AwayFromZero);

                    rcOtherNet += e.BetragAusgang;
                    rcOtherTax += rcAmt;
                    if (isClaimable) rcKz67 += rcAmt;
                }
            }
            // The net amounts are truncated toward zero to whole units, e.g. 1234.99 gives 1234
            // and -5.70 gives -5.
            decimal rcKz46 = rcEuNet >= 0 ? Math.Floor(rcEuNet) : Math.Ceiling(rcEuNet);
            decimal rcKz84 = rcOtherNet >= 0 ? Math.Floor(rcOtherNet) : Math.Ceiling(rcOtherNet);
            // Example: 19.00 EU tax plus 0 other tax, with 19.00 claimable, gives 0.00 payable.
            decimal rcNetPayable = Math.Round(rcEuTax + rcOtherTax - rcKz67, 2);

            // Charts Data Preparation
            var monthsToProcess = new List<DateTime>();
            // Months run from the first day of the start month up to and including the month of
            // endDate, because that month's first day is never after endDate.
            var currentMonth = new DateTime(startDate.Year, startDate.Month, 1);
            while (currentMonth <= endDate)
            {
                monthsToProcess.Add(currentMonth);
                currentMonth = currentMonth.AddMonths(1);
            }
            // Ranges longer than 15 months keep only the last 12; a range of exactly 15 months
            // keeps all 15.
            if (monthsToProcess.Count > 15) monthsToProcess = monthsToProcess.Skip(monthsToProcess.Count - 12).ToList();

            var chart1Data = new List<(string Month, decimal Rev, decimal Exp)>();
            var chart2Data = new List<(string Month, decimal Rev, decimal LastYearRev)>();

            foreach (var m in monthsToProcess)
            {
                // The label is formatted with the current culture, so month names follow the
                // system language.
                string label = m.ToString("MMM yy");
                decimal rev = periodFlows
                    .Where(x => x.PaymentDate.Year == m.Year && x.PaymentDate.Month == m.Month)
                    .Sum(x => x.NetRevenue);
                decimal comm = periodCommissions
                    .Where(c => c.Datum.Year == m.Year && c.Datum.Month == m.Month)
                    .Sum(c => c.BetragNetto);
                decimal exp = periodExpenses.Where(e => e.Datum.Year == m.Year && e.Datum.Month == m.Month).Sum(e => e.BetragAusgang);
                // Both charts plot net flow revenue plus net commissions; collected VAT is left
                // out.
                chart1Data.Add((label, rev + comm, exp));

                DateTime lastYearMonth = m.AddYears(-1);
                decimal revLastYear = 0;
                // Last year's figures are read from all storno-filtered invoices, not the period
                // flows, so they are not limited by startDate and endDate.
                foreach (var inv in allInvoices)
                {
                    // This fee also excludes cancelled and storno invoices, which the period flows
                    // above do not check.
                    decimal fee = inv.ReminderLevel >= praxis.MahngebuehrAbStufe && !inv.IsMahngebuehrErlassen && !inv.IsCanceled && inv.Zahlart != "Storno" ? praxis.Mahngebuehr : 0m;
                    var flows = inv.GetRevenueFlowsWithTax(fee);
                    foreach (var flow in flows)
                    {
                        if (flow.Date.Year == lastYearMonth.Year && flow.Date.Month == lastYearMonth.Month)
                        {
                            revLastYear += flow.NetAmount;
                        }
                    }
                }
                // This uses the commission list after profile and practitioner filtering, so it is
                // empty when a practitioner filter is active.
                decimal commLastYear = allCommissions
                    .Where(c => c.Datum.Year == lastYearMonth.Year && c.Datum.Month == lastYearMonth.Month)
                    .Sum(c => c.BetragNetto);

                chart2Data.Add((label, rev + comm, revLastYear + commLastYear));
            }

            // With no months the maximum defaults to 1, which selects a step of 100.
            decimal maxVal1 = chart1Data.Any() ? chart1Data.Max(x => Math.Max(x.Rev, x.Exp)) : 1m;
            decimal stepSize1 = 500m;
            // The step grows with the peak value. Example: a maximum of 12,300 selects 5,000,
            // rounds up to 15,000 and gives 3 steps. The initial 500 is always overwritten.
            if (maxVal1 > 50000m) stepSize1 = 20000m;
            else if (maxVal1 > 20000m) stepSize1 = 10000m;
            else if (maxVal1 > 10000m) stepSize1 = 5000m;
            else if (maxVal1 > 5000m) stepSize1 = 2000m;
            else if (maxVal1 > 2500m) stepSize1 = 1000m;
            else if (maxVal1 > 1000m) stepSize1 = 500m;
            else if (maxVal1 > 500m) stepSize1 = 200m;
            else stepSize1 = 100m;

            decimal roundedMax1 = Math.Ceiling(maxVal1 / stepSize1) * stepSize1;
            // A maximum of zero or less rounds to zero, e.g. -50 / 100 rounds up to 0, so the axis
            // is forced to one step to keep a non-zero height.
            if (roundedMax1 == 0) roundedMax1 = stepSize1;
            int steps1 = (int)(roundedMax1 / stepSize1);

            // The second chart is scaled the same way over current and previous-year values.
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
            // start is 1 January and the end is 31 December. Otherwise the exact dd.MM.yyyy range
            // is printed.
            string periodText = startDate.Year == endDate.Year && startDate.Month == 1 && startDate.Day == 1 && endDate.Day == 31 && endDate.Month == 12
                ? $"Geschäftsjahr {startDate.Year}"
                : $"{startDate:dd.MM.yyyy} - {endDate:dd.MM.yyyy}";

            // The builder only reads these fields, so each value used during rendering must be
            // assigned here before GeneratePdf starts.
            builder.startDate = startDate; builder.endDate = endDate; builder.practitionerFilter = practitionerFilter;
            builder.typo = typo; builder.isPractitionerFiltered = isPractitionerFiltered; builder.docTitleSub = docTitleSub; builder.periodText = periodText;
            builder.colorBgSoft = colorBgSoft; builder.colorTextMuted = colorTextMuted; builder.colorTextMain = colorTextMain; builder.colorLine = colorLine;
            builder.totalRev = totalRev; builder.totalCommNet = totalCommNet; builder.totalExp = totalExp; builder.totalProfit = totalProfit;
            builder.practitionerBilledInPeriod = practitionerBilledInPeriod; builder.practitionerBilledTotal = practitionerBilledTotal;
            builder.practitionerOpenInPeriod = practitionerOpenInPeriod; builder.practitionerOpenTotal = practitionerOpenTotal;
            // The chart lists are copied into new lists of the builder's tuple shape, so the
            // builder does not share the local lists.
            builder.steps1 = steps1; builder.stepSize1 = stepSize1; builder.roundedMax1 = roundedMax1; builder.chart1Data = chart1Data.Select(x => (x.Month, x.Rev, x.Exp)).ToList();
            builder.steps2 = steps2; builder.stepSize2 = stepSize2; builder.roundedMax2 = roundedMax2; builder.chart2Data = chart2Data.Select(x => (x.Month, x.Rev, x.LastYearRev)).ToList();
            builder.revHeilbehandlung = revHeilbehandlung; builder.revKleinunternehmer = revKleinunternehmer; builder.revTaxableNet = revTaxableNet;
            builder.totalAltsystem = totalAltsystem; builder.totalCommTaxable = totalCommTaxable; builder.totalCommTaxFree = totalCommTaxFree;
            builder.totalSonstigeTaxable = totalSonstigeTaxable; builder.totalSonstigeTaxFree = totalSonstigeTaxFree; builder.totalVatCollected = totalVatCollected;
            builder.expGroups = expGroups.Select(g => (g.Kat, g.Sum)).ToList();
            builder.rcEuNet = rcEuNet; builder.rcOtherNet = rcOtherNet; builder.paidVatKz186 = paidVatKz186; builder.rcEuTax = rcEuTax; builder.rcKz46 = rcKz46;
            builder.rcOtherTax = rcOtherTax; builder.rcKz84 = rcKz84; builder.rcKz67 = rcKz67; builder.rcNetPayable = rcNetPayable; builder.einnahmenTitel = einnahmenTitel;
            // The flows are passed in payment-date order, with the invoice object kept for
            // per-line details.
            builder.periodFlows = periodFlows.Select(x => (x.Invoice, x.PaymentDate, x.PaidAmount, x.NetRevenue, x.VatCollected)).ToList();
            // patientNames is passed through without change, and targetPath is where the builder
            // writes the finished PDF.
            builder.patientNames = patientNames; builder.periodCommissions = periodCommissions; builder.periodExpenses = periodExpenses; builder.targetPath = targetPath;

            // Document assembly on background thread; a failure surfaces through the awaited task.
            await Task.Run(builder.GeneratePdf);
        }
    }
}
