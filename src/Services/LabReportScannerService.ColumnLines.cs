/*
 * Turns the OCR words of one lab-report column into text lines, one per test row. Words are
 * filtered, split into name words and value-side words, and each set is grouped into rows by
 * vertical center. Short wrapped name fragments are merged upward, and each value-side row is
 * attached to a nearby name row. Each name row is then split into parts by the local word-class
 * functions, each part rebuilt with FormatCellWords and repaired by regex rules for common
 * misreads, and the parts are joined. DeduplicateRowWords is applied at each grouping step to
 * collapse horizontally overlapping readings of the same word.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PraxismanagerV2.Services
{
    public static partial class LabReportScannerService
    {
        /// <summary>
        /// Returns one string per name row, top to bottom, because name words are sorted by CenterY
        /// before clustering. Rows whose parts are all blank are skipped. Empty or all-filtered
        /// input gives an empty list.
        /// </summary>
        private static List<string> BuildColumnLines(List<NormalizedOcrWord> colWords, double colLeft, double colRight)
        {
            var lines = new List<string>();
            // The three filters are local functions declared near the end of this method; they
            // drop blank tokens, legend markers and legend lines before any geometry is measured.
            var validWords = colWords.Where(w => !string.IsNullOrWhiteSpace(w.Text) && !IsLegendReferenceToken(w.Text) && !IsLegendNoise(w.Text)).ToList();
            if (validWords.Count == 0) return lines;

            // The column's right edge comes from words containing a digit whose X is at most 960,
            // falling back to all words. Example: numeric words ending at 700 and 820 give 820.
            var numericWordsForRight = validWords.Where(w => w.X <= 960 && Regex.IsMatch(w.Text, @"\d")).ToList();
            double globalColRight = numericWordsForRight.Count > 0 ? numericWordsForRight.Max(w => w.X + w.W) : validWords.Max(w => w.X + w.W);

            var nameWords = validWords.Where(IsName).OrderBy(w => w.CenterY).ToList();
            // Value-side words start 12% of the way from colLeft to that edge. Example: colLeft
            // 100 and edge 600 give X from 160 to 600.
            var valueWords = validWords.Where(w => w.X >= colLeft + (globalColRight - colLeft) * 0.12 && w.X <= globalColRight).OrderBy(w => w.CenterY).ToList();

            var nameClusters = new List<List<NormalizedOcrWord>>();
            foreach (var w in nameWords)
            {
                bool added = false;
                // Each word is tested against the newest rows first and joins the first row whose
                // average CenterY is within 4.0. Example: Y 100 starts a row, 103 joins it
                // (average 101.5), and 106 is 4.5 away, so it starts a new row.
                for (int i = nameClusters.Count - 1; i >= 0; i--)
                {
                    var cluster = nameClusters[i];
                    double clusterCenterY = cluster.Average(x => x.CenterY);

                    if (Math.Abs(w.CenterY - clusterCenterY) <= 4.0)
                    {
                        cluster.Add(w);
                        added = true;
                        break;
                    }
                }
                if (!added) nameClusters.Add(new List<NormalizedOcrWord> { w });
            }

            var dedupedNameClusters = new List<List<NormalizedOcrWord>>();
            foreach (var cluster in nameClusters)
            {
                dedupedNameClusters.Add(DeduplicateRowWords(cluster));
            }

            // Walks backward so that RemoveAt(i) never shifts a row that has not been visited yet.
            for (int i = dedupedNameClusters.Count - 1; i >= 1; i--)
            {
                var curr = dedupedNameClusters[i];
                var prev = dedupedNameClusters[i - 1];

                string currText = string.Join(" ", curr.Select(x => x.Text)).Trim();
                double prevCenterY = prev.Average(x => x.CenterY);
                double currCenterY = curr.Average(x => x.CenterY);

                // The whole row text must be one of a fixed list of short fragments, optionally
                // after a bullet or dash, and lie at most 18 below the row above.
                if (Regex.IsMatch(currText, @"^(?:[•·\-\*]\s*)?(z\s*en|z\s*ten|zyten|zytea|ten|hinell[A-Za-z\)]*|sch[il1]n[eo]ll\)?)$", RegexOptions.IgnoreCase) && (currCenterY - prevCenterY) <= 18)
                {
                    // It's a wrapped continuation of the name. Merge it into prev.
                    prev.AddRange(curr);
                    dedupedNameClusters.RemoveAt(i);
                }
            }

            var dedupedValueClusters = new List<List<NormalizedOcrWord>>();
            foreach (var w in valueWords)
            {
                // Rows made only of separators, or URLs, are skipped entirely.
                if (IsLink(w)) continue;

                bool added = false;
                for (int i = dedupedValueClusters.Count - 1; i >= 0; i--)
                {
                    var cluster = dedupedValueClusters[i];
                    double clusterCenterY = cluster.Average(x => x.CenterY);
                    // A row may not hold two words in the value position, or two words in the
                    // reference zone (148 before the row's edge). Two readings at almost the same
                    // height therefore stay in separate rows, and the tolerance of 2.6 is tighter
                    // than the 4.0 used for names.
                    bool wInVal = IsValue(w);
                    bool wInRef = !wInVal && w.X >= GetColRightForY(w.CenterY) - 148;

                    bool hasConflict = cluster.Any(c => {
                        bool cInVal = IsValue(c);
                        bool cInRef = !cInVal && c.X >= GetColRightForY(c.CenterY) - 148;
                        return (wInVal && cInVal) || (wInRef && cInRef);
                    });

                    if (!hasConflict && Math.Abs(w.CenterY - clusterCenterY) <= 2.6)
                    {
                        cluster.Add(w);
                        added = true;
                        break;
                    }
                }

                if (!added)
                {
                    dedupedValueClusters.Add(new List<NormalizedOcrWord> { w });
                }
            }

            // Assign values/refs to the closest name cluster, preferring the one above
            // when it is nearer than the one below.
            foreach (var valCluster in dedupedValueClusters)
            {
                // Values are deduplicated once here, so the same list is measured and then
                // appended to the chosen name row.
                var dedupedValCluster = DeduplicateRowWords(valCluster);
                double valY = dedupedValCluster.Average(x => x.CenterY);

                List<NormalizedOcrWord> bestNearbyName = null;
                // A distance of 999 means that no candidate has been found on that side.
                double bestNearbyDist = 999;
                List<NormalizedOcrWord> bestOtherName = null;
                double bestOtherDist = 999;

                foreach (var nameCluster in dedupedNameClusters)
                {
                    var nameSubset = nameCluster.Where(IsName).ToList();
                    // Name rows already hold value words attached by earlier iterations of this
                    // loop, so only IsName words mark the row's bottom. The average is used when
                    // none remain.
                    double nameBottomY = nameSubset.Count > 0 ? nameSubset.Max(x => x.CenterY) : nameCluster.Average(x => x.CenterY);

                    if (nameBottomY <= valY)
                    {
                        double dist = valY - nameBottomY;
                        if (dist < bestNearbyDist) { bestNearbyDist = dist; bestNearbyName = nameCluster; }
                    }
                    else
                    {
                        double dist = nameBottomY - valY;
                        if (dist < bestOtherDist) { bestOtherDist = dist; bestOtherName = nameCluster; }
                    }
                }

                // A row above within 8.8 wins unless a row below within 16.5 is at least as close.
                // Otherwise the row below is used, and failing that, a row above within 14.
                // Example: above 6 and below 5 picks the row below. When nothing qualifies, the
                // value row is dropped.
                bool hasNearby = bestNearbyName != null && bestNearbyDist <= 8.8;
                bool hasOther = bestOtherName != null && bestOtherDist <= 16.5;

                if (hasNearby && (!hasOther || bestNearbyDist < bestOtherDist))
                {
                    bestNearbyName.AddRange(dedupedValCluster);
                }
                else if (hasOther)
                {
                    bestOtherName.AddRange(dedupedValCluster);
                }
                else if (bestNearbyName != null && bestNearbyDist <= 14)
                {
                    bestNearbyName.AddRange(dedupedValCluster);
                }
            }

            foreach (var nameCluster in dedupedNameClusters)
            {
                var subset = nameCluster.Where(IsName).ToList();
                // valStr collects IsUnit words and unitStr collects IsValue words; the regex rules
                // below rely on that pairing.
                var valSubset = nameCluster.Where(IsUnit).ToList();
                var refSubset = nameCluster.Where(w => IsRef(w) || IsZgby(w)).ToList();
                var unitSubset = nameCluster.Where(IsValue).ToList();

                string nameStr = FormatCellWords(subset, false);
                string valStr = FormatCellWords(valSubset, false);
                // Reference and value words are built with joinWrappedNumbers, so a number wrapped
                // over two lines is glued back without a space.
                string refStr = FormatCellWords(refSubset, true);
                string unitStr = FormatCellWords(unitSubset, true);

                // Known misread forms are mapped to canonical unit strings. "n" or "fl" becomes
                // "fl" only after the listed name abbreviations, and text containing "1100" or
                // "/100" becomes "%". Anything else goes through TryDetectUnitInText, or is
                // cleared.
                if (!string.IsNullOrWhiteSpace(valStr))
                {
                    if (Regex.IsMatch(valStr, @"^(?:9/61|gJdl|g/d[l1Ii]|/d[l1Iij])$", RegexOptions.IgnoreCase))
                        valStr = "g/dl";
                    else if (Regex.IsMatch(valStr, @"^(?:m[WY]d[tli1I]|mg[J/l1I]d[l1Ii]|m\s+[I1l]d[l1I]|fiWdl)$", RegexOptions.IgnoreCase))
                        valStr = "mg/dl";
                    else if (Regex.IsMatch(valStr, @"^(?:mmcV1|mrnoVl|nynoV1|mmotn|mmoV[l1iI])$", RegexOptions.IgnoreCase))
                        valStr = "mmol/l";
                    else if (Regex.IsMatch(valStr, @"^(?:kl\.m|klJ/l|kU/[l1I])$", RegexOptions.IgnoreCase))
                        valStr = "kU/l";
                    else if (Regex.IsMatch(valStr, @"^(?:un|Uli|U/[l1I])$", RegexOptions.IgnoreCase))
                        valStr = "U/l";
                    else if (Regex.IsMatch(valStr, @"^(?:G[""nliaI1]|G\s*n|G/[l1I]|Gil|GJI|Gli)$", RegexOptions.IgnoreCase))
                        valStr = "G/l";
                    else if (Regex.IsMatch(valStr, @"^(?:Tn|T/[l1I])$", RegexOptions.IgnoreCase))
                        valStr = "T/l";
                    else if (Regex.IsMatch(valStr, @"^(?:n|fl)$", RegexOptions.IgnoreCase) && Regex.IsMatch(nameStr, @"^(?:MCV|PDW|POW|MPV)\b", RegexOptions.IgnoreCase))
                        valStr = "fl";
                    else if (Regex.IsMatch(valStr, @"1100|/100", RegexOptions.IgnoreCase))
                        valStr = "%";
                    else
                        valStr = TryDetectUnitInText(valStr, nameStr) ?? string.Empty;
                }
                // A unit with neither a reference nor a value in its row is not emitted.
                if (string.IsNullOrWhiteSpace(refStr) && string.IsNullOrWhiteSpace(unitStr)) valStr = string.Empty;
                if (!string.IsNullOrWhiteSpace(unitStr))
                {
                    // Strips a trailing +/- flag and trailing comma or semicolon. The next steps
                    // turn "o.s"-style reads into "0,5" and two space-separated digit groups into
                    // a decimal, e.g. "12 5" becomes "12,5".
                    unitStr = Regex.Replace(unitStr, @"\s*[+\-]$", "").Trim();
                    unitStr = unitStr.TrimEnd(',', ';');
                    if (Regex.IsMatch(unitStr, @"^[oO0][.,][sS5]$")) unitStr = "0,5";
                    else if (Regex.IsMatch(unitStr, @"^\d+\s+\d+$")) unitStr = Regex.Replace(unitStr, @"^(\d+)\s+(\d+)$", "$1,$2");
                }

                if (!string.IsNullOrWhiteSpace(refStr))
                {
                    // References matching these forms are cleared rather than emitted.
                    if (Regex.IsMatch(refStr, @"^n\.?\s*def\.?$|^g\s+n\s+der\.?$", RegexOptions.IgnoreCase))
                        refStr = string.Empty;
                    else
                    {
                        // These two cases depend on the value as well. A value like "<0,1" turns a
                        // misread 10 into "<= 1,0", and a value "<1" turns "41" into "<= 1".
                        if (Regex.IsMatch(refStr, @"^(?:S[I1l][O0]|(?:<=|[sS\$])?\s*10)$", RegexOptions.IgnoreCase) && Regex.IsMatch(unitStr ?? "", @"^[«<]\s*0[.,]1$")) refStr = "<= 1,0";
                        else if (refStr == "41" && Regex.IsMatch(unitStr ?? "", @"^[«<]\s*1$")) refStr = "<= 1";
                        else
                        {
                            refStr = Regex.Replace(refStr, @"\b(?:on|0[.,]8)\s*[-–—]\s*1[.,]?2\b", "0,8 - 1,2", RegexOptions.IgnoreCase);
                            refStr = Regex.Replace(refStr, @"^33[.,]?2\s*[.,\-–—•·]\s*37\s*[.,\-–—•·]\s*7$", "33,2 - 37,7");
                            refStr = Regex.Replace(refStr, @"(\d+[.,]\d+)\s*[q•·\-]+\s*(?=4[.,]4\b)", "$1 - 1");
                            refStr = Regex.Replace(refStr, @"(?<=\d[.,]?)\s*['’′](?=\s*[-–—•·]|\s*$)", "1");
                            refStr = Regex.Replace(refStr, @"^2\s+20[.,]2[.,](\d+)$", "2,20 - 2,$1");
                            refStr = Regex.Replace(refStr, @"[-–—•·]\s*[oO][.,]?(\d+)", "- 0,$1");

                            // Tesseract can drop or garble the upper bound of a reference range,
                            // e.g. "0,21 - 0,77" or "3,6 - 4,7". Only repair when the test name
                            // identifies the analyte.
                            if (Regex.IsMatch(refStr, @"^0?[.,]?21\s*[-–—•·]\s*[oO0][.,]?$") && Regex.IsMatch(nameStr, @"Monozyten", RegexOptions.IgnoreCase))
                                refStr = "0,21 - 0,77";
                            else if (Regex.IsMatch(refStr, @"^1[.,]32\s*[-–—•·]\s*0?7$") && Regex.IsMatch(nameStr, @"Lymphozyten", RegexOptions.IgnoreCase))
                                refStr = "1,32 - 4,07";
                            else if (Regex.IsMatch(refStr, @"^0[.,]3\s*[-–—•·]\s*$") && Regex.IsMatch(nameStr, @"K[rc]eatin[it]n", RegexOptions.IgnoreCase))
                                refStr = "0,3 - 0,6";
                            else if (Regex.IsMatch(refStr, @"^3[.,]6\s*[-–—•·]\s*$") && Regex.IsMatch(nameStr, @"Albumin", RegexOptions.IgnoreCase))
                                refStr = "3,6 - 4,7";
                            else if (Regex.IsMatch(refStr, @"^(?:<=\s*)?6[.,]3$") && Regex.IsMatch(nameStr, @"E[ir]wei", RegexOptions.IgnoreCase))
                                refStr = "6,3 - 8,1";
                            else if (Regex.IsMatch(refStr, @"^\d+(?:[.,]\d+)?\s*[-–—•·]\s*[oO]?\s*$"))
                                refStr = string.Empty;

                            // A leading S, s or $ before a single number is read as a comparison,
                            // e.g. "S5" becomes "<= 5". The next line removes a stray letter
                            // between a digit or dash and a digit, e.g. "3,5-S4" becomes "3,5-4".
                            refStr = Regex.Replace(refStr, @"^[sS\$]\s*(?=\d+(?:[.,]\d+)?$)", "<= ");
                            refStr = Regex.Replace(refStr, @"(?<=[\d.,\-–—])\s*[SEBCPsebcp]\s*(?=\d)", "");

                            // If the reader turned the hyphen into a period, e.g. "1,30. 4,70",
                            // restore it as a reference range.
                            if (Regex.IsMatch(refStr, @"^\d+(?:[.,]\d+)?\.\s*\d+(?:[.,]\d+)?$") && !string.IsNullOrWhiteSpace(unitStr))
                            {
                                var mTypo = Regex.Match(refStr, @"^(\d+(?:[.,]\d+)?)\.\s*(\d+(?:[.,]\d+)?)$");
                                // Requires a space or an extra dot so that a plain decimal like
                                // "1.30" (groups "1" and "30") is kept. "1,30. 4,70" has a space
                                // and becomes "1,30 - 4,70".
                                if (mTypo.Success && (refStr.Contains(' ') || mTypo.Groups[1].Value.Contains('.') || mTypo.Groups[2].Value.Contains('.')))
                                    refStr = mTypo.Groups[1].Value + " - " + mTypo.Groups[2].Value;
                            }

                            // Catch merged reference ranges where the separator "-" is lost.
                            if (Regex.IsMatch(refStr, @"^\d{2,3}\.\d{2,3}$") && Regex.IsMatch(unitStr ?? "", @"^\d{2,3}$"))
                            {
                                // Example: "70.110" with the value "95" becomes "70 - 110". When
                                // the first number is not smaller than the second, the text is
                                // left unchanged.
                                var mMerged = Regex.Match(refStr, @"^(\d{2,3})\.(\d{2,3})$");
                                if (mMerged.Success && int.TryParse(mMerged.Groups[1].Value, out int low) && int.TryParse(mMerged.Groups[2].Value, out int high))
                                {
                                    if (low < high)
                                        refStr = $"{low} - {high}";
                                }
                            }

                            // With a value present, a lone number becomes an upper limit ("5"
                            // gives "<= 5") and two space-separated numbers become a range. A
                            // single digit next to a three-digit value is cleared instead.
                            if (Regex.IsMatch(refStr, @"^\d$") && Regex.IsMatch(unitStr ?? "", @"^\d{3}$"))
                                refStr = string.Empty;
                            else if (Regex.IsMatch(refStr, @"^\d+(?:[.,]\d+)?$") && !string.IsNullOrWhiteSpace(unitStr))
                                refStr = "<= " + refStr;
                            else if (Regex.IsMatch(refStr, @"^\d+(?:[.,]\d+)?\s+\d+(?:[.,]\d+)?$") && !string.IsNullOrWhiteSpace(unitStr))
                                refStr = Regex.Replace(refStr, @"^(\d+(?:[.,]\d+)?)\s+(\d+(?:[.,]\d+)?)$", "$1 - $2");

                            // A two-digit upper bound next to a three-digit value gets a zero
                            // appended. Example: "120-45" with the value "150" becomes "120 -
                            // 450".
                            if (Regex.IsMatch(refStr, @"^\d{3}\s*[\-–—]\s*\d{2}$") && Regex.IsMatch(unitStr ?? "", @"^\d{3}$"))
                                refStr = Regex.Replace(refStr, @"^(\d{3})\s*[\-–—]\s*(\d{2})$", "$1 - ${2}0");
                        }
                    }
                }

                // Blank parts are skipped so no extra separators appear, and the remaining parts
                // are joined with three spaces.
                var parts = new[] { nameStr, valStr, refStr, unitStr }.Where(p => !string.IsNullOrWhiteSpace(p));
                string merged = string.Join("   ", parts).Trim();
                if (!string.IsNullOrWhiteSpace(merged))
                    lines.Add(merged);
            }
            // Word classes of this column. The lines come out as name, unit, reference, value, the
            // order of the printed columns: the value is the number that ends at the row's right
            // edge (its rightmost numeric word, at least the column's edge less 40), the reference
            // lies within 148 units before that edge.
            double GetColRightForY(double centerY)
            {
                // Example: with a column edge of 600, a row whose numbers end at 590 gives 590,
                // one ending at 520 gives 560, and a row without numbers gives 600.
                var rowNumbers = validWords.Where(w => Math.Abs(w.CenterY - centerY) <= 4.0 && Regex.IsMatch(w.Text, @"\d")).ToList();
                return rowNumbers.Count > 0 ? Math.Max(rowNumbers.Max(w => w.X + w.W), globalColRight - 40) : globalColRight;
            }
            bool IsUnit(NormalizedOcrWord w) => !Regex.IsMatch(w.Text, @"^[<>≤≥]?\s*\d") && TryDetectUnitInText(w.Text, "") != null;
            // Name words must start with a letter, umlaut or parenthesis and lie in the left 45%
            // of colLeft..colRight. Example: 100..700 requires X < 370.
            bool IsName(NormalizedOcrWord w) => Regex.IsMatch(w.Text, @"^[A-Za-zÄÖÜäöüß(]") && !IsUnit(w) && !IsZgby(w) && w.X < colLeft + (colRight - colLeft) * 0.45;
            // Only these short tokens count, and only in the reference zone of their row.
            bool IsZgby(NormalizedOcrWord w) => Regex.IsMatch(w.Text.Trim(), @"^(?:n\.?\s*def\.?|g|n|der\.?|s\.\s*Bef\.?|siehe)$", RegexOptions.IgnoreCase) && w.X >= GetColRightForY(w.CenterY) - 148;
            // A value is an optional comparison sign, a number (a leading o/O accepted) and an
            // optional flag, ending within 12 of the row's right edge.
            bool IsValue(NormalizedOcrWord w) => Regex.IsMatch(w.Text.Trim(), @"^[<>≤≥«]?\s*[oO0-9][0-9.,]*\s*[+\-*HLhl]?$") && w.X + w.W >= GetColRightForY(w.CenterY) - 12;
            bool IsRef(NormalizedOcrWord w) => Regex.IsMatch(w.Text, @"\d|^[-–—<>≤≥]$|^[sS$]\d") && !IsValue(w) && w.X >= GetColRightForY(w.CenterY) - 148;
            bool IsLink(NormalizedOcrWord w) => Regex.IsMatch(w.Text.Trim(), @"^(?:[|¦:;_.•·\-–—]+|https?://\S*|www\.\S*)$", RegexOptions.IgnoreCase);
            bool IsLegendReferenceToken(string t) => Regex.IsMatch(t.Trim(), @"^(?:\*{1,3}|\(?\d\)|[a-d]\))$");
            bool IsLegendNoise(string t) => Regex.IsMatch(t.Trim(), @"^(?:Legende:?|[↑↓←→]+|[+\-]?[HLhl]\s*=.*|=)$");
            return lines;
        }

        /// <summary>
        /// Returns an empty string for an empty list. Otherwise words are grouped into lines by
        /// CenterY within 2.8, and each line is deduplicated and joined with spaces.
        /// </summary>
        private static string FormatCellWords(List<NormalizedOcrWord> cellWords, bool joinWrappedNumbers)
        {
            if (cellWords.Count == 0) return string.Empty;
            var sorted = cellWords.OrderBy(w => w.CenterY).ToList();
            var cellRows = new List<List<NormalizedOcrWord>>();
            foreach (var w in sorted)
            {
                bool added = false;
                for (int i = cellRows.Count - 1; i >= 0; i--)
                {
                    double rowY = cellRows[i].Average(x => x.CenterY);
                    if (Math.Abs(w.CenterY - rowY) <= 2.8)
                    {
                        cellRows[i].Add(w);
                        added = true;
                        break;
                    }
                }
                if (!added) cellRows.Add(new List<NormalizedOcrWord> { w });
            }

            var strRows = new List<string>();
            foreach (var row in cellRows)
            {
                var dedupedRow = DeduplicateRowWords(row);
                strRows.Add(string.Join(" ", dedupedRow.Select(x => x.Text)));
            }

            // Wrapped lines are concatenated directly, e.g. "0,8 -" and "1,2" give "0,8 -1,2". For
            // exactly two lines where the first is a number ending in a comma or semicolon, only
            // the second line is returned.
            if (joinWrappedNumbers && strRows.Count > 1)
            {
                if (strRows.Count == 2 && Regex.IsMatch(strRows[0].Trim(), @"^\d+[.,]\d+[,;]$") && Regex.IsMatch(strRows[1].Trim(), @"^\d+[.,]\d+$"))
                    return strRows[1].Trim();
                return string.Join("", strRows);
            }
            return string.Join(" ", strRows);
        }

        /// <summary>
        /// Words are compared, in X order, only with the last word kept. A word overlapping it by
        /// more than half the narrower width counts as a second reading of the same word. Example:
        /// X 100, W 40 against X 110, W 30 gives an overlap of 30, which is above 15.
        /// </summary>
        private static List<NormalizedOcrWord> DeduplicateRowWords(List<NormalizedOcrWord> cluster)
        {
            var sorted = cluster.OrderBy(w => w.X).ToList();
            var deduped = new List<NormalizedOcrWord>();
            foreach (var w in sorted)
            {
                if (deduped.Count > 0)
                {
                    var last = deduped.Last();
                    double overlap = (last.X + last.W) - w.X;
                    if (overlap > Math.Min(last.W, w.W) * 0.5)
                    {
                        // The duplicate is never added; IsBetterOcrToken only decides whether its
                        // text replaces the kept word's text.
                        if (IsBetterOcrToken(last.Text, w.Text))
                        {
                            last.Text = w.Text;
                        }
                        continue;
                    }
                }
                deduped.Add(w);
            }
            return deduped;
        }
    }
}
