/*
 * Opens the practice database for one session, either as a local SQLCipher-encrypted SQLite file
 * or, when the settings select cloud mode outside the sandbox, as a PostgreSQL connection through
 * Npgsql. InitializeAsync holds _dbLock for the whole sequence, closes any earlier connection,
 * picks the engine from the settings, and then opens and unlocks the file. It then repairs the
 * local schema against the EF model and cleans up NULL data. A failed local open is retried once;
 * if that also fails, the damaged files are archived and a restore from backups is attempted. Both
 * engines then share table creation, seeding, integrity checking and settings healing, and any
 * failure closes the connection and is rethrown as one of two wrapped exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core;
using PraxismanagerV2.Helpers;
using CommunityToolkit.Mvvm.Messaging;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Fills _context, _sqliteConnection and _isCloudConnectionActive for the chosen engine.
        /// dbKey is the SQLCipher key for the local file and also goes to ChatCrypto in local mode.
        /// isDemoMode does several things: it selects the sandbox settings file and the separate
        /// demo database, forces the local engine, and skips recovery, archiving, restore and
        /// master-user seeding. On failure, callers can recognise a damaged file by an
        /// InvalidOperationException with the message "CRITICAL_DB_CORRUPTION".
        /// </summary>
        public async Task InitializeAsync(string dbKey, bool isDemoMode = false)
        {
            // Set at the very start and kept even if initialization fails further down.
            IsSandboxMode = isDemoMode;
            // Set before any settings access. This way GetSettings below and the settings rewrite
            // in the downgrade branch both use the sandbox file name in demo mode, which keeps
            // sandbox settings apart from the real ones.
            AppSession.SettingsFileName = isDemoMode ? "sandbox_settings.json" : "settings.json";

            // Read outside the lock and before the tier check below, and the ChatCrypto choice
            // uses these values. If the downgrade branch later switches this call to the local
            // file, ChatCrypto stays in the state chosen here for the rest of the call.
            var preSettings = GetSettings();
            // In demo mode the else branch always runs, so ChatCrypto is initialized with dbKey
            // even when the settings ask for the cloud.
            if (!isDemoMode && preSettings.Praxis.UseCloudDatabase)
            {
                // Cloud-Verbindung: ChatCrypto sperren, sofern keine geteilte Instanz aktiv ist
                if (!PraxismanagerV2.Helpers.ChatCrypto.IsShared)
                    PraxismanagerV2.Helpers.ChatCrypto.Lock();
            }
            else
            {
                // Lokale DB: ChatCrypto mit dem aktuellen Passwort neu initialisieren
                PraxismanagerV2.Helpers.ChatCrypto.Initialize(dbKey);
            }

            // Serializes initialization against every other holder of _dbLock. Everything from
            // here to the end runs under the lock, and the finally block releases it on every
            // path, including the rethrown errors.
            await _dbLock.WaitAsync();
            try
            {
                // Immer zuerst alte Verbindung sicher schliessen bevor neu verbunden wird
                await CloseDatabaseInternalAsync();

                if (!isDemoMode)
                {
                    // Runs only for the real database; the sandbox never goes through this step.
                    // The settings are read again right after it instead of reusing preSettings.
                    AutoMigrateAndRecoverDatabase();
                }

                // Working copy for the rest of the method. The downgrade branch below changes it
                // both in memory and on disk.
                var tempSettings = GetSettings();
                if (!isDemoMode && tempSettings.Praxis != null && tempSettings.Praxis.UseCloudDatabase)
                {
                    // The tier is normalized before matching. For example, " premium " becomes
                    // "PREMIUM" and matches, while a null tier becomes "" and matches none of the
                    // four values.
                    var tier = (tempSettings.Praxis.LicenseTier ?? "").Trim().ToUpperInvariant();
                    bool isBasisTier = tier == "BASE" || tier == "BASIC" || tier == "PREMIUM" || tier == "PREM";
                    // Looks for files named praxis_datenbank.db.vor_cloud_download_<suffix>.bak in
                    // _dbFolder. A missing folder counts as no backup instead of letting GetFiles
                    // throw.
                    bool hasPreCloudBackup = Directory.Exists(_dbFolder)
                        && Directory.GetFiles(_dbFolder, "praxis_datenbank.db.vor_cloud_download_*.bak").Length > 0;

                    // Lizenz ohne Cloud-Betrieb, aber lokales Vor-Cloud-Download-Backup vorhanden: zurück auf die lokale Datenbank
                    if (isBasisTier && hasPreCloudBackup)
                    {
                        tempSettings.Praxis.UseCloudDatabase = false;
                        tempSettings.Praxis.CloudConnectionString = string.Empty;
                        tempSettings.Praxis.UltraCloudMigrationDone = false;
                        tempSettings.Praxis.CloudDowngradeDetectedAt = null;
                        try
                        {
                            // The path is the roaming application data folder plus the current
                            // settings file name. Any write error is swallowed; the next start
                            // then sees the old file and runs this same check again.
                            string sPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
                            SafeFile.WriteAllText(sPath, JsonSerializer.Serialize(tempSettings, new JsonSerializerOptions { WriteIndented = true }));
                        }
                        catch { }
                    }
                }

                // Decides the engine for everything below. It is true only outside demo mode and
                // when the cloud flag survived the downgrade check above.
                _isCloudConnectionActive = tempSettings.Praxis.UseCloudDatabase && !isDemoMode;

                // Inner try: every exception from here on, including the rethrow of a failed local
                // open, reaches the catch at the end, which closes the connection and maps the
                // error.
                try
                {
                if (!_isCloudConnectionActive)
                {
                    // --- LOKALE SQLITE ENGINE ---
                    string dbFileName = isDemoMode ? "praxis_datenbank_demo.db" : "praxis_datenbank.db";
                    // Demo and real data live in different files in the same folder, so the
                    // sandbox can be wiped without touching the real database.
                    string dbPath = Path.Combine(_dbFolder, dbFileName);

                    // Failures of the legacy schema step are ignored so that the open below still
                    // runs. If the file is really unusable, the open and the test query report it.
                    try { await CheckAndMigrateLegacySqliteSchemaAsync(dbPath, dbKey); } catch { }

                    _sqliteConnection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};");
                    await _sqliteConnection.OpenAsync();

                    using (var cmd = _sqliteConnection.CreateCommand())
                    {
                        cmd.CommandText = $@"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256; PRAGMA journal_mode = WAL; PRAGMA busy_timeout = 5000; PRAGMA synchronous = FULL;";
                        await cmd.ExecuteNonQueryAsync();
                    }

                    try
                    {
                        using var testCmd = _sqliteConnection.CreateCommand();
                        testCmd.CommandText = "SELECT count(*) FROM sqlite_master;";
                        await testCmd.ExecuteScalarAsync();
                    }
                    catch (Exception openEx)
                    {
                        // Retry state. It becomes true only after the new connection passes the
                        // same sqlite_master read.
                        bool connectionOk = false;
                        try
                        {
                            // Alte Verbindung schließen, kurz warten, dann neue Verbindung ohne WAL-Umschaltung
                            await CloseDatabaseInternalAsync();

                            // After the failed connection is closed, a 350 ms pause comes before a
                            // completely new connection to the same path.
                            await Task.Delay(350);
                            _sqliteConnection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};");
                            await _sqliteConnection.OpenAsync();

                            using (var cmd = _sqliteConnection.CreateCommand())
                            {
                                cmd.CommandText = $@"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256; PRAGMA busy_timeout = 5000; PRAGMA synchronous = FULL;";
                                await cmd.ExecuteNonQueryAsync();
                            }

                            // Quick-Recheck: Passwort testen
                            using (var recheckCmd = _sqliteConnection.CreateCommand())
                            {
                                recheckCmd.CommandText = "SELECT count(*) FROM sqlite_master;";
                                await recheckCmd.ExecuteScalarAsync();
                                // Reached only if the read above did not throw.
                                connectionOk = true;
                            }
                        }
                        catch
                        {
                            connectionOk = false;
                        }

                        if (!connectionOk)
                        {
                            // Releases the retry connection before the files are copied or
                            // replaced.
                            await CloseDatabaseInternalAsync();

                            // "file is not a database" deutet auf ein falsches Passwort hin: dann nichts archivieren oder wiederherstellen
                            bool isWrongKey = openEx.Message.Contains("file is not a database", StringComparison.OrdinalIgnoreCase);

                            if (!isDemoMode && !isWrongKey)
                            {
                                // Korrupte Datei archivieren
                                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                                // Copies the main file and its -wal and -shm companions where they
                                // exist; for example, praxis_datenbank.db-wal becomes
                                // praxis_datenbank.db-wal.corrupt_<timestamp>.bak. All three share
                                // one timestamp, and a failed copy of one file does not stop the
                                // others.
                                foreach (var ext in new[] { "", "-wal", "-shm" })
                                {
                                    try
                                    {
                                        if (File.Exists(dbPath + ext))
                                            File.Copy(dbPath + ext, $"{dbPath}{ext}.corrupt_{timestamp}.bak", true);
                                    } catch { }
                                }
                            }

                            // The order of the checks matters because they short-circuit. A
                            // restore is attempted only outside demo mode and only when the key is
                            // not the suspect, and it reports true when it has placed a usable
                            // file at dbPath.
                            if (!isDemoMode && !isWrongKey && await TryRestoreNewestValidDatabaseFromBackupsAsync(dbPath, dbKey))
                            {
                                _sqliteConnection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};");
                                await _sqliteConnection.OpenAsync();

                                using (var cmd = _sqliteConnection.CreateCommand())
                                {
                                    cmd.CommandText = $@"PRAGMA key = '{dbKey.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256; PRAGMA journal_mode = WAL; PRAGMA busy_timeout = 5000; PRAGMA synchronous = FULL;";
                                    await cmd.ExecuteNonQueryAsync();
                                }

                                using (var testCmd = _sqliteConnection.CreateCommand())
                                {
                                    testCmd.CommandText = "SELECT count(*) FROM sqlite_master;";
                                    await testCmd.ExecuteScalarAsync();
                                }
                            }
                            else
                            {
                                // Rethrows openEx unchanged; this covers a wrong key, demo mode
                                // and a failed restore. In the outer catch the message "file is
                                // not a database" contains "not a database", so it comes out as
                                // CRITICAL_DB_CORRUPTION.
                                throw;
                            }
                        }
                    }

                    // The EF context is built over the connection that is already open and keyed.
                    // Its queries therefore reuse the decryption set up above rather than opening
                    // a new connection.
                    _context = new PraxisDbContext(_sqliteConnection);

                    // Alte AuditLogs-Tabelle mit INTEGER-Id archivieren, damit sie neu angelegt werden kann
                    try
                    {
                        using var cmd = _sqliteConnection.CreateCommand();
                        cmd.CommandText = "PRAGMA table_info(AuditLogs);";
                        using var reader = await cmd.ExecuteReaderAsync();
                        bool hasIntegerId = false;
                        while (await reader.ReadAsync())
                        {
                            string colName = reader.GetString(1);
                            string colType = reader.GetString(2);
                            // Only an Id column declared exactly INTEGER, in any letter case,
                            // triggers the archive; any other type leaves the table alone.
                            if (colName.Equals("Id", StringComparison.OrdinalIgnoreCase) && colType.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
                            {
                                hasIntegerId = true;
                                break;
                            }
                        }
                        // The reader is closed before the rename runs on the same connection.
                        await reader.CloseAsync();

                        if (hasIntegerId)
                        {
                            using var renameCmd = _sqliteConnection.CreateCommand();
                            // After the rename no AuditLogs table exists, so the create script
                            // below builds it fresh from the model while the old rows stay in
                            // AuditLogs_Archiv. If AuditLogs_Archiv already exists, the rename
                            // fails, the error is swallowed and the table stays as it was.
                            renameCmd.CommandText = "ALTER TABLE AuditLogs RENAME TO AuditLogs_Archiv;";
                            await renameCmd.ExecuteNonQueryAsync();
                        }
                    }
                    catch { }

                    // 1a. Fehlende Tabellen und Indizes aus dem EF-Modell tolerant anlegen
                    try
                    {
                        // GenerateCreateScript emits DDL for the whole model, and the text
                        // replacements make each statement skip objects that already exist. CREATE
                        // UNIQUE INDEX needs its own replacement because the extra word keeps the
                        // CREATE INDEX replacement from matching it.
                        string createScript = _context.Database.GenerateCreateScript();
                        createScript = createScript.Replace("CREATE TABLE", "CREATE TABLE IF NOT EXISTS").Replace("CREATE INDEX", "CREATE INDEX IF NOT EXISTS").Replace("CREATE UNIQUE INDEX", "CREATE UNIQUE INDEX IF NOT EXISTS");
                        using var cmd = _sqliteConnection.CreateCommand();
                        cmd.CommandText = createScript;
                        // The script runs as one multi-statement command. Statements before a
                        // failing one keep their effect, later ones are skipped, and the error is
                        // swallowed.
                        await cmd.ExecuteNonQueryAsync();
                    }
                    catch (Exception) { }

                    // 1b. Migrate missing physical columns (if any) to prevent EF Core reflection SqliteException
                    try
                    {
                        // For each mapped table: read the physical columns, add model columns that
                        // are missing, then drop obsolete physical columns that match the blocking
                        // pattern.
                        foreach (var entityType in _context.Model.GetEntityTypes())
                        {
                            string? tableName = entityType.GetTableName();
                            if (string.IsNullOrEmpty(tableName))
                            {
                                // Entity types mapped to no table are skipped.
                                continue;
                            }

                            // Column names are resolved against this table with no schema,
                            // matching SQLite, which has none here.
                            var storeObject = StoreObjectIdentifier.Table(tableName, null);
                            var physicalColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            var physicalMetadata = new List<string>();

                            using (var cmd = _sqliteConnection.CreateCommand())
                            {
                                // Besides name, this step reads notnull at index 3, dflt_value at
                                // index 4 and pk at index 5 of each table_info row.
                                cmd.CommandText = $"PRAGMA table_info('{tableName}');";
                                using (var reader = await cmd.ExecuteReaderAsync())
                                {
                                    while (await reader.ReadAsync())
                                    {
                                        string colName = reader.GetString(1);
                                        physicalColumns.Add(colName);

                                        bool isNotNull = !reader.IsDBNull(3) && reader.GetInt32(3) == 1;
                                        bool hasDefault = !reader.IsDBNull(4);
                                        bool isPk = !reader.IsDBNull(5) && reader.GetInt32(5) > 0;

                                        // NOT NULL-Spalten ohne Default (kein PK) blockieren Inserts, falls sie nicht mehr im Modell sind
                                        if (isNotNull && !hasDefault && !isPk)
                                        {
                                            // physicalMetadata holds only columns that are NOT
                                            // NULL, have no default and are not part of the
                                            // primary key. These are the only candidates for the
                                            // drop loop below.
                                            physicalMetadata.Add(colName);
                                        }
                                    }
                                }
                            }

                            // Every model column name is collected before the skip on the
                            // following lines. A column that exists both in the model and on disk
                            // is therefore still recorded and protected from the drop loop.
                            var modelColumnsForTable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            foreach (var prop in entityType.GetProperties())
                            {
                                string? colName = prop.GetColumnName(storeObject);
                                string? fallbackType = prop.GetColumnType();
                                if (!string.IsNullOrEmpty(colName))
                                {
                                    modelColumnsForTable.Add(colName);
                                }
                                // Nothing to add when the property has no column name or the
                                // column already exists; the comparison ignores case.
                                if (string.IsNullOrEmpty(colName) || physicalColumns.Contains(colName)) continue;

                                // When GetColumnType yields nothing, a type is derived from the
                                // CLR type with nullables unwrapped. int?, long, short, byte, bool
                                // and DateTime map to INTEGER; double, float and decimal map to
                                // REAL; anything else, such as string or Guid, maps to TEXT.
                                if (string.IsNullOrEmpty(fallbackType))
                                {
                                    var type = Nullable.GetUnderlyingType(prop.ClrType) ?? prop.ClrType;
                                    if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) || type == typeof(bool) || type == typeof(DateTime))
                                    {
                                        fallbackType = "INTEGER";
                                    }
                                    else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                                    {
                                        fallbackType = "REAL";
                                    }
                                    else
                                    {
                                        fallbackType = "TEXT";
                                    }
                                }

                                // The default lets ALTER TABLE add a column to a table that
                                // already has rows. Types are matched by substring, so VARCHAR(50)
                                // gets '' and NUMERIC(10,2) gets 0, while BLOB gets no default at
                                // all.
                                string defaultClause = "";
                                string typeUpper = fallbackType.ToUpper();
                                if (typeUpper.Contains("TEXT") || typeUpper.Contains("VARCHAR"))
                                {
                                    defaultClause = " DEFAULT ''";
                                }
                                else if (typeUpper.Contains("INTEGER") || typeUpper.Contains("REAL") || typeUpper.Contains("NUMERIC") || typeUpper.Contains("BOOLEAN"))
                                {
                                    defaultClause = " DEFAULT 0";
                                }

                                // Example: a string property Beruf missing from Patients gives
                                // ALTER TABLE "Patients" ADD COLUMN "Beruf" TEXT DEFAULT ''. A
                                // failing statement is swallowed per column, so the remaining
                                // columns are still processed.
                                string alterSql = $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{colName}\" {fallbackType}{defaultClause};";
                                try
                                {
                                    using (var cmd = _sqliteConnection.CreateCommand())
                                    {
                                        cmd.CommandText = alterSql;
                                        await cmd.ExecuteNonQueryAsync();
                                    }
                                }
                                catch (Exception) { }
                            }

                            // Runs after the add loop, so modelColumnsForTable is complete for
                            // this table when the candidates are checked.
                            foreach (var obsoleteCol in physicalMetadata)
                            {
                                // A candidate is kept when the model still maps a column of that
                                // name, compared without regard to case.
                                if (modelColumnsForTable.Contains(obsoleteCol)) continue;

                                // SQLite can refuse DROP COLUMN, for example for an indexed column
                                // or on a library version without it. The error is swallowed and
                                // the column stays.
                                string dropSql = $"ALTER TABLE \"{tableName}\" DROP COLUMN \"{obsoleteCol}\";";
                                try
                                {
                                    using (var cmd = _sqliteConnection.CreateCommand())
                                    {
                                        cmd.CommandText = dropSql;
                                        await cmd.ExecuteNonQueryAsync();
                                    }
                                }
                                catch (Exception) { }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Swallow exceptions to prevent error-loops if tables are empty/auto-generated
                    }

                    // 2. Automatic Null-Value Migration (Data cleanup for legacy databases / ALTER TABLE ADD COLUMN updates)
                    try
                    {
                        // Replaces NULLs left in older rows, mostly with 0 or ''. A few columns
                        // get domain values instead: 'MAIN' for ProfilId, 1 for Menge and Faktor,
                        // 1.0 for Snapshot_LogoScale, 8 for MaxParticipants and 'Überweisung' for
                        // Zahlart on invoices. TaxTreatment and the medication Kategorie are also
                        // replaced when they are an empty string.
                        string nullCleanupSql = @"
                                -- INVOICES
                                UPDATE Invoices SET HideBehandlungsdatum = 0 WHERE HideBehandlungsdatum IS NULL;
                                UPDATE Invoices SET IsRabattProzent = 0 WHERE IsRabattProzent IS NULL;
                                UPDATE Invoices SET IsB2b = 0 WHERE IsB2b IS NULL;
                                UPDATE Invoices SET IsCanceled = 0 WHERE IsCanceled IS NULL;
                                UPDATE Invoices SET IsZurueckgehalten = 0 WHERE IsZurueckgehalten IS NULL;
                                UPDATE Invoices SET ReminderLevel = 0 WHERE ReminderLevel IS NULL;
                                UPDATE Invoices SET IsMahngebuehrErlassen = 0 WHERE IsMahngebuehrErlassen IS NULL;
                                UPDATE Invoices SET SummeNetto = 0 WHERE SummeNetto IS NULL;
                                UPDATE Invoices SET SummeMwSt = 0 WHERE SummeMwSt IS NULL;
                                UPDATE Invoices SET SummeBrutto = 0 WHERE SummeBrutto IS NULL;
                                UPDATE Invoices SET BetragBezahlt = 0 WHERE BetragBezahlt IS NULL;
                                UPDATE Invoices SET RabattWert = 0 WHERE RabattWert IS NULL;
                                UPDATE Invoices SET Snapshot_Kundennummer = 0 WHERE Snapshot_Kundennummer IS NULL;
                                UPDATE Invoices SET RechnungsNummer = '' WHERE RechnungsNummer IS NULL;
                                UPDATE Invoices SET Diagnose = '' WHERE Diagnose IS NULL;
                                UPDATE Invoices SET ZusatzText = '' WHERE ZusatzText IS NULL;
                                UPDATE Invoices SET EmpfaengerAnschrift = '' WHERE EmpfaengerAnschrift IS NULL;
                                UPDATE Invoices SET LeistungsempfaengerName = '' WHERE LeistungsempfaengerName IS NULL;
                                UPDATE Invoices SET CancellationReason = '' WHERE CancellationReason IS NULL;
                                UPDATE Invoices SET Zahlart = 'Überweisung' WHERE Zahlart IS NULL;
                                UPDATE Invoices SET StornoReferenceId = '' WHERE StornoReferenceId IS NULL;
                                UPDATE Invoices SET UmsatzsteuerBefreiung = '' WHERE UmsatzsteuerBefreiung IS NULL;
                                UPDATE Invoices SET ProfilId = 'MAIN' WHERE ProfilId IS NULL;
                                UPDATE Invoices SET Snapshot_PraxisName = '' WHERE Snapshot_PraxisName IS NULL;
                                UPDATE Invoices SET Snapshot_PraxisZusatz = '' WHERE Snapshot_PraxisZusatz IS NULL;
                                UPDATE Invoices SET Snapshot_Strasse = '' WHERE Snapshot_Strasse IS NULL;
                                UPDATE Invoices SET Snapshot_PlzOrt = '' WHERE Snapshot_PlzOrt IS NULL;
                                UPDATE Invoices SET Snapshot_Iban = '' WHERE Snapshot_Iban IS NULL;
                                UPDATE Invoices SET Snapshot_Bic = '' WHERE Snapshot_Bic IS NULL;
                                UPDATE Invoices SET Snapshot_Inhaber = '' WHERE Snapshot_Inhaber IS NULL;
                                UPDATE Invoices SET Snapshot_PayPalMeName = '' WHERE Snapshot_PayPalMeName IS NULL;
                                UPDATE Invoices SET Snapshot_Einleitungstext = '' WHERE Snapshot_Einleitungstext IS NULL;
                                UPDATE Invoices SET Snapshot_Schlusstext = '' WHERE Snapshot_Schlusstext IS NULL;
                                UPDATE Invoices SET Snapshot_Anrede = '' WHERE Snapshot_Anrede IS NULL;
                                UPDATE Invoices SET Snapshot_Telefon = '' WHERE Snapshot_Telefon IS NULL;
                                UPDATE Invoices SET Snapshot_Email = '' WHERE Snapshot_Email IS NULL;
                                UPDATE Invoices SET Snapshot_Webseite = '' WHERE Snapshot_Webseite IS NULL;
                                UPDATE Invoices SET Snapshot_Bank = '' WHERE Snapshot_Bank IS NULL;
                                UPDATE Invoices SET Snapshot_Finanzamt = '' WHERE Snapshot_Finanzamt IS NULL;
                                UPDATE Invoices SET Snapshot_Steuernummer = '' WHERE Snapshot_Steuernummer IS NULL;
                                UPDATE Invoices SET Snapshot_LogoBase64 = '' WHERE Snapshot_LogoBase64 IS NULL;
                                UPDATE Invoices SET Snapshot_LogoScale = 1.0 WHERE Snapshot_LogoScale IS NULL;
                                UPDATE Invoices SET Snapshot_LogoOffsetX = 0 WHERE Snapshot_LogoOffsetX IS NULL;
                                UPDATE Invoices SET Snapshot_LogoOffsetY = 0 WHERE Snapshot_LogoOffsetY IS NULL;
                                UPDATE Invoices SET Snapshot_HasLogoLayout = 0 WHERE Snapshot_HasLogoLayout IS NULL;
                                UPDATE Invoices SET Snapshot_PdfColor = '' WHERE Snapshot_PdfColor IS NULL;
                                UPDATE Invoices SET Snapshot_ColorDocumentTitle = '' WHERE Snapshot_ColorDocumentTitle IS NULL;
                                UPDATE Invoices SET Snapshot_SizeDocumentTitle = 0 WHERE Snapshot_SizeDocumentTitle IS NULL;
                                UPDATE Invoices SET Snapshot_FontDocumentTitle = '' WHERE Snapshot_FontDocumentTitle IS NULL;
                                UPDATE Invoices SET Snapshot_FontCompanyName = '' WHERE Snapshot_FontCompanyName IS NULL;
                                UPDATE Invoices SET Snapshot_FontAddress = '' WHERE Snapshot_FontAddress IS NULL;
                                UPDATE AuditLogs SET SequenceNumber = 0 WHERE SequenceNumber IS NULL;

                                -- PATIENTS
                                UPDATE Patients SET Kundennummer = 0 WHERE Kundennummer IS NULL;
                                UPDATE Patients SET IsArchived = 0 WHERE IsArchived IS NULL;
                                UPDATE Patients SET AlwaysFormal = 0 WHERE AlwaysFormal IS NULL;
                                UPDATE Patients SET HasEmailConsent = 0 WHERE HasEmailConsent IS NULL;
                                UPDATE Patients SET Insurance = 0 WHERE Insurance IS NULL;
                                UPDATE Patients SET HasAlternativeInvoiceRecipient = 0 WHERE HasAlternativeInvoiceRecipient IS NULL;
                                UPDATE Patients SET Vorname = '' WHERE Vorname IS NULL;
                                UPDATE Patients SET Nachname = '' WHERE Nachname IS NULL;
                                UPDATE Patients SET Strasse = '' WHERE Strasse IS NULL;
                                UPDATE Patients SET Hausnummer = '' WHERE Hausnummer IS NULL;
                                UPDATE Patients SET PLZ = '' WHERE PLZ IS NULL;
                                UPDATE Patients SET Ort = '' WHERE Ort IS NULL;
                                UPDATE Patients SET Bundesland = '' WHERE Bundesland IS NULL;
                                UPDATE Patients SET Land = '' WHERE Land IS NULL;
                                UPDATE Patients SET Titel = '' WHERE Titel IS NULL;
                                UPDATE Patients SET Geschlecht = '' WHERE Geschlecht IS NULL;
                                UPDATE Patients SET KontaktInfo = '' WHERE KontaktInfo IS NULL;
                                UPDATE Patients SET Email = '' WHERE Email IS NULL;
                                UPDATE Patients SET Firma = '' WHERE Firma IS NULL;
                                UPDATE Patients SET VersicherungsStatus = '' WHERE VersicherungsStatus IS NULL;
                                UPDATE Patients SET Versicherungsart = '' WHERE Versicherungsart IS NULL;
                                UPDATE Patients SET Tags = '' WHERE Tags IS NULL;
                                UPDATE Patients SET WichtigeInfo = '' WHERE WichtigeInfo IS NULL;
                                UPDATE Patients SET DokumentenPasswort = '' WHERE DokumentenPasswort IS NULL;
                                UPDATE Patients SET Hauptbeschwerde = '' WHERE Hauptbeschwerde IS NULL;
                                UPDATE Patients SET Nebenbeschwerde = '' WHERE Nebenbeschwerde IS NULL;
                                UPDATE Patients SET Hausarzt = '' WHERE Hausarzt IS NULL;
                                UPDATE Patients SET AlternativeInvoiceRecipient = '' WHERE AlternativeInvoiceRecipient IS NULL;
                                UPDATE Patients SET Beruf = '' WHERE Beruf IS NULL;
                                UPDATE Patients SET Mobiltelefon = '' WHERE Mobiltelefon IS NULL;

                                -- CASHBOOK
                                UPDATE CashbookEntries SET BelegNummer = '' WHERE BelegNummer IS NULL;
                                UPDATE CashbookEntries SET Beschreibung = '' WHERE Beschreibung IS NULL;
                                UPDATE CashbookEntries SET Kategorie = '' WHERE Kategorie IS NULL;
                                UPDATE CashbookEntries SET Zahlart = '' WHERE Zahlart IS NULL;
                                UPDATE CashbookEntries SET AttachmentPath = '' WHERE AttachmentPath IS NULL;
                                UPDATE CashbookEntries SET AttachmentFile = '' WHERE AttachmentFile IS NULL;
                                UPDATE CashbookEntries SET ProfilId = 'MAIN' WHERE ProfilId IS NULL;
                                UPDATE CashbookEntries SET BetragEingang = 0 WHERE BetragEingang IS NULL;
                                UPDATE CashbookEntries SET BetragAusgang = 0 WHERE BetragAusgang IS NULL;
                                UPDATE CashbookEntries SET TaxTreatment = 'Standard' WHERE TaxTreatment IS NULL OR TaxTreatment = '';
                                UPDATE CashbookEntries SET ReverseChargeTaxRate = 0 WHERE ReverseChargeTaxRate IS NULL;
                                UPDATE CashbookEntries SET ReverseChargeTaxAmount = 0 WHERE ReverseChargeTaxAmount IS NULL;

                                -- INVOICE ITEMS
                                UPDATE InvoiceItems SET Ziffer = '' WHERE Ziffer IS NULL;
                                UPDATE InvoiceItems SET LeistungText = '' WHERE LeistungText IS NULL;
                                UPDATE InvoiceItems SET Menge = 1 WHERE Menge IS NULL;
                                UPDATE InvoiceItems SET Einzelpreis = 0 WHERE Einzelpreis IS NULL;
                                UPDATE InvoiceItems SET Faktor = 1 WHERE Faktor IS NULL;

                                -- COMMISSIONS
                                UPDATE Commissions SET Partner = '' WHERE Partner IS NULL;
                                UPDATE Commissions SET Beschreibung = '' WHERE Beschreibung IS NULL;
                                UPDATE Commissions SET BelegNummer = '' WHERE BelegNummer IS NULL;
                                UPDATE Commissions SET AttachmentPath = '' WHERE AttachmentPath IS NULL;
                                UPDATE Commissions SET AttachmentFile = '' WHERE AttachmentFile IS NULL;
                                UPDATE Commissions SET ProfilId = 'MAIN' WHERE ProfilId IS NULL;
                                UPDATE Commissions SET BetragNetto = 0 WHERE BetragNetto IS NULL;
                                UPDATE Commissions SET MwStProzent = 0 WHERE MwStProzent IS NULL;
                                UPDATE Commissions SET MwStBetrag = 0 WHERE MwStBetrag IS NULL;
                                UPDATE Commissions SET BetragBrutto = 0 WHERE BetragBrutto IS NULL;

                                -- RECURRING EXPENSES
                                UPDATE RecurringExpenses SET Beschreibung = '' WHERE Beschreibung IS NULL;
                                UPDATE RecurringExpenses SET Kategorie = '' WHERE Kategorie IS NULL;
                                UPDATE RecurringExpenses SET Zahlart = '' WHERE Zahlart IS NULL;
                                UPDATE RecurringExpenses SET ProfilId = 'MAIN' WHERE ProfilId IS NULL;
                                UPDATE RecurringExpenses SET Interval = 'Monatlich' WHERE Interval IS NULL;
                                UPDATE RecurringExpenses SET BetragAusgang = 0 WHERE BetragAusgang IS NULL;
                                UPDATE RecurringExpenses SET TaxTreatment = 'Standard' WHERE TaxTreatment IS NULL OR TaxTreatment = '';
                                UPDATE RecurringExpenses SET ReverseChargeTaxRate = 0 WHERE ReverseChargeTaxRate IS NULL;
                                UPDATE RecurringExpenses SET ReverseChargeTaxAmount = 0 WHERE ReverseChargeTaxAmount IS NULL;

                                -- PATIENT NOTES
                                UPDATE PatientNotes SET PatientId = '' WHERE PatientId IS NULL;
                                UPDATE PatientNotes SET Kategorie = '' WHERE Kategorie IS NULL;
                                UPDATE PatientNotes SET Inhalt = '' WHERE Inhalt IS NULL;
                                UPDATE PatientNotes SET ColorTag = '' WHERE ColorTag IS NULL;

                                -- PATIENT MEDICATIONS
                                UPDATE PatientMedications SET Vermerk = '' WHERE Vermerk IS NULL;
                                UPDATE PatientMedications SET Kategorie = 'Medikament' WHERE Kategorie IS NULL OR Kategorie = '';
                                UPDATE PatientMedications SET Darreichungsform = '' WHERE Darreichungsform IS NULL;
                                UPDATE PatientMedications SET Menge = '' WHERE Menge IS NULL;
                                UPDATE PatientMedications SET Einheit = '' WHERE Einheit IS NULL;
                                UPDATE PatientMedications SET Applikation = '' WHERE Applikation IS NULL;
                                UPDATE PatientMedications SET SchemaMo = '' WHERE SchemaMo IS NULL;
                                UPDATE PatientMedications SET SchemaMi = '' WHERE SchemaMi IS NULL;
                                UPDATE PatientMedications SET SchemaAb = '' WHERE SchemaAb IS NULL;
                                UPDATE PatientMedications SET SchemaNa = '' WHERE SchemaNa IS NULL;
                                UPDATE PatientMedications SET Einnahmezeitpunkt = '' WHERE Einnahmezeitpunkt IS NULL;
                                UPDATE PatientMedications SET Bemerkung = '' WHERE Bemerkung IS NULL;
                                UPDATE PatientMedications SET Zusammensetzung = '' WHERE Zusammensetzung IS NULL;
                                UPDATE PatientMedications SET Link = '' WHERE Link IS NULL;
                                UPDATE PatientMedications SET IsBedarfsmedikation = 0 WHERE IsBedarfsmedikation IS NULL;
                                UPDATE PatientMedications SET IsEigenmedikation = 0 WHERE IsEigenmedikation IS NULL;

                                -- TODOS
                                UPDATE Todos SET IsCompleted = 0 WHERE IsCompleted IS NULL;
                                UPDATE Todos SET TaskName = '' WHERE TaskName IS NULL;
                                UPDATE Todos SET PatientId = '' WHERE PatientId IS NULL;
                                UPDATE Todos SET PatientName = '' WHERE PatientName IS NULL;
                                UPDATE Todos SET OwnerUserId = '' WHERE OwnerUserId IS NULL;

                                -- APPOINTMENTS
                                UPDATE Appointments SET IsAbgerechnet = 0 WHERE IsAbgerechnet IS NULL;
                                UPDATE Appointments SET IsProposal = 0 WHERE IsProposal IS NULL;
                                UPDATE Appointments SET PatientId = '' WHERE PatientId IS NULL;
                                UPDATE Appointments SET Titel = '' WHERE Titel IS NULL;
                                UPDATE Appointments SET Notizen = '' WHERE Notizen IS NULL;
                                UPDATE Appointments SET GoogleEventId = '' WHERE GoogleEventId IS NULL;
                                UPDATE Appointments SET IsHouseCall = 0 WHERE IsHouseCall IS NULL;
                                UPDATE Appointments SET VisitLocationName = '' WHERE VisitLocationName IS NULL;
                                UPDATE Appointments SET VisitAddress = '' WHERE VisitAddress IS NULL;
                                UPDATE Appointments SET EntfernungKm = 0 WHERE EntfernungKm IS NULL;
                                UPDATE Appointments SET LocationId = '' WHERE LocationId IS NULL;
                                UPDATE Appointments SET IsGroupCourse = 0 WHERE IsGroupCourse IS NULL;
                                UPDATE Appointments SET MaxParticipants = 8 WHERE MaxParticipants IS NULL;
                                UPDATE Appointments SET PublishCourseOnline = 0 WHERE PublishCourseOnline IS NULL;
                                UPDATE Appointments SET CoursePrice = 0 WHERE CoursePrice IS NULL;
                                UPDATE Appointments SET CourseZiffer = '' WHERE CourseZiffer IS NULL;
                                UPDATE Appointments SET CourseServiceText = '' WHERE CourseServiceText IS NULL;
                                UPDATE Appointments SET CourseDescription = '' WHERE CourseDescription IS NULL;
                                UPDATE Appointments SET IsOnlineCourse = 0 WHERE IsOnlineCourse IS NULL;
                                UPDATE Appointments SET CourseOptionsJson = '' WHERE CourseOptionsJson IS NULL;

                                -- PATIENTS / INVOICES EXPANDED
                                UPDATE Patients SET EntfernungKm = 0 WHERE EntfernungKm IS NULL;
                                UPDATE Invoices SET LocationId = '' WHERE LocationId IS NULL;

                                -- APPOINTMENT PARTICIPANTS
                                UPDATE AppointmentParticipants SET AppointmentId = '' WHERE AppointmentId IS NULL;
                                UPDATE AppointmentParticipants SET PatientId = '' WHERE PatientId IS NULL;
                                UPDATE AppointmentParticipants SET ParticipantName = '' WHERE ParticipantName IS NULL;
                                UPDATE AppointmentParticipants SET ParticipantEmail = '' WHERE ParticipantEmail IS NULL;
                                UPDATE AppointmentParticipants SET ParticipantPhone = '' WHERE ParticipantPhone IS NULL;
                                UPDATE AppointmentParticipants SET ParticipantAddress = '' WHERE ParticipantAddress IS NULL;
                                UPDATE AppointmentParticipants SET BookingToken = '' WHERE BookingToken IS NULL;
                                UPDATE AppointmentParticipants SET Status = 'Angemeldet' WHERE Status IS NULL;
                                UPDATE AppointmentParticipants SET InvoiceId = '' WHERE InvoiceId IS NULL;
                                UPDATE AppointmentParticipants SET PassCardRedeemed = 0 WHERE PassCardRedeemed IS NULL;
                                UPDATE AppointmentParticipants SET PassCardId = '' WHERE PassCardId IS NULL;
                                UPDATE AppointmentParticipants SET PassCardRedemptionNumber = 0 WHERE PassCardRedemptionNumber IS NULL;
                                UPDATE AppointmentParticipants SET Notes = '' WHERE Notes IS NULL;
                            ";

                        using (var cmd = _sqliteConnection.CreateCommand())
                        {
                            cmd.CommandText = nullCleanupSql;
                            // All UPDATEs run as one command in the order written. The first
                            // statement that fails, for example on a column this file lacks, stops
                            // the rest and the error is swallowed, so later tables stay unchanged
                            // for this start.
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }
                    catch { }
                }
                else
                {
                    // --- NPGSQL PG-ENGINE ---
                    System.AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
                    // The connection string comes from the settings and passes through
                    // CloudConnectionHelper.Harden before use. An empty or whitespace result stops
                    // initialization with a user-facing message, which the outer catch wraps into
                    // the generic unlock error.
                    string finalNpgsqlConnStr = PraxismanagerV2.Helpers.CloudConnectionHelper.Harden(tempSettings.Praxis.CloudConnectionString);
                    if (string.IsNullOrWhiteSpace(finalNpgsqlConnStr))
                    {
                        throw new Exception("Es wurde noch keine Cloud-Datenbank für diese Lizenz generiert. Bitte starte die App neu oder kontaktiere den Support.");
                    }
                    // No _sqliteConnection is opened on this path; the context gets its connection
                    // from the string.
                    _context = new PraxisDbContext(finalNpgsqlConnStr);
                }

                try
                {
                    // For the local file the tables mostly exist by now, and EnsureCreated does
                    // nothing when a database already has tables. On an empty PostgreSQL database
                    // it creates the model schema. Errors are ignored in both cases.
                    await _context.Database.EnsureCreatedAsync();
                }
                catch { } // Fehler bei EnsureCreatedAsync (z.B. bereits vorhandene Tabellen) ignorieren

                // The chat and document tables are created with raw SQL and IF NOT EXISTS, so
                // running this at every start is harmless.
                if (!_isCloudConnectionActive && _sqliteConnection != null)
                {
                    // Chat- und Dokumenten-Tabellen lokal anlegen, falls noch nicht vorhanden
                    using (var cmd = _sqliteConnection.CreateCommand())
                    {
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS chat_messages (id TEXT PRIMARY KEY, sender_name TEXT, sender_role TEXT, color_hex TEXT, message TEXT, created_at TEXT);";
                        await cmd.ExecuteNonQueryAsync();
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS cloud_documents (id TEXT PRIMARY KEY, patient_id TEXT, file_name TEXT, file_data BLOB, file_size INTEGER, created_at TEXT);";
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
                else if (_isCloudConnectionActive)
                {
                    // Expliziter PG-Pfad für Cloud-Betrieb: Chat- und Dokumenten-Tabellen anlegen, dann Cloud-Schema prüfen
                    var conn = _context.Database.GetDbConnection();
                    // The EF connection may still be closed at this point, so it is opened before
                    // raw commands run on it.
                    if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync();
                    using var cmd = conn.CreateCommand();
                    // The PostgreSQL variant uses text, bytea, bigint and a NOT NULL timestamp
                    // without time zone for created_at, whereas the SQLite tables store created_at
                    // as TEXT.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS chat_messages (id text PRIMARY KEY, sender_name text, sender_role text, color_hex text, message text, created_at timestamp without time zone NOT NULL);";
                    await cmd.ExecuteNonQueryAsync();

                    // cloud_documents fuer Mailversand ohne Google-Verbindung
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS cloud_documents (id text PRIMARY KEY, patient_id text, file_name text, file_data bytea, file_size bigint, created_at timestamp without time zone NOT NULL);";
                    await cmd.ExecuteNonQueryAsync();

                    // Runs after both tables exist, on the same open connection.
                    await EnsurePostgresSchemaAsync(conn);
                }

                // Only the sandbox is wiped, and only Users and chat_messages; other demo data
                // survives between sessions. A failure such as a missing table is ignored.
                if (isDemoMode && _sqliteConnection != null)
                {
                    // Sandbox: vor jedem Open alle User+Nachrichten löschen
                    try
                    {
                        using var sbCmd = _sqliteConnection.CreateCommand();
                        sbCmd.CommandText = "DELETE FROM Users; DELETE FROM chat_messages;";
                        await sbCmd.ExecuteNonQueryAsync();
                    }
                    catch { }
                }

                // Seeds the master user only for the real database and only when both hash and
                // salt are present in the settings.
                if (!isDemoMode && !string.IsNullOrEmpty(tempSettings.AppPasswordHash) && !string.IsNullOrEmpty(tempSettings.AppPasswordSalt))
                {
                    await _context.SeedMasterUserIfNeededAsync(tempSettings.AppPasswordHash, tempSettings.AppPasswordSalt);
                }

                // --- Integrity-Check & stilles Self-Heal ---
                if (!_isCloudConnectionActive && _sqliteConnection != null)
                {
                    using var intCmd = _sqliteConnection.CreateCommand();
                    // integrity_check returns the single row "ok" when the file is sound,
                    // otherwise rows describing problems, of which ExecuteScalar returns the
                    // first.
                    intCmd.CommandText = "PRAGMA integrity_check;";
                    string? ok = null;
                    // A check that throws counts as "corrupt", so it also triggers the heal. A
                    // null result, meaning no row at all, skips it.
                    try { ok = (string?)await intCmd.ExecuteScalarAsync(); } catch { ok = "corrupt"; }
                    if (ok != null && !ok.Equals("ok", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Uses the same path as dbPath above; it is rebuilt here because dbPath
                        // only exists inside the local branch.
                        await SelfHealOrRestoreSqliteAsync(Path.Combine(_dbFolder, isDemoMode ? "praxis_datenbank_demo.db" : "praxis_datenbank.db"), dbKey, isDemoMode);
                    }
                }

                // Alte als Notiz gespeicherte Termine (Kategorie "Termin") in die Termin-Tabelle überführen
                if (!_isCloudConnectionActive)
                {
                    try
                    {
                        // Notes with Kategorie "Termin" hold an appointment serialized as JSON in
                        // Inhalt.
                        var legacyAppointmentNotes = await _context.PatientNotes.Where(n => n.Kategorie == "Termin").ToListAsync();
                        if (legacyAppointmentNotes.Count > 0)
                        {
                            foreach (var note in legacyAppointmentNotes)
                            {
                                try
                                {
                                    // A note whose Inhalt does not parse, or parses to null, is
                                    // left untouched as a note.
                                    var appointment = JsonSerializer.Deserialize<AppointmentEntity>(note.Inhalt);
                                    if (appointment != null)
                                    {
                                        // A missing Id or PatientId is taken from the note, so the
                                        // appointment keeps the note's identity and patient link.
                                        if (string.IsNullOrEmpty(appointment.Id)) appointment.Id = note.Id;
                                        if (string.IsNullOrEmpty(appointment.PatientId)) appointment.PatientId = note.PatientId;
                                        _context.Appointments.Add(appointment);
                                        _context.PatientNotes.Remove(note);
                                    }
                                }
                                catch { }
                            }
                            // One save covers all converted notes, so the adds and removes commit
                            // together or not at all. A failed save is swallowed and the notes
                            // remain, to be tried again at the next initialization.
                            await _context.SaveChangesAsync();
                        }
                    }
                    catch (Exception) { }
                }

                // Lokale Vor-Cloud-Download-Backups auswerten und ggf. wiederherstellen
                if (!_isCloudConnectionActive && !isDemoMode)
                {
                    // Runs only for the real local database, after the schema work above and still
                    // under _dbLock.
                    await RecoverFromPreCloudDownloadBackupsInternalAsync(dbKey);
                }

                // Runs for both engines and in demo mode as well.
                await MigrateImportedBerufOutOfCaveInternalAsync();

                // 4. Automatische Heilung und Sicherung der Datenbank-Einstellungen (AppSettings)
                await HealAndBackupSettingsInternalAsync(true, false);
                }
                catch (Exception ex)
                {
                    // Closes whatever connection is open, local or cloud, before mapping the
                    // error, so a failed initialization does not keep a half-set-up connection.
                    await CloseDatabaseInternalAsync();
                    
                    // In this branch the connection has already been closed above, so the caller
                    // receives the generic unlock error as well.
                    if (ex.Message.Contains("not an error"))
                    {
                        // SQLite-interne Meldung: Verbindung ist bereits geschlossen
                        throw new Exception("Datenbank konnte nicht entsperrt oder verbunden werden. Falsches Passwort oder Netzwerkfehler?", ex);
                    }
                    else if (ex.Message.Contains("malformed") || ex.Message.Contains("not a database") || ex.Message.Contains("CRITICAL_DB_CORRUPTION"))
                    {
                        // The message acts as a marker that callers can match. An exception that
                        // already carries CRITICAL_DB_CORRUPTION in its message is wrapped again
                        // with the same marker.
                        throw new InvalidOperationException("CRITICAL_DB_CORRUPTION", ex);
                    }
                    else
                    {
                        // Every other failure, including network errors on the cloud path, gets
                        // the generic unlock message with the original as inner exception.
                        throw new Exception("Datenbank konnte nicht entsperrt oder verbunden werden. Falsches Passwort oder Netzwerkfehler?", ex);
                    }
                }
            }
            finally
            {
                // Also runs after the inner catch has thrown, so the lock is released on every
                // exit.
                _dbLock.Release();
            }
        }
    }
}
