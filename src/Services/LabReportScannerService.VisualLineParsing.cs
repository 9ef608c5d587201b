/*
 * Turns OCR text lines of a lab report into ScannedLabItem entries. ParseVisualLines first
 * rewrites shifted and wrapped lines, decides once whether ranges tend to precede values
 * (DetectRefBeforeValueLayout) and whether date columns run newest-first, then walks the lines in
 * order. Each line is handled in one of four ways: as a target-range line that updates the item
 * added just before it, as a note or prose line that is dropped (IsLikelyProseSentence), as a
 * known parameter matched against the definitions, or as a row handed to the generic table parser.
 * Known parameters may consume one or two following lines, so the loop index is advanced inside
 * the loop. A set of already added names is used to skip parameters taken earlier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using OpenCvSharp;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using Sdcb.PaddleOCR;
using Sdcb.PaddleOCR.Models;
using Tesseract;
namespace PraxismanagerV2.Services
{
    public static partial class LabReportScannerService
    {
        #region Parsing & Normalisierung
        /// <summary>
        /// Builds the item list in a single forward pass over the lines. It returns an empty list
        /// when no line yields a parameter.
        /// </summary>
        private static List<ScannedLabItem> ParseVisualLines(List<string> lines, List<KnownLabParameterDef> definitions)
        {
            // Must run before layout detection and the main loop, because both read the rewritten
            // line list, not the raw OCR lines.
            lines = PreprocessShiftedAndWrappedLines(lines, definitions);

            // Layout erkennen, in dem der Referenzbereich vor dem Messwert steht.
            bool refBeforeValueLayout = DetectRefBeforeValueLayout(lines);

            // Target-range lines edit the last entry of this list in place. Because of this, the
            // order of additions matters.
            var result = new List<ScannedLabItem>();
            // Holds the canonical names of known definitions and the names of generic items,
            // compared case-insensitively. A known parameter whose name is already here is
            // skipped, unless a differential sibling is still free.
            var addedParams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Starting at -10 keeps the 'within two lines of the last parameter' test false until
            // a first item has been added.
            int lastParamLineIndex = -10;

            // When a date header line exists, even a single date column gets the bracketed history
            // in SourceLine further down.
            bool hasExplicitDateLine = lines.Any(l => l != null && l.Contains("[[DATES:", StringComparison.Ordinal));
            // Only the first line carrying two or more dates decides the direction. Its first
            // listed date is compared with its last listed date, and later lines are never
            // consulted.
            bool newestFirst = false;
            foreach (var doc in lines)
            {
                StripDatesTag(doc, out _, out var docDates);
                if (docDates.Count >= 2) { newestFirst = docDates[0] > docDates[^1]; break; }
            }

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                // Blank lines and lines under three characters are skipped before any tag
                // stripping.
                if (string.IsNullOrWhiteSpace(line) || line.Length < 3) continue;

                // Removes the inline optimal-range tag first, then the date tag. The tag values
                // survive in rawOptMin/rawOptMax and in the date dictionary and order list.
                string stripped = StripOptTag(line, out string rawOptMin, out string rawOptMax);
                string lineClean = StripDatesTag(stripped, out var lineDateValues, out var lineDateOrder);
                if (string.IsNullOrWhiteSpace(lineClean) || lineClean.Length < 2) continue;

                // Target-range lines are never parsed as parameters. They only refine the item
                // added just before them, and they are dropped in every case through the continue
                // below.
                if (Regex.IsMatch(lineClean, @"(?:R[a-zäöü\.]*(?:mkus|gnkus)|Pr[äaâ]ventivmed\S*\s+Opt\S*bere\S*ch)", RegexOptions.IgnoreCase))
                {
                    // The line only applies if it lies at most two lines after the line index
                    // recorded for the last added item. Lines further away are discarded without
                    // effect.
                    if (result.Count > 0 && i <= lastParamLineIndex + 2)
                    {
                        var loosePrevItem = result[^1];
                        // A 120–160 span written with a dash, bullet or plain space between the
                        // numbers is rewritten to 120 - 180 before the bounds are read.
                        string textNormalizedTargetLine = Regex.Replace(
                            CleanOcrNumericAndUnitArtifacts(lineClean),
                            @"\b120\s*[-–—•·\s]+\s*160\b", "120 - 180");
                        // The checks run in a fixed order: '≥ x' first, then '≤ x', then a plain
                        // 'a - b' range. The range pattern refuses numbers that directly follow a
                        // comparison sign, so '<5 - 10' cannot be read as a range.
                        var targetGeMatch = Regex.Match(textNormalizedTargetLine, @"(?:>=|[≥>])\s*(\d+(?:[.,]\d+)?)(?!\d)");
                        var targetLeMatch = Regex.Match(textNormalizedTargetLine, @"(?:<=|[≤<])\s*(\d+(?:[.,]\d+)?)(?!\d)");
                        var targetRangeMatch = Regex.Match(textNormalizedTargetLine, @"(?<![\d<>≤≥])(\d+(?:[.,]\d+)?)\s*(?:[-–—•·]+|\s+)\s*(\d+(?:[.,]\d+)?)(?!\d)");

                        // '≥ 30' gives OptMin 30 and an empty OptMax, that is, an open upper end.
                        // FSH items are left unchanged by this branch and by the next one.
                        if (targetGeMatch.Success && !loosePrevItem.ParameterName.Contains("FSH", StringComparison.OrdinalIgnoreCase))
                        {
                            loosePrevItem.OptMin = NormalizeDecimalString(targetGeMatch.Groups[1].Value);
                            loosePrevItem.OptMax = string.Empty;
                            loosePrevItem.RefreshEvaluation();
                        }
                        else if (targetLeMatch.Success && !loosePrevItem.ParameterName.Contains("FSH", StringComparison.OrdinalIgnoreCase))
                        {
                            // '≤ 5' becomes the optimal range 0 to 5.
                            loosePrevItem.OptMin = "0";
                            loosePrevItem.OptMax = NormalizeDecimalString(targetLeMatch.Groups[1].Value);
                            loosePrevItem.RefreshEvaluation();
                        }
                        else if (targetRangeMatch.Success)
                        {
                            string rangeFrom = NormalizeDecimalString(targetRangeMatch.Groups[1].Value);
                            string rangeTo = NormalizeDecimalString(targetRangeMatch.Groups[2].Value);
                            // Ranges are taken only when both numbers parse and the lower number
                            // is strictly smaller than the upper. An inverted or flat range leaves
                            // the item as it was.
                            if (LabRangeEvaluator.TryParseLabDecimal(rangeFrom, out var numFrom) &&
                                LabRangeEvaluator.TryParseLabDecimal(rangeTo, out var numTo) && numFrom < numTo)
                            {
                                // OCR-Rauschen vor Zahlen ('|19.50–1413') → 'rechte' Dezimalstelle wiederherstellen
                                if (rangeFrom.Contains(',') && !rangeTo.Contains(',') && numTo >= 100 &&
                                    LabRangeEvaluator.TryParseLabDecimal(loosePrevItem.NormMax, out var refMaxForRepair) &&
                                    refMaxForRepair > 0 && Math.Abs((numTo / 10m) - refMaxForRepair) <= refMaxForRepair * 0.25m)
                                {
                                    // The repair only fires when the lower bound has a decimal
                                    // comma, the upper bound has none and is at least 100, and a
                                    // tenth of it lies within 25 % of the item's NormMax. Example:
                                    // '2,5–450' with NormMax 50 gives 45, which is within 12.5 of
                                    // 50, so the upper bound becomes '45'.
                                    numTo /= 10m;
                                    rangeTo = numTo.ToString("0.#", CultureInfo.GetCultureInfo("de-DE"));
                                }
                                // For these two names the range replaces both the norm range and
                                // the optimal range. Every other name except FSH only gets the
                                // optimal range.
                                if (loosePrevItem.ParameterName.Contains("Östradiol", StringComparison.OrdinalIgnoreCase) ||
                                    loosePrevItem.ParameterName.Contains("Progesteron", StringComparison.OrdinalIgnoreCase))
                                {
                                    loosePrevItem.NormMin = rangeFrom;
                                    loosePrevItem.NormMax = rangeTo;
                                    loosePrevItem.OptMin = rangeFrom;
                                    loosePrevItem.OptMax = rangeTo;
                                    loosePrevItem.RefreshEvaluation();
                                }
                                else if (!loosePrevItem.ParameterName.Contains("FSH", StringComparison.OrdinalIgnoreCase))
                                {
                                    loosePrevItem.OptMin = rangeFrom;
                                    loosePrevItem.OptMax = rangeTo;
                                    loosePrevItem.RefreshEvaluation();
                                }
                            }
                        }
                        else if (loosePrevItem.ParameterName.Contains("Progesteron", StringComparison.OrdinalIgnoreCase))
                        {
                            // When no number could be read from the target line, a Progesteron
                            // item still gets a fixed 10–30 as both its norm and its optimal
                            // range. Other items stay unchanged.
                            loosePrevItem.NormMin = "10";
                            loosePrevItem.NormMax = "30";
                            loosePrevItem.OptMin = "10";
                            loosePrevItem.OptMax = "30";
                            loosePrevItem.RefreshEvaluation();
                        }
                    }
                    continue;
                }

                // Fließtext / Hinweiszeilen ("Cave: ... 140 - 480 nmol/l") niemals als Parameter parsen —
                // sonst entstehen erfundene Werte wie CRP 140/4 oder Gestagene 4,8.
                if (Regex.IsMatch(lineClean, @"^\s*(?:Cave[\s:\.]|Cavc\s|Achtung['!]|Geändertes\s+Referenzintervall|Bitte\s+beachten)", RegexOptions.IgnoreCase)) continue;

                // Laborbefund-Kommentare und Fließtext überspringen
                if (IsLikelyProseSentence(lineClean)) continue;

                // Parameter-name OCR cleanup has to happen before MatchKnownParameterInLine. The
                // returned Item2 is the text that remains for value extraction.
                string textAfterOcrFix = CleanOcrParameterNameArtifacts(lineClean);

                // Bekanntes Laborparameter-Gerüst priorisieren
                var knownParamResult = MatchKnownParameterInLine(textAfterOcrFix, definitions);
                // If this block does not reach success, control falls through to the generic row
                // parser below, so a known name does not guarantee a known-definition item.
                if (knownParamResult.HasValue)
                {
                    var knownDef = knownParamResult.Value.Item1;
                    var textAfterOcrFix2 = knownParamResult.Value.Item2;

                    // Parameter bereits erfasst → Differential-Variante versuchen
                    if (addedParams.Contains(knownDef.CanonicalName))
                    {
                        // If the name is taken and no free sibling exists, 'continue' drops the
                        // whole line. The generic parser is not tried in that case.
                        var percentSibling = TryFindAbsoluteDifferentialDef(knownDef.CanonicalName, definitions);
                        if (percentSibling != null && !addedParams.Contains(percentSibling.CanonicalName))
                            knownDef = percentSibling;
                        else continue;
                    }

                    string extractedValue = string.Empty;
                    string extractedUnit = string.Empty;
                    string extractedMin = string.Empty;
                    string extractedMax = string.Empty;
                    bool success = false;

                    // 1. Einheit und Normbereich in der Folgezeile (bei HbA1c in mmol/mol → IFCC-Variante wählen)
                    if (i + 1 < lines.Count && TryParseUnitAndNormRangeSubRow(lines[i + 1], knownDef.CanonicalName,
                            out var subUnit, out var subNormMin, out var subNormMax))
                    {
                        // The IFCC definition is swapped in only if it exists and has not been
                        // added yet. The swap stays in effect even if no value is found and
                        // strategy 2 runs next.
                        if (string.Equals(knownDef.CanonicalName, "HbA1c", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(subUnit, "mmol/mol", StringComparison.OrdinalIgnoreCase))
                        {
                            var ifccDef = definitions.FirstOrDefault(d => string.Equals(d.CanonicalName, "HbA1c (IFCC)", StringComparison.OrdinalIgnoreCase));
                            if (ifccDef != null && !addedParams.Contains(ifccDef.CanonicalName))
                                knownDef = ifccDef;
                        }

                        if (lineDateValues.Count > 0)
                        {
                            // With date columns, the value comes from the first date in document
                            // order. If the order list is empty, the first dictionary key is used
                            // instead.
                            var date = lineDateOrder.Count > 0 ? lineDateOrder[0] : lineDateValues.Keys.First();
                            extractedValue = lineDateValues[date];
                            success = true;
                        }
                        else
                        {
                            // Units are stripped first, so unit digits are not read as the value.
                            // The lookarounds reject digits that touch letters or other digits. A
                            // comparison prefix is then removed: '< 15' becomes '15', and the sign
                            // is lost.
                            var valueMatch = Regex.Match(StripUnitsFromText(CleanOcrNumericAndUnitArtifacts(textAfterOcrFix2)),
                                @"(?<![A-Za-z0-9])([<>≤≥]?\s*\d+(?:[.,]\d+)?)(?![A-Za-z0-9])");
                            if (valueMatch.Success)
                            {
                                extractedValue = NormalizeDecimalString(valueMatch.Groups[1].Value.Replace(" ", "").TrimStart('<', '>', '≤', '≥'));
                                // The value counts only if it parses as a lab decimal. Otherwise
                                // strategy 2 still runs.
                                success = LabRangeEvaluator.TryParseLabDecimal(extractedValue, out _);
                            }
                        }

                        if (success)
                        {
                            extractedUnit = subUnit;
                            extractedMin = subNormMin;
                            extractedMax = subNormMax;
                            i++;
                        }
                    }

                    // 2. Datumsspalten ohne Bereichsangabe oder direkte Extraktion von Wert, Einheit und Normbereich
                    if (!success)
                    {
                        // Strategy 2a: with two or more date columns and no dash, comparison sign
                        // or 'bis' left in the text, the row has no range of its own. Value and
                        // unit are taken, and the range stays empty.
                        if (lineDateValues.Count >= 2 && !Regex.IsMatch(textAfterOcrFix2, @"[-–—<>≤≥]|\bbis\b", RegexOptions.IgnoreCase))
                        {
                            var firstDate = lineDateOrder.Count > 0 ? lineDateOrder[0] : lineDateValues.Keys.First();
                            extractedValue = lineDateValues[firstDate];
                            extractedUnit = TryDetectUnitInText(CleanOcrNumericAndUnitArtifacts(textAfterOcrFix2), knownDef.CanonicalName) ?? string.Empty;
                            extractedMin = string.Empty;
                            extractedMax = string.Empty;
                            success = true;
                        }
                        else
                        {
                            // Strategy 2b: single-line extraction of value, unit and range. The
                            // layout flag tells it which side of the range to read the value from.
                            success = TryExtractValueUnitAndRange(textAfterOcrFix2, string.Empty, knownDef.CanonicalName, knownDef,
                                out extractedValue, out extractedUnit, out extractedMin, out extractedMax, refBeforeValueLayout);
                        }
                    }
                    const int maxSubRowLines = 2;

                    // 3. Multi-Line Lookahead
                    if (!success && i + 1 < lines.Count)
                    {
                        // Strategy 3: joins up to two following lines. It stops at a blank line, a
                        // prose line, a line that starts another known parameter, or a line that
                        // contains digits but still did not parse (see the last check in the
                        // loop).
                        for (int lookAhead = 1; lookAhead <= maxSubRowLines && !success && i + lookAhead < lines.Count; lookAhead++)
                        {
                            string nextLine = StripDatesTag(lines[i + lookAhead], out var nextDateValues, out var nextDateOrder);
                            if (string.IsNullOrWhiteSpace(nextLine) || IsLikelyProseSentence(nextLine)) break;
                            if (MatchKnownParameterInLine(CleanOcrParameterNameArtifacts(nextLine), definitions).HasValue) break;

                            // Widerspricht die Einheit der nächsten Zeile unserem Standard, gehört sie zum folgenden Parameter.
                            if (string.IsNullOrWhiteSpace(textAfterOcrFix2) && i + lookAhead + 1 < lines.Count)
                            {
                                string plausableUnit = TryDetectUnitInText(CleanOcrNumericAndUnitArtifacts(nextLine), string.Empty);
                                if (!string.IsNullOrWhiteSpace(plausableUnit) &&
                                    !string.IsNullOrWhiteSpace(knownDef.DefaultUnit) &&
                                    !AreUnitsEquivalent(plausableUnit, knownDef.DefaultUnit))
                                {
                                    var nextParamCandidate = MatchKnownParameterInLine(
                                        CleanOcrParameterNameArtifacts(StripDatesTag(lines[i + lookAhead + 1], out _, out _)),
                                        definitions);
                                    if (nextParamCandidate.HasValue && AreUnitsEquivalent(plausableUnit,
                                        nextParamCandidate.Value.Item1.DefaultUnit))
                                        break;
                                }
                            }

                            // A name-only line is parsed from the next line alone. Otherwise the
                            // two texts are joined with three spaces, so the extractor sees them
                            // as separate columns.
                            if (TryExtractValueUnitAndRange(string.IsNullOrWhiteSpace(textAfterOcrFix2) ? nextLine : (textAfterOcrFix2 + "   " + nextLine),
                                string.Empty, knownDef.CanonicalName, knownDef,
                                out extractedValue, out extractedUnit, out extractedMin, out extractedMax, refBeforeValueLayout))
                            {
                                success = true;
                                // The joined text is kept so that SourceLine shows everything that
                                // was used. Date columns of the consumed line are merged, and the
                                // index skips past it.
                                textAfterOcrFix = textAfterOcrFix + "   " + nextLine;
                                // Datumsspalten der Folgezeile übernehmen
                                foreach (var kv in nextDateValues) lineDateValues[kv.Key] = kv.Value;
                                foreach (var d in nextDateOrder) if (!lineDateOrder.Contains(d)) lineDateOrder.Add(d);
                                i += lookAhead;
                                break;
                            }
                            if (Regex.IsMatch(nextLine, @"\d")) break;
                        }
                    }

                    if (success)
                    {
                        // With no unit read, the definition's default unit is the starting point.
                        // Either way, InferUnitFromScaleIfNeeded may change the unit, using the
                        // upper bound and the value.
                        string normalizedUnit = string.IsNullOrWhiteSpace(extractedUnit)
                            ? InferUnitFromScaleIfNeeded(knownDef.CanonicalName, knownDef.DefaultUnit, extractedMax, extractedValue)
                            : InferUnitFromScaleIfNeeded(knownDef.CanonicalName, extractedUnit, extractedMax, extractedValue);

                        string sanitizedNormMin = extractedMin;
                        string sanitizedNormMax = extractedMax;

                        // Obergrenze "0-x" stammt aus einer Datumsspalte → Messwert als Obergrenze verwenden.
                        if (lineDateValues.Count >= 1
                            && sanitizedNormMin == "0"
                            && !string.IsNullOrWhiteSpace(sanitizedNormMax)
                            && lineDateValues.Values.Contains(sanitizedNormMax)
                            && !lineDateValues.Values.Contains(extractedValue)
                            && LabRangeEvaluator.TryParseLabDecimal(extractedValue, out _))
                        {
                            // This only happens when the measured value itself is not one of the
                            // date-column values.
                            sanitizedNormMax = extractedValue;
                        }

                        if (string.IsNullOrWhiteSpace(sanitizedNormMin) && string.IsNullOrWhiteSpace(sanitizedNormMax))
                        {
                            // If no range was found, up to five later lines are searched for a
                            // labelled range, stopping at the next known parameter. These lines
                            // are not checked with IsLikelyProseSentence and the index is not
                            // advanced, so lines the main loop drops as prose (for example with
                            // 'Referenzbereich' or 'Versorgung') can still supply the range here.
                            for (int extraLook = 1; extraLook <= 5 && i + extraLook < lines.Count; extraLook++)
                            {
                                string extraLine = StripDatesTag(lines[i + extraLook], out _);
                                if (string.IsNullOrWhiteSpace(extraLine)) continue;
                                if (MatchKnownParameterInLine(CleanOcrParameterNameArtifacts(extraLine), definitions).HasValue) break;

                                var extraRangeMatch = Regex.Match(
                                    extraLine,
                                    @"(?:(\d+(?:[.,]\d+)?)\s*[-–—]+\s*(\d+(?:[.,]\d+)?)\s*\S*\s*=\s*(?:ausreichende|normale|optimale)\s+Versorgung|(?:Erw\s*achsene|Normalbereich|Referenzbereich|Std\.?\s*:)\s*:?\s*(\d+(?:[.,]\d+)?)(?:\s*[-–—]+\s*|\s+)(\d+(?:[.,]\d+)?))",
                                    RegexOptions.IgnoreCase);
                                if (extraRangeMatch.Success)
                                {
                                    // The pattern has two alternatives. Groups 1/2 hold 'a - b … =
                                    // … Versorgung' and groups 3/4 hold 'Label: a b'. Exactly one
                                    // pair matches.
                                    sanitizedNormMin = NormalizeDecimalString(extraRangeMatch.Groups[1].Success ? extraRangeMatch.Groups[1].Value : extraRangeMatch.Groups[3].Value);
                                    sanitizedNormMax = NormalizeDecimalString(extraRangeMatch.Groups[2].Success ? extraRangeMatch.Groups[2].Value : extraRangeMatch.Groups[4].Value);
                                    break;
                                }
                            }
                        }
                        
                        if (string.IsNullOrWhiteSpace(sanitizedNormMin) && string.IsNullOrWhiteSpace(sanitizedNormMax))
                        {
                            // This is the last fallback: the definition's default range for the
                            // resolved unit, which may also come back empty.
                            var defaultNorm = GetDefaultNormRangeForUnit(knownDef, normalizedUnit);
                            string fallbackMin = defaultNorm.Item1;
                            string fallbackMax = defaultNorm.Item2;

                            sanitizedNormMin = fallbackMin;
                            sanitizedNormMax = fallbackMax;
                            // The decimal repair is skipped when the next line matches the
                            // target-line pattern. Copies of the bounds are passed, so the default
                            // range stays as given, and only the value and valNum can be
                            // rewritten.
                            if (!(i + 1 < lines.Count && Regex.IsMatch(lines[i + 1], @"Rimkusz|kusziel", RegexOptions.IgnoreCase)) && !string.IsNullOrWhiteSpace(sanitizedNormMin) && !string.IsNullOrWhiteSpace(sanitizedNormMax) && LabRangeEvaluator.TryParseLabDecimal(extractedValue, out var valNum))
                            {
                                string _minS = sanitizedNormMin;
                                string _maxS = sanitizedNormMax;
                                RepairRangeDecimalsIfNeeded(ref valNum, ref extractedValue, ref _minS, ref _maxS, knownDef);
                            }
                        }

                        string optimalMin = string.Empty;
                        string optimalMax = string.Empty;

                        // An optimal range taken from the line's tag wins. The definition's own
                        // optimal range is used only when IsOptimalRangeCompatible accepts it
                        // against the final norm range and unit.
                        if (!string.IsNullOrWhiteSpace(rawOptMin) || !string.IsNullOrWhiteSpace(rawOptMax))
                        {
                            optimalMin = rawOptMin;
                            optimalMax = rawOptMax;
                        }
                        else if (IsOptimalRangeCompatible(sanitizedNormMin, sanitizedNormMax, knownDef.OptMin, knownDef.OptMax, normalizedUnit, knownDef.DefaultUnit))
                        {
                            optimalMin = knownDef.OptMin;
                            optimalMax = knownDef.OptMax;
                        }

                        // Zeile ohne Datumsspalten in einem mehrspaltigen Befund: Datum des vorherigen Parameters übernehmen.
                        if (lineDateValues.Count == 0 && result.Count > 0 && result[^1].ValuesByDate.Count == 1)
                        {
                            // The date is inherited only in a report that has some multi-date
                            // item, and only from an immediately preceding item with exactly one
                            // date. Otherwise the item stays without dates.
                            if (result.Any(x => x.ValuesByDate.Count > 1))
                            {
                                var inheritedDate = result[^1].ValuesByDate.Keys.First();
                                lineDateValues[inheritedDate] = extractedValue;
                                lineDateOrder.Add(inheritedDate);
                            }
                        }

                        if (lineDateValues.Count > 0)
                        {
                            // Dezimalstellen der Datumswerte am Normbereich ausrichten.
                            foreach (var d in lineDateValues.Keys.ToList())
                            {
                                string dv = lineDateValues[d];
                                // Each date value is checked against the norm range. As above,
                                // only the value is kept from the repair, and the range copies are
                                // discarded.
                                if (LabRangeEvaluator.TryParseLabDecimal(dv, out var dvNum) && LabRangeEvaluator.TryParseLabDecimal(sanitizedNormMin, out _) && LabRangeEvaluator.TryParseLabDecimal(sanitizedNormMax, out _))
                                {
                                    string minTry = sanitizedNormMin;
                                    string maxTry = sanitizedNormMax;
                                    RepairRangeDecimalsIfNeeded(ref dvNum, ref dv, ref minTry, ref maxTry, knownDef);
                                    lineDateValues[d] = dv;
                                }
                            }

                            // An explicit order list wins. Without one, the maximum date is chosen
                            // when newestFirst holds, and otherwise the earliest date is chosen.
                            // The value shown in the item is then the value of that date.
                            var latestDate = lineDateOrder.Count > 0 ? lineDateOrder[0] : (newestFirst
                                ? lineDateValues.Keys.OrderByDescending(k => k).First()
                                : lineDateValues.Keys.OrderBy(k => k).First());
                            extractedValue = lineDateValues[latestDate];
                        }

                        string compactLine = textAfterOcrFix;
                        // The history appends ' [dd.MM.yy: value | …]' to SourceLine, sorted by
                        // key in the direction given by newestFirst.
                        if (lineDateValues.Count > 1 || (lineDateValues.Count == 1 && hasExplicitDateLine))
                        {
                            // Verlaufs-Anzeige in Dokumentreihenfolge
                            var orderedDates = newestFirst
                                ? lineDateValues.OrderByDescending(k => k.Key).ToList()
                                : lineDateValues.OrderBy(k => k.Key).ToList();
                            string valuesStr = string.Join(" | ", orderedDates.Select(kv => $"{kv.Key:dd.MM.yy}: {kv.Value}"));
                            compactLine = textAfterOcrFix + "  [" + valuesStr + "]";
                        }

                        // ValuesByDate receives the line's dictionary instance itself. Later
                        // changes to that dictionary are visible through the item.
                        var item = new ScannedLabItem
                        {
                            IsSelected = true,
                            Category = knownDef.Category,
                            ParameterName = knownDef.CanonicalName,
                            OriginalParameterName = knownDef.CanonicalName,
                            Value = extractedValue,
                            Unit = normalizedUnit,
                            NormMin = sanitizedNormMin,
                            NormMax = sanitizedNormMax,
                            OptMin = optimalMin,
                            OptMax = optimalMax,
                            SourceLine = compactLine,
                            ValuesByDate = lineDateValues
                        };
                        // RefreshEvaluation must run after all range fields are set, because the
                        // item is evaluated against them.
                        item.RefreshEvaluation();
                        result.Add(item);
                        addedParams.Add(knownDef.CanonicalName);
                        // This records the index after any consumed sub-rows, so the two-line
                        // window for target lines is measured from the last line the item used.
                        lastParamLineIndex = i;

                        // A known-parameter success skips the generic parser for this line.
                        continue;
                    }
                }

                // Generischer Tabellenzeilen-Parser
                if (TryParseGenericLabRow(textAfterOcrFix, addedParams, out var genericItem, refBeforeValueLayout))
                {
                    // A true result with a null item means the generic parser claimed the line
                    // without producing an entry. The line is then dropped.
                    if (genericItem == null) continue;
                    // Only the tag's optimal range is applied here. Definition-based optimal
                    // ranges and the unit or range fallbacks of the known path are not used for
                    // generic rows.
                    if (!string.IsNullOrWhiteSpace(rawOptMin) || !string.IsNullOrWhiteSpace(rawOptMax))
                    {
                        genericItem.OptMin = rawOptMin;
                        genericItem.OptMax = rawOptMax;
                    }

                    // Datumsspalten-Werte auch bei generischen Tabellenparametern übernehmen
                    if (lineDateValues.Count > 0)
                    {
                        genericItem.ValuesByDate = lineDateValues;

                        // The same date choice as in the known path: first in the order list,
                        // otherwise the newest or earliest date depending on newestFirst.
                        var latestDate = lineDateOrder.Count > 0 ? lineDateOrder[0] : (newestFirst
                            ? lineDateValues.Keys.OrderByDescending(k => k).First()
                            : lineDateValues.Keys.OrderBy(k => k).First());
                        genericItem.Value = lineDateValues[latestDate];

                        if (lineDateValues.Count > 1 || (lineDateValues.Count == 1 && hasExplicitDateLine))
                        {
                            // Für Verlaufsdarstellung zeitlich sortieren
                            var orderedDates = newestFirst
                                ? lineDateValues.OrderByDescending(k => k.Key)
                                : lineDateValues.OrderBy(k => k.Key);
                            string valuesStr = string.Join(" | ", orderedDates.Select(kv => $"{kv.Key:dd.MM.yy}: {kv.Value}"));
                            genericItem.SourceLine = textAfterOcrFix + "  [" + valuesStr + "]";
                        }
                    }
                    genericItem.RefreshEvaluation();

                    result.Add(genericItem);
                    // Registering the generic name makes a later known-parameter line with the
                    // same canonical name count as a duplicate.
                    addedParams.Add(genericItem.ParameterName);
                    lastParamLineIndex = i;
                }
            }

            return result;
        }

        /// <summary>
        /// Votes over all lines on where the measured number sits relative to an 'a - b' range. It
        /// returns true only when at least two lines have a number after the range and none before
        /// it, and those lines outnumber twice the lines with the opposite pattern. Example: 3 such
        /// lines against 1 opposite line gives 3 &gt; 2, so true.
        /// </summary>
        private static bool DetectRefBeforeValueLayout(List<string> lines)
        {
            int refFirst = 0;
            int valueFirst = 0;
            foreach (var rawLine in lines)
            {
                // Date header lines are skipped, and so are other lines once their tags are
                // removed and they are shorter than five characters or read as prose.
                if (string.IsNullOrWhiteSpace(rawLine) || rawLine.Contains("[[DATES:", StringComparison.Ordinal)) continue;
                string core = StripDatesTag(StripOptTag(rawLine, out _, out _), out _, out _).Trim();
                if (core.Length < 5 || IsLikelyProseSentence(core)) continue;
                // Lines with date-like numbers or '10^' notation are skipped, because their digits
                // would produce false ranges.
                if (Regex.IsMatch(core, @"\b\d{1,2}[.,]\d{1,2}[.,]\d{2,4}\b|10\s*\^")) continue;

                // The range numbers must not touch letters, digits, dots or commas, which keeps
                // parts of decimals or names out of the match.
                var m = Regex.Match(core, @"(?<![A-Za-z0-9.,])(\d+(?:[.,]\d+)?)\s*[-–—]+\s*(\d+(?:[.,]\d+)?)(?![A-Za-z0-9.,])");
                // A range whose lower number is greater than its upper number, or whose upper
                // number is 0, does not count as evidence.
                if (!m.Success
                    || !LabRangeEvaluator.TryParseLabDecimal(m.Groups[1].Value, out var rangeLo)
                    || !LabRangeEvaluator.TryParseLabDecimal(m.Groups[2].Value, out var rangeHi)
                    || rangeLo > rangeHi
                    || rangeHi == 0) continue;

                string beforeRange = core.Substring(0, m.Index);
                // The text before the range must begin with a letter and have at least two
                // characters, as a parameter name does. Otherwise the line does not vote.
                if (!Regex.IsMatch(beforeRange, @"^\s*[A-Za-zÄÖÜäöüß][A-Za-zÄÖÜäöüß0-9\-\s\(\)/\.]{1,36}")) continue;
                // Ziffern in Parameternamen (HbA1c, Vit D3, fT4 ...) nicht als Messzahl werten.
                string refSideDeOCRed = StripUnitsFromText(CleanOcrNumericAndUnitArtifacts(
                    Regex.Replace(beforeRange,
                        @"\b(?:Hb\s*A\s*[1lI]\s*c|Vit(?:amin)?\s*[A-Za-z]?\s*\d+|f?T[34]|Q\s*10|Alpha[-\s]*1|EBNA[-\s]*1|IL[-\s]*\d+|TH\s*\d+|Omega[-\s]*3|25[-\s]*OH|1[.,]25)\b|\(\s*[0Oo]\s*\)",
                        " ", RegexOptions.IgnoreCase)));
                string afterRange = StripUnitsFromText(CleanOcrNumericAndUnitArtifacts(core.Substring(m.Index + m.Length)));

                // Both sides use the same standalone-number pattern as the known-parameter value
                // search. Lines with numbers on both sides, or on neither side, do not vote.
                bool refHasValue = Regex.IsMatch(refSideDeOCRed, @"(?<![A-Za-z0-9])([<>≤≥]?\s*\d+(?:[.,]\d+)?)(?![A-Za-z0-9])");
                bool valHasValue = Regex.IsMatch(afterRange, @"(?<![A-Za-z0-9])([<>≤≥]?\s*\d+(?:[.,]\d+)?)(?![A-Za-z0-9])");

                if (refHasValue && !valHasValue) refFirst++;
                else if (!refHasValue && valHasValue) valueFirst++;
            }
            return valueFirst >= 2 && valueFirst > refFirst * 2;
        }
        #endregion

        #region Erkennung
        /// <summary>
        /// Classifies a line as non-table text in three ways: by a typical sentence or
        /// section-heading start, by typical prose or note words anywhere in the line, or by
        /// contact and recipient patterns. The main loop and the lookahead both drop such lines.
        /// </summary>
        private static bool IsLikelyProseSentence(string line)
        {
            // The start-word test below anchors at the trimmed start, so leading spaces do not
            // hide a heading.
            var t = line.Trim();
            // Fließtext-/Kommentarstart (inkl. Akutphaseprotein-Differentialdiagnose, Validierung, Messmethoden-Absätze)
            if (Regex.IsMatch(t, @"^(Die|Der|Das|Ein|Eine|Bei|Nach|Angegeben|Hinweis|Bemerkung|Therapieempfehlung|Klin\.?\s*Angaben|Fettgehalt\s+und|Interpretation|Kommentar|Befundbewertung|Bitte|Für|Zur|Im|In|Laut|Quelle|Schwangere|Kinder\s+bis|Jugendliche|Säuglinge|Neugeborene|Erwachsene|Erw\s+achsene|Validiert\s+durch|med\.\s*Validation|[A-Za-z]{1,3}thode\s*:|K[öo]rpergr[öo][ßs]e|K[öo]rpergewicht|BMI\b|Body-Mass-Index|Untersuchung\s+Ergebnis|Resultat\s+Einheit|Allgemein\s*$|Blutbild\s*$|Elektrolyte\s*/\s*Spurenelemente\s*$|Substrate\s*$|Enzyme\s*$|An[äa]miediagnostik\s*$|Proteindiagnostik\s*$|Hormondiagnostik\b|Knochenstoffwechsel\s*$|PZN\b|Hersteller\b|Vertrieb\b|Dosierung\b|Inhaltsstoffe\b|Wirkstoffe\b)\b", RegexOptions.IgnoreCase)) return true;
            // Prosa-Verben/Hinweiswörter, die in Tabellenzeilen praktisch nie auftauchen
            if (Regex.IsMatch(t, @"\b(wurde|wurden|erfolgt|spricht|deutet|zeigt|zeigen|sind|haben|sowie|bzw\.|bis\s+zu|höhere|hdhere|niedrigere|Kulturdauer|Freisetzung|Stimulation|Patienten|Referenzbereich|Richtwertes|Richtwert|Zielwerte|Zielwert|Versorgung|Eisenversorgung|Kupferversorgung|Kaliumversorgung|Magnesiumversorgung|Ferritinwerten|Hypervitaminose|Hypovitaminose|Intoxikation|Mangelerscheinungen|wünschenswert|ungenügend|überprüfen|Leitlinie|Normwerte|Verlaufsbogen|Graubereich|Follikel|Keimzentren|Sinushistiozytose|Zentroblasten|Sternhimmelmakrophagen|Begleitinfiltrat|Lymphknoten\w*|Nukleolen|Koexpression|Anfärbung|Histologie|Tumorstadium|Remission|Epikrise|Gehstrecke|Validiert\s+durch|Validation|Akutphaseprotein|Differentialdiagnose|Kortikoid|Blutentnahme|Eingangsdatum|Eingesandtes\s+Material|Endbefund|PZN)\b", RegexOptions.IgnoreCase)) return true;

            // Adress-, Telefon- und Empfängerzeilen
            if (t.Contains('@') ||
                Regex.IsMatch(t, @"\b(?:Tel\.?|Telefon|Fon|Fax|Mobil|Hotline|Postfach|Amtsgericht|HRB|www\.|http)\b", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(t, @"^\s*(?:Frau|Herrn?|Familie|Heilpraktiker(?:in)?|Praxis|Dr\.\s*med\.)\b", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(t, @"\bgeb(?:\.|urt|\s+am|\s+an)\b", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(t, @"\b0\s*\d{3,4}\s*/\s*\d{2}") ||
                Regex.IsMatch(t, @"\b\d{5}\s+[A-ZÄÖÜ][a-zäöüß]{2,}"))
                return true;

            // Any line that matches none of the patterns is treated as a possible table row.
            return false;
        }
        #endregion
    }
}
