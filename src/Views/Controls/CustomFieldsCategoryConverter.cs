/*
 * Picks one category's content out of a bound collection of key/value items. The converter
 * parameter names the category, each item's Key goes through the same normalization, and the first
 * match's Value is returned.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using System.Reflection;

namespace PraxismanagerV2.Views.Controls
{
    public class CustomFieldsCategoryConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Without a collection or a category name there is nothing to look up, so the binding
            // gets null.
            if (value == null || parameter == null) return null;
            // Both sides drop spaces, decode "&amp;" and lowercase, so "Körper & Schmerz" matches
            // "körper&amp;schmerz".
            string categoryName = parameter.ToString().Replace("&amp;", "&").Replace(" ", "").ToLower();

            if (value is IEnumerable list)
            {
                foreach (var item in list)
                {
                    // Items are read by reflection, so any item type with a Key property works,
                    // such as the KeyValuePair entries of a dictionary; items without one are
                    // skipped.
                    var t = item.GetType();
                    var keyProp = t.GetProperty("Key");
                    if (keyProp != null)
                    {
                        var key = keyProp.GetValue(item)?.ToString()?.Replace("&amp;", "&").Replace(" ", "").ToLower() ?? "";
                        if (key == categoryName)
                        {
                            var valProp = t.GetProperty("Value");
                            // An item that has a Key but no Value property is returned whole.
                            return valProp != null ? valProp.GetValue(item) : item;
                        }
                    }
                }
            }
            // Also reached when no key matches or when the value is not enumerable.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
