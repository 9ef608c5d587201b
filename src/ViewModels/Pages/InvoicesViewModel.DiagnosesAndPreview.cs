/*
 * Builds the patient-dependent parts of the invoice page and handles the preview and draft-save
 * commands. LoadPastDiagnosesAsync reads a patient's invoices and notes, then fills three
 * collections: the archive of regular invoices, an alphabetical list of reusable diagnoses, and at
 * most four quick complaint chips. Diagnoses the user hides are kept in one patient note of
 * category "AusgeblendeteDiagnosen". DeletePastDiagnoseAsync writes that note and
 * LoadPastDiagnosesAsync reads it, so hidden entries stay hidden after a reload.
 * PreviewInvoiceAsync copies the page's current totals, discount, address and texts into
 * SelectedInvoice before rendering the PDF, so the preview shows unsaved edits.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class InvoicesViewModel : ObservableObject
{
    /// <summary>
    /// Both database reads run before anything is cleared, so the collections keep their old
    /// content while the awaits are pending.
    /// </summary>
    private async Task LoadPastDiagnosesAsync()
    {
        // Without a patient or a database service, the lists are emptied and the method returns.
        // The complaint chips are left untouched on this path.
        if (SelectedPatient == null || string.IsNullOrWhiteSpace(SelectedPatient.Id) || _databaseService == null)
        {
            PastDiagnoses.Clear();
            PatientArchiveInvoices.Clear();
            OnPropertyChanged(nameof(HasPatientArchiveInvoices));
            return;
        }

        string patientId = SelectedPatient.Id;
        List<InvoiceEntity> pastInvoices = await _databaseService.GetInvoicesForPatientAsync(patientId);
        List<PatientNoteEntity> patientNotes = await _databaseService.GetNotesForPatientAsync(patientId);

        // The user may have switched patients during the awaits. Results for an outdated patient
        // id are dropped, so they cannot overwrite the newer patient's lists.
        if (SelectedPatient == null || SelectedPatient.Id != patientId)
        {
            return;
        }

        PastDiagnoses.Clear();
        PatientArchiveInvoices.Clear();

        if (pastInvoices != null)
        {
            // Collects the ids that cancellation invoices point to. A cancellation is recognised
            // by a payment type (Zahlart) starting with "Storno".
            HashSet<string> stornoRefIds = new(
                pastInvoices
                    .Where(i => i != null
                                && !string.IsNullOrWhiteSpace(i.Zahlart)
                                && i.Zahlart.StartsWith("Storno", StringComparison.OrdinalIgnoreCase))
                    .Select(i => i.StornoReferenceId ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);

            // The archive keeps only regular invoices. It drops cancellations themselves, invoices
            // that carry a StornoReferenceId, and any invoice whose id is referenced by a
            // cancellation. The rest are ordered newest invoice date first, then newest creation
            // time.
            foreach (InvoiceEntity inv in pastInvoices
                         .Where(i => i != null
                                     && (string.IsNullOrWhiteSpace(i.Zahlart)
                                         || !i.Zahlart.StartsWith("Storno", StringComparison.OrdinalIgnoreCase))
                                     && string.IsNullOrWhiteSpace(i.StornoReferenceId)
                                     && !stornoRefIds.Contains(i.Id))
                         .OrderByDescending(i => i.RechnungsDatum)
                         .ThenByDescending(i => i.CreatedAt)
                         .ToList())
            {
                PatientArchiveInvoices.Add(inv);
            }
        }

        OnPropertyChanged(nameof(HasPatientArchiveInvoices));

        HashSet<string> hidden = new(StringComparer.OrdinalIgnoreCase);
        // The hidden-diagnosis note stores entries separated by ';'. Each entry is trimmed and
        // compared case-insensitively, so "Migräne" also hides "migräne".
        PatientNoteEntity? hiddenNote = patientNotes?.FirstOrDefault(n => n.Kategorie == "AusgeblendeteDiagnosen");
        if (hiddenNote != null && !string.IsNullOrWhiteSpace(hiddenNote.Inhalt))
        {
            foreach (string part in hiddenNote.Inhalt.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                hidden.Add(part.Trim());
            }
        }

        HashSet<string> diagnosenFromInvoices = new(StringComparer.OrdinalIgnoreCase);
        foreach (InvoiceEntity inv in PatientArchiveInvoices)
        {
            if (inv == null || string.IsNullOrWhiteSpace(inv.Diagnose))
            {
                continue;
            }

            // One invoice's Diagnose field can hold several entries separated by ';' or line
            // breaks. For example, "Migräne; Tinnitus\n-" yields "Migräne" and "Tinnitus", while
            // "-" is rejected by IsNonDiagnosisInvoiceText. Case-insensitive dedupe keeps the
            // first spelling seen.
            foreach (string d in inv.Diagnose.Split([';', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()))
            {
                if (!string.IsNullOrWhiteSpace(d) && !hidden.Contains(d) && !IsNonDiagnosisInvoiceText(d))
                {
                    diagnosenFromInvoices.Add(d);
                }
            }
        }

        // PastDiagnoses is rebuilt in alphabetical order using the default string comparer. This
        // differs from the chips, which follow the archive order.
        foreach (string diag in diagnosenFromInvoices.OrderBy(s => s))
        {
            PastDiagnoses.Add(diag);
        }

        PatientQuickComplaintChips.Clear();
        if (SelectedPatient != null)
        {
            // Chips start from the patient's main and secondary complaint fields, trimmed, with
            // null treated as empty.
            string hb = SelectedPatient.Hauptbeschwerde?.Trim() ?? string.Empty;
            string nb = SelectedPatient.Nebenbeschwerde?.Trim() ?? string.Empty;
            // The anamnesis note is consulted only when both patient complaint fields are empty.
            // The most recently modified note wins.
            if (string.IsNullOrWhiteSpace(hb) && string.IsNullOrWhiteSpace(nb) && patientNotes != null)
            {
                PatientNoteEntity? anamneseNote = patientNotes
                    .Where(n => n.Kategorie == "Anamnese")
                    .OrderByDescending(n => n.ModifiedAt)
                    .FirstOrDefault();
                if (anamneseNote != null)
                {
                    // A note that is not valid JSON for WebAnamneseDto is ignored. In that case hb
                    // and nb simply stay empty.
                    try
                    {
                        // Property names match case-insensitively, so both "statusQuo" and
                        // "StatusQuo" in the stored JSON are read.
                        WebAnamneseDto? webDto = JsonSerializer.Deserialize<WebAnamneseDto>(anamneseNote.Inhalt,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (string.IsNullOrWhiteSpace(hb))
                        {
                            hb = webDto?.StatusQuo?.MainComplaint?.Trim() ?? string.Empty;
                        }

                        if (string.IsNullOrWhiteSpace(nb))
                        {
                            nb = webDto?.StatusQuo?.SecComplaint?.Trim() ?? string.Empty;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            HashSet<string> usedChipValues = new(StringComparer.OrdinalIgnoreCase);
            // A lone "-" is treated as a placeholder and produces no chip. The full text goes into
            // usedChipValues so later chips cannot repeat it.
            if (!string.IsNullOrWhiteSpace(hb) && hb != "-")
            {
                usedChipValues.Add(hb);
                // Only the label is shortened; Value keeps the full text. A 60-character complaint
                // shows its first 50 characters, trailing spaces trimmed, plus "…". Texts of up to
                // 52 characters are shown whole.
                string shortHb = hb.Length > 52 ? hb.Substring(0, 50).TrimEnd() + "…" : hb;
                PatientQuickComplaintChips.Add(new InvoiceQuickComplaintChip
                {
                    DisplayText = "🎯 Hauptbeschwerde: " + shortHb,
                    Value = hb,
                    IsPrimary = true
                });
            }

            // HashSet.Add returns false when nb equals hb ignoring case, so an identical secondary
            // complaint gets no second chip.
            if (!string.IsNullOrWhiteSpace(nb) && nb != "-" && usedChipValues.Add(nb))
            {
                string shortNb = nb.Length > 48 ? nb.Substring(0, 46).TrimEnd() + "…" : nb;
                PatientQuickComplaintChips.Add(new InvoiceQuickComplaintChip
                {
                    DisplayText = "Nebenbeschwerde: " + shortNb,
                    Value = nb,
                    IsPrimary = false
                });
            }

            foreach (InvoiceEntity inv in PatientArchiveInvoices)
            {
                if (string.IsNullOrWhiteSpace(inv.Diagnose))
                {
                    continue;
                }

                foreach (string d in inv.Diagnose.Split([';', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()))
                {
                    // Diagnosis chips use the same filters as PastDiagnoses. They also skip any
                    // value already used by a complaint chip or an earlier diagnosis chip. Because
                    // they follow archive order, the newest invoices' diagnoses come first.
                    if (string.IsNullOrWhiteSpace(d) || hidden.Contains(d) || IsNonDiagnosisInvoiceText(d) || !usedChipValues.Add(d))
                    {
                        continue;
                    }

                    string shortD = d.Length > 48 ? d.Substring(0, 46).TrimEnd() + "…" : d;
                    PatientQuickComplaintChips.Add(new InvoiceQuickComplaintChip
                    {
                        DisplayText = "📋 " + shortD,
                        Value = d,
                        IsPrimary = false
                    });
                    // With two complaint chips, at most two diagnosis chips follow. This inner
                    // break and the outer one below together cap the collection at four entries.
                    if (PatientQuickComplaintChips.Count >= 4)
                    {
                        break;
                    }
                }

                if (PatientQuickComplaintChips.Count >= 4)
                {
                    break;
                }
            }
        }

        OnPropertyChanged(nameof(HasPatientQuickComplaintChips));
    }

    /// <summary>
    /// Returns true for blank input, "-" or "—", and for text that looks like a document label
    /// rather than a diagnosis. That covers cancellation and credit-note terms, draft or collective
    /// invoice prefixes, and numbers such as "RE-1234-7". The regex needs the prefix, a dash,
    /// exactly four digits and a second dash.
    /// </summary>
    private static bool IsNonDiagnosisInvoiceText(string? raw)
    {
        string t = (raw ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(t) || t == "-" || t == "—")
        {
            return true;
        }

        if (t.StartsWith("Storno", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Stornorechnung", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Stornobeleg", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Gutschrift", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Korrekturrechnung", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Korrekturbeleg", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Teilstorno", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("Vollstorno", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("Sammelrechnung", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("Teilrechnung", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("Rechnung ", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(t, @"^(RE|ST|GS|ENTWURF)-\d{4}-", RegexOptions.IgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// AnzeigeAnschrift is the multi-line recipient block shown on the page; PreviewInvoiceAsync
    /// copies it into the invoice.
    /// </summary>
    private void UpdateAnzeigeAnschrift()
    {
        if (SelectedPatient == null)
        {
            AnzeigeAnschrift = "";
            return;
        }

        // When the alternative recipient is chosen and present, its text replaces the whole block
        // unchanged.
        if (UseAlternativeAddress && HasAlternativeAddress)
        {
            AnzeigeAnschrift = SelectedPatient.AlternativeInvoiceRecipient;
            return;
        }

        List<string> lines = [];
        if (!string.IsNullOrWhiteSpace(SelectedPatient.Firma))
        {
            lines.Add(SelectedPatient.Firma);
        }

        // Trim removes stray spaces when the title, first name or last name is empty. A line made
        // only of spaces is dropped by the check below.
        string namePart = ((!string.IsNullOrWhiteSpace(SelectedPatient.Titel) ? SelectedPatient.Titel + " " : "") +
                           SelectedPatient.Vorname + " " + SelectedPatient.Nachname).Trim();
        if (!string.IsNullOrWhiteSpace(namePart))
        {
            lines.Add(namePart);
        }

        string strPart = (SelectedPatient.Strasse + " " + SelectedPatient.Hausnummer).Trim();
        if (!string.IsNullOrWhiteSpace(strPart))
        {
            lines.Add(strPart);
        }

        string plzPart = (SelectedPatient.PLZ + " " + SelectedPatient.Ort).Trim();
        if (!string.IsNullOrWhiteSpace(plzPart))
        {
            lines.Add(plzPart);
        }

        if (!string.IsNullOrWhiteSpace(SelectedPatient.Land))
        {
            // The country is added last, in upper case. Empty parts never produce blank lines.
            lines.Add(SelectedPatient.Land.ToUpper());
        }

        AnzeigeAnschrift = string.Join("\n", lines);
    }

    /// <summary>
    /// SelectedInvoice is assumed non-null here. The diagnosis is appended with "; " unless the
    /// current text already contains it as a case-insensitive substring. For example, "Migräne" is
    /// not added when "Migräne mit Aura" is already present.
    /// </summary>
    [RelayCommand]
    private void AddPastDiagnose(string? diag)
    {
        if (string.IsNullOrWhiteSpace(diag))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedInvoice!.Diagnose))
        {
            SelectedInvoice.Diagnose = diag;
        }
        else if (!SelectedInvoice.Diagnose.Contains(diag, StringComparison.OrdinalIgnoreCase))
        {
            SelectedInvoice.Diagnose = SelectedInvoice.Diagnose + "; " + diag;
        }

        // Raising the change for SelectedInvoice lets bindings on its Diagnose refresh. Closing
        // the list after the pick is intended.
        OnPropertyChanged(nameof(SelectedInvoice));
        IsPastDiagnosesVisible = false;
    }

    /// <summary>
    /// This hides the diagnosis instead of deleting data; the invoices themselves are not changed.
    /// The entry is removed from the visible list right away, then recorded in the
    /// "AusgeblendeteDiagnosen" note.
    /// </summary>
    [RelayCommand]
    private async Task DeletePastDiagnoseAsync(string? diag)
    {
        if (string.IsNullOrWhiteSpace(diag) || SelectedPatient == null)
        {
            return;
        }

        PastDiagnoses.Remove(diag);
        List<PatientNoteEntity> noten = await _databaseService.GetNotesForPatientAsync(SelectedPatient.Id);
        PatientNoteEntity? noteEntity = noten.FirstOrDefault(n => n.Kategorie == "AusgeblendeteDiagnosen");
        if (noteEntity == null)
        {
            // The first hidden diagnosis creates the note, with the diagnosis as its whole
            // content.
            noteEntity = new PatientNoteEntity
            {
                PatientId = SelectedPatient.Id,
                Kategorie = "AusgeblendeteDiagnosen",
                Inhalt = diag,
                CreatedAt = DateTime.Now,
            };
            await _databaseService.SavePatientNoteAsync(noteEntity);
        }
        else
        {
            // Existing entries are re-split and trimmed, then joined with ";" and no spaces. If
            // the diagnosis is already listed ignoring case, nothing is saved.
            List<string> hiddenItems = noteEntity.Inhalt.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
            if (!hiddenItems.Contains(diag, StringComparer.OrdinalIgnoreCase))
            {
                hiddenItems.Add(diag);
                noteEntity.Inhalt = string.Join(";", hiddenItems);
                noteEntity.ModifiedAt = DateTime.Now;
                await _databaseService.SavePatientNoteAsync(noteEntity);
            }
        }
    }

    [RelayCommand]
    private void OpenInvoiceFolder()
    {
        // Only shows an information message; no folder is opened.
        _snackbarService.Show("Datenschutz",
            "Aus Datenschutz-Gründen werden Rechnungen nicht mehr dauerhaft als Datei auf der Festplatte gespeichert. Sie werden stattdessen in Echtzeit generiert, wenn du auf 'Öffnen' klickst.",
            ControlAppearance.Info, new SymbolIcon(SymbolRegular.Info24, 14), TimeSpan.FromSeconds(6));
    }

    [RelayCommand]
    private async Task PreviewInvoiceAsync()
    {
        // A patient typed into the search box is resolved first, so a preview works without an
        // explicit selection.
        TryResolvePatientFromSearchText();
        if (SelectedPatient == null)
        {
            _snackbarService.Show("Fehler", "Bitte wähle einen Patienten aus.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(3));
            return;
        }

        string tempPath = FileSecurityHelper.GetTempFilePathForInvoice("Vorschau");
        // "ADD_BUTTON" marks the placeholder row used in the item list and must not appear on the
        // PDF.
        List<InvoiceItemEntity> leistungen = CurrentInvoiceItems.Where(i => i.Ziffer != "ADD_BUTTON").ToList();
        // Drafts, held-back invoices and invoices without a number are previewed with today's
        // date, which is written into SelectedInvoice.
        if (SelectedInvoice!.IsZurueckgehalten || string.IsNullOrWhiteSpace(SelectedInvoice.RechnungsNummer) ||
            SelectedInvoice.RechnungsNummer.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase))
        {
            SelectedInvoice.RechnungsDatum = DateTime.Today;
            OnPropertyChanged(nameof(SelectedInvoice));
        }

        SelectedInvoice.SummeNetto = TotalNetto;
        SelectedInvoice.SummeMwSt = TotalVat;
        SelectedInvoice.SummeBrutto = TotalBrutto;
        // Currency and percent signs are stripped before parsing, so "10 %" becomes 10. Parsing
        // uses the current culture, and any unparsable text gives a discount of 0.
        SelectedInvoice.RabattWert = decimal.TryParse(RabattEingabe.Replace("€", "").Replace("%", "").Trim(), out decimal rVal) ? rVal : 0m;
        SelectedInvoice.IsRabattProzent = IsRabattProzent;
        SelectedInvoice.IsB2b = IsB2bInvoice;
        SelectedInvoice.HideBehandlungsdatum = HideBehandlungsdatum;
        SelectedInvoice.EmpfaengerAnschrift = AnzeigeAnschrift;
        string salutation = !string.IsNullOrWhiteSpace(SelectedPatient.Titel) ? SelectedPatient.Titel + " " : "";
        SelectedInvoice.LeistungsempfaengerName = (salutation + SelectedPatient.Vorname + " " + SelectedPatient.Nachname).Trim();
        SelectedInvoice.ZusatzText = ZusatzText;

        // In Ultra sessions, the author snapshot is refreshed from the current user only for
        // invoices that are not final or have no snapshot name yet; otherwise the stored snapshot
        // stays. DisplayName falls back to Username.
        if (AppSession.IsUltra && AppSession.CurrentUser != null &&
            (SelectedInvoice.RechnungsNummer == "ENTWURF" ||
             (SelectedInvoice.RechnungsNummer != null && SelectedInvoice.RechnungsNummer.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase)) ||
             string.IsNullOrWhiteSpace(SelectedInvoice.RechnungsNummer) || SelectedInvoice.IsZurueckgehalten ||
             string.IsNullOrWhiteSpace(SelectedInvoice.Snapshot_DocumentName)))
        {
            SelectedInvoice.Snapshot_DocumentRole = AppSession.CurrentUser.DocumentRole ?? "Behandler";
            SelectedInvoice.Snapshot_DocumentName = !string.IsNullOrWhiteSpace(AppSession.CurrentUser.DisplayName) ? AppSession.CurrentUser.DisplayName : AppSession.CurrentUser.Username;
            SelectedInvoice.Snapshot_HideDocumentRole = AppSession.CurrentUser.HideOnDocuments;
        }
        else if (!AppSession.IsUltra && SelectedInvoice.Snapshot_DocumentName == "System Admin")
        {
            SelectedInvoice.Snapshot_DocumentName = string.Empty;
            SelectedInvoice.Snapshot_DocumentRole = string.Empty;
        }

        try
        {
            // The PDF is written to the temporary path and then opened by the shell with the
            // default PDF viewer.
            await _pdfService.GeneratePdfFromDataAsync(SelectedInvoice, SelectedPatient, leistungen, tempPath, true, false);
            Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
        }
        catch (IOException)
        {
            // An IOException is reported as the preview file still being open elsewhere. Any other
            // failure shows its message.
            _snackbarService.Show("Datei wird verwendet", "Die Vorschau ist noch in einem anderen Programm (z.B. PDF-Reader) geöffnet. Bitte schließe sie zuerst.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
        {
            _snackbarService.Show("Fehler", "Fehler bei der PDF-Erstellung: " + ex.Message, ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// The order matters. CanSaveData gates the action and the patient is resolved.
    /// IsZurueckgehalten is set before SaveInvoiceInternalAsync so the invoice is persisted as a
    /// draft. Only then does the page switch to a fresh invoice and reload its data.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsDraftAsync()
    {
        if (!CanSaveData())
        {
            return;
        }

        TryResolvePatientFromSearchText();
        if (SelectedPatient == null)
        {
            _snackbarService.Show("Fehler", "Bitte wähle einen Patienten aus, um den Entwurf zuzuordnen.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(3));
            return;
        }

        SelectedInvoice!.IsZurueckgehalten = true;
        await SaveInvoiceInternalAsync();
        _snackbarService.Show("Entwurf gespeichert", "Die Rechnung wurde zu den Entwürfen gelegt.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Save24), TimeSpan.FromSeconds(3));
        await CreateNewInvoiceAsync();
        await LoadDataAsync();
    }
}
