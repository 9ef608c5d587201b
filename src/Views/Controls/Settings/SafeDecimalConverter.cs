/*
 * Turns numbers into text for WPF bindings and back, and drives a settings tab for pass-card
 * templates. SafeDecimalConverter shows decimals and doubles in German number format and reads
 * typed text back into a decimal, falling back to zero. SafeIntConverter does the same for
 * integers, with a fallback of 10. The tab takes an InvoicesViewModel from the service container
 * as its data context, loads the pass-card catalog when it is loaded, and saves the templates when
 * it is unloaded or when Enter is pressed in a numeric box. Its quick-search box and list act as a
 * dropdown, driven by keyboard and mouse, whose choice goes to CommitPassCardTemplateLeistung.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.Views.Controls.Settings
{
    public class SafeDecimalConverter : IValueConverter
    {
        /// <summary>
        /// Output always uses de-DE, whatever culture WPF passes in, so 1234.5 with the default
        /// format shows as 1.234,50.
        /// </summary>
        private static readonly CultureInfo DeCulture = CultureInfo.GetCultureInfo("de-DE");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter parameter is a .NET numeric format string; without one, two decimals
            // with group separators are shown.
            string format = parameter as string ?? "N2";
            if (value is decimal decVal)
            {
                return decVal.ToString(format, DeCulture);
            }
            if (value is double dblVal)
            {
                return dblVal.ToString(format, DeCulture);
            }
            // Null and any type other than decimal or double, an int included, are shown as zero
            // in the requested format, for example 0,00.
            return decimal.Zero.ToString(format, DeCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack never throws: null, blank or unparsable text all yield zero, so the
            // bound source always receives a number.
            string? str = value as string;
            if (str == null)
            {
                return decimal.Zero;
            }

            // A typed euro sign is dropped before parsing, so "12,50 €" is read like "12,50".
            string cleaned = str.Replace("€", "").Trim();
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                return decimal.Zero;
            }

            // Robust handling of both comma and dot inputs
            if (cleaned.Contains('.') && cleaned.Contains(','))
            {
                // When both separators appear, dots are taken as German thousands separators and
                // the comma as the decimal point: "1.234,56" becomes "1234.56" and parses as
                // 1234.56.
                cleaned = cleaned.Replace(".", "").Replace(",", ".");
            }
            else
            {
                // With at most one kind of separator, a comma becomes a dot and a lone dot stays
                // the decimal point, so "1,5" and "1.5" both give 1.5, while "1.234" gives 1.234.
                cleaned = cleaned.Replace(",", ".");
            }

            // The invariant culture matches the text here, because the text has been normalised to
            // a dot decimal point above.
            if (decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsed))
            {
                return parsed;
            }

            return decimal.Zero;
        }
    }

    public class SafeIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int intVal)
            {
                return intVal.ToString(CultureInfo.InvariantCulture);
            }
            // A source value that is not an int is shown as 10, the same fallback that ConvertBack
            // uses.
            return "10";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only whole numbers of at least 2 are accepted. "1", "0", "abc" or an empty box all
            // write 10 back to the source, while " 5 " gives 5.
            if (value is string str && int.TryParse(str.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) && parsed >= 2)
            {
                return parsed;
            }
            return 10;
        }
    }

    public partial class SettingsPassCardsTab : System.Windows.Controls.UserControl
    {
        public SettingsPassCardsTab()
        {
            InitializeComponent();

            // The view model lookup and the load and save hooks are skipped in the designer.
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {
                // If App.Services is null, vm stays null, the tab has no data context, and both
                // handlers below do nothing.
                var vm = App.Services?.GetRequiredService<ViewModels.Pages.InvoicesViewModel>();
                DataContext = vm;

                Loaded += async (_, _) =>
                {
                    if (vm != null)
                    {
                        // Loading waits until the control is shown, and this handler runs again
                        // each time the tab is loaded.
                        await vm.EnsurePassCardCatalogLoadedAsync();
                    }
                };

                Unloaded += (_, _) =>
                {
                    if (vm != null)
                    {
                        // Leaving the tab stores the templates, so edits reach the settings even
                        // without pressing Enter.
                        vm.SavePassCardTemplatesToSettings();
                    }
                };
            }
        }

        private void NumericTextBox_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                // SelectAll is queued on the dispatcher instead of being called directly, so it
                // runs after the focus change has finished and the whole number is selected for
                // overwriting.
                tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()));
            }
        }

        private void NumericTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                if (sender is System.Windows.Controls.TextBox tb)
                {
                    // Enter pushes the box's text to the source before the templates are saved, so
                    // the save sees the value just typed.
                    tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
                    if (DataContext is ViewModels.Pages.InvoicesViewModel vm)
                    {
                        vm.SavePassCardTemplatesToSettings();
                    }
                    // Marking the key handled keeps Enter from going on to the TextBox and later
                    // handlers.
                    e.Handled = true;
                }
            }
        }

        private void TxtPassCardTemplateSchnellsuche_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Focusing the search box again reopens the result popup only when there is search
            // text to show results for.
            if (DataContext is ViewModels.Pages.InvoicesViewModel vm
                && !string.IsNullOrWhiteSpace(vm.PassCardTemplateLeistungSearchText))
            {
                vm.IsPassCardTemplateLeistungPopupOpen = true;
            }
        }

        private void TxtPassCardTemplateSchnellsuche_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (DataContext is not ViewModels.Pages.InvoicesViewModel vm) return;

            if (e.Key == System.Windows.Input.Key.Down)
            {
                if (!vm.IsPassCardTemplateLeistungPopupOpen)
                {
                    // The first Down only opens the dropdown and, if nothing is selected, selects
                    // the first entry; later presses move through the list.
                    vm.OpenPassCardTemplateLeistungDropdown();
                    if (ListPassCardTemplateSchnellsuche.Items.Count > 0)
                    {
                        if (ListPassCardTemplateSchnellsuche.SelectedIndex < 0)
                            ListPassCardTemplateSchnellsuche.SelectedIndex = 0;
                        ListPassCardTemplateSchnellsuche.ScrollIntoView(ListPassCardTemplateSchnellsuche.SelectedItem);
                    }
                    e.Handled = true;
                }
                else
                {
                    if (ListPassCardTemplateSchnellsuche.Items.Count > 0)
                    {
                        // Down wraps around: with 3 items, index 2 goes back to 0, and an index of
                        // -1 becomes 0.
                        if (ListPassCardTemplateSchnellsuche.SelectedIndex < ListPassCardTemplateSchnellsuche.Items.Count - 1)
                            ListPassCardTemplateSchnellsuche.SelectedIndex++;
                        else
                            ListPassCardTemplateSchnellsuche.SelectedIndex = 0;

                        ListPassCardTemplateSchnellsuche.ScrollIntoView(ListPassCardTemplateSchnellsuche.SelectedItem);
                    }
                    e.Handled = true;
                }
            }
            else if (e.Key == System.Windows.Input.Key.Up && vm.IsPassCardTemplateLeistungPopupOpen)
            {
                if (ListPassCardTemplateSchnellsuche.Items.Count > 0)
                {
                    // Up wraps the other way: from index 0 or -1 it jumps to the last item, for
                    // example index 2 of 3.
                    if (ListPassCardTemplateSchnellsuche.SelectedIndex > 0)
                        ListPassCardTemplateSchnellsuche.SelectedIndex--;
                    else
                        ListPassCardTemplateSchnellsuche.SelectedIndex = ListPassCardTemplateSchnellsuche.Items.Count - 1;

                    ListPassCardTemplateSchnellsuche.ScrollIntoView(ListPassCardTemplateSchnellsuche.SelectedItem);
                }
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Enter && vm.IsPassCardTemplateLeistungPopupOpen)
            {
                // Enter commits the highlighted entry, or the first entry if none is highlighted.
                // With an empty list nothing is committed and Enter is not marked handled.
                var selected = ListPassCardTemplateSchnellsuche.SelectedItem as Core.Models.LeistungItem
                               ?? (ListPassCardTemplateSchnellsuche.Items.Count > 0 ? ListPassCardTemplateSchnellsuche.Items[0] as Core.Models.LeistungItem : null);
                if (selected != null)
                {
                    vm.CommitPassCardTemplateLeistung(selected);
                    e.Handled = true;
                }
            }
            else if (e.Key == System.Windows.Input.Key.Escape && vm.IsPassCardTemplateLeistungPopupOpen)
            {
                // Escape only closes the popup; the search text is not touched here.
                vm.IsPassCardTemplateLeistungPopupOpen = false;
                e.Handled = true;
            }
        }

        private void ListPassCardTemplateSchnellsuche_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DataContext is not ViewModels.Pages.InvoicesViewModel vm) return;

            var dep = e.OriginalSource as System.Windows.DependencyObject;
            // A click can land on an element inside an item, so the visual tree is walked up to
            // the enclosing ListBoxItem. Clicks outside any item find none and commit nothing.
            while (dep != null && dep is not System.Windows.Controls.ListBoxItem)
            {
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            }

            if (dep is System.Windows.Controls.ListBoxItem item && item.DataContext is Core.Models.LeistungItem li)
            {
                vm.CommitPassCardTemplateLeistung(li);
            }
        }
    }
}
