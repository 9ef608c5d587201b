/*
 * Builds combined invoices from held draft invoices and fills the expense entry form from receipt
 * files. CreateSammelrechnungAsync lets the user split a group of drafts into batches in a dialog.
 * For each batch it builds a new invoice with header snapshots, date and diagnosis separator rows,
 * copied item rows and discount rows, then shows a PDF preview. Only after confirmation does it
 * save the invoice, delete the drafts and optionally offer XRechnung XML and e-mail. The XML
 * import, the drop handler and the attachment dialog all write the NewExpense* properties and the
 * shared _tempAttachmentFullPath field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.IO;
using System.Windows;
using System.Xml.Linq;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AccountingViewModel : ObservableObject
{
    [RelayCommand]
    private async Task CreateSammelrechnungAsync(HeldInvoiceGroup group)
    {
        // A null group or a group without invoices returns before any dialog opens.
        if (group == null || !group.Invoices.Any()) return;

        var praxis = GetPraxisSettings();
        // This fallback text stays in effect when the profile is not MAIN and no additional
        // profile matches, including when ZusatzProfile is null.
        string defaultUstBefreiung = "Heilpraktiker (§ 4 Nr. 14 UStG)";

        if (group.ProfilId != "MAIN" && praxis.ZusatzProfile != null)
        {
            var zusatz = praxis.ZusatzProfile.FirstOrDefault(p => p.Id == group.ProfilId);
            if (zusatz != null) defaultUstBefreiung = zusatz.UmsatzsteuerBefreiung;
        }
        else if (group.ProfilId == "MAIN")
        {
            defaultUstBefreiung = praxis.UmsatzsteuerBefreiung;
        }

        var createWin = new Views.Windows.CreateSammelrechnungWindow(group.Patient, group.Invoices, defaultUstBefreiung);
        // Cancelling, or getting a null or empty batch list, ends the command without creating
        // anything.
        if (createWin.ShowDialog() != true || createWin.ResultBatches == null || !createWin.ResultBatches.Any()) return;

        var batches = createWin.ResultBatches;
        // Each batch gets its own number, preview and confirmation. Answering No for one batch
        // saves nothing for it, and the loop moves on to the next batch.
        foreach (var batch in batches)
        {
        var selectedDrafts = batch.Invoices;
        if (!selectedDrafts.Any()) continue;

        // The prefix stays "RE" unless an additional profile with the group's ProfilId exists.
        string prefix = "RE";
        if (group.ProfilId != "MAIN" && praxis.ZusatzProfile != null)
        {
            var zusatz = praxis.ZusatzProfile.FirstOrDefault(p => p.Id == group.ProfilId);
            if (zusatz != null) prefix = zusatz.InvoicePrefix;
        }

        // The number is requested for every batch before the preview is shown, not after
        // confirmation.
        string newInvNum = await _databaseService.GetNextInvoiceNumberAsync(prefix);
        string ustBefreiung = batch.UmsatzsteuerBefreiung;

        // Recipient and B2B fields come from the first draft only. The treatment date is the
        // latest date among the batch's drafts.
        var newInvoice = new InvoiceEntity
        {
            Id = Guid.NewGuid().ToString("N"),
            PatientId = group.Patient.Id,
            RechnungsNummer = newInvNum,
            RechnungsDatum = DateTime.Today,
            BehandlungsDatum = selectedDrafts.Max(i => i.BehandlungsDatum),
            Zahlart = "Überweisung",
            ProfilId = group.ProfilId,
            UmsatzsteuerBefreiung = ustBefreiung,
            EmpfaengerAnschrift = selectedDrafts.First().EmpfaengerAnschrift,
            LeistungsempfaengerName = selectedDrafts.First().LeistungsempfaengerName,
            IsB2b = selectedDrafts.First().IsB2b,
            Diagnose = "Sammelrechnung",
            IsZurueckgehalten = false,
            IsCanceled = false
        };

        // Each practice field comes from the matching additional profile only when it has
        // HasAbweichendeDaten and a non-blank value. Otherwise the main practice value is used,
        // and Inhaber always comes from the main practice.
        var zusatzSnap = praxis.ZusatzProfile?.FirstOrDefault(p => p.Id == group.ProfilId);
        newInvoice.Snapshot_PraxisName = zusatzSnap != null && zusatzSnap.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(zusatzSnap.PraxisName) ? zusatzSnap.PraxisName : praxis.PraxisName;
        newInvoice.Snapshot_PraxisZusatz = zusatzSnap != null && zusatzSnap.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(zusatzSnap.PraxisZusatz) ? zusatzSnap.PraxisZusatz : praxis.PraxisZusatz;
        newInvoice.Snapshot_Strasse = zusatzSnap != null && zusatzSnap.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(zusatzSnap.Strasse) ? zusatzSnap.Strasse : praxis.Strasse;
        newInvoice.Snapshot_PlzOrt = zusatzSnap != null && zusatzSnap.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(zusatzSnap.PlzOrt) ? zusatzSnap.PlzOrt : praxis.PlzOrt;
        newInvoice.Snapshot_Iban = zusatzSnap != null && zusatzSnap.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(zusatzSnap.Iban) ? zusatzSnap.Iban : praxis.Iban;
        newInvoice.Snapshot_Bic = zusatzSnap != null && zusatzSnap.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(zusatzSnap.Bic) ? zusatzSnap.Bic : praxis.Bic;
        newInvoice.Snapshot_PayPalMeName = zusatzSnap != null && zusatzSnap.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(zusatzSnap.PayPalMeName) ? zusatzSnap.PayPalMeName : praxis.PayPalMeName;
        newInvoice.Snapshot_Inhaber = praxis.Inhaber;

        // Ultra-Identität auf dem Dokument: Die Sammelrechnung wird HEUTE von einem Nutzer
        // erstellt — daher dessen Identität (nicht die Identitäten der behandelnden Nutzer).
        // Solo/Pro: bleibt null
        if (PraxismanagerV2.Core.AppSession.IsUltra && PraxismanagerV2.Core.AppSession.CurrentUser != null)
        {
            // The role falls back to "Behandler" when null, and the name falls back to Username
            // when DisplayName is blank.
            newInvoice.Snapshot_DocumentRole = PraxismanagerV2.Core.AppSession.CurrentUser.DocumentRole ?? "Behandler";
            newInvoice.Snapshot_DocumentName = !string.IsNullOrWhiteSpace(PraxismanagerV2.Core.AppSession.CurrentUser.DisplayName)
                ? PraxismanagerV2.Core.AppSession.CurrentUser.DisplayName : PraxismanagerV2.Core.AppSession.CurrentUser.Username;
            newInvoice.Snapshot_HideDocumentRole = PraxismanagerV2.Core.AppSession.CurrentUser.HideOnDocuments;
        }
        newInvoice.Snapshot_Einleitungstext = praxis.RechnungstextEinleitung;
        newInvoice.Snapshot_Schlusstext = praxis.RechnungstextUeberweisung;
        // The closing text prefers the transfer text and falls back to the general invoice text
        // when that is blank.
        if (string.IsNullOrWhiteSpace(newInvoice.Snapshot_Schlusstext)) newInvoice.Snapshot_Schlusstext = praxis.Rechnungstext;
        newInvoice.Snapshot_Kundennummer = group.Patient.Kundennummer;

        // The prefix is computed once per batch from the batch's exemption text, with 0m as the
        // amount argument.
        string datePrefix = Views.Windows.CreateSammelrechnungWindow.GetDateHeaderPrefix(ustBefreiung, 0m);

        var newItems = new List<InvoiceItemEntity>();
        // Drafts are ordered by treatment date. Each contributes a zero-valued date row (Ziffer "
        // "), an optional diagnosis row (Ziffer "  "), its copied items and an optional discount
        // row.
        foreach (var draft in selectedDrafts.OrderBy(i => i.BehandlungsDatum))
        {
            newItems.Add(new InvoiceItemEntity { InvoiceId = newInvoice.Id, Ziffer = " ", LeistungText = $"{datePrefix} {draft.BehandlungsDatum:dd.MM.yyyy}", Menge = 0, Einzelpreis = 0, Faktor = 0 });
            
            if (!string.IsNullOrWhiteSpace(draft.Diagnose))
            {
                newItems.Add(new InvoiceItemEntity { InvoiceId = newInvoice.Id, Ziffer = "  ", LeistungText = "Diagnose(n): " + draft.Diagnose, Menge = 0, Einzelpreis = 0, Faktor = 0 });
            }

            // Items are loaded per draft, and only the six listed fields are copied onto rows that
            // point to the new invoice id.
            var originalPdfItems = await _databaseService.GetInvoiceItemsAsync(draft.Id);
            foreach (var it in originalPdfItems)
            {
                newItems.Add(new InvoiceItemEntity { 
                    InvoiceId = newInvoice.Id, 
                    Ziffer = it.Ziffer, 
                    LeistungText = it.LeistungText, 
                    Menge = it.Menge, 
                    Einzelpreis = it.Einzelpreis, 
                    Faktor = it.Faktor 
                });
            }

            // The draft's discount is recomputed from its own items, because the sum excludes
            // marker rows and treats factor 0 as 1. Example: 2 × 30.00 at factor 0 gives 60.00. A
            // 10 % discount gives 6.00, added as a RABATT row with Menge 1 and Einzelpreis -6.00.
            // A fixed discount is only rounded.
            if (draft.RabattWert > 0)
            {
                decimal itemsTotal = originalPdfItems
                    .Where(i => i.Ziffer != "TERMIN" && i.Ziffer != " " && i.Ziffer != "  " && i.Ziffer != "ADD_BUTTON")
                    .Sum(i => Math.Round(i.Menge * i.Einzelpreis * (i.Faktor == 0 ? 1m : i.Faktor), 2, MidpointRounding.AwayFromZero));
                decimal discountAmount = Math.Round(draft.IsRabattProzent ? (itemsTotal * (draft.RabattWert / 100m)) : draft.RabattWert, 2, MidpointRounding.AwayFromZero);
                if (discountAmount > 0)
                {
                    newItems.Add(new InvoiceItemEntity { InvoiceId = newInvoice.Id, Ziffer = "RABATT", LeistungText = $"Rabatt (aus Entwurf vom {draft.BehandlungsDatum:dd.MM.yyyy})", Menge = 1, Einzelpreis = -discountAmount, Faktor = 1 });
                }
            }
        }
        
        // Net sums every non-marker row, each rounded to cents first, so negative RABATT rows
        // reduce it. Example: net 54.00 at rate 0.19 gives 10.26 tax and 64.26 gross; a rate of 0
        // or less gives zero tax.
        decimal taxRate = InvoicesViewModel.ResolveTaxRate(ustBefreiung);
        newInvoice.SummeNetto = newItems.Where(i => i.Ziffer != "TERMIN" && i.Ziffer != " " && i.Ziffer != "  " && i.Ziffer != "ADD_BUTTON")
            .Sum(i => Math.Round(i.Menge * i.Einzelpreis * (i.Faktor == 0 ? 1m : i.Faktor), 2, MidpointRounding.AwayFromZero));
        newInvoice.SummeMwSt = taxRate > 0 ? Math.Round(newInvoice.SummeNetto * taxRate, 2, MidpointRounding.AwayFromZero) : 0m;
        newInvoice.SummeBrutto = newInvoice.SummeNetto + newInvoice.SummeMwSt;

        // The preview PDF is written to a temp path before confirmation.
        string tempPdf = PraxismanagerV2.Helpers.FileSecurityHelper.GetTempFilePathForInvoice(newInvNum);
        await _pdfService.GeneratePdfFromDataAsync(newInvoice, group.Patient, newItems, tempPdf, false, false);

        // Any failure to open the viewer is swallowed, so the confirmation dialog still appears.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPdf) { UseShellExecute = true }); } catch { }

        var result = Views.Windows.AppDialog.Show(
            $"Die Vorschau der Sammelrechnung ({ustBefreiung}) wurde geöffnet.\n\nIst die Rechnung so in Ordnung und möchtest du sie jetzt verbindlich erstellen?\n\n(Die ausgewählten Entwürfe werden dabei abgeschlossen.)",
            "Sammelrechnung abschließen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Only Yes persists anything. With No, the invoice is not saved and the drafts are kept.
        if (result == MessageBoxResult.Yes)
        {
            // Saving comes before deleting, so if the save throws, the drafts stay in place.
            await _databaseService.SaveInvoiceAsync(newInvoice, newItems);

            foreach (var draft in selectedDrafts)
            {
                await _databaseService.DeleteInvoiceAsync(draft);
            }

            // Companion-Refresh: Sammelrechnung (Typ+Statuswechsel) fließt ins Companion
            PraxismanagerV2.Services.CompanionRemoteService.RefreshCompanionIfActiveByPatientIdAsync(_databaseService, newInvoice.PatientId);

            string xmlPath = string.Empty;
            bool hasXml = false;
            // XML is produced only for B2B invoices. Any exception is swallowed, hasXml stays
            // false, and only the PDF is attached later.
            if (newInvoice.IsB2b)
            {
                try {
                    xmlPath = Path.Combine(Path.GetTempPath(), $"{newInvNum}_XRechnung.xml");
                    await _pdfService.GenerateXRechnungXmlAsync(newInvoice, group.Patient, newItems, xmlPath);
                    hasXml = File.Exists(xmlPath);
                } catch { }
            }

            _snackbarService.Show("Erfolgreich", $"Sammelrechnung {newInvNum} erfolgreich generiert!", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24), TimeSpan.FromSeconds(5));

            // E-mail is offered only when the patient has a non-blank address.
            if (!string.IsNullOrWhiteSpace(group.Patient?.Email))
            {
                var sendResult = Views.Windows.AppDialog.Show(
                    $"Möchtest du die Sammelrechnung {newInvNum} jetzt direkt per E-Mail an {group.Patient!.Email} senden?\n\n(Das E-Mail-Fenster öffnet sich mit deiner E-Mail-Vorlage, wo du den Text vor dem Versand noch anpassen kannst)",
                    "Sammelrechnung versenden",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (sendResult == MessageBoxResult.Yes)
                {
                    // The attachments are the temp preview PDF plus the XML file when it exists.
                    var attachments = new List<string> { tempPdf };
                    if (hasXml) attachments.Add(xmlPath);

                    var (subject, body) = PraxismanagerV2.Helpers.InvoiceEmailTemplateHelper.BuildInvoiceEmail(
                        praxis, group.Patient!, newInvoice, hasXml, true);

                    // The e-mail window is resolved from the application's service provider each
                    // time.
                    var emailWin = App.Services.GetRequiredService<PraxismanagerV2.Views.Windows.EmailPreviewWindow>();
                    emailWin.LoadDraft(group.Patient!.Id, group.Patient!.Email, subject, body, attachments);
                    emailWin.ShowDialog();
                }
            }

            // Data is reloaded after every confirmed batch, inside the loop.
            await LoadDataAsync();
        }
        } // Ende foreach (batch)
    }

    [RelayCommand]
    private void ImportZugferd()
    {
        // The first filter shows only .xml files, and the second allows any file to be picked.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "E-Rechnung (XML) auswählen",
            Filter = "E-Rechnung (*.xml)|*.xml|Alle Dateien (*.*)|*.*"
        };

        if (dlg.ShowDialog() == true)
        {
            ParseAndApplyZugferdXml(dlg.FileName);
        }
    }

    /// <summary>
    /// Liest eine E-Rechnung (ZUGFeRD/XRechnung, durchsuchungstolerant) und übernimmt Datum,
    /// Rechnungssteller, Betrag — dieselbe Logik für die Datei- und die Drag&amp;Drop-Variante.
    /// </summary>
    public void ParseAndApplyZugferdXml(string filePath)
    {
        try
        {
            // The whole file is read and parsed. Any read or parse error is caught below and shows
            // an error snackbar, and fields assigned before the failure stay assigned.
            var xmlContent = File.ReadAllText(filePath);
            var doc = XDocument.Parse(xmlContent);

            // Matching on LocalName ignores namespaces, so the CII element ExchangedDocument and
            // the UBL root Invoice both work. The first descendant named ID in document order is
            // taken.
            var idElem = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "ExchangedDocument" || e.Name.LocalName == "Invoice")
                                    ?.Descendants().FirstOrDefault(e => e.Name.LocalName == "ID");
            if (idElem != null && !string.IsNullOrWhiteSpace(idElem.Value))
            {
                // When no non-blank ID is found, the previous receipt number is left unchanged.
                NewExpenseReceipt = idElem.Value;
            }

            var dateElem = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "IssueDateTime" || e.Name.LocalName == "IssueDate");
            if (dateElem != null)
            {
                var dateStr = dateElem.Value.Trim();
                // The compact eight-digit CII form is tried first. Other forms, such as ISO dates
                // in UBL, go through culture-dependent TryParse. If both fail, the date is left
                // unchanged.
                if (DateTime.TryParseExact(dateStr, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate))
                {
                    NewExpenseDate = parsedDate;
                }
                else if (DateTime.TryParse(dateStr, out var altDate))
                {
                    NewExpenseDate = altDate;
                }
            }

            // The first descendant named Name inside the first seller party element becomes the
            // description.
            var sellerElem = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "SellerTradeParty" || e.Name.LocalName == "AccountingSupplierParty")
                                      ?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Name");
            if (sellerElem != null && !string.IsNullOrWhiteSpace(sellerElem.Value))
            {
                NewExpenseDescription = sellerElem.Value;
            }

            // The first element in document order with any of the three names wins. Invariant
            // parsing reads "119.00" as 119, which is then formatted with N2 in the current
            // culture.
            var amountElem = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "GrandTotalAmount" || e.Name.LocalName == "TaxInclusiveAmount" || e.Name.LocalName == "PayableAmount");
            if (amountElem != null && !string.IsNullOrWhiteSpace(amountElem.Value))
            {
                if (decimal.TryParse(amountElem.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var amountVal))
                {
                    NewExpenseAmount = amountVal.ToString("N2");
                }
            }

            // The XML file itself becomes the attachment, whichever fields were found.
            _tempAttachmentFullPath = filePath;
            NewExpenseAttachmentName = System.IO.Path.GetFileName(_tempAttachmentFullPath);

            _snackbarService.Show("E-Rechnung eingelesen", "Daten erfolgreich übernommen. Bitte vor dem Verbuchen kurz kontrollieren.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.DocumentTable24), TimeSpan.FromSeconds(5));
        }
        catch (Exception)
        {
            _snackbarService.Show("Fehler", "Die Datei konnte nicht als E-Rechnung erkannt oder gelesen werden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
        }
    }

    /// <summary>Drag &amp; Drop aufs Rechnungsbelege-Feld: PDF/Bild/XML genau wie über den Datei-Dialog.</summary>
    public void HandleDroppedReceiptFile(string filePath)
    {
        // A blank or nonexistent path returns silently, without a snackbar.
        if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath)) return;

        // The extension is lowercased, so ".PDF" and ".pdf" are handled the same.
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();

        if (ext == ".xml")
        {
            ParseAndApplyZugferdXml(filePath);
            return;
        }

        if (ext == ".pdf" || ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".webp")
        {
            _tempAttachmentFullPath = filePath;
            NewExpenseAttachmentName = System.IO.Path.GetFileName(filePath);
            // The description is filled from the file name only when empty. Example:
            // "Buero_Material-Rechnung.pdf" becomes "Buero Material Rechnung".
            if (string.IsNullOrWhiteSpace(NewExpenseDescription))
                NewExpenseDescription = System.IO.Path.GetFileNameWithoutExtension(filePath).Replace("_", " ").Replace("-", " ");
            _snackbarService.Show("Beleg angehängt", $"'{NewExpenseAttachmentName}' per Drag & Drop übernommen.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Document24), TimeSpan.FromSeconds(4));
            return;
        }

        // Other extensions leave the current attachment and fields untouched.
        _snackbarService.Show("Dateiformat", "Bitte PDF-, Bild- (.jpg/.png) oder E-Rechnungs-Dateien (.xml) hineinziehen.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
    }

    private decimal GetSelectedBusinessShareFactor()
    {
        // The factor is chosen from the leading digits of the selection text. "80 …" gives 0.80,
        // while blank or unmatched text such as "100 %" gives 1.0.
        if (string.IsNullOrWhiteSpace(SelectedBusinessShare)) return 1.0m;
        if (SelectedBusinessShare.StartsWith("80", StringComparison.OrdinalIgnoreCase)) return 0.80m;
        if (SelectedBusinessShare.StartsWith("70", StringComparison.OrdinalIgnoreCase)) return 0.70m;
        if (SelectedBusinessShare.StartsWith("50", StringComparison.OrdinalIgnoreCase)) return 0.50m;
        if (SelectedBusinessShare.StartsWith("30", StringComparison.OrdinalIgnoreCase)) return 0.30m;
        return 1.0m;
    }

    [RelayCommand]
    private void SelectAttachment()
    {
        // Choosing a file here only records its path and name. Unlike a drop, an .xml file is not
        // parsed and no description is filled in.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Beleg auswählen",
            Filter = "Bilder & PDFs|*.pdf;*.jpg;*.jpeg;*.png|XML Dateien|*.xml|Alle Dateien|*.*"
        };

        if (dlg.ShowDialog() == true)
        {
            _tempAttachmentFullPath = dlg.FileName;
            NewExpenseAttachmentName = System.IO.Path.GetFileName(_tempAttachmentFullPath);
        }
    }
}
