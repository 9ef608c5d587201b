using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PraxismanagerV2.Views.Controls;

public partial class PatientBegleiterTab : UserControl
{
    public PatientBegleiterTab()
    {
        InitializeComponent();

        // Beim ersten Laden direkt ans Ende der Chat-History scrollen.
        Loaded += (_, _) => BegleiterChatScrollViewer?.ScrollToEnd();
    }

    /// <summary>
    /// Leitet das Mausrad-Ereignis an den äußeren Scroll-Bereich weiter,
    /// wenn der innere Chat-Bereich (BegleiterChatScrollViewer) nicht scrollen kann,
    /// weil er leer ist oder sein Ende erreicht hat.
    /// </summary>
    private void BegleiterChatScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer inner) return;

        // A ScrollableHeight of zero or less means the whole chat fits, so every wheel step goes
        // to the outer area.
        bool hasNoScrollArea = inner.ScrollableHeight <= 0;
        // A positive Delta scrolls up. The wheel is forwarded only in the direction the chat can
        // no longer move.
        bool atTop    = e.Delta > 0 && inner.VerticalOffset <= 0;
        bool atBottom = e.Delta < 0 && inner.VerticalOffset >= inner.ScrollableHeight;

        if (hasNoScrollArea || atTop || atBottom)
        {
            e.Handled = true;

            // Event als MouseWheel an den äußeren ScrollViewer weiterreichen
            MouseWheelEventArgs forwarded = new MouseWheelEventArgs(
                e.MouseDevice,
                e.Timestamp,
                e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source      = sender
            };

            // Marking the preview handled also stops the normal MouseWheel, so a new one is raised
            // on the outer viewer. If that viewer is null, the step is swallowed.
            MainBegleiterScrollViewer?.RaiseEvent(forwarded);
        }
    }
}
