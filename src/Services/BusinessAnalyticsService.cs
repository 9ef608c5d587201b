/*
 * Builds one business evaluation report (BWA) for a year and a profile from lists the caller has
 * already loaded, and reads no storage itself. It filters the raw data by profile and decides
 * which storno invoices count. Invoice amounts come from each invoice's dated revenue flows. Those
 * flows feed the current-year and prior-year totals, the monthly and quarterly timeline, the
 * forecast and break-even figures, and the turnover-tax regime and small-business threshold
 * status. The same filtered lists then feed the expense categories, revenue streams, hourly rates,
 * payment methods, insurance and customer statistics, and receivables aging. Static helpers below
 * turn free-text categories, payment kinds and insurance states into fixed labels, SKR03 account
 * numbers or icons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Static and without fields, so every call of BuildReport works only on its arguments and on
    /// the local lists and local functions it creates.
    /// </summary>
    public static class BusinessAnalyticsService
    {
        /// <summary>
        /// Berechnet den vollständigen Unternehmens-BWA-Report für ein Geschäftsjahr.
        /// Führt keine Datenbank-Zugriffe durch – erhält die bereits geladenen Rohdaten.
        /// </summary>
        public static BusinessAnalyticsReport BuildReport(
            int year,
            string profileId,
            string profileName,
            decimal taxReserveRatePercent,
            List<InvoiceEntity> allInvoicesRaw,
            List<InvoiceItemEntity> allInvoiceItems,
            List<CashbookEntryEntity> allCashbookRaw,
            List<CommissionEntity> allCommissionsRaw,
            List<RecurringExpenseEntity> allRecurringRaw,
            List<PatientEntity> allPatients,
            List<AppointmentEntity> allAppointments,
            PracticeSettingsModel praxisSettings)
        {
            // The tax reserve rate is held to 0–60: an input of 75 is stored as 60, and an input
            // of −5 is stored as 0.
            var report = new BusinessAnalyticsReport
            {
                Year = year,
                ProfileId = profileId,
                ProfileName = profileName,
                TaxReserveRatePercent = Math.Clamp(taxReserveRatePercent, 0m, 60m)
            };

            // Used only to produce German month names for the monthly rows. The N1/N2 number
            // formats in the interpolated texts below use the current thread culture, not this
            // one.
            var culture = CultureInfo.GetCultureInfo("de-DE");

            // 1. FILTERUNG NACH FIRMA/PROFIL UND STORNOS
            var invoices = profileId != "ALL"
                ? allInvoicesRaw.Where(i => i.ProfilId == profileId).ToList()
                : allInvoicesRaw.ToList();

            // "ALL" is the sentinel for no profile filter. ProfilId is compared with ordinal ==,
            // so the match is case-sensitive, unlike the case-insensitive lookup of extra profiles
            // further down. In both branches the result is a new list, so the caller's lists are
            // not changed.
            var cashbook = profileId != "ALL"
                ? allCashbookRaw.Where(c => c.ProfilId == profileId).ToList()
                : allCashbookRaw.ToList();

            var commissions = profileId != "ALL"
                ? allCommissionsRaw.Where(c => c.ProfilId == profileId).ToList()
                : allCommissionsRaw.ToList();

            // Inactive recurring expenses are dropped in both branches, so they never reach the
            // fixed-cost calculation.
            var recurrings = profileId != "ALL"
                ? allRecurringRaw.Where(r => r.ProfilId == profileId && r.IsActive).ToList()
                : allRecurringRaw.Where(r => r.IsActive).ToList();

            // Stornos nur übernehmen, wenn die Originalrechnung bezahlt wurde und der Storno nicht im Kassenbuch steht
            var validInvoices = new List<InvoiceEntity>();
            // Every non-storno invoice is kept, including canceled ones; IsCanceled is filtered
            // later by each section that needs it. A storno is kept only when three things hold:
            // its original is found, that original shows a payment date or an amount paid above
            // zero, and no cashbook entry carries the storno's invoice number as its receipt
            // number.
            foreach (var inv in invoices)
            {
                if (inv.Zahlart == "Storno")
                {
                    // The original is searched in the profile-filtered list, so a storno whose
                    // original belongs to another profile is dropped when a single profile is
                    // selected. Each storno scans the whole list.
                    var stornoTarget = invoices.FirstOrDefault(x => x.Id == inv.StornoReferenceId);
                    if (stornoTarget != null && (stornoTarget.ZahlungsDatum.HasValue || stornoTarget.BetragBezahlt > 0m))
                    {
                        // If any cashbook entry already uses this storno number as its
                        // BelegNummer, the storno stays out of every invoice-based figure below.
                        if (!cashbook.Any(e => e.BelegNummer == inv.RechnungsNummer))
                            validInvoices.Add(inv);
                    }
                }
                else
                {
                    validInvoices.Add(inv);
                }
            }

            // =====================================================================
            // YEAR-OVER-YEAR & REVENUE GROWTH CALCULATIONS
            // =====================================================================

            decimal ReminderFee(InvoiceEntity inv)
            {
                // The reminder fee that is added to an invoice's flows is the flat Mahngebuehr
                // from the settings. It is zero for canceled invoices and stornos, for invoices
                // whose reminder level is below MahngebuehrAbStufe, and for invoices where the fee
                // is waived. Example: with AbStufe 2, level 1 adds 0 and level 2 or 3 adds the
                // full fee.
                if (inv.IsCanceled || inv.Zahlart == "Storno") return 0m;
                if (inv.ReminderLevel < praxisSettings.MahngebuehrAbStufe || inv.IsMahngebuehrErlassen) return 0m;
                return praxisSettings.Mahngebuehr;
            }

            // Turns each flow tuple from GetRevenueFlowsWithTax into a named row. The names come
            // from this return type: Item1 is the date, then gross, net and tax. One invoice can
            // produce several flows on different dates, so the year and month of an amount follow
            // the flow date, not the invoice date.
            IEnumerable<(InvoiceEntity Invoice, DateTime Date, decimal Gross, decimal Net, decimal Tax)> GetInvoiceRows(InvoiceEntity inv)
            {
                return inv.GetRevenueFlowsWithTax(ReminderFee(inv))
                    .Select(f => (inv, f.Item1, f.Item2, f.Item3, f.Item4));
            }

            // The flows are computed again for the prior-year list. Both lists include the
            // reminder fee from ReminderFee.
            var currentYearInvoiceRows = validInvoices
                .SelectMany(GetInvoiceRows)
                .Where(f => f.Date.Year == year)
                .ToList();

            var prevYearInvoiceRows = validInvoices
                .SelectMany(GetInvoiceRows)
                .Where(f => f.Date.Year == year - 1)
                .ToList();

            // Commissions are assigned to a year only by their Datum.
            var currentYearCommissions = commissions.Where(c => c.Datum.Year == year).ToList();
            var prevYearCommissions = commissions.Where(c => c.Datum.Year == year - 1).ToList();

            // Only entries with a nonzero outgoing amount count as expenses, and negative outgoing
            // amounts are kept, so they lower the totals. Incoming cashbook amounts play no part
            // in this report.
            var currentYearExpenses = cashbook.Where(c => c.Datum.Year == year && c.BetragAusgang != 0m).ToList();
            var prevYearExpenses = cashbook.Where(c => c.Datum.Year == year - 1 && c.BetragAusgang != 0m).ToList();

            report.TotalInvoicesRevenue = currentYearInvoiceRows.Sum(f => f.Net); // Ohne USt (nur bei Regelbesteuerung > 0)
            report.TotalCommissionsRevenue = currentYearCommissions.Sum(c => c.BetragNetto);
            // Revenue is net throughout: net invoice flows plus net commission amounts.
            report.TotalRevenue = report.TotalInvoicesRevenue + report.TotalCommissionsRevenue;

            report.TotalExpenses = currentYearExpenses.Sum(e => e.BetragAusgang);
            // Collected VAT is the tax share of this year's invoice flows plus the VAT amount of
            // this year's commissions.
            report.VatCollected = currentYearInvoiceRows.Sum(f => f.Tax) + currentYearCommissions.Sum(c => c.MwStBetrag);

            report.PrevYearRevenue = prevYearInvoiceRows.Sum(f => f.Net) + prevYearCommissions.Sum(c => c.BetragNetto);
            report.PrevYearExpenses = prevYearExpenses.Sum(e => e.BetragAusgang);

            // The growth percentage is formed only when the prior-year revenue is positive, which
            // avoids dividing by zero. Example: 55,000 this year against 50,000 last year gives
            // (5,000 / 50,000) × 100 = 10.0, shown as "+10.0 %". A decline keeps the minus sign
            // from the number format, so "+" is only prefixed for results of zero or more.
            if (report.PrevYearRevenue > 0m)
            {
                decimal yoy = Math.Round(((report.TotalRevenue - report.PrevYearRevenue) / report.PrevYearRevenue) * 100m, 1);
                report.RevenueYoYText = $"{(yoy >= 0m ? "+" : "")}{yoy:N1} % ggü. {year - 1} ({report.PrevYearRevenue:N2} €)";
            }
            else
            {
                report.RevenueYoYText = $"Vorjahr ({year - 1}): {report.PrevYearRevenue:N2} €";
            }

            // TotalProfit, PrevYearProfit and ProfitMarginPercent are not assigned in this method.
            // They are read here only after the revenue and expense totals above have been set.
            if (report.PrevYearProfit != 0m)
            {
                // Dividing by the absolute value of the prior profit keeps the direction of the
                // change correct after a loss year. Example: prior −10,000 and current 5,000 gives
                // (15,000 / 10,000) × 100 = +150.0 %. With a prior profit of exactly zero, the
                // margin text is shown instead.
                decimal profitYoy = Math.Round(((report.TotalProfit - report.PrevYearProfit) / Math.Abs(report.PrevYearProfit)) * 100m, 1);
                report.ProfitYoYText = $"{(profitYoy >= 0m ? "+" : "")}{profitYoy:N1} % ggü. {year - 1} ({report.PrevYearProfit:N2} €)";
            }
            else
            {
                report.ProfitYoYText = $"Marge: {report.ProfitMarginPercent:N1} % vom Umsatz";
            }

            // =====================================================================
            // MONTHLY BWA TIMELINE & QUARTERLY AGGREGATION
            // =====================================================================

            var monthlyRows = new List<BwaMonthRow>();
            // Always exactly twelve rows, one per month, including months without data. Each month
            // rescans the year lists with its own Where filters.
            for (int m = 1; m <= 12; m++)
            {
                // The first of the month serves only to format names, for example "Januar" for
                // MMMM in de-DE.
                var monthStart = new DateTime(year, m, 1);

                decimal revInv = currentYearInvoiceRows.Where(f => f.Date.Month == m).Sum(f => f.Net);
                decimal revComm = currentYearCommissions.Where(c => c.Datum.Month == m).Sum(c => c.BetragNetto);
                decimal expMonth = currentYearExpenses.Where(e => e.Datum.Month == m).Sum(e => e.BetragAusgang);

                // Counts distinct invoice Ids that have at least one flow in the month. An invoice
                // with two flows in the same month counts once, but an invoice whose flows fall in
                // two months counts in both.
                int countInv = currentYearInvoiceRows.Where(f => f.Date.Month == m).Select(f => f.Invoice.Id).Distinct().Count();

                // Vorjahresvergleich gleicher Monat
                decimal prevRevInv = prevYearInvoiceRows.Where(f => f.Date.Month == m).Sum(f => f.Net);
                decimal prevRevComm = prevYearCommissions.Where(c => c.Datum.Month == m).Sum(c => c.BetragNetto);
                decimal prevExpMonth = prevYearExpenses.Where(e => e.Datum.Month == m).Sum(e => e.BetragAusgang);

                // Each row stores the same month's prior-year revenue and its prior-year profit,
                // which is prior revenue minus prior expenses.
                monthlyRows.Add(new BwaMonthRow
                {
                    MonthNumber = m,
                    MonthName = monthStart.ToString("MMMM", culture),
                    ShortMonthName = monthStart.ToString("MMM", culture),
                    InvoiceCount = countInv,
                    RevenueInvoices = revInv,
                    RevenueCommissions = revComm,
                    TotalExpenses = expMonth,
                    PrevYearRevenue = prevRevInv + prevRevComm,
                    PrevYearProfit = (prevRevInv + prevRevComm) - prevExpMonth
                });
            }

            // The largest monthly revenue or expense sets the bar scale. The scale is at least 1,
            // so the division never hits zero.
            decimal maxMonthlyVal = Math.Max(1m, monthlyRows.Max(r => Math.Max(r.TotalRevenue, r.TotalExpenses)));
            foreach (var r in monthlyRows)
            {
                // Bars span up to 140 units, with at least 2 so that empty months stay visible.
                // Example: a maximum of 10,000 and a month revenue of 2,500 gives (2,500 / 10,000)
                // × 140 = 35.0. Negative revenue yields a negative ratio that Math.Max raises to
                // 2; negative expenses are set to zero before scaling.
                r.RevenueBarWidth = Math.Max(2d, (double)Math.Round((r.TotalRevenue / maxMonthlyVal) * 140m, 1));
                r.ExpenseBarWidth = Math.Max(2d, (double)Math.Round((Math.Max(0m, r.TotalExpenses) / maxMonthlyVal) * 140m, 1));
            }

            report.MonthlyRows = monthlyRows;

            // Quartale
            for (int q = 1; q <= 4; q++)
            {
                // Quarter q covers months startM to startM + 2. For example, q = 3 gives startM =
                // 7, so July to September. The quarter rows reuse BwaMonthRow, with MonthNumber
                // holding the quarter number and IsSummaryRow marking them. Their values are sums
                // of the monthly rows, and no bar widths are set for them.
                int startM = (q - 1) * 3 + 1;
                var inQ = monthlyRows.Where(m => m.MonthNumber >= startM && m.MonthNumber <= startM + 2).ToList();
                report.QuarterlyRows.Add(new BwaMonthRow
                {
                    MonthNumber = q,
                    MonthName = $"{q}. Quartal (Q{q})",
                    ShortMonthName = $"Q{q}",
                    IsSummaryRow = true,
                    InvoiceCount = inQ.Sum(x => x.InvoiceCount),
                    RevenueInvoices = inQ.Sum(x => x.RevenueInvoices),
                    RevenueCommissions = inQ.Sum(x => x.RevenueCommissions),
                    TotalExpenses = inQ.Sum(x => x.TotalExpenses),
                    PrevYearRevenue = inQ.Sum(x => x.PrevYearRevenue),
                    PrevYearProfit = inQ.Sum(x => x.PrevYearProfit)
                });
            }

            // =====================================================================
            // KPIs & ZUKUNFTSPROGNOSE (Forecast)
            // =====================================================================

            int elapsedMonths = year < DateTime.Today.Year ? 12 : (year > DateTime.Today.Year ? 1 : Math.Max(1, DateTime.Today.Month));
            // elapsedMonths is 12 for past years, 1 for future years and today's month number for
            // the current year. A month counts if it has positive revenue or expenses or lies
            // within the elapsed months. For past years that makes all 12. For the current year in
            // April with no later data it makes 4, so 20,000 revenue gives an average of 5,000.
            int activeMonthsWithData = Math.Max(1, monthlyRows.Count(m => m.TotalRevenue > 0m || m.TotalExpenses > 0m || m.MonthNumber <= elapsedMonths));
            report.AvgMonthlyRevenue = Math.Round(report.TotalRevenue / activeMonthsWithData, 2);
            report.AvgMonthlyExpenses = Math.Round(report.TotalExpenses / activeMonthsWithData, 2);

            // The current year is extrapolated linearly by day of year over 365, with a floor of
            // 1/12. Example: on day 73 the fraction is 0.2, so 10,000 revenue forecasts 50,000. On
            // day 10 the fraction 10/365 ≈ 0.027 is below 1/12, so the floor applies and revenue
            // is multiplied by 12. Other years report their actual totals.
            if (year == DateTime.Today.Year)
            {
                double fraction = Math.Max(1d / 12d, DateTime.Today.DayOfYear / 365d);
                report.ForecastYearRevenue = Math.Round(report.TotalRevenue / (decimal)fraction, 2);
                report.ForecastYearProfit = Math.Round(report.TotalProfit / (decimal)fraction, 2);
            }
            else
            {
                report.ForecastYearRevenue = report.TotalRevenue;
                report.ForecastYearProfit = report.TotalProfit;
            }

            // Fixkosten & Break-Even
            decimal monthlyRecurringFixed = 0m;
            // Each recurring amount is converted to a monthly rate and rounded to cents before it
            // is summed. Weekly is ×4.33, quarterly ÷3, yearly ÷12, and any other interval text
            // counts as monthly. Examples: 25 weekly gives 108.25, 300 quarterly gives 100.00, 120
            // yearly gives 10.00.
            foreach (var r in recurrings)
            {
                decimal monthlyRate = r.Interval switch
                {
                    "Wöchentlich" => 4.33m,
                    "Vierteljährlich" => 1m / 3m,
                    "Jährlich" => 1m / 12m,
                    _ => 1m
                };
                monthlyRecurringFixed += Math.Round(r.BetragAusgang * monthlyRate, 2);
            }

            // Without recurring costs, or with a sum of zero or less, the average monthly expense
            // serves as fixed costs instead.
            report.MonthlyFixedCostsFromRecurring = monthlyRecurringFixed > 0m ? monthlyRecurringFixed : report.AvgMonthlyExpenses;

            if (report.AvgMonthlyRevenue > 0m && report.MonthlyFixedCostsFromRecurring > 0m)
            {
                // Break-even day is (fixed costs / average revenue) × 30, rounded up and held to
                // 1–31. Example: 1,500 against 4,500 gives 9.999…, so day 10. When costs exceed
                // revenue, for example 6,000 against 4,000, the result of 45 is clamped to 31 and
                // the text reports the shortfall instead of a day.
                int beDay = (int)Math.Ceiling((report.MonthlyFixedCostsFromRecurring / report.AvgMonthlyRevenue) * 30m);
                report.BreakEvenDayOfMonth = Math.Clamp(beDay, 1, 31);

                if (report.AvgMonthlyRevenue >= report.MonthlyFixedCostsFromRecurring)
                    report.BreakEvenSummaryText = $"Ab dem {report.BreakEvenDayOfMonth}. Tag des Monats sind die monatlichen Kosten (Ø {report.MonthlyFixedCostsFromRecurring:N2} €) gedeckt.";
                else
                    report.BreakEvenSummaryText = $"Aktuell übersteigen die durchschnittlichen Monatskosten ({report.MonthlyFixedCostsFromRecurring:N2} €) den Monatsumsatz ({report.AvgMonthlyRevenue:N2} €).";
            }
            else
            {
                // Taken whenever average revenue or fixed costs are zero or below; the day is then
                // set to 1.
                report.BreakEvenDayOfMonth = 1;
                report.BreakEvenSummaryText = "Noch keine laufenden Fixkosten/Abos für Break-Even-Berechnung hinterlegt.";
            }

            // =====================================================================
            // §19 UStG & §4 NR. 14 UStG CO-EXISTENCE (KLEINUNTERNEHMER)
            // =====================================================================

            string ust = !string.IsNullOrWhiteSpace(praxisSettings.UmsatzsteuerBefreiung)
                ? praxisSettings.UmsatzsteuerBefreiung.Trim()
                : "Heilpraktiker (§ 4 Nr. 14 UStG)";

            // A specific extra profile overrides the main settings text when its own text is not
            // blank. "ALL" and "MAIN" always use the main settings, or the default text if those
            // are blank. The profile Id match ignores case.
            if (profileId != "ALL" && profileId != "MAIN" && praxisSettings.ZusatzProfile != null)
            {
                var profile = praxisSettings.ZusatzProfile.FirstOrDefault(p => string.Equals(p.Id, profileId, StringComparison.OrdinalIgnoreCase));
                if (profile != null && !string.IsNullOrWhiteSpace(profile.UmsatzsteuerBefreiung))
                {
                    ust = profile.UmsatzsteuerBefreiung.Trim();
                }
            }

            // Exactly one of the three regimes applies. Any "Keine" or "MwSt" in the text means
            // regular taxation and overrides every other keyword. Otherwise "§ 19", "§19" or
            // "Kleinunternehmer" means small business. Everything else, including the default text
            // and any unknown text, means Heilpraktiker. Example: "Keine Kleinunternehmerregelung"
            // counts as regular here.
            bool explicitNoSmallBusiness = ust.Contains("Keine", StringComparison.OrdinalIgnoreCase) || ust.Contains("MwSt", StringComparison.OrdinalIgnoreCase);
            bool isKleinRegime = !explicitNoSmallBusiness
                                 && (ust.Contains("§ 19", StringComparison.OrdinalIgnoreCase)
                                     || ust.Contains("§19", StringComparison.OrdinalIgnoreCase)
                                     || ust.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase));
            bool isHeilpraktikerRegime = !explicitNoSmallBusiness && !isKleinRegime;

            report.IsKleinunternehmerRegime = isKleinRegime;
            report.IsHeilpraktikerRegime = isHeilpraktikerRegime;

            // Steuerhinweis des Profils (Zusatzprofil oder Praxis-Stammdaten)
            string ResolveProfileTaxExemption(string? entryProfileId)
            {
                // Resolves the exemption text for a single entry's profile: the extra profile's
                // text if it is not blank, otherwise the main settings text, or the default text
                // if that is null. A whitespace-only main text is returned unchanged, since only
                // null triggers the default. Unlike ust above, nothing is trimmed.
                if (!string.IsNullOrWhiteSpace(entryProfileId) && entryProfileId != "MAIN" && praxisSettings.ZusatzProfile != null)
                {
                    var extraProfile = praxisSettings.ZusatzProfile.FirstOrDefault(p => string.Equals(p.Id, entryProfileId, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrWhiteSpace(extraProfile?.UmsatzsteuerBefreiung))
                        return extraProfile.UmsatzsteuerBefreiung;
                }
                return praxisSettings.UmsatzsteuerBefreiung ?? "Heilpraktiker (§ 4 Nr. 14 UStG)";
            }

            bool IsRegularVatProfile(string? entryProfileId)
            {
                // Exemption keywords are checked first and win. Only a text without any of them
                // counts as regular when it contains "Keine", "MwSt" or "Regelbesteuerung". This
                // order is the reverse of the report-level test: "Keine Kleinunternehmerregelung"
                // returns false here because it contains "Kleinunternehmer". Text with no keyword
                // at all also returns false.
                string text = ResolveProfileTaxExemption(entryProfileId);
                if (text.Contains("§ 19", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("§19", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("§ 4", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("§4", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("Nr. 14", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("Heilpraktiker", StringComparison.OrdinalIgnoreCase))
                    return false;
                return text.Contains("Keine", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("MwSt", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("Regelbesteuerung", StringComparison.OrdinalIgnoreCase);
            }

            bool IsExemptInvoice(InvoiceEntity inv)
            {
                // An invoice that carries VAT is never exempt. A storno without its own exemption
                // text takes the text of its original, and is not exempt if that original carries
                // VAT. A text that is still blank falls back to the entry's profile text, which is
                // then tested for the § 4 Nr. 14 markers.
                if (inv.SummeMwSt != 0m) return false;
                string text = inv.UmsatzsteuerBefreiung ?? string.Empty;
                if (string.IsNullOrWhiteSpace(text) && inv.Zahlart == "Storno" && !string.IsNullOrWhiteSpace(inv.StornoReferenceId))
                {
                    var original = invoices.FirstOrDefault(x => x.Id == inv.StornoReferenceId);
                    if (original != null)
                    {
                        if (original.SummeMwSt != 0m) return false;
                        text = original.UmsatzsteuerBefreiung ?? string.Empty;
                    }
                }
                if (string.IsNullOrWhiteSpace(text))
                    text = ResolveProfileTaxExemption(inv.ProfilId);
                return IsExemptTaxContext(text);
            }

            bool IsExemptLegacyCommission(CommissionEntity c)
            {
                // Only legacy-system commissions with zero VAT amount, a rate of zero or below,
                // and an exempt profile text count as exempt healthcare revenue.
                return c.KategorieKey == "Altsystem"
                    && c.MwStBetrag == 0m
                    && c.MwStProzent <= 0m
                    && IsExemptTaxContext(ResolveProfileTaxExemption(c.ProfilId));
            }

            // Reverse-Charge-Umsatzsteuer und an das Finanzamt gezahlte Umsatzsteuer
            decimal reverseChargeVatIncurred = 0m;
            decimal paidVatToTaxOffice = 0m;
            // A single pass over this year's expenses sums two things: payments of turnover tax to
            // the tax office, detected by category, and the VAT owed on reverse-charge purchases.
            foreach (var e in currentYearExpenses)
            {
                if (IsPaidVatToTaxOfficeCategory(e.Kategorie))
                    paidVatToTaxOffice += e.BetragAusgang;

                if (string.Equals(e.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.TaxTreatment, "ReverseChargeOther", StringComparison.OrdinalIgnoreCase))
                {
                    // The rate is a fraction, and it defaults to 0.19 when none is set. A stored
                    // tax amount other than zero wins over the computed one. Example: 500.00 at
                    // 0.19 gives 95.00, and midpoints round away from zero, so 12.345 becomes
                    // 12.35. Tax is only added for entries whose profile is not regularly taxed.
                    decimal rate = e.ReverseChargeTaxRate > 0m ? e.ReverseChargeTaxRate : 0.19m;
                    decimal vat = e.ReverseChargeTaxAmount != 0m
                        ? e.ReverseChargeTaxAmount
                        : Math.Round(e.BetragAusgang * rate, 2, MidpointRounding.AwayFromZero);
                    if (!IsRegularVatProfile(e.ProfilId))
                        reverseChargeVatIncurred += vat;
                }
            }

            // All three figures are rounded and floored at zero. The open liability is the
            // incurred amount minus the amount paid: 95 incurred and 60 paid leaves 35, while 120
            // paid leaves 0.
            report.ReverseChargeVatIncurred = Math.Max(0m, Math.Round(reverseChargeVatIncurred, 2));
            report.PaidVatToTaxOfficeKz186 = Math.Max(0m, Math.Round(paidVatToTaxOffice, 2));
            report.OpenReverseChargeVatLiability = Math.Max(0m, Math.Round(report.ReverseChargeVatIncurred - report.PaidVatToTaxOfficeKz186, 2));

            // Kleinunternehmer-Umsatz: Einnahmen ohne steuerbefreite Heilbehandlungen (§ 4 Nr. 14 UStG)
            decimal taxableInvoiceRevenue = validInvoices
                .Where(inv => !IsExemptInvoice(inv))
                .SelectMany(inv => inv.GetRevenueFlowsWithTax(0m))
                .Where(f => f.Item1.Year == year)
                .Sum(f => f.Item2);
            // Threshold revenue is gross: invoice flows use Item2 with a reminder fee of 0, so
            // reminder fees never count toward the limit, and commissions add net and VAT. Exempt
            // invoices and exempt legacy commissions are left out.
            decimal taxableCommissionRevenue = currentYearCommissions
                .Where(c => !IsExemptLegacyCommission(c))
                .Sum(c => c.BetragNetto + c.MwStBetrag);

            // The exempt totals feed only the suffix text below and do not change any amount.
            decimal exemptInvoiceRevenue = validInvoices
                .Where(IsExemptInvoice)
                .SelectMany(inv => inv.GetRevenueFlowsWithTax(0m))
                .Where(f => f.Item1.Year == year)
                .Sum(f => f.Item2);
            decimal exemptLegacyCommissionRevenue = currentYearCommissions
                .Where(IsExemptLegacyCommission)
                .Sum(c => c.BetragNetto + c.MwStBetrag);

            report.KleinunternehmerRelevantRevenue = Math.Max(0m, Math.Round(taxableInvoiceRevenue + taxableCommissionRevenue, 2));

            // Uses the same day-of-year extrapolation with the 1/12 floor as the revenue forecast,
            // but on the threshold revenue.
            decimal prognosis = year == DateTime.Today.Year
                ? Math.Round(report.KleinunternehmerRelevantRevenue / (decimal)Math.Max(1d / 12d, DateTime.Today.DayOfYear / 365d), 2)
                : report.KleinunternehmerRelevantRevenue;

            // The note about excluded healthcare revenue appears only in the small-business
            // regime, and only when exempt revenue rounds to more than 0.01.
            string exemptSuffix = isKleinRegime && Math.Round(exemptInvoiceRevenue + exemptLegacyCommissionRevenue, 2) > 0.01m
                ? " · ohne §-4-Nr.-14-Heilbehandlungen"
                : string.Empty;

            // Above 25,000 is red. Otherwise, a prognosis above 22,500 or actual revenue above
            // 20,000 is yellow, and everything else is green. Example: 12,000 on day 146 (fraction
            // 0.4) projects 30,000, so the status is yellow although actual revenue is far below
            // 20,000. The status is built in every regime but is shown as the regime description
            // only for small businesses.
            if (report.KleinunternehmerRelevantRevenue > 25000m)
            {
                report.KleinunternehmerStatusColor = "#EF4444";
                report.KleinunternehmerStatusText = $"🔴 Über 25.000 € Basisgrenze ({report.KleinunternehmerRelevantRevenue:N2} €{exemptSuffix}) – Umsatzsteuerpflicht im Folgejahr prüfen (Obergrenze lfd. Jahr: 100.000 €).";
            }
            else if (prognosis > 22500m || report.KleinunternehmerRelevantRevenue > 20000m)
            {
                report.KleinunternehmerStatusColor = "#F59E0B";
                report.KleinunternehmerStatusText = $"🟡 Achtung: Aktuell {report.KleinunternehmerRelevantRevenue:N2} € ({report.KleinunternehmerPercent:N1} % von 25.000 €{exemptSuffix}) · Jahres-Prognose: {prognosis:N2} €.";
            }
            else
            {
                // Remaining room up to 25,000, never negative. For example, 18,000 leaves 7,000.
                decimal bufferLeft = Math.Max(0m, 25000m - report.KleinunternehmerRelevantRevenue);
                report.KleinunternehmerStatusColor = "#10B981";
                report.KleinunternehmerStatusText = $"🟢 Sicher im Rahmen: {report.KleinunternehmerRelevantRevenue:N2} € von 25.000 € ({report.KleinunternehmerPercent:N1} % ausgeschöpft · noch {bufferLeft:N2} € Puffer{exemptSuffix}).";
            }

            // The regime title and description follow the three-way classification from the ust
            // text.
            if (isKleinRegime)
            {
                report.TaxRegimeTitle = "Umsatz-Tacho (§ 19 UStG Kleinunternehmer-Schwelle 25.000 €)";
                report.TaxRegimeDescription = report.KleinunternehmerStatusText;
            }
            else if (isHeilpraktikerRegime)
            {
                report.TaxRegimeTitle = "Heilpraktiker (§ 4 Nr. 14 UStG)";
                report.TaxRegimeDescription = "Umsatzsteuerbefreite heilkundliche Tätigkeit gem. § 4 Nr. 14 UStG – keine 25.000-€-Kleinunternehmergrenze.";
            }
            else
            {
                report.TaxRegimeTitle = "Regelbesteuerung (Umsatzsteuerpflichtig)";
                report.TaxRegimeDescription = $"Umsatzsteuerpflichtige Leistungen · Vereinnahmte USt im Jahr: {report.VatCollected:N2} €.";
            }

            // =====================================================================
            // TOP KATEGORIEN NACH SKR03 / KATEGORIEAUSSCHLÜSSELUNG
            // =====================================================================

            var cats = currentYearExpenses
                .GroupBy(e => string.IsNullOrWhiteSpace(e.Kategorie) ? "Sonstige Ausgaben" : e.Kategorie.Trim())
                .Select(g => new ExpenseCategoryBreakdownRow
                {
                    CategoryName = g.Key,
                    Skr03Account = MapCategoryToSkr03(g.Key),
                    EntryCount = g.Count(),
                    Amount = g.Sum(x => x.BetragAusgang),
                    ShareOfExpensesPercent = report.TotalExpenses > 0m
                        ? Math.Round((g.Sum(x => x.BetragAusgang) / report.TotalExpenses) * 100m, 1)
                        : 0m,
                    ShareOfRevenuePercent = report.TotalRevenue > 0m
                        ? Math.Round((g.Sum(x => x.BetragAusgang) / report.TotalRevenue) * 100m, 1)
                        : 0m
                })
                .OrderByDescending(x => x.Amount)
                .ToList();

            // The expense categories above are grouped by trimmed category name with the default
            // case-sensitive comparer, so "Miete" and "miete" stay separate. Blank names become
            // "Sonstige Ausgaben". Shares use the net expense and revenue totals, and the list is
            // sorted by amount. Bars are scaled to the largest category over 180 units, with a
            // minimum of 4.
            decimal maxCatAmt = cats.Count > 0 ? Math.Max(1m, cats.Max(x => x.Amount)) : 1m;
            foreach (var c in cats)
                c.BarWidth = Math.Max(4d, (double)Math.Round((Math.Max(0m, c.Amount) / maxCatAmt) * 180m, 1));

            report.ExpenseCategories = cats;

            // =====================================================================
            // PRAXIS, HAUSBESUCHE & KURSE – STREAMS ANALYSIS
            // =====================================================================

            var visibleAppointments = allAppointments.Where(a => !a.IsProposal && a.StartTime.Year == year && a.EndTime > a.StartTime).ToList();
            // Set of (patient, calendar day) pairs from confirmed house-call appointments of the
            // year. An invoice whose treatment date matches a pair is treated as a house call
            // below.
            var houseCallPatientDates = new HashSet<(string PatientId, DateTime Date)>(
                visibleAppointments.Where(a => a.IsHouseCall && !string.IsNullOrWhiteSpace(a.PatientId))
                                   .Select(a => (a.PatientId!, a.StartTime.Date)));

            // Billed invoices of the year: held-back, canceled, storno and "ENTWURF" invoices are
            // excluded. An invoice counts if it is dated in the year or has any flow in it, so one
            // dated in December and paid in January counts in both years.
            var yearInvoices = validInvoices.Where(i =>
                !i.IsZurueckgehalten
                && !i.IsCanceled
                && i.Zahlart != "Storno"
                && !string.Equals(i.RechnungsNummer, "ENTWURF", StringComparison.OrdinalIgnoreCase)
                && (i.RechnungsDatum.Year == year
                    || i.GetRevenueFlows(ReminderFee(i)).Any(f => f.Item1.Year == year)))
                .ToList();

            report.BilledInvoicesCount = yearInvoices.Count;
            report.BilledVolumeGross = yearInvoices.Sum(i => i.SummeBrutto);
            // An invoice counts as paid when the amount paid reaches the gross total or a payment
            // date is set.
            report.PaidInvoicesCount = yearInvoices.Count(i => i.BetragBezahlt >= i.SummeBrutto || i.ZahlungsDatum.HasValue);

            decimal courseRev = 0m, houseCallRev = 0m;
            int courseInvoices = 0, houseCallInvoices = 0;

            // Items are indexed by invoice Id, ignoring case, so each invoice looks up its items
            // once instead of scanning all items.
            var invoiceItemsByInvoiceId = allInvoiceItems
                .GroupBy(i => i.InvoiceId)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Aggregates services across invoices under the key "Ziffer|title": quantity, revenue,
            // and the number of invoices the service appears on.
            var agg = new Dictionary<string, (string ztariff, string serviceName, decimal totalQty, int occurrences, decimal totalRev)>(StringComparer.OrdinalIgnoreCase);

            foreach (var inv in yearInvoices)
            {
                invoiceItemsByInvoiceId.TryGetValue(inv.Id, out var invItems);
                invItems ??= new List<InvoiceItemEntity>();

                // An invoice is a course when an item's Ziffer contains "KURS", an item text
                // contains "Kurs:" or "Workshop", or the diagnosis contains "Kurs:".
                bool isCourse = invItems.Any(it => (it.Ziffer ?? "").Contains("KURS", StringComparison.OrdinalIgnoreCase)
                                                  || (it.LeistungText ?? "").Contains("Kurs:", StringComparison.OrdinalIgnoreCase)
                                                  || (it.LeistungText ?? "").Contains("Workshop", StringComparison.OrdinalIgnoreCase))
                                || (inv.Diagnose ?? "").Contains("Kurs:", StringComparison.OrdinalIgnoreCase);

                // An invoice is a house call when an item's trimmed Ziffer is exactly "9" or "10"
                // or starts with "10.", when an item text mentions a travel or house-call keyword,
                // or when a house-call appointment exists for the same patient on the treatment
                // date.
                bool isHaus = invItems.Any(it => string.Equals((it.Ziffer ?? "").Trim(), "9", StringComparison.OrdinalIgnoreCase)
                                                || (it.Ziffer ?? "").Trim().StartsWith("10.", StringComparison.OrdinalIgnoreCase)
                                                || string.Equals((it.Ziffer ?? "").Trim(), "10", StringComparison.OrdinalIgnoreCase)
                                                || (it.LeistungText ?? "").Contains("Wegegeld", StringComparison.OrdinalIgnoreCase)
                                                || (it.LeistungText ?? "").Contains("Hausbesuch", StringComparison.OrdinalIgnoreCase)
                                                || (it.LeistungText ?? "").Contains("Anfahrt", StringComparison.OrdinalIgnoreCase))
                              || (inv.PatientId != null && houseCallPatientDates.Contains((inv.PatientId, inv.BehandlungsDatum.Date)));

                // Course takes priority, so each invoice falls into at most one of the two
                // streams. The invoice's full net total is used, or the gross total when net is
                // not positive, independent of which flows fall in this year.
                if (isCourse)
                {
                    courseRev += inv.SummeNetto > 0 ? inv.SummeNetto : inv.SummeBrutto;
                    courseInvoices++;
                }
                else if (isHaus)
                {
                    houseCallRev += inv.SummeNetto > 0 ? inv.SummeNetto : inv.SummeBrutto;
                    houseCallInvoices++;
                }

                // Tracks the keys already seen on this invoice, so occurrences grow by at most one
                // per invoice even when a service is listed several times.
                var itemServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var it in invItems)
                {
                    if (string.IsNullOrWhiteSpace(it.LeistungText)) continue;
                    // Placeholder rows are skipped by exact Ziffer match: appointment markers, the
                    // one- and two-space Ziffern, the add button and discounts.
                    if (it.Ziffer == "TERMIN" || it.Ziffer == " " || it.Ziffer == "  " || it.Ziffer == "ADD_BUTTON" || it.Ziffer == "RABATT")
                        continue;

                    // A factor of 0 counts as 1. Item revenue is quantity × price × factor, so 2 ×
                    // 30.00 × 1.5 gives 90.00. Items with zero or negative revenue, such as
                    // discounts, are skipped.
                    var factor = it.Faktor == 0m ? 1m : it.Faktor;
                    decimal nr = Math.Round(it.Menge * it.Einzelpreis * factor, 2, MidpointRounding.AwayFromZero);
                    if (nr <= 0m) continue;

                    string name = CleanServiceTitle(it.LeistungText);
                    // A missing Ziffer becomes a dash, so items without a number still group by
                    // their cleaned title.
                    string ziffer = (it.Ziffer ?? "—").Trim();
                    var key = ziffer + "|" + name;

                    // The tuple is a value copy. Every change below goes into the local copy and
                    // only takes effect through the write-back into agg; without that line the
                    // totals would stay zero.
                    if (!agg.TryGetValue(key, out var rec))
                        rec = (ziffer, name, 0m, 0, 0m);

                    rec.totalQty += it.Menge;
                    rec.totalRev += nr;
                    if (itemServices.Add(key))
                        rec.occurrences++;

                    agg[key] = rec;
                }
            }

            var allAgg = agg.Values.ToList();
            // The share base is all aggregated services, not only the top 20 shown, and it is at
            // least 1.
            decimal totalAggRev = Math.Max(1m, allAgg.Sum(v => v.totalRev));
            var sortedAgg = new List<(string ztariff, string serviceName, decimal totalQty, int occurrences, decimal totalRev)>();
            sortedAgg.AddRange(allAgg.OrderByDescending(v => v.totalRev).Take(20));

            decimal cumulativeShare = 0m;
            int rank = 1;
            foreach (var s in sortedAgg)
            {
                decimal share = Math.Round((s.totalRev / totalAggRev) * 100m, 1);
                // The class depends on the cumulative share before the current service is added,
                // so the first service is always A. Example with shares 50, 30, 10, 5, 3: the
                // cumulative values before each are 0, 50, 80, 90 and 95, which give A, A, B, B,
                // C.
                string abcClass = (cumulativeShare < 75m) ? "A" : ((cumulativeShare < 92m) ? "B" : "C");
                cumulativeShare += share;

                report.TopServices.Add(new ServiceRankingRow
                {
                    Rank = rank++,
                    Ziffer = s.ztariff,
                    ServiceName = s.serviceName,
                    TotalQuantity = Math.Round(s.totalQty, 1),
                    InvoiceOccurrences = s.occurrences,
                    TotalRevenue = s.totalRev,
                    ShareOfRevenuePercent = share,
                    AbcClass = abcClass
                });
            }

            // Single-treatment revenue is what remains of the year's net invoice flows after
            // subtracting the course and house-call invoice totals, floored at zero. Its count is
            // found the same way from the billed count.
            decimal billedSingleRev = Math.Max(0m, report.TotalInvoicesRevenue - courseRev - houseCallRev);
            int billedSingleInvoices = Math.Max(0, report.BilledInvoicesCount - courseInvoices - houseCallInvoices);

            // Commissions in category "Provision" form the partner stream; all other commissions
            // go to the "other income" stream.
            decimal stammKatRevenue = currentYearCommissions.Where(c => c.KategorieKey == "Provision").Sum(c => c.BetragNetto);
            int stammKatInvoices = currentYearCommissions.Count(c => c.KategorieKey == "Provision");

            decimal otherCommRev = currentYearCommissions.Where(c => c.KategorieKey != "Provision").Sum(c => c.BetragNetto);
            int otherCommInvoices = currentYearCommissions.Count(c => c.KategorieKey != "Provision");

            var revStreams = new List<RevenueStreamRow>
            {
                new RevenueStreamRow { StreamName = "Einzelbehandlungen (Praxis)", Icon = "🩺", Count = billedSingleInvoices, Revenue = billedSingleRev },
                new RevenueStreamRow { StreamName = "Hausbesuche (Mobil)", Icon = "🚗", Count = houseCallInvoices, Revenue = houseCallRev },
                new RevenueStreamRow { StreamName = "Gruppenkurse & Workshops", Icon = "🎓", Count = courseInvoices, Revenue = courseRev },
                new RevenueStreamRow { StreamName = "Provisionen & Partner-Netzwerk", Icon = "🤝", Count = stammKatInvoices, Revenue = stammKatRevenue },
                new RevenueStreamRow { StreamName = "Sonstige Einnahmen / Übertrag", Icon = "📈", Count = otherCommInvoices, Revenue = otherCommRev }
            };

            // Shares are relative to the sum of the five streams, and bars to the largest stream
            // over 160 units. Both divisors are at least 1. If the report's total revenue is not
            // positive, every share is 0. Streams are sorted by revenue only after this step.
            decimal sumRevStreams = Math.Max(1m, revStreams.Sum(s => s.Revenue));
            decimal maxStreamRev = Math.Max(1m, revStreams.Max(s => s.Revenue));

            foreach (var s in revStreams)
            {
                s.SharePercent = report.TotalRevenue > 0m ? Math.Round((s.Revenue / sumRevStreams) * 100m, 1) : 0m;
                s.BarWidth = Math.Max(4d, (double)Math.Round((s.Revenue / maxStreamRev) * 160m, 1));
            }

            report.RevenueStreams = revStreams.OrderByDescending(s => s.Revenue).ToList();

            // Zeiterfassung
            double totalSingleHours = 0d, totalGroupHours = 0d;
            foreach (var a in visibleAppointments)
            {
                // Each appointment counts between 0.25 and 10 hours. A 20-minute slot counts as
                // 0.25 and a 12-hour one as 10. Group courses and single appointments are summed
                // separately.
                double durHours = Math.Clamp((a.EndTime - a.StartTime).TotalHours, 0.25, 10.0);
                if (a.IsGroupCourse)
                    totalGroupHours += durHours;
                else
                    totalSingleHours += durHours;
            }

            report.CompletedAppointmentsCount = visibleAppointments.Count(a => !a.IsGroupCourse);
            report.GroupCoursesCount = visibleAppointments.Count(a => a.IsGroupCourse);
            double totalHours = totalSingleHours + totalGroupHours;

            // With under one recorded hour but billed invoices present, each invoice is assumed to
            // take one hour. Single hours become the single plus house-call invoice count, with at
            // least 1. Example: 8 invoices, 5 single and 1 house call give 8 total and 6 single
            // hours.
            if (totalHours < 1.0 && report.BilledInvoicesCount > 0)
            {
                totalHours = (double)report.BilledInvoicesCount * 1.0;
                totalSingleHours = Math.Max(1.0, (double)(billedSingleInvoices + houseCallInvoices));
            }

            report.TotalAppointmentHours = Math.Round(totalHours, 1);
            // Rates are given only above 0.25 hours. Single-treatment revenue includes house
            // calls: (9,000 + 1,000) / 100 hours gives 100.00 per hour.
            report.SingleTreatmentHourlyRate = totalSingleHours > 0.25 ? Math.Round((billedSingleRev + houseCallRev) / (decimal)totalSingleHours, 2) : 0m;
            report.CourseHourlyRate = totalGroupHours > 0.25 ? Math.Round(courseRev / (decimal)totalGroupHours, 2) : 0m;

            // =====================================================================
            // ZAHLUNGSEINGÄNGE & PAYMENT METHODS ANALYSIS
            // =====================================================================

            var payments = yearInvoices
                .GroupBy(i => NormalizePaymentMethod(i.Zahlart))
                .Select(g => new PaymentMethodBreakdownRow
                {
                    MethodName = g.Key,
                    InvoiceCount = g.Count(),
                    TotalRevenue = g.Sum(x => x.SummeBrutto)
                })
                .OrderByDescending(p => p.TotalRevenue)
                .ToList();

            // The invoices above are grouped by normalized payment kind with gross totals. Shares
            // are relative to the billed gross volume, and bars to the largest group over 150
            // units.
            decimal maxPayments = payments.Count > 0 ? Math.Max(1m, payments.Max(x => x.TotalRevenue)) : 1m;
            foreach (var p in payments)
            {
                p.SharePercent = report.BilledVolumeGross > 0m ? Math.Round((p.TotalRevenue / report.BilledVolumeGross) * 100m, 1) : 0m;
                p.BarWidth = Math.Max(4d, (double)Math.Round((p.TotalRevenue / maxPayments) * 150m, 1));
            }
            report.PaymentMethods = payments;

            // =====================================================================
            // PATIENTENSTAMM, KUNDENLOYALITÄT & TOP-KUNDEN
            // =====================================================================

            var patientsById = allPatients.ToDictionary(p => p.Id, p => p, StringComparer.OrdinalIgnoreCase);
            // Groups billed invoices by resolved insurance label, ignoring case. Each group holds
            // a set of distinct patient Ids, an invoice count and gross revenue.
            var insAgg = new Dictionary<string, (HashSet<string> UniquePatients, int InvCount, decimal TotalRev)>(StringComparer.OrdinalIgnoreCase);

            foreach (var inv in yearInvoices)
            {
                string insKey = ResolveInsuranceForInvoice(inv, patientsById);
                if (!insAgg.TryGetValue(insKey, out var ia))
                    ia = (new HashSet<string>(StringComparer.OrdinalIgnoreCase), 0, 0m);

                if (!string.IsNullOrWhiteSpace(inv.PatientId))
                    ia.UniquePatients.Add(inv.PatientId);
                ia.InvCount++;
                ia.TotalRev += inv.SummeBrutto;
                // Writes the changed tuple back. The patient set is shared by reference, but the
                // count and revenue exist only in the copy.
                insAgg[insKey] = ia;
            }

            // PatientCount is shown as at least 1, even for a group whose invoices have no patient
            // Id.
            decimal maxInsRev = insAgg.Count > 0 ? Math.Max(1m, insAgg.Values.Max(x => x.TotalRev)) : 1m;
            foreach (var kvp in insAgg.OrderByDescending(k => k.Value.TotalRev))
            {
                report.InsuranceBreakdown.Add(new InsuranceBreakdownRow
                {
                    InsuranceName = kvp.Key,
                    Icon = GetInsuranceIcon(kvp.Key),
                    PatientCount = Math.Max(1, kvp.Value.UniquePatients.Count),
                    InvoiceCount = kvp.Value.InvCount,
                    TotalRevenue = kvp.Value.TotalRev,
                    SharePercent = report.BilledVolumeGross > 0m ? Math.Round((kvp.Value.TotalRev / report.BilledVolumeGross) * 100m, 1) : 0m,
                    BarWidth = Math.Max(4d, (double)Math.Round((kvp.Value.TotalRev / maxInsRev) * 150m, 1))
                });
            }

            // Kunden-Loyalität & Wiederkehrer
            report.TotalCustomersInDb = allPatients.Count;
            // Active customers are the distinct patient Ids on billed invoices of the year,
            // ignoring case.
            var uniquePatientIdsInYear = yearInvoices
                .Select(i => i.PatientId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            report.ActiveCustomersInYear = uniquePatientIdsInYear.Count;

            // The first invoice year per patient is taken from all valid invoices of every year,
            // excluding canceled ones and stornos, by invoice date.
            var firstInvoiceYearByPatientId = validInvoices
                .Where(i => !i.IsCanceled && i.Zahlart != "Storno" && !string.IsNullOrWhiteSpace(i.PatientId))
                .GroupBy(i => i.PatientId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Min(x => x.RechnungsDatum.Year), StringComparer.OrdinalIgnoreCase);

            int newCustomersInYearTemp = 0;
            int returningCustomersInYearTemp = 0;

            foreach (var pid in uniquePatientIdsInYear)
            {
                // A patient counts as returning when they have an invoice from an earlier year, or
                // when their patient record was created before the report year. Example: a patient
                // created two years ago and billed for the first time this year counts as
                // returning, not new.
                bool hasOldInvoice = firstInvoiceYearByPatientId.TryGetValue(pid, out int firstYear) && firstYear < year;
                bool isFromOldImport = patientsById.TryGetValue(pid, out var pat) && pat.CreatedAt.Year < year;

                if (hasOldInvoice || isFromOldImport)
                    returningCustomersInYearTemp++;
                else
                    newCustomersInYearTemp++;
            }

            report.NewCustomersInYear = newCustomersInYearTemp;
            // Example: 30 returning out of 120 active customers gives 25.0 %.
            report.ReturningCustomersRatePercent = uniquePatientIdsInYear.Count > 0
                ? Math.Round((decimal)returningCustomersInYearTemp / uniquePatientIdsInYear.Count * 100m, 1)
                : 0m;

            // Top customers are at most 12 patients ranked by gross revenue. The name is
            // "Nachname, Vorname" with spaces and commas trimmed at both ends, so a missing first
            // name leaves only the last name. Unknown patients take the fallback name from their
            // first invoice. Average payment days use only paid invoices, and negative spans count
            // as 0.
            var patientAgg = yearInvoices
                .Where(i => !string.IsNullOrWhiteSpace(i.PatientId))
                .GroupBy(i => i.PatientId!, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    patientsById.TryGetValue(g.Key, out var pat);
                    string name = pat != null ? (pat.Nachname + ", " + pat.Vorname).Trim(new[] { ' ', ',' }) : g.First().GetFallbackPatientDisplayName();
                    string insSummary = ResolvePatientInsuranceSummary(pat);
                    var paidInvs = g.Where(i => i.ZahlungsDatum.HasValue).ToList();
                    double avgP = paidInvs.Count > 0
                        ? paidInvs.Average(i => Math.Max(0.0, (i.ZahlungsDatum!.Value.Date - i.RechnungsDatum.Date).TotalDays))
                        : 0;
                    return new TopCustomerRow
                    {
                        CustomerName = name,
                        InsuranceStatus = insSummary,
                        InvoiceCount = g.Count(),
                        TotalRevenue = g.Sum(x => x.SummeBrutto),
                        AvgPaymentDays = Math.Round(avgP, 1)
                    };
                })
                .OrderByDescending(x => x.TotalRevenue)
                .Take(12)
                .ToList();

            // Ranks are numbered from 1 in revenue order, after sorting and cutting the list.
            int rkCounter = 1;
            foreach (var tp in patientAgg) tp.Rank = rkCounter++;
            report.TopCustomers = patientAgg;

            // =====================================================================
            // FORDERUNGSMANAGEMENT & MAHN-AGING (AR AGING)
            // =====================================================================

            var invoicesWithPayment = yearInvoices.Where(i => i.ZahlungsDatum.HasValue).ToList();
            // Payment days are averaged over billed invoices of the year that have a payment date,
            // and they stay at their defaults when no such invoice exists. An invoice counts as on
            // time within the payment term, itself at least 1, plus two days. With a term of 14,
            // payment after 16 days is on time and after 17 days is late.
            if (invoicesWithPayment.Count > 0)
            {
                report.AveragePaymentDays = Math.Round(invoicesWithPayment.Average(i => Math.Max(0.0, (i.ZahlungsDatum!.Value.Date - i.RechnungsDatum.Date).TotalDays)), 1);
                int zahlungsziel = Math.Max(1, praxisSettings.ZahlungszielTage);
                int onTimeCount = invoicesWithPayment.Count(i => (i.ZahlungsDatum!.Value.Date - i.RechnungsDatum.Date).TotalDays <= (zahlungsziel + 2));
                report.OnTimePaymentRatePercent = Math.Round(((decimal)onTimeCount / invoicesWithPayment.Count) * 100m, 1);
            }

            if (report.BilledVolumeGross > 0m)
            {
                // Each invoice contributes at most its gross total, so overpayments cannot push
                // the collection rate above 100 %. For example, 120 paid on a 100 invoice counts
                // as 100.
                decimal sumCollected = yearInvoices.Sum(i => Math.Min(i.SummeBrutto, i.BetragBezahlt));
                report.CollectionRatePercent = Math.Round((sumCollected / report.BilledVolumeGross) * 100m, 1);
            }

            // Offene Rechnungen zum Stichtag
            var openAgingList = validInvoices
                .Where(i => !i.IsZurueckgehalten && !i.IsCanceled && i.Zahlart != "Storno" && !string.Equals(i.RechnungsNummer, "ENTWURF", StringComparison.OrdinalIgnoreCase))
                .Select(i =>
                {
                    // Open items are taken from all valid invoices of every year, not only the
                    // report year, and are measured against today. The open amount includes any
                    // reminder fee. Due date is invoice date plus the term. Example: invoice on
                    // the 1st, term 14, due on the 15th; on the 20th it is 5 days overdue.
                    decimal reminderFee = ReminderFee(i);
                    decimal calculatedOpen = Math.Max(0m, (i.SummeBrutto + reminderFee) - i.BetragBezahlt);
                    DateTime due = i.RechnungsDatum.Date.AddDays(Math.Max(1, praxisSettings.ZahlungszielTage));
                    int daysOverdue = (DateTime.Today - due.Date).Days;
                    return (Invoice: i, Open: calculatedOpen, DaysOverdue: daysOverdue);
                })
                .Where(x => x.Open > 0.01m)
                .ToList();

            // Amounts of 0.01 or less are ignored, so small rounding leftovers do not count as
            // open.
            report.OpenInvoicesCount = openAgingList.Count;
            report.TotalOpenReceivables = openAgingList.Sum(x => x.Open);
            report.OverdueInvoicesCount = openAgingList.Count(x => x.DaysOverdue > 0);
            report.OverdueReceivables = openAgingList.Where(x => x.DaysOverdue > 0).Sum(x => x.Open);

            // The four buckets split the open list without gaps or overlap: up to 0 days, 1–14,
            // 15–30 and more than 30 days overdue.
            var bucketNotDue = openAgingList.Where(x => x.DaysOverdue <= 0).ToList();
            var bucketLevel1 = openAgingList.Where(x => x.DaysOverdue >= 1 && x.DaysOverdue <= 14).ToList();
            var bucketLevel2 = openAgingList.Where(x => x.DaysOverdue >= 15 && x.DaysOverdue <= 30).ToList();
            var bucketLevel3 = openAgingList.Where(x => x.DaysOverdue > 30).ToList();

            var agingBuckets = new List<ReceivablesAgingBucket>
            {
                new ReceivablesAgingBucket { BucketTitle = "🟢 Noch nicht fällig (im Zahlungsziel)", BadgeColor = "#10B981", TintBackground = "#1810B981", InvoiceCount = bucketNotDue.Count, OpenAmount = bucketNotDue.Sum(x => x.Open) },
                new ReceivablesAgingBucket { BucketTitle = "🟡 1 – 14 Tage überfällig (1. Erinnerung)", BadgeColor = "#F59E0B", TintBackground = "#18F59E0B", InvoiceCount = bucketLevel1.Count, OpenAmount = bucketLevel1.Sum(x => x.Open) },
                new ReceivablesAgingBucket { BucketTitle = "🟠 15 – 30 Tage überfällig (Mahnung)", BadgeColor = "#F97316", TintBackground = "#18F97316", InvoiceCount = bucketLevel2.Count, OpenAmount = bucketLevel2.Sum(x => x.Open) },
                new ReceivablesAgingBucket { BucketTitle = "🔴 Über 30 Tage überfällig (Kritisch)", BadgeColor = "#EF4444", TintBackground = "#18EF4444", InvoiceCount = bucketLevel3.Count, OpenAmount = bucketLevel3.Sum(x => x.Open) }
            };

            // Shares are relative to total open receivables, and bars to the largest bucket over
            // 160 units. The scale is at least 1.
            decimal maxBucket = Math.Max(1m, agingBuckets.Max(b => b.OpenAmount));
            foreach (var b in agingBuckets)
            {
                b.SharePercent = report.TotalOpenReceivables > 0m ? Math.Round((b.OpenAmount / report.TotalOpenReceivables) * 100m, 1) : 0m;
                b.BarWidth = Math.Max(4d, (double)Math.Round((b.OpenAmount / maxBucket) * 160m, 1));
            }
            report.AgingBuckets = agingBuckets;

            return report;
        }

        // === Hilfsmethoden ===
        private static string CleanServiceTitle(string raw)
        {
            // Keeps only the first line of the trimmed text. Longer titles are cut to 67
            // characters plus "...", so no title exceeds 70 characters. The caller skips blank
            // texts before calling.
            var t = raw.Trim();
            int firstBreak = t.IndexOfAny(new[] { '\r', '\n' });
            if (firstBreak > 0) t = t.Substring(0, firstBreak).Trim();
            if (t.Length > 70)
                t = t.Substring(0, 67) + "...";
            return t;
        }

        private static string NormalizePaymentMethod(string? zahlart)
        {
            // The first matching keyword wins, and the order matters: card and terminal keywords
            // come before PayPal, SEPA and transfer. Blank or unmatched kinds fall back to
            // "Überweisung / Unbar". Example: "SEPA-Lastschrift" maps to "SEPA-Lastschrift".
            if (string.IsNullOrWhiteSpace(zahlart)) return "Überweisung / Unbar";
            var z = zahlart.Trim();
            if (z.Contains("EC", StringComparison.OrdinalIgnoreCase) || z.Contains("Karte", StringComparison.OrdinalIgnoreCase) || z.Contains("SumUp", StringComparison.OrdinalIgnoreCase))
                return "EC- / Kartenzahlung";
            if (z.Contains("PayPal", StringComparison.OrdinalIgnoreCase))
                return "PayPal";
            if (z.Contains("Lastschrift", StringComparison.OrdinalIgnoreCase) || z.Contains("SEPA", StringComparison.OrdinalIgnoreCase))
                return "SEPA-Lastschrift";
            if (z.Contains("Überweisung", StringComparison.OrdinalIgnoreCase) || z.Contains("Rechnung", StringComparison.OrdinalIgnoreCase))
                return "Überweisung (Rechnung)";
            return "Überweisung / Unbar";
        }

        private static string ResolveInsuranceForInvoice(InvoiceEntity inv, Dictionary<string, PatientEntity> patientsById)
        {
            // A patient's own status counts unless it is blank, "Keine Angabe", "Ohne Angabe" or
            // "Selbstzahler". "PostB" gets its long label, and "Gesetzlich" with supplementary
            // insurance gets a combined label. A status that does not count, combined with
            // supplementary insurance, becomes "HP-Zusatzversicherung". Unknown patients fall into
            // the self-payer group. Other statuses are returned in their own spelling, and the
            // case-insensitive dictionary merges variants of it.
            if (!string.IsNullOrWhiteSpace(inv.PatientId) && patientsById.TryGetValue(inv.PatientId, out var p))
            {
                var status = (p.VersicherungsStatus ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(status)
                    && !string.Equals(status, "Keine Angabe", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(status, "Ohne Angabe", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(status, "Selbstzahler", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(status, "PostB", StringComparison.OrdinalIgnoreCase))
                        return "PostB (PBeaKK)";
                    if (string.Equals(status, "Gesetzlich", StringComparison.OrdinalIgnoreCase) && p.Insurance)
                        return "Gesetzlich + HP-Zusatz";
                    return status;
                }
                if (p.Insurance)
                    return "HP-Zusatzversicherung";
            }
            return "Selbstzahler / Keine Angabe";
        }

        private static string ResolvePatientInsuranceSummary(PatientEntity? pat)
        {
            // Unlike the grouping label, this display text keeps any status as given, including
            // "Keine Angabe". Supplementary insurance appends " (+HP)". With no status at all, the
            // text is "HP-Zusatz" or "Selbstzahler". A non-blank town is added after " · ", for
            // example "Privat (+HP) · Ort".
            if (pat == null) return "—";
            var status = (pat.VersicherungsStatus ?? string.Empty).Trim();
            if (string.Equals(status, "PostB", StringComparison.OrdinalIgnoreCase))
                status = "PostB (PBeaKK)";
            string baseState = !string.IsNullOrWhiteSpace(status)
                ? (pat.Insurance ? status + " (+HP)" : status)
                : (pat.Insurance ? "HP-Zusatz" : "Selbstzahler");

            string place = (pat.Ort ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(place)) return baseState;
            return baseState + " · " + place;
        }

        private static string GetInsuranceIcon(string insurance)
        {
            // The first match in this order decides. "Gesetzlich + HP-Zusatz" therefore gets the
            // statutory icon, because "Gesetzlich" is checked before "Zusatz".
            if (insurance.Contains("Privat", StringComparison.OrdinalIgnoreCase)) return "🛡️";
            if (insurance.Contains("Beihilfe", StringComparison.OrdinalIgnoreCase)) return "🏛️";
            if (insurance.Contains("PostB", StringComparison.OrdinalIgnoreCase)) return "📮";
            if (insurance.Contains("Gesetzlich", StringComparison.OrdinalIgnoreCase)) return "🏥";
            if (insurance.Contains("Zusatz", StringComparison.OrdinalIgnoreCase)) return "➕";
            return "🧾";
        }

        /// <summary>Erkennt Kategorien für an das Finanzamt gezahlte Umsatzsteuer (KZ 186).</summary>
        public static bool IsPaidVatToTaxOfficeCategory(string? kategorie)
        {
            // Matches categories that start with the paid-turnover-tax phrase, mention KZ 186 or
            // an advance turnover-tax payment, or name the tax office together with Umsatzsteuer,
            // USt or 13b. Example: "Finanzamt USt 13b" matches. Blank categories never match.
            if (string.IsNullOrWhiteSpace(kategorie)) return false;
            var k = kategorie.Trim();
            return k.StartsWith("An das Finanzamt gezahlte Umsatzsteuer", StringComparison.OrdinalIgnoreCase)
                || k.Contains("KZ 186", StringComparison.OrdinalIgnoreCase)
                || k.Contains("Umsatzsteuer-Vorauszahlung", StringComparison.OrdinalIgnoreCase)
                || (k.Contains("Finanzamt", StringComparison.OrdinalIgnoreCase)
                    && (k.Contains("Umsatzsteuer", StringComparison.OrdinalIgnoreCase)
                        || k.Contains("USt", StringComparison.OrdinalIgnoreCase)
                        || k.Contains("13b", StringComparison.OrdinalIgnoreCase)));
        }

        public static string MapCategoryToSkr03(string? kategorie)
        {
            // Keyword groups are tested in order and the first match wins. For example,
            // "Praxisbedarf Hygiene" maps to 4980 because the hygiene group comes before the
            // practice-supply group. Blank and unmatched names get 4900, and paid-turnover-tax
            // categories get 1780 before any other test. "IT" must equal the whole trimmed name or
            // appear as "& IT".
            if (string.IsNullOrWhiteSpace(kategorie)) return "4900";
            if (IsPaidVatToTaxOfficeCategory(kategorie)) return "1780";
            var k = kategorie.Trim();
            if (k.Contains("Betriebsbedarf", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Hygiene", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Reinigung", StringComparison.OrdinalIgnoreCase)) return "4980";
            if (k.Contains("Praxisbedarf", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Material", StringComparison.OrdinalIgnoreCase)) return "3000";
            if (k.Contains("Bürobedarf", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Buero", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Porto", StringComparison.OrdinalIgnoreCase)) return "4930";
            if (k.Contains("Miete", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Raumkosten", StringComparison.OrdinalIgnoreCase)) return "4210";
            if (k.Contains("Werbekosten", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Marketing", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Website", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Werbung", StringComparison.OrdinalIgnoreCase)) return "4600";
            if (k.Contains("Telekommunikation", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Telefon", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Internet", StringComparison.OrdinalIgnoreCase)) return "4920";
            if (k.Contains("Fortbildung", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Seminar", StringComparison.OrdinalIgnoreCase)) return "4945";
            if (k.Contains("Fachliteratur", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Zeitschriften", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Bücher", StringComparison.OrdinalIgnoreCase)) return "4940";
            if (k.Contains("Software", StringComparison.OrdinalIgnoreCase) ||
                k.Equals("IT", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("& IT", StringComparison.OrdinalIgnoreCase)) return "4964";
            if (k.Contains("Versicherung", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Beiträge", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Beitraege", StringComparison.OrdinalIgnoreCase)) return "4360";
            if (k.Contains("Reisekosten", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Fahrtkosten", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Reise", StringComparison.OrdinalIgnoreCase)) return "4670";
            if (k.Contains("Fremdleistung", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Labor", StringComparison.OrdinalIgnoreCase)) return "3100";
            if (k.Contains("Geringwertig", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("GWG", StringComparison.OrdinalIgnoreCase)) return "4855";
            if (k.Contains("Reparatur", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Instandhaltung", StringComparison.OrdinalIgnoreCase)) return "4805";
            if (k.Contains("Kontoführung", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Kontofuehrung", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Zinsen", StringComparison.OrdinalIgnoreCase)) return "4970";
            if (k.Contains("Steuern", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Gebühren", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Gebuehren", StringComparison.OrdinalIgnoreCase)) return "4390";
            return "4900";
        }

        internal static bool IsExemptTaxContext(string? ust)
        {
            // True for non-blank text that mentions § 4, Nr. 14, Heilpraktiker or Heilbehandlung.
            // Both the invoice and the legacy-commission exemption checks end here.
            return !string.IsNullOrWhiteSpace(ust)
                && (ust.Contains("§ 4", StringComparison.OrdinalIgnoreCase)
                    || ust.Contains("§4", StringComparison.OrdinalIgnoreCase)
                    || ust.Contains("Nr. 14", StringComparison.OrdinalIgnoreCase)
                    || ust.Contains("Heilpraktiker", StringComparison.OrdinalIgnoreCase)
                    || ust.Contains("Heilbehandlung", StringComparison.OrdinalIgnoreCase));
        }
    }
}
