/*
 * Binding converter that turns a Base64 string into an image through AvatarImageHelper.FromBase64;
 * non-string values arrive as null, and converting back leaves the source unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PraxismanagerV2.Helpers;

public class Base64ToImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return AvatarImageHelper.FromBase64(value as string);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
