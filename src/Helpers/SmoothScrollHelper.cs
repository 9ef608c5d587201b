/*
 * Replaces a ScrollViewer's default mouse-wheel step with an eased vertical scroll.
 * DoSmoothScroll, called from a wheel handler, first lets through events that should not be taken
 * over. For the rest it moves a per-viewer target offset, kept in an attached property, and adds
 * that viewer's state to a shared active set. OnRendering is hooked to CompositionTarget.Rendering
 * only while that set is non-empty. Each frame it moves every active viewer a
 * frame-rate-independent fraction toward its target, and drops states that arrive, unload or are
 * scrolled by something else.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;

namespace PraxismanagerV2.Helpers;

public static class SmoothScrollHelper
{
    /// <summary>
    /// Keeps each viewer's ScrollState on the viewer itself, so the state is created on the first
    /// wheel event and is found again on every later one.
    /// </summary>
    private static readonly DependencyProperty ScrollStateProperty =
        DependencyProperty.RegisterAttached(
            "ScrollState",
            typeof(ScrollState),
            typeof(SmoothScrollHelper),
            new PropertyMetadata(null));

    /// <summary>
    /// States that are currently animating; the render hook stays attached while this set is
    /// non-empty, and a state's IsActive flag mirrors its membership.
    /// </summary>
    private static readonly HashSet<ScrollState> _activeStates = new();
    private static bool _isRenderingHooked;
    /// <summary>
    /// Timestamp of the previous rendered frame, used to derive the frame delta; it is reset when
    /// the hook is attached, so the first frame's delta is the real elapsed time.
    /// </summary>
    private static long _lastRenderTicks;

    /// <summary>
    /// Per-viewer animation data. TargetOffset is where the render loop is heading.
    /// LastAppliedOffset is the last offset this helper set, compared with VerticalOffset to detect
    /// scrolling by anything else. The tick fields are Stopwatch timestamps, with zero meaning
    /// never.
    /// </summary>
    private sealed class ScrollState
    {
        public ScrollViewer Viewer { get; }
        public double TargetOffset;
        public double LastAppliedOffset;
        public long LastInputTicks;
        public long LastTouchpadTicks;
        public int LastDeltaSign;
        public bool IsActive;

        /// <summary>
        /// Starting at the current offset means the first animation begins from where the viewer
        /// already is.
        /// </summary>
        public ScrollState(ScrollViewer viewer)
        {
            Viewer = viewer;
            TargetOffset = viewer.VerticalOffset;
            LastAppliedOffset = viewer.VerticalOffset;
        }
    }

    public static void DoSmoothScroll(ScrollViewer scrollViewer, MouseWheelEventArgs e)
    {
        if (e.Handled || scrollViewer == null) return;

        // CTRL durchlassen: Bild-Zoom in Scans darf nicht von Seiten-Scroll verschluckt werden
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) return;

        // Hat das Fenster keinen vertikalen Scrollbereich, wird auch kein eigenes
        // Wheel-Verhalten gebraucht.
        if (scrollViewer.ScrollableHeight <= 0) return;

        // Schutz gegen doppeltes Scrollen bei tief verschachtelten ScrollViewern:
        // Wenn innerhalb des aktuellen ScrollViewers ein weiterer scrollbarer ScrollViewer das Ereignis abfangen kann,
        // reagiert dieser, der übergeordnete ScrollViewer nicht zusätzlich.
        if (HasScrollableInnerScrollViewer(scrollViewer, e.OriginalSource as DependencyObject, e.Delta)) return;

        // Taken before EnsurePixelScrolling switches the scroll unit, so it reflects the unit in
        // force for this event; it decides whether the step below is divided by 40.
        var isLogicalItemScrolling = IsLogicalItemScrolling(scrollViewer);
        EnsurePixelScrolling(scrollViewer);

        var state = GetOrCreateState(scrollViewer);

        // Hochpräzise Timestamps in Millisekunden
        long now = Stopwatch.GetTimestamp();
        // Milliseconds since the previous wheel event on this viewer; double.MaxValue on the first
        // event, so every "recent" test fails.
        double msSinceInput = state.LastInputTicks > 0
            ? (now - state.LastInputTicks) * 1000.0 / Stopwatch.Frequency
            : double.MaxValue;
        double msSinceTouchpad = state.LastTouchpadTicks > 0
            ? (now - state.LastTouchpadTicks) * 1000.0 / Stopwatch.Frequency
            : double.MaxValue;

        // Touchpad-Heuristik: nicht 120er-Raster ODER sehr kurzer Abstand ODER aktive Smooth-Session
        var isTouchpadStyle = (e.Delta % 120 != 0) || msSinceInput < 50 || msSinceTouchpad < 250;

        // Only real touchpad signs (off-grid delta or rapid repeat) refresh the touchpad
        // timestamp. The 250 ms window alone does not extend itself, so a session ends 250 ms
        // after the last such event.
        if (e.Delta % 120 != 0 || msSinceInput < 50)
            state.LastTouchpadTicks = now;

        // Richtungswechsel → Ziel sofort resetten (kein hängendes Überbleiben beim Reversieren)
        var newSign = Math.Sign(e.Delta);
        var reversed = newSign != 0 && state.LastDeltaSign != 0 && newSign != state.LastDeltaSign;

        // Externer Scroll (Scrollbar-Drag, programmatisch) → Zustand neu synchronisieren
        var externalScroll = Math.Abs(scrollViewer.VerticalOffset - state.LastAppliedOffset) > 2.0;

        // Restarts from the actual offset when no animation runs, after a pause over 180 ms, on a
        // direction reversal or after an external scroll. Otherwise new input accumulates on the
        // pending target, so fast wheel turns add up.
        if (state.IsActive is false || msSinceInput > 180 || reversed || externalScroll)
        {
            state.TargetOffset = scrollViewer.VerticalOffset;
            state.LastAppliedOffset = scrollViewer.VerticalOffset;
        }

        state.LastInputTicks = now;
        if (newSign != 0)
            state.LastDeltaSign = newSign;

        // Neues Ziel setzen, das der Renderloop einholt
        double delta = -e.Delta * 0.65;
        // In logical item scrolling the offset counts items rather than pixels, so a 120 notch
        // gives 78 / 40 = 1.95 items instead of 78 px. A negative Delta (wheel turned towards the
        // user) yields a positive step, i.e. down.
        if (isLogicalItemScrolling)
            delta /= 40;

        double maxOffset = scrollViewer.ScrollableHeight;
        // Clamping keeps the accumulated target within 0 and ScrollableHeight, so repeated input
        // cannot push it past either end.
        state.TargetOffset = Math.Clamp(state.TargetOffset + delta, 0, maxOffset);

        // Sofortiger Schritt für direkte Rückmeldung (schließt Lücken zum Renderloop)
        if (isTouchpadStyle)
        {
            // Requests 45 % of the gap at once: from offset 100 with target 178 the viewer is sent
            // to 135.1, and the render loop covers the rest.
            var immediate = Math.Clamp(
                scrollViewer.VerticalOffset + (state.TargetOffset - scrollViewer.VerticalOffset) * 0.45,
                0, maxOffset);
            scrollViewer.ScrollToVerticalOffset(immediate);
            state.LastAppliedOffset = immediate;
        }

        // Gaps of 0.4 px or more are animated; smaller ones are applied directly and the state
        // leaves the active set.
        if (Math.Abs(state.TargetOffset - scrollViewer.VerticalOffset) >= 0.4)
        {
            state.IsActive = true;
            _activeStates.Add(state);
            EnsureRenderingHook();
        }
        else
        {
            scrollViewer.ScrollToVerticalOffset(state.TargetOffset);
            state.LastAppliedOffset = state.TargetOffset;
            state.IsActive = false;
            _activeStates.Remove(state);
        }

        // Marking the event handled stops the ScrollViewer's own wheel scrolling, and makes
        // handlers on outer viewers return at the first check.
        e.Handled = true;
    }

    private static ScrollState GetOrCreateState(ScrollViewer scrollViewer)
    {
        if (scrollViewer.GetValue(ScrollStateProperty) is ScrollState state)
            return state;

        state = new ScrollState(scrollViewer);
        scrollViewer.SetValue(ScrollStateProperty, state);
        return state;
    }

    /// <summary>
    /// Decides whether offsets are in item units. Never when CanContentScroll is off; inside an
    /// ItemsControl's template, by that control's ScrollUnit; otherwise only for a non-pixel unit
    /// with a small range (ScrollableHeight under 200 and extent at most 500).
    /// </summary>
    private static bool IsLogicalItemScrolling(ScrollViewer scrollViewer)
    {
        if (scrollViewer.CanContentScroll is false) return false;

        if (scrollViewer.TemplatedParent is ItemsControl itemsControl)
            return VirtualizingPanel.GetScrollUnit(itemsControl) != ScrollUnit.Pixel;

        return VirtualizingPanel.GetScrollUnit(scrollViewer) != ScrollUnit.Pixel &&
               scrollViewer.ScrollableHeight < 200d &&
               scrollViewer.ExtentHeight <= 500d;
    }

    /// <summary>
    /// Switches both the viewer and its owning ItemsControl to pixel units, so after the first
    /// wheel event, later events on an ItemsControl-hosted viewer count as pixel scrolling.
    /// </summary>
    private static void EnsurePixelScrolling(ScrollViewer scrollViewer)
    {
        if (VirtualizingPanel.GetScrollUnit(scrollViewer) != ScrollUnit.Pixel)
            VirtualizingPanel.SetScrollUnit(scrollViewer, ScrollUnit.Pixel);

        if (scrollViewer.TemplatedParent is ItemsControl itemsControl &&
            VirtualizingPanel.GetScrollUnit(itemsControl) != ScrollUnit.Pixel)
        {
            VirtualizingPanel.SetScrollUnit(itemsControl, ScrollUnit.Pixel);
        }
    }

    /// <summary>
    /// Attaches OnRendering once; calls made while it is already attached do nothing.
    /// </summary>
    private static void EnsureRenderingHook()
    {
        if (_isRenderingHooked)
            return;

        _lastRenderTicks = Stopwatch.GetTimestamp();
        _isRenderingHooked = true;
        CompositionTarget.Rendering += OnRendering;
    }

    private static void StopRenderingHookIfIdle()
    {
        // Detaches only when no state is active any more.
        if (!_isRenderingHooked || _activeStates.Count > 0)
            return;

        _isRenderingHooked = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    private static void OnRendering(object? sender, EventArgs e)
    {
        if (_activeStates.Count == 0)
        {
            StopRenderingHookIfIdle();
            return;
        }

        // Exaktes Frame-Delta aus Hardware-Timer statt Annahme "60 Hz"
        long now = Stopwatch.GetTimestamp();
        // Seconds since the previous frame.
        double dt = _lastRenderTicks > 0
            ? (double)(now - _lastRenderTicks) / Stopwatch.Frequency
            : 1.0 / 60;
        _lastRenderTicks = now;

        // Schutz bei Thread-Stalls: Delta auf realistischen Rahmen begrenzen
        dt = Math.Clamp(dt, 1.0 / 240, 1.0 / 20);

        // Iterates over a copy because states are removed from the set inside the loop.
        var activeStates = _activeStates.ToList();

        foreach (var state in activeStates)
        {
            var viewer = state.Viewer;

            // Viewers that are unloaded or no longer scrollable are dropped without being moved.
            if (viewer.IsLoaded is false || viewer.ScrollableHeight <= 0)
            {
                state.IsActive = false;
                _activeStates.Remove(state);
                continue;
            }

            // More than 2.5 px away from what was last applied means a scrollbar drag or a
            // programmatic scroll took over; the animation is abandoned and the target is synced
            // to that position.
            if (Math.Abs(viewer.VerticalOffset - state.LastAppliedOffset) > 2.5)
            {
                state.TargetOffset = viewer.VerticalOffset;
                state.LastAppliedOffset = viewer.VerticalOffset;
                state.IsActive = false;
                _activeStates.Remove(state);
                continue;
            }

            // Clamped again because ScrollableHeight may have shrunk since the target was set.
            var target = Math.Clamp(state.TargetOffset, 0, viewer.ScrollableHeight);
            var current = viewer.VerticalOffset;
            var remaining = target - current;

            if (Math.Abs(remaining) < 0.4)
            {
                viewer.ScrollToVerticalOffset(target);
                state.LastAppliedOffset = target;
                state.IsActive = false;
                _activeStates.Remove(state);
                continue;
            }

            // A touchpad-style event within the last 250 ms selects the faster rate below.
            var isTouchpadSession =
                state.LastTouchpadTicks > 0 &&
                (now - state.LastTouchpadTicks) * 1000.0 / Stopwatch.Frequency < 250;

            // Exponentielle Annäherung abhängig vom Frame-Delta "dt"
            var k = isTouchpadSession ? 22.0 : 16.0;
            // alpha is the fraction of the remaining gap closed this frame; at 60 Hz it is about
            // 0.234 for k 16 and 0.307 for k 22. Because it depends on dt, the approach per second
            // is the same at any frame rate. The target is approached asymptotically until the 0.4
            // px snap ends the animation.
            var alpha = 1.0 - Math.Exp(-k * dt);
            var step = remaining * alpha;

            var next = Math.Clamp(current + step, 0, viewer.ScrollableHeight);
            viewer.ScrollToVerticalOffset(next);
            state.LastAppliedOffset = next;
        }

        // Detaches the hook when this frame finished every animation.
        StopRenderingHookIfIdle();
    }

    /// <summary>
    /// Walks from the event source up to the outer viewer and returns true if some inner viewer
    /// with a vertical range can still move in the wheel direction. Negative delta checks for room
    /// below, positive for room above, with a 0.5 px tolerance. An inner viewer already at that
    /// edge is passed over, so the outer one scrolls.
    /// </summary>
    private static bool HasScrollableInnerScrollViewer(
        ScrollViewer outerScrollViewer,
        DependencyObject? source,
        int delta)
    {
        DependencyObject? current = source;

        while (current is not null && ReferenceEquals(current, outerScrollViewer) is false)
        {
            if (current is ScrollViewer innerScrollViewer && innerScrollViewer.ScrollableHeight > 0)
            {
                // Did the scroll event come from a TextBox that owns this ScrollViewer?
                // If the TextBox does NOT have keyboard focus, let the event bubble up
                // so the outer ScrollViewer can handle it for page scrolling.
                if (innerScrollViewer.TemplatedParent is TextBoxBase textBox &&
                    !textBox.IsKeyboardFocusWithin)
                {
                    current = GetParentObject(current);
                    continue;
                }

                if (delta < 0 && innerScrollViewer.VerticalOffset < innerScrollViewer.ScrollableHeight - 0.5)
                    return true;
                if (delta > 0 && innerScrollViewer.VerticalOffset > 0.5)
                    return true;
            }

            current = GetParentObject(current);
        }

        return false;
    }

    /// <summary>
    /// Uses the visual parent for visuals, Parent for content elements such as text runs, and the
    /// logical parent otherwise, so the walk can start from sources that are not visuals.
    /// </summary>
    private static DependencyObject? GetParentObject(DependencyObject obj)
    {
        if (obj is Visual || obj is System.Windows.Media.Media3D.Visual3D)
            return VisualTreeHelper.GetParent(obj);

        if (obj is FrameworkContentElement contentElement)
            return contentElement.Parent;

        return LogicalTreeHelper.GetParent(obj);
    }
}
