using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;

namespace PraxismanagerV2
{
    public partial class App
    {
        // appointments: the HOLI therapy-plan page with its view model; the calendar page and its
        // view model are registered in App.Appointments.Calendar.cs.
        static partial void ConfigureAppointmentsServices(IServiceCollection services)
        {
            services.AddSingleton<HoliViewModel>();
            services.AddSingleton<HoliPage>();
            ConfigureAppointmentsCalendarServices(services);
        }

        /// <summary>Registrations of the calendar page and view model (App.Appointments.Calendar.cs).</summary>
        static partial void ConfigureAppointmentsCalendarServices(IServiceCollection services);
    }
}
