/*
 * Renders one patient note as a QuestPDF page. It adds an optional sandbox watermark, sets margins
 * and typography from the practice settings, and places the caller-supplied header. The note text
 * is rendered as markdown, followed by its image files in a two-column grid and a footer showing
 * the appointment date.
 */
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
        /// <summary>
        /// Item1 is the note entity, Item2 its markdown text, and Item3 a list of image file paths
        /// read from disk.
        /// </summary>
        private void ComposeNotePage(PageDescriptor page, (PatientNoteEntity, string, List<string>, List<string>) item, PracticeSettingsModel praxis, string colorLine, Action<ColumnDescriptor> composeHeader)
        {
            // SANDBOX WATERMARK
            if (_databaseService.IsSandboxMode)
            {
                // Drawn on the background layer, so the watermark sits behind the content and
                // repeats on every page.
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
                // Repeats the page text style and adds a 1.4 line height for the note body.
                col.Item().PaddingBottom(15).DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(typo.BodyFont).LineHeight(1.4f).FontColor(typo.BodyColor))
                    .Text(t => QuestPdfMarkdownHelper.MarkdownText(t, item.Item2, typo.BodyColor));

                // The grid is added only when there are image paths, so a note without images gets
                // no empty padded block.
                if (item.Item3.Any())
                {
                    col.Item().PaddingTop(10).Grid(g =>
                    {
                        g.Spacing(10);
                        // Images fill cells left to right, so three images give two rows with the
                        // third alone.
                        g.Columns(2);
                        
                        foreach (var img in item.Item3)
                        {
                            // A missing or unreadable file is skipped without an error, and the
                            // remaining images still render.
                            try {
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
                    // Falls back to CreatedAt when ZeitraumVon is null, formatted day-first with
                    // dots.
                    var datum = (item.Item1.ZeitraumVon ?? item.Item1.CreatedAt).ToString("dd.MM.yyyy");
                    row.RelativeItem().Text($"Bericht zum Termin vom: {datum}").FontFamily(typo.FooterFont).FontSize(typo.FooterSize).FontColor(typo.FooterColor).SemiBold();
                });
            });
        }
    }
}
