/*
 * Reads one table cell out of a raw BGRA screen buffer with Windows OCR and returns the cell's
 * value as text, or null. The cell is turned to gray, enlarged with bicubic interpolation,
 * sharpened, and then tried with up to three contrast-stretch settings. For each setting, the cell
 * is pasted onto a white canvas between the drawn labels "ab" and "cd", recognised, and the labels
 * are stripped from the result. The first pass that yields a number (when numeric is expected) or
 * a word of at least three letters wins. Cells that are too small or too flat in contrast are
 * rejected early.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace PraxismanagerV2.Services;

public static partial class LabReportScannerService
{
    private static async Task<string?> PerformSingleCellOcrOverridden(
        byte[] rawBgra,
        int imgW,
        int imgH,
        int cellX,
        int cellY,
        int cellW,
        int cellH,
        int scaleX,
        int scaleY,
        OcrEngine ocrEngine,
        bool expectNumeric)
    {
        // Cells of two pixels or less, or starting past the right or bottom edge, give null; other
        // out-of-range pixels are clamped to the nearest edge pixel.
        if (cellW <= 2 || cellH <= 2 || cellX >= imgW || cellY >= imgH)
        {
            return null;
        }

        int upWidth = cellW * scaleX;
        int upHeight = cellH * scaleY;

        using var transBmp = new Bitmap(cellW, cellH, PixelFormat.Format32bppArgb);
        int minV = 255;
        int maxV = 0;
        for (int cy = 0; cy < cellH; cy++)
        {
            int srcY = Math.Clamp(cellY + cy, 0, imgH - 1);
            for (int cx = 0; cx < cellW; cx++)
            {
                int srcX = Math.Clamp(cellX + cx, 0, imgW - 1);
                int idx = (srcY * imgW + srcX) * 4;
                // Luma from the BGRA bytes (index+2 is red), with weights summing to 256 so the
                // shift keeps the result in 0..255; pure white gives 255*256>>8 = 255.
                int v = (rawBgra[idx + 2] * 77 + rawBgra[idx + 1] * 150 + rawBgra[idx] * 29) >> 8;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
                transBmp.SetPixel(cx, cy, Color.FromArgb(255, v, v, v));
            }
        }

        // A spread under 34 gray levels is treated as an empty cell before any upscaling work is
        // spent.
        if (maxV - minV < 34) return null;

        using var upscaled = new Bitmap(upWidth, upHeight, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(upscaled))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(transBmp, new Rectangle(0, 0, upWidth, upHeight));
        }

        int[] grayValues = new int[upWidth * upHeight];
        for (int py = 0; py < upHeight; py++)
        {
            for (int px = 0; px < upWidth; px++)
            {
                grayValues[py * upWidth + px] = upscaled.GetPixel(px, py).R;
            }
        }

        // Only the middle three fifths of the rows are sampled, so borders at the top and bottom
        // of the cell don't skew the levels; with upHeight 100, rows 20 to 79 are used.
        int st = upHeight / 5;
        int en = upHeight - upHeight / 5;
        int totalSampleH = Math.Max(1, (en - st) * upWidth);
        int[] middleValues = new int[totalSampleH];
        Array.Copy(grayValues, st * upWidth, middleValues, 0, totalSampleH);
        Array.Sort(middleValues);

        // White is the 85th percentile with a floor of 80, and black is the darkest sample; for
        // 1000 samples the white index is 850.
        int whiteLevel = Math.Max(80, middleValues[(int)(middleValues.Length * 0.85)]);
        int blackLevel = middleValues[0];
        if (whiteLevel - blackLevel < 32) return null;

        float sharpAmount = expectNumeric ? 1.6f : 1.8f;
        var processedGray = new int[upWidth * upHeight];

        // Unsharp mask: the mean of eight neighbours one source pixel away (scale steps in the
        // upscaled image) is pushed away from the centre by sharpAmount; results may leave 0..255
        // and are clipped by the thresholds below.
        for (int py = 0; py < upHeight; py++)
        {
            int yM = Math.Max(0, py - scaleY);
            int yP = Math.Min(upHeight - 1, py + scaleY);

            for (int px = 0; px < upWidth; px++)
            {
                int xM = Math.Max(0, px - scaleX);
                int xP = Math.Min(upWidth - 1, px + scaleX);

                int localMean = (grayValues[yM * upWidth + px] + grayValues[yP * upWidth + px] +
                                 grayValues[py * upWidth + xM] + grayValues[py * upWidth + xP] +
                                 grayValues[yM * upWidth + xM] + grayValues[yM * upWidth + xP] +
                                 grayValues[yP * upWidth + xM] + grayValues[yP * upWidth + xP]) >> 3;

                int center = grayValues[py * upWidth + px];
                processedGray[py * upWidth + px] = (int)(center + (center - localMean) * sharpAmount);
            }
        }

        // Percent pairs of the black-to-white span, tried in order until one pass gives an
        // accepted result.
        var threshs = new (int Dark, int Bright)[] {
            (20, 58),
            (20, 72),
            (18, 50)
        };

        for (int t = 0; t < threshs.Length; t++)
        {
            (int dark, int bright) = threshs[t];
            // Example with black 10, white 210 and pair (20, 58): blackThreshold = 126,
            // whiteThreshold = 50, range 76, so a value of 88 maps to 38*255/76 = 127. Values at
            // or above 126 become 255 and values at or below 50 become 0.
            int blackThreshold = blackLevel + (whiteLevel - blackLevel) * bright / 100;
            int whiteThreshold = blackLevel + (whiteLevel - blackLevel) * dark / 100;
            int range = Math.Max(1, blackThreshold - whiteThreshold);

            for (int py = 0; py < upHeight; py++)
            {
                for (int px = 0; px < upWidth; px++)
                {
                    int val = processedGray[py * upWidth + px];
                    int outVal = val >= blackThreshold ? 255 : val <= whiteThreshold ? 0 : (val - whiteThreshold) * 255 / range;
                    // The upscaled bitmap is overwritten on each pass; processedGray stays the
                    // unchanged source.
                    upscaled.SetPixel(px, py, Color.FromArgb(255, outVal, outVal, outVal));
                }
            }

            // Layout: the cell sits at (66, 40), "ab" at x 24 and "cd" 8 px right of the cell,
            // leaving 80 px of white above and below in total.
            int paddingX = 180;
            int paddingY = 80;
            int comboWidth = upWidth + paddingX;
            int comboHeight = upHeight + paddingY;

            using var ocrReady = new Bitmap(comboWidth, comboHeight, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(ocrReady))
            {
                g.Clear(Color.White);

                // Label height follows the cell at 52% of its height, with a 16 px minimum.
                float fontSize = Math.Max(16f, upHeight * 0.52f);
                using (var probeFont = new Font("Arial", fontSize, FontStyle.Regular, GraphicsUnit.Pixel))
                {
                    // Shrink the label font so "ab" fits in the gap between x 24 and the cell at x 66.
                    float labelWidth = g.MeasureString("ab", probeFont).Width;
                    if (labelWidth > 42f) fontSize *= 42f / labelWidth;
                }
                using var labelFont = new Font("Arial", fontSize, FontStyle.Regular, GraphicsUnit.Pixel);
                float textY = 40f + (upHeight - fontSize) * 0.45f;

                g.DrawString("ab", labelFont, Brushes.Black, 24f, textY);
                g.DrawImage(upscaled, 66, 40);
                g.DrawString("cd", labelFont, Brushes.Black, 74f + upWidth, textY);
            }

            // Copied pixel by pixel into a BGRA byte array with alpha forced opaque, so
            // premultiplied and straight alpha agree.
            byte[] raw = new byte[comboWidth * comboHeight * 4];
            for (int py = 0; py < comboHeight; py++)
            {
                for (int px = 0; px < comboWidth; px++)
                {
                    var c = ocrReady.GetPixel(px, py);
                    int i = (py * comboWidth + px) * 4;
                    raw[i] = c.B;
                    raw[i + 1] = c.G;
                    raw[i + 2] = c.R;
                    raw[i + 3] = 255;
                }
            }

            using var sb = new SoftwareBitmap(BitmapPixelFormat.Bgra8, comboWidth, comboHeight, BitmapAlphaMode.Premultiplied);
            sb.CopyFromBuffer(raw.AsBuffer());
            var res = await ocrEngine.RecognizeAsync(sb);
            string text = res?.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(text)) continue;

            // Removes a label at the very start or end first, then any label still standing alone
            // as a whole word.
            string cleaned = System.Text.RegularExpressions.Regex.Replace(text, @"^(?:ab|cd)\b\s*|\s*\b(?:ab|cd)$", "", RegexOptions.IgnoreCase).Trim();
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\b(?:ab|cd)\b", "", RegexOptions.IgnoreCase).Trim();

            if (string.IsNullOrWhiteSpace(cleaned)) continue;

            if (expectNumeric)
            {
                // Runs before the value match so that a leading digit run directly followed by C
                // is rewritten first.
                cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"^(\d+)C\b", "$16");
                // Takes the leading number with an optional dot or comma decimal, e.g. "5,4 g/dl"
                // gives "5,4"; if no number matches, the next threshold pair is tried.
                var valM = System.Text.RegularExpressions.Regex.Match(cleaned, @"^(\d+(?:[.,]\d+)?)\b");
                if (valM.Success) return valM.Groups[1].Value;
            }
            else
            {
                // Text cells must start with at least three letters, German umlauts and ß
                // included; the whole cleaned string is returned.
                if (System.Text.RegularExpressions.Regex.IsMatch(cleaned, @"^[A-Za-zÄÖÜäöüß]{3,}")) return cleaned;
            }
        }

        return null;
    }
}
