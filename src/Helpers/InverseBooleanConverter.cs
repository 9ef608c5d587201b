/*
 * WPF value converter that negates a bool in both directions, so a binding can use a property's
 * opposite. Any non-bool input, including null, yields false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PraxismanagerV2.Helpers
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            return false;
        }
    }
}
