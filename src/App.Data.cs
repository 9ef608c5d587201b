using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Services;

namespace PraxismanagerV2
{
    public partial class App
    {
        // data: the database (local SQLite or PostgreSQL cloud), its audit log, the settings file,
        // backup and restore, the migration from the old database and the dunning assistant.
        static partial void ConfigureDataServices(IServiceCollection services)
        {
            services.AddSingleton<IAuditLogService, AuditLogService>();
            services.AddSingleton<IDatabaseService, DatabaseService>();
            services.AddSingleton<ISettingsService, SettingsService>();
            services.AddSingleton<IBackupService, BackupService>();
            services.AddSingleton<IDataMigrationService, DataMigrationService>();
            services.AddSingleton<DunningAssistantService>();
        }
    }
}
