/*
 * Exports each patient's record to a folder tree, and imports a medication library from a JSON
 * file, for the settings page's view model. The export reads all patients from the database
 * service and reports progress from 20 to 50. For each patient it builds a folder with a
 * treatment-history PDF, prescription and plan PDFs, and decrypted copies of stored documents.
 * Encrypted .aes files are all decrypted with one database key fetched at the start, and media for
 * the history PDF exist only in a temporary folder while that PDF is built. The import opens a
 * file dialog, passes the file to the medication library service, refreshes two other view models
 * and reports the counts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq; // Für .Where() und .ToList()
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
public partial class SettingsViewModel : ObservableObject
{
    #region Backup-Logik
    /// <summary>
    /// Writes one subfolder per patient under targetDocDir and reports each patient through
    /// updateProgress. Failures while decrypting, parsing or building a PDF are swallowed, so the
    /// item is left out and the export goes on. An exception from a plain file copy is not caught
    /// and ends the whole export.
    /// </summary>
    private async Task ExportBackupToFolderAsync(string targetDocDir, Action<string, int> updateProgress)
    {
        // 1. Zielordner im Ordner-Export anlegen
        Directory.CreateDirectory(targetDocDir);

        // 2. Extraktions-Pfade zusammenstellen (My Documents und AppData)
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The same "PraxismanagerV2" subtree is looked up under both AppData and My Documents, and
        // every media and document search below tries both roots.
        var appDataDokumente = Path.Combine(appData, "PraxismanagerV2");

        var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var myDokumente = Path.Combine(myDocuments, "PraxismanagerV2");

        // Order matters for the raw copy at the end: files from the AppData folder are copied
        // after those from My Documents, so a file with the same name overwrites the earlier copy.
        var sourcesToSearch = new List<string>
        {
            Path.Combine(myDokumente, "Dokumente"),
            Path.Combine(appDataDokumente, "Dokumente")
        };

        var cryptoSvc = App.Services.GetRequiredService<ICryptoService>();
        var pdfService = App.Services.GetRequiredService<IPdfGenerationService>();
        // The key is fetched once and reused for every .aes file of every patient.
        var currentDbKey = cryptoSvc.RetrieveAndUnprotectDbKey();

        var allPatients = await _databaseService.GetAllPatientsAsync();
        int totalSteps = allPatients.Count;
        int currentStep = 0;

        foreach (var pat in allPatients)
        {
            currentStep++;
            // Maps patient progress onto the 20 to 50 band. For example, patient 3 of 10 gives 20
            // + 0.3 * 30 = 29, and the last patient gives 50. With no patients the loop never
            // runs, so the division is never reached.
            int progress = 20 + (int)((double)currentStep / totalSteps * 30);
            updateProgress($"Exportiere Patientenakte inkl. Medien:\n{pat.Vorname} {pat.Nachname}", progress);

            // Every invalid file-name character splits the name and the parts are joined with "_".
            // A Nachname "A:B" and Vorname "C" give "A_B_C". The id in the folder name keeps
            // patients with equal names apart.
            string safeName = string.Join("_", (pat.Nachname + "_" + pat.Vorname).Split(Path.GetInvalidFileNameChars()));
            string individualPatientDir = Path.Combine(targetDocDir, $"{safeName} ({pat.Id})");
            Directory.CreateDirectory(individualPatientDir);

            var notes = await _databaseService.GetNotesForPatientAsync(pat.Id);
            // Only "Dokumentation" notes go into the history PDF, oldest first. A patient without
            // them gets no history PDF.
            var dokus = notes.Where(n => n.Kategorie == "Dokumentation").OrderBy(n => n.CreatedAt).ToList();

            if (dokus.Any())
            {
                string histortPdfPath = Path.Combine(individualPatientDir, $"Behandlungsverlauf_{safeName}.pdf");
                var pdfReadyDokus = new List<PatientNoteEntity>();

                // --- Bildpfade einmalig auflösen (außerhalb der Doku-Schleife) ---
                string tempMediaDir = Path.Combine(Path.GetTempPath(), $"TempMedia_{Guid.NewGuid():N}");
                Directory.CreateDirectory(tempMediaDir);

                string mbA_Sess = Path.Combine(myDokumente, "BodyMaps", pat.Id);
                string mbA_Ang = Path.Combine(appDataDokumente, "BodyMaps", pat.Id);
                string imgA_Sess = Path.Combine(myDokumente, "Bilder", pat.Id);
                string imgA_Ang = Path.Combine(appDataDokumente, "Bilder", pat.Id);
                string docA_Sess = Path.Combine(myDokumente, "Dokumente", pat.Id);
                string docA_Ang = Path.Combine(appDataDokumente, "Dokumente", pat.Id);

                foreach (var d in dokus)
                {
                    // dLoc is the entry handed to the PDF service. Its Inhalt is replaced further
                    // down, while the date used for the body-map search comes from d.
                    var dLoc = CreatePdfReadyDoku(d);
                    string jsonStr = dLoc.Inhalt ?? "{}";
                    string plainText = "";
                    var originalImages = new List<string>();

                    try
                    {
                        // Inhalt is read as an object with a "Text" string and an "Images" array.
                        // Unparseable JSON leaves an empty text and no images, but body maps are
                        // still attached below.
                        var root = JsonDocument.Parse(jsonStr).RootElement;
                        if (root.TryGetProperty("Text", out var tProp)) plainText = tProp.GetString() ?? "";
                        if (root.TryGetProperty("Images", out var iProp) && iProp.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var imgEl in iProp.EnumerateArray()) originalImages.Add(imgEl.GetString() ?? "");
                        }
                    }
                    catch { }

                    var extractedList = new List<string>();
                    foreach (var imgPath in originalImages)
                    {
                        if (string.IsNullOrWhiteSpace(imgPath)) continue;

                        string fname = Path.GetFileName(imgPath);
                        // The first existing candidate wins. The Dokumente and Bilder folders
                        // under My Documents are tried before those under AppData, and the .aes
                        // variant before the plain one in each folder.
                        var sourceCandidates = new[]
                        {
                            Path.Combine(docA_Sess, $"{fname}.aes"), Path.Combine(docA_Sess, fname),
                            Path.Combine(imgA_Sess, $"{fname}.aes"), Path.Combine(imgA_Sess, fname),
                            Path.Combine(docA_Ang, $"{fname}.aes"),  Path.Combine(docA_Ang, fname),
                            Path.Combine(imgA_Ang, $"{fname}.aes"),  Path.Combine(imgA_Ang, fname)
                        };

                        string? resolvedFile = sourceCandidates.FirstOrDefault(File.Exists);

                        // User-Cloud-Check falls nicht lokal verfügbar
                        if (string.IsNullOrEmpty(resolvedFile) && AppSession.IsUltra)
                        {
                            try
                            {
                                var cloudBytes = await _databaseService.DownloadCloudDocumentAsync(pat.Id, fname);
                                if (cloudBytes != null && cloudBytes.Length > 0)
                                {
                                    Directory.CreateDirectory(docA_Ang);
                                    resolvedFile = Path.Combine(docA_Ang, $"{fname}.aes");
                                    await File.WriteAllBytesAsync(resolvedFile, cloudBytes);
                                }
                            }
                            catch { }
                        }

                        if (!string.IsNullOrEmpty(resolvedFile) && File.Exists(resolvedFile))
                        {
                            string exportTarget = Path.Combine(tempMediaDir, fname);
                            if (resolvedFile.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    // Decrypts to a temporary file with the original extension,
                                    // copies it into the media folder and deletes it. If
                                    // decryption fails, the image is simply missing from the PDF.
                                    string td = await FileSecurityHelper.DecryptToTempFileAsync(resolvedFile, currentDbKey, Path.GetExtension(fname));
                                    File.Copy(td, exportTarget, true);
                                    File.Delete(td);

                                    extractedList.Add(exportTarget);
                                }
                                catch { }
                            }
                            else
                            {
                                File.Copy(resolvedFile, exportTarget, true);
                                extractedList.Add(exportTarget);
                            }
                        }
                    }

                    // Referenzdatum für Dateinamen-Suche ermitteln
                    var refDate = d.ZeitraumVon ?? d.CreatedAt;
                    // Any body-map file whose name contains this yyyyMMdd string is attached.
                    // Notes that share a reference day therefore get the same maps.
                    string datumStr = refDate.ToString("yyyyMMdd");

                    string[] mbSearchDirs = { mbA_Sess, mbA_Ang };
                    foreach (var mbDir in mbSearchDirs)
                    {
                        if (!Directory.Exists(mbDir)) continue;
                        var dFiles = Directory.GetFiles(mbDir);
                        foreach (var df in dFiles)
                        {
                            if (!Path.GetFileName(df).Contains(datumStr)) continue;
                            string relFname = Path.GetFileName(df);
                            // .aes im Namen durch .png ersetzen
                            relFname = relFname.Replace(".aes", ".png");

                            string exportMapTarget = Path.Combine(tempMediaDir, relFname);
                            if (Path.GetFileName(df).EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    string td = await FileSecurityHelper.DecryptToTempFileAsync(df, currentDbKey, ".png");
                                    File.Copy(td, exportMapTarget, true);
                                    File.Delete(td);

                                    extractedList.Add(exportMapTarget);
                                }
                                catch { }
                            }
                            else
                            {
                                try { File.Copy(df, exportMapTarget, true); extractedList.Add(exportMapTarget); }
                                catch { }
                            }
                        }
                    }

                    // Rebuilds Inhalt in the same Text/Images shape, but Images now point to the
                    // extracted copies in the temporary media folder.
                    var newStructure = new
                    {
                        Text = plainText,
                        Images = extractedList
                    };

                    dLoc.Inhalt = JsonSerializer.Serialize(newStructure);
                    pdfReadyDokus.Add(dLoc);
                }

                try
                {
                    // A failed history PDF is ignored. The finally block still removes the
                    // temporary media.
                    await pdfService.GeneratePatientenaktePdfAsync(pat, pdfReadyDokus, histortPdfPath);
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Temporäre Export-Medien nach dem PDF-Export umgehend löschen
                    try { Directory.Delete(tempMediaDir, true); } catch { }
                }
            }

            // --- Filter für Dokument-Kategorien (Rezept, Therapieplan, Hausaufgabe) ---
            var rezepte = notes.Where(n => n.Kategorie == "Rezept").ToList();
            foreach (var r in rezepte)
            {
                try
                {
                    // A note that fails to deserialize or render is skipped without a file.
                    var rData = System.Text.Json.JsonSerializer.Deserialize<RezeptData>(r.Inhalt ?? "{}");
                    if (rData != null)
                    {
                        // Prescription files are named by their issue date and their position in the list.
                        var dateStr = rData.Ausstellungsdatum.ToString("yyyyMMdd");
                        // The position is 1-based within the filtered prescription list, so two
                        // prescriptions issued on the same day get different names.
                        string rPath = Path.Combine(individualPatientDir, $"Rezept_{dateStr}_{rezepte.IndexOf(r) + 1}.pdf");
                        await pdfService.GenerateRezeptPdfAsync(rData, pat, rPath);
                    }
                }
                catch { }
            }

            var plans = notes.Where(n => n.Kategorie == "Therapieplan" || n.Kategorie == "Ordnungstherapie" || n.Kategorie == "Hausaufgabe").ToList();
            foreach (var plan in plans)
            {
                try
                {
                    var pData = System.Text.Json.JsonSerializer.Deserialize<PlanData>(plan.Inhalt ?? "{}");
                    if (pData != null)
                    {
                        var refDate = plan.ZeitraumVon ?? plan.CreatedAt;
                        var dateStr = refDate.ToString("yyyyMMdd");
                        string safeKat = plan.Kategorie.Replace(" ", "_"); // Leerzeichen ersetzen
                        // The index counts across the combined plan list. For example, a
                        // Hausaufgabe that is the third entry gives "Hausaufgabe_<date>_3.pdf".
                        string pPath = Path.Combine(individualPatientDir, $"{safeKat}_{dateStr}_{plans.IndexOf(plan) + 1}.pdf");
                        await pdfService.GeneratePlanPdfAsync(pData, pat, pPath);
                    }
                }
                catch { }
            }

            // Copies every file from the patient's Dokumente folder under both roots, independent
            // of the notes.
            foreach (var basePath in sourcesToSearch)
            {
                string targetPatientSubfolder = Path.Combine(basePath, pat.Id);
                if (Directory.Exists(targetPatientSubfolder))
                {
                    var files = Directory.GetFiles(targetPatientSubfolder);
                    foreach (var f in files)
                    {
                        string fileName = Path.GetFileName(f);

                        string targetFileName = fileName;
                        if (fileName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                        {
                            // For "scan.pdf.aes" this gives "scan.pdf" as the target name and
                            // ".pdf" as the extension for the temporary decrypted file.
                            string nameWithoutAes = Path.GetFileNameWithoutExtension(f);
                            string ext = Path.GetExtension(nameWithoutAes);
                            targetFileName = nameWithoutAes;

                            string target = Path.Combine(individualPatientDir, targetFileName);
                            try
                            {
                                string td = await FileSecurityHelper.DecryptToTempFileAsync(f, currentDbKey, ext);
                                File.Copy(td, target, true);
                                File.Delete(td);
                            }
                            catch
                            {
                                // If decryption fails, the still-encrypted file is copied under
                                // its .aes name instead.
                                var plainFallbackTarget = Path.Combine(individualPatientDir, fileName);
                                File.Copy(f, plainFallbackTarget, true);
                            }
                            continue;
                        }

                        string plainTarget = Path.Combine(individualPatientDir, targetFileName);
                        File.Copy(f, plainTarget, true);
                    }
                }
            }
        }
    }
    #endregion

    #region Medikamenten-Import (Lemniscus JSON)

    /// <summary>
    /// The toolkit generates a command from this method for the view to bind to. Cancelling the
    /// dialog does nothing.
    /// </summary>
    [RelayCommand]
    private async Task ImportLemniscusMedicationsAsync()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Lemniscus Therapien / Arzneimittel (.json) auswählen",
            Filter = "JSON-Dateien (*.json)|*.json|Alle Dateien (*.*)|*.*"
        };

        string defaultImportFolder = @"F:\VS App\HP Praxismanager V2\Lemniscus Import";
        // The preset start folder is used only if it exists. Otherwise the dialog keeps its
        // default location.
        if (System.IO.Directory.Exists(defaultImportFolder))
        {
            dlg.InitialDirectory = defaultImportFolder;
        }

        if (dlg.ShowDialog() == true)
        {
            try
            {
                // The service returns counts of new and updated entries and of medicines and
                // mixtures.
                var (neu, aktualisiert, meds, mixes) = PraxismanagerV2.Services.MedicationLibraryService.ImportFromLemniscusJson(dlg.FileName);

                // Live-Refresh der Bibliotheken in den anderen ViewModels (Patienten-Rezepturen & Medikamentenmanager)
                var patientsVM = App.Services?.GetService<PraxismanagerV2.ViewModels.Pages.PatientsViewModel>();
                // GetService returns null when a view model is not registered, and the refresh for
                // it is then skipped. The library is reloaded here so the other pages show the
                // imported data without a restart.
                patientsVM?.LoadBibliothek();

                var medsVM = App.Services?.GetService<PraxismanagerV2.ViewModels.Pages.MedicationsViewModel>();
                if (medsVM != null) await medsVM.InitializeAsync();

                PraxismanagerV2.Views.Windows.AppDialog.Show(
                    $"Der Lemniscus Arzneimittel- & Rezepturen-Import wurde erfolgreich abgeschlossen:\n\n" +
                    $"• Neu angelegt: {neu} Einträge\n" +
                    $"• Aktualisiert / ergänzt: {aktualisiert} Einträge\n" +
                    $"• Davon Medikamente & Präparate: {meds}\n" +
                    $"• Davon Eigene Tinkturen & Mischungen: {mixes}",
                    "Lemniscus Arzneimittel-Import erfolgreich",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                // Errors from the import or from the refresh appear as a six-second error
                // snackbar, and the success dialog is not shown.
                _snackbarService.Show("Fehler beim Import", ex.Message, Wpf.Ui.Controls.ControlAppearance.Danger, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.ErrorCircle24), System.TimeSpan.FromSeconds(6));
            }
        }
    }

    #endregion
}
}
