using System.Windows;
using System.Windows.Controls;
using PraxismanagerV2.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.Views.Controls.Settings;

public partial class SettingsAuditTab : UserControl
{
    public SettingsAuditTab()
    {
        InitializeComponent();

        var vm = App.Services.GetRequiredService<AuditViewModel>();
        DataContext = vm;

        // Loaded fires again each time the tab re-enters the visual tree, so the log reloads on
        // every display.
        Loaded += async (s, e) => await vm.LoadDataAsync();
    }
}
