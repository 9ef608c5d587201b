/*
 * Only initializes the tab's XAML components; it adds no handlers or logic of its own.
 */
using System.Windows.Controls;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Controls.Settings
{
    public partial class SettingsUsersTab : UserControl
    {
        public SettingsUsersTab()
        {
            InitializeComponent();
        }
    }
}
