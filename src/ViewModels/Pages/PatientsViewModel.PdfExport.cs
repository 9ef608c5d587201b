/*
 * Builds a PDF patient record for the selected patient and rebuilds a static cache of
 * questionnaire categories. ExportToPdfAsync walks the patient's notes oldest first. For each note
 * it finds attached images and same-day body maps in per-patient folders under Documents and
 * roaming AppData, and decrypts ".aes" files into a private temp folder. It rewrites each note's
 * content JSON to point at those temp copies, passes the list to _pdfService, then deletes the
 * folder. EnsureCategoriesLoadedAsync resets _cachedColor, _cachedCategories and
 * _cachedCategoriesAt, fills them from a server config when a license key exists, and then merges
 * in the default categories.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui.Appearance;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class PatientsViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates ExportToPdfCommand from this method, so views bind to the command
    /// rather than calling it directly.
    /// </summary>
    [RelayCommand]
    private async Task ExportToPdfAsync()
    {
        // With no selected patient or no notes there is nothing to export, so the method returns
        // before any dialog opens.
        if (SelectedPatient == null || !PatientDokus.Any()) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Patientenakte exportieren",
            Filter = "PDF Datei (*.pdf)|*.pdf",
            FileName = $"Patientenakte_{SelectedPatient.Nachname}_{SelectedPatient.Vorname}.pdf"
        };

        // ShowDialog returns a nullable bool, and both cancel and close leave it not true.
        if (dialog.ShowDialog() != true) return;

        // When IsFileLocked reports true, the export stops here, before the temp folder or any
        // decrypted file exists.
        if (IsFileLocked(dialog.FileName))
        {
            AppDialog.Show("Die PDF-Datei ist aktuell noch in einem anderen Programm geöffnet.\n\nBitte schließe das PDF dort und versuche es erneut.", "Datei blockiert", icon: MessageBoxImage.Warning);
            return;
        }

        _snackbarService?.Show("Export läuft...", "Die Akte wird generiert.", Wpf.Ui.Controls.ControlAppearance.Info, new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Timer12, 14), TimeSpan.FromSeconds(2));

        // Temp-Ordner für entschlüsselte Dateien (wird im finally wieder gelöscht)
        string tempFolder = Path.Combine(Path.GetTempPath(), $"TempAkte_{Guid.NewGuid():N}");
        // The GUID in "N" format gives each run its own folder, so parallel or leftover exports
        // cannot mix files.
        Directory.CreateDirectory(tempFolder);

        try
        {
            var cryptoService = App.Services.GetRequiredService<PraxismanagerV2.Core.Interfaces.ICryptoService>();
            // The key is fetched once and reused for every decryption in the loops below.
            string encryptionKey = cryptoService.RetrieveAndUnprotectDbKey();

            // Each kind of file (Dokumente, Bilder, BodyMaps) is looked up in a per-patient
            // subfolder under both of these roots.
            string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            string docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2");

            string pDokuDocs  = Path.Combine(docs,    "Dokumente", SelectedPatient.Id);
            string pDokuRoam  = Path.Combine(roaming, "Dokumente", SelectedPatient.Id);
            string pImageDocs = Path.Combine(docs,    "Bilder",    SelectedPatient.Id);
            string pImageRoam = Path.Combine(roaming, "Bilder",    SelectedPatient.Id);
            string[] bodyPaths = {
                Path.Combine(docs,    "BodyMaps", SelectedPatient.Id),
                Path.Combine(roaming, "BodyMaps", SelectedPatient.Id)
            };

            var docsForPdf = new List<PatientNoteEntity>();

            // Notes are sorted by ZeitraumVon, falling back to CreatedAt, and that same date later
            // selects the body maps for the note.
            foreach (var doc in PatientDokus.OrderBy(d => d.ZeitraumVon ?? d.CreatedAt))
            {
                var pdfReadyDoc = CreatePdfReadyDoku(doc);

                // Body-Maps und angehängte Bilder einsammeln
                string jsonStr = pdfReadyDoc.Inhalt ?? "{}";
                string resolvedText = "";
                var resolvedImages = new List<string>();
                try
                {
                    // The content is read as an object with a "Text" string and an "Images" array.
                    // For example, {"Text":"abc","Images":["C:/x/a.png"]} yields text "abc" and
                    // one image path. Any parse or type error is swallowed, leaving empty text and
                    // no images for this note.
                    var root = JsonDocument.Parse(jsonStr).RootElement;
                    if (root.TryGetProperty("Text", out var t)) resolvedText = t.GetString() ?? "";
                    if (root.TryGetProperty("Images", out var imgs) && imgs.ValueKind == JsonValueKind.Array)
                        foreach (var img in imgs.EnumerateArray()) resolvedImages.Add(img.GetString() ?? "");
                }
                catch { }

                var tempImagePaths = new List<string>();

                // Angehängte Bilder: alle Ordner durchsuchen, verschlüsselt und unverschlüsselt
                foreach (var imgPath in resolvedImages)
                {
                    if (string.IsNullOrWhiteSpace(imgPath)) continue;
                    // Only the file name of the stored path is used. The name is searched in the
                    // eight candidates below in order, the encrypted form before the plain one,
                    // Documents before roaming.
                    string fileName = Path.GetFileName(imgPath);
                    string[] imgSearchPaths = {
                        Path.Combine(pDokuDocs,  fileName + ".aes"),
                        Path.Combine(pDokuDocs,  fileName),
                        Path.Combine(pImageDocs, fileName + ".aes"),
                        Path.Combine(pImageDocs, fileName),
                        Path.Combine(pDokuRoam,  fileName + ".aes"),
                        Path.Combine(pDokuRoam,  fileName),
                        Path.Combine(pImageRoam, fileName + ".aes"),
                        Path.Combine(pImageRoam, fileName)
                    };

                    // An empty result or a path that no longer exists means the image is left out
                    // of the PDF.
                    string actualItem = await EnsureDokuImageLocalAsync(SelectedPatient.Id, fileName, imgSearchPaths, pDokuRoam);
                    if (!string.IsNullOrEmpty(actualItem) && File.Exists(actualItem))
                    {
                        // The GUID prefix keeps two attachments with the same name from
                        // overwriting each other in the temp folder.
                        string safeFileName = $"{Guid.NewGuid():N}_{fileName}";
                        string localTempPath = Path.Combine(tempFolder, safeFileName);
                        // Whether to decrypt depends on the found file's suffix, not on the name
                        // stored in the note.
                        if (actualItem.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                string extToUse = Path.GetExtension(fileName);
                                // The decrypted file keeps the attachment's own extension. It is
                                // copied into tempFolder and the intermediate file deleted, so the
                                // finally block's cleanup covers everything left behind. A failed
                                // decryption just drops that image.
                                string decryptedPath = await FileSecurityHelper.DecryptToTempFileAsync(actualItem, encryptionKey, extToUse);
                                File.Copy(decryptedPath, localTempPath, overwrite: true);
                                File.Delete(decryptedPath);
                                tempImagePaths.Add(localTempPath);
                            }
                            catch { }
                        }
                        else
                        {
                            File.Copy(actualItem, localTempPath, overwrite: true);
                            tempImagePaths.Add(localTempPath);
                        }
                    }
                }

                // Body-Maps: Dateiname enthält das Datum (YYYYMMDD) → alle Ordner durchsuchen
                var visitDate = doc.ZeitraumVon ?? doc.CreatedAt;
                // The visit date becomes an eight-digit yyyyMMdd string that is matched anywhere
                // in a body-map file name.
                string datePrefix = visitDate.ToString("yyyyMMdd");
                foreach (var bodyPath in bodyPaths)
                {
                    if (!Directory.Exists(bodyPath)) continue;
                    foreach (var file in Directory.GetFiles(bodyPath))
                    {
                        // Every file in both BodyMaps folders whose name contains the date is
                        // included. A note therefore gets all body maps of that day, and a file
                        // present in both roots appears twice.
                        if (!Path.GetFileName(file).Contains(datePrefix)) continue;
                        string fileName = Path.GetFileName(file);
                        // Every ".aes" in the name becomes ".png", so "map.aes" is stored as
                        // "map.png" in the temp folder.
                        string cleanFileName = fileName.Replace(".aes", ".png");
                        string safeFileName = $"{Guid.NewGuid():N}_{cleanFileName}";
                        string localTempPath = Path.Combine(tempFolder, safeFileName);

                        if (fileName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // Body maps are always decrypted with a ".png" extension, whatever
                                // the original image type.
                                string decryptedPath = await FileSecurityHelper.DecryptToTempFileAsync(file, encryptionKey, ".png");
                                File.Copy(decryptedPath, localTempPath, overwrite: true);
                                File.Delete(decryptedPath);
                                tempImagePaths.Add(localTempPath);
                            }
                            catch { }
                        }
                        else
                        {
                            // A failed copy of a plain body map is ignored and that image is
                            // skipped.
                            try { File.Copy(file, localTempPath, true); tempImagePaths.Add(localTempPath); } catch { }
                        }
                    }
                }

                // The rewritten content keeps the Text/Images shape, but Images now lists only
                // temp paths that exist at this point.
                var pdfInhaltObj = new { Text = resolvedText, Images = tempImagePaths };
                pdfReadyDoc.Inhalt = JsonSerializer.Serialize(pdfInhaltObj);
                docsForPdf.Add(pdfReadyDoc);
            }

            // PDF-Generierung nutzt jetzt die temporär entschlüsselten Dateien
            await _pdfService.GeneratePatientenaktePdfAsync(SelectedPatient, docsForPdf, dialog.FileName);

            // PDF im Standard-Viewer öffnen
            try
            {
                // UseShellExecute is needed to open a document path with its associated program,
                // and a failure is ignored because the PDF is already saved.
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch { }
        }
        catch (Exception ex)
        {
            // Any failure in key retrieval, lookup or PDF generation ends the export with this
            // message, and the finally block still runs.
            AppDialog.Show("Fehler beim Erstellen der Patientenakte: " + ex.Message, "Fehler", icon: MessageBoxImage.Error);
        }
        finally
        {
            // Temp-Ordner aufräumen — auch wenn etwas schiefgeht
            try { Directory.Delete(tempFolder, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// The cache fields are reset and time-stamped before any request, so a failed fetch still
    /// leaves a fresh timestamp, the default color and the default categories.
    /// </summary>
    private static async Task EnsureCategoriesLoadedAsync()
    {
        var defaultCategories = GetDefaultCategories();
        _cachedColor = "#3A5A40";
        _cachedCategories = new List<FormCategoryModel>();
        _cachedCategoriesAt = DateTime.Now;
        var praxisSettings = GetPraxisSettings();
        // Without a license key no request is made, and the defaults minus "vitals" become the
        // cache.
        if (string.IsNullOrWhiteSpace(praxisSettings.LicenseKey))
        {
            _cachedCategories.AddRange(defaultCategories.Where(c => c.Id != "vitals"));
            return;
        }
        try
        {
            using var http = new HttpClient();
            // The config request posts three form fields: action, the license key and a token from
            // AppLicenseManager.
            var response = await http.PostAsync("https://desktop.solreto.example/api_anamnese.php", new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("action", "get_config"),
                new KeyValuePair<string, string>("lic", praxisSettings.LicenseKey),
                new KeyValuePair<string, string>("token", await AppLicenseManager.GetAnamneseTokenAsync())
            }));
            using var j = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Only a response with Success true is read; otherwise the list stays empty until the
            // merge below fills it with defaults.
            if (j.RootElement.TryGetProperty("Success", out var success) && success.GetBoolean())
            {
                var data = j.RootElement.GetProperty("Data");
                // The color is taken from data.design.color if a design object exists, else from
                // data.color. A null string falls back to the default.
                if (data.TryGetProperty("design", out var design))
                {
                    if (design.TryGetProperty("color", out var col))
                        _cachedColor = col.GetString() ?? "#3A5A40";
                }
                else if (data.TryGetProperty("color", out var directCol))
                {
                    _cachedColor = directCol.GetString() ?? "#3A5A40";
                }
                if (data.TryGetProperty("categories", out var catsEl) && catsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var cEl in catsEl.EnumerateArray())
                    {
                        // A category without an id gets a random one, so it can never match a
                        // default category. An id of JSON null becomes "".
                        string cId = cEl.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : Guid.NewGuid().ToString("N");
                        var defCat = defaultCategories.FirstOrDefault(d => d.Id == cId);
                        var cat = new FormCategoryModel
                        {
                            Id = cId,
                            Title = cEl.TryGetProperty("title", out var t) ? WebAnamneseDto.NormalizeTitle(t.GetString()) : "",
                            IsActive = !cEl.TryGetProperty("isActive", out var a) || a.GetBoolean(),
                            IsCustom = !cEl.TryGetProperty("isCustom", out var ic) ? defCat == null : ic.GetBoolean(),
                            IsCore = cEl.TryGetProperty("isCore", out var ico) ? ico.GetBoolean() : (defCat != null)
                        };
                        if (cEl.TryGetProperty("questions", out var qsEl) && qsEl.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var qEl in qsEl.EnumerateArray())
                            {
                                string qId = qEl.TryGetProperty("id", out var qidEl) ? qidEl.GetString() ?? "" : Guid.NewGuid().ToString("N");
                                // A question counts as core when the matching default category has
                                // a question with the same id.
                                bool qIsCore = defCat != null && defCat.Questions.Any(dq => dq.Id == qId);
                                var q = new FormQuestionModel
                                {
                                    Id = qId,
                                    Title = qEl.TryGetProperty("title", out var qt) ? WebAnamneseDto.NormalizeTitle(qt.GetString()) : "",
                                    QuestionType = qEl.TryGetProperty("type", out var qType) ? qType.GetString() ?? "Freitext" : "Freitext",
                                    IsActive = !qEl.TryGetProperty("isActive", out var qa) || qa.GetBoolean(),
                                    IsCustom = !qEl.TryGetProperty("isCustom", out var qic) ? !qIsCore : qic.GetBoolean(),
                                    IsCore = qEl.TryGetProperty("isCore", out var qico) ? qico.GetBoolean() : qIsCore
                                };
                                cat.Questions.Add(q);
                            }
                        }
                        // A category is added only after all its questions are parsed, so an
                        // exception midway drops that category but keeps earlier ones.
                        _cachedCategories.Add(cat);
                    }
                }
            }
        }
        catch
        {
        }
        // "vitals" is removed even when the server sends it, matching the no-license branch.
        _cachedCategories.RemoveAll(c => c.Id == "vitals");
        // Merge step: a default category absent from the server list is added, "beschwerden" at
        // the front and the others at the end. A default category that is present receives only
        // the default questions it lacks, appended after the server's own questions.
        foreach (var dCat in defaultCategories.Where(c => c.Id != "vitals"))
        {
            var serverCat = _cachedCategories.FirstOrDefault(c => c.Id == dCat.Id);
            if (serverCat == null)
            {
                if (dCat.Id == "beschwerden")
                    _cachedCategories.Insert(0, dCat);
                else
                    _cachedCategories.Add(dCat);
            }
            else
            {
                foreach (var dQ in dCat.Questions)
                {
                    if (!serverCat.Questions.Any(q => q.Id == dQ.Id))
                        serverCat.Questions.Add(dQ);
                }
            }
        }
    }
}
