/*
 * Recovers an empty or partly lost local SQLite database and compares local data with the cloud
 * database. Recovery merges, table by table, the rows of SQLCipher-encrypted copies into the live
 * context: first pre-cloud-download backups and emergency copies, then, if no patients exist yet,
 * database files pulled from recent zip backups. The merges run with foreign-key checks off on the
 * live connection, and a finally block turns them back on. Other members count local patients and
 * document files for a migration preview, copy or add missing rows between contexts, and merge
 * settings snapshots from several sources into the active settings file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Npgsql;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Only runs in local mode with an open context and connection; backups are read with
        /// dbKey, and any failure ends recovery without an exception reaching the caller.
        /// </summary>
        private async Task RecoverFromPreCloudDownloadBackupsInternalAsync(string dbKey)
        {
            if (_context == null || _sqliteConnection == null || _isCloudConnectionActive) return;
            try
            {
                if (!System.IO.Directory.Exists(_dbFolder)) return;

                // Oldest first by last write time, so newer backups are merged after older ones.
                var bakFiles = System.IO.Directory.GetFiles(_dbFolder, "praxis_datenbank.db.vor_cloud_download_*.bak")
                    .OrderBy(f => System.IO.File.GetLastWriteTimeUtc(f))
                    .ToList();

                int currentPatientsCount = 0;
                // A failed count leaves 0, so an unreadable patient table is handled like an empty
                // one.
                try { currentPatientsCount = await _context.Patients.CountAsync(); } catch { }

                // Emergency copies are searched only when the live database has no patients; each
                // must be larger than 4096 bytes, so files that hold little more than a header are
                // skipped.
                if (currentPatientsCount == 0)
                {
                    var emergencyFolders = SafeFile.GetCandidateBackupFolders(GetSettings().Praxis?.BackupFolderPath);
                    emergencyFolders.Add(_dbFolder);
                    var emergencyDbs = emergencyFolders
                        .Where(System.IO.Directory.Exists)
                        .SelectMany(d => { try { return System.IO.Directory.GetFiles(d, "Sicherheitskopie_*.db"); } catch { return Array.Empty<string>(); } })
                        .Where(f => { try { return new System.IO.FileInfo(f).Length > 4096L; } catch { return false; } })
                        .OrderBy(f => System.IO.File.GetLastWriteTimeUtc(f))
                        .ToList();

                    foreach (var sdb in emergencyDbs)
                    {
                        // Case-insensitive full-path check keeps a file found in two candidate
                        // folders from being merged twice.
                        if (!bakFiles.Any(b => string.Equals(b, sdb, StringComparison.OrdinalIgnoreCase)))
                            bakFiles.Add(sdb);
                    }
                }

                // With patients present and no backups there is nothing to do; with zero patients
                // the code goes on to the zip fallback even if no backup files exist.
                if (bakFiles.Count == 0 && currentPatientsCount > 0) return;

                // Tables are merged one after another in model order, so rows may arrive before
                // the rows they reference; checks are turned back on in the finally block.
                using (var fkOffCmd = _sqliteConnection.CreateCommand())
                {
                    fkOffCmd.CommandText = "PRAGMA foreign_keys = OFF;";
                    await fkOffCmd.ExecuteNonQueryAsync();
                }

                // Skips owned, shared-type and keyless entity types, since rows are matched by
                // primary key, and leaves cloud document, settings backup and audit log tables
                // untouched.
                var entityTypes = _context.Model.GetEntityTypes()
                    .Where(e => !e.IsOwned() && !e.HasSharedClrType && e.FindPrimaryKey() != null
                                && e.ClrType != typeof(CloudDocumentEntity) && e.ClrType != typeof(InternalSettingsBackup) && e.ClrType != typeof(AuditLogEntry))
                    .ToList();
                // Reflection is needed because each entity type is only known at run time; the
                // generic method is closed over each CLR type below.
                var mergeMethodDef = typeof(DatabaseService).GetMethod(nameof(MergeEntityTableIntoLocalAsync),
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;

                foreach (var bakFile in bakFiles)
                {
                    bool bakSuccess = false;
                    try
                    {
                        var bakConnString = $"Data Source={bakFile};";
                        using var bakConn = new SqliteConnection(bakConnString);
                        await bakConn.OpenAsync();
                        using (var pCmd = bakConn.CreateCommand())
                        {
                            pCmd.CommandText = $"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256;";
                            await pCmd.ExecuteNonQueryAsync();
                        }
                        using var bakContext = new PraxisDbContext(bakConn);
                        // The backup's schema goes through the shared schema routine before any
                        // entity query runs against it.
                        await EnsureLocalSqliteSchemaAsync(bakConn, bakContext);

                        foreach (var entityType in entityTypes)
                        {
                            try
                            {
                                // The backup context is passed as the first argument and the live
                                // context as the second, with true as the third.
                                var mergeTask = (Task<int>)mergeMethodDef.MakeGenericMethod(entityType.ClrType).Invoke(this, [bakContext, _context, true])!;
                                await mergeTask;
                            }
                            catch { _context!.ChangeTracker.Clear(); }
                        }
                        // Counts as success once the backup opened, even if some tables failed to
                        // merge.
                        bakSuccess = true;
                    }
                    catch { _context!.ChangeTracker.Clear(); }

                    // Only pre-cloud-download backups are renamed; emergency copies stay as they
                    // are. The added suffix means the name no longer ends in .bak, so the search
                    // pattern skips it next time.
                    if (bakSuccess && bakFile.Contains(".vor_cloud_download_", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Pooled connections may still hold the file open after bakConn is
                            // disposed, which would make the move fail.
                            SqliteConnection.ClearAllPools();
                            System.IO.File.Move(bakFile, bakFile + ".recovered", true);
                        }
                        catch { }
                    }
                }

                // Fallback: lokale Datenbank weiterhin leer - letzter Rettungsversuch aus den neuesten *.zip-Sicherungen,
                // die jeweils in eine Wegwerf-Datei extrahiert und als Quelle genutzt werden.
                try
                {
                    // Returning here still runs the outer finally, so foreign-key checks come back
                    // on.
                    if (await _context.Patients.CountAsync() != 0) return;

                    // Takes the 20 newest non-empty zips under the size limit, leaving out cloud
                    // placeholder files that are not stored locally.
                    var zips = SafeFile.GetCandidateBackupFolders(GetSettings().Praxis?.BackupFolderPath)
                        .Where(System.IO.Directory.Exists)
                        .SelectMany(d => { try { return new System.IO.DirectoryInfo(d).GetFiles("*.zip"); } catch { return Array.Empty<System.IO.FileInfo>(); } })
                        .Where(f => f.Length > 0 && f.Length < 1610612736L && !SafeFile.IsCloudPlaceholder(f.FullName))
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .Take(20)
                        .ToList();

                    foreach (var zip in zips)
                    {
                        // A unique temp path per archive keeps extractions from clashing; the
                        // finally below deletes it on every path, including continue.
                        var tempDb = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"nd_empty_rec_{Guid.NewGuid():N}.db");
                        try
                        {
                            using (var za = BackupService.OpenBackupArchiveRead(zip.FullName))
                            {
                                // Picks the database entry whose path does not start with the
                                // document folder, so a file of the same name among stored
                                // documents is not used.
                                var sdbEntry = za.Entries.FirstOrDefault(e => e.Name.Equals("praxis_datenbank.db", StringComparison.OrdinalIgnoreCase) && !e.FullName.StartsWith("Dokumente", StringComparison.OrdinalIgnoreCase));
                                if (sdbEntry == null || sdbEntry.Length <= 4096) continue;
                                sdbEntry.ExtractToFile(tempDb, true);
                            }

                            int restoredFromZip = 0;
                            // Pooling is off so disposing the connection really closes the file
                            // before the finally deletes it.
                            var zipConnString = $"Data Source={tempDb};Pooling=False;";
                            using var zipConn = new SqliteConnection(zipConnString);
                            await zipConn.OpenAsync();
                            using (var pCmd = zipConn.CreateCommand())
                            {
                                pCmd.CommandText = $"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256;";
                                await pCmd.ExecuteNonQueryAsync();
                            }
                            using var zipContext = new PraxisDbContext(zipConn);
                            // Archives whose database has no patients are skipped before any
                            // merging.
                            if (await zipContext.Patients.CountAsync() == 0) continue;
                            await EnsureLocalSqliteSchemaAsync(zipConn, zipContext);

                            foreach (var entityType in entityTypes)
                            {
                                try
                                {
                                    var mergeTask = (Task<int>)mergeMethodDef.MakeGenericMethod(entityType.ClrType).Invoke(this, [zipContext, _context, true])!;
                                    // The merge results are summed, e.g. 3 archives' tables
                                    // returning 120, 0 and 5 give 125.
                                    restoredFromZip += await mergeTask;
                                }
                                catch { _context!.ChangeTracker.Clear(); }
                            }
                            // Stops at the first archive that both merged rows and left patients
                            // in the live database; otherwise the next, older archive is tried.
                            if (restoredFromZip > 0 && await _context.Patients.CountAsync() > 0) return;
                        }
                        catch { _context!.ChangeTracker.Clear(); }
                        finally { try { if (System.IO.File.Exists(tempDb)) System.IO.File.Delete(tempDb); } catch { } }
                    }
                }
                catch { }
            }
            catch { }
            finally
            {
                // Foreign-key checks are on again on every way out, early returns included.
                try
                {
                    using (var fkOnCmd = _sqliteConnection.CreateCommand())
                    {
                        fkOnCmd.CommandText = "PRAGMA foreign_keys = ON;";
                        await fkOnCmd.ExecuteNonQueryAsync();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Walks the inner-exception chain and returns true only for a Postgres error reporting an
        /// undefined table or column.
        /// </summary>
        private static bool IsMissingCloudObject(Exception ex)
        {
            for (var x = ex; x != null; x = x.InnerException!)
                if (x is PostgresException pg && (pg.SqlState == PostgresErrorCodes.UndefinedTable || pg.SqlState == PostgresErrorCodes.UndefinedColumn))
                    return true;
            return false;
        }

        /// <summary>
        /// Adapts the argument order for the shared schema routine.
        /// </summary>
        private static Task EnsureLocalSqliteSchemaAsync(SqliteConnection conn, PraxisDbContext ctx)
            => EnsureSqliteSchemaAsync(ctx, conn);

        /// <summary>
        /// Each result pairs a tag with a file path: the subfolder name for documents, or a fixed
        /// marker for receipts and the three library files.
        /// </summary>
        private static List<(string PatientId, string FilePath)> GetLocalDocumentFiles()
        {
            var files = new List<(string, string)>();
            // Keys combine tag and file name, so when a file exists under both roots, the copy
            // from the first root (application data) is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var roots = new[]
            {
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente"),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2", "Dokumente")
            };
            foreach (var root in roots)
            {
                try
                {
                    if (!System.IO.Directory.Exists(root)) continue;
                    // Only files one level below each root are taken; files directly in the root
                    // or deeper down are not listed.
                    foreach (var subDir in System.IO.Directory.GetDirectories(root))
                    {
                        var subType = System.IO.Path.GetFileName(subDir);
                        foreach (var f in System.IO.Directory.GetFiles(subDir))
                        {
                            if (seen.Add(subType + "|" + System.IO.Path.GetFileName(f))) files.Add((subType, f));
                        }
                    }
                }
                catch { }
            }
            var belegRoots = new[]
            {
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Belege"),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2", "Belege")
            };
            foreach (var root in belegRoots)
            {
                try
                {
                    if (!System.IO.Directory.Exists(root)) continue;
                    foreach (var f in System.IO.Directory.GetFiles(root))
                    {
                        var key = "__belege__|" + System.IO.Path.GetFileName(f);
                        if (seen.Add(key)) files.Add(("__belege__", f));
                    }
                }
                catch { }
            }
            foreach (var libPath in new[] { PraxismanagerV2.Services.MedicationLibraryService.GetLibraryFilePath(), PraxismanagerV2.Services.MedicationLibraryService.GetTherapieFilePath(), PraxismanagerV2.Services.MedicationLibraryService.GetHausaufgabenFilePath() })
            {
                try
                {
                    if (System.IO.File.Exists(libPath))
                    {
                        var fileName = System.IO.Path.GetFileName(libPath);
                        if (seen.Add("__medlibrary__|" + fileName)) files.Add(("__medlibrary__", libPath));
                    }
                }
                catch { }
            }
            return files;
        }

        /// <summary>
        /// Returns null when the local database file does not exist; otherwise the caller owns the
        /// open connection and must dispose it.
        /// </summary>
        private SqliteConnection? OpenLocalSqliteForMigration(string dbKey)
        {
            var dbPath = System.IO.Path.Combine(_dbFolder, "praxis_datenbank.db");
            if (!System.IO.File.Exists(dbPath)) return null;
            var conn = new SqliteConnection($"Data Source={dbPath};");
            conn.Open();
            using var keyCmd = conn.CreateCommand();
            keyCmd.CommandText = $"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256;";
            keyCmd.ExecuteNonQuery();
            return conn;
        }

        /// <summary>
        /// Returns local patients, local document files and cloud patients, in that order, and all
        /// zeros when no cloud connection is active.
        /// </summary>
        public async Task<(int, int, int)> GetLocalToCloudPreviewAsync(string dbKey)
        {
            // Holds the database lock so the cloud context is not used concurrently while
            // counting.
            await _dbLock.WaitAsync();
            try
            {
                if (!_isCloudConnectionActive || _context == null)
                    return (0, 0, 0);

                int cloudPatients = 0;
                try { cloudPatients = await _context.Patients.CountAsync(); } catch { }

                int localPatients = 0;
                // Any failure opening or reading the local file leaves its patient count at 0
                // instead of failing the preview.
                try
                {
                    using var localConn = OpenLocalSqliteForMigration(dbKey);
                    if (localConn != null)
                    {
                        using var localContext = new PraxisDbContext(localConn);
                        await EnsureLocalSqliteSchemaAsync(localConn, localContext);
                        localPatients = await localContext.Patients.CountAsync();
                    }
                }
                catch { }

                int localDocs = GetLocalDocumentFiles().Count;
                return (localPatients, localDocs, cloudPatients);
            }
            catch { return (0, 0, 0); }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Replaces every row of the destination table with the source rows and returns how many
        /// rows were copied; the delete and the insert are saved separately.
        /// </summary>
        private static async Task<int> CopyTableAsync<T>(DbSet<T> src, DbSet<T> dst, DbContext dstCtx) where T : class
        {
            var rows = await src.AsNoTracking().ToListAsync();
            dst.RemoveRange(await dst.ToListAsync());
            await dstCtx.SaveChangesAsync();
            // Clearing after the delete means no instance loaded for it is still tracked when rows
            // with the same keys are added.
            dstCtx.ChangeTracker.Clear();
            dst.AddRange(rows);
            await dstCtx.SaveChangesAsync();
            dstCtx.ChangeTracker.Clear();
            return rows.Count;
        }

        /// <summary>
        /// Returns how many local rows have no row with the same key in the cloud; with apply false
        /// nothing is written, so it serves as a dry run.
        /// </summary>
        private static async Task<int> SyncMissingAsync<T>(DbSet<T> local, DbSet<T> cloud, DbContext cloudCtx, bool apply) where T : class
        {
            var localItems = await local.AsNoTracking().ToListAsync();
            var missing = new List<T>();
            foreach (var item in localItems)
            {
                // A row counts as missing unless the cloud database holds a row with its key.
                if (await cloudCtx.Entry(item).GetDatabaseValuesAsync() != null) continue;
                missing.Add(item);
            }
            if (apply)
            {
                bool anySuccess = false;
                
                // Verwende Savepoints für inkrementellen Schutz bei Cloud-Sync von LocalToCloud
                await using var transaction = await cloudCtx.Database.BeginTransactionAsync();
                
                // Each item is saved on its own behind a savepoint, so one failing insert is
                // rolled back alone and the others remain.
                foreach (var item in missing)
                {
                    await transaction.CreateSavepointAsync("sync_item");
                    try
                    {
                        // The entry's state in the cloud context decides the path: Unchanged items
                        // are skipped, Added items are added directly, and any other state goes
                        // through remove, clear and add so the item ends up tracked only as Added.
                        var state = cloudCtx.Entry(item).State;
                        if (state == EntityState.Unchanged)
                        {
                            await transaction.ReleaseSavepointAsync("sync_item");
                            continue;
                        }

                        if (state == EntityState.Added)
                            cloud.Add(item);
                        else
                        {
                            cloud.Remove(item);
                            cloudCtx.ChangeTracker.Clear();
                            cloud.Add(item);
                        }
                        await cloudCtx.SaveChangesAsync();
                        await transaction.ReleaseSavepointAsync("sync_item");
                        anySuccess = true;
                    }
                    catch (Exception) 
                    { 
                        // Clearing the tracker keeps the failed item from being saved again with
                        // the next item.
                        try { await transaction.RollbackToSavepointAsync("sync_item"); } catch { }
                        try { cloudCtx.ChangeTracker.Clear(); } catch { } 
                    }
                }
                
                // Commits if at least one item was saved; otherwise the whole transaction is
                // rolled back.
                if (anySuccess)
                    await transaction.CommitAsync();
                else
                    await transaction.RollbackAsync();
            }
            // The count is of missing rows, not saved ones: with 3 missing rows of which one fails
            // to insert, it still returns 3.
            return missing.Count;
        }

        /// <summary>
        /// Collects earlier settings snapshots and lets the merge helper compare them with the
        /// active settings file; returns the helper's counts of templates, categories and settings,
        /// and with apply it also writes the merged result.
        /// </summary>
        private async Task<(int Templates, int Categories, int Settings)> CompareAndRestoreLocalSettingsInternalAsync(PraxisDbContext? localDb, bool apply)
        {
            try
            {
                var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
                var settingsPath = Path.Combine(appDir, AppSession.SettingsFileName);
                if (!File.Exists(settingsPath)) return (0, 0, 0);

                var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                
                var activeSettingsJson = await File.ReadAllTextAsync(settingsPath);
                var activeSettings = JsonSerializer.Deserialize<AppSettingsModel>(activeSettingsJson, jsonOpts);
                // Without a readable settings file there is nothing to merge into, so all counts
                // are 0.
                if (activeSettings == null) return (0, 0, 0);

                var localModeSnapshots = new List<AppSettingsModel>();
                var otherSnapshots = new List<AppSettingsModel>();

                // Snapshots are gathered in order: the pre-switch file, the row stored in the
                // given local database, then the zips from newest to oldest.
                var preSwitchPath = Path.Combine(appDir, "settings.vor_ultra_switch.json");
                if (File.Exists(preSwitchPath))
                {
                    try { AddSnapshot(await File.ReadAllTextAsync(preSwitchPath)); } catch { }
                }

                if (localDb != null)
                {
                    try
                    {
                        var localEntry = await localDb.InternalSettingsBackup.AsNoTracking().FirstOrDefaultAsync();
                        if (localEntry != null)
                        {
                            AddSnapshot(localEntry.JsonContent);
                        }
                    }
                    catch { }
                }

                // Blank or unparseable JSON is skipped quietly, so one bad source does not stop
                // the others.
                void AddSnapshot(string? json)
                {
                    if (string.IsNullOrWhiteSpace(json)) return;
                    try
                    {
                        var s = JsonSerializer.Deserialize<AppSettingsModel>(json, jsonOpts);
                        if (s != null) localModeSnapshots.Add(s);
                    }
                    catch { }
                }

                // Case-insensitive, so the same folder given with different casing is searched
                // once.
                var candidateFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(activeSettings.Praxis?.BackupFolderPath))
                    candidateFolders.Add(activeSettings.Praxis.BackupFolderPath!);
                
                try { candidateFolders.Add(SafeFile.DefaultBackupFolder()); } catch { }
                try { candidateFolders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PraxismanagerV2", "Backups")); } catch { }

                var backupFiles = new List<FileInfo>();
                foreach (var folder in candidateFolders)
                {
                    try
                    {
                        if (Directory.Exists(folder))
                        {
                            backupFiles.AddRange(new DirectoryInfo(folder).GetFiles("SolreTo_Backup_*.zip"));
                        }
                    }
                    catch { }
                }

                // Only the 12 newest backup archives are read.
                foreach (var zipFile in backupFiles.OrderByDescending(f => f.LastWriteTimeUtc).Take(12))
                {
                    try
                    {
                        using var za = BackupService.OpenBackupArchiveRead(zipFile.FullName);
                        // Only a settings file at the archive root counts.
                        var settingsJsonEntry = za.Entries.FirstOrDefault(e => string.Equals(e.FullName, "settings.json", StringComparison.OrdinalIgnoreCase));
                        if (settingsJsonEntry != null)
                        {
                            using var sr = new StreamReader(settingsJsonEntry.Open());
                            AddSnapshot(await sr.ReadToEndAsync());
                        }
                    }
                    catch { }
                }

                var allSnapshots = localModeSnapshots.Concat(otherSnapshots).ToList();
                // Without snapshots there is nothing to compare, so the helper is not called.
                if (allSnapshots.Count == 0) return (0, 0, 0);

                // The helper may change activeSettings itself; settingsChanged says whether
                // anything has to be written.
                var (tplCount, catCount, setCount, settingsChanged) = SettingsMergeHelper.CompareAndMergeLocalSnapshots(allSnapshots, activeSettings, apply);
                if (apply && settingsChanged)
                {
                    // Relaxed escaping writes non-ASCII characters as they are instead of as
                    // escape sequences.
                    var outOpts = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                    var mergedJson = JsonSerializer.Serialize(activeSettings, outOpts);
                    SafeFile.WriteAllText(settingsPath, mergedJson);

                    if (_context != null)
                    {
                        try
                        {
                            // In cloud mode the JSON is sanitized with the license key before it
                            // is stored in the database; the local file keeps the full version.
                            var cloudJsonToStore = _isCloudConnectionActive
                                ? PraxismanagerV2.Helpers.CloudSecretProtector.SanitizeSettingsJsonForCloud(mergedJson, activeSettings?.Praxis?.LicenseKey)
                                : mergedJson;
                            // Keeps a single settings backup row: the first one is updated, or a
                            // new one is added if none exists.
                            var existing = await _context.InternalSettingsBackup.FirstOrDefaultAsync();
                            if (existing == null)
                            {
                                _context.InternalSettingsBackup.Add(new InternalSettingsBackup { JsonContent = cloudJsonToStore });
                            }
                            else
                            {
                                existing.JsonContent = cloudJsonToStore;
                                _context.InternalSettingsBackup.Update(existing);
                            }
                            await _context.SaveChangesAsync();
                        }
                        catch { _context.ChangeTracker.Clear(); }
                    }

                    // Pushes the merged settings; a failure here does not undo the writes above.
                    try { await PraxismanagerV2.Helpers.PracticeSyncService.PushAsync(activeSettings); } catch { }

                    // The pre-switch snapshot is deleted only after the merged result was written.
                    if (File.Exists(preSwitchPath))
                    {
                        try { File.Delete(preSwitchPath); } catch { }
                    }
                }

                return (tplCount, catCount, setCount);
            }
            catch { return (0, 0, 0); }
        }

        /// <summary>
        /// Compares local SQLite rows, documents and settings with the cloud and adds what is
        /// missing there when apply is true (the table-by-table pass of VerifyCloudRestoreCompletenessAsync).
        /// </summary>
        public Task<(bool, string, int)> CompareLocalWithCloudAsync(string dbKey, bool apply, IProgress<(string, int)>? progress = null)
            => VerifyCloudRestoreCompletenessAsync(progress, apply, dbKey);

    }
}
