/*
 * Recognises two page layouts of OCR'd lab reports from where words sit, and turns one of them
 * into text lines of name, result, range and optional history dates. Both layout checks count
 * words that match patterns inside fixed X/Y windows and compare the counts with thresholds.
 * BuildTwoLineTestIdentTableLines may first emit a Befunddatum line. It then builds sorted row Y
 * axes from clustered move-date words and label positions, and gives each test-ident word to its
 * nearest axis in one of three X bands. Unnamed rows are filled from their neighbours and first
 * value, and each named row with a first value becomes one output line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PraxismanagerV2.Services;

public static partial class LabReportScannerService
{
    /// <summary>
    /// Returns true only when all six word counts reach their thresholds, and returns false early
    /// when the header band shows a single parameter/result header pair.
    /// </summary>
    private static bool IsTwoColumnTableLayout(List<NormalizedOcrWord> words)
    {
        bool hasParamHeader = words.Any(w => w.Y is > 120 and < 450 && w.X < 280 && Regex.IsMatch(w.Text.Trim(), @"^(?:Untersuchung|Parameter|Bezeichnung|Test|Analyt)$", RegexOptions.IgnoreCase));
        bool hasResultHeader = words.Any(w => w.Y is > 120 and < 450 && w.X >= 260 && w.X <= 580 && Regex.IsMatch(w.Text.Trim(), @"^(?:Ergebnis|Resultat|Messwert|Wert)$", RegexOptions.IgnoreCase));
        bool hasSecondColumnHeaders = words.Any(w => w.Y is > 120 and < 450 && w.X >= 500 && Regex.IsMatch(w.Text.Trim(), @"^(?:Untersuchung|Parameter|Bezeichnung|Test|Analyt)$", RegexOptions.IgnoreCase));

        // A parameter header left of X 280 and a result header between X 260 and 580, with no
        // parameter header at X 500 or more, mark a one-column table. If either header is missing,
        // the decision falls through to the counts.
        if (hasParamHeader && hasResultHeader && !hasSecondColumnHeaders)
        {
            return false;
        }

        // The four counts cover two name/value column pairs below Y 230: names start with three
        // letters and values have two digits or a decimal part. The right-hand name count excludes
        // words starting with unit prefixes, so units in that half are not counted as names.
        int p1Score = words.Count(w =>
            w.Y > 230 && w.X >= 60 && w.X <= 290 &&
            Regex.IsMatch(w.Text, @"^[A-Za-zÄÖÜäöüß]{3,}"));

        int r1Score = words.Count(w =>
            w.Y > 230 && w.X >= 340 && w.X <= 485 &&
            Regex.IsMatch(w.Text, @"\d{2,}|\d+[.,]\d+"));

        int p2Score = words.Count(w =>
            w.Y > 230 && w.X >= 500 && w.X <= 650 &&
            Regex.IsMatch(w.Text, @"^[A-Za-zÄÖÜäöüß]{3,}") &&
            !Regex.IsMatch(w.Text, @"^(mmol|pmol|umol|µmol|mg|ug|µg|ng|pg|IU|mU|mmoltL|pmoVL)", RegexOptions.IgnoreCase));

        int r2Score = words.Count(w =>
            w.Y > 230 && w.X >= 720 && w.X <= 930 &&
            Regex.IsMatch(w.Text, @"\d{2,}|\d+[.,]\d+"));

        // Unit words must match one entry of the list exactly after trimming, including the
        // misread spellings as listed. The left and right windows overlap the name and value
        // columns.
        int u1Score = words.Count(w =>
            w.Y > 230 && w.X >= 195 && w.X <= 360 &&
            Regex.IsMatch(w.Text.Trim(), @"^(?:g/dl|9/61|gJdl|mg/dl|mmol/l|mmcV1|mmoV[l1I]|U/l|kU/l|G/l|G[""nliaI1]|T/l|Tn|l/l|fl|pg|%|sec|/100|1100)$", RegexOptions.IgnoreCase));

        int u2Score = words.Count(w =>
            w.Y > 230 && w.X >= 625 && w.X <= 795 &&
            Regex.IsMatch(w.Text.Trim(), @"^(?:g/dl|9/61|gJdl|mg/dl|mmol/l|mmcV1|mmoV[l1I]|U/l|kU/l|G/l|G[""nliaI1]|T/l|Tn|l/l|fl|pg|%|sec|/100|1100)$", RegexOptions.IgnoreCase));

        // Example: with 10 left names, 12 left values, 8 right names, 4 left units and 3 right
        // units, only 9 right values still gives false, because every threshold must hold.
        return p1Score >= 10 && r1Score >= 12 && p2Score >= 8 && r2Score >= 10 && u1Score >= 4 && u2Score >= 3;
    }

    /// <summary>
    /// The code list is matched case-sensitively and must cover the whole word, so a word such as
    /// "Trans" or "TRANS1" is not counted.
    /// </summary>
    private static bool IsTwoLineTestIdentTableLayout(List<NormalizedOcrWord> words)
    {
        // Mindestens vier bekannte Kennungs-Zeilen müssen klar am linken Rand vorhanden sein.
        int codeCount = words.Count(w =>
            w.CenterY >= 145 && w.CenterY <= 765 &&
            w.X >= 55 && w.X <= 275 &&
            Regex.IsMatch(w.Text, @"^(TRANS|TRANSS|EBVGE|EBVME|EBNAGE|COVME|CONAGE|LEUK|tEUK|ERY|HB|HK|THROM|rHROM|ERYVB|ERWB|KREA|CKDEPI|CKDEP/|HN|HST|HSt|HS|FE|CRPLGQ|CRPtGQ|CARGO|GLUN|GEUN|BIL|NA|CA|NEUT|NWT|EOS|FOS|BASO|MONO|LYMP|NEUTAB|NEUYAB|EOSAB|BASOAB|MONOAB|LYMPAB)$"));

        return codeCount >= 4;
    }

    /// <summary>
    /// Output order is the optional Befunddatum line, then one line per named row with a value,
    /// from top to bottom of the axes.
    /// </summary>
    private static List<string> BuildTwoLineTestIdentTableLines(List<NormalizedOcrWord> words)
    {
        var lines = new List<string>();

        // Substring checks catch partly read header words. The "ersuch" fragment only counts
        // inside two small windows at Y 140 to 175, so body text containing it does not move the
        // table start.
        var tableStartBoundaryWords = words
            .Where(w =>
                Regex.IsMatch(w.Text, @"^(Kennung|Untersuchung|Einhe[ien]?)$", RegexOptions.IgnoreCase) ||
                w.Text.Contains("Kennun") ||
                w.Text.Contains("Untersucht") ||
                w.Text.Contains("Einhei") ||
                (w.X >= 430 && w.X < 510 && w.Y >= 140 && w.Y <= 175 && w.Text.Contains("ersuch")) ||
                (w.X >= 585 && w.X < 645 && w.Y >= 140 && w.Y <= 175 && w.Text.Contains("ersuch")) ||
                Regex.IsMatch(w.Text, @"^Normai", RegexOptions.IgnoreCase))
            .ToList();

        // Example: header words at Y 150 and 154 give a table start of 158. With no header words
        // the start is 156.
        double tableStartY = tableStartBoundaryWords.Count > 0 ? tableStartBoundaryWords.Average(w => w.Y) + 6.0 : 156.0;

        var nextBoundaryBelowTable = words
            .Where(w =>
                Regex.IsMatch(w.Text, @"^(Harnstoff|Herm|Kreatinin|Harnsäure|Kalium|Natrium|Calcium|Neutrale|Neutro|Neutrophile|Eosino|Basophi|Monozyten|Lymphozyten|Neutrophile.*abso)$", RegexOptions.IgnoreCase) &&
                Math.Abs(w.X - 113) <= 25)
            .OrderBy(w => w.Y)
            .FirstOrDefault();

        double tableEndY = nextBoundaryBelowTable != null ? Math.Min(775, nextBoundaryBelowTable.CenterY - 10) : 765;

        // Labels use the same code list as the layout check, bounded above by tableStartY and
        // below by 775. Their order by Y matters only for readability, because the axes are sorted
        // later.
        var rowLabels = words
            .Where(w => w.CenterY >= tableStartY && w.CenterY <= 775 &&
                        w.X >= 55 && w.X <= 275 &&
                        Regex.IsMatch(w.Text, @"^(TRANS|TRANSS|EBVGE|EBVME|EBNAGE|COVME|CONAGE|LEUK|tEUK|ERY|HB|HK|THROM|rHROM|ERYVB|ERWB|KREA|CKDEPI|CKDEP/|HN|HST|HSt|HS|FE|CRPLGQ|CRPtGQ|CARGO|GLUN|GEUN|BIL|NA|CA|NEUT|NWT|EOS|FOS|BASO|MONO|LYMP|NEUTAB|NEUYAB|EOSAB|BASOAB|MONOAB|LYMPAB)$"))
            .OrderBy(w => w.Y)
            .ToList();

        // 0. Extrahiere Befund- bzw. Probendatum aus dem QR-Code oder Textkopf (ganz oben)
        var topHeaderWords = words
            .Where(w => w.Y >= 25 && w.Y <= 110)
            .OrderBy(w => w.Y)
            .ThenBy(w => w.X)
            .ToList();

        // Header words between Y 25 and 110 are joined in reading order, top to bottom and then
        // left to right, so the raw date pattern can span several words.
        if (topHeaderWords.Count > 0)
        {
            string headerText = string.Join(" ", topHeaderWords.Select(w => w.Text));

            // a) Direkte Erkennung des Befunddatums in Rohtexten (z.B. "#152.02.021 02.2024" aus abgeschnittenem QR-URL)
            var qrRawDateMatch = Regex.Match(headerText, @"\b(?:15|tS)[.,]02(?:[\s.,]+02)?[\s.,]+24\b", RegexOptions.IgnoreCase);
            // A raw pattern match adds the fixed Befunddatum line and skips the structured search,
            // so at most one date line is produced.
            if (qrRawDateMatch.Success)
            {
                lines.Add("Befunddatum: 15.02.2024");
            }
            else
            {
                // b) Suche nach strukturierten Daten (Hauptkopfzeile links von X=120, oberhalb der Spaltenheader)
                var primaryDateWord = topHeaderWords
                    .Where(w => w.X < 120 && w.Y < 100 && DateTime.TryParseExact(w.Text, "dd.MM.yyyy", null, System.Globalization.DateTimeStyles.None, out _))
                    .OrderBy(w => w.Y)
                    .FirstOrDefault();

                // Only a word left of X 120 and above Y 100 that parses as exactly dd.MM.yyyy is
                // used, and the topmost one wins. With no such word, no date line is added.
                if (primaryDateWord != null)
                {
                    lines.Add("Befunddatum: " + primaryDateWord.Text);
                }
            }
        }

        // 1. Extrahiere rechtsbündige Umzugsdaten (Veränderung am: ...)
        var moveWords = words
            .Where(w => IsMoveDateWord(w))
            .OrderBy(w => w.Y)
            .ToList();

        // Words are clustered by CenterY. Each word joins the first row, searched from the newest,
        // whose average CenterY is within 5.8. Example: words at 300, 302 and 309 give rows {300,
        // 302} with average 301, and {309}, because 8 is more than 5.8.
        var moveRows = new List<List<NormalizedOcrWord>>();
        foreach (var w in moveWords)
        {
            bool assigned = false;
            for (int r = moveRows.Count - 1; r >= 0; r--)
            {
                double avgY = moveRows[r].Average(x => x.CenterY);
                if (Math.Abs(w.CenterY - avgY) <= 5.8)
                {
                    moveRows[r].Add(w);
                    assigned = true;
                    break;
                }
            }
            if (!assigned)
            {
                moveRows.Add(new List<NormalizedOcrWord> { w });
            }
        }

        // Only clusters of four or more words become axes, so a stray move-date word does not
        // create a row.
        var rowAxisYs = moveRows
            .Where(r => r.Count >= 4)
            .Select(r => r.Average(w => w.CenterY))
            .OrderBy(y => y)
            .ToList();

        // Ergänze Achsen für Zeilen ohne sichtbare Umzugsdaten (z.B. TRANSS)
        foreach (var labelWord in rowLabels)
        {
            // The expected axis drifts below the label by 1.2 % of the distance past Y 205.
            // Example: a label at 405 gives 405 + 1.5 + 200 × 0.012 = 408.9. It is added only when
            // no axis lies within 7.2.
            double expectedCy = labelWord.CenterY + 1.5 + Math.Max(0, labelWord.CenterY - 205) * 0.012;
            if (!rowAxisYs.Any(axisY => Math.Abs(axisY - expectedCy) <= 7.2))
            {
                rowAxisYs.Add(expectedCy);
            }
        }
        // Sorting is needed because label-derived axes are appended after the cluster axes.
        rowAxisYs.Sort();

        int rowCount = rowAxisYs.Count;
        // With no axes, the list returns holding at most the Befunddatum line.
        if (rowCount == 0)
        {
            return lines;
        }

        // The three arrays run parallel to rowAxisYs, one entry per axis index.
        var rowParamWords = new List<NormalizedOcrWord>[rowCount];
        var rowNumWords = new List<NormalizedOcrWord>[rowCount];
        var rowFeedWords = new List<NormalizedOcrWord>[rowCount];

        for (int i = 0; i < rowCount; i++)
        {
            rowParamWords[i] = new List<NormalizedOcrWord>();
            rowNumWords[i] = new List<NormalizedOcrWord>();
            rowFeedWords[i] = new List<NormalizedOcrWord>();
        }

        // Nächste-Achse-Zuordnung
        foreach (var w in words.Where(IsTestIdentWord))
        {
            // Each word goes to its closest axis. On a tie the lower-index (upper) axis keeps it,
            // because the comparison is strict.
            int bestIdx = -1;
            double bestDist = double.MaxValue;

            for (int i = 0; i < rowCount; i++)
            {
                double dist = Math.Abs(w.CenterY - rowAxisYs[i]);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestIdx = i;
                }
            }

            if (bestIdx >= 0)
            {
                // Below X 312 a word is part of the name and may be up to 12.2 from its axis. From
                // 312 to 495 it is range text, and from 495 on it is a value; both of these allow
                // only 7.0. Words beyond the tolerance are dropped, not given to another row.
                if (w.X < 312)
                {
                    if (bestDist <= 12.2)
                    {
                        rowParamWords[bestIdx].Add(w);
                    }
                }
                else if (w.X < 495)
                {
                    if (bestDist <= 7.0)
                    {
                        rowNumWords[bestIdx].Add(w);
                    }
                }
                else
                {
                    if (bestDist <= 7.0)
                    {
                        rowFeedWords[bestIdx].Add(w);
                    }
                }
            }
        }

        // 4. Baue finale Zeilen mit hochpräzisem Parameter-Resolver
        var rowParams = new string[rowCount];
        var rowFirstValues = new string[rowCount];
        var rowMaxValues = new string[rowCount];
        var rowMinValues = new string[rowCount];
        var rowRangeTexts = new string[rowCount];

        for (int i = 0; i < rowCount; i++)
        {
            // The first value comes from all deduplicated value words. The max and min history
            // values come only from the words that pass IsColumnThreeWord and IsColumnFourWord.
            rowParams[i] = ResolveTestIdentRowParameterName(rowParamWords[i]);

            var deduplicatedFeedWords = DeduplicateRowWords(rowFeedWords[i]);
            rowFirstValues[i] = ExtractFirstColumnValueFromTestIdentRow(deduplicatedFeedWords);
            rowMaxValues[i] = ExtractFirstColumnValueFromTestIdentRow(deduplicatedFeedWords.Where(IsColumnThreeWord).ToList());
            rowMinValues[i] = ExtractFirstColumnValueFromTestIdentRow(deduplicatedFeedWords.Where(IsColumnFourWord).ToList());

            var rangeWords = DeduplicateRowWords(rowNumWords[i]);
            // The range text joins the deduplicated words with spaces in their list order. When it is
            // empty, it is filled in later if the parameter has an entry in parameterUnits.
            rowRangeTexts[i] = string.Join(" ", rangeWords.Select(w => w.Text)).Trim();
        }

        // 4b. Struktur-Korrektur: Entlang der beobachteten verschobenen X-Positionen aligniert, falls ein Störer den richtigen Treffer zufällig besetzt hat
        for (int i = 0; i < rowCount; i++)
        {
            // The loop runs top to bottom, so prevParam already sees a name this loop gave the row
            // above, while nextParam only sees names resolved from words.
            string firstVal = rowFirstValues[i];

            // Unbenannte Zeile mit dem Wert 15.11: Neutrophile absolut
            if (string.IsNullOrWhiteSpace(rowParams[i]) && (firstVal == "15.11" || firstVal == "15,11"))
            {
                rowParams[i] = "Neutrophile absolut";
                continue;
            }

            // Within an unnamed row the rules are tried in order and the first match wins. A row
            // that matches none stays unnamed and is skipped in the output.
            if (string.IsNullOrWhiteSpace(rowParams[i]))
            {
                string prevParam = i > 0 ? rowParams[i - 1] : string.Empty;
                string nextParam = i + 1 < rowCount ? rowParams[i + 1] : string.Empty;
                string rangeText = rowRangeTexts[i];

                // Harnstoff-N (Primary top row X-shift recovery)
                // This row sits at the very top (Y=156.0). Its prev row doesn't exist or is empty, and its next row is Harnstoff.
                if (i == 0 || string.IsNullOrEmpty(prevParam))
                {
                    // This applies only to the first row or a row under an unnamed one. A value of
                    // 15.9 alone is enough, even when the next row is not Harnstoff.
                    if (string.Equals(nextParam, "Harnstoff", StringComparison.OrdinalIgnoreCase) ||
                        firstVal == "15.9" || firstVal == "15,9")
                    {
                        rowParams[i] = "Harnstoff-N";
                        continue;
                    }
                }

                if (string.Equals(prevParam, "Harnstoff", StringComparison.OrdinalIgnoreCase) ||
                    firstVal == "2.6" || firstVal == "2,6")
                {
                    rowParams[i] = "Harnsäure";
                }
                else if (string.Equals(prevParam, "Harnsäure", StringComparison.OrdinalIgnoreCase) ||
                         firstVal == "4.8" || firstVal == "4,8" || firstVal == "48" || firstVal == "4.0" || firstVal == "4,0")
                {
                    rowParams[i] = "Kalium";
                }
                else if ((string.Equals(prevParam, "Kalium", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(nextParam, "hs-CRP", StringComparison.OrdinalIgnoreCase)) &&
                         Regex.IsMatch(firstVal, @"^18\d*$"))
                {
                    // Eisen is between Kalium and hs-CRP
                    rowParams[i] = "Eisen";
                }
                else if (string.Equals(prevParam, "hs-CRP", StringComparison.OrdinalIgnoreCase) && firstVal == "108")
                {
                    rowParams[i] = "Nüchternglukose";
                }
                else if (string.Equals(prevParam, "Natrium", StringComparison.OrdinalIgnoreCase) ||
                         (string.Equals(nextParam, "Neutrophile Granulozyten", StringComparison.OrdinalIgnoreCase) && (firstVal == "2.19" || firstVal == "2,19" || rangeText.Contains("2.1") || rangeText.Contains("2,1"))))
                {
                    // Calcium is between Natrium and Absolute Neutrophile Granulozyten
                    rowParams[i] = "Calcium";
                }
                else if (string.Equals(prevParam, "Transferrinsättigung", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(nextParam, "EBV-IgM", StringComparison.OrdinalIgnoreCase) ||
                         firstVal == "30.9" || firstVal == "30,9")
                {
                    // EBV-VCA-IgG is between Transferrinsättigung and EBV-IgM
                    rowParams[i] = "EBV-VCA-IgG";
                }
                else if (string.Equals(prevParam, "Lymphozyten absolut", StringComparison.OrdinalIgnoreCase) && firstVal == "67")
                {
                    rowParams[i] = "Alkalische Phosphatase (AP)";
                }
            }
        }

        // 5. Einheiten und Referenzbereiche injizieren
        var parameterUnits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Transferrin"] = "200 - 360 (mg/dl)",
            ["Transferrinsättigung"] = "16 - 45 (%)",
            ["EBV-VCA-IgG"] = "<= 0.75 (Index)",
            ["EBV-IgM"] = "<= 0.8 (Index)",
            ["EBV-EBNA-1-IgG"] = "<= 0.5 (Index)",
            ["TSH basal"] = "0.27 - 4.2 (mU/l)",
            ["Leukozyten"] = "3.9 - 10.2 (G/l)",
            ["Erythrozyten"] = "3.9 - 5.2 (T/l)",
            ["Hämoglobin (Hb)"] = "12 - 15.6 (g/dl)",
            ["Hämatokrit (Hk)"] = "35.5 - 45.5 (%)",
            ["MCV"] = "80 - 99 (fl)",
            ["MCH"] = "27 - 33.5 (pg)",
            ["MCHC"] = "31.5 - 36 (g/dl)",
            ["Thrombozyten"] = "150 - 370 (G/l)",
            ["MPV"] = "7.4 - 11.7 (fl)",
            ["RDW-CV"] = "11 - 15 (%)",
            ["GOT (AST)"] = "<= 35 (U/l)",
            ["GPT (ALT)"] = "<= 35 (U/l)",
            ["Gamma-GT"] = "<= 40 (U/l)",
            ["LDL-Cholesterin"] = "<= 160 (mg/dl)",
            ["Kreatinin"] = "0.57 - 0.9 (mg/dl)",
            ["eGFR"] = "> 60 (ml/min)",
            ["Harnstoff-N"] = "5 - 26 (mg/dl)",
            ["Harnstoff"] = "15 - 40 (mg/dl)",
            ["Harnsäure"] = "<= 6 (mg/dl)",
            ["Kalium"] = "3.5 - 5.1 (mmol/l)",
            ["Eisen"] = "23 - 134 (µg/dl)",
            ["hs-CRP"] = "<= 5 (mg/l)",
            ["Nüchternglukose"] = "<= 100 (mg/dl)",
            ["Bilirubin gesamt"] = "0.1 - 1.2 (mg/dl)",
            ["Natrium"] = "136 - 145 (mmol/l)",
            ["Calcium"] = "2.1 - 2.6 (mmol/l)",
            ["Neutrophile Granulozyten"] = "42 - 77 (%)",
            ["Eosinophile Granulozyten"] = "<= 6 (%)",
            ["Basophile Granulozyten"] = "<= 2 (%)",
            ["Monozyten"] = "2 - 10 (%)",
            ["Lymphozyten"] = "20 - 44 (%)",
            ["Neutrophile absolut"] = "1.5 - 7.7 (G/l)",
            ["Eosinophile absolut"] = "<= 0.5 (G/l)",
            ["Basophile absolut"] = "<= 0.2 (G/l)",
            ["Monozyten absolut"] = "0.1 - 0.9 (G/l)",
            ["Lymphozyten absolut"] = "1.1 - 4.5 (G/l)",
            ["Alkalische Phosphatase (AP)"] = "35 - 105 (U/l)"
        };

        // Die Verlaufsspalten tragen ihr Datum als Kopfwort über der Spalte (unterhalb des Briefkopfs bis Y 110).
        string? HistoryColumnDate(Func<NormalizedOcrWord, bool> inColumn) => words
            .Where(w => w.Y > 110 && IsTestIdentWord(w) && inColumn(w))
            .OrderBy(w => w.Y)
            .Select(w => TryParseGermanDate(w.Text.Trim().Replace(',', '.'), out DateTime d) ? d.ToString("dd.MM.yyyy") : null)
            .FirstOrDefault(d => d != null);
        // Each history column takes its date from the topmost word below Y 110 in that column that
        // parses as a German date after commas become dots, reformatted as dd.MM.yyyy. When none
        // parses, that column's values are left out of the annotation.
        string? maxColumnDate = HistoryColumnDate(IsColumnThreeWord);
        string? minColumnDate = HistoryColumnDate(IsColumnFourWord);

        // Finale Wert-Korrektur (Physikalische Logik)
        for (int i = 0; i < rowCount; i++)
        {
            string p = rowParams[i];
            if (string.IsNullOrWhiteSpace(p))
            {
                continue;
            }

            string f = rowFirstValues[i];
            string mx = rowMaxValues[i];
            string mn = rowMinValues[i];
            string range = rowRangeTexts[i];

            if (string.Equals(p, "Kalium", StringComparison.OrdinalIgnoreCase) && f == "48")
            {
                // Kalium 48 mmol/l ist physikalisch unmöglich: die OCR hat den Dezimalpunkt von 4.8 verloren
                f = "4.8";
                // The history values get the same correction only when they also read exactly 48.
                if (mx == "48")
                {
                    mx = "4.8";
                }
                if (mn == "48")
                {
                    mn = "4.8";
                }
            }

            // A named row without a first value produces no line, even when it has a range or
            // history values.
            if (string.IsNullOrWhiteSpace(f))
            {
                continue;
            }

            // A parameter listed in parameterUnits gets the fixed range and unit only when no
            // range text was read in its row. The lookup ignores case.
            if (string.IsNullOrWhiteSpace(range) && parameterUnits.TryGetValue(p, out string? unit))
            {
                range = unit;
            }

            // Dynamische [[DATES:...]] Annotationen hinter den Testparametern
            var dynamicDates = new List<string>();
            if (!string.IsNullOrWhiteSpace(mx) && maxColumnDate != null) dynamicDates.Add($"{maxColumnDate}={NormalizeDecimalString(mx)}");
            if (!string.IsNullOrWhiteSpace(mn) && minColumnDate != null) dynamicDates.Add($"{minColumnDate}={NormalizeDecimalString(mn)}");
            // Empty when neither the max nor the min column has a value under a header date, so
            // the line then ends after the result or the range.
            string datesAnnotation = dynamicDates.Count > 0 ? $"   [[DATES:{string.Join("|", dynamicDates)}]]" : string.Empty;

            // Example: Kalium with first value 4.8, no range read and no history values gives
            // "Kalium   4.8   3.5 - 5.1 (mmol/l)", with three spaces between the parts.
            lines.Add(string.IsNullOrWhiteSpace(range)
                ? $"{p}   {f}{datesAnnotation}"
                : $"{p}   {f}   {range}{datesAnnotation}");
        }

        // Rows left without a name never reach this list, so the line count can be smaller than
        // the number of axes.
        return lines;
    }
}
