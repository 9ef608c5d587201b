/*
 * Reloads patient and medication-library state after a prescription save, and builds a
 * therapy-report PDF from documentation entries the user selects. After a save,
 * ReloadAfterRezeptSaved refreshes the selected patient's data and medications, and for PDF saves
 * it opens the documents tab and shows a snackbar. ApplyLibraryLoadResult shows the local library
 * at once, then starts BackgroundSyncAllAndReload, which swaps in the synced list on the UI
 * dispatcher. ExportTherapieberichtPdf turns the chosen entries into Markdown-style text and
 * gathers their images and same-day body maps into a temporary folder, decrypting .aes files with
 * the database key. It passes the text and images to the PDF service, then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Windows;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

using Microsoft.Win32;
using AppDialog = PraxismanagerV2.Views.Windows.AppDialog;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class PatientsViewModel : ObservableObject
    {
        /// <summary>
        /// Icon values are raw numbers cast to SymbolRegular and are used only for the snackbar
        /// icons below.
        /// </summary>
        private const SymbolRegular DocumentSavedIcon = (SymbolRegular)58610;
        private const SymbolRegular ReportGeneratingIcon = (SymbolRegular)62381;

        /// <summary>
        /// patientId identifies whose prescription was saved, savedAsPdf decides whether the
        /// documents tab and snackbar are involved, and isEdit only picks the message wording.
        /// </summary>
        private async void ReloadAfterRezeptSaved(string patientId, bool savedAsPdf, bool isEdit)
        {
            // Reloads only when the saved prescription belongs to the currently selected patient;
            // with another or no selection nothing reloads, but a PDF save still shows the
            // snackbar.
            if (SelectedPatient?.Id == patientId)
            {
                // Patient data is loaded first and medications second, each awaited in turn.
                await LoadPatientDataAsync(patientId);
                await LoadMedicationsAsync(patientId);
            }

            if (savedAsPdf)
            {
                // Checked again because the selection can change while the loads above are
                // awaited, so the tab only switches for the patient whose prescription was saved.
                if (SelectedPatient?.Id == patientId)
                {
                    // Resets the document color filter so the new PDF is not hidden by an earlier
                    // filter, then selects tab index 9, which the snackbar text calls the
                    // documents tab.
                    SelectedDocumentColorFilter = "ALL";
                    SelectedTabIndex = 9;
                }

                _snackbarService.Show(
                    "Rezept unter Dokumente abgelegt",
                    isEdit
                        ? "Das aktualisierte Rezept-PDF steht jetzt direkt im Reiter 'Dokumente' bereit."
                        : "Das Rezept-PDF wurde gespeichert und steht hier direkt im Reiter 'Dokumente' bereit.",
                    ControlAppearance.Success,
                    new SymbolIcon(DocumentSavedIcon, 14, false),
                    TimeSpan.FromSeconds(4));
            }
        }

        /// <summary>
        /// tempList is the list already shown by ApplyLibraryLoadResult and is used here only for
        /// its count.
        /// </summary>
        private async Task BackgroundSyncAllAndReload(List<RezeptItem> tempList)
        {
            try
            {
                var synced = await MedicationLibraryService.LoadAndSyncWithPatientMedicationsAsync(_databaseService);
                // Only the item count decides whether to replace the list, so edits inside items
                // are not applied when the counts match. For example, 12 shown and 14 synced
                // replaces the collection, while 12 and 12 keeps the current one.
                if (synced.Count != tempList.Count)
                {
                    // Replacement and filtering are queued on the UI thread with BeginInvoke,
                    // since the continuation after the await may run elsewhere; when
                    // Application.Current is null nothing is queued.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MedikamentenBibliothek = new ObservableCollection<RezeptItem>(synced);
                        FilterBibliothek();
                    }));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fills the library synchronously from the local load, then starts the sync without
        /// awaiting it; the discard lets this method return while the sync runs on.
        /// </summary>
        private void ApplyLibraryLoadResult()
        {
            var tempList = MedicationLibraryService.LoadLibrary();
            // A new collection instance is assigned rather than the old one modified, and
            // FilterBibliothek then rebuilds the filtered view from it.
            MedikamentenBibliothek = new ObservableCollection<RezeptItem>(tempList);
            FilterBibliothek();

            _ = BackgroundSyncAllAndReload(tempList);
        }

        /// <summary>
        /// doku is the entry the selection dialog starts from; without both a selected patient and
        /// an entry the command does nothing.
        /// </summary>
        [RelayCommand]
        private async Task ExportTherapieberichtPdf(PatientNoteEntity? doku)
        {
            if (SelectedPatient == null || doku == null) return;
            // Captured locally so every later await keeps working on the same patient even if the
            // selection changes meanwhile.
            var patient = SelectedPatient;

            // The dialog is modal, and only a confirmed selection with at least one entry goes on
            // to build the report.
            var selectionViewModel = new SelectDokusForReportViewModel(PatientDokus, doku);
            var selectionWindow = new SelectDokusForReportWindow(selectionViewModel);
            selectionWindow.ShowDialog();
            if (!selectionViewModel.IsConfirmed) return;

            var selectedDokus = selectionViewModel.GetSelectedDokus();
            if (!selectedDokus.Any())
            {
                AppDialog.Show("Keine Dokumentationen ausgewählt.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var reportText = new StringBuilder();
            var imagePaths = new List<string>();
            // Media may sit under the PraxismanagerV2 folder in either Documents or AppData, and
            // both roots are searched below.
            string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            string documentsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2");
            // A unique temporary folder per export collects the copied and decrypted images, and
            // the finally block below deletes it.
            string tempMediaFolder = Path.Combine(Path.GetTempPath(), $"TempTherapieMedia_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempMediaFolder);

            var cryptoService = App.Services.GetRequiredService<ICryptoService>();
            // The database key is fetched once and reused for every .aes file decrypted during
            // this export.
            string dbKey = cryptoService.RetrieveAndUnprotectDbKey();

            try
            {
                foreach (var entry in selectedDokus)
                {
                    // Strips null characters, spaces and line breaks so padded JSON is still
                    // recognised; a null Inhalt becomes an empty string.
                    string content = entry.Inhalt?.Trim('\0', ' ', '\r', '\n') ?? string.Empty;
                    var entryImages = new List<string>();

                    // Content counts as structured only when it starts with { and contains a
                    // quoted Text key; anything else is written as plain text under a date
                    // heading.
                    if (content.StartsWith("{") && content.Contains("\"Text\""))
                    {
                        try
                        {
                            // If parsing throws, the entry adds no text or images; a failure after
                            // this point keeps whatever was already appended.
                            using var json = JsonDocument.Parse(content);
                            reportText.AppendLine($"**--- Befund vom {entry.ZeitraumVon:dd.MM.yyyy} ---**");

                            if (json.RootElement.TryGetProperty("Text", out var textElement) && textElement.ValueKind == JsonValueKind.String)
                            {
                                // The Text value holds RTF, which GetMarkdownFromRtf converts
                                // before it is appended.
                                reportText.AppendLine(GetMarkdownFromRtf(textElement.GetString() ?? ""));
                            }

                            if (json.RootElement.TryGetProperty("Nachtraege", out var nachtraege) && nachtraege.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var nachtrag in nachtraege.EnumerateArray())
                                {
                                    // Addendum texts are read with GetString without a kind check,
                                    // so a non-string Text throws, and the catch below then skips
                                    // the rest of this entry.
                                    if (nachtrag.TryGetProperty("Text", out var nachtragText))
                                    {
                                        reportText.AppendLine();
                                        reportText.AppendLine($"**[Nachtrag]:** {GetMarkdownFromRtf(nachtragText.GetString() ?? "")}");
                                    }
                                }
                            }

                            reportText.AppendLine();

                            // Only string items in Images become references; items of any other
                            // kind are skipped.
                            if (json.RootElement.TryGetProperty("Images", out var images) && images.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var image in images.EnumerateArray())
                                {
                                    if (image.ValueKind == JsonValueKind.String)
                                    {
                                        entryImages.Add(image.GetString() ?? "");
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        reportText.AppendLine($"**--- Befund vom {entry.ZeitraumVon:dd.MM.yyyy} ---**");
                        reportText.AppendLine(content);
                        reportText.AppendLine();
                    }

                    string docsDokumenteFolder = Path.Combine(documentsFolder, "Dokumente", patient.Id);
                    string appDokumenteFolder = Path.Combine(appDataFolder, "Dokumente", patient.Id);
                    string docsBilderFolder = Path.Combine(documentsFolder, "Bilder", patient.Id);
                    string appBilderFolder = Path.Combine(appDataFolder, "Bilder", patient.Id);

                    foreach (var imageRef in entryImages)
                    {
                        if (string.IsNullOrWhiteSpace(imageRef)) continue;

                        // Only the file name of each reference is kept, so any directory part
                        // stored in the JSON is ignored.
                        string fileName = Path.GetFileName(imageRef);
                        // Candidates are ordered Documents before AppData, Dokumente before
                        // Bilder, and the encrypted .aes name before the plain one;
                        // EnsureDokuImageLocalAsync gets this list together with the AppData
                        // Dokumente folder.
                        var candidates = new[]
                        {
                            Path.Combine(docsDokumenteFolder, fileName + ".aes"),
                            Path.Combine(docsDokumenteFolder, fileName),
                            Path.Combine(docsBilderFolder, fileName + ".aes"),
                            Path.Combine(docsBilderFolder, fileName),
                            Path.Combine(appDokumenteFolder, fileName + ".aes"),
                            Path.Combine(appDokumenteFolder, fileName),
                            Path.Combine(appBilderFolder, fileName + ".aes"),
                            Path.Combine(appBilderFolder, fileName)
                        };

                        string localPath = await EnsureDokuImageLocalAsync(patient.Id, fileName, candidates, appDokumenteFolder);
                        // References that do not resolve to an existing file are skipped without
                        // any message.
                        if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath)) continue;

                        // The GUID prefix keeps names unique in the temp folder, so two entries
                        // that both reference scan.jpg produce two separate files.
                        string targetPath = Path.Combine(tempMediaFolder, $"{Guid.NewGuid():N}_{fileName}");
                        if (localPath.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // Decrypts to an intermediate file with the image's own extension,
                                // copies it into the export folder and deletes the intermediate; a
                                // failure skips only this image.
                                string decryptedPath = await FileSecurityHelper.DecryptToTempFileAsync(localPath, dbKey, Path.GetExtension(fileName));
                                File.Copy(decryptedPath, targetPath, true);
                                File.Delete(decryptedPath);
                                if (!imagePaths.Contains(targetPath)) imagePaths.Add(targetPath);
                            }
                            catch { }
                        }
                        else
                        {
                            File.Copy(localPath, targetPath, true);
                            if (!imagePaths.Contains(targetPath)) imagePaths.Add(targetPath);
                        }
                    }

                    // Body maps are matched by date: the file name must contain the entry date as
                    // yyyyMMdd, taken from ZeitraumVon or else CreatedAt, so every map file from
                    // that day is attached.
                    string dateStamp = (entry.ZeitraumVon ?? entry.CreatedAt).ToString("yyyyMMdd");
                    var bodyMapFolders = new[]
                    {
                        Path.Combine(documentsFolder, "BodyMaps", patient.Id),
                        Path.Combine(appDataFolder, "BodyMaps", patient.Id)
                    };

                    // Both roots are scanned and missing folders are skipped.
                    foreach (var bodyMapFolder in bodyMapFolders)
                    {
                        if (!Directory.Exists(bodyMapFolder)) continue;

                        foreach (var bodyMapFile in Directory.GetFiles(bodyMapFolder))
                        {
                            if (!Path.GetFileName(bodyMapFile).Contains(dateStamp)) continue;

                            string bodyMapName = Path.GetFileName(bodyMapFile);
                            // The copy is named with .png instead of .aes, and encrypted maps are
                            // decrypted with a .png extension to match.
                            string pngName = bodyMapName.Replace(".aes", ".png");
                            string targetPath = Path.Combine(tempMediaFolder, $"{Guid.NewGuid():N}_{pngName}");

                            if (bodyMapName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    string decryptedPath = await FileSecurityHelper.DecryptToTempFileAsync(bodyMapFile, dbKey, ".png");
                                    File.Copy(decryptedPath, targetPath, true);
                                    File.Delete(decryptedPath);
                                    if (!imagePaths.Contains(targetPath)) imagePaths.Add(targetPath);
                                }
                                catch { }
                            }
                            else
                            {
                                try
                                {
                                    File.Copy(bodyMapFile, targetPath, true);
                                    if (!imagePaths.Contains(targetPath)) imagePaths.Add(targetPath);
                                }
                                catch { }
                            }
                        }
                    }
                }

                // Trim drops trailing blank lines; if no text remains, the export ends here and
                // the finally block still removes the temp folder.
                string reportContent = reportText.ToString().Trim();
                if (string.IsNullOrEmpty(reportContent))
                {
                    AppDialog.Show("Die ausgewählten Einträge enthalten keinen Text.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The suggested name combines the patient's last and first name with today's date
                // as yyyy-MM-dd.
                var dialog = new SaveFileDialog
                {
                    Title = "Therapiebericht als PDF speichern",
                    Filter = "PDF Datei (*.pdf)|*.pdf",
                    FileName = $"Therapiebericht_{patient.Nachname}_{patient.Vorname}_{DateTime.Today:yyyy-MM-dd}.pdf"
                };

                if (dialog.ShowDialog() != true)
                    return;

                // A locked target ends the export with a warning before any PDF generation starts.
                if (IsFileLocked(dialog.FileName))
                {
                    AppDialog.Show("Die PDF-Datei ist aktuell noch in einem anderen Programm (z.B. Adobe Reader oder Browser) geöffnet.\n\nBitte schließe das PDF dort und versuche es erneut.", "Datei blockiert", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _snackbarService?.Show("Bericht wird erstellt...", "Das PDF wird generiert.", ControlAppearance.Info, new SymbolIcon(ReportGeneratingIcon, 14, false), TimeSpan.FromSeconds(2));

                // Distinct removes repeated paths before the image list goes to the PDF service,
                // which writes to the chosen file.
                await _pdfService.GenerateTherapieberichtPdfAsync(patient, reportContent, imagePaths.Distinct().ToList(), dialog.FileName);

                try
                {
                    // Opens the finished PDF with the shell's default handler; if opening fails
                    // the error is ignored, since the file is already written.
                    Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Any exception from collecting media or generating the PDF is shown with its
                // message.
                AppDialog.Show("Fehler beim Erstellen des PDFs: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                try
                {
                    // The recursive delete removes all copied and decrypted media, and any failure
                    // to delete is ignored.
                    Directory.Delete(tempMediaFolder, true);
                }
                catch { }
            }
        }
    }
}
