using System.IO;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services;

/// <summary>
/// Bringt die lokale Ordnerstruktur der Daten beim Start auf den aktuellen Stand.
/// </summary>
public static class LegacyMigrationService
{
    public static void MigrateDataStructure()
    {
        string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
        Directory.CreateDirectory(Path.Combine(appData, "Database"));
        Directory.CreateDirectory(Path.Combine(appData, "received_backups"));
        // Beschädigte oder fehlende Einstellungen aus .bak oder dem letzten Backup zurückholen.
        SafeFile.EnsureSettingsValid();
    }
}
