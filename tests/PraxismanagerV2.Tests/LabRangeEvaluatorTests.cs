using PraxismanagerV2.Core.Models;
using Xunit;

namespace PraxismanagerV2.Tests;

/// <summary>The lab tab colours each value by LabRangeEvaluator.Evaluate.</summary>
public class LabRangeEvaluatorTests
{
    [Fact]
    public void Evaluate_RanksValueAgainstNormAndOptimalRange()
    {
        // norm 3–8, optimal 4–6
        Assert.Equal(LabValueStatus.Optimal, LabRangeEvaluator.Evaluate("5,2", "3", "8", "4", "6").Status);
        Assert.Equal(LabValueStatus.Suboptimal, LabRangeEvaluator.Evaluate("7", "3", "8", "4", "6").Status);

        var high = LabRangeEvaluator.Evaluate("9", "3", "8", "4", "6");
        Assert.Equal(LabValueStatus.OutOfRange, high.Status);
        Assert.Equal("↑", high.Indicator);
    }

    [Fact]
    public void Evaluate_EdgeValuesAndUnjudgeableInput()
    {
        // "<3" lies below a lower norm bound of 3, although the number equals it.
        var below = LabRangeEvaluator.Evaluate("<3", "3", "8", null, null);
        Assert.Equal(LabValueStatus.OutOfRange, below.Status);
        Assert.Equal("↓", below.Indicator);

        // Scientific notation is read as a number: 5 x 10^3 = 5000 lies inside 4000–10000.
        Assert.NotEqual(LabValueStatus.OutOfRange, LabRangeEvaluator.Evaluate("5 x 10^3", "4000", "10000", null, null).Status);

        // Blank values and values without any range stay neutral.
        Assert.Equal(LabValueStatus.Neutral, LabRangeEvaluator.Evaluate("", "3", "8", null, null).Status);
        Assert.Equal(LabValueStatus.Neutral, LabRangeEvaluator.Evaluate("5", null, null, null, null).Status);
    }
}
