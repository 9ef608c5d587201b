using Microsoft.EntityFrameworkCore;
using System.IO;

namespace PraxismanagerV2.Core.Models
{
    public class Icd10Code
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty; // z.B. "F41.1"
        public string Description { get; set; } = string.Empty; // z.B. "Generalisierte Angststörung"
        public int ValidFrom { get; set; } // Jahr
        public int? ValidTo { get; set; } // Jahr

        public string DisplayText => Code + " - " + Description;
    }

    public class IcdDbContext : DbContext
    {
        public DbSet<Icd10Code> Icd10Codes { get; set; }

        /// <summary>
        /// Sperrt das Kopieren der mitgelieferten Datenbank in das AppData-Verzeichnis.
        /// </summary>
        private static readonly object _copyLock = new object();

        /// <summary>
        /// Returns the AppData path whether or not a database file exists there. The bundled copy
        /// is copied over when the target is missing, older, or differs in size.
        /// </summary>
        public static string GetValidDatabasePath()
        {
            // Serialises the copy only within this process. Every new context reaches this through
            // OnConfiguring.
            lock (_copyLock)
            {
                string dbDir = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "PraxismanagerV2", "SystemDB");

                if (!Directory.Exists(dbDir))
                {
                    Directory.CreateDirectory(dbDir);
                }

                string targetPath = Path.Combine(dbDir, "icd10.db");

                // Look for offline installer seed in application base directory
                string baseDir = System.AppDomain.CurrentDomain.BaseDirectory;
                string seedPath = Path.Combine(baseDir, "icd10.db");

                if (File.Exists(seedPath))
                {
                    // ALWAYS check for updated database by comparing last modified time and size
                    bool shouldCopy = false;
                    if (!File.Exists(targetPath))
                    {
                        shouldCopy = true;
                    }
                    else
                    {
                        var seedInfo = new FileInfo(seedPath);
                        var targetInfo = new FileInfo(targetPath);

                        // If installer has newer time or different size, overwrite to keep it synced
                        if (seedInfo.LastWriteTimeUtc > targetInfo.LastWriteTimeUtc || seedInfo.Length != targetInfo.Length)
                        {
                            shouldCopy = true;
                        }
                    }

                    if (shouldCopy)
                    {
                        // Clear all open SQLite pooled connections to prevent SQLITE_READONLY (8) file locks
                        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

                        // Replaces the AppData copy completely, so anything written to it is lost.
                        File.Copy(seedPath, targetPath, true);
                        // File.Copy carries over the bundled file's attributes. Resetting them
                        // clears a read-only flag that would make SQLite open the database
                        // read-only.
                        File.SetAttributes(targetPath, FileAttributes.Normal);
                    }
                }
                else if (!File.Exists(targetPath))
                {
                    // Without an installed catalogue file, it is built from the SQL script beside the program.
                    try { CatalogSeed.CreateFromScript(targetPath, "icd10.sql"); } catch { }
                }

                return targetPath;
            }
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The freshness check, and possibly the copy, runs for every context instance.
            string dbPath = GetValidDatabasePath();
            optionsBuilder.UseSqlite($"Data Source={dbPath}");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // HasIndex defaults to non-unique, so duplicate codes are allowed.
            modelBuilder.Entity<Icd10Code>().HasIndex(c => c.Code);
            modelBuilder.Entity<Icd10Code>().HasIndex(c => c.Description);
        }
    }
}
