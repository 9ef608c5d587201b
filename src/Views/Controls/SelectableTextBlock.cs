using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PraxismanagerV2.Views.Controls
{
    /// <summary>
    /// TextBox in ReadOnly-Modus mit transparentem Hintergrund – sieht exakt
    /// wie ein TextBlock aus, erlaubt aber Auswahl & Kopieren mit der Maus.
    ///
    /// Verhalten:
    ///   • Kein Border sichtbar (BorderThickness=0, Background transparent)
    ///   • Cursor wird IBeam (Textauswahl-Cursor), wie bei RichTextBox
    ///   • Mausrad leitet den Scroll-Event nach oben weiter (für Card-Listen).
    ///   • Rechtsklick ohne Markierung öffnet das Kontextmenü der umgebenden
    ///     Card, falls vorhanden; sonst ein eigenes Kontextmenü:
    ///       - "Markierten Text kopieren" wenn ein Auswahl-Staub da ist
    ///       - "Gesamten Feldtext kopieren"
    ///       - "Alles markieren"
    ///     Das TextBox-internal "Kopieren"-Menü (English + mit Selection-OR)
    ///     wird damit ersetzt. Wenn KEIN Anker mit ContextMenu in Reichweite
    ///     ist, zeigt's zumindest diese kleinen Fallback-Optionen.
    /// </summary>
    public class SelectableTextBlock : TextBox
    {
        // ── Gemeinsames ControlTemplate (Singleton, weil Standard-TextBox-Template
        //    BorderThickness/Padding aus SystemParameters nutzt → bleibt sichtbar). ──

        private static ControlTemplate? _minimalTemplate;

        /// <summary>
        /// Sets every property that would otherwise give the TextBox a border, inset, minimum size,
        /// scroll bars, focus cue or undo history. The result lays out like a plain text block but
        /// still allows selection.
        /// </summary>
        public SelectableTextBlock()
        {
            IsReadOnly = true;
            IsReadOnlyCaretVisible = false;
            BorderThickness = new Thickness(0);
            Background = Brushes.Transparent;
            Padding = new Thickness(0);
            Margin = new Thickness(0);
            MinHeight = 0;
            MinWidth = 0;
            TextWrapping = TextWrapping.Wrap;
            AcceptsReturn = true;
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            UndoLimit = 0;

            IsTabStop = false;
            FocusVisualStyle = null;
            Cursor = Cursors.IBeam;

            // One sealed template is shared by every instance of this control and of
            // SelectableRichTextBlock.
            Template = GetOrCreateTemplate();
        }

        /// <summary>
        /// The template is built on the first call and cached, so later calls return the same
        /// sealed instance.
        /// </summary>
        internal static ControlTemplate GetOrCreateTemplate()
        {
            if (_minimalTemplate != null) return _minimalTemplate;

            // It targets TextBoxBase rather than TextBox so that SelectableRichTextBlock can use
            // the same template.
            var template = new ControlTemplate(typeof(System.Windows.Controls.Primitives.TextBoxBase));
            // TextBoxBase looks up the part named "PART_ContentHost" to host its text. Renaming it
            // leaves the control without visible content.
            var scrollViewer = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            // The host is not focusable, so focus and the selection stay on the text box itself.
            scrollViewer.SetValue(FocusableProperty, false);
            scrollViewer.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            scrollViewer.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            scrollViewer.SetValue(BackgroundProperty, Brushes.Transparent);
            scrollViewer.SetValue(PaddingProperty, new Thickness(0));
            scrollViewer.SetValue(MarginProperty, new Thickness(0));
            scrollViewer.SetValue(BorderThicknessProperty, new Thickness(0));
            template.VisualTree = scrollViewer;
            // Sealing makes the template read-only, which is what allows one instance to be
            // shared.
            template.Seal();

            _minimalTemplate = template;
            return template;
        }

        /// <summary>
        /// The internal ScrollViewer would otherwise consume the wheel, so an enclosing card list
        /// would stop scrolling while the pointer is over the text.
        /// </summary>
        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            base.OnPreviewMouseWheel(e);
            // If an earlier handler has already consumed the wheel, it is left alone.
            if (e.Handled) return;
            var parent = VisualTreeHelper.GetParent(this) as UIElement;
            // With no visual parent there is nowhere to forward to, so normal handling applies.
            if (parent == null) return;
            // Marking the preview as handled keeps the bubbling MouseWheel away from this control.
            // A fresh one is raised on the parent instead.
            e.Handled = true;
            var args = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = this
            };
            parent.RaiseEvent(args);
        }

        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            bool hasSelection = SelectionLength > 0 && !string.IsNullOrEmpty(SelectedText);

            // Wenn KEINE Markierung aktiv ist UND die umgebende Card einen
            // ContextMenu hat: reiche den Event hoch, anstatt einen leeren
            // Stub-Menu zu zeigen. So lassen sich die alten "Patienten kopieren"-
            // / "Termine kopieren"-Menus weiterhin per Rechtsklick öffnen.
            if (!hasSelection)
            {
                // The card's menu is used only when nothing is selected, so "copy selection" stays
                // reachable.
                var ancestor = FindAncestorWithContextMenu(this);
                if (ancestor?.ContextMenu != null)
                {
                    // Handled suppresses the text box's own menu.
                    e.Handled = true;
                    ancestor.ContextMenu.PlacementTarget = ancestor;
                    // A ContextMenu lives in its own popup tree and does not inherit DataContext,
                    // so it is set from the card.
                    ancestor.ContextMenu.DataContext = ancestor.DataContext;
                    ancestor.ContextMenu.IsOpen = true;
                    return;
                }
            }

            var menu = new ContextMenu();

            // ── "Markierten Text kopieren" (nur wenn Markierung da) ──────────────
            if (hasSelection)
            {
                var copyHighlHighlighted = new MenuItem { Header = "📋 Markierten Text kopieren" };
                copyHighlHighlighted.Click += (_, _) =>
                {
                    try { Clipboard.SetText(SelectedText); } catch { /* egal */ }
                };
                menu.Items.Add(copyHighlHighlighted);
            }

            // ── "Gesamten Feldtext kopieren" ─────────────────────────────────────
            if (!string.IsNullOrWhiteSpace(Text))
            {
                // Wenn schon markiert: Label "Gesamten ... kopieren" klarstellen.
                var copyAll = new MenuItem { Header = hasSelection
                    ? "Gesamten Feldtext kopieren"
                    : "📋 Text kopieren" };
                copyAll.Click += (_, _) =>
                {
                    try { Clipboard.SetText(Text); } catch { /* egal */ }
                };
                menu.Items.Add(copyAll);

                var selAll = new MenuItem { Header = "Alles markieren" };
                selAll.Click += (_, _) =>
                {
                    // Focus comes first so the new selection is the active one.
                    Focus();
                    SelectAll();
                };
                menu.Items.Add(selAll);
            }

            // A new menu is built on every opening. Null means no empty menu appears when no item
            // applies.
            ContextMenu = menu.Items.Count > 0 ? menu : null;
            // The base call comes after the assignment so it sees the new menu.
            base.OnContextMenuOpening(e);
        }

        /// <summary>
        /// Kleine Hilfsroutine: geht im Visual-Tree nach oben bis zum ersten
        /// FrameworkElement mit nicht-null ContextMenu. Wird von
        /// OnContextMenuOpening genutzt um das Custom-Card-Menü zu erreichen.
        /// </summary>
        internal static FrameworkElement? FindAncestorWithContextMenu(DependencyObject start)
        {
            // The search starts at the parent, so the menu assigned to the control itself is never
            // returned.
            var current = VisualTreeHelper.GetParent(start);
            while (current != null)
            {
                // Die Panel-Gruppierung grenzt bei Window/ListBox/DataGrid aus,
                // sonst fallen wir in den gesamten App-ContextMenu-Baum.
                if (current is Window || current is ListBox || current is DataGrid)
                    break;

                if (current is FrameworkElement fe && fe.ContextMenu is not null)
                    return fe;

                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
