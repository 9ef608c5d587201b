/*
 * Turns a PDF file into text lines by OCR, page by page, and returns those lines with the page
 * count. Each page is rendered twice at two target widths; every rendering is recognised by
 * Windows OCR both as rendered and as a contrast-enhanced copy. All word boxes from both
 * renderings go into one list per page. The second rendering also adds PaddleOCR words, or
 * Tesseract words when no Paddle engine is given. The first rendering supplies the page preview,
 * which later receives the merged word boxes. Lines rebuilt from each page's words are appended in
 * page order. Progress is reported inside the slice basePct to basePct + spanPct.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Sdcb.PaddleOCR;
using Tesseract;

namespace PraxismanagerV2.Services;

/// <summary>
/// Liest Blutbild- / Labor-Befunde von PDF oder Foto (Windows.Media.Ocr) und extrahiert
/// einzelne Parameter tabellarisch.
/// </summary>
public static partial class LabReportScannerService
{
    /// <summary>
    /// PDF-OCR mit Redundanz:
    /// 1) Pro Seite zwei Renderings (Zielbreite 2100 und 2850 px, Höhe höchstens 3950 px)
    /// 2) Windows.Media.Ocr auf dem Original und auf einer kontrastverstärkten Variante
    /// 3) Bei der feinsten Variante zusätzlich PaddleOCR, ersatzweise Tesseract
    /// 4) Zeilen aus den zusammengeführten Wortboxen rekonstruieren
    /// </summary>
    public static async Task<(List<string> AllLines, int PageCount)> ExtractTextLinesFromPdfPremiumAsync(
        string pdfPath,
        OcrEngine ocrEngine,
        PaddleOcrAll? paddleEngine,
        TesseractEngine? tessEngine,
        IProgress<LabScanProgressInfo>? progress,
        CancellationToken cancellationToken,
        double basePct,
        double spanPct,
        List<LabScannedPagePreview>? pagePreviews = null)
    {
        var outLines = new List<string>();

        // The file stream and its random-access wrapper stay open until the method returns,
        // because the pages are read from them during rendering.
        using var stream = File.OpenRead(pdfPath);
        using var ras = stream.AsRandomAccessStream();
        var pdfDoc = await PdfDocument.LoadFromStreamAsync(ras);
        var pageCount = (int)pdfDoc.PageCount;

        var fileName = Path.GetFileName(pdfPath);

        for (uint pi = 0; pi < pdfDoc.PageCount; pi++)
        {
            // Each page gets an equal share of the progress slice; with basePct 10, spanPct 60 and
            // 3 pages, the second page spans 30 to 50 and reports 34 and then 42.
            var pageBase = basePct + (pi * spanPct / Math.Max(1, pageCount));
            var pageSpan = spanPct / Math.Max(1, pageCount);

            using var page = pdfDoc.GetPage(pi);
            // Page sizes are floored at 1 so the scale division below cannot divide by zero.
            var pageW = Math.Max(1.0, page.Size.Width);
            var pageH = Math.Max(1.0, page.Size.Height);

            // Collects words from every engine and both renderings of this page only; it is passed
            // to each merge call.
            var mergedWords = new List<NormalizedOcrWord>();
            LabScannedPagePreview? pagePreview = null;
            
            // Wir rendern zwei verschiedene Zielbreiten, um kleine und große Schriften gleichermaßen scharf zu erfassen.
            var destinationWidths = new[] { 2100.0, 2850.0 };

            for (var variantIndex = 0; variantIndex < destinationWidths.Length; variantIndex++)
            {
                // Cancellation is checked only before each rendering, not during the OCR calls.
                cancellationToken.ThrowIfCancellationRequested();

                var destinationWidth = destinationWidths[variantIndex];
                // Example for a 595 x 842 page: width 2100 gives scale 3.53 and height about 2972,
                // which is kept; width 2850 would give height about 4033, so the scale drops to
                // 3950/842 and the width becomes about 2791.
                var destinationScale = destinationWidth / pageW;
                var destinationHeight = pageH * destinationScale;
                if (destinationHeight > 3950)
                {
                    destinationScale = 3950.0 / pageH;
                }

                // The 800 px minimum is applied to each side separately.
                var destWidth = (uint)Math.Max(800, Math.Round(pageW * destinationScale));
                var destHeight = (uint)Math.Max(800, Math.Round(pageH * destinationScale));

                using var ms = new InMemoryRandomAccessStream();
                var renderOptions = new PdfPageRenderOptions
                {
                    DestinationWidth = destWidth,
                    DestinationHeight = destHeight,
                    BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
                };

                await page.RenderToStreamAsync(ms, renderOptions);
                // Rewinds the stream so the decoder reads the rendered image from its start.
                ms.Seek(0);

                var decoder = await BitmapDecoder.CreateAsync(ms);
                BitmapTransform? transform = null;
                // A rescale to the requested size with Fant interpolation is used only when the
                // decoded image exceeds 3950 px on either side.
                if (decoder.PixelWidth > 3950 || decoder.PixelHeight > 3950)
                {
                    transform = new BitmapTransform
                    {
                        ScaledWidth = destWidth,
                        ScaledHeight = destHeight,
                        InterpolationMode = BitmapInterpolationMode.Fant
                    };
                }

                SoftwareBitmap? scaledBitmap = null;
                if (transform != null)
                {
                    scaledBitmap = await decoder.GetSoftwareBitmapAsync(
                        BitmapPixelFormat.Bgra8,
                        BitmapAlphaMode.Premultiplied,
                        transform,
                        ExifOrientationMode.IgnoreExifOrientation,
                        ColorManagementMode.DoNotColorManage);
                }
                else
                {
                    scaledBitmap = await decoder.GetSoftwareBitmapAsync(
                        BitmapPixelFormat.Bgra8,
                        BitmapAlphaMode.Premultiplied);
                }

                var imageWidth = (uint)scaledBitmap.PixelWidth;
                var imageHeight = (uint)scaledBitmap.PixelHeight;

                // The preview comes from the first rendering only; if no frozen bitmap source can
                // be made, no preview is added and no word boxes are attached later.
                if (variantIndex == 0)
                {
                    var scaledSource = CreateFrozenBitmapSource(scaledBitmap);
                    if (scaledSource != null)
                    {
                        pagePreview = new LabScannedPagePreview
                        {
                            Title = pdfDoc.PageCount > 1 ? $"{fileName} · Seite {pi + 1} von {pdfDoc.PageCount}" : fileName,
                            Image = scaledSource
                        };
                        pagePreviews?.Add(pagePreview);
                    }

                    progress?.Report(new LabScanProgressInfo
                    {
                        Percent = (int)Math.Round(pageBase + pageSpan * 0.18),
                        StatusText = pdfDoc.PageCount > 1
                            ? $"Lese PDF-Seite {pi + 1} von {pdfDoc.PageCount} (Standard-Auflösung)…"
                            : $"Lese PDF-Befund „{fileName}“ (Standard-Auflösung)…",
                        NewPagePreview = pagePreview
                    });
                }
                else
                {
                    progress?.Report(new LabScanProgressInfo
                    {
                        Percent = (int)Math.Round(pageBase + pageSpan * 0.58),
                        StatusText = pdfDoc.PageCount > 1
                            ? $"Lese PDF-Seite {pi + 1} von {pdfDoc.PageCount} (Feinauflösung & PaddleOCR-Abgleich)…"
                            : $"Lese PDF-Befund „{fileName}“ (Feinauflösung & PaddleOCR-Abgleich)…"
                    });
                }

                // The flag it sets decides which of the two OCR results is merged first.
                var preparedForOcr = CreateContrastEnhancedBitmap(scaledBitmap, out var didDeepEnhance, 1.55f);
                
                try
                {
                    if (didDeepEnhance)
                    {
                        var ocrA = await ocrEngine.RecognizeAsync(preparedForOcr);
                        var ocrB = await ocrEngine.RecognizeAsync(scaledBitmap);
                        MergeOcrWords(mergedWords, ocrA, imageWidth, imageHeight, 0d);
                        MergeOcrWords(mergedWords, ocrB, imageWidth, imageHeight, 0d);
                    }
                    else
                    {
                        var ocrB = await ocrEngine.RecognizeAsync(scaledBitmap);
                        var ocrC = await ocrEngine.RecognizeAsync(preparedForOcr);
                        MergeOcrWords(mergedWords, ocrB, imageWidth, imageHeight, 0d);
                        MergeOcrWords(mergedWords, ocrC, imageWidth, imageHeight, 0d);
                    }

                    // Extra engines run only on the last, finer rendering; Paddle always gets the
                    // plain bitmap, while Tesseract gets the enhanced copy when deep enhancement
                    // happened.
                    if (variantIndex == destinationWidths.Length - 1)
                    {
                        if (paddleEngine != null)
                        {
                            MergePaddleOcrWords(mergedWords, paddleEngine, scaledBitmap, imageWidth, imageHeight);
                        }
                        else if (tessEngine != null)
                        {
                            MergeTesseractWords(mergedWords, tessEngine, didDeepEnhance ? preparedForOcr : scaledBitmap, imageWidth, imageHeight);
                        }
                    }
                }
                finally
                {
                    // Both bitmaps are released after each rendering, even when OCR throws or the
                    // operation is cancelled.
                    if (preparedForOcr is { })
                    {
                        preparedForOcr.Dispose();
                    }
                    if (scaledBitmap is { })
                    {
                        scaledBitmap.Dispose();
                    }
                }
            }

            if (pagePreview != null)
            {
                // The preview receives a copy of the merged boxes from both renderings and every
                // engine.
                pagePreview.OcrWords = mergedWords.Select(w => new LabOcrWordBox
                {
                    Text = w.Text,
                    X = w.X,
                    Y = w.Y,
                    W = w.W,
                    H = w.H
                }).ToList();
            }

            // Direkte räumliche Rekonstruktion aller gemergten Wörter.
            var visualLinesTokens = ReconstructVisualLinesFromWords(mergedWords);
            // Lines of all pages are appended one after another, with no page marker between them.
            outLines.AddRange(visualLinesTokens);
        }

        return (outLines, pageCount);
    }
}
