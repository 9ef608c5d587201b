using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;

namespace PraxismanagerV2
{
    public partial class App
    {
        // appointments: the calendar page (week, month, list, courses, rooms, online bookings) and
        // the HOLI therapy-plan page with their view models. One calendar view model serves the
        // whole program, so other pages can prefill a new appointment before navigating there;
        // the windows are created by the view model and pages that open them.
        static partial void ConfigureAppointmentsServices(IServiceCollection services)
        {
            services.AddSingleton<AppointmentsViewModel>();
            services.AddSingleton<AppointmentsPage>();
            services.AddSingleton<HoliViewModel>();
            services.AddSingleton<HoliPage>();
        }
    }
}
