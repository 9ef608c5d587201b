using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;

namespace PraxismanagerV2
{
    public partial class App
    {
        // billing: the pages the navigation opens (Rechnung schreiben, Buchhaltung, Provisionen &
        // Einnahmen) with their view models; the windows are created by the view models that open them.
        static partial void ConfigureBillingServices(IServiceCollection services)
        {
            services.AddSingleton<InvoicesViewModel>();
            services.AddSingleton<InvoicesPage>();
            services.AddSingleton<AccountingViewModel>();
            services.AddSingleton<AccountingPage>();
            services.AddSingleton<CommissionsViewModel>();
            services.AddSingleton<CommissionsPage>();
            services.AddSingleton<GebuehViewModel>();
        }
    }
}
