/*
 * Checks how SmartDateInput.TryParseDate turns short typed forms into dates and which inputs it
 * refuses.
 */
using PraxismanagerV2.Helpers;
using Xunit;

namespace PraxismanagerV2.Tests;

// Smart date input: short forms typed into a date field become full dates.
public class SmartDateInputTests
{
    [Fact]
    public void ShortFormsBecomeDates_InvalidOnesAreRefused()
    {
        int year = DateTime.Today.Year;
        // A failed parse returns default, so the assertion reports a wrong date instead of
        // throwing.
        DateTime Parse(string s, bool past = false) => SmartDateInput.TryParseDate(s, out var d, past) ? d : default;

        Assert.Equal(new DateTime(2024, 12, 3), Parse("03122024"));
        Assert.Equal(new DateTime(2024, 12, 3), Parse("3.12.24"));
        Assert.Equal(new DateTime(year, 12, 3), Parse("0312"));
        Assert.Equal(new DateTime(year, 12, 3), Parse("312"));
        // Three digits are split into day and month: 312 is 3/12, but 315 cannot mean month 15, so
        // it becomes 31/5.
        Assert.Equal(new DateTime(year, 5, 31), Parse("315"));

        int nextShortYear = (year + 1) % 100;
        // With past set, a two-digit year after the current one falls in the 1900s: in 2025, "26"
        // gives 1926.
        Assert.Equal(1900 + nextShortYear, Parse($"01.01.{nextShortYear:D2}", past: true).Year);

        Assert.False(SmartDateInput.TryParseDate("29.02.2023", out _));
        Assert.False(SmartDateInput.TryParseDate("12345", out _));
        Assert.False(SmartDateInput.TryParseDate("3.13", out _));
        Assert.False(SmartDateInput.TryParseDate("morgen", out _));
    }
}
