/*
 * Initializes the tab and, on each Loaded, shows ToastCard only while AppSession.IsUltra is true,
 * collapsing it otherwise.
 */
using System.Windows.Controls;
using System.Windows;
using Wpf.Ui.Controls;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Core;

namespace PraxismanagerV2.Views.Controls.Settings
{
    public partial class SettingsSystemTab : UserControl
    {
        public SettingsSystemTab()
        {
            InitializeComponent();
            Loaded += (s, e) =>
                ToastCard.Visibility = AppSession.IsUltra ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
