/*
 * Turns OCR text lines from lab reports into ScannedLabItem entries. TryParseGenericLabRow takes a
 * parameter name from the start of a line with an anchored regex and drops names that look like
 * headers or boilerplate. It passes the rest of the line to TryExtractValueUnitAndRange, then
 * decides from the unit, range and name whether to accept the row, and uses
 * GuessCategoryForGenericParameter to pick a category. TryDetectUnitInText and StripUnitsFromText
 * recognise the same unit tokens, including OCR-garbled spellings, and NormalizeUnit maps raw unit
 * spellings to one canonical form. The seenNames set is only read here, never changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels;
using Tesseract;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Services
{
    public static partial class LabReportScannerService
    {
        /// <summary>
        /// Finds a unit in free text in two stages and returns null when neither stage finds one.
        /// First, one regex for well-formed spellings, whose result goes through NormalizeUnit so
        /// the parameter name can affect it. Then a fixed sequence of checks for OCR-garbled
        /// spellings; each returns a literal canonical string, and the first hit wins.
        /// </summary>
        private static string TryDetectUnitInText(string text, string parameterName)
        {
            // The letter lookbehind and letter/digit lookahead force a standalone token, so the
            // "U/l" inside "kU/l" cannot match on its own. Example: "Ferritin 45 ug/l 30-400"
            // captures "ug/l"; NormalizeUnit rewrites it to "µg/l" and returns "µg/L". Bare "pg"
            // only matches when no "/" follows.
            var unitMatch = Regex.Match(text, @"(?<![A-Za-z])(KBE/g(?:\s+Stuhl)?|g/100\s*g|(?:µg|ug|gg|mg|ng)/g\s+Krea(?:tinin)?|Tsd\.?/µl|Tsd\.?/ul|Tsd\.?/pl|Tsd\.?/nl|Mio\.?/µl|Mio\.?/ul|Mio\.?/pl|µg/ml|ug/ml|gg/ml|ng/ml|pg/ml|µg/dl|ug/dl|mcg/dl|µg/l|ug/l|mcg/l|mg/l|mg/dl|g/dl|g/l|kU/l|mU/l|mIU/ml|mIU/l|µIU/ml|uIU/ml|µU/ml|uU/ml|IU/ml|IU/l|U/l|U/ml|pmol/l|nmol/l|µmol/l|umol/l|mmol/l|mmol/mol|µmol/g|umol/g|nmol/g|pmol/g|G/l|T/l|l/l|fl|pg/Ery|pg(?!/)|/µl|/ul|/nl|/pl|%|mm/h|mg/kg|mg/g|µg/g|ug/g|gg/g|ng/g|ml/min|sec|pH|Ratio|Punkte)(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
            if (unitMatch.Success)
            {
                return NormalizeUnit(unitMatch.Groups[1].Value, parameterName);
            }
            // The code maps the token "YU/g" to ng/g.
            if (Regex.IsMatch(text, @"\bYU/g\b", RegexOptions.IgnoreCase)) return "ng/g";
            // Accepts Tsd with swapped characters for the µ and the l, for example "Tsd/u1" or
            // "Tsd / pI", and returns Tsd/µl.
            if (Regex.IsMatch(text, @"\b(Tsd\.?/[µupw][1lI]|Tsd\.?[J1lI\]\)]?[µupw]?[l1I]|Tsd\.?\s*/\s*[µupw][l1I])\b", RegexOptions.IgnoreCase)) return "Tsd/µl";
            if (Regex.IsMatch(text, @"\b(Mio\.?/[µupwW][1lI]|Mio\.?\s*/\s*[µupwW][l1I])\b", RegexOptions.IgnoreCase)) return "Mio/µl";
            // Covers garbled mIU/ml forms where I, U, / and l may each be read as a look-alike
            // character.
            if (Regex.IsMatch(text, @"(?<![A-Za-z])(m[I1lt][UJu][t/l1I]m[l1It])(?![A-Za-z])", RegexOptions.IgnoreCase)) return "mIU/ml";
            if (Regex.IsMatch(text, @"(?<![A-Za-z])([µup][I1l]U/m[l1iI]|[µup]U/m[l1iI]|n\.?Jtrni)(?![A-Za-z])", RegexOptions.IgnoreCase)) return "µIU/ml";
            if (Regex.IsMatch(text, @"(?<![A-Za-z])(m[I1l]U/[l1I]|mU/[1I])(?![A-Za-z])", RegexOptions.IgnoreCase)) return "mU/L";
            if (Regex.IsMatch(text, @"(?<![A-Za-z])([I1l]U/m[l1iI])(?![A-Za-z])", RegexOptions.IgnoreCase)) return "IU/ml";
            if (Regex.IsMatch(text, @"(?<![A-Za-z])([I1l]U/[l1Iti]{1,2}|IWI)(?![A-Za-z])", RegexOptions.IgnoreCase)) return "IU/L";
            if (Regex.IsMatch(text, @"(?<![A-Za-z])(U/m[l1iI]|tj/m[l1iI]|IJ[/!]m[l1iI]|t[ij]g/m[l1iI])(?![A-Za-z])", RegexOptions.IgnoreCase)) return "U/ml";
            if (Regex.IsMatch(text, @"(?<![A-Za-z])(mg/[1Il])(?![A-Za-z])", RegexOptions.IgnoreCase)) return "mg/L";
            if (Regex.IsMatch(text, @"\b(mg[\}\]/l1I]d[l1I]|rng[/l1I]d[l1I]|mold[l1I])\b", RegexOptions.IgnoreCase)) return "mg/dL";
            if (Regex.IsMatch(text, @"(?<![A-Za-z])(wg/[l1I]|ug/[1I]|µg/[1I])(?![A-Za-z])", RegexOptions.IgnoreCase)) return "µg/L";
            if (Regex.IsMatch(text, @"\b(rn[l1I]/?min|m[l1I]lmin|ml/rnin)\b", RegexOptions.IgnoreCase)) return "ml/min";
            if (Regex.IsMatch(text, @"(?<![A-Za-z])([nra]g/(?:m\.?[l1iI]|rn[l1iI]))(?![A-Za-z])", RegexOptions.IgnoreCase)) return "ng/ml";
            if (Regex.IsMatch(text, @"(?<![A-Za-z])([pv]g/m\.?[l1iI])(?![A-Za-z])", RegexOptions.IgnoreCase)) return "pg/ml";
            if (Regex.IsMatch(text, @"\b(nmol/[l1iI]|nmol[l1iIL])\b", RegexOptions.IgnoreCase)) return "nmol/L";
            if (Regex.IsMatch(text, @"\b(mmoltL|mmol[l1I]{2}|mmol[.,']?[tL]|rrmol[.,']?[tL]|mmd[.,']?[tL]|n-?m[cd][.,']?[tVL]|n-,?moVL)\b", RegexOptions.IgnoreCase)) return "mmol/L";
            // This is the only fallback that goes through NormalizeUnit, passing "µmol/L" together
            // with the parameter name.
            if (Regex.IsMatch(text, @"\b(pmoVL|pmolL|prnd[.,']?L|vm04\.?\s*L|µmol[.,']?[tL]|umol[.,']?[tL])\b", RegexOptions.IgnoreCase)) return NormalizeUnit("µmol/L", parameterName);
            if (Regex.IsMatch(text, @"\b(pgtdL|pYd[l1I]|ug[.,']?dL|µg[.,']?dL|pg/d[l1I])\b", RegexOptions.IgnoreCase)) return "µg/dL";
            if (Regex.IsMatch(text, @"\b9/dl\b", RegexOptions.IgnoreCase)) return "g/dL";
            if (Regex.IsMatch(text, @"(?<![A-Za-z])(g[.,']+\s*['’]?L|gtL|gCL|g\.t)\b", RegexOptions.IgnoreCase)) return "g/L";
            if (Regex.IsMatch(text, @"\b(kU/I|kU/1)\b", RegexOptions.IgnoreCase)) return "kU/L";
            if (Regex.IsMatch(text, @"\b(U['’.,]L|UL|Ut|Uli|UIi|Ull|U/I|U/1|IJ/I|IJ/l|IJ/1|u[.,]i[t-]?|uc|U\s+U)\b", RegexOptions.IgnoreCase)) return "U/L";
            if (Regex.IsMatch(text, @"\b(G/I|G/1)\b", RegexOptions.IgnoreCase)) return "G/L";
            if (Regex.IsMatch(text, @"\b(T/I|T/1|Til)\b", RegexOptions.IgnoreCase)) return "T/L";
            // Unlike the other checks this one is case-sensitive, so only a lowercase f followed
            // by I, i or 1 matches.
            if (Regex.IsMatch(text, @"\b(fI|fi|f1)\b")) return "fl";
            if (Regex.IsMatch(text, @"\bmmol[µu]mol/[l1I]\b", RegexOptions.IgnoreCase)) return "mmol/mol";

            // Null, not an empty string, means no unit was found. NormalizeUnit returns an empty
            // string for blank input.
            return null;
        }

        /// <summary>
        /// Removes every unit token, clean or garbled, and leaves a single space in its place so
        /// neighbouring numbers stay apart. Example: "4,5 mmol/l 3,5-5,1" becomes "4,5   3,5-5,1".
        /// </summary>
        private static string StripUnitsFromText(string text)
        {
            var pattern = @"(?<![A-Za-z])(KBE/g(?:\s+Stuhl)?|g/100\s*g|(?:µg|ug|gg|mg|ng)/g\s+Krea(?:tinin)?|Tsd\.?/µl|Tsd\.?/ul|Tsd\.?/pl|Tsd\.?/nl|Tsd\.?/[µupw][1lI]|Tsd[\]\)]?[µupw]?[l1I]|Mio\.?/µl|Mio\.?/ul|Mio\.?/pl|Mio\.?/[µupwW][1lI]|[µup][I1l]U/m[l1iI]|[µup]U/m[l1iI]|n\.?Jtrni|m[I1lt][UJu][t/l1I]m[l1It]|m[I1l]U/m[l1iI]|m[I1l]U/[l1I]|(?:[Il]|(?<!\d)1)U/m[l1iI]|(?:[Il]|(?<!\d)1)U/[l1Iti]{1,2}|IWI|U/m[l1iI]|tj/m[l1iI]|t[ij]g/m[l1iI]|IJ[/!]m[l1iI]|µg/ml|ug/ml|gg/ml|[nral]g/(?:m\.?[l1iI]|rn[l1iI])|[pv]g/m\.?[l1iI]|µg/dl|ug/dl|mcg/dl|pg/d[l1I]|pYd[l1I]|µg/l|ug/l|wg/[l1I]|mcg/l|mg/[l1I]|mg/d[l1I]|mg[\}\]/l1I]d[l1I]|rng[/l1I]d[l1I]|mold[l1I]|g/d[l1I]|g/[l1I]|kU/[l1I]|mU/[l1I]|µU/ml|uU/ml|IU/ml|IU/l|U/l|U/I|U/1|IJ/I|IJ/l|IJ/1|Uli|UIi|Ull|U/ml|pmol/l|nmol/[l1iI]|nmol[l1iIL]|µmol/l|umol/l|mmol/l|mmol/mol|mmol[µu]mol/[l1I]|µmol/g|umol/g|nmol/g|pmol/g|G/l|G/I|G/1|T/l|T/I|T/1|Til|l/l|fl|fI|fi|f1|pg/Ery|pg|/µl|/ul|/nl|/pl|%|mm/h|mg/kg|mg/g|µg/g|ug/g|gg/g|ng/g|YU/g|ml/min|rn[l1I]/?min|m[l1I]lmin|ml/rnin|sec|pH|Ratio|Punkte|9/dl|mmoltL|mmol[.,']?[tL]|rrmol[.,']?[tL]|mmd[.,']?[tL]|n-?m[cd][.,']?[tVL]|n-,?moVL|pmoVL|pmolL|prnd[.,']?L|vm04\.?\s*L|pgtdL|g[.,']+\s*['’]?L|gtL|gCL|g\.t|UL|Ut|uc)(?![A-Za-z])";
            // Replaces every match, ignoring case.
            return Regex.Replace(text, pattern, " ", RegexOptions.IgnoreCase);
        }

        // ==========================================
        // GENERISCHER ZEILENPARSER FÜR REIN-TABELLARISCHE FORMATE
        // ==========================================
        private static bool TryParseGenericLabRow(string line, HashSet<string> seenNames, out ScannedLabItem item, bool preferRefBeforeValue = false)
        {
            // item stays null on every path that returns false.
            item = null;

            // 1. Parameter-Namen am Zeilenanfang exakt extrahieren
            var nameMatch = Regex.Match(line, @"^\s*((?:[13]-Methyl|[A-Za-zÄÖÜäöüß])(?:-[12]\b|(?<=[A-Za-zÄÖÜäöüß\-])\d{1,3}|[A-Za-zÄÖÜäöüß\-\s\(\)/\.,]){1,36}?)(?=\s+(?:KBE/g|g/100g|(?:µg|ug|mg|ng)/g\s+Krea|Tsd/µl|Tsd/ul|Tsd/pl|Mio/µl|Mio/ul|Mio/pl|ng/ml|pg/ml|µg/dl|ug/dl|mg/l|mg/dl|g/dl|g/l|kU/l|U/ml|IU/ml|IE/ml|U/l|Uli|IJ/I|mmol/l|µmol/l|nmol/g|mg/g|µg/g|ug/g|ng/g|G/l|T/l|l/l|/nl|/pl|/µl|/ul|fl|pg|%|sec|Index|negativ|positiv|nicht\s+nachgewiesen|nachgewiesen|unauffällig|auffällig|(?:(?-i:[a-d])|\*)?\s*(?:<=|[<>≤≥«»])?\s*\d+(?:[.,]\d+)?(?:x10\^\d+)?)\b)", RegexOptions.IgnoreCase);
            // The name must start with a letter or with "1-Methyl" or "3-Methyl". Digits are
            // allowed only right after a letter or hyphen, and the name is matched lazily up to 36
            // more characters. The lookahead ends the name at the first whitespace followed by a
            // unit, a qualitative word, "Index" or a number. That number may carry a footnote
            // letter a–d or "*", a comparison sign, and "x10^n". Example: in "Vitamin D 25 ng/ml"
            // the name cannot stop at "Vitamin" because "D" is not a stop token, so it becomes
            // "Vitamin D".
            if (!nameMatch.Success) return false;

            var rawName = nameMatch.Groups[1].Value.Trim(' ', '-', ':', '|', '.', ',');
            rawName = Regex.Replace(rawName, @"\s+(?-i:[a-d])$", "").Trim();
            // Rejects names shorter than 3 characters, names already in seenNames, and the bare
            // word "Vitamin".
            if (rawName.Length < 3 || seenNames.Contains(rawName) || string.Equals(rawName, "Vitamin", StringComparison.OrdinalIgnoreCase)) return false;
            // The name regex ignores case, so this explicit check is what rejects names that begin
            // with a lowercase letter.
            if (char.IsLower(rawName[0])) return false;
            // Rejects names that start with two words of one or two letters each, such as "Ab Cd".
            if (Regex.IsMatch(rawName, @"^[A-Za-zÄÖÜäöüß]{1,2}\s+[A-Za-zÄÖÜäöüß]{1,2}\b")) return false;

            string lower = rawName.ToLowerInvariant();
            // The blocklist is tested as substrings of the lowercased name, not whole words. Any
            // name containing one of these fragments anywhere, for example "fon" or "labor", is
            // rejected.
            if (new[] {
                "seite", "datum", "patient", "geburt", "geb.", "geb ", "auftrag", "labor", "arzt", "praxis", "telefon", "fon", "fax", "mobil", "hotline", "postfach", "amtsgericht", "hrb", "frau", "herr", "heilpraktiker", "straße", "str.", "pollnstr", "befund", "material", "entnahme", "eingang", "ausgang", "mat-status", "untersuchungs", "stuhlflora", "aerobe flora", "anaerobe flora", "hinweis", "schließen", "erzeugt", "vetconnect", "anforderung", "aktualisiert", "klinische", "test/parameter", "blutbefunde", "differential", "gerinnung", "blutbild", "normbereich", "einheit", "ergebnis", "normalwert", "grenzwertig", "abklärungsbedürftig", "risiko", "zielwerte", "therapieziel", "bezeichnung", "röntgen", "thorax", "beurteilung", "rimkus", "rgnkus", "optimalbereich", "verlaufsbogen", "graubereich", "schwangere", "schwangerschaft", "trimester", "follikelphase", "ovulationsphase", "lutealphase", "postmenopause", "prämenopause", "menopause", "kontrazeption", "körperhaltung", "liegend", "körpergröße", "körpergewicht", "aminosäureprofil", "aminosäurestatus", "zeigen", "bis zu", "quelle", "leitlinie", "validiert", "validation", "kinder", "jugendliche", "erwachsene", "erw achsene", "säuglinge", "methode", "zielwert", "richtwert", "versorgung", "ferritinwerten", "hypervitaminose", "hypovitaminose", "pzn", "hersteller", "vertrieb", "dosierung", "inhaltsstoffe", "wirkstoffe"
            }.Any(b => lower.Contains(b))) return false;

            // The text after the name holds the value, the unit and the reference range.
            var remainder = line.Substring(nameMatch.Index + nameMatch.Length).Trim();

            // preferRefBeforeValue is passed on unchanged. If extraction fails, the row is
            // rejected.
            if (!TryExtractValueUnitAndRange(remainder, string.Empty, rawName, null, out var value, out var unit, out var min, out var max, preferRefBeforeValue)) return false;
            // When no unit was found but the word "Index" appears, "Index" is used as the unit.
            if (string.IsNullOrWhiteSpace(unit) && Regex.IsMatch(remainder, @"\bIndex\b", RegexOptions.IgnoreCase)) unit = "Index";
            var hasNumericRange = !string.IsNullOrWhiteSpace(min) && !string.IsNullOrWhiteSpace(max);
            // A qualitative range exists only when max normalises through
            // LabRangeEvaluator.TryNormalizeQualitativeValue. A min is not required for it.
            var hasQualitativeRange = !string.IsNullOrWhiteSpace(max) && LabRangeEvaluator.TryNormalizeQualitativeValue(max, out _);
            var hasRange = hasNumericRange || hasQualitativeRange;
            var hasUnit = !string.IsNullOrWhiteSpace(unit);
            // These are plain substring tests, so any name containing "ph", such as "Alkalische
            // Phosphatase", also counts as an index-like parameter.
            var isIndexParameter = lower.Contains("index") || lower.Contains("ratio") || lower.Contains("quotient") || lower.Contains("ph") || lower.Contains("score") || lower.Contains("inr") || lower.Contains("faktor");

            // A row needs at least one of a range, a unit or an index-like name.
            if (!hasRange && !hasUnit && !isIndexParameter) return false;
            // Reaching this block means only a numeric range supports the row. Then a comma must
            // appear in the value, min or max, and the remainder must contain no ":" or ")".
            // Example: "Testwert 42 10-50" has no comma and is rejected, while "Testwert 4,2
            // 1,0-5,0" is accepted.
            if (!hasUnit && !isIndexParameter && !hasQualitativeRange)
            {
                if (!(value.Contains(',') || min.Contains(',') || max.Contains(',')) || remainder.Contains(':') || remainder.Contains(')')) return false;
            }

            // The displayed and original names both start as rawName. SourceLine keeps the
            // unmodified line.
            item = new ScannedLabItem
            {
                IsSelected = true,
                Category = GuessCategoryForGenericParameter(rawName, unit),
                ParameterName = rawName,
                OriginalParameterName = rawName,
                Value = value,
                Unit = unit,
                NormMin = min,
                NormMax = max,
                SourceLine = line
            };
            return true;
        }

        /// <summary>
        /// Checks groups of name fragments in a fixed order and returns the first group that
        /// matches, with "Weitere Laborwerte" as the fallback. Because of this order, a name
        /// containing both "tsh" and "index" is filed under Schilddrüse. Unit checks use
        /// string.Equals, so a null unit simply never matches.
        /// </summary>
        private static string GuessCategoryForGenericParameter(string name, string unit)
        {
            string lower = name.ToLowerInvariant();
            // "t3" and "t4" are substring tests, so any name containing them counts as thyroid,
            // not just fT3 or fT4.
            if (lower.Contains("t3") || lower.Contains("t4") || lower.Contains("tsh") || lower.Contains("thyreo") || lower.Contains("thyrox") || lower.Contains("trijod") || lower.Contains("calcitonin")) return "Schilddrüse";
            // Besides the name fragments, the units KBE/g and g/100g alone, compared ignoring
            // case, are enough to place a row under Darm & Stuhl.
            if (lower.Contains("stuhl") || lower.Contains("species") || lower.Contains("candida") || lower.Contains("clostrid") || lower.Contains("proteus") || lower.Contains("klebsiella") || lower.Contains("enterobacter") || lower.Contains("hafnia") || lower.Contains("serratia") || lower.Contains("providencia") || lower.Contains("morganella") || lower.Contains("kluyvera") || lower.Contains("citrobacter") || lower.Contains("pseudomonas") || lower.Contains("bacteroides") || lower.Contains("bifido") || lower.Contains("lactobac") || lower.Contains("enterococ") || lower.Contains("escherichia") || lower.Contains("coli") || lower.Contains("geotrichum") || lower.Contains("giardia") || lower.Contains("blastocystis") || lower.Contains("dientamoeba") || lower.Contains("entamoeba") || lower.Contains("cryptosporid") || lower.Contains("helicobacter") || lower.Contains("campylobacter") || lower.Contains("salmonell") || lower.Contains("yersini") || lower.Contains("shigell") || lower.Contains("wurm") || lower.Contains("parasit") || lower.Contains("protozo") || lower.Contains("defensin") || lower.Contains("laktoferrin") || lower.Contains("lactoferrin") || lower.Contains("lysozym") || lower.Contains("calprotectin") || lower.Contains("zonulin") || lower.Contains("elastase") || string.Equals(unit, "KBE/g", StringComparison.OrdinalIgnoreCase) || string.Equals(unit, "g/100g", StringComparison.OrdinalIgnoreCase)) return "Darm & Stuhl";
            if (lower.Contains("index") || lower.Contains("eiweiß") || lower.Contains("albumin") || lower.Contains("globulin") || lower.Contains("amylase") || lower.Contains("lipase") || lower.Contains("kinase") || lower.Contains("dehydrogenase") || lower.Contains("sdma") || lower.Contains("bilirubin") || lower.Contains("cholesterin") || lower.Contains("ldl") || lower.Contains("hdl")) return "Stoffwechsel & Organe";
            if (lower.Contains("phosphat") || lower.Contains("chlorid") || lower.Contains("kalium") || lower.Contains("natrium") || lower.Contains("calcium") || lower.Contains("magnesium")) return "Mikronährstoffe";
            // The fragments "zyten" and "phile" catch cell-count names such as Leukozyten or
            // Eosinophile.
            if (lower.Contains("faktor") || lower.Contains("aptt") || lower.Contains("quick") || lower.Contains("inr") || lower.Contains("fibrinogen") || lower.Contains("zyten") || lower.Contains("phile")) return "Blutbild & Entzündung";
            return "Weitere Laborwerte";
        }

        /// <summary>
        /// Returns an empty string for null or blank input. Otherwise it trims the input and turns
        /// every "." into ",": " 4.5 " becomes "4,5".
        /// </summary>
        private static string NormalizeDecimalString(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            return raw.Trim().Replace('.', ',');
        }

        // ==========================================
        // EINHEITEN-NORMALISIERUNG
        // ==========================================
        public static string NormalizeUnit(string rawUnit, string parameterName = "")
        {
            // Returns an empty string, never null, for blank input.
            if (string.IsNullOrWhiteSpace(rawUnit)) return string.Empty;
            // Rewrites the ASCII micro prefixes to µ first, ignoring case and anywhere in the
            // string, so later checks only need the µ forms. Example: "mcg/dl" becomes "µg/dl" and
            // then "µg/dL".
            string unit = rawUnit.Trim().Replace("ug/", "µg/", StringComparison.OrdinalIgnoreCase).Replace("mcg/", "µg/", StringComparison.OrdinalIgnoreCase).Replace("umol/", "µmol/", StringComparison.OrdinalIgnoreCase).Replace("uU/", "µU/", StringComparison.OrdinalIgnoreCase).Replace("uIU/", "µIU/", StringComparison.OrdinalIgnoreCase);

            // The compound units (stool counts and creatinine-related units) are checked before
            // the simple ones and return fixed spellings.
            if (Regex.IsMatch(unit, @"^KBE/g(?:\s+Stuhl)?$", RegexOptions.IgnoreCase)) return "KBE/g";
            if (Regex.IsMatch(unit, @"^g/100\s*g$", RegexOptions.IgnoreCase)) return "g/100g";
            if (Regex.IsMatch(unit, @"^(?:µg|ug|gg)/g\s+Krea(?:tinin)?$", RegexOptions.IgnoreCase)) return "µg/g Krea";
            if (Regex.IsMatch(unit, @"^mg/g\s+Krea(?:tinin)?$", RegexOptions.IgnoreCase)) return "mg/g Krea";
            if (Regex.IsMatch(unit, @"^ng/g\s+Krea(?:tinin)?$", RegexOptions.IgnoreCase)) return "ng/g Krea";
            if (Regex.IsMatch(unit, @"^(?:µg|ug|gg)/g$", RegexOptions.IgnoreCase)) return "µg/g";
            if (Regex.IsMatch(unit, @"^(?:µg|ug|gg)/m[l1iI]$", RegexOptions.IgnoreCase)) return "µg/ml";
            if (Regex.IsMatch(unit, @"^(?:µmol|umol|pmol)/g$", RegexOptions.IgnoreCase)) return "µmol/g";
            if (string.Equals(unit, "nmol/g", StringComparison.OrdinalIgnoreCase)) return "nmol/g";
            if (string.Equals(unit, "mg/g", StringComparison.OrdinalIgnoreCase)) return "mg/g";
            if (string.Equals(unit, "ng/g", StringComparison.OrdinalIgnoreCase)) return "ng/g";
            if (string.Equals(unit, "punkte", StringComparison.OrdinalIgnoreCase)) return "Punkte";
            // Tsd per µl, ul or pl, including l read as 1 or I, and Tsd/nl all become Tsd/µl.
            if (Regex.IsMatch(unit, @"^Tsd\.?/[µup][l1I]$", RegexOptions.IgnoreCase) || string.Equals(unit, "Tsd/nl", StringComparison.OrdinalIgnoreCase) || string.Equals(unit, "Tsd./nl", StringComparison.OrdinalIgnoreCase)) return "Tsd/µl";
            if (Regex.IsMatch(unit, @"^Mio\.?/[µup][l1I]$", RegexOptions.IgnoreCase)) return "Mio/µl";
            // "pg/Ery", with or without a trailing dot, becomes plain "pg".
            if (Regex.IsMatch(unit, @"^pg/Ery\.?$", RegexOptions.IgnoreCase)) return "pg";
            if (Regex.IsMatch(unit, @"^m[I1lt][UJu][t/l1I]m[l1iIt]$", RegexOptions.IgnoreCase)) return "mIU/ml";
            if (Regex.IsMatch(unit, @"^([µup][I1l]U/m[l1iI]|[µup]U/m[l1iI])$", RegexOptions.IgnoreCase)) return "µIU/ml";
            if (Regex.IsMatch(unit, @"^([I1l]U/m[l1iI])$", RegexOptions.IgnoreCase)) return "IU/ml";
            if (Regex.IsMatch(unit, @"^([I1l]U/[l1I])$", RegexOptions.IgnoreCase)) return "IU/L";
            if (Regex.IsMatch(unit, @"^(U/m[l1iI]|tj/m[l1iI]|IJ/m[l1iI])$", RegexOptions.IgnoreCase)) return "U/ml";
            if (Regex.IsMatch(unit, @"^ng/m[l1iI]$", RegexOptions.IgnoreCase)) return "ng/ml";
            if (Regex.IsMatch(unit, @"^pg/m[l1iI]$", RegexOptions.IgnoreCase)) return "pg/ml";
            // "/pl" is kept only when the parameter name contains "Erythro". For any other
            // parameter it falls through and is turned into "/µl" on the next check.
            if (string.Equals(unit, "/pl", StringComparison.OrdinalIgnoreCase))
            {
                if ((parameterName ?? string.Empty).Contains("Erythro", StringComparison.OrdinalIgnoreCase)) return "/pl";
            }
            if (string.Equals(unit, "/ul", StringComparison.OrdinalIgnoreCase) || string.Equals(unit, "/µl", StringComparison.OrdinalIgnoreCase) || string.Equals(unit, "/pl", StringComparison.OrdinalIgnoreCase)) return "/µl";
            // Includes "mmol/mol Hb" and the garbled form mmol followed by µmol/l.
            if (string.Equals(unit, "mmol/mol", StringComparison.OrdinalIgnoreCase) || string.Equals(unit, "mmol/mol hb", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(unit, @"^mmol[µu]mol/[l1I]$", RegexOptions.IgnoreCase)) return "mmol/mol";

            if (unit.StartsWith("pmol/", StringComparison.OrdinalIgnoreCase))
            {
                var paramLower = (parameterName ?? string.Empty).ToLowerInvariant();
                bool isHormone = paramLower.Contains("ft3") || paramLower.Contains("ft4") || paramLower.Contains("t3") || paramLower.Contains("t4") || paramLower.Contains("östradiol") || paramLower.Contains("estradiol") || paramLower.Contains("e2") || paramLower.Contains("testosteron") || paramLower.Contains("cortisol") || paramLower.Contains("holo") || paramLower.Contains("pth") || paramLower.Contains("parathormon") || paramLower.Contains("aldosteron") || paramLower.Contains("insulin") || paramLower.Contains("c-peptid");
                if (!isHormone) unit = "µmol/L"; 
            }

            // Exact matches that ignore case and map to canonical spellings with a capital L.
            if (string.Equals(unit, "mmol/l", StringComparison.OrdinalIgnoreCase)) return "mmol/L";
            if (string.Equals(unit, "µmol/l", StringComparison.OrdinalIgnoreCase)) return "µmol/L";
            if (string.Equals(unit, "nmol/l", StringComparison.OrdinalIgnoreCase)) return "nmol/L";
            if (string.Equals(unit, "pmol/l", StringComparison.OrdinalIgnoreCase)) return "pmol/L";
            if (string.Equals(unit, "µg/dl", StringComparison.OrdinalIgnoreCase)) return "µg/dL";
            if (string.Equals(unit, "µg/l", StringComparison.OrdinalIgnoreCase)) return "µg/L";
            if (string.Equals(unit, "mg/dl", StringComparison.OrdinalIgnoreCase)) return "mg/dL";
            if (string.Equals(unit, "mg/l", StringComparison.OrdinalIgnoreCase)) return "mg/L";
            if (string.Equals(unit, "g/dl", StringComparison.OrdinalIgnoreCase)) return "g/dL";
            if (string.Equals(unit, "u/l", StringComparison.OrdinalIgnoreCase)) return "U/L";
            if (string.Equals(unit, "ku/l", StringComparison.OrdinalIgnoreCase)) return "kU/L";
            // mU/l and mIU/l both map to mU/L.
            if (string.Equals(unit, "mu/l", StringComparison.OrdinalIgnoreCase) || string.Equals(unit, "miu/l", StringComparison.OrdinalIgnoreCase)) return "mU/L";
            if (string.Equals(unit, "t/l", StringComparison.OrdinalIgnoreCase) || string.Equals(unit, "t/i", StringComparison.OrdinalIgnoreCase) || string.Equals(unit, "til", StringComparison.OrdinalIgnoreCase)) return "T/L"; 
            if (string.Equals(unit, "l/l", StringComparison.OrdinalIgnoreCase)) return "l/L";
            // Because the comparison ignores case, "fI" maps to fl here as well.
            if (string.Equals(unit, "fi", StringComparison.OrdinalIgnoreCase) || string.Equals(unit, "f1", StringComparison.OrdinalIgnoreCase)) return "fl";
            
            // Decides between cell counts (G/L) and mass concentration (g/L). An uppercase G in
            // the raw text decides on its own. Otherwise a name containing "zyten" or "phile"
            // decides. Example: "Leukozyten" with "g/l" gives "G/L", "Albumin" with "g/l" gives
            // "g/L", and "Albumin" with "G/l" gives "G/L".
            if (string.Equals(unit, "g/l", StringComparison.OrdinalIgnoreCase) || string.Equals(unit, "g/i", StringComparison.OrdinalIgnoreCase))
            {
                bool isCellBased = unit.StartsWith("G/", StringComparison.Ordinal) || (parameterName ?? string.Empty).Contains("zyten", StringComparison.OrdinalIgnoreCase) || (parameterName ?? string.Empty).Contains("phile", StringComparison.OrdinalIgnoreCase);
                if (!isCellBased) return "g/L";
                return "G/L";
            }
            // A unit that matches nothing above is returned trimmed and with the µ rewrites
            // applied, but otherwise unchanged; "mm/h" stays "mm/h".
            return unit;
        }
    }
}
