/*
 * Picks a readable text brush for a background color given as a string, for use in bindings;
 * converting back does nothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PraxismanagerV2.Helpers;

/// <summary>
/// Liefert eine dunkle Textfarbe (#111111) bei hellen Hex-Hintergründen (Y > 0.55,
/// ITU-R BT.601-Luminanz), sonst weiß. Verhindert schwer lesbare Kalendereinträge.
/// </summary>
public class HexToContrastForegroundConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            if (value is string hex && !string.IsNullOrWhiteSpace(hex))
            {
                var c = (Color)ColorConverter.ConvertFromString(hex);
                // Worked example: "#FFFF00" gives (0.299·255 + 0.587·255)/255 ≈ 0.886, which means
                // dark text, while "#0000FF" gives 0.114, which means white.
                double luminance = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
                var brush = luminance > 0.55
                    ? new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11))
                    : Brushes.White;
                brush.Freeze();
                return brush;
            }
        }
        catch
        {
        }
        // Empty or unparsable input gets the dark brush, not white.
        return new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
