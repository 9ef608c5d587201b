/*
 * Code-behind for an ICD-10 search box. Typing forwards the text to the IcdSearchViewModel in the
 * DataContext, the arrow keys move through the result list while its popup is open, and Enter or a
 * click on a result commits that code. Committing calls the view model's CommitSelection and, when
 * CommitToInvoices is true (the default), first passes the code to the InvoicesViewModel resolved
 * from the application's service provider. Every handler does nothing when the DataContext is not
 * an IcdSearchViewModel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PraxismanagerV2.ViewModels;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.Views.Controls
{
    public partial class IcdSearchControl : UserControl
    {
        public bool CommitToInvoices
        {
            get { return (bool)GetValue(CommitToInvoicesProperty); }
            set { SetValue(CommitToInvoicesProperty, value); }
        }

        /// <summary>
        /// Defaults to true, so a placed control hands selections to
        /// InvoicesViewModel.CommitDiagnose unless it is set to false.
        /// </summary>
        public static readonly DependencyProperty CommitToInvoicesProperty =
            DependencyProperty.Register(nameof(CommitToInvoices), typeof(bool), typeof(IcdSearchControl), new PropertyMetadata(true));

        public IcdSearchControl()
        {
            InitializeComponent();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DataContext is IcdSearchViewModel vm)
                vm.TriggerSearch(SearchBox.Text);
        }

        private void SearchBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (DataContext is IcdSearchViewModel vm)
            {
                if (e.Key == System.Windows.Input.Key.Down && vm.IsPopupOpen && ResultsList.Items.Count > 0)
                {
                    // Clamped to the last item; with nothing selected (index -1), the first Down
                    // selects index 0.
                    ResultsList.SelectedIndex = Math.Min(ResultsList.SelectedIndex + 1, ResultsList.Items.Count - 1);
                    ResultsList.ScrollIntoView(ResultsList.SelectedItem);
                    // Marking the key handled stops it from reaching the TextBox itself.
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Up && vm.IsPopupOpen && ResultsList.Items.Count > 0)
                {
                    // The lower bound of 0 means Up with nothing selected also lands on the first
                    // item.
                    ResultsList.SelectedIndex = Math.Max(ResultsList.SelectedIndex - 1, 0);
                    ResultsList.ScrollIntoView(ResultsList.SelectedItem);
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Enter && vm.IsPopupOpen)
                {
                    // Enter with no result selected falls through unhandled.
                    if (ResultsList.SelectedItem is Icd10Code selected)
                    {
                        if (CommitToInvoices)
                            App.Services.GetRequiredService<InvoicesViewModel>().CommitDiagnose(selected);
                        vm.CommitSelection(selected);
                        e.Handled = true;
                    }
                }
            }
        }

        private void ResultsList_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element, such as a text block inside
            // the template, to its ListBoxItem; clicks in the list outside any item give null and
            // are ignored.
            if (ItemsControl.ContainerFromElement(ResultsList, e.OriginalSource as DependencyObject) is ListBoxItem item)
            {
                if (item.DataContext is Icd10Code selected)
                {
                    if (DataContext is IcdSearchViewModel vm)
                    {
                        if (CommitToInvoices)
                            App.Services.GetRequiredService<InvoicesViewModel>().CommitDiagnose(selected);
                        vm.CommitSelection(selected);
                    }
                }
            }
        }
    }
}
