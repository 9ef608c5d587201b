/*
 * Three converters for displaying an attached file by its path: one shows an element only for PDF
 * paths, one only for all other paths, and one reduces the path to its file name. The first two
 * are exact opposites, so two elements bound to the same path show exactly one of them.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PraxismanagerV2.Views.Pages
{
    public class FilePathToPdfVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var path = value?.ToString() ?? "";
            // The extension test ignores case, so "scan.PDF" counts as a PDF; a null path becomes
            // empty and does not.
            return path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    public class FilePathToImageVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var path = value?.ToString() ?? "";
            return path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? Visibility.Collapsed : Visibility.Visible;
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    public class FilePathToFileNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var path = value?.ToString() ?? "";
            // GetFileName keeps the part after the last directory separator, so "folder\a.pdf"
            // gives "a.pdf".
            return System.IO.Path.GetFileName(path);
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }
}
