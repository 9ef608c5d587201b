/*
 * Converts text to visibility for bindings and hosts the audit view model on a page. The view
 * model becomes the data context before the markup is built, and its load command runs on every
 * Loaded event when CanExecute allows.
 */
using PraxismanagerV2.ViewModels.Pages;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Pages
{
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => string.IsNullOrWhiteSpace(value?.ToString()) ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// AuditPage.xaml.cs — Admin page for the Activity Log / Audit Trail.
    /// </summary>
    public partial class AuditPage : Page, INavigableView<AuditViewModel>
    {
        public AuditViewModel ViewModel { get; }

        public AuditPage(AuditViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = ViewModel;

            InitializeComponent();

            // WPF can raise Loaded again when the page re-enters the visual tree, so data is
            // reloaded on each visit.
            Loaded += (s, e) =>
            {
                if (ViewModel.LoadDataCommand.CanExecute(null))
                    ViewModel.LoadDataCommand.Execute(null);
            };
        }
    }
}
