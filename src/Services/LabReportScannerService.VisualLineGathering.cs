/*
 * Turns a photographed lab report image, or each page of a PDF, into visual text lines by running
 * OCR several times and merging the word boxes. For each bitmap, a list of scale factors is chosen
 * from its width, height and aspect ratio, with most factors capped by a 3950-pixel limit. Each
 * distinct scale is recognized by the Windows OcrEngine on both the raw and a contrast-enhanced
 * copy, and Tesseract adds words on the first pass when no Paddle engine is given. All results go
 * into one shared word list after skew correction. That list is then refined by table enhancement,
 * optional row-strip recovery and an optional Paddle pass, and finally rebuilt into lines. The PDF
 * method repeats this pipeline per page, reporting previews and progress as it goes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Sdcb.PaddleOCR;
using Windows.Storage.Streams;
using WinRtStreamExtensions = System.IO.WindowsRuntimeStreamExtensions;
using WinRtSystemExtensions = System.WindowsRuntimeSystemExtensions;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using Tesseract;

namespace PraxismanagerV2.Services;

public static partial class LabReportScannerService
{
    /// <summary>
    /// Produces the visual lines of a single image file and, when a preview could be built,
    /// attaches the merged word boxes to it. Progress percentages are computed as basePct plus a
    /// fraction of spanPct. Cancellation is checked only before each OCR scale pass.
    /// </summary>
    private static async Task<List<string>> GatherVisualLinesFromImageAsync(
        string imagePath,
        List<LabScannedPagePreview>? pagePreviews,
        IProgress<LabScanProgressInfo>? progress,
        double basePct,
        double spanPct,
        CancellationToken cancellationToken,
        OcrEngine ocrEngine,
        PaddleOcrAll? paddleEngine,
        TesseractEngine? tessEngine)
    {
        using var fileStream = File.OpenRead(imagePath);
        using IRandomAccessStream random = WinRtStreamExtensions.AsRandomAccessStream(fileStream);
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(random);
        uint w = decoder.PixelWidth;
        uint h = decoder.PixelHeight;
        // An image with zero width or height yields an empty line list before any preview or OCR
        // work starts.
        if (w == 0 || h == 0)
            return new List<string>();

        string fileLabel = Path.GetFileName(imagePath);
        LabScannedPagePreview? singlePreview = null;
        // Preview failures are swallowed so OCR still runs. In that case singlePreview stays null,
        // and no word boxes are attached later.
        try
        {
            // Limits the preview's longer side to 2200 pixels without upscaling. Example:
            // 4400×3000 gives pScale 0.5, so the thumbnail is 2200×1500.
            double pScale = Math.Min(1d, 2200d / Math.Max(w, h));
            var thumbT = new BitmapTransform
            {
                ScaledWidth = (uint)Math.Max(1, Math.Round(w * pScale)),
                ScaledHeight = (uint)Math.Max(1, Math.Round(h * pScale)),
                InterpolationMode = BitmapInterpolationMode.Cubic
            };
            using SoftwareBitmap thumb = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                thumbT,
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.DoNotColorManage);
            var bmpSource = CreateFrozenBitmapSource(thumb);
            if (bmpSource != null)
            {
                singlePreview = new LabScannedPagePreview
                {
                    Title = fileLabel,
                    Image = bmpSource
                };
                pagePreviews?.Add(singlePreview);
                progress?.Report(new LabScanProgressInfo
                {
                    Percent = (int)Math.Round(basePct + spanPct * 0.12),
                    StatusText = $"Analysiere Bild „{fileLabel}“ (Texterkennung startet)…",
                    NewPagePreview = singlePreview
                });
            }
        }
        catch
        {
            // ignored
        }

        var collected = new List<NormalizedOcrWord>();
        // Largest factor that keeps both sides at or below 3950 pixels. Example: 1200×1600 gives
        // min(3.29, 2.47) = 2.469.
        double maxScale = Math.Min(3950d / w, 3950d / h);
        var scales = new List<double>();
        // Wide images (width over 1.6 times height) get scales that aim at fixed target widths,
        // clamped to between 0.5 and maxScale. Example: 3000×1500 has maxScale 1.317, so the
        // targets give 0.817, 1.017 and 0.65.
        if (w > h * 1.6)
        {
            foreach (var target in new[] { 2450d, 3050d, 1950d })
            {
                double scale = Math.Clamp(target / w, 0.5, maxScale);
                scales.Add(Math.Round(scale, 3));
            }
        }
        else if (w < 600)
        {
            // Narrow images are upscaled strongly. Example: 500×800 has maxScale 4.94, so the
            // scales are 3.0, 4.0 and 2.5.
            scales.Add(Math.Min(3.0, maxScale));
            scales.Add(Math.Min(4.0, maxScale));
            scales.Add(Math.Min(2.5, maxScale));
        }
        else if (w < 1000)
        {
            scales.Add(Math.Min(3.2, maxScale));
            scales.Add(Math.Min(2.5, maxScale));
            scales.Add(Math.Min(2.0, maxScale));

            // Schmale, hohe Fotos (z. B. 728×900): Ref.-Text) kann oben bleiben, Zeilenlabel wandern nach unten.
            if (w < 700 && h >= 900)
            {
                scales.Add(Math.Min(3.85, maxScale));
            }
        }
        else if (w < 1800)
        {
            // Example: 1200×1600 gives scales 2.0, 2.469 and 1.0. The last factor of 1.0 is added
            // without the maxScale cap.
            scales.Add(Math.Min(2.0, maxScale));
            scales.Add(Math.Min(2.6, maxScale));
            scales.Add(1.0);
        }
        else
        {
            // For very large images, 1.0 is used only up to maxScale. Example: 2500×3500 has
            // maxScale 1.128, so only 1.0 is tried.
            scales.Add(Math.Min(1.0, maxScale));
            if (maxScale >= 1.5)
                scales.Add(Math.Min(1.5, maxScale));
        }

        // Capping can collapse several scales into one value. Example: 800×2000 has maxScale
        // 1.975, so all three factors become 1.975 and only one pass runs.
        var uniqueScales = scales.Distinct().ToList();
        // Each entry pairs an OCR result with the pixel size it was recognized at, so the merge
        // step can relate its coordinates to that bitmap size.
        var toolkitParaGroups = new List<(OcrResult Paragraphs, uint UniformW, uint UniformH)>();
        int sIdx = 0;
        foreach (double s in uniqueScales)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Spreads the scale passes over the 18%–70% part of the span. Example: with basePct 0,
            // spanPct 100 and three scales, pass 1 reports 27 and pass 3 reports 61.
            progress?.Report(new LabScanProgressInfo
            {
                Percent = (int)Math.Round(basePct + spanPct * (0.18 + 0.52 * ((sIdx + 0.5) / Math.Max(1, uniqueScales.Count)))),
                StatusText =
                    $"Texterkennung „{fileLabel}“ · Durchgang {sIdx + 1} von {uniqueScales.Count}…"
            });

            uint sw = (uint)Math.Max(1, Math.Round(w * s));
            uint sh = (uint)Math.Max(1, Math.Round(h * s));
            var scaling = new BitmapTransform { ScaledWidth = sw, ScaledHeight = sh,
                InterpolationMode = BitmapInterpolationMode.Cubic };
            using SoftwareBitmap soft = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                scaling,
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.DoNotColorManage);

            using SoftwareBitmap? contrastClone = CreateContrastEnhancedBitmap(soft, out bool hadContrastClone, 1.55f);
            // Both bitmaps are recognized in either branch, but the order differs. With a contrast
            // clone its result is added first, and the first group later supplies the base angle.
            if (hadContrastClone)
            {
                OcrResult ocrContrast = await ocrEngine.RecognizeAsync(contrastClone);
                OcrResult ocrRaw = await ocrEngine.RecognizeAsync(soft);
                toolkitParaGroups.Add((ocrContrast, sw, sh));
                toolkitParaGroups.Add((ocrRaw, sw, sh));
            }
            else
            {
                OcrResult ocr = await ocrEngine.RecognizeAsync(soft);
                OcrResult ocrContrast = await ocrEngine.RecognizeAsync(contrastClone);
                toolkitParaGroups.Add((ocr, sw, sh));
                toolkitParaGroups.Add((ocrContrast, sw, sh));
            }

            // Tesseract runs only on the first scale pass and only when no Paddle engine was
            // supplied. It uses the contrast clone when one was produced.
            if (sIdx == 0 && paddleEngine == null && tessEngine != null)
            {
                MergeTesseractWords(collected, tessEngine, hadContrastClone ? contrastClone : soft, sw, sh);
            }
            sIdx++;
        }

        if (toolkitParaGroups.Count > 0)
        {
            double baseAngle = 0;
            // The base angle becomes the first group's TextAngle only when every group reports an
            // angle with a magnitude above 0.15. Otherwise it stays 0.
            if (!toolkitParaGroups.Any(p => !p.Paragraphs.TextAngle.HasValue || Math.Abs(p.Paragraphs.TextAngle.Value) <= 0.15))
                baseAngle = toolkitParaGroups[0].Paragraphs.TextAngle.GetValueOrDefault();

            foreach (var group in toolkitParaGroups)
            {
                // Each group is merged with its angle relative to the base. Example: a group angle
                // of 1.2 against a base of 0.8 gives a skew of 0.4.
                double skew = group.Paragraphs.TextAngle.GetValueOrDefault() - baseAngle;
                MergeOcrWords(collected, group.Paragraphs, group.UniformW, group.UniformH, skew);
            }
        }

        progress?.Report(new LabScanProgressInfo
        {
            Percent = (int)Math.Round(basePct + spanPct * 0.78),
            StatusText = $"Feinanalyse der Tabellenzeilen & Kleinschrift („{fileLabel}“)…"
        });
        // Table enhancement works on the merged word list and re-reads regions from the same
        // decoder at the original pixel size.
        await EnhanceLaserTableDataAsync(collected, w, h, decoder, ocrEngine);
        // Recovering single missing values from row strips is skipped when the words form the
        // two-line test/ident table layout.
        if (!IsTwoLineTestIdentTableLayout(collected))
        {
            progress?.Report(new LabScanProgressInfo
            {
                Percent = (int)Math.Round(basePct + spanPct * 0.9),
                StatusText = $"Prüfe Messwert-Spalten auf fehlende Einzelwerte („{fileLabel}“)…"
            });
            await RecoverMissingValuesFromRowStripsAsync(decoder, w, h, maxScale, ocrEngine, collected);
        }

        if (paddleEngine != null)
        {
            // Paddle gets small images doubled (within maxScale) and very wide ones reduced to
            // 2200 pixels across. Other widths stay at 1. Example: width 3000 gives 0.733.
            double paddleScale = w < 500 ? Math.Min(2.0, maxScale)
                : (w > 2600 ? 2200d / w : 1d);
            uint pw = (uint)Math.Max(1, Math.Round(w * paddleScale));
            uint ph = (uint)Math.Max(1, Math.Round(h * paddleScale));
            var paddleT = new BitmapTransform { ScaledWidth = pw, ScaledHeight = ph,
                InterpolationMode = BitmapInterpolationMode.Cubic };
            using SoftwareBitmap softPad = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                paddleT,
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.DoNotColorManage);
            MergePaddleOcrWords(collected, paddleEngine, softPad, pw, ph);
        }

        if (singlePreview != null)
        {
            // Copies the text and box of every collected word into the preview, so it shows
            // exactly the words the lines are built from.
            singlePreview.OcrWords = collected.Select(nw => new LabOcrWordBox
            {
                Text = nw.Text,
                X = nw.X,
                Y = nw.Y,
                W = nw.W,
                H = nw.H
            }).ToList();
        }

        // Line reconstruction runs only after all OCR sources have added their words to collected.
        return ReconstructVisualLinesFromWords(collected);
    }

/// <summary>
/// Renders each PDF page, runs the same multi-scale OCR pipeline as the image method, and returns
/// one string per page that produced lines, plus the document's page count.
/// </summary>
private static async Task<(List<string> Lines, int PageCount)> BuildCombinedVisualLinesFromPdfAsync(
        string pdfPath,
        double basePct,
        double spanPct,
        CancellationToken cancellationToken,
        List<LabScannedPagePreview>? pagePreviews,
        IProgress<LabScanProgressInfo>? progress,
        OcrEngine ocrEngine,
        PaddleOcrAll? paddleEngine,
        TesseractEngine? tessEngine)
    {
        // The file stream and its WinRT wrapper stay open for the whole loop, because the PDF
        // document reads its pages from them.
        await using var fileStream = File.OpenRead(pdfPath);
        using IRandomAccessStream ps = WinRtStreamExtensions.AsRandomAccessStream(fileStream);
        PdfDocument pdf = await PdfDocument.LoadFromStreamAsync(ps);
        var renderedPages = new List<string>();
        uint pageCount = pdf.PageCount;
        for (uint i = 0; i < pageCount; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PdfPage page = pdf.GetPage(i);
            // The render size of each page comes from MakeRenderTargetAsync, and all scale
            // calculations below use that size instead of a decoded image size.
            var first = await MakeRenderTargetAsync(page, pageCount);
            var memOut = new InMemoryRandomAccessStream();
            var pdfOpts = new PdfPageRenderOptions { DestinationWidth = first.W, DestinationHeight = first.H };
            await page.RenderToStreamAsync(memOut, pdfOpts);
            // Rewinds the rendered stream so the decoder reads the page image from its start.
            memOut.Seek(0);
            using IRandomAccessStream moutForInput = memOut.CloneStream();
            BitmapDecoder b0 = await BitmapDecoder.CreateAsync(memOut);
            // Progress for the preview is reported at 76% of the span, which is the same point for
            // every page.
            double overallLo = basePct + spanPct * 0.76;
            BitmapSource? previewSource = null;
            LabScannedPagePreview? pagePreview = null;
            try
            {
                // The preview bitmap is decoded at the rendered page size with alpha ignored.
                // Failures leave previewSource null, so no preview or word boxes are added for
                // that page.
                SoftwareBitmap sw0 = await b0.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
                previewSource = CreateFrozenBitmapSource(sw0);
            }
            catch
            {
                // ignored
            }

            if (previewSource != null)
            {
                pagePreview = new LabScannedPagePreview
                {
                    Title = $"Seite {i + 1}",
                    Image = previewSource
                };
                pagePreviews?.Add(pagePreview);
                progress?.Report(new LabScanProgressInfo
                {
                    Percent = (int)Math.Round(overallLo),
                    StatusText = $"Analysiere PDF-Seite {i + 1} von {pageCount} (Textbilder vorbereiten)…",
                    NewPagePreview = pagePreview
                });
            }

            uint pw = first.W;
            uint ph = first.H;
            // Same 3950-pixel cap and scale branches as the image method, applied to the rendered
            // page size.
            double maxScale = Math.Min(3950d / pw, 3950d / ph);
            var candidateScales = new List<double>();
            if (pw > ph * 1.6)
            {
                foreach (var target in new[] { 2450d, 3050d, 1950d })
                {
                    double scale = Math.Clamp(target / pw, 0.5, maxScale);
                    candidateScales.Add(Math.Round(scale, 3));
                }
            }
            else if (pw < 600)
            {
                candidateScales.Add(Math.Min(3.0, maxScale));
                candidateScales.Add(Math.Min(4.0, maxScale));
                candidateScales.Add(Math.Min(2.5, maxScale));
            }
            else if (pw < 1000)
            {
                candidateScales.Add(Math.Min(3.2, maxScale));
                candidateScales.Add(Math.Min(2.5, maxScale));
                candidateScales.Add(Math.Min(2.0, maxScale));
                if (pw < 700 && ph >= 900)
                {
                    candidateScales.Add(Math.Min(3.85, maxScale));
                }
            }
            else if (pw < 1800)
            {
                candidateScales.Add(Math.Min(2.0, maxScale));
                candidateScales.Add(Math.Min(2.6, maxScale));
                candidateScales.Add(Math.Min(1.0, maxScale));
            }
            else
            {
                candidateScales.Add(Math.Min(1.0, maxScale));
                if (maxScale >= 1.5)
                    candidateScales.Add(Math.Min(1.5, maxScale));
            }

            var uniqueScales = candidateScales.Distinct().ToList();
            // The word list and OCR groups are fresh for each page, so words never mix across
            // pages.
            var collected = new List<NormalizedOcrWord>();
            var toolkitParaGroupsForPage = new List<(OcrResult Paragraphs, uint UniformW, uint UniformH)>();

            int scaleIndex = 0;
            foreach (double scale in uniqueScales)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new LabScanProgressInfo
                {
                    Percent = (int)Math.Round(
                        basePct + spanPct * (0.18 + 0.52 * ((scaleIndex + 0.5) / Math.Max(1, uniqueScales.Count)))),
                    StatusText =
                        $"Texterkennung Seite {i + 1} von {pageCount} · Durchgang {scaleIndex + 1} von {uniqueScales.Count}…"
                });

                uint sw = (uint)Math.Max(1, Math.Round(pw * scale));
                uint sh = (uint)Math.Max(1, Math.Round(ph * scale));
                // PDF passes decode with linear interpolation and straight alpha, whereas the
                // image method uses cubic and premultiplied.
                var scaling = new BitmapTransform { ScaledWidth = sw, ScaledHeight = sh,
                    InterpolationMode = BitmapInterpolationMode.Linear };
                using SoftwareBitmap softwareBitmap = await b0.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Straight,
                    scaling,
                    ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.DoNotColorManage);

                using SoftwareBitmap? contrastClone = CreateContrastEnhancedBitmap(softwareBitmap, out bool hadContrastClone);
                if (hadContrastClone && contrastClone != null)
                {
                    OcrResult ocrContrast = await ocrEngine.RecognizeAsync(contrastClone);
                    OcrResult ocrRaw = await ocrEngine.RecognizeAsync(softwareBitmap);
                    toolkitParaGroupsForPage.Add((ocrContrast, sw, sh));
                    toolkitParaGroupsForPage.Add((ocrRaw, sw, sh));
                }
                else
                {
                    OcrResult ocr = await ocrEngine.RecognizeAsync(softwareBitmap);
                    // Without a usable contrast clone, a second enhancement with factor 1.65 is
                    // attempted and recognized alongside the raw result.
                    OcrResult ocrContrastLight = await ocrEngine.RecognizeAsync(
                        CreateContrastEnhancedBitmap(softwareBitmap, out _, 1.65f));
                    toolkitParaGroupsForPage.Add((ocr, sw, sh));
                    toolkitParaGroupsForPage.Add((ocrContrastLight, sw, sh));
                }

                if (scaleIndex == 0 && paddleEngine == null && tessEngine != null)
                {
                    MergeTesseractWords(collected, tessEngine, contrastClone != null ? contrastClone : softwareBitmap, sw, sh);
                }
                scaleIndex++;
            }

            // baseAngle stays 0 unless the condition below sets it from the first group's
            // TextAngle.
            double baseAngle = 0;
            if (toolkitParaGroupsForPage.Any(p => !p.Paragraphs.TextAngle.HasValue || Math.Abs(p.Paragraphs.TextAngle.Value) <= 0.15))
                baseAngle = toolkitParaGroupsForPage[0].Paragraphs.TextAngle.GetValueOrDefault();

            foreach (var group in toolkitParaGroupsForPage)
            {
                double skew = group.Paragraphs.TextAngle.GetValueOrDefault() - baseAngle;
                MergeOcrWords(collected, group.Paragraphs, group.UniformW, group.UniformH, skew);
            }

            progress?.Report(new LabScanProgressInfo
            {
                Percent = (int)Math.Round(basePct + spanPct * (0.76 + 0.1 * (i + 1) / Math.Max(1.0, pageCount))),
                StatusText = $"Seite {i + 1} von {pageCount}: Tabellenzeilen gegen fehlerhafte Spalten prüfen…"
            });
            await EnhanceLaserTableDataAsync(
                collected,
                pw,
                ph,
                b0,
                ocrEngine);
            if (!IsTwoLineTestIdentTableLayout(collected))
            {
                // Row-strip recovery here is passed 1.0 as its scale limit, whereas the image
                // method passes the computed maxScale.
                await RecoverMissingValuesFromRowStripsAsync(
                    b0,
                    pw,
                    ph,
                    1.0,
                    ocrEngine,
                    collected);
            }

            if (paddleEngine != null)
            {
                // Same Paddle scale rule as the image method, based on the rendered page width.
                double paddleScale = pw < 500 ? Math.Min(2.0, maxScale)
                    : (pw > 2600 ? 2200d / pw : 1d);
                uint padW = (uint)Math.Max(1, Math.Round(pw * paddleScale));
                uint padH = (uint)Math.Max(1, Math.Round(ph * paddleScale));
                var paddleT = new BitmapTransform { ScaledWidth = padW, ScaledHeight = padH,
                    InterpolationMode = BitmapInterpolationMode.Linear };
                using SoftwareBitmap pkt = await b0.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Straight,
                    paddleT,
                    ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.DoNotColorManage);
                MergePaddleOcrWords(collected, paddleEngine, pkt, padW, padH);
            }

            if (pagePreview != null)
            {
                // A failure while copying word boxes into the preview is swallowed, and line
                // reconstruction still runs.
                try
                {
                    pagePreview.OcrWords = collected.Select(nw => new LabOcrWordBox
                    {
                        Text = nw.Text,
                        X = nw.X,
                        Y = nw.Y,
                        W = nw.W,
                        H = nw.H
                    }).ToList();
                }
                catch { /* ignored */ }
            }

            var visualLines = ReconstructVisualLinesFromWords(collected);
            // Pages that produce no lines are skipped, so the list can hold fewer entries than
            // PageCount. Each entry joins that page's lines with a newline.
            if (visualLines.Count > 0)
            {
                renderedPages.Add(string.Join("\n", visualLines));
            }
        }

        // PageCount is the PDF's page count, not the number of entries in renderedPages.
        return (renderedPages, (int)pageCount);
    }
}
