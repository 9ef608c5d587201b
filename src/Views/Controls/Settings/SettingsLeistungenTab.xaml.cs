/*
 * Code-behind for the services settings tab. It loads its layout and, at runtime only, takes its
 * view model from the application's service provider.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;

namespace PraxismanagerV2.Views.Controls.Settings
{
    public partial class SettingsLeistungenTab : UserControl
    {
        public SettingsLeistungenTab()
        {
            InitializeComponent();
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {
                // GetRequiredService throws if the view model is not registered, while a null
                // provider leaves DataContext null.
                DataContext = App.Services?.GetRequiredService<GebuehViewModel>();
            }
        }
    }
}
