using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Services;

namespace PraxismanagerV2
{
    public partial class App
    {
        // online: e-mail, SMS, Apple calendar, remote contracts (started by the main window after
        // login, as are the appointment reminders).
        static partial void ConfigureOnlineServices(IServiceCollection services)
        {
            services.AddSingleton<IEmailService, EmailService>();
            services.AddSingleton<ISmsService, SmsService>();
            services.AddSingleton<IAppleCalendarService, AppleCalendarService>();
            services.AddSingleton<ContractRemoteService>();
            services.AddSingleton<AppointmentReminderService>();
        }
    }
}
