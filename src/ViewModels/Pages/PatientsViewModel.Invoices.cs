/*
 * Turns a patient's held draft invoices into collective invoices, opens stored invoices as PDFs,
 * and books or resets payments, all for the shared SelectedPatient. CreateSammelrechnungAsync lets
 * a dialog split the held drafts into batches. For each batch it builds a new invoice with
 * snapshots of the practice data, a date row and a diagnosis row per draft, the copied charge and
 * discount rows, and recomputed totals. It then shows a temporary PDF preview and saves the
 * invoice and deletes its source drafts only once the user confirms. OpenInvoiceAsync rebuilds a
 * PDF from stored items, and ToggleInvoicePaidAsync either clears all recorded payments or books a
 * full or partial one, with a dunning fee added to the amount due.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel
{
    /// <summary>
    /// Runs as a generated relay command; nothing happens unless CanSaveData allows it and at least
    /// one held draft exists for the selected patient.
    /// </summary>
    [RelayCommand]
    private async Task CreateSammelrechnungAsync()
    {
        if (!CanSaveData()) return;
        if (SelectedPatient == null || !HeldInvoices.Any()) return;

        var praxis = GetPraxisSettings();
        
        // The default VAT-exemption text offered in the dialog follows the first held draft's
        // profile, where a null profile id counts as "MAIN". An unknown additional profile id, or
        // missing additional profiles, keeps the hardcoded Heilpraktiker text.
        string defaultProfilId = HeldInvoices.First().ProfilId ?? "MAIN";
        string defaultUstBefreiung = "Heilpraktiker (§ 4 Nr. 14 UStG)";
        if (defaultProfilId != "MAIN" && praxis.ZusatzProfile != null)
        {
            var defaultProfil = praxis.ZusatzProfile.FirstOrDefault(p => p.Id == defaultProfilId);
            if (defaultProfil != null) defaultUstBefreiung = defaultProfil.UmsatzsteuerBefreiung;
        }
        else if (defaultProfilId == "MAIN")
        {
            defaultUstBefreiung = praxis.UmsatzsteuerBefreiung;
        }

        // The dialog receives a copy of the held drafts and returns batches, each carrying its own
        // drafts and exemption text; only an explicit true result continues.
        var dialog = new PraxismanagerV2.Views.Windows.CreateSammelrechnungWindow(SelectedPatient, HeldInvoices.ToList(), defaultUstBefreiung);
        var result = dialog.ShowDialog();

        if (result == true)
        {
            var batches = dialog.ResultBatches;
            if (batches == null || !batches.Any()) return;

            // Each batch becomes a separate invoice with its own number, preview and confirmation,
            // so declining one batch does not stop the ones after it.
            foreach (var batch in batches)
            {
                var selectedDrafts = batch.Invoices;
                if (selectedDrafts.Any())
            {
                // The whole batch uses the first draft's profile. The number prefix stays "RE"
                // unless that profile is found among the additional profiles, in which case its
                // InvoicePrefix is used.
                string prefix = "RE";
                string ustBefreiung = batch.UmsatzsteuerBefreiung;
                string profilId = selectedDrafts.First().ProfilId ?? "MAIN";
                if (profilId != "MAIN" && praxis.ZusatzProfile != null) {
                    var profil = praxis.ZusatzProfile.FirstOrDefault(p => p.Id == profilId);
                    if (profil != null) prefix = profil.InvoicePrefix;
                }
                // The number is fetched before the preview, so the preview PDF already shows it.
                string newInvNum = await _databaseService.GetNextInvoiceNumberAsync(prefix);

                // The treatment date is the latest draft date, and recipient address, name and B2B
                // flag come from the first draft. The payment method is fixed to bank transfer,
                // which decides the closing text below.
                var newInvoice = new InvoiceEntity
                {
                    Id = Guid.NewGuid().ToString("N"),
                    PatientId = SelectedPatient.Id,
                    RechnungsNummer = newInvNum,
                    RechnungsDatum = DateTime.Today,
                    BehandlungsDatum = selectedDrafts.Max(i => i.BehandlungsDatum),
                    Zahlart = "Überweisung",

                    ProfilId = profilId,
                    UmsatzsteuerBefreiung = ustBefreiung,
                    EmpfaengerAnschrift = selectedDrafts.First().EmpfaengerAnschrift,
                    LeistungsempfaengerName = selectedDrafts.First().LeistungsempfaengerName,
                    IsB2b = selectedDrafts.First().IsB2b,
                    Diagnose = "Sammelrechnung",
                    
                    IsZurueckgehalten = false,
                    IsCanceled = false
                };

                // Snapshots
                var zusatzProfil = praxis.ZusatzProfile?.FirstOrDefault(p => p.Id == profilId);
                // Additional-profile values replace main practice data per field, only when the
                // profile has HasAbweichendeDaten and that field is not blank. For example, a
                // profile with its own IBAN but an empty street gives the profile IBAN and the
                // main street.
                bool useZusatz = zusatzProfil != null && zusatzProfil.HasAbweichendeDaten;
                newInvoice.Snapshot_PraxisName = useZusatz && !string.IsNullOrWhiteSpace(zusatzProfil.PraxisName) ? zusatzProfil.PraxisName : praxis.PraxisName;
                newInvoice.Snapshot_PraxisZusatz = useZusatz && !string.IsNullOrWhiteSpace(zusatzProfil.PraxisZusatz) ? zusatzProfil.PraxisZusatz : praxis.PraxisZusatz;
                newInvoice.Snapshot_Strasse = useZusatz && !string.IsNullOrWhiteSpace(zusatzProfil.Strasse) ? zusatzProfil.Strasse : praxis.Strasse;
                newInvoice.Snapshot_PlzOrt = useZusatz && !string.IsNullOrWhiteSpace(zusatzProfil.PlzOrt) ? zusatzProfil.PlzOrt : praxis.PlzOrt;
                newInvoice.Snapshot_Iban = useZusatz && !string.IsNullOrWhiteSpace(zusatzProfil.Iban) ? zusatzProfil.Iban : praxis.Iban;
                newInvoice.Snapshot_Bic = useZusatz && !string.IsNullOrWhiteSpace(zusatzProfil.Bic) ? zusatzProfil.Bic : praxis.Bic;
                newInvoice.Snapshot_PayPalMeName = useZusatz && !string.IsNullOrWhiteSpace(zusatzProfil.PayPalMeName) ? zusatzProfil.PayPalMeName : praxis.PayPalMeName;
                // Inhaber bleibt global.
                newInvoice.Snapshot_Inhaber = praxis.Inhaber;
                // The author role and name are captured only in the IsUltra session with a
                // logged-in user. The role defaults to "Behandler", and the name falls back to
                // Username when DisplayName is blank.
                if (PraxismanagerV2.Core.AppSession.IsUltra && PraxismanagerV2.Core.AppSession.CurrentUser != null)
                {
                    newInvoice.Snapshot_DocumentRole = PraxismanagerV2.Core.AppSession.CurrentUser.DocumentRole ?? "Behandler";
                    newInvoice.Snapshot_DocumentName = !string.IsNullOrWhiteSpace(PraxismanagerV2.Core.AppSession.CurrentUser.DisplayName) ? PraxismanagerV2.Core.AppSession.CurrentUser.DisplayName : PraxismanagerV2.Core.AppSession.CurrentUser.Username;
                    newInvoice.Snapshot_HideDocumentRole = PraxismanagerV2.Core.AppSession.CurrentUser.HideOnDocuments;
                }
                newInvoice.Snapshot_Einleitungstext = praxis.RechnungstextEinleitung;
                // Because Zahlart was set to "Überweisung" above, the PayPal comparison fails
                // here, and the card or transfer text is chosen by IsCardPayment. A blank choice
                // falls back to the generic Rechnungstext.
                string schlusstext = string.Equals(newInvoice.Zahlart, "PayPal", StringComparison.OrdinalIgnoreCase) ? praxis.RechnungstextPayPal :
                                     PraxismanagerV2.Helpers.InvoiceSnapshotHelper.IsCardPayment(newInvoice.Zahlart) ? praxis.RechnungstextEcCard :
                                     praxis.RechnungstextUeberweisung;
                if (string.IsNullOrWhiteSpace(schlusstext)) schlusstext = praxis.Rechnungstext;
                newInvoice.Snapshot_Schlusstext = schlusstext;
                newInvoice.Snapshot_Kundennummer = SelectedPatient.Kundennummer;

                // Anrede berechnen
                bool isSie = praxis.StandardAnsprache == "Sie" || SelectedPatient.AlwaysFormal;
                string titlePrefix = !string.IsNullOrWhiteSpace(SelectedPatient.Titel) ? SelectedPatient.Titel + " " : "";
                if (isSie)
                {
                    if (SelectedPatient.Geschlecht == "Weiblich") 
                        newInvoice.Snapshot_Anrede = $"Sehr geehrte Frau {titlePrefix}{SelectedPatient.Nachname}";
                    else if (SelectedPatient.Geschlecht == "Männlich") 
                        newInvoice.Snapshot_Anrede = $"Sehr geehrter Herr {titlePrefix}{SelectedPatient.Nachname}";
                    else 
                        newInvoice.Snapshot_Anrede = $"Sehr geehrte(r) {titlePrefix}{SelectedPatient.Nachname}";
                }
                else newInvoice.Snapshot_Anrede = $"Hallo {SelectedPatient.Vorname}";

                // ---------------------------------------------------------
                // DATUMSZEILEN + DIAGNOSE-ZEILEN-GENERATOR
                // ---------------------------------------------------------
                string datePrefix = PraxismanagerV2.Views.Windows.CreateSammelrechnungWindow.GetDateHeaderPrefix(ustBefreiung, 0m);
                // Every date row uses the prefix from the window's static helper, called with the
                // batch exemption text and 0m.
                var newItems = new List<InvoiceItemEntity>();
                // Drafts are ordered by calendar date and then creation time, so drafts from the
                // same day keep the order they were created in.
                foreach (var draft in selectedDrafts.OrderBy(i => i.BehandlungsDatum.Date).ThenBy(i => i.CreatedAt))
                {
                    // LOAD NATIVE ITEMS FROM DB
                    var items = await _databaseService.GetInvoiceItemsAsync(draft.Id);

                    // Diagnose des Einzelentwurfs ermitteln (Entwurfs-Feld oder Position alter Speicherung)
                    string draftDiag = (draft.Diagnose ?? "").Trim();
                    // When the draft field is empty or "Sammelrechnung", the diagnosis comes from
                    // the first two-space row with text, with a leading "Diagnose(n):" stripped.
                    // For example, "Diagnose(n): Migräne" becomes "Migräne".
                    if (string.IsNullOrWhiteSpace(draftDiag) || draftDiag.Equals("Sammelrechnung", StringComparison.OrdinalIgnoreCase))
                    {
                        var diagItem = items
                            .FirstOrDefault(x => x.Ziffer == "  " && !string.IsNullOrWhiteSpace(x.LeistungText));
                        if (diagItem != null)
                        {
                            draftDiag = diagItem.LeistungText.StartsWith("Diagnose(n):", StringComparison.OrdinalIgnoreCase)
                                ? diagItem.LeistungText.Substring("Diagnose(n):".Length).Trim()
                                : diagItem.LeistungText.Trim();
                        }
                    }

                    // Wert "Sammelrechnung" nie als Diagnose übernehmen.
                    if (string.IsNullOrWhiteSpace(draftDiag) || draftDiag.Equals("Sammelrechnung", StringComparison.OrdinalIgnoreCase))
                        draftDiag = "";

                    // Datums-Header
                    newItems.Add(new InvoiceItemEntity
                    {
                        InvoiceId = newInvoice.Id,
                        Ziffer = " ", // Datumszeile bleibt " "
                        LeistungText = $"{datePrefix} {draft.BehandlungsDatum:dd.MM.yyyy}",
                        Menge = 0, Einzelpreis = 0, Faktor = 0
                    });

                    // NEUE ZEILE: Direkt darunter die Diagnose, falls eine im alten Entwurf vorhanden war
                    if (!string.IsNullOrWhiteSpace(draftDiag))
                    {
                        // The diagnosis row sits directly under its date row and uses the same
                        // two-space marker, so later summaries of this invoice can find it the
                        // same way.
                        newItems.Add(new InvoiceItemEntity
                        {
                            InvoiceId = newInvoice.Id,
                            Ziffer = "  ", // Diagnose-Marker
                            LeistungText = $"Diagnose(n): {draftDiag}",
                            Menge = 0, Einzelpreis = 0, Faktor = 0
                        });
                    }

                    // Gezielter Filter: NUR die gebuchten Leistungen/Produkte übernehmen (KEINE Datum, Terminzeile, Originalrabatt oder UI-Elemente)
                    var chargeableItems = items.Where(x => x.Ziffer != "TERMIN" && x.Ziffer != " " && x.Ziffer != "  " && x.Ziffer != "RABATT" && x.Ziffer != "ADD_BUTTON").ToList(); 

                    // Only chargeable rows are copied, as new entities tied to the new invoice id;
                    // layout rows, appointment rows, buttons and the draft's RABATT rows are left
                    // out here.
                    foreach (var itm in chargeableItems) 
                    {
                        newItems.Add(new InvoiceItemEntity {
                            InvoiceId = newInvoice.Id,
                            Ziffer = itm.Ziffer,
                            LeistungText = itm.LeistungText,
                            Menge = itm.Menge,
                            Einzelpreis = itm.Einzelpreis,
                            Faktor = itm.Faktor
                        });
                    }
                    
                    // A draft-level discount is recomputed into a single RABATT row, and in that
                    // case the draft's stored RABATT rows are not copied, so the discount is not
                    // applied twice.
                    if (draft.RabattWert > 0)
                    {
                        // Each line is rounded to cents away from zero, and a Faktor of 0 counts
                        // as 1. With rows of 60.00 and 25.50 and a 10 % discount, bruttoSum is
                        // 85.50 and disc is 8.55, giving a row of quantity 1 at -8.55.
                        decimal bruttoSum = chargeableItems.Sum(i => Math.Round(i.Menge * i.Einzelpreis * (i.Faktor == 0 ? 1m : i.Faktor), 2, MidpointRounding.AwayFromZero));
                        decimal disc = Math.Round(draft.IsRabattProzent ? (bruttoSum * (draft.RabattWert / 100m)) : draft.RabattWert, 2, MidpointRounding.AwayFromZero);
                        // A discount that rounds to zero, such as a percentage on an empty draft,
                        // adds no row.
                        if (disc > 0)
                        {
                            newItems.Add(new InvoiceItemEntity {
                                InvoiceId = newInvoice.Id,
                                Ziffer = "RABATT",
                                LeistungText = $"Rabatt (aus Entwurf vom {draft.BehandlungsDatum:dd.MM.yyyy})",
                                Menge = 1, Einzelpreis = -disc, Faktor = 1
                            });
                        }
                    }
                    else
                    {
                        // Native Rabatte kopieren
                        var native = items.Where(x => x.Ziffer == "RABATT");
                        // Without a draft-level discount, any RABATT rows stored with the draft
                        // are copied unchanged.
                        foreach (var r in native) 
                        {
                            newItems.Add(new InvoiceItemEntity {
                                InvoiceId = newInvoice.Id,
                                Ziffer = r.Ziffer,
                                LeistungText = r.LeistungText,
                                Menge = r.Menge,
                                Einzelpreis = r.Einzelpreis,
                                Faktor = r.Faktor
                            });
                        }
                    }
                }

                // Summen neu berechnen
                decimal pct = InvoicesViewModel.ResolveTaxRate(ustBefreiung);

                // The net total includes the negative RABATT rows and skips layout rows. Rows
                // 60.00, 25.50 and -8.55 give 76.95.
                newInvoice.SummeNetto = newItems.Where(i => i.Ziffer != "TERMIN" && i.Ziffer != " " && i.Ziffer != "  " && i.Ziffer != "ADD_BUTTON").Sum(i => Math.Round(i.Menge * i.Einzelpreis * (i.Faktor == 0 ? 1m : i.Faktor), 2, MidpointRounding.AwayFromZero));
                // pct is multiplied directly, so it acts as a fraction; a net of 76.95 at 0.19
                // gives 14.62. A rate of zero or below means no VAT.
                newInvoice.SummeMwSt = pct > 0 ? Math.Round(newInvoice.SummeNetto * pct, 2, MidpointRounding.AwayFromZero) : 0m;
                newInvoice.SummeBrutto = newInvoice.SummeNetto + newInvoice.SummeMwSt;

                // Generiere temporär PDF für die Vorschau
                string tempPdfPath = Path.Combine(Path.GetTempPath(), $"Vorschau_Sammelrechnung_{Guid.NewGuid():N}.pdf");
                // The preview goes to a uniquely named temp file and is generated with the flag
                // set to true, whereas the final PDF uses false.
                await _pdfService.GeneratePdfFromDataAsync(newInvoice, SelectedPatient, newItems, tempPdfPath, true);

                // Öffne PDF im Standard-Viewer
                try {
                    // A failure to open the viewer is ignored, and the confirmation is still
                    // asked.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPdfPath) { UseShellExecute = true });
                } catch { }

                // Frage auf dem GUI Thread
                var res = PraxismanagerV2.Views.Windows.AppDialog.Show($"Die Vorschau der Sammelrechnung ({ustBefreiung}) wurde geöffnet.\n\n" +
                                         "Ist die Rechnung so in Ordnung und möchtest du sie jetzt verbindlich erstellen?\n\n" +
                                         "(Die ausgewählten Entwürfe werden dabei abgeschlossen.)", 
                                         "Sammelrechnung abschließen", 
                                         System.Windows.MessageBoxButton.YesNo, 
                                         System.Windows.MessageBoxImage.Question);

                // Only Yes persists anything; No discards this batch's invoice and leaves its
                // drafts held.
                if (res == System.Windows.MessageBoxResult.Yes)
                {
                    // The new invoice is saved before the source drafts are deleted.
                    await _databaseService.SaveInvoiceAsync(newInvoice, newItems);
                    foreach (var draft in selectedDrafts) {
                        await _databaseService.DeleteInvoiceAsync(draft);
                    }

                    // Companion: Daten aktualisieren
                    PraxismanagerV2.Services.CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, newInvoice.PatientId);

                    // Generiere finale PDF dauerhaft/temporär für den Öffnen-Dialog
                    string finalPdfPath = PraxismanagerV2.Helpers.FileSecurityHelper.GetTempFilePathForInvoice(newInvNum);
                    // The final PDF is written to the path derived from the invoice number, the
                    // same kind of path OpenInvoiceAsync uses.
                    await _pdfService.GeneratePdfFromDataAsync(newInvoice, SelectedPatient, newItems, finalPdfPath, false);

                    string xmlPath = string.Empty;
                    bool hasXml = false;
                    // XRechnung XML is only produced for B2B invoices. Any failure is swallowed
                    // and leaves hasXml false, so the email then carries only the PDF.
                    if (newInvoice.IsB2b)
                    {
                        try
                        {
                            xmlPath = Path.Combine(Path.GetTempPath(), newInvNum + "_XRechnung.xml");
                            await _pdfService.GenerateXRechnungXmlAsync(newInvoice, SelectedPatient, newItems, xmlPath);
                            hasXml = File.Exists(xmlPath);
                        } catch { }
                    }

                    _snackbarService.Show("Erfolgreich", $"Sammelrechnung {newInvNum} erfolgreich generiert!", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(5));

                    // The final PDF opens automatically only when the practice setting asks for
                    // it.
                    if (praxis.OpenPdfAfterSaveInvoice)
                    {
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(finalPdfPath) { UseShellExecute = true }); } catch { }
                    }

                    // Sending is offered only when the patient has an email address. A failed
                    // consent check turns a Yes into No, so no email window opens.
                    if (!string.IsNullOrWhiteSpace(SelectedPatient.Email))
                    {
                        var sendAnswer = PraxismanagerV2.Views.Windows.AppDialog.Show(
                            $"Möchtest du die Sammelrechnung {newInvNum} jetzt direkt per E-Mail an {SelectedPatient.Email} senden?\n\n" +
                            "(Das E-Mail-Fenster öffnet sich mit deiner E-Mail-Vorlage, wo du den Text vor dem Versand noch anpassen kannst)",
                            "Sammelrechnung versenden",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Question);

                        if (sendAnswer == System.Windows.MessageBoxResult.Yes)
                        {
                            // DSGVO-Einwilligung sicherstellen (E-Mail ist personenbezogenes Datum)
                            if (!await CheckEmailConsentAsync()) sendAnswer = System.Windows.MessageBoxResult.No;
                        }

                        if (sendAnswer == System.Windows.MessageBoxResult.Yes)
                        {
                            var attachmentsList = new List<string> { finalPdfPath };
                            if (hasXml) attachmentsList.Add(xmlPath);

                            // The template is told whether XML is attached, so the text can match
                            // the attachments.
                            var (subject, body) = PraxismanagerV2.Helpers.InvoiceEmailTemplateHelper.BuildInvoiceEmail(praxis, SelectedPatient, newInvoice, hasXml);

                            var prepWindow = App.Services.GetRequiredService<PraxismanagerV2.Views.Windows.EmailPreviewWindow>();
                            prepWindow.LoadDraft(
                                patientId: SelectedPatient.Id,
                                recipient: SelectedPatient.Email,
                                subject: subject,
                                bodyText: body,
                                attachments: attachmentsList);
                            // The preview window is modal, and the data reload below runs only
                            // after it closes.
                            prepWindow.ShowDialog();
                        }
                    }

                    // Liste unten direkt aktualisieren (damit die abgeschlossene Rechnung gleich da ist).
                    await LoadDataAsync();
                }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the PDF from the stored invoice and its items each time it is opened. It needs
    /// SelectedPatient because the patient data goes into the PDF.
    /// </summary>
    [RelayCommand]
    private async Task OpenInvoiceAsync(InvoiceEntity invoice)
    {
        if (SelectedPatient == null || invoice == null) return;
        string tempPath = PraxismanagerV2.Helpers.FileSecurityHelper.GetTempFilePathForInvoice(invoice.RechnungsNummer);
        var items = await _databaseService.GetInvoiceItemsAsync(invoice.Id);
        await _pdfService.GeneratePdfFromDataAsync(invoice, SelectedPatient, items, tempPath, false);
        // Errors from the shell opening the file are ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true }); } catch {}
    }

    /// <summary>
    /// Toggles between open and paid. A fully covered invoice is reset to open; otherwise a payment
    /// is booked through a dialog.
    /// </summary>
    [RelayCommand]
    private async Task ToggleInvoicePaidAsync(PatientInvoiceDisplayModel model)
    {
        if (!CanSaveData()) return;
        if (model?.Invoice == null) return;
        var inv = model.Invoice;
        
        var praxis = GetPraxisSettings();
        // The dunning fee is added only if the invoice is not canceled, not a "Storno", not
        // waived, and its ReminderLevel has reached MahngebuehrAbStufe. For example, a gross of
        // 80.00 with a 5.00 fee at that step makes 85.00 due.
        decimal mg = (!inv.IsCanceled && inv.ReminderLevel >= praxis.MahngebuehrAbStufe && inv.Zahlart != "Storno" && !inv.IsMahngebuehrErlassen) ? praxis.Mahngebuehr : 0m;
        decimal totalOutstanding = inv.SummeBrutto + mg;

        // Payments covering or exceeding the amount due count as paid. The reset then clears the
        // amount, the partial-payment record and the payment date together.
        if (totalOutstanding <= inv.BetragBezahlt)
        {
            // BEREITS ALS BEZAHLT MARKIERT -> Wir resetten alle IST-Eingänge auf 0 (zurück zu OFFEN)
            inv.BetragBezahlt = 0;
            inv.Teilzahlungen = string.Empty;
            inv.ZahlungsDatum = null;

            // Items are reloaded because SaveInvoiceAsync stores the invoice together with its
            // items.
            var items = await _databaseService.GetInvoiceItemsAsync(inv.Id);
            await _databaseService.SaveInvoiceAsync(inv, items);
            PraxismanagerV2.Services.CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, inv.PatientId);

            _snackbarService.Show("Status geändert", $"Die Rechnung {inv.RechnungsNummer} ist wieder OFFEN.", Wpf.Ui.Controls.ControlAppearance.Info, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ArrowCounterclockwise24), TimeSpan.FromSeconds(3));
            LoadPatientDataAsync(inv.PatientId);
        }
        else
        {
            // NOCH NICHT BEZAHLT -> Dialog zeigen, um Geldeingang und Datum zu verbuchen (Teilzahlung möglich)
            decimal remaining = Math.Max(0, totalOutstanding - inv.BetragBezahlt);
            // The dialog is preset with the remaining amount, clamped at zero; with 85.00 due and
            // 30.00 paid, it shows 55.00.
            var win = new PraxismanagerV2.Views.Windows.PaymentDialogWindow(remaining);
            bool? res = win.ShowDialog();
            // Cancelling or entering zero leaves the invoice unchanged.
            if (res == true && win.ResultAmount > 0)
            {
                decimal eingang = win.ResultAmount;
                DateTime zahlDatum = win.ResultDate;

                inv.BetragBezahlt += eingang;

                // A payment that reaches the amount due sets only the payment date, while a
                // smaller one is recorded as a partial payment and leaves the date null. With
                // 30.00 paid of 85.00, entering 55.00 completes the invoice; entering 20.00 leaves
                // 50.00 as a partial state.
                if (inv.BetragBezahlt >= totalOutstanding)
                {
                    // Endzahlung / Vollbegleichung
                    inv.ZahlungsDatum = zahlDatum;
                }
                else
                {
                    // Als Unterzahlung (Teilzahlung) vermerken
                    inv.AddPartialPayment(zahlDatum, eingang);
                    // Kein Zahlungsdatum bei Teilzahlung (bleibt OFFEN)
                }

                var items = await _databaseService.GetInvoiceItemsAsync(inv.Id);
                await _databaseService.SaveInvoiceAsync(inv, items);
                PraxismanagerV2.Services.CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, inv.PatientId);

                // The message depends on whether a payment date was set just now, that is, full
                // payment versus partial payment.
                _snackbarService.Show("Verbucht", inv.ZahlungsDatum != null ? $"Rechnung {inv.RechnungsNummer} wurde als bezahlt markiert." : $"Teilzahlung ({eingang:N2} € am {zahlDatum:dd.MM.yyyy}) für {inv.RechnungsNummer} verbucht.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Money24), TimeSpan.FromSeconds(3));
                LoadPatientDataAsync(inv.PatientId);
            }
        }
    }
}
