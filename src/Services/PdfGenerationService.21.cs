using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;

namespace PraxismanagerV2.Services
{
    public partial class PdfGenerationService : IPdfGenerationService
    {
        public async Task GeneratePatientPdfAsync(PatientEntity patient, string befundText, List<string> images, string targetPath, string? bereich = null)
        {
            var (praxis, _) = await _databaseService.GetPracticeSettingsAsync();
            var settings = await _databaseService.GetSettingsAsync();
            
            // Resolve Variables
            befundText = ResolveVariables(befundText, patient, praxis, bereich);
            
            PdfTypography typo = ResolvePdfTypography(praxis, 18f, 11f, 9f, 7.5f);

            string colorPrimary = praxis.Farben.PrimaryColor;
            string colorLine = praxis.Farben.BorderColor;

            // Keeps every listed path that exists on disk. Missing paths are dropped without an
            // error.
            var actualImages = images.Where(File.Exists).ToList();
            // Attachments are chosen by extension, ignoring case, so ".PDF" counts as well.
            var pdfFiles = images.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(f)).ToList();
            // QuestPDF writes to a temp file first because PdfSharp has to reopen it in Import
            // mode before pages can be merged with attachments. The Guid keeps parallel reports
            // from sharing a file.
            string tempQuestPdf = Path.Combine(Path.GetTempPath(), $"temp_report_{Guid.NewGuid()}.pdf");

            // Rendering and merging are synchronous, so the whole job runs on a worker thread to
            // keep the calling thread free.
            await Task.Run(() => 
            {
                Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        // SANDBOX WATERMARK
                        if (_databaseService.IsSandboxMode)
                        {
                            // This background repeats on every page that the flowing report
                            // content produces. Image pages get no watermark.
                            page.Background().AlignCenter().AlignMiddle().Rotate(-45)
                                .Text("SANDBOX - TEST")
                                .FontSize(100)
                                .FontColor(Colors.Red.Lighten4) // Very seemingly transparent red
                                .SemiBold();
                        }

                        page.MarginTop(0.5f, Unit.Centimetre);
                        page.MarginBottom(1.5f, Unit.Centimetre); // Niedriger, da Footer den Platz braucht
                        page.MarginLeft(1.2f, Unit.Centimetre);
                        page.MarginRight(1.2f, Unit.Centimetre);
                        page.PageColor(Colors.White);
                        
                        page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

                        page.Header().Column(header =>
                        {
                            header.Spacing(0);

                            // HideLogo hides both the logo and the default text header. Only the
                            // rule below stays.
                            if (!_userSettingsService.HideLogo)
                            {
                                var logoFile = settings.PdfLogoDatei;
                                string? logoPath = null;

                                if (!string.IsNullOrEmpty(logoFile))
                                {
                                    string pdfDir = _databaseService.GetPdfDirectory();
                                    string customLogo = System.IO.Path.Combine(pdfDir, logoFile);
                                    // The PDF directory is checked first. After that the setting
                                    // is used as a path of its own.
                                    if (File.Exists(customLogo)) logoPath = customLogo;
                                    else if (File.Exists(logoFile)) logoPath = logoFile;
                                }

                                if (!string.IsNullOrEmpty(logoPath))
                                {
                                    // The height is fixed at 80pt, and the width scales with the
                                    // logo's aspect ratio.
                                    header.Item().Height(80).Image(logoPath).FitHeight();
                                }
                                else
                                {
                                    // Standard-Kopfzeile (nur anzeigen wenn kein Logo konfiguriert)
                                    header.Item().PaddingTop(1.0f, Unit.Centimetre).PaddingHorizontal(0.5f, Unit.Centimetre).Column(col =>
                                    {
                                        col.Item().AlignCenter().Text("Privatpraxis für Psychotherapie und Naturheilkunde").FontSize(typo.HeaderSize).FontFamily(typo.HeaderFont).FontColor(typo.HeaderColor).Bold();
                                        // The address is kept to one line: "\n" becomes a space
                                        // and "\r" is removed, so "A\r\nB" becomes "A B".
                                        col.Item().AlignCenter().Text($"{praxis.Name} · {praxis.Adresse.Replace("\n", " ").Replace("\r", "")}").FontSize(typo.HeaderSize - 2).FontFamily(typo.HeaderFont).FontColor(typo.HeaderColor);
                                    });
                                }
                            }

                            header.Item().PaddingTop(0.5f, Unit.Centimetre).PaddingHorizontal(0.5f, Unit.Centimetre)
                                .BorderBottom(1.5f).BorderColor(colorPrimary);
                        });

                        page.Content().PaddingHorizontal(0.5f, Unit.Centimetre).PaddingVertical(10).Column(col =>
                        {
                            // INHALT ZUERST: Befund → Bilder → PDF-Anhänge
                            col.Item().PaddingBottom(15).DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor).LineHeight(1.4f))
                                .Text(t => QuestPdfMarkdownHelper.MarkdownText(t, befundText ?? "Kein Befund vorhanden.", typo.BodyColor));
                        });

                        // FOOTER: Trennlinie am Seitenrand (je Seite)
                        page.Footer().PaddingHorizontal(0.5f, Unit.Centimetre).PaddingTop(10).Column(f =>
                        {
                            f.Item().Height(0.5f).Background(colorLine);
                        });
                    });

                    // Each image on its own page
                    if (actualImages.Any())
                    {
                        foreach (var imgPath in actualImages)
                        {
                            if (File.Exists(imgPath))
                            {
                                container.Page(page =>
                                {
                                    // Image pages have a uniform margin and no header, footer or
                                    // page text. FitArea scales the image to fit and keeps its
                                    // aspect ratio.
                                    page.Margin(1.2f, Unit.Centimetre);
                                    page.Content().AlignCenter().AlignMiddle().Image(imgPath).FitArea();
                                });
                            }
                        }
                    }
                }).GeneratePdf(tempQuestPdf);

                // Append attached PDFs
                using (var outputDocument = new PdfDocument())
                {
                    // Add QuestPDF Document
                    using (var questDoc = PdfReader.Open(tempQuestPdf, PdfDocumentOpenMode.Import))
                    {
                        // Pages can only be copied into another document from a source opened with
                        // PdfDocumentOpenMode.Import.
                        for (int i = 0; i < questDoc.PageCount; i++) outputDocument.AddPage(questDoc.Pages[i]);
                    }

                    // Add each PDF attachment
                    foreach (var pdfFile in pdfFiles)
                    {
                        if (File.Exists(pdfFile))
                        {
                            // An attachment that can't be opened is left out, and the report is
                            // still written.
                            try
                            {
                                using (var attachDoc = PdfReader.Open(pdfFile, PdfDocumentOpenMode.Import))
                                {
                                    for (int i = 0; i < attachDoc.PageCount; i++) outputDocument.AddPage(attachDoc.Pages[i]);
                                }
                            }
                            catch { /* Skip unreadable PDF */ }
                        }
                    }

                    // Add page numbers (e.g., "Seite 1 von 2" at the bottom right)
                    var font = new XFont("Segoe UI", 9);
                    // Numbering runs after the merge, so the total includes attachment pages. For
                    // example, 3 report pages plus a 2-page attachment give "Seite 4 von 5" on the
                    // first attachment page.
                    for (int i = 0; i < outputDocument.PageCount; i++)
                    {
                        var page = outputDocument.Pages[i];
                        using (var gfx = XGraphics.FromPdfPage(page))
                        {
                            var text = $"Seite {i + 1} von {outputDocument.PageCount}";
                            // The box spans x 0 to width−40 and y height−30 to height−10.
                            // Bottom-right alignment puts the text 40pt from the right edge and
                            // 10pt above the bottom, measured on each page's own size.
                            double w = page.Width.Point - 40; // some margin
                            double h = page.Height.Point - 30; // some bottom margin
                            gfx.DrawString(text, font, XBrushes.Gray, 
                                new PdfSharp.Drawing.XRect(0, h, w, 20), 
                                PdfSharp.Drawing.XStringFormats.BottomRight);
                        }
                    }

                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        // False keeps the stream open so its bytes can be taken afterwards.
                        outputDocument.Save(memoryStream, false);
                        Helpers.SafeFile.WritePdfBytesSafe(targetPath, memoryStream.ToArray());
                    }
                }

                // A temp file that can't be deleted is left behind and doesn't fail the report.
                try { File.Delete(tempQuestPdf); } catch { }
            });
        }

        /// <summary>
        /// Item1 holds the note, Item2 its text and Item3 its image paths. The caller supplies the
        /// header so all note pages share it.
        /// </summary>
        private void ComposeNotePage(PageDescriptor page, (PatientNoteEntity, string, List<string>, List<string>) item, PracticeSettingsModel praxis, string colorLine, Action<ColumnDescriptor> composeHeader)
        {
            // SANDBOX WATERMARK
            if (_databaseService.IsSandboxMode)
            {
                page.Background().AlignCenter().AlignMiddle().Rotate(-45)
                    .Text("SANDBOX - TEST")
                    .FontSize(100)
                    .FontColor(Colors.Red.Lighten4)
                    .SemiBold();
            }

            page.MarginTop(0.5f, Unit.Centimetre);
            page.MarginBottom(1.5f, Unit.Centimetre);
            page.MarginLeft(1.2f, Unit.Centimetre);
            page.MarginRight(1.2f, Unit.Centimetre);
            page.PageColor(Colors.White);

            PdfTypography typo = ResolvePdfTypography(praxis, 18f, 11f, 9f, 7.5f);

            page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).FontColor(typo.BodyColor));

            page.Header().Column(composeHeader);

            page.Content().PaddingHorizontal(0.5f, Unit.Centimetre).PaddingVertical(10).Column(col =>
            {
                col.Item().PaddingBottom(15).DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).LineHeight(1.4f).FontColor(typo.BodyColor))
                    .Text(t => QuestPdfMarkdownHelper.MarkdownText(t, item.Item2, typo.BodyColor));

                if (item.Item3.Any())
                {
                    col.Item().PaddingTop(10).Grid(g =>
                    {
                        g.Spacing(10);
                        // Images fill two columns from left to right, and a new row starts after
                        // every second image.
                        g.Columns(2);
                        
                        foreach (var img in item.Item3)
                        {
                            try {
                                // A file that can't be read is left out of the grid, and the page
                                // is still produced.
                                var bytes = System.IO.File.ReadAllBytes(img);
                                g.Item().Image(bytes).FitArea();
                            } catch { }
                        }
                    });
                }
            });

            // FOOTER: Trennlinie + Datum am Seitenrand (je Seite)
            page.Footer().PaddingHorizontal(0.5f, Unit.Centimetre).PaddingTop(10).Column(f =>
            {
                f.Item().Height(0.5f).Background(colorLine);
                f.Item().PaddingTop(5).Row(row =>
                {
                    // The appointment start is used when it is set, otherwise the creation time.
                    // Both are printed as dd.MM.yyyy.
                    var datum = (item.Item1.ZeitraumVon ?? item.Item1.CreatedAt).ToString("dd.MM.yyyy");
                    row.RelativeItem().Text($"Bericht zum Termin vom: {datum}").FontFamily(typo.FooterFont).FontSize(typo.FooterSize).FontColor(typo.FooterColor).SemiBold();
                });
            });
        }
    }
}
