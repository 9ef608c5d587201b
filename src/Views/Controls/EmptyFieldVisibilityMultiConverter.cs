/*
 * Decides whether a field is shown when the view may hide unfilled fields. The first bound value
 * is the field content and the second is a flag that turns hiding on. Strings count as empty when
 * they are blank, a placeholder or a bare label, and collections count as empty when no item has a
 * real Answer; anything else stays visible.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using System.Reflection;

namespace PraxismanagerV2.Views.Controls
{
    public class EmptyFieldVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // With fewer than two bound values the flag is missing, so the field is shown rather
            // than hidden.
            if (values.Length < 2) return Visibility.Visible;

            var value = values[0];
            // A null or non-bool flag counts as false, which keeps the field visible.
            var hideHandled = values[1] as bool? ?? false;

            if (!hideHandled) return Visibility.Visible;
            if (value == null) return Visibility.Collapsed;

            if (value is string str)
            {
                var clean = str.Trim().ToLower();
                // The entries ending in a colon match text that holds only a label with nothing
                // after it: "Größe:" collapses, while "Größe: 180" stays visible.
                if (string.IsNullOrWhiteSpace(clean) || 
                    clean == "-" || 
                    clean == "keine angabe" || 
                    clean == "größe:" || 
                    clean == "gewicht:" || 
                    clean == "puls:" || 
                    clean == "blutdruck:" || 
                    clean == "stand:" || 
                    clean == "versicherung:")
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }

            if (value is IEnumerable list)
            {
                bool hasContent = false;
                foreach (var item in list)
                {
                    // Items without an Answer property neither count as content nor stop the loop,
                    // so a list made only of such items collapses.
                    var answerProp = item.GetType().GetProperty("Answer");
                    if (answerProp != null)
                    {
                        var ansStr = answerProp.GetValue(item)?.ToString()?.Trim().ToLower() ?? "";
                        if (!string.IsNullOrWhiteSpace(ansStr) && ansStr != "-" && ansStr != "keine angabe")
                        {
                            hasContent = true;
                            // One answered item is enough, so the search stops there.
                            break;
                        }
                    }
                }
                return hasContent ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
