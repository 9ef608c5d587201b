using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services;

public static partial class LabReportScannerService
{
    /// <summary>
    /// Reads value, unit and reference range from the text that follows a parameter name, e.g.
    /// "4,2 mmol/l 3,5 - 5,1" or, with refBeforeValue, "3,5 - 5,1 mmol/l 4,2". Values keep the
    /// German decimal comma; "&lt;= 5" gives the range 0..5, "&gt; 60" a lower bound only. Text
    /// without a number is tried as a qualitative finding (positiv/negativ, colour, ...).
    /// </summary>
    private static bool TryExtractValueUnitAndRange(string text, string defaultUnit, string parameterName, KnownLabParameterDef? def,
        out string value, out string unit, out string normMin, out string normMax, bool refBeforeValue = false)
    {
        value = unit = normMin = normMax = string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string cleaned = CleanOcrNumericAndUnitArtifacts(text);
        unit = TryDetectUnitInText(cleaned, parameterName) ?? defaultUnit ?? string.Empty;
        string numeric = JoinSingleSpaceDecimalValue(StripUnitsFromText(cleaned).Trim());

        var range = Regex.Match(numeric, @"(?<![\d.,])(\d+(?:[.,]\d+)?)\s*[-–—]+\s*(\d+(?:[.,]\d+)?)(?![\d.,])");
        var bounds = Regex.Matches(numeric, @"(<=|>=|[≤≥<>])\s*(\d+(?:[.,]\d+)?)(?![\d.,])").Cast<Match>().ToList();
        // The reference is the range, else the second bound ("< 0,5 ... <= 5": the first is the
        // value), else a lone bound when another number is left to be the value.
        Match? reference = range.Success ? range
            : bounds.Count >= 2 ? (refBeforeValue ? bounds[0] : bounds[^1])
            : bounds.Count == 1 && Regex.IsMatch(numeric.Remove(bounds[0].Index, bounds[0].Length), @"\d") ? bounds[0]
            : null;
        var bound = reference != null && !range.Success ? reference : Match.Empty;

        // Numbers outside the reference; the value is the first of them, or the last one when the
        // reference comes first in this layout. A comparator stays with the value ("<0,5").
        string rest = reference != null ? numeric.Remove(reference.Index, reference.Length).Insert(reference.Index, "   ") : numeric;
        var numbers = Regex.Matches(rest, @"(?<![A-Za-z0-9.,])((?:<=|>=|[≤≥<>])?\s*\d+(?:[.,]\d+)?)(?![A-Za-z0-9])").Cast<Match>().ToList();
        if (numbers.Count == 0)
        {
            return TryExtractQualitativeValueAndRange(cleaned, def, out value, out normMin, out normMax);
        }

        var valueMatch = refBeforeValue && reference != null && reference.Index < numbers[^1].Index ? numbers[^1] : numbers[0];
        value = NormalizeDecimalString(valueMatch.Groups[1].Value.Replace(" ", ""));

        if (range.Success)
        {
            normMin = NormalizeDecimalString(range.Groups[1].Value);
            normMax = NormalizeDecimalString(range.Groups[2].Value);
        }
        else if (bound.Success)
        {
            string op = bound.Groups[1].Value;
            if (op is "<" or "<=" or "≤")
            {
                normMin = "0";
                normMax = NormalizeDecimalString(bound.Groups[2].Value);
            }
            else
            {
                normMin = NormalizeDecimalString(bound.Groups[2].Value);
            }
        }
        return true;
    }

    /// <summary>Groups two words into one table row when their centres lie within the tolerance or
    /// they overlap vertically by at least the given percentage of the lower word's height.</summary>
    private sealed class TableRowGroupingComparer : IComparer<NormalizedOcrWord>
    {
        private readonly double _centerTolerance;
        private readonly double _minOverlapPercent;

        public TableRowGroupingComparer(double centerTolerance, double minOverlapPercent)
        {
            _centerTolerance = centerTolerance;
            _minOverlapPercent = minOverlapPercent;
        }

        public int Compare(NormalizedOcrWord? a, NormalizedOcrWord? b)
        {
            if (a == null || b == null) return a == b ? 0 : (a == null ? -1 : 1);
            if (Math.Abs(a.CenterY - b.CenterY) <= _centerTolerance) return 0;
            double overlap = Math.Min(a.Y + a.H, b.Y + b.H) - Math.Max(a.Y, b.Y);
            double smaller = Math.Min(a.H, b.H);
            if (smaller > 0 && overlap >= smaller * _minOverlapPercent / 100.0) return 0;
            return a.CenterY.CompareTo(b.CenterY);
        }
    }

    /// <summary>
    /// Enlarges a Bgra8 bitmap by the factor (bilinear), so that small print reads better. A
    /// factor of 1 or less returns the source unchanged. The transform is the one the source was
    /// decoded with; its bounds give the expected size.
    /// </summary>
    private static SoftwareBitmap ScaleRgbBitmapIfNeeded(SoftwareBitmap source, double upscale, BitmapTransform transform)
    {
        if (upscale <= 1.0) return source;
        int sw = source.PixelWidth, sh = source.PixelHeight;
        int dw = Math.Max(1, (int)Math.Round(sw * upscale));
        int dh = Math.Max(1, (int)Math.Round(sh * upscale));
        var src = new byte[sw * sh * 4];
        source.CopyToBuffer(src.AsBuffer());
        var dst = new byte[dw * dh * 4];
        for (int y = 0; y < dh; y++)
        {
            double fy = Math.Min(sh - 1, y / upscale);
            int y0 = (int)fy, y1 = Math.Min(sh - 1, y0 + 1);
            double ty = fy - y0;
            for (int x = 0; x < dw; x++)
            {
                double fx = Math.Min(sw - 1, x / upscale);
                int x0 = (int)fx, x1 = Math.Min(sw - 1, x0 + 1);
                double tx = fx - x0;
                for (int c = 0; c < 4; c++)
                {
                    double top = src[(y0 * sw + x0) * 4 + c] * (1 - tx) + src[(y0 * sw + x1) * 4 + c] * tx;
                    double bottom = src[(y1 * sw + x0) * 4 + c] * (1 - tx) + src[(y1 * sw + x1) * 4 + c] * tx;
                    dst[(y * dw + x) * 4 + c] = (byte)Math.Round(top * (1 - ty) + bottom * ty);
                }
            }
        }
        var scaled = new SoftwareBitmap(BitmapPixelFormat.Bgra8, dw, dh, source.BitmapAlphaMode);
        scaled.CopyFromBuffer(dst.AsBuffer());
        return scaled;
    }

    /// <summary>Render size of a PDF page: about 2100 px wide, at most 3950 px on either side, at
    /// least 800 px on each.</summary>
    private static Task<(uint W, uint H)> MakeRenderTargetAsync(PdfPage page, uint pageCount)
    {
        double pageW = Math.Max(1.0, page.Size.Width);
        double pageH = Math.Max(1.0, page.Size.Height);
        double scale = Math.Min(2100.0 / pageW, 3950.0 / pageH);
        return Task.FromResult(((uint)Math.Max(800, Math.Round(pageW * scale)), (uint)Math.Max(800, Math.Round(pageH * scale))));
    }

    // --- Identifier-code table (two lines per test: code and name, values in date columns) ---

    private static readonly Dictionary<string, string> TestIdentCodeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["TRANS"] = "Transferrin", ["TRANSS"] = "Transferrinsättigung",
        ["EBVGE"] = "EBV-VCA-IgG", ["EBVME"] = "EBV-IgM", ["EBNAGE"] = "EBV-EBNA-1-IgG",
        ["LEUK"] = "Leukozyten", ["tEUK"] = "Leukozyten", ["ERY"] = "Erythrozyten",
        ["HB"] = "Hämoglobin (Hb)", ["HK"] = "Hämatokrit (Hk)", ["THROM"] = "Thrombozyten", ["rHROM"] = "Thrombozyten",
        ["KREA"] = "Kreatinin", ["CKDEPI"] = "eGFR", ["CKDEP/"] = "eGFR",
        ["HN"] = "Harnstoff-N", ["HST"] = "Harnstoff", ["HSt"] = "Harnstoff", ["HS"] = "Harnsäure",
        ["FE"] = "Eisen", ["CRPLGQ"] = "hs-CRP", ["CRPtGQ"] = "hs-CRP",
        ["GLUN"] = "Nüchternglukose", ["GEUN"] = "Nüchternglukose", ["BIL"] = "Bilirubin gesamt",
        ["NA"] = "Natrium", ["CA"] = "Calcium",
        ["NEUT"] = "Neutrophile Granulozyten", ["NWT"] = "Neutrophile Granulozyten",
        ["EOS"] = "Eosinophile Granulozyten", ["FOS"] = "Eosinophile Granulozyten",
        ["BASO"] = "Basophile Granulozyten", ["MONO"] = "Monozyten", ["LYMP"] = "Lymphozyten",
        ["NEUTAB"] = "Neutrophile absolut", ["NEUYAB"] = "Neutrophile absolut", ["EOSAB"] = "Eosinophile absolut",
        ["BASOAB"] = "Basophile absolut", ["MONOAB"] = "Monozyten absolut", ["LYMPAB"] = "Lymphozyten absolut",
    };

    /// <summary>A number or date in the value columns right of X 495 (result and earlier dates).</summary>
    private static bool IsMoveDateWord(NormalizedOcrWord w) =>
        w.X >= 495 && Regex.IsMatch(w.Text.Trim(), @"^[<>]?\d+(?:[.,]\d+)*$");

    /// <summary>A word inside the table body (below the header, above the footer band).</summary>
    private static bool IsTestIdentWord(NormalizedOcrWord w) =>
        !string.IsNullOrWhiteSpace(w.Text) && w.CenterY >= 140 && w.CenterY <= 775;

    /// <summary>Third value column (X 747–873): the earlier of the two dated results.</summary>
    private static bool IsColumnThreeWord(NormalizedOcrWord w) => w.X >= 747 && w.X < 873;

    /// <summary>Fourth value column (X 873 and beyond): the oldest dated result.</summary>
    private static bool IsColumnFourWord(NormalizedOcrWord w) => w.X >= 873;

    /// <summary>Name for a row from its identifier code; failing that, from a parameter name
    /// written in the row. Empty when neither is found.</summary>
    private static string ResolveTestIdentRowParameterName(List<NormalizedOcrWord> rowWords)
    {
        foreach (var w in rowWords.OrderBy(w => w.X))
        {
            if (TestIdentCodeNames.TryGetValue(w.Text.Trim(), out var name)) return name;
        }
        string text = string.Join(" ", rowWords.OrderBy(w => w.X).Select(w => w.Text));
        return TestIdentCodeNames.Values.Distinct()
            .Where(n => text.Contains(n, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(n => n.Length)
            .FirstOrDefault() ?? string.Empty;
    }

    /// <summary>Text of the leftmost number among the words, or empty.</summary>
    private static string ExtractFirstColumnValueFromTestIdentRow(List<NormalizedOcrWord> words) =>
        words.OrderBy(w => w.X)
            .Select(w => w.Text.Trim())
            .FirstOrDefault(t => Regex.IsMatch(t, @"^[<>]?\d+(?:[.,]\d+)?$")) ?? string.Empty;
}
