using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PraxismanagerV2.Views.Controls
{
    /// <summary>
    /// RichTextBox in ReadOnly-Modus mit transparentem Hintergrund – sieht exakt
    /// wie ein TextBlock aus, erlaubt aber Auswahl & Kopieren mit der Maus.
    ///
    /// Verhalten:
    ///   • Kein Border sichtbar (BorderThickness=0, Background transparent)
    ///   • Linksklick irgendwo in der Zeile landet per TextPointer-Hit-Test
    ///     auf dem nächstgelegenen Textinhalt (auch rechts neben dem letzten
    ///     Zeichen) und setzt den Doc-Cursor. Wird von WPF FlowDocument intern
    ///     so geregelt.
    ///   • Mausrad leitet den Scroll-Event nach oben weiter (für Card-Listen).
    ///   • Rechtsklick ohne Markierung öffnet das Kontextmenü der umgebenden
    ///     Card, falls vorhanden; sonst ein eigenes Kontextmenü:
    ///       - "📋 Markierten Text kopieren" wenn Text markiert ist
    ///       - "Gesamten Abschnitt kopieren"
    ///       - "Alles markieren"
    ///     Ersetzt das im TextBox-Template gerenderte English-Menü.
    /// </summary>
    public class SelectableRichTextBlock : RichTextBox
    {
        public SelectableRichTextBlock()
        {
            IsReadOnly = true;
            IsReadOnlyCaretVisible = false;
            // This lets embedded elements such as hyperlinks react to input while the box is
            // read-only.
            IsDocumentEnabled = true;
            BorderThickness = new Thickness(0);
            Background = Brushes.Transparent;
            Padding = new Thickness(0);
            Margin = new Thickness(0);
            MinHeight = 0;
            MinWidth = 0;
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            UndoLimit = 0;

            IsTabStop = false;
            FocusVisualStyle = null;
            Cursor = Cursors.IBeam;
            // This works because the shared template targets TextBoxBase.
            Template = SelectableTextBlock.GetOrCreateTemplate();

            // FlowDocument adds a page inset by default. Zero keeps text aligned like a text
            // block.
            Document.PagePadding = new Thickness(0);
        }

        /// <summary>
        /// Forwards the wheel to the parent for the same reason and by the same steps as
        /// SelectableTextBlock.
        /// </summary>
        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            base.OnPreviewMouseWheel(e);
            if (e.Handled) return;
            var parent = VisualTreeHelper.GetParent(this) as UIElement;
            if (parent == null) return;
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
            // The selection is captured at opening, so the copy item copies what was selected when
            // the menu opened.
            string selected = Selection?.Text ?? string.Empty;
            bool hasSelection = !string.IsNullOrEmpty(selected);

            // Kein Text selektiert → bevorzuge das eingebettete Menü der
            // umgebenen Card (Patienten kopieren / Termine kopieren). Sonst
            // den kleinen Fallback aufbauen.
            if (!hasSelection)
            {
                // Nothing selected: the card's menu is opened in place of this control's, exactly
                // as in SelectableTextBlock.
                var ancestor = SelectableTextBlock.FindAncestorWithContextMenu(this);
                if (ancestor?.ContextMenu != null)
                {
                    e.Handled = true;
                    ancestor.ContextMenu.PlacementTarget = ancestor;
                    ancestor.ContextMenu.DataContext = ancestor.DataContext;
                    ancestor.ContextMenu.IsOpen = true;
                    return;
                }
            }

            // A full-document range ends with a paragraph break. For example, one paragraph "Abc"
            // yields "Abc\r\n", and copying gives "Abc". All trailing CR/LF characters are
            // removed.
            string fullText = new TextRange(Document.ContentStart, Document.ContentEnd)
                .Text.TrimEnd(['\r', '\n']);

            var menu = new ContextMenu();

            if (hasSelection)
            {
                var copySel = new MenuItem { Header = "📋 Markierten Text kopieren" };
                copySel.Click += (_, _) =>
                {
                    try { Clipboard.SetText(selected); } catch { /* egal */ }
                };
                menu.Items.Add(copySel);
            }

            // Whitespace-only content gets no copy or select-all items.
            if (!string.IsNullOrWhiteSpace(fullText))
            {
                var copyAll = new MenuItem { Header = hasSelection
                    ? "Gesamten Abschnitt kopieren"
                    : "📋 Text kopieren" };
                copyAll.Click += (_, _) =>
                {
                    try { Clipboard.SetText(fullText); } catch { /* egal */ }
                };
                menu.Items.Add(copyAll);

                var selAll = new MenuItem { Header = "Alles markieren" };
                selAll.Click += (_, _) =>
                {
                    Focus();
                    SelectAll();
                };
                menu.Items.Add(selAll);
            }

            // Null when no item applies, so no empty menu is shown.
            ContextMenu = menu.Items.Count > 0 ? menu : null;
            base.OnContextMenuOpening(e);
        }
    }
}
