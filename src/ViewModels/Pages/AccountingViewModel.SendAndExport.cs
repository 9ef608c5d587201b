/*
 * Provides four accounting-page commands: emailing one invoice as a PDF (plus an XRechnung XML for
 * B2B invoices) through a preview window, exporting an EÜR or practitioner PDF for a chosen period
 * and profile, opening the bank-statement reconciliation window, and running a batch reminder over
 * all overdue invoices. All of them work through members shared across the partial view model:
 * _databaseService for reads and writes, _pdfService for file generation, _snackbarService for
 * feedback and the already loaded invoice, expense and commission lists. The last three commands
 * check the license first; the export returns silently while the others show a read-only notice.
 * Reconciliation and batch reminders call LoadDataAsync afterwards so the page lists reflect what
 * was written to the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AccountingViewModel : ObservableObject
    {
        /// <summary>
        /// Returns without feedback when the model or its patient is missing. Only an IOException
        /// from loading items or writing the PDF is caught, and it aborts before any window opens;
        /// other exceptions propagate out of the command.
        /// </summary>
        [RelayCommand]
        private async Task SendInvoiceEmailAsync(InvoiceDisplayModel model)
        {
            if (model == null) return;

            var patient = await _databaseService.GetPatientAsync(model.Invoice.PatientId);
            if (patient == null) return;

            var praxis = GetPraxisSettings();

            string lastName = patient.Nachname.Trim();
            // The base name joins invoice number and trimmed last name, e.g. number R-1001 with
            // last name " Meier " gives "R-1001_Meier", so the PDF and the XML below share the
            // same prefix.
            string expectedFile = FileSecurityHelper.GetTempFilePathForInvoice($"{model.Invoice.RechnungsNummer}_{lastName}");

            try
            {
                var items = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);
                await _pdfService.GeneratePdfFromDataAsync(model.Invoice, patient, items, expectedFile, false, false);
            }
            catch (IOException)
            {
                _snackbarService.Show("Fehler", "Das PDF ist in einem anderen Programm geöffnet und blockiert. Bitte schließen.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
                return;
            }

            var emailWindow = App.Services.GetRequiredService<EmailPreviewWindow>();
            var attachments = new List<string> { expectedFile };
            bool hasXml = false;

            // Items are loaded again for the XML. The XML is attached and hasXml set only if the
            // file exists after generation, so the template text built below matches the actual
            // attachments.
            if (model.Invoice.IsB2b)
            {
                string xmlFile = Path.Combine(Path.GetTempPath(), $"{model.Invoice.RechnungsNummer}_{lastName}_XRechnung.xml");
                var xmlItems = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);
                await _pdfService.GenerateXRechnungXmlAsync(model.Invoice, patient, xmlItems, xmlFile);
                if (File.Exists(xmlFile))
                {
                    attachments.Add(xmlFile);
                    hasXml = true;
                }
            }

            var (expectedSubject, expectedBody) = InvoiceEmailTemplateHelper.BuildInvoiceEmail(praxis, patient, model.Invoice, hasXml, false);
            // A patient without an email address gets an empty recipient, so the draft still opens
            // and the address can be typed in the window.
            emailWindow.LoadDraft(patient.Id, patient.Email ?? string.Empty, expectedSubject, expectedBody, attachments, "", null);
            emailWindow.ShowDialog();
        }

        /// <summary>
        /// Asks for period, profile and practitioner in a config window, then a target path, then
        /// builds the PDF from all invoices, cashbook entries and commissions and opens it.
        /// </summary>
        [RelayCommand]
        private async Task ExportPractitionerEurPdfAsync()
        {
            if (!AppLicenseManager.IsLicenseValid()) return;

            string defaultYear = DateTime.Today.Year.ToString();
            var configDialog = new EurExportConfigWindow(defaultYear, SelectedPractitionerFilter);

            if (configDialog.ShowDialog() != true) return;

            char[] invalids = Path.GetInvalidFileNameChars();
            string rawProfileName = string.IsNullOrWhiteSpace(configDialog.SelectedProfileName) ? "Export" : configDialog.SelectedProfileName;
            // Invalid file-name characters become '_', spaces become '_', one pass collapses
            // double underscores and parentheses are dropped, e.g. "Praxis (Nord)" gives
            // "Praxis_Nord".
            string cleanName = new string(rawProfileName.Select(c => invalids.Contains(c) ? '_' : c).ToArray()).Replace(" ", "_").Replace("__", "_").Replace("(", "").Replace(")", "");
            
            // "ALL" means no single practitioner was picked, so the file is named as a full EÜR
            // instead of a practitioner report.
            string reportType = configDialog.SelectedPractitioner != "ALL" ? "Behandler_EUER" : "EÜR";
            
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF-Datei (*.pdf)|*.pdf",
                FileName = $"{reportType}_{cleanName}_{configDialog.FileSuffix}.pdf",
                Title = "Behandler-Statistik / EÜR als PDF speichern"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    var allInvoices = await _databaseService.GetAllInvoicesAsync();
                    var allCashbook = await _databaseService.GetAllCashbookEntriesAsync();
                    var allCommissions = await _databaseService.GetAllCommissionsAsync();

                    // Filtering happens in memory after loading every record; the patient lookup
                    // below stays unfiltered.
                    if (configDialog.SelectedProfileId != "ALL")
                    {
                        allInvoices = allInvoices.Where(i => i.ProfilId == configDialog.SelectedProfileId).ToList();
                        allCashbook = allCashbook.Where(c => c.ProfilId == configDialog.SelectedProfileId).ToList();
                        allCommissions = allCommissions.Where(c => c.ProfilId == configDialog.SelectedProfileId).ToList();
                    }

                    var allPatients = await _databaseService.GetAllPatientsAsync();
                    // Values are "Nachname, Vorname". A duplicate patient Id makes ToDictionary
                    // throw, which ends up in the snackbar of the catch below.
                    var patientDict = allPatients.ToDictionary(p => p.Id, p => p.Nachname + ", " + p.Vorname);

                    await _pdfService.GenerateEurPdfAsync(
                        configDialog.StartDate, configDialog.EndDate,
                        allInvoices, patientDict, allCashbook, allCommissions,
                        saveDialog.FileName,
                        configDialog.SelectedProfileId,
                        configDialog.SelectedProfileName,
                        configDialog.SelectedPractitioner);

                    // UseShellExecute hands the PDF to the system's default viewer.
                    Process.Start(new ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    _snackbarService.Show("Fehler beim Export", ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
                }
            }
        }
        /// <summary>
        /// Opens the reconciliation window modally over the current page data and refreshes the
        /// page when anything was applied.
        /// </summary>
        [RelayCommand]
        private async Task OpenBankReconciliationAsync()
        {
            if (!AppLicenseManager.IsLicenseValid())
            {
                _snackbarService.Show("Lese-Modus", "Deine Lizenz ist abgelaufen. Der Kontoauszugs-Abgleich ist im Lese-Modus gesperrt.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Lock24), TimeSpan.FromSeconds(4));
                return;
            }

            // Data is loaded only when both lists are empty, so the window never starts with
            // nothing to match; if either list already has entries no reload happens.
            if (_allLoadedInvoices.Count == 0 && _allLoadedExpenses.Count == 0)
            {
                await LoadDataAsync();
            }

            // The loaded invoice and expense lists are passed as they are, while the observable
            // collections are passed as ToList snapshots.
            var bankWindow = new PraxismanagerV2.Views.Windows.BankReconciliationWindow(
                _databaseService,
                _allLoadedInvoices,
                _allLoadedExpenses,
                _rawCommissions,
                RecurringExpenses.ToList(),
                AvailableProfiles.ToList(),
                SelectedExpenseProfile,
                ExpenseCategories.ToList(),
                true);

            // Setting the main window as owner keeps the dialog tied to it; the comparison
            // prevents a window owning itself.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != bankWindow)
            {
                bankWindow.Owner = Application.Current.MainWindow;
            }

            // HasAppliedChanges also triggers the reload when the window was closed without a true
            // result but had already written changes.
            if (bankWindow.ShowDialog() == true || bankWindow.HasAppliedChanges)
            {
                await LoadDataAsync();
                string message = !string.IsNullOrWhiteSpace(bankWindow.ResultSummaryMessage)
                    ? bankWindow.ResultSummaryMessage
                    : "Die ausgewählten Kontoumsätze wurden erfolgreich abgeglichen.";

                _snackbarService.Show(
                    "Kontoauszug abgeglichen", 
                    message, 
                    ControlAppearance.Success, 
                    new SymbolIcon(SymbolRegular.CheckmarkCircle24), 
                    TimeSpan.FromSeconds(5));
            }
        }
        /// <summary>
        /// Raises the reminder level of every open overdue invoice, creates and stores a reminder
        /// PDF for each, and collects copies in one temp folder for printing.
        /// </summary>
        [RelayCommand]
        private async Task BatchSendRemindersAsync()
        {
            if (!AppLicenseManager.IsLicenseValid())
            {
                _snackbarService.Show("Lese-Modus", "Deine Lizenz ist abgelaufen. Mahnungen können im Lese-Modus nicht erstellt werden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Lock24), TimeSpan.FromSeconds(4));
                return;
            }

            if (OverdueInvoices == null || OverdueInvoices.Count == 0)
            {
                _snackbarService.Show("Keine offenen Mahnungen", "Aktuell liegen keine überfälligen Rechnungen im Mahnwesen vor.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(4));
                return;
            }

            var overdueList = OverdueInvoices.ToList();
            // The total in the confirmation covers the whole list, including entries later skipped
            // because they are no longer open.
            decimal totalOverdue = overdueList.Sum(x => x.OffenerBetrag);
            string confirmMsg = $"Möchtest du jetzt für alle {overdueList.Count} überfälligen Rechnungen (Gesamt offen: {totalOverdue:N2} €) eine Sammel-Mahnung durchführen?\n\n" +
                                $"• Die Mahnstufe wird jeweils um 1 Stufe erhöht (bzw. auf 1. Zahlungserinnerung gesetzt).\n" +
                                $"• Für jede Rechnung wird das Mahnungs-PDF erstellt und verschlüsselt in der jeweiligen Patienten-Akte gespeichert.\n" +
                                $"• Alle erstellten PDFs werden zusätzlich gesammelt in einem Ordner zum schnellen Drucken/Versenden bereitgestellt.";

            var confirmResult = AppDialog.Show(confirmMsg, "Sammel-Mahnung durchführen?", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmResult != System.Windows.MessageBoxResult.Yes)
                return;

            // The timestamp to the second gives each run its own folder.
            string batchFolder = Path.Combine(Path.GetTempPath(), $"SolreTo_Mahnungen_{DateTime.Now:yyyyMMdd_HHmmss}");
            Directory.CreateDirectory(batchFolder);

            int successCount = 0;
            // Iterates a snapshot, so the reload at the end cannot change the collection being
            // walked.
            foreach (var model in overdueList)
            {
                if (!model.IsOffen) continue;
                try
                {
                    var items = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);
                    // If no stored patient is found, a patient built from the invoice is used so
                    // the reminder can still be produced.
                    var patient = await _databaseService.GetPatientAsync(model.Invoice.PatientId) ?? model.Invoice.CreateFallbackPatient();
                    if (patient == null) continue;

                    int currentLevel = model.Invoice.ReminderLevel;
                    // The level always rises to at least 1: 0 becomes 1, 2 becomes 3, and a
                    // negative value becomes 1. It is set before the PDF is built so the document
                    // shows the new level.
                    model.Invoice.ReminderLevel = Math.Max(1, currentLevel + 1);
                    model.Invoice.ReminderSentDate = DateTime.Today;

                    var (pdfPath, fileName) = await CreateAndSaveReminderPdfAsync(model, patient, items);

                    // The invoice is saved only when the PDF file really exists; otherwise the
                    // raised level is not written and the reload below restores the stored state.
                    if (!string.IsNullOrEmpty(pdfPath) && File.Exists(pdfPath))
                    {
                        await _databaseService.SaveInvoiceAsync(model.Invoice, items);
                        // The companion refresh is started without being awaited.
                        CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, model.Invoice.PatientId);

                        string copyPath = Path.Combine(batchFolder, fileName);
                        // A failed copy into the batch folder is ignored; the reminder still
                        // counts because it was saved.
                        try { File.Copy(pdfPath, copyPath, true); } catch { }
                        successCount++;
                    }
                }
                catch { }
            }

            await LoadDataAsync();

            // With no successful reminders neither a message nor the folder is shown.
            if (successCount > 0)
            {
                _snackbarService.Show("Sammel-Mahnung abgeschlossen", $"{successCount} Mahnungs-PDF(s) wurden erstellt und in den Akten gespeichert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.DocumentPdf24), TimeSpan.FromSeconds(5));
                try
                {
                    Process.Start(new ProcessStartInfo(batchFolder) { UseShellExecute = true });
                }
                catch { }
            }
        }
    }
}
