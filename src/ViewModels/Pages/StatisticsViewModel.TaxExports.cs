/*
 * Four commands on the statistics page export tax and compliance documents. The DATEV export
 * checks the license and the export flag, asks for a period, profile and practitioner, and then
 * asks for a target path. It builds a CSV in memory from invoices, commissions and cashbook
 * entries and writes it in one go. The GoBD export uses the same dialogs but runs archive creation
 * on a background thread, reporting through IsExporting, ExportProgress and ExportStatusMessage.
 * The two PDF commands ask for a path, let the PDF service write the file and open it with the
 * shell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class StatisticsViewModel : ObservableObject
    {
        /// <summary>
        /// Builds the DATEV booking file. It only reads IsExporting and never sets it, so a running
        /// GoBD export blocks it, but a running DATEV export does not block anything.
        /// </summary>
        [RelayCommand]
        private async Task ExportToDatevAsync()
        {
            // An invalid license ends the command silently, with no message to the user.
            if (!AppLicenseManager.IsLicenseValid())
            {
                return;
            }

            if (IsExporting)
            {
                return;
            }

            // ShowDialog returns a nullable bool, so cancelling or closing the window (false or
            // null) ends the command without a message.
            var configDialog = new EurExportConfigWindow(this.SelectedYear);
            if (configDialog.ShowDialog() == true)
            {
                // The profile name is passed through GetSafeFileName before it becomes part of the
                // suggested file name.
                string profileName = GetSafeFileName(configDialog.SelectedProfileName);

                var saveDialog = new SaveFileDialog
                {
                    Filter = "DATEV CSV-Datei (*.csv)|*.csv",
                    FileName = $"DATEV_{profileName}_{configDialog.FileSuffix}.csv",
                    Title = "DATEV-Export speichern"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    // The lock is checked before any data is loaded, so the user gets this
                    // specific message instead of a generic write error after all the work is
                    // done.
                    if (IsFileLocked(saveDialog.FileName))
                    {
                        _snackbar.Show("Datei blockiert", "Die CSV-Datei ist noch in Excel geöffnet. Bitte schließe sie zuerst!", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(6));
                        return;
                    }

                    try
                    {
                        // Profile accounts are loaded once and reused by the header and by every
                        // row builder.
                        var profileAccounts = LoadDatevProfileAccounts();
                        var sb = new StringBuilder();
                        // The de-DE culture gives amounts a comma separator, e.g. 12.5m is
                        // formatted as "12,50".
                        var deCulture = CultureInfo.GetCultureInfo("de-DE");

                        // The first line is the EXTF header for the chosen period. The second line
                        // names the columns, and data rows fill their fields by position in this
                        // column order.
                        sb.AppendLine(BuildDatevExtfHeader(profileAccounts, configDialog.StartDate, configDialog.EndDate));
                        sb.AppendLine("\"Umsatz (ohne Soll/Haben-Kz)\";\"Soll/Haben-Kennzeichen\";\"WKZ Umsatz\";\"Kurs\";\"Basis-Umsatz\";\"WKZ Basis-Umsatz\";\"Konto\";\"Gegenkonto (ohne BU-Schlüssel)\";\"BU-Schlüssel\";\"Belegdatum\";\"Belegfeld 1\";\"Belegfeld 2\";\"Skonto\";\"Buchungstext\";\"Postensperre\";\"Diverse Adressnummer\";\"Geschäftspartnerbank\";\"Sachverhalt\";\"Zinssperre\";\"Beleglink\";\"Beleginfo - Art 1\";\"Beleginfo - Inhalt 1\";\"Beleginfo - Art 2\";\"Beleginfo - Inhalt 2\";\"Beleginfo - Art 3\";\"Beleginfo - Inhalt 3\";\"Beleginfo - Art 4\";\"Beleginfo - Inhalt 4\";\"Beleginfo - Art 5\";\"Beleginfo - Inhalt 5\";\"Beleginfo - Art 6\";\"Beleginfo - Inhalt 6\";\"Beleginfo - Art 7\";\"Beleginfo - Inhalt 7\";\"Beleginfo - Art 8\";\"Beleginfo - Inhalt 8\";\"KOST1 - Kostenstelle\";\"KOST2 - Kostenstelle\";\"Kost-Menge\";\"EU-Land u. UStID\";\"EU-Steuersatz\";\"Abw. Versteuerungsart\";\"Sachverhalt L+L\";\"Funktionsergänzung L+L\";\"BU 49 Hauptfunktionstyp\";\"BU 49 Hauptfunktionsnummer\";\"BU 49 Funktionsergänzung\";\"Zusatzinformation - Art 1\";\"Zusatzinformation- Inhalt 1\";\"Zusatzinformation - Art 2\";\"Zusatzinformation- Inhalt 2\";\"Zusatzinformation - Art 3\";\"Zusatzinformation- Inhalt 3\";\"Zusatzinformation - Art 4\";\"Zusatzinformation- Inhalt 4\";\"Zusatzinformation - Art 5\";\"Zusatzinformation- Inhalt 5\";\"Zusatzinformation - Art 6\";\"Zusatzinformation- Inhalt 6\";\"Zusatzinformation - Art 7\";\"Zusatzinformation- Inhalt 7\";\"Zusatzinformation - Art 8\";\"Zusatzinformation- Inhalt 8\";\"Zusatzinformation - Art 9\";\"Zusatzinformation- Inhalt 9\";\"Zusatzinformation - Art 10\";\"Zusatzinformation- Inhalt 10\";\"Zusatzinformation - Art 11\";\"Zusatzinformation- Inhalt 11\";\"Zusatzinformation - Art 12\";\"Zusatzinformation- Inhalt 12\";\"Zusatzinformation - Art 13\";\"Zusatzinformation- Inhalt 13\";\"Zusatzinformation - Art 14\";\"Zusatzinformation- Inhalt 14\";\"Zusatzinformation - Art 15\";\"Zusatzinformation- Inhalt 15\";\"Zusatzinformation - Art 16\";\"Zusatzinformation- Inhalt 16\";\"Zusatzinformation - Art 17\";\"Zusatzinformation- Inhalt 17\";\"Zusatzinformation - Art 18\";\"Zusatzinformation- Inhalt 18\";\"Zusatzinformation - Art 19\";\"Zusatzinformation- Inhalt 19\";\"Zusatzinformation - Art 20\";\"Zusatzinformation- Inhalt 20\";\"Stück\";\"Gewicht\";\"Zahlweise\";\"Forderungsart\";\"Veranlagungsjahr\";\"Zugeordnete Fälligkeit\";\"Skontotyp\";\"Auftragsnummer\";\"Buchungstyp\";\"USt-Schlüssel (Anzahlungen)\";\"EU-Land (Anzahlungen)\";\"Sachverhalt L+L (Anzahlungen)\";\"EU-Steuersatz (Anzahlungen)\";\"Erlöskonto (Anzahlungen)\";\"Herkunft-Kz\";\"Leerfeld\";\"KOST-Datum\";\"Mandantengenehmigung\";\"Sicherungs-Zuschlag\";\"Garantierückhalt\";\"Baukonto\";\"Steuer-Abzug\";\"Steuernummer\";\"Datum von\";\"Datum bis\";\"Zusatzinformation - Art 21\";\"Zusatzinformation- Inhalt 21\";\"Zusatzinformation - Art 22\";\"Zusatzinformation- Inhalt 22\";\"Zusatzinformation - Art 23\";\"Zusatzinformation- Inhalt 23\";\"Zusatzinformation - Art 24\";\"Zusatzinformation- Inhalt 24\";\"Zusatzinformation - Art 25\";\"Zusatzinformation- Inhalt 25\"");

                        // All invoices, cashbook entries and commissions are loaded in full and
                        // filtered in memory.
                        var allInvoices = await _db.GetAllInvoicesAsync();
                        var allCashbook = await _db.GetAllCashbookEntriesAsync();
                        var allCommissions = await _db.GetAllCommissionsAsync();
                        var legacyInvoices = new List<InvoiceEntity>();
                        // Selects the invoices to export. Every invoice that is not a cancellation
                        // is kept. A "Storno" invoice is kept only if its referenced original
                        // exists and was paid (it has a payment date or a paid amount above 0),
                        // and no cashbook entry carries the Storno's invoice number as its receipt
                        // number. A Storno whose original cannot be found is dropped.
                        foreach (var inv in allInvoices)
                        {
                            if (inv.Zahlart == "Storno")
                            {
                                // FirstOrDefault scans the whole list for each Storno, so the cost
                                // grows with the number of invoices times the number of
                                // cancellations.
                                var originalInvoice = allInvoices.FirstOrDefault(x => x.Id == inv.StornoReferenceId);
                                if (originalInvoice != null && (originalInvoice.ZahlungsDatum.HasValue || originalInvoice.BetragBezahlt > 0m))
                                {
                                    // A cashbook entry with the same receipt number already
                                    // exports this amount as its own row when it falls into the
                                    // period, so the Storno invoice row is left out.
                                    bool hasCashbookExpense = allCashbook.Any(e => e.BelegNummer == inv.RechnungsNummer);
                                    if (!hasCashbookExpense)
                                    {
                                        legacyInvoices.Add(inv);
                                    }
                                }
                            }
                            else
                            {
                                legacyInvoices.Add(inv);
                            }
                        }

                        // An invoice row gets the license's dunning fee only if it is neither
                        // canceled nor a Storno, its reminder level has reached the license
                        // threshold, and the fee was not waived. For example, with a threshold of
                        // 2, level 2 gets the fee and level 1 gets 0.
                        var license = AppLicenseManager.GetCurrentLicense();
                        // The dunning fee depends on the current license, so it is read once and
                        // shared by all invoice rows.
                        Func<InvoiceEntity, decimal> mahngebuehrOf = x =>
                            !x.IsCanceled && x.Zahlart != "Storno" && x.ReminderLevel >= license.MahngebuehrAbStufe && !x.IsMahngebuehrErlassen
                                ? license.Mahngebuehr
                                : 0m;

                        // The Where chain is deferred. The profile and practitioner filters stack
                        // on top of it, and all of them run once at the ToList below.
                        var filteredInvoices = legacyInvoices.Where(invoice =>
                        {
                            // The booking date is the payment date, else the invoice date. Both
                            // period ends are inclusive and compared by date only.
                            var d = invoice.ZahlungsDatum ?? invoice.RechnungsDatum;
                            return d.Date >= configDialog.StartDate.Date && d.Date <= configDialog.EndDate.Date;
                        });

                        // "ALL" is the dialog's value for "no profile restriction"; the
                        // practitioner filter uses the same rule.
                        if (configDialog.SelectedProfileId != "ALL")
                        {
                            filteredInvoices = filteredInvoices.Where(i => i.ProfilId == configDialog.SelectedProfileId);
                        }

                        if (configDialog.SelectedPractitioner != "ALL")
                        {
                            // Practitioner matching is delegated to a static helper on
                            // PdfGenerationService.
                            filteredInvoices = filteredInvoices.Where(i => PraxismanagerV2.Services.PdfGenerationService.MatchesPractitionerFilter(i, configDialog.SelectedPractitioner));
                        }

                        // The invoice list is materialized once, ordered by invoice number.
                        var invoicesToExport = filteredInvoices.OrderBy(i => i.RechnungsNummer).ToList();
                        // The full invoice list is passed along with the export list, so rows can
                        // look up invoices that were filtered out.
                        AppendInvoiceDatevRows(sb, invoicesToExport, allInvoices, profileAccounts, mahngebuehrOf,
                            configDialog.StartDate, configDialog.EndDate, deCulture);

                        // Cashbook entries are filtered by entry date, both ends inclusive and
                        // compared by date only. Only the profile filter applies to them; the
                        // practitioner filter does not.
                        var filteredCashbook = allCashbook.Where(e => e.Datum.Date >= configDialog.StartDate.Date && e.Datum.Date <= configDialog.EndDate.Date).ToList();
                        if (configDialog.SelectedProfileId != "ALL")
                        {
                            filteredCashbook = filteredCashbook.Where(e => e.ProfilId == configDialog.SelectedProfileId).ToList();
                        }

                        // Commission rows are appended between the invoice rows and the cashbook
                        // rows. They get the profile id but no practitioner.
                        AppendCommissionDatevRows(sb, allCommissions, configDialog.StartDate, configDialog.EndDate,
                            configDialog.SelectedProfileId, profileAccounts, deCulture);

                        // Each cashbook entry becomes exactly one booking row.
                        foreach (var ce in filteredCashbook)
                        {
                            var profileAccount = GetProfileAccounts(profileAccounts, ce.ProfilId);
                            // The amount is written without a sign, and the sign moves into the
                            // debit/credit flag. For example, -25 becomes "25,00" with "H", and 40
                            // becomes "40,00" with "S".
                            string amountStr = Math.Abs(ce.BetragAusgang).ToString("0.00", deCulture);
                            string soll = ce.BetragAusgang < 0 ? "H" : "S";
                            // The account comes from the expense category mapped into the
                            // profile's chart of accounts, and the contra account is the profile's
                            // bank account.
                            string datevAccount = MapExpenseCategoryToDatev(ce.Kategorie, profileAccount.Kontenrahmen);
                            string bankAccount = profileAccount.BankKonto;
                            // Only day and month are written, e.g. 5 March becomes "0503", as the
                            // column row's Belegdatum field takes it.
                            string buchDatum = ce.Datum.ToString("ddMM");
                            string belegNr = ce.BelegNummer;
                            // Every field is wrapped in double quotes with no escaping, so quotes
                            // in the description are replaced by apostrophes to keep the row's
                            // field count intact.
                            string buchText = ce.Beschreibung.Replace("\"", "'");

                            // All 116 fields start empty, and only amount, flag, currency,
                            // account, contra account, BU key, date, receipt number and text are
                            // set, at the indices matching the column row.
                            string[] dummyFields = new string[116];
                            for (int i = 0; i < 116; i++) dummyFields[i] = "";
                            dummyFields[0] = amountStr;
                            dummyFields[1] = soll;
                            dummyFields[2] = "EUR";
                            dummyFields[6] = datevAccount;
                            dummyFields[7] = bankAccount;
                            // The BU key is resolved per entry, so reverse-charge expenses carry
                            // their tax key.
                            dummyFields[8] = ResolveDatevReverseChargeBuKey(ce);
                            dummyFields[9] = buchDatum;
                            dummyFields[10] = belegNr;
                            dummyFields[13] = buchText;

                            // Fields are quoted and joined with semicolons, matching the header
                            // rows above.
                            sb.AppendLine(string.Join(";", dummyFields.Select(x => "\"" + x + "\"")));
                        }

                        // The file is written only after every row is built, as UTF-8 with a byte
                        // order mark.
                        File.WriteAllText(saveDialog.FileName, sb.ToString(), new UTF8Encoding(true));
                        _snackbar.Show("DATEV Export", "Die CSV-Datei wurde lückenlos generiert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24), TimeSpan.FromSeconds(5));
                    }
                    catch (Exception ex)
                    {
                        // Any failure from loading, mapping or writing ends the export and shows
                        // only the exception message.
                        _snackbar.Show("Fehler beim Export", ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the GoBD/Z3 ZIP archive. It uses the same guards and dialogs as the DATEV export,
        /// but it holds IsExporting for the whole run.
        /// </summary>
        [RelayCommand]
        private async Task ExportGoBdAsync()
        {
            if (!AppLicenseManager.IsLicenseValid())
            {
                return;
            }

            if (IsExporting)
            {
                return;
            }

            var configDialog = new EurExportConfigWindow(this.SelectedYear);
            if (configDialog.ShowDialog() == true)
            {
                string profileName = GetSafeFileName(configDialog.SelectedProfileName);

                var dialog = new SaveFileDialog
                {
                    Filter = "ZIP-Archiv (*.zip)|*.zip",
                    FileName = $"GoBD_{profileName}_{configDialog.FileSuffix}.zip",
                    Title = "GoBD / Z3-Archiv speichern"
                };

                if (dialog.ShowDialog() == true)
                {
                    if (IsFileLocked(dialog.FileName))
                    {
                        _snackbar.Show("Datei blockiert", "Die ZIP-Datei kann nicht überschrieben werden, weil sie blockiert wird. Bitte schließen!", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(6));
                        return;
                    }

                    // This notice is shown before the work starts, because the archive is built in
                    // the background and may take a while.
                    _snackbar.Show("Export gestartet", "Das GoBD-Archiv wird im Hintergrund erstellt...", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Clock24), TimeSpan.FromSeconds(3));
                    try
                    {
                        // The flag is set inside the try block, so the finally block clears it
                        // even when the archive creation throws.
                        IsExporting = true;
                        ExportProgress = 10;
                        ExportStatusMessage = "Erstelle GoBD / Z3-Archiv...";
                        // Task.Run moves archive creation off the UI thread. The await then
                        // resumes on the UI context, so the progress properties below are set
                        // there.
                        await Task.Run(async () =>
                        {
                            await ExportGoBdArchiveAsync(configDialog.StartDate, configDialog.EndDate,
                                configDialog.SelectedProfileId, configDialog.SelectedPractitioner,
                                configDialog.IsTaxRedacted, configDialog.SelectedProfileName, dialog.FileName);
                        });

                        // Progress only jumps from 10 to 100. On failure it stays at 10 with the
                        // start message still shown.
                        ExportProgress = 100;
                        ExportStatusMessage = "GoBD / Z3-Archiv fertiggestellt!";
                        _snackbar.Show("Erfolgreich", "Das vollständige GoBD / Z3-Archiv (inkl. index.xml & GDPdU-Tabellen) wurde generiert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24), TimeSpan.FromSeconds(5));
                    }
                    catch (Exception ex)
                    {
                        _snackbar.Show("Fehler", ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
                    }
                    finally
                    {
                        IsExporting = false;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the procedure documentation PDF. There is no license or export-flag check here,
        /// and the file name carries today's date as yyyyMMdd.
        /// </summary>
        [RelayCommand]
        private async Task GenerateVerfahrensdokumentationAsync()
        {
            var dlg = new SaveFileDialog
            {
                Title = "Verfahrensdokumentation exportieren",
                Filter = "PDF Datei (*.pdf)|*.pdf",
                FileName = $"Verfahrensdokumentation_GoBD_{System.DateTime.Today:yyyyMMdd}.pdf"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    await _pdf.GenerateVerfahrensdokumentationPdfAsync(dlg.FileName);
                    // UseShellExecute opens the finished PDF in the system's default viewer. An
                    // error at this step is reported the same way as a generation error.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                    _snackbar.Show("Erfolg", "Verfahrensdokumentation generiert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.DocumentPdf24), TimeSpan.FromSeconds(3));
                }
                catch (System.Exception ex)
                {
                    // Errors here appear in a modal dialog, not in the snackbar the export
                    // commands use.
                    AppDialog.Show("Fehler bei der PDF-Generierung: " + ex.Message, "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes the processing-activities register PDF. The settings collected by VvtConfigWindow
        /// are passed to the PDF service, and cancelling that window ends the command before any
        /// file dialog opens.
        /// </summary>
        [RelayCommand]
        private async Task GenerateVvtAsync()
        {
            var configWnd = new VvtConfigWindow();
            if (configWnd.ShowDialog() == true)
            {
                var dlg = new SaveFileDialog
                {
                    Title = "Verzeichnis von Verarbeitungstätigkeiten exportieren",
                    Filter = "PDF Datei (*.pdf)|*.pdf",
                    FileName = $"VVT_DSGVO_{System.DateTime.Today:yyyyMMdd}.pdf"
                };

                if (dlg.ShowDialog() == true)
                {
                    try
                    {
                        await _pdf.GenerateVvtPdfAsync(configWnd.Config, dlg.FileName);
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                        _snackbar.Show("Erfolg", "DSGVO VVT erfolgreich generiert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.ShieldCheckmark24), TimeSpan.FromSeconds(3));
                    }
                    catch (System.Exception ex)
                    {
                        AppDialog.Show("Fehler bei der PDF-Generierung: " + ex.Message, "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }
        }
    }
}
