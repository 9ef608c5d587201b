using System.Windows;
using System.Windows.Media;

namespace PraxismanagerV2.Views.Windows
{
    /// <summary>
    /// Searches the visual tree below an element.
    /// </summary>
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// Depth-first search that returns the first match and never tests the parent itself. Only
        /// realized visual children are found.
        /// </summary>
        public static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) return null;
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) return match;
                var found = FindVisualChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }
    }
}
