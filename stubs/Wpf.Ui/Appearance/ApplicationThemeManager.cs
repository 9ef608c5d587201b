// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>Switches the application between its light and dark brushes.</summary>
public static class ApplicationThemeManager
{
    /// <summary>The theme last applied (light until one is).</summary>
    public static ApplicationTheme GetAppTheme() => ThemeResources.Theme;

    /// <summary>
    /// Puts the brushes of <paramref name="applicationTheme"/> in place, the accent brushes made
    /// anew from the accent colour in force. Plain WPF windows have no backdrop, so
    /// <paramref name="backgroundEffect"/> changes nothing.
    /// </summary>
    public static void Apply(
        ApplicationTheme applicationTheme,
        WindowBackdropType backgroundEffect = WindowBackdropType.Mica,
        bool updateAccent = true)
    {
        ThemeResources.Theme = applicationTheme;
        ThemeResources.Install();
    }
}
