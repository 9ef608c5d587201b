/*
 * Implements the invoices page commands: paying and saving, editing or deleting held-back drafts,
 * previewing archived invoices and reverting them, opening a patient's newest open invoice or
 * collective invoice, managing past diagnoses, saving insurer drafts, and building a collective
 * invoice from a source invoice. After a draft is edited or deleted, all invoices are reloaded
 * from _repo and OpenInvoices is rebuilt in place with one shared filter, newest CreatedAt first.
 * OpenArchiveInvoicePreviewAsync clears _archivePreviewRevert and backs up the
 * AusdruckAufBriefpapier value through reflection. ApplyArchiveInvoiceItems later writes the map's
 * saved values back onto their line items and restores that backup. Static helpers at the end look
 * up price profiles and detect justification wording.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PraxismanagerV2.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Wpf;
using Npgsql;
using PraxismanagerV2.Core.Models;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class InvoicesViewModel : ObservableObject
{
    [RelayCommand]
    private async Task ConfirmPaymentAndSaveAsync(PaymentMethodItem? item)
    {
        // Choosing the placeholder entry does nothing, so the payment popup stays open and nothing
        // is saved.
        if (item == null || item == PlaceholderItem)
            return;

        // The preferred payment type is stored, the item is marked selected and the popup is
        // hidden before the save begins, so the save runs with the selection already made.
        SavePreferredZahlart(item.Name);
        item.IsSelected = true;
        ShowPaymentPopup = false;
        await SaveInvoiceAsync();
    }

    [RelayCommand]
    private async Task EditDraftAsync(InvoiceEntity? invoice)
    {
        if (invoice == null) return;

        // The dialog view model gets the same repository, so its edits are persisted through the
        // same store that is reloaded below.
        var vm = new PraxismanagerV2.ViewModels.Dialogs.InvoiceDraftEditViewModel(_repo, invoice);
        var window = new PraxismanagerV2.Views.Dialogs.InvoiceDraftEditDialog(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        // ShowDialog returns a nullable bool, and only an explicit true causes a reload; a
        // cancelled or closed dialog leaves OpenInvoices as it was.
        if (window.ShowDialog() == true)
        {
            // Offene Rechnungen neu laden
            var all = await _repo.GetAllAsync();
            // A null result ends the command without clearing, so the list keeps its previous
            // contents instead of going empty.
            if (all == null)
            {
                return;
            }
            // Keeps only regular open invoices by dropping held-back drafts, cancelled ones,
            // reversal and credit entries (by Zahlart, number prefix ST- or GS-, or a reason
            // starting with Storno) and any invoice carrying a StornoReferenceId. For example,
            // number "ST-0012" is dropped and "0012" is kept.
            var openInvoices = all.FindAll(i =>
                !i.IsZurueckgehalten && !i.IsCanceled &&
                !string.Equals(i.Zahlart, "Storno", System.StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(i.Zahlart, "Gutschrift", System.StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(i.StornoReferenceId) &&
                (i.RechnungsNummer == null || !i.RechnungsNummer.StartsWith("ST-", System.StringComparison.OrdinalIgnoreCase)) &&
                (i.RechnungsNummer == null || !i.RechnungsNummer.StartsWith("GS-", System.StringComparison.OrdinalIgnoreCase)) &&
                (i.CancellationReason == null || !i.CancellationReason.StartsWith("Storno", System.StringComparison.OrdinalIgnoreCase)));
            // The existing collection is cleared and refilled rather than replaced, so views bound
            // to OpenInvoices see the change.
            OpenInvoices.Clear();
            foreach (var inv in openInvoices.OrderByDescending(x => x.CreatedAt))
                OpenInvoices.Add(inv);
        }
    }

    [RelayCommand]
    private async Task DeleteDraftAsync(InvoiceEntity? invoice)
    {
        // Only held-back invoices can be deleted here; a regular invoice passed in is ignored.
        if (invoice == null || !invoice.IsZurueckgehalten) return;
        await _repo.DeleteAsync(invoice.Id);

        // After the delete, the same reload and filter as in EditDraftAsync rebuilds the open
        // list.
        var all = await _repo.GetAllAsync();
        if (all == null)
        {
            return;
        }
        var openInvoices = all.FindAll(i =>
            !i.IsZurueckgehalten && !i.IsCanceled &&
            !string.Equals(i.Zahlart, "Storno", System.StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(i.Zahlart, "Gutschrift", System.StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(i.StornoReferenceId) &&
            (i.RechnungsNummer == null || !i.RechnungsNummer.StartsWith("ST-", System.StringComparison.OrdinalIgnoreCase)) &&
            (i.RechnungsNummer == null || !i.RechnungsNummer.StartsWith("GS-", System.StringComparison.OrdinalIgnoreCase)) &&
            (i.CancellationReason == null || !i.CancellationReason.StartsWith("Storno", System.StringComparison.OrdinalIgnoreCase)));
        OpenInvoices.Clear();
        foreach (var inv in openInvoices.OrderByDescending(x => x.CreatedAt))
            OpenInvoices.Add(inv);
    }

    [RelayCommand]
    private async Task OpenArchiveInvoicePreviewAsync(InvoiceEntity? archiveInvoice)
    {
        if (archiveInvoice == null)
            return;
        // Clearing first means that no line edits from an earlier preview are written back by
        // ApplyArchiveInvoiceItems.
        _archivePreviewRevert.Clear();
        var all = await _repo.GetAllAsync();
        if (all == null)
        {
            return;
        }
        // Collects the ids that reversal entries point to, so that invoices which have been
        // reversed are also excluded from the list below.
        var stornoRefIds = new HashSet<string>(
            all.Where(i => i != null && !string.IsNullOrWhiteSpace(i.StornoReferenceId))
               .Select(i => i.StornoReferenceId!));

        // Gleiche Sortierung wie in der Liste: Rechnungsdatum absteigend (neueste Rechnung zuerst)
        var filtered = all
            .Where(i =>
                i is not null
                && !i.IsZurueckgehalten
                && !i.IsCanceled
                && !stornoRefIds.Contains(i.Id)
                && string.IsNullOrWhiteSpace(i.StornoReferenceId)
                && !string.Equals(i.Zahlart, "Storno", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(i.Zahlart, "Gutschrift", StringComparison.OrdinalIgnoreCase)
                && (i.RechnungsNummer is null || !i.RechnungsNummer.StartsWith("ST-", StringComparison.OrdinalIgnoreCase))
                && (i.RechnungsNummer is null || !i.RechnungsNummer.StartsWith("GS-", StringComparison.OrdinalIgnoreCase))
                && (i.CancellationReason is null || !i.CancellationReason.StartsWith("Storno", StringComparison.OrdinalIgnoreCase))
                && i.SummeBrutto > 0
                && (SelectedInvoice is null || i.Id != SelectedInvoice.Id))
            .OrderByDescending(x => x.RechnungsDatum)
            .ThenByDescending(x => x.CreatedAt)
            .ToList();

        // The invoice is found only if it passes the filter, so a zero or negative total, a
        // reversed invoice or the currently selected one ends the command here without changing
        // anything.
        var idx = filtered.FindIndex(x => x.Id == archiveInvoice.Id);
        if (idx < 0)
            return;
        // The entry comes from the fresh repository load, not the passed-in object, so the preview
        // shows the stored state.
        var nextInvoice = filtered[idx];

        SelectedInvoice = nextInvoice;
        // A change notification is raised explicitly on top of the setter.
        OnPropertyChanged(nameof(SelectedInvoice));

        EditableRechnungsDatum = nextInvoice.RechnungsDatum;
        EditableLeistungsDatum = nextInvoice.LeistungsDatum;

        // The property is looked up by name at runtime. If it does not exist, both the property
        // and the backup are null, and ApplyArchiveInvoiceItems then skips restoring it.
        _archiveDocumentPaperProp =
            typeof(InvoiceEntity).GetProperty("AusdruckAufBriefpapier", BindingFlags.Public | BindingFlags.Instance);
        _archiveDocumentPaperBackup = _archiveDocumentPaperProp?.GetValue(nextInvoice);

        LoadPassCardFromSelectedInvoice(nextInvoice);
        // The history is cleared even when the invoice has no patient. Otherwise it is filled only
        // with anamnesis notes that have content, newest first.
        PatientHistoryItems?.Clear();
        if (nextInvoice.PatientId is int pid && PracticeRepo is not null)
        {
            var notes = await PracticeRepo.GetPatientNotesAsync(pid);
            var sorted = notes?
                .Where(n => n != null && n.Kategorie == "Anamnesebogen" && !string.IsNullOrWhiteSpace(n.Inhalt))
                .OrderByDescending(n => n.CreatedAt)
                .ToList();
            if (sorted is not null && sorted.Count > 0)
            {
                foreach (var note in sorted)
                    PatientHistoryItems?.Add(note);
            }
            else
            {
                PatientHistoryItems?.Clear();
            }
        }

        // With an initialized WebView2 the preview is rendered through it; before initialization
        // the HTML string is set as the source instead.
        if (PreviewWebView?.CoreWebView2 is not null)
            await UpdatePreviewAsync(nextInvoice);
        else
            HtmlPreviewSource = BuildPreviewHtml(nextInvoice);
    }

    [RelayCommand]
    private void CloseArchiveInvoicePreview()
    {
        // Closing removes the preview and the selection, then tells the apply command to
        // re-evaluate whether it can run.
        HtmlPreviewSource = null;
        SelectedInvoice = null;
        ApplyArchiveInvoiceItemsCommand?.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ApplyArchiveInvoiceItems()
    {
        // With no recorded originals there is nothing to revert, and totals and document UI are
        // left untouched.
        if (!_archivePreviewRevert.Any())
            return;

        // Iterates over a snapshot of the map and copies ten fields from each saved value back
        // onto its live item. Entries with a null key or value are skipped.
        foreach (var kv in _archivePreviewRevert.ToArray())
        {
            if (kv.Value == null || kv.Key == null)
                continue;

            kv.Key.Ziffer = kv.Value.Ziffer;
            kv.Key.Bezeichnung = kv.Value.Bezeichnung;
            kv.Key.Faktor = kv.Value.Faktor;
            kv.Key.Menge = kv.Value.Menge;
            kv.Key.EinzelPreis = kv.Value.EinzelPreis;
            kv.Key.GesamtPreis = kv.Value.GesamtPreis;
            kv.Key.MwStSatz = kv.Value.MwStSatz;
            kv.Key.BeschreibungZusatz = kv.Value.BeschreibungZusatz;
            kv.Key.IstAmbulantErbracht = kv.Value.IstAmbulantErbracht;
            kv.Key.LeistungsErbringer = kv.Value.LeistungsErbringer;
        }

        // Restores the letterhead-paper flag captured when the preview was opened, but only if the
        // property was found then.
        if (SelectedInvoice != null && _archiveDocumentPaperProp != null)
            _archiveDocumentPaperProp.SetValue(SelectedInvoice, _archiveDocumentPaperBackup);

        // The map is emptied before totals are recalculated, so a second apply does nothing. The
        // document refresh is started without awaiting it.
        _archivePreviewRevert.Clear();
        UpdateSummaryTotals();
        _ = RefreshInvoiceDocumentUiAsync();
    }

    /// <summary>Vorschauhinweis: neueste offene Rechnung des Patienten zur Bearbeitung laden.</summary>
    [RelayCommand]
    private async Task OpenLatestPatientDraftFromHintAsync()
    {
        // Without a main patient id there is nothing to look up.
        if (MainPatient?.Id is not int pid)
            return;
        var open = await _repo.GetOpenInvoicesByPatientAsync(pid);
        // Picks the open invoice with the latest CreatedAt among those that have a non-blank id.
        var latest = open
            .Where(i => i != null && !string.IsNullOrWhiteSpace(i.Id))
            .OrderByDescending(i => i.CreatedAt)
            .FirstOrDefault();
        // If no open invoice exists, the search text is reset instead of loading anything.
        if (latest is not null)
            LoadInvoiceForEdit(latest);
        else
            SearchQuery = "";
    }

    /// <summary>Sammelrechnung des Patienten laden.</summary>
    [RelayCommand]
    private async Task OpenPatientSammelrechnungFromHintAsync()
    {
        if (MainPatient?.Id is not int pid)
            return;
        var all = await _repo.GetAllAsync();
        // Picks the newest collective invoice of this patient that is not held back, cancelled or
        // reversed and whose recipient kind fits the patient. If none is found, nothing happens.
        var sammel = all
            .Where(i => i is not null
                        && i.PatientId == pid
                        && !i.IsZurueckgehalten
                        && !i.IsCanceled
                        && !IsSammelrechnungStorniert(i)
                        && SammelrechnungArtUndLp9.IsForPatient(i.BillingRecipientKind, MainPatient))
            .OrderByDescending(i => i.CreatedAt)
            .FirstOrDefault();
        if (sammel is not null)
            LoadInvoiceForEdit(sammel);
    }

    [RelayCommand]
    private void DismissPatientOpenDraftsHint()
    {
        // Records the patient for whom the open-drafts hint was dismissed; a null MainPatient
        // stores null.
        PatientOpenDraftsHintDismissedForPatientId = MainPatient?.Id;
    }

    [RelayCommand]
    private void AddPastDiagnose(string? text)
    {
        // The popup is closed at once, and persisting the diagnosis is started without awaiting
        // it.
        if (PatientId == null || string.IsNullOrWhiteSpace(text)) return;
        ShowPastDiagnosesPopup = false;
        _ = PersistPastDiagnoseToPatientHistoryAsync(PatientId.Value, text);
    }

    [RelayCommand]
    private async Task DeletePastDiagnoseAsync(string? diagnose)
    {
        if (PatientId == null || string.IsNullOrWhiteSpace(diagnose)) return;

        // Aus Restore-Liste entfernen
        var trimmed = diagnose.Trim();
        // Removes every hidden entry equal to the trimmed text, ignoring case, so " Asthma" also
        // removes "asthma".
        _ausgeblendeteDiagnosen.RemoveAll(d => d.Equals(trimmed, StringComparison.OrdinalIgnoreCase));

        // DB-Note aktualisieren + Popup-Liste aktualisieren
        var all = await PracticeRepo.GetPatientNotesAsync(PatientId.Value);
        // Only the first note of the hidden-diagnoses category is updated. If there is none,
        // nothing is written, but the popup list is still rebuilt.
        var note = all.FirstOrDefault(n => n != null && n.Kategorie == "AusgeblendeteDiagnosen");
        if (note != null)
        {
            note.Inhalt = string.Join(", ", _ausgeblendeteDiagnosen);
            await PracticeRepo.SavePatientNoteAsync(note);
        }

        // The newest anamnesis content, together with the history items, feeds the parser, which
        // returns at most five past diagnoses.
        var latestAnam = all.Where(n => n.Kategorie == "Anamnesebogen").OrderByDescending(n => n.CreatedAt).FirstOrDefault()?.Inhalt;
        var list = new Services.InvoiceBuilderService().ParsePastDiagnosesFromHistory(PatientHistoryItems ?? [], latestAnam, maxCount: 5);

        // Alte Einträge löschen und neu aufbauen
        if (PastDiagnosesItems is not null)
        {
            PastDiagnosesItems.Clear();
            foreach (var d in list)
                PastDiagnosesItems.Add(d);
        }
    }

    [RelayCommand]
    private async Task SaveAsDraftAsync()
    {
        // Without a main patient the command ends silently. The template check comes next and can
        // also end it.
        if (MainPatient == null)
            return;

        // Immer prüfen ob in Stammdaten ein Anschreiben-Template hinterlegt ist
        if (!await EnsureAnschreibenTemplateAsync())
            return;

        if (PatientId == null)
        {
            System.Windows.MessageBox.Show("Bitte wählen Sie zuerst einen Patienten aus.", "Kein Patient ausgewählt",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Insurer drafts require at least one health insurer in the patient's master data.
        if (!HasInsuranceDataForPatientSearch(_selectedPatient))
        {
            System.Windows.MessageBox.Show(
                "Für ausstehende Kassen-Entwürfe ist in den Stammdaten mindestens eine Krankenkasse zu hinterlegen.",
                "Kasse erforderlich",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        var draft = BuildInvoiceFromForm();
        var patientId = PatientId.Value;
        var balance = await _repo.GetValidChargesSumAsync(patientId);
        // A tariff amount of zero or less blocks the save, because the selected tariff services
        // have no valid price yet.
        var tarifAmount = CalculateTarifAmount();
        if (tarifAmount <= 0)
        {
            System.Windows.MessageBox.Show(
                "Kassen-Entwurf: Die ausgewählten Tarif-Leistungen haben noch keinen gültigen Betrag. Bitte zunächst Ziffer und Menge prüfen und die Tarif-Vorschau aktualisieren.",
                "Praxismanager",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Bereits vorhandenen Kassen-Entwurf holen
        var existingDraft = await _repo.GetPendingBillingDraftAsync(patientId, draft.Zahlart);
        
        var savedInvoice = await _repo.SaveDraftAsync(draft, MainPatient);
        
        // Rechnungsvorschau im WebView aktualisieren
        if (PreviewWebView?.CoreWebView2 != null)
        {
            // The preview is refreshed from the form-built draft, and only when WebView2 is ready.
            await UpdatePreviewAsync(draft);
        }

        // Offene Rechnungen neu laden
        await LoadOpenInvoicesAsync();

        // The message wording depends only on whether an earlier pending draft for this patient
        // and payment type was found.
        if (existingDraft != null)
            System.Windows.MessageBox.Show("Ihre neue Therapieplanung ist gespeichert. Die bereitgestellte, noch nicht abgerechnete Kassen- oder Rezept-Behandlung ist unverändert enthalten. Sie finden den gesamten Planungsablauf weiterhin in den offenen Rechnungen in diesem Bereich. Sobald Sie einen Entwurf hier abrechnen, verschwindet der jeweilige Block dort bzw. wird als abgerechnet anders behandelt.", "Gespeichert als Entwurf",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        else
            System.Windows.MessageBox.Show("Ihre Kassenleistungs-Planrechnung wurde angelegt. Sie erscheint in der Liste offener Rechnungen in diesem Bereich. Nach dem Abrechnen verschwindet sie von dort oder wird korrekt als abgerechnet geführt.", "Gespeichert als Entwurf",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Liefert true, wenn die Sammelrechnung gespeichert wurde.
    /// </summary>
    [RelayCommand]
    private async Task<bool> CreateSammelrechnungAsync(InvoiceEntity? invoice)
    {
        if (invoice == null)
            return false;

        // Both lookups must succeed: the first gives the billing kind, and the second gives the
        // recipient name for that kind. Otherwise false is returned with no message.
        if (!SammelrechnungArtUndLp9.TryArtAndLp9FromInvoice(invoice, out var art, out _) ||
            !SammelrechnungArtUndLp9.TryGetSammelrechnungName(invoice, art, out var empfaenger9010Name))
            return false;

        // The patient needs a complete billing address, or no collective invoice is created.
        if (!PatientRechnungsHelper.HasValidRechnungsanschrift(_selectedPatient))
        {
            System.Windows.MessageBox.Show(
                "Bitte zuerst in der Patientenverwaltung eine vollständige Adresse am Patienten hinterlegen (Briefkopf Name + Anschrift unter Ziffer 9.010; Abrechnung u. a. an die Kasse).",
                "Adresse unvollständig",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return false;
        }

        // Positionen mit Menge aus der Quell-Rechnung übernehmen
        var quellItems = invoice.Items.Where(x => x.MenuzeilenMenge > 0).ToList();
        // A source that already belongs to a collective invoice, or that has no item with a
        // menu-line quantity above zero, is rejected with a message.
        if (invoice.SammelrechnungId is not null || quellItems.Count == 0)
        {
            var quellHinweis = invoice.SammelrechnungId is not null
                ? "Bereits Teil einer Sammelrechnung."
                : "Noch keine Positionen (Menge) in der Rechnung.";
            System.Windows.MessageBox.Show(
                $"Keine Sammelrechnung möglich.\n\n{quellHinweis}",
                "Hinweis",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return false;
        }

        // The total is the sum of the copied positions when that sum is positive. Otherwise the
        // reduced sum is used if a reduction exists, else the net sum. For example, positions
        // summing to 0 with MinderungSumme 10 give SummeNachMinderung.
        var summePositionen = quellItems.Sum(x => x.GesamtPreis);
        var summeAbrechnung = invoice.MinderungSumme > 0 ? invoice.SummeNachMinderung : invoice.SummeNetto;
        var summeTotal = summePositionen > 0m ? summePositionen : summeAbrechnung;
        // Builds the animal flag and the fixed insurer note that are appended to the notes further
        // down.
        var animal = PatientTierStammdatenUtil.TryFormatHerkunftTierBemerkungOderLeer(_selectedPatient);
        var flagTier = $"(Tier){animal}";
        const string rkNote = "Kassenleistungen (Traeger ist Kostentraeger)";

        // Sammelrechnung aus der Quell-Rechnung erzeugen
        var sammel = CreateSammelRechnung(
            invoice,
            empfaenger9010Name,
            art,
            summeTotal,
            quellItems);

        // Alle Quell-Items in der Sammelrechnung identisch als Positionen anlegen,
        // falls CreateSammelRechnung die Items nicht bereits übernommen hat.
        if (sammel.Items.Count == 0 && quellItems.Count > 0)
        {
            // Copies get fresh ids, no invoice id yet and a manual order numbered 1, 2, 3 in
            // source order.
            var seq = 1;
            foreach (var vo in quellItems)
            {
                var itemCopy = new InvoiceItemEntity
                {
                    Ziffer = vo.Ziffer,
                    Bezeichnung = vo.Bezeichnung,
                    Faktor = vo.Faktor,
                    Menge = vo.Menge,
                    EinzelPreis = vo.EinzelPreis,
                    GesamtPreis = vo.GesamtPreis,
                    MwStSatz = vo.MwStSatz,
                    BeschreibungZusatz = vo.BeschreibungZusatz,
                    IstAmbulantErbracht = vo.IstAmbulantErbracht,
                    LeistungsErbringer = vo.LeistungsErbringer,
                    InvoiceId = null,
                    Id = Guid.NewGuid().ToString("N"),
                    ReihenfolgeManuell = seq++,
                };
                sammel.Items.Add(itemCopy);
            }

            // Leistungsbeginn und Leistungsende aus Quelle übernehmen
            var beginn = quellItems
                .Select(x => (DateTime?)x.LeistungsBeginn)
                .FirstOrDefault(x => x.HasValue) ?? sammel.LeistungsdatumBeginn;
            // The first source item with an end date wins; otherwise the value already on the
            // collective invoice is kept.
            var ende = quellItems
                .Select(x => (DateTime?)x.LeistungsEnde)
                .FirstOrDefault(x => x.HasValue) ?? sammel.LeistungsdatumEnde;
            if (beginn.HasValue) sammel.LeistungsdatumBeginn = beginn.Value;
            if (ende.HasValue) sammel.LeistungsdatumEnde = ende.Value;
        }

        // The menu-line view is copied only when some source item has a menu-line id or a
        // pass-card id.
        if (invoice != null && invoice.Items.Any(i => i.MenuzeilenId is int || !string.IsNullOrWhiteSpace(i.PassCardGuid)))
            ArchivePreviewLineSync.CopyMenuzeileAnsicht(invoice, sammel);
        // These assignments run after the copy block, so the source invoice's own service dates
        // always overwrite any dates taken from the items.
        sammel.LeistungsdatumBeginn = invoice.LeistungsdatumBeginn;
        sammel.LeistungsdatumEnde = invoice.LeistungsdatumEnde;
        sammel.CreatedAt = invoice.CreatedAt;
        sammel.RechnungsDatum = invoice.RechnungsDatum;
        ApplySammelrechnungsAbsenderFromBasis(sammel, invoice);
        sammel.Betreff = "Rechnung";
        // The existing notes, the animal flag and the insurer note are joined with spaces and end
        // in a full stop. Surrounding spaces are trimmed, for example when no notes existed.
        sammel.Notizen = $"{sammel.Notizen?.Trim()} {flagTier} {rkNote}.".Trim();

        // The save does not persist a billing PDF or open a Word PDF. A failed save returns false
        // and leaves OpenInvoices unchanged.
        var ok = await SaveAsync(sammel, persistBillingPdf: false, openWordInvoicePdfInDefaultApp: false);
        if (!ok)
            return false;

        // The source invoice is replaced in the open list by the new collective invoice at the
        // top, and no duplicate is inserted.
        OpenInvoices.Remove(invoice);
        if (!OpenInvoices.Contains(sammel!))
        {
            OpenInvoices.Insert(0, sammel!);
        }

        TriggerClearanceHintAfterSammelrechnungSave(invoice, sammel);

        return true;
    }

    /// <summary>Preisprofil zuerst über die Versicherungsart, sonst über den Namen suchen.</summary>
    internal static PriceProfileModel? FindPriceProfile(List<PriceProfileModel> profiles, string? key)
    {
        // A blank key finds nothing rather than matching profiles with empty fields.
        if (string.IsNullOrWhiteSpace(key))
            return null;

        var trimmed = key.Trim();
        // Every profile is checked for a matching insurance type before any name match is tried.
        // So with key "privat", a profile whose Versicherungsart is "Privat" wins over an earlier
        // profile named "privat".
        return profiles.FirstOrDefault(p => string.Equals(p.Versicherungsart?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase))
            ?? profiles.FirstOrDefault(p => string.Equals(p.Name?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Prüft, ob der Text bereits eine Begründung für einen erhöhten Faktor enthält.</summary>
    internal static bool ContainsBegruendungHinweis(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Plain substring checks that ignore case, so "erhöhter Zeitaufwand" matches on both
        // "erhöht" and "Zeitaufwand", and any text containing "Begr." counts as well.
        return text.Contains("Begründung", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Begruendung", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Begr.", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Begr:", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Zeitaufwand", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Schwierigkeit", StringComparison.OrdinalIgnoreCase)
            || text.Contains("erschwert", StringComparison.OrdinalIgnoreCase)
            || text.Contains("erhöht", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Umstände", StringComparison.OrdinalIgnoreCase);
    }
}
