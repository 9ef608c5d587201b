/*
 * Builds the DATEV and ELSTER side of the statistics page. It derives account numbers from the
 * practice settings, totals reverse-charge and paid-VAT amounts from the cash book into the Elster
 * view-model properties, and formats DATEV booking rows as semicolon-separated, quoted text.
 * LoadDatevProfileAccounts reads the settings file into a case-insensitive map keyed by profile
 * Id, always holding a MAIN entry; GetProfileAccounts, BuildDatevExtfHeader and
 * AppendInvoiceDatevRows read from that map. Each invoice's revenue account comes from
 * ResolveInvoiceErlosKonto, which falls through to ResolveTaxFreeErlosKonto for invoices without
 * VAT. Expense categories map to accounts through MapExpenseCategoryToDatev, and reverse-charge
 * entries get a key from ResolveDatevReverseChargeBuKey. The two commands open the DATEV settings
 * dialog and export the current report as a BWA PDF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class StatisticsViewModel : ObservableObject
{
    /// <summary>
    /// Recomputes the DATEV summary line and the ELSTER figures for one year and one profile, where
    /// "ALL" stands for every profile. The work runs in a fixed order: resolve the accounts, filter
    /// the cash book, sum the amounts, and then decide from the exemption text whether input tax
    /// may be deducted.
    /// </summary>
    private void UpdateDatevAndElsterPreview(int year, string profileId, PraxismanagerV2.Core.Models.PracticeSettingsModel praxis, IReadOnlyList<PraxismanagerV2.Core.Models.CashbookEntryEntity> allCashbook)
    {
        // With null settings, every account below falls back to its chart default, and the
        // exemption text is empty.
        praxis ??= new PraxismanagerV2.Core.Models.PracticeSettingsModel();

        // Any value other than "SKR04", in any letter case, including null, is treated as SKR03.
        bool isSkr04 = string.Equals(praxis.DatevKontenrahmen, "SKR04", StringComparison.OrdinalIgnoreCase);
        var skrLabel = isSkr04 ? "SKR04" : "SKR03";
        // A blank bank account, or one set to "1000" or "1600", is replaced by "1800" in SKR04 or
        // "1200" otherwise. LoadDatevProfileAccounts applies the same rule, so the preview and the
        // export agree.
        var bankKonto = string.IsNullOrWhiteSpace(praxis.DatevKontoBank) || praxis.DatevKontoBank.Trim() == "1000" || praxis.DatevKontoBank.Trim() == "1600"
            ? (isSkr04 ? "1800" : "1200")
            : praxis.DatevKontoBank.Trim();

        // Each revenue account uses the trimmed configured value if one is set, and otherwise the
        // chart default. The preview shows only these three accounts.
        string erloesSteuerfrei = !string.IsNullOrWhiteSpace(praxis.DatevErlosKontoSteuerfrei14) ? praxis.DatevErlosKontoSteuerfrei14.Trim() : (isSkr04 ? "4100" : "8100");
        string erloesKleinunt = !string.IsNullOrWhiteSpace(praxis.DatevErlosKontoKleinunternehmer19) ? praxis.DatevErlosKontoKleinunternehmer19.Trim() : (isSkr04 ? "4185" : "8195");
        string erloes19 = !string.IsNullOrWhiteSpace(praxis.DatevErlosKonto19Ust) ? praxis.DatevErlosKonto19Ust.Trim() : (isSkr04 ? "4400" : "8400");

        DatevConfigSummaryText = $"{skrLabel} · Bank {bankKonto} · § 4 Nr. 14: {erloesSteuerfrei} · § 19: {erloesKleinunt} · 19% USt: {erloes19}";

        // Entries are matched on calendar year alone, so the whole year is covered regardless of
        // any other date range on the page.
        var yearEntries = allCashbook
            .Where(c => c.Datum.Year == year && (profileId == "ALL" || c.ProfilId == profileId))
            .ToList();

        // Kz46/Kz47 hold the net amount and self-assessed tax of EU reverse-charge entries, and
        // Kz84/Kz85 hold the same for other reverse-charge entries. Kz186 collects VAT paid to the
        // tax office.
        decimal revKz46Net = 0, revKz47Tax = 0, revKz84Net = 0, revKz85Tax = 0;
        decimal eurKz186 = 0;

        foreach (var exp in yearEntries)
        {
            // Only outgoing amounts count here; entries with no outgoing amount are skipped
            // entirely.
            if (exp.BetragAusgang == 0) continue;
            // Paid-VAT entries go only to Kz186 and are never also treated as reverse charge, even
            // if their TaxTreatment says so.
            if (BusinessAnalyticsService.IsPaidVatToTaxOfficeCategory(exp.Kategorie))
            {
                eurKz186 += exp.BetragAusgang;
                continue;
            }
            if (string.Equals(exp.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase))
            {
                revKz46Net += exp.BetragAusgang;
                // A rate of zero or below falls back to 19%. An explicitly stored tax amount wins
                // over the computed one. Example: 250.00 net with no stored rate or amount gives
                // 250.00 × 0.19 = 47.50 in Kz47.
                decimal taxRate = exp.ReverseChargeTaxRate > 0 ? exp.ReverseChargeTaxRate : 0.19m;
                decimal selfTax = exp.ReverseChargeTaxAmount != 0 ? exp.ReverseChargeTaxAmount : Math.Round(exp.BetragAusgang * taxRate, 2, MidpointRounding.AwayFromZero);
                revKz47Tax += selfTax;
            }
            else if (string.Equals(exp.TaxTreatment, "ReverseChargeOther", StringComparison.OrdinalIgnoreCase))
            {
                revKz84Net += exp.BetragAusgang;
                decimal taxRate = exp.ReverseChargeTaxRate > 0 ? exp.ReverseChargeTaxRate : 0.19m;
                decimal selfTax = exp.ReverseChargeTaxAmount != 0 ? exp.ReverseChargeTaxAmount : Math.Round(exp.BetragAusgang * taxRate, 2, MidpointRounding.AwayFromZero);
                revKz85Tax += selfTax;
            }
        }

        string bef;
        // For a single profile, its own exemption text is used if that profile exists and its text
        // is not null; otherwise the main practice text applies. A missing ZusatzProfile list
        // always means the main text.
        if (profileId != "ALL" && praxis.ZusatzProfile != null)
        {
            var pr = praxis.ZusatzProfile.FirstOrDefault(z => z.Id == profileId);
            bef = pr?.UmsatzsteuerBefreiung ?? praxis.UmsatzsteuerBefreiung ?? string.Empty;
        }
        else
        {
            bef = praxis.UmsatzsteuerBefreiung ?? string.Empty;
        }

        // Regular taxation is detected by substring. "Keine", "Regelbesteuerung", "19%" or "7%"
        // qualify, but "§ 19 UStG" does not, because it lacks the percent sign.
        bool isRegelbesteuerung = bef.Contains("Keine", StringComparison.OrdinalIgnoreCase) ||
                                   bef.Contains("Regelbesteuerung", StringComparison.OrdinalIgnoreCase) ||
                                   bef.Contains("19%", StringComparison.OrdinalIgnoreCase) ||
                                   bef.Contains("7%", StringComparison.OrdinalIgnoreCase);

        // Sums are rounded again because stored tax amounts are added unrounded and may carry more
        // than two decimals.
        ElsterKz46Net = Math.Round(revKz46Net, 2, MidpointRounding.AwayFromZero);
        ElsterKz47Tax = Math.Round(revKz47Tax, 2, MidpointRounding.AwayFromZero);
        ElsterKz84Net = Math.Round(revKz84Net, 2, MidpointRounding.AwayFromZero);
        ElsterKz85Tax = Math.Round(revKz85Tax, 2, MidpointRounding.AwayFromZero);
        // Input tax equals the total self-assessed reverse-charge tax only under regular taxation,
        // and is 0 otherwise. Example: 47.50 in Kz47 plus 19.00 in Kz85 gives 66.50 in Kz67.
        ElsterKz67Vorsteuer = isRegelbesteuerung
            ? Math.Round(revKz47Tax + revKz85Tax, 2, MidpointRounding.AwayFromZero)
            : 0m;
        ElsterEurKz186 = Math.Round(eurKz186, 2, MidpointRounding.AwayFromZero);

        // The hint text is chosen by the same flag as Kz67, so the two always agree.
        ElsterSpickzettelHint = isRegelbesteuerung
            ? "Regelbesteuerung aktiv: Vorsteuer aus § 13b UStG ist in UStVA KZ 67 abziehbar."
            : "Hinweis (§ 4 Nr. 14 / § 19 UStG): Kein Vorsteuerabzug in KZ 67 (0,00 €). Ans Finanzamt abgeführte §-13b-USt mindert als Betriebsausgabe deinen Gewinn in Anlage EÜR KZ 186.";
    }

    /// <summary>
    /// Opens the DATEV settings dialog as a modal window owned by the main window, if there is one.
    /// Only a true dialog result triggers a reload and the confirmation.
    /// </summary>
    [RelayCommand]
    private async Task OpenDatevConfigAsync()
    {
        var w = new DatevConfigWindow { Owner = System.Windows.Application.Current?.MainWindow };
        if (w.ShowDialog() == true)
        {
            // The reload is awaited before the snackbar, so the snackbar shows whatever
            // DatevConfigSummaryText holds after the reload.
            await LoadDataAsync();
            _snackbar.Show(
                "DATEV-Konten aktualisiert",
                DatevConfigSummaryText,
                Wpf.Ui.Controls.ControlAppearance.Success,
                new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Settings20),
                TimeSpan.FromSeconds(3));
        }
    }

    /// <summary>
    /// Writes the current report as a BWA PDF and opens it. Without a valid license, or while
    /// IsExporting is set, the command returns silently; this method never sets IsExporting itself.
    /// </summary>
    [RelayCommand]
    private async Task ExportBwaPdfAsync()
    {
        if (!AppLicenseManager.IsLicenseValid()) return;
        if (IsExporting) return;

        // A missing report triggers one load attempt. If there is still no report, the export
        // stops without a message.
        if (_currentReport == null)
        {
            await LoadDataAsync();
            if (_currentReport == null) return;
        }

        var safeName = GetSafeFileName(_currentReport.ProfileName);
        var saveDialog = new SaveFileDialog
        {
            Filter = "PDF-Datei (*.pdf)|*.pdf",
            FileName = $"BWA_Wirtschaftsauswertung_{safeName}_{_currentReport.Year}.pdf",
            Title = "BWA & Wirtschafts-Auswertung als PDF speichern"
        };

        if (saveDialog.ShowDialog() != true) return;

        // A file that cannot be opened for writing stops the export before the dialog's path is
        // touched, and only a snackbar is shown.
        if (IsFileLocked(saveDialog.FileName))
        {
            _snackbar.Show(
                "Datei blockiert",
                "Die PDF-Datei ist noch geöffnet. Bitte schließe sie zuerst.",
                Wpf.Ui.Controls.ControlAppearance.Danger,
                new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle20),
                TimeSpan.FromSeconds(5));
            return;
        }

        try
        {
            // Any exception, from PDF generation or from launching the viewer, lands in the catch
            // block. A file that was written but fails to open still produces the error snackbar.
            await _pdf.GenerateBwaPdfAsync(_currentReport, saveDialog.FileName);
            // UseShellExecute lets the path open in the system's default PDF application instead
            // of being started as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });

            _snackbar.Show(
                "BWA erstellt",
                "Die Betriebswirtschaftliche Auswertung (BWA) wurde als PDF geöffnet.",
                Wpf.Ui.Controls.ControlAppearance.Success,
                new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.DocumentCheckmark20),
                TimeSpan.FromSeconds(4));
        }
        catch (Exception ex)
        {
            _snackbar.Show(
                "Fehler beim BWA-Export",
                ex.Message,
                Wpf.Ui.Controls.ControlAppearance.Danger,
                new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle20),
                TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// Builds the single EXTF header line from the MAIN profile's client numbers and the export
    /// range. Zusatz profiles cannot change the header.
    /// </summary>
    private static string BuildDatevExtfHeader(
        Dictionary<string, DatevProfileAccounts> profileAccounts,
        DateTime startDate,
        DateTime endDate)
    {
        var main = GetProfileAccounts(profileAccounts, "MAIN");
        // A blank number becomes a quoted empty field (""), while a set number is written
        // unquoted.
        var beraternr = string.IsNullOrWhiteSpace(main.Beraternummer) ? "\"\"" : main.Beraternummer;
        var mandantennr = string.IsNullOrWhiteSpace(main.Mandantennummer) ? "\"\"" : main.Mandantennummer;
        // The fiscal year start is always January 1 of the start date's year. Example: a range
        // starting 2024-04-01 gives 20240101 here and 20240401 as the start date.
        var wjBeginn = $"{startDate.Year}0101";
        var datumVon = startDate.ToString("yyyyMMdd");
        var datumBis = endDate.ToString("yyyyMMdd");
        // Quotes are stripped from the label so it cannot break out of its quoted field.
        var label = $"SolreTo {main.Kontenrahmen}".Replace("\"", "");

        return $"\"EXTF\";700;21;\"Buchungsstapel\";9;\"\";\"\";\"\";\"\";\"\";{beraternr};{mandantennr};{wjBeginn};4;{datumVon};{datumBis};\"{label}\";\"\";\"\";\"\";\"\"";
    }

    /// <summary>
    /// Appends one row per revenue flow of each invoice that falls inside the range, plus an
    /// optional reminder-fee row per invoice. Rows follow the order of sortedInvoices; allInvoices
    /// is used only to find the original invoice of a cancellation.
    /// </summary>
    private static void AppendInvoiceDatevRows(
        StringBuilder sb,
        List<InvoiceEntity> sortedInvoices,
        List<InvoiceEntity> allInvoices,
        Dictionary<string, DatevProfileAccounts> profileAccounts,
        Func<InvoiceEntity, decimal> mgOf,
        DateTime startDate,
        DateTime endDate,
        CultureInfo deCulture)
    {
        foreach (var inv in sortedInvoices)
        {
            // Unknown or blank profile Ids fall back to MAIN, so each invoice is booked against a
            // bank account.
            var profAcc = GetProfileAccounts(profileAccounts, inv.ProfilId);
            var konto = profAcc.BankKonto;
            // The text shows the first five characters of the patient Id, or "Unbekannt" if the Id
            // is shorter than five characters or empty.
            var patShort = !string.IsNullOrEmpty(inv.PatientId) && inv.PatientId.Length >= 5 ? inv.PatientId.Substring(0, 5) : "Unbekannt";
            var buchungsText = inv.Zahlart == "Storno" ? "STORNOBELEG" : "Behandlung";
            var stornoSuffix = inv.IsCanceled ? " (STORNIERT)" : "";
            var fullText = $"{buchungsText} Pat-Nr {patShort}{stornoSuffix}";

            // Flows are filtered by calendar date with both ends inclusive, so time-of-day never
            // excludes a flow on the last day.
            foreach (var flow in inv.GetRevenueFlows(0m).Where(x => x.Date.Date >= startDate.Date && x.Date.Date <= endDate.Date).ToList())
            {
                var amount = flow.Amount;
                // The sign becomes the H/S flag and the amount is written unsigned with a German
                // decimal comma. Example: -120.5 becomes "120,50" with "S"; 80 becomes "80,00"
                // with "H".
                var sollHaben = amount >= 0 ? "H" : "S";
                var amountStr = Math.Abs(amount).ToString("0.00", deCulture);

                // The revenue account depends only on the invoice, so every flow of one invoice
                // gets the same account.
                var invKonto = ResolveInvoiceErlosKonto(inv, allInvoices, profAcc);
                // Only day and month are written; the year is not part of the row.
                var datStr = flow.Date.ToString("ddMM");
                var beleg = inv.RechnungsNummer;

                // Every row has exactly 116 fields, all empty except the ones set below. Column 6
                // takes the revenue account and column 7 the profile's bank account.
                var row = new string[116];
                for (int i = 0; i < 116; i++) row[i] = "";
                row[0] = amountStr;
                row[1] = sollHaben;
                row[2] = "EUR";
                row[6] = invKonto;
                row[7] = konto;
                row[9] = datStr;
                row[10] = beleg;
                row[13] = fullText;

                // Every field is wrapped in quotes, including the amount and empty fields.
                sb.AppendLine(string.Join(";", row.Select(x => $"\"{x}\"")));
            }

            var mg = mgOf(inv);
            // A reminder fee is booked only when it is positive and the invoice's payment date
            // lies inside the range. The row is dated by that payment date, not by a revenue flow.
            if (mg > 0 && inv.ZahlungsDatum.HasValue && inv.ZahlungsDatum.Value.Date >= startDate.Date && inv.ZahlungsDatum.Value.Date <= endDate.Date)
            {
                var mgStr = mg.ToString("0.00", deCulture);
                var mgRow = new string[116];
                for (int i = 0; i < 116; i++) mgRow[i] = "";
                mgRow[0] = mgStr;
                // The fee row is always "H" and uses the profile's reminder-fee account instead of
                // a revenue account.
                mgRow[1] = "H";
                mgRow[2] = "EUR";
                mgRow[6] = profAcc.KontoMahngebuehren;
                mgRow[7] = konto;
                mgRow[9] = inv.ZahlungsDatum.Value.ToString("ddMM");
                mgRow[10] = inv.RechnungsNummer;
                mgRow[13] = $"Mahngebühr (steuerfrei) Pat-Nr {patShort}";

                sb.AppendLine(string.Join(";", mgRow.Select(x => $"\"{x}\"")));
            }
        }
    }

    /// <summary>
    /// Reads the DATEV accounts from the settings file in the user's application data folder and
    /// returns them keyed by profile Id, ignoring case. A missing file, a null practice section or
    /// any read or parse error leaves the default MAIN entry in place.
    /// </summary>
    private static Dictionary<string, DatevProfileAccounts> LoadDatevProfileAccounts()
    {
        var map = new Dictionary<string, DatevProfileAccounts>(StringComparer.OrdinalIgnoreCase)
        {
            ["MAIN"] = new DatevProfileAccounts()
        };

        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PraxismanagerV2",
            AppSession.SettingsFileName);

        if (!File.Exists(path))
            return map;

        try
        {
            var json = File.ReadAllText(path);
            var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var praxis = settings?.Praxis;
            if (praxis == null)
                return map;

            bool isSkr04 = string.Equals(praxis.DatevKontenrahmen, "SKR04", StringComparison.OrdinalIgnoreCase);
            string skrLabel = isSkr04 ? "SKR04" : "SKR03";
            // The defaults depend only on the main chart choice; every profile below uses the same
            // chart.
            string defaultBank = isSkr04 ? "1800" : "1200";

            string mainBank = (praxis.DatevKontoBank ?? string.Empty).Trim();
            // Same bank rule as the preview: blank, "1000" or "1600" become the chart default.
            if (string.IsNullOrWhiteSpace(mainBank) || mainBank == "1000" || mainBank == "1600")
                mainBank = defaultBank;

            string erloesSteuerfrei = !string.IsNullOrWhiteSpace(praxis.DatevErlosKontoSteuerfrei14) ? praxis.DatevErlosKontoSteuerfrei14.Trim() : (isSkr04 ? "4100" : "8100");
            string erloesKleinunt = !string.IsNullOrWhiteSpace(praxis.DatevErlosKontoKleinunternehmer19) ? praxis.DatevErlosKontoKleinunternehmer19.Trim() : (isSkr04 ? "4185" : "8195");
            string erloes19 = !string.IsNullOrWhiteSpace(praxis.DatevErlosKonto19Ust) ? praxis.DatevErlosKonto19Ust.Trim() : (isSkr04 ? "4400" : "8400");
            string erloes7 = !string.IsNullOrWhiteSpace(praxis.DatevErlosKonto7Ust) ? praxis.DatevErlosKonto7Ust.Trim() : (isSkr04 ? "4300" : "8300");
            string mg = !string.IsNullOrWhiteSpace(praxis.DatevKontoMahngebuehren) ? praxis.DatevKontoMahngebuehren.Trim() : (isSkr04 ? "4830" : "2700");

            // MAIN gets a default exemption text when none is set. Zusatz profiles below keep
            // theirs as written, and it may be empty.
            map["MAIN"] = new DatevProfileAccounts
            {
                Kontenrahmen = skrLabel,
                Beraternummer = (praxis.DatevBeraternummer ?? string.Empty).Trim(),
                Mandantennummer = (praxis.DatevMandantennummer ?? string.Empty).Trim(),
                CustomErlosKonto = (praxis.DatevErlosKonto ?? string.Empty).Trim(),
                BankKonto = mainBank,
                ErlosKontoSteuerfrei14 = erloesSteuerfrei,
                ErlosKontoKleinunternehmer19 = erloesKleinunt,
                ErlosKonto19Ust = erloes19,
                ErlosKonto7Ust = erloes7,
                KontoMahngebuehren = mg,
                UmsatzsteuerBefreiung = string.IsNullOrWhiteSpace(praxis.UmsatzsteuerBefreiung)
                    ? "Heilpraktiker (§ 4 Nr. 14 UStG)"
                    : praxis.UmsatzsteuerBefreiung.Trim(),
                IsZusatzProfil = false
            };

            if (praxis.ZusatzProfile != null)
            {
                foreach (var p in praxis.ZusatzProfile)
                {
                    // Profiles without an Id are skipped and cannot be found later. A later
                    // profile with the same Id, compared without regard to case, replaces the
                    // earlier entry.
                    if (string.IsNullOrWhiteSpace(p.Id))
                        continue;
                    string profileBank = (p.DatevKontoBank ?? string.Empty).Trim();
                    // A profile's blank or excluded bank account falls back to MAIN's resolved
                    // bank, not to the chart default.
                    if (string.IsNullOrWhiteSpace(profileBank) || profileBank == "1000" || profileBank == "1600")
                        profileBank = mainBank;

                    // Client numbers and all revenue and fee accounts are copied from the main
                    // settings. Only the custom revenue account, the bank and the exemption text
                    // vary per profile.
                    map[p.Id] = new DatevProfileAccounts
                    {
                        Kontenrahmen = skrLabel,
                        Beraternummer = (praxis.DatevBeraternummer ?? string.Empty).Trim(),
                        Mandantennummer = (praxis.DatevMandantennummer ?? string.Empty).Trim(),
                        CustomErlosKonto = (p.DatevErlosKonto ?? string.Empty).Trim(),
                        BankKonto = profileBank,
                        ErlosKontoSteuerfrei14 = erloesSteuerfrei,
                        ErlosKontoKleinunternehmer19 = erloesKleinunt,
                        ErlosKonto19Ust = erloes19,
                        ErlosKonto7Ust = erloes7,
                        KontoMahngebuehren = mg,
                        UmsatzsteuerBefreiung = (p.UmsatzsteuerBefreiung ?? string.Empty).Trim(),
                        IsZusatzProfil = true
                    };
                }
            }
        }
        catch
        {
            // Ungültige/leere Settings.json – MAIN-Fallback bleibt aktiv.
        }

        return map;
    }

    /// <summary>
    /// Returns the accounts for a profile Id, using the map's own comparer. Blank, "ALL" or unknown
    /// Ids give MAIN, and a map without MAIN gives a fresh default object.
    /// </summary>
    private static DatevProfileAccounts GetProfileAccounts(Dictionary<string, DatevProfileAccounts> map, string? profileId)
    {
        if (!string.IsNullOrWhiteSpace(profileId) && profileId != "ALL" && map.TryGetValue(profileId, out var acc))
            return acc;
        return map.TryGetValue("MAIN", out var main) ? main : new DatevProfileAccounts();
    }

    /// <summary>
    /// Picks the revenue account for an invoice without VAT. The invoice's exemption text, when
    /// given, takes precedence over the profile's text for the "master" flags, while the profile
    /// flags always come from the profile.
    /// </summary>
    private static string ResolveTaxFreeErlosKonto(DatevProfileAccounts profAcc, string? invoiceBefreiung = null)
    {
        string masterText = !string.IsNullOrWhiteSpace(invoiceBefreiung) ? invoiceBefreiung.Trim() : profAcc.UmsatzsteuerBefreiung;
        // "14" matches any text containing those digits. Example: "§ 4 Nr. 14 UStG" counts as the
        // Heilpraktiker exemption.
        bool masterIsHeilpraktiker = !string.IsNullOrWhiteSpace(masterText) &&
                                     (masterText.Contains("14") ||
                                      masterText.Contains("Heilpraktiker", StringComparison.OrdinalIgnoreCase) ||
                                      masterText.Contains("Heilbehandlung", StringComparison.OrdinalIgnoreCase));
        bool masterIsKl19 = !string.IsNullOrWhiteSpace(masterText) &&
                            (masterText.Contains("§ 19", StringComparison.OrdinalIgnoreCase) ||
                             masterText.Contains("§19", StringComparison.OrdinalIgnoreCase) ||
                             masterText.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase));

        bool profileIsHeilpraktiker = !string.IsNullOrWhiteSpace(profAcc.UmsatzsteuerBefreiung) &&
                                      (profAcc.UmsatzsteuerBefreiung.Contains("14") ||
                                       profAcc.UmsatzsteuerBefreiung.Contains("Heilpraktiker", StringComparison.OrdinalIgnoreCase) ||
                                       profAcc.UmsatzsteuerBefreiung.Contains("Heilbehandlung", StringComparison.OrdinalIgnoreCase));
        bool profileIsKl19 = !string.IsNullOrWhiteSpace(profAcc.UmsatzsteuerBefreiung) &&
                             (profAcc.UmsatzsteuerBefreiung.Contains("§ 19", StringComparison.OrdinalIgnoreCase) ||
                              profAcc.UmsatzsteuerBefreiung.Contains("§19", StringComparison.OrdinalIgnoreCase) ||
                              profAcc.UmsatzsteuerBefreiung.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(profAcc.CustomErlosKonto))
        {
            var customKonto = profAcc.CustomErlosKonto.Trim();
            // A custom account is overridden when it contradicts the exemption text. If the text
            // says § 19 and the custom account is 8100, or the profile is plainly § 4 Nr. 14 and
            // the custom account is neither 8195 nor 8192, the § 19 account is returned ("8195" in
            // SKR03). Example: text "§ 19 UStG" with custom "8100" gives "8195" in SKR03.
            if (masterIsKl19 && (customKonto == "8100" || (profileIsHeilpraktiker && !profileIsKl19 && customKonto != "8195" && customKonto != "8192")))
            {
                // In SKR04 the profile's configured § 19 account is returned; in any other chart
                // the literal "8195" is returned, whatever account is configured.
                return string.Equals(profAcc.Kontenrahmen, "SKR04", StringComparison.OrdinalIgnoreCase) ? profAcc.ErlosKontoKleinunternehmer19 : "8195";
            }

            // This is the mirror case and returns the § 4 Nr. 14 account ("8100" in SKR03). It is
            // checked after the § 19 branch, so a text that matches both § 19 and 14 always ends
            // up with the § 19 account.
            if (masterIsHeilpraktiker && (customKonto == "8195" || customKonto == "8192" || (profileIsKl19 && !profileIsHeilpraktiker && customKonto != "8100")))
            {
                // As above: the configured § 4 Nr. 14 account in SKR04, and the literal "8100"
                // otherwise.
                return string.Equals(profAcc.Kontenrahmen, "SKR04", StringComparison.OrdinalIgnoreCase) ? profAcc.ErlosKontoSteuerfrei14 : "8100";
            }

            return customKonto;
        }

        // Without a custom account, a § 19 text gives the small-business account. Any other text,
        // including an empty one, gives the § 4 Nr. 14 account.
        return masterIsKl19
            ? profAcc.ErlosKontoKleinunternehmer19
            : profAcc.ErlosKontoSteuerfrei14;
    }

    /// <summary>
    /// Chooses the revenue account in a fixed order: VAT on the invoice itself, then VAT on the
    /// original of a cancellation, then a reduced-rate text, then "Keine", and finally the tax-free
    /// resolution.
    /// </summary>
    private static string ResolveInvoiceErlosKonto(InvoiceEntity inv, IReadOnlyList<InvoiceEntity> allInvoices, DatevProfileAccounts profAcc)
    {
        if (inv.SummeMwSt != 0)
        {
            // Both halves of this condition reduce to IsReducedVatRate, so an invoice with VAT
            // gets the 7% account when that check is true and the 19% account otherwise.
            return (string.IsNullOrWhiteSpace(inv.UmsatzsteuerBefreiung) && IsReducedVatRate(inv, inv.UmsatzsteuerBefreiung))
                || (!string.IsNullOrWhiteSpace(inv.UmsatzsteuerBefreiung) && IsReducedVatRate(inv, inv.UmsatzsteuerBefreiung))
                ? profAcc.ErlosKonto7Ust
                : profAcc.ErlosKonto19Ust;
        }

        string? effectiveBefreiung = inv.UmsatzsteuerBefreiung;
        // A cancellation without its own exemption text takes its VAT handling from the original
        // invoice found by StornoReferenceId. If the original is not found, the text stays blank
        // and the tax-free default applies.
        if (string.IsNullOrWhiteSpace(effectiveBefreiung) && inv.Zahlart == "Storno" && !string.IsNullOrWhiteSpace(inv.StornoReferenceId))
        {
            var origInv = allInvoices.FirstOrDefault(x => x.Id == inv.StornoReferenceId);
            if (origInv != null)
            {
                if (origInv.SummeMwSt != 0)
                {
                    return IsReducedVatRate(origInv, origInv.UmsatzsteuerBefreiung) ? profAcc.ErlosKonto7Ust : profAcc.ErlosKonto19Ust;
                }
                effectiveBefreiung = origInv.UmsatzsteuerBefreiung;
            }
        }

        if (!string.IsNullOrWhiteSpace(effectiveBefreiung) && IsReducedVatRate(inv, effectiveBefreiung))
        {
            return profAcc.ErlosKonto7Ust;
        }

        // "Keine" in the text means regular taxation, so an invoice whose VAT sum is 0 still gets
        // the 19% account.
        if (!string.IsNullOrWhiteSpace(effectiveBefreiung) && effectiveBefreiung.Contains("Keine", StringComparison.OrdinalIgnoreCase))
        {
            return profAcc.ErlosKonto19Ust;
        }

        return ResolveTaxFreeErlosKonto(profAcc, effectiveBefreiung);
    }

    /// <summary>
    /// Returns the reverse-charge key for a cash book entry, or an empty string for null or for any
    /// treatment other than the two reverse-charge values.
    /// </summary>
    private static string ResolveDatevReverseChargeBuKey(CashbookEntryEntity? exp)
    {
        if (exp == null)
        {
            return string.Empty;
        }

        if (!string.Equals(exp.TaxTreatment, "ReverseChargeEU", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(exp.TaxTreatment, "ReverseChargeOther", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        // Rates strictly between 0 and 0.15 give "91". Everything else gives "94", including an
        // unset rate of 0. Example: 0.07 gives "91", while 0.19 and 0 give "94".
        return exp.ReverseChargeTaxRate > 0m && exp.ReverseChargeTaxRate < 0.15m
            ? "91"
            : "94";
    }

    /// <summary>
    /// Maps an expense category to an SKR04 account by keyword. Any other chart is handed to
    /// MapExpenseCategoryToSkr03. Blank categories go to "6300", and paid VAT goes to "3820" before
    /// any keyword check.
    /// </summary>
    private static string MapExpenseCategoryToDatev(string kategorie, string kontenrahmen)
    {
        if (!string.Equals(kontenrahmen, "SKR04", StringComparison.OrdinalIgnoreCase))
        {
            return MapExpenseCategoryToSkr03(kategorie);
        }

        if (string.IsNullOrWhiteSpace(kategorie))
        {
            return "6300";
        }

        if (BusinessAnalyticsService.IsPaidVatToTaxOfficeCategory(kategorie))
        {
            return "3820";
        }

        // Checks run in order and the first match wins. Example: "Labormaterial" hits "Material"
        // and returns "5000" before the "Labor" check is reached.
        var normalized = kategorie.Trim();
        if (normalized.Contains("Betriebsbedarf", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Hygiene", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Reinigung", StringComparison.OrdinalIgnoreCase))
        {
            return "6850";
        }

        if (normalized.Contains("Praxisbedarf", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Material", StringComparison.OrdinalIgnoreCase))
        {
            return "5000";
        }

        if (normalized.Contains("Bürobedarf", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Buero", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Porto", StringComparison.OrdinalIgnoreCase))
        {
            return "6815";
        }

        if (normalized.Contains("Miete", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Raumkosten", StringComparison.OrdinalIgnoreCase))
        {
            return "6310";
        }

        if (normalized.Contains("Werbekosten", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Marketing", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Website", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Werbung", StringComparison.OrdinalIgnoreCase))
        {
            return "6600";
        }

        if (normalized.Contains("Telekommunikation", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Telefon", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Internet", StringComparison.OrdinalIgnoreCase))
        {
            return "6805";
        }

        if (normalized.Contains("Fortbildung", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Seminar", StringComparison.OrdinalIgnoreCase))
        {
            return "6821";
        }

        if (normalized.Contains("Fachliteratur", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Zeitschriften", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Bücher", StringComparison.OrdinalIgnoreCase))
        {
            return "6820";
        }

        // "IT" must be the whole category or appear as "& IT", so words merely containing those
        // letters do not match.
        if (normalized.Contains("Software", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("IT", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("& IT", StringComparison.OrdinalIgnoreCase))
        {
            return "6837";
        }

        if (normalized.Contains("Versicherung", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Beiträge", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Beitraege", StringComparison.OrdinalIgnoreCase))
        {
            return "6400";
        }

        if (normalized.Contains("Reisekosten", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Fahrtkosten", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Reise", StringComparison.OrdinalIgnoreCase))
        {
            return "6670";
        }

        if (normalized.Contains("Fremdleistung", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Labor", StringComparison.OrdinalIgnoreCase))
        {
            return "5900";
        }

        if (normalized.Contains("Geringwertig", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("GWG", StringComparison.OrdinalIgnoreCase))
        {
            return "6260";
        }

        if (normalized.Contains("Reparatur", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Instandhaltung", StringComparison.OrdinalIgnoreCase))
        {
            return "6470";
        }

        // This check comes before the fee check, so "Kontoführungsgebühren" returns "6855", not
        // "6430".
        if (normalized.Contains("Kontoführung", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Kontofuehrung", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Zinsen", StringComparison.OrdinalIgnoreCase))
        {
            return "6855";
        }

        if (normalized.Contains("Steuern", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Gebühren", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Gebuehren", StringComparison.OrdinalIgnoreCase))
        {
            return "6430";
        }

        // A category that matches no keyword falls back to the same account as a blank one.
        return "6300";
    }
}
