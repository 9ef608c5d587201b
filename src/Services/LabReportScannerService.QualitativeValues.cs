/*
 * Parses lab report lines in two ways: it reads a qualitative result with its reference from text,
 * and it repairs numeric results and ranges whose decimal commas were lost.
 * TryExtractQualitativeValueAndRange takes the norm from a second text token, then from the
 * parameter definition, then from a fallback chosen by which family the value belongs to.
 * RepairRangeDecimalsIfNeeded works on ref parameters, so the caller gets back both the corrected
 * numbers and their German-formatted strings. It corrects the range bounds first and then checks
 * the measured value against the corrected range. Each rescaling divides by 10 or 100 and is kept
 * only if the result lands inside a tolerance band.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services;

public static partial class LabReportScannerService
{
    /// <summary>
    /// Erkennt qualitative Laborwerte (z. B. positiv/negativ, Farbe, Konsistenz) im Text
    /// und ermittelt dazu die Norm aus dem Text oder der Parameterdefinition.
    /// </summary>
    private static bool TryExtractQualitativeValueAndRange(string cleaned, KnownLabParameterDef? def, out string value, out string normMin, out string normMax)
    {
        // The outs are set to empty first so every false return leaves them empty.
        value = string.Empty;
        normMin = string.Empty;
        normMax = string.Empty;

        if (string.IsNullOrWhiteSpace(cleaned)) return false;

        // 1) OHNE expliziten Trenner: Wert mit Text, dann Norm mit Text
        var matches = QualitativeTokenRegex.Matches(cleaned);
        // With two or more tokens, the first is the value and the second is the norm, and any
        // further tokens are ignored. If either token fails to normalize, the method returns false
        // and does not try the single-token branch.
        if (matches.Count >= 2)
        {
            if (LabRangeEvaluator.TryNormalizeQualitativeValue(matches[0].Groups[1].Value, out var val) && 
                LabRangeEvaluator.TryNormalizeQualitativeValue(matches[1].Groups[1].Value, out var norm))
            {
                value = val;
                normMin = string.Empty;
                normMax = norm;
                return true;
            }
        } 
        // 2) OHNE RANGE: Wert kommt ohne Normangabe im Text
        else if (matches.Count == 1)
        {
            // Without a parameter definition, a lone token is only accepted if it normalizes to
            // one of these six generic findings. This stops arbitrary words from counting as
            // results.
            bool isValid = LabRangeEvaluator.TryNormalizeQualitativeValue(matches[0].Groups[1].Value, out var val) && 
                           (def != null || val is "negativ" or "positiv" or "nicht nachgewiesen" or "nachgewiesen" or "unauffällig" or "auffällig");
            
            if (isValid)
            {
                value = val;
                // The definition's NormMax takes priority. Otherwise the fallback picks "fest" for
                // consistency terms, "braun" for colour terms, and "negativ" for everything else.
                normMin = def?.NormMin ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(def?.NormMax)) {
                    normMax = def.NormMax;
                } else if (val is "fest" or "hart" or "geformt" or "flüssig" or "wässrig" or "weich-geformt" or "weich" or "breiig" or "schafskotartig") {
                    normMax = "fest";
                } else if (val is "braun" or "mittelbraun" or "dunkelbraun" or "hellbraun" or "teerartig" or "acholisch" or "schwarz" or "rötlich" or "rot" or "grünlich" or "gelblich" or "entfärbt" or "lehmfarben") {
                    normMax = "braun";
                } else {
                    normMax = "negativ";
                }
                return true;
            }
        }

        return false;
    }
    /// <summary>Korrigiert fehlende Dezimalkommata in Messwert und Normbereich.</summary>
    private static void RepairRangeDecimalsIfNeeded(
        ref decimal measuredVal,
        ref string valueStr,
        ref string normMinStr,
        ref string normMaxStr,
        KnownLabParameterDef? def)
    {
        // Wenn Potenzen (10^6) im Wert sind, ist die Skalierung bereits ann. richtig.
        if (valueStr.Contains("10^", StringComparison.Ordinal) || 
            normMinStr.Contains("10^", StringComparison.Ordinal) || 
            normMaxStr.Contains("10^", StringComparison.Ordinal))
        {
            // Ranges written with powers of ten are left unchanged.
            return;
        }
        var cultureDe = CultureInfo.GetCultureInfo("de-DE");

        // A bound that does not parse counts as absent. That absence decides which of the
        // correction paths below applies.
        var hasMin = LabRangeEvaluator.TryParseLabDecimal(normMinStr, out var rawMin);
        var hasMax = LabRangeEvaluator.TryParseLabDecimal(normMaxStr, out var rawMax);

        // 1) Nur Normuntergrenze vorhanden: Messwert ohne Komma bei Norm mit Komma
        if (hasMin && !hasMax)
        {
            // Example with only a lower bound "3,5" and value "42": 42 is at least 17.5, and 4.2
            // lies within 1.575..7.7, so the value becomes 4.2 ("4,2"). Once only a lower bound is
            // known, the method always returns here.
            if (!valueStr.Contains(',') && normMinStr.Contains(',') && rawMin > 0m &&
                measuredVal >= rawMin * 5.0m)
            {
                var corrected = measuredVal / 10.0m;
                if (corrected >= rawMin * 0.45m && corrected <= rawMin * 2.2m)
                {
                    measuredVal = corrected;
                    valueStr = corrected.ToString("0.0", cultureDe);
                }
            }
            return;
        }
        if (!hasMin || !hasMax) return;

        // 2) Analyt-spezifische Maßstab-Korrektur bei Prozent/Größen-Werten
        // Zellzahlen in G/L sind bereits korrekt skaliert.
        var hasIntegerScaleValue = measuredVal >= rawMin * 0.5m && measuredVal <= rawMax * 1.5m && valueStr.Contains(',');
        // A measured value that already has a comma and lies within 0.5×min..1.5×max blocks range
        // rescaling. So do G/L parameters that are not "absolut" with a max between 0.8 and 85.
        var isCellCount = def != null && 
                          string.Equals(def.DefaultUnit, "G/L", StringComparison.OrdinalIgnoreCase) &&
                          !def.CanonicalName.Contains("absolut", StringComparison.OrdinalIgnoreCase) &&
                          rawMax >= 0.8m && rawMax <= 85m;

        if (def != null && !hasIntegerScaleValue && !isCellCount)
        {
            // Normbereich ohne Komma gegen die Referenz der Parameterdefinition prüfen und ggf. skalieren
            if (!normMinStr.Contains(',') && !normMaxStr.Contains(',') &&
                LabRangeEvaluator.TryParseLabDecimal(def.NormMax, out var refMax) && refMax > 0m)
            {
                // Example with a definition NormMax of 10 and a text range of 40–110: 40 > 32 and
                // 110 > 50, so the candidate is 4.0–11.0. It is kept because 11 lies in 5..18 and
                // 4 < 11.
                if (rawMin > refMax * 3.2m && rawMax > refMax * 5.0m)
                {
                    var cMin = rawMin / 10.0m;
                    var cMax = rawMax / 10.0m;
                    if (cMax >= refMax * 0.5m && cMax <= refMax * 1.8m && cMin < cMax)
                    {
                        rawMin = cMin;
                        rawMax = cMax;
                        normMinStr = rawMin.ToString("0.0", cultureDe);
                        normMaxStr = rawMax.ToString("0.0", cultureDe);
                    }
                }
                else if (rawMin == 0m && rawMax > refMax * 5.0m)
                {
                    var cMax1 = rawMax / 10.0m;
                    var cMax2 = rawMax / 100.0m;
                    if (cMax1 >= refMax * 0.5m && cMax1 <= refMax * 1.8m)
                    {
                        rawMax = cMax1;
                        normMaxStr = rawMax.ToString("0.0", cultureDe);
                    }
                    else if (cMax2 >= refMax * 0.5m && cMax2 <= refMax * 1.8m)
                    {
                        rawMax = cMax2;
                        normMaxStr = rawMax.ToString("0.00", cultureDe);
                    }
                }
            }
        }

        // A lower bound above the upper one is read as a lost comma in the lower bound. Example:
        // 35–5,5 with a reference min of 0.4 gives candidates 3.5 and 0.35, and 0.35 wins because
        // it is closer.
        if (rawMin > rawMax && !normMinStr.Contains(','))
        {
            var cM1 = rawMin / 10.0m;
            var cM2 = rawMin / 100.0m;
            var shouldUseCM2 = false;
            if (cM1 < rawMax && cM2 < rawMax && def != null && LabRangeEvaluator.TryParseLabDecimal(def.NormMin, out var refMin) && refMin > 0m)
            {
                shouldUseCM2 = Math.Abs(cM2 - refMin) < Math.Abs(cM1 - refMin);
            }

            if (shouldUseCM2 && cM2 > 0m)
            {
                normMinStr = cM2.ToString("0.00", cultureDe);
                rawMin = cM2;
            }
            else if (cM1 < rawMax && cM1 > 0m)
            {
                normMinStr = cM1.ToString("0.0", cultureDe);
                rawMin = cM1;
            }
            else if (cM2 < rawMax && cM2 > 0m)
            {
                normMinStr = cM2.ToString("0.00", cultureDe);
                rawMin = cM2;
            }
        }

        // This is true when the raw max is already closer to the definition's max than a tenth of
        // it would be. In that case the max is kept.
        var correctMaxIsInRange = def != null &&
                                  LabRangeEvaluator.TryParseLabDecimal(def.NormMax, out var defMaxParsed) &&
                                  defMaxParsed > 0m &&
                                  Math.Abs(rawMax - defMaxParsed) < Math.Abs(rawMax / 10.0m - defMaxParsed);

        if (!normMaxStr.Contains(',') && rawMax >= 100m && !correctMaxIsInRange)
        {
            // The number of decimals in the lower bound decides whether the max is divided by 10
            // or by 100. The integer case is allowed only for a min of 10–16, a max of 135–185 and
            // a measured value of at most 22.
            var minDecimals = normMinStr.Contains(',') ? normMinStr.Split(',')[1].Length : 0;
            if (minDecimals == 1 || (minDecimals == 0 && rawMin >= 10m && rawMin <= 16m && rawMax >= 135m && rawMax <= 185m && measuredVal <= 22m))
            {
                var cMax = rawMax / 10.0m;
                var isMeasSuspicious = measuredVal <= cMax * 2.5m || 
                                       (!valueStr.Contains(',') && (measuredVal / 10.0m) <= cMax * 2.0m);
                // Example with a min of "4,5", max "110" and a measured value of 7: the candidate
                // is 11. The value 7 is at most 27.5, and 110/4.5 ≈ 24 > 8, so the max becomes
                // 11.0.
                if (cMax > rawMin && isMeasSuspicious && (rawMax / Math.Max(1.0m, rawMin) > 8.0m))
                {
                    normMaxStr = cMax.ToString("0.0", cultureDe);
                    rawMax = cMax;
                }
            }
            else if (minDecimals == 2)
            {
                var cMax = rawMax / 100.0m;
                var isMeasSuspicious = measuredVal <= cMax * 2.5m || 
                                       (!valueStr.Contains(',') && (measuredVal / 100.0m) <= cMax * 2.0m);
                if (cMax > rawMin && isMeasSuspicious && (rawMax / Math.Max(0.1m, rawMin) > 50.0m))
                {
                    normMaxStr = cMax.ToString("0.00", cultureDe);
                    rawMax = cMax;
                }
            }
        }

        // 3) Messwert-bezogene Skalierung; Enzyme mit ganzzahligem Normbereich ab 35 bleiben unverändert.
        var measuredContradictsScaling = 
            !normMinStr.Contains(',') && !normMaxStr.Contains(',') && rawMax >= 35m && def != null &&
            Regex.IsMatch(def.CanonicalName, "Phosphatase|Gamma-GT|GOT|GPT|LDH|Creatin-Kinase|^CK\\b|Amylase|Lipase", RegexOptions.IgnoreCase);

        // Whole-number ranges from 35 upward for the listed enzymes are not treated as a sign of
        // lost decimals. For everything else, a comma-free value above 1.8× the max is a candidate
        // for rescaling.
        if (!valueStr.Contains(',') && !measuredContradictsScaling && rawMax > 0m && 
            measuredVal > rawMax * 1.8m)
        {
            var cMeas1 = measuredVal / 10.0m;
            var cMeas2 = measuredVal / 100.0m;

            // Extreme Abweichung (mehr als 4,5-fach über Norm)
            if (measuredVal > rawMax * 4.5m)
            {
                // Example with a range of 3,5–5,5 and a measured value of 52: 52 > 24.75, and 5.2
                // lies in 1.575..10.175, so the value becomes 5.2. Each successful rescale returns
                // immediately.
                if (cMeas1 >= rawMin * 0.45m && cMeas1 <= rawMax * 1.85m)
                {
                    measuredVal = cMeas1;
                    valueStr = cMeas1.ToString("0.0", cultureDe);
                    return;
                }
                if (cMeas2 >= rawMin * 0.45m && cMeas2 <= rawMax * 1.85m)
                {
                    measuredVal = cMeas2;
                    valueStr = cMeas2.ToString("0.00", cultureDe);
                    return;
                }
            }
            // Mäßige Abweichung
            else if (rawMin > 0m && rawMax > rawMin)
            {
                // Nur korrigieren, wenn die Norm ein Komma enthält oder der Normbereich eng ist
                if (normMinStr.Contains(',') || normMaxStr.Contains(',') || rawMin >= rawMax * 0.55m)
                {
                    // In the moderate case the band is narrower (0.85×min..1.15×max). It is tried
                    // only when the range has a comma or is tight, meaning the min is at least 55%
                    // of the max.
                    if (cMeas1 >= rawMin * 0.85m && cMeas1 <= rawMax * 1.15m)
                    {
                        measuredVal = cMeas1;
                        valueStr = cMeas1.ToString("0.0", cultureDe);
                        return;
                    }
                    if (cMeas2 >= rawMin * 0.85m && cMeas2 <= rawMax * 1.15m)
                    {
                        measuredVal = cMeas2;
                        valueStr = cMeas2.ToString("0.00", cultureDe);
                    }
                }
            }
        }
    }
}
