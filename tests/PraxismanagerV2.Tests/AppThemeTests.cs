/*
 * Tests App's color-theme reader and discretion-mode switch through reflection; Call invokes a
 * public static App method by name, with null as the instance.
 */
using System.Reflection;
using Xunit;

namespace PraxismanagerV2.Tests;

// Theme and discretion mode of the program start (App). App derives from WPF's Application, which
// this project does not reference, so its static members are reached by name.
public class AppThemeTests
{
    /// <summary>
    /// App is found through a type from the same assembly; throwOnError makes a missing App fail
    /// here rather than later as null.
    /// </summary>
    private static readonly Type App = typeof(PraxismanagerV2.ViewModels.NotificationItem).Assembly.GetType("PraxismanagerV2.App", throwOnError: true)!;

    private static object? Call(string method, params object?[] args) =>
        App.GetMethod(method, BindingFlags.Public | BindingFlags.Static)!.Invoke(null, args);

    [Fact]
    public void ExtractUiColorTheme_ReadsPresetOrFallsBackToGreen()
    {
        Assert.Equal("Ocean", Call("ExtractUiColorThemeFromJson", "{ \"IsDarkMode\": true, \"UiColorTheme\" :  \"Ocean\" }"));
        Assert.Equal("Green", Call("ExtractUiColorThemeFromJson", "{ \"UiColorTheme\": \"\" }"));
        Assert.Equal("Green", Call("ExtractUiColorThemeFromJson", "{ \"Praxis\": {} }"));
        // Wrapping null in an array passes it as the one argument; a bare null would be taken as
        // the whole params array.
        Assert.Equal("Green", Call("ExtractUiColorThemeFromJson", new object?[] { null }));
    }

    [Fact]
    public void SetDiscretionMode_RaisesOnlyOnChange()
    {
        var seen = new List<bool>();
        var changed = App.GetEvent("DiscretionModeChanged")!;
        Action<bool> handler = seen.Add;
        // The event is static, so the handler is removed in finally to keep it from seeing later
        // tests' changes.
        changed.AddEventHandler(null, handler);
        try
        {
            Call("SetDiscretionMode", true);
            // This repeated true must raise nothing, so seen holds one entry per real change.
            Call("SetDiscretionMode", true);
            Assert.True((bool)App.GetProperty("IsDiscretionModeActive")!.GetValue(null)!);
            Call("SetDiscretionMode", false);
            Assert.Equal(new[] { true, false }, seen);
        }
        finally
        {
            changed.RemoveEventHandler(null, handler);
        }
    }
}
