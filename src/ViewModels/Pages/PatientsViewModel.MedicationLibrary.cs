/*
 * Handles invoice cancellation, payment reminders and the medication library for the patients
 * page. A cancellation either issues a credit note, or creates a storno document and then rebuilds
 * the original positions as held-back draft invoices or frees a billed appointment; it then writes
 * a PDF to the temp folder and opens it. A reminder raises the invoice's reminder level, saves the
 * invoice and produces a reminder PDF. Patient medications are loaded and their mixture entries
 * patched from the library. The library is shown from MedicationLibraryService, refreshed after a
 * background sync, filtered by tab and debounced search text, and edited through the EditBib
 * properties, which SaveLibraryItem writes back.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages;

/// <summary>
/// ViewModel für die PatientsPage - zeigt alle Patienten an
/// </summary>
public partial class PatientsViewModel : ObservableObject
{
    [RelayCommand]
    private async Task CreateStornoAsync(PatientInvoiceDisplayModel? model)
    {
        if (!CanSaveData()) return;
        // Stops when the invoice is already canceled, is itself a storno, or has credits that
        // already cover its gross total, e.g. 120.00 credited against a 120.00 invoice.
        if (model == null || model.Invoice.IsCanceled || model.Invoice.Zahlart == "Storno" || model.Invoice.GetCreditedAmount() >= model.Invoice.SummeBrutto) return;

        var win = InvoiceStornoHelper.CreateWindow(model.Invoice);
        // Only a confirmed dialog (true) continues; false or null leaves the invoice untouched.
        if (win.ShowDialog() == true)
        {
            // The credit-only path issues a credit note instead of a storno, so none of the draft
            // rebuilding or appointment release below runs. The message shows the note's amount as
            // a positive number through Math.Abs.
            if (win.CreditOnly)
            {
                var creditNote = await InvoiceStornoHelper.CreateCreditNoteAsync(_databaseService, model.Invoice, win.Reason);
                CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, model.Invoice.PatientId);
                _snackbarService.Show("Gutschrift erstellt",
                    $"Gutschrift {creditNote.RechnungsNummer} über {Math.Abs(creditNote.SummeBrutto):N2} € wurde erstellt. Die Rechnung gilt als beglichen.",
                    ControlAppearance.Success, new SymbolIcon(SymbolRegular.Receipt24), TimeSpan.FromSeconds(5));
                // Reloads only this patient's data and returns, skipping the full LoadDataAsync
                // used by the storno path.
                LoadPatientDataAsync(model.Invoice.PatientId);
                return;
            }

            // Snapshot of the cancellation state, which the catch block restores. stornoCreated
            // decides whether that rollback happens at all.
            bool origIsCanceled = model.Invoice.IsCanceled;
            bool stornoCreated = false;
            string? origReason = model.Invoice.CancellationReason;

            try
            {
                // The original positions are read before the storno is created, so the draft
                // rebuild below works from them.
                var origItems = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);

                // Erstelle den Storno Beleg direkt im Backend (Datenbank)
                var (stornoInvoice, stornoItems) = await InvoiceStornoHelper.CreateStornoInvoiceAsync(
                    _databaseService,
                    model.Invoice,
                    SelectedPatient!,
                    win.Reason
                );
                // From here on the storno document exists in the database, so a later failure is
                // reported instead of rolled back.
                stornoCreated = true;

                // ── Rechnung als ENTWURF (zurückgehalten) wiederherstellen ──
                if (origItems.Any(i => i.Ziffer == "TERMIN" || i.Ziffer == " "))
                {
                    // Multi-Termin Rechnung: aufteilen in mehrere Entwürfe
                    InvoiceEntity? draftInvoice = null;
                    // draftItems collects the positions of the current block. pendingLeistungen,
                    // draftDiagnose and draftRabattWert hold a position, diagnosis or discount met
                    // before the first marker, until the first draft exists to take them.
                    var draftItems = new List<InvoiceItemEntity>();
                    var pendingLeistungen = new List<InvoiceItemEntity>();
                    string? draftDiagnose = null;
                    decimal draftRabattWert = 0;
                    var completedDrafts = new List<(InvoiceEntity Inv, List<InvoiceItemEntity> Items)>();

                    foreach (var item in origItems)
                    {
                        // A "TERMIN" item or a single-space Ziffer starts a new draft. The
                        // previous block is kept only if it received at least one position, so two
                        // markers in a row yield no draft for the first one.
                        if (item.Ziffer == "TERMIN" || item.Ziffer == " ")
                        {
                            // Vorherigen Block abschließen
                            if (draftInvoice != null && draftItems.Any())
                                completedDrafts.Add((draftInvoice, draftItems));

                            // Neuen Block starten
                            draftInvoice = new InvoiceEntity
                            {
                                Id = Guid.NewGuid().ToString("N"),
                                PatientId = model.Invoice.PatientId,
                                LocationId = model.Invoice.LocationId ?? string.Empty,
                                RechnungsNummer = "ENTWURF",
                                RechnungsDatum = DateTime.Today,
                                Zahlart = "Überweisung",
                                EmpfaengerAnschrift = model.Invoice.EmpfaengerAnschrift,
                                LeistungsempfaengerName = model.Invoice.LeistungsempfaengerName,
                                ProfilId = model.Invoice.ProfilId,
                                UmsatzsteuerBefreiung = model.Invoice.UmsatzsteuerBefreiung,
                                IsB2b = model.Invoice.IsB2b,
                                IsZurueckgehalten = true,
                                IsCanceled = false,
                                CreatedAt = DateTime.Now
                            };
                            // A fresh list per block is needed because completedDrafts keeps a
                            // reference to the previous block's list.
                            draftItems = new List<InvoiceItemEntity>();

                            // Verbleibende pending Leistungen hier inserten
                            if (pendingLeistungen.Count > 0)
                            {
                                foreach (var pending in pendingLeistungen)
                                {
                                    // Parked positions were built with an empty InvoiceId because
                                    // no draft existed yet; here they are re-pointed at the first
                                    // draft.
                                    pending.InvoiceId = draftInvoice.Id;
                                    draftItems.Add(pending);
                                }
                                pendingLeistungen.Clear();
                            }

                            // Pending diagnose zuweisen falls vorhanden
                            if (!string.IsNullOrEmpty(draftDiagnose))
                            {
                                draftInvoice.Diagnose = draftDiagnose;
                                draftDiagnose = null;
                            }

                            // Pending Rabatt zuweisen falls vorhanden
                            if (draftRabattWert > 0)
                            {
                                draftInvoice.RabattWert = draftRabattWert;
                                draftInvoice.IsRabattProzent = false;
                                draftRabattWert = 0;
                            }

                            // Datum aus Leistungstext extrahieren
                            var dateMatch = System.Text.RegularExpressions.Regex.Match(item.LeistungText ?? "", @"\d{2}\.\d{2}\.\d{4}");
                            // The treatment date comes from the first dd.dd.dddd-shaped text in
                            // the marker's LeistungText. If there is none, or it does not parse,
                            // the original invoice's BehandlungsDatum is used.
                            if (dateMatch.Success && DateTime.TryParse(dateMatch.Value, out var termDate))
                                draftInvoice.BehandlungsDatum = termDate;
                            else
                                draftInvoice.BehandlungsDatum = model.Invoice.BehandlungsDatum;
                        }
                        else if (item.Ziffer == "  ")
                        {
                            // Diagnosenposition
                            var cleanDiag = (item.LeistungText != null && item.LeistungText.StartsWith("Diagnose(n):")
                                ? item.LeistungText.Substring("Diagnose(n):".Length) : item.LeistungText ?? "").Trim();
                            // A two-space Ziffer marks a diagnosis line. The "Diagnose(n):" prefix
                            // is cut off and the rest trimmed. A later diagnosis line in the same
                            // block overwrites an earlier one, and an empty result is ignored.
                            if (draftInvoice != null && !string.IsNullOrEmpty(cleanDiag))
                                draftInvoice.Diagnose = cleanDiag;
                            else if (draftInvoice == null && !string.IsNullOrEmpty(cleanDiag))
                                draftDiagnose = cleanDiag;
                        }
                        else if (item.Ziffer == "RABATT")
                        {
                            // Rabatt-Position
                            if (draftInvoice != null)
                            {
                                // The discount is stored as a fixed positive amount, whatever its
                                // sign in the item; e.g. an Einzelpreis of -15.00 becomes
                                // RabattWert 15.00.
                                draftInvoice.RabattWert = Math.Abs(item.Einzelpreis);
                                draftInvoice.IsRabattProzent = false;
                            }
                            else
                            {
                                draftRabattWert = Math.Abs(item.Einzelpreis);
                            }
                        }
                        else if (item.Ziffer != "ADD_BUTTON" && !string.IsNullOrWhiteSpace(item.Ziffer))
                        {
                            // Every other non-blank Ziffer except "ADD_BUTTON" is copied with only
                            // these five fields. Before the first marker its InvoiceId is empty
                            // and it is parked in pendingLeistungen.
                            var newItem = new InvoiceItemEntity
                            {
                                InvoiceId = draftInvoice?.Id ?? "",
                                Ziffer = item.Ziffer,
                                LeistungText = item.LeistungText,
                                Menge = item.Menge,
                                Einzelpreis = item.Einzelpreis,
                                Faktor = item.Faktor
                            };
                            if (draftInvoice != null)
                                draftItems.Add(newItem);
                            else
                                pendingLeistungen.Add(newItem);
                        }
                    }

                    // Letzten Block abschließen
                    if (draftInvoice != null && draftItems.Any())
                        completedDrafts.Add((draftInvoice, draftItems));

                    // Tax rate nur einmal ermitteln
                    var draftTaxRate = InvoicesViewModel.ResolveTaxRate(model.Invoice.UmsatzsteuerBefreiung);
                    // If no rate resolves but the original invoice carried tax, the rate is
                    // inferred from its totals. E.g. Netto 200.00 and MwSt 14.00 give a ratio of
                    // 0.07, so 7 % is used. Netto 200.00 and MwSt 38.00 give 0.19, so 19 % is
                    // used. Any ratio not within 0.01 of 0.07 falls to 19 %.
                    if (draftTaxRate == 0m && model.Invoice.SummeMwSt != 0)
                    {
                        draftTaxRate = (model.Invoice.SummeNetto > 0 && Math.Abs(model.Invoice.SummeMwSt / model.Invoice.SummeNetto - 0.07m) < 0.01m)
                            ? 0.07m : 0.19m;
                    }

                    foreach (var (inv, items) in completedDrafts)
                    {
                        // Each line is rounded separately, and a Faktor of 0 counts as 1. E.g.
                        // Menge 2, Einzelpreis 45.50, Faktor 0 gives 91.00.
                        inv.SummeNetto = items.Sum(i => Math.Round(i.Menge * i.Einzelpreis * (i.Faktor == 0 ? 1m : i.Faktor), 2, MidpointRounding.AwayFromZero));
                        if (inv.RabattWert > 0)
                        {
                            decimal rabattAmt = inv.IsRabattProzent
                                ? Math.Round(inv.SummeNetto * (inv.RabattWert / 100m), 2, MidpointRounding.AwayFromZero)
                                : Math.Round(inv.RabattWert, 2, MidpointRounding.AwayFromZero);
                            // A fixed discount cannot push the net total below zero. E.g. net
                            // 91.00 with discount 10.00 gives 81.00, while net 10.00 with discount
                            // 15.00 gives 0.00.
                            inv.SummeNetto = Math.Round(Math.Max(0, inv.SummeNetto - rabattAmt), 2, MidpointRounding.AwayFromZero);
                        }
                        // Continuing the example at 19 %: 81.00 × 0.19 = 15.39 tax, so the gross
                        // total is 96.39. With a zero rate, the tax is 0 and gross equals net.
                        inv.SummeMwSt = draftTaxRate > 0 ? Math.Round(inv.SummeNetto * draftTaxRate, 2, MidpointRounding.AwayFromZero) : 0;
                        inv.SummeBrutto = inv.SummeNetto + inv.SummeMwSt;
                        // Each draft is saved on its own with its own items; the original invoice
                        // is not changed in this branch.
                        await _databaseService.SaveInvoiceAsync(inv, items);
                    }
                }
                else
                {
                    // Normale einzelne Rechnung
                    // Release Appointments belonging to this invoice
                    var patientApps = await _databaseService.GetAppointmentsForPatientAsync(model.Invoice.PatientId);
                    bool hadTerminItems = false;
                    foreach (var item in origItems.Where(i => i.Ziffer == "TERMIN" || i.Ziffer == " "))
                    {
                        hadTerminItems = true;
                        var dateMatch = System.Text.RegularExpressions.Regex.Match(item.LeistungText ?? "", @"\d{2}\.\d{2}\.\d{4}");
                        if (dateMatch.Success &&
                            DateTime.TryParse(dateMatch.Value, out var apptDate))
                        {
                            var apptToRelease = patientApps.FirstOrDefault(a =>
                                a.StartTime.Date == apptDate.Date && a.IsAbgerechnet);
                            if (apptToRelease != null)
                            {
                                apptToRelease.IsAbgerechnet = false;
                                await _databaseService.SaveAppointmentAsync(apptToRelease);
                            }
                        }
                    }
                    // Fallback for legacy invoices without TERMIN marker items
                    if (!hadTerminItems)
                    {
                        // Releases only the first appointment that is still marked as billed and
                        // starts on the invoice's BehandlungsDatum; other appointments on that day
                        // stay billed.
                        var apptToRelease = patientApps.FirstOrDefault(a =>
                            a.StartTime.Date == model.Invoice.BehandlungsDatum.Date && a.IsAbgerechnet);
                        if (apptToRelease != null)
                        {
                            apptToRelease.IsAbgerechnet = false;
                            await _databaseService.SaveAppointmentAsync(apptToRelease);
                        }
                    }
                }

                // Lade Patienten und generiere PDF für den Storno Beleg
                var patient = await _databaseService.GetPatientAsync(stornoInvoice.PatientId);
                if (patient != null)
                {
                    // The file name depends only on the storno's invoice number, so a repeated run
                    // for the same number writes to the same path in the temp folder.
                    string tempPdfPath = Path.Combine(
                        Path.GetTempPath(), 
                        $"Storno_{stornoInvoice.RechnungsNummer}.pdf");

                    await _pdfService.GeneratePdfFromDataAsync(
                        stornoInvoice, 
                        patient, 
                        stornoItems, 
                        tempPdfPath,
                        false,
                        false);

                    _snackbarService.Show(
                        "Storniert", 
                        $"Die Rechnung {model.Invoice.RechnungsNummer} wurde storniert und ggf. Termine freigegeben.",
                        ControlAppearance.Info, 
                        new SymbolIcon(SymbolRegular.CheckmarkCircle24), 
                        TimeSpan.FromSeconds(4));

                    try 
                    { 
                        // Opens the file with the shell's default handler. A failure to open is
                        // ignored because the PDF has already been written.
                        Process.Start(new ProcessStartInfo(tempPdfPath) { UseShellExecute = true }); 
                    } 
                    catch {}
                }
                
                // Aktualisiere Ansicht falls die stornierte Rechnung angezeigt wird
                await LoadDataAsync();
                CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, stornoInvoice.PatientId);
            }
            catch (Exception ex)
            {
                // The storno already exists, so nothing is undone. The reload has its own try so
                // that a second failure cannot hide the error message.
                if (stornoCreated)
                {
                    try { await LoadDataAsync(); } catch { }
                    _snackbarService.Show("Fehler beim Storno",
                            $"Der Storno-Beleg wurde erstellt, ein Folgeschritt ist jedoch fehlgeschlagen. Fehler: {ex.Message}",
                             ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(6));
                    return;
                }

                // Rollback UI changes
                model.Invoice.IsCanceled = origIsCanceled;
                model.Invoice.CancellationReason = origReason;
                var originalItemsFallback = await _databaseService.GetInvoiceItemsAsync(model.Invoice.Id);
                await _databaseService.SaveInvoiceAsync(model.Invoice, originalItemsFallback);
                
                _snackbarService.Show("Fehler beim Storno", 
                        $"Aktion wurde rückgängig gemacht. Fehler: {ex.Message}",
                         ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(6));
            }
        }
    }

    [RelayCommand]
    private async Task CreateReminderAsync(PatientInvoiceDisplayModel? model)
    {
        if (!CanSaveData()) return;
        if (model?.Invoice == null || SelectedPatient == null) return;
        var inv = model.Invoice;

        // Only open invoices that are neither canceled nor a storno can get a reminder; the others
        // only get an informational message.
        if (inv.IsCanceled || inv.Zahlart == "Storno" || !model.IsOffen)
        {
            _snackbarService.Show("Keine Mahnung möglich", "Für bereits bezahlte oder stornierte Rechnungen können keine Mahnungen erstellt werden.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.MoneyOff24), TimeSpan.FromSeconds(3));
            return;
        }

        var confirm = AppDialog.Show(
            $"Möchtest du eine Mahnung / Zahlungserinnerung für die Rechnung {inv.RechnungsNummer} generieren?\n\nDas Programm erhöht automatisch die Mahnstufe für diese Rechnung.", 
            "Mahnung erstellen",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

        // Any answer other than Yes ends the command without changes.
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // Increment reminder
        inv.ReminderLevel += 1;
        // The level rises by one on each confirmed run, e.g. 0 becomes 1 and 1 becomes 2.
        inv.ReminderSentDate = DateTime.Today;

        var items = await _databaseService.GetInvoiceItemsAsync(inv.Id);
        // The invoice is saved before the PDF is built, so the higher level stays saved even if
        // PDF generation throws.
        await _databaseService.SaveInvoiceAsync(inv, items);
        
        CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, inv.PatientId);

        // Generate PDF Reminder
        string orgTypeStr = inv.ReminderLevel == 1 ? "Erinnerung" : "Mahnung";
        // Level 1 produces an "Erinnerung" file; every higher level produces a "Mahnung" file.
        // Both go to the temp folder under the invoice number.
        string tempPdfPath = Path.Combine(Path.GetTempPath(), $"{orgTypeStr}_{inv.RechnungsNummer}.pdf");

        await _pdfService.GenerateReminderPdfAsync(inv, SelectedPatient, items, tempPdfPath);

        _snackbarService.Show(
            "Mahnung erstellt", 
            $"Das PDF (Mahnstufe {inv.ReminderLevel}) wurde generiert und geöffnet.",
            ControlAppearance.Success, 
            new SymbolIcon(SymbolRegular.Mail24), 
            TimeSpan.FromSeconds(4));

        try 
        { 
            // Opening the PDF may fail without effect; the file and the raised level remain.
            Process.Start(new ProcessStartInfo(tempPdfPath) { UseShellExecute = true }); 
        } 
        catch {}

        // UI refresh
        if (LoadDataCommand.CanExecute(null))
        {
            // The full refresh runs only when the command can currently execute.
            LoadDataCommand.Execute(null);
        }
    }

    /// <summary>
    /// Index 0 of SelectedBibliothekTabIndex is the single-medication tab and 1 the mixtures tab,
    /// matching FilterBibliothek and SaveLibraryItem.
    /// </summary>
    public bool HasSelectedPatientMedication => SelectedPatientMedication != null;

    public bool IsBibMedikamenteTab => SelectedBibliothekTabIndex == 0;
    public bool IsBibMischungenTab => SelectedBibliothekTabIndex == 1;

    public string SearchBibliothekText
    {
        get => _searchBibliothekText;
        set
        {
            // Only a real change restarts the debounce. Each keystroke cancels the pending filter
            // run, so only the last change within 50 ms reaches FilterBibliothek.
            if (SetProperty(ref _searchBibliothekText, value))
            {
                _bibSearchCts?.Cancel();
                _bibSearchCts = new CancellationTokenSource();
                DebounceBibFilterAsync(_bibSearchCts.Token);
            }
        }
    }

    private async Task DebounceBibFilterAsync(CancellationToken token)
    {
        try
        {
            // A cancelled delay throws TaskCanceledException, which is caught below. The token
            // check also covers a cancellation that arrives just as the delay ends.
            await Task.Delay(50, token);
            if (!token.IsCancellationRequested)
                FilterBibliothek();
        }
        catch (TaskCanceledException) { } // Suchvorgang wurde abgebrochen
    }

    public async Task LoadMedicationsAsync(string patientId)
    {
        try
        {
            var meds = await _databaseService.GetMedicationsForPatientAsync(patientId);

            // Repair/sync: if a patient-medication item matches a Mixture in the library and fields
            // (Type/DK/Menge/Composition/Unit) are missing, copy them from the library entry.
            List<RezeptItem> libItems;
            // If the library cannot be loaded, an empty list is used, so the medications still
            // load, only without repair.
            try
            {
                libItems = MedicationLibraryService.LoadLibrary();
            }
            catch
            {
                libItems = new List<RezeptItem>();
            }
            foreach (var m in meds)
            {
                if (string.IsNullOrWhiteSpace(m.Praeparat)) continue;
                // Uses the first library entry whose Praeparat matches case-insensitively. Entries
                // that are not mixtures, and medications without a name, are left alone.
                var match = libItems.FirstOrDefault(x =>
                    !string.IsNullOrWhiteSpace(x.Praeparat) &&
                    x.Praeparat.Equals(m.Praeparat, StringComparison.OrdinalIgnoreCase));
                if (match == null || !match.IsMischung) continue;

                bool changed = false;
                // The category is always forced to "Mischung". The other four fields are filled
                // only where the patient entry is blank and the library entry has a value, so
                // existing values are never overwritten.
                if (!string.Equals(m.Kategorie, "Mischung", StringComparison.OrdinalIgnoreCase))
                {
                    m.Kategorie = "Mischung";
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(m.Darreichungsform) && !string.IsNullOrWhiteSpace(match.Darreichungsform))
                {
                    m.Darreichungsform = match.Darreichungsform;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(m.Menge) && !string.IsNullOrWhiteSpace(match.Menge))
                {
                    m.Menge = match.Menge;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(m.Zusammensetzung) && !string.IsNullOrWhiteSpace(match.Zusammensetzung))
                {
                    m.Zusammensetzung = match.Zusammensetzung;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(m.Einheit) && !string.IsNullOrWhiteSpace(match.Einheit))
                {
                    m.Einheit = match.Einheit;
                    changed = true;
                }

                if (changed)
                {
                    // Saves only patched entries. A failed save is ignored, and the patched values
                    // are still shown in the list.
                    try { await _databaseService.SaveMedicationAsync(m); } catch { }
                }
            }

            // The collection is changed on the UI thread. Without a running Application, nothing
            // is shown.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                PatientMedications.Clear();
                // Schema jedes Eintrags einmalig vorab parsen
                foreach (var m in meds.OrderByDescending(x => x.IsActive).ThenByDescending(x => x.VerordnetAm))
                {
                    m.EnsureSchemaParsed();
                    PatientMedications.Add(m);
                }
                // The selection is cleared, so HasSelectedPatientMedication becomes false after
                // every load.
                SelectedPatientMedication = null;
            });
            
            // Immer Bibliothek synchronisieren
            LoadBibliothek();
        }
        catch (Exception) { } // Medikationen nicht geladen – UI zeigt leere Liste
    }

    public void LoadBibliothek()
    {
        // The library is reloaded on every medication load.
        try { 
            // Zeige zunächst die (ggf. gecachte) Bibliothek an
            var tempList = MedicationLibraryService.LoadLibrary();
            
            // Liste auf dem UI-Thread anzeigen
            System.Windows.Application.Current?.Dispatcher.Invoke(() => {
                // Both collections receive the full list, with no tab or search filter, until
                // FilterBibliothek runs again.
                MedikamentenBibliothek.Clear();
                FilteredMedikamentenBibliothek.Clear();
                
                foreach(var med in tempList)
                {
                    MedikamentenBibliothek.Add(med);
                    FilteredMedikamentenBibliothek.Add(med);
                }
            });

            // Abgleich der Bibliothek mit der Praxis-Datenbank (der Dienst entscheidet selbst, ob er fällig ist)
            // Wir starten einen non-blocking Background-Task, damit die UI im Praxis-Start nicht hängt
            _ = Task.Run(async () => 
            {
                // The sync runs only on these three platforms. It is fire-and-forget, so
                // LoadBibliothek returns before it ends.
                if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
                {
                    try
                    {
                        {
                            await MedicationLibraryService.WarmupAndSyncAsync(_databaseService);
                            
                            // Nach Regenerierung lade die Liste neu und aktualisiere den UI Thread
                            System.Windows.Application.Current?.Dispatcher.Invoke(() => {
                                // After the sync, the library is read again and both collections
                                // are replaced once more on the UI thread, again unfiltered.
                                tempList = MedicationLibraryService.LoadLibrary();
                                MedikamentenBibliothek.Clear();
                                FilteredMedikamentenBibliothek.Clear();
                                foreach(var med in tempList)
                                {
                                    MedikamentenBibliothek.Add(med);
                                    FilteredMedikamentenBibliothek.Add(med);
                                }
                            });
                        }
                    }
                    catch { /* Hintergrund-Task – Fehler ignorieren, UI läuft weiter */ }
                }
            });
        }
        catch (Exception) { } // Bibliothek nicht geladen
    }

    private void SaveBibliothek()
    {
        // Writes the whole in-memory library back through MedicationLibraryService, including its
        // order after sorting.
        MedicationLibraryService.SaveLibrary(MedikamentenBibliothek, true, true, true);
    }

    private void FilterBibliothek()
    {
        // Runs synchronously on the UI thread, which lets the debounce continuation call it from
        // any thread.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var search = SearchBibliothekText?.Trim() ?? "";
            bool hasSearch = !string.IsNullOrWhiteSpace(search);
            // Tab index 1 selects mixtures; every other index selects entries that are not
            // mixtures.
            bool wantMixtures = SelectedBibliothekTabIndex == 1;

            // A new collection instance replaces the old one instead of being cleared. An empty
            // search shows all entries of the tab; otherwise a case-insensitive substring hit in
            // any of the five fields is enough.
            FilteredMedikamentenBibliothek = new ObservableCollection<RezeptItem>(
                MedikamentenBibliothek.Where(x => 
                    x.IsMischung == wantMixtures &&
                    (!hasSearch
                        || (x.Praeparat != null && x.Praeparat.Contains(search, StringComparison.OrdinalIgnoreCase))
                        || (x.Dosierung != null && x.Dosierung.Contains(search, StringComparison.OrdinalIgnoreCase))
                        || (x.Zusammensetzung != null && x.Zusammensetzung.Contains(search, StringComparison.OrdinalIgnoreCase))
                        || (x.Darreichungsform != null && x.Darreichungsform.Contains(search, StringComparison.OrdinalIgnoreCase))
                        || (x.PZN != null && x.PZN.Contains(search, StringComparison.OrdinalIgnoreCase))
                    )
                )
            );
        });
    }

    [RelayCommand]
    private void SwitchBibliothekTab(string tabIndexStr)
    {
        // A non-numeric parameter is ignored and the tab stays as it is.
        if (int.TryParse(tabIndexStr, out int tabIndex))
        {
            SelectedBibliothekTabIndex = tabIndex;
        }
    }

    [RelayCommand]
    private void OpenMedicationsDatabase()
    {
        try
        {
            // If the navigation service is missing or navigation throws, nothing happens.
            var navService = App.Services.GetService<INavigationService>();
            navService?.Navigate(typeof(PraxismanagerV2.Views.Pages.MedicationsPage));
        }
        catch { }
    }

    [RelayCommand]
    private void OpenNewBibliothekItem()
    {
        // A null EditingBibliothekItem tells SaveLibraryItem to create a new entry. The default
        // dosage form follows the current tab.
        EditingBibliothekItem = null;
        EditBibPraeparat = "";
        EditBibPzn = "";
        EditBibDosierung = "";
        EditBibMenge = "";
        EditBibDarreichungsform = SelectedBibliothekTabIndex == 1 ? "Tropfen" : "Kapseln";
        EditBibZusammensetzung = "";
        IsBibliothekEditMode = true;
    }

    [RelayCommand]
    private void EditLibraryItem(RezeptItem item)
    {
        if (item == null) return;
        // Holds the library object itself, so SaveLibraryItem changes it in place.
        EditingBibliothekItem = item;
        EditBibPraeparat = item.Praeparat ?? "";
        EditBibPzn = item.PZN ?? "";
        EditBibDosierung = item.Dosierung ?? "";
        EditBibMenge = item.Menge ?? "";
        EditBibDarreichungsform = item.Darreichungsform ?? "";
        EditBibZusammensetzung = item.Zusammensetzung ?? "";
        IsBibliothekEditMode = true;
    }

    [RelayCommand]
    private void CancelEditLibraryItem()
    {
        // The EditBib fields keep their values; the next open overwrites them.
        IsBibliothekEditMode = false;
        EditingBibliothekItem = null;
    }

    [RelayCommand]
    private void SaveLibraryItem()
    {
        // A blank name stops the save and leaves edit mode open.
        if (string.IsNullOrWhiteSpace(EditBibPraeparat)) return;

        // The category and the guessed Einheit apply only to new entries; an edited entry keeps
        // both.
        string cat = SelectedBibliothekTabIndex == 1 ? "Mischung" : "Medikament";

        if (EditingBibliothekItem == null)
        {
            var newItem = new RezeptItem
            {
                Kategorie = cat,
                Praeparat = EditBibPraeparat.Trim(),
                PZN = EditBibPzn?.Trim() ?? "",
                Dosierung = EditBibDosierung?.Trim() ?? "",
                Menge = EditBibMenge?.Trim() ?? "",
                Darreichungsform = EditBibDarreichungsform?.Trim() ?? "",
                Einheit = MedicationLibraryService.GuessDefaultUnit(EditBibDarreichungsform),
                Zusammensetzung = EditBibZusammensetzung?.Trim() ?? "",
            };
            newItem.SyncLegacyAndSchemaFields();
            MedikamentenBibliothek.Add(newItem);
        }
        else
        {
            EditingBibliothekItem.Praeparat = EditBibPraeparat.Trim();
            EditingBibliothekItem.PZN = EditBibPzn?.Trim() ?? "";
            EditingBibliothekItem.Dosierung = EditBibDosierung?.Trim() ?? "";
            EditingBibliothekItem.Menge = EditBibMenge?.Trim() ?? "";
            EditingBibliothekItem.Darreichungsform = EditBibDarreichungsform?.Trim() ?? "";
            EditingBibliothekItem.Zusammensetzung = EditBibZusammensetzung?.Trim() ?? "";
            EditingBibliothekItem.SyncLegacyAndSchemaFields();
        }
        
        // Bibliothek alphabetisch sortieren
        var sortedList = MedikamentenBibliothek.OrderBy(x => x.Praeparat).ToList();
        MedikamentenBibliothek.Clear();
        foreach (var i in sortedList) MedikamentenBibliothek.Add(i);

        // Saves first and then filters again, so the new or changed entry appears under the
        // current tab and search text.
        SaveBibliothek();
        FilterBibliothek();

        // Edit mode is closed only if saving and filtering did not throw.
        IsBibliothekEditMode = false;
        EditingBibliothekItem = null;
    }
}
