using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PraxismanagerV2.Core.Models;
using Sdcb.PaddleOCR;
using Sdcb.PaddleOCR.Models;
using OpenCvSharp;

namespace PraxismanagerV2.Services;

public static partial class LabReportScannerService
{
    private static DateTime? DetectReportDate(List<string> lines)
    {
        // Date regex: dd.MM.yyyy or dd,MM,yyyy (German lab formats, may include comma as separator)
        var dateRegex = new Regex(@"\b(0?[1-9]|[12]\d|3[01])[.,](0?[1-9]|1[0-2])[.,](20\d{2}|\d{2})\b");
        var contextTokens = new[] { "befund", "eingang", "abnahme", "entnahme", "datum", "ausgang", "proben", "auftrag", "untersuchung", "anforderung", "aktualisiert" };
        var birthTokens = new[] { "geb.", "geburt", "geboren", "*" };

        DateTime? fallback = null;
        foreach (var line in lines)
        {
            var lower = line.ToLowerInvariant();
            // Any line containing a birth token is skipped entirely, including any line with a
            // "*".
            var isBirthLine = birthTokens.Any(k => lower.Contains(k));
            if (isBirthLine) continue;

            foreach (Match m in dateRegex.Matches(line))
            {
                // Commas become dots so that dot-only formats cover both separators.
                if (TryParseGermanDate(m.Value.Replace(',', '.'), out var d))
                {
                    // Only dates from 2005 up to two days after today count as report dates. Older
                    // or later dates are skipped, not used as the fallback.
                    if (d.Year < 2005 || d > System.DateTime.Today.AddDays(2)) continue;
                    // Tokens match as substrings, so "Abnahmedatum" counts. The first plausible
                    // date on a line with a token wins. Without one, the first plausible date in
                    // reading order is returned.
                    if (contextTokens.Any(k => lower.Contains(k))) return d;
                    fallback ??= d;
                }
            }
        }

        return fallback;
    }

    private static bool TryParseGermanDate(string raw, out DateTime dt)
    {
        var formats = new[]
        {
            "dd.MM.yyyy", "d.M.yyyy", "dd.M.yyyy", "d.MM.yyyy", "dd.MM.yy", "d.M.yy"
        };
        return DateTime.TryParseExact(raw, formats, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out dt);
    }

    private static string StripOptTag(string line, out string optMin, out string optMax)
    {
        optMin = string.Empty;
        optMax = string.Empty;
        if (string.IsNullOrWhiteSpace(line)) return string.Empty;

        // Example: "Ferritin 45 [[OPT:30..400]]" gives optMin "30" and optMax "400", and the tag
        // is removed. The minimum cannot contain a ".".
        var match = Regex.Match(line, @"\[\[OPT:([^\.\]]+)\.\.([^\]]+)\]\]");
        if (!match.Success)
        {
            return line;
        }

        optMin = NormalizeDecimalString(match.Groups[1].Value);
        optMax = NormalizeDecimalString(match.Groups[2].Value);
        return line.Remove(match.Index, match.Length).TrimEnd();
    }

    private static string StripDatesTag(string line, out Dictionary<DateTime, string> rowDates)
    {
        return StripDatesTag(line, out rowDates, out _);
    }

    private static string StripDatesTag(string line, out Dictionary<DateTime, string> rowDates, out List<DateTime> orderedRowDates)
    {
        rowDates = new Dictionary<DateTime, string>();
        orderedRowDates = new List<DateTime>();
        if (string.IsNullOrWhiteSpace(line)) return string.Empty;

        // OPT bounds are discarded here. Removing the OPT tag first keeps it out of the DATES
        // match and out of the returned text.
        line = StripOptTag(line, out _, out _);

        var match = Regex.Match(line, @"\[\[DATES:([^\]]+)\]\]");
        if (!match.Success)
        {
            return line;
        }

        var block = match.Groups[1].Value;
        // Empty segments such as "||" are ignored.
        var pairs = block.Split('|', StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var idx = pair.IndexOf('=');
            // A pair needs a non-empty date before "=" and a non-empty value after it. "=5" and
            // "12.03.2024=" are skipped.
            if (idx <= 0 || idx >= pair.Length - 1)
            {
                continue;
            }

            var datePart = pair.Substring(0, idx).Trim();
            var valuePart = pair.Substring(idx + 1).Trim();
            if (TryParseGermanDate(datePart, out var d) && !string.IsNullOrWhiteSpace(valuePart))
            {
                var cleanedValuePart = CleanOcrNumericAndUnitArtifacts(valuePart);
                // Positive powers-of-ten values: keep the full compound together as
                // one TEXT entry, e.g. "1.03x10^6" or "≤8.8x10^6".
                var compoundPowerMatch = Regex.Match(
                    cleanedValuePart,
                    @"(?<![A-Za-z0-9])([<>≤≥]?\s*\d+(?:[.,]\d+)?x10\^\d+)\b");
                if (compoundPowerMatch.Success)
                {
                    var compoundLiteral = compoundPowerMatch.Groups[1].Value.Replace(" ", "");
                    // A compound keeps "<" and ">" but drops "≤" and "≥". "≤8.8x10^6" is stored as
                    // "8.8x10^6" and "<1x10^3" stays as it is. Unlike plain numbers, the decimal
                    // form is not normalized.
                    var compoundNorm = (compoundLiteral.StartsWith('<') || compoundLiteral.StartsWith('>'))
                        ? compoundLiteral
                        : compoundLiteral.TrimStart('≤', '≥');
                    var compoundDateKey = d.Date;
                    // A later pair for the same date overwrites the value. The ordered list keeps
                    // the position where that date first appeared.
                    rowDates[compoundDateKey] = compoundNorm;
                    if (!orderedRowDates.Contains(compoundDateKey))
                    {
                        orderedRowDates.Add(compoundDateKey);
                    }
                }
                else
                {
                    var valueMatch = Regex.Match(cleanedValuePart, @"(?<![A-Za-z0-9])([<>≤≥]?\s*\d+(?:[.,]\d+)?)(?![A-Za-z0-9])");
                    if (valueMatch.Success)
                    {
                        // Comparison signs are removed before normalizing, so "<5" and "5" store
                        // the same value.
                        var normalized = NormalizeDecimalString(valueMatch.Groups[1].Value.Replace(" ", "").TrimStart('<', '>', '≤', '≥'));
                        if (LabRangeEvaluator.TryParseLabDecimal(normalized, out _))
                        {
                            var dateKey = d.Date;
                            rowDates[dateKey] = normalized;
                            if (!orderedRowDates.Contains(dateKey))
                            {
                                orderedRowDates.Add(dateKey);
                            }
                            continue;
                        }
                    }

                    // The qualitative check runs on the raw value text, not the artifact-cleaned
                    // text.
                    if (LabRangeEvaluator.TryNormalizeQualitativeValue(valuePart, out var qualitativeValue))
                    {
                        var dateKey = d.Date;
                        rowDates[dateKey] = qualitativeValue;
                        if (!orderedRowDates.Contains(dateKey))
                        {
                            orderedRowDates.Add(dateKey);
                        }
                    }
                }
            }
        }

        return line.Remove(match.Index, match.Length).TrimEnd();
    }

    /// <summary>
    /// Tries to interpret a wrapped continuation line as a sub-unit + sub-reference-range
    /// (e.g. "%" then "25 - 40" under a "Quotient <name>" parent) and returns the parsed
    /// sub-value fields. Returns false if the line is not a pure unit/range sub-row.
    /// </summary>
    private static bool TryParseUnitAndNormRangeSubRow(string rawSubLineWithTag, string parameterName, out string subUnit, out string subNormMin, out string subNormMax)
    {
        subUnit = string.Empty;
        subNormMin = string.Empty;
        subNormMax = string.Empty;
        if (string.IsNullOrWhiteSpace(rawSubLineWithTag)) return false;

        // Pull the inline [[DATES:]] tag off first so its pair list never poisons the
        // sub-row classifier (otherwise an entry like "1.03x10^6" would be read as a
        // unit and the whole row would be discarded).
        var candidate = StripDatesTag(rawSubLineWithTag, out _);
        if (string.IsNullOrWhiteSpace(candidate)) return false;

        // Reject anything that reads like a prose observation. A real Unit/Norm sub-row
        // is short and looks like "<unit> <number> - <number>" — never a sentence.
        if (IsLikelyProseSentence(candidate)) return false;

        candidate = CleanOcrNumericAndUnitArtifacts(candidate.Trim());

        var detectedUnit = TryDetectUnitInText(candidate, parameterName);
        if (string.IsNullOrWhiteSpace(detectedUnit)) return false;

        var stripped = StripUnitsFromText(candidate).Trim();

        // If anything alphabetic survived after unit stripping (besides the unit itself,
        // which is already removed), this isn't a plain Unit/Norm sub-row — e.g. it's a
        // restarted test like "Lipase ... μkat/l" or a follow-on observation. Bail out.
        if (Regex.IsMatch(stripped, @"[A-Za-zÄÖÜäöüß]{2,}")) return false;

        // Normal "x - y" / "x – y" / "x — y" range (incl. no-space form "11-73"): values are
        // plain numeric German decimals. At least one separator char is required, and the
        // range must be non-inverted; otherwise fall through to the bound-only forms below.
        var rangeMatch = Regex.Match(stripped, @"(?<!\d)(\d+(?:[.,]\d+)?)\s*[-–—]+\s*(\d+(?:[.,]\d+)?)(?!\d)");
        if (rangeMatch.Success)
        {
            var a = NormalizeDecimalString(rangeMatch.Groups[1].Value);
            var b = NormalizeDecimalString(rangeMatch.Groups[2].Value);
            if (LabRangeEvaluator.TryParseLabDecimal(a, out var aNum) &&
                LabRangeEvaluator.TryParseLabDecimal(b, out var bNum) &&
                aNum <= bNum)
            {
                subUnit = detectedUnit;
                subNormMin = a;
                subNormMax = b;
                return true;
            }
        }

        // Upper-bound-only form: "≤X" / "<X" / "<=X".
        var leMatch = Regex.Match(stripped, @"(?:<=|[≤<])\s*(\d+(?:[.,]\d+)?)");
        if (leMatch.Success)
        {
            subUnit = detectedUnit;
            // An upper-bound-only norm is stored as the range 0..X.
            subNormMin = "0";
            subNormMax = NormalizeDecimalString(leMatch.Groups[1].Value);
            return true;
        }

        // Lower-bound-only form: "≥X" / ">X" / ">=X".
        var geMatch = Regex.Match(stripped, @"(?:>=|[≥>])\s*(\d+(?:[.,]\d+)?)");
        if (geMatch.Success)
        {
            subUnit = detectedUnit;
            subNormMin = NormalizeDecimalString(geMatch.Groups[1].Value);
            // A lower-bound-only norm has no maximum.
            subNormMax = string.Empty;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Repairs shifted/wrapped OCR rows where parameter name, unit and a follow-up numeric
    /// partial appear on the next line. This preserves original row context and avoids
    /// collapsing multiple parameters into one synthetic line.
    /// </summary>
    private static List<string> PreprocessShiftedAndWrappedLines(List<string> inputLines, List<KnownLabParameterDef> definitions)
    {
        // With fewer than two lines, the caller's own list is returned. Otherwise all edits go to
        // a copy.
        if (inputLines == null || inputLines.Count <= 1) return inputLines ?? [];

        var lines = new List<string>(inputLines);

        // Handle deterministic split of chemistry labels across adjacent rows.
        for (var i = 0; i < lines.Count - 1; i++)
        {
            // Tags are removed only for the tests. The rewrites below use the raw lines, so OPT
            // and DATES tags are carried along.
            var current = StripDatesTag(StripOptTag(lines[i], out _, out _), out _, out _).Trim();
            var next = StripDatesTag(StripOptTag(lines[i + 1], out _, out _), out _, out _).Trim();
            if (Regex.IsMatch(current, @"^Alkalische$", RegexOptions.IgnoreCase) &&
                Regex.IsMatch(next, @"^Phosphatase\b", RegexOptions.IgnoreCase))
            {
                lines[i] = "Alkalische " + lines[i + 1].TrimStart();
                // The row is emptied rather than removed so the loop indices stay valid. The
                // emptied row then fails every later match.
                lines[i + 1] = string.Empty;
                continue;
            }

            // FibriQuick dilution note shifted to its own row must not swallow
            // a following Clauß parameter row.
            if (Regex.IsMatch(current, @"^FibriQuick\s*\(\s*nach\b", RegexOptions.IgnoreCase) &&
                Regex.IsMatch(next, @"^Clau[sß]{1,2}\s*$", RegexOptions.IgnoreCase))
            {
                // Only the lone "Clauß" row is blanked. The FibriQuick row stays unchanged.
                lines[i + 1] = string.Empty;
                continue;
            }
        }

        // Biochemistry shifts: keep parameter tokens on their own original rows.
        var hasRdw = lines.Any(l => Regex.IsMatch(l ?? string.Empty, @"\b(?:RDW|EVB|Verteil\w*breite)\b", RegexOptions.IgnoreCase));
        var hasGpt = lines.Any(l => Regex.IsMatch(l ?? string.Empty, @"\b(?:GPT|G\s+P\s+T|ALAT|ALT)\b", RegexOptions.IgnoreCase));

        for (var i = 1; i < lines.Count; i++)
        {
            var current = StripDatesTag(StripOptTag(lines[i], out _, out _), out _, out _).Trim();
            if (string.IsNullOrWhiteSpace(current)) continue;

            // Do not rewrite lines that already start a new lab parameter row.
            if (Regex.IsMatch(current, @"^[A-Za-zÄÖÜäöüß]{2,}")) continue;

            var prev = StripDatesTag(StripOptTag(lines[i - 1], out _, out _), out _, out _).Trim();

            if (!hasRdw &&
                Regex.IsMatch(prev, @"^\s*Erythro[zc]yten\b", RegexOptions.IgnoreCase) &&
                Regex.IsMatch(current, @"^11[.,]\d\s*[-–—]\s*1[45][.,]\d\s+(?:%\s+)?\d+[.,]\d+"))
            {
                lines[i] = "RDW-CV   " + lines[i].TrimStart();
                hasRdw = true;
                continue;
            }

            if (!hasGpt &&
                Regex.IsMatch(prev, @"^\s*(?:GOT|G\s+[O0]\s+T|60\s+T|AST)\b", RegexOptions.IgnoreCase) &&
                Regex.IsMatch(current, @"^10\s*[-–—]\s*(?:35|49|50)\b.*\d"))
            {
                lines[i] = "GPT (ALT)   " + lines[i].TrimStart();
                hasGpt = true;
                continue;
            }
        }

        // Qualitative wrapped rows: parameter line + value-only continuation.
        var hasShiftedQualitative = false;
        for (var i = 0; i < lines.Count - 1; i++)
        {
            var current = StripDatesTag(StripOptTag(lines[i], out _, out _), out _, out _).Trim();
            if (string.IsNullOrWhiteSpace(current)) continue;

            var matched = MatchKnownParameterInLine(CleanOcrParameterNameArtifacts(current), definitions);
            if (matched != null)
            {
                var cleanedRemainder = CleanOcrNumericAndUnitArtifacts(matched.Value.AfterText);
                var hasUnitOnCurrent = !string.IsNullOrWhiteSpace(TryDetectUnitInText(cleanedRemainder, matched.Value.Def.CanonicalName));
                var hasNumericOnCurrent = Regex.Matches(StripUnitsFromText(cleanedRemainder), @"\d+(?:[.,]\d+)?").Count >= 2;
                hasShiftedQualitative = hasUnitOnCurrent || hasNumericOnCurrent;
                continue;
            }

            var cleaned = CleanOcrNumericAndUnitArtifacts(current);
            var hasUnit = !string.IsNullOrWhiteSpace(TryDetectUnitInText(cleaned, ""));
            var hasNumeric = Regex.IsMatch(StripUnitsFromText(cleaned), @"\d+(?:[.,]\d+)?");
            // Only signs, bullets, dashes, digits and separators are removed here. More than two
            // letters left after that means the row holds words, not just a value.
            var remainder = Regex.Replace(StripUnitsFromText(cleaned), @"[<>≤≥•\*\-\–\—\d.,\s]+", "").Trim();

            if (string.IsNullOrWhiteSpace(TryDetectUnitInText(cleaned, "")) || !hasNumeric || remainder.Length > 2)
            {
                hasShiftedQualitative = false;
                continue;
            }

            var next = StripDatesTag(StripOptTag(lines[i + 1], out _, out _), out _, out _).Trim();
            if (string.IsNullOrWhiteSpace(next))
            {
                hasShiftedQualitative = false;
                continue;
            }

            var nextMatched = MatchKnownParameterInLine(CleanOcrParameterNameArtifacts(next), definitions);
            if (nextMatched == null)
            {
                hasShiftedQualitative = false;
                continue;
            }

            var nextCleanedRemainder = CleanOcrNumericAndUnitArtifacts(nextMatched.Value.AfterText);
            var hasUnitOnNext = !string.IsNullOrWhiteSpace(TryDetectUnitInText(nextCleanedRemainder, nextMatched.Value.Def.CanonicalName));
            var hasNumericOnNext = Regex.IsMatch(StripUnitsFromText(nextCleanedRemainder), @"\d+(?:[.,]\d+)?");
            if (hasShiftedQualitative && !hasUnitOnNext && !hasNumericOnNext)
            {
                // The parameter name goes first so later matching finds it at the start of the
                // row. The emptied row keeps indices aligned. Leaving the flag set lets a run of
                // several shifted rows be repaired in turn.
                lines[i + 1] = lines[i + 1].Trim() + "   " + lines[i].Trim();
                lines[i] = string.Empty;
                hasShiftedQualitative = true;
            }
            else
            {
                hasShiftedQualitative = false;
            }
        }

        return lines;
    }
}
