/*
 * Code-behind for the file tags settings tab; it only loads its XAML.
 */
using System.Windows.Controls;

namespace PraxismanagerV2.Views.Controls.Settings;

public partial class SettingsAktenTagsTab : UserControl
{
    public SettingsAktenTagsTab()
    {
        InitializeComponent();
    }
}
