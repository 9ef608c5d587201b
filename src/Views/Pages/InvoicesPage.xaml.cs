/*
 * Code-behind for an invoice page that mostly handles view behaviour, while data and state live in
 * the injected view model. Three search boxes (patients, Leistungen and template Leistungen) share
 * one pattern: typing opens a popup list, arrow keys move its selection, Enter or a click commits
 * an item to the view model, and Escape closes the popup. Other handlers keep nested text boxes
 * from swallowing DataGrid wheel scrolling, sort the current invoice items by a menu-chosen
 * property, and remember which info-bar warnings were closed for the current invoice. The archive
 * overlay cards are repositioned from the header's layout whenever the overlay becomes visible or
 * the root grid resizes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Wpf.Ui.Controls;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Pages
{
    /// <summary>
    /// Logique d'interaction pour InvoicesPage.xaml
    /// </summary>
    public partial class InvoicesPage : Page, INavigableView<InvoicesViewModel>
    {
        public InvoicesViewModel ViewModel { get; }
        /// <summary>
        /// Reference to the invoice whose warnings are tracked in _dismissedWarnings; compared by
        /// reference identity in InfoBar_Loaded, not by value.
        /// </summary>
        private object _currentInvoiceRef = null;
        /// <summary>
        /// Messages of info bars the user closed, keyed by exact message text, so any two bars with
        /// identical text share one dismissal.
        /// </summary>
        private HashSet<string> _dismissedWarnings = new HashSet<string>();

        /// <summary>
        /// Constructeur avec injection du ViewModel
        /// </summary>
        public InvoicesPage(InvoicesViewModel viewModel)
        {
            ViewModel = viewModel;
            // DataContext is set before InitializeComponent so the bindings built from the XAML
            // resolve against the view model right away.
            DataContext = ViewModel;
            InitializeComponent();

            // Event-Handler zum Anzeigen beim Tippen
            TxtPatientSearch.TextChanged += TxtPatientSearch_TextChanged;
            TxtSchnellsuche.TextChanged += TxtSchnellsuche_TextChanged;
            TxtTemplateSchnellsuche.TextChanged += TxtTemplateSchnellsuche_TextChanged;

            // Explizite Bindung für Selection Changed (Mehrwertsteuer-Kompatibilität)
            this.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(OnGlobalSelectionChanged));

            // Laden der Geschäfts- und Abrechnungsdaten beim Öffnen der Seite
            Loaded += (s, e) =>
            {
                // Loaded can fire again each time the page is shown, so data is reloaded on every
                // visit, but only when the command allows it.
                if (ViewModel.LoadDataCommand.CanExecute(null))
                {
                    ViewModel.LoadDataCommand.Execute(null);
                }
            };
        }

        /// <summary>
        /// Reagiert auf alle ausgewählten Werte (Dropdown) für Mehrwertsteuer
        /// </summary>
        private void OnGlobalSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Registered on the page, so it receives SelectionChanged bubbling from every Selector
            // inside; only ComboBoxes whose SelectedValue is a string get through, and values that
            // are neither "Keine Befreiung" nor contain "UStG" change nothing.
            if (e.OriginalSource is ComboBox cb && cb.SelectedValue is string selectedValue)
            {
                if (selectedValue == "Keine Befreiung")
                {
                    ViewModel.ApplyVat = true;
                    ViewModel.UpdateTaxDependentTexts(selectedValue);
                }
                else if (selectedValue.Contains("UStG"))
                {
                    ViewModel.ApplyVat = false;
                    ViewModel.UpdateTaxDependentTexts(selectedValue);
                }
            }
        }

        private void TxtPatientSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Reacts only while the box has keyboard focus, so text set from code while focus is
            // elsewhere does not pop the list open.
            if (TxtPatientSearch.IsKeyboardFocusWithin)
            {
                ViewModel.IsPatientPopupOpen = true;
                // Collapses any selection (for example the select-all from GotFocus) into a caret
                // at the end of the text.
                if (TxtPatientSearch.SelectionLength > 0)
                {
                    TxtPatientSearch.SelectionLength = 0;
                    TxtPatientSearch.CaretIndex = TxtPatientSearch.Text.Length;
                }
            }
        }

        private void TxtSchnellsuche_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same rule as the patient box: open the Leistung popup only on focused edits and
            // collapse a selection to an end caret.
            if (TxtSchnellsuche.IsKeyboardFocusWithin)
            {
                ViewModel.IsLeistungPopupOpen = true;
                if (TxtSchnellsuche.SelectionLength > 0)
                {
                    TxtSchnellsuche.SelectionLength = 0;
                    TxtSchnellsuche.CaretIndex = TxtSchnellsuche.Text.Length;
                }
            }
        }

        private void TxtTemplateSchnellsuche_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same pattern again for the template search box and its own popup flag.
            if (TxtTemplateSchnellsuche.IsKeyboardFocusWithin)
            {
                ViewModel.IsTemplateLeistungPopupOpen = true;
                if (TxtTemplateSchnellsuche.SelectionLength > 0)
                {
                    TxtTemplateSchnellsuche.SelectionLength = 0;
                    TxtTemplateSchnellsuche.CaretIndex = TxtTemplateSchnellsuche.Text.Length;
                }
            }
        }

        /// <summary>
        /// Automatisches Markieren aller Textinhalte beim Focus-Gain für schnelleres Ersetzen
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // SelectAll is queued at Input priority instead of run directly, so it runs after the
            // focus change has been processed; a direct call can be undone by the click that gave
            // the box focus.
            if (sender is System.Windows.Controls.TextBox tb)
            {
                Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()), System.Windows.Threading.DispatcherPriority.Input);
            }
            else if (sender is Wpf.Ui.Controls.TextBox uiTb)
            {
                Dispatcher.BeginInvoke(new Action(() => uiTb.SelectAll()), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Handhabung von Pfeiltasten, Enter und Escape für Schnellsuche
        /// </summary>
        private void TxtPatientSearch_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // While the popup is open the arrow, Enter and Escape keys drive the list; setting
            // Handled keeps them from also moving the caret in the text box.
            if (ViewModel.IsPatientPopupOpen)
            {
                if (e.Key == System.Windows.Input.Key.Down)
                {
                    // Clamped to the last index: with 5 items, Down on index 4 gives Min(5, 4) =
                    // 4; from no selection (-1) it gives 0; on an empty list Min(0, -1) leaves -1.
                    ListPatientSearch.SelectedIndex = Math.Min(ListPatientSearch.SelectedIndex + 1, ListPatientSearch.Items.Count - 1);
                    ListPatientSearch.ScrollIntoView(ListPatientSearch.SelectedItem);
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Up)
                {
                    // Clamped at 0, so Up from no selection (-1) gives Max(-2, 0) = 0, the first
                    // entry.
                    ListPatientSearch.SelectedIndex = Math.Max(ListPatientSearch.SelectedIndex - 1, 0);
                    ListPatientSearch.ScrollIntoView(ListPatientSearch.SelectedItem);
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Enter)
                {
                    // Enter without a selected entry does nothing here and the key is left
                    // unhandled, unlike the Leistung searches, which fall back to the first
                    // result.
                    if (ListPatientSearch.SelectedItem is Core.Models.PatientEntity selected)
                    {
                        ViewModel.SelectedPatient = selected;
                        // The text is assigned before the popup flag is cleared, so if the text
                        // change reopens the popup through the TextChanged handler, the next line
                        // closes it again.
                        ViewModel.SearchPatientText = selected.DisplayName;
                        ViewModel.IsPatientPopupOpen = false;
                        TxtPatientSearch.CaretIndex = TxtPatientSearch.Text.Length; // Cursor auf Ende
                        e.Handled = true;
                    }
                }
                else if (e.Key == System.Windows.Input.Key.Escape)
                {
                    ViewModel.IsPatientPopupOpen = false;
                    e.Handled = true;
                }
            }
            else
            {
                // With the popup closed only Down is taken: it opens the popup and starts a search
                // if no results are cached yet.
                if (e.Key == System.Windows.Input.Key.Down)
                {
                    ViewModel.IsPatientPopupOpen = true;
                    if (!ViewModel.FilteredPatients.Any())
                    {
                        ViewModel.TriggerPatientSearch();
                    }
                    e.Handled = true;
                }
            }
        }

        private void ListPatientSearch_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Maps the element under the mouse to its ListBoxItem; clicks on a scrollbar or empty
            // space give null and commit nothing.
            var item = ItemsControl.ContainerFromElement(ListPatientSearch, e.OriginalSource as System.Windows.DependencyObject) as System.Windows.Controls.ListBoxItem;
            if (item != null)
            {
                // Unlike the Enter path, this leaves the caret position alone.
                if (item.DataContext is Core.Models.PatientEntity selected)
                {
                    ViewModel.SelectedPatient = selected;
                    ViewModel.SearchPatientText = selected.DisplayName;
                    ViewModel.IsPatientPopupOpen = false;
                }
            }
        }

        private void TxtPatientSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            // Refocusing reopens the popup only when there is text or leftover results, so an
            // empty field never shows an empty list.
            if (!string.IsNullOrWhiteSpace(ViewModel.SearchPatientText) || ViewModel.FilteredPatients.Any())
            {
                ViewModel.IsPatientPopupOpen = true;
            }
        }

        // ==============================================================
        // SCHNELLSUCHE KEYBOARD & MAUS INTERACTIONS
        // ==============================================================

        private void TxtSchnellsuche_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Same key handling as the patient search, but committing goes through CommitLeistung
            // in the view model instead of setting fields here.
            if (ViewModel.IsLeistungPopupOpen)
            {
                if (e.Key == System.Windows.Input.Key.Down)
                {
                    // Same clamping as the patient list: Down never moves past the last index and
                    // leaves -1 on an empty list.
                    ListSchnellsuche.SelectedIndex = Math.Min(ListSchnellsuche.SelectedIndex + 1, ListSchnellsuche.Items.Count - 1);
                    ListSchnellsuche.ScrollIntoView(ListSchnellsuche.SelectedItem);
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Up)
                {
                    ListSchnellsuche.SelectedIndex = Math.Max(ListSchnellsuche.SelectedIndex - 1, 0);
                    ListSchnellsuche.ScrollIntoView(ListSchnellsuche.SelectedItem);
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Enter)
                {
                    if (ListSchnellsuche.SelectedItem is Core.Models.LeistungItem selected)
                    {
                        ViewModel.CommitLeistung(selected);
                        e.Handled = true;
                    }
                    else if (ViewModel.FilteredLeistungenSearch.Count > 0)
                    {
                        ViewModel.CommitLeistung(ViewModel.FilteredLeistungenSearch.First());
                        e.Handled = true;
                    }
                }
                else if (e.Key == System.Windows.Input.Key.Escape)
                {
                    ViewModel.IsLeistungPopupOpen = false;
                    e.Handled = true;
                }
            }
            else
            {
                // Closed popup: Down opens it and runs a search only when the filtered list is
                // empty.
                if (e.Key == System.Windows.Input.Key.Down)
                {
                    ViewModel.IsLeistungPopupOpen = true;
                    if (!ViewModel.FilteredLeistungenSearch.Any())
                    {
                        ViewModel.TriggerLeistungSearch();
                    }
                    e.Handled = true;
                }
            }
        }

        private void ListSchnellsuche_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Resolves the clicked row the same way as the patient list; a click outside a row
            // gives null and commits nothing.
            var item = ItemsControl.ContainerFromElement(ListSchnellsuche, e.OriginalSource as System.Windows.DependencyObject) as System.Windows.Controls.ListBoxItem;
            if (item != null)
            {
                if (item.DataContext is Core.Models.LeistungItem selected)
                {
                    ViewModel.CommitLeistung(selected);
                }
            }
        }

        private void TxtSchnellsuche_GotFocus(object sender, RoutedEventArgs e)
        {
            // Opens on focus only when there is search text or earlier results.
            if (!string.IsNullOrWhiteSpace(ViewModel.LeistungSearchText) || ViewModel.FilteredLeistungenSearch.Any())
            {
                ViewModel.IsLeistungPopupOpen = true;
            }
        }

        // ==============================================================
        // TEMPLATE VERSA-SCHNELLSUCHE KEYBOARD & MAUS INTERACTIONS
        // ==============================================================

        private void TxtTemplateSchnellsuche_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Mirrors the Leistung search for the template box, committing through
            // CommitTemplateLeistung.
            if (ViewModel.IsTemplateLeistungPopupOpen)
            {
                if (e.Key == System.Windows.Input.Key.Down)
                {
                    ListTemplateSchnellsuche.SelectedIndex = Math.Min(ListTemplateSchnellsuche.SelectedIndex + 1, ListTemplateSchnellsuche.Items.Count - 1);
                    ListTemplateSchnellsuche.ScrollIntoView(ListTemplateSchnellsuche.SelectedItem);
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Up)
                {
                    ListTemplateSchnellsuche.SelectedIndex = Math.Max(ListTemplateSchnellsuche.SelectedIndex - 1, 0);
                    ListTemplateSchnellsuche.ScrollIntoView(ListTemplateSchnellsuche.SelectedItem);
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Enter)
                {
                    if (ListTemplateSchnellsuche.SelectedItem is Core.Models.LeistungItem selected)
                    {
                        ViewModel.CommitTemplateLeistung(selected);
                        e.Handled = true;
                    }
                    else if (ViewModel.FilteredTemplateLeistungenSearch.Count > 0)
                    {
                        ViewModel.CommitTemplateLeistung(ViewModel.FilteredTemplateLeistungenSearch.First());
                        e.Handled = true;
                    }
                }
                else if (e.Key == System.Windows.Input.Key.Escape)
                {
                    ViewModel.IsTemplateLeistungPopupOpen = false;
                    e.Handled = true;
                }
            }
            else
            {
                // Closed popup: Down opens it and triggers a template search if no results exist.
                if (e.Key == System.Windows.Input.Key.Down)
                {
                    ViewModel.IsTemplateLeistungPopupOpen = true;
                    if (!ViewModel.FilteredTemplateLeistungenSearch.Any())
                    {
                        ViewModel.TriggerTemplateLeistungSearch();
                    }
                    e.Handled = true;
                }
            }
        }

        private void ListTemplateSchnellsuche_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Same click-to-row mapping as the other two lists.
            var item = ItemsControl.ContainerFromElement(ListTemplateSchnellsuche, e.OriginalSource as System.Windows.DependencyObject) as System.Windows.Controls.ListBoxItem;
            if (item != null)
            {
                if (item.DataContext is Core.Models.LeistungItem selected)
                {
                    ViewModel.CommitTemplateLeistung(selected);
                }
            }
        }

        private void TxtTemplateSchnellsuche_GotFocus(object sender, RoutedEventArgs e)
        {
            // Opens on focus only when there is template search text or existing results.
            if (!string.IsNullOrWhiteSpace(ViewModel.TemplateLeistungSearchText) || ViewModel.FilteredTemplateLeistungenSearch.Any())
            {
                ViewModel.IsTemplateLeistungPopupOpen = true;
            }
        }

        // ==============================================================
        // HYPERLINK BROWSER BRIDGE
        // ==============================================================

        /// <summary>
        /// Handler für Klicks auf Hyperlinks (öffnet den Standardbrowser)
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the operating system open the URI with its registered
                // default handler instead of treating it as an executable path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch { }
            // Marked handled whether or not the start succeeded, so the navigation is not
            // processed further.
            e.Handled = true;
        }

        // ==============================================================
        // HYBRID MOUSE WHEEL: DataGrid Scrolling when inner TextBox is at top/bottom limit
        // ==============================================================

        private void LeistungTextBox_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                // The 0.1 tolerance absorbs floating-point offsets: with ExtentHeight 200 and
                // ViewportHeight 80, the end offset is 120, so 119.95 already counts as the
                // bottom.
                bool canTextScrollUp = e.Delta > 0 && tb.VerticalOffset > 0.1;
                bool canTextScrollDown = e.Delta < 0 && tb.VerticalOffset < (tb.ExtentHeight - tb.ViewportHeight - 0.1);

                // While the text can still move in the wheel direction, only the text box scrolls
                // (two lines per notch) and the event stops here.
                if (canTextScrollUp || canTextScrollDown)
                {
                    // TextBox ist noch scrollbar -> 2 Zeilen scrollen, aber an die DataGrid bubbling blockieren
                    if (e.Delta > 0)
                    {
                        tb.LineUp();
                        tb.LineUp();
                    }
                    else
                    {
                        tb.LineDown();
                        tb.LineDown();
                    }
                    e.Handled = true;
                }
                else
                {
                    // TextBox hat die Ränder erreicht -> muss direkt zum Haupt-DataGrid weitergeben!
                    e.Handled = true; // Maus-Ereignis stoppen, sonst wird Faktor/UVP mit hochgezählt
                    // Walks up the visual tree to the nearest DataGrid ancestor; if none exists
                    // the event stays handled and nothing scrolls.
                    var parentGrid = System.Windows.Media.VisualTreeHelper.GetParent(tb);
                    while (parentGrid != null && !(parentGrid is System.Windows.Controls.DataGrid))
                    {
                        parentGrid = System.Windows.Media.VisualTreeHelper.GetParent(parentGrid);
                    }
                    if (parentGrid is System.Windows.Controls.DataGrid dg)
                    {
                        // Haupttabelle direkt scrollen
                        var scrollViewer = FindVisualChild<System.Windows.Controls.ScrollViewer>(dg);
                        // The ScrollViewer is the first one found depth-first inside the grid,
                        // reached through FindVisualChild.
                        if (scrollViewer != null)
                        {
                            if (e.Delta > 0)
                            {
                                scrollViewer.LineUp();
                                scrollViewer.LineUp();
                                scrollViewer.LineUp(); // DataGrid rollt 3 Zeilen weiter
                            }
                            else
                            {
                                scrollViewer.LineDown();
                                scrollViewer.LineDown();
                                scrollViewer.LineDown();
                            }
                        }
                    }
                }
            }
        }

        // ==============================================================
        // VISUAL TREE HELPERS FOR HYBRID DATAGRID CONTROL
        // ==============================================================

        private T FindVisualChild<T>(System.Windows.DependencyObject obj) where T : System.Windows.DependencyObject
        {
            // Depth-first pre-order search: each child is tested before its own subtree, so the
            // first match in visual order wins, and null comes back when nothing matches.
            if (obj != null)
            {
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    var child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
                    if (child != null && child is T result)
                    {
                        return result;
                    }
                    var childOfChild = FindVisualChild<T>(child);
                    if (childOfChild != null)
                    {
                        return childOfChild;
                    }
                }
            }
            return null;
        }

        private void BtnSortMenu_Click(object sender, RoutedEventArgs e)
        {
            // Assigning PlacementTarget anchors the menu to the button, so a left click opens it
            // there.
            if (sender is System.Windows.Controls.Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        private void SortByField_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag names the column; three labels are mapped to the item property
            // names they sort by, and any other tag is used as the property name unchanged.
            if (sender is System.Windows.Controls.MenuItem mi && mi.Tag is string field)
            {
                try
                {
                    // dynamic gives access to CurrentInvoiceItems and its Count, Clear and Add
                    // members without static typing; any runtime binding or reflection failure
                    // ends in the empty catch and leaves the items as they were.
                    dynamic vm = this.ViewModel;
                    dynamic items = vm.CurrentInvoiceItems;
                    if (items == null) return;
                    if (items.Count == 0) return;

                    // The items are copied first because the source collection is cleared before
                    // it is refilled in sorted order.
                    var list = new List<object>();
                    foreach (var item in items) list.Add(item);
                    var propertyName = field switch
                    {
                        "Leistung" => "LeistungText",
                        "Anzahl" => "Menge",
                        "Preis" => "Einzelpreis",
                        _ => field
                    };

                    // Sort keys are strings, so numbers are zero-padded to a fixed width to
                    // compare like numbers: 2 and 10 become "00000002.00" and "00000010.00", and 2
                    // comes first.
                    var sorted = list.OrderBy(x =>
                    {
                        // Read by reflection per item; a missing property gives null, which ends
                        // up as an empty key and sorts first.
                        var val = x.GetType().GetProperty(propertyName)?.GetValue(x, null);
                        if (propertyName == "Menge" || propertyName == "Faktor" || propertyName == "Einzelpreis")
                        {
                            return Convert.ToDouble(val ?? 0).ToString("00000000.00");
                        }
                        else if (propertyName == "Ziffer")
                        {
                            double dVal;
                            // Ziffer values are parsed with comma turned into a dot; a value that
                            // does not parse falls through and sorts by its raw text.
                            if (val is string zifferStr && double.TryParse(zifferStr.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dVal))
                                return dVal.ToString("00000000.00");
                        }
                        return val?.ToString() ?? "";
                    }).ToList();

                    // OrderBy is stable and always ascending, so rows with equal keys keep their
                    // order and clicking the same field again does not reverse it.
                    items.Clear();
                    foreach (var s in sorted) items.Add(s);
                }
                catch (Exception) { }
            }
        }

        // ==============================================================
        // INFOBAR: Popup-Banner + Schließen-Button
        // ==============================================================

        /// <summary>
        /// Sobald deine Card (Patient/Details/Diagnose) neu geladen wird, prüfen: Wenn sich der
        /// Warnungstext gegenüber _dismissedWarnings nicht geändert hat, Banner schließen lassen.
        /// </summary>
        private void InfoBar_Loaded(object sender, RoutedEventArgs e)
        {
            // Bei neuer Invoice (EditRequest): DismissedWarnings zurücksetzen, sonst werden neue
            // Warnungen von vorherigen Rechnungen unterdrückt.
            if (ViewModel?.SelectedInvoice != null && !ReferenceEquals(ViewModel.SelectedInvoice, _currentInvoiceRef))
            {
                // A different SelectedInvoice reference resets the dismissals; a null
                // SelectedInvoice keeps the current set and reference.
                _currentInvoiceRef = ViewModel.SelectedInvoice;
                _dismissedWarnings.Clear();
            }

            if (sender is Wpf.Ui.Controls.InfoBar ib)
            {
                // Bereits geschlossene Warnungen unterdrücken
                if (!string.IsNullOrEmpty(ib.Message) && _dismissedWarnings.Contains(ib.Message))
                {
                    ib.IsOpen = false;
                    ib.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ib.IsOpen = true;
                    ib.Visibility = Visibility.Visible;
                }
                var descriptor =
                    System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                        Wpf.Ui.Controls.InfoBar.IsOpenProperty, typeof(Wpf.Ui.Controls.InfoBar));
                if (descriptor != null)
                {
                    // Loaded can fire several times for one bar, so the handler is removed before
                    // it is added to keep it attached only once.
                    descriptor.RemoveValueChanged(ib, InfoBar_IsOpenChanged);
                    descriptor.AddValueChanged(ib, InfoBar_IsOpenChanged);
                }
            }
        }

        private void InfoBar_IsOpenChanged(object sender, EventArgs e)
        {
            // Only a transition to closed with a non-empty message is recorded; reopening does not
            // remove the message from the set.
            if (sender is Wpf.Ui.Controls.InfoBar ib && !ib.IsOpen && !string.IsNullOrEmpty(ib.Message))
            {
                _dismissedWarnings.Add(ib.Message);
                ib.Visibility = Visibility.Collapsed;
            }
        }

        private void InfoBar_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is Wpf.Ui.Controls.InfoBar ib)
            {
                // Detaches the IsOpen listener so the page's handler is not left attached to a bar
                // that has left the tree.
                var descriptor =
                    System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                        Wpf.Ui.Controls.InfoBar.IsOpenProperty, typeof(Wpf.Ui.Controls.InfoBar));
                if (descriptor != null)
                    descriptor.RemoveValueChanged(ib, InfoBar_IsOpenChanged);
            }
        }

        private void RootMainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Positions are recalculated on resize only while the dropdown overlay is shown.
            if (ArchiveDropdownOverlay?.Visibility == Visibility.Visible)
            {
                UpdateArchiveOverlayPositions();
            }
        }

        private void ArchiveDropdownOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool isVisible && isVisible)
            {
                // Deferred to Loaded priority so layout has run and the header's ActualWidth and
                // ActualHeight are valid when the positions are computed.
                Dispatcher.BeginInvoke(new Action(UpdateArchiveOverlayPositions), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private void ArchivePreviewCard_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool isVisible && isVisible)
            {
                // Runs right away, relying on the header layout already being in place.
                UpdateArchiveOverlayPositions();
            }
        }

        private void UpdateArchiveOverlayPositions()
        {
            try
            {
                // Any missing element ends the method silently, and so does any exception below.
                if (ArchivHeaderGrid == null || RootMainGrid == null || ArchiveDropdownCard == null || ArchivePreviewCard == null)
                    return;

                // Position relativ zur Wurzel (RootMainGrid) berechnen
                var headerPos = ArchivHeaderGrid.TranslatePoint(new Point(0, ArchivHeaderGrid.ActualHeight + 4), RootMainGrid);

                // The card is at least 260 wide and otherwise matches the header width.
                double cardWidth = Math.Max(260, ArchivHeaderGrid.ActualWidth);
                ArchiveDropdownCard.Width = cardWidth;
                ArchiveDropdownCard.Margin = new Thickness(headerPos.X, headerPos.Y, 0, 0);

                // Vorschaukärtchen neben dem Archiv-Panel
                double previewW = ArchivePreviewCard.Width > 0 ? ArchivePreviewCard.Width : 440;
                double previewX = headerPos.X + cardWidth + 16;

                // Example: header X 300 and width 200 give card width 260 and previewX 576; with a
                // 440 preview and a 900 root, 576+440+16 = 1032 overflows, so previewX = Max(324,
                // 444) = 444.
                if (RootMainGrid.ActualWidth > 0 && (previewX + previewW + 16) > RootMainGrid.ActualWidth)
                {
                    previewX = Math.Max(headerPos.X + 24, RootMainGrid.ActualWidth - previewW - 16);
                }

                // The preview sits 24 above the dropdown's top but never closer than 16 to the
                // root's top edge.
                double previewY = Math.Max(16, headerPos.Y - 24);
                ArchivePreviewCard.Margin = new Thickness(previewX, previewY, 0, 0);
            }
            catch
            {
                // Silent fail
            }
        }

        private void ArchiveDropdownBackdrop_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A backdrop click closes one layer at a time: the open preview first, and the archive
            // dropdown only when no preview is open.
            e.Handled = true;
            if (this.ViewModel != null)
            {
                if (this.ViewModel.IsArchivePreviewOpen)
                {
                    this.ViewModel.IsArchivePreviewOpen = false;
                }
                else
                {
                    this.ViewModel.IsPatientArchiveVisible = false;
                }
            }
        }

        private void ArchiveDropdownCard_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marked handled so clicks inside the dropdown card stop bubbling and do not reach
            // handlers on its ancestor elements.
            e.Handled = true;
        }

        private void ArchivePreviewCard_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Same as the dropdown card: clicks on the preview card stop here and do not bubble
            // further up.
            e.Handled = true;
        }
    }
}
