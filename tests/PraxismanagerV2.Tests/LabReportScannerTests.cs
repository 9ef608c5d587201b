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

    [Fact]
    public void RecognisedLinesBecomeLabValues()
    {
        var items = Parse(
            "Kalium   4,2   mmol/l   3,5 - 5,1",
            "Ferritin   25   ng/ml   15 - 150",
            "CRP   < 0,5   mg/l   <= 5");

        var k = items.Single(i => i.ParameterName == "Kalium");
        Assert.Equal(("4,2", "mmol/L", "3,5", "5,1"), (k.Value, k.Unit, k.NormMin, k.NormMax));
        var f = items.Single(i => i.ParameterName == "Ferritin");
        Assert.Equal(("25", "ng/ml", "15", "150"), (f.Value, f.Unit, f.NormMin, f.NormMax));
        var crp = items.Single(i => i.ParameterName == "CRP");
        Assert.Equal(("<0,5", "0", "5"), (crp.Value, crp.NormMin, crp.NormMax));
        Assert.All(items, i => Assert.True(i.IsSelected));
    }

    [Fact]
    public void ValueUnitAndRangeRules()
    {
        // The range may stand before the value in some reports.
        Assert.Equal((true, "6,1", "mg/dL", "3,5", "7,0"), Extract("3,5 - 7,0 mg/dl 6,1", refBeforeValue: true));
        // A lower bound alone has no maximum; decimal points become commas.
        Assert.Equal((true, "75,5", "ml/min", "60", ""), Extract("75.5 ml/min > 60"));
        // No number: a qualitative finding, its norm taken as negativ.
        Assert.Equal((true, "negativ", "", "", "negativ"), Extract("negativ"));
        Assert.False(Extract("   ").Ok);
    }

    [Fact]
    public void ConvertsBetweenUnits()
    {
        Assert.True(LabReportScannerService.TryConvertLabValue("Albumin", "4,2", "g/dl", "g/l", out var gl));
        Assert.Equal("42", gl);
        Assert.False(LabReportScannerService.TryConvertLabValue("Albumin", "n.a.", "g/dl", "g/l", out var none));
        Assert.Equal(string.Empty, none);
    }
}
