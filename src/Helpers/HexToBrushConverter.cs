/*
 * Turns a color string such as "#FF8800" into a frozen SolidColorBrush for bindings, and
 * converting back does nothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PraxismanagerV2.Helpers;

public class HexToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            if (value is string hex && !string.IsNullOrWhiteSpace(hex))
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                brush.Freeze();
                return brush;
            }
        }
        catch
        {
        }
        // Parse exceptions are swallowed above, so null, blank, non-string and unparsable values
        // all fall back to gray.
        return Brushes.Gray;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
