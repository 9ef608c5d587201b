// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>Switches the application between its light and dark brushes.</summary>
public static class ApplicationThemeManager
{
    /// <summary>The theme last applied (light until one is).</summary>
    public static ApplicationTheme GetAppTheme() => ThemeResources.Theme;

    /// <summary>
    /// Puts the brushes of <paramref name="applicationTheme"/> in place. The backdrop is kept for
    /// the caller's sake only: plain WPF windows have none.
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
