/*
 * Holds the cashbook and invoice commands of the accounting page: opening expense receipts,
 * reversing cashbook entries, rendering invoice PDFs, recording payments, waiving dunning fees,
 * cancelling invoices and issuing payment reminders. Most commands take the clicked display model,
 * write through _databaseService and then call LoadDataAsync so the lists are reloaded. After
 * invoice changes they also notify the companion view through CompanionRemoteService. Modal
 * dialogs block each command until the user answers. Reminder PDFs are written to a temp file,
 * encrypted into the patient's documents folder, recorded as a patient note and, for Ultra
 * sessions, uploaded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Wpf.Ui.Controls;
using Wpf.Ui.Appearance;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AccountingViewModel : ObservableObject
{
    #region Cashbook Commands

    /// <summary>
    /// Opens the receipt attached to an expense with the program Windows associates with its file
    /// type; a null model or one without an attachment does nothing.
    /// </summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task OpenExpenseAttachmentAsync(ExpenseDisplayModel? model)
    {
        if (model == null || !model.HasAttachment) return;

        // Local receipt folder first, cloud as fallback — the
        // cloud copy is fetched into the local cache transparently.
        string file = BelegCloudHelper.BelegeFolder;
        // AttachmentFile is joined as a relative file name below the local receipt folder.
        var filePath = Path.Combine(file, model.Entry.AttachmentFile);

        if (!System.IO.File.Exists(filePath))
        {
            // When EnsureLocalAsync returns null, filePath keeps pointing at the missing local
            // file, so the second Exists check fails and the warning is shown.
            var cached = await BelegCloudHelper.EnsureLocalAsync(model.Entry.AttachmentFile);
            if (cached != null) filePath = cached;
        }

        if (System.IO.File.Exists(filePath))
        {
            // UseShellExecute must be true so the document opens in its associated viewer instead
            // of being started as an executable.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        else
        {
            _snackbarService.Show("Beleg nicht gefunden", "Die Beleg-Datei ist weder auf diesem PC noch in der Cloud vorhanden.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(4));
        }
    }

    /// <summary>
    /// The Delete command does not remove the row: after confirmation it books a reversing
    /// counter-entry and then reloads the data.
    /// </summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task DeleteExpenseAsync(ExpenseDisplayModel? model)
    {
        if (model == null) return;

        // A reversal entry cannot itself be reversed, so the command stops after an information
        // dialog.
        if (DatabaseService.IsCashbookStornoEntry(model.Entry))
        {
            AppDialog.Show("Dies ist bereits eine Storno-Buchung. Gegenbuchungen sind aus Gründen der Unveränderbarkeit (GoBD) nicht rücknehmbar.",
                "Storno-Buchung", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = AppDialog.Show($"Möchtest du den Beleg '{model.Entry.Beschreibung}' wirklich stornieren?\n\nAus Gründen der Buchführungspflicht (GoBD) wird der Eintrag nicht gelöscht, sondern durch eine Storno-Gegenbuchung ausgeglichen. Beleg-Datei und Originalbuchung bleiben nachvollziehbar erhalten.", "Ausgabe stornieren?", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            // A false result is reported as an already reversed receipt; the data is reloaded in
            // both cases.
            var storniert = await _databaseService.ReverseCashbookEntryAsync(model.Entry, "Vom Benutzer storniert");
            if (!storniert)
            {
                AppDialog.Show("Dieser Beleg wurde bereits storniert.", "Bereits storniert", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            await LoadDataAsync();
        }
    }

    /// <summary>
    /// The invoice PDF is rebuilt from database data on every call, written to a temp path derived
    /// from the invoice number and then opened.
    /// </summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task OpenPdfAsync(InvoiceDisplayModel? model)
    {
        if (model == null) return;
        string tempPath = FileSecurityHelper.GetTempFilePathForInvoice(model.Invoice.RechnungsNummer);

        try
        {
            var dbPatient = await _databaseService.GetPatientAsync(model.Invoice.PatientId);
            // A deleted patient record is replaced by a patient built from the invoice's own
            // stored data; if that is null too, nothing is generated and no message appears.
            var patient = dbPatient ?? model.Invoice.CreateFallbackPatient();

            if (patient != null)
            {
                var items = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);
                await _pdfService.GeneratePdfFromDataAsync(
                    model.Invoice,
                    patient,
                    items,
                    tempPath,
                    false);

                Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
            }
        }
        catch (IOException)
        {
            // The temp path is the same for each invoice number, so a viewer that still holds the
            // previous copy makes the overwrite fail with an IOException.
            _snackbarService.Show("Fehler", "Das PDF ist in einem anderen Programm geöffnet und blockiert.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.DocumentError24), TimeSpan.FromSeconds(4));
        }
        catch (Exception ex)
        {
            _snackbarService.Show("Fehler", $"Die Rechnung konnte nicht generiert werden: {ex.Message}", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.DocumentError24), TimeSpan.FromSeconds(4));
        }
    }

    /// <summary>
    /// Shows the payment dialog on the UI thread and returns its result as a task;
    /// Dispatcher.Invoke is synchronous, so the task is already completed when returned. Cancelling
    /// yields an amount of 0 and today's date, which callers treat as "no payment".
    /// </summary>
    private System.Threading.Tasks.Task<(decimal Amount, DateTime Date)> ShowPaymentDialogAsync(decimal offenerBetrag)
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource<(decimal Amount, DateTime Date)>();

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var dialog = new PraxismanagerV2.Views.Windows.PaymentDialogWindow(offenerBetrag);
            if (dialog.ShowDialog() == true)
            {
                tcs.SetResult((dialog.ResultAmount, dialog.ResultDate));
            }
            else
            {
                tcs.SetResult((0m, DateTime.Today));
            }
        });

        return tcs.Task;
    }

    #endregion

    #region Invoices Commands

    /// <summary>
    /// Records a payment for an open invoice, where the amount due includes the dunning fee.
    /// Example: gross 100, fee 5, 60 already paid; paying 45 gives 105 ≥ 105 and sets the payment
    /// date, while paying 40 gives 100 &lt; 105 and only records a partial payment.
    /// </summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task MarkAsPaidAsync(InvoiceDisplayModel? model)
    {
        if (model == null || !model.IsOffen) return;

        var result = await ShowPaymentDialogAsync(model.OffenerBetrag);
        decimal paidAmount = result.Amount;
        DateTime paidDate = result.Date;

        // A zero amount, which also results from cancelling the dialog, persists nothing and skips
        // the reload.
        if (paidAmount > 0)
        {
            model.Invoice.BetragBezahlt += paidAmount;

            decimal totalDue = model.Invoice.SummeBrutto + model.Mahngebuehr;
            if (model.Invoice.BetragBezahlt >= totalDue)
            {
                model.Invoice.ZahlungsDatum = paidDate;
            }
            else
            {
                // The payment that settles the invoice sets ZahlungsDatum instead of being added
                // to the partial payment list.
                model.Invoice.AddPartialPayment(paidDate, paidAmount);
            }

            // The items are loaded only because SaveInvoiceAsync stores the invoice together with
            // its items.
            var items = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);
            await _databaseService.SaveInvoiceAsync(model.Invoice, items);
            // The returned task is not awaited, so saving and reloading continue without waiting
            // for the companion update.
            CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, model.Invoice.PatientId);

            await LoadDataAsync();
        }
    }

    /// <summary>
    /// Waives the dunning fee of an invoice after confirmation; invoices without a positive fee are
    /// ignored.
    /// </summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task ErlasseMahngebuehrAsync(InvoiceDisplayModel? model)
    {
        if (model == null || model.Mahngebuehr <= 0) return;

        var result = AppDialog.Show($"Möchtest du die Mahngebühr in Höhe von {model.Mahngebuehr} € für die Rechnung {model.Invoice.RechnungsNummer} aus Kulanz erlassen?\n\nDie Rechnung gilt dann (sofern der Hauptbetrag bezahlt wurde) sofort als vollständig 'Bezahlt' und verschwindet aus dem Mahnwesen.",
            "Mahngebühr erlassen", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            model.Invoice.IsMahngebuehrErlassen = true;

            // An invoice whose main amount was already covered and that stayed open only because
            // of the fee becomes paid here. Its payment date is the date of the last partial
            // payment (Item1), or today if no partial payments exist.
            if (model.Invoice.ZahlungsDatum == null && model.Invoice.BetragBezahlt >= model.Invoice.SummeBrutto)
            {
                var payments = model.Invoice.GetPartialPayments();
                model.Invoice.ZahlungsDatum = payments.Count > 0 ? payments.Last().Item1 : DateTime.Today;
            }

            var items = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);
            await _databaseService.SaveInvoiceAsync(model.Invoice, items);
            CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, model.Invoice.PatientId);

            _snackbarService.Show("Erfolgreich", "Die Mahngebühr wurde erlassen.",
                ControlAppearance.Success, new SymbolIcon(SymbolRegular.ReceiptCheckmark24), TimeSpan.FromSeconds(4));

            await LoadDataAsync();
        }
    }

    /// <summary>
    /// Cancels an invoice. Invoices that are already cancelled, are themselves reversal invoices,
    /// or are fully offset by credit notes are skipped without a message.
    /// </summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task StornoAsync(InvoiceDisplayModel? model)
    {
        if (model == null) return;
        if (model.Invoice.IsCanceled || model.Invoice.Zahlart == "Storno" || model.Invoice.GetCreditedAmount() >= model.Invoice.SummeBrutto) return;

        // The window returns the user's choice between a credit note and a full reversal, together
        // with the reason text.
        var win = InvoiceStornoHelper.CreateWindow(model.Invoice);
        if (win.ShowDialog() == true)
        {
            // Credit-note path: creates the credit note, notifies the companion view, reports the
            // absolute gross amount and returns before any reversal or draft logic.
            if (win.CreditOnly)
            {
                // Reine Gutschrift: die Originalrechnung bleibt unverändert,
                // verrechnet wird über eine eigene Gutschrift-Rechnung.
                var credit = await InvoiceStornoHelper.CreateCreditNoteAsync(_databaseService, model.Invoice, win.Reason);
                CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, model.Invoice.PatientId);
                _snackbarService.Show("Gutschrift erstellt",
                    $"Gutschrift {credit.RechnungsNummer} über {Math.Abs(credit.SummeBrutto):N2} € wurde erstellt. Die Rechnung gilt als beglichen.",
                    ControlAppearance.Success, new SymbolIcon(SymbolRegular.ArrowUndo24), TimeSpan.FromSeconds(5));
                await LoadDataAsync();
                return;
            }

            // Captured before CreateStornoInvoiceAsync so that the catch block can write these
            // values back if the reversal fails before it completes.
            bool origIsCanceled = model.Invoice.IsCanceled;
            string origReason = model.Invoice.CancellationReason;
            bool stornoCreated = false;

            try
            {
                var origItems = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);
                var stornoPatient = await _databaseService.GetPatientAsync(model.Invoice.PatientId);

                var (stornoInvoice, stornoItems) = await InvoiceStornoHelper.CreateStornoInvoiceAsync(
                    _databaseService, model.Invoice, stornoPatient, win.Reason);
                // From this point on, failures are no longer rolled back; the reversal invoice
                // stays saved.
                stornoCreated = true;

                // Items with Ziffer "TERMIN" or a single space are appointment headers and mark a
                // combined invoice. For such an invoice the positions are regrouped into one
                // held-back draft per appointment; for other invoices the billed flag of the
                // matching appointment is reset instead.
                if (origItems.Any(i => i.Ziffer == "TERMIN" || i.Ziffer == " "))
                {
                    InvoiceEntity? newTerminInvoice = null;
                    var newTerminItems = new List<InvoiceItemEntity>();
                    var pendingRest = new List<InvoiceItemEntity>();
                    string? pendingDiagnose = null;
                    decimal pendingRabatt = 0m;
                    var newInvoicesWithItems = new List<(InvoiceEntity Invoice, List<InvoiceItemEntity> Items)>();
                    // Single pass over the items: each header starts a new draft. Positions,
                    // diagnosis and discount that appear before the first header are buffered and
                    // attached to the first draft that gets created.
                    foreach (var item in origItems)
                    {
                        if (item.Ziffer == "TERMIN" || item.Ziffer == " ")
                        {
                            // A finished draft is kept only if it has positions; a header without
                            // positions produces no draft.
                            if (newTerminInvoice != null && newTerminItems.Any())
                            {
                                newInvoicesWithItems.Add((newTerminInvoice, newTerminItems));
                            }

                            // Drafts carry the placeholder number "ENTWURF", are flagged as held
                            // back and copy the recipient, profile, B2B and VAT exemption data
                            // from the original invoice.
                            newTerminInvoice = new InvoiceEntity
                            {
                                Id = Guid.NewGuid().ToString("N"),
                                PatientId = model.Invoice.PatientId,
                                LocationId = model.Invoice.LocationId ?? string.Empty,
                                RechnungsNummer = "ENTWURF",
                                RechnungsDatum = System.DateTime.Today,
                                Zahlart = "Überweisung",
                                EmpfaengerAnschrift = model.Invoice.EmpfaengerAnschrift,
                                LeistungsempfaengerName = model.Invoice.LeistungsempfaengerName,
                                ProfilId = model.Invoice.ProfilId,
                                UmsatzsteuerBefreiung = model.Invoice.UmsatzsteuerBefreiung,
                                IsB2b = model.Invoice.IsB2b,
                                IsZurueckgehalten = true,
                                IsCanceled = false,
                                CreatedAt = System.DateTime.Now
                            };
                            newTerminItems = new List<InvoiceItemEntity>();

                            if (pendingRest.Count > 0)
                            {
                                foreach (var pItem in pendingRest)
                                {
                                    // Buffered positions were created with an empty InvoiceId and
                                    // are linked to the new draft here.
                                    pItem.InvoiceId = newTerminInvoice.Id;
                                    newTerminItems.Add(pItem);
                                }
                                pendingRest.Clear();
                            }
                            if (!string.IsNullOrEmpty(pendingDiagnose))
                            {
                                newTerminInvoice.Diagnose = pendingDiagnose!;
                                pendingDiagnose = null;
                            }
                            if (pendingRabatt > 0)
                            {
                                newTerminInvoice.RabattWert = pendingRabatt;
                                newTerminInvoice.IsRabattProzent = false;
                                pendingRabatt = 0m;
                            }

                            // The first date in dd.dd.dddd form in the header text becomes the
                            // draft's treatment date; it is parsed with DateTime.TryParse, and if
                            // no such date is found or parsing fails, the original invoice's
                            // treatment date is used.
                            var regex = Regex.Match(item.LeistungText ?? "", @"\d{2}\.\d{2}\.\d{4}");
                            if (regex.Success && DateTime.TryParse(regex.Value, out var dateVal))
                            {
                                newTerminInvoice.BehandlungsDatum = dateVal;
                            }
                            else
                            {
                                newTerminInvoice.BehandlungsDatum = model.Invoice.BehandlungsDatum;
                            }
                        }
                        else if (item.Ziffer == "  ")
                        {
                            // A Ziffer of two spaces marks a diagnosis line; a leading
                            // "Diagnose(n):" is cut off and the rest is trimmed, so "Diagnose(n):
                            // ABC" becomes "ABC".
                            var diagText = item.LeistungText != null && item.LeistungText.StartsWith("Diagnose(n):")
                                ? item.LeistungText["Diagnose(n):".Length..].Trim()
                                : (item.LeistungText ?? "").Trim();

                            // A diagnosis line after a header overwrites that draft's diagnosis;
                            // before the first header it is buffered, and an empty text is
                            // ignored.
                            if (newTerminInvoice != null && !string.IsNullOrEmpty(diagText))
                            {
                                newTerminInvoice.Diagnose = diagText;
                            }
                            else if (newTerminInvoice == null && !string.IsNullOrEmpty(diagText))
                            {
                                pendingDiagnose = diagText;
                            }
                        }
                        else if (item.Ziffer == "RABATT")
                        {
                            if (newTerminInvoice != null)
                            {
                                newTerminInvoice.RabattWert = Math.Abs(item.Einzelpreis);
                                newTerminInvoice.IsRabattProzent = false;
                            }
                            else
                            {
                                pendingRabatt = Math.Abs(item.Einzelpreis);
                            }
                        }
                        else if (item.Ziffer != "ADD_BUTTON" && !string.IsNullOrWhiteSpace(item.Ziffer))
                        {
                            var recovered = new InvoiceItemEntity
                            {
                                InvoiceId = newTerminInvoice?.Id ?? "",
                                Ziffer = item.Ziffer,
                                LeistungText = item.LeistungText ?? "",
                                Menge = item.Menge,
                                Einzelpreis = item.Einzelpreis,
                                Faktor = item.Faktor
                            };

                            if (newTerminInvoice != null)
                            {
                                newTerminItems.Add(recovered);
                            }
                            else
                            {
                                pendingRest.Add(recovered);
                            }
                        }
                    }

                    // The last draft is flushed here, because the loop only flushes a draft when
                    // the next header appears.
                    if (newTerminInvoice != null && newTerminItems.Any())
                    {
                        newInvoicesWithItems.Add((newTerminInvoice, newTerminItems));
                    }

                    // If the exemption setting resolves to 0 % but the original invoice contained
                    // VAT, the rate is inferred from its ratio: net 100 with VAT 7 gives 0.07 and
                    // therefore 7 %, while VAT 19 lies 0.12 away from 0.07 and gives 19 %.
                    decimal draftTaxRate = InvoicesViewModel.ResolveTaxRate(model.Invoice.UmsatzsteuerBefreiung);
                    if (draftTaxRate == 0m && model.Invoice.SummeMwSt != 0m)
                    {
                        draftTaxRate = model.Invoice.SummeNetto > 0
                            && Math.Abs((model.Invoice.SummeMwSt / model.Invoice.SummeNetto) - 0.07m) < 0.01m
                            ? 0.07m
                            : 0.19m;
                    }

                    foreach (var (nInv, nItems) in newInvoicesWithItems)
                    {
                        // Each line is rounded to cents before summing, and a factor of 0 counts
                        // as 1; for example, 2 × 12.345 × 1 gives 24.69.
                        nInv.SummeNetto = nItems.Sum(i => Math.Round(i.Menge * i.Einzelpreis * (i.Faktor == 0 ? 1m : i.Faktor), 2, MidpointRounding.AwayFromZero));

                        if (nInv.RabattWert > 0)
                        {
                            // A percentage discount is taken as that share of the net sum, a fixed
                            // discount is rounded to cents, and the net sum never drops below
                            // zero, so net 50 with a discount of 60 gives 0.
                            decimal discountAmount = nInv.IsRabattProzent
                                ? Math.Round(nInv.SummeNetto * (nInv.RabattWert / 100m), 2, MidpointRounding.AwayFromZero)
                                : Math.Round(nInv.RabattWert, 2, MidpointRounding.AwayFromZero);
                            nInv.SummeNetto = Math.Round(Math.Max(0, nInv.SummeNetto - discountAmount), 2, MidpointRounding.AwayFromZero);
                        }

                        // VAT is calculated on the discounted net sum; net 100 at 0.19 gives VAT
                        // 19 and gross 119.
                        nInv.SummeMwSt = draftTaxRate > 0
                            ? Math.Round(nInv.SummeNetto * draftTaxRate, 2, MidpointRounding.AwayFromZero)
                            : 0m;
                        nInv.SummeBrutto = nInv.SummeNetto + nInv.SummeMwSt;

                        // Each draft is saved on its own; because the reversal invoice already
                        // exists at this point, an error here leaves the drafts saved before it in
                        // place.
                        await _databaseService.SaveInvoiceAsync(nInv, nItems);
                    }
                }
                else
                {
                    // Non-combined invoice: the patient's appointments are loaded so that their
                    // billed flag can be reset and the appointments can be billed again.
                    var apps = await _databaseService.GetAppointmentsForPatientAsync(model.Invoice.PatientId);
                    bool hadTerminItems = false;
                    foreach (var item in origItems.Where(i => i.Ziffer == "TERMIN" || i.Ziffer == " "))
                    {
                        hadTerminItems = true;
                        var match = Regex.Match(item.LeistungText ?? "", @"\d{2}\.\d{2}\.\d{4}");
                        DateTime apptDate = DateTime.MinValue;
                        if (match.Success && DateTime.TryParse(match.Value, out apptDate))
                        {
                            var app = apps.FirstOrDefault(a => a.StartTime.Date == apptDate.Date && a.IsAbgerechnet);
                            if (app != null)
                            {
                                app.IsAbgerechnet = false;
                                await _databaseService.SaveAppointmentAsync(app);
                            }
                        }
                    }

                    if (!hadTerminItems)
                    {
                        // Only the first billed appointment on the invoice's treatment date is
                        // reset.
                        var app = apps.FirstOrDefault(a => a.StartTime.Date == model.Invoice.BehandlungsDatum.Date && a.IsAbgerechnet);
                        if (app != null)
                        {
                            app.IsAbgerechnet = false;
                            await _databaseService.SaveAppointmentAsync(app);
                        }
                    }
                }

                // The PDF of the reversal invoice is written to a temp file and opened; errors
                // while opening it are swallowed, so the reload still runs.
                var dbPatient = await _databaseService.GetPatientAsync(stornoInvoice.PatientId);
                var patient = dbPatient ?? stornoInvoice.CreateFallbackPatient();
                if (patient != null)
                {
                    string tempPath = FileSecurityHelper.GetTempFilePathForInvoice(stornoInvoice.RechnungsNummer);

                    await _pdfService.GeneratePdfFromDataAsync(
                        stornoInvoice,
                        patient,
                        stornoItems,
                        tempPath,
                        false);

                    _snackbarService.Show("Erfolgreich", $"Stornorechnung {stornoInvoice.RechnungsNummer} generiert.",
                        ControlAppearance.Success, new SymbolIcon(SymbolRegular.ReceiptSync24), TimeSpan.FromSeconds(5));

                    try
                    {
                        Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
                    }
                    catch { }
                }

                await LoadDataAsync();
                CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, stornoInvoice.PatientId);
            }
            catch (Exception ex)
            {
                // If the failure happened before the reversal invoice was created, the captured
                // flag and reason are restored and persisted. Then the error is shown.
                if (!stornoCreated)
                {
                    model.Invoice.IsCanceled = origIsCanceled;
                    model.Invoice.CancellationReason = origReason;
                    var items = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);
                    await _databaseService.SaveInvoiceAsync(model.Invoice, items);
                }

                // Once stornoCreated is true, drafts and appointment changes that were already
                // written stay as they are, and the message says so.
                _snackbarService.Show("Fehler beim Storno", stornoCreated
                        ? $"Die Stornorechnung wurde gespeichert, ein Folgeschritt ist jedoch fehlgeschlagen. Fehler: {ex.Message}"
                        : $"Aktion wurde rückgängig gemacht. Fehler: {ex.Message}",
                    ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(6));
            }
        }
    }

    /// <summary>
    /// Produces a reminder for an open invoice. At level 0 it goes directly to level 1. At a higher
    /// level the user chooses: Yes raises the level, No reprints at the current level, and Cancel
    /// stops the command.
    /// </summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task SendReminderAsync(InvoiceDisplayModel? model)
    {
        if (model == null || !model.IsOffen) return;

        var items = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);
        bool levelIncreased = false;

        if (model.Invoice.ReminderLevel > 0)
        {
            var increaseResult = AppDialog.Show(
                $"Die Rechnung befindet sich aktuell im Status '{model.ReminderStatusText}'.\n\nMöchtest du die Mahnstufe jetzt erhöhen?\n\n[Ja] = Mahnstufe erhöhen (Nächste Stufe)\n[Nein] = Aktuelle Stufe beibehalten (Nur erneut generieren/drucken)",
                "Mahnstufe erhöhen?", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (increaseResult == MessageBoxResult.Cancel)
                return;

            if (increaseResult == MessageBoxResult.Yes)
            {
                // The level has no upper bound; every level above 2 is printed as a "Mahnung".
                model.Invoice.ReminderLevel++;
                model.Invoice.ReminderSentDate = DateTime.Today;
                levelIncreased = true;
            }
        }
        else
        {
            model.Invoice.ReminderLevel = 1;
            model.Invoice.ReminderSentDate = DateTime.Today;
            levelIncreased = true;
        }

        var dbPatient = await _databaseService.GetPatientAsync(model.Invoice.PatientId);
        // If the patient is missing from the database, no PDF is created and the raised level is
        // not saved; only the reload at the end runs.
        if (dbPatient != null)
        {
            // The PDF is created before the new level is saved; if it fails, the raised level is
            // not written to the database and only the data is reloaded.
            var (pdfPath, fileName) = await CreateAndSaveReminderPdfAsync(model, dbPatient, items);

            if (string.IsNullOrEmpty(pdfPath))
            {
                if (levelIncreased) await LoadDataAsync();
                return;
            }

            if (levelIncreased)
            {
                await _databaseService.SaveInvoiceAsync(model.Invoice, items);
                CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, model.Invoice.PatientId);
            }

            // Uses the same level-to-name mapping as CreateAndSaveReminderPdfAsync, so the message
            // matches the file name.
            string docTypeName = model.Invoice.ReminderLevel switch
            {
                1 => "Zahlungserinnerung",
                2 => "Zweite_Erinnerung",
                _ => "Mahnung"
            };
            _snackbarService.Show("Erfolgreich", $"{docTypeName} generiert und in der Akte (Dokumente) gespeichert.",
                ControlAppearance.Success, new SymbolIcon(SymbolRegular.DocumentText24), TimeSpan.FromSeconds(5));

            try
            {
                // Opens the unencrypted temp copy; the stored copy in the patient's folder is the
                // encrypted one.
                Process.Start(new ProcessStartInfo(pdfPath) { UseShellExecute = true });
            }
            catch { }
        }

        await LoadDataAsync();
    }

    /// <summary>
    /// Renders the reminder to a temp file, writes an encrypted copy to
    /// %AppData%\PraxismanagerV2\Dokumente\&lt;patient Id&gt;, records it as a "Dokument" patient
    /// note and, for Ultra sessions, uploads it. Returns the temp path and plain file name; on any
    /// error it shows a dialog and returns empty strings, which the caller treats as failure.
    /// </summary>
    private async System.Threading.Tasks.Task<(string TempPath, string FileName)> CreateAndSaveReminderPdfAsync(InvoiceDisplayModel model, PatientEntity patient, System.Collections.Generic.List<InvoiceItemEntity> items)
    {
        string docTypeName = model.Invoice.ReminderLevel switch
        {
            1 => "Zahlungserinnerung",
            2 => "Zweite_Erinnerung",
            _ => "Mahnung"
        };
        
        // The invoice number and surname are used as they are, which gives for example
        // "Zahlungserinnerung_<number>_<surname>.pdf".
        var fileName = $"{docTypeName}_{model.Invoice.RechnungsNummer}_{patient.Nachname}.pdf";
        var tempPdfPath = Path.Combine(Path.GetTempPath(), fileName);

        try
        {
            await _pdfService.GenerateReminderPdfAsync(model.Invoice, patient, items, tempPdfPath);

            string patientDocsFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2", "Dokumente", patient.Id);

            if (!Directory.Exists(patientDocsFolder))
            {
                Directory.CreateDirectory(patientDocsFolder);
            }

            var encryptedFileName = fileName + ".aes";
            var finalEncryptedPath = Path.Combine(patientDocsFolder, encryptedFileName);
            
            var cryptoService = App.Services.GetRequiredService<ICryptoService>();
            // The copy is encrypted with the key returned by RetrieveAndUnprotectDbKey.
            var systemKey = cryptoService.RetrieveAndUnprotectDbKey();

            await FileSecurityHelper.EncryptFileAsync(tempPdfPath, finalEncryptedPath, systemKey);

            // The note stores only the .aes file name; the file itself lies in the patient folder
            // built above, and CreatedAt holds only the date.
            await _databaseService.SavePatientNoteAsync(new PatientNoteEntity
            {
                PatientId = patient.Id,
                Kategorie = "Dokument",
                Inhalt = encryptedFileName,
                CreatedAt = DateTime.Today
            });

            if (AppSession.IsUltra)
            {
                try
                {
                    // The encrypted file is read back, so the cloud receives the encrypted bytes;
                    // upload errors are ignored and do not affect the return value.
                    var bytes = await File.ReadAllBytesAsync(finalEncryptedPath);
                    await _databaseService.UploadCloudDocumentAsync(patient.Id, encryptedFileName, bytes);
                }
                catch { }
            }

            return (tempPdfPath, fileName);
        }
        catch (Exception ex)
        {
            AppDialog.Show($"Fehler bei der PDF-Erstellung:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return (string.Empty, string.Empty);
        }
    }

    #endregion
}
