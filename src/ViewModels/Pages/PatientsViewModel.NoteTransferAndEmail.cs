/*
 * Loads patient documents and moves note content into documentation or into a new email draft.
 * LoadDocumentContentAsync resolves a note's file name, looks for a local copy, falls back to a
 * cloud download cached under the user's application-data folder, and returns plain or decrypted
 * bytes. TransferNoteToDocumentationAsync either appends a note to an open treatment session
 * window or saves it as a new documentation entry. EditAndResendEmailAsync rebuilds the
 * attachments of an earlier email the same way and opens them in a preview window for editing and
 * resending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {

        /// <summary>
        /// Returns the document bytes plus a display name and extension; the bytes are null when
        /// the patient, note or note content is missing, or when no file can be found or
        /// downloaded.
        /// </summary>
        private static async System.Threading.Tasks.Task<(byte[]? KeyBytes, string DisplayBaseName, string DisplayExtension)>
            LoadDocumentContentAsync(PatientEntity? patient, PatientNoteEntity? doc, IDatabaseService databaseService)
        {
            if (patient is null || doc is null || string.IsNullOrWhiteSpace(doc.Inhalt))
                return (null, string.Empty, string.Empty);

            // The content may wrap a file name that the helper can extract; when it returns null,
            // the trimmed raw content is used as the file name.
            string fileName = CloudDocumentNoteHelper.TryExtractFileName(doc.Inhalt) ?? doc.Inhalt.Trim();

            // Drops a trailing ".aes" for display, e.g. "Befund.pdf.aes" becomes "Befund.pdf" with
            // extension ".pdf"; a name such as "Scan" has no extension and gets ".pdf".
            string baseName = fileName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase)
                ? fileName[..^4] : fileName;
            string ext = Path.GetExtension(baseName);
            if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";

            // The lookup uses the full file name, including any ".aes" suffix, so an encrypted
            // copy can be found.
            string? pd = PatientsViewModel.FindPatientDocumentPath(patient.Id, fileName, patient.Nachname, patient.Vorname);
            if (string.IsNullOrEmpty(pd) || !File.Exists(pd))
            {
                try
                {
                    // A failed or empty download leaves pd unchanged, so the check after this
                    // block returns without bytes.
                    byte[]? bytes = await databaseService.DownloadCloudDocumentAsync(patient.Id, fileName);
                    if (bytes is { Length: > 0 })
                    {
                        string targetDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "PraxismanagerV2", "Dokumente", patient.Id);
                        if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
                        // Downloaded files are always stored with an ".aes" suffix, so the suffix
                        // check below treats the cached copy as encrypted.
                        string targetName = fileName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase)
                            ? fileName : fileName + ".aes";
                        // Path.GetFileName keeps only the last path segment, so the file is
                        // written directly inside the patient folder.
                        string targetPath = Path.Combine(targetDir, Path.GetFileName(targetName));
                        await File.WriteAllBytesAsync(targetPath, bytes);
                        pd = targetPath;
                    }
                }
                catch
                {
                }
            }

            // The names are still returned here so callers can show what was requested even though
            // there is no content.
            if (string.IsNullOrEmpty(pd) || !File.Exists(pd))
                return (null, baseName, ext);

            bool isEncrypted = pd.EndsWith(".aes", StringComparison.OrdinalIgnoreCase);

            // A file without the ".aes" suffix can still be encrypted; this block sniffs the
            // header to catch that case.
            if (!isEncrypted && File.Exists(pd))
            {
                try
                {
                    using var fs = new FileStream(pd, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    var header = new byte[4];
                    // The sniff only applies to ".pdf" files with at least four readable bytes;
                    // other types, or a read error, keep isEncrypted false.
                    if (fs.Read(header, 0, 4) == 4 && Path.GetExtension(pd).ToLowerInvariant() == ".pdf")
                    {
                        // These four bytes are the standard PDF file signature; a ".pdf" file that
                        // does not start with them is taken as encrypted.
                        if (header[0] != 0x25 || header[1] != 0x50 || header[2] != 0x44 || header[3] != 0x46)
                            isEncrypted = true;
                    }
                }
                catch
                {
                }
            }

            if (isEncrypted)
            {
                // The database key from the crypto service is also the password for decrypting
                // document files, and the decrypted content is returned.
                string password = App.Services.GetRequiredService<ICryptoService>().RetrieveAndUnprotectDbKey();
                byte[] keyBytes = await FileSecurityHelper.DecryptToBytesAsync(pd, password);
                return (keyBytes, baseName, ext);
            }

            byte[] plainBytes = await File.ReadAllBytesAsync(pd);
            return (plainBytes, baseName, ext);
        }



        /// <summary>
        /// Nothing happens unless saving is allowed, a patient is selected, the item has a note and
        /// its clean text is not blank.
        /// </summary>
        private async System.Threading.Tasks.Task TransferNoteToDocumentationAsync(PatientNoteDisplayItem item)
        {
            if (CanSaveData() && SelectedPatient != null && item?.Note != null)
            {
                string cleanText = item.CleanCopyText;
                if (!string.IsNullOrWhiteSpace(cleanText))
                {
                    // Looks for a treatment session window that is open for the selected patient,
                    // matched by patient Id.
                    var openSession = Application.Current?.Windows?.OfType<Views.Windows.TreatmentSessionWindow>()
                        .FirstOrDefault(s => s.CurrentPatient?.Id == SelectedPatient.Id);

                    if (openSession != null)
                    {
                        var sessionResult = Views.Windows.AppDialog.Show(
                            "Für diesen Patienten ist aktuell eine Behandlungssitzung geöffnet.\n\n" +
                            "[Ja] = Text direkt in das offene Behandlungsblatt übernehmen\n" +
                            "[Nein] = Als eigenen gesperrten Dokumentationseintrag (§ 630f BGB) anlegen\n" +
                            "[Abbrechen] = Vorgang abbrechen",
                            "In Dokumentation übernehmen",
                            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                        if (sessionResult == MessageBoxResult.Cancel)
                            return;

                        // Yes appends the text to the open session and returns without saving a
                        // documentation entry; No falls through to create one.
                        if (sessionResult == MessageBoxResult.Yes)
                        {
                            openSession.AppendNoteFromAkte(cleanText);
                            _snackbarService.Show("In Sitzung übernommen", "Die Notiz wurde an das geöffnete Behandlungsblatt angefügt.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.BookAdd24), TimeSpan.FromSeconds(3));
                            return;
                        }
                    }
                    else if (Views.Windows.AppDialog.Show(
                            "Möchtest du diese Notiz als festgeschriebenen Eintrag (§ 630f BGB) in die Behandlungsdokumentation übernehmen?",
                            "In Dokumentation übernehmen",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;

                    // The note text is stored as JSON with empty lab values, service and columns,
                    // and with IsHistoryImport set; ZeitraumVon keeps the original note date while
                    // the timestamps record when the entry was created.
                    var doc = new PatientNoteEntity
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        PatientId = SelectedPatient.Id,
                        Kategorie = "Dokumentation",
                        Inhalt = JsonSerializer.Serialize(new
                        {
                            Content = cleanText,
                            LabValues = Array.Empty<string>(),
                            Service = string.Empty,
                            IsHistoryImport = true,
                            ValueColumns = Array.Empty<object>()
                        }),
                        ZeitraumVon = item.Note.CreatedAt.Date,
                        CreatedAt = DateTime.Now,
                        ModifiedAt = DateTime.Now
                    };

                    await _databaseService.SavePatientNoteAsync(doc);
                    // The patient data is reloaded before selection so PatientDokus contains the
                    // new entry; if it cannot be found, the first entry is selected.
                    await LoadPatientDataAsync(SelectedPatient.Id);
                    SelectedDoku = PatientDokus.FirstOrDefault(d => d.Id == doc.Id) ?? PatientDokus.FirstOrDefault();

                    _snackbarService.Show("In Dokumentation übernommen", "Ein neuer festgeschriebener Dokumentationseintrag (§ 630f BGB) wurde angelegt.", Wpf.Ui.Controls.ControlAppearance.Success, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.DocumentAdd24), TimeSpan.FromSeconds(4));
                }
            }
        }

        /// <summary>
        /// Returns early without a patient or email, and also when the consent check does not
        /// succeed.
        /// </summary>
        private async System.Threading.Tasks.Task EditAndResendEmailAsync(EmailHistoryModel email)
        {
            if (SelectedPatient == null || email == null)
                return;

            var mandateDone = await CheckEmailConsentAsync();
            if (!mandateDone)
                return;

            var attachmentPaths = new List<string>();

            if (!string.IsNullOrWhiteSpace(email.Attachments))
            {
                try
                {
                    var crypto = App.Services.GetRequiredService<ICryptoService>();
                    // The key is fetched once and used to prepare every attachment; a failure
                    // here, or anywhere outside the inner handlers, ends attachment collection
                    // with whatever list has been built so far.
                    string password = crypto.RetrieveAndUnprotectDbKey();

                    // Attachments are a comma-separated list of file names; e.g. "a.pdf, ,b.pdf"
                    // yields "a.pdf" and "b.pdf".
                    var fileNames = email.Attachments.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(f => f.Trim())
                        .Where(f => !string.IsNullOrWhiteSpace(f));

                    foreach (var fileName in fileNames)
                    {
                        string? sourcePath = FindDocumentPath(SelectedPatient.Id, fileName, SelectedPatient.Nachname, SelectedPatient.Vorname);
                        if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                        {
                            try
                            {
                                byte[]? cloudBytes = await _databaseService.DownloadCloudDocumentAsync(SelectedPatient.Id, fileName);
                                if (cloudBytes is { Length: > 0 })
                                {
                                    string targetDir = Path.Combine(
                                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                        "PraxismanagerV2", "Dokumente", SelectedPatient.Id);
                                    if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
                                    // Unlike the document loader, the downloaded file keeps its
                                    // stored name without an added ".aes" suffix.
                                    string targetPath = Path.Combine(targetDir, Path.GetFileName(fileName));
                                    await File.WriteAllBytesAsync(targetPath, cloudBytes);
                                    sourcePath = targetPath;
                                }
                            }
                            catch
                            {
                            }
                        }

                        // Attachments that cannot be found locally or downloaded are skipped, so
                        // the draft may have fewer attachments than the original email.
                        if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                            continue;

                        try
                        {
                            // Only prepared files that actually exist are attached, and a failure
                            // on one attachment does not stop the others.
                            string? prepared = await PrepareAttachmentForEmailAsync(sourcePath, fileName, password);
                            if (!string.IsNullOrEmpty(prepared) && File.Exists(prepared))
                                attachmentPaths.Add(prepared);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            // The patient's current address takes priority over the address the email was
            // originally sent to.
            string to = !string.IsNullOrWhiteSpace(SelectedPatient.Email) ? SelectedPatient.Email : email.ToEmail;

            var editWindow = App.Services.GetRequiredService<Views.Windows.EmailPreviewWindow>();
            // The failure note is passed only for failed emails, so the preview can show why
            // sending failed.
            editWindow.LoadDraft(SelectedPatient.Id,
                to ?? string.Empty,
                email.Subject ?? string.Empty,
                email.Body ?? string.Empty,
                attachmentPaths,
                string.Empty,
                email.IsFailed ? email.Note : null);

            // ShowDialog blocks until the window closes; the reload afterwards runs without being
            // awaited, so this method returns before the patient data is refreshed.
            editWindow.ShowDialog();
            _ = LoadPatientDataAsync(SelectedPatient.Id);
        }

    }
}
