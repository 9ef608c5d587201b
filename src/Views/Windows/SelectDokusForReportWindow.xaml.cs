/*
 * Code-behind for a report document selection dialog that only builds its view and binds the given
 * view model as data context.
 */
using Wpf.Ui.Controls;
using PraxismanagerV2.ViewModels.Windows;

namespace PraxismanagerV2.Views.Windows
{
    public partial class SelectDokusForReportWindow : FluentWindow
    {
        public SelectDokusForReportWindow(SelectDokusForReportViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
