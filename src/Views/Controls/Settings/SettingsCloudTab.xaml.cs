/*
 * Code-behind for the cloud settings tab; it only initializes its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace PraxismanagerV2.Views.Controls.Settings;

public partial class SettingsCloudTab : UserControl
{
    public SettingsCloudTab()
    {
        InitializeComponent();
    }
}
