/*
 * Classifies laboratory readings against reference ranges and holds the observable data model of a
 * patient's lab matrix. TryParseLabDecimal parses text values, including powers of ten and values
 * carrying comparison signs. Evaluate then compares each value with a normal range and an optional
 * optimal range, and picks a status, arrow, tooltip and colours. Values that are not numbers go
 * through TryNormalizeQualitativeValue and TryEvaluateQualitative instead. LabParameterRow stores
 * one parameter's limits and its values keyed by the Id of a LabMeasurementColumn, and
 * IsRowEntirelyOptimal runs Evaluate over a row's visible columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PraxismanagerV2.Core.Models
{
    /// <summary>
    /// Display outcome of one evaluation. These defaults are what a caller gets when nothing can be
    /// judged, such as a blank value or a row without any parseable limit.
    /// </summary>
    public class LabEvaluationResult
    {
        /// <summary>
        /// Stays at the enum default unless one of the evaluation branches assigns it.
        /// </summary>
        public LabValueStatus Status { get; set; }
        public string Indicator { get; set; } = string.Empty; // e.g. "✓", "!", "↑", "↓"
        public string Tooltip { get; set; } = string.Empty;
        /// <summary>
        /// Colour values are passed through as given. The evaluator writes #RRGGBB strings, while
        /// the default background is the name Transparent.
        /// </summary>
        public string BadgeBackgroundHex { get; set; } = "Transparent";
        public string BadgeForegroundHex { get; set; } = "#6B7280";
        public string BorderHex { get; set; } = "#D1D5DB";
    }

    /// <summary>
    /// Stateless helpers: every method works only from its arguments, so results can be recomputed
    /// at any time from a row's stored strings.
    /// </summary>
    public static class LabRangeEvaluator
    {
        /// <summary>
        /// Solide Zahl- und Symbolbereinigung für Wertebereiche und Grenzwerte.
        /// Fängt wissenschaftliche Notation (z.B. "5 x 10^3" oder "10^6") fehlerfrei ab,
        /// entfernt Vergleichszeichen (<, >) am Textanfang (z.B. für <20 ng/ml) und ersetzt Dezimalkommas.
        /// </summary>
        public static bool TryParseLabDecimal(string? raw, out decimal result)
        {
            // result is zero on every false return.
            result = 0m;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            // Comparison signs are removed anywhere in the text, 'ca.' is dropped regardless of
            // case, and a comma becomes a dot so the invariant culture reads it as a decimal
            // separator. The <= and >= pairs are removed first so no lone '=' is left behind.
            // Example: '<20' gives '20' and '3,5' gives '3.5'.
            string cleaned = raw.Trim()
                .Replace("<=", "")
                .Replace(">=", "")
                .Replace("<", "")
                .Replace(">", "")
                .Replace("«", "")
                .Replace("»", "")
                .Replace("‹", "")
                .Replace("›", "")
                .Replace("≤", "")
                .Replace("≥", "")
                .Replace("ca.", "", StringComparison.OrdinalIgnoreCase)
                .Trim()
                .Replace(',', '.');

            // Matches an optional coefficient, an optional multiplication sign (x, X, *, ·) and
            // '10^exponent'. The pattern is anchored at both ends, so any other text around it
            // makes the match fail and falls through to plain parsing.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                cleaned, 
                @"^(?:(\d+(?:\.\d+)?)\s*(?:[xX\*·]\s*)?)?10\s*\^\s*([+-]?\d+)$");
            
            if (m.Success)
            {
                // Without a coefficient group, as in '10^6', the factor stays 1.
                decimal coef = 1m;
                if (m.Groups[1].Success)
                {
                    if (!decimal.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out coef))
                        return false;
                }
                if (!int.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int exponent))
                    return false;

                // Exponents outside -10..24 are rejected rather than computed.
                if (exponent < -10 || exponent > 24)
                    return false;

                try
                {
                    // The power is built by repeated multiplication or division by 10, so it stays
                    // a decimal. For '5 x 10^3' the loop gives 1000 and result 5000; for
                    // '2.5*10^-2' it gives 0.01 and result 0.025.
                    decimal powerVal = 1m;
                    if (exponent >= 0)
                    {
                        for (int i = 0; i < exponent; i++)
                            powerVal *= 10m;
                    }
                    else
                    {
                        for (int i = 0; i < -exponent; i++)
                            powerVal /= 10m;
                    }
                    // A large coefficient times a large power can exceed the decimal range; the
                    // catch turns that OverflowException into a false return.
                    result = coef * powerVal;
                    return true;
                }
                catch (OverflowException)
                {
                    return false;
                }
            }

            // Plain numbers take this path; NumberStyles.Any also accepts signs, surrounding
            // whitespace and group separators.
            return decimal.TryParse(cleaned, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Evaluates a single laboratory value against reference ranges, handling qualitative values
        /// like "negativ", "geformt", "nicht nachgewiesen" within the matrix/blood status logic.
        /// </summary>
        public static LabEvaluationResult Evaluate(string? rawValue, string? normMinStr, string? normMaxStr, string? optMinStr, string? optMaxStr, string unit = "")
        {
            // Returned untouched whenever nothing can be judged.
            var result = new LabEvaluationResult();

            if (string.IsNullOrWhiteSpace(rawValue))
                return result;

            // All five strings use the same parser, so limits may be written as '<20', '3,5' or '5
            // x 10^3' just like values.
            bool parseVal = TryParseLabDecimal(rawValue, out decimal val);
            bool parseNMin = TryParseLabDecimal(normMinStr, out decimal nMin);
            bool parseNMax = TryParseLabDecimal(normMaxStr, out decimal nMax);
            bool parseOMin = TryParseLabDecimal(optMinStr, out decimal oMin);
            bool parseOMax = TryParseLabDecimal(optMaxStr, out decimal oMax);

            // A range counts as present when at least one of its bounds parses; a missing bound
            // leaves that side open.
            bool hasNorm = parseNMin || parseNMax;
            bool hasOpt = parseOMin || parseOMax;

            // Qualitative handling is tried only when the value is not a number, so a numeric
            // value never goes through the word lists even if the limits are words.
            if (!parseVal)
            {
                // Qualitative Laborwerte (z.B. Stuhlkonsistenz, Geruch, Farbe, negativ/positiv)
                if (TryEvaluateQualitative(rawValue, normMinStr, normMaxStr, optMinStr, optMaxStr, out LabEvaluationResult qualResult))
                {
                    return qualResult;
                }

                // Kein auswertbarer numerischer Wert und keine qualitative Bedingung gefunden:
                // Wert wird schlicht neutral angezeigt, ohne negative Fehlermeldungen (wie („erwartet: Zahl“)).
                return result;
            }

            // 1. Also check if we have no limits at all
            if (!hasNorm && !hasOpt)
            {
                // A number with no numeric limit gets the default result.
                return result;
            }

            // The unit is appended with a leading space only when one is given.
            string unitSuffix = string.IsNullOrWhiteSpace(unit) ? "" : " " + unit;
            string trimmedRaw = rawValue?.TrimStart() ?? string.Empty;
            // A leading '<' or guillemet means the real value lies below the printed number, so a
            // value equal to the lower bound still counts as under it. '<=' is excluded because it
            // allows equality. Example: with normMin '20' and value '<20', val is 20, and 20 ==
            // nMin marks the value low.
            bool isBelowDisplay = (trimmedRaw.StartsWith('<') || trimmedRaw.StartsWith('«') || trimmedRaw.StartsWith('‹')) && !trimmedRaw.StartsWith("<=");
            // Mirror rule for '>' against the upper bounds.
            bool isAboveDisplay = (trimmedRaw.StartsWith('>') || trimmedRaw.StartsWith('»') || trimmedRaw.StartsWith('›')) && !trimmedRaw.StartsWith(">=");

            // Starts as in range; each parsed bound can only clear the flag.
            bool inNorm = true;
            bool isLowOutlier = false;

            if (parseNMin)
            {
                if (val < nMin || (isBelowDisplay && val == nMin))
                {
                    inNorm = false;
                    isLowOutlier = true;
                }
            }

            // Only inNorm is cleared here. A value flagged out of range with isLowOutlier still
            // false therefore crossed the upper bound, which selects the up arrow below.
            if (hasNorm && parseNMax)
            {
                if (val > nMax || (isAboveDisplay && val == nMax))
                {
                    inNorm = false;
                }
            }

            bool inOptimal = true;
            bool isOptLowOutlier = false;

            // The optimal range is checked the same way, with its own flags and independently of
            // the normal range.
            if (parseOMin)
            {
                if (val < oMin || (isBelowDisplay && val == oMin))
                {
                    inOptimal = false;
                    isOptLowOutlier = true;
                }
            }

            if (hasOpt && parseOMax)
            {
                if (val > oMax || (isAboveDisplay && val == oMax))
                {
                    inOptimal = false;
                }
            }

            // Branch order sets priority. Leaving the normal range comes first. Next, a value
            // inside the optimal range is Optimal. A value in norm but outside the optimal range
            // is Suboptimal. Missing an optimal range that has no normal range beside it is
            // OutOfRange. Last, an in-norm value without optimal limits is Optimal. Together these
            // cover every combination once at least one range exists.
            if (hasNorm && !inNorm)
            {
                result.Status = LabValueStatus.OutOfRange;
                result.Indicator = isLowOutlier ? "↓" : "↑";
                result.BadgeBackgroundHex = "#FEE2E2"; // Light red
                result.BadgeForegroundHex = "#DC2626"; // Red
                result.BorderHex = "#EF4444";
                // Tooltips quote the bounds as typed, not the parsed numbers.
                result.Tooltip = isLowOutlier 
                    ? $"Unterhalb Labor-Normbereich (< {normMinStr}{unitSuffix})" 
                    : $"Oberhalb Labor-Normbereich (> {normMaxStr}{unitSuffix})";
            }
            else if (hasOpt && inOptimal)
            {
                result.Status = LabValueStatus.Optimal;
                result.Indicator = "✓";
                result.BadgeBackgroundHex = "#DCFCE7"; // Light green
                result.BadgeForegroundHex = "#15803D"; // Dark green
                result.BorderHex = "#22C55E";
                result.Tooltip = $"Im ganzheitlichen Optimalbereich ({FormatRange(optMinStr, optMaxStr)}{unitSuffix})";
            }
            else if (hasOpt && !inOptimal && hasNorm && inNorm)
            {
                // Example: norm 3.5–5.0, optimal 4.0–4.8, value '3.8'. The value lies inside the
                // norm but below oMin, so it gets Suboptimal with a down arrow.
                result.Status = LabValueStatus.Suboptimal;
                result.Indicator = isOptLowOutlier ? "↓" : "↑";
                result.BadgeBackgroundHex = "#FEF3C7"; // Light amber/yellow
                result.BadgeForegroundHex = "#B45309"; // Dark amber/yellow
                result.BorderHex = "#F59E0B";
                result.Tooltip = isOptLowOutlier 
                    ? $"Suboptimal: In Labor-Norm, aber unter Optimalbereich (< {optMinStr}{unitSuffix})" 
                    : $"Suboptimal: In Labor-Norm, aber über Optimalbereich (> {optMaxStr}{unitSuffix})";
            }
            else if (hasOpt && !inOptimal && !hasNorm)
            {
                // Value is out of Optimal Range and there is NO Normbereich, so it maps to OutOfRange (Red Alert)
                result.Status = LabValueStatus.OutOfRange;
                // Without a normal range the optimal range is the only reference, so missing it is
                // shown in red.
                result.Indicator = isOptLowOutlier ? "↓" : "↑";
                result.BadgeBackgroundHex = "#FEE2E2";
                result.BadgeForegroundHex = "#DC2626";
                result.BorderHex = "#EF4444";
                result.Tooltip = isOptLowOutlier 
                    ? $"Unterhalb Optimalbereich (< {optMinStr}{unitSuffix})" 
                    : $"Oberhalb Optimalbereich (> {optMaxStr}{unitSuffix})";
            }
            else if (hasNorm && inNorm)
            {
                // Keine Optimalbereich-Angaben vorhanden, nur in Norm
                result.Status = LabValueStatus.Optimal;
                result.Indicator = "✓";
                result.BadgeBackgroundHex = "#DCFCE7";
                result.BadgeForegroundHex = "#15803D";
                result.BorderHex = "#22C55E";
                // FormatRange turns the limits into text such as '3.5 – 5.0' or '≥ 3.5'.
                result.Tooltip = $"Im Referenzbereich ({FormatRange(normMinStr, normMaxStr)}{unitSuffix})";
            }

            return result;
        }

        /// <summary>
        /// Maps a free-text finding to one canonical spelling, or returns false for anything not
        /// listed. Before matching, whitespace runs collapse to one space and the text is
        /// lowercased with the invariant culture, so '  Neg. ' and 'NEG.' both become 'negativ'.
        /// Canonical outputs keep their own casing, such as 'Spuren' and 'kein Nachweis', and the
        /// classification switches below compare against exactly those spellings.
        /// </summary>
        public static bool TryNormalizeQualitativeValue(string? raw, out string normalizedDisplay)
        {
            normalizedDisplay = string.Empty;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            string t = System.Text.RegularExpressions.Regex.Replace(raw.Trim(), @"\s+", " ").ToLowerInvariant();

            switch (t)
            {
                // Negative / Unauffällige Werte
                case "negativ":
                case "neg.":
                case "neg":
                case "ø":
                    normalizedDisplay = "negativ";
                    return true;

                case "nicht nachgewiesen":
                case "nicht nachweisbar":
                case "n. nachgewiesen":
                    normalizedDisplay = "nicht nachgewiesen";
                    return true;

                case "kein nachweis":
                case "keine":
                    normalizedDisplay = "kein Nachweis";
                    return true;

                case "unauffällig":
                case "unauffaellig":
                    normalizedDisplay = "unauffällig";
                    return true;

                case "norm":
                case "o.b.":
                case "o. b.":
                case "normal":
                case "ob":
                    normalizedDisplay = "normal";
                    return true;

                case "geformt":
                case "fest":
                case "weich - geformt":
                case "weich-geformt":
                    // The spaced and unspaced soft-formed spellings both yield 'weich-geformt';
                    // 'geformt' and 'fest' pass through as typed.
                    normalizedDisplay = t.Contains("weich") ? "weich-geformt" : t;
                    return true;

                case "braun":
                case "mittelbraun":
                case "dunkelbraun":
                case "hellbraun":
                    // Several groups return the lowered input itself, which is already the
                    // canonical spelling.
                    normalizedDisplay = t;
                    return true;

                case "(+)":
                case "+/-":
                case "(+/-)":
                case "±":
                    // All plus/minus notations become '(+)'.
                    normalizedDisplay = "(+)";
                    return true;

                case "schwach positiv":
                case "weich":
                case "grenzwertig":
                case "fraglich":
                    normalizedDisplay = t;
                    return true;

                case "spuren":
                    normalizedDisplay = "Spuren";
                    return true;

                case "vereinzelt":
                    normalizedDisplay = "vereinzelt";
                    return true;

                case "positiv":
                case "pos.":
                case "pos":
                    normalizedDisplay = "positiv";
                    return true;

                case "nachgewiesen":
                    normalizedDisplay = "nachgewiesen";
                    return true;

                case "auffällig":
                case "auffaellig":
                    normalizedDisplay = "auffällig";
                    return true;

                case "pathologisch":
                    normalizedDisplay = "pathologisch";
                    return true;

                case "erhoeht":
                case "erhöht":
                    normalizedDisplay = "erhöht";
                    return true;

                case "leicht erhöht":
                case "leicht erhoeht":
                    normalizedDisplay = "leicht erhöht";
                    return true;

                case "maessig erhoeht":
                case "mäßig erhöht":
                    normalizedDisplay = "mäßig erhöht";
                    return true;

                case "deutlich erhöht":
                case "stark erhoeht":
                case "stark erhöht":
                case "deutlich erhoeht":
                    normalizedDisplay = "stark erhöht";
                    return true;

                case "++++":
                case "+++":
                case "++":
                case "+":
                    // Plus grades keep their count of plus signs.
                    normalizedDisplay = t;
                    return true;

                case "maessig":
                case "mäßig":
                    normalizedDisplay = "mäßig";
                    return true;

                case "flüssig":
                case "wässrig":
                case "schwarz":
                case "rötlich":
                case "hart":
                case "rot":
                case "breig":
                case "fettglänzend":
                case "breiig":
                case "blutig":
                case "reichlich":
                case "schleimig":
                case "teerartig":
                case "acholisch":
                case "fluessig":
                case "waessrig":
                case "schaumig":
                case "grünlich":
                case "gelblich":
                case "entfärbt":
                case "massenhaft":
                case "lehmfarben":
                case "schafskotartig":
                    // Transliterated spellings are rewritten, e.g. 'fluessig' becomes 'flüssig'
                    // and 'breig' becomes 'breiig'; other words stay lowered as they are.
                    normalizedDisplay = t.Replace("breig", "breiig").Replace("fluessig", "flüssig").Replace("waessrig", "wässrig");
                    return true;

                default:
                    // Any other text, including numbers, is not treated as qualitative.
                    return false;
            }
        }

        /// <summary>
        /// Canonical findings that count as unremarkable. Matching is case-sensitive, so entries
        /// must equal the output of TryNormalizeQualitativeValue exactly.
        /// </summary>
        private static bool IsNormalQualitativeCanonical(string canonical)
        {
            switch (canonical)
            {
                case "negativ":
                case "geformt":
                case "nicht nachgewiesen":
                case "kein Nachweis":
                case "weich-geformt":
                case "unauffällig":
                case "mittelbraun":
                case "dunkelbraun":
                case "normal":
                case "fest":
                case "braun":
                case "hellbraun":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Borderline findings, shown in amber. A recognized canonical value in neither list is
        /// treated as abnormal by TryEvaluateQualitative.
        /// </summary>
        private static bool IsSuboptimalQualitativeCanonical(string canonical)
        {
            switch (canonical)
            {
                case "(+)":
                case "grenzwertig":
                case "schwach positiv":
                case "Spuren":
                case "vereinzelt":
                case "fraglich":
                case "weich":
                case "leicht erhöht":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Judges a qualitative value in tiers. A value equal to the normalized normMax or normMin
        /// text counts as normal, so a row whose reference is 'positiv' shows 'pos' in green.
        /// Otherwise the fixed normal list gives Optimal, the borderline list gives Suboptimal, and
        /// any other recognized word gives OutOfRange. Returns false only when the value is not a
        /// recognized word, and Evaluate then returns its default result.
        /// </summary>
        private static bool TryEvaluateQualitative(string? rawValue, string? normMinStr, string? normMaxStr, string? optMinStr, string? optMaxStr, out LabEvaluationResult result)
        {
            result = new LabEvaluationResult();

            if (!TryNormalizeQualitativeValue(rawValue, out string rawEval)) return false;

            // '—' from FormatRange means no normal limits were given, so the optimal range text is
            // used instead. If that is also '—', the tooltips drop the reference part.
            string rangeStr = FormatRange(normMinStr, normMaxStr);
            if (rangeStr == "—") rangeStr = FormatRange(optMinStr, optMaxStr);

            bool matchesNormBound = false;
            // normMin is consulted whenever normMax does not normalize or does not match; both
            // comparisons ignore case.
            if (TryNormalizeQualitativeValue(normMaxStr, out string maxEval) && string.Equals(rawEval, maxEval, StringComparison.OrdinalIgnoreCase))
            {
                matchesNormBound = true;
            }
            else if (TryNormalizeQualitativeValue(normMinStr, out string minEval))
            {
                if (string.Equals(rawEval, minEval, StringComparison.OrdinalIgnoreCase))
                    matchesNormBound = true;
            }

            if (matchesNormBound || IsNormalQualitativeCanonical(rawEval))
            {
                result.Status = LabValueStatus.Optimal;
                result.Indicator = "✓";
                result.BadgeBackgroundHex = "#DCFCE7";
                result.BadgeForegroundHex = "#15803D";
                result.BorderHex = "#22C55E";
                result.Tooltip = rangeStr != "—" ? $"Unauffälliger Befund (Referenz: {rangeStr})" : "Unauffälliger Befund (im Normbereich)";
                return true;
            }

            if (IsSuboptimalQualitativeCanonical(rawEval))
            {
                result.Status = LabValueStatus.Suboptimal;
                // Qualitative results use '!' instead of an arrow.
                result.Indicator = "!";
                result.BadgeBackgroundHex = "#FEF3C7";
                result.BadgeForegroundHex = "#B45309";
                result.BorderHex = "#F59E0B";
                result.Tooltip = rangeStr != "—" ? $"Grenzwertiger / leicht auffälliger Befund (Referenz: {rangeStr})" : "Grenzwertiger / leicht auffälliger Befund";
                return true;
            }

            result.Status = LabValueStatus.OutOfRange;
            result.Indicator = "!";
            result.BadgeBackgroundHex = "#FEE2E2";
            result.BadgeForegroundHex = "#DC2626";
            result.BorderHex = "#EF4444";
            result.Tooltip = rangeStr != "—" ? $"Auffälliger Befund außerhalb der Norm (Referenz: {rangeStr})" : "Auffälliger / positiver Befund";
            return true;
        }

        /// <summary>
        /// Formats a range string like "3.5 – 5.0" or "≥ 3.5" or "≤ 5.0".
        /// </summary>
        public static string FormatRange(string? min, string? max)
        {
            // Blank or whitespace-only bounds count as absent.
            bool hasMin = !string.IsNullOrWhiteSpace(min);
            bool hasMax = !string.IsNullOrWhiteSpace(max);

            if (hasMin && hasMax)
            {
                // With both bounds present, the texts are joined with an en dash without parsing,
                // so word limits appear as typed.
                return $"{min!.Trim()} – {max!.Trim()}";
            }
            if (hasMin)
            {
                string mTrim = min!.Trim();
                // A single bound that is not numeric, such as 'negativ', is shown alone. A numeric
                // one gets ≥ or ≤ but keeps its original text, so '3,5' shows as '≥ 3,5'.
                if (!TryParseLabDecimal(mTrim, out _))
                    return mTrim;
                return $"≥ {mTrim}";
            }
            if (hasMax)
            {
                string xTrim = max!.Trim();
                if (!TryParseLabDecimal(xTrim, out _))
                    return xTrim;
                return $"≤ {xTrim}";
            }
            // This em dash is the no-range marker that TryEvaluateQualitative compares against.
            return "—";
        }

        /// <summary>
        /// Determines if all values in a parameter row are entirely optimal (no OutOfRange or Suboptimal values),
        /// and has at least one optimal value to justify hiding.
        /// </summary>
        public static bool IsRowEntirelyOptimal(LabParameterRow row, IEnumerable<LabMeasurementColumn>? columns)
        {
            // A row without values never qualifies for hiding.
            if (row == null || row.Values == null || row.Values.Count == 0) return false;

            // A null column list means no filtering. Otherwise only visible columns with an Id are
            // checked, in column order, and ids absent from the row's dictionary are skipped. A
            // non-null but empty list checks nothing and yields false.
            var activeColIds = columns?
                .Where(c => c != null && !c.IsHidden && !string.IsNullOrEmpty(c.Id))
                .Select(c => c.Id)
                .ToList();

            var valuesToCheck = activeColIds == null
                ? row.Values.Values
                : activeColIds.Where(id => row.Values.ContainsKey(id)).Select(id => row.Values[id]);

            bool hasAnyOptimal = false;

            foreach (var v in valuesToCheck)
            {
                // Blank cells neither block hiding nor justify it.
                if (string.IsNullOrWhiteSpace(v)) continue;

                var eval = Evaluate(v, row.NormMin, row.NormMax, row.OptMin, row.OptMax, row.Unit);
                // Any OutOfRange, Suboptimal or Neutral value stops the scan with false.
                if (eval.Status == LabValueStatus.OutOfRange || eval.Status == LabValueStatus.Suboptimal || eval.Status == LabValueStatus.Neutral)
                {
                    return false;
                }
                if (eval.Status == LabValueStatus.Optimal)
                {
                    hasAnyOptimal = true;
                }
            }

            // Example: norm 3.5–5.0 with visible cells '4.2' and '' gives Optimal and then a skip,
            // so the result is true. A row whose checked cells are all blank gives false.
            return hasAnyOptimal;
        }
    }

    /// <summary>
    /// Represents a measurement column (date-based snapshot) in a flexible, autosaving laboratory histogram.
    /// </summary>
    public class LabMeasurementColumn : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// Each instance gets a fresh GUID as 32 hex digits. Rows use this Id as the key in their
        /// Values dictionary, so changing it leaves existing row values under the old key.
        /// </summary>
        private string _id = Guid.NewGuid().ToString("N");
        private DateTime _date = DateTime.Today;
        private string _label = string.Empty;
        private bool _isCollapsed;
        private bool _isHidden;

        public string Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        public DateTime Date
        {
            get => _date;
            set
            {
                // SetProperty returns true only on a real change, so the notifications for the
                // computed date texts fire only then.
                if (SetProperty(ref _date, value))
                {
                    OnPropertyChanged(nameof(DisplayDate));
                    OnPropertyChanged(nameof(HeaderTitle));
                }
            }
        }

        public string Label
        {
            get => _label;
            set
            {
                // HeaderTitle and HasLabel are computed from Label, so bindings are told to
                // re-read them.
                if (SetProperty(ref _label, value))
                {
                    OnPropertyChanged(nameof(HeaderTitle));
                    OnPropertyChanged(nameof(HasLabel));
                }
            }
        }

        public bool IsCollapsed
        {
            get => _isCollapsed;
            set => SetProperty(ref _isCollapsed, value);
        }

        /// <summary>
        /// IsRowEntirelyOptimal leaves hidden columns out of its check.
        /// </summary>
        public bool IsHidden
        {
            get => _isHidden;
            set => SetProperty(ref _isHidden, value);
        }

        /// <summary>
        /// Computed display properties are excluded from JSON, so only the backing properties are
        /// stored. The custom formats give day, month and year separated by dots, with a four- or
        /// two-digit year.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayDate => Date.ToString("dd.MM.yyyy");

        [System.Text.Json.Serialization.JsonIgnore]
        public string ShortDisplayDate => Date.ToString("dd.MM.yy");

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasLabel => !string.IsNullOrWhiteSpace(Label);

        /// <summary>
        /// A label, when present, is appended in parentheses after the date.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string HeaderTitle => string.IsNullOrWhiteSpace(Label) ? Date.ToString("dd.MM.yyyy") : $"{Date:dd.MM.yyyy} ({Label})";
    }

    /// <summary>
    /// Represents a single parameter row (e.g. Kalium, Calcium) in the flexible, autosaving laboratory matrix.
    /// </summary>
    public class LabParameterRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// Ids default to a fresh GUID as for columns. New rows start in category 'Allgemein' with
        /// an empty name, unit and limits.
        /// </summary>
        private string _id = Guid.NewGuid().ToString("N");
        private string _category = "Allgemein";
        private string _name = string.Empty;
        private string _unit = string.Empty;
        private string _normMin = string.Empty;
        private string _normMax = string.Empty;
        private string _optMin = string.Empty;
        private string _optMax = string.Empty;
        private Dictionary<string, string> _values = new();

        public string Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        public string Category
        {
            get => _category;
            set => SetProperty(ref _category, value);
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string Unit
        {
            get => _unit;
            set => SetProperty(ref _unit, value);
        }

        public string NormMin
        {
            get => _normMin;
            set
            {
                // The limit setters also notify the matching range text property, which
                // FormatRange recomputes on each read.
                if (SetProperty(ref _normMin, value))
                {
                    OnPropertyChanged(nameof(NormRangeDisplay));
                }
            }
        }

        public string NormMax
        {
            get => _normMax;
            set
            {
                if (SetProperty(ref _normMax, value))
                {
                    OnPropertyChanged(nameof(NormRangeDisplay));
                }
            }
        }

        public string OptMin
        {
            get => _optMin;
            set
            {
                if (SetProperty(ref _optMin, value))
                {
                    OnPropertyChanged(nameof(OptRangeDisplay));
                }
            }
        }

        public string OptMax
        {
            get => _optMax;
            set
            {
                if (SetProperty(ref _optMax, value))
                {
                    OnPropertyChanged(nameof(OptRangeDisplay));
                }
            }
        }

        /// <summary>
        /// Stores values keyed by LabMeasurementColumn.Id.
        /// </summary>
        public Dictionary<string, string> Values
        {
            get => _values;
            // Null assignments become an empty dictionary, so Values is never null after the
            // setter. Adding or editing entries in place raises no change notification; only
            // assigning a new dictionary does.
            set => SetProperty(ref _values, value ?? new Dictionary<string, string>());
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public string NormRangeDisplay => LabRangeEvaluator.FormatRange(NormMin, NormMax);

        [System.Text.Json.Serialization.JsonIgnore]
        public string OptRangeDisplay => LabRangeEvaluator.FormatRange(OptMin, OptMax);
    }

    /// <summary>
    /// Root container for flexible, dynamic laboratory histograms.
    /// </summary>
    public class PatientLabSheetData
    {
        /// <summary>
        /// Plain properties without change notification, unlike the column and row classes.
        /// </summary>
        public bool HideOptimalValues { get; set; } = false;
        public List<LabMeasurementColumn> Columns { get; set; } = new();
        public List<LabParameterRow> Rows { get; set; } = new();

        public string TherapistNotes { get; set; } = string.Empty;
        public bool IncludeNotesInPdf { get; set; } = true;
        public bool IncludeOptimalRangeInPdf { get; set; } = true;

        /// <summary>
        /// The chart flag and the PNG byte map are JsonIgnore, so they are not saved and come back
        /// with these defaults after loading.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IncludeChartsInPdf { get; set; } = false;
        [System.Text.Json.Serialization.JsonIgnore]
        public Dictionary<string, byte[]> ChartPngBytesByRowId { get; set; } = new();
    }

    /// <summary>
    /// Spezialisierte Vorlage für einen wählbaren Aufstockungs-Ergänzungs-Baukasten.
    /// </summary>
    public class LabTemplatePreset
    {
        /// <summary>
        /// Init-only properties, so a preset is filled once through an object initializer; its
        /// Parameters list and rows themselves stay mutable.
        /// </summary>
        public string Key { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public List<LabParameterRow> Parameters { get; init; } = new();
    }
}
