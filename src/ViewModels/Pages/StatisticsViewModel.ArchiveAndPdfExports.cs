/*
 * Turns bookkeeping data into tax-advisor exports: a ZIP archive, an EÜR PDF and a PDF journal of
 * outgoing invoices. Each export command runs the same sequence: license check, IsExporting check,
 * configuration dialog, save dialog, locked-file check, database load, generation, then opening
 * the result. The archive command also sets IsExporting and reports progress through
 * ExportProgress and ExportStatusMessage. Its background export is handed the loaded lists and the
 * dialogs. MapExpenseCategoryToSkr03 and AppendCommissionDatevRows are static helpers that build
 * account codes and semicolon-separated booking rows whose columns follow
 * DatevBookingCsvFieldNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Text;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Wpf.Ui;
using Wpf.Ui.Controls;
using System.Threading.Tasks;
using PraxismanagerV2.Views.Windows;
using QuestPDF.Fluent;
using QuestPDF.Helpers; 
using QuestPDF.Infrastructure;
using QuestPDF.Previewer;
using Colors = QuestPDF.Helpers.Colors;
using System.Windows.Controls;
using QuestPDF.Drawing;
using PraxismanagerV2.Services;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class StatisticsViewModel : ObservableObject
    {
        /// <summary>
        /// Maps free-text expense categories to account codes by testing keyword groups in a fixed
        /// order, where the first match wins. For example, "Miete &amp; Reinigung" contains
        /// "Reinigung" and returns "4980" before the "Miete" test is reached. Categories that match
        /// no keyword fall through to "4900".
        /// </summary>
        private static string MapExpenseCategoryToSkr03(string? kategorie)
        {
            // Null, empty and whitespace-only categories get the same code as the final fallback.
            if (string.IsNullOrWhiteSpace(kategorie)) return "4900";
            // This check runs before any keyword test, so a category accepted by
            // IsPaidVatToTaxOfficeCategory returns "1780" even if it also contains a listed
            // keyword.
            if (BusinessAnalyticsService.IsPaidVatToTaxOfficeCategory(kategorie)) return "1780";

            // Trimming only changes the outcome of the exact "IT" comparison, because the Contains
            // tests ignore surrounding spaces anyway; " IT " still returns "4964".
            var k = kategorie.Trim();
            if (k.Contains("Betriebsbedarf", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Hygiene", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Reinigung", StringComparison.OrdinalIgnoreCase)) return "4980";
            // Praxisbedarf is tested after the group above, so a category such as "Praxisbedarf
            // Hygiene" returns "4980" rather than "3000".
            if (k.Contains("Praxisbedarf", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Material", StringComparison.OrdinalIgnoreCase)) return "3000";
            if (k.Contains("Bürobedarf", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Buero", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Porto", StringComparison.OrdinalIgnoreCase)) return "4930";
            if (k.Contains("Miete", StringComparison.OrdinalIgnoreCase) || k.Contains("Raumkosten", StringComparison.OrdinalIgnoreCase)) return "4210";
            if (k.Contains("Werbekosten", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Marketing", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Website", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Werbung", StringComparison.OrdinalIgnoreCase)) return "4600";
            if (k.Contains("Telekommunikation", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Telefon", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Internet", StringComparison.OrdinalIgnoreCase)) return "4920";
            if (k.Contains("Fortbildung", StringComparison.OrdinalIgnoreCase) || k.Contains("Seminar", StringComparison.OrdinalIgnoreCase)) return "4945";
            if (k.Contains("Fachliteratur", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Zeitschriften", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Bücher", StringComparison.OrdinalIgnoreCase)) return "4940";
            // "IT" must equal the whole category, because a case-insensitive Contains("IT") would
            // also match words such as "Mitglied". "Hardware & IT" still matches through the "&
            // IT" test.
            if (k.Contains("Software", StringComparison.OrdinalIgnoreCase) ||
                k.Equals("IT", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("& IT", StringComparison.OrdinalIgnoreCase)) return "4964";
            if (k.Contains("Versicherung", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Beiträge", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Beitraege", StringComparison.OrdinalIgnoreCase)) return "4360";
            // "Reise" alone also catches any compound containing it, so "Reisekosten" and
            // "Fahrtkosten" are subsumed except for readability.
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
            // Taxes and fees are tested late, so "Versicherungssteuern" returns "4360" from the
            // earlier insurance group.
            if (k.Contains("Steuern", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Gebühren", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("Gebuehren", StringComparison.OrdinalIgnoreCase)) return "4390";
            return "4900";
        }

        /// <summary>
        /// Appends one booking line to sb for each commission dated within start..end, inclusive by
        /// calendar day, in ascending date order. When profileId is not "ALL", only that profile's
        /// commissions are included. No header is written here, so sb must already hold the header
        /// rows.
        /// </summary>
        private static void AppendCommissionDatevRows(
            StringBuilder sb,
            IEnumerable<CommissionEntity> commissions,
            DateTime start,
            DateTime end,
            string profileId,
            Dictionary<string, DatevProfileAccounts> profileAccounts,
            CultureInfo deCulture)
        {
            // Comparing only the Date parts makes the range include the whole end day, whatever
            // time end carries.
            var filtered = commissions.Where(c => c.Datum.Date >= start.Date && c.Datum.Date <= end.Date);
            if (profileId != "ALL") filtered = filtered.Where(c => c.ProfilId == profileId);

            foreach (var c in filtered.OrderBy(c => c.Datum))
            {
                // A zero gross amount is rebuilt from net plus VAT. For example, BetragNetto 100
                // and MwStBetrag 19 give 119.
                var gross = c.BetragBrutto != 0 ? c.BetragBrutto : c.BetragNetto + c.MwStBetrag;
                // Entries whose amount is still zero are left out entirely.
                if (gross == 0) continue;

                // Accounts are looked up by each commission's own ProfilId, so an "ALL" export
                // books every row against its own profile's accounts.
                var acct = GetProfileAccounts(profileAccounts, c.ProfilId);
                // The amount is written unsigned in German format; -119.5 becomes "119,50". Its
                // sign is carried by the next field instead.
                var betragStr = Math.Abs(gross).ToString("0.00", deCulture);
                // Non-negative amounts become "H" and negative ones "S".
                var ks = gross >= 0 ? "H" : "S";
                // Only exactly 19 and 7 percent select the VAT revenue accounts. Any other rate,
                // including 0, goes to the tax-free account from ResolveTaxFreeErlosKonto.
                var erlosKonto = c.MwStProzent == 19m ? acct.ErlosKonto19Ust
                                : c.MwStProzent == 7m ? acct.ErlosKonto7Ust
                                : ResolveTaxFreeErlosKonto(acct, null);
                // The label depends on KategorieKey: "Altsystem", "Sonstige", and all other keys,
                // which count as commissions.
                var basisLabel = c.KategorieKey == "Altsystem" ? "Übertrag Altsystem" : c.KategorieKey == "Sonstige" ? "Sonstige Einnahme" : "Provision";
                // The description is used only for "Altsystem" entries that have one. Otherwise
                // the partner name is used, which may be null.
                var detail = c.KategorieKey == "Altsystem" && !string.IsNullOrWhiteSpace(c.Beschreibung)
                    ? c.Beschreibung!
                    : c.Partner;
                // Only the label is used when the detail is blank or repeats the label, which
                // avoids texts such as "Provision Provision".
                var buText = string.Equals(detail?.Trim(), basisLabel, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(detail)
                    ? basisLabel
                    : $"{basisLabel} {detail}";
                // Every field is wrapped in double quotes without escaping, so inner quotes become
                // apostrophes. Line breaks become spaces so that a booking cannot split across
                // lines.
                buText = buText.Replace("\"", "'").Replace("\r", " ").Replace("\n", " ").Trim();
                // The booking text is cut to at most 60 characters.
                if (buText.Length > 60) buText = buText.Substring(0, 60);
                // A null voucher number becomes an empty field, is cleaned of quotes the same way,
                // and is cut to 36 characters.
                var belegfeld1 = (c.BelegNummer ?? string.Empty).Replace("\"", "'");
                if (belegfeld1.Length > 36) belegfeld1 = belegfeld1.Substring(0, 36);
                // The array has as many slots as there are header names, so every row has the
                // header's column count. Unused columns stay as empty strings.
                var fields = new string[DatevBookingCsvFieldNames.Length];
                for (int i = 0; i < DatevBookingCsvFieldNames.Length; i++) fields[i] = "";
                // The indexes follow DatevBookingCsvFieldNames: 0 amount, 1 debit/credit flag, 2
                // currency, 6 account, 7 contra account, 9 voucher date, 10 voucher field 1, and
                // 13 booking text.
                fields[0] = betragStr;
                fields[1] = ks;
                fields[2] = "EUR";
                fields[6] = erlosKonto;
                fields[7] = acct.BankKonto;
                // The voucher date carries day and month only; 5 March becomes "0503".
                fields[9] = c.Datum.ToString("ddMM");
                fields[10] = belegfeld1;
                fields[13] = buText;
                // Each value is quoted and the values are joined by semicolons, so empty columns
                // appear as "" between the separators.
                sb.AppendLine(string.Join(";", fields.Select(x => $"\"{x}\"")));
            }
        }

        // The column names of the DATEV booking rows, in the order of the header row.
        private static readonly string[] DatevBookingCsvFieldNames =
        {
            "Umsatz (ohne Soll/Haben-Kz)", "Soll/Haben-Kennzeichen", "WKZ Umsatz", "Kurs", "Basis-Umsatz",
            "WKZ Basis-Umsatz", "Konto", "Gegenkonto (ohne BU-Schlüssel)", "BU-Schlüssel", "Belegdatum",
            "Belegfeld 1", "Belegfeld 2", "Skonto", "Buchungstext", "Postensperre", "Diverse Adressnummer",
            "Geschäftspartnerbank", "Sachverhalt", "Zinssperre", "Beleglink", "Beleginfo - Art 1",
            "Beleginfo - Inhalt 1", "Beleginfo - Art 2", "Beleginfo - Inhalt 2", "Beleginfo - Art 3",
            "Beleginfo - Inhalt 3", "Beleginfo - Art 4", "Beleginfo - Inhalt 4", "Beleginfo - Art 5",
            "Beleginfo - Inhalt 5", "Beleginfo - Art 6", "Beleginfo - Inhalt 6", "Beleginfo - Art 7",
            "Beleginfo - Inhalt 7", "Beleginfo - Art 8", "Beleginfo - Inhalt 8", "KOST1 - Kostenstelle",
            "KOST2 - Kostenstelle", "Kost-Menge", "EU-Land u. UStID", "EU-Steuersatz", "Abw. Versteuerungsart",
            "Sachverhalt L+L", "Funktionsergänzung L+L", "BU 49 Hauptfunktionstyp", "BU 49 Hauptfunktionsnummer",
            "BU 49 Funktionsergänzung", "Zusatzinformation - Art 1", "Zusatzinformation- Inhalt 1",
            "Zusatzinformation - Art 2", "Zusatzinformation- Inhalt 2", "Zusatzinformation - Art 3",
            "Zusatzinformation- Inhalt 3", "Zusatzinformation - Art 4", "Zusatzinformation- Inhalt 4",
            "Zusatzinformation - Art 5", "Zusatzinformation- Inhalt 5", "Zusatzinformation - Art 6",
            "Zusatzinformation- Inhalt 6", "Zusatzinformation - Art 7", "Zusatzinformation- Inhalt 7",
            "Zusatzinformation - Art 8", "Zusatzinformation- Inhalt 8", "Zusatzinformation - Art 9",
            "Zusatzinformation- Inhalt 9", "Zusatzinformation - Art 10", "Zusatzinformation- Inhalt 10",
            "Zusatzinformation - Art 11", "Zusatzinformation- Inhalt 11", "Zusatzinformation - Art 12",
            "Zusatzinformation- Inhalt 12", "Zusatzinformation - Art 13", "Zusatzinformation- Inhalt 13",
            "Zusatzinformation - Art 14", "Zusatzinformation- Inhalt 14", "Zusatzinformation - Art 15",
            "Zusatzinformation- Inhalt 15", "Zusatzinformation - Art 16", "Zusatzinformation- Inhalt 16",
            "Zusatzinformation - Art 17", "Zusatzinformation- Inhalt 17", "Zusatzinformation - Art 18",
            "Zusatzinformation- Inhalt 18", "Zusatzinformation - Art 19", "Zusatzinformation- Inhalt 19",
            "Zusatzinformation - Art 20", "Zusatzinformation- Inhalt 20", "Stück", "Gewicht", "Zahlweise",
            "Forderungsart", "Veranlagungsjahr", "Zugeordnete Fälligkeit", "Skontotyp", "Auftragsnummer",
            "Buchungstyp", "USt-Schlüssel (Anzahlungen)", "EU-Land (Anzahlungen)", "Sachverhalt L+L (Anzahlungen)",
            "EU-Steuersatz (Anzahlungen)", "Erlöskonto (Anzahlungen)", "Herkunft-Kz", "Leerfeld", "KOST-Datum",
            "Mandantengenehmigung", "Sicherungs-Zuschlag", "Garantierückhalt", "Baukonto", "Steuer-Abzug",
            "Steuernummer", "Datum von", "Datum bis", "Zusatzinformation - Art 21", "Zusatzinformation- Inhalt 21",
            "Zusatzinformation - Art 22", "Zusatzinformation- Inhalt 22", "Zusatzinformation - Art 23",
            "Zusatzinformation- Inhalt 23", "Zusatzinformation - Art 24", "Zusatzinformation- Inhalt 24",
            "Zusatzinformation - Art 25", "Zusatzinformation- Inhalt 25"
        };

        /// <summary>
        /// Reports whether another handle holds the file by trying to open it for read/write with
        /// FileShare.None. Only an IOException counts as locked.
        /// </summary>
        private bool IsFileLocked(string filePath)
        {
            // A path that does not exist yet is never locked, so saving to a new file passes.
            if (!System.IO.File.Exists(filePath)) return false;
            try
            {
                // The stream is disposed straight away; the file is neither read nor changed.
                using (var stream = System.IO.File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                {
                    return false;
                }
            }
            catch (System.IO.IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// Exports the archive in the background and reports progress. When it finishes, it shows a
        /// snackbar and opens Explorer with the ZIP selected.
        /// </summary>
        [RelayCommand]
        private async Task ExportCompleteArchiveAsync()
        {
            // Without a valid license the command returns without any message.
            if (!AppLicenseManager.IsLicenseValid()) return;
            // Keeps a second archive export from starting while one is running.
            if (IsExporting) return;

            // Konfigurationsfenster öffnen
            var configDialog = new EurExportConfigWindow(SelectedYear);
            // Cancelling the configuration dialog ends the command before a save dialog is shown.
            if (configDialog.ShowDialog() != true) return;

            // The profile name is made fit for a file name before it goes into the suggested name.
            var safeProfileName = GetSafeFileName(configDialog.SelectedProfileName);
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "ZIP-Archiv (*.zip)|*.zip",
                FileName = $"Steuerberater_Export_{safeProfileName}_{configDialog.FileSuffix}.zip",
                Title = "Gesamtexport (DATEV, EÜR & Belege) speichern"
            };

            if (saveDialog.ShowDialog() == true)
            {
                // The lock check happens before IsExporting is set, so a locked file leaves no
                // export state behind.
                if (IsFileLocked(saveDialog.FileName))
                {
                    _snackbar.Show("Datei blockiert", "Die ZIP-Datei kann nicht überschrieben werden, weil sie geöffnet ist.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(6));
                    return;
                }

                IsExporting = true;
                ExportProgress = 0;
                ExportStatusMessage = "Bereite Export vor...";
                // Progress<T> is created here on the UI thread, so its callback runs there even
                // though the reports come from the background task.
                var progress = new Progress<(double percent, string statusMessage)>(p =>
                {
                    ExportProgress = p.percent;
                    ExportStatusMessage = p.statusMessage;
                });

                try
                {
                    // All records are loaded unfiltered. Profile and date selection are left to
                    // ExecuteSteuerSicherungExport, which receives configDialog.
                    var allInvoices = await _db.GetAllInvoicesAsync();
                    var allCashbook = await _db.GetAllCashbookEntriesAsync();
                    var allCommissions = await _db.GetAllCommissionsAsync();
                    var allPatients = await _db.GetAllPatientsAsync();

                    // Running the export on a pool thread keeps the window responsive. Awaiting it
                    // makes any exception from the export reach the catch below.
                    await Task.Run(async () => 
                    {
                        await ExecuteSteuerSicherungExport(progress, saveDialog, configDialog,
                            allInvoices, allCashbook, allCommissions, allPatients);
                    });
                    
                    // After the background work ends, the progress is set to 100 here, whatever
                    // the last reported value was.
                    ExportProgress = 100;
                    ExportStatusMessage = "Export abgeschlossen!";
                    
                    // The 1.5-second pause leaves the completion status visible before the
                    // snackbar appears.
                    await Task.Delay(1500);
                    _snackbar.Show("Erfolgreich", "Das Komplett-Archiv wurde erfolgreich generiert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24), TimeSpan.FromSeconds(5));

                    // The /select argument makes Explorer open the target folder with the new ZIP
                    // highlighted; the path is quoted to survive spaces.
                    var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{saveDialog.FileName}\"") { UseShellExecute = true };
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception ex)
                {
                    // Any failure during loading, export or opening Explorer is reported by its
                    // message only.
                    _snackbar.Show("Fehler beim Gesamtexport", ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(6));
                }
                finally
                {
                    // IsExporting is cleared on both success and failure, so the commands become
                    // available again.
                    IsExporting = false;
                }
            }
        }

        /// <summary>
        /// Builds the EÜR PDF in one awaited call without progress reporting and then opens the PDF
        /// in the default viewer. It checks IsExporting but does not set it.
        /// </summary>
        [RelayCommand]
        private async Task ExportToPdfAsync()
        {
            // Without a valid license the command returns without any message.
            if (!AppLicenseManager.IsLicenseValid()) return;
            if (IsExporting) return;

            // Konfigurationsfenster öffnen
            var configDialog = new EurExportConfigWindow(SelectedYear);
            if (configDialog.ShowDialog() == true)
            {
                var safeProfileName = GetSafeFileName(configDialog.SelectedProfileName);
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PDF-Datei (*.pdf)|*.pdf",
                    FileName = $"EÜR_{safeProfileName}_{configDialog.FileSuffix}.pdf",
                    Title = "EÜR als PDF speichern"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    // An open PDF is reported and the command stops before any data is loaded.
                    if (IsFileLocked(saveDialog.FileName))
                    {
                        _snackbar.Show("Datei blockiert", "Die PDF-Datei ist noch in einem anderen Programm geöffnet. Bitte schließe sie zuerst!", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(6));
                        return;
                    }
                    try
                    {
                        var allInvoices = await _db.GetAllInvoicesAsync();
                        var allCashbook = await _db.GetAllCashbookEntriesAsync();
                        var allCommissions = await _db.GetAllCommissionsAsync();
                        // Unless "ALL" is chosen, invoices, cashbook entries and commissions are
                        // narrowed to the selected profile. Patients are not filtered.
                        if (configDialog.SelectedProfileId != "ALL")
                        {
                            allInvoices = allInvoices.Where(i => i.ProfilId == configDialog.SelectedProfileId).ToList();
                            allCashbook = allCashbook.Where(c => c.ProfilId == configDialog.SelectedProfileId).ToList();
                            allCommissions = allCommissions.Where(c => c.ProfilId == configDialog.SelectedProfileId).ToList();
                        }
                        var patients = await _db.GetAllPatientsAsync();
                        // Maps each patient Id to "Nachname, Vorname". A duplicate Id makes
                        // ToDictionary throw, and the catch below then reports the error.
                        var patientDict = patients.ToDictionary(p => p.Id, p => p.Nachname + ", " + p.Vorname);
                        
                        // The date range is passed on rather than applied here, so the generator
                        // selects records by StartDate and EndDate.
                        await _pdf.GenerateEurPdfAsync(
                            configDialog.StartDate, 
                            configDialog.EndDate, 
                            allInvoices, 
                            patientDict, 
                            allCashbook, 
                            allCommissions,
                            saveDialog.FileName,
                            configDialog.SelectedProfileId,
                            configDialog.SelectedProfileName,
                            configDialog.SelectedPractitioner);

                        // --- Datei direkt öffnen ---
                        var psi = new System.Diagnostics.ProcessStartInfo(saveDialog.FileName)
                        {
                            UseShellExecute = true
                        };
                        // UseShellExecute lets Windows open the file with the program registered
                        // for PDFs.
                        System.Diagnostics.Process.Start(psi);
                    }
                    catch (Exception ex)
                    {
                        // Errors from loading, generation or opening the file all end in this
                        // snackbar.
                        _snackbar.Show("Fehler beim Export", ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the PDF journal of outgoing invoices in the same sequence as the EÜR export,
        /// using only invoices and patients. The redaction option from the dialog is passed
        /// through.
        /// </summary>
        [RelayCommand]
        private async Task ExportRechnungsausgangsbuchPdfAsync()
        {
            // Without a valid license the command returns without any message.
            if (!AppLicenseManager.IsLicenseValid()) return;
            if (IsExporting) return;

            var configDialog = new EurExportConfigWindow(SelectedYear);
            if (configDialog.ShowDialog() == true)
            {
                var safeProfileName = GetSafeFileName(configDialog.SelectedProfileName);
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PDF-Datei (*.pdf)|*.pdf",
                    FileName = $"Rechnungsausgang_{safeProfileName}_{configDialog.FileSuffix}.pdf",
                    Title = "Rechnungsausgangsjournal als PDF speichern"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    if (IsFileLocked(saveDialog.FileName))
                    {
                        _snackbar.Show("Datei blockiert", "Die PDF-Datei ist noch in einem anderen Programm geöffnet. Bitte schließe sie zuerst!", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(6));
                        return;
                    }
                    try
                    {
                        var allInvoices = await _db.GetAllInvoicesAsync();
                        // Unless "ALL" is chosen, invoices are narrowed to the selected profile
                        // before generation.
                        if (configDialog.SelectedProfileId != "ALL")
                        {
                            allInvoices = allInvoices.Where(i => i.ProfilId == configDialog.SelectedProfileId).ToList();
                        }
                        
                        var patients = await _db.GetAllPatientsAsync();
                        // Patient names feed the journal. A duplicate Id throws here and is
                        // reported by the catch.
                        var patientDict = patients.ToDictionary(p => p.Id, p => p.Nachname + ", " + p.Vorname);
                        
                        // IsTaxRedacted is forwarded from the dialog; what it changes in the
                        // output is decided by the generator.
                        await _pdf.GenerateRechnungsausgangsbuchPdfAsync(
                            configDialog.StartDate,
                            configDialog.EndDate,
                            allInvoices,
                            patientDict,
                            saveDialog.FileName,
                            configDialog.SelectedProfileId,
                            configDialog.SelectedProfileName,
                            configDialog.SelectedPractitioner,
                            configDialog.IsTaxRedacted);

                        // --- Datei direkt öffnen ---
                        var psi = new System.Diagnostics.ProcessStartInfo(saveDialog.FileName)
                        {
                            UseShellExecute = true
                        };
                        // The finished journal opens in the default PDF program.
                        System.Diagnostics.Process.Start(psi);
                    }
                    catch (Exception ex)
                    {
                        // Any failure in loading, generation or opening is shown by its message.
                        _snackbar.Show("Fehler beim Export", ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
                    }
                }
            }
        }

    }
}
