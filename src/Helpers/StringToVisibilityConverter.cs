/*
 * Shows an element only when it is bound to a non-blank string. The parameter "invert" flips this,
 * so the element then shows for null, blank or non-string values; the converter is one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PraxismanagerV2.Helpers;

public class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        bool isNotEmpty = value is string s && !string.IsNullOrWhiteSpace(s);
        if (parameter is string p && p == "invert")
            isNotEmpty = !isNotEmpty;
            
        return isNotEmpty ? Visibility.Visible : Visibility.Collapsed;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
