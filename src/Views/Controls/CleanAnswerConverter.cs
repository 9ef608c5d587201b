/*
 * Turns a bound answer into display text, blanking null, whitespace, "-" and any casing of "keine
 * angabe" so that placeholder answers show as empty; converting back to the source is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace PraxismanagerV2.Views.Controls
{
    public class CleanAnswerConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value?.ToString();
            if (string.IsNullOrWhiteSpace(str) || str == "-" || str.ToLower() == "keine angabe")
                return "";
            return str;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
