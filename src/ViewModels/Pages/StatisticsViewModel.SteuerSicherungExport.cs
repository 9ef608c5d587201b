/*
 * Builds a tax-advisor export archive from invoice, cashbook, commission and patient lists the
 * caller has already loaded. It filters them to the date range, profile and practitioner chosen in
 * the config dialog, then writes a DATEV CSV, an EÜR overview PDF, an outgoing-invoice ledger PDF,
 * one PDF per invoice, and copies of expense and income receipt attachments into a fresh temp
 * folder. That folder is zipped to the save dialog's file name and then deleted. Progress goes out
 * as a percentage plus German status text, climbing from 5 to 99 through the steps in a fixed
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class StatisticsViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// Expects saveDialog.FileName and the dialog's StartDate, EndDate, SelectedProfileId and
        /// SelectedPractitioner to be set already; "ALL" in either selection turns that filter off.
        /// The same configDialog values drive every step, so the CSV, the PDFs and the receipt
        /// folders all describe one period.
        /// </summary>
        public async Task ExecuteSteuerSicherungExport(
            Progress<(double, string)> progress,
            SaveFileDialog saveDialog,
            PraxismanagerV2.Views.Windows.EurExportConfigWindow configDialog,
            List<InvoiceEntity> allInvoices,
            List<CashbookEntryEntity> allCashbook,
            List<CommissionEntity> allCommissions,
            List<PatientEntity> allPatients)
        {
            // The "N" GUID format gives 32 hex digits without hyphens, so every run gets its own
            // folder and concurrent or leftover exports cannot mix files.
            string tempDir = Path.Combine(Path.GetTempPath(), "Steuer_Export_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            // Subfolder names become folder names inside the ZIP, so the advisor sees them exactly
            // as written here.
            string belegeDir = Path.Combine(tempDir, "Belege (PDF)");
            Directory.CreateDirectory(belegeDir);

            // German culture formats amounts with a decimal comma, e.g. 12.5m becomes "12,50" in
            // the CSV.
            var culture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
            var praxisSettings = PraxismanagerV2.Core.Models.AppLicenseManager.GetCurrentLicense();
            var datevProfileAccounts = LoadDatevProfileAccounts();

            // Rechnungen filtern (Stornobelege-Logik)
            ((IProgress<(double, string)>)progress).Report((5, "Filtere und bereinige Belege..."));
            // Non-storno invoices are always kept. A storno invoice is kept only when its original
            // exists, that original was paid (it has a payment date or BetragBezahlt > 0), and no
            // cashbook entry already carries the storno's number as BelegNummer. Example: storno
            // S-5 of a paid invoice with no cashbook entry "S-5" is kept, while a storno of a
            // never-paid invoice is dropped.
            var adjustedInvoices = new List<InvoiceEntity>();
            foreach (var inv in allInvoices)
            {
                if (inv.Zahlart == "Storno")
                {
                    // A linear search for each storno; the original is looked up in the full list,
                    // not the adjusted one.
                    var orig = allInvoices.FirstOrDefault(x => x.Id == inv.StornoReferenceId);
                    if (orig != null)
                    {
                        var origDate = orig.ZahlungsDatum;
                        if (origDate.HasValue || orig.BetragBezahlt > 0)
                        {
                            var matchingCashbook = allCashbook.Any(e => e.BelegNummer == inv.RechnungsNummer);
                            if (!matchingCashbook)
                            {
                                adjustedInvoices.Add(inv);
                            }
                        }
                    }
                }
                else
                {
                    adjustedInvoices.Add(inv);
                }
            }

            // Yields the configured reminder fee only for live, non-storno invoices whose
            // ReminderLevel has reached MahngebuehrAbStufe and whose fee was not waived; otherwise
            // 0. Example: threshold 2, level 3, not waived gives praxisSettings.Mahngebuehr.
            Func<InvoiceEntity, decimal> mahngebuehrOf = x =>
                !x.IsCanceled && x.Zahlart != "Storno" && x.ReminderLevel >= praxisSettings.MahngebuehrAbStufe && !x.IsMahngebuehrErlassen
                    ? praxisSettings.Mahngebuehr
                    : 0m;

            // An invoice qualifies when at least one of its revenue flows (date in Item1) falls
            // inside the inclusive range, compared by date only, so the query depends on payments
            // rather than on the invoice date.
            var eurInvoices = adjustedInvoices
                .Where(ev => ev.GetRevenueFlows(mahngebuehrOf(ev)).Any(x => x.Item1.Date >= configDialog.StartDate.Date && x.Item1.Date <= configDialog.EndDate.Date));

            // The query stays lazy until the ToList below, so these optional filters simply stack
            // onto it.
            if (configDialog.SelectedProfileId != "ALL") eurInvoices = eurInvoices.Where(kc => kc.ProfilId == configDialog.SelectedProfileId);
            if (configDialog.SelectedPractitioner != "ALL") eurInvoices = eurInvoices.Where(km => PdfGenerationService.MatchesPractitionerFilter(km, configDialog.SelectedPractitioner));

            // Sorting by invoice number is a string comparison, so "R-10" sorts before "R-9"; this
            // order drives both the CSV rows and the numbering in the progress messages.
            var sortedInvoices = eurInvoices.OrderBy(kn => kn.RechnungsNummer).ToList();

            // Keeps only entries in the range whose outgoing amount is nonzero; zero-amount lines
            // never reach the CSV or the receipt copy.
            var eurCashbook = allCashbook.Where(c => c.Datum.Date >= configDialog.StartDate.Date && c.Datum.Date <= configDialog.EndDate.Date && c.BetragAusgang != 0).ToList();
            if (configDialog.SelectedProfileId != "ALL")
                eurCashbook = eurCashbook.Where(c => c.ProfilId == configDialog.SelectedProfileId).ToList();

            // --- 1. DATEV-CSV-EXPORT erstellen ---
            ((IProgress<(double, string)>)progress).Report((10, "Erstelle DATEV-CSV-Datei..."));
            // The file layout is the EXTF header line, then the column-name line, then invoice,
            // commission and cashbook rows in that order.
            StringBuilder datevCsv = new StringBuilder();
            datevCsv.AppendLine(BuildDatevExtfHeader(datevProfileAccounts, configDialog.StartDate, configDialog.EndDate));
            datevCsv.AppendLine("\"Umsatz (ohne Soll/Haben-Kz)\";\"Soll/Haben-Kennzeichen\";\"WKZ Umsatz\";\"Kurs\";\"Basis-Umsatz\";\"WKZ Basis-Umsatz\";\"Konto\";\"Gegenkonto (ohne BU-Schlüssel)\";\"BU-Schlüssel\";\"Belegdatum\";\"Belegfeld 1\";\"Belegfeld 2\";\"Skonto\";\"Buchungstext\";\"Postensperre\";\"Diverse Adressnummer\";\"Geschäftspartnerbank\";\"Sachverhalt\";\"Zinssperre\";\"Beleglink\";\"Beleginfo - Art 1\";\"Beleginfo - Inhalt 1\";\"Beleginfo - Art 2\";\"Beleginfo - Inhalt 2\";\"Beleginfo - Art 3\";\"Beleginfo - Inhalt 3\";\"Beleginfo - Art 4\";\"Beleginfo - Inhalt 4\";\"Beleginfo - Art 5\";\"Beleginfo - Inhalt 5\";\"Beleginfo - Art 6\";\"Beleginfo - Inhalt 6\";\"Beleginfo - Art 7\";\"Beleginfo - Inhalt 7\";\"Beleginfo - Art 8\";\"Beleginfo - Inhalt 8\";\"KOST1 - Kostenstelle\";\"KOST2 - Kostenstelle\";\"Kost-Menge\";\"EU-Land u. UStID\";\"EU-Steuersatz\";\"Abw. Versteuerungsart\";\"Sachverhalt L+L\";\"Funktionsergänzung L+L\";\"BU 49 Hauptfunktionstyp\";\"BU 49 Hauptfunktionsnummer\";\"BU 49 Funktionsergänzung\";\"Zusatzinformation - Art 1\";\"Zusatzinformation- Inhalt 1\";\"Zusatzinformation - Art 2\";\"Zusatzinformation- Inhalt 2\";\"Zusatzinformation - Art 3\";\"Zusatzinformation- Inhalt 3\";\"Zusatzinformation - Art 4\";\"Zusatzinformation- Inhalt 4\";\"Zusatzinformation - Art 5\";\"Zusatzinformation- Inhalt 5\";\"Zusatzinformation - Art 6\";\"Zusatzinformation- Inhalt 6\";\"Zusatzinformation - Art 7\";\"Zusatzinformation- Inhalt 7\";\"Zusatzinformation - Art 8\";\"Zusatzinformation- Inhalt 8\";\"Zusatzinformation - Art 9\";\"Zusatzinformation- Inhalt 9\";\"Zusatzinformation - Art 10\";\"Zusatzinformation- Inhalt 10\";\"Zusatzinformation - Art 11\";\"Zusatzinformation- Inhalt 11\";\"Zusatzinformation - Art 12\";\"Zusatzinformation- Inhalt 12\";\"Zusatzinformation - Art 13\";\"Zusatzinformation- Inhalt 13\";\"Zusatzinformation - Art 14\";\"Zusatzinformation- Inhalt 14\";\"Zusatzinformation - Art 15\";\"Zusatzinformation- Inhalt 15\";\"Zusatzinformation - Art 16\";\"Zusatzinformation- Inhalt 16\";\"Zusatzinformation - Art 17\";\"Zusatzinformation- Inhalt 17\";\"Zusatzinformation - Art 18\";\"Zusatzinformation- Inhalt 18\";\"Zusatzinformation - Art 19\";\"Zusatzinformation- Inhalt 19\";\"Zusatzinformation - Art 20\";\"Zusatzinformation- Inhalt 20\";\"Stück\";\"Gewicht\";\"Zahlweise\";\"Forderungsart\";\"Veranlagungsjahr\";\"Zugeordnete Fälligkeit\";\"Skontotyp\";\"Auftragsnummer\";\"Buchungstyp\";\"USt-Schlüssel (Anzahlungen)\";\"EU-Land (Anzahlungen)\";\"Sachverhalt L+L (Anzahlungen)\";\"EU-Steuersatz (Anzahlungen)\";\"Erlöskonto (Anzahlungen)\";\"Herkunft-Kz\";\"Leerfeld\";\"KOST-Datum\";\"Mandantengenehmigung\";\"Sicherungs-Zuschlag\";\"Garantierückhalt\";\"Baukonto\";\"Steuer-Abzug\";\"Steuernummer\";\"Datum von\";\"Datum bis\";\"Zusatzinformation - Art 21\";\"Zusatzinformation- Inhalt 21\";\"Zusatzinformation - Art 22\";\"Zusatzinformation- Inhalt 22\";\"Zusatzinformation - Art 23\";\"Zusatzinformation- Inhalt 23\";\"Zusatzinformation - Art 24\";\"Zusatzinformation- Inhalt 24\";\"Zusatzinformation - Art 25\";\"Zusatzinformation- Inhalt 25\"");

            // The full invoice list is passed alongside the sorted subset, along with the fee
            // function, so the helper can look at invoices outside the filtered set.
            AppendInvoiceDatevRows(datevCsv, sortedInvoices, allInvoices, datevProfileAccounts, mahngebuehrOf, configDialog.StartDate, configDialog.EndDate, culture);
            AppendCommissionDatevRows(datevCsv, allCommissions, configDialog.StartDate, configDialog.EndDate, configDialog.SelectedProfileId, datevProfileAccounts, culture);

            foreach (var c in eurCashbook)
            {
                // Accounts are resolved per entry from its own profile, so with "ALL" each row
                // uses its profile's chart of accounts and bank account.
                var profile = GetProfileAccounts(datevProfileAccounts, c.ProfilId);
                decimal absBetrag = Math.Abs(c.BetragAusgang);
                string betrag = absBetrag.ToString("0.00", culture);
                // The sign picks the debit/credit flag and the amount is written unsigned: -20
                // becomes "20,00" with "H", while 20 becomes "20,00" with "S".
                string sollHaben = c.BetragAusgang < 0 ? "H" : "S";
                string konto = MapExpenseCategoryToDatev(c.Kategorie, profile.Kontenrahmen);
                string gegenkonto = profile.BankKonto;
                // Only day and month are written, e.g. the 5th of March becomes "0503"; the year
                // comes from the period passed to the header.
                string belegdatum = c.Datum.ToString("ddMM");
                string belegfeld1 = c.BelegNummer;
                // Fields are wrapped in double quotes without escaping, so any inner double quote
                // is swapped for a single quote to keep the column boundaries intact.
                string buchungstext = c.Beschreibung.Replace("\"", "'");
                // Every field starts out as an empty string; only amount, flag, currency, account,
                // contra account, BU key, date, voucher number and text (indices 0, 1, 2, 6, 7, 8,
                // 9, 10, 13) are filled, matching their positions in the column-name line.
                string[] fields = new string[116];
                for (int i = 0; i < 116; i++) fields[i] = "";
                fields[0] = betrag;
                fields[1] = sollHaben;
                fields[2] = "EUR";
                fields[6] = konto;
                fields[7] = gegenkonto;
                fields[8] = ResolveDatevReverseChargeBuKey(c);
                fields[9] = belegdatum;
                fields[10] = belegfeld1;
                fields[13] = buchungstext;
                // Each value is quoted and the values are joined with semicolons, the same shape
                // as the column-name line.
                datevCsv.AppendLine(string.Join(";", fields.Select(x => "\"" + x + "\"")));
            }

            // UTF8Encoding(true) writes a byte-order mark ahead of the text.
            File.WriteAllText(Path.Combine(tempDir, "DATEV_Export.csv"), datevCsv.ToString(), new UTF8Encoding(true));

            // --- 2. EÜR-PDF erstellen ---
            ((IProgress<(double, string)>)progress).Report((14, "Erstelle EÜR-Übersicht als PDF..."));
            // ToDictionary throws on duplicate patient Ids, so each patient Id must be unique in
            // allPatients.
            var patientDict = allPatients.ToDictionary(p => p.Id, p => p.Nachname + ", " + p.Vorname);
            // These lists are narrowed by profile only; the date range and practitioner are handed
            // to the PDF generator as arguments. With "ALL" the caller's own list instances are
            // passed through.
            var eurInvoicesList = configDialog.SelectedProfileId == "ALL" ? allInvoices : allInvoices.Where(kt => kt.ProfilId == configDialog.SelectedProfileId).ToList();
            var eurCashbookList = configDialog.SelectedProfileId == "ALL" ? allCashbook : allCashbook.Where(c => c.ProfilId == configDialog.SelectedProfileId).ToList();
            var eurCommissions = configDialog.SelectedProfileId == "ALL" ? allCommissions : allCommissions.Where(c => c.ProfilId == configDialog.SelectedProfileId).ToList();

            await _pdf.GenerateEurPdfAsync(configDialog.StartDate, configDialog.EndDate, eurInvoicesList, patientDict, eurCashbookList, eurCommissions,
                Path.Combine(tempDir, "EUER_Auswertung.pdf"), configDialog.SelectedProfileId, configDialog.SelectedProfileName, configDialog.SelectedPractitioner);

            // --- 2b. Rechnungsausgangsbuch-PDF erstellen ---
            ((IProgress<(double, string)>)progress).Report((17, "Erstelle lückenloses Rechnungsausgangsbuch als PDF..."));
            // The ledger receives the same profile-filtered invoices, and IsTaxRedacted also
            // controls what the invoice PDFs below show.
            await _pdf.GenerateRechnungsausgangsbuchPdfAsync(configDialog.StartDate, configDialog.EndDate, eurInvoicesList, patientDict,
                Path.Combine(tempDir, "Rechnungsausgangsbuch.pdf"), configDialog.SelectedProfileId, configDialog.SelectedProfileName, configDialog.SelectedPractitioner,
                configDialog.IsTaxRedacted);

            // --- 3. Rechnungs-PDFs exportieren (18% bis 75%) ---
            int totalPdfs = sortedInvoices.Count;
            // Progress runs from 18 toward 75: with 4 invoices, i = 3 gives 18 + 57·3/4 = 60.75.
            // Math.Max keeps the divisor at 1 or more.
            for (int i = 0; i < totalPdfs; i++)
            {
                var inv = sortedInvoices[i];
                double percent = 18 + (57.0 * i / Math.Max(1, totalPdfs));
                ((IProgress<(double, string)>)progress).Report((percent, $"Schreibe Beleg {i + 1} von {totalPdfs}: {inv.RechnungsNummer}..."));

                // An invoice whose patient is not found still gets a PDF, built with an empty
                // PatientEntity.
                var patient = allPatients.FirstOrDefault(p => p.Id == inv.PatientId) ?? new PatientEntity();
                // Line items are fetched from the database one invoice at a time, awaited in
                // sequence.
                var items = await _db.GetInvoiceItemsAsync(inv.Id);
                string safeFilename = inv.RechnungsNummer + ".pdf";
                string filePath = Path.Combine(belegeDir, safeFilename);

                await _pdf.GeneratePdfFromDataAsync(inv, patient, items, filePath, false, configDialog.IsTaxRedacted);
            }

            // --- 4. Separate Export-Abteilung für offene, stornierte und stornierende Rechnungen ---
            var exportedIds = new HashSet<string>(sortedInvoices.Select(x => x.Id));
            // This pass selects by invoice date rather than by payment flows. It skips withheld
            // invoices, invoices numbered "ENTWURF" and "System-Korrektur" entries, so it picks up
            // unpaid invoices, cancelled ones and storno documents dropped by the filter above.
            var additionalInvoicesQuery = allInvoices.Where(kz => !exportedIds.Contains(kz.Id) && !kz.IsZurueckgehalten && kz.RechnungsNummer != "ENTWURF" && kz.Zahlart != "System-Korrektur" &&
                                           kz.RechnungsDatum.Date >= configDialog.StartDate.Date && kz.RechnungsDatum.Date <= configDialog.EndDate.Date);

            if (configDialog.SelectedProfileId != "ALL") additionalInvoicesQuery = additionalInvoicesQuery.Where(lb => lb.ProfilId == configDialog.SelectedProfileId);
            if (configDialog.SelectedPractitioner != "ALL") additionalInvoicesQuery = additionalInvoicesQuery.Where(mc => PdfGenerationService.MatchesPractitionerFilter(mc, configDialog.SelectedPractitioner));

            var additionalInvoices = additionalInvoicesQuery.OrderBy(me => me.RechnungsNummer).ToList();

            // The folder is created only when there is at least one such invoice, so empty folders
            // never end up in the ZIP.
            if (additionalInvoices.Count > 0)
            {
                string openStornoDir = Path.Combine(tempDir, "Offene und stornierte Rechnungen (PDF)");
                Directory.CreateDirectory(openStornoDir);

                for (int i = 0; i < additionalInvoices.Count; i++)
                {
                    var inv = additionalInvoices[i];
                    // This loop reports progress from 75 toward 90.
                    double percent = 75.0 + (15.0 * i / Math.Max(1, additionalInvoices.Count));
                    // Storno payment type wins over the cancelled flag; the tag appears both in
                    // the progress text and in the file name.
                    string statusTag = inv.Zahlart == "Storno" ? "Stornobeleg" : (inv.IsCanceled ? "Storniert" : "Offen");
                    ((IProgress<(double, string)>)progress).Report((percent, $"Schreibe Beleg ({statusTag}) {i + 1} von {additionalInvoices.Count}: {inv.RechnungsNummer}..."));

                    var patient = allPatients.FirstOrDefault(p => p.Id == inv.PatientId) ?? new PatientEntity();
                    var items = await _db.GetInvoiceItemsAsync(inv.Id);
                    string safeFilename = inv.RechnungsNummer + "_" + statusTag + ".pdf";
                    string filePath = Path.Combine(openStornoDir, safeFilename);

                    await _pdf.GeneratePdfFromDataAsync(inv, patient, items, filePath, false, configDialog.IsTaxRedacted);
                }
            }

            // --- 5. Ausgabenbelege exportieren (Kopie der hinterlegten Belege) ---
            string ausgabenDir = Path.Combine(tempDir, "Ausgabenbelege");
            Directory.CreateDirectory(ausgabenDir);

            // If a receipt is not present locally, EnsureLocalAsync() fetches it before copying.
            string docFolder = BelegCloudHelper.BelegeFolder;
            // Only cashbook entries that passed the range, amount and profile filters and that
            // carry an attachment name are copied.
            var expWithAttachments = eurCashbook.Where(e => !string.IsNullOrWhiteSpace(e.AttachmentFile)).ToList();
            for (int i = 0; i < expWithAttachments.Count; i++)
            {
                var exp = expWithAttachments[i];
                // Progress runs from 90 toward 94.
                double p = 90.0 + (4.0 * i / Math.Max(1, expWithAttachments.Count));
                ((IProgress<(double, string)>)progress).Report((p, $"Kopiere Ausgabenbeleg {i + 1} von {expWithAttachments.Count}..."));

                // The local receipt folder is checked first. If the file is missing, the helper is
                // asked for a local copy; a null result keeps the old path, so the File.Exists
                // check below skips that receipt.
                string srcFile = Path.Combine(docFolder, exp.AttachmentFile);
                if (!File.Exists(srcFile))
                {
                    var local = await BelegCloudHelper.EnsureLocalAsync(exp.AttachmentFile!);
                    srcFile = local ?? srcFile;
                }

                if (File.Exists(srcFile))
                {
                    // Receipts without a number are named "OhneNr"; characters that are not
                    // allowed in file names become underscores, e.g. "A/17" becomes "A_17".
                    string niceNr = string.IsNullOrWhiteSpace(exp.BelegNummer) ? "OhneNr" : exp.BelegNummer!;
                    foreach (char invalid in Path.GetInvalidFileNameChars())
                    {
                        niceNr = niceNr.Replace(invalid.ToString(), "_");
                    }
                    string ext = Path.GetExtension(exp.AttachmentFile!);
                    // The name is the booking date as yyyyMMdd, "_Ausgabe_", the cleaned number
                    // and the attachment's original extension.
                    string dstFilename = $"{exp.Datum:yyyyMMdd}_Ausgabe_{niceNr}{ext}";
                    string dstFile = Path.Combine(ausgabenDir, dstFilename);
                    // Name clashes get suffixes _2, _3 and so on, so receipts sharing a date and
                    // number are all kept.
                    int dupCounter = 2;
                    while (File.Exists(dstFile))
                    {
                        dstFile = Path.Combine(ausgabenDir, $"{exp.Datum:yyyyMMdd}_Ausgabe_{niceNr}_{dupCounter++}{ext}");
                    }
                    // A failed copy leaves that receipt out of the archive and lets the export
                    // continue.
                    try
                    {
                        File.Copy(srcFile, dstFile, true);
                    }
                    catch
                    {
                        // ignore copy errors
                    }
                }
            }

            // --- 5b. Einnahmenbelege (z.B. Provisionen) für die Steuerberatung exportieren ---
            // Receipt attachments of commissions in the selected range go into their own folder.
            var allComsWithAttachments = allCommissions
                .Where(c => c.Datum.Date >= configDialog.StartDate.Date && c.Datum.Date <= configDialog.EndDate.Date && !string.IsNullOrWhiteSpace(c.AttachmentFile));
            // Commission receipts are filtered by date and profile only; the practitioner
            // selection does not apply here.
            if (configDialog.SelectedProfileId != "ALL")
                allComsWithAttachments = allComsWithAttachments.Where(c => c.ProfilId == configDialog.SelectedProfileId);

            var comWithAttachments = allComsWithAttachments.ToList();
            if (comWithAttachments.Count > 0)
            {
                string einnahmenDir = Path.Combine(tempDir, "Einnahmenbelege (sonstige)");
                Directory.CreateDirectory(einnahmenDir);

                // Lookup, cleaning and clash handling match the expense receipts, using
                // "_Einnahme_" in the name; no progress is reported in this loop.
                foreach (var com in comWithAttachments)
                {
                    string srcFile = Path.Combine(docFolder, com.AttachmentFile!);
                    if (!File.Exists(srcFile))
                    {
                        var local = await BelegCloudHelper.EnsureLocalAsync(com.AttachmentFile!);
                        srcFile = local ?? srcFile;
                    }

                    if (File.Exists(srcFile))
                    {
                        string niceNr = string.IsNullOrWhiteSpace(com.BelegNummer) ? "OhneNr" : com.BelegNummer!;
                        foreach (char invalid in Path.GetInvalidFileNameChars())
                            niceNr = niceNr.Replace(invalid.ToString(), "_");
                        string ext = Path.GetExtension(com.AttachmentFile!);
                        string dstFilename = $"{com.Datum:yyyyMMdd}_Einnahme_{niceNr}{ext}";
                        string dstFile = Path.Combine(einnahmenDir, dstFilename);
                        int dupCounter = 2;
                        while (File.Exists(dstFile))
                        {
                            dstFile = Path.Combine(einnahmenDir, $"{com.Datum:yyyyMMdd}_Einnahme_{niceNr}_{dupCounter++}{ext}");
                        }
                        try
                        {
                            File.Copy(srcFile, dstFile, true);
                        }
                        catch
                        {
                            // ignore copy errors
                        }
                    }
                }
            }

            // --- 6. Komprimieren ---
            ((IProgress<(double, string)>)progress).Report((95, "Komprimiere ZIP-Archiv..."));
            // ZipFile.CreateFromDirectory throws if the target file exists, so any earlier file at
            // that path is deleted first.
            if (File.Exists(saveDialog.FileName)) File.Delete(saveDialog.FileName);
            // Only the folder's contents are archived, so the CSV, the PDFs and the subfolders sit
            // at the root of the ZIP.
            System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, saveDialog.FileName);

            ((IProgress<(double, string)>)progress).Report((99, "Räume temporäre Dateien auf..."));
            // The temp folder and everything in it is removed only after the ZIP has been written.
            Directory.Delete(tempDir, true);
        }
    }
}
