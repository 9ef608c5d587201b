using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;

namespace PraxismanagerV2
{
    public partial class App
    {
        // overview: the pages the navigation opens (Dashboard, Aufgaben, Medikamente, Statistik,
        // Addons, Team-Chat, Änderungsprotokoll) with their view models.
        static partial void ConfigureOverviewServices(IServiceCollection services)
        {
            services.AddSingleton<DashboardViewModel>();
            services.AddSingleton<DashboardPage>();
            services.AddSingleton<TodosViewModel>();
            services.AddSingleton<TodosPage>();
            services.AddSingleton<MedicationsViewModel>();
            services.AddSingleton<MedicationsPage>();
            services.AddSingleton<StatisticsViewModel>();
            services.AddSingleton<StatisticsPage>();
            services.AddSingleton<AnamneseInboxViewModel>();
            services.AddSingleton<AnamneseInboxPage>();
            services.AddSingleton<ChatViewModel>();
            services.AddSingleton<ChatPage>();
            services.AddSingleton<AuditViewModel>();
            services.AddSingleton<AuditPage>();
        }
    }
}
