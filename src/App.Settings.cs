using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;

namespace PraxismanagerV2
{
    public partial class App
    {
        // settings: the settings page the navigation opens, its view model (one instance, which
        // the tabs share as their DataContext) and the import from other practice programs.
        static partial void ConfigureSettingsServices(IServiceCollection services)
        {
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<SettingsPage>();
            services.AddSingleton<IForeignSystemImportService, ForeignSystemImportService>();
        }
    }
}
