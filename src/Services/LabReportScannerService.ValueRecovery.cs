/*
 * Recovers and reconciles OCR words for a scanned lab report.
 * RecoverMissingValuesFromRowStripsAsync takes pairs of vertically neighbouring words and crops
 * the band between them from the decoder. It upscales the band, runs OCR again and passes the
 * result to MergeOcrWords. MergeOcrWords maps words into a 0..1000 space and either appends each
 * word or lets it replace overlapping words, using its own rules and IsBetterOcrToken.
 * CreateContrastEnhancedBitmap builds a background-normalized grayscale image, reports whether
 * rows alternate in brightness, and may overwrite the source bitmap with small rectangular
 * outlines painted out. ReconstructVisualLinesFromWords splits the merged words into header and
 * column groups and hands them to line builders.
 */
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using QRCoder;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PraxismanagerV2.Services;

public static partial class LabReportScannerService
{
    /// <summary>
    /// Runs a second OCR pass over the band between each pair of consecutive words (in Y order)
    /// that fall into different rows, and merges what it finds into mergedWords. The word
    /// coordinates are used directly as pixel positions against origW and origH when cutting the
    /// band. A failure on one band is logged and the loop moves on to the next pair.
    /// </summary>
    private static async Task RecoverMissingValuesFromRowStripsAsync(
        Windows.Graphics.Imaging.BitmapDecoder decoder,
        uint origW,
        uint origH,
        double maxAllowedScale,
        OcrEngine ocrEngine,
        List<NormalizedOcrWord> mergedWords)
    {
        if (mergedWords.Count == 0)
        {
            return;
        }

        // The list is a snapshot taken before any merging, so words that MergeOcrWords adds or
        // removes during the loop are not revisited as neighbours.
        var entries = mergedWords.OrderBy(w => w.Y).Select((w, index) => new { index, w }).ToList();
        var rowComparer = new TableRowGroupingComparer(4, 34);
        var rowEntries = entries.OrderBy(v => v.w.Y).ToList();
 
        for (int ei = 1; ei < rowEntries.Count; ei++)
        {
            var prevEntry = rowEntries[ei - 1];
            var curEntry = rowEntries[ei];
            
            var prev = prevEntry.w;
            var cur = curEntry.w;
            
            // Pairs that the comparer treats as the same row have no gap between them to rescan.
            if (rowComparer.Compare(prev, cur) == 0)
            {
                continue;
            }

            double prevRight = prev.X + prev.W;
            double curBottom = cur.Y + cur.H;
            double prevBottom = prev.Y + prev.H;

            // Vertically overlapping words leave no band between them.
            if (prevBottom >= cur.Y)
            {
                continue;
            }

            const double pad = 2.0;
            // The band runs from 2 px above the upper word's bottom to 2 px below the lower word's
            // top and must be taller than 6 px. For example, prevBottom 300 and cur.Y 312 give
            // 298..314, which is 16 px.
            double y0 = Math.Max(0.0, prevBottom - pad);
            double y1 = Math.Min(origH, cur.Y + pad);
            if (y1 <= y0 + 6.0)
            {
                continue;
            }

            // Horizontally the band reaches 90 px left and 450 px right of the two words' inner
            // edges, clipped to the page. For example, prevRight 400 and cur.X 350 give 260..850.
            double x0 = Math.Max(0.0, Math.Min(prevRight, cur.X) - 90.0);
            double x1 = Math.Min(origW, Math.Max(prevRight, cur.X) + 450.0);
            if (x1 <= x0 + 40.0)
            {
                continue;
            }

            uint rx = (uint)Math.Max(0, (int)Math.Floor(x0));
            uint ry = (uint)Math.Max(0, (int)Math.Floor(y0));
            double stripW = x1 - x0;
            double stripH = y1 - y0;
            // Bands covering more than 88% of the page area times maxAllowedScale are skipped.
            if (stripW * stripH > origW * origH * maxAllowedScale * 0.88)
            {
                continue;
            }

            // The rounded size is clamped so the crop stays inside the image. A crop smaller than
            // 40×8 px is not sent to OCR.
            uint rw = (uint)Math.Min(Math.Max(1, (int)Math.Round(stripW)), (int)(origW - rx));
            uint rh = (uint)Math.Min(Math.Max(1, (int)Math.Round(stripH)), (int)(origH - ry));
            if (rw < 40 || rh < 8)
            {
                continue;
            }

            const double upscale = 3.0;
            var stripTransform = new BitmapTransform
            {
                InterpolationMode = BitmapInterpolationMode.Linear
            };

            SoftwareBitmap? stripSource = null;
            SoftwareBitmap? stripBitmap = null;
            try
            {
                // Bounds crops the decoded region, so only the band is read from the decoder.
                stripTransform.Bounds = new BitmapBounds { X = rx, Y = ry, Width = rw, Height = rh };
                stripSource = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied,
                    stripTransform,
                    ExifOrientationMode.IgnoreExifOrientation,
                    ColorManagementMode.DoNotColorManage);
                // ScaleRgbBitmapIfNeeded is asked for factor 3. The mapping below uses the
                // resulting PixelWidth and PixelHeight, so it follows whatever size is actually
                // returned.
                stripBitmap = ScaleRgbBitmapIfNeeded(stripSource, upscale, stripTransform);

                var stripResult = await ocrEngine.RecognizeAsync(stripBitmap);
                // beforeCount feeds the log line. Worked mapping: origW 2000, rx 400, rw 600 and a
                // strip 1800 px wide give offset 200 and factor 1000·600/(2000·1800) ≈ 0.167.
                // Strip x 900 then lands at 350, the same place as page pixel 700 of 2000.
                int beforeCount = mergedWords.Count;
                // Strip words are mapped from the scaled strip back to the page's 0..1000
                // space, using the strip offset and the actual scale.
                MergeOcrWords(
                    mergedWords,
                    stripResult,
                    stripBitmap.PixelWidth,
                    stripBitmap.PixelHeight,
                    0d,
                    rx * 1000.0 / origW,
                    ry * 1000.0 / origH,
                    1000.0 * rw / ((double)origW * stripBitmap.PixelWidth),
                    1000.0 * rh / ((double)origH * stripBitmap.PixelHeight));

                // A net count change of zero can still mean that words were replaced.
                Console.WriteLine(
                    $"[RowStrip] rows=({prev.Text ?? ""} | {cur.Text ?? ""}) y={y0:0}-{y1:0} w={stripW:0} cand={stripResult.Lines?.SelectMany(l => l.Words).Count() ?? 0} merged {beforeCount}->{mergedWords.Count}");
                if (stripResult.Lines is { Count: > 0 })
                {
                    foreach (var line in stripResult.Lines)
                    {
                        Console.WriteLine($"  line: {line.Text}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from decoding, scaling or OCR are logged and swallowed so the remaining
                // bands are still processed.
                Console.WriteLine($"[RowStrip] row=({prev.Text ?? ""} | {cur.Text ?? ""}) error={ex.Message}");
            }
            finally
            {
                // Either bitmap may still be null here if an earlier step threw.
                stripBitmap?.Dispose();
                stripSource?.Dispose();
            }
        }
    }

    /// <summary>
    /// Builds a grayscale copy of source (read as 4 bytes per pixel in B, G, R, A order) in which
    /// each pixel's darkness relative to its local paper level becomes white, black or a ramp
    /// between them. It sets hasZebraRows from a scan of row brightness. It then finds small
    /// rectangles, meaning two short horizontal strokes joined by vertical edges, and paints them
    /// out: white in the returned bitmap and local background gray in source, which is overwritten
    /// only when something was erased.
    /// </summary>
    private static SoftwareBitmap CreateContrastEnhancedBitmap(SoftwareBitmap source, out bool hasZebraRows, float contrast = 1.55f)
    {
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var rawBuffer = new Windows.Storage.Streams.Buffer((uint)(width * height * 4));
        source.CopyToBuffer(rawBuffer);
        var raw = rawBuffer.ToArray();
        var lum = new byte[width * height];

        // Rec.601 luminance; strongly red pixels take a darker green/blue mix
        // so red print does not read as paper.
        for (int i = 0, p = 0; i < raw.Length; i += 4, p++)
        {
            byte b = raw[i];
            byte g = raw[i + 1];
            byte r = raw[i + 2];
            int val = (r * 77 + g * 150 + b * 29) >> 8;
            // For example, r 200, g 40, b 40 gives val 88, while the red branch gives
            // (40·160+40·96)>>8 = 40, so 40 is kept.
            if (r > 95 && r - Math.Max(g, b) > 42)
            {
                int mx = (g * 160 + b * 96) >> 8;
                if (mx < val) val = mx;
            }
            lum[p] = (byte)Math.Clamp(val, 0, 255);
        }

        // invScale grows with width above 1000 px so the pixel radii below scale with resolution.
        // Pages 1000 px wide or narrower all use factor 1.
        var invScale = Math.Max(1.0, width / 1000.0);
        // For example, width 2400 gives invScale 2.4, localRadius round(22.8) = 23, histStep 1 and
        // colStep round(3.6) = 4. Width 800 uses the minimum radius of 10.
        int localRadius = width >= 2200
            ? Math.Max(8, (int)Math.Round(9.5 * invScale))
            : Math.Max(10, (int)Math.Round(13.5 * invScale));
        int histStep = Math.Max(1, localRadius / 12);
        double winFrac = width >= 2200 ? 0.9 : 0.88;
        var background = new byte[width * height];
        var norm = new byte[width * height];
        // Fixed sample buffers are reused for every window, and each half-window takes at most 20
        // samples.
        var winVals = new int[20];
        var winVals2 = new int[20];
        int colStep = Math.Max(1, (int)Math.Round(1.5 * invScale));

        // Row-wise baseline: sliding window over the row, taking the winFrac percentile of the local pixels.
        for (int rowIdx = 0; rowIdx < height; rowIdx++)
        {
            int rowOff = rowIdx * width;
            byte baselineRow = 220;

            for (int colIdx = 0; colIdx < width; colIdx++)
            {
                // The baseline is recomputed only on every colStep-th column and reused in
                // between. Column 0 always recomputes, so the initial 220 is overwritten before
                // use.
                if (colIdx % colStep == 0)
                {
                    int x0 = Math.Max(0, colIdx - localRadius);
                    int x1 = Math.Min(width - 1, colIdx + localRadius);
                    int n1 = 0;
                    // Samples start at the window's outer end and stop at 20. With a small
                    // histStep, the pixels nearest colIdx can therefore be left out of the left
                    // half.
                    for (int x = x0; x <= colIdx && n1 < 20; x += histStep) winVals[n1++] = lum[rowOff + x];
                    Array.Sort(winVals, 0, n1);
                    // (n-1)·winFrac picks a bright rank: with 20 samples and 0.9 it is index 17 of
                    // 0..19.
                    byte p1 = (byte)winVals[(int)((n1 - 1) * winFrac)];

                    int n2 = 0;
                    for (int x = colIdx; x <= x1 && n2 < 20; x += histStep) winVals2[n2++] = lum[rowOff + x];
                    Array.Sort(winVals2, 0, n2);
                    byte p2 = (byte)winVals2[(int)((n2 - 1) * winFrac)];

                    // Taking the lower half means a dark stretch on either side lowers the
                    // baseline at this column.
                    baselineRow = Math.Min(p1, p2);
                }

                // The floor of 60 bounds the division below and rules out dividing by zero.
                byte baseline = Math.Max((byte)60, baselineRow);
                background[rowOff + colIdx] = baseline;
                int stretched = lum[rowOff + colIdx];
                // pct is darkness relative to the baseline, scaled by 210. Up to 22 maps to white,
                // 62 and above maps to black, and values between follow a linear ramp. With
                // baseline 220, lum 150 gives pct 66 (black) and lum 190 gives pct 28, so 255 −
                // 6·255/40 = 217. Anything brighter than the baseline gives a negative pct and
                // white.
                int pct = (baseline - stretched) * 210 / baseline;
                const int deadzonePct = 22;
                const int stepPct = 40;
                int pct2;
                if (pct <= deadzonePct)
                    pct2 = 255;
                else if (pct >= deadzonePct + stepPct)
                    pct2 = 0;
                else
                    pct2 = 255 - (pct - deadzonePct) * 255 / stepPct;
                norm[rowOff + colIdx] = (byte)pct2;
            }
        }

        // Each tested row samples the middle 60% of the width and takes the 75th percentile as its
        // paper brightness, so dark text in the row pulls it down little.
        int zebraX0 = (int)(width * 0.2);
        int zebraX1 = (int)(width * 0.8);
        int zebraStepX = Math.Max(1, (zebraX1 - zebraX0) / 24);
        int zebraRowStep = Math.Max(4, height / 160);
        int zebraAlternations = 0;
        var rowSamples = new int[32];

        int GetRowPaperLum(int rowIndex)
        {
            int off = Math.Clamp(rowIndex, 0, height - 1) * width;
            int n = 0;
            for (int x = zebraX0; x <= zebraX1 && n < 32; x += zebraStepX)
                rowSamples[n++] = lum[off + x];
            Array.Sort(rowSamples, 0, n);
            return rowSamples[(int)((n - 1) * 0.75)];
        }

        int prevRowLum = GetRowPaperLum(height / 6);
        int prevSign = 0;
        // Rows in the middle two thirds are tested at a stride of at least 4 px. Only a change of
        // 18 or more against the last accepted level counts, and only such a change updates that
        // level. Each flip in direction, including the first change, is one alternation.
        for (int rowIndex = height / 6; rowIndex < height * 5 / 6; rowIndex += zebraRowStep)
        {
            int curRowLum = GetRowPaperLum(rowIndex);
            int delta = curRowLum - prevRowLum;
            if (Math.Abs(delta) >= 18)
            {
                int sign = delta > 0 ? 1 : -1;
                if (sign != prevSign)
                {
                    zebraAlternations++;
                    prevSign = sign;
                }

                prevRowLum = curRowLum;
            }
        }

        // Fourteen or more alternations mark the page as having rows with alternating shading.
        hasZebraRows = zebraAlternations >= 14;

        // Short horizontal stroke candidates, bridged across narrow gaps, kept only
        // where there is paper above and below along most of the segment.
        int minSegmentLen = Math.Max(28, (int)Math.Round(32.0 * invScale));
        int maxSegmentLen = Math.Max(70, (int)Math.Round(95.0 * invScale));
        int erasedHalfW = Math.Max(1, (int)Math.Round(1.5 * invScale));
        int holeTol = Math.Max(2, (int)Math.Round(2.8 * invScale));
        int gapMax = Math.Max(1, (int)Math.Round(1.5 * invScale));
        // Only columns from 18% to 48% of the width are scanned for strokes.
        int scanLeft = (int)(width * 0.18);
        int scanRight = (int)(width * 0.48);
        var horizontalGapRuns = new List<(int Y, int XStart, int XEndExclusive, int DarkCount)>();

        // The margin of holeTol+2 rows keeps the ±erasedHalfW and ±holeTol probes below inside the
        // image.
        for (int lineY = holeTol + 2; lineY < height - holeTol - 2; lineY++)
        {
            int runStart = -1;
            int lastDark = -1;
            for (int x = scanLeft; x < scanRight; x++)
            {
                bool dark = false;
                // A column counts as dark if any pixel within ±erasedHalfW rows of lineY is below
                // 165, so thick or slightly tilted strokes still register.
                for (int k = -erasedHalfW; k <= erasedHalfW; k++)
                {
                    if (norm[(lineY + k) * width + x] < 165)
                    {
                        dark = true;
                        break;
                    }
                }

                if (dark)
                {
                    if (runStart < 0)
                    {
                        runStart = x;
                    }

                    lastDark = x;
                    continue;
                }

                // Light pixels within gapMax of the last dark one keep the run open. A run still
                // open when x reaches scanRight is never closed and so never recorded.
                if (runStart < 0 || x - lastDark <= gapMax)
                {
                    continue;
                }

                int runLen = lastDark - runStart + 1;
                if (runLen >= minSegmentLen && runLen <= maxSegmentLen)
                {
                    // support counts columns that are light holeTol rows above and below. At least
                    // 70% is required, which rejects strokes inside text or solid areas. The end
                    // value stored is lastDark, the run's last dark column.
                    int support = 0;
                    int yLow = Math.Max(0, lineY - holeTol);
                    int yHigh = Math.Min(height - 1, lineY + holeTol);
                    for (int xx = runStart; xx <= lastDark; xx++)
                    {
                        if (norm[yLow * width + xx] >= 165 && norm[yHigh * width + xx] >= 165)
                        {
                            support++;
                        }
                    }

                    if (support * 100 >= runLen * 70)
                    {
                        horizontalGapRuns.Add((lineY, runStart, lastDark, support));
                    }
                }

                runStart = -1;
            }
        }

        // Runs were added in increasing Y, so the inner loop stops at the first run more than
        // rowMergeTol rows below. Runs overlapping within 3·gapMax are folded in and removed so
        // they are not processed again. The merged run keeps the Y of the piece with the highest
        // support.
        var mergedHorizontalRuns = new List<(int Y, int XStart, int XEndExclusive)>();
        int rowMergeTol = Math.Max(2, (int)Math.Round(3.5 * invScale));
        for (int i = 0; i < horizontalGapRuns.Count; i++)
        {
            var current = horizontalGapRuns[i];
            int mergedS = current.XStart;
            int mergedE = current.XEndExclusive;
            for (int j = i + 1; j < horizontalGapRuns.Count; j++)
            {
                var next = horizontalGapRuns[j];
                if (next.Y - current.Y > rowMergeTol)
                {
                    break;
                }

                bool overlap = next.XEndExclusive >= mergedS - gapMax * 3 && next.XStart <= mergedE + gapMax * 3;
                if (!overlap)
                {
                    continue;
                }

                mergedS = Math.Min(mergedS, next.XStart);
                mergedE = Math.Max(mergedE, next.XEndExclusive);
                if (next.DarkCount > current.DarkCount)
                {
                    current = next;
                }

                horizontalGapRuns.RemoveAt(j);
                j--;
            }

            // Merged runs longer than maxSegmentLen are dropped.
            if (mergedE - mergedS + 1 <= maxSegmentLen)
            {
                mergedHorizontalRuns.Add((current.Y, mergedS, mergedE));
            }
        }

        // eraseMask collects the pixels to paint out. The pairing loop and EraseThinHorizStrokeAt
        // fill it, and the final pass applies it.
        var eraseMask = new bool[width * height];
        int thicknessMax = Math.Max(3, (int)Math.Ceiling(3.2 * invScale));
        int minRowSeparation = Math.Max(10, (int)Math.Round(12.0 * invScale));
        int maxRowSeparation = Math.Max(32, (int)Math.Round(44.0 * invScale));
        int jointXTol = Math.Max(3, (int)Math.Round(4.0 * invScale));

        // A top and bottom run form a rectangle when they are 12..44 px apart at scale 1 and their
        // starts and ends agree within 2·jointXTol.
        for (int i = 0; i < mergedHorizontalRuns.Count; i++)
        {
            var topRun = mergedHorizontalRuns[i];
            for (int m = i + 1; m < mergedHorizontalRuns.Count; m++)
            {
                var botRun = mergedHorizontalRuns[m];
                int deltaY = botRun.Y - topRun.Y;
                if (deltaY < minRowSeparation)
                {
                    continue;
                }

                if (deltaY > maxRowSeparation)
                {
                    break;
                }

                if (Math.Abs(topRun.XStart - botRun.XStart) > jointXTol * 2
                    || Math.Abs(topRun.XEndExclusive - botRun.XEndExclusive) > jointXTol * 2)
                {
                    continue;
                }

                int jointStart = Math.Min(topRun.XStart, botRun.XStart);
                int jointEnd = Math.Max(topRun.XEndExclusive, botRun.XEndExclusive);
                int topJointContinuity = 0;
                int botJointContinuity = 0;
                int topEndExt = 0;
                int botEndExt = 0;
                int sampleCount = Math.Max(1, botRun.Y - topRun.Y + 1);
                int extSample = jointXTol + Math.Max(2, (int)Math.Round(2.0 * invScale));

                // For each row between the strokes, topJointContinuity counts a dark pixel within
                // ±jointXTol of jointStart and botJointContinuity does the same at jointEnd.
                // topEndExt and botEndExt count rows where the pixels extSample to the left and
                // right of that edge are both light, meaning the edge is an isolated vertical
                // line.
                for (int y = topRun.Y; y <= botRun.Y; y++)
                {
                    bool topHere = false;
                    bool botHere = false;
                    for (int k = -jointXTol; k <= jointXTol; k++)
                    {
                        int ex = jointStart + k;
                        if (ex >= 0 && ex < width && norm[y * width + ex] < 170)
                        {
                            topHere = true;
                        }

                        int cx = jointEnd + k;
                        if (cx >= 0 && cx < width && norm[y * width + cx] < 170)
                        {
                            botHere = true;
                        }
                    }

                    if (topHere)
                    {
                        topJointContinuity++;
                    }

                    if (botHere)
                    {
                        botJointContinuity++;
                    }

                    int xL = Math.Max(0, jointStart - extSample);
                    int xR = Math.Min(width - 1, jointStart + extSample);
                    if (norm[y * width + xL] >= 180 && norm[y * width + xR] >= 180)
                    {
                        topEndExt++;
                    }

                    int xL2 = Math.Max(0, jointEnd - extSample);
                    int xR2 = Math.Min(width - 1, jointEnd + extSample);
                    if (norm[y * width + xL2] >= 180 && norm[y * width + xR2] >= 180)
                    {
                        botEndExt++;
                    }
                }

                // Both edges must be dark on at least 75% of the rows and isolated on at least 60%
                // of them.
                if (topJointContinuity * 100 < sampleCount * 75
                    || botJointContinuity * 100 < sampleCount * 75
                    || topEndExt * 100 < sampleCount * 60
                    || botEndExt * 100 < sampleCount * 60)
                {
                    continue;
                }

                // If the left edge continues both above and below on at least 65% of the probed
                // rows, it belongs to a longer vertical structure and the pair is left alone. For
                // example, deltaY 20 gives textProbe 10, so ten rows are probed on each side and 7
                // hits on each side are enough to skip.
                int textProbe = Math.Max(6, deltaY / 2);
                int aboveHits = 0;
                int belowHits = 0;
                for (int y = Math.Max(0, topRun.Y - textProbe - 2); y < Math.Max(0, topRun.Y - 2); y++)
                {
                    for (int k = -jointXTol; k <= jointXTol; k++)
                    {
                        int xx = jointStart + k;
                        if (xx >= 0 && xx < width && norm[y * width + xx] < 170)
                        {
                            aboveHits++;
                            break;
                        }
                    }
                }

                for (int y = Math.Min(height - 1, botRun.Y + 3); y <= Math.Min(height - 1, botRun.Y + textProbe + 2); y++)
                {
                    for (int k = -jointXTol; k <= jointXTol; k++)
                    {
                        int xx = jointStart + k;
                        if (xx >= 0 && xx < width && norm[y * width + xx] < 170)
                        {
                            belowHits++;
                            break;
                        }
                    }
                }

                if (aboveHits * 100 >= textProbe * 65 && belowHits * 100 >= textProbe * 65)
                {
                    continue;
                }

                // The two horizontal strokes are erased column by column. Then both vertical edge
                // bands are marked in full, with a margin of erasedHalfW+1 rows.
                for (int x = jointStart; x <= jointEnd; x++)
                {
                    EraseThinHorizStrokeAt(x, topRun.Y);
                    EraseThinHorizStrokeAt(x, botRun.Y);
                }

                for (int y = topRun.Y - erasedHalfW - 1; y <= botRun.Y + erasedHalfW + 1; y++)
                {
                    if (y < 0 || y >= height)
                    {
                        continue;
                    }

                    for (int k = -jointXTol; k <= jointXTol; k++)
                    {
                        int ex = jointStart + k;
                        if (ex >= 0 && ex < width)
                        {
                            eraseMask[y * width + ex] = true;
                        }

                        int cx = jointEnd + k;
                        if (cx >= 0 && cx < width)
                        {
                            eraseMask[y * width + cx] = true;
                        }
                    }
                }
            }
        }

        // Finds the darkest pixel within ±(erasedHalfW+1) rows of lineY at column x and gives up
        // if none is below 185. It then grows up and down over pixels below 195. Only a stroke no
        // thicker than thicknessMax is marked, so a glyph crossing the line there survives. With
        // thicknessMax 3, a 3-row run is erased and a 5-row run is not.
        void EraseThinHorizStrokeAt(int x, int lineY)
        {
            if (x < 0 || x >= width)
            {
                return;
            }

            int principalY = -1;
            int darkestInBand = 255;
            for (int d = -erasedHalfW - 1; d <= erasedHalfW + 1; d++)
            {
                int yy = lineY + d;
                if (yy < 0 || yy >= height)
                {
                    continue;
                }

                int v = norm[yy * width + x];
                if (v < darkestInBand)
                {
                    darkestInBand = v;
                    principalY = yy;
                }
            }

            if (principalY < 0 || darkestInBand >= 185)
            {
                return;
            }

            int top = principalY;
            while (top > 0 && principalY - top <= thicknessMax && norm[(top - 1) * width + x] < 195)
            {
                top--;
            }

            int bottom = principalY;
            while (bottom < height - 1 && bottom - principalY <= thicknessMax && norm[(bottom + 1) * width + x] < 195)
            {
                bottom++;
            }

            if (bottom - top + 1 <= thicknessMax)
            {
                for (int yy = top; yy <= bottom; yy++)
                {
                    eraseMask[yy * width + x] = true;
                }
            }
        }

        bool erasedAny = false;
        // restored starts as an untouched copy of the source pixels. raw is reused as the output
        // buffer, which is safe here because lum and norm were already computed from it.
        var restored = rawBuffer.ToArray();
        
        for (int i = 0; i < norm.Length; i++)
        {
            if (eraseMask[i])
            {
                erasedAny = true;
                byte bgLum = background[i];
                // Erased pixels become the local background gray in restored and white in the
                // grayscale output.
                restored[i * 4] = bgLum;
                restored[i * 4 + 1] = bgLum;
                restored[i * 4 + 2] = bgLum;
                restored[i * 4 + 3] = 255;
            }

            byte paper = eraseMask[i] ? (byte)255 : norm[i];
            raw[i * 4] = paper;
            raw[i * 4 + 1] = paper;
            raw[i * 4 + 2] = paper;
            raw[i * 4 + 3] = 255;
        }

        // Callers holding source see the cleaned pixels after this call.
        if (erasedAny)
        {
            source.CopyFromBuffer(restored.AsBuffer());
        }

        // The returned bitmap is new, with equal B, G and R in every pixel.
        var grayOutput = new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
        grayOutput.CopyFromBuffer(raw.AsBuffer());
        return grayOutput;
    }

    /// <summary>
    /// Handles whole-page results with no offset and a scale of 1000/width and 1000/height, so
    /// coordinates land in 0..1000.
    /// </summary>
    private static void MergeOcrWords(List<NormalizedOcrWord> target, OcrResult ocrResult, double width, double height, double relativeAngleDeg = 0)
    {
        const double targetSize = 1000.0;
        MergeOcrWords(target, ocrResult, width, height, relativeAngleDeg, 0d, 0d, targetSize / width, targetSize / height);
    }

    /// <summary>
    /// Maps each non-blank word to offset plus pixel coordinate times toNX or toNY, then reconciles
    /// it with target. A word overlapping no existing word is appended. Otherwise it either
    /// replaces the first overlapping word's text, X and W and removes the other overlapping words,
    /// or it is dropped. target changes word by word, so later words are compared against earlier
    /// ones from the same result.
    /// </summary>
    private static void MergeOcrWords(List<NormalizedOcrWord> target, OcrResult ocrResult, double width, double height, double relativeAngleDeg, double offsetNX, double offsetNY, double toNX, double toNY)
    {
        if (ocrResult?.Lines == null || width <= 0 || height <= 0)
        {
            return;
        }

        // Rotation is applied only for angles above 0.15° and up to 8°. The word's centre is
        // rotated about the image centre, and its width and height are kept.
        bool rotating = Math.Abs(relativeAngleDeg) > 0.15 && Math.Abs(relativeAngleDeg) <= 8.0;
        double cosA = Math.Cos(relativeAngleDeg * Math.PI / 180.0);
        double sinA = Math.Sin(relativeAngleDeg * Math.PI / 180.0);

        foreach (var line in ocrResult.Lines)
        {
            foreach (var word in line.Words)
            {
                string textVal = word.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(textVal))
                {
                    continue;
                }

                var rect = word.BoundingRect;
                double rX = rect.X;
                double rY = rect.Y;

                if (rotating)
                {
                    double wcx = rect.X + rect.Width * 0.5;
                    double wcy = rect.Y + rect.Height * 0.5;
                    double dx = wcx - width * 0.5;
                    double dy = wcy - height * 0.5;
                    double pcx = width * 0.5 + (dx * cosA - dy * sinA);
                    double pcy = height * 0.5 + (dx * sinA + dy * cosA);
                    rX = pcx - rect.Width * 0.5;
                    rY = pcy - rect.Height * 0.5;
                }

                double nX = offsetNX + rX * toNX;
                double nY = offsetNY + rY * toNY;
                double nW = rect.Width * toNX;
                double nH = rect.Height * toNY;

                double yCenterNX = nY + (nH / 2.0);
                var bestCandidates = new List<NormalizedOcrWord>();
                // An existing word is a candidate when the vertical centres differ by at most 65%
                // of the larger height and the horizontal extents overlap or leave a gap under 1.5
                // units. For example, heights 10 and 12 allow a centre difference of 7.8.
                foreach (var existing in target)
                {
                    double existingYCenter = existing.CenterY;
                    double yDeltaAbs = Math.Abs(existingYCenter - yCenterNX);
                    double verticalThreshold = (Math.Max(existing.H, nH)) * 0.65;
                    
                    if (yDeltaAbs <= verticalThreshold)
                    {
                        double overlapMin = Math.Max(existing.X, nX);
                        double overlapMax = Math.Min(existing.X + existing.W, nX + nW);
                        if ((overlapMax - overlapMin) > -1.5)
                        {
                            bestCandidates.Add(existing);
                        }
                    }
                }

                if (bestCandidates.Count == 0)
                {
                    target.Add(new NormalizedOcrWord
                    {
                        Text = textVal,
                        X = nX,
                        Y = nY,
                        W = nW,
                        H = nH
                    });
                    continue;
                }

                // primary is the earliest candidate in target order. letterCountPrimary sums
                // letters over all candidates, which equals the primary's count when there is only
                // one.
                var primary = bestCandidates[0];
                int letterCountPrimary = bestCandidates.Sum(o => Regex.Matches(o.Text, @"[A-Za-zÄÖÜäöüß]").Count);
                int letterCountCandidate = Regex.Matches(textVal, @"[A-Za-zÄÖÜäöüß]").Count;
                // garbleScore counts the listed symbol characters plus each comma that sits
                // between two letters.
                int garbleScore = Regex.Matches(textVal, @"[?'\uFFFD\{\}\[\]\\;~""\$#&_\|!\*]").Count
                    + Regex.Matches(textVal, @"(?<=[A-Za-zÄÖÜäöüß]),(?=[A-Za-zÄÖÜäöüß])").Count;

                // This rule needs several candidates and a clean new word. Either every candidate
                // is at most 5 characters and the new word is a letter followed by 2+ letters,
                // digits or hyphens, or the new word is 5+ letters or hyphens and the candidates
                // hold a garble character or comma. Inside the parentheses, && binds tighter than
                // ||.
                bool replaceGarbled = bestCandidates.Count > 1 && garbleScore == 0
                    && (bestCandidates.Max(o => o.Text.Length) <= 5 && Regex.IsMatch(textVal, @"^[A-Za-zÄÖÜäöüß][A-Za-zÄÖÜäöüß0-9\-]{2,}$")
                    || Regex.IsMatch(textVal, @"^[A-Za-zÄÖÜäöüß][A-Za-zÄÖÜäöüß\-]{4,}$")
                    && bestCandidates.Sum(o => Regex.Matches(o.Text, @"[?'\uFFFD\{\}\[\]\\;~""\$#&_\|!\*,]").Count) > 0);

                // Several pieces of at most 4 characters each give way to one decimal such as
                // "12,5" or to a 3–4 digit integer.
                bool replaceNumericSplit = bestCandidates.Count > 1
                    && bestCandidates.Max(o => o.Text.Length) <= 4
                    && Regex.IsMatch(textVal, @"^[<>≤≥]?\d+[.,]\d+$|^\d{3,4}$");

                // A single short candidate gives way to a clean word with clearly more letters,
                // for example "mg" to "Kreatinin". A decimal candidate is never replaced by this
                // rule.
                bool replaceUnitIdNoise = bestCandidates.Count == 1
                    && ((primary.Text.Length <= 6 && letterCountCandidate >= 5 && letterCountCandidate >= letterCountPrimary + 2)
                        || (primary.Text.Length <= 2 && letterCountCandidate >= 3))
                    && garbleScore == 0
                    && !Regex.IsMatch(primary.Text, @"^\d+[.,]\d+$");

                bool replaceIfBetter = bestCandidates.Count == 1 && IsBetterOcrToken(primary.Text, textVal);

                // The primary's Y and H are kept. If no rule fires, the new word is discarded.
                if (replaceGarbled || replaceNumericSplit || replaceUnitIdNoise || replaceIfBetter)
                {
                    primary.Text = textVal;
                    primary.X = nX;
                    primary.W = nW;

                    for (int c = 1; c < bestCandidates.Count; c++)
                    {
                        target.Remove(bestCandidates[c]);
                    }
                    continue;
                }
            }
        }
    }

    /// <summary>
    /// Decides whether candidate should replace current. The checks run in order and the first
    /// match decides; falling through every check keeps current.
    /// </summary>
    private static bool IsBetterOcrToken(string current, string candidate)
    {
        if (String.Equals(current, candidate, StringComparison.Ordinal))
        {
            return false;
        }

        if (current.Contains(' ') && !candidate.Contains(' '))
        {
            return false;
        }

        // '?' and U+FFFD count as bad characters. A candidate that introduces them loses, and one
        // that removes them wins when it is at most one character shorter, as in "Kal?um" to
        // "Kalium".
        bool currentHasBadChars = current.Contains('?') || current.Contains('\uFFFD');
        bool candidateHasBadChars = candidate.Contains('?') || candidate.Contains('\uFFFD');

        if (candidateHasBadChars && !currentHasBadChars)
        {
            return false;
        }

        if (currentHasBadChars && !candidateHasBadChars && candidate.Length >= current.Length - 1)
        {
            return true;
        }

        // A longer word-like candidate without bad characters wins, as in "Natr" to "Natrium".
        if (System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^[A-Za-zÄÖÜäöüß][A-Za-zÄÖÜäöüß0-9\-\(\)\.]{2,}$") && !candidateHasBadChars && candidate.Length > current.Length)
        {
            return true;
        }
        // A current token that mixes letters with digits or '/' is replaced by a letter-only word
        // of 4+ characters. This does not apply if current contains "10^" or starts with one of
        // the listed prefixes, matched case-insensitively.
        if (System.Text.RegularExpressions.Regex.IsMatch(current, @"[A-Za-z].*[\d/]|[\d/].*[A-Za-z]")
            && !current.Contains("10^")
            && !System.Text.RegularExpressions.Regex.IsMatch(current, @"^(HbA1c|B12|D3|T3|T4|fT3|fT4|IL|TH|G2|Q10)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            && System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^[A-Za-zÄÖÜäöüß][A-Za-zÄÖÜäöüß\-\(\)\.]{3,}$"))
        {
            return true;
        }

        // The garble scores use the same character set as MergeOcrWords. An alphabetic current of
        // 4+ letters is kept against a more garbled candidate, and a more garbled current loses to
        // a candidate with at least as many letters and digits.
        int garbleScore1 = System.Text.RegularExpressions.Regex.Matches(current, @"[?'\uFFFD\{\}\[\]\\;~""\$#&_\|!\*]").Count + System.Text.RegularExpressions.Regex.Matches(current, @"(?<=[A-Za-zÄÖÜäöüß]),(?=[A-Za-zÄÖÜäöüß])").Count;
        int garbleScore2 = System.Text.RegularExpressions.Regex.Matches(candidate, @"[?'\uFFFD\{\}\[\]\\;~""\$#&_\|!\*]").Count + System.Text.RegularExpressions.Regex.Matches(candidate, @"(?<=[A-Za-zÄÖÜäöüß]),(?=[A-Za-zÄÖÜäöüß])").Count;

        if (garbleScore2 > garbleScore1 && System.Text.RegularExpressions.Regex.IsMatch(current, @"^[A-Za-zÄÖÜäöüß]{4,}$"))
        {
            return false;
        }

        if (garbleScore1 > garbleScore2)
        {
            int currentLetters = System.Text.RegularExpressions.Regex.Matches(current, @"[A-Za-zÄÖÜäöüß0-9]").Count;
            if (System.Text.RegularExpressions.Regex.Matches(candidate, @"[A-Za-zÄÖÜäöüß0-9]").Count >= currentLetters)
            {
                return true;
            }
        }

        // Tokens containing "10^" are preferred over tokens without it.
        if (current.Contains("10^") && !candidate.Contains("10^"))
        {
            return false;
        }
        if (!current.Contains("10^") && candidate.Contains("10^"))
        {
            return true;
        }

        bool curIsNum = System.Text.RegularExpressions.Regex.IsMatch(current, @"^[<>≤≥\uFFFD]?\d+[.,]\d+$");
        // A decimal candidate replaces a non-decimal current, except for forms made of one digit,
        // a separator, "10" and then 2–9 or 10–12, such as "5,109".
        bool candIsNum = System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^[<>≤≥\uFFFD]?\d+[.,]\d+$")
            && !System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^[<>≤≥\uFFFD]?[1-9][.,]10(?:[2-9]|1[0-2])$");
        if (!curIsNum && candIsNum)
        {
            return true;
        }

        // A number cut off after its separator, such as "12,", gives way to a full decimal.
        if (System.Text.RegularExpressions.Regex.IsMatch(current, @"^[<>≤≥\uFFFD]?\d+[.,]$") && candIsNum)
        {
            return true;
        }

        // A number with digits read as s, S, o or O, such as "1O,5", gives way to a clean number
        // such as "10,5".
        bool dotsIsPartial = System.Text.RegularExpressions.Regex.IsMatch(current, @"^[0-9sSoO.,]+$") && System.Text.RegularExpressions.Regex.IsMatch(current, @"[sSoO]");
        bool candIsClean = System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^\d+(?:[.,]\d+)?$");
        if (dotsIsPartial && candIsClean)
        {
            return true;
        }

        // A lone "-" gives way to a range that starts with a number and a hyphen, such as
        // "3,5-5,0".
        if (current == "-" && System.Text.RegularExpressions.Regex.IsMatch(candidate, @"^\d+(?:[.,]\d+)?-\d*"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// When the two-column check reports true, words at Y ≤ 210 are built as a single-column
    /// header. The rest are split at X 500 and each side is built with its own bounds, so the
    /// output is header lines, then all left-column lines, then all right-column lines. Otherwise
    /// every word goes to BuildSingleColumnLines with true. Empty input returns an empty list.
    /// </summary>
    private static List<string> ReconstructVisualLinesFromWords(List<NormalizedOcrWord> words)
    {
        var structured = new List<string>();
        if (words.Count == 0)
        {
            return structured;
        }

        bool isTwoColumn = IsTwoColumnTableLayout(words);
        if (isTwoColumn)
        {
            const double cropBottomNX = 210.0;
            const double col1MinNX = 500.0;

            var headerWords = words.Where(w => w.Y <= cropBottomNX).ToList();
            structured.AddRange(BuildSingleColumnLines(headerWords, false));

            var col0Words = words.Where(w => w.Y > cropBottomNX && w.X < col1MinNX).ToList();
            structured.AddRange(BuildColumnLines(col0Words, 12, 498));

            var col1Words = words.Where(w => w.Y > cropBottomNX && w.X >= col1MinNX).ToList();
            structured.AddRange(BuildColumnLines(col1Words, 505, 975));
        }
        else
        {
            structured = BuildSingleColumnLines(words, true);
        }
        return structured;
    }
}
