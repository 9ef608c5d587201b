/*
 * Generates a payment reminder PDF for an open invoice, stores it in the patient's documents and
 * opens an email draft with the PDF attached. The reminder level is set to 1 on the first run; on
 * later runs the user chooses whether to raise it or keep it. The changed level is saved only
 * after the PDF has been written. The list data is reloaded at the end, or earlier when no PDF
 * could be written.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Pages;
using Wpf.Ui.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AccountingViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates an async GenerateReminderCommand from this method, which views
        /// bind to with an invoice row as parameter.
        /// </summary>
        [RelayCommand]
        private async Task GenerateReminder(InvoiceDisplayModel? model)
        {
            // A null parameter or an invoice that is not open ends the command without any change.
            if (model == null || !model.IsOffen) return;

            // The items are loaded up front because both the PDF creation and SaveInvoiceAsync
            // need them.
            var items = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);
            // Set only when level and sent date change in memory, so the invoice is saved only in
            // those cases.
            bool invoiceUpdated = false;

            // Falls es bereits eine Mahnung/Erinnerung gibt, fragen wir nach der Mahnstufe
            if (model.Invoice.ReminderLevel > 0)
            {
                var result = Views.Windows.AppDialog.Show(
                    $"Die Rechnung befindet sich aktuell im Status '{model.ReminderStatusText}'.\n\n" +
                    $"Möchtest du die Mahnstufe jetzt erhöhen?\n\n" +
                    $"[Ja] = Mahnstufe erhöhen (Nächste Stufe)\n" +
                    $"[Nein] = Aktuelle Stufe beibehalten (Nur erneut generieren/senden)",
                    "Mahnstufe erhöhen?", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);

                // Cancel leaves the invoice untouched and writes no PDF.
                if (result == System.Windows.MessageBoxResult.Cancel) return;
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    // Yes raises the level by one. No keeps level and date and leaves
                    // invoiceUpdated false, so the PDF is regenerated at the current level without
                    // saving.
                    model.Invoice.ReminderLevel++;
                    model.Invoice.ReminderSentDate = DateTime.Today;
                    invoiceUpdated = true;
                }
            }
            else
            {
                // First reminder: the level goes from 0 to 1.
                model.Invoice.ReminderLevel = 1;
                model.Invoice.ReminderSentDate = DateTime.Today;
                invoiceUpdated = true;
            }

            // 1. Mail-Vorbereitung
            var patient = await _databaseService.GetPatientAsync(model.Invoice.PatientId);
            if (patient != null)
            {
                var settings = GetPraxisSettings();
                // The PDF uses the level already set on the model; the second tuple value is not
                // needed here.
                var (attachmentPath, _) = await CreateAndSaveReminderPdfAsync(model, patient, items);

                if (!string.IsNullOrEmpty(attachmentPath))
                {
                    if (invoiceUpdated)
                    {
                        // Saving after the PDF exists means a raised level is never written to the
                        // database when no PDF was produced.
                        await _databaseService.SaveInvoiceAsync(model.Invoice, items);
                        CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, model.Invoice.PatientId);
                    }

                    // Level 1 gives "Zahlungserinnerung" and 2 gives "Zweite_Erinnerung"; 3 and
                    // above give "Mahnung". The same word appears in the snackbar, subject and
                    // body.
                    string mahnungsText = model.Invoice.ReminderLevel switch
                    {
                        1 => "Zahlungserinnerung",
                        2 => "Zweite_Erinnerung",
                        _ => "Mahnung"
                    };

                    _snackbarService.Show("Erfolgreich", $"{mahnungsText} generiert und in der Akte (Dokumente) gespeichert.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24 }, TimeSpan.FromSeconds(5));

                    var subject = $"{mahnungsText} - Rechnung {model.Invoice.RechnungsNummer} - {settings.PraxisName}";
                    // The signature is the first space-separated word of the owner name, with a
                    // team fallback when it is blank.
                    var firstName = string.IsNullOrWhiteSpace(settings.Inhaber) ? "Dein Praxisteam" : settings.Inhaber.Split(' ')[0];
                    var greeting = patient.Briefanrede(settings.StandardAnsprache);
                    // Only the exact value "Sie" selects the formal text; any other value gets the
                    // informal du form.
                    var body = settings.StandardAnsprache == "Sie"
                        ? $"{greeting}\n\nanbei erhalten Sie die {mahnungsText} zur Rechnung {model.Invoice.RechnungsNummer}.\n\nBitte überweisen Sie den offenen Betrag zeitnah.\n\nViele Grüße,\n{firstName}"
                        : $"{greeting}\n\nanbei erhältst du die {mahnungsText} zur Rechnung {model.Invoice.RechnungsNummer}.\n\nBitte überweise den offenen Betrag zeitnah.\n\nViele Grüße,\n{firstName}";

                    // The window is resolved from the container on each call. ShowDialog blocks,
                    // so the reload below runs after the preview closes.
                    var win = App.Services.GetRequiredService<Views.Windows.EmailPreviewWindow>();
                    win.LoadDraft(patient.Id, patient.Email, subject, body, new List<string> { attachmentPath });
                    win.ShowDialog();
                }
                else
                {
                    // Without a PDF, data is reloaded only when the level was changed in memory.
                    if (invoiceUpdated)
                    {
                        await LoadDataAsync();
                    }
                    return;
                }
            }

            // Reached after the email preview closes, or when no patient was found, in which case
            // nothing was saved.
            await LoadDataAsync();
        }
    }
}
