/*
 * Filters a bound collection of key/value items down to those whose keys are not in a fixed list
 * of standard categories. Both the list and each key are compared with spaces removed and in
 * lowercase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows;
using System.Reflection;

namespace PraxismanagerV2.Views.Controls
{
    public class ExcludeStandardCategoriesConverter : IValueConverter
    {
        /// <summary>
        /// Normalized once, at construction. Keys get the same steps plus "&amp;amp;" decoding, so
        /// "Körper &amp; Schmerz" and "Körper&amp;amp;Schmerz" both match the stored
        /// "körper&amp;schmerz".
        /// </summary>
        private readonly string[] _standardCategories = new[] {
            "Vitalwerte & Versicherung",
            "Aktuelle Beschwerden",
            "Psychische Verfassung & Ängste",
            "Kindheit & Entwicklung",
            "Körper & Schmerz",
            "Körper, Schmerz & Stoffwechsel",
            "Gynäkologische Anamnese",
            "Familienanamnese",
            "Haustiere & Umfeld",
            "Ernährung & Verdauung",
            "Gesundheit & Schlaf",
            "Aktuelle Medikation",
            "Lebensstil & Belastung"
        }.Select(s => s.Replace(" ", "").ToLower()).ToArray();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;

            if (value is IEnumerable list)
            {
                // A new ArrayList is built, so later changes to the source collection are not
                // reflected here until the binding converts again.
                var filteredList = new System.Collections.ArrayList();
                foreach (var item in list)
                {
                    var keyProp = item.GetType().GetProperty("Key");
                    // Items without a Key property are dropped rather than kept.
                    if (keyProp != null)
                    {
                        var key = keyProp.GetValue(item)?.ToString()?.Replace("&amp;", "&").Replace(" ", "").ToLower() ?? "";
                        if (!_standardCategories.Contains(key))
                        {
                            filteredList.Add(item);
                        }
                    }
                }
                return filteredList;
            }
            // A value that is not a collection is passed through unchanged.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
