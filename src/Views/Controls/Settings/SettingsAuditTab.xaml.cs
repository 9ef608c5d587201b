using System.Windows;
using System.Windows.Controls;
using PraxismanagerV2.Views.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.Views.Controls.Settings;

public partial class SettingsAuditTab : UserControl
{
    public SettingsAuditTab()
    {
        InitializeComponent();

        // The audit page (log list and hash-chain check) brings its own view model and reloads
        // the log each time it is shown.
        AuditFrame.Content = App.Services.GetRequiredService<AuditPage>();
    }
}
