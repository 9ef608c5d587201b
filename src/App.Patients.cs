using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;

namespace PraxismanagerV2
{
    public partial class App
    {
        // patients: the patient file page the navigation opens and its view model, which the other
        // pages hand patients to (OpenPatientDirectly, OpenPatientDirectlyByIdAsync).
        static partial void ConfigurePatientsServices(IServiceCollection services)
        {
            services.AddSingleton<PatientsViewModel>();
            services.AddSingleton<PatientsPage>();
        }
    }
}
