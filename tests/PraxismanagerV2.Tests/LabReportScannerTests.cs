using System.Collections;
using System.Reflection;
using PraxismanagerV2.Services;
using Xunit;

namespace PraxismanagerV2.Tests;

// Lab report scanning: the lines the OCR engines recognised become lab values (the recognition
// itself needs Windows; the rules after it are plain C# and reached here by name).
public class LabReportScannerTests
{
    private static object? Call(string name, params object?[] args) =>
        typeof(LabReportScannerService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    private static List<ScannedLabItem> Parse(params string[] lines) =>
        (List<ScannedLabItem>)Call("ParseVisualLines", lines.ToList(), Call("MergeWithPatientRows", new object?[] { null }))!;

    private static (bool Ok, string Value, string Unit, string Min, string Max) Extract(string text, bool refBeforeValue = false)
    {
        var args = new object?[] { text, "", "Test", null, null, null, null, null, refBeforeValue };
        bool ok = (bool)Call("TryExtractValueUnitAndRange", args)!;
        return (ok, (string)args[4]!, (string)args[5]!, (string)args[6]!, (string)args[7]!);
    }

    // Word boxes as the engines deliver them (0..1000 page grid), one table row each.
    private static IList Words(params (string Text, double X, double Y, double W)[] words)
    {
        var type = typeof(LabReportScannerService).GetNestedType("NormalizedOcrWord", BindingFlags.NonPublic)!;
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type))!;
        foreach (var (text, x, y, w) in words)
        {
            var word = Activator.CreateInstance(type, true)!;
            foreach (var (name, value) in new (string, object)[] { ("Text", text), ("X", x), ("Y", y), ("W", w), ("H", 10.0) })
                type.GetProperty(name)!.SetValue(word, value);
            list.Add(word);
        }
        return list;
    }

    [Fact]
    public void RecognisedWordsBecomeLabValues()
    {
        var lines = (List<string>)Call("ReconstructVisualLinesFromWords", Words(
            ("Kalium", 60, 300, 60), ("4,2", 400, 300, 30), ("mmol/l", 500, 300, 50), ("3,5", 650, 300, 25), ("-", 680, 300, 8), ("5,1", 692, 300, 25),
            ("Ferritin", 60, 330, 70), ("25", 400, 330, 20), ("ng/ml", 500, 330, 45), ("15", 650, 330, 20), ("-", 675, 330, 8), ("150", 688, 330, 30)))!;
        var items = Parse(lines.ToArray());

        var k = items.Single(i => i.ParameterName == "Kalium");
        Assert.Equal(("4,2", "mmol/L", "3,5", "5,1"), (k.Value, k.Unit, k.NormMin, k.NormMax));
        var f = items.Single(i => i.ParameterName == "Ferritin");
        Assert.Equal(("25", "ng/ml", "15", "150"), (f.Value, f.Unit, f.NormMin, f.NormMax));
        Assert.All(items, i => Assert.True(i.IsSelected));
    }

    [Fact]
    public void TableColumnPrintsReferenceBeforeValue()
    {
        // One column of a two-column report: name, unit, reference range, then the value at the
        // column's right edge; the range may come in pieces.
        var lines = (List<string>)Call("BuildColumnLines", Words(
            ("Natrium", 60, 320, 55), ("mmol/l", 200, 320, 45), ("135-145", 350, 320, 50), ("140", 450, 320, 30),
            ("Ferritin", 60, 340, 55), ("ng/ml", 200, 340, 45), ("15", 350, 340, 15), ("-", 368, 340, 5), ("150", 376, 340, 22), ("25", 460, 340, 20)),
            12.0, 498.0)!;
        Assert.Equal(new[] { "Natrium   mmol/L   135-145   140", "Ferritin   ng/ml   15 - 150   25" }, lines);

        var items = Parse(lines.ToArray());
        Assert.Equal(("140", "135", "145"), items.Where(i => i.ParameterName == "Natrium").Select(i => (i.Value, i.NormMin, i.NormMax)).Single());
        Assert.Equal(("25", "15", "150"), items.Where(i => i.ParameterName == "Ferritin").Select(i => (i.Value, i.NormMin, i.NormMax)).Single());
    }

    [Fact]
    public void HistoryColumnsTakeTheDatesOfTheirHeader()
    {
        // Identifier-code report: result, then two earlier results under their dates in the header.
        var lines = (List<string>)Call("BuildTwoLineTestIdentTableLines", Words(
            ("Untersuchung", 60, 145, 90), ("10.03.2025", 520, 145, 60), ("03.03.2025", 760, 145, 60), ("12.01.2025", 880, 145, 60),
            ("KREA", 60, 300, 40), ("0,8", 520, 300, 25), ("0,7", 760, 300, 25), ("0,75", 880, 300, 30)))!;
        Assert.Equal("Kreatinin   0,8   0.57 - 0.9 (mg/dl)   [[DATES:03.03.2025=0,7|12.01.2025=0,75]]", Assert.Single(lines));
    }

    [Fact]
    public void IdentifierRowsKeepTheirValuesAsRead()
    {
        // Identifier-code report: plausible results stay as read; a row without a result gives no line.
        var lines = (List<string>)Call("BuildTwoLineTestIdentTableLines", Words(
            ("NA", 60, 250, 30), ("139", 520, 250, 25),
            ("Kalium", 113, 280, 50), ("4.0", 520, 280, 25), ("4.4", 630, 280, 25), ("4.1", 760, 280, 25), ("4.3", 880, 280, 25),
            ("FE", 60, 310, 30), ("180", 520, 310, 25),
            ("CKDEPI", 60, 340, 50), ("11", 520, 340, 20),
            ("LYMP", 60, 370, 40), ("0.1", 520, 370, 20),
            ("TRANS", 60, 400, 40), ("TRANSS", 60, 430, 50), ("EBVGE", 60, 460, 50), ("BASO", 60, 490, 40)))!;
        Assert.Equal(new[] { "139", "4.0", "180", "11", "0.1" }, lines.Select(l => l.Split("   ")[1]));
    }

    [Fact]
    public void IdentifierRowKeepsItsLabelWhateverItsValue()
    {
        var lines = (List<string>)Call("BuildTwoLineTestIdentTableLines", Words(("LEUK", 60, 250, 40), ("15.11", 520, 250, 30)))!;
        Assert.StartsWith("Leukozyten   15.11", Assert.Single(lines));
    }

    [Fact]
    public void IdentifierRowKeepsItsPrintedRange()
    {
        var lines = (List<string>)Call("BuildTwoLineTestIdentTableLines", Words(
            ("NA", 60, 250, 30), ("mmol/l", 330, 250, 40), ("135", 400, 250, 25), ("-", 430, 250, 5), ("145", 440, 250, 25), ("140", 520, 250, 25)))!;
        Assert.Equal("Natrium   140   mmol/l 135 - 145", Assert.Single(lines));
    }

    [Fact]
    public void GridRowKeepsItsNormRange()
    {
        // Grid report: test name, norm range, and the value under the report date.
        var lines = (List<string>)Call("BuildSingleColumnLines", Words(
            ("Testbezeichnung", 60, 200, 110), ("Normwerte", 400, 200, 70), ("15.02.24", 600, 200, 55),
            ("Kreatinin", 60, 260, 70), ("50 - 100", 400, 260, 60), ("72", 610, 260, 20)), false)!;
        Assert.Contains("Kreatinin   72   50 - 100", lines);
    }

    [Fact]
    public void ValueUnitAndRangeRules()
    {
        // A value below the detection limit keeps its comparator; the second bound is the range.
        Assert.Equal((true, "<0,5", "mg/L", "0", "5"), Extract("< 0,5 mg/l <= 5"));
        // The range may stand before the value in some reports.
        Assert.Equal((true, "6,1", "mg/dL", "3,5", "7,0"), Extract("3,5 - 7,0 mg/dl 6,1", refBeforeValue: true));
        // A lower bound alone has no maximum; decimal points become commas.
        Assert.Equal((true, "75,5", "ml/min", "60", ""), Extract("75.5 ml/min > 60"));
        // No number: a qualitative finding, its norm taken as negativ.
        Assert.Equal((true, "negativ", "", "", "negativ"), Extract("negativ"));
        Assert.False(Extract("   ").Ok);
    }

    [Fact]
    public void UnitGluedToTheValueLeavesItsDigits()
    {
        // "41U/l": the 1 belongs to the value, not to a misread "IU/l".
        Assert.Equal("41 ", Call("StripUnitsFromText", "41U/l"));
    }

    [Fact]
    public void ConvertsBetweenUnits()
    {
        Assert.True(LabReportScannerService.TryConvertLabValue("Albumin", "4,2", "g/dl", "g/l", out var gl));
        Assert.Equal("42", gl);
        Assert.False(LabReportScannerService.TryConvertLabValue("Albumin", "n.a.", "g/dl", "g/l", out var none));
        Assert.Equal(string.Empty, none);
    }

    [Fact]
    public void ScannedValuesKeepTheirMagnitude()
    {
        // OCR clean-up fixes the label of a known row but keeps the measured value.
        Assert.Equal("FT4   1,94   ng/dL   0,93 - 1,7", Call("CleanOcrParameterNameArtifacts", "FT4 1,94 ng/dl 0,93 - 1,7"));
        Assert.StartsWith("FSH   3,8", (string)Call("CleanOcrParameterNameArtifacts", "FSH 3,8 mIU/ml 2 - 12")!);
        // Milli-units per millilitre are units per litre, not milli-units per litre.
        Assert.True(LabReportScannerService.TryConvertLabValue("FSH", "5,2", "mIU/ml", "U/l", out var fsh));
        Assert.Equal("5,2", fsh);
        Assert.False(LabReportScannerService.AreUnitsEquivalent("mU/ml", "mU/l"));
    }
}
