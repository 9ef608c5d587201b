// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>Sets the accent colour that accent brushes (buttons, accent text) are made from.</summary>
public static class ApplicationAccentColorManager
{
    /// <summary>The accent text is made lighter or darker for the theme in force, not the one named.</summary>
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light)
    {
        ThemeResources.Accent = systemAccent;
        ThemeResources.Install();
    }
}
