/*
 * Turns Windows OCR bitmaps into a hand-built 32-bit BMP for Tesseract and a frozen WPF preview
 * image, and reconciles word lists from several OCR passes in a shared space where page width and
 * height both run from 0 to 1000. ScanFilesAsync is the entry point: it creates the Windows OCR
 * engine, then a PaddleOCR engine or, only if that yields null, a Tesseract engine, and sends each
 * existing file down the PDF or the image path, collecting visual lines and page previews. It then
 * detects the report date, parses the lines against the patient's existing rows, orders the table
 * dates and picks one date whose values fill each item. MergeTesseractWords and
 * MergeOcrWordsWithYOffset change a caller's NormalizedOcrWord list in place, matching words by
 * vertical center and horizontal overlap.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using PraxismanagerV2.Core.Models;
using Sdcb.PaddleOCR;
using Tesseract;

namespace PraxismanagerV2.Services;

public static partial class LabReportScannerService
{
    /// <summary>
    /// Erstellt ein unkomprimiertes 32-Bit BMP (bottom-up) direkt aus den BGRA8-Bytes einer Bitmap.
    /// Tesseract erkennt dieses Format sicher, ohne auf System.Drawing.Common angewiesen zu sein.
    /// </summary>
    private static byte[] CreateBmpBytesFromSoftwareBitmap(SoftwareBitmap softwareBitmap)
    {
        // The stride assumes exactly 4 bytes per pixel with no row padding, so the bitmap must be
        // BGRA8; for example, 1000 x 1400 pixels gives a stride of 4000 and 5,600,000 pixel bytes.
        int width = softwareBitmap.PixelWidth;
        int height = softwareBitmap.PixelHeight;
        int stride = width * 4;
        int pixelDataSize = stride * height;

        byte[] pixelData = new byte[pixelDataSize];
        softwareBitmap.CopyToBuffer(pixelData.AsBuffer());

        // The 54-byte prefix is the 14-byte file header plus the 40-byte info header declared
        // below, and pixel data starts right after it.
        byte[] bmp = new byte[54 + pixelDataSize];

        // BMP-Header
        bmp[0] = 66; // B
        bmp[1] = 77; // M
        BitConverter.GetBytes(54 + pixelDataSize).CopyTo(bmp, 2); // Dateigröße
        BitConverter.GetBytes(54).CopyTo(bmp, 10); // Pixel-Offset
        BitConverter.GetBytes(40).CopyTo(bmp, 14); // DIB-Header-Size
        BitConverter.GetBytes(width).CopyTo(bmp, 18);
        // A positive height marks the BMP as bottom-up, which is why the copy loop below reverses
        // the row order.
        BitConverter.GetBytes(height).CopyTo(bmp, 22);
        BitConverter.GetBytes((short)1).CopyTo(bmp, 26); // 1 Farbebene
        BitConverter.GetBytes((short)32).CopyTo(bmp, 28); // 32 Bit pro Pixel
        // Because the stride is always a multiple of 4, BMP rows need no padding and the image
        // size equals the raw pixel byte count.
        BitConverter.GetBytes(pixelDataSize).CopyTo(bmp, 34);
        BitConverter.GetBytes(11811).CopyTo(bmp, 38); // X-Auflösung (~300dpi)
        BitConverter.GetBytes(11811).CopyTo(bmp, 42); // Y-Auflösung

        // BMP ist bottom-up: die letzte Bildzeile steht zuerst
        for (int y = 0; y < height; y++)
        {
            int srcOffset = y * stride;
            // Source rows are read top-down and written in mirrored order; with height 3, source
            // row 0 goes to BMP row 2 and source row 2 goes to BMP row 0.
            int dstOffset = 54 + (height - 1 - y) * stride;
            Buffer.BlockCopy(pixelData, srcOffset, bmp, dstOffset, stride);
        }

        return bmp;
    }

    /// <summary>
    /// Gleicht die Windows-OCR-Wörter mit Tesseract ab: ersetzt offensichtlich fehlerhafte Treffer
    /// an derselben Position und ergänzt fehlende Wörter.
    /// </summary>
    private static void MergeTesseractWords(List<NormalizedOcrWord> target, TesseractEngine tessEngine, SoftwareBitmap bitmap, double width, double height)
    {
        // The method leaves the list untouched without an engine or with a non-positive size; the
        // size check also keeps the 1000/width scale from dividing by zero.
        if (tessEngine == null || width <= 0 || height <= 0) return;
        try
        {
            // Both layout flags are computed once from the incoming Windows words, so words merged
            // during this call do not change which rules apply.
            bool isTwoColumnLayout = IsTwoColumnTableLayout(target);
            bool isTwoLineTestIdentLayout = IsTwoLineTestIdentTableLayout(target);

            // Heights are in 0..1000 page units, so any Tesseract word taller than 190 units (19%
            // of the page height) is skipped.
            double maxTableHeaderHeight = 190d;

            // A two-column table gets one SingleBlock pass; other pages also get a SparseText
            // pass, and the second pass sees the words the first pass already merged or added.
            PageSegMode[] pageSegModes = isTwoColumnLayout
                ? new[] { PageSegMode.SingleBlock }
                : new[] { PageSegMode.SingleBlock, PageSegMode.SparseText };

            using Pix tessPix = Pix.LoadFromMemory(CreateBmpBytesFromSoftwareBitmap(bitmap));
            // For example, a 2000-pixel-wide bitmap gives scaleX 0.5, so a Tesseract box at X1 =
            // 440 maps to nx = 220, which is just outside the nx < 220 parameter-column tests.
            double scaleX = 1000.0 / width;
            double scaleY = 1000.0 / height;
            foreach (var pageSegMode in pageSegModes)
            {
                using Page tessPage = tessEngine.Process(tessPix, pageSegMode);
                using ResultIterator tessIter = tessPage.GetIterator();
                if (tessIter == null) continue;

                tessIter.Begin();
                // Each continue inside this do-while jumps to the Next call in the while
                // condition, so a skipped word still moves the iterator forward.
                do
                {
                    string originalText = (tessIter.GetText(PageIteratorLevel.Word) ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(originalText)) continue;
                    if (originalText.Contains('�') || originalText.Contains('~')) continue;

                    // Senkrechte Rahmenlinien liest Tesseract als "|" — entfernen, reine Linienreste verwerfen.
                    if (originalText.Contains('|'))
                    {
                        // Frame bars at the ends are trimmed and inner bars become three spaces:
                        // "|TSH|" becomes "TSH" and "12|5" becomes "12   5".
                        string cleanedLineFrame = Regex.Replace(
                            originalText.Trim('|', ' '),
                            @"\s*\|\s*",
                            "   ").Trim();
                        // A leftover is dropped when it is empty, is at most one punctuation mark
                        // followed by at most one 1, I, l or !, or contains no letter, digit or
                        // percent sign; "l" and "'1" are both dropped.
                        if (string.IsNullOrWhiteSpace(cleanedLineFrame)
                            || Regex.IsMatch(cleanedLineFrame, @"^[-_.,'’\*!]?[1Il!]?$")
                            || !Regex.IsMatch(cleanedLineFrame, @"[A-Za-zÄÖÜäöüß0-9%]"))
                        {
                            continue;
                        }

                        originalText = cleanedLineFrame;
                    }

                        // Confidence is filtered in two stages: anything below 64 is dropped here,
                        // and words that are not known parameter codes must also reach 68 further
                        // down.
                        float confidence = tessIter.GetConfidence(PageIteratorLevel.Word);
                    // sehr geringe Konfidenz = Artefakt-Kandidat, lieber weglassen als falsch erkennen
                    if (confidence < 64f) continue;

                    // The bounding box is in bitmap pixels and is scaled into the 0..1000 page
                    // space below.
                    if (!tessIter.TryGetBoundingBox(PageIteratorLevel.Word, out var bounds)) continue;

                    double nx = bounds.X1 * scaleX;
                    double ny = bounds.Y1 * scaleY;
                    double nw = bounds.Width * scaleX;
                    double nh = bounds.Height * scaleY;
                    if (nw <= 0.5 || nh <= 0.5) continue;
                    if (nh > maxTableHeaderHeight) continue;

                    // Only in the left parameter column (nx < 220) are common misreads normalized,
                    // case-insensitively; for example "Fl3" becomes "FT3", and "ft4" or "FTa"
                    // becomes "FT4".
                    if (nx < 220d
                        && Regex.IsMatch(
                            originalText,
                            @"^(?:FT[3s]|Fl3|F13)$",
                            RegexOptions.IgnoreCase))
                    {
                        originalText = "FT3";
                    }
                    else if (nx < 220d
                        && Regex.IsMatch(
                            originalText,
                            @"^(?:FT[4aA]|Fl4|F14)$",
                            RegexOptions.IgnoreCase))
                    {
                        originalText = "FT4";
                    }

                    // This is a case-sensitive whole-word match against a fixed list of codes, and
                    // it runs after the FT3/FT4 normalization, so corrected tokens count as known.
                    bool isKnownLabParameterToken = Regex.IsMatch(
                        originalText,
                        @"^(FT3|FT4|TSH|FSH|TPO|LDH|GOT|GPT|GGT|CRP|INR|MPV|MCV|MCH|RDW|PTT|DHEA-S)$");
                    if (!isKnownLabParameterToken && confidence < 68f) continue;

                    double centerY = ny + nh * 0.5;

                    var overlapping = new List<NormalizedOcrWord>();
                    // A Windows word counts as overlapping when the vertical centers differ by at
                    // most 65% of the larger height and the horizontal ranges overlap or leave a
                    // gap under 1.5 units; a word ending at 150 and a new word starting at 151
                    // still overlap.
                    foreach (var candidate in target)
                    {
                        double cdy = Math.Abs(candidate.CenterY - centerY);
                        double maxDy = Math.Max(candidate.H, nh) * 0.65;
                        if (cdy > maxDy) continue;

                        double xOverlapStart = Math.Max(candidate.X, nx);
                        double xOverlapEnd = Math.Min(candidate.X + candidate.W, nx + nw);
                        if (xOverlapEnd <= xOverlapStart - 1.5) continue;

                        overlapping.Add(candidate);
                    }

                    // With exactly one overlap, at most one replacement rule fires and the loop
                    // always moves on, so a Tesseract word that overlaps one Windows word is never
                    // added as a new word.
                    if (overlapping.Count == 1)
                    {
                        var existing = overlapping[0];

                        // Kurze Windows-Treffer in der linken Parameterspalte durch bekannte Parameterkürzel ersetzen.
                        bool isLeftParameterTokenOverride =
                            isKnownLabParameterToken
                            && nx < 220d
                            && !isTwoColumnLayout;

                        // The override needs a different text ignoring case and an existing text
                        // of at most 4 characters; the box takes the smaller left edge and the
                        // larger width.
                        if (isLeftParameterTokenOverride
                            && !string.Equals(existing.Text, originalText, StringComparison.OrdinalIgnoreCase)
                            && existing.Text.Length <= 4)
                        {
                            existing.Text = originalText;
                            existing.X = Math.Min(existing.X, nx);
                            existing.W = Math.Max(existing.W, nw);
                            continue;
                        }

                        // Fehlendes Dezimaltrennzeichen ("296" statt "29,6") aus Tesseract übernehmen.
                        bool isNumericMemberOverride =
                            isLeftParameterTokenOverride == false
                            && isKnownLabParameterToken == false
                            && Regex.IsMatch(existing.Text, @"^\d{2,4}$")
                            && Regex.IsMatch(originalText, @"^\d+[.,]\d+$")
                            && !Regex.IsMatch(originalText, @"^[1-9][.,]10(?:[2-9]|1[0-2])$");
                        // The override only applies when removing the separator gives the same
                        // digits: existing "296" and Tesseract "29,6" match, but "295" does not.
                        // Texts matching the excluded pattern, such as "4,109", are never taken
                        // here.
                        if (isNumericMemberOverride
                            && String.Equals(existing.Text, originalText.Replace(".", "").Replace(",", ""), StringComparison.Ordinal))
                        {
                            existing.Text = originalText;
                            continue;
                        }

                        bool isMultiColumnPaperScan = !isTwoColumnLayout;
                        // The chain stops at the first match. At confidence 84 or more, a two- or
                        // three-digit value becomes a range like "3,5-5,0". At 74 or more,
                        // IsBetterOcrToken decides. At 86 or more, a long word of about the same
                        // length replaces text containing one of the listed fragments.
                        if (confidence >= 84f && isMultiColumnPaperScan && Regex.IsMatch(existing.Text, @"^\d{2,3}$") && Regex.IsMatch(originalText, @"^\d+(?:[.,]\d+)?-\d+(?:[.,]\d+)?$")) existing.Text = originalText;
                        else if (confidence >= 74f && isMultiColumnPaperScan && IsBetterOcrToken(existing.Text, originalText)) existing.Text = originalText;
                        else if (confidence >= 86f
                            && isMultiColumnPaperScan
                            && Regex.IsMatch(originalText, @"^\(?[A-Za-zÄÖÜäöüß][A-Za-zÄÖÜäöüß\-]{4,}\)?[:!]?$")
                            && Math.Abs(originalText.TrimEnd(':', '!').Length - existing.Text.Length) <= 2
                            && Regex.IsMatch(existing.Text, @"(?:tzj|tnat|utfh|profll|oxidaton|Chok|gertase|tocr|wq|Towranz|Aretitect|kuszew|kuszei|kusoet)"))
                        {
                            existing.Text = originalText;
                        }
                        continue;
                    }

                    // Zwei zerstückelte Windows-Treffer durch ein einzelnes, breiteres Tesseract-Wort ersetzen.
                    if (overlapping.Count == 2
                        && confidence >= 84f
                        && !isTwoColumnLayout)
                    {
                        // The two pieces span minX to maxX, and the Tesseract word must cover at
                        // least 70% of that span; for a span of 100 units, nw must be at least 70.
                        double minX = overlapping.Min(w => w.X);
                        double maxX = overlapping.Max(w => w.X + w.W);
                        double overlapWidth = maxX - minX;

                        if (nw >= overlapWidth * 0.7
                            && Regex.IsMatch(originalText, @"^[A-Za-zÄÖÜäöüß][A-Za-zÄÖÜäöüß0-9\-]{4,}$")
                            && overlapping.Any(w => w.Text.Contains('.') || w.Text.Contains('?') || w.Text.Length <= 3))
                        {
                            // The first piece is reused with the new text and the widest extent,
                            // and the second piece is removed from the list.
                            var bestToken = overlapping[0];
                            bestToken.Text = originalText;
                            bestToken.X = Math.Min(bestToken.X, nx);
                            bestToken.W = Math.Max(overlapWidth, nw);
                            target.Remove(overlapping[1]);
                        }
                        // Two overlaps without a merge leave the list unchanged. Three or more
                        // overlaps fall through to the add check below, which requires zero
                        // overlaps, so those words are ignored too.
                        continue;
                    }

                    // Von Tesseract zusätzlich gefundene Wörter hinzufügen, sofern in derselben Zeile
                    // noch kein gleiches Wort steht.
                    if (overlapping.Count == 0
                        && !isTwoColumnLayout
                        && !isTwoLineTestIdentLayout
                        && (
                            (isKnownLabParameterToken && confidence >= 64f && nx < 220d)
                            || (confidence >= 86f && nh <= 22.0)
                        )
                        && (
                            (isKnownLabParameterToken && nx < 220d)
                            || (
                                (Regex.IsMatch(originalText, @"^[<>≤≥]?\d+[.,]\d+$|^\d{2,4}$")
                                    || Regex.IsMatch(originalText, @"^[A-Za-zÄÖÜäöüß][A-Za-zÄÖÜäöüß\-]{3,}$"))
                                && target.Any(w => Math.Abs(w.CenterY - centerY) <= 5.5)
                            )
                        )
                        && !target.Any(w =>
                            Math.Abs(w.CenterY - centerY) <= Math.Max(w.H, nh) * 0.75
                            && string.Equals(w.Text, originalText, StringComparison.OrdinalIgnoreCase)
                        ))
                    {
                        // The new word is stored in the same 0..1000 coordinates as the Windows
                        // words.
                        target.Add(new NormalizedOcrWord
                        {
                            Text = originalText,
                            X = nx,
                            Y = ny,
                            W = nw,
                            H = nh,
                        });
                    }
                }
                while (tessIter.Next(PageIteratorLevel.Word));
            }
        }
        catch
        {
            // Tesseract-Fehler führen nicht zum Scan-Abbruch.
        }
    }

    /// <summary>
    /// Copies the bitmap pixels into a 96-dpi Pbgra32 BitmapSource. It returns null for a
    /// zero-sized bitmap or when any step throws, so callers must handle a missing preview.
    /// </summary>
    private static BitmapSource? CreateFrozenBitmapSource(SoftwareBitmap softwareBitmap)
    {
        try
        {
            int width = softwareBitmap.PixelWidth;
            int height = softwareBitmap.PixelHeight;
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            // The buffer assumes 4 bytes per pixel in premultiplied BGRA order, matching the
            // Pbgra32 format and the width * 4 stride passed below.
            byte[] pixelData = new byte[width * height * 4];
            softwareBitmap.CopyToBuffer(pixelData.AsBuffer());

            var bitmapSource = BitmapSource.Create(
                width,
                height,
                96,
                96,
                System.Windows.Media.PixelFormats.Pbgra32,
                null,
                pixelData,
                width * 4);
            // Freezing makes the WPF image immutable, which lets it be used on threads other than
            // the one that created it.
            bitmapSource.Freeze();
            return bitmapSource;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scans multiple PDF or image files asynchronously, extracts text lines, dates, and returns a consolidated report result.
    /// </summary>
    public static async Task<LabScanReportResult> ScanFilesAsync(
        IEnumerable<string> filePaths,
        IEnumerable<LabParameterRow>? existingPatientRows = null,
        IProgress<LabScanProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var allVisualLines = new List<string>();
        var pagePreviews = new List<LabScannedPagePreview>();
        int totalPages = 0;

        // The German engine is tried first, then the user profile languages; if neither works, the
        // method throws before any file is read.
        var ocrEngine = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("de-DE"))
            ?? OcrEngine.TryCreateFromUserProfileLanguages();
        if (ocrEngine == null)
        {
            throw new InvalidOperationException("Die Windows-Texterkennung (OCR) konnte auf diesem System nicht initialisiert werden. Bitte prüfe, ob das deutsche Sprachpaket in Windows installiert ist.");
        }

        // A null sequence counts as empty, and blank or non-existent paths are dropped silently.
        // fileCount is at least 1 so the progress division works even with no files.
        var validPaths = (filePaths ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).ToList();
        int fileCount = Math.Max(1, validPaths.Count);
        progress?.Report(new LabScanProgressInfo
        {
            Percent = 5,
            StatusText = "Dual-Engine (PaddleOCR PP-OCRv5 + Windows-OCR) wird vorbereitet…",
        });

        // Tesseract is created only when the Paddle engine is null, so either engine reference may
        // be null; both are disposed when the method ends.
        using var paddleEngine = await TryCreatePaddleOcrEngineAsync(progress);
        using var tessEngine = paddleEngine == null ? await TryCreateTesseractEngineAsync() : null;

        for (int fIdx = 0; fIdx < validPaths.Count; fIdx++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string filePath = validPaths[fIdx];
            // Files split the range 5..90 evenly; with two files, the first reports within 5..47.5
            // and the second within 47.5..90.
            double basePct = 5.0 + (fIdx * 85.0 / fileCount);
            double spanPct = 85.0 / fileCount;

            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            // The extension is compared in lower case; anything other than .pdf goes down the
            // image path and counts as one page.
            if (ext == ".pdf")
            {
                var (pdfLines, pCount) = await ExtractTextLinesFromPdfPremiumAsync(filePath, ocrEngine, paddleEngine, tessEngine, progress, cancellationToken, basePct, spanPct, pagePreviews);
                allVisualLines.AddRange(pdfLines);
                totalPages += pCount;
            }
            else
            {
                var imgLines = await GatherVisualLinesFromImageAsync(filePath, pagePreviews, progress, basePct, spanPct, cancellationToken, ocrEngine, paddleEngine, tessEngine);
                allVisualLines.AddRange(imgLines);
                totalPages += 1;
            }
        }

        // A second cancellation check ensures parsing does not start after a cancel during the
        // last file.
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report(new LabScanProgressInfo
        {
            Percent = 92,
            StatusText = "Laborparameter, gelernte Zuordnungen & Normbereiche werden abgeglichen…",
        });

        // Date detection and parsing receive the lines with their [[DATES:...]] and [[OPT:...]]
        // tags still in place; the tags are removed only for the raw text.
        var detectedDate = DetectReportDate(allVisualLines);
        var mergedPatientRows = MergeWithPatientRows(existingPatientRows);
        var parsedItems = ParseVisualLines(allVisualLines, mergedPatientRows);

        bool tableHasOldestFirst = false;
        // Only the first line carrying at least two dates decides the order: if its first date is
        // later than its last, dates are sorted descending, otherwise ascending.
        foreach (var line in allVisualLines)
        {
            StripDatesTag(line, out _, out var ds);
            if (ds.Count >= 2)
            {
                tableHasOldestFirst = ds[0] > ds[^1];
                break;
            }
        }

        // These are the distinct calendar days that have a value in any parsed item.
        var allDates = parsedItems
            .SelectMany(i => i.ValuesByDate.Keys.Select(d => d.Date))
            .Distinct();
        var sortedDates = (tableHasOldestFirst ? allDates.OrderByDescending(d => d) : allDates.OrderBy(d => d)).ToList();
        if (sortedDates.Count == 0 && detectedDate != null)
        {
            sortedDates.Add(detectedDate.Value.Date);
        }

        // With several dates, the first one in table order wins. With exactly one, the detected
        // report day is preferred if present. With none, the detected day is used, falling back to
        // today.
        var chosenDetected = sortedDates.Count > 0
            ? (sortedDates.Count > 1 ? sortedDates[0] : (detectedDate?.Date ?? sortedDates[0]))
            : (detectedDate?.Date ?? DateTime.Today);
        // Only for multi-date tables is each item's Value reset to the chosen day's value, or to
        // empty if that day has none, and then re-evaluated.
        if (sortedDates.Count > 1)
        {
            foreach (var item in parsedItems)
            {
                if (item.ValuesByDate != null && item.ValuesByDate.Count > 0)
                {
                    item.Value = item.ValuesByDate.TryGetValue(chosenDetected.Date, out var v) ? v : string.Empty;
                    item.RefreshEvaluation();
                }
            }
        }

        // This removes each [[DATES:...]] or [[OPT:...]] tag together with the whitespace before
        // it, so the raw text shows only recognized content.
        var cleanRaw = allVisualLines.Select(l => Regex.Replace(l, @"\s*\[\[(?:DATES|OPT):[^\]]+\]\]", "")).ToList();

        progress?.Report(new LabScanProgressInfo { Percent = 100, StatusText = $"Erkennung abgeschlossen ({parsedItems.Count} Werte erkannt)." });

        // The label is always "Laborbefund"; DetectedDates keeps the same order used to pick
        // DetectedDate.
        return new LabScanReportResult
        {
            DetectedDate = chosenDetected,
            DetectedDates = sortedDates,
            SuggestedLabel = "Laborbefund",
            Items = parsedItems,
            RawExtractedText = string.Join(Environment.NewLine, cleanRaw),
            PageCount = totalPages,
            PagePreviews = pagePreviews,
        };
    }

    /// <summary>
    /// Hebt dunkle Schrift vor einem zeilenweise lokal ermittelten Hintergrund hervor (z. B. bei
    /// farbig gestreiften Tabellenzeilen) und liefert ein binarisiertes BGRA-Bild.
    /// </summary>
    private static byte[] EnhanceZebraSliceBytes(byte[] src, int srcW, int sh)
    {
        // src must hold srcW * sh BGRA pixels, since the gray loop walks the full src length and
        // writes one gray byte per pixel.
        byte[] output = new byte[srcW * sh * 4];
        byte[] gray = new byte[srcW * sh];

        for (int i = 0, k = 0; i < src.Length; i += 4, k++)
        {
            // Bytes are read as B, G, R at offsets 0, 1, 2. The weights 77 + 150 + 29 sum to 256,
            // so the shift keeps the result in 0..255; pure white gives 255.
            gray[k] = (byte)((src[i + 2] * 77 + src[i + 1] * 150 + src[i] * 29) >> 8);
        }

        // The window grows for wide slices: srcW 2000 gives radius 19, sampleStep 1 and an update
        // every 3 pixels, while srcW 500 gives radius 10 and an update every 2 pixels.
        double scale = Math.Max(1d, srcW / 1000d);
        int radius = Math.Max(8, (int)Math.Round(9.5 * scale));
        int sampleStep = Math.Max(1, radius / 12);
        // At most 20 samples are taken per side, which caps the sort cost however large the radius
        // gets.
        int[] leftSamples = new int[20];
        int[] rightSamples = new int[20];
        int updateInterval = Math.Max(1, (int)Math.Round(1.5 * scale));

        for (int y = 0; y < sh; y++)
        {
            int rowOffset = y * srcW;
            // The initial 220 is never used, because x = 0 always triggers a background update.
            byte background = 220;
            for (int x = 0; x < srcW; x++)
            {
                if (x % updateInterval == 0)
                {
                    int start = Math.Max(0, x - radius);
                    int end = Math.Min(srcW - 1, x + radius);

                    int leftCount = 0;
                    for (int s = start; s <= x && leftCount < 20; s += sampleStep)
                    {
                        leftSamples[leftCount++] = gray[rowOffset + s];
                    }
                    Array.Sort(leftSamples, 0, leftCount);
                    // This picks roughly the 90th-percentile gray value as the local background;
                    // with 20 samples the index is (19 * 0.9) = 17, the 18th smallest value.
                    byte leftBackground = (byte)leftSamples[(int)((leftCount - 1) * 0.9)];

                    int rightCount = 0;
                    for (int s = x; s <= end && rightCount < 20; s += sampleStep)
                    {
                        rightSamples[rightCount++] = gray[rowOffset + s];
                    }
                    Array.Sort(rightSamples, 0, rightCount);
                    byte rightBackground = (byte)rightSamples[(int)((rightCount - 1) * 0.9)];

                    // The darker of the two side estimates is used as the background.
                    background = Math.Min(leftBackground, rightBackground);
                }

                // The floor of 60 keeps the darkness division away from zero on very dark
                // backgrounds.
                byte paper = Math.Max((byte)60, background);
                int value = gray[rowOffset + x];
                // Darkness is scaled to 0..210 of the local paper value: with paper 200, gray 180
                // gives 21 (white), gray 160 gives 42 (shade 128), and gray 120 gives 84 (black);
                // pixels brighter than the paper come out white.
                int darkness = (paper - value) * 210 / paper;
                int shade = darkness <= 22 ? 255 : darkness >= 62 ? 0 : 255 - (darkness - 22) * 255 / 40;
                int outIndex = (rowOffset + x) * 4;
                output[outIndex] = (byte)shade;
                output[outIndex + 1] = (byte)shade;
                output[outIndex + 2] = (byte)shade;
                // Every output pixel is fully opaque gray, with the same value in B, G and R.
                output[outIndex + 3] = 255;
            }
        }

        return output;
    }

    /// <summary>
    /// Übernimmt die Wörter eines OCR-Durchlaufs über einen Bildausschnitt (um offsetY verschoben)
    /// in die Wortliste: neue Wörter werden ergänzt, schlechtere Treffer an derselben Position ersetzt.
    /// </summary>
    private static void MergeOcrWordsWithYOffset(List<NormalizedOcrWord> target, OcrResult ocrResult, double fullWidth, double fullHeight, double offsetY)
    {
        // A null result, null lines or a non-positive full size leave the list untouched.
        if (ocrResult?.Lines == null || fullWidth <= 0 || fullHeight <= 0) return;

        double scaleX = 1000.0 / fullWidth;
        double scaleY = 1000.0 / fullHeight;

        foreach (var line in ocrResult.Lines)
        {
            foreach (var word in line.Words)
            {
                string text = word.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(text)) continue;

                var rect = word.BoundingRect;
                double nx = rect.X * scaleX;
                // The slice offset is added in full-image pixels before scaling; with fullHeight
                // 2000, offsetY 500 and rect.Y 20, ny is 260.
                double ny = (offsetY + rect.Y) * scaleY;
                double nw = rect.Width * scaleX;
                double nh = rect.Height * scaleY;
                double centerY = ny + nh * 0.5;

                // The overlap test matches the Tesseract merge: centers within 65% of the larger
                // height and a horizontal gap under 1.5 units.
                var overlapping = new List<NormalizedOcrWord>();
                foreach (var candidate in target)
                {
                    double cdy = Math.Abs(candidate.CenterY - centerY);
                    double maxDy = Math.Max(candidate.H, nh) * 0.65;
                    if (cdy > maxDy) continue;

                    double xOverlapStart = Math.Max(candidate.X, nx);
                    double xOverlapEnd = Math.Min(candidate.X + candidate.W, nx + nw);
                    if (xOverlapEnd <= xOverlapStart - 1.5) continue;

                    overlapping.Add(candidate);
                }

                // Unlike the Tesseract merge, a word with no overlap is always added here, with no
                // confidence or layout filter.
                if (overlapping.Count == 0)
                {
                    target.Add(new NormalizedOcrWord
                    {
                        Text = text,
                        X = nx,
                        Y = ny,
                        W = nw,
                        H = nh,
                    });
                    continue;
                }

                var existing = overlapping[0];
                // Letters are counted across all overlapped words. Junk counts listed symbols plus
                // commas that sit between two letters.
                int existingLetterCount = overlapping.Sum(o => Regex.Matches(o.Text, @"[A-Za-zÄÖÜäöüß]").Count);
                int newLetterCount = Regex.Matches(text, @"[A-Za-zÄÖÜäöüß]").Count;
                int junkCount = Regex.Matches(text, @"[?'\uFFFD\{\}\[\]\\;~""\$#&_\|!\*]").Count
                    + Regex.Matches(text, @"(?<=[A-Za-zÄÖÜäöüß]),(?=[A-Za-zÄÖÜäöüß])").Count;

                // Several pieces of at most 5 characters give way to one word starting with a
                // letter and followed by at least four lowercase letters or hyphens.
                bool isSplitWordMerge = overlapping.Count > 1
                    && overlapping.Max(o => o.Text.Length) <= 5
                    && Regex.IsMatch(text, @"^[A-Za-zÄÖÜäöüß][a-zäöüß\-]{4,}$");
                bool isSplitNumberMerge = overlapping.Count > 1
                    && overlapping.Max(o => o.Text.Length) <= 4
                    && Regex.IsMatch(text, @"^[<>≤≥\uFFFD]?\d+[.,]\d+$|^\d{3,4}$");
                // A single short word is replaced by a clearly longer clean word; for example,
                // existing "Hb" (2 letters) gives way to "Hämoglobin" (10 letters, no junk), but a
                // decimal like "5,2" is never replaced this way.
                bool isLongerCleanWord = overlapping.Count == 1
                    && existing.Text.Length <= 6
                    && newLetterCount >= 5
                    && newLetterCount >= existingLetterCount + 2
                    && junkCount == 0
                    && !Regex.IsMatch(existing.Text, @"^\d+[.,]\d+$");

                if (isSplitWordMerge || isSplitNumberMerge || isLongerCleanWord
                    || (overlapping.Count == 1 && IsBetterOcrToken(existing.Text, text)))
                {
                    // The first overlapped word takes the new text, X and width but keeps its own
                    // Y and height.
                    existing.Text = text;
                    existing.X = nx;
                    existing.W = nw;
                    // The other overlapped pieces are removed only when one of the merge rules
                    // applied.
                    for (int i = 1; i < overlapping.Count; i++)
                    {
                        target.Remove(overlapping[i]);
                    }
                }
            }
        }
    }
}
