using System.Windows;

namespace PraxismanagerV2.Services;

/// <summary>
/// Anzeigedichte der Oberfläche: "Kompakt" verkleinert die Grundschrift der offenen Fenster,
/// sonst gilt die normale Größe.
/// </summary>
public static class UiDensityService
{
    public const double NormalFontSize = 14;
    public const double CompactFontSize = 12;

    public static void Apply(bool compact)
    {
        if (Application.Current == null) return;
        foreach (Window window in Application.Current.Windows)
            window.FontSize = compact ? CompactFontSize : NormalFontSize;
    }
}
