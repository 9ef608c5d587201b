/*
 * Manages a patient's attached documents, plus a few invoice-draft and pass-card states, inside
 * the patients page view model. Imported files are encrypted into a per-patient folder under
 * ApplicationData with an .aes suffix. Each import is recorded as a note of category "Dokument"
 * and uploaded to the cloud on a best-effort basis. Opening, deleting and renaming all start from
 * a note's Inhalt and resolve it to a local file through FindPatientDocumentPath, which probes
 * several folder layouts. Opening falls back to a cloud download when nothing is found locally.
 * Decrypted copies go into fresh temp folders under a cleaned plain name, so the shell or mail
 * client sees a normal extension.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>
        /// Nothing happens when CanSaveData is false, no patient is selected, or none of the paths
        /// names an existing file. Paths are deduplicated case-insensitively. Each file is handled
        /// on its own: oversized files and per-file exceptions are collected during the loop.
        /// Results are reported only after the loop, in at most one snackbar and two dialogs, so
        /// one bad file does not stop the others.
        /// </summary>
        public async Task ImportDocumentFilesAsync(IEnumerable<string> filePaths)
        {
            if (!CanSaveData()) return;
            var patient = SelectedPatient;
            if (patient == null || filePaths == null) return;

            var files = filePaths.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (files.Count == 0) return;

            var tooLarge = new System.Collections.Generic.List<string>();
            var errors = new System.Collections.Generic.List<string>();
            int importedCount = 0;
            // The target is ApplicationData/…/Dokumente/<patient id>, which is the first location
            // FindPatientDocumentPath probes, so imported files are found again without a search.
            string targetDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente", patient.Id);
            if (!System.IO.Directory.Exists(targetDir)) System.IO.Directory.CreateDirectory(targetDir);

            string dbKey;
            // The key is fetched once before the loop. If that fails, an error dialog is shown and
            // the method returns before any file is encrypted or any note is written.
            try
            {
                var cryptoService = App.Services.GetRequiredService<ICryptoService>();
                dbKey = cryptoService.RetrieveAndUnprotectDbKey();
            }
            catch (Exception ex)
            {
                PraxismanagerV2.Views.Windows.AppDialog.Show($"Fehler beim Entsperren des Schlüssels:\n{ex.Message}", "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            foreach (var rawPath in files)
            {
                string rawName = System.IO.Path.GetFileName(rawPath);
                try
                {
                    var fileInfo = new System.IO.FileInfo(rawPath);
                    // 26214400 bytes is 25 × 1024 × 1024, the 25 MB limit named in the dialog
                    // below. Files above it are skipped and listed rather than counted as errors.
                    if (fileInfo.Length > 26214400L)
                    {
                        tooLarge.Add(rawName);
                        continue;
                    }

                    string originalFileName = rawName;
                    string targetPath = System.IO.Path.Combine(targetDir, $"{originalFileName}.aes");

                    // This loop avoids collisions. If "report.pdf.aes" exists, it tries "report
                    // (1).pdf.aes", then "report (2).pdf.aes", and so on. The name is rebuilt from
                    // the source file each round, so suffixes never stack. originalFileName keeps
                    // the chosen name for the note.
                    int counter = 1;
                    while (System.IO.File.Exists(targetPath))
                    {
                        string nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(rawPath);
                        string extension = System.IO.Path.GetExtension(rawPath);
                        originalFileName = $"{nameWithoutExt} ({counter}){extension}";
                        targetPath = System.IO.Path.Combine(targetDir, $"{originalFileName}.aes");
                        counter++;
                    }

                    // Encryption runs before the note is saved. A failure here therefore leaves no
                    // note pointing at a missing file, and the exception lands in the per-file
                    // catch below.
                    await PraxismanagerV2.Helpers.FileSecurityHelper.EncryptFileAsync(rawPath, targetPath, dbKey);

                    // The note stores just the encrypted file name, with .aes, as plain text in
                    // Inhalt. Readers further down also accept a JSON envelope through
                    // CloudDocumentNoteHelper.
                    var doc = new PatientNoteEntity
                    {
                        PatientId = patient.Id,
                        Kategorie = "Dokument",
                        Inhalt = $"{originalFileName}.aes",
                        CreatedAt = System.DateTime.Now
                    };

                    await _databaseService.SavePatientNoteAsync(doc);
                    // The note is inserted at the top for immediate display; SortDocuments after
                    // the loop gives the list its final order.
                    PatientDocuments.Insert(0, doc);
                    importedCount++;

                    // The upload sends the already encrypted bytes, read back from the target
                    // file. Any failure is swallowed, so the local file and note count as imported
                    // even without a cloud copy.
                    try
                    {
                        await _databaseService.UploadCloudDocumentAsync(
                            patient.Id,
                            doc.Inhalt,
                            await System.IO.File.ReadAllBytesAsync(targetPath));
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    errors.Add($"{rawName}: {ex.Message}");
                }
            }

            if (importedCount > 0)
            {
                SortDocuments();
                // A single successful import shows no snackbar; only two or more are announced.
                if (importedCount > 1)
                {
                    _snackbarService.Show("Dokumente gespeichert", $"{importedCount} Dateien wurden verschlüsselt hinzugefügt.",
                        ControlAppearance.Success, new SymbolIcon(SymbolRegular.DocumentAdd24), TimeSpan.FromSeconds(3));
                }
            }

            if (tooLarge.Count > 0)
            {
                // The short wording is used only when exactly one file was given and it was too
                // large. Otherwise every skipped name is listed on its own bullet line.
                PraxismanagerV2.Views.Windows.AppDialog.Show(
                    tooLarge.Count == 1 && files.Count == 1
                        ? "Die ausgewählte Datei ist zu groß (Max. 25 MB erlaubt).\n\nBitte wähle eine kleinere Datei aus."
                        : $"Folgende Datei(en) überschreiten das Limit von 25 MB und wurden übersprungen:\n• {string.Join("\n• ", tooLarge)}",
                    "Datei zu groß",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }

            // Each entry is prefixed with its file name and may come from encryption, saving the
            // note, or anything else thrown for that file.
            if (errors.Count > 0)
            {
                PraxismanagerV2.Views.Windows.AppDialog.Show($"Fehler beim Verschlüsseln:\n{string.Join("\n", errors)}", "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the generator modally for the selected patient and template, then reloads that
        /// patient. The id is captured before the dialog so the reload targets the same patient
        /// even if the selection changed. A cleared selection is restored to the patient. The
        /// reload task is not awaited.
        /// </summary>
        [RelayCommand]
        private void GenerateFromTemplate()
        {
            if (!CanSaveData()) return;
            var patient = SelectedPatient;
            var tmpl = SelectedTemplate;
            if (patient == null || tmpl == null) return;

            string? currentPatientId = patient.Id;

            var win = new PraxismanagerV2.Views.Windows.DocumentGeneratorWindow(patient, tmpl, _databaseService);
            win.ShowDialog();

            if (SelectedPatient == null) SelectedPatient = patient;
            _ = LoadPatientDataAsync(currentPatientId);
        }

        /// <summary>
        /// Instance wrapper over the static lookup, used by delete and rename.
        /// </summary>
        protected string FindDocumentPath(string patientId, string fileName, string patientNachname, string patientVorname)
        {
            return FindPatientDocumentPath(patientId, fileName, patientNachname, patientVorname);
        }

        /// <summary>
        /// Findet den lokalen Pfad zu einem Patientendokument anhand von ID und Dateiname.
        /// Berücksichtigt verschlüsselte .aes-Dateien in allen bekannten Speicherorten.
        /// </summary>
        public static string FindPatientDocumentPath(string patientId, string fileName, string patientNachname, string patientVorname)
        {
            // Tries the path as given, then with .aes appended, then, when it ends in .aes,
            // without it. Returns the first existing path or an empty string. Example: "a.pdf"
            // checks "a.pdf", then "a.pdf.aes". "a.pdf.aes" checks "a.pdf.aes", "a.pdf.aes.aes",
            // then "a.pdf".
            string Check(string path)
            {
                if (System.IO.File.Exists(path)) return path;
                if (System.IO.File.Exists(path + ".aes")) return path + ".aes";
                if (path.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase))
                {
                    string plainPath = path.Substring(0, path.Length - 4);
                    if (System.IO.File.Exists(plainPath)) return plainPath;
                }
                return string.Empty;
            }

            // A blank name returns empty at once, before any folder is probed.
            if (string.IsNullOrWhiteSpace(fileName)) return string.Empty;

            string app = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "PraxismanagerV2");
            string data = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            // baseName is the name without a trailing .aes. Each location is probed with both
            // forms, and Check adds or strips .aes as well, so stored and older spellings both
            // match.
            string baseName = fileName.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase)
                ? fileName.Substring(0, fileName.Length - 4)
                : fileName;

            // Locations are probed in a fixed order and the first hit wins. A file under
            // ApplicationData/Dokumente therefore shadows a same-named file in any later location.
            string r;
            // 1. Neuer Standardort (ApplicationData/Dokumente/{id})
            r = Check(System.IO.Path.Combine(data, "Dokumente", patientId, fileName)); if (!string.IsNullOrEmpty(r)) return r;
            r = Check(System.IO.Path.Combine(data, "Dokumente", patientId, baseName)); if (!string.IsNullOrEmpty(r)) return r;

            // 2. MyDocuments Dokumente-Ordner (alte Upload-Methode)
            r = Check(System.IO.Path.Combine(app, "Dokumente", patientId, fileName)); if (!string.IsNullOrEmpty(r)) return r;
            r = Check(System.IO.Path.Combine(app, "Dokumente", patientId, baseName)); if (!string.IsNullOrEmpty(r)) return r;

            // 3. MyDocuments Rechnungen-Ordner
            r = Check(System.IO.Path.Combine(app, "Rechnungen", fileName)); if (!string.IsNullOrEmpty(r)) return r;
            // This also probes the MyDocuments app folder root itself.
            r = Check(System.IO.Path.Combine(app, fileName)); if (!string.IsNullOrEmpty(r)) return r;

            // 4. Patienten-Sync-Ordner (Nachname_Vorname_ID)
            string safeLastName = string.Join("_", (patientNachname ?? string.Empty).Split(System.IO.Path.GetInvalidFileNameChars()));
            string safeFirstName = string.Join("_", (patientVorname ?? string.Empty).Split(System.IO.Path.GetInvalidFileNameChars()));
            string folderName = $"{safeLastName}_{safeFirstName}_{patientId}";
            r = Check(System.IO.Path.Combine(app, "Patienten", folderName, fileName)); if (!string.IsNullOrEmpty(r)) return r;
            r = Check(System.IO.Path.Combine(app, "Patienten", folderName, baseName)); if (!string.IsNullOrEmpty(r)) return r;
            r = Check(System.IO.Path.Combine(data, "Patienten", folderName, fileName)); if (!string.IsNullOrEmpty(r)) return r;
            r = Check(System.IO.Path.Combine(data, "Patienten", folderName, baseName)); if (!string.IsNullOrEmpty(r)) return r;

            // 5. Fallback-Suche: Patientenordner mit der Patienten-ID im Namen durchsuchen
            if (!string.IsNullOrWhiteSpace(patientId))
            {
                // As a last resort, this searches any folder under Patienten in either root whose
                // name ends in "_" plus the id. That way a folder is found even when its name part
                // differs from the current names. I/O errors for one root are ignored and the next
                // root is tried.
                foreach (string root in new[] { app, data })
                {
                    try
                    {
                        string patientsRoot = System.IO.Path.Combine(root, "Patienten");
                        if (System.IO.Directory.Exists(patientsRoot))
                        {
                            foreach (var dir in System.IO.Directory.GetDirectories(patientsRoot, "*_" + patientId, System.IO.SearchOption.TopDirectoryOnly))
                            {
                                r = Check(System.IO.Path.Combine(dir, fileName)); if (!string.IsNullOrEmpty(r)) return r;
                                r = Check(System.IO.Path.Combine(dir, baseName)); if (!string.IsNullOrEmpty(r)) return r;
                            }
                        }
                    }
                    catch { }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Resolves, re-downloads, and decrypts a patient document (.aes) to a plain local path.
        /// </summary>
        public static async System.Threading.Tasks.Task<string?> ResolveAndDecryptPatientDocumentAsync(IDatabaseService databaseService, PatientEntity patient, PatientNoteEntity doc)
        {
            // Returns null for an empty note or when no file can be found or downloaded. Download
            // errors are swallowed, but key retrieval and decryption errors propagate to the
            // caller. The result is either the local file itself, when judged unencrypted, or a
            // decrypted copy in a new temp folder.
            if (patient == null || doc == null || string.IsNullOrWhiteSpace(doc.Inhalt)) return null;

            // TryExtractFileName reads the name from an envelope note; for plain-text notes the
            // trimmed Inhalt is the name. A note starting with "{" whose name lacks .aes gets it
            // appended, for example "x.pdf" becomes "x.pdf.aes". Plain-text names are kept as they
            // are.
            string effectiveFileName = PraxismanagerV2.Helpers.CloudDocumentNoteHelper.TryExtractFileName(doc.Inhalt) ?? doc.Inhalt.Trim();
            if (!effectiveFileName.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase) &&
                doc.Inhalt.TrimStart().StartsWith("{", System.StringComparison.Ordinal))
            {
                effectiveFileName += ".aes";
            }

            string path = FindPatientDocumentPath(patient.Id, effectiveFileName, patient.Nachname, patient.Vorname);

            // Auto-download from the cloud if not cached locally
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                // The progress window appears only when no local file exists. It is closed in
                // finally, whether the download succeeds, returns nothing or throws.
                var progressWin = new PraxismanagerV2.Views.Windows.CloudProgressWindow(
                    "Dokument laden",
                    "Lade verschlüsseltes Dokument aus der Praxis-Cloud...",
                    true);
                progressWin.Show();
                try
                {
                    // The cloud is asked first for the resolved name. If that returns nothing and
                    // the name ends in .aes, it is asked again for the name without .aes.
                    byte[]? cloudBytes = await databaseService.DownloadCloudDocumentAsync(patient.Id, effectiveFileName, null);
                    if (cloudBytes == null || cloudBytes.Length == 0)
                    {
                        if (effectiveFileName.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase))
                        {
                            string plainName = effectiveFileName.Substring(0, effectiveFileName.Length - 4);
                            cloudBytes = await databaseService.DownloadCloudDocumentAsync(patient.Id, plainName, null);
                        }
                    }

                    if (cloudBytes != null && cloudBytes.Length > 0)
                    {
                        string localDir = System.IO.Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                            "PraxismanagerV2", "Dokumente", patient.Id);
                        if (!System.IO.Directory.Exists(localDir)) System.IO.Directory.CreateDirectory(localDir);

                        // The bytes are stored under the resolved name in the standard
                        // ApplicationData folder, overwriting any file of that name, so the next
                        // lookup finds them at its first location.
                        string downloadedPath = System.IO.Path.Combine(localDir, System.IO.Path.GetFileName(effectiveFileName));
                        await System.IO.File.WriteAllBytesAsync(downloadedPath, cloudBytes);
                        path = downloadedPath;
                        progressWin.SetProgress(100, "Heruntergeladen!");
                    }
                }
                catch { }
                finally
                {
                    progressWin.Close();
                }
            }

            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;

            string pathToOpen = path;
            // A path ending in .aes counts as encrypted. A path without .aes counts as encrypted
            // only when its extension is .pdf, it has at least four bytes, and those bytes do not
            // read "%PDF". A read error leaves the file treated as plain.
            bool isEncrypted = path.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase);

            // Prüfung: Falls die Datei nicht .aes hat, aber ein gültiger PDF-Header ("%PDF") fehlt,
            // ist sie verschlüsselt!
            if (!isEncrypted && System.IO.File.Exists(path))
            {
                try
                {
                    using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        byte[] header = new byte[4];
                        if (fs.Read(header, 0, 4) == 4 && System.IO.Path.GetExtension(path).ToLowerInvariant() == ".pdf")
                        {
                            if (header[0] != (byte)'%' || header[1] != (byte)'P' || header[2] != (byte)'D' || header[3] != (byte)'F')
                            {
                                isEncrypted = true;
                            }
                        }
                    }
                }
                catch { }
            }

            if (isEncrypted)
            {
                // plainName becomes the name of the decrypted copy. It is the resolved name
                // without .aes, or else the file name without its last extension. ext comes from
                // that name, then from the path, and becomes .pdf when it is .aes or empty.
                // Example: "befund.aes" gives "befund", ext ".aes" from the path, which is
                // replaced by ".pdf", giving "befund.pdf".
                string plainName = effectiveFileName.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase)
                    ? effectiveFileName.Substring(0, effectiveFileName.Length - 4)
                    : System.IO.Path.GetFileNameWithoutExtension(path);

                string ext = System.IO.Path.GetExtension(plainName);
                if (string.IsNullOrEmpty(ext)) ext = System.IO.Path.GetExtension(path);
                if (ext.Equals(".aes", System.StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(ext)) ext = ".pdf";
                if (!plainName.EndsWith(ext, System.StringComparison.OrdinalIgnoreCase)) plainName += ext;
                // Invalid file-name characters become underscores before the name is combined into
                // a path.
                plainName = string.Join("_", plainName.Split(System.IO.Path.GetInvalidFileNameChars()));

                var cryptoService = App.Services.GetRequiredService<ICryptoService>();
                string dbKey = cryptoService.RetrieveAndUnprotectDbKey();
                // The decrypted temp file is moved into a new GUID-named folder under the plain
                // name. The opened file therefore shows a readable name, and parallel openings
                // never clash. If the move fails, the unnamed temp file is returned instead.
                string tempDecryptedPath = await PraxismanagerV2.Helpers.FileSecurityHelper.DecryptToTempFileAsync(path, dbKey, ext);

                try
                {
                    string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SolreTo_Doc_" + System.Guid.NewGuid().ToString("N"));
                    System.IO.Directory.CreateDirectory(tempDir);
                    string namedPath = System.IO.Path.Combine(tempDir, plainName);
                    System.IO.File.Move(tempDecryptedPath, namedPath, true);
                    pathToOpen = namedPath;
                }
                catch
                {
                    pathToOpen = tempDecryptedPath;
                }
            }

            return pathToOpen;
        }

        /// <summary>
        /// Entschlüsselt ein Dokument aus einer PatientNoteEntity, lädt es bei Bedarf
        /// in einen temporären Ordner und öffnet es in der Standard-App des Systems.
        /// </summary>
        public static async System.Threading.Tasks.Task OpenPatientDocumentByNoteAsync(IDatabaseService databaseService, PatientEntity patient, PatientNoteEntity doc)
        {
            // Every exception from resolving, decrypting or starting the process ends in an error
            // dialog and does not reach the command.
            if (patient == null || doc == null) return;

            try
            {
                string? pathToOpen = await ResolveAndDecryptPatientDocumentAsync(databaseService, patient, doc);

                if (!string.IsNullOrEmpty(pathToOpen) && System.IO.File.Exists(pathToOpen))
                {
                    // UseShellExecute lets the shell choose the default application by file
                    // extension, which is why the decrypted copy carries a real extension.
                    Process.Start(new ProcessStartInfo(pathToOpen) { UseShellExecute = true });
                    return;
                }

                // Check if it is an invoice reference
                if (doc.Inhalt.StartsWith("RE-") || doc.Inhalt.Contains("Zahlungserinnerung") || doc.Inhalt.Contains("Mahnung") || doc.Inhalt.Contains("Storno"))
                {
                    // This is reached only when no file was resolved. Notes starting with "RE-" or
                    // containing "Zahlungserinnerung", "Mahnung" or "Storno" get this explanation
                    // instead of the not-found warning below.
                    PraxismanagerV2.Views.Windows.AppDialog.Show(
                        "Dies ist eine Rechnung oder Mahnung.\n\nAus Datenschutzgründen haben wir diese Dateien von der Festplatte gelöscht, da sie nun in Echtzeit generiert werden.\n\nBitte öffne oder versende Rechnungen künftig direkt über den Tab 'Rechnungen' oder 'Buchhaltung'.\n\nTipp: Du kannst diesen alten Verweis hier in der Akte mit dem roten Mülleimer löschen, da er nicht mehr benötigt wird.",
                        "Hinweis zu Rechnungen",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    return;
                }

                PraxismanagerV2.Views.Windows.AppDialog.Show("Die Datei wurde auf der Festplatte nicht gefunden.", "Fehlt", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            catch (System.Exception ex)
            {
                PraxismanagerV2.Views.Windows.AppDialog.Show($"Dokument konnte nicht geöffnet werden:\n{ex.Message}", "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Produces a plain copy in a fresh temp folder, named after the stored name without .aes,
        /// from a path and key the caller has already resolved. ext prefers the real file's
        /// extension after dropping .aes, then the stored name's, then .pdf. Example: actual
        /// "x.pdf.aes" with stored "Scan.aes" gives ext ".pdf" and the attachment "Scan.pdf".
        /// </summary>
        protected async Task<string?> PrepareAttachmentForEmailAsync(string actualFilePath, string dbFileName, string dbKey)
        {
            bool isEncrypted = actualFilePath.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase);

            string plainName = dbFileName;
            if (plainName.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase))
            {
                plainName = plainName.Substring(0, plainName.Length - 4);
            }

            string ext = System.IO.Path.GetExtension(actualFilePath);
            if (isEncrypted)
            {
                ext = System.IO.Path.GetExtension(actualFilePath.Substring(0, actualFilePath.Length - 4));
            }
            if (string.IsNullOrEmpty(ext))
            {
                ext = System.IO.Path.GetExtension(plainName);
            }
            if (string.IsNullOrEmpty(ext))
            {
                ext = ".pdf";
            }

            // Prüfung: Falls die Datei nicht .aes hat, aber ein gültiger PDF-Header ("%PDF") fehlt,
            // ist sie verschlüsselt!
            if (!isEncrypted && System.IO.File.Exists(actualFilePath))
            {
                try
                {
                    // FileShare.ReadWrite lets the header be read even while another process holds
                    // the file open for writing.
                    using (var fs = new System.IO.FileStream(actualFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        byte[] header = new byte[4];
                        if (fs.Read(header, 0, 4) == 4 && ext.Equals(".pdf", System.StringComparison.OrdinalIgnoreCase))
                        {
                            if (header[0] != (byte)'%' || header[1] != (byte)'P' || header[2] != (byte)'D' || header[3] != (byte)'F')
                            {
                                isEncrypted = true;
                            }
                        }
                    }
                }
                catch { }
            }

            if (!plainName.EndsWith(ext, System.StringComparison.OrdinalIgnoreCase))
            {
                plainName = plainName + ext;
            }
            plainName = string.Join("_", plainName.Split(System.IO.Path.GetInvalidFileNameChars()));

            string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"SolreToAttachments_{Guid.NewGuid():N}");
            System.IO.Directory.CreateDirectory(tempDir);
            string finalPath = System.IO.Path.Combine(tempDir, plainName);

            // Encrypted input is decrypted to a temp file, copied to the named path, and the temp
            // file is then deleted on a best-effort basis. Plain input is copied unchanged.
            // Decryption and copy errors propagate to the caller.
            if (isEncrypted)
            {
                string decrypted = await PraxismanagerV2.Helpers.FileSecurityHelper.DecryptToTempFileAsync(actualFilePath, dbKey, ext);
                System.IO.File.Copy(decrypted, finalPath, true);
                try { System.IO.File.Delete(decrypted); } catch { }
            }
            else
            {
                System.IO.File.Copy(actualFilePath, finalPath, true);
            }

            return finalPath;
        }

        [RelayCommand]
        private async Task OpenDocumentAsync(PatientNoteEntity doc)
        {
            // Delegates to the static opener with the selected patient; a missing note or
            // selection does nothing.
            if (SelectedPatient == null || doc == null) return;
            await OpenPatientDocumentByNoteAsync(_databaseService, SelectedPatient, doc);
        }

        [RelayCommand]
        private async Task DeleteDocumentAsync(PatientNoteEntity doc)
        {
            // Deletion happens only after a Yes. The local file and cloud copy are removed
            // best-effort, with each failure ignored. After that the note is deleted and taken off
            // the list. If deleting the note throws, the list keeps the entry.
            if (!CanSaveData()) return;
            if (SelectedPatient == null || doc == null) return;

            var result = PraxismanagerV2.Views.Windows.AppDialog.Show("Möchtest du dieses Dokument wirklich aus der Akte (und von der Festplatte) löschen?", "Löschen", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // Envelope notes use the extracted name, other notes use Inhalt as stored.
                // FindDocumentPath's .aes handling then matches either spelling on disk.
                string fileName = PraxismanagerV2.Helpers.CloudDocumentNoteHelper.TryExtractFileName(doc.Inhalt)
                    ?? doc.Inhalt;

                // Lokale Datei löschen
                try
                {
                    string path = FindDocumentPath(SelectedPatient.Id, fileName, SelectedPatient.Nachname, SelectedPatient.Vorname);
                    if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                        System.IO.File.Delete(path);
                }
                catch { }

                // Auch aus der Cloud löschen
                try { await _databaseService.DeleteCloudDocumentAsync(SelectedPatient.Id, fileName); }
                catch { }

                await _databaseService.DeletePatientNoteAsync(doc);
                PatientDocuments.Remove(doc);
            }
        }

        [RelayCommand]
        private void ShowRenameOverlay(PatientNoteEntity doc)
        {
            // The note is kept in _documentToRename, which the confirm and cancel commands read
            // and clear. The edit box is filled with the display name without its extension.
            if (doc == null) return;
            _documentToRename = doc;
            DocumentRenameText = PraxismanagerV2.Helpers.CloudDocumentNoteHelper.ExtractDisplayFileName(doc.Inhalt, stripExtension: true);
            IsRenameOverlayVisible = true;
        }

        [RelayCommand]
        private void CancelRenameDocument()
        {
            IsRenameOverlayVisible = false;
            _documentToRename = null;
        }

        [RelayCommand]
        private async Task ConfirmRenameDocumentAsync()
        {
            // Only the stem is edited; the original extension chain is kept. Example:
            // "Befund.pdf.aes" gives the suffix ".pdf.aes", so entering "Bericht" yields
            // "Bericht.pdf.aes".
            if (!CanSaveData()) return;
            if (_documentToRename == null || SelectedPatient == null) return;
            if (string.IsNullOrWhiteSpace(DocumentRenameText)) return;

            string originalName = PraxismanagerV2.Helpers.CloudDocumentNoteHelper.TryExtractFileName(_documentToRename.Inhalt)
                ?? _documentToRename.Inhalt;
            string suffix = "";

            string baseName = originalName;
            if (baseName.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase))
            {
                suffix = ".aes";
                baseName = baseName.Substring(0, baseName.Length - 4);
            }
            // lastDot > 0 means a name whose only dot is its first character, such as ".hidden",
            // keeps no extension part.
            int lastDot = baseName.LastIndexOf('.');
            if (lastDot > 0)
            {
                suffix = baseName.Substring(lastDot) + suffix;
            }

            string newFileName = DocumentRenameText.Trim() + suffix;

            // When the new name equals the old one, nothing is written, but the overlay is still
            // closed below.
            if (originalName != newFileName)
            {
                string oldPath = FindDocumentPath(SelectedPatient.Id, originalName, SelectedPatient.Nachname, SelectedPatient.Vorname);
                if (!string.IsNullOrEmpty(oldPath) && System.IO.File.Exists(oldPath))
                {
                    string? directory = System.IO.Path.GetDirectoryName(oldPath);
                    // If the file on disk ends in .aes but the new name does not, .aes is added to
                    // the disk name only. newFileName, which goes into the note and the cloud
                    // call, stays without it.
                    bool wasEncrypted = oldPath.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase) && !newFileName.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase);
                    string effectiveNewFileName = wasEncrypted ? newFileName + ".aes" : newFileName;
                    string newPath = System.IO.Path.Combine(directory!, effectiveNewFileName);

                    int counter = 1;
                    // This loop appends " (1)", " (2)" and so on to the entered stem before the
                    // suffix, for example "Bericht (1).pdf.aes". It also updates newFileName, so
                    // the note and the cloud rename use the final name.
                    while (System.IO.File.Exists(newPath))
                    {
                        string nameWithoutExt = DocumentRenameText.Trim();
                        newFileName = $"{nameWithoutExt} ({counter}){suffix}";
                        effectiveNewFileName = wasEncrypted ? newFileName + ".aes" : newFileName;
                        newPath = System.IO.Path.Combine(directory!, effectiveNewFileName);
                        counter++;
                    }

                    try
                    {
                        System.IO.File.Move(oldPath, newPath);

                        // After the main move, a plain file of the old name under
                        // MyDocuments/…/Dokumente/<id> is renamed along. This happens only when it
                        // is not the file just moved and the new plain name is free; failures here
                        // are ignored.
                        string appDocDir = System.IO.Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                            "PraxismanagerV2", "Dokumente", SelectedPatient.Id);
                        string oldPlainPath = System.IO.Path.Combine(appDocDir,
                            originalName.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase) ? originalName.Substring(0, originalName.Length - 4) : originalName);
                        string newPlainPath = System.IO.Path.Combine(appDocDir,
                            newFileName.EndsWith(".aes", System.StringComparison.OrdinalIgnoreCase) ? newFileName.Substring(0, newFileName.Length - 4) : newFileName);

                        if (!System.String.Equals(oldPlainPath, oldPath, System.StringComparison.OrdinalIgnoreCase) &&
                            System.IO.File.Exists(oldPlainPath) && !System.IO.File.Exists(newPlainPath))
                        {
                            try { System.IO.File.Move(oldPlainPath, newPlainPath); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed main move returns before the note or cloud is changed and
                        // leaves the overlay open with the entered text.
                        PraxismanagerV2.Views.Windows.AppDialog.Show($"Die Datei konnte nicht umbenannt werden. Möglicherweise ist sie noch in einem anderen Programm geöffnet.\n\nFehler: {ex.Message}", "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        return;
                    }
                }

                // The note is updated even when no local file was found, so a document known only
                // to the cloud is still renamed. UpdateFileNamePreservingEnvelope keeps any JSON
                // wrapper around the name.
                _documentToRename.Inhalt = PraxismanagerV2.Helpers.CloudDocumentNoteHelper.UpdateFileNamePreservingEnvelope(
                    _documentToRename.Inhalt,
                    newFileName);
                _documentToRename.ModifiedAt = System.DateTime.Now;
                await _databaseService.SavePatientNoteAsync(_documentToRename);

                // Auch bei der Cloud umbenennen
                try { await _databaseService.RenameCloudDocumentAsync(SelectedPatient.Id, originalName, newFileName); }
                catch { }

                SortDocuments();
            }

            IsRenameOverlayVisible = false;
            _documentToRename = null;
        }

        private void UpdateHeldInvoicesBadgeState()
        {
            // A null collection counts as zero. The badge shows only when drafts exist and
            // invoices can be created here. The text is singular for one, plural above one and
            // empty at zero.
            int count = HeldInvoices?.Count ?? 0;

            HeldInvoicesCount = count;

            HasHeldInvoices = count > 0 && CanCreateInvoicesHere;

            HeldInvoicesBadgeText = count switch
            {
                1 => "1 Entwurf offen",
                > 1 => $"{count} Entwürfe offen",
                _ => string.Empty
            };
        }

        [RelayCommand]
        private void OpenDraftsTab()
        {
            // The tab switch is ignored when invoice creation is not available on this page.
            if (CanCreateInvoicesHere)
                SelectedTabIndex = DraftsTabIndex;
        }

        private void UpdatePrimaryPassCardState()
        {
            // The primary card is the first active card, otherwise the first card of any kind,
            // otherwise null. Badge text comes only from an active card.
            var active = PatientPassCards.FirstOrDefault(c => c.IsActive);
            PrimaryPassCard = active ?? PatientPassCards.FirstOrDefault();
            HasActivePassCard = active is not null;
            ActivePassCardBadgeText = active?.ProgressText ?? string.Empty;
        }

        private bool CheckPassCardPremiumAccess()
        {
            // Pass cards require IsLaborUnlocked. Without it a snackbar explains the restriction
            // and false is returned, so the caller stops.
            if (!IsLaborUnlocked)
            {
                _snackbarService.Show(
                    "Premium-Funktion",
                    "5er-/10er-Karten & Behandlungsserien sind ab der Premium-Edition verfügbar.",
                    ControlAppearance.Caution,
                    new SymbolIcon(SymbolRegular.Lock24),
                    TimeSpan.FromSeconds(4));
                return false;
            }
            return true;
        }

        [RelayCommand]
        private async Task OpenPassCardsWindowAsync()
        {
            // After the modal window closes, the patient's data is reloaded. The window's flags
            // then choose a follow-up, and a prepaid invoice for a newly created card takes
            // precedence over a collective invoice. SelectedPatient is checked again after each
            // await, since the selection can change meanwhile.
            if (SelectedPatient is null) return;
            if (!CheckPassCardPremiumAccess()) return;

            var win = new PraxismanagerV2.Views.Windows.PatientPassCardWindow(SelectedPatient, _databaseService);

            // The main window becomes the owner only when it exists and is not this window itself.
            if (System.Windows.Application.Current?.MainWindow is not null &&
                System.Windows.Application.Current.MainWindow != win)
            {
                win.Owner = System.Windows.Application.Current.MainWindow;
            }

            win.ShowDialog();

            if (SelectedPatient is not null)
                await LoadPatientDataAsync(SelectedPatient.Id);

            if (win.OpenPrepaidInvoiceRequested && win.CreatedCardForInvoice is not null && SelectedPatient is not null)
            {
                // The invoices view model receives the patient and the new card before navigation
                // switches to the invoices page.
                await App.Services.GetRequiredService<InvoicesViewModel>()
                    .PrepareForPrepaidPassCardAsync(SelectedPatient, win.CreatedCardForInvoice);

                _navigationService.Navigate(typeof(PraxismanagerV2.Views.Pages.InvoicesPage));
            }
            else if (win.OpenSammelrechnungRequested && SelectedPatient is not null)
            {
                // After the collective invoice is created, the patient's data is reloaded a second
                // time so the page reflects it.
                await CreateSammelrechnungAsync();

                if (SelectedPatient is not null)
                    await LoadPatientDataAsync(SelectedPatient.Id);
            }
        }
    }
}
