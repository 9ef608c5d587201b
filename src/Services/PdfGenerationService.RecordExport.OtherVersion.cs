/*
 * Renders a patient's notes into one PDF at targetPath, one QuestPDF page section per note in date
 * order. A note's content is either plain text or a JSON object with Text and Images. Image
 * references are resolved from an absolute path or from per-patient folders under two roots, and
 * files ending in ".aes" are decrypted with the database key. Body-map images whose names contain
 * the note's date are also attached. Every resolved file is first copied into a per-call temporary
 * folder, the document is then composed from those copies on a background task, and the folder is
 * removed in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services.Export;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ClosedXML.Excel;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        /// <summary>
        /// dokus is enumerated directly, so it must not be null; an empty list still produces a
        /// file at targetPath.
        /// </summary>
        public async Task ExportDokumentationPdfAsync(PatientEntity patient, List<PatientNoteEntity> dokus, string targetPath)
        {
            var praxis = GetPraxisSettings();
            string fontModern = "Segoe UI Light";
            string colorLine = "#E2E8F0";
            var primaryColor = GetSafeColor(praxis.PdfColor, "#3A5A40");

            // Notes without a ZeitraumVon are placed by their CreatedAt, and the same fallback
            // picks the date used for body-map matching further down.
            var orderedDokus = dokus.OrderBy(d => d.ZeitraumVon ?? d.CreatedAt).ToList();

            if (!orderedDokus.Any())
            {
                // Empty case: a single page with letterhead, footnote content and footer. It
                // returns before the key is fetched or the temp folder is created, so nothing
                // needs cleanup.
                await Task.Run(() => {
                    Document.Create(container =>
                    {
                        container.Page(page =>
                        {
                            page.Margin(2, Unit.Centimetre);
                            var typo0 = ResolvePdfTypography(praxis, 20f, 11f, 9f, 7.5f);
                            page.DefaultTextStyle(x => x.FontFamily(typo0.BodyFont).FontSize(typo0.BodySize).FontColor(typo0.BodyColor));
                            page.Header().Element(header => ApplyLetterhead(header, praxis, patient));
                            page.Content().Element(content => ApplyFootnote(content, praxis));
                            page.Footer().Element(ApplyFooter);
                        });
                    }).GeneratePdf(targetPath);
                });
                return;
            }

            string praxisPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            string demoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2");
            // The key is unprotected once and reused for every decryption in the loops below.
            var cryptoService = App.Services.GetRequiredService<ICryptoService>();
            string currentDbKey = cryptoService.RetrieveAndUnprotectDbKey();

            // A fresh GUID-named folder per call keeps parallel exports from sharing or deleting
            // each other's files.
            string tempExtractionDir = Path.Combine(Path.GetTempPath(), $"TempPdfMedia_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempExtractionDir);

            try
            {
                // Collects each note's decoded text and local attachment copies, so the layout
                // callbacks only read files already on disk.
                var processedDokus = new List<(PatientNoteEntity note, string text, List<string> imagePaths, List<string> pdfPaths)>();

                foreach (var doku in orderedDokus)
                {
                    string textContent = "";
                    List<string> jsonImages = new List<string>();
                    // Null characters, spaces and line breaks are trimmed from both ends so padded
                    // JSON still starts with "{" for the check below.
                    string itemContent = doku.Inhalt?.Trim(new[] { '\0', ' ', '\r', '\n' }) ?? string.Empty;

                    // JSON is recognised only by a leading brace plus a quoted Text key; anything
                    // that then fails to parse is shown as raw text.
                    if (itemContent.StartsWith("{") && itemContent.Contains("\"Text\""))
                    {
                        try
                        {
                            using var doc = JsonDocument.Parse(itemContent);
                            var root = doc.RootElement;
                            if (root.TryGetProperty("Text", out var tText)) textContent = tText.GetString() ?? "";
                            if (root.TryGetProperty("Images", out var tImg) && tImg.ValueKind == JsonValueKind.Array)
                            {
                                // A null array element becomes an empty string and is skipped by
                                // the whitespace check below.
                                foreach (var img in tImg.EnumerateArray()) jsonImages.Add(img.GetString() ?? "");
                            }
                        }
                        catch { textContent = itemContent; }
                    }
                    else { textContent = itemContent; }

                    var imagePaths = new List<string>();
                    var pdfPaths = new List<string>();

                    string docDir = Path.Combine(demoPath, "Dokumente", patient.Id);
                    string docDirNormal = Path.Combine(praxisPath, "Dokumente", patient.Id);
                    string imgDir = Path.Combine(demoPath, "Bilder", patient.Id);
                    string imgDirNormal = Path.Combine(praxisPath, "Bilder", patient.Id);

                    foreach (var rawRef in jsonImages)
                    {
                        if (string.IsNullOrWhiteSpace(rawRef)) continue;
                        string refFileName = Path.GetFileName(rawRef);
                        // The GUID prefix keeps two references with the same file name from
                        // overwriting each other in the temp folder.
                        string tempSafePath = Path.Combine(tempExtractionDir, $"{Guid.NewGuid():N}_{refFileName}");

                        // A rooted path that exists is copied as is; any other reference is looked
                        // up by its file name alone.
                        if (Path.IsPathRooted(rawRef) && File.Exists(rawRef))
                        {
                            File.Copy(rawRef, tempSafePath, true);
                        }
                        else
                        {
                            // Search order: encrypted then plain, in Dokumente then Bilder under
                            // demoPath, then the same four under praxisPath. The first file that
                            // copies successfully wins.
                            string[] searchPaths = {
                                Path.Combine(docDir, refFileName + ".aes"), Path.Combine(docDir, refFileName),
                                Path.Combine(imgDir, refFileName + ".aes"), Path.Combine(imgDir, refFileName),
                                Path.Combine(docDirNormal, refFileName + ".aes"), Path.Combine(docDirNormal, refFileName),
                                Path.Combine(imgDirNormal, refFileName + ".aes"), Path.Combine(imgDirNormal, refFileName)
                            };

                            foreach (var sPath in searchPaths)
                            {
                                if (!File.Exists(sPath)) continue;
                                if (sPath.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                                {
                                    try { 
                                        string tmpDec = await Helpers.FileSecurityHelper.DecryptToTempFileAsync(sPath, currentDbKey, Path.GetExtension(refFileName));
                                        // The decrypted temp file is deleted right after copying,
                                        // so the only remaining copy sits in the extraction folder
                                        // that finally removes.
                                        File.Copy(tmpDec, tempSafePath, true); File.Delete(tmpDec); break; 
                                    } catch { continue; }
                                }
                                else { File.Copy(sPath, tempSafePath, true); break; }
                            }
                        }

                        // If no candidate was found, the reference is left out without an error.
                        // The extension of the original file name decides whether the copy is
                        // embedded as a PDF or shown as an image.
                        if (File.Exists(tempSafePath))
                        {
                            if (tempSafePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) pdfPaths.Add(tempSafePath);
                            else imagePaths.Add(tempSafePath);
                        }
                    }

                    DateTime targetDate = doku.ZeitraumVon ?? doku.CreatedAt;
                    // The yyyyMMdd form gives eight digits, and any body-map file whose name
                    // contains them anywhere is attached.
                    string dateSuffix = targetDate.ToString("yyyyMMdd");
                    string[] bodyMapDirs = { Path.Combine(demoPath, "BodyMaps", patient.Id), Path.Combine(praxisPath, "BodyMaps", patient.Id) };
                    
                    // Both roots are scanned, so matching files in each folder are all added.
                    foreach (var dir in bodyMapDirs)
                    {
                        if (!Directory.Exists(dir)) continue;
                        foreach (var fileFull in Directory.GetFiles(dir))
                        {
                            if (!Path.GetFileName(fileFull).Contains(dateSuffix)) continue;
                            // The last extension is replaced with .png, e.g. map.aes becomes
                            // map.png, so the decrypted copy gets an image extension.
                            string normalizedPng = Path.GetFileNameWithoutExtension(fileFull) + ".png";
                            string tempSafePNG = Path.Combine(tempExtractionDir, $"{Guid.NewGuid():N}_{normalizedPng}");
                            
                            if (fileFull.EndsWith(".aes", StringComparison.OrdinalIgnoreCase))
                            {
                                try {
                                    string pngTempFile = await Helpers.FileSecurityHelper.DecryptToTempFileAsync(fileFull, currentDbKey, ".png");
                                    File.Copy(pngTempFile, tempSafePNG, true); File.Delete(pngTempFile);
                                    imagePaths.Add(tempSafePNG);
                                } catch { continue; }
                            }
                            else { File.Copy(fileFull, tempSafePNG, true); imagePaths.Add(tempSafePNG); }
                        }
                    }

                    processedDokus.Add((doku, textContent, imagePaths, pdfPaths));
                }

                // Layout and writing run on the thread pool, after all file work is finished.
                await Task.Run(() =>
                {
                    Document.Create(container =>
                    {
                        foreach (var doku in orderedDokus)
                        {
                            bool isRezept = doku.NotizTyp == "Rezept";
                            var typo = ResolvePdfTypography(praxis, 20f, 11f, 9f, 7.5f);
                            
                            // doku.Id[..8] needs an Id of at least eight characters; a shorter Id
                            // throws during composition.
                            string defaultTitle = isRezept ? $"Rezeptur Nr. {doku.Id[..8].ToUpper()}" : "Therapie-Dokumentation";
                            string displayTitle = !string.IsNullOrWhiteSpace(doku.NotizTitel) ? doku.NotizTitel! : defaultTitle;
                            var titleFont = string.IsNullOrWhiteSpace(typo.TitleFont) ? fontModern : typo.TitleFont;

                            // Matched by Id. If two notes share an Id, both pages get the first
                            // processed entry.
                            var (note, text, imagePaths, pdfPaths) = processedDokus.First(x => x.note.Id == doku.Id);

                            var zoomLevel = praxis.DokumentationsBilderZoomLevel;
                            // Zoom level 1 gives 4 columns, 2 gives 3, and any other value gives
                            // 2.
                            int columns = zoomLevel switch { 1 => 4, 2 => 3, _ => 2 };
                            
                            // Used for the page's default text style and for the running footnote
                            // at the end of the page.
                            var typoFn1 = ResolvePdfTypography(praxis, 20f, 11f, 9f, 7.5f);
                            container.Page(page1 =>
                            {
                                page1.Size(PageSizes.A4);
                                page1.Margin(2, Unit.Centimetre);
                                page1.MarginBottom(1.8f, Unit.Centimetre); // Fußnote + Footer-Abstand
                                page1.DefaultTextStyle(x => x.FontFamily(typoFn1.BodyFont).FontSize(typoFn1.BodySize).FontColor(typoFn1.BodyColor));
                                page1.Header().Element(header => ApplyLetterhead(header, praxis, patient));
                                page1.Content().Column(col =>
                                {
                                    col.Spacing(10);
                                    col.Item().Column(colHeader =>
                                    {
                                        colHeader.Spacing(5);
                                        colHeader.Item().Text(displayTitle).FontSize(typo.TitleSize).FontFamily(titleFont).FontColor(primaryColor);
                                        colHeader.Item().Row(r => {
                                            r.AutoItem().Text(text: $"{note.CreatedAt:dd.MM.yyyy}   von {note.CreatedBy}").FontSize(typo.SubSize).Bold().FontColor(typo.SubColor);
                                            if (!string.IsNullOrEmpty(note.Diagnosekategorie) && note.Diagnosekategorie != "Allgemein (Standard)")
                                                r.RelativeItem().PaddingLeft(10).Text($"({note.Diagnosekategorie})").FontSize(typo.SubSize).FontColor(typo.SubColor);
                                        });
                                        colHeader.Item().PaddingVertical(5).LineHorizontal(1).LineColor(colorLine);
                                    });

                                    col.Item().Column(cBody =>
                                    {
                                        cBody.Spacing(5);
                                        // All three line-break forms are split. Blank lines become
                                        // small vertical gaps, and other lines are trimmed, which
                                        // removes leading indentation.
                                        var lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                                        foreach (var line in lines)
                                        {
                                            if (string.IsNullOrWhiteSpace(line)) cBody.Item().PaddingVertical(3);
                                            else cBody.Item().Text(text: line.Trim());
                                        }
                                    });

                                    // Rezept notes never show attachments, although their files
                                    // were still resolved and copied above.
                                    if ((imagePaths.Any() || pdfPaths.Any()) && !isRezept)
                                    {
                                        foreach (var path in pdfPaths)
                                        {
                                            // The caption is the temp file name, so it still
                                            // carries the GUID prefix before the original name.
                                            col.Item().PaddingTop(15).Text(text: Path.GetFileName(path).Replace(".pdf_temp", "")).FontSize(typo.SubSize).SemiBold().FontColor(primaryColor);
                                            // Each embedded PDF gets an 800 pt tall slot, scaled down to fit the space left on the page.
                                            col.Item().ScaleToFit().Height(800).Element(pdfArea => RenderPdfInElement(pdfArea, path));
                                        }

                                        if (imagePaths.Any())
                                        {
                                            col.Item().PaddingTop(15).Text(text: $"Anlagen & Befunde ({imagePaths.Count})").FontSize(typo.SubSize).SemiBold().FontColor(primaryColor);
                                        
                                            col.Item().Table(table =>
                                            {
                                                table.ColumnsDefinition(cols => 
                                                { 
                                                    for (int i = 0; i < columns; i++) cols.RelativeColumn(); 
                                                });

                                                int count = 0;
                                                foreach (var path in imagePaths)
                                                {
                                                    // Each cell is forced square, and the image is
                                                    // fitted inside it while keeping its own
                                                    // proportions.
                                                    table.Cell().Padding(5)
                                                         .AspectRatio(1f)
                                                         .AlignMiddle()
                                                         .AlignCenter()
                                                         .Image(path)
                                                         .FitArea();

                                                    count++;
                                                }

                                                // Fills the last table row, e.g. 5 images in 3
                                                // columns leave a remainder of 2, so one empty cell
                                                // is added.
                                                int remainder = count % columns;
                                                if (remainder > 0)
                                                {
                                                    for (int i = 0; i < (columns - remainder); i++)
                                                    {
                                                        table.Cell().Padding(5);
                                                    }
                                                }
                                            });
                                        }
                                    }
                                });
                                page1.Footer().Element(ApplyFooter);
                                // Attaches the running footnote under the key "pdfFn1-doku", using
                                // the same typography as the body text.
                                ApplyPdfFootnoteRunningElement(page1, "pdfFn1-doku", typoFn1, praxis);
                            });
                        }
                    }).GeneratePdf(targetPath);
                });
            }
            finally
            {
                // Runs even when rendering throws. Errors from the recursive delete are swallowed
                // so cleanup cannot replace the export's own outcome.
                try { Directory.Delete(tempExtractionDir, true); } catch { }
            }
        }
    }
}
