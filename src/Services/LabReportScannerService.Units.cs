/*
 * Holds the unit and parameter-name helpers of the lab report scanner. InferUnitFromScaleIfNeeded
 * guesses a missing or doubtful unit from the parameter name and the size of a number.
 * AreUnitsEquivalent compares units after CanonicalizeUnitForComparison folds spelling variants
 * into one key. IsOptimalRangeCompatible uses that comparison and also checks that scanned optimal
 * bounds fit the reference bounds. TryConvertLabValue takes a factor from
 * TryGetUnitConversionFactor and formats the result with a German decimal comma.
 * MatchKnownParameterInLine finds which known parameter a text line starts with, trying exact
 * synonyms first and then Levenshtein-based fuzzy matches, and returns the rest of the line for
 * value parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services;

public static partial class LabReportScannerService
{
    /// <summary>
    /// Returns a unit judged from the parameter name and the magnitude of its upper reference
    /// limit, or of the value when there is no usable limit; where no rule applies it returns
    /// currentUnit unchanged, which may be empty.
    /// </summary>
    private static string InferUnitFromScaleIfNeeded(string canonicalName, string currentUnit, string normMaxStr, string valStr)
    {
        // All name rules below are substring tests on this lower-cased name, except the few that
        // use exact equality, so any name containing a listed fragment takes that rule.
        string n = canonicalName.ToLowerInvariant();

        // Enzyme names are answered with U/L before any number is parsed, so their magnitude never
        // matters and an existing unit is replaced.
        if (n.Contains("alkalische phosphatase") || n.Contains("got") || n.Contains("gpt") || n.Contains("gamma-gt") || n.Contains("ldh") || n.Contains("amylase") || n.Contains("lipase") || n.Contains("ck ("))
        {
            return "U/L";
        }

        // The upper reference limit is tried first and the measured value is the fallback; the
        // first that parses and is positive becomes val. If neither does, e.g. both empty or "0",
        // the unit is left as it was.
        if (!Core.Models.LabRangeEvaluator.TryParseLabDecimal(normMaxStr, out decimal val) || val <= 0)
        {
            if (!Core.Models.LabRangeEvaluator.TryParseLabDecimal(valStr, out val) || val <= 0)
            {
                return currentUnit;
            }
        }

        // Differential blood counts whose name contains "absolut" skip the percent-or-count choice
        // and fall through to the later rules.
        if (!n.Contains("absolut"))
        {
            // A small number means an absolute count: an existing unit is kept, and an empty one
            // becomes G/L. At 15 or more it is a percentage. Example: normMax 7.5 gives G/L when
            // no unit was scanned, normMax 75 gives %.
            if (n.Contains("neutrophile")) return val < 15m ? (string.IsNullOrWhiteSpace(currentUnit) ? "G/L" : currentUnit) : "%";
            if (n.Contains("lymphozyten")) return val < 10m ? (string.IsNullOrWhiteSpace(currentUnit) ? "G/L" : currentUnit) : "%";
            if (n.Contains("monozyten")) return val < 2.5m ? (string.IsNullOrWhiteSpace(currentUnit) ? "G/L" : currentUnit) : "%";
            if (n.Contains("eosinophile")) return val < 1.5m ? (string.IsNullOrWhiteSpace(currentUnit) ? "G/L" : currentUnit) : "%";
            if (n.Contains("basophile")) return val < 0.6m ? (string.IsNullOrWhiteSpace(currentUnit) ? "G/L" : currentUnit) : "%";
        }

        // The first matching name wins, and each threshold picks the unit whose usual numbers lie
        // below or above it. Example: Glukose with normMax 100 gives mg/dL, with normMax 5.6 gives
        // mmol/L.
        if (n.Contains("glukose") || n.Contains("glucose")) return val < 25m ? "mmol/L" : "mg/dL";
        if (n.Contains("kreatinin")) return val <= 20m ? "mg/dL" : "µmol/L";
        if (n.Contains("harnstoff")) return val < 15m ? "mmol/L" : "mg/dL";
        if (n.Contains("bilirubin")) return val <= 3.0m ? "mg/dL" : "µmol/L";
        if (n.Contains("cholesterin")) return val < 18m ? "mmol/L" : "mg/dL";
        if (n.Contains("triglyzeride") || n.Contains("triglyceride")) return val < 15m ? "mmol/L" : "mg/dL";
        if (n.Contains("magnesium")) return val < 4m ? "mmol/L" : "mg/L";
        if (n.Contains("harnsäure")) return val <= 50m ? "mg/dL" : "µmol/L";
        // The phosphatase exclusion keeps enzyme names out of this rule.
        if (n.Contains("phosphat") && !n.Contains("phosphatase")) return val <= 2.0m ? "mmol/L" : "mg/dL";
        if (n.Contains("gesamteiweiß")) return val < 15m ? "g/dL" : "g/L";
        // Albumin, Eisen, Kalium, Calcium and Transferrin are matched only by exact name, so
        // longer names containing them fall through to the remaining rules.
        if (n == "albumin") return val < 12m ? "g/dL" : "g/L";
        if (n.Contains("hämoglobin")) return val < 30m ? "g/dL" : "g/L";
        if (n.Contains("hämatokrit")) return val < 1.0m ? "l/L" : "%";
        // Eisen has three bands: above 300 gives mg/L, below 45 gives µmol/L, and anything from 45
        // to 300 gives µg/dL. Example: 30 gives µmol/L, 160 gives µg/dL.
        if (n == "eisen") return val > 300m ? "mg/L" : (val < 45m ? "µmol/L" : "µg/dL");
        if (n == "kalium") return val > 100m ? "mg/L" : "mmol/L";
        if (n == "calcium") return val > 20m ? "mg/L" : "mmol/L";
        if (n == "transferrin") return val < 10m ? "g/L" : "mg/dL";
        if (n.Contains("cholinesterase")) return val < 50m ? "kU/L" : "U/L";

        // No rule matched the name, so the scanned unit is kept.
        return currentUnit;
    }

    /// <summary>
    /// Prüft, ob die eingescannten Optimalbereiche plausibel sind
    /// und nicht von Parser-Anomalien oder falschen Einheitendaten stammen.
    /// </summary>
    public static bool IsOptimalRangeCompatible(string normMinStr, string normMaxStr, string optMinStr, string optMaxStr, string actualUnit, string presetUnit)
    {
        // Without at least one optimal bound there is nothing to accept.
        if (string.IsNullOrWhiteSpace(optMinStr) && string.IsNullOrWhiteSpace(optMaxStr)) return false;

        // Einheiten müssen absolut kompatibel sein
        if (!string.IsNullOrWhiteSpace(actualUnit) && !string.IsNullOrWhiteSpace(presetUnit))
        {
            // The unit check runs only when both units are present; if either is blank it is
            // skipped and only the number checks below decide.
            if (!AreUnitsEquivalent(actualUnit, presetUnit)) return false;
        }

        // A bound that does not parse only switches off the case that needs it and is never itself
        // a reason to reject.
        bool hasNormMin = Core.Models.LabRangeEvaluator.TryParseLabDecimal(normMinStr, out decimal normMin);
        bool hasNormMax = Core.Models.LabRangeEvaluator.TryParseLabDecimal(normMaxStr, out decimal normMax);
        bool hasOptMin = Core.Models.LabRangeEvaluator.TryParseLabDecimal(optMinStr, out decimal optMin);
        bool hasOptMax = Core.Models.LabRangeEvaluator.TryParseLabDecimal(optMaxStr, out decimal optMax);

        // Fall 1: Nur untere Referenzgrenze vorhanden, optMin ist völlig falsch skaliert
        if (hasNormMin && !hasNormMax && normMin > 0 && hasOptMin)
        {
            // Optimaler Minimalwert muss zwischen 10% und 800% von normMin liegen
            if (optMin > normMin * 8.0m || optMin < normMin * 0.1m)
            {
                // Example: normMin 30 allows optMin from 3 to 240, so a scanned optMin of 300 is
                // rejected and 40 passes.
                return false;
            }
        }

        // Fall 2: Volle Referenzgrenzen vorhanden (z.B. Triglyceride 0,9–1,7), Optimalwerte sind völlig falsch oder chaotisch
        if (hasNormMin && hasNormMax && normMax > normMin && hasOptMin && hasOptMax)
        {
            // Always positive here because the guard requires normMax > normMin.
            decimal range = normMax - normMin;

            // Optimalbereich muss im Rahmen von normMin - 5% Range bis normMax + 5% Range liegen
            if (optMin < (normMin - range * 0.05m) || optMax > (normMax + range * 0.05m))
            {
                // Example: reference 0.9 to 1.7 gives range 0.8 and a margin of 0.04, so optMin
                // may go down to 0.86 and optMax up to 1.74; an optMax of 1.8 is rejected.
                return false;
            }

            // optMax muss echt OBERHALB von normMin liegen
            // und optMin muss echt UNTERHALB von normMax liegen
            // Triglyceride (0,9–1,7, optMin=2,25) triggert hier sicher, da optMin >= normMax
            if (optMax <= normMin || optMin >= normMax)
            {
                return false;
            }
        }

        // Cases neither block covers are accepted, for example only an upper reference limit, only
        // one optimal bound next to full reference bounds, or reversed reference bounds.
        return true;
    }

    /// <summary>
    /// If either unit is blank, the two count as equal only when both trimmed strings match
    /// ignoring case, so null and whitespace equal each other but not a real unit. Otherwise the
    /// canonical keys are compared.
    /// </summary>
    public static bool AreUnitsEquivalent(string u1, string u2)
    {
        if (string.IsNullOrWhiteSpace(u1) || string.IsNullOrWhiteSpace(u2))
        {
            return string.Equals(u1?.Trim() ?? "", u2?.Trim() ?? "", StringComparison.OrdinalIgnoreCase);
        }

        string c1 = CanonicalizeUnitForComparison(u1);
        string c2 = CanonicalizeUnitForComparison(u2);
        return string.Equals(c1, c2, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a comparison key: the text is trimmed, lower-cased, stripped of spaces and micro
    /// signs, then mapped into shared buckets. Units in no bucket come back in that normalized
    /// spelling.
    /// </summary>
    private static string CanonicalizeUnitForComparison(string u)
    {
        string t = u.Trim();
        // Read before lower-casing, because afterwards an upper-case G/L and a gram-per-litre g/L
        // look the same; only the upper-case form joins the cell-count bucket.
        bool isGFamily = t.StartsWith("G/", StringComparison.Ordinal);

        // Both micro characters and "mcg" become "u"/"ug", so e.g. "µg / dL" and "mcg/dl" both
        // give "ug/dl".
        string lower = t.ToLowerInvariant().Replace(" ", "").Replace("µ", "u").Replace("μ", "u").Replace("mcg", "ug");

        // Count spellings such as Tsd/µl, 10^9/l and /nl share one key, so they count as
        // equivalent to G/L.
        if (lower is "tsd/ul" or "tsd/pl" or "10^9/l" or "tsd./ul" or "10^3/ul" or "/nl" or "mrd/l" || (lower == "g/l" && isGFamily))
        {
            return "cell_g_l";
        }
        // Also a count bucket; "t/l" here comes from T/L after lower-casing.
        if (lower is "mio/ul" or "mio/pl" or "mio./ul" or "10^6/ul" or "10^12/l" or "/pl" or "t/l" or "bio/l")
        {
            return "cell_t_l";
        }
        // Mass concentrations with equal numbers share a key, e.g. ng/mL and µg/L both give
        // "ug/l", so no conversion is attempted between them.
        if (lower is "ng/ml" or "ug/l" or "ng/g") return "ug/l";
        if (lower is "pg/ml" or "ng/l") return "ng/l";
        if (lower is "mg/kg" or "ug/g") return "ug/g";
        // Milli-unit and micro-unit-per-mL spellings collapse to "mu/l", and the line below maps
        // units per litre and milli-units per mL to "u/l".
        if (lower is "mu/l" or "miu/l" or "uu/ml" or "uiu/ml" or "plu/ml" or "piu/ml") return "mu/l";
        if (lower is "u/l" or "iu/l" or "mu/ml" or "miu/ml") return "u/l";
        if (lower is "u/ml" or "iu/ml") return "u/ml";

        // Units outside every bucket, e.g. "mmol/l" or "%", are compared in this normalized form.
        return lower;
    }

    /// <summary>
    /// Converts a scanned value between units and returns it as a German-formatted string; returns
    /// false when the value does not parse or no positive factor is known.
    /// </summary>
    public static bool TryConvertLabValue(string parameterName, string rawValueStr, string fromUnit, string toUnit, out string convertedValueStr)
    {
        // Set first so every false return leaves an empty string.
        convertedValueStr = string.Empty;
        if (!Core.Models.LabRangeEvaluator.TryParseLabDecimal(rawValueStr, out decimal rawVal))
        {
            return false;
        }

        // A factor of zero or less is treated as no conversion.
        if (!TryGetUnitConversionFactor(parameterName, fromUnit, toUnit, out decimal factor) || factor <= 0)
        {
            return false;
        }

        // The number of decimals depends on size: whole numbers from 100, one decimal from 10,
        // otherwise two, with trailing zeros dropped. Negative results always take the two-decimal
        // branch.
        decimal converted = rawVal * factor;
        // The de-DE culture makes the decimal separator a comma.
        CultureInfo de = CultureInfo.GetCultureInfo("de-DE");

        if (converted >= 100)
        {
            // Example: Kreatinin 1.2 mg/dL to µmol/L is 1.2 × 88.4 = 106.08, printed as "106".
            convertedValueStr = Math.Round(converted, 0).ToString("0", de);
        }
        else if (converted >= 10)
        {
            // Example: Glukose 5.5 mmol/L to mg/dL is 5.5 × 18.018 = 99.099, printed as "99,1".
            convertedValueStr = Math.Round(converted, 1).ToString("0.#", de);
        }
        else
        {
            // Math.Round rounds exact midpoints to the even digit by default, so 0.125 becomes
            // "0,12"; Glukose 100 mg/dL to mmol/L gives about 5.5500 and prints as "5,55".
            convertedValueStr = Math.Round(converted, 2).ToString("0.##", de);
        }

        return true;
    }

    /// <summary>
    /// Finds the multiplier from one unit to the other: equivalent units give 1, then
    /// parameter-independent scale steps are tried, then blocks picked by substrings of the
    /// parameter name. The first matching unit pair returns; otherwise the result is false with
    /// factor 1.
    /// </summary>
    private static bool TryGetUnitConversionFactor(string parameterName, string fromUnit, string toUnit, out decimal factor)
    {
        // Stays 1 on the equivalent-units path and on the final false return.
        factor = 1.0m;
        if (AreUnitsEquivalent(fromUnit, toUnit))
        {
            return true;
        }

        // Canonical keys let spelling variants share one rule, e.g. a from-unit of ng/mL reaches
        // the "ug/l" rules.
        string fCanonical = CanonicalizeUnitForComparison(fromUnit);
        string tCanonical = CanonicalizeUnitForComparison(toUnit);
        string pNameLower = (parameterName ?? string.Empty).ToLowerInvariant();

        // ________________________________________________________________________________________________________
        // GENERIC SCALE MULTIPLIERS (Rule of Ten)
        // ________________________________________________________________________________________________________
        if (fCanonical == "g/dl" && tCanonical == "g/l") { factor = 10.0m; return true; }
        // Scale steps hold for every parameter and are checked before the name blocks, so a name
        // block never changes a pair listed here.
        if (fCanonical == "g/l" && tCanonical == "g/dl") { factor = 0.1m; return true; }

        if (fCanonical == "mg/dl" && tCanonical == "mg/l") { factor = 10.0m; return true; }
        if (fCanonical == "mg/l" && tCanonical == "mg/dl") { factor = 0.1m; return true; }

        // Example: 250 mg/dL becomes 2.5 g/L.
        if (fCanonical == "mg/dl" && tCanonical == "g/l") { factor = 0.01m; return true; }
        if (fCanonical == "g/l" && tCanonical == "mg/dl") { factor = 100m; return true; }

        if (fCanonical == "ug/dl" && tCanonical == "ug/l") { factor = 10.0m; return true; }
        if (fCanonical == "ug/l" && tCanonical == "ug/dl") { factor = 0.1m; return true; }

        if (fCanonical == "ug/dl" && tCanonical == "mg/l") { factor = 0.01m; return true; }
        if (fCanonical == "mg/l" && tCanonical == "ug/dl") { factor = 100m; return true; }

        // A fraction of 0.42 l/L becomes 42 %, and 42 % becomes 0.42.
        if (fCanonical == "l/l" && tCanonical == "%") { factor = 100m; return true; }
        if (fCanonical == "%" && tCanonical == "l/l") { factor = 0.01m; return true; }

        // Example: 7.5 kU/L becomes 7500 U/L.
        if (fCanonical == "ku/l" && tCanonical == "u/l") { factor = 1000m; return true; }
        if (fCanonical == "u/l" && tCanonical == "ku/l") { factor = 0.001m; return true; }

        // ________________________________________________________________________________________________________
        // VITAMIN D (25-OH-VITAMIN D)
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("vitamin d") || pNameLower.Contains("25-oh") || pNameLower.Contains("calcidiol"))
        {
            // From here the factors depend on the name, so the same unit pair can get a different
            // factor for a different parameter. A name that matches several blocks gets the first
            // block whose unit pair also matches.
            if (fCanonical == "ug/l" && tCanonical == "nmol/l") { factor = 2.5m; return true; }
            if (fCanonical == "nmol/l" && tCanonical == "ug/l") { factor = 0.4m; return true; }
        }

        // ________________________________________________________________________________________________________
        // VITAMIN B12 (COBALAMIN)
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("vitamin b12") || pNameLower.Contains("cobalamin"))
        {
            if (fCanonical == "ng/l" && tCanonical == "pmol/l") { factor = 0.738m; return true; }
            if (fCanonical == "pmol/l" && tCanonical == "ng/l") { factor = 1.355m; return true; }
        }

        // ________________________________________________________________________________________________________
        // FOLATE (SERUM FOLATE)
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("folsäure") || pNameLower.Contains("folat"))
        {
            if (fCanonical == "ug/l" && tCanonical == "nmol/l") { factor = 2.266m; return true; }
            if (fCanonical == "nmol/l" && tCanonical == "ug/l") { factor = 0.4413m; return true; }
        }

        // ________________________________________________________________________________________________________
        // KREATININ
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("kreatinin"))
        {
            // Each reverse direction uses 1 divided by the forward factor, so converting there and
            // back gives the start value apart from decimal rounding.
            if (fCanonical == "mg/dl" && tCanonical == "umol/l") { factor = 88.4m; return true; }
            if (fCanonical == "umol/l" && tCanonical == "mg/dl") { factor = 1m / 88.4m; return true; }
        }

        // ________________________________________________________________________________________________________
        // BILIRUBIN
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("bilirubin"))
        {
            if (fCanonical == "mg/dl" && tCanonical == "umol/l") { factor = 17.1m; return true; }
            if (fCanonical == "umol/l" && tCanonical == "mg/dl") { factor = 1m / 17.1m; return true; }
        }

        // ________________________________________________________________________________________________________
        // HARNSÄURE (URIC ACID)
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("harnsäure") || pNameLower.Contains("urat"))
        {
            if (fCanonical == "mg/dl" && tCanonical == "umol/l") { factor = 59.48m; return true; }
            if (fCanonical == "umol/l" && tCanonical == "mg/dl") { factor = 1m / 59.48m; return true; }
        }

        // ________________________________________________________________________________________________________
        // HARNSTOFF / BLUT-HARNSTOFF-STICKSTOFF (UREA / BUN)
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("harnstoff") || pNameLower.Contains("bun"))
        {
            // Names naming the nitrogen form take the BUN factors, the others take urea factors.
            // Example: Harnstoff 40 mg/dL gives 40 × 0.1665 = 6.66 mmol/L.
            bool isBun = pNameLower.Contains("bun") || pNameLower.Contains("stickstoff") || pNameLower.Contains("harnstoff-n");
            if (fCanonical == "mg/dl" && tCanonical == "mmol/l") { factor = isBun ? 1m / 2.801m : 0.1665m; return true; }
            if (fCanonical == "mmol/l" && tCanonical == "mg/dl") { factor = isBun ? 2.801m : 6.006m; return true; }
        }

        // ________________________________________________________________________________________________________
        // GLUKOSE / BLUTZUCKER (GLUCOSE)
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("glukose") || pNameLower.Contains("glucose") || pNameLower.Contains("blutzucker"))
        {
            // Example: 90 mg/dL × 1/18.018 is about 4.995 mmol/L, which the formatter prints as
            // "5".
            if (fCanonical == "mg/dl" && tCanonical == "mmol/l") { factor = 1m / 18.018m; return true; }
            if (fCanonical == "mmol/l" && tCanonical == "mg/dl") { factor = 18.018m; return true; }
        }

        // ________________________________________________________________________________________________________
        // CHOLESTERIN
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("cholesterin") || pNameLower.Contains("ldl") || pNameLower.Contains("hdl"))
        {
            if (fCanonical == "mg/dl" && tCanonical == "mmol/l") { factor = 1m / 38.67m; return true; }
            if (fCanonical == "mmol/l" && tCanonical == "mg/dl") { factor = 38.67m; return true; }
        }

        // ________________________________________________________________________________________________________
        // TRIGLYZERIDE (TRIGLYCERIDES)
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("triglyzeride") || pNameLower.Contains("triglyceride"))
        {
            if (fCanonical == "mg/dl" && tCanonical == "mmol/l") { factor = 1m / 88.57m; return true; }
            if (fCanonical == "mmol/l" && tCanonical == "mg/dl") { factor = 88.57m; return true; }
        }

        // ________________________________________________________________________________________________________
        // ELEMENTS (Calcium, Magnesium, Phosphat, Eisen, Zink, Selen, Kupfer)
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("calcium") || pNameLower.Contains("kalzium"))
        {
            if (fCanonical == "mmol/l" && tCanonical == "mg/dl") { factor = 4.008m; return true; }
            if (fCanonical == "mg/dl" && tCanonical == "mmol/l") { factor = 1m / 4.008m; return true; }
        }
        if (pNameLower.Contains("magnesium"))
        {
            if (fCanonical == "mmol/l" && tCanonical == "mg/dl") { factor = 2.43m; return true; }
            if (fCanonical == "mg/dl" && tCanonical == "mmol/l") { factor = 1m / 2.43m; return true; }
            // Magnesium also has mg/L pairs, ten times the mg/dL factors, because
            // InferUnitFromScaleIfNeeded can assign mg/L to it.
            if (fCanonical == "mmol/l" && tCanonical == "mg/l") { factor = 24.3m; return true; }
            if (fCanonical == "mg/l" && tCanonical == "mmol/l") { factor = 1m / 24.3m; return true; }
        }
        if (pNameLower.Contains("phosphat") && !pNameLower.Contains("phosphatase"))
        {
            if (fCanonical == "mmol/l" && tCanonical == "mg/dl") { factor = 3.097m; return true; }
            if (fCanonical == "mg/dl" && tCanonical == "mmol/l") { factor = 1m / 3.097m; return true; }
        }
        if (pNameLower.Contains("eisen"))
        {
            if (fCanonical == "ug/dl" && tCanonical == "umol/l") { factor = 0.179m; return true; }
            if (fCanonical == "umol/l" && tCanonical == "ug/dl") { factor = 5.585m; return true; }
        }
        if (pNameLower.Contains("zink"))
        {
            if (fCanonical == "mg/l" && tCanonical == "umol/l") { factor = 15.3m; return true; }
            if (fCanonical == "umol/l" && tCanonical == "mg/l") { factor = 1m / 15.3m; return true; }
            if (fCanonical == "ug/dl" && tCanonical == "umol/l") { factor = 0.153m; return true; }
            if (fCanonical == "umol/l" && tCanonical == "ug/dl") { factor = 1m / 0.153m; return true; }
        }
        if (pNameLower.Contains("selen"))
        {
            if (fCanonical == "ug/l" && tCanonical == "umol/l") { factor = 1m / 78.96m; return true; }
            if (fCanonical == "umol/l" && tCanonical == "ug/l") { factor = 78.96m; return true; }
        }
        if (pNameLower.Contains("kupfer"))
        {
            if (fCanonical == "mg/l" && tCanonical == "umol/l") { factor = 15.74m; return true; }
            if (fCanonical == "umol/l" && tCanonical == "mg/l") { factor = 1m / 15.74m; return true; }
        }

        // ________________________________________________________________________________________________________
        // SCHILDDRÜSENHORMONE (FT3 / FT4)
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("ft3") || pNameLower.Contains("freies t3"))
        {
            if (fCanonical == "ng/l" && tCanonical == "pmol/l") { factor = 1.536m; return true; }
            if (fCanonical == "pmol/l" && tCanonical == "ng/l") { factor = 1m / 1.536m; return true; }
        }
        if (pNameLower.Contains("ft4") || pNameLower.Contains("freies t4"))
        {
            // FT4 takes ng/dL and ng/L; the ng/L factor is the ng/dL factor divided by ten.
            if (fCanonical == "ng/dl" && tCanonical == "pmol/l") { factor = 12.87m; return true; }
            if (fCanonical == "pmol/l" && tCanonical == "ng/dl") { factor = 1m / 12.87m; return true; }
            if (fCanonical == "ng/l" && tCanonical == "pmol/l") { factor = 1.287m; return true; }
            if (fCanonical == "pmol/l" && tCanonical == "ng/l") { factor = 1m / 1.287m; return true; }
        }

        // ________________________________________________________________________________________________________
        // HORMONES (CORTISOL / ESTRADIOL / PROGESTERON)
        // ________________________________________________________________________________________________________
        if (pNameLower.Contains("cortisol"))
        {
            // Cortisol also has µg/L pairs at a tenth of the µg/dL factor.
            if (fCanonical == "ug/dl" && tCanonical == "nmol/l") { factor = 27.59m; return true; }
            if (fCanonical == "nmol/l" && tCanonical == "ug/dl") { factor = 1m / 27.59m; return true; }
            if (fCanonical == "ug/l" && tCanonical == "nmol/l") { factor = 2.759m; return true; }
            if (fCanonical == "nmol/l" && tCanonical == "ug/l") { factor = 1m / 2.759m; return true; }
        }
        if (pNameLower.Contains("östradiol") || pNameLower.Contains("estradiol") || pNameLower.Contains("e2"))
        {
            if (fCanonical == "ng/l" && tCanonical == "pmol/l") { factor = 3.671m; return true; }
            if (fCanonical == "pmol/l" && tCanonical == "ng/l") { factor = 1m / 3.671m; return true; }
        }
        if (pNameLower.Contains("progesteron") && !pNameLower.Contains("ratio"))
        {
            if (fCanonical == "ug/l" && tCanonical == "nmol/l") { factor = 3.18m; return true; }
            if (fCanonical == "nmol/l" && tCanonical == "ug/l") { factor = 1m / 3.18m; return true; }
        }

        // No rule fits; TryConvertLabValue treats this as failure even though factor is 1.
        return false;
    }

    /// <summary>
    /// Returns the known definition named at the start of a line and the trimmed text after that
    /// name, or null. Exact synonym matches are tried first, then a fuzzy match on a
    /// genus-plus-species phrase, then a fuzzy match on the first word.
    /// </summary>
    private static (KnownLabParameterDef Def, string AfterText)? MatchKnownParameterInLine(string line, List<KnownLabParameterDef> definitions)
    {
        // 1. Regex-Scan nach Synonymen, die in den ersten 28 Zeichen der Zeile beginnen (längster Treffer gewinnt)
        KnownLabParameterDef? bestDef = null;
        // bestEndIndex marks where the chosen synonym ends and so where the after-text starts.
        int bestEndIndex = -1;
        int bestMatchLength = -1;

        foreach (KnownLabParameterDef def in definitions)
        {
            foreach (string syn in def.Synonyms)
            {
                if (!string.IsNullOrWhiteSpace(syn))
                {
                    // Escaping keeps dots, brackets and plus signs in synonyms literal. A new
                    // Regex is built for each synonym on each call.
                    string escaped = Regex.Escape(syn);
                    // Muss am Anfang der Zeile oder nach Trennzeichen stehen, gefolgt von Leerzeichen, Satzzeichen, Klammern oder Zeilenende
                    Regex rx = new(@"(?:^|[\s|;:,])(" + escaped + @")(?=$|[\s|;:,\.\u2026\(\)\[\]""”\*])", RegexOptions.IgnoreCase);
                    Match m = rx.Match(line);
                    // The 28-character limit applies to where the synonym group starts, not to the
                    // separator before it.
                    if (m.Success && m.Groups[1].Index <= 28)
                    {
                        int startIdx = m.Groups[1].Index;
                        int matchLen = m.Groups[1].Length;

                        // Benign-Filter: Kurze Match-Synonyme (≤2 Zeichen wie "ph", "T3", "bb")
                        // müssen genuin am Zeilenanfang stehen (startIdx <= 2). Verhindert, dass z.B. "ph"
                        // in "Isophthalate" (Phthalat) fälschlich als pH-Wert erkannt wird.
                        if (matchLen <= 2 && startIdx > 2) continue;

                        // Benign-Filter: Steht vor dem Treffer bereits eine Ziffer, ist das Synonym kein Parametername am Zeilenanfang
                        // (Verhindert, dass "Vitamin D3 25-OH-D3 s I 109" via '25-oh' erkannt wird)
                        if (startIdx > 0)
                        {
                            // Any digit anywhere before the match rejects this synonym.
                            string prefix = line[..startIdx];
                            if (Regex.IsMatch(prefix, @"\d")) continue;
                        }

                        // Kurz-Synonyme (≤2 Zeichen), auf die ein '/' folgt, sind Teil einer Einheit oder Abkürzung
                        // und kein Parametername.
                        if (matchLen <= 2)
                        {
                            // Short synonyms followed by a slash, even after spaces, are skipped.
                            string suffix = line[(startIdx + matchLen)..];
                            if (Regex.IsMatch(suffix, @"^\s*/")) continue;
                        }

                        // Strictly greater means that among equally long matches the first in
                        // definition and synonym order is kept.
                        if (matchLen > bestMatchLength)
                        {
                            bestMatchLength = matchLen;
                            bestDef = def;
                            bestEndIndex = startIdx + matchLen;
                        }
                    }
                }
            }
        }

        if (bestDef != null && bestEndIndex >= 0 && bestEndIndex <= line.Length)
        {
            // The after-text is what follows the matched synonym, trimmed, and is where the value
            // and unit are read later.
            string after = line[bestEndIndex..].Trim();
            return (bestDef, after);
        }

        // 2. Unscharfer Abgleich (Levenshtein <= 1 oder <= 2) auf erstem Token, falls kein exakter Treffer gefunden wurde
        Match candidateMatch = Regex.Match(line, @"^\s*([A-Za-zÄÖÜäöüß\-]{5,24}\s+(?:species|spp?\.?|coli|alveii?|morganii|prausnitzii|muciniphila|difficile|albicans|lamblia|hominis|fragilis|histolytica))\b", RegexOptions.IgnoreCase);
        if (candidateMatch.Success)
        {
            string tokenWithSpecies = candidateMatch.Groups[1].Value;
            foreach (KnownLabParameterDef def in definitions)
            {
                foreach (string syn in def.Synonyms)
                {
                    // Only synonyms of at least 10 characters within 2 characters of the phrase
                    // length are compared; the first one within distance 2 is returned, not the
                    // closest.
                    if (syn.Length >= 10 && Math.Abs(syn.Length - tokenWithSpecies.Length) <= 2)
                    {
                        int dist = LevenshteinDistanceIgnoreCase(tokenWithSpecies, syn);
                        if (dist <= 2)
                        {
                            // Extract after-text starting exactly after candidateMatch
                            string after = line[(candidateMatch.Index + candidateMatch.Length)..].Trim();
                            return (def, after);
                        }
                    }
                }
            }
        }

        // Last attempt: the first word of 6 to 26 letters or hyphens, compared with every synonym
        // of at least 6 characters.
        Match tokenMatch = Regex.Match(line, @"^\s*([A-Za-zÄÖÜäöüß\-]{6,26})\b");
        if (tokenMatch.Success)
        {
            string token = tokenMatch.Groups[1].Value;
            foreach (KnownLabParameterDef def in definitions)
            {
                foreach (string syn in def.Synonyms)
                {
                    // Longer synonyms tolerate two edits and shorter ones one. Example: "Kreatinn"
                    // against "Kreatinin" is distance 1 and within the 2 allowed for 9 characters.
                    int maxDist = syn.Length >= 11 ? 2 : 1;
                    if (syn.Length >= 6 && Math.Abs(syn.Length - token.Length) <= maxDist)
                    {
                        int dist = LevenshteinDistanceIgnoreCase(token, syn);
                        if (dist <= maxDist)
                        {
                            // The after-text starts right after the matched word, so a misspelled
                            // name still passes its value on.
                            string after = line[(tokenMatch.Index + tokenMatch.Length)..].Trim();
                            return (def, after);
                        }
                    }
                }
            }
        }

        // Nothing matched exactly or fuzzily, so the caller gets null.
        return null;
    }

    /// <summary>
    /// Case-insensitive edit distance built with the full table, taking time and memory
    /// proportional to the product of the two lengths. Example: "Lipase" and "lipaze" give 1.
    /// </summary>
    private static int LevenshteinDistanceIgnoreCase(string a, string b)
    {
        string aLower = a.ToLowerInvariant();
        string bLower = b.ToLowerInvariant();
        int len1 = aLower.Length;
        int len2 = bLower.Length;

        int[,] matrix = new int[len1 + 1, len2 + 1];

        // Row 0 and column 0 hold the cost of turning a prefix into the empty string, i.e. its
        // length.
        for (int i = 0; i <= len1; i++) matrix[i, 0] = i;
        for (int j = 0; j <= len2; j++) matrix[0, j] = j;

        for (int i = 1; i <= len1; i++)
        {
            for (int j = 1; j <= len2; j++)
            {
                // Equal characters cost nothing on the diagonal; otherwise each cell takes the
                // cheapest of a deletion, an insertion or a substitution.
                int cost = (aLower[i - 1] == bLower[j - 1]) ? 0 : 1;
                matrix[i, j] = Math.Min(
                    Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
                    matrix[i - 1, j - 1] + cost);
            }
        }

        // The bottom-right cell is the distance between the whole strings.
        return matrix[len1, len2];
    }

    /// <summary>
    /// Rejoins a decimal split by a single space, such as "12 5", into "12,5", but only when the
    /// text is just a value with an optional comparison sign and an optional trailing flag.
    /// </summary>
    private static string JoinSingleSpaceDecimalValue(string afterText)
    {
        // Null, empty and whitespace text are returned as they are.
        if (string.IsNullOrWhiteSpace(afterText)) return afterText;
        // Match value (1 to 3 digits) + single space + 1 to 2 digits if followed by optional flag and end of string
        return Regex.Replace(afterText, @"^(\s*[<>≤≥]?\s*\d{1,3}) (\d{1,2})(?=\s*(?:\(\s*[+\-]\s*\)|[+\-•↑↓])?\s*$)", "$1,$2");
    }
}
