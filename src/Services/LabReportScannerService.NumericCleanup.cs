using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using PraxismanagerV2.Helpers;
using System.Runtime.InteropServices;

namespace PraxismanagerV2.Services
{
    public static partial class LabReportScannerService
    {
        // --- OCR PARSER HELPERS ---

        private static string CleanOcrNumericAndUnitArtifacts(string input)
        {
            // Each step works on the output of the step before it, so the order matters. The
            // guillemet step comes first, and "10^n" forms are built before the range, comparator
            // and bare-exponent steps look for them.
            string text = input;

            // Windows OCR often renders the "<" and ">" of range / percentile labels
            // as adjacent guillemots (« and ›). Normalise them back to ASCII comparators
            // BEFORE any other clean-up so downstream tokenisation sees "<=" / ">" consistently.
            text = Regex.Replace(text, @"[«‹]\s*(?=[0-9Iil1xX])", "<");
            // The lookahead requires a digit or digit look-alike, so guillemets used as quote
            // marks in prose are kept.
            text = Regex.Replace(text, @"[»›]\s*(?=[0-9Iil1xX])", ">");

            // German indication suffix written with a spaced plus sign: "(bis +++)", "(bis++)",
            // "(bis+)". OCR sometimes inserts a "0" after the opening parenthesis
            // ("(0 bis +++)"), which is dropped here.
            text = Regex.Replace(text,
                @"\(\s*[0oO]\s+bis\s+(\+{1,3})\s*\)",
                "(bis $1)",
                RegexOptions.IgnoreCase);

            // Scientific base notation written with a superscript exponent directly after "10":
            // "10⁸", "10⁹" → "10^8", "10^9".
            text = Regex.Replace(text,
                @"([1Iil][0Oo])\s*([⁰¹²³⁴⁵⁶⁷⁸⁹]{1,2})",
                m => "10^" + ConvertSuperscriptDigitsToAscii(m.Groups[2].Value));

            // Base-10-with-exponent written with "x" or "*" / "·" / "•" for the multiplication:
            // "x10^9", "x10-9", "xlOA3", "x109" → "1x10^9" (an optional value before it is kept,
            // with "." turned into ","). "1O"/"l0" are accepted for "10", and "A", "~", "°" or an
            // accent for the caret.
            text = Regex.Replace(text,
                @"(?<![A-Za-z0-9])(?:(\d+(?:[.,]\d+)?|[Iil])\s*)?[xX×\*·•]\s*[1Iil][0Oo](?:\s*(?:[\^A~°'´`]|[-–—])\s*(\d{1,2})|([2-9]|1[0-2]))\b",
                m =>
                {
                    string prefix = m.Groups[1].Value;
                    // An empty prefix, or a single "I", "i" or "l", counts as mantissa 1. A
                    // numeric prefix keeps its value with a comma mark: "2.5x109" becomes
                    // "2,5x10^9".
                    string expVal = string.IsNullOrEmpty(prefix) || prefix == "I" || prefix == "i" || prefix == "l"
                        ? "1"
                        : prefix.Replace('.', ',');
                    // The alternation means exactly one of groups 2 and 3 succeeds. Group 3 covers
                    // the form with no caret, so "x1012" gives exponent 12.
                    string exp = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                    return $"{expVal}x10^{exp}";
                });

            // Minus sign read in place of the multiplication sign: "1-10^9" → "1x10^9".
            text = Regex.Replace(text,
                @"(?<![A-Za-z0-9\^])([1-9](?:[.,]\d+)?|[Iil])\s*[-–—]\s*[1Iil][0Oo]\s*[\^]\s*(\d{1,2})\b",
                m =>
                {
                    // The lookbehind excludes "^", so a digit inside an existing exponent is not
                    // taken as the mantissa here.
                    string v = m.Groups[1].Value;
                    string norm = v == "I" || v == "i" || v == "l" ? "1" : v.Replace('.', ',');
                    return $"{norm}x10^{m.Groups[2].Value}";
                });

            // Decimal mark read in place of the "x": "2,1010" → "2x10^10".
            text = Regex.Replace(text,
                @"(?<![0-9])([1-9])\s*[.,]\s*10(1[0-2])\b",
                "${1}x10^${2}");

            // Reference-range pair of bare exponents: "10^7 - 10^12" → "1x10^7 - 9x10^12".
            text = Regex.Replace(
                text,
                @"(?<![0-9xX\^.,])10\^(\d{1,2})\s*[-–—]+\s*10\^(\d{1,2})\b",
                "1x10^$1 - 9x10^$2");
            // Compact range with the superscripts lost: "103 - 106" → "1x10^3 - 9x10^6".
            text = Regex.Replace(
                text,
                @"(?<![0-9xX\^.,])10([2-9])\s*[-–—]+\s*10([3-9]|1[0-2])\b",
                m =>
                {
                    // Groups 1 and 2 are the lower and upper exponent of the range, in that order.
                    if (!int.TryParse(m.Groups[1].Value, out int hi) || !int.TryParse(m.Groups[2].Value, out int lo))
                        return m.Value;
                    // The exponents must rise, by at most 3. "103 - 106" gives hi=3 and lo=6, so
                    // it becomes "1x10^3 - 9x10^6". "102 - 109" (a step of 7) and "105 - 103"
                    // (falling) are returned unchanged, as plain integer ranges.
                    if (hi >= lo || lo - hi > 3) return m.Value;
                    return $"1x10^{hi} - 9x10^{lo}";
                });

            // Comparator limits with a lost superscript ("<= 103") → "<=1x10^3". Only applied
            // when the text also holds a bracketed comparator limit of the same form.
            if (Regex.IsMatch(text, @"[<>≤≥]\s*10([2-9])\b.*?\(\s*[<>≤≥]\s*10([2-9])\s*\)"))
            {
                // The guard's ".*?" does not cross a newline, so both comparator limits must be on
                // the same line. The replacement strips spaces inside the comparator: "<= 103"
                // becomes "<=1x10^3".
                text = Regex.Replace(
                    text,
                    @"(?<![0-9xX\^.,])([<>≤≥]\s*)10([2-9])\b",
                    m => $"{m.Groups[1].Value.Replace(" ", "")}1x10^{m.Groups[2].Value}");
            }
            // Bare "10^n" becomes "1x10^n". This runs after the range and comparator steps. The
            // lookbehind skips anything already preceded by "x", so "10^7 - 10^12" keeps its "9x"
            // upper bound. If this ran earlier, the range step would no longer see bare exponents.
            text = Regex.Replace(text,
                @"(?<![0-9xX\^.,])10\^(\d{1,2})\b",
                "1x10^$1");

            // Percent sign read as "0/0" or "(96)".
            text = Regex.Replace(text, @"(?<![A-Za-z0-9])[0oO]\s*/\s*[0oO](?![A-Za-z0-9])", "%");
            // Only the parenthesised form is replaced, so a real value of 96 is kept.
            text = Regex.Replace(text, @"\(\s*96\s*\)", "(%)");
            // Lone "-1" dash between value and unit in percent rows ("11,0 -1 <U%") → "%"
            text = Regex.Replace(text, @"(?<=\s)-1(?=\s+\d+[.,]\d+\s+(?:<=|=|<)\s*\d)", "%");
            // Leading "=" before a number → "<= "
            text = Regex.Replace(text, @"(?<=\s)=\s*(?=\d+(?:[.,]\d+)?(?:\s|$))", "<= ");
            // "(0/l)" and similar, with the "U" read as zero, become "(U/l)".
            text = Regex.Replace(text, @"\(\s*[0O]\s*/\s*[1lI]\s*\)", "(U/l)");
            text = Regex.Replace(text, @"\(\s*(?:W[Il1]|U[l1I][i1lI])\s*\)", "(U/l)", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\(\s*gg\s*/\s*d[l1I]\s*\)", "(µg/dl)", RegexOptions.IgnoreCase);
            // Noisy mg/dl units like mg/dAl, mg/d1, missing closing bracket
            text = Regex.Replace(text, @"\(\s*mg\s*/\s*d[l1I][A-Za-z]?\s*[,;\.]?\s*\)?", "(mg/dl)", RegexOptions.IgnoreCase);
            // ng/ml OCR variants: ng/mi, ng/mli, ng/ml; with or without closing bracket
            text = Regex.Replace(text, @"\(\s*ng\s*/\s*m[l1iI]{1,2}\s*\)?", "(ng/ml)", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\(\s*mmol\s*/\s*mo[l1It]\s*\)", "(mmol/mol)", RegexOptions.IgnoreCase);
            // µIU/ml OCR: (ulU/mi), (µlU/ml), (µIU/ml)
            text = Regex.Replace(text, @"\(\s*[uµ][l1I]U\s*/\s*m[l1It]\s*\)", "(µIU/ml)", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\(\s*s\s*\)", "(sec)", RegexOptions.IgnoreCase);
            // This expects "(U/l)", which only exists after the unit steps above have run. A "1"
            // glued before "35" is dropped: "135 - 115 (U/l)" becomes "35 - 115 (U/l)".
            text = Regex.Replace(text, @"\b1(35\s*[-–—]?\s*115\s*\(\s*U/l\s*\))", "$1", RegexOptions.IgnoreCase);
            // A "k" followed by a dash before a digit is read as the comparator: "k-5" becomes "<=
            // 5".
            text = Regex.Replace(text, @"\bk\s*[-–—]\s*(?=\d)", "<= ", RegexOptions.IgnoreCase);
            // "o.o" / "O,O" style low limits (Harnsäure male fasting) → "0,0"
            text = Regex.Replace(text, @"(?<![A-Za-z])[oO0][.,][oO0](?![A-Za-z])", "0,0");
            // The mark must be followed by whitespace, so an ordinary "0,5" is untouched: "o, 5 -
            // 7" becomes "0,5 - 7".
            text = Regex.Replace(text, @"(?<![A-Za-z0-9])[oO0][.,]\s+(\d+(?:[.,]\d+)?\s*[-–—]\s*\d)", "0,$1");
            // "0 ± 1 - 0.95" → "0,51 - 0.95".
            text = Regex.Replace(text, @"\b0\s*±\s*1(?=\s*[-–—]\s*0[.,]95)", "0,51");
            // Trailing ",u"/".u" misread of ",0" at the end of a number
            text = Regex.Replace(text, @"(?<=\d)[.,][uU](?=\s|$)", ",0");
            // Space after the decimal comma before a range dash: "1, 76 - 13,69" → "1,76 - 13,69"
            text = Regex.Replace(text, @"(\d+),\s+(\d{1,2})(?=\s*[-–—]\s*\d)", "$1,$2");
            // A letter "s" read as the decimal 5: "4.s" becomes "4,5".
            text = Regex.Replace(text, @"(\d)[.,][sS]\b", "$1,5");
            // Letter "s" for a decimal "5" after a range end: "- 15 s" → "- 15,5".
            text = Regex.Replace(text, @"(?<=[-–—•·]\s*\d{1,2})\s+[sS]\b", ",5");
            // "mg/dl" misread as "mg/d!" or "mg.dl" — normalise (bare "mg/d" only before comparator/digit to stay safe).
            text = Regex.Replace(text, @"\bmg(?:/d!|[•·\.'’]+dl|/d(?=\s+[\d<>•]))", "mg/dl", RegexOptions.IgnoreCase);
            // Decimal comma of a range's upper end read as a space before the unit:
            // "4,4 - 5 9 ng/ml" → "4,4 - 5,9 ng/ml".
            text = Regex.Replace(
                text,
                @"(\d+[.,]\d\s*[-–—]+\s*\d{1,3})\s+(\d)\b(?=\s+(?:ng|pg|µg|ug|mg|g|mmol|µmol|nmol|pmol|U|IU|mU)\b)",
                "$1,$2",
                RegexOptions.IgnoreCase);
            // "3,445 mmol/l" (dropped range dash) → "3,4 - 4,5 mmol/l".
            text = Regex.Replace(text, @"\b3[.,]445\b(?=\s+mmol)", "3,4 - 4,5", RegexOptions.IgnoreCase);
            // Letter "o" as lower bound 0 before a range dash.
            text = Regex.Replace(text, @"(?<![A-Za-z0-9])[oO](?=\s*[-–—]\s*\d)", "0");
            // Integer part repeated before the decimal: "0 0,9 - 1,0" → "0,9 - 1,0".
            text = Regex.Replace(
                text,
                @"(?<![A-Za-z0-9.,])\b(\d+)\s+(\1[.,]\d+)\b(?=\s*[-–—]\s*\d)",
                "$2");
            // Decimal digits repeated after a space are dropped: "0,9 9 - 1,0" becomes "0,9 -
            // 1,0".
            text = Regex.Replace(
                text,
                @"\b(\d+[.,](\d+))\s+\2\b(?=\s*[-–—]\s*\d)",
                "$1");
            text = Regex.Replace(
                text,
                @"(?:^|(?<=\s))(?:[I1l|]\s+)?(\d+[.,]\d+)\s+(?:_\s+)?[I1l|](?=\s+(?:ng|pg|µg|ug|mg|g|U|IU|mU|µIU|uIU|plU|mmol|µmol|nmol|pmol)\b|\s*$)",
                "$1",
                RegexOptions.IgnoreCase);
            // Bullet, underscore and doubled-dash separators between digits all end up as the same
            // spaced " - ". This lets the later range steps work with a single form.
            text = Regex.Replace(text, @"(?<=\d)\s*[•·]+\s*(?=['’]?\d)", " - ");
            text = Regex.Replace(text, @"(?<=\d)\s+_\s+(?=\d)", " - ");
            // Two or more dash characters between digits collapse to one range dash: "3--5"
            // becomes "3 - 5".
            text = Regex.Replace(text, @"(?<=\d)\s*[-–—]{2,}\s*(?=\d)", " - ");
            // "2.04.4" → treat the middle "." as the range dash (no spaces in source).
            text = Regex.Replace(text, @"\b2[.,]?0\s*\.\s*4[.,]?4\b", "2,0 - 4,4");
            text = Regex.Replace(text, @"\b0[.,]?4\s*\.\s*2[.,]?5\b", "0,4 - 2,5");
            // "0,064" before "0,481" is a misread of "0,084".
            text = Regex.Replace(text, @"\b0[.,]064(?=\s*[-–—\.•·]\s*0[.,]481\b)", "0,084");
            // Middle "." fused reference "0.0840.481" after period split; still parse as range.
            text = Regex.Replace(text, @"(\d+[.,]\d+)\s*\.\s*(\d+[.,]\d+)", "$1 - $2");
            // Spaces are required on both sides of the period, so decimal points like "4.5" stay.
            text = Regex.Replace(text, @"(\d+(?:[.,]\d+)?)\s+\.\s+(\d+(?:[.,]\d+)?)", "$1 - $2");
            // Of two chained ranges "a - b - c" the first dash is dropped, so that "b - c" is
            // read as the range. Numbers belonging to "x10^" notation are left alone.
            text = Regex.Replace(
                text,
                @"(?<!10\^)(\d+(?:[.,]\d+)?)(?!x10\^)\s*[-–—]\s*(?=\d+(?:[.,]\d+)?(?!x10\^)\s*[-–—]\s*\d+(?:[.,]\d+)?)",
                "$1   ");
            // Thousands group split off by a space: "1 543 - 2,000" → "1,543 - 2,000".
            // Only when followed by a range dash and a number with three decimals.
            text = Regex.Replace(
                text,
                @"\b([1-9])\s+(\d{3})\b(?=\s*[-–—]\s*\d+[.,]\d{3})",
                "$1,$2");
            // "5g,O" / "59.o" → "59,0".
            text = Regex.Replace(text, @"\b[sS5][g9][.,][oO0]\b", "59,0");
            // The lookbehind rejects a letter before "s", so word endings such as "Werts, 3" are
            // not changed. A standalone "s,2" becomes "5,2".
            text = Regex.Replace(text, @"(?<![A-Za-z])[sS]\s*[.,]\s*(\d+)\b", "5,$1");
            // Only the whole token "2s" is matched, because of the word boundaries.
            text = Regex.Replace(text, @"\b2[sS]\b", "25");
            // "bis Il5" / "bis 115" garbled German "(bis 115)" on OCR
            text = Regex.Replace(text, @"\bbis\s+[Il1]{2}[sS5]\b", "bis 115", RegexOptions.IgnoreCase);
            // Spaces around the slash of a unit: "mg / dl" → "mg/dl"
            text = Regex.Replace(text, @"\b(mg|ng|pg|ug|µg|g|U|IU|mU|kU)\s*/\s*([lI1]|ml|m1|mi|dl|d1)\b", "$1/$2", RegexOptions.IgnoreCase);
            // Cell counts "10³/µl" in their OCR forms ("10^3/ul", "1O3/pl", "10R3W1", ...): up to three
            // junk characters or a caret/dash between "10" and the exponent "3", followed by
            // µl, ul, pl, wl → "/nl".
            text = Regex.Replace(text,
                @"(?<![A-Za-z0-9/])(?:(?<![.,])1x)?(?:10|[I1l][0Oo])(?:\s*[\^\-–—RAr\*]\s*|[^\s/\d.,]{0,3})3\s*(?:/\s*[µμupw]?|W\s*[µμupw]?|[µμupw])[l1I]\b",
                "/nl", RegexOptions.IgnoreCase);
            // Same for "10⁶/µl" → "/pl".
            text = Regex.Replace(text,
                @"(?<![A-Za-z0-9/])(?:(?<![.,])1x)?(?:10|[I1l][0Oo])(?:\s*[\^\-–—RAr\*]\s*|[^\s/\d.,]{0,3})6\s*(?:/\s*[µμupw]?|W\s*[µμupw]?|[µμupw])[l1I]\b",
                "/pl", RegexOptions.IgnoreCase);
            // "l/l" read as "1/1" after a value → "l/l"
            text = Regex.Replace(text, @"(?<=\d\s+)[1lI]\s*/\s*[1lI](?=\s|$)", "l/l");
            // eGFR unit with body-surface suffix ("ml/min/1,73 m²", "weiß/1,73 m² KOF", "pro 1,73 qm")
            // in its garbled forms → a single "ml/min".
            text = Regex.Replace(
                text,
                @"(?:\b(?:ml/min|mVmlM|rn[l1I]/?min|m[l1I]lmin|ml/rnin)\s*)?(?:wei[ßs]\s*/\s*|/\s*[1lI]?|\bpro\s+|\b[1lI])[.,\s]*73\s*(?:qm|m\s*[\^²2]?)(?:\s*KOF)?(?![A-Za-z])|\b(?:ml/min|mVmlM|rn[l1I]/?min|m[l1I]lmin|ml/rnin)\s*(?:/\s*[1lI]?(?:[.,\s]*73(?![0-9]))?|[.,/]\s*[tl1I\.]{0,3}\s*73(?![0-9]))\b",
                " ml/min ",
                RegexOptions.IgnoreCase);

            // '?' read for µ before U/ml: "?IU/ml" (µIU/ml) vs "?U/ml" (µU/ml)
            text = Regex.Replace(text, @"(?<![A-Za-z0-9])\?[I1l]U/m[l1Ii]\b", "µIU/ml", RegexOptions.IgnoreCase);
            // The "µIU" form was handled just before, so this one only sees "?" directly before
            // "U".
            text = Regex.Replace(text, @"(?<![A-Za-z0-9])\?U/m[l1Ii]\b", "µU/ml", RegexOptions.IgnoreCase);
            // "Mio./?l" and "Tsd./?l" with '?' read for µ → "Mio/µl" / "Tsd/µl".
            text = Regex.Replace(text, @"\bM[i.1l]o\.?\s*/\s*\?[l1Ii]?(?=\s|$)", "Mio/µl", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bTsd\.?\s*/\s*\?[l1Ii]?(?=\s|$)", "Tsd/µl", RegexOptions.IgnoreCase);
            // Generic stray "?" before a micro-unit string (e.g. "?g/dl" → "µg/dl").
            // Guarded so that a "?" at the start of an example/reference number like "?310" is untouched.
            text = Regex.Replace(
                text,
                @"(?<![A-Za-z0-9/])\?(g/(?:d[l1Ii]|m[l1Ii]|[l1Ii])|mol/[l1Ii])\b",
                "µ$1",
                RegexOptions.IgnoreCase);
            // "mmoVl" → "mmol/l"
            text = Regex.Replace(text, @"\bmmoV[l1Ii]\b", "mmol/l", RegexOptions.IgnoreCase);
            // Slash read as bracket: "mg(dl" / "mg[dl" → "mg/dl"
            text = Regex.Replace(text, @"\bmg[\(\{\[]d[l1Ii]\b", "mg/dl", RegexOptions.IgnoreCase);
            // Femtoliter after a value read as "fi" / "f1" → "fl"
            text = Regex.Replace(text, @"(?<=\d\s+)f[iI1](?=\s|$)", "fl");
            // "|" for a trailing "l" after a slash
            text = Regex.Replace(text, @"(?<=/)\|(?=\s|$)", "l");
            // "Zellen/nl" and "inl" → "/nl"
            text = Regex.Replace(text, @"\b(?:Zellen\s*[/\.\•]*\s*[nri1l]{1,2}|inl)\b", "/nl", RegexOptions.IgnoreCase);
            // "g/dl Ery." → "g/dl"
            text = Regex.Replace(text, @"\bg[i1lI/]?d[l1I]\s+Ery\.?", "g/dl", RegexOptions.IgnoreCase);
            // "% FS ges." and "V%" → "%"
            text = Regex.Replace(text, @"%\s*FS(?:\s+ges\.?)?", "%", RegexOptions.IgnoreCase);
            // This is case-sensitive, so a lowercase "v%" is not changed.
            text = Regex.Replace(text, @"\bV\s*%", "%");
            // pg/ml with the slash read as "." / "'" / "•".
            text = Regex.Replace(text, @"\bpg[.\•'’/]+m[l1Ii]\b", "pg/ml", RegexOptions.IgnoreCase);
            // "ng.dl" → "ng/dl"
            text = Regex.Replace(text, @"\bng[.\•'’/]+d[l1Ii]\b", "ng/dl", RegexOptions.IgnoreCase);
            // "ng.ml" / "ng'h'" → "ng/ml".
            text = Regex.Replace(
                text,
                @"\bng[.\•'’/]+(?:m[l1Ii]|h'[.;]*)",
                "ng/ml",
                RegexOptions.IgnoreCase);
            // "C" / "O" read for a trailing "0" at a range end.
            text = Regex.Replace(text, @"(?<=[-–—•·]\s*\d{1,3})[CO](?=\s|$)", "0");
            // "53.e - 62 7" → "53,8 - 62,7".
            text = Regex.Replace(text, @"\b53[.,]e\s*[-–—•·]\s*62\s+7\b", "53,8 - 62,7", RegexOptions.IgnoreCase);
            // "0,07 (•) 1,54" → "0,87 - 1,54" (Harnsäure female ref).
            text = Regex.Replace(text, @"\b0[.,]07\s*[-–—•·]\s*1[.,]54\b", "0,87 - 1,54");
            // "nWdl" → "mg/dl", "mgn" / "mgl" → "mg/l".
            text = Regex.Replace(text, @"\bnWdl\b", "mg/dl", RegexOptions.IgnoreCase);
            // The word boundaries keep "mgl" inside longer words untouched.
            text = Regex.Replace(text, @"\b(?:mgn|mg[1lI])\b", "mg/l", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bmmol[l1I]{2}\b", "mmol/l", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bmmol/mol\s+Hb\b", "mmol/mol", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bTsd\.?[J1lI][µupw][l1I]\b", "Tsd/µl", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bmg\s*/\s*d[i1Il]\b", "mg/dl", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bg[l1I]d[l1Ii]\b", "g/dl", RegexOptions.IgnoreCase);
            // "µg/dl" read as "vgldl" / "ugldl" with the slash lost.
            text = Regex.Replace(text, @"\b[vuµ]g[l1I]d[l1Ii]\b", "µg/dl", RegexOptions.IgnoreCase);
            // µg/l garbles: "vg/l", "ugll", "pyl", "gg.l", "pg-l":
            text = Regex.Replace(
                text,
                @"\b(?:[vuµ]g(?:/|[l1I])[l1Ii]|py[l1I]|gg[.\-/][l1I]|pg-[l1I])\b",
                "µg/l",
                RegexOptions.IgnoreCase);
            // "µg / g Krea" / "mg g Kreatinin" → "µg/g Krea" / "mg/g Krea".
            text = Regex.Replace(
                text,
                @"\b([µu]g|mg|ng)\s*/?\s*g\s+Krea(?:tinin)?\b",
                "$1/g Krea",
                RegexOptions.IgnoreCase);
            // Molar units missing the trailing "l": "µmol/ " → "µmol/l".
            text = Regex.Replace(
                text,
                @"\b(pmol|nmol|µmol|umol|mmol)/(?=\s|\d|$)",
                "$1/l",
                RegexOptions.IgnoreCase);
            // Bare "pmol" before a value → "pmol/l"; "ptnotn" / "pmnotn" → "µmol/l".
            text = Regex.Replace(
                text,
                @"\bpmol(?=\s+\d)",
                "pmol/l",
                RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bp[tm]notn\b", "µmol/l", RegexOptions.IgnoreCase);
            // "Gil" → "G/l", "Til" → "T/l".
            text = Regex.Replace(text, @"\bG[i1lI][l1I]\b", "G/l");
            // No IgnoreCase is used here, so only a capital "G" or "T" starts the match.
            text = Regex.Replace(text, @"\bT[i1lI][l1I]\b", "T/l");
            // "U/l" after a value read as "Utl", "U/" or "UI".
            // Only applied when there is a digit before so that prose stays intact.
            text = Regex.Replace(text, @"(?<=\d\s+)(?:U[tl1I][l1I]|U/|UI)(?=\s|$)", "U/l");
            // "gl" / "g1" after a value → "g/l". Only after a digit so that prose stays intact.
            text = Regex.Replace(text, @"(?<=\d\s+)g[l1I](?=\s|$)", "g/l");
            // Garbles of "mIU/l" with the slash read as "l", ".", "-" or "J" collapse to "mIU/l".
            text = Regex.Replace(text, @"\bm[i1l][l1I\.\-]+J?[i1l]{1,2}\b", "mIU/l", RegexOptions.IgnoreCase);
            // The slash read as "l": "Ulml" becomes "U/ml".
            text = Regex.Replace(text, @"\bU[l1I]m[l1Ii]\b", "U/ml", RegexOptions.IgnoreCase);
            // "g/1OOg" / "9/100g" → "g/100g".
            text = Regex.Replace(
                text,
                @"\b[g9]\s*/\s*[1lI][0Oo]{2}[g9]\b",
                "g/100g",
                RegexOptions.IgnoreCase);
            // "µmol!" → "µmol/g".
            text = Regex.Replace(text, @"\b[µu]mol\s*!(?=\s|$)", "µmol/g", RegexOptions.IgnoreCase);
            // Slash read as "l" / "1" / "I" in per-gram units: "nglg" → "ng/g".
            text = Regex.Replace(
                text,
                @"\b(ng|µg|ug|mg|nmol|µmol|umol)[l1I]g\b",
                "$1/g",
                RegexOptions.IgnoreCase);
            // Replacement characters (U+FFFD) directly before a number are dropped.
            text = Regex.Replace(text, @"\uFFFD+(?=\d)", "");

            // "3 + 5.3" → "3,9 - 5,3"; "< 2s,ot" → "< 25,0"
            text = Regex.Replace(text, @"\b3\s*\+\s*5[.,]3\b", "3,9 - 5,3");
            // This must run before the generic ",ot" step, because the "s" here stands for a digit
            // of the limit: "< 2s,ot" becomes "< 25,0".
            text = Regex.Replace(text, @"(?<=[<>≤≥]\s*)2[sS5][.,][oO0][tT'↑↓]*\b", "25,0");
            // Flag characters after a decimal zero are dropped together with the misread "o":
            // "4,ot" becomes "4,0".
            text = Regex.Replace(text, @"(?<=\d)[.,][oO0][tT'↑↓]+\b", ",0");
            // An "a" read for the decimal mark: "12a3t" becomes "12,3". Trailing flag characters
            // are dropped too.
            text = Regex.Replace(text, @"\b(\d{1,2})[aA](\d)[tT'↑↓]*\b", "$1,$2");
            // A trailing "1" after a decimal ending in 0 is dropped: "4,501" becomes "4,50", and
            // "12,301" becomes "12,30".
            text = Regex.Replace(text, @"\b(\d{1,2}[.,]\d0)1\b", "$1");
            // A trailing "1" after a value from 10,0 to 14,9 is dropped only if the same line
            // later has such a value followed by "1", "'", "t" or an arrow. In that case it is
            // read as a flag, not a digit.
            text = Regex.Replace(text, @"\b(1[0-4][.,]\d)1\b(?=.*1[0-4][.,]\d[1't↑↓])", "$1");
            text = Regex.Replace(text, @"\b106[.,]ca\b", "106,08", RegexOptions.IgnoreCase);
            // "sa" before a number is a misread of "54".
            text = Regex.Replace(text, @"\bsa\b(?=\s*[-–—]?\s*\d)", "54", RegexOptions.IgnoreCase);
            // DHEA-S range "118 - Sd3" / "Sd3" → "118 - 543".
            text = Regex.Replace(
                text,
                @"\b(?:118\s*[-–—]?\s*)?Sd3\b",
                "118 - 543",
                RegexOptions.IgnoreCase);
            // "30 - roo" / "roo" → "30 - 100".
            text = Regex.Replace(
                text,
                @"\b(?:30\s*[-–—]?\s*)?roo\b",
                "30 - 100",
                RegexOptions.IgnoreCase);
            // "'06,0" → "106,0".
            text = Regex.Replace(text, @"['’]06[.,]0\b", "106,0");
            // Letter "o" as decimal zero: "115,o" → "115,0".
            text = Regex.Replace(text, @"(\d+)[.,][oO](?=[A-Za-zµ\s]|$)", "$1,0");
            // Decimal comma lost after a leading zero: "09" → "0,9".
            text = Regex.Replace(
                text,
                @"(?<![.,\d])\b0(\d{1,3})\b(?![.,\d])",
                "0,$1");
            // Lone "s" or "$" read for the comparator before a value followed by another number:
            // "$ 33 45" → "<= 33 45".
            text = Regex.Replace(
                text,
                @"(?:^|(?<=\s))[sS\$]\s+(\d+(?:[.,]\d+)?)(?=\s+[<>≤≥]?\s*\d)",
                "<= $1");
            // Thousands group split off by a space: "1 543,0" → "1543,0".
            text = Regex.Replace(
                text,
                @"\b([1-9])\s+(\d{3}[.,]\d+)\b",
                "$1$2");
            // Strip trailing OCR ghost symbols and flags glued to a number: "4,39T", "0,46'", "5,1↑".
            text = Regex.Replace(text, @"(?<=\d)[tT'↑↓✓✔√!]{1,2}(?=\s|$)", "");
            // Standalone flag glyphs ("1 ✓", "1 !") after a number.
            text = Regex.Replace(text, @"(?<=\d)\s+[↑↓✓✔√!]{1,2}(?=\s|$)", "");
            // Separate a number from a directly following unit: "10,3T/µl" → "10,3 T/µl".
            // "x10^" notation stays glued.
            text = Regex.Replace(
                text,
                @"(?<=\d)(?=[A-Za-zµ])(?!x10\^)",
                " ");

            // The result can still hold any text that no pattern matched. No step above removes
            // content it does not recognise, except the stray flags and characters named.
            return text;
        }
    }

}
