// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>
/// The theme brushes the program looks up by key (TextFillColorPrimaryBrush and the like). They
/// live in one dictionary merged first into Application.Current.Resources, so keys the program
/// sets itself win; a theme or accent change swaps that dictionary for a new one.
/// </summary>
internal static class ThemeResources
{
    private static readonly (string Key, uint Light, uint Dark)[] Palette =
    [
        ("ApplicationBackgroundBrush", 0xFFFAFAFA, 0xFF202020),
        ("LayerFillColorAltBrush", 0xFFFFFFFF, 0xFF2A2A2A),
        ("CardBackgroundFillColorDefaultBrush", 0xFFFFFFFF, 0xFF2B2B2B),
        ("CardStrokeColorDefaultBrush", 0xFFE5E5E5, 0xFF3A3A3A),
        ("ControlFillColorDefaultBrush", 0xFFFBFBFB, 0xFF2D2D2D),
        ("ControlFillColorSecondaryBrush", 0xFFF3F3F3, 0xFF333333),
        ("ControlStrokeColorDefaultBrush", 0xFFDCDCDC, 0xFF3F3F3F),
        ("ControlElevationBorderBrush", 0xFFCCCCCC, 0xFF4A4A4A),
        ("TextControlBorderBrush", 0xFFC4C4C4, 0xFF5A5A5A),
        ("TextFillColorPrimaryBrush", 0xFF1B1B1B, 0xFFFFFFFF),
        ("TextFillColorSecondaryBrush", 0xFF5F5F5F, 0xFFC8C8C8),
        ("TextFillColorTertiaryBrush", 0xFF8A8A8A, 0xFF9A9A9A),
        ("SystemFillColorCriticalBrush", 0xFFC42B1C, 0xFFFF99A4),
    ];

    private static ResourceDictionary? _installed;

    internal static ApplicationTheme Theme { get; set; } = ApplicationTheme.Light;

    internal static Color Accent { get; set; } = Color.FromRgb(0x00, 0x5F, 0xB8);

    /// <summary>Puts the brushes in place if the application does not hold them (yet, or any more).</summary>
    internal static void EnsureInstalled()
    {
        var app = Application.Current;
        if (app != null && app.Dispatcher.CheckAccess()
            && (_installed == null || !app.Resources.MergedDictionaries.Contains(_installed)))
            Install();
    }

    /// <summary>Builds the brushes of <see cref="Theme"/> and <see cref="Accent"/> and swaps them in.</summary>
    internal static void Install()
    {
        var app = Application.Current;
        if (app == null) return;
        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(Install);
            return;
        }

        var dark = Theme == ApplicationTheme.Dark;
        var dictionary = new ResourceDictionary();
        foreach (var (key, light, darkColor) in Palette)
            dictionary[key] = Frozen(FromArgb(dark ? darkColor : light));

        dictionary["SystemAccentColorPrimaryBrush"] = Frozen(Accent);
        // Accent text must stay readable: darker on a light background, lighter on a dark one.
        dictionary["AccentTextFillColorPrimaryBrush"] = Frozen(dark ? Mix(Accent, Colors.White, 0.45) : Mix(Accent, Colors.Black, 0.15));

        var merged = app.Resources.MergedDictionaries;
        var index = _installed == null ? -1 : merged.IndexOf(_installed);
        if (index >= 0) merged[index] = dictionary;
        else merged.Insert(0, dictionary);
        _installed = dictionary;
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Color FromArgb(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    private static Color Mix(Color from, Color to, double amount) =>
        Color.FromRgb(
            (byte)(from.R + ((to.R - from.R) * amount)),
            (byte)(from.G + ((to.G - from.G) * amount)),
            (byte)(from.B + ((to.B - from.B) * amount)));
}
