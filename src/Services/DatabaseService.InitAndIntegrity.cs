/*
 * Copies local data into the active cloud database, loads the settings file, and maintains the
 * local encrypted SQLite file: it moves old "Beruf:" markers into their own field, rebuilds a
 * database whose schema is outdated, and runs integrity checks and VACUUM. The public operations
 * that touch `_context` (the cloud copy, the integrity check and the optimize step) take `_dbLock`
 * first, so only one of them runs at a time. `_context` and `_isCloudConnectionActive` decide
 * which store each operation works on. The cloud copy goes table by table, with master data first,
 * and then uploads documents one by one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Needs an active cloud connection in `_context`. Rows are copied out of a temporary
        /// `PraxisDbContext` over the local SQLite file. The returned tuple is (success, user
        /// message), and exceptions are turned into a message rather than thrown. `progress` gets
        /// (text, percent) pairs: 3–60 for the tables and 62–98 for the documents.
        /// </summary>
        public async Task<(bool, string)> MigrateLocalToActiveCloudAsync(string dbKey, IProgress<(string, int)> progress)
        {
            // `SemaphoreSlim` is not reentrant, so nothing called from inside this block may wait
            // on `_dbLock` again, or it would deadlock.
            await _dbLock.WaitAsync();
            try
            {
                if (!_isCloudConnectionActive || _context == null)
                {
                    return (false, "Die App ist aktuell nicht mit der Cloud verbunden.");
                }

                progress.Report(("Öffne lokale Datenbank...", 3));

                using var localConn = OpenLocalSqliteForMigration(dbKey);
                if (localConn == null)
                {
                    // No local file counts as success, because there was simply nothing to
                    // migrate.
                    return (true, "Keine lokalen Daten gefunden – es gab nichts zu kopieren.");
                }

                using var local = new PraxisDbContext(localConn);
                // The local schema is brought up to date before reading, so the table copies below
                // can query the current entity shapes.
                await EnsureLocalSqliteSchemaAsync(localConn, local);

                int patients = 0, invoices = 0, appts = 0;

                // Reihenfolge: erst Stammdaten, dann abhängige Daten
                progress.Report(("Kopiere Patienten...", 8));
                // Only the counts for patients, invoices and appointments are kept, because the
                // final message reports just those three.
                patients = await CopyTableAsync(local.Patients, _context.Patients, _context);

                progress.Report(("Kopiere Akten & Notizen...", 16));
                await CopyTableAsync(local.PatientNotes, _context.PatientNotes, _context);

                progress.Report(("Kopiere Medikamente...", 22));
                await CopyTableAsync(local.PatientMedications, _context.PatientMedications, _context);

                progress.Report(("Kopiere Rechnungen...", 30));
                invoices = await CopyTableAsync(local.Invoices, _context.Invoices, _context);
                progress.Report(("Kopiere Rechnungsposten...", 36));
                await CopyTableAsync(local.InvoiceItems, _context.InvoiceItems, _context);

                progress.Report(("Kopiere Ausgaben & Belege...", 42));
                await CopyTableAsync(local.CashbookEntries, _context.CashbookEntries, _context);
                progress.Report(("Kopiere Provisionen & Ausgaben...", 46));
                await CopyTableAsync(local.Commissions, _context.Commissions, _context);
                await CopyTableAsync(local.RecurringExpenses, _context.RecurringExpenses, _context);

                progress.Report(("Kopiere Termine...", 52));
                appts = await CopyTableAsync(local.Appointments, _context.Appointments, _context);
                progress.Report(("Kopiere Kursteilnehmer...", 54));
                await CopyTableAsync(local.AppointmentParticipants, _context.AppointmentParticipants, _context);

                progress.Report(("Kopiere Aufgaben...", 56));
                await CopyTableAsync(local.Todos, _context.Todos, _context);
                progress.Report(("Kopiere Protokoll...", 58));
                // A failure copying audit logs does not abort the migration. Clearing the tracker
                // drops any half-added entities so later `SaveChangesAsync` calls don't try to
                // insert them again.
                try { await CopyTableAsync(local.AuditLogs, _context.AuditLogs, _context); } catch { _context.ChangeTracker.Clear(); }

                // Benutzerkonten nur übernehmen, wenn die lokale Datenbank Benutzer enthält
                if (await local.Users.AnyAsync())
                {
                    progress.Report(("Kopiere Benutzer...", 60));
                    await CopyTableAsync(local.Users, _context.Users, _context);
                }

                // Dokumente: alle lesbaren Dateien hochladen
                var files = GetLocalDocumentFiles();
                long used = 0;
                // The cast to `long?` lets `SumAsync` return null on an empty table, which becomes
                // 0. Any error also leaves `used` at 0.
                try { used = (await _context.CloudDocuments.SumAsync(x => (long?)x.FileSize)) ?? 0; } catch { }

                int idx = 0, uploaded = 0, skipped = 0;
                foreach (var (patientId, path) in files)
                {
                    idx++;
                    // Document progress fills 62–98. For example, with 10 files, file 5 gives 62 +
                    // (int)(0.5 × 36) = 80, and file 10 gives 98. `Math.Max` guards against
                    // dividing by zero.
                    int pct = 62 + (int)(idx / (double)Math.Max(1, files.Count) * 36);
                    string name = Path.GetFileName(path);
                    progress.Report(($"Übertrage Dokument {idx}/{files.Count}: {name}", pct));
                    try
                    {
                        byte[] bytes = await File.ReadAllBytesAsync(path);
                        // Files under the `__belege__` id are encrypted with `dbKey` into a temp
                        // file first, and those encrypted bytes are uploaded. Files for any other
                        // id are uploaded exactly as read.
                        if (patientId == "__belege__")
                        {
                            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".aes");
                            await FileSecurityHelper.EncryptFileAsync(path, temp, dbKey);
                            bytes = await File.ReadAllBytesAsync(temp);
                            try { File.Delete(temp); } catch { }
                        }
                        // Files that would push the running total past the storage limit are
                        // counted as skipped and stay local.
                        if (used + bytes.Length > MAX_CLOUD_STORAGE_BYTES) { skipped++; continue; }

                        // A document is identified by patient id plus file name, so uploading the
                        // same file again replaces its data instead of adding a duplicate.
                        var existing = await _context.CloudDocuments
                            .FirstOrDefaultAsync(x => x.PatientId == patientId && x.FileName == name);
                        if (existing != null)
                        {
                            // The old size comes off the total here, and the new size is added
                            // after saving. Example: used 100, old 30, new 40 gives 70, then 110.
                            used -= existing.FileSize;
                            existing.FileData = bytes;
                            existing.FileSize = bytes.Length;
                            existing.CreatedAt = DateTime.Now;
                        }
                        else
                        {
                            _context.CloudDocuments.Add(new CloudDocumentEntity
                            {
                                PatientId = patientId,
                                FileName = name,
                                FileData = bytes,
                                FileSize = bytes.Length,
                                CreatedAt = DateTime.Now
                            });
                        }
                        // Saving after each file keeps one failing document from undoing the
                        // others that were already uploaded.
                        await _context.SaveChangesAsync();
                        // Tracking leeren – so hält der Kontext die großen Byte-Arrays nicht dauerhaft fest
                        _context.ChangeTracker.Clear();
                        used += bytes.Length;
                        uploaded++;
                    }
                    catch { skipped++; _context.ChangeTracker.Clear(); }
                }

                progress.Report(("Fertig!", 100));
                var msg = $"{patients} Patienten, {invoices} Rechnungen, {appts} Termine und {uploaded} Dokumente wurden auf den Server kopiert.";
                if (skipped > 0) msg += $"\n\n{skipped} Dokument(e) konnten nicht übertragen werden (Speicherlimit oder Lesefehler) und liegen weiterhin lokal auf diesem PC.";
                return (true, msg);
            }
            catch (Exception ex)
            {
                return (false, "Fehler beim Kopieren der Daten: " + ex.Message);
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// When true, `GetSettings` reads `sandbox_settings.json` instead of the session's settings
        /// file.
        /// </summary>
        public bool IsSandboxMode { get; private set; } = false;

        /// <summary>
        /// A single permit, so the operations that wait on it run one after another and never
        /// overlap on `_context`.
        /// </summary>
        private readonly SemaphoreSlim _dbLock = new SemaphoreSlim(1, 1);

        public DatabaseService(IAuditLogService auditLog)
        {
            _auditLog = auditLog;
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The database folder lives under the user's roaming application data and is created
            // on construction, so later code can rely on it existing.
            _dbFolder = Path.Combine(appData, "PraxismanagerV2", "Database");

            if (!Directory.Exists(_dbFolder))
            {
                Directory.CreateDirectory(_dbFolder);
            }
        }

        /// <summary>
        /// Missing, unreadable or invalid JSON all fall back to a default `AppSettingsModel`, so
        /// callers never get null.
        /// </summary>
        private AppSettingsModel GetSettings()
        {
            string settingsFile = IsSandboxMode ? "sandbox_settings.json" : PraxismanagerV2.Core.AppSession.SettingsFileName;
            var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", settingsFile);
            if (File.Exists(settingsPath))
            {
                try
                {
                    var model = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(settingsPath)) ?? new AppSettingsModel();
                    // When EC-card payment is disabled, the old exact EC-card invoice text is
                    // swapped for the generic card wording. This happens in memory only; the file
                    // on disk is not rewritten.
                    if (model.Praxis != null && !model.Praxis.PaymentEcCardEnabled)
                    {
                        string? legacy = model.Praxis.RechnungstextEcCard?.Trim();
                        if (string.Equals(legacy, "Der Rechnungsbetrag wurde dankend per EC-Karte beglichen.", StringComparison.Ordinal))
                        {
                            model.Praxis.RechnungstextEcCard = "Der Rechnungsbetrag wurde dankend per Karte beglichen.";
                        }
                    }

                    return model;
                }
                catch (Exception) { }
            }
            return new AppSettingsModel();
        }

        /// <summary>
        /// Completes immediately and does no work.
        /// </summary>
        public Task InitAsync() { return Task.CompletedTask; }

        /// <summary>
        /// Prüft, ob in der Datenbank noch Einträge mit altem "Beruf: xyz"-Merker in
        /// den Wichtigen Informationen stehen, und überträgt sie ins Feld Beruf.
        /// Ändert nichts, wenn die Datenbank schon sauber ist.
        /// </summary>
        private async Task MigrateImportedBerufOutOfCaveInternalAsync()
        {
            if (_context == null) return;
            try
            {
                // The database narrows the candidates by substring. Each line is then checked
                // again below with a case-insensitive `StartsWith`, so only lines that begin with
                // the marker count.
                var candidates = await _context.Patients
                    .Where(p => p.WichtigeInfo != null && p.WichtigeInfo.Contains("Beruf:"))
                    .ToListAsync();

                if (candidates.Count == 0) return;

                bool changed = false;
                foreach (var p in candidates)
                {
                    if (string.IsNullOrWhiteSpace(p.WichtigeInfo)) continue;

                    // Line endings are normalised first, so CRLF, LF and lone CR all split the
                    // same way.
                    var lines = p.WichtigeInfo.Replace("\r\n", "\n").Replace('\r', '\n')
                        .Split('\n');
                    var keep = new System.Collections.Generic.List<string>();
                    string moved = string.Empty;
                    bool foundMarker = false;

                    // Example: "Allergie X\r\nBeruf: Lehrer\n\nBeruf: Arzt" keeps "Allergie X",
                    // takes "Lehrer" as the value, and drops every marker line and the blank line.
                    // Kept lines come out trimmed.
                    foreach (var raw in lines)
                    {
                        var line = raw.Trim();
                        if (line.StartsWith("Beruf:", StringComparison.OrdinalIgnoreCase))
                        {
                            var value = line.Substring("Beruf:".Length).Trim();
                            if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(moved))
                                moved = value;
                            foundMarker = true;
                        }
                        else if (!string.IsNullOrWhiteSpace(line))
                        {
                            keep.Add(line);
                        }
                    }

                    // Rows that matched the DB filter only in the middle of a line are left
                    // untouched.
                    if (!foundMarker) continue;

                    // An existing Beruf is never overwritten, but the marker lines are still
                    // removed from the info text.
                    if (!string.IsNullOrWhiteSpace(moved) && string.IsNullOrWhiteSpace(p.Beruf))
                        p.Beruf = moved;

                    // Remaining lines are rejoined with the platform newline. If nothing remains,
                    // the field becomes empty rather than null.
                    p.WichtigeInfo = keep.Count > 0 ? string.Join(Environment.NewLine, keep) : string.Empty;
                    changed = true;
                }

                if (changed)
                {
                    await _context.SaveChangesAsync();
                    // Clearing the tracker keeps the patient entities loaded here from staying
                    // attached to the shared context.
                    _context.ChangeTracker.Clear();
                }
            }
            catch (Exception)
            {
                // Best-effort: wir wollen den App-Start nicht stören, wenn die Migration scheitert.
            }
        }

        /// <summary>
        /// Rebuilds an outdated local SQLCipher database in place. It detects old column shapes,
        /// backs up the file, creates a fresh schema through EF, and copies the data across with
        /// type conversion. If the copy fails, the backup is restored and an exception is thrown.
        /// </summary>
        private async Task CheckAndMigrateLegacySqliteSchemaAsync(string dbPath, string dbKey)
        {
            if (!File.Exists(dbPath)) return;

            bool needsMigration = false;
            using (var checkConn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};"))
            {
                try
                {
                    await checkConn.OpenAsync();
                    using var cmd = checkConn.CreateCommand();
                    // The key's single quotes are doubled so it stays a valid SQL literal. The
                    // cipher settings must match the ones used on the other connections below, or
                    // those connections cannot read the file.
                    cmd.CommandText = $"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256;";
                    await cmd.ExecuteNonQueryAsync();

                    cmd.CommandText = "PRAGMA table_info(Patients);";
                    using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        string name = reader.GetString(1);
                        string type = reader.GetString(2);
                        // Any one of these marks an old schema: `CreatedAt` stored as TEXT, `Id`
                        // as INTEGER, or a `HasAnamnesisConsent` column being present.
                        if ((name.Equals("CreatedAt", StringComparison.OrdinalIgnoreCase) && type.Equals("TEXT", StringComparison.OrdinalIgnoreCase)) ||
                            (name.Equals("Id", StringComparison.OrdinalIgnoreCase) && type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase)) ||
                            (name.Equals("HasAnamnesisConsent", StringComparison.OrdinalIgnoreCase)))
                        {
                            needsMigration = true;
                            break;
                        }
                    }
                }
                catch
                {
                    // If the file cannot be opened or read with this key, the method leaves it
                    // alone and does not attempt a migration.
                    return;
                }
            }

            if (!needsMigration) return;
            // An older backup is replaced. After a successful run, the backup file is left next to
            // the database.
            string backupPath = dbPath + ".legacy_migration.bak";
            if (File.Exists(backupPath)) File.Delete(backupPath);
            File.Copy(dbPath, backupPath);

            try
            {
                // Pooled connections can still hold the file open, which would make the delete
                // fail.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                File.Delete(dbPath);
                
                using (var checkConn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};"))
                {
                    await checkConn.OpenAsync();
                    using (var cmd = checkConn.CreateCommand())
                    {
                        cmd.CommandText = $"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256;";
                        await cmd.ExecuteNonQueryAsync();
                    }

                    using (var newCtx = new PraxisDbContext(checkConn))
                    {
                        // The new file gets the current EF model schema and is empty until the
                        // copy below.
                        await newCtx.Database.EnsureCreatedAsync();
                    }

                    using (var oldConn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={backupPath};"))
                    {
                        await oldConn.OpenAsync();
                        using (var cmd = oldConn.CreateCommand())
                        {
                            cmd.CommandText = $"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256;";
                            await cmd.ExecuteNonQueryAsync();
                        }

                        // Tables are driven by the new schema, so tables that exist only in the
                        // old file are not copied.
                        var tables = new List<string>();
                        using (var cmd = checkConn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
                            using (var reader = await cmd.ExecuteReaderAsync())
                            {
                                while (await reader.ReadAsync())
                                {
                                    string? tName = reader.GetString(0);
                                    if (!string.IsNullOrWhiteSpace(tName)) tables.Add(tName);
                                }
                            }
                        }

                        using (var transaction = checkConn.BeginTransaction())
                        {
                            try
                            {
                                foreach (var table in tables)
                                {
                                    string oldTableName = "";
                                    using (var cmd = oldConn.CreateCommand())
                                    {
                                        // Table names are matched case-insensitively. A table with
                                        // no old counterpart is skipped and stays empty.
                                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tname COLLATE NOCASE;";
                                        cmd.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@tname", table));
                                        var res = await cmd.ExecuteScalarAsync();
                                        if (res is string s) oldTableName = s;
                                    }

                                    if (string.IsNullOrEmpty(oldTableName)) continue;

                                    // Holds each column's declared type in upper case and its NOT
                                    // NULL flag. These decide how every old value is converted.
                                    var newCols = new Dictionary<string, (string Type, bool NotNull)>(StringComparer.OrdinalIgnoreCase);
                                    using (var cmd = checkConn.CreateCommand())
                                    {
                                        cmd.Transaction = transaction;
                                        cmd.CommandText = $"PRAGMA table_info(\"{table.Replace("\"", "\"\"")}\");";
                                        using var r = await cmd.ExecuteReaderAsync();
                                        while (await r.ReadAsync())
                                        {
                                            string cName = r.GetString(1);
                                            string cType = r.GetString(2).ToUpper();
                                            bool notNull = !r.IsDBNull(3) && r.GetInt32(3) == 1;
                                            newCols[cName] = (cType, notNull);
                                        }
                                    }

                                    using (var selectCmd = oldConn.CreateCommand())
                                    {
                                        selectCmd.CommandText = $"SELECT * FROM \"{oldTableName.Replace("\"", "\"\"")}\";";
                                        using var reader = await selectCmd.ExecuteReaderAsync();
                                        while (await reader.ReadAsync())
                                        {
                                            var validCols = new List<string>();
                                            var parameters = new List<Microsoft.Data.Sqlite.SqliteParameter>();

                                            // Only columns present in both schemas are copied.
                                            // Old-only columns are dropped, and new-only columns
                                            // get their schema defaults.
                                            for (int i = 0; i < reader.FieldCount; i++)
                                            {
                                                string name = reader.GetName(i);
                                                if (newCols.TryGetValue(name, out var colInfo))
                                                {
                                                    string type = colInfo.Type;
                                                    validCols.Add(name);

                                                    object val = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);

                                                    // A NULL going into a NOT NULL column becomes 0, 0.0
                                                    // or an empty string, depending on the target type,
                                                    // so the insert does not fail.
                                                    if (val == DBNull.Value && colInfo.NotNull)
                                                    {
                                                        if (type == "INTEGER") val = 0L;
                                                        else if (type == "REAL") val = 0.0;
                                                        else val = string.Empty;
                                                    }
                                                    else if (val != DBNull.Value)
                                                    {
                                                        if (type == "INTEGER")
                                                        {
                                                            if (val is string strVal)
                                                            {
                                                                // Text going into an INTEGER column is tried as a
                                                                // date (stored as `Ticks`), then as "true"/"false"
                                                                // (1/0), then as a number. Anything else becomes 0.
                                                                if (DateTime.TryParse(strVal, out var dtVal)) val = dtVal.Ticks;
                                                                else if (bool.TryParse(strVal, out var bVal)) val = bVal ? 1L : 0L;
                                                                else if (long.TryParse(strVal, out var iVal)) val = iVal;
                                                                else val = 0L;
                                                            }
                                                        }
                                                        else if (type == "REAL")
                                                        {
                                                            if (val is string strVal)
                                                            {
                                                                // Invariant parsing comes first, then German. For
                                                                // example, "3.5" parses at once, while "3,5" fails
                                                                // invariant `Float` and then yields 3.5 under de-DE.
                                                                // Unparseable text becomes 0.0.
                                                                if (double.TryParse(strVal, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rVal)) val = rVal;
                                                                else if (double.TryParse(strVal, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("de-DE"), out var rValDe)) val = rValDe;
                                                                else val = 0.0;
                                                            }
                                                        }
                                                        else if (type == "TEXT" && val is not string)
                                                        {
                                                            // Non-string values going into TEXT columns are
                                                            // stored in their `ToString` form.
                                                            val = val.ToString() ?? string.Empty;
                                                        }
                                                    }

                                                    parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@" + name, val));
                                                }
                                            }

                                            if (validCols.Count > 0)
                                            {
                                                using (var pragmaCmd = checkConn.CreateCommand())
                                                {
                                                    pragmaCmd.Transaction = transaction;
                                                    // Column names are quoted with doubled quotes. Each
                                                    // value is bound as a parameter named after its
                                                    // column.
                                                    pragmaCmd.CommandText = $"INSERT INTO \"{table.Replace("\"", "\"\"")}\" ({string.Join(", ", validCols.Select(c => $"\"{c.Replace("\"", "\"\"")}\""))}) VALUES ({string.Join(", ", validCols.Select(c => $"@{c}"))});";
                                                    pragmaCmd.Parameters.AddRange(parameters);
                                                    await pragmaCmd.ExecuteNonQueryAsync();
                                                }
                                            }
                                        }
                                    }
                                }

                                // All tables are committed in one transaction, so a failure
                                // anywhere leaves the new file empty before the restore below.
                                transaction.Commit();
                            }
                            catch
                            {
                                transaction.Rollback();
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Puts the untouched backup back in place of the partial new file, after freeing
                // pooled handles. The original error is wrapped as the inner exception.
                if (File.Exists(backupPath))
                {
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    if (File.Exists(dbPath)) File.Delete(dbPath);
                    File.Move(backupPath, dbPath);
                }
                throw new Exception("Fehler bei der automatischen Datenbank-Reparatur.", ex);
            }
        }

        public async Task<string> CheckIntegrityAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return "FEHLER: Datenbank ist nicht geladen oder gesperrt.";
                if (_isCloudConnectionActive) return "CLOUD: Integrität wird automatisch vom PostgreSQL Server verwaltet.";

                try
                {
                    using var command = _context.Database.GetDbConnection().CreateCommand();
                    command.CommandText = "PRAGMA integrity_check;";
                    // The connection is opened and closed here only if it was closed, so a
                    // connection EF already holds open stays open.
                    bool wasClosed = command.Connection?.State == System.Data.ConnectionState.Closed;
                    if (wasClosed) await command.Connection!.OpenAsync();
                    var result = await command.ExecuteScalarAsync();
                    var resStr = result?.ToString() ?? "Unbekannt";
                    if (wasClosed) await command.Connection!.CloseAsync();
                    return resStr;
                }
                catch (Exception ex)
                {
                    // Any exception, including one from opening the connection, is reported as a
                    // corruption text instead of being thrown.
                    return $"KORRUPT: {ex.Message}";
                }
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// Rebuilds the local SQLite file with VACUUM while holding `_dbLock`. Cloud and
        /// missing-context cases return a message without running it, and errors come back as text.
        /// </summary>
        public async Task<string> OptimizeDatabaseAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return "FEHLER: Datenbank ist nicht geladen oder gesperrt.";
                if (_isCloudConnectionActive) return "CLOUD: Optimierung (Vacuum) wird automatisch vom Server durchgeführt.";

                try
                {
                    using var command = _context.Database.GetDbConnection().CreateCommand();
                    command.CommandText = "VACUUM;";
                    // Same open/close rule as the integrity check: only a connection this method
                    // opened is closed again.
                    bool wasClosed = command.Connection?.State == System.Data.ConnectionState.Closed;
                    if (wasClosed) await command.Connection!.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                    if (wasClosed) await command.Connection!.CloseAsync();
                    return "VACUUM erfolgreich ausgeführt (Indizes reorganisiert).";
                }
                catch (Exception ex)
                {
                    return $"FEHLER beim Optimieren: {ex.Message}";
                }
            }
            finally
            {
                _dbLock.Release();
            }
        }
    }
}
