using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;

namespace PraxismanagerV2
{
    public partial class App
    {
        // appointments: the calendar page (week, month, list, courses, rooms, online bookings) and
        // its view model. One calendar view model serves the whole program, so other pages can
        // prefill a new appointment before navigating there; the windows are created by the view
        // model and the page that open them.
        static partial void ConfigureAppointmentsCalendarServices(IServiceCollection services)
        {
            services.AddSingleton<AppointmentsViewModel>();
            services.AddSingleton<AppointmentsPage>();
        }
    }
}
