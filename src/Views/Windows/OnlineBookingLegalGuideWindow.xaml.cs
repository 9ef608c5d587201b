/*
 * Shows a static guide window whose only action is closing it.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows
{
    public partial class OnlineBookingLegalGuideWindow : FluentWindow
    {
        public OnlineBookingLegalGuideWindow()
        {
            InitializeComponent();

            // It is centered on the main window only if that window exists, is not this window,
            // and is visible. Otherwise it is centered on the screen with no owner.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this && Application.Current.MainWindow.IsVisible)
            {
                Owner = Application.Current.MainWindow;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
