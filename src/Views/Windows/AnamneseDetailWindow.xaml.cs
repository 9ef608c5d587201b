/*
 * Provides the anamnese detail window and the value converters its XAML bindings can use to show a
 * submitted web anamnese. The converters read category collections and answer objects by
 * reflection on Key, Value and Answer properties. They treat blank text, "-" and "keine angabe" as
 * no answer, and they pick, exclude or hide categories. The window uses the anamnese as its data
 * context and lists medication candidates extracted from it, with select-all and select-none
 * buttons. It fills the dynamic category list asynchronously after construction. Mouse wheel input
 * is smooth-scrolled unless a nested scroll viewer lies under the pointer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using PraxismanagerV2.Helpers;
using System.Windows;
using System.Windows.Data;
using Wpf.Ui.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using static PraxismanagerV2.Helpers.SmoothScrollHelper;


namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// Visible only for a string with non-whitespace content; null or any non-string value
    /// collapses the element.
    /// </summary>
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class CustomFieldsCategoryConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing collection or key parameter gives null, the same result as no match.
            if (value is null || parameter is null) return null;
            // Keys are compared with spaces removed, lower-cased and "&amp;" decoded, so the
            // parameter "Körper &amp; Schmerz" matches the key "Körper & Schmerz". Items are read
            // by reflection through Key and Value, as with KeyValuePair. The Value of the first
            // match is returned, or the item itself if it has no Value property. No match returns
            // null.
            var target = parameter.ToString().Replace("&amp;", "&").Replace(" ", "").ToLower();
            if (value is IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    // The type is read for each item, so items of mixed types work; items without
                    // a Key property are skipped.
                    var t = item.GetType();
                    var keyProp = t.GetProperty("Key");
                    if (keyProp != null)
                    {
                        var keyVal = keyProp.GetValue(item)?.ToString() ?? "";
                        var cleanKey = keyVal.Replace("&amp;", "&").Replace(" ", "").ToLower();
                        if (cleanKey == target)
                        {
                            var valProp = t.GetProperty("Value");
                            return valProp != null ? valProp.GetValue(item) : item;
                        }
                    }
                }
            }
            return null;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class ExcludeStandardCategoriesConverter : IValueConverter
    {
        /// <summary>
        /// Normalized once at construction by removing spaces and lower-casing, the same cleanup
        /// Convert applies to keys; for example "Körper &amp; Schmerz" is stored as
        /// "körper&amp;schmerz".
        /// </summary>
        private readonly string[] _standardCategories = new string[] {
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

        /// <summary>
        /// Builds a new list holding only the entries whose normalized key is not a standard
        /// category; entries without a Key property are dropped, and a non-enumerable value is
        /// returned unchanged.
        /// </summary>
        public object? Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is null) return null;
            if (value is IEnumerable enumerable)
            {
                var filteredList = new ArrayList();
                foreach (var item in enumerable)
                {
                    var keyProp = item.GetType().GetProperty("Key");
                    if (keyProp != null)
                    {
                        var keyVal = keyProp.GetValue(item)?.ToString() ?? "";
                        var cleanKey = keyVal.Replace("&amp;", "&").Replace(" ", "").ToLower();
                        // The cast selects LINQ's Contains, an exact ordinal string match against
                        // the normalized names.
                        if (!((IEnumerable<string>)_standardCategories).Contains(cleanKey))
                        {
                            filteredList.Add(item);
                        }
                    }
                }
                return filteredList;
            }
            return value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class CleanAnswerConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value?.ToString();
            // Only the exact text "-" counts as a placeholder, while "keine angabe" matches in any
            // case; surrounding spaces are not trimmed, so " - " is returned as it is.
            if (string.IsNullOrWhiteSpace(str) || str == "-" || str.ToLower() == "keine angabe") return "";
            return str;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class EmptyFieldVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The bindings are read as data values followed by the HideEmpty flag; with fewer than
            // two values the element stays visible.
            if (values.Length < 2) return Visibility.Visible;

            // Check HideEmpty flag (last value)
            bool hideEmpty = values[values.Length - 1] as bool? ?? false;
            // A null or non-bool flag counts as false, so hiding happens only when true is bound.
            if (!hideEmpty) return Visibility.Visible;

            bool hasContent = false;

            // Each value before the flag is checked in turn, and the first one with content makes
            // the element visible; null values are skipped.
            for (int i = 0; i < values.Length - 1; i++)
            {
                var val = values[i];
                if (val is null) continue;

                if (val is string str)
                {
                    var clean = str.Trim().ToLower();
                    // A string ending with ":" counts as a bare label: "Allergien:" is empty,
                    // while "Allergien: Pollen" has content.
                    if (string.IsNullOrWhiteSpace(clean) || clean == "-" || clean == "keine angabe" || clean.EndsWith(":"))
                        continue;
                    hasContent = true;
                    break;
                }

                // Collections are checked item by item: an Answer property decides by its text, a
                // string item counts if it is not blank, and any other item counts as content; an
                // empty collection adds nothing. Strings are caught above and never reach here.
                if (val is IEnumerable enumerable)
                {
                    foreach (var item in enumerable)
                    {
                        // Check for an Answer property
                        var ansProp = item.GetType().GetProperty("Answer");
                        if (ansProp != null)
                        {
                            var ansVal = ansProp.GetValue(item)?.ToString() ?? "";
                            var cleanAns = ansVal.Trim().ToLower();
                            if (string.IsNullOrWhiteSpace(cleanAns) || cleanAns == "-" || cleanAns == "keine angabe")
                                continue;
                            hasContent = true;
                            break;
                        }
                        else if (item is string itemStr)
                        {
                            if (!string.IsNullOrWhiteSpace(itemStr))
                            {
                                hasContent = true;
                                break;
                            }
                        }
                        else
                        {
                            hasContent = true;
                            break;
                        }
                    }
                    if (hasContent) break;
                    continue;
                }

                // Otherwise inspect the object's properties
                var itemType = val.GetType();
                // Any other object has content if one of its public properties holds a
                // non-placeholder string or a non-empty IList; a trailing ":" is not treated as
                // empty here.
                var props = itemType.GetProperties();
                foreach (var prop in props)
                {
                    var propVal = prop.GetValue(val);
                    if (propVal is string s)
                    {
                        var clean = s.Trim().ToLower();
                        if (string.IsNullOrWhiteSpace(clean) || clean == "-" || clean == "keine angabe")
                            continue;
                        hasContent = true;
                        break;
                    }
                    else if (propVal is IList list)
                    {
                        if (list.Count > 0)
                        {
                            hasContent = true;
                            break;
                        }
                    }
                }
                if (hasContent) break;
            }

            // Example: values "-", an empty list and true give Collapsed; with the flag false the
            // same values give Visible.
            return hasContent ? Visibility.Visible : Visibility.Collapsed;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public partial class AnamneseDetailWindow : FluentWindow
    {
        public bool IsImportMode { get; }
        /// <summary>
        /// Target for the categories built in LoadDynamicPreviewAsync; it starts empty and is
        /// filled once that build completes.
        /// </summary>
        public ObservableCollection<DynamicCategoryItem> DynamicAnamneseView { get; } = new ObservableCollection<DynamicCategoryItem>();
        public ObservableCollection<AnamneseMedicationCandidate> MedicationCandidates { get; } =
            new ObservableCollection<AnamneseMedicationCandidate>();

        /// <summary>
        /// Computed on every read; the bar shows only in import mode and when at least one
        /// medication candidate was found.
        /// </summary>
        public Visibility ShowMedicationImportBar =>
            IsImportMode && MedicationCandidates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        public AnamneseDetailWindow(WebAnamneseDto anamnese, bool isImportMode = true)
        {
            IsImportMode = isImportMode;
            // Candidates are extracted before InitializeComponent, so they are already present
            // when the window content is created.
            foreach (var c in AnamneseMedicationHelper.ExtractCandidates(anamnese, null))
                MedicationCandidates.Add(c);
            InitializeComponent();
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
                this.Owner = Application.Current.MainWindow;

            // Bindings without their own source resolve against the anamnese DTO.
            DataContext = anamnese;
            // Load dynamic categories asynchronously
            _ = LoadDynamicPreviewAsync(anamnese);
        }

        private void BtnSelectAllMeds_Click(object sender, RoutedEventArgs e)
        {
            // Sets IsSelected on every current candidate; the collection itself is not changed.
            foreach (var m in MedicationCandidates)
                m.IsSelected = true;
        }

        private void BtnSelectNoMeds_Click(object sender, RoutedEventArgs e)
        {
            foreach (var m in MedicationCandidates)
                m.IsSelected = false;
        }

        /// <summary>
        /// The constructor does not await this call, so the window can appear before the categories
        /// are ready.
        /// </summary>
        private async Task LoadDynamicPreviewAsync(WebAnamneseDto anamnese)
        {
            var cats = await PatientsViewModel.BuildDynamicCategoriesForDtoAsync(anamnese, false, true, false);
            // The bound collection is changed on the UI dispatcher, and clearing it first keeps a
            // repeated load from adding categories twice.
            Application.Current.Dispatcher.Invoke(() =>
            {
                DynamicAnamneseView.Clear();
                foreach (var c in cats) DynamicAnamneseView.Add(c);
            });
        }

        private void ContentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                // Only do manual smooth scroll if the source of the wheel event isn't another nested ScrollViewer
                if (e.OriginalSource is DependencyObject originObj)
                {
                    var parent = VisualTreeHelper.GetParent(originObj);
                    // Walks up from the element under the pointer; a ScrollViewer found before
                    // reaching sv is nested, and the event is left unhandled for it. If the walk
                    // ends without meeting sv, the outer viewer still scrolls.
                    while (parent != null && parent != sv)
                    {
                        if (parent is ScrollViewer)
                        {
                            return; // Let the inner child ScrollViewer consume the wheel event
                        }
                        parent = VisualTreeHelper.GetParent(parent);
                    }
                }
                // Otherwise the outer viewer is scrolled by SmoothScrollHelper, which also
                // receives the wheel event arguments.
                SmoothScrollHelper.DoSmoothScroll(sv, e);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnAccept_Click(object sender, RoutedEventArgs e)
        {
            // Closes with DialogResult true; the candidates' IsSelected flags stay as the user
            // left them.
            DialogResult = true;
            Close();
        }
    }
}
