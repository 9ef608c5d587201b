/*
 * Provides an EF Core context over a SQLite fee catalogue kept in the user's application data
 * folder. Before a context is configured, GetValidDatabasePath makes sure that file exists: it
 * copies the catalogue shipped beside the program, or builds it from a SQL script if none is
 * shipped. When the shipped file is newer than the user copy, it replaces the user copy while
 * carrying over user-added rows and the prices of standard rows. It also adds a Profil column to
 * older files. A static flag lets later calls skip this work once a call has finished.
 */
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Models;
using System;
using System.IO;

namespace PraxismanagerV2.Core.Models;

public class GebuehDbContext : DbContext
{
    /// <summary>
    /// Rows of the GebuehCodes table, which is also the table that the raw SQL in
    /// GetValidDatabasePath reads and writes.
    /// </summary>
    public DbSet<GebuehCode> GebuehCodes { get; set; } = null!;

    /// <summary>
    /// Shared by every context instance. It is set only at the very end of GetValidDatabasePath, so
    /// a call that throws before then leaves it false and the next call repeats the setup.
    /// </summary>
    private static bool _isInitialized = false;

    /// <summary>
    /// Adds the Profil column with default 'Standard' when an older file lacks it, so existing rows
    /// then read as 'Standard'. Any error is swallowed.
    /// </summary>
    private static void EnsureProfilColumn(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        try {
            using var checkCmd = conn.CreateCommand();
            checkCmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('GebuehCodes') WHERE name = 'Profil';";
            var exists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
            if (!exists) {
                using var alterCmd = conn.CreateCommand();
                alterCmd.CommandText = "ALTER TABLE GebuehCodes ADD COLUMN Profil TEXT DEFAULT 'Standard';";
                alterCmd.ExecuteNonQuery();
            }
        } catch { } // Falls die Spalte exakt in diesem Augenblick entsteht
    }


    /// <summary>
    /// Returns the catalogue path under the application data folder, creating, copying, merging or
    /// upgrading the file as needed on the first successful call.
    /// </summary>
    public static string GetValidDatabasePath()
    {
        string safeDbDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "SystemDB");
        // The folder is created before the flag check, so even later calls recreate it if it has
        // been deleted.
        if (!Directory.Exists(safeDbDirectory))
            Directory.CreateDirectory(safeDbDirectory);

        string safeDbPath = Path.Combine(safeDbDirectory, "gebueh.db");
        string sourceDbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gebueh.db");

        // After one completed setup, only the path is returned and no file or schema work runs.
        if (_isInitialized)
            return safeDbPath;

        // 1. Initialisierung: Datei existiert noch nicht im AppData -> Blind aus dem Installer-Ordner kopieren
        if (!File.Exists(safeDbPath))
        {
            if (File.Exists(sourceDbPath))
            {
                // SetAttributes to Normal clears attributes such as read-only that were carried
                // over from the installation folder.
                File.Copy(sourceDbPath, safeDbPath, true);
                File.SetAttributes(safeDbPath, FileAttributes.Normal);
            }
            else
            {
                // Without an installed catalogue file, it is built from the SQL script beside the program.
                try { CatalogSeed.CreateFromScript(safeDbPath, "gebueh.sql"); } catch { }
            }
        }
        // 2. Nutzer-Datei existiert: Prüfe, ob unser Installer neuere/bessere Fallback-Daten enthält
        else if (File.Exists(sourceDbPath))
        {
            var sourceTime = File.GetLastWriteTimeUtc(sourceDbPath);
            // Example: a shipped file written 3 seconds after the user file starts the merge,
            // while one written 1 second after does not, which absorbs small timestamp differences
            // between file systems.
            var safeTime = File.GetLastWriteTimeUtc(safeDbPath);

            // Wenn die Installer-Datei mehr als 2 Sekunden neuer ist als die Nutzer-Datei:
            // Intelligenten Merge starten, um User-Customs (IsCustom = 1) in die neue DB hinüberzuretten.
            if (sourceTime > safeTime.AddSeconds(2))
            {
                // An exception before the copy leaves the user file untouched. One after it
                // restores the user file from the backup taken just before the copy.
                string backupDbPath = safeDbPath + ".bak";
                // Tells the catch block whether the user file was already replaced and must be
                // restored from the backup.
                bool userDbOverwritten = false;
                try
                {
                    // Keyed by Ziffer, so if two standard rows share a Ziffer only the last one
                    // read is kept for the price update.
                    var globalCodesUser = new System.Collections.Generic.Dictionary<string, GebuehCode>();
                    var customCodesUser = new System.Collections.Generic.List<GebuehCode>();

                    // A) Lese alle Werte aus der alten Nutzer-DB im AppData aus
                    using (var userConn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={safeDbPath}"))
                    {
                        userConn.Open();
                        using (var cmd = userConn.CreateCommand())
                        {
                            // Debug-Ping
                            try
                            {
                                // The SELECT below names Profil, so the column is added first.
                                // Without it, an older file would make the query throw, and the
                                // catch would leave the user file untouched.
                                EnsureProfilColumn(userConn);
                                var pingCmd = userConn.CreateCommand();
                                pingCmd.CommandText = "SELECT 1";
                                pingCmd.ExecuteNonQuery();
                            }
                            catch { }

                            // Explizite Spaltenabfrage, um EF und Schema-Konflikte abzufangen
                            cmd.CommandText = "SELECT Id, Ziffer, Leistung, Betrag, Faktor, IsCustom, Profil FROM GebuehCodes";
                            using var reader = cmd.ExecuteReader();
                            while (reader.Read())
                            {
                                var code = new GebuehCode
                                {
                                    Id = reader.GetInt32(0),
                                    Ziffer = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                    Leistung = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                    Betrag = reader.GetDouble(3),
                                    Faktor = reader.GetDouble(4),
                                    IsCustom = reader.GetBoolean(5),
                                    Profil = reader.IsDBNull(6) ? "Standard" : reader.GetString(6)
                                };

                                // Custom rows are later re-inserted whole, while standard rows
                                // only supply their prices to the new catalogue.
                                if (code.IsCustom) customCodesUser.Add(code);
                                else globalCodesUser[code.Ziffer] = code;
                            }
                        }
                    }

                    // B) WICHTIG: Verbindungs-Pool komplett leeren, um Datei-Locks vollständig aufzuheben
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

                    // C) Neue Installer-DB überspielen
                    File.Copy(safeDbPath, backupDbPath, true);
                    // Set only after the backup copy succeeds, so a restore is attempted only when
                    // a backup exists.
                    userDbOverwritten = true;
                    File.Copy(sourceDbPath, safeDbPath, true);
                    File.SetAttributes(safeDbPath, FileAttributes.Normal);

                    // D) Customs in die neue DB zurückschreiben und globale Preise aktualisieren (Merge)
                    using (var finalConn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={safeDbPath}"))
                    {
                        finalConn.Open();
                        
                        // Sicherstellen, dass die Profil-Spalte existiert
                        try {
                            // Same check as EnsureProfilColumn, but on the shipped file, because
                            // the INSERT below writes Profil.
                            var checkCmd = finalConn.CreateCommand();
                            checkCmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('GebuehCodes') WHERE name = 'Profil';";
                            var exists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                            if (!exists) {
                                checkCmd.CommandText = "ALTER TABLE GebuehCodes ADD COLUMN Profil TEXT DEFAULT 'Standard';";
                                checkCmd.ExecuteNonQuery();
                            }
                        } catch { }
                        
                        // All updates and inserts commit together. An exception before Commit
                        // disposes the transaction, which rolls it back, and the catch then
                        // restores the backup.
                        using var transaction = finalConn.BeginTransaction();
                        
                        // Aktualisiere globale Preise (die in der alten AppData standen) in der neuen DB
                        foreach (var g in globalCodesUser.Values)
                        {
                            using var cmd = finalConn.CreateCommand();
                            // Only standard rows with the same Ziffer get the user's old Betrag
                            // and Faktor. Leistung and Profil come from the new catalogue, and
                            // Ziffern that are missing there update nothing.
                            cmd.CommandText = "UPDATE GebuehCodes SET Betrag = @Betrag, Faktor = @Faktor WHERE Ziffer = @Ziffer AND IsCustom = 0";
                            cmd.Parameters.AddWithValue("@Betrag", g.Betrag);
                            cmd.Parameters.AddWithValue("@Faktor", g.Faktor);
                            cmd.Parameters.AddWithValue("@Ziffer", g.Ziffer);
                            cmd.ExecuteNonQuery();
                        }

                        // Übertrage User-Individualizierungen (IsCustom = 1)
                        foreach (var c in customCodesUser)
                        {
                            using var cmd = finalConn.CreateCommand();
                            // Id is left out, so the new file assigns fresh Ids to the custom
                            // rows. Their text, prices and profile are taken over unchanged.
                            cmd.CommandText = @"
                                INSERT INTO GebuehCodes (Ziffer, Leistung, Betrag, Faktor, IsCustom, Profil)
                                VALUES (@Ziffer, @Leistung, @Betrag, @Faktor, 1, @Profil)";
                            cmd.Parameters.AddWithValue("@Ziffer", c.Ziffer);
                            cmd.Parameters.AddWithValue("@Leistung", c.Leistung);
                            cmd.Parameters.AddWithValue("@Betrag", c.Betrag);
                            cmd.Parameters.AddWithValue("@Faktor", c.Faktor);
                            cmd.Parameters.AddWithValue("@Profil", c.Profil);
                            cmd.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }

                    // E) Zeitstempel synchronisieren
                    File.SetLastWriteTimeUtc(safeDbPath, sourceTime);
                }
                catch (Exception)
                {
                    // Robustes Fallback: Falls persönliche Daten nicht gemergt werden konnten, 
                    // wird die bisherige Nutzer-Datenbank aus der Sicherung wiederhergestellt.
                    if (userDbOverwritten)
                    {
                        // Pools are cleared again so the connection used by the failed merge
                        // releases the file before it is overwritten.
                        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                        try
                        {
                            File.Copy(backupDbPath, safeDbPath, true);
                            File.SetAttributes(safeDbPath, FileAttributes.Normal);
                            // Restoring the old timestamp keeps the shipped file newer, so the
                            // next start retries the merge. On success the file instead takes the
                            // shipped file's timestamp, so the 2-second check stops firing.
                            File.SetLastWriteTimeUtc(safeDbPath, safeTime);
                        }
                        catch { }
                    }
                }
                finally
                {
                    // Runs after both success and failure, releasing pooled handles before EF Core
                    // or the final schema check opens the file.
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                }
            }
        }

        // 3. Finale Absicherung: Alte DB-Schema-Reste aus AppData bereinigen
        if (File.Exists(safeDbPath))
        {
            try
            {
                // Runs on the first completed call whichever branch was taken, so freshly copied
                // or seeded files also get the Profil column.
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={safeDbPath}");
                conn.Open();
                using var checkCmd = conn.CreateCommand();
                checkCmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('GebuehCodes') WHERE name = 'Profil';";
                var exists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                if (!exists)
                {
                    checkCmd.CommandText = "ALTER TABLE GebuehCodes ADD COLUMN Profil TEXT DEFAULT 'Standard';";
                    checkCmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        _isInitialized = true;
        return safeDbPath;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The file setup work happens only the first time a context is configured; later contexts
        // just receive the path.
        var sqlitePath = GetValidDatabasePath();
        optionsBuilder.UseSqlite($"Data Source={sqlitePath}");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Non-unique indexes on Ziffer and Leistung.
        modelBuilder.Entity<GebuehCode>()
            .HasIndex(c => c.Ziffer);
        
        modelBuilder.Entity<GebuehCode>()
            .HasIndex(c => c.Leistung);
    }
}
