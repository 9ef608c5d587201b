/*
 * Restores and recovers the practice database and related files from backup ZIP archives, and
 * makes snapshots and settings backups of the live database. RestoreDatabaseAsync holds the shared
 * _dbLock and closes the database. It writes safety copies next to the archive, then unpacks the
 * database, settings, logo and documents. If unpacking fails, it copies the safety copy back,
 * reopens an encrypted connection and rethrows. AutoMigrateAndRecoverDatabase needs no lock and
 * acts only when the local database file is missing or empty. It copies in a non-empty database
 * from the Documents folder or from one of the newest backup ZIPs. The snapshot and settings
 * methods take the same lock as restore, so they cannot run during a restore.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Wpf.Ui.Appearance;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        public async Task RestoreDatabaseAsync(string sourceZipPath)
        {
            // The lock is held until the finally block, so snapshots and settings updates wait for
            // the whole restore, rollback included.
            await _dbLock.WaitAsync();
            try
            {
                // The live database is closed before any file is overwritten. Only the failure
                // path below reopens a connection inside this method.
                await CloseDatabaseInternalAsync();

                // Safety copies go into the archive's own folder. _dbFolder is used only when
                // GetDirectoryName returns null, for example for a root path.
                string targetFolder = Path.GetDirectoryName(sourceZipPath) ?? _dbFolder;
                // One local-time stamp, down to the second, is shared by both safety copies and
                // the fallback logo name, so they can be matched up later.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                // Settings and logos live under roaming AppData, while the database path comes
                // from _dbFolder. The two folders can differ.
                string dbFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string localAppFolder = Path.Combine(dbFolderPath, "PraxismanagerV2");

                string dbPath = Path.Combine(_dbFolder, "praxis_datenbank.db");

                string safetyBackupPath = Path.Combine(targetFolder, $"Sicherheitskopie_{timestamp}.db");
                if (File.Exists(dbPath))
                {
                    try
                    {
                        // A failed safety copy is ignored. The rollback below then finds no file
                        // to copy back.
                        File.Copy(dbPath, safetyBackupPath, true);
                    }
                    catch
                    {
                    }
                }

                string settingsPath = Path.Combine(localAppFolder, AppSession.SettingsFileName);
                if (File.Exists(settingsPath))
                {
                    string safetySettingsPath = Path.Combine(targetFolder, $"Sicherheitskopie_settings_{timestamp}.json");
                    try { File.Copy(settingsPath, safetySettingsPath, true); } catch { }
                }

                try
                {
                    using (var archive = BackupService.OpenBackupArchiveRead(sourceZipPath, null))
                    {
                        // The archive is checked before anything is written. A missing or
                        // zero-length main database makes the catch block roll back and rethrow
                        // this message.
                        var queryCheck = archive.Entries.FirstOrDefault(e => e.Name.Equals("praxis_datenbank.db", StringComparison.OrdinalIgnoreCase) && !e.FullName.StartsWith("Dokumente", StringComparison.OrdinalIgnoreCase));
                        if (queryCheck == null || queryCheck.Length == 0)
                        {
                            throw new InvalidOperationException("Das ausgewählte Backup enthält keine gültige Datenbank (evtl. wurde es bei vollem Speicherplatz erstellt). Bitte wähle ein anderes Backup aus.");
                        }
                        // Entries are handled in archive order. If several root-level entries are
                        // named praxis_datenbank.db, each non-empty one overwrites the database in
                        // turn, so the last one wins.
                        foreach (var entry in archive.Entries)
                        {
                            if (entry.Name.Equals("praxis_datenbank.db", StringComparison.OrdinalIgnoreCase) && !entry.FullName.StartsWith("Dokumente", StringComparison.OrdinalIgnoreCase))
                            {
                                if (entry.Length == 0) continue;
                                // Extracting to a temp file first means a failed extraction leaves
                                // the current database file untouched.
                                string tempPath = dbPath + ".restore_tmp";
                                entry.ExtractToFile(tempPath, overwrite: true);
                                // Leftover -wal and -shm files belong to the old database. SQLite
                                // would otherwise try to apply the stale log to the restored file.
                                try { if (File.Exists(dbPath + "-wal")) File.Delete(dbPath + "-wal"); } catch { }
                                try { if (File.Exists(dbPath + "-shm")) File.Delete(dbPath + "-shm"); } catch { }
                                File.Copy(tempPath, dbPath, overwrite: true);
                                try { File.Delete(tempPath); } catch { }
                            }
                            else if (entry.FullName.Equals(AppSession.SettingsFileName, StringComparison.OrdinalIgnoreCase))
                            {
                                try { entry.ExtractToFile(settingsPath, overwrite: true); } catch { }
                            }
                            else if (entry.FullName.StartsWith("praxis_logo", StringComparison.OrdinalIgnoreCase) && !entry.FullName.Contains("/"))
                            {
                                // A logo must sit at the archive root, because names containing
                                // "/" were excluded above. The folder check still guards against
                                // names with backslashes or "..".
                                string logoPath = Path.Combine(localAppFolder, entry.FullName);
                                if (!IsWithinRestoreFolder(localAppFolder, logoPath)) continue;
                                try { entry.ExtractToFile(logoPath, overwrite: true); }
                                catch { try { entry.ExtractToFile(Path.Combine(localAppFolder, "praxis_logo_restored_" + timestamp + Path.GetExtension(entry.Name)), overwrite: true); } catch { } }
                            }
                            else if (entry.FullName.StartsWith("Dokumente/", StringComparison.OrdinalIgnoreCase) || entry.FullName.StartsWith("Dokumente\\", StringComparison.OrdinalIgnoreCase))
                            {
                                string userDocsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2");
                                // Both accepted prefixes, "Dokumente/" and "Dokumente\", are 10
                                // characters long. For example, "Dokumente/Rechnungen/a.pdf"
                                // becomes "Rechnungen/a.pdf".
                                string relPath = entry.FullName.Substring(10);
                                // Directory entries end in a separator and have no content to
                                // extract, so they are skipped.
                                if (string.IsNullOrWhiteSpace(relPath) || relPath.EndsWith("/") || relPath.EndsWith("\\")) continue;

                                // Gesperrte, verschlüsselte Backups, alte Versionen, und Backups der Datenverwaltung filtern
                                string ext = Path.GetExtension(entry.Name);
                                // Any path segment containing "Backup" is enough to skip an entry.
                                // For example, "Backups/brief.pdf" is not restored even though it
                                // is a PDF.
                                bool isArchiveOrBackup = ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) || 
                                                         ext.Equals(".db", StringComparison.OrdinalIgnoreCase) ||
                                                         ext.Equals(".bak", StringComparison.OrdinalIgnoreCase) ||
                                                         entry.Name.StartsWith("SolreTo_Backup_", StringComparison.OrdinalIgnoreCase) ||
                                                         entry.Name.StartsWith("Sicherheitskopie_", StringComparison.OrdinalIgnoreCase) ||
                                                         relPath.IndexOf("Backup", StringComparison.OrdinalIgnoreCase) >= 0;
                                
                                if (isArchiveOrBackup) continue;
                                
                                string fullDocPath = Path.Combine(userDocsFolder, relPath);
                                // Paths that leave the Documents app folder after resolution are
                                // skipped without error.
                                if (!IsWithinRestoreFolder(userDocsFolder, fullDocPath)) continue;
                                fullDocPath = Path.GetFullPath(fullDocPath);
                                // Failures on single documents are ignored, so one locked file
                                // does not abort the restore or trigger the rollback.
                                try { Directory.CreateDirectory(Path.GetDirectoryName(fullDocPath)!); entry.ExtractToFile(fullDocPath, overwrite: true); } catch { }
                            }
                        }
                    }
                }
                catch
                {
                    // Rollback aus dem physischen Sicherheitsbackup falls die Entpackung scheitert
                    try
                    {
                        // Aus Sicherheitsvorlage direkt wiederherstellen
                        if (File.Exists(safetyBackupPath))
                        {
                            // This copies back the database that existed before the restore, which
                            // also undoes a partly copied file.
                            File.Copy(safetyBackupPath, dbPath, true);
                        }
                    }
                    catch { }
                    
                    // Nach der Wiederherstellung direkt neu öffnen
                    try
                    {
                        var crypto = App.Services.GetService<ICryptoService>();
                        // The database key comes from the crypto service. Without a key or a
                        // database file, no connection is opened, and the rollback still rethrows.
                        var key = crypto?.RetrieveAndUnprotectDbKey();
                        if (!string.IsNullOrEmpty(key) && File.Exists(dbPath))
                        {
                            _sqliteConnection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};");
                            await _sqliteConnection.OpenAsync();
                            
                            using var cmd = _sqliteConnection.CreateCommand();
                            cmd.CommandText = $"PRAGMA key = '{key.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256;";
                            await cmd.ExecuteNonQueryAsync();

                            _context = new PraxisDbContext(_sqliteConnection);
                        }
                    }
                    catch { }

                    // Rethrows the original exception, so callers see the restore failure even
                    // when the rollback worked.
                    throw;
                }
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public Task ExecuteRawQueryAsync(string query) => Task.CompletedTask;

        private static bool IsWithinRestoreFolder(string baseFolder, string candidatePath)
        {
            try
            {
                // A trailing separator is added so that a sibling folder such as
                // "PraxismanagerV2Alt" does not pass as inside "PraxismanagerV2".
                string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(candidatePath);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Paths that GetFullPath rejects count as outside the folder, so the entry is
                // skipped.
                return false;
            }
        }

        private void AutoMigrateAndRecoverDatabase()
        {
            try
            {
                string dbPath = Path.Combine(_dbFolder, "praxis_datenbank.db");
                long localSize = File.Exists(dbPath) ? new FileInfo(dbPath).Length : 0;

                // Recovery runs only when the local database file is missing or empty. From here
                // on localSize is always 0.
                if (localSize > 0) return;

                long bestSize = localSize;
                // bestSource records which candidate was chosen: "CURRENT" for none, "FILE" for
                // the Documents copy and "ZIP" for an archive entry.
                string bestSource = "CURRENT";
                string bestPath = dbPath;
                string? zipEntryPath = null;

                // Database copy check in the Documents folder
                string documentsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2", "praxis_datenbank.db");
                if (File.Exists(documentsFolder))
                {
                    long docSize = new FileInfo(documentsFolder).Length;
                    // The Documents copy wins only when it has data, because its size must exceed
                    // 0.
                    if (docSize > bestSize)
                    {
                        bestSize = docSize;
                        bestSource = "FILE";
                        bestPath = documentsFolder;
                    }
                }

                // Backup check in the latest 15 archives (Only if empty)
                var folders = SafeFile.GetCandidateBackupFolders(GetSettings().Praxis?.BackupFolderPath);

                if (localSize == 0)
                {
                    // Takes the 15 newest ZIPs by write time across all candidate folders. The
                    // empty-file and cloud-placeholder filters run after Take, so fewer than 15
                    // archives may be opened.
                    var zipFiles = folders
                        .Where(Directory.Exists)
                        .SelectMany(d => new DirectoryInfo(d).GetFiles("*.zip"))
                        .OrderByDescending(f => f.LastWriteTime)
                        .Take(15)
                        .Where(f => f.Length > 0 && !SafeFile.IsCloudPlaceholder(f.FullName))
                        .ToList();

                    foreach (var zf in zipFiles)
                    {
                        try
                        {
                            using var archive = BackupService.OpenBackupArchiveRead(zf.FullName, null);
                            // Picks the first entry ending in ".db" whose name does not contain
                            // the lowercase "demo". The Contains check is case-sensitive.
                            var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) && !e.Name.Contains("demo"));
                            if (entry != null && entry.Length > 0)
                            {
                                // A ZIP entry with data replaces a Documents copy found earlier,
                                // whatever the sizes. For example, a 5 MB Documents file still
                                // loses to a 1 MB entry in the newest archive.
                                bestSize = entry.Length;
                                bestSource = "ZIP";
                                bestPath = zf.FullName;
                                zipEntryPath = entry.FullName;
                                break; // Found the latest valid recent backup with data
                            }
                        }
                        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[DatabaseService] Zip read error: {ex.Message}"); }
                    }
                }

                System.Diagnostics.Debug.WriteLine($"[AutoRecovery] Localsize: {localSize}, BestSize: {bestSize}, BestSource: {bestSource}");

                // Nothing changes unless a candidate with data was found.
                if (bestSource != "CURRENT" && bestSize > localSize)
                {
                    try
                    {
                        // Stale WAL and shared-memory files are removed so they cannot be applied
                        // to the recovered file.
                        if (File.Exists(dbPath + "-wal")) File.Delete(dbPath + "-wal");
                    }
                    catch { }
                    try
                    {
                        if (File.Exists(dbPath + "-shm")) File.Delete(dbPath + "-shm");
                    }
                    catch { }

                    if (bestSource == "FILE")
                    {
                        File.Copy(bestPath, dbPath, true);
                    }
                    else if (bestSource == "ZIP" && zipEntryPath != null)
                    {
                        using var archive = BackupService.OpenBackupArchiveRead(bestPath, null);
                        // The archive is opened again because the first handle was disposed at the
                        // end of the search loop.
                        var entry = archive.GetEntry(zipEntryPath);
                        if (entry != null) 
                        {
                            string expectedZipCwd = Path.GetFullPath(dbPath);
                            entry.ExtractToFile(expectedZipCwd, overwrite: true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so startup goes on with whatever database file is
                // present.
                System.Diagnostics.Debug.WriteLine($"[AutoMigrateAndRecoverDatabase] Error: {ex.Message}");
            }
        }

        public async Task<bool> CreateSqliteBackupSnapshotAsync(string destinationPath)
        {
            // The check runs before the lock is taken. Snapshots need an open local SQLite
            // connection and are refused during a cloud connection.
            if (_isCloudConnectionActive || _sqliteConnection == null || _sqliteConnection.State != System.Data.ConnectionState.Open) return false;

            await _dbLock.WaitAsync();
            try
            {
                // VACUUM INTO needs a target that does not exist or is empty, so any old file is
                // removed first.
                if (File.Exists(destinationPath)) { try { File.Delete(destinationPath); } catch { } }
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

                try
                {
                    using var cpCmd = _sqliteConnection.CreateCommand();
                    // Checkpointing writes the WAL content into the main file, so the raw-copy
                    // fallback below also picks up recent writes.
                    cpCmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    await cpCmd.ExecuteNonQueryAsync();
                }
                catch { }

                try
                {
                    using var cmd = _sqliteConnection.CreateCommand();
                    cmd.CommandText = $"VACUUM INTO '{destinationPath.Replace("'", "''")}';";
                    await cmd.ExecuteNonQueryAsync();
                    // The snapshot counts only when the target exists with at least one byte.
                    // Otherwise the method falls through to the stream copy.
                    if (File.Exists(destinationPath) && new FileInfo(destinationPath).Length > 0) return true;
                }
                catch { }

                // SQLCipher VACUUM INTO Fallback: Einfaches File Stream Copy
                string currentDbPath = _sqliteConnection.DataSource;
                if (!string.IsNullOrWhiteSpace(currentDbPath) && File.Exists(currentDbPath))
                {
                    // FileShare.ReadWrite lets the file open even though the live connection still
                    // holds it. The copy contains the file's bytes exactly as stored on disk.
                    using var fsIn = new FileStream(currentDbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var fsOut = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
                    await fsIn.CopyToAsync(fsOut);
                    return new FileInfo(destinationPath).Length > 0;
                }

                return false;
            }
            finally
            {
                _dbLock.Release();
            }
        }


        public async Task UpdateCloudSettingsBackupAsync(string json)
        {
            // Does nothing without a context or in sandbox mode.
            if (_context == null || IsSandboxMode) return;

            await _dbLock.WaitAsync();
            try
            {
                // For a cloud connection, the JSON passes through the sanitizer before it is
                // stored.
                string toStore = _isCloudConnectionActive
                    ? CloudSecretProtector.SanitizeSettingsJsonForCloud(json)
                    : json;

                // The backup table is used as a single row: the first row found is updated, or a
                // new one is added when the table is empty.
                var existing = await _context.InternalSettingsBackup.FirstOrDefaultAsync();
                if (existing == null)
                {
                    _context.InternalSettingsBackup.Add(new InternalSettingsBackup { JsonContent = toStore });
                }
                else
                {
                    existing.JsonContent = toStore;
                    _context.InternalSettingsBackup.Update(existing);
                }

                await _context.SaveChangesAsync();
            }
            catch { }
            finally
            {
                _dbLock.Release();
            }
        }
    }
}
