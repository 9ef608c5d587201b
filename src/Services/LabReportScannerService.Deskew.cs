/*
 * Straightens the rows of OCR words on a tilted lab report scan by rewriting each word's Y in
 * place, leaving X alone. It first looks for a left column header and a reference-range header. If
 * they sit on one line, the right side rides higher and a row sample further right is flat, a
 * horizontal ramp that fades below the header is applied and the method returns. Otherwise words
 * are chained into horizontal tiles whose slopes, plus the header pair, are blended per word by
 * vertical distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using OpenCvSharp;
using Sdcb.PaddleOCR;

namespace PraxismanagerV2.Services;

public static partial class LabReportScannerService
{
    private static void DeskewWordsVertically(List<NormalizedOcrWord> words)
    {
        // Fewer than ten words give too little to measure, so the list is left unchanged.
        if (words.Count < 10) return;

        var leftHdr = words.FirstOrDefault(w => w.X < 280 && Regex.IsMatch(w.Text, @"^(Testbe\w+|Parameter|Untersuchung|Analyt)$", RegexOptions.IgnoreCase));
        var midHdr  = words.FirstOrDefault(w => w.X >= 300 && w.X <= 660 && Regex.IsMatch(w.Text, @"^(No[rtcm]{1,2}w\w+|Normbereich|Referenzbereich|Richtwert|Normalwert)$", RegexOptions.IgnoreCase));

        // PRIMARY PATH — header-line deskew.
        // Applies when the left header and the reference-range header sit on essentially the same scan line.
        if (leftHdr != null && midHdr != null && Math.Abs(midHdr.CenterY - leftHdr.CenterY) < 6)
        {
            // Joint analyte test-row sample: words right of mid header, vertically aligned with the left header,
            // matching analyte/value text. Nearest by Y wins ties.
            var joint = words
                .Where(w => w.X >= midHdr.X + 90 && Math.Abs(w.CenterY - leftHdr.CenterY) <= 18
                         && Regex.IsMatch(w.Text, @"^\d{2,3}[.,]\d{2}|^(Ergebnis|Messwert|Wert|Resultat)$", RegexOptions.IgnoreCase))
                .OrderBy(w => Math.Abs(w.CenterY - leftHdr.CenterY))
                .FirstOrDefault();

            double hdrDy = midHdr.CenterY - leftHdr.CenterY;
            // Without a row sample rowDy is zero, so the ramp returns to flat on the far right.
            double rowDy = joint != null ? joint.CenterY - leftHdr.CenterY : 0;

            // Only apply a right-side lift when the right column is clearly higher (negative hdrDy)
            // and the joint row sample is close to flat.
            if (hdrDy <= -2 && Math.Abs(rowDy) <= 2.5)
            {
                double xL = leftHdr.X + leftHdr.W * 0.5;
                double xM = midHdr.X + midHdr.W * 0.5;
                // With no row sample, the flat point is placed 180 px right of the reference
                // header's centre.
                double xJ = joint != null ? joint.X + joint.W * 0.5 : xM + 180;
                foreach (var w in words)
                {
                    // Words more than 15 px above the header line are never moved.
                    if (w.CenterY < leftHdr.CenterY - 15) continue;
                    // Words well above the header are left unadjusted; the correction fades out with distance below it.
                    double vAbove = Math.Clamp(1.0 - (w.CenterY - leftHdr.CenterY) / 380.0, 0.0, 1.0);
                    // Words 380 px or more below the header get vAbove 0 and are skipped.
                    if (vAbove <= 0) continue;
                    double cx = w.X + w.W * 0.5;
                    double dy;
                    // Example: hdrDy -4, xL 100, xM 400 and a word centred at 250 with vAbove 1
                    // give dy -2, so the word's centre moves 2 px down.
                    if (cx <= xL)
                        dy = 0;
                    else if (cx <= xM)
                        dy = hdrDy * ((cx - xL) / Math.Max(1, xM - xL));
                    else if (cx <= xJ)
                        dy = hdrDy + (rowDy - hdrDy) * ((cx - xM) / Math.Max(1, xJ - xM));
                    else
                        dy = rowDy;
                    double ny = w.CenterY - (dy * vAbove);
                    // Only the top edge is stored, so it is rebuilt from the new centre and the
                    // unchanged height.
                    w.Y = ny - w.H * 0.5;
                }
                // Returning here keeps the tile-based correction from being applied on top.
                return;
            }
        }

        // SECONDARY PATH — summary-tile sampling.
        // Used when the header-line deskew does not apply. Filters out:
        //   - Words with H < 8 (auth stamps, tiny header artefacts)
        //   - "*", "-", "–" and similar standalone markers (table rules)
        //   - Tiles that are too short to give a reliable slope
        var b = words
            .Where(w => w.H >= 8 && w.Text != "*" && w.Text != "-" && w.Text != "–" && w.Text != "—")
            .OrderBy(w => w.X)
            .ToList();

        // Tracks words already placed in a tile, so each word joins at most one tile.
        var consumed = new HashSet<NormalizedOcrWord>();
        var samples  = new List<(double cy, double dy, double supportCount)>();

        // Because b is sorted by X, each tile grows rightward from its leftmost free word, always
        // taking the nearest gap.
        foreach (var seed in b)
        {
            if (consumed.Contains(seed)) continue;
            var tile = new List<NormalizedOcrWord> { seed };
            consumed.Add(seed);
            var current = seed;
            while (true)
            {
                double curRight = current.X + current.W;
                NormalizedOcrWord? best = null;
                double bestGap = double.MaxValue;
                foreach (var c in b)
                {
                    if (consumed.Contains(c)) continue;
                    double gapS = c.X - curRight;
                    if (gapS < -2 || gapS > 65) continue;
                    if (Math.Abs(c.CenterY - current.CenterY) > 8.5) continue;
                    if (gapS < bestGap) { bestGap = gapS; best = c; }
                }
                if (best == null) break;
                tile.Add(best); consumed.Add(best); current = best;
            }
            if (tile.Count < 2) continue;
            var first = tile[0]; var last = tile[tile.Count - 1];
            double tileLen = (last.X + last.W * 0.5) - (first.X + first.W * 0.5);
            double tileDY  = last.CenterY - first.CenterY;
            // A tile is kept if it spans 240 px, or at least 175 px with four or more words.
            if (tileLen < 240 && !(tile.Count >= 4 && tileLen >= 175)) continue;
            double dyDx = tileDY / tileLen;
            // Slopes steeper than 0.08 are dropped as not belonging to a text row.
            if (Math.Abs(dyDx) > 0.08) continue;
            double cy = tile.Average(c => c.CenterY);
            samples.Add((cy, dyDx, tileLen));
        }

        // This tolerance of 26 px is looser than the 6 px the header path needs.
        if (leftHdr != null && midHdr != null && Math.Abs(midHdr.CenterY - leftHdr.CenterY) <= 26)
        {
            double hdrSpanHdr = midHdr.X + midHdr.W * 0.5 - (leftHdr.X + leftHdr.W * 0.5);
            if (hdrSpanHdr >= 150)
            {
                double headerDyDx = (midHdr.CenterY - leftHdr.CenterY) / hdrSpanHdr;
                if (Math.Abs(headerDyDx) <= 0.08)
                {
                    double cy = (leftHdr.CenterY + midHdr.CenterY) / 2.0;
                    // The header pair counts with twice its span as support, outweighing a tile of
                    // equal length.
                    samples.Add((cy, headerDyDx, hdrSpanHdr * 2));
                }
            }
        }

        if (samples.Count < 2) return;
        double maxAbs = samples.Max(s => Math.Abs(s.dy));
        // If every slope is under 0.004 the page is treated as straight.
        if (maxAbs < 0.004) return;

        foreach (var w in words)
        {
            double yCenter = w.CenterY;
            double weight = 0;
            double cy = 0;
            foreach (var (sy, dyDxS, support) in samples)
            {
                double dist = Math.Abs(yCenter - sy);
                // Gaussian falloff with a 140 px spread: a sample 140 px away keeps about 0.61 of
                // its support.
                double distW = Math.Exp(-(dist * dist) / (2.0 * 140.0 * 140.0));
                double wgt = support * distW;
                weight += dyDxS * wgt;
                cy     += wgt;
            }
            // Here cy is the total weight, not a coordinate; it reaches zero only if every
            // Gaussian term underflows.
            if (cy <= 0) continue;
            double densityCenter = weight / cy;
            double wordCx = w.X + w.W * 0.5;
            // Rotation pivots at x = 85; with slope 0.01, a word centred at x = 485 moves up by 4
            // px.
            double newCY = yCenter - densityCenter * (wordCx - 85);
            w.Y = newCY - w.H * 0.5;
        }
    }
}
