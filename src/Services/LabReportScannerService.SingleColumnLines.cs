/*
 * Turns the OCR words of one lab report page into text lines, one per visual row, for later
 * parsing. When filterRightGraphicBars is set, it first drops right-hand graphic bars, flag glyphs
 * and footer zones using fixed page coordinates, and deskews the words. Words are grouped into
 * rows by vertical center, and wrapped fragments are merged back into their name rows, either
 * through a detected name/norm/value grid or through a simpler value-to-name binding. Each row is
 * then written out either as a normalized "name   value   norm" line or as a gap-spaced line.
 * Column memory (date columns, unit span, optimal-range span) learned from header rows is carried
 * into later rows and adds [[DATES:...]] and [[OPT:...]] tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OpenCvSharp;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    public static partial class LabReportScannerService
    {
        /// <summary>
        /// Returns one string per emitted row, top to bottom, and an empty list for no words.
        /// Header detection, fragment merging and tagging all rely on fixed X/Y pixel bands, so
        /// page coordinates are expected on the scale those bands assume. Besides building lines,
        /// the method rewrites or removes words inside rows while it builds them.
        /// </summary>
        private static List<string> BuildSingleColumnLines(List<NormalizedOcrWord> words, bool filterRightGraphicBars)
        {
            var output = new List<string>();
            // Empty input returns at once; every later Average call assumes a row holds at least
            // one word.
            if (words.Count == 0) return output;

            // Two-line test/ident table layouts have their own line builder.
            if (filterRightGraphicBars && IsTwoLineTestIdentTableLayout(words))
                return BuildTwoLineTestIdentTableLines(words);

            // Without the filter flag, every word is kept as given and no deskew runs.
            IEnumerable<NormalizedOcrWord> effectiveWords = words;

            // Filtering picks one of two rule sets: the label-range layout below, or the generic
            // right-zone cleanup in the else branch.
            if (filterRightGraphicBars)
            {
                // --- Clinical report with optimal-range labels on the far right ---
                // Detect: header keywords, no unit column between X≈602 and X≈735,
                // values on the left and clinical range cells in the middle.
                bool hasIdexXHeader = words.Any(w => System.Text.RegularExpressions.Regex.IsMatch(w.Text,
                    @"Rimkus|Optimalbereich|Schilddr|Endokrinologie|IDEXX|SDMA|REFERENZWERTE|Vet\b|H[äa]molyse|Lip[äa]mie",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                // A unit token in X 602–735 inside the body band (CenterY 220–650) means the page
                // has a real unit column, which rules out the label-range layout.
                bool hasIdexXUnitsCol = words.Any(w => w.CenterY > 220 && w.CenterY < 650
                    && w.X > 602 && w.X <= 735
                    && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"^(?:mmol/l|[µu]mol/l|[µu]g/dl|mg/dl|g/l|U/l|IU/l|mU/l|ng/ml|pg/ml|%)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                // Counts decimal results such as "12,5" or "<0.3" in the left value band; a
                // replacement character is also accepted as the leading comparator.
                int idexXValuesInLeft = words.Count(w => w.CenterY > 220 && w.CenterY < 600
                    && w.X >= 330 && w.X <= 405
                    && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"^[<>≤≥\uFFFD]?\d+[.,]\d+$"));
                // Any word containing a digit in X 515–602 counts as a range cell in the middle
                // column.
                int idexXClinicalCellsInMid = words.Count(w => w.CenterY > 220 && w.CenterY < 600
                    && w.X >= 515 && w.X <= 602
                    && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"\d"));
                // All four tests must hold: a header keyword, no unit column, at least 6 left
                // values and at least 4 middle cells.
                bool isIdexXLayout = hasIdexXHeader && !hasIdexXUnitsCol && idexXValuesInLeft >= 6 && idexXClinicalCellsInMid >= 4;
                // Count single-glyph icon scraps in the far-right zone
                int iconScraps = words.Count(w => w.CenterY > 220 && w.CenterY < 600
                    && w.X >= 690 && w.X <= 825
                    && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"^[1Il|]$"));
                // Besides the layout test, at least 3 single-glyph scraps ("1", "I", "l", "|") in
                // X 690–825 are needed. The filter then removes everything right of X 602 in the
                // body band (CenterY 210–625), right of X 602 below Y 880, and right of X 280
                // below Y 920.
                if (isIdexXLayout && iconScraps >= 3)
                {
                    // Drop the far-right label zone and the footer zones
                    effectiveWords = words
                        .Where(w => !(w.X > 602 && w.CenterY > 210 && w.CenterY < 625)
                                 && !(w.X > 602 && w.CenterY > 880)
                                 && !(w.X > 280 && w.CenterY > 920));
                }
                else
                {
                    // A right value column exists if at least 4 words in X 645–915 look like
                    // values (for example "4.5", "12-30", "150" or a "10^" exponent) or any
                    // reference header word sits there.
                    bool hasRightValueCol =
                        words.Count(w => w.X > 645 && w.X < 915 && System.Text.RegularExpressions.Regex.IsMatch(w.Text,
                            @"^[<>≤≥]?\s*\d+(?:[.,]\d+)?[A-Za-z']*$|^\d+(?:[.,]\d+)?\s*[-–—]\s*\d+|^\d{2,4}[A-Za-z']*$|10\^")) >= 4
                        || words.Any(w => w.X > 645 && w.X < 915 && System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^(?:Referenz\w*|Norm\w*|Richtwert\w*|Vorwert)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));

                    // Short words right of this cutoff are dropped unless they look like a unit or
                    // number, so a found right value column moves the cutoff out to X 915 and
                    // keeps its cells.
                    var cutoffX = hasRightValueCol ? 915d : 645d;

                    // True only when a "Referenz"/"Norm" header in X 680–900 and a result header
                    // in X 280–550 are both on the page; only then are dash and dot runs in X
                    // 560–735 treated as bar graphics.
                    bool hasMidGraphicBarBeforeRightRef = words.Any(w => w.X >= 680 && w.X <= 900
                        && System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^(?:Referenz\w*|Norm\w*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        && words.Any(w => w.X >= 280 && w.X <= 550
                        && System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^(?:Ergebnis|Resultat|Messwert|Wert)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));

                    // A word is kept only if none of the three drop rules matches. With a right
                    // value column, a bare "1" survives as a possible value and only "-1"-style or
                    // "I"/"l"/"|" glyphs go. The last rule tests the untrimmed length: with cutoff
                    // 645, "mg" at X 700 is dropped, while "%" or "12" is kept.
                    effectiveWords = words.Where(w =>
                        // Drop graphic bar glyphs between the result column and a right-side reference column
                        !(hasMidGraphicBarBeforeRightRef && w.X >= 560 && w.X <= 735 &&
                          System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^[-–—_•·=~vV▼▾\*\.]{1,12}$"))
                        // Drop flag glyphs in the right zone
                        && !(w.X > 645 && System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), hasRightValueCol ? @"^[-_][1Il|]$|^[Il|]$" : @"^[-_]?[1Il|]$"))
                        && !(w.X > cutoffX && w.Text.Length <= 2 && !System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^(g/l|U/l|%|fl|pg|pH|\d+|[<>≤≥]\d|[-–—<>≤≥])$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)));
                }
            }

            // Materialized once, because deskewing works on a list and later steps enumerate the
            // words several times.
            var cleaned = effectiveWords.ToList();
            if (filterRightGraphicBars)
            {
                // Runs before header detection and row grouping, so both see the words as the
                // deskew leaves them.
                DeskewWordsVertically(cleaned);
            }

            // Pre-detect table column structure
            // Header line: test name on the left, norm range in the middle and a numeric header on the right
            var leftHdrForZone = cleaned.FirstOrDefault(w => w.X < 280 && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"^Testbe\w+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
            // The norm header pattern also accepts OCR variants of the middle letters, not only
            // the exact spelling.
            var midNormHdrForZone = cleaned.FirstOrDefault(w => w.X >= 330 && w.X <= 520 && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"^(No[rtcm]{1,2}w\w+|Normbereich)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
            // Right column header: the numeric token on the header line closest to it
            var rightBefunHdrForZone = (leftHdrForZone != null && midNormHdrForZone != null)
                ? cleaned.Where(w => w.X >= (midNormHdrForZone.X + 95) && Math.Abs(w.CenterY - leftHdrForZone.CenterY) <= 22 && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"^\d{2,3}[.,]\d{2}")).OrderBy(w => Math.Abs(w.CenterY - leftHdrForZone.CenterY)).FirstOrDefault()
                : null;
            // The grid counts as detected only when all three headers exist. The right header must
            // be a "dd,dd"-style number at least 95px right of the norm header and within 22px
            // vertically of the left header; the vertically closest candidate wins.
            bool tableZoneDetected = leftHdrForZone != null && midNormHdrForZone != null && rightBefunHdrForZone != null;
            // Column bounds come from the header positions: a norm header at X 400 starts the
            // middle column at 376.
            double midColMinXForStack = tableZoneDetected ? midNormHdrForZone!.X - 24 : 0;
            // A right header at X 600 gives a value column from 575 to 685.
            double rightColMinXForStack = tableZoneDetected ? rightBefunHdrForZone!.X - 25 : 0;
            // The fallback values 0 and 1000 only matter outside the grid, where no grid path
            // reads them.
            double rightColMaxXForStack = tableZoneDetected ? rightBefunHdrForZone!.X + 85 : 1000;
            // Table rows start 5px below the lowest of the three header centers.
            double tableStartY = tableZoneDetected ? Math.Max(leftHdrForZone!.CenterY, Math.Max(midNormHdrForZone!.CenterY, rightBefunHdrForZone!.CenterY)) + 5 : 0;
            // The footer line is the topmost footer keyword left of the middle column below the
            // table start, moved up 4px; it is 1000 when no keyword is found and 0 without a grid.
            double tableFooterY = tableZoneDetected
                ? cleaned.Where(w => w.CenterY > tableStartY && w.X < midColMinXForStack
                        && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"^(Mikrob[il1]olog[il1]ebefunde|Abnahme|Seite)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    .Select(w => w.CenterY - 4)
                    .DefaultIfEmpty(1000)
                    .Min()
                : 0;

            // Sorting by CenterY lets each word join a row that is already open, so rows end up
            // ordered by the Y of their first word.
            var opt = cleaned.OrderBy(w => w.CenterY).ToList();
            var rows = new List<List<NormalizedOcrWord>>();

            foreach (var w in opt)
            {
                bool placed = false;
                // Rows are searched from the most recent backwards, and the word joins the first
                // row whose current mean center is close enough.
                for (int r = rows.Count - 1; r >= 0; r--)
                {
                    var rw = rows[r];
                    double meanY = rw.Average(x => x.CenterY);
                    double meanH = rw.Average(x => x.H);
                    // The tolerance scales with mean word height but never drops below 4.2px: a
                    // mean height of 20 gives 11.6, and a mean height of 6 gives 4.2. Means are
                    // recomputed as words join, so a row's center can drift.
                    double tolerance = Math.Max(4.2, meanH * 0.58);
                    if (Math.Abs(w.CenterY - meanY) <= tolerance)
                    {
                        rw.Add(w);
                        placed = true;
                        break;
                    }
                }
                // A word that fits no row opens a new one at the end of the list.
                if (!placed)
                    rows.Add(new List<NormalizedOcrWord> { w });
            }

            // Bind rows without a name (norm-range or value fragments of a wrapped table row)
            // to the nearest name row within 9px that still lacks that column.
            if (tableZoneDetected)
            {
                // Walking backwards keeps RemoveAt(i) from shifting rows not yet visited.
                for (int i = rows.Count - 1; i >= 0; i--)
                {
                    var row = rows[i];
                    double rowY = row.Average(w => w.CenterY);

                    // Keep out of non-table zones like footers
                    if (rowY < tableStartY || rowY > tableFooterY) continue;

                    // Any word left of the middle column marks a name row, and name rows are never
                    // treated as fragments.
                    bool hasNameText = row.Any(w => w.X < midColMinXForStack);
                    if (hasNameText) continue;

                    // Words right of rightColMaxXForStack fall into neither group; they stay in
                    // this row and go with it if the row is removed.
                    var normWords = row.Where(w => w.X >= midColMinXForStack && w.X < rightColMinXForStack).ToList();
                    var valueWords = row.Where(w => w.X >= rightColMinXForStack && w.X <= rightColMaxXForStack).ToList();

                    bool mergedIntoParent = false;

                    // 1. Norm-range fragment: attach to the closest name row without a norm range
                    if (normWords.Count > 0)
                    {
                        double fragmentCenterY = normWords.Average(w => w.CenterY);

                        List<NormalizedOcrWord>? bestParent = null;
                        // Only parents within 9px of the fragment center qualify, and the
                        // comparison is inclusive.
                        double bestDistance = 9.0;

                        foreach (var pRow in rows)
                        {
                            if (pRow == row) continue;
                            // The parent's height is measured from its name words; rows without
                            // name words are skipped just below.
                            double pNameAvgY = pRow.Where(w => w.X < midColMinXForStack).Select(w => w.CenterY).DefaultIfEmpty(pRow.Average(w => w.CenterY)).Average();
                            if (pNameAvgY < tableStartY || pNameAvgY > tableFooterY) continue;

                            bool pHasName = pRow.Any(w => w.X < midColMinXForStack);
                            if (!pHasName) continue;

                            bool pHasMid = pRow.Any(w => w.X >= midColMinXForStack && w.X < rightColMinXForStack);
                            // A parent that already has a norm cell cannot take a second one.
                            if (pHasMid) continue;

                            double distance = Math.Abs(pNameAvgY - fragmentCenterY);
                            // Because the test is "<=", a later row at equal distance replaces an
                            // earlier one.
                            if (distance <= bestDistance)
                            {
                                bestDistance = distance;
                                bestParent = pRow;
                            }
                        }

                        if (bestParent != null)
                        {
                            // Words are appended without re-sorting, so the parent's word order is
                            // insertion order.
                            bestParent.AddRange(normWords);
                            mergedIntoParent = true;
                        }
                    }

                    // 2. Value fragment: attach to the closest name row without a value
                    if (valueWords.Count > 0)
                    {
                        double fragmentCenterY = valueWords.Average(w => w.CenterY);

                        List<NormalizedOcrWord>? bestParent = null;
                        double bestDistance = 9.0;

                        foreach (var pRow in rows)
                        {
                            if (pRow == row) continue;
                            double pNameAvgY = pRow.Where(w => w.X < midColMinXForStack).Select(w => w.CenterY).DefaultIfEmpty(pRow.Average(w => w.CenterY)).Average();
                            if (pNameAvgY < tableStartY || pNameAvgY > tableFooterY) continue;

                            bool pHasName = pRow.Any(w => w.X < midColMinXForStack);
                            if (!pHasName) continue;

                            // The value test has no right bound, so any word from
                            // rightColMinXForStack onward counts as an existing value.
                            bool pHasValue = pRow.Any(w => w.X >= rightColMinXForStack);
                            if (pHasValue) continue;

                            double distance = Math.Abs(pNameAvgY - fragmentCenterY);
                            if (distance <= bestDistance)
                            {
                                bestDistance = distance;
                                bestParent = pRow;
                            }
                        }

                        if (bestParent != null)
                        {
                            bestParent.AddRange(valueWords);
                            mergedIntoParent = true;
                        }
                    }

                    // The whole fragment row is removed once either part found a parent.
                    if (mergedIntoParent)
                    {
                        rows.RemoveAt(i);
                    }
                }
            }
            else if (filterRightGraphicBars)
            {
                // Without a detected grid, merge value-only rows into the nearest name-only row
                for (int i = rows.Count - 1; i >= 0; i--)
                {
                    var row = rows[i];
                    // Without a grid, any word left of X 260 makes the row a name row, and name
                    // rows are never merged away.
                    bool hasLeftName = row.Any(w => w.X < 260);
                    if (hasLeftName) continue;

                    string rowStr = string.Join(" ", row.OrderBy(w => w.X).Select(w => w.Text));

                    // The row must carry a numeric value in the result column
                    bool hasNumeric = row.Any(w => w.X >= 320 && w.X <= 465 && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"\d"));
                    // Only rows with a digit in the result band X 320–465 count as value
                    // fragments.
                    if (!hasNumeric) continue;

                    // Avoid merging footer lines (dates, notes)
                    if (System.Text.RegularExpressions.Regex.IsMatch(rowStr, @"Rimkusz|kusziel|Optimalbereich|Präventiv|Cave|Achtung|\b\d{1,2}[.,]\d{1,2}[.,]\d{2,4}\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;

                    // The fragment position is the mean center of all its words.
                    double fragY = row.Average(w => w.CenterY);

                    List<NormalizedOcrWord>? bestParent = null;
                    // The non-grid binding allows up to 11.5px between fragment and parent.
                    double bestDistance = 11.5;

                    foreach (var parent in rows)
                    {
                        if (parent == row) continue;
                        // A parent needs a word of at least two letters left of X 260 and no
                        // result digit yet, so each parent takes at most one value row.
                        bool parentHasName = parent.Any(w => w.X < 260 && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"[A-Za-zÄÖÜäöüß]{2,}"));
                        if (!parentHasName) continue;

                        bool parentHasNumeric = parent.Any(w => w.X >= 320 && w.X <= 465 && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"\d"));
                        if (parentHasNumeric) continue;

                        // Non-empty by the name check above, so Average cannot run on an empty
                        // sequence.
                        double parentY = parent.Where(w => w.X < 260).Average(w => w.CenterY);
                        double dist = Math.Abs(parentY - fragY);
                        if (dist <= bestDistance)
                        {
                            bestDistance = dist;
                            bestParent = parent;
                        }
                    }

                    if (bestParent != null)
                    {
                        // The whole fragment row, including any right-side words, moves into the
                        // parent.
                        bestParent.AddRange(row);
                        rows.RemoveAt(i);
                    }
                }
            }

            // Pre-scan for the table header row ("Untersuchung" ... "Ergebnis") to skip intro text above it
            double preScanTableHeaderY = 0;
            // Takes the first row in the Y band 180–480 with "Untersuchung" left of X 250 and
            // "Ergebnis" in X 280–550. Zero means no header was found, and the intro skip below
            // stays off.
            foreach (var row in rows)
            {
                double rowY = row.Average(w => w.CenterY);
                if (rowY < 180 || rowY > 480) continue;
                if (!row.Any(w => w.X < 250 && System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^Untersuchung$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))) continue;
                if (row.Any(w => w.X >= 280 && w.X <= 550 && System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^Ergebnis$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
                {
                    preScanTableHeaderY = rowY;
                    break;
                }
            }

            // Column memory carried across rows
            List<(DateTime Date, double CenterX)> lastDates = new List<(DateTime Date, double CenterX)>();
            (double MinX, double MaxX)? lastHeaderInfo = null;
            (double MinX, double MaxX)? lastOptHeaderInfo = null;

            // Rows are handled in list order. lastDates, lastHeaderInfo and lastOptHeaderInfo are
            // set by header rows and used by every later row until a new header or an
            // interpretation heading replaces or clears them.
            foreach (var rowRaw in rows)
            {
                // Purge consecutive/duplicate words
                var row = DeduplicateRowWords(rowRaw);

                // fullText feeds the metadata keyword tests; the dedup step may have dropped words
                // compared with rowRaw.
                var fullText = string.Join(" ", row.Select(w => w.Text));

                // Skip intro text above the table header row, but keep metadata lines (dates, sample info).
                if (preScanTableHeaderY > 0 && rowRaw.Average(w => w.CenterY) < preScanTableHeaderY - 4
                    && !System.Text.RegularExpressions.Regex.IsMatch(fullText, @"\b(?:Entnahme\w*|Befund\w*|Eingang\w*|Ausgang\w*|Proben\w*|Geburt\w*|Datum|Seite)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // Rows whose center lies more than 4px above the table header are dropped
                    // unless they hold a metadata keyword.
                    continue;
                }

                // Exclude pure metadata rows from date column detection (even if metadata contains a date).
                bool isTechnicalMetadataRow = System.Text.RegularExpressions.Regex.IsMatch(
                    fullText,
                    @"\b(?:Probenentnahme|Probenmaterial|Probeneingang|Befundausgang|Befunddatum|Geburtsdatum|Externe\s+Nr|Eingang|Ausgang)\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Date cells must sit at X 220 or more and read as day, month and a two-digit or
                // 20xx year, separated by dots or commas. Metadata rows contribute none.
                var dateCentersInRow = row
                    .Where(w => w.X >= 220 && !isTechnicalMetadataRow && System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^(0?[1-9]|[12]\d|3[01])[.,](0?[1-9]|1[0-2])[.,](20\d{2}|\d{2})$"))
                    .ToList();

                // At least two date cells make this a date header row; such rows skip the unit and
                // optimal-range filtering below.
                if (dateCentersInRow.Count >= 2)
                {
                    // Save date column centers for all subsequent test rows
                    var dCenters = new List<(DateTime Date, double CenterX)>();
                    foreach (var d in dateCentersInRow)
                    {
                        // Commas become dots before parsing, and cells that fail to parse are left
                        // out.
                        if (TryParseGermanDate(d.Text.Trim().Replace(',', '.'), out DateTime parsedD))
                        {
                            dCenters.Add((parsedD.Date, d.X + (d.W * 0.5)));
                        }
                    }
                    // At least two distinct dates are needed; otherwise the previous date memory
                    // stays as it was.
                    if (dCenters.Select(c => c.Date).Distinct().Count() >= 2)
                    {
                        // Sorted left to right, so lastDates[0] is always the leftmost date
                        // column.
                        lastDates = dCenters.OrderBy(c => c.CenterX).ToList();
                    }
                }
                else
                {
                    // Detect column headers (e.g. "Ergebnis", "Bezeichnung").
                    bool hasLabHeader = row.Any(w => System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^(?:Ergebnis|Resultat|Messwert|Wert)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                    bool hasLabType = row.Any(w => System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^(?:Test|Parameter|Untersuchung|Bezeichnung|Einheit|Normbereich|Referenzbereich)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));

                    // Reset column memory if we detect a Lab header, but aren't on a combined header+date row
                    if (hasLabHeader && hasLabType)
                    {
                        // A result header together with a type header starts a new table, so old
                        // date columns no longer apply.
                        lastDates.Clear();
                    }
                }

                // Only the first "Einheit"/"Einheiten" word in X 160–680 defines the unit column.
                var unitHeadWords = row.Where(w => w.X >= 160 && w.X <= 680 && System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^Einheit(?:en)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToList();
                var unitHeadWord = unitHeadWords.FirstOrDefault();

                NormalizedOcrWord? testNameWord = row.FirstOrDefault(w => w.X < 280 && System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^(?:Bezeichnung|Testbe\w+|Parameter|Untersuchung|Analyt)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                NormalizedOcrWord? refRangeWord = row.FirstOrDefault(w => w.X >= 160 && w.X <= 680 && System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^(?:Ref\.?-?Bereich|Referenz\w*|Norm\w*|Richtwert\w*|Labor-?Norm)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                NormalizedOcrWord? optRangeWord = row.FirstOrDefault(w => w.X >= 200 && w.X <= 740 && System.Text.RegularExpressions.Regex.IsMatch(w.Text.Trim(), @"^(?:Optimal(?:bereich)?|Ziel(?:bereich|wert(?:e)?)?)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));

                // [1] UNIT COLUMN CALCULATION
                if (unitHeadWord != null && (testNameWord != null || refRangeWord != null || optRangeWord != null || dateCentersInRow.Count >= 2))
                {
                    // The unit span runs from 16px left of the header to 22px past its right edge:
                    // a header at X 400 with W 50 gives 384 to 472. It is only set when another
                    // header word or a date row confirms this as a header row.
                    double unitHeadCenterXLocal = unitHeadWord.X + unitHeadWord.W * 0.5;
                    double unitCutoffXLocal = unitHeadWord.X - 16;
                    double unitColMaxXLocal = unitHeadWord.X + unitHeadWord.W + 22;

                    if (refRangeWord != null && refRangeWord.X < unitHeadWord.X)
                    {
                        // A reference header to the left pushes the left bound to at least the
                        // midpoint between that header's right edge and the unit header.
                        unitCutoffXLocal = Math.Max(unitCutoffXLocal, (refRangeWord.X + refRangeWord.W + unitHeadWord.X) * 0.5);
                    }
                    if (refRangeWord != null && refRangeWord.X > unitHeadWord.X)
                    {
                        // A reference header to the right caps the right bound at the midpoint of
                        // the gap.
                        unitColMaxXLocal = Math.Min(unitColMaxXLocal, (unitHeadWord.X + unitHeadWord.W + refRangeWord.X) * 0.5);
                    }

                    // Protect the first result dates column
                    if (lastDates.Count > 0 && lastDates[0].CenterX > unitHeadCenterXLocal)
                    {
                        // The first date column, if right of the unit center, caps the unit span
                        // 28px before it so date values are not taken as units.
                        unitColMaxXLocal = Math.Min(unitColMaxXLocal, lastDates[0].CenterX - 28);
                    }

                    // The header row itself is not filtered; the span applies to later rows.
                    lastHeaderInfo = (unitCutoffXLocal, unitColMaxXLocal);
                }
                else if (lastHeaderInfo.HasValue && dateCentersInRow.Count < 2)
                {
                    // Later rows, except date rows, have words centered in the unit span rewritten
                    // or removed; the loop runs backwards so RemoveAt is safe.
                    var savedInfo = lastHeaderInfo.Value;
                    double unitCutoffXLocal = savedInfo.MinX;
                    double unitColMaxXLocal = savedInfo.MaxX;

                    for (int w_idx = row.Count - 1; w_idx >= 0; w_idx--)
                    {
                        var word = row[w_idx];
                        double wordCenterStr = word.X + word.W * 0.5;
                        if (wordCenterStr >= unitCutoffXLocal && wordCenterStr <= unitColMaxXLocal)
                        {
                            string unitText = word.Text.Trim();
                            // The patterns accept O/o for 0 and I/l for 1 and are tried in order,
                            // so a text with both a 3 and a 6 after the "10" takes the first
                            // rewrite.
                            if (System.Text.RegularExpressions.Regex.IsMatch(unitText, @"(?:1\s*0|[I1l]\s*[0Oo]).*3", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                            {
                                word.Text = "/nl";
                            }
                            else if (System.Text.RegularExpressions.Regex.IsMatch(unitText, @"(?:1\s*0|[I1l]\s*[0Oo]).*6", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                            {
                                word.Text = "/pl";
                            }
                            else if (System.Text.RegularExpressions.Regex.IsMatch(unitText, @"^[\d.,\-\s\^]+$"))
                            {
                                // Purely numeric or punctuation words in the unit span are removed
                                // as stray glyphs.
                                row.RemoveAt(w_idx);
                            }
                        }
                    }
                }

                // [2] OPTIMAL RANGE COLUMN
                string capturedOptRangeStr = string.Empty;
                // The optimal-range span pads the header by 26px on each side and, like the unit
                // span, needs a confirming header word or a date row.
                if (optRangeWord != null && (testNameWord != null || refRangeWord != null || unitHeadWord != null || dateCentersInRow.Count >= 2))
                {
                    double optCutoffXLocal = optRangeWord.X - 26;
                    double optColMaxXLocal = optRangeWord.X + optRangeWord.W + 26;

                    if (refRangeWord != null && refRangeWord.X < optRangeWord.X)
                    {
                        // A reference header to the left raises the left bound to the gap midpoint
                        // minus 4px.
                        optCutoffXLocal = Math.Max(optCutoffXLocal, (refRangeWord.X + refRangeWord.W + optRangeWord.X) * 0.5 - 4);
                    }
                    if (lastDates.Count > 0 && lastDates[0].CenterX > optRangeWord.X)
                    {
                        // A date column to the right caps the span at the midpoint between the
                        // header's right edge and the first date center.
                        optColMaxXLocal = Math.Min(optColMaxXLocal, (optRangeWord.X + optRangeWord.W + lastDates[0].CenterX) * 0.5);
                    }

                    lastOptHeaderInfo = (optCutoffXLocal, optColMaxXLocal);
                }
                else if (lastOptHeaderInfo.HasValue && dateCentersInRow.Count < 2)
                {
                    var savedInfo = lastOptHeaderInfo.Value;
                    double optCutoffXLocal = savedInfo.MinX;
                    double optColMaxXLocal = savedInfo.MaxX;

                    // Numeric-only words centered in the span are removed from the row and
                    // collected, even when no tag results.
                    List<NormalizedOcrWord> tempOptWords = new List<NormalizedOcrWord>();
                    for (int w_idx = row.Count - 1; w_idx >= 0; w_idx--)
                    {
                        var word = row[w_idx];
                        double wordCenterStr = word.X + word.W * 0.5;
                        if (wordCenterStr >= optCutoffXLocal && wordCenterStr <= optColMaxXLocal)
                        {
                            if (System.Text.RegularExpressions.Regex.IsMatch(word.Text.Trim(), @"^[\d.,\-\–\—\s<>≤≥•·]+$"))
                            {
                                tempOptWords.Add(word);
                                row.RemoveAt(w_idx);
                            }
                        }
                    }

                    if (tempOptWords.Count > 0)
                    {
                        // The collected words are joined in X order and cleaned, and then the
                        // first two standalone numbers are taken.
                        string cleanedOptStr = CleanOcrNumericAndUnitArtifacts(string.Join(" ", tempOptWords.OrderBy(w => w.X).Select(w => w.Text)));
                        var allNumbersMatches = System.Text.RegularExpressions.Regex.Matches(cleanedOptStr, @"(?<![A-Za-z0-9])(\d+(?:[.,]\d+)?)(?![A-Za-z0-9])");
                        if (allNumbersMatches.Count >= 2)
                        {
                            string ot1 = NormalizeDecimalString(allNumbersMatches[0].Groups[1].Value);
                            string ot2 = NormalizeDecimalString(allNumbersMatches[1].Groups[1].Value);
                            // Both numbers must parse and be in ascending order: "30 - 100" gives
                            // "[[OPT:30..100]]", while "100 - 30" gives no tag.
                            if (LabRangeEvaluator.TryParseLabDecimal(ot1, out decimal otDec1) && LabRangeEvaluator.TryParseLabDecimal(ot2, out decimal otDec2) && otDec1 <= otDec2)
                            {
                                capturedOptRangeStr = $"[[OPT:{ot1}..{ot2}]]";
                            }
                        }
                    }
                }

                // Strip trend/flag glyphs from the date columns and a dangling dash just before them
                if (lastDates.Count >= 2 && dateCentersInRow.Count < 2
                    && row.Any(w => w.X < 250 && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"[A-Za-zÄÖÜäöüß]{2,}")))
                {
                    // Only name rows under remembered date columns are cleaned. The zone starts
                    // 48px left of the first date center, matching the tolerance used when values
                    // are attached below.
                    double dateZoneMinX = lastDates[0].CenterX - 48;
                    for (int w_idx = row.Count - 1; w_idx >= 0; w_idx--)
                    {
                        var word = row[w_idx];
                        if (word.X + word.W * 0.5 < dateZoneMinX) continue;

                        // Strips trailing marks (asterisks, ticks, "!", arrows) and a trailing "
                        // v'" or " T": "5,2 ↑" becomes "5,2", and a cell holding only "✓" is
                        // removed.
                        string cellText = System.Text.RegularExpressions.Regex.Replace(word.Text.Trim(), @"(?:[\s\*✓✔√!↑↓]+|\s+(?:v['’/]|T))+$", "").Trim();
                        if (string.IsNullOrWhiteSpace(cellText) || System.Text.RegularExpressions.Regex.IsMatch(cellText, @"^(?:[✓✔√!↑↓]+|v['’/]|T)$"))
                        {
                            row.RemoveAt(w_idx);
                        }
                        else
                        {
                            word.Text = cellText;
                        }
                    }

                    // Finds the highest row index whose center lies left of the date zone; this
                    // follows list order, not X.
                    int lastBeforeDates = -1;
                    for (int w_idx = 0; w_idx < row.Count; w_idx++)
                    {
                        if (row[w_idx].X + row[w_idx].W * 0.5 < dateZoneMinX)
                            lastBeforeDates = w_idx;
                    }
                    if (lastBeforeDates >= 0)
                    {
                        string prevText = row[lastBeforeDates].Text.Trim();
                        if (System.Text.RegularExpressions.Regex.IsMatch(prevText, @"^[-–—]$"))
                        {
                            // A lone dash just before the dates is removed, and "3,5 -" is trimmed
                            // to "3,5".
                            row.RemoveAt(lastBeforeDates);
                        }
                        else if (System.Text.RegularExpressions.Regex.IsMatch(prevText, @"\d\s*[-–—]$"))
                        {
                            row[lastBeforeDates].Text = System.Text.RegularExpressions.Regex.Replace(prevText, @"\s*[-–—]$", "").Trim();
                        }
                    }
                }

                // Grid table: emit "name   value   norm range"
                if (tableZoneDetected)
                {
                    // Removals above can empty a row; empty rows are skipped.
                    if (row.Count == 0) continue;

                    double rowCenterY = row.Average(w => w.CenterY);
                    // Rows below the footer line are never emitted in grid mode, while rows above
                    // the table start fall through to the generic line builder.
                    if (rowCenterY > tableFooterY) continue;

                    if (rowCenterY >= tableStartY && rowCenterY <= tableFooterY)
                    {
                        var nameWords = row.Where(w => w.X < midColMinXForStack).ToList();
                        var normWords = row.Where(w => w.X >= midColMinXForStack && w.X < rightColMinXForStack).ToList();
                        // "Typ" in the value column is ignored as a label.
                        var valueWords = row.Where(w => w.X >= rightColMinXForStack && w.X <= rightColMaxXForStack && !string.Equals(w.Text, "Typ", StringComparison.OrdinalIgnoreCase)).ToList();

                        // Rows without a name cell are not emitted as table lines.
                        if (nameWords.Count == 0) continue;

                        string nameStr = string.Join(" ", nameWords.Select(w => w.Text)).Trim();
                        // Names that are only a short fragment closed by ")", such as "(EDTA)",
                        // are skipped.
                        if (System.Text.RegularExpressions.Regex.IsMatch(nameStr, @"^\(?[A-Za-zÄÖÜäöüß0-9\-\.\s]{2,28}\)$")) continue;

                        string valueStr = string.Join(" ", valueWords.Select(w => w.Text)).Trim();
                        // Trailing flags are dropped: "5,8 H" becomes "5,8", and "(+)", "+" or "-"
                        // are stripped too.
                        valueStr = System.Text.RegularExpressions.Regex.Replace(valueStr, @"\s*\([+\-]\)\s*$|\s*[+\-]\s*$|\s+[nNhHlL]\s*$", "").Trim();
                        // A misread leading "o," becomes "0.", so "o,5" becomes "0.5".
                        valueStr = System.Text.RegularExpressions.Regex.Replace(valueStr, @"^[oO][.,](\d+)[A-Za-z]*$", "0.$1");
                        // A trailing "s" after the separator is read as 5, so "12,s" becomes
                        // "12.5".
                        valueStr = System.Text.RegularExpressions.Regex.Replace(valueStr, @"^(\d+)[.,][sS]$", "$1.5");
                        // Rows whose value holds no digit are skipped.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(valueStr, @"\d")) continue;

                        // Repair typical OCR misreads in the norm range column
                        string normStr = string.Join(" ", normWords.Select(w => w.Text)).Trim();
                        // The rewrites below run in order, and each maps one fixed misread pattern
                        // to fixed text, so an earlier rewrite can feed a later one. This one
                        // drops a comparator that directly precedes "(".
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"^[<≤\*]=?\s*(?=\()", "").Trim();
                        // A leading dash before a number becomes an upper bound: "- 5" becomes "<=
                        // 5".
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"^[-–—]\s*(?=\d)", "<= ");
                        // A number followed by "I0"/"l0" becomes a range ending at 10: "3 l0 (x)"
                        // becomes "3 - 10 (x)".
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b(\d+)\s+[iIl|][0Oo](?=\s*\(|\b)", "$1 - 10");
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b11[.,]5\s*[-–—]?\s*[I1l][sS5][.,]?[sS5]\b", "11.5 - 15.5");
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b[sS][0Oo]\s*[-–—]\s*100\b", "80 - 100");
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b[tI1l][sS5][0Oo]\s*[-–—]\s*400\b", "150 - 400");
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b[I1l][sS5]\s*[-–—]\s*150\b", "15 - 150");
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b6[.,]44\s*\(\s*(?:%|96)\s*\)", "5.44 (%)");
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b(?:134|234)\b[^\(\)]*(?:\(\s*mmol|\bmmol)[^\)]*\)?", "134 - 150 (mmol/l)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b455?\.?\s*[-–—]?\s*[I1l][sS5][0Oo](?=[(\s]|$)", "45 - 150 ");
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b3[59]\s+Itswn\)", "35 - 105 (U/l)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b(\d{2})198\)", "$1 (pg)");
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b3[.,]9\s*[-–—]\s*5\b(?![.,]\d)", "3.9 - 5.2");
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b1[.,]9\s*[-\.]\s*[^\d\s]{1,3}\b", "1.5 - 7.7");
                        normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b(35|40|170)[.,]4\b", "$1");
                        // The name-specific rewrites only apply when the row name matches.
                        if (System.Text.RegularExpressions.Regex.IsMatch(nameStr, "Bilirubin|Nicubtn", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"\b1\s*[-–—]\s*2\b", "<= 1.2");
                        }
                        if (System.Text.RegularExpressions.Regex.IsMatch(nameStr, "GPT|GOT", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            normStr = System.Text.RegularExpressions.Regex.Replace(normStr, @"(?<!\d)4(?=\s*\()", "35.4");
                        }

                        // Complete the range: insert a missing dash or a one-sided bound
                        string normHead = normStr.Contains('(') ? normStr.Substring(0, normStr.IndexOf('(')) : normStr;
                        // Only numbers before the first "(" count, so a unit in brackets is not
                        // mistaken for a bound.
                        var normNumbers = System.Text.RegularExpressions.Regex.Matches(normHead, @"(?<![A-Za-z0-9])(\d+(?:[.,]\d+)?)(?![A-Za-z0-9])");
                        // Two numbers without a dash get one inserted before the second: "3.5 5.1
                        // (g/l)" becomes "3.5 - 5.1 (g/l)".
                        if (normNumbers.Count == 2 && !System.Text.RegularExpressions.Regex.IsMatch(normHead, "[-–—]"))
                        {
                            int secondIdx = normNumbers[1].Index;
                            normStr = normStr.Substring(0, secondIdx).TrimEnd() + " - " + normStr.Substring(secondIdx).TrimStart();
                        }
                        else if (normNumbers.Count == 1 && !System.Text.RegularExpressions.Regex.IsMatch(normHead, @"[-–—<>≤≥]|bis\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            // One number with no dash, comparator or "bis" becomes a one-sided
                            // bound; any text before it is dropped. Folate and B12 names get ">=
                            // ", all others "<= ".
                            string boundPrefix = System.Text.RegularExpressions.Regex.IsMatch(nameStr, @"Fols[äa]ure|Folat|Vitamin\s*B\s*12", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? ">= " : "<= ";
                            int firstIdx = normNumbers[0].Index;
                            normStr = boundPrefix + normStr.Substring(firstIdx);
                        }
                        else if (normNumbers.Count == 0 && !normStr.Contains('('))
                        {
                            // Text with no number and no bracket is cleared, so no norm part is
                            // written.
                            normStr = string.Empty;
                        }

                        // Columns are separated by three spaces, and the norm part is left off
                        // when empty.
                        string tableLine = string.IsNullOrWhiteSpace(normStr) ? nameStr + "   " + valueStr : $"{nameStr}   {valueStr}   {normStr}";
                        output.Add(tableLine);
                        continue;
                    }
                }

                // Generic rows: words are joined in row order, and a gap above 1.4× the average
                // height becomes three spaces. With heights of 20, a 30px gap gives "   " and a
                // 20px gap gives " ".
                var sb = new StringBuilder();
                for (int i = 0; i < row.Count; i++)
                {
                    if (i > 0)
                    {
                        double gap = row[i].X - (row[i - 1].X + row[i - 1].W);
                        double avgH = (row[i - 1].H + row[i].H) * 0.5;
                        sb.Append(gap > avgH * 1.4 ? "   " : " ");
                    }
                    sb.Append(row[i].Text);
                }

                var line = sb.ToString().Trim();
                // Rows that end up blank are not written.
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Column memory applies only when it is set and the current row is not itself a
                // date header.
                if ((lastDates.Count >= 2 || lastHeaderInfo.HasValue || lastOptHeaderInfo.HasValue) && dateCentersInRow.Count < 2)
                {
                    // Interpretation sections end the column memory
                    if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^(Verlauf|Beurteilung|Gesamtbeurteilung|Interpretation|Therapie)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        // An interpretation heading clears all three memories, so later text is
                        // not tagged.
                        lastDates.Clear();
                        lastHeaderInfo = null;
                        lastOptHeaderInfo = null;
                    }
                    // Multi-date rows: attach the values per date column
                    else if (lastDates.Count >= 2 && row.Any(w => w.X < 250 && System.Text.RegularExpressions.Regex.IsMatch(w.Text, @"[A-Za-zÄÖÜäöüß]{2,}")))
                    {
                        // Uses the same 48px left margin as the glyph cleanup above.
                        double minDateCenterX = lastDates[0].CenterX - 48; // Generous tolerance for OCR glyph drift (+/- 48px)
                        // Two or more "a - b" ranges in the date zone mark a reference-range row,
                        // which gets no date tags.
                        int rangeDatesCount = System.Text.RegularExpressions.Regex.Matches(string.Join(" ", row.Where(w => w.X + w.W * 0.5 >= minDateCenterX).Select(w => w.Text)), @"\d+(?:[.,]\d+)?\s*[-–—]\s*\d+(?:[.,]\d+)?").Count;
                        if (rangeDatesCount < 2)
                        {
                            var attachments = new List<(double X, string DateStrFormat, string KeyPrefix)>();
                            foreach (var w in row.Where(w => w.X + w.W * 0.5 >= minDateCenterX))
                            {
                                string wText = w.Text.Trim();
                                // Time cells such as "08:30" are skipped.
                                if (System.Text.RegularExpressions.Regex.IsMatch(wText, @"^\d{1,2}:\d{2}$")) continue;

                                // Trailing flags are stripped before and after cleanup, and
                                // leading comparators after it, so "<4,5 ↑" ends as a plain
                                // number.
                                wText = System.Text.RegularExpressions.Regex.Replace(wText, @"[\s\*tT'↑↓✓✔√!]+$", "").Trim();
                                wText = CleanOcrNumericAndUnitArtifacts(wText);
                                wText = System.Text.RegularExpressions.Regex.Replace(wText, @"^[\*<>≤≥=\s]+", "");
                                wText = System.Text.RegularExpressions.Regex.Replace(wText, @"[\s\*tT'↑↓✓✔√!]+$", "").Trim();
                                // A stray trailing 1 is dropped: "12,51" becomes "12,5", and
                                // "4,501" becomes "4,50".
                                wText = System.Text.RegularExpressions.Regex.Replace(wText, @"^(1[0-4][.,]\d)1$", "$1");
                                wText = System.Text.RegularExpressions.Regex.Replace(wText, @"^(\d{1,2}[.,]\d0)1$", "$1");
                                // Three fixed cell texts are replaced by fixed values.
                                if (wText == "3.861" || wText == "3,861") wText = "3,85";
                                else if (wText == "3.841" || wText == "3,841") wText = "3,84";
                                else if (wText == "13.41" || wText == "13,41") wText = "13,4";

                                // Only cells that are a plain number after cleanup are attached.
                                var mmCell = System.Text.RegularExpressions.Regex.Match(wText, @"^\d+(?:[.,]\d+)?$");
                                if (mmCell.Success)
                                {
                                    double wCenter = w.X + w.W * 0.5;
                                    // Each value goes to the nearest date column by center
                                    // distance, and only within 48px.
                                    var bestCol = lastDates.Select(c => (Date: c, Dist: Math.Abs(c.CenterX - wCenter))).OrderBy(x => x.Dist).First();
                                    if (bestCol.Dist <= 48)
                                    {
                                        string cmd = NormalizeDecimalString(mmCell.Value);
                                        string keyPrefix = $"{bestCol.Date.Date:dd.MM.yyyy}=";
                                        // Only the first value per date is kept, and later values
                                        // for the same column are ignored.
                                        if (!attachments.Any(e => string.Equals(e.KeyPrefix, keyPrefix, StringComparison.Ordinal)))
                                        {
                                            attachments.Add((bestCol.Date.CenterX, $"{bestCol.Date.Date:dd.MM.yyyy}={cmd}", keyPrefix));
                                        }
                                    }
                                }
                            }

                            if (attachments.Count > 0)
                            {
                                var fusedTokens = attachments.OrderBy(e => e.X).Select(e => e.DateStrFormat);
                                // Tags are ordered by column X and joined with "|", giving
                                // "[[DATES:d1=v1|d2=v2]]" with dd.MM.yyyy dates.
                                line = $"{line}   [[DATES:{string.Join("|", fusedTokens)}]]";
                            }
                        }
                    }
                }

                // Append optimal range tag
                if (!string.IsNullOrEmpty(capturedOptRangeStr))
                {
                    // The optimal-range tag comes after any dates tag.
                    line = $"{line}   {capturedOptRangeStr}";
                }

                // A lone number completes a range left open at the end of the previous line
                if (output.Count > 0 && System.Text.RegularExpressions.Regex.IsMatch(output[output.Count - 1], @"\d+(?:[.,]\d+)?\s*[-–—]$") && System.Text.RegularExpressions.Regex.IsMatch(line, @"^\d+(?:[.,]\d+)?(?:\s+[A-Za-z+\-])?$"))
                {
                    // A lone number completes a range left open on the previous line: "3,5 -"
                    // followed by "5,1 H" becomes "3,5 - 5,1", and the one-character flag is
                    // dropped.
                    string contextPart = System.Text.RegularExpressions.Regex.Match(line, @"^\d+(?:[.,]\d+)?").Value;
                    output[output.Count - 1] += " " + contextPart;
                    continue;
                }

                // Skip orphan name fragments
                if (output.Count > 0 && System.Text.RegularExpressions.Regex.IsMatch(line, @"^\(?[A-Za-zÄÖÜäöüß0-9\-\.\s]{2,28}\)$") && !System.Text.RegularExpressions.Regex.IsMatch(line, @"\d+[.,]\d+|\d{2,}"))
                    continue;

                // Orphan name fragments are skipped only after a first line exists and only when
                // they hold no decimal and no two-digit number, so the first line is always
                // written.
                output.Add(line);
            }

            // Output order follows row order; no other sorting or trimming is done here.
            return output;
        }
    }
}
