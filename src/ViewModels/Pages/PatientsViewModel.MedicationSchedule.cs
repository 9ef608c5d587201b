/*
 * Archives scanned lab-report files into the selected patient's encrypted document store, and
 * renders the patient's active medication plan as a PDF and opens it. The archive path encrypts
 * each accepted file into a per-patient AppData folder, saves a "Dokument" note entity to the
 * database, adds it to PatientDocuments and then tries a cloud upload. The print command filters
 * PatientMedications down to active entries and splits them into regular, as-needed and
 * mixture-with-recipe lists. It then renders those lists on a background thread. Both operations
 * read SelectedPatient and do nothing when it is null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;
using QRCoder;
using System.Diagnostics;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;
using Microsoft.Win32;
using Ical.Net;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;
using Ical.Net.CalendarComponents;
using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>
        /// Returns how many files were actually archived. Skipped files are not counted, and any
        /// exception outside the upload block is swallowed, so files archived before the failure
        /// stay saved and counted.
        /// </summary>
        private async Task<int> ArchiveScannedFilesToPatientDocumentsAsync(IReadOnlyList<string> filePaths, DateTime reportDate)
        {
            if (SelectedPatient == null || filePaths == null || filePaths.Count == 0)
                return 0;

            int savedCount = 0;

            try
            {
                var cryptoService = App.Services.GetRequiredService<ICryptoService>();
                // The key is fetched once and reused for every file in the batch.
                var dbKey = cryptoService.RetrieveAndUnprotectDbKey();
                var targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente", SelectedPatient.Id);
                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);

                // 25 MiB is 26,214,400 bytes; larger files are skipped without notice.
                const long maxBytes = 25L * 1024 * 1024;

                foreach (var srcPath in filePaths)
                {
                    // Blank or missing paths are skipped rather than failing the batch.
                    if (string.IsNullOrWhiteSpace(srcPath) || !File.Exists(srcPath))
                        continue;

                    var info = new FileInfo(srcPath);
                    if (info.Length > maxBytes)
                        continue;

                    var ext = Path.GetExtension(srcPath);
                    var rawBaseName = Path.GetFileNameWithoutExtension(srcPath);

                    // Benennung: "Laborbefund_" + Befunddatum + "_" + ursprünglicher Dateiname
                    // `Laborbefund_2026-05-10_Patientenname Laborbefunde.pdf`
                    var preferredName = rawBaseName.StartsWith("Laborbefund", StringComparison.OrdinalIgnoreCase)
                                         ? rawBaseName + ext
                                         : $"Laborbefund_{reportDate:yyyy-MM-dd}_{rawBaseName}{ext}";

                    // Doppelsicherung: bereits vorhandenen Befundnamen nicht doppelt archivieren
                    var alreadyExists = PatientDocuments != null && PatientDocuments.Any(d =>
                        string.Equals(d.Inhalt, preferredName + ".aes", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(d.Inhalt, Path.GetFileName(srcPath) + ".aes", StringComparison.OrdinalIgnoreCase));
                    // The check compares, case-insensitively, both the prefixed name and the
                    // original file name plus ".aes" against the documents already loaded in
                    // PatientDocuments only.
                    if (alreadyExists)
                        continue;

                    // Bei seltenen Namenskollisionen Suffix hinzufügen
                    var finalFileName = preferredName;
                    var targetPath = Path.Combine(targetDir, finalFileName + ".aes");
                    int guard = 1;
                    // The suffix is always built from preferredName, so counters do not stack. For
                    // example, "Laborbefund_2026-05-10_Scan.pdf" becomes
                    // "Laborbefund_2026-05-10_Scan (1).pdf", then "(2)", until no ".aes" file with
                    // that name exists.
                    while (File.Exists(targetPath))
                    {
                        finalFileName = $"{Path.GetFileNameWithoutExtension(preferredName)} ({guard}){ext}";
                        targetPath = Path.Combine(targetDir, finalFileName + ".aes");
                        guard++;
                    }

                    // Encryption runs before the database save, so a note is only recorded for a
                    // file that was written.
                    await FileSecurityHelper.EncryptFileAsync(srcPath, targetPath, dbKey);

                    var doc = new PatientNoteEntity
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        PatientId = SelectedPatient.Id,
                        Kategorie = "Dokument",
                        Inhalt = finalFileName + ".aes",
                        CreatedAt = DateTime.Now
                    };
                    await _databaseService.SavePatientNoteAsync(doc);
                    // Inserting at index 0 keeps the newest document at the top of the list.
                    PatientDocuments?.Insert(0, doc);
                    savedCount++;

                    // Cloud-Sync optional; Fehler werden ignoriert
                    try
                    {
                        // The bytes uploaded are the encrypted file read back from targetPath, not
                        // the plain source.
                        await _databaseService.UploadCloudDocumentAsync(SelectedPatient.Id, doc.Inhalt, await File.ReadAllBytesAsync(targetPath));
                    }
                    catch { /* niemals den primären Ablauf blockieren */ }
                }
            }
            catch (Exception)
            {
            }

            return savedCount;
        }

        /// <summary>
        /// Builds a file-name-safe segment. For example, " Müller/Schmidt " is trimmed, split on
        /// the invalid '/', and joined as "Müller_Schmidt". Runs of invalid characters collapse
        /// into one underscore because empty pieces are dropped. Spaces become underscores, and the
        /// result is cut to 48 characters. An empty result yields fallback.
        /// </summary>
        private static string SanitizeScheduleFilePart(string? raw, string fallback)
        {
            var source = string.IsNullOrWhiteSpace(raw) ? fallback : raw.Trim();
            var invalidChars = Path.GetInvalidFileNameChars();
            source = string.Join("_", source.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
            source = source.Replace(' ', '_').Trim('_');
            if (source.Length > 48) source = source.Substring(0, 48).Trim('_');
            return string.IsNullOrWhiteSpace(source) ? fallback : source;
        }

        [RelayCommand]
        private async Task PrintMedicationSchedulePdfAsync()
        {
            if (SelectedPatient == null)
                return;

            var activeMeds = PatientMedications
                .Where(m => m != null && m.IsActive && !string.IsNullOrWhiteSpace(m.Praeparat))
                .ToList();

            if (activeMeds.Count == 0)
            {
                AppDialog.Show("Für diesen Patienten sind aktuell keine aktiven Medikamente oder Tinkturen im Einnahmeplan eingetragen.\n\nAktiviere bestehende Einträge per Schalter oder trage ein Präparat ein.", "Kein aktiver Einnahmeplan", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Schemas are parsed on the calling thread before the flags are read and before the
            // background render uses the entries.
            foreach (var m in activeMeds)
                m.EnsureSchemaParsed();

            // Patient and settings are captured in locals so the background render works on these
            // values even if SelectedPatient changes meanwhile.
            var patient = SelectedPatient;
            var praxis = GetPraxisSettings();
            var regularMeds = activeMeds.Where(m => !m.IsBedarfsmedikation).ToList();
            var prnMeds = activeMeds.Where(m => m.IsBedarfsmedikation).ToList();
            // A mixture is also kept in the regular or as-needed list; this list only adds its
            // recipe section.
            var mixturesWithRecipe = activeMeds
                .Where(m => m.IsMischung && !string.IsNullOrWhiteSpace(m.Zusammensetzung))
                .ToList();

            var tempDir = Path.Combine(Path.GetTempPath(), "SolreTo_Einnahmeplaene");
            Directory.CreateDirectory(tempDir);
            var safeLastName = SanitizeScheduleFilePart(patient.Nachname, patient.DisplayName);
            // The same patient on the same day gives the same name, so an earlier file is
            // overwritten unless it is locked.
            var fileName = $"Einnahmeplan_{safeLastName}_{DateTime.Today:yyyy-MM-dd}.pdf";
            var pdfPath = Path.Combine(tempDir, fileName);

            try
            {
                await Task.Run(() =>
                {
                    try
                    {
                        // On an IOException, for example because the PDF is still open in a
                        // viewer, the render is retried once under a name with a 6-character
                        // random suffix. A second failure reaches the outer catch. Since pdfPath
                        // is reassigned inside the lambda, the open step below uses the path that
                        // was actually written.
                        RenderMedicationSchedulePdf(pdfPath, patient, praxis, regularMeds, prnMeds, mixturesWithRecipe);
                    }
                    catch (IOException)
                    {
                        // Datei gesperrt (bereits geöffnet) — eindeutigen Namen verwenden
                        pdfPath = Path.Combine(tempDir, $"Einnahmeplan_{safeLastName}_{DateTime.Today:yyyy-MM-dd}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.pdf");
                        RenderMedicationSchedulePdf(pdfPath, patient, praxis, regularMeds, prnMeds, mixturesWithRecipe);
                    }
                });

                // Shell execution opens the PDF with the system's default viewer.
                Process.Start(new ProcessStartInfo(pdfPath) { UseShellExecute = true });

                _snackbarService.Show("Einnahmeplan erstellt", $"Aktiver Einnahmeplan ({activeMeds.Count} Einträge) wurde als PDF geöffnet.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Print24), TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                // Errors from rendering or from starting the viewer end here and are shown in a
                // dialog instead of being thrown.
                AppDialog.Show("Der Einnahmeplan konnte nicht als PDF erstellt werden:\n" + ex.Message, "PDF-Fehler", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
