/*
 * Code-behind for a user control whose outer scroll viewer replaces default wheel scrolling with
 * SmoothScrollHelper.DoSmoothScroll. Wheel events that come from inside a nested ScrollViewer are
 * left alone, so that inner viewer scrolls instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PraxismanagerV2.Helpers;
using Wpf.Ui.Controls;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace PraxismanagerV2.Views.Controls;

public partial class PatientAnamneseTab : UserControl
{
    public PatientAnamneseTab()
    {
        InitializeComponent();
    }

    private void ContentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer) return;

        // Nicht behandeln, wenn das Mausrad über einem inneren ScrollViewer liegt
        if (e.OriginalSource is DependencyObject source)
        {
            // The walk starts at the source's parent and stops at the outer viewer, so only
            // ScrollViewers strictly between them count as inner ones.
            DependencyObject? current = VisualTreeHelper.GetParent(source);
            while (current != null && current != scrollViewer)
            {
                if (current is System.Windows.Controls.ScrollViewer)
                    return; // inner scroll consumed it
                current = VisualTreeHelper.GetParent(current);
            }
        }

        // Smooth scroll statt OS-Standard
        SmoothScrollHelper.DoSmoothScroll(scrollViewer, e);
    }
}
