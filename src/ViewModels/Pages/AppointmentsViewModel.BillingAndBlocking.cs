/*
 * Handles an appointment's billing state, blocks the free time of a day, and assigns the online
 * booking open in the editor. For a billed appointment, the toggle command searches the patient's
 * invoices for one that covers the appointment's date. It then offers to cancel that invoice with
 * a credit note or a storno invoice. After a storno it reopens the appointment, rebuilds held-back
 * draft invoices for the other appointment blocks, writes the storno PDF and refreshes the
 * calendars and the patient page. In every other case it just flips the billed flag. All commands
 * share the database `_db`, the `_snackbar` notifications and `RefreshCalendarsAsync`.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Wpf.Ui.Appearance;
using System.Windows.Threading;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AppointmentsViewModel : ObservableObject
    {
        /// <summary>
        /// Entry point for the billed toggle. External and private entries are ignored, and
        /// `EnsureCanEdit` can stop the command before anything is read or saved.
        /// </summary>
        [RelayCommand]
        private async Task ToggleAppointmentBilledStatusAsync(AppointmentDisplayModel model)
        {
            if (model == null || model.IsExternal || model.IsPrivate) return;
            if (!EnsureCanEdit(model, true)) return;

            // Only appointments already marked billed go through the invoice search. Unbilled ones
            // go straight to the toggle at the end, which marks them billed.
            if (model.Appointment.IsAbgerechnet)
            {
                var invoices = await _db.GetInvoicesForPatientAsync(model.Appointment.PatientId);
                InvoiceEntity? foundInvoice = null;
                List<InvoiceItemEntity>? foundItems = null;
                bool isSammelrechnung = false;

                // Canceled invoices and invoices with Zahlart "Storno" are skipped, so a storno
                // document or an already reversed invoice is never offered for cancellation again.
                foreach (var inv in invoices.Where(i => !i.IsCanceled && i.Zahlart != "Storno"))
                {
                    var items = await _db.GetInvoiceItemsAsync(inv.Id);
                    // Appointment lines are the items whose Ziffer is "TERMIN" or a single space.
                    // Their LeistungText carries the appointment date.
                    var termItems = items.Where(i => i.Ziffer == "TERMIN" || i.Ziffer == " ").ToList();
                    
                    bool matches = false;
                    if (termItems.Any())
                    {
                        foreach (var it in termItems)
                        {
                            // Matching is by date only, using the text form day.month.year with
                            // two-digit day and month. Two appointments on the same day therefore
                            // match the same invoice, and the first matching invoice in list order
                            // wins.
                            if (it.LeistungText != null && it.LeistungText.Contains(model.Appointment.StartTime.ToString("dd.MM.yyyy")))
                            {
                                matches = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Invoices with no appointment lines are linked to the appointment only
                        // through their treatment date.
                        if (inv.BehandlungsDatum.Date == model.Appointment.StartTime.Date)
                            matches = true;
                    }

                    if (matches)
                    {
                        foundInvoice = inv;
                        foundItems = items;
                        // More than one appointment line marks a collective invoice
                        // (Sammelrechnung). This only changes the dialog wording.
                        isSammelrechnung = termItems.Count > 1;
                        break;
                    }
                }

                // If no invoice matches, the code falls through to the default toggle, so the
                // appointment is simply set back to open.
                if (foundInvoice != null)
                {
                    var res = AppDialog.Show(
                        isSammelrechnung
                            ? $"Dieser Termin ist Teil der Sammelrechnung '{foundInvoice.RechnungsNummer}'.\n\nMöchtest du die gesamte Sammelrechnung stornieren?\n(Dadurch werden auch alle anderen zugehörigen Termine wieder freigegeben)."
                            : $"Dieser Termin wurde bereits mit der Rechnung '{foundInvoice.RechnungsNummer}' abgerechnet.\n\nMöchtest du diese Rechnung jetzt stornieren?",
                        "Zugehörige Rechnung stornieren?",
                        System.Windows.MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                    // Cancel leaves everything unchanged. No falls through to the default toggle,
                    // which reopens the appointment without touching the invoice.
                    if (res == System.Windows.MessageBoxResult.Cancel) return;
                    if (res == System.Windows.MessageBoxResult.Yes)
                    {
                        var win = InvoiceStornoHelper.CreateWindow(foundInvoice);
                        if (win.ShowDialog() == true)
                        {
                            // With a credit note the original invoice stays valid. The appointment
                            // therefore keeps its billed flag and nothing else is reopened.
                            if (win.CreditOnly)
                            {
                                await InvoiceStornoHelper.CreateCreditNoteAsync(_db, foundInvoice, win.Reason);
                                // The refresh is not awaited. The method returns while the
                                // companion update may still be running.
                                CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_db, foundInvoice.PatientId);
                                return; // Termine bleiben abgerechnet, da auf die Original-Rechnung gutgeschrieben wird
                            }

                            // 1. Backup Original State
                            bool origIsCanceled = foundInvoice.IsCanceled;
                            string? origReason = foundInvoice.CancellationReason;
                            // Set only after the storno invoice exists. The catch block uses it to
                            // decide whether the original invoice's cancel state must be rolled
                            // back.
                            bool stornoCreated = false;

                            try
                            {
                                // 2. Create Storno Invoice (also marks the original invoice as Canceled)
                                var patient = !string.IsNullOrWhiteSpace(foundInvoice.PatientId) ? await _db.GetPatientAsync(foundInvoice.PatientId!) : null;
                                // The returned storno invoice and items are kept for the PDF step
                                // further down.
                                var (stornoInvoice, stornoItems) = await InvoiceStornoHelper.CreateStornoInvoiceAsync(_db, foundInvoice, patient, win.Reason);
                                stornoCreated = true;

                                // 3. Reopen Appointments & Restore Drafts
                                if (foundItems!.Any(i => i.Ziffer == "TERMIN" || i.Ziffer == " "))
                                {
                                    // Walks the original items in order. Each appointment line
                                    // starts a new draft, and the following lines attach to it.
                                    // Example: TERMIN A, item 1, item 2, TERMIN B, item 3 gives
                                    // draft A with items 1 and 2, and draft B with item 3.
                                    InvoiceEntity? currentDraft = null;
                                    var currentDraftItems = new List<InvoiceItemEntity>();
                                    var drafts = new List<(InvoiceEntity inv, List<InvoiceItemEntity> items)>();

                                    foreach (var it in foundItems!)
                                    {
                                        if (it.Ziffer == "TERMIN" || it.Ziffer == " ")
                                        {
                                            // A draft is kept only if at least one billable item
                                            // followed its appointment line. An appointment line
                                            // followed directly by another one yields no draft.
                                            if (currentDraft != null && currentDraftItems.Any())
                                            {
                                                drafts.Add((currentDraft, currentDraftItems));
                                            }
                                            // The draft copies the recipient, profile and tax
                                            // settings from the original. It is marked held back
                                            // (IsZurueckgehalten) and carries the number "ENTWURF"
                                            // and today's date.
                                            currentDraft = new InvoiceEntity
                                            {
                                                Id = Guid.NewGuid().ToString("N"),
                                                PatientId = foundInvoice.PatientId,
                                                LocationId = foundInvoice.LocationId ?? string.Empty,
                                                RechnungsNummer = "ENTWURF",
                                                RechnungsDatum = DateTime.Today,
                                                Zahlart = "Überweisung",
                                                EmpfaengerAnschrift = foundInvoice.EmpfaengerAnschrift,
                                                LeistungsempfaengerName = foundInvoice.LeistungsempfaengerName,
                                                ProfilId = foundInvoice.ProfilId,
                                                UmsatzsteuerBefreiung = foundInvoice.UmsatzsteuerBefreiung,
                                                IsB2b = foundInvoice.IsB2b,
                                                IsZurueckgehalten = true,
                                                IsCanceled = false,
                                                CreatedAt = DateTime.Now
                                            };
                                            currentDraftItems = new List<InvoiceItemEntity>();

                                            // The first pattern of the form dd.mm.yyyy in the line
                                            // text becomes the draft's treatment date. TryParse
                                            // uses the current culture, and if matching or parsing
                                            // fails the original invoice's treatment date is used
                                            // instead.
                                            var m = Regex.Match(it.LeistungText ?? "", @"\d{2}\.\d{2}\.\d{4}");
                                            if (m.Success && DateTime.TryParse(m.Value, out var dt))
                                            {
                                                currentDraft.BehandlungsDatum = dt;
                                            }
                                            else
                                            {
                                                currentDraft.BehandlungsDatum = foundInvoice.BehandlungsDatum;
                                            }
                                        }
                                        else if (it.Ziffer == "  ")
                                        {
                                            // Lines whose Ziffer is two spaces carry the diagnosis
                                            // text. The part after the "Diagnose(n):" prefix
                                            // becomes the current draft's diagnosis.
                                            if (currentDraft != null && it.LeistungText != null && it.LeistungText.StartsWith("Diagnose(n):"))
                                            {
                                                currentDraft.Diagnose = it.LeistungText.Substring("Diagnose(n):".Length).Trim();
                                            }
                                        }
                                        else if (it.Ziffer == "RABATT")
                                        {
                                            if (currentDraft != null)
                                            {
                                                // The discount is stored as a positive fixed amount.
                                                // A later RABATT line for the same draft overwrites
                                                // an earlier one.
                                                currentDraft.RabattWert = Math.Abs(it.Einzelpreis);
                                                currentDraft.IsRabattProzent = false;
                                            }
                                        }
                                        else if (it.Ziffer != "ADD_BUTTON" && !string.IsNullOrWhiteSpace(it.Ziffer))
                                        {
                                            // Items that come before the first appointment line
                                            // are dropped, because no draft exists yet. ADD_BUTTON
                                            // lines and lines with a blank Ziffer never become
                                            // items.
                                            if (currentDraft != null)
                                            {
                                                currentDraftItems.Add(new InvoiceItemEntity
                                                {
                                                    InvoiceId = currentDraft.Id,
                                                    Ziffer = it.Ziffer,
                                                    LeistungText = it.LeistungText,
                                                    Menge = it.Menge,
                                                    Einzelpreis = it.Einzelpreis,
                                                    Faktor = it.Faktor
                                                });
                                            }
                                        }
                                    }

                                    // Flushes the last open draft, since the loop only stores a
                                    // draft when the next appointment line starts.
                                    if (currentDraft != null && currentDraftItems.Any())
                                    {
                                        drafts.Add((currentDraft, currentDraftItems));
                                    }

                                    // In taxable mode the rate resolved for the exemption setting
                                    // is used. Otherwise drafts get 19% if the original invoice
                                    // carried any VAT, and 0 if not.
                                    decimal draftTaxRate = InvoicesViewModel.IsTaxableMode(foundInvoice.UmsatzsteuerBefreiung)
                                        ? InvoicesViewModel.ResolveTaxRate(foundInvoice.UmsatzsteuerBefreiung)
                                        : (foundInvoice.SummeMwSt != 0 ? 0.19m : 0);

                                    foreach (var (inv, itms) in drafts)
                                    {
                                        // The draft for the toggled appointment's own day is not
                                        // saved; that appointment is marked open instead. Drafts
                                        // for other dates are saved with freshly computed totals.
                                        if (inv.BehandlungsDatum.Date == model.Appointment.StartTime.Date)
                                        {
                                            model.Appointment.IsAbgerechnet = false;
                                            await _db.SaveAppointmentAsync(model.Appointment);
                                        }
                                        else
                                        {
                                            // Each line is rounded to cents before summing, and a
                                            // Faktor of 0 counts as 1. Example: Menge 2,
                                            // Einzelpreis 30.50, Faktor 0 gives 61.00.
                                            inv.SummeNetto = itms.Sum(i => Math.Round(i.Menge * i.Einzelpreis * (i.Faktor == 0 ? 1m : i.Faktor), 2, MidpointRounding.AwayFromZero));
                                            if (inv.RabattWert > 0)
                                            {
                                                // The discount is subtracted and the net is clamped
                                                // at zero. Example: net 61.00 with a fixed discount
                                                // of 10 gives 51.00, then at 19% VAT 9.69 and a
                                                // gross of 60.69.
                                                decimal rdAbzug = inv.IsRabattProzent
                                                    ? Math.Round(inv.SummeNetto * (inv.RabattWert / 100m), 2, MidpointRounding.AwayFromZero)
                                                    : Math.Round(inv.RabattWert, 2, MidpointRounding.AwayFromZero);
                                                inv.SummeNetto = Math.Round(Math.Max(0m, inv.SummeNetto - rdAbzug), 2, MidpointRounding.AwayFromZero);
                                            }
                                            inv.SummeMwSt = draftTaxRate > 0m ? Math.Round(inv.SummeNetto * draftTaxRate, 2, MidpointRounding.AwayFromZero) : 0m;
                                            inv.SummeBrutto = inv.SummeNetto + inv.SummeMwSt;

                                            await _db.SaveInvoiceAsync(inv, itms);
                                        }
                                    }
                                }
                                else
                                {
                                    // This branch runs when the invoice has no appointment lines.
                                    // The appointment to reopen is then found by the patient's
                                    // appointments and the invoice dates.
                                    var patientApps = await _db.GetAppointmentsForPatientAsync(foundInvoice.PatientId);
                                    bool hadTerminItems = false;
                                    foreach (var it in foundItems!.Where(i => i.Ziffer == "TERMIN" || i.Ziffer == " "))
                                    {
                                        hadTerminItems = true;
                                        var m = Regex.Match(it.LeistungText ?? "", @"\d{2}\.\d{2}\.\d{4}");
                                        DateTime apptDate = DateTime.MinValue;
                                        if (m.Success && DateTime.TryParse(m.Value, out apptDate))
                                        {
                                            var app = patientApps.FirstOrDefault(a => a.StartTime.Date == apptDate.Date && a.IsAbgerechnet);
                                            if (app != null)
                                            {
                                                app.IsAbgerechnet = false;
                                                await _db.SaveAppointmentAsync(app);
                                            }
                                        }
                                    }

                                    if (!hadTerminItems)
                                    {
                                        // Reopens only the first billed appointment of the patient
                                        // on the invoice's treatment date. Other billed
                                        // appointments on that day keep their flag.
                                        var app = patientApps.FirstOrDefault(a => a.StartTime.Date == foundInvoice.BehandlungsDatum.Date && a.IsAbgerechnet);
                                        if (app != null)
                                        {
                                            app.IsAbgerechnet = false;
                                            await _db.SaveAppointmentAsync(app);
                                        }
                                    }
                                }

                                // 4. Generate PDF for Storno invoice
                                var p = await _db.GetPatientAsync(stornoInvoice.PatientId);
                                // The PDF is written only when the patient record exists. It goes
                                // to the writable "Rechnungen" folder, named as number_surname,
                                // and is then opened with the shell. Errors while opening are
                                // ignored because the storno is already saved.
                                if (p != null)
                                {
                                    string pdfDir = SafeFile.GetWritableSubFolder("Rechnungen");
                                    string pdfPath = Path.Combine(pdfDir, $"{stornoInvoice.RechnungsNummer}_{p.Nachname}.pdf");
                                    
                                    var pdfService = App.Services.GetRequiredService<IPdfGenerationService>();
                                    await pdfService.GeneratePdfFromDataAsync(stornoInvoice, p, stornoItems, pdfPath, false);
                                    
                                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdfPath) { UseShellExecute = true }); } catch { }
                                }

                                _snackbar.Show(
                                    "Storniert",
                                    $"Die Rechnung {foundInvoice.RechnungsNummer} wurde storniert und die Termine wieder freigegeben.",
                                    ControlAppearance.Info,
                                    new SymbolIcon(SymbolRegular.Checkmark24),
                                    TimeSpan.FromSeconds(4));

                                // Reloads the calendars so the reopened appointment no longer
                                // shows as billed.
                                await RefreshCalendarsAsync();

                                // Falls der aktuelle Patient im Browser offen ist
                                var patsVm = App.Services.GetRequiredService<PatientsViewModel>();
                                // Reloads the patient page only when it shows the same patient, so
                                // its invoice list includes the storno.
                                if (patsVm.SelectedPatient != null && patsVm.SelectedPatient.Id == model.Appointment.PatientId)
                                {
                                    await patsVm.LoadDataCommand.ExecuteAsync(null);
                                }

                                // Not awaited, like the refresh on the credit-note path.
                                CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_db, stornoInvoice.PatientId);
                                return;
                            }
                            catch (Exception ex)
                            {
                                // Restores the cancel flag and reason on the original invoice,
                                // which the cancellation step sets, if the failure happened before
                                // the storno invoice was created. The invoice is saved again with
                                // the items currently stored for it.
                                if (!stornoCreated)
                                {
                                    foundInvoice.IsCanceled = origIsCanceled;
                                    foundInvoice.CancellationReason = origReason;
                                    var invItems = await _db.GetInvoiceItemsAsync(foundInvoice.Id);
                                    await _db.SaveInvoiceAsync(foundInvoice, invItems);
                                }

                                // The message tells the user whether the storno invoice already
                                // exists, because in that case nothing was rolled back.
                                _snackbar.Show(
                                    "Fehler beim Storno",
                                    stornoCreated
                                        ? $"Die Stornorechnung wurde gespeichert, ein Folgeschritt ist jedoch fehlgeschlagen. Fehler: {ex.Message}"
                                        : $"Aktion wurde rückgängig gemacht. Fehler: {ex.Message}",
                                    ControlAppearance.Danger,
                                    new SymbolIcon(SymbolRegular.DismissCircle24),
                                    TimeSpan.FromSeconds(6));
                                return;
                            }
                        }
                        else
                        {
                            // Closing the storno window without confirming ends the command with
                            // no change.
                            return;
                        }
                    }
                }
            }

            // Toggle Default Behavior
            model.Appointment.IsAbgerechnet = !model.Appointment.IsAbgerechnet;
            // Reached for unbilled appointments (which become billed), for billed ones with no
            // matching invoice, and when the user answered No. In the last two cases they become
            // open.
            await _db.SaveAppointmentAsync(model.Appointment);

            _snackbar.Show(
                "Status geändert",
                model.Appointment.IsAbgerechnet ? "Termin als abgerechnet markiert." : "Termin manuell wieder freigegeben (Offen).",
                ControlAppearance.Success,
                new SymbolIcon(SymbolRegular.Flag24),
                TimeSpan.FromSeconds(3));

            await RefreshCalendarsAsync();

            // Same reload as after a storno, so the patient page reflects the changed flag.
            var patsVmLocal = App.Services.GetRequiredService<PatientsViewModel>();
            if (patsVmLocal.SelectedPatient != null && patsVmLocal.SelectedPatient.Id == model.Appointment.PatientId)
            {
                await patsVmLocal.LoadDataCommand.ExecuteAsync(null);
            }
        }

        /// <summary>
        /// Fills the free gaps of one day with blocking appointments that have an empty PatientId.
        /// Optionally mirrors each block to the user's Google calendar.
        /// </summary>
        [RelayCommand]
        private async Task BlockDayAsync(DateTime date)
        {
            var targetDate = date.Date;
            var allExisting = await _db.GetAllAppointmentsAsync();
            // Takes every appointment that starts or ends on the day, sorted by start. Blocks from
            // an earlier run count too, so running the command again finds no new gaps.
            var dayTermins = allExisting
                .Where(a => a.StartTime.Date == targetDate || a.EndTime.Date == targetDate)
                .OrderBy(a => a.StartTime)
                .ToList();

            var allBlocks = new List<AppointmentEntity>();
            if (dayTermins.Any())
            {
                // `dayStart` is a cursor that moves forward past each appointment. For today it
                // starts at the current time, so time that has already passed is never blocked.
                var dayStart = targetDate == DateTime.Today ? DateTime.Now : targetDate.AddHours(StartHour);
                var dayEnd = targetDate.AddHours(EndHour);

                foreach (var app in dayTermins)
                {
                    if (app.StartTime > dayStart)
                    {
                        // Only gaps of at least 15 minutes are blocked. Example: with StartHour 8,
                        // EndHour 18 and appointments 9:00–10:00 and 10:10–11:00, the blocks are
                        // 8:00–9:00 and 11:00–18:00; the 10-minute gap stays open.
                        if ((app.StartTime - dayStart).TotalMinutes >= 15)
                        {
                        allBlocks.Add(new AppointmentEntity
                            {
                                Id = Guid.NewGuid().ToString("N"),
                                StartTime = dayStart,
                                EndTime = app.StartTime,
                                Titel = "Urlaub / Geblockt",
                                Notizen = "Automatisch blockierte restliche Zeit.",
                                PatientId = ""
                            });
                        }
                    }
                    // The cursor moves only forward, to the latest end seen so far. Overlapping or
                    // nested appointments therefore never produce a block inside an occupied span.
                    if (app.EndTime > dayStart)
                    {
                        dayStart = app.EndTime;
                    }
                }

                // Closes the last gap, from the last appointment's end up to EndHour, under the
                // same 15-minute minimum.
                if (dayStart < dayEnd)
                {
                    if ((dayEnd - dayStart).TotalMinutes >= 15)
                    {
                        allBlocks.Add(new AppointmentEntity
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            StartTime = dayStart,
                            EndTime = dayEnd,
                            Titel = "Urlaub / Geblockt",
                            Notizen = "Automatisch blockierte restliche Zeit.",
                            PatientId = ""
                        });
                    }
                }
            }
            else
            {
                // A day with no appointments is blocked from midnight to midnight, not just
                // between StartHour and EndHour.
                allBlocks.Add(new AppointmentEntity
                {
                    Id = Guid.NewGuid().ToString("N"),
                    StartTime = targetDate.Date,
                    EndTime = targetDate.Date.AddDays(1),
                    Titel = "Urlaub / Geblockt",
                    Notizen = "Dieser Tag ist für Online-Buchungen komplett gesperrt.",
                    PatientId = ""
                });
            }

            // The list is empty when every gap was shorter than 15 minutes or the cursor already
            // passed EndHour.
            if (!allBlocks.Any())
            {
                _snackbar.Show("Vollständig belegt", "Dieser Tag ist bereits restlos blockiert oder mit Terminen belegt.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Info24), TimeSpan.FromSeconds(3));
                return;
            }

            bool hasGoogleConnection = GoogleCalendarService.HasActiveConnectionForCurrentUser();
            foreach (var block in allBlocks)
            {
                // A Google event is created only with an active connection and when the block
                // falls under the current user's external sync. If creation fails, the block is
                // still saved locally, just without a GoogleEventId.
                if (hasGoogleConnection && BelongsToCurrentUserExternalSync(block))
                {
                    try
                    {
                        var eventId = await _googleCalendar.CreateBlockedEventAsync(block.StartTime, block.EndTime, "Urlaub / Geblockt", "");
                        block.GoogleEventId = eventId;
                    }
                    catch { }
                }

                // Each block is saved on its own, so an exception here leaves the earlier blocks
                // saved.
                await _db.SaveAppointmentAsync(block);
            }

            await RefreshCalendarsAsync();
            _snackbar.Show(
                "Zeitraum geblockt",
                $"Die verbliebenen, freien Zeiten am {targetDate:dd.MM.yyyy} wurden erfolgreich für Buchungen gesperrt.",
                ControlAppearance.Success,
                new SymbolIcon(SymbolRegular.Lock24),
                TimeSpan.FromSeconds(4));
        }

        [RelayCommand]
        private async Task AssignCurrentEditingBookingAsync()
        {
            // Works on the appointment currently open in the editor and does nothing when none is
            // open.
            var model = _editingDisplayModel;
            if (model == null) return;
            
            await AssignOnlineBookingAsync(model);
            
            // Check if closed
            if (model.Appointment.PatientId != "PORTAL" || !_allAppointmentEntities.Any(a => a.Id == model.Appointment.Id))
            {
                // The editor closes once the booking no longer carries PatientId "PORTAL" or its
                // appointment is gone from `_allAppointmentEntities`. Otherwise it stays open so
                // the user can try again.
                CancelEdit();
            }
        }
    }
}
