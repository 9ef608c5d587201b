/*
 * Maps true to Collapsed, and anything else, including null or a non-bool, to Visible. Converting
 * back, any Visibility other than Visible gives true and a non-Visibility value gives false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PraxismanagerV2.Helpers;

public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool b && b)
            return Visibility.Collapsed;
        return Visibility.Visible;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is Visibility v)
            return v != Visibility.Visible;
        return false;
    }
}
