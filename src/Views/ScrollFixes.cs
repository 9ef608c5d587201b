/*
 * Installs application-wide WPF class handlers that restyle controls as they load and reroute some
 * mouse-wheel input. Scroll bars get a fixed style and full opacity, some snackbars get gradient
 * and accent brushes, and Wpf.Ui text boxes may lose the clear button and get faded placeholders.
 * Each loaded UserControl, Page or Window has its visual tree walked: hardcoded brushes are
 * matched against fixed color lists, the matched role is stored in private attached properties,
 * and the app's theme brushes are swapped in. ApplyThemeToOpenWindows repeats that walk later.
 * Register must run before any of this happens, and most load handlers swallow their own
 * exceptions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Views;

/// <summary>
/// Globale Präsentations-Korrekturen:
/// - Scrollbars: auffällige grüne Bar sofort statt „fade-in".
/// - Placeholder (Watermark): deutlich blasser, damit die Inhalte den Vorrang haben.
/// - Snackbar-Toasts: im SolreTo-Grad statt dunkelgrau.
/// </summary>
public static class ScrollFixes
{
    /// <summary>
    /// Call once at startup, before the windows whose controls should be affected are loaded. Class
    /// handlers accumulate per type, so a second call would make every handler below run twice per
    /// event.
    /// </summary>
    public static void Register()
    {
        // This registration uses the overload without handledEventsToo, so the handler only sees
        // wheel events not yet marked handled. It also returns early on its own if Handled is set.
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel));

        EventManager.RegisterClassHandler(typeof(Wpf.Ui.Controls.TextBox), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnUiTextBoxLoaded));

        EventManager.RegisterClassHandler(typeof(ScrollBar), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnScrollBarLoaded));

        EventManager.RegisterClassHandler(typeof(Wpf.Ui.Controls.Snackbar), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnSnackbarLoaded));

        EventManager.RegisterClassHandler(typeof(Wpf.Ui.Controls.TitleBar), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnTitleBarLoaded));

        // Loaded is a direct event, so a UserControl nested in a Window raises its own Loaded and
        // its subtree is walked again. The stored role markers make the repeated passes end in the
        // same brushes.
        EventManager.RegisterClassHandler(typeof(UserControl), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnThemeContainerLoaded));
        EventManager.RegisterClassHandler(typeof(Page), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnThemeContainerLoaded));
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnThemeContainerLoaded));
    }

    /// <summary>
    /// Resolved once when the type initializes and may stay null if the TitleBar type has no such
    /// method. DetachTitleBarContentRendered then does nothing.
    /// </summary>
    private static readonly System.Reflection.MethodInfo? TitleBarContentRenderedMethod =
        typeof(Wpf.Ui.Controls.TitleBar).GetMethod("OnWindowContentRendered",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
    /// <summary>
    /// Decides when the TitleBar's ContentRendered subscription is removed. If the window has no
    /// native handle yet, it is removed at once. Otherwise it is removed when the window closes.
    /// </summary>
    private static void OnTitleBarLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Wpf.Ui.Controls.TitleBar titleBar) return;
        try
        {
            // Hole die Eltern-Window
            var window = Window.GetWindow(titleBar);
            if (window == null) return;

            // WindowInteropHelper.Handle is IntPtr.Zero until the native window has been created,
            // so a zero handle means the window is not shown yet.
            var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                // Window noch nicht handle-bereit — TitleBar-Handler sofort loesen.
                DetachTitleBarContentRendered(titleBar, window);
                return;
            }
            // The lambda captures titleBar and window, which keeps both reachable from the
            // window's Closed event until the window is gone.
            window.Closed += (s, args) => DetachTitleBarContentRendered(titleBar, window);
        }
        catch { /* Defensive: TitleBar-Loaded niemals App crashen lassen */ }
    }

    /// <summary>
    /// Loest den privaten TitleBar-Handler OnWindowContentRendered per
    /// Reflection vom ContentRendered-Event des Fensters.
    /// </summary>
    private static void DetachTitleBarContentRendered(Wpf.Ui.Controls.TitleBar titleBar, Window window)
    {
        try
        {
            if (TitleBarContentRenderedMethod != null)
            {
                // The delegate is bound to this titleBar instance because event removal compares
                // both target and method. A delegate for a different instance would remove
                // nothing. With throwOnBindFailure false, a signature mismatch yields null instead
                // of an exception.
                var d = Delegate.CreateDelegate(
                    typeof(EventHandler), titleBar, TitleBarContentRenderedMethod, throwOnBindFailure: false) as EventHandler;
                if (d != null)
                {
                    // Removing a handler that was never subscribed is a no-op for the event, so
                    // this is harmless if the TitleBar never attached it.
                    window.ContentRendered -= d;
                }
            }
        }
        catch { /* Reflection-Fehler: TitleBar-Platzierung ist kosmetisch */ }
    }

    private static void OnSnackbarLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Wpf.Ui.Controls.Snackbar snackbar) return;
        try
        {
            // Only the Success, Primary and Secondary appearances are recolored. Every other
            // appearance keeps the brushes the library gave it.
            switch (snackbar.Appearance)
            {
                case Wpf.Ui.Controls.ControlAppearance.Success:
                case Wpf.Ui.Controls.ControlAppearance.Primary:
                case Wpf.Ui.Controls.ControlAppearance.Secondary:
                    // If either resource is missing, the matching property is left unchanged, so
                    // one brush can be applied without the other.
                    var gradBrush = Application.Current?.TryFindResource("NdGreenGradient") as Brush;
                    var accentBrush = Application.Current?.TryFindResource("NdAccentBrush") as Brush;

                    if (gradBrush != null) snackbar.Background = gradBrush;
                    if (accentBrush != null) snackbar.BorderBrush = accentBrush;

                    // Falls das Template direkt erreichbar ist (manchmal)
                    var cardBorder = (snackbar.Template as ControlTemplate)?.FindName("CardBorder", snackbar) as Border;
                    // FindName returns null when the template has not been applied or has no
                    // CardBorder part, and then only the snackbar's own properties were changed.
                    if (cardBorder != null)
                    {
                        if (gradBrush != null) cardBorder.Background = gradBrush;
                        if (accentBrush != null) cardBorder.BorderBrush = accentBrush;
                    }
                    break;
            }
        }
        catch { /* Defensive — Snackbar-Color-Override darf WPF-Loaded nicht crashen */ }
    }

    /// <summary>
    /// Forces the style, the thumb brush and full opacity on each scroll bar as it loads. Any
    /// fade-in or visibility animation therefore has no visible effect afterwards.
    /// </summary>
    private static void OnScrollBarLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ScrollBar scrollBar) return;
        try
        {
            // NdScrollBarStyle leuchtet sofort — keine standard-Sichtbarkeits-Animation.
            var solreToStyle = Application.Current?.TryFindResource("NdScrollBarStyle") as Style;
            // Comparing first avoids reassigning the same style, which would rebuild the template
            // on every Loaded.
            if (solreToStyle != null && scrollBar.Style != solreToStyle)
                scrollBar.Style = solreToStyle;

            // ApplyTemplate makes sure the template's parts exist, so FindName can locate
            // PART_Track even if layout has not run yet.
            scrollBar.ApplyTemplate();
            var track = (scrollBar.Template as ControlTemplate)?.FindName("PART_Track", scrollBar) as Track;
            // SetResourceReference keeps the thumb tied to the resource key, so replacing
            // NdGreenGradient in the app resources later repaints the thumb without running this
            // again.
            if (track?.Thumb != null)
                track.Thumb.SetResourceReference(Control.BackgroundProperty, "NdGreenGradient");

            // Passing null removes any running animation on Opacity. Without this step, the
            // animated value would override the local value of 1.0 set next.
            scrollBar.BeginAnimation(UIElement.OpacityProperty, null);
            scrollBar.Opacity = 1.0;
        }
        catch { /* Defensive — ScrollBar-Style darf WPF-Loaded nicht crashen */ }
    }

    // ──────────────────────────────────────────────────────────────────
    //  Theme-Backfill: hardcodierte Markenfarben in Foreground/Background/
    //  BorderBrush werden zur Laufzeit durch die Theme-Brushes aus den
    //  App-Ressourcen ersetzt, damit die Farbgebung einheitlich ist.
    // ──────────────────────────────────────────────────────────────────

    // Marker-Attached-Props: merken die erkannte Farbrolle pro Element, damit
    // sie bei erneutem Durchlauf (Theme-Wechsel) erhalten bleibt.
    private static readonly DependencyProperty ThemeRoleBgProperty =
        DependencyProperty.RegisterAttached("ThemeRoleBg", typeof(string), typeof(ScrollFixes),
            new PropertyMetadata(null));
    /// <summary>
    /// Each role is a string such as "Accent" or "Grad". A null value means no hardcoded color has
    /// been recognized for that property yet.
    /// </summary>
    private static readonly DependencyProperty ThemeRoleFgProperty =
        DependencyProperty.RegisterAttached("ThemeRoleFg", typeof(string), typeof(ScrollFixes),
            new PropertyMetadata(null));
    private static readonly DependencyProperty ThemeRoleBorderProperty =
        DependencyProperty.RegisterAttached("ThemeRoleBorder", typeof(string), typeof(ScrollFixes),
            new PropertyMetadata(null));

    /// <summary>
    /// SolreTo-Theme-Engine: erkennt NdAccent-like Konstanten in
    /// Foreground/Background/BorderBrush und ersetzt sie durch die
    /// Theme-Brushes. Wird bei Loaded aufgerufen, danach via
    /// ApplyThemeToOpenWindows bei Theme-Wechsel.
    /// </summary>
    private static void OnThemeContainerLoaded(object sender, RoutedEventArgs e)
    {
        // This handler has no try/catch, so an exception from the tree walk propagates out of the
        // Loaded event.
        if (sender is not DependencyObject root) return;
        ApplyThemeToElementTree(root);
    }

    /// <summary>
    /// Re-applied das aktuell eingestellte SolreTo-Theme auf alle
    /// offenen Windows.
    /// </summary>
    public static void ApplyThemeToOpenWindows()
    {
        // Application.Windows lists only windows created on the application's thread. Each one's
        // whole visual tree is walked again, so stored roles pick up the currently defined theme
        // brushes.
        if (Application.Current is null) return;
        foreach (Window w in Application.Current.Windows)
        {
            ApplyThemeToElementTree(w);
        }
    }

    /// <summary>
    /// Rekursiver Backfill: durchläuft die Visual-Tree-Elemente und
    /// ersetzt hardcoded SolreTo-Grün/Blau/Orange-Konstanten in
    /// Foreground/Background/BorderBrush durch Theme-Brushes. Es werden nur
    /// lokal oder per Style gesetzte Werte ohne Binding angefasst.
    /// </summary>
    public static void ApplyThemeToElementTree(DependencyObject parent)
    {
        // Null is possible when the caller passes a missing element. The recursive calls
        // themselves always pass children returned by VisualTreeHelper.
        if (parent is null) return;
        var app = Application.Current;
        // ComboBox and ComboBoxItem are skipped before recursion, so nothing inside them,
        // including their templates, is changed.
        if (app is null) return;

        // ── Combo-Boxen niemals backfillen ──
        // Standard-WPF-Combos sollen das System-Theme fuehren.
        if (parent is ComboBox || parent is ComboBoxItem) return;

        // The brushes are looked up again on every recursive call, so each node uses whatever the
        // resources hold at the moment it is visited.
        var accentBrush      = app.TryFindResource("NdAccentBrush")     as Brush;
        var tintBrush        = app.TryFindResource("NdAccentTintBrush")  as Brush;
        var gradBrush        = app.TryFindResource("NdGreenGradient")    as Brush;
        // Missing blue or orange resources fall back to the accent family: solid to accent, tint
        // to tint, gradient to gradient. Those roles are then still replaced, just with accent
        // brushes.
        var blueBrush        = app.TryFindResource("NdBlueBrush")        as Brush ?? accentBrush;
        var blueTintBrush    = app.TryFindResource("NdBlueTintBrush")    as Brush ?? tintBrush;
        var blueGradBrush    = app.TryFindResource("NdBlueGradient")     as Brush ?? gradBrush;
        var orangeBrush      = app.TryFindResource("NdOrangeBrush")      as Brush ?? accentBrush;
        var orangeTintBrush  = app.TryFindResource("NdOrangeTintBrush")  as Brush ?? tintBrush;
        var orangeGradBrush  = app.TryFindResource("NdOrangeGradient")   as Brush ?? gradBrush;

        // The three accent resources are required. If any is missing, this node and its whole
        // subtree are left untouched.
        if (accentBrush is null || tintBrush is null || gradBrush is null) return;

        // The current node is processed before its children. A KeepOriginalColor tag only protects
        // the tagged element itself; its children are still visited.
        ApplyBrushesToElement(parent, accentBrush, tintBrush, gradBrush,
            blueBrush, blueTintBrush, blueGradBrush,
            orangeBrush, orangeTintBrush, orangeGradBrush);

        // Rekursion: Visual-Children.
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
            ApplyThemeToElementTree(VisualTreeHelper.GetChild(parent, i));
    }

    /// <summary>
    /// Each brush property follows the same two steps. First, a role already stored on the element
    /// is reused. Otherwise the current brush is classified, but only if its value is local or
    /// comes from a style and is not an expression such as a binding. Once stored, a role is
    /// reapplied on every later pass, even though the property is now a local theme brush that no
    /// longer matches any constant.
    /// </summary>
    private static void ApplyBrushesToElement(DependencyObject el, Brush accentBrush, Brush tintBrush, Brush gradBrush,
        Brush blueBrush, Brush blueTintBrush, Brush blueGradBrush,
        Brush orangeBrush, Brush orangeTintBrush, Brush orangeGradBrush)
    {
        // KeepOriginalColor-Tag respektieren (semantische Farben: Rot/Orange für Warn/Fehler).
        if (el is FrameworkElement fe && Equals(fe.Tag, "KeepOriginalColor")) return;

        // ── Foreground ──
        // TextBlock / Control / IconElement separat behandeln: sie haben
        // jeweils eigene Foreground-DPs.
        if (el is TextBlock tb)
        {
            // Marker zuerst, damit ein bereits erkannter Rollenname
            // (Accent/Blue/Orange) erhalten bleibt.
            var fgRoleTb = tb.GetValue(ThemeRoleFgProperty) as string;
            // The marker is read first because after the first replacement the foreground is a
            // theme brush, which DetectSolidRole would no longer recognize.
            if (fgRoleTb == null
                && DependencyPropertyHelper.GetValueSource(tb, TextBlock.ForegroundProperty) is { IsExpression: false } sTb
                && sTb.BaseValueSource is BaseValueSource.Style or BaseValueSource.Local)
            {
                fgRoleTb = DetectSolidRole(tb.Foreground);
                if (fgRoleTb != null) tb.SetValue(ThemeRoleFgProperty, fgRoleTb);
            }
            // An unrecognized role (null) leaves the foreground as it is. The else-if chain above
            // means an element gets at most one of the TextBlock, IconElement or Control
            // foreground treatments.
            if (fgRoleTb == "Accent") tb.Foreground = accentBrush;
            else if (fgRoleTb == "Blue") tb.Foreground = blueBrush;
            else if (fgRoleTb == "Orange") tb.Foreground = orangeBrush;
        }
        else if (el is Wpf.Ui.Controls.IconElement icon)
        {
            var fgRoleIcon = icon.GetValue(ThemeRoleFgProperty) as string;
            if (fgRoleIcon == null
                && DependencyPropertyHelper.GetValueSource(icon, Wpf.Ui.Controls.IconElement.ForegroundProperty) is { IsExpression: false } sIcon
                && sIcon.BaseValueSource is BaseValueSource.Style or BaseValueSource.Local)
            {
                fgRoleIcon = DetectSolidRole(icon.Foreground);
                if (fgRoleIcon != null) icon.SetValue(ThemeRoleFgProperty, fgRoleIcon);
            }
            if (fgRoleIcon == "Accent") icon.Foreground = accentBrush;
            else if (fgRoleIcon == "Blue") icon.Foreground = blueBrush;
            else if (fgRoleIcon == "Orange") icon.Foreground = orangeBrush;
        }
        else if (el is Control ctrl)
        {
            // For controls, foreground, background and border are handled independently, each with
            // its own marker, so one element can carry up to three roles.
            var fgRole = ctrl.GetValue(ThemeRoleFgProperty) as string;
            if (fgRole == null
                && DependencyPropertyHelper.GetValueSource(ctrl, Control.ForegroundProperty) is { IsExpression: false } sFg
                && sFg.BaseValueSource is BaseValueSource.Style or BaseValueSource.Local)
            {
                fgRole = DetectSolidRole(ctrl.Foreground);
                if (fgRole != null) ctrl.SetValue(ThemeRoleFgProperty, fgRole);
            }
            if (fgRole == "Accent") ctrl.Foreground = accentBrush;
            else if (fgRole == "Blue") ctrl.Foreground = blueBrush;
            else if (fgRole == "Orange") ctrl.Foreground = orangeBrush;

            // ── Background (ListBoxItem, DataGridRow und TabItem ausgenommen) ──
            if (el is not ListBoxItem && el is not DataGridRow && el is not TabItem)
            {
                // ListBoxItem, DataGridRow and TabItem are excluded from background replacement
                // only. Their foreground and border brushes are still processed.
                var bgRole = ctrl.GetValue(ThemeRoleBgProperty) as string;
                if (bgRole == null
                    && DependencyPropertyHelper.GetValueSource(ctrl, Control.BackgroundProperty) is { IsExpression: false } sBg
                    && sBg.BaseValueSource is BaseValueSource.Style or BaseValueSource.Local)
                {
                    bgRole = DetectBackgroundRole(ctrl.Background);
                    if (bgRole != null) ctrl.SetValue(ThemeRoleBgProperty, bgRole);
                }
                // The six background roles come from DetectBackgroundRole. A recognized opaque
                // solid color is mapped to a gradient brush, so a flat fill becomes the theme
                // gradient.
                if (bgRole == "Grad") ctrl.Background = gradBrush;
                else if (bgRole == "BlueGrad") ctrl.Background = blueGradBrush;
                else if (bgRole == "OrangeGrad") ctrl.Background = orangeGradBrush;
                else if (bgRole == "Tint") ctrl.Background = tintBrush;
                else if (bgRole == "BlueTint") ctrl.Background = blueTintBrush;
                else if (bgRole == "OrangeTint") ctrl.Background = orangeTintBrush;
            }

            // ── BorderBrush ──
            var borderRole = ctrl.GetValue(ThemeRoleBorderProperty) as string;
            // The border uses DetectSolidRole, so only opaque colors (alpha 200 or more) count.
            // Semi-transparent border lines keep their brush.
            if (borderRole == null
                && DependencyPropertyHelper.GetValueSource(ctrl, Control.BorderBrushProperty) is { IsExpression: false } sBr
                && sBr.BaseValueSource is BaseValueSource.Style or BaseValueSource.Local)
            {
                borderRole = DetectSolidRole(ctrl.BorderBrush);
                if (borderRole != null) ctrl.SetValue(ThemeRoleBorderProperty, borderRole);
            }
            if (borderRole == "Accent") ctrl.BorderBrush = accentBrush;
            else if (borderRole == "Blue") ctrl.BorderBrush = blueBrush;
            else if (borderRole == "Orange") ctrl.BorderBrush = orangeBrush;
        }

        // ── Border.Background / Border.BorderBrush ──
        if (el is Border b)
        {
            // Border is not a Control, so its Background and BorderBrush need their own checks.
            // This block runs independently of the Control branch above.
            var bgRole = b.GetValue(ThemeRoleBgProperty) as string;
            if (bgRole == null
                && DependencyPropertyHelper.GetValueSource(b, Border.BackgroundProperty) is { IsExpression: false } sBr
                && sBr.BaseValueSource is BaseValueSource.Style or BaseValueSource.Local)
            {
                bgRole = DetectBackgroundRole(b.Background);
                if (bgRole != null) b.SetValue(ThemeRoleBgProperty, bgRole);
            }
            if (bgRole == "Grad") b.Background = gradBrush;
            else if (bgRole == "BlueGrad") b.Background = blueGradBrush;
            else if (bgRole == "OrangeGrad") b.Background = orangeGradBrush;
            else if (bgRole == "Tint") b.Background = tintBrush;
            else if (bgRole == "BlueTint") b.Background = blueTintBrush;
            else if (bgRole == "OrangeTint") b.Background = orangeTintBrush;

            // Same solid-color rule as the control border: for example, a border with alpha 120
            // yields null here and is not marked.
            var borderRole = b.GetValue(ThemeRoleBorderProperty) as string;
            if (borderRole == null
                && DependencyPropertyHelper.GetValueSource(b, Border.BorderBrushProperty) is { IsExpression: false } sBr2
                && sBr2.BaseValueSource is BaseValueSource.Style or BaseValueSource.Local)
            {
                borderRole = DetectSolidRole(b.BorderBrush);
                if (borderRole != null) b.SetValue(ThemeRoleBorderProperty, borderRole);
            }
            if (borderRole == "Accent") b.BorderBrush = accentBrush;
            else if (borderRole == "Blue") b.BorderBrush = blueBrush;
            else if (borderRole == "Orange") b.BorderBrush = orangeBrush;
        }
    }

    /// <summary>
    /// Ordnet eine deckende SolidColorBrush anhand ihres exakten Farbwerts
    /// einer SolreTo-Rolle zu (Accent/Blue/Orange).
    /// </summary>
    private static string? DetectSolidRole(Brush? b)
    {
        // Gradients, image brushes and null all return null.
        if (b is not SolidColorBrush scb) return null;
        // Gebundene Farben niemals per Farberkennung ueberschreiben.
        if (!scb.IsFrozen && System.Windows.Data.BindingOperations.IsDataBound(scb, SolidColorBrush.ColorProperty))
            return null;
        // Only the exact RGB values in the three lists below count, and all checks need alpha of
        // at least 200. The lists are tried in order Accent, Blue, Orange.
        var c = scb.Color;
        // Example: a brush whose color has alpha 150 returns null here, even if its RGB value
        // appears in one of the lists below.
        if (c.A < 200) return null; // halbtransparente Border-Linien nicht anfassen
        // Accent-Farben (SolreTo-Grün u. a.)
        if ((c.R == 90 && c.G == 143 && c.B == 105) ||
            (c.R == 76 && c.G == 175 && c.B == 80) ||
            (c.R == 46 && c.G == 125 && c.B == 50) ||
            (c.R == 58 && c.G == 90   && c.B == 64) ||
            (c.R == 136 && c.G == 14 && c.B == 79) || // M3 pink
            (c.R == 18 && c.G == 140 && c.B == 126) || // M3 teal
            (c.R == 69 && c.G == 90   && c.B == 100) || // M3 BlueGrey
            (c.R == 142 && c.G == 36  && c.B == 170) || // M3 Purple
            (c.R == 124 && c.G == 58  && c.B == 237)) // M3 Violet
            return "Accent";
        // SolreTo-Blau
        if ((c.R == 2   && c.G == 119 && c.B == 189) ||
            (c.R == 2   && c.G == 136 && c.B == 209) ||
            (c.R == 1   && c.G == 87  && c.B == 155) ||
            (c.R == 3   && c.G == 155 && c.B == 229) ||
            (c.R == 41  && c.G == 182 && c.B == 246) ||
            (c.R == 59  && c.G == 130 && c.B == 246) || // Tailwind blue-500
            (c.R == 37  && c.G == 99  && c.B == 235) || // Tailwind blue-600
            (c.R == 0   && c.G == 120 && c.B == 215)) // WPF SystemAccent default
            return "Blue";
        // SolreTo-Orange
        if ((c.R == 217 && c.G == 119 && c.B == 6) ||
            (c.R == 245 && c.G == 158 && c.B == 11) ||
            (c.R == 180 && c.G == 83  && c.B == 9) ||
            (c.R == 230 && c.G == 81  && c.B == 0) ||
            (c.R == 251 && c.G == 140 && c.B == 0) ||
            (c.R == 255 && c.G == 152 && c.B == 0))
            return "Orange";
        // Returning null means the caller stores no marker, so this property is classified again
        // on the next pass.
        return null;
    }

    /// <summary>
    /// Returns a gradient role for gradients and opaque solids, a tint role for semi-transparent
    /// solids, or null. Gradient roles are tried first, then the opaque solid check, then the pale
    /// check.
    /// </summary>
    private static string? DetectBackgroundRole(Brush? b)
    {
        // Gradients with fewer than two stops skip this branch and, not being solid brushes, end
        // with null.
        if (b is LinearGradientBrush lgb && lgb.GradientStops.Count >= 2)
        {
            // A frozen gradient cannot hold bindings, so its stops are only inspected when it is
            // unfrozen. A single data-bound stop rules out the whole brush.
            if (!lgb.IsFrozen)
            {
                foreach (var stop in lgb.GradientStops)
                {
                    if (!stop.IsFrozen && System.Windows.Data.BindingOperations.IsDataBound(stop, GradientStop.ColorProperty))
                        return null;
                }
            }
            // Only the first stop's RGB is compared; its alpha and all later stops are ignored. An
            // unmatched gradient then falls through to the solid checks, which cannot match it,
            // and returns null.
            var c = lgb.GradientStops[0].Color;
            if ((c.R == 76 && c.G == 175 && c.B == 80) || (c.R == 90 && c.G == 143 && c.B == 105))
                return "Grad";
            if ((c.R == 2   && c.G == 119 && c.B == 189) ||
                (c.R == 2   && c.G == 136 && c.B == 209) ||
                (c.R == 3   && c.G == 155 && c.B == 229) ||
                (c.R == 41  && c.G == 182 && c.B == 246) ||
                (c.R == 59  && c.G == 130 && c.B == 246)) // Tailwind blue-500
                return "BlueGrad";
            if ((c.R == 245 && c.G == 158 && c.B == 11) ||
                (c.R == 217 && c.G == 119 && c.B == 6))
                return "OrangeGrad";
        }
        // A solid with alpha below 200 can pass this condition through its Opacity. However,
        // DetectSolidRole rejects it, so such a brush gets no gradient role and continues to the
        // pale check.
        if (b is SolidColorBrush scb &&
            (scb.Color.A >= 200 || (scb.Opacity > 0.5 && scb.Color.A > 0)))
        {
            // The solid role becomes the gradient of the same family. Example: an opaque brush in
            // the Accent list returns "Grad".
            var role = DetectSolidRole(b);
            if (role == "Accent") return "Grad";
            if (role == "Blue") return "BlueGrad";
            if (role == "Orange") return "OrangeGrad";
        }
        // The pale check uses lists separate from DetectSolidRole. A solid with alpha from 1 to
        // 199 whose RGB matches one of them becomes a tint role. Alpha 0 only qualifies when the
        // brush Opacity is above 0.
        if (b is SolidColorBrush pale && pale.Color.A < 200 && (pale.Color.A > 0 || pale.Opacity > 0))
        {
            // Halbtransparente Background-Tönungen (Hover-Zeilen, Badges, Hinweis-
            // Felder) tragen die Markenfarbe in RGB, nur der Alpha variiert.
            if ((pale.Color.R == 90  && pale.Color.G == 143 && pale.Color.B == 105) ||
                (pale.Color.R == 76  && pale.Color.G == 175 && pale.Color.B == 80)  ||
                (pale.Color.R == 46  && pale.Color.G == 125 && pale.Color.B == 50)  ||
                (pale.Color.R == 46  && pale.Color.G == 107 && pale.Color.B == 71))
                return "Tint";
            if ((pale.Color.R == 2   && pale.Color.G == 119 && pale.Color.B == 189) ||
                (pale.Color.R == 2   && pale.Color.G == 136 && pale.Color.B == 209) ||
                (pale.Color.R == 59  && pale.Color.G == 130 && pale.Color.B == 246))
                return "BlueTint";
            if ((pale.Color.R == 217 && pale.Color.G == 119 && pale.Color.B == 6) ||
                (pale.Color.R == 245 && pale.Color.G == 158 && pale.Color.B == 11) ||
                (pale.Color.R == 255 && pale.Color.G == 179 && pale.Color.B == 0))
                return "OrangeTint";
        }
        // Returning null means no marker is stored, so the brush is kept and checked again on the
        // next pass.
        return null;
    }

    // ──────────────────────────────────────────────────────────────────
    //  Wpf.Ui-TextBox ClearButton: verstecke X-Button
    // ──────────────────────────────────────────────────────────────────
    //  Ist ClearButtonEnabled nirgends gesetzt, wird der Button abgeschaltet.
    //  Ist der Wert gesetzt, wird er nur bei schmalen TextBoxen (unter
    //  130 px) abgeschaltet, damit das "X" den Text nicht wegschiebt.

    private static void OnUiTextBoxLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can run before layout has finished, which is why both the measured and the
        // declared width are consulted below.
        if (sender is not Wpf.Ui.Controls.TextBox tb) return;
        try
        {
            // ActualWidth is 0 before the first layout pass, so the measured-width check only
            // applies once it is positive.
            var w = tb.ActualWidth;

            // 1) Kein Wert gesetzt: Clear-Button aus.
            if (DependencyPropertyHelper.GetValueSource(tb, Wpf.Ui.Controls.TextBox.ClearButtonEnabledProperty)
                .BaseValueSource == BaseValueSource.Default)
            {
                // A Default value source means no XAML, style or code has set ClearButtonEnabled,
                // so the button is always turned off in that case.
                tb.ClearButtonEnabled = false;
            }
            // 2) Breite: echte Layout-Breite oder gesetzte Breite prüfen.
            else if (w > 0 && w < 130d)
            {
                tb.ClearButtonEnabled = false;
            }
            else if (!double.IsNaN(tb.Width) && tb.Width < 130d) // <Wpf.Ui.Controls.TextBox Width="78"/>
            {
                // Example: Width="78" on a text box not yet laid out gives an ActualWidth of 0, so
                // the measured-width check fails and this explicit-width check disables the
                // button. A Width of NaN (Auto) skips this check.
                tb.ClearButtonEnabled = false;
            }

            // 3) SolreTo-Placeholder auf 35% Opazität einstellen.
            ApplyPalePlaceholderOpacity(tb, hideClearButton: !tb.ClearButtonEnabled);
        }
        catch
        {
            /* defensiv: falls eine Eigenschaft per Vererbung nicht auflösbar ist */
        }
    }

    /// <summary>
    /// Setzt rekursiv Opazität 35 % an Placeholder-Elementen der Wpf.Ui-TextBox
    /// (PART_ContentHost bleibt unberührt) und versteckt Buttons bei
    /// abgeschaltetem Clear-Button.
    /// </summary>
    private static void ApplyPalePlaceholderOpacity(DependencyObject parent, bool hideClearButton)
    {
        // Walks the text box's own visual tree, which is its template, after Loaded.
        // PART_ContentHost is skipped together with everything under it, so the typed text keeps
        // full opacity.
        int n = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement contentHost && contentHost.Name == "PART_ContentHost")
            {
                // Eingabetext nicht anfassen.
                continue;
            }
            // When hideClearButton is true, this collapses every Button found outside the content
            // host, not only one named clear button. hideClearButton is also true when
            // ClearButtonEnabled was set to false explicitly. A Button's own children are never
            // visited because of the continue.
            if (child is Button btn)
            {
                if (hideClearButton)
                {
                    btn.Visibility = Visibility.Collapsed;
                    btn.Width = 0;
                    btn.MinWidth = 0;
                    btn.Margin = new Thickness(0);
                    btn.Padding = new Thickness(0);
                }
                continue;
            }
            // IconElement instances are excluded from fading. Note that opacity multiplies along
            // the tree: a 0.35 wrapper holding a 0.35 TextBlock renders at about 0.12.
            if (child is TextBlock tbPlaceholder && !(child is Wpf.Ui.Controls.IconElement))
            {
                // Wpf.Ui-eigener Placeholder ist TextBlock oder Label.
                tbPlaceholder.Opacity = 0.35;
            }
            else if (child is System.Windows.Controls.Label labelPlaceholder)
            {
                labelPlaceholder.Opacity = 0.35;
            }
            // Sonstige Elemente mit „Placeholder" im Namen
            else if (child is FrameworkElement feCh && feCh.Name.Contains("Placeholder"))
            {
                // Name is empty for unnamed elements, so Contains is safe here, and only named
                // parts can match.
                feCh.Opacity = 0.35;
            }
            // Rekursion: Child kann TextBlock-Wrapper enthalten (z. B. Border > TextBlock)
            ApplyPalePlaceholderOpacity(child, hideClearButton);
        }
    }

    /// <summary>
    /// Acts only when the wheel event starts in a different PresentationSource than the
    /// ScrollViewer that receives it, for example a popup above the window. Events from within the
    /// same source return at once and scroll normally.
    /// </summary>
    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Once marked handled, the event is ignored, so whichever handler marks it first decides
        // the outcome.
        if (e.Handled || sender is not ScrollViewer directViewer) return;

        var rawSrc = e.OriginalSource as DependencyObject;
        if (rawSrc == null) return;

        // Non-visual sources such as content elements have no PresentationSource here, and psSrc
        // stays null so the method returns.
        PresentationSource? psSrc = rawSrc is Visual visual
            ? PresentationSource.FromVisual(visual)
            : null;
        PresentationSource? psSender = PresentationSource.FromVisual(directViewer);

        // Return early when either source is unknown, or when both belong to the same source.
        if (psSrc == null || psSender == null || psSrc == psSender)
            return;

        // Starts at the original source, so the nearest enclosing ScrollViewer in the source's own
        // tree is found, not the viewer that raised the class handler.
        ScrollViewer? sv = null;
        DependencyObject? current = rawSrc;
        while (current != null)
        {
            if (current is ScrollViewer sv2)
            {
                sv = sv2;
                break;
            }
            // Visual and Visual3D nodes are walked through the visual tree. Other nodes, such as
            // content elements inside text, have no visual parent, so the logical tree is used
            // instead.
            if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                current = VisualTreeHelper.GetParent(current);
            else
                current = LogicalTreeHelper.GetParent(current);
        }

        // With no ScrollViewer above the source, the event is marked handled and nothing scrolls.
        if (sv == null)
        {
            e.Handled = true;
            return;
        }

        // If the helper leaves the event unhandled, the code below still scrolls one line in the
        // direction of the wheel.
        SmoothScrollHelper.DoSmoothScroll(sv, e);
        if (!e.Handled)
        {
            e.Handled = true;
            // A positive Delta means the wheel rolled away from the user, which maps to LineUp;
            // zero or negative maps to LineDown.
            if (e.Delta > 0)
                sv.LineUp();
            else
                sv.LineDown();
        }
    }
}
