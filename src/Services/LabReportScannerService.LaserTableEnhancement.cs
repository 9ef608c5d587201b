/*
 * Adds OCR words to a page's merged word list by re-reading parts of the page image that a first
 * pass may have read poorly. Word positions are in a 0–1000 page space, as the conversions through
 * origW/1000 and origH/1000 show. For narrow, tall renders it OCRs an upscaled table strip at two
 * scales, then re-reads the name cell of each value row that lacks a name. When
 * IsTwoLineTestIdentTableLayout accepts the words, it OCRs two upscaled slices both plain and
 * enhanced, then reads single value cells beside listed identifiers. Each recovery loop decodes
 * the native-size frame at most once, on first need, and shares it across its cell reads.
 */
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PraxismanagerV2.Services
{
    public static partial class LabReportScannerService
    {
        /// <summary>
        /// mergedWords is both input and output: it decides what gets re-read and is changed in
        /// place, so later steps see words that earlier steps added.
        /// </summary>
        private static async Task EnhanceLaserTableDataAsync(
            List<NormalizedOcrWord> mergedWords,
            uint origW, uint origH,
            BitmapDecoder decoder, OcrEngine ocrEngine)
        {
            // An empty list returns at once, before any image is decoded.
            if (mergedWords.Count == 0) return;

            // ══ Phase 1: upscaled table strip for narrow, tall renders ═══════
            if (origW < 700 && origH >= 900)
            {
                // Both scales run and both results are merged, larger first. Example: a 600×1000
                // render becomes 2700×6000, then 2100×4800.
                foreach (var scale in new[] { (xs: 4.5, ys: 6.0), (xs: 3.5, ys: 4.8) })
                {
                    uint finalW = (uint)Math.Max(1, Math.Round(origW * scale.xs));
                    uint finalH = (uint)Math.Max(1, Math.Round(origH * scale.ys));

                    var ft = new BitmapTransform
                    {
                        ScaledWidth    = finalW,
                        ScaledHeight   = finalH,
                        InterpolationMode = BitmapInterpolationMode.Cubic
                    };

                    using var fSb = await decoder.GetSoftwareBitmapAsync(
                        BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, ft,
                        ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);

                    int fw = fSb.PixelWidth;
                    int fh = fSb.PixelHeight;

                    // The strip starts 20% down and spans 42% of the height, capped at 4000 rows;
                    // for 2700×6000 that is rows 1200 to 3720.
                    int topStrip    = (int)(fh * 0.20);
                    int tableStrip  = (int)Math.Min(fh * 0.42, 4000);
                    // A strip of 16 rows or fewer, or a frame wider than 4096, skips this scale
                    // and leaves mergedWords unchanged.
                    if (tableStrip <= 16 || fw > 4096) continue;

                    // The frame is copied out whole so that Array.Copy can take a contiguous row
                    // range; Bgra8 uses 4 bytes per pixel, so row r starts at byte r*fw*4.
                    var fFull  = new Windows.Storage.Streams.Buffer((uint)(fw * fh * 4));
                    fSb.CopyToBuffer(fFull);
                    var fFullArr = fFull.ToArray();

                    var fArr = new byte[fw * tableStrip * 4];
                    Array.Copy(fFullArr, topStrip * fw * 4, fArr, 0, fw * tableStrip * 4);

                    using var fTableSb = new SoftwareBitmap(BitmapPixelFormat.Bgra8, fw, tableStrip, BitmapAlphaMode.Ignore);
                    fTableSb.CopyFromBuffer(fArr.AsBuffer());
                    var fRes = await ocrEngine.RecognizeAsync(fTableSb);
                    // The full frame's size and the strip's top row go with the result, so the
                    // strip's words are merged relative to the whole frame rather than the strip.
                    MergeOcrWordsWithYOffset(mergedWords, fRes, fw, fh, topStrip);
                }

                // ══ Phase 2: recover missing test names for rows that carry a value
                var valueWords = mergedWords
                    .Where(w => w.CenterY >= 220 && w.CenterY <= 600 && w.X >= 330 && w.X <= 415 &&
                                Regex.IsMatch(w.Text, @"^[<>≤≥\uFFFD]?\d+[.,]\d+$|^\d{3,4}$"))
                    .OrderBy(w => w.CenterY)
                    .ToList();

                // Value rows are words in the 220–600 band at X 330–415 that look like a decimal
                // with an optional comparison sign, or a 3–4 digit integer, taken top to bottom;
                // this frame is decoded only once a row needs a read.
                byte[]? fullFrame = null;
                foreach (var valueWord in valueWords)
                {
                    double rowCy = valueWord.CenterY;
                    // A row counts as named when a word within 6 units of its centre, left of X
                    // 130, holds three or more letters, and it is then left alone.
                    if (mergedWords.Any(w => Math.Abs(w.CenterY - rowCy) <= 6 && w.X < 130 &&
                                             Regex.IsMatch(w.Text, "[A-Za-zÄÖÜäöüß]{3,}")))
                        continue;

                    if (fullFrame == null)
                    {
                        using var fullSb = await decoder.GetSoftwareBitmapAsync(
                            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, new BitmapTransform(),
                            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
                        var fullBuf = new Windows.Storage.Streams.Buffer((uint)(fullSb.PixelWidth * fullSb.PixelHeight * 4));
                        fullSb.CopyToBuffer(fullBuf);
                        fullFrame = fullBuf.ToArray();
                    }

                    // The name cell starts 6 units above the row centre at X 45 and is 11.5 units
                    // tall, at least 9 pixels. Example: origW 600, origH 1200, rowCy 300 give y
                    // 353, height 14, x 27.
                    int cellY = Math.Max(0, (int)Math.Round((rowCy - 6) * origH / 1000.0));
                    int cellH = Math.Max(9, (int)Math.Round(11.5 * origH / 1000.0));
                    int cellX = Math.Max(0, (int)Math.Round(45.0 * origW / 1000.0));

                    // Widths are tried narrow to wide and the first read with three or more
                    // letters wins; at origW 600 they are 32, 37 and 46 pixels, never under 16.
                    foreach (var normWidth in new[] { 54.0, 62.0, 76.0 })
                    {
                        int cellW = Math.Max(16, (int)Math.Round(normWidth * origW / 1000.0));
                        string label = await PerformSingleCellOcrOverridden(
                            fullFrame, (int)origW, (int)origH,
                            cellX, cellY, cellW, cellH,
                            4, 5, ocrEngine, false);

                        if (!string.IsNullOrWhiteSpace(label) && Regex.IsMatch(label, "[A-Za-zÄÖÜäöüß]{3,}"))
                        {
                            // Fragments on the row's left side are removed before the label is
                            // added, so the row keeps one name word at X 48 with the width that
                            // succeeded.
                            mergedWords.RemoveAll(w => Math.Abs(w.CenterY - rowCy) <= 6 && w.X < 130);
                            mergedWords.Add(new NormalizedOcrWord
                            {
                                Text = label,
                                X    = 48,
                                Y    = rowCy - 4,
                                W    = normWidth,
                                H    = 8
                            });
                            break;
                        }
                    }
                }
            }

            // ══ Phase 4: Identifier table crop — fixes "BGA · BASE EXCESS (I"
            if (IsTwoLineTestIdentTableLayout(mergedWords))
            {
                // This runs whenever the layout check passes, whether or not the narrow-render
                // branch ran, and that check sees any words that branch added.
                uint finalW = (uint)Math.Max(1, Math.Round(origW * 4.5));
                uint finalH = (uint)Math.Max(1, Math.Round(origH * 5.5));

                var ft = new BitmapTransform
                {
                    ScaledWidth    = finalW,
                    ScaledHeight   = finalH,
                    InterpolationMode = BitmapInterpolationMode.Cubic
                };

                using var fSb = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, ft,
                    ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);

                int fw = fSb.PixelWidth;
                int fh = fSb.PixelHeight;

                // A frame wider than 4096 skips slice OCR but still goes through the identifier
                // value recovery below.
                if (fw <= 4096)
                {
                    var fullBuf = new Windows.Storage.Streams.Buffer((uint)(fw * fh * 4));
                    fSb.CopyToBuffer(fullBuf);
                    var fullArr = fullBuf.ToArray();

                    // Two horizontal slices, each read plain and enhanced
                    foreach (var sg in new[] { (oy: 0.13, hr: 0.36), (oy: 0.44, hr: 0.35) })
                    {
                        // Slices start at 13% and 44% of the height with heights of 36% and 35%,
                        // capped at 3900 rows; a slice too short or running past the bottom is
                        // skipped.
                        int yo = (int)(fh * sg.oy);
                        int hr = Math.Min((int)(fh * sg.hr), 3900);
                        if (hr <= 16 || yo + hr > fh) continue;

                        var sv = new byte[fw * hr * 4];
                        Array.Copy(fullArr, yo * fw * 4, sv, 0, fw * hr * 4);

                        using var sb = new SoftwareBitmap(BitmapPixelFormat.Bgra8, fw, hr, BitmapAlphaMode.Ignore);
                        sb.CopyFromBuffer(sv.AsBuffer());

                        var r  = await ocrEngine.RecognizeAsync(sb);
                        MergeOcrWordsWithYOffset(mergedWords, r, fw, fh, yo);

                        // The same slice bytes are read again after EnhanceZebraSliceBytes and
                        // both results are merged, so a word found by either read reaches the
                        // list.
                        var enhBytes = EnhanceZebraSliceBytes(sv, fw, hr);
                        using var sbE = new SoftwareBitmap(BitmapPixelFormat.Bgra8, fw, hr, BitmapAlphaMode.Ignore);
                        sbE.CopyFromBuffer(enhBytes.AsBuffer());
                        Windows.Media.Ocr.OcrResult? re = await ocrEngine.RecognizeAsync(sbE);
                        MergeOcrWordsWithYOffset(mergedWords, re, fw, fh, yo);
                    }
                }

                // Recover missing values for identifier rows from single cells
                var identWords = mergedWords
                    .Where(mw => mw.CenterY >= 195 && mw.CenterY <= 760 && mw.X >= 55 && mw.X <= 275 &&
                                 Regex.IsMatch(mw.Text, "^(TRANS|TRANSS|LYMP|CKDEPI|CKDEP/)$"))
                    .ToList();

                // Identifiers are words whose whole text is one of the listed tokens, in the
                // 195–760 band at X 55–275; this frame is separate from the earlier one and is
                // decoded on first need.
                byte[]? fullFrame = null;
                foreach (var identWord in identWords)
                {
                    // The value is expected slightly below the identifier: 1.5 units plus 1.2% of
                    // its distance below 205. Example: an identifier at 455 gives 455 + 1.5 + 250
                    // × 0.012 = 459.5.
                    double expectedValCy = identWord.CenterY + 1.5 + Math.Max(0, identWord.CenterY - 205) * 0.012;
                    // A word with a digit within 5 units of that centre at X 550–640 means the
                    // value is already present, so no cell is read.
                    if (mergedWords.Any(w => Math.Abs(w.CenterY - expectedValCy) <= 5 && w.X >= 550 && w.X <= 640 &&
                                             Regex.IsMatch(w.Text, @"\d")))
                        continue;

                    if (fullFrame == null)
                    {
                        using var fullSb = await decoder.GetSoftwareBitmapAsync(
                            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, new BitmapTransform(),
                            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
                        var frameBuf = new Windows.Storage.Streams.Buffer((uint)(fullSb.PixelWidth * fullSb.PixelHeight * 4));
                        fullSb.CopyToBuffer(frameBuf);
                        fullFrame = frameBuf.ToArray();
                    }

                    // Cells are tried in list order at differing positions and sizes around the
                    // value column, and the first read that is a plain number wins.
                    var cells = new List<(double x, double y, double w, double h)>
                    {
                        (586, expectedValCy - 5, 27.5, 9.8),
                        (595, expectedValCy - 4.5, 15.6, 9.8),
                        (575.5, expectedValCy - 4.5, 12, 9),
                        (557, expectedValCy - 4.5, 35, 9)
                    };

                    foreach (var cell in cells)
                    {
                        // Example: origW 800, origH 1200, expected centre 459.5: the first cell
                        // maps to x 469, y 545, w 22, h 12; each side is at least 8 pixels.
                        int px = Math.Max(0, (int)Math.Round(cell.x * origW / 1000.0));
                        int py = Math.Max(0, (int)Math.Round(cell.y * origH / 1000.0));
                        int pw = Math.Max(8, (int)Math.Round(cell.w * origW / 1000.0));
                        int ph = Math.Max(8, (int)Math.Round(cell.h * origH / 1000.0));

                        string value = await PerformSingleCellOcrOverridden(
                            fullFrame, (int)origW, (int)origH,
                            px, py, pw, ph,
                            4, 5, ocrEngine, true);

                        // Unlike name recovery, nothing is removed here; the value is added at the
                        // cell's normalized x and width, and a row with no matching cell gets no
                        // word.
                        if (!string.IsNullOrWhiteSpace(value) && Regex.IsMatch(value, @"^\d+(?:[.,]\d+)?$"))
                        {
                            mergedWords.Add(new NormalizedOcrWord
                            {
                                Text = value,
                                X    = cell.x,
                                Y    = expectedValCy - 4,
                                W    = cell.w,
                                H    = 8
                            });
                            break;
                        }
                    }
                }
            }
        }
    }
}
