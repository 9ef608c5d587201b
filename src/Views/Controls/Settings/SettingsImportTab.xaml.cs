/*
 * Code-behind for the import settings tab; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace PraxismanagerV2.Views.Controls.Settings
{
    public partial class SettingsImportTab : UserControl
    {
        public SettingsImportTab()
        {
            InitializeComponent();
        }
    }
}
