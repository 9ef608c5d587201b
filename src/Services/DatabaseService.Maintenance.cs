/*
 * Maintains the encrypted SQLite database and its hash-chained audit log. It covers changing the
 * key, closing with a WAL checkpoint, checkpointing on demand, and recovering from corruption.
 * Recovery goes in order: repair in place, copy readable rows into a fresh file, then restore the
 * newest readable ZIP backup, and finally reopen. The methods share `_sqliteConnection`,
 * `_context`, `_isCloudConnectionActive` and the `_dbLock` gate. The public entry points wait on
 * `_dbLock`. `CloseDatabaseInternalAsync`, `SelfHealOrRestoreSqliteAsync` and
 * `CreateAuditLogAsync` take no lock themselves, so the caller must already hold it.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using System.Text.Json;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Helpers;


namespace PraxismanagerV2.Services;

public partial class DatabaseService : IDatabaseService
{
        public async System.Threading.Tasks.Task ChangeDatabasePasswordAsync(string newPassword)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_sqliteConnection != null && !_isCloudConnectionActive)
                {
                    var safeNewPassword = newPassword.Replace("'", "''");
                    try
                    {
                        using var cmd = _sqliteConnection.CreateCommand();
                        cmd.CommandText = $"PRAGMA rekey = '{safeNewPassword}';";
                        // Any exception whose message contains "not an error", or "ok" in any
                        // letter case, is treated as success. Every other exception reaches the
                        // caller after the lock is released.
                        await cmd.ExecuteNonQueryAsync();
                    }
                    catch (Exception ex) when (ex.Message.Contains("not an error") || ex.Message.ToLower().Contains("ok"))
                    {
                        // Ignore false 'not an error' success messages
                    }
                }
            }
            finally { _dbLock.Release(); }
        }


        /// <summary>
        /// Public close that serialises with all other database work through `_dbLock` before
        /// tearing the connection down.
        /// </summary>
        public async System.Threading.Tasks.Task CloseDatabaseAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                await CloseDatabaseInternalAsync();
            }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Tears down in a fixed order. The EF context is disposed first because it is built on
        /// `_sqliteConnection`. Then the WAL is checkpointed while the connection is still open.
        /// Then the connection is closed and disposed. The caller must hold `_dbLock`. Both fields
        /// are null afterwards, so later calls see "no database".
        /// </summary>
        private async System.Threading.Tasks.Task CloseDatabaseInternalAsync()
        {
            if (_context != null)
            {
                await _context.DisposeAsync();
                _context = null;
            }
            
            if (_sqliteConnection != null)
            {
                // A failed checkpoint is swallowed so the close and dispose below still run and
                // the file handle is released.
                try 
                { 
                    // Execute a clean WAL checkpoint (TRUNCATE) on close so that all 
                    // remaining data in the WAL file (-wal) is written back to the main .db file.
                    if (_sqliteConnection.State == ConnectionState.Open)
                    {
                        using var walCmd = _sqliteConnection.CreateCommand();
                        walCmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                        await walCmd.ExecuteNonQueryAsync();
                    }
                } 
                catch { } 
                // Both fields are reset to null only after disposal. A second call therefore skips
                // these blocks instead of disposing twice.
                await _sqliteConnection.CloseAsync();
                await _sqliteConnection.DisposeAsync();
                _sqliteConnection = null;
            }
            
            // Clear pooled connections across the process
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            
            // Force garbage collection to ensure memory-mapped files (.db) are OS-unlocked
            System.GC.Collect();
            // Waiting for finalizers lets any unreachable SQLite handles release their file locks
            // before the delay and before callers copy or replace the file.
            System.GC.WaitForPendingFinalizers();
            
            // Brief delay to ensure OS filesystem fully releases exclusive handles before backup/copy
            await Task.Delay(200);
        }

        /// <summary>
        /// Executes a clean SQLite WAL checkpoint on the connection 
        /// while it is held open by the application.
        /// This merges all pending -wal writes back into the main .db file 
        /// without closing the database.
        /// </summary>
        public async System.Threading.Tasks.Task RunGarbageCollectorAsync()
        {
            // This first check runs without the lock only to avoid waiting when there is nothing
            // to checkpoint. The connection can still close before the lock is taken, so the state
            // is checked again inside.
            if (_isCloudConnectionActive || _sqliteConnection == null) return;
            
            await _dbLock.WaitAsync();
            try
            {
                if (_sqliteConnection != null && _sqliteConnection.State == ConnectionState.Open)
                {
                    // Every exception is swallowed here. A failed checkpoint leaves the WAL as it
                    // was and does not reach the caller.
                    using var cmd = _sqliteConnection.CreateCommand();
                    // TRUNCATE ensures maximum physical merge of WAL file contents into main db
                    cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch { }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Escalates through repairs on the open connection and returns at the first level that
        /// works. Failures of `REINDEX`/`VACUUM` and of the audit table repair are ignored; only
        /// the core table read decides. In demo mode, a failed core read returns with the
        /// connection left as it is. Otherwise the database is closed and rebuilt from salvage or a
        /// backup. The method throws if neither works.
        /// </summary>
        private async System.Threading.Tasks.Task SelfHealOrRestoreSqliteAsync(string dbPath, string dbKey, bool isDemoMode)
        {
            if (_sqliteConnection == null) return;

            // 1. Try standard REINDEX + VACUUM first
            try
            {
                // `VACUUM` rewrites the whole file. An error here is swallowed on purpose, because
                // the table reads below decide whether the database is usable.
                await using var reindexCmd = _sqliteConnection.CreateCommand();
                reindexCmd.CommandText = "REINDEX; VACUUM;";
                await reindexCmd.ExecuteNonQueryAsync();
            }
            catch { }

            // 2. Check AuditLogs integrity
            try
            {
                await using var checkCmd = _sqliteConnection.CreateCommand();
                checkCmd.CommandText = "SELECT count(*) FROM AuditLogs;";
                // Reading the count forces SQLite to walk the table's pages, so a damaged
                // `AuditLogs` b-tree throws here.
                await checkCmd.ExecuteScalarAsync();
            }
            catch
            {
                // AuditLogs is unreadable -> drop and recreate
                try
                {
                    await using var dropCmd = _sqliteConnection.CreateCommand();
                    // Dropping the table discards the whole audit chain. The new chain then starts
                    // again from the genesis hash in `CreateAuditLogAsync`. The column list must
                    // match the `AuditLogEntry` fields that method writes.
                    dropCmd.CommandText = @"
                        DROP TABLE IF EXISTS AuditLogs;
                        CREATE TABLE IF NOT EXISTS AuditLogs (
                            Id TEXT NOT NULL CONSTRAINT PK_AuditLogs PRIMARY KEY,
                            TableName TEXT NOT NULL DEFAULT '',
                            RecordId TEXT NOT NULL DEFAULT '',
                            Action TEXT NOT NULL DEFAULT '',
                            SerializedData TEXT NOT NULL DEFAULT '',
                            Benutzer TEXT NOT NULL DEFAULT '',
                            PreviousHash TEXT NOT NULL DEFAULT '',
                            CurrentHash TEXT NOT NULL DEFAULT '',
                            CreatedAt INTEGER NOT NULL DEFAULT 0,
                            SequenceNumber INTEGER NOT NULL DEFAULT 0
                        );";
                    await dropCmd.ExecuteNonQueryAsync();
                }
                catch { }
            }

            // 3. Test core tables
            try
            {
                await using var coreCmd = _sqliteConnection.CreateCommand();
                // Microsoft.Data.Sqlite runs each statement of a multi-statement command in turn.
                // Any one of the five tables being unreadable throws and drops to the catch.
                // Reaching the `return` means all five were read.
                coreCmd.CommandText = "SELECT count(*) FROM Patients; SELECT count(*) FROM PatientNotes; SELECT count(*) FROM PatientMedications; SELECT count(*) FROM Invoices; SELECT count(*) FROM Appointments;";
                await coreCmd.ExecuteNonQueryAsync();
                return; // Core tables are healthy!
            }
            catch 
            {
                if (isDemoMode) return;
            }

            // The file must be unlocked before the salvage can replace it. This call also sets
            // `_sqliteConnection` and `_context` to null until the reopen below.
            await CloseDatabaseInternalAsync();

            // Step A: Attempt targeted live salvage of patient records from the broken DB
            var salvageSuccess = await TrySalvageSqliteTablesAsync(dbPath, dbKey);

            // Step B: If salvage does not yield records, attempt to restore from newest valid backup ZIP
            if (!salvageSuccess)
            {
                // A backup is tried only when salvage reports false, and salvage reports false
                // when no patient row was copied.
                salvageSuccess = await TryRestoreNewestValidDatabaseFromBackupsAsync(dbPath, dbKey);
            }

            if (salvageSuccess)
            {
                _sqliteConnection = new SqliteConnection($"Data Source={dbPath};");
                await _sqliteConnection.OpenAsync();
                await using var reindexCmd = _sqliteConnection.CreateCommand();
                // These cipher settings must stay identical to the ones in the salvage and backup
                // probes. The salvaged file is written with them and the backup is checked with
                // them, so any difference would make the replacement file unreadable here.
                reindexCmd.CommandText = $"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256;";
                await reindexCmd.ExecuteNonQueryAsync();
                _context = new PraxisDbContext(_sqliteConnection);
            }
            else
            {
                // The fixed message token is the only signal that neither salvage nor backup
                // restore produced a usable file. `_sqliteConnection` and `_context` stay null in
                // this case.
                throw new InvalidOperationException("CRITICAL_DB_CORRUPTION");
            }
        }

        /// <summary>
        /// Targeted Live Salvage: Scans the corrupt database table by table, extracting active rows directly 
        /// into a fresh clean file while skipping corrupt rows.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TrySalvageSqliteTablesAsync(string dbPath, string dbKey)
        {
            // Builds a fresh encrypted file next to the original and copies every readable row of
            // the listed tables into it. Tables are copied in list order inside one transaction.
            // The original is replaced only if at least one `Patients` insert ran. Any exception
            // outside the per-row and per-table catches makes the method return false, and the
            // temporary file is deleted on every path.
            if (!System.IO.File.Exists(dbPath)) return false;
            var cleanDbPath = dbPath + ".salvage_tmp";
            var corruptBakPath = dbPath + ".corrupt_bak";

            try
            {
                // A leftover `.salvage_tmp` from an earlier run is removed first. Otherwise
                // `EnsureCreatedAsync` would find an existing schema and the copy would merge into
                // stale rows.
                if (System.IO.File.Exists(cleanDbPath)) System.IO.File.Delete(cleanDbPath);

                int rescuedPatients = 0;

                // 1. Open new clean DB
                using (var newConn = new SqliteConnection($"Data Source={cleanDbPath};Pooling=False;"))
                {
                    // `Pooling=False` on both connections means disposing them releases the file
                    // handles. The `File.Copy` and `File.Delete` calls after the using blocks
                    // depend on that.
                    await newConn.OpenAsync();
                    await using (var keyCmd = newConn.CreateCommand())
                    {
                        // `synchronous = FULL` makes SQLite sync the salvage file to disk on each
                        // commit.
                        keyCmd.CommandText = $"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256; PRAGMA synchronous = FULL;";
                        await keyCmd.ExecuteNonQueryAsync();
                    }

                    using (var newCtx = new PraxisDbContext(newConn))
                    {
                        // The EF model creates the current schema in the empty file. The column
                        // lists read below come from this schema, not from the corrupt file.
                        await newCtx.Database.EnsureCreatedAsync();
                    }

                    using (var oldConn = new SqliteConnection($"Data Source={dbPath};Pooling=False;"))
                    {
                        await oldConn.OpenAsync();
                        await using (var keyCmd = oldConn.CreateCommand())
                        {
                            keyCmd.CommandText = $"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256;";
                            await keyCmd.ExecuteNonQueryAsync();
                        }

                        // Only these tables are copied; any other table in the old file is left
                        // behind. A name absent from the new schema gives an empty `table_info`
                        // result and is skipped at the `cols.Count` check.
                        var criticalTables = new[] { 
                            "Patients", "PatientNotes", "PatientMedications", 
                            "Invoices", "InvoiceItems", "CashbookEntries", 
                            "RecurringExpenses", "Commissions", "Todos", 
                            "Appointments", "AppointmentParticipants",
                            "users", "InternalSettingsBackup"
                        };

                        // All tables share one transaction, committed once after the loop. A row
                        // that failed to insert is caught individually and does not undo the
                        // others.
                        using (var transaction = newConn.BeginTransaction())
                        {
                            foreach (var table in criticalTables)
                            {
                                try
                                {
                                    // Get columns of new table
                                    var cols = new List<string>();
                                    await using var pragmaCmd = newConn.CreateCommand();
                                    pragmaCmd.Transaction = transaction;
                                    pragmaCmd.CommandText = $"PRAGMA table_info({table});";
                                    await using (var r = await pragmaCmd.ExecuteReaderAsync())
                                    {
                                        while (await r.ReadAsync()) cols.Add(r.GetString(1));
                                    }
                                    // An empty column list means the new schema has no such table,
                                    // so there is nothing to copy into.
                                    if (cols.Count == 0) continue; 

                                    // Read from old DB row-by-row, skip corrupt rows
                                    await using var keyCmd = oldConn.CreateCommand();
                                    keyCmd.CommandText = $"SELECT * FROM {table};";
                                    await using var reader = await keyCmd.ExecuteReaderAsync();
                                    // A read failure on the old file ends only this table, and the
                                    // rows after the damaged page are lost. The next table is
                                    // still tried.
                                    while (true)
                                    {
                                        bool hasRow = false;
                                        try
                                        {
                                            hasRow = await reader.ReadAsync();
                                        }
                                        catch
                                        {
                                            // Stop this table when reading fails
                                            break;
                                        }
                                        if (!hasRow) break;

                                        try
                                        {
                                            var names = new List<string>();
                                            var sqliteParams = new List<Microsoft.Data.Sqlite.SqliteParameter>();
                                            // Copies only the columns that exist in both files,
                                            // matched ignoring case. For example, an old row with
                                            // `Id`, `Name` and `Obsolete` against a new table with
                                            // `Id`, `Name` and `Extra` inserts `Id` and `Name`;
                                            // `Extra` gets its column default.
                                            for (int i = 0; i < reader.FieldCount; i++)
                                            {
                                                var colName = reader.GetName(i);
                                                if (cols.Any(c => c.Equals(colName, StringComparison.OrdinalIgnoreCase)))
                                                {
                                                    names.Add($"\"{colName}\"");
                                                    var val = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                                                    // The parameter name here uses the reader's column
                                                    // index, so it can skip numbers; only its `Value` is
                                                    // used later.
                                                    sqliteParams.Add(new Microsoft.Data.Sqlite.SqliteParameter($"@p{i}", val));
                                                }
                                            }
                                            if (names.Count > 0)
                                            {
                                                await using var writeCmd = newConn.CreateCommand();
                                                writeCmd.Transaction = transaction;
                                                // `INSERT OR IGNORE` skips rows whose key already
                                                // exists in the new file. The placeholders are
                                                // numbered `@p0`…`@pN-1` in the same order as
                                                // `names`.
                                                writeCmd.CommandText = $"INSERT OR IGNORE INTO \"{table}\" ({string.Join(", ", names)}) VALUES ({string.Join(", ", Enumerable.Range(0, names.Count).Select(idx => $"@p{idx}"))});";
                                                for (int i = 0; i < sqliteParams.Count; i++)
                                                {
                                                    // Parameters are recreated with sequential names to
                                                    // match the placeholders. With old columns 0 and 2
                                                    // kept, the values are bound as `@p0` and `@p1`, not
                                                    // `@p0` and `@p2`.
                                                    writeCmd.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter($"@p{i}", sqliteParams[i].Value));
                                                }
                                                await writeCmd.ExecuteNonQueryAsync();
                                                // The counter goes up for every `Patients` insert
                                                // that ran without error, including rows ignored as
                                                // duplicates. It only decides whether the salvage
                                                // counts as a success.
                                                if (table.Equals("Patients", StringComparison.OrdinalIgnoreCase)) rescuedPatients++;
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                catch { }
                            }
                            transaction.Commit();
                        }
                    }
                }

                // Step C: Replace corrupted file with salvaged items if patients found
                if (rescuedPatients > 0)
                {
                    // The corrupt file is kept as `.corrupt_bak`, overwriting any earlier one. A
                    // failed copy does not stop the replacement.
                    try { System.IO.File.Copy(dbPath, corruptBakPath, true); } catch { }
                    // The old `-wal` and `-shm` files belong to the corrupt database. They are
                    // removed so SQLite does not apply them to the replacement copied in next.
                    try { if (System.IO.File.Exists(dbPath + "-wal")) System.IO.File.Delete(dbPath + "-wal"); } catch { }
                    try { if (System.IO.File.Exists(dbPath + "-shm")) System.IO.File.Delete(dbPath + "-shm"); } catch { }

                    System.IO.File.Copy(cleanDbPath, dbPath, true);
                    System.IO.File.Delete(cleanDbPath);
                    return true;
                }
            }
            catch { }
            finally
            {
                // Deletes the temporary file on every path. On success it is already gone; on
                // failure or exception this keeps it from being picked up on the next run.
                try { if (System.IO.File.Exists(cleanDbPath)) System.IO.File.Delete(cleanDbPath); } catch { }
            }

            return false;
        }

        /// <summary>
        /// Checks all ZIP backups in the candidate backup folders, extracts their DB files to temp,
        /// and checks that their core tables can be read to identify the newest valid backup.
        /// Replaces the corrupt database file if a valid backup is found.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TryRestoreNewestValidDatabaseFromBackupsAsync(string targetDbPath, string dbKey)
        {
            // Walks all ZIP backups from newest to oldest by last write time and extracts one
            // database entry from each. The first extract that can be decrypted and read is copied
            // over `targetDbPath`. Archives that fail to open, extract or verify are skipped, and
            // any other error returns false.
            try
            {
                var settings = GetSettings();
                var usableBackupFolders = SafeFile.GetCandidateBackupFolders(settings.Praxis?.BackupFolderPath)
                    .Where(Directory.Exists)
                    .ToList();

                // A folder that cannot be listed adds no files instead of aborting the scan. Empty
                // files and those that `SafeFile.IsCloudPlaceholder` reports are excluded before
                // sorting.
                var backupZips = usableBackupFolders
                    .SelectMany(d =>
                    {
                        try { return new DirectoryInfo(d).GetFiles("*.zip"); }
                        catch { return Array.Empty<FileInfo>(); }
                    })
                    .Where(f => f.Length > 0 && !SafeFile.IsCloudPlaceholder(f.FullName))
                    .OrderByDescending(f => f.LastWriteTime)
                    .ToList();

                foreach (var zipFileInfo in backupZips)
                {
                    // Each archive gets its own uniquely named temporary file, which the `finally`
                    // below deletes even when the loop `continue`s or returns.
                    var tempDbPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"nd_probe_{Guid.NewGuid():N}.db");
                    try
                    {
                        // Safely read ZIP entries
                        using (var zip = BackupService.OpenBackupArchiveRead(zipFileInfo.FullName))
                        {
                            // `FirstOrDefault` takes the first entry, in archive order, that
                            // matches either condition. An entry named `praxis_datenbank.db` is
                            // therefore not preferred over an earlier `.db` entry without "demo"
                            // in its name.
                            var dbEntry = zip.Entries.FirstOrDefault(e => 
                                e.Name.Equals("praxis_datenbank.db", StringComparison.OrdinalIgnoreCase) || 
                                (e.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) && !e.Name.Contains("demo", StringComparison.OrdinalIgnoreCase)));

                            if (dbEntry == null || dbEntry.Length == 0) continue;
                            dbEntry.ExtractToFile(tempDbPath, overwrite: true);
                        }

                        // Open temporary extracted backup to verify healthy tables
                        bool isValid = false;
                        using (var probeConn = new SqliteConnection($"Data Source={tempDbPath};Pooling=False;"))
                        {
                            await probeConn.OpenAsync();
                            await using (var cmd = probeConn.CreateCommand())
                            {
                                cmd.CommandText = $"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256;";
                                await cmd.ExecuteNonQueryAsync();

                                // Verify schema read
                                cmd.CommandText = "SELECT count(*) FROM sqlite_master;";
                                await cmd.ExecuteScalarAsync();

                                // Check if Patients table exists and test row read
                                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='Patients' COLLATE NOCASE;";
                                var patName = await cmd.ExecuteScalarAsync() as string;
                                // If the backup has no `Patients` table, the core-table reads are
                                // skipped and the backup is still accepted as valid.
                                if (!string.IsNullOrEmpty(patName))
                                {
                                    // REINDEX broken indexes if present
                                    try
                                    {
                                        // `REINDEX` runs on the extracted copy. Any index repair
                                        // it makes is kept in the file that is copied to the
                                        // target below.
                                        cmd.CommandText = "REINDEX;";
                                        await cmd.ExecuteNonQueryAsync();
                                    }
                                    catch { }

                                    // Test actual row fetch on core tables to check patient data validity
                                    cmd.CommandText = "SELECT count(*) FROM Patients; SELECT count(*) FROM PatientNotes; SELECT count(*) FROM Invoices;";
                                    // As in the self-heal check, each statement runs in turn, and
                                    // one unreadable table rejects this backup.
                                    await cmd.ExecuteNonQueryAsync();
                                }
                                isValid = true;
                            }
                        }

                        if (isValid)
                        {
                            // Found a valid backup! Restore targetDbPath from it and return success
                            try { if (System.IO.File.Exists(targetDbPath + "-wal")) System.IO.File.Delete(targetDbPath + "-wal"); } catch { }
                            try { if (System.IO.File.Exists(targetDbPath + "-shm")) System.IO.File.Delete(targetDbPath + "-shm"); } catch { }
                            // The target is overwritten only after the stale `-wal`/`-shm` files
                            // are deleted. If the copy throws, the catch moves on and a later,
                            // older archive may still be tried.
                            System.IO.File.Copy(tempDbPath, targetDbPath, true);
                            return true;
                        }
                    }
                    catch { continue; }
                    finally
                    {
                        try { if (System.IO.File.Exists(tempDbPath)) System.IO.File.Delete(tempDbPath); } catch { }
                    }
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Public audit entry point. `_context` is checked again after the wait because a close can
        /// null it while this call is queued. When no database is open, the entry is dropped
        /// without an error.
        /// </summary>
        public async System.Threading.Tasks.Task LogAuditEntryAsync(string tableName, string recordId, string action, string serializedData)
        {
            if (_context == null) return;
            await _dbLock.WaitAsync();
            try 
            { 
                if (_context != null) await CreateAuditLogAsync(tableName, recordId, action, serializedData);
            }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Appends one entry to a hash chain. Each entry stores the previous entry's `CurrentHash`
        /// and a SHA-256 over its own fields, so changing a stored row breaks every later link. The
        /// caller must hold `_dbLock`. Failures are only written to debug output and never reach
        /// the caller.
        /// </summary>
        private async System.Threading.Tasks.Task CreateAuditLogAsync(string tableName, string recordId, string action, string serializedData)
        {
            if (_context == null) return;
            AuditLogEntry? entry = null;

            // Cloud-DB: das Paar SELECT(Vorgängerhash) + INSERT muss atomar sein,
            // daher eigene Transaktion plus Advisory-Lock.
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? ownTx = null;
            try
            {
                // A transaction is opened only when none is active. If the caller already has one,
                // the advisory lock below is bound to that transaction and released when it ends.
                if (_isCloudConnectionActive && _context.Database.CurrentTransaction == null)
                    ownTx = await _context.Database.BeginTransactionAsync();
                if (_isCloudConnectionActive)
                    await _context.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(hashtext({0}));", (object)"nd_audit_seq");

                // The predecessor is the hashed entry with the highest sequence number; the
                // creation time breaks ties. Entries with an empty hash are ignored. With no
                // predecessor, the sequence starts at 1.
                var lastLog = await _context.AuditLogs.AsNoTracking()
                    .Where(l => !string.IsNullOrEmpty(l.CurrentHash))
                    .OrderByDescending(l => l.SequenceNumber)
                    .ThenByDescending(l => l.CreatedAt)
                    .FirstOrDefaultAsync();
                long nextSeq = (lastLog?.SequenceNumber ?? 0) + 1;

                // LEGACY-BACKFILL: Bestandseintraege tragen die Sequenz 0. Der erste neue Eintrag
                // setzt die Sequenz hinter die Anzahl der vorhandenen Eintraege fort.
                if (lastLog != null && lastLog.SequenceNumber == 0)
                {
                    // Example: if the newest hashed entry has sequence 0 and 5 hashed entries
                    // exist, the next sequence is 6. `Math.Max` keeps the result at least 1.
                    int legacyCount = await _context.AuditLogs.AsNoTracking()
                        .CountAsync(l => !string.IsNullOrEmpty(l.CurrentHash));
                    nextSeq = Math.Max(1, legacyCount + 1);
                }

                // Zeitstempel auf Millisekunden abschneiden, damit der gehashte Wert dem gespeicherten entspricht.
                var _now = DateTime.Now;
                // Removing the sub-millisecond ticks makes the stored `CreatedAt` match the `fff`
                // text in the hash input. For example, 10:15:30.1234567 becomes 10:15:30.123.
                var nowMs = new DateTime(_now.Ticks - (_now.Ticks % TimeSpan.TicksPerMillisecond), DateTimeKind.Unspecified);
                // The fixed genesis string is the predecessor hash for the first entry in an empty
                // chain, including after the table is recreated.
                string prev = lastLog?.CurrentHash ?? "GENESIS_BLOCK_0000000000";
                entry = new AuditLogEntry
                {
                    TableName = tableName,
                    RecordId = recordId,
                    Action = action,
                    SerializedData = serializedData,
                    Benutzer = AppSession.CurrentUser?.Username ?? Environment.UserName,
                    PreviousHash = prev,
                    CreatedAt = DateTime.Now
                };

                // Der Hash unten wird über diese Felder gerechnet; '\0' wird entfernt.
                entry.TableName = (tableName ?? string.Empty).Replace("\0", string.Empty);
                entry.RecordId = (recordId ?? string.Empty).Replace("\0", string.Empty);
                entry.Action = (action ?? string.Empty).Replace("\0", string.Empty);
                entry.SerializedData = (serializedData ?? string.Empty).Replace("\0", string.Empty);
                entry.Benutzer = (entry.Benutzer ?? string.Empty).Replace("\0", string.Empty);

                // The sequence number and the truncated time are set here, after the initializer's
                // `DateTime.Now`. The values hashed below are the ones that get saved.
                entry.SequenceNumber = nextSeq;
                entry.CreatedAt = nowMs;

                // Every field is joined with `|` behind a `v2` prefix. Any check of the chain must
                // rebuild this exact string, in this order and with this date format, to get the
                // same Base64 hash.
                var hashInput =
                    $"v2|{entry.SequenceNumber}|{entry.PreviousHash}|{entry.TableName}|{entry.RecordId}|{entry.Action}|{entry.SerializedData}|{entry.Benutzer}|{entry.CreatedAt:yyyy-MM-ddTHH:mm:ss.fff}";
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(hashInput));
                    entry.CurrentHash = Convert.ToBase64String(bytes);
                }

                _context.AuditLogs.Add(entry);
                await _context.SaveChangesAsync();
                // The transaction is committed only if this method opened it. A caller's outer
                // transaction is left for the caller to commit.
                if (ownTx != null) await ownTx.CommitAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"INTEGRITÄTSFEHLER: Audit-Eintrag fehlgeschlagen! {ex.Message}");
                // The entry is detached so the tracked but unsaved row is not saved again by a
                // later `SaveChangesAsync` on the shared context.
                if (ownTx != null) { try { await ownTx.RollbackAsync(); } catch { } }
                // Den fehlgeschlagenen Eintrag vom Kontext loesen, damit er spaetere Speichervorgaenge nicht blockiert.
                if (entry != null) { try { _context.Entry(entry).State = EntityState.Detached; } catch { } }
            }
            finally
            {
                if (ownTx != null) await ownTx.DisposeAsync();
            }
        }

        public Task<string> GetNextCashbookReceiptNumberAsync(bool isEinlage)
        {
            return Task.FromResult("KB-0001");
        }

        public Task BackupDatabaseAsync(string targetFolderPath) => Task.CompletedTask;
}
