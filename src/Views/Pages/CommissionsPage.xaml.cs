/*
 * Binds the commissions view model as the page's data context and reruns its load command on each
 * Loaded event when CanExecute allows. Two handlers work together so that entering a TextBox, by
 * Tab or by a first click, selects all of its text.
 */
using System.Windows;
using System.Windows.Controls;
using PraxismanagerV2.ViewModels.Pages;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Pages
{
    public partial class CommissionsPage : Page, INavigableView<CommissionsViewModel>
    {
        public CommissionsViewModel ViewModel { get; }

        public CommissionsPage(CommissionsViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = ViewModel;
            InitializeComponent();

            Loaded += (s, e) =>
            {
                if (ViewModel.LoadDataCommand.CanExecute(null))
                    ViewModel.LoadDataCommand.Execute(null);
            };
        }

        // ==================== TextBox UX: seleziona tutto al focus ====================
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
                Dispatcher.BeginInvoke(() => tb.SelectAll(),
                    System.Windows.Threading.DispatcherPriority.Input);
        }

        private void TextBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox tb) return;
            // When the box has no focus yet, the click is swallowed and focus is set directly,
            // which fires GotFocus and selects everything. A second click into the focused box
            // places the caret as usual.
            if (!tb.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                tb.Focus();
            }
        }
    }
}
