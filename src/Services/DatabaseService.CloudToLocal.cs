/*
 * Downloads the cloud database and the cloud-stored documents into the encrypted local SQLite file
 * and the local document folders, while the shared lock is held. The public method opens and keys
 * its own SQLite connection and brings the local schema up to date. It then copies each mapped
 * entity table through a generic method chosen by reflection, and afterwards writes each stored
 * document to disk. Each table is merged row by row inside its own transaction: rows missing
 * locally are added, and existing rows are overwritten only when ShouldOverwriteRecord picks the
 * cloud side. Patient rows get their blank text fields filled from the other side either way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using SQLitePCL;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Complete offline download of the entire Cloud database and all documents to the local database and folders.
        /// </summary>
        public async Task<(bool, string)> MigrateAllFromCloudToLocalAsync(string dbKey, IProgress<(string, int)> progress)
        {
            // Every return path below, including early ones, runs through the finally block that
            // releases this lock.
            await _dbLock.WaitAsync();
            try
            {
                // _context is the cloud context; all source reads in this method go through it, so
                // nothing can be copied without it.
                if (!_isCloudConnectionActive || _context == null)
                    return (false, "Die App ist aktuell nicht mit der Cloud verbunden.");

                progress.Report(("Lade Cloud-Datenverbindung...", 5));
                var settings = GetSettings();
                // The migration stops here when the hardened connection string comes back blank.
                var rawCloudConnStr = CloudConnectionHelper.Harden(settings.Praxis.CloudConnectionString);
                if (string.IsNullOrWhiteSpace(rawCloudConnStr))
                    return (false, "Keine Cloud-Verbindungsdaten gefunden.");

                progress.Report(("Bereite lokale Datenbank vor...", 10));
                var dbPath = Path.Combine(_dbFolder, "praxis_datenbank.db");

                // 1. Create a temporary local connection to the SQLite file
                var localConnStr = $"Data Source={dbPath};";
                using var localConn = new SqliteConnection(localConnStr);
                await localConn.OpenAsync();

                using (var cmd = localConn.CreateCommand())
                {
                    var safeKey = dbKey.Replace("'", "''");
                    // Single quotes are doubled because the key is inlined into a SQL string
                    // literal. These cipher settings must match those the file was created with,
                    // or its pages cannot be read.
                    cmd.CommandText = $"PRAGMA key = '{safeKey}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256;";
                    await cmd.ExecuteNonQueryAsync();
                }

                // 2. Temporary local EF Core context
                using (var localContext = new PraxisDbContext(localConn))
                {
                    // Ensure local schema parity so older local databases gain missing
                    // recent columns without destroying existing offline data.
                    var localDbCreator = localContext.GetService<IRelationalDatabaseCreator>();
                    try
                    {
                        // On a database whose tables already exist this throws; the error is
                        // swallowed and EnsureLocalSqliteSchemaAsync adds any missing columns
                        // instead.
                        await localDbCreator.CreateTablesAsync();
                    }
                    catch
                    {
                        // Tables already exist or column mismatch — parity check below handles it
                    }
                    // Disable foreign key checks
                    using (var cmd = localConn.CreateCommand())
                    {
                        // With checks off, tables can be filled in model order even when a child
                        // table is copied before its parent; the setting only affects this
                        // connection.
                        cmd.CommandText = "PRAGMA foreign_keys = OFF;";
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Ensure local SQLite has columns parity (adds any columns newly added in C# that don't exist locally yet)
                    await EnsureLocalSqliteSchemaAsync(localConn, localContext);


                    // 3. Copy each entity type's table data
                    var copiedCounts = new Dictionary<string, int>();
                    // Tables for which IsMissingCloudObject reports true are listed here instead
                    // of counting as failures.
                    var skippedTables = new List<string>();
                    var failedTables = new List<string>();

                    // Owned, shared-type and keyless types are left out, as are
                    // CloudDocumentEntity, which is written out as files in step 4, and
                    // InternalSettingsBackup.
                    var entityTypes = _context.Model.GetEntityTypes()
                        .Where(e => !e.IsOwned()
                                 && !e.HasSharedClrType
                                 && e.FindPrimaryKey() != null
                                 && e.ClrType != typeof(CloudDocumentEntity)
                                 && e.ClrType != typeof(InternalSettingsBackup))
                        .ToList();

                    int tableIndex = 0;
                    // Resolved once; MakeGenericMethod below binds it to each runtime entity type,
                    // since the generic argument is not known at compile time.
                    var copyMethodDef = typeof(DatabaseService).GetMethod(nameof(CopyEntityTableToLocalAsync), BindingFlags.NonPublic | BindingFlags.Instance)!;

                    foreach (var entityType in entityTypes)
                    {
                        tableIndex++;
                        var tableName = entityType.GetTableName() ?? entityType.ClrType.Name;
                        // Table progress runs from 15 to 78. For example, with 10 tables the 5th
                        // reports 15 + 315 / 10 = 46.
                        var pct = 15 + (int)((tableIndex * 63.0) / Math.Max(1, entityTypes.Count));
                        progress.Report(($"Synchronisiere {tableName}...", pct));

                        try
                        {
                            // If the generic method throws, the exception can arrive wrapped in
                            // TargetInvocationException, so the catch below unwraps it.
                            var task = (Task<int>)copyMethodDef.MakeGenericMethod(entityType.ClrType).Invoke(this, new object[] { localContext })!;
                            var count = await task;
                            copiedCounts[tableName] = count;
                        }
                        catch (Exception ex)
                        {
                            while (ex is TargetInvocationException tie && tie.InnerException != null)
                                ex = tie.InnerException;
                            // Clears entities still tracked from the failed table so the next
                            // table's SaveChanges does not try to insert them again. The failed
                            // table's transaction is disposed without a commit.
                            localContext.ChangeTracker.Clear();
                            if (IsMissingCloudObject(ex)) { skippedTables.Add(tableName); continue; }
                            failedTables.Add($"{tableName}: {ex.Message}");
                        }
                    }

                    // Document download is skipped on any table failure, but tables that did
                    // succeed are already committed locally.
                    if (failedTables.Count > 0)
                        return (false, "Folgende Tabellen konnten nicht übertragen werden:\n• " + string.Join("\n• ", failedTables));

                    // 4. Synchronize Cloud Documents (PostgreSQL -> local document folders)
                    progress.Report(("Ermittle Cloud-Dokumente...", 80));
                    // Loads every document, including its FileData bytes, into memory at once.
                    var cloudDocs = await _context.CloudDocuments.AsNoTracking().ToListAsync();

                    var baseDocFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Dokumente");
                    int docIndex = 0;
                    int totalDocs = cloudDocs.Count;

                    foreach (var doc in cloudDocs)
                    {
                        docIndex++;
                        // Document progress runs from 80 to 98. For example, with 4 documents the
                        // first reports 80 + 0.25 * 18 = 84.
                        var docPct = 80 + (int)((docIndex / (double)Math.Max(1, totalDocs)) * 18);
                        progress.Report(($"Lade Dokument {docIndex}/{totalDocs}: {doc.FileName}", docPct));

                        // Documents without data or patient id are skipped, but they still count
                        // in totalDocs in the success message.
                        if (doc.FileData == null || doc.FileData.Length == 0 || string.IsNullOrEmpty(doc.PatientId))
                            continue;

                        // Documents under this marker id are not patient files. The file name
                        // picks one of three library paths, and any other name falls back to the
                        // main library file.
                        if (doc.PatientId == "__medlibrary__")
                        {
                            var localPath = string.Equals(doc.FileName, "hausaufgaben_bibliothek.xml", StringComparison.OrdinalIgnoreCase)
                                ? MedicationLibraryService.GetHausaufgabenFilePath()
                                : string.Equals(doc.FileName, "therapie_bausteine.xml", StringComparison.OrdinalIgnoreCase)
                                    ? MedicationLibraryService.GetTherapieFilePath()
                                    : MedicationLibraryService.GetLibraryFilePath();
                            await System.IO.File.WriteAllBytesAsync(localPath, doc.FileData);
                            // Makes the next library read load the file that was just written.
                            MedicationLibraryService.InvalidateCache();
                            continue;
                        }

                        var patientDocFolder = Path.GetFullPath(Path.Combine(baseDocFolder, doc.PatientId));
                        var localFilePath = Path.GetFullPath(Path.Combine(patientDocFolder, doc.FileName));
                        // GetFullPath resolves ".." segments, so a PatientId or FileName that
                        // leads outside the documents tree is skipped without any message.
                        if (!IsPathInsideFolder(baseDocFolder, patientDocFolder) || !IsPathInsideFolder(patientDocFolder, localFilePath))
                            continue;

                        if (!Directory.Exists(patientDocFolder))
                            Directory.CreateDirectory(patientDocFolder);

                        await File.WriteAllBytesAsync(localFilePath, doc.FileData);
                    }

                    progress.Report(("Vollständiger Download abgeschlossen!", 100));
                    // Includes local row counts for tables whose cloud side was empty, because the
                    // merge returns the target count in that case.
                    var totalRows = copiedCounts.Values.Sum();
                    var skippedMsg = skippedTables.Count > 0
                        ? $" (in der Cloud nicht vorhanden/leer: {string.Join(", ", skippedTables)})"
                        : "";
                    return (true, $"Erfolg! {totalRows} Datensätze aus {copiedCounts.Count} Tabellen (Patienten, Rechnungen, Termine, Ausgaben & Belege, Audit-Log u.v.m.) und {totalDocs} verschlüsselte Dokumente wurden erfolgreich auf diesen PC heruntergeladen{skippedMsg}.");
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught per table ends here, including errors while opening or
                // keying the local database or writing documents.
                return (false, "Fehler beim Herunterladen der Cloud-Daten: " + ex.Message);
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>
        /// The trailing separator is added so that a sibling such as "Dokumente2" does not pass as
        /// inside "Dokumente". The comparison ignores case, and the folder itself without a
        /// trailing name does not match.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            var folderFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var pathFull = Path.GetFullPath(path);
            return pathFull.StartsWith(folderFull, StringComparison.OrdinalIgnoreCase);
        }

        private async Task<int> CopyEntityTableToLocalAsync<T>(PraxisDbContext localContext) where T : class
        {
            // With preferSourceWhenEqual true, the cloud row wins ties.
            return await MergeEntityTableIntoLocalAsync<T>(_context, localContext, preferSourceWhenEqual: true);
        }

        private async Task<int> MergeEntityTableIntoLocalAsync<T>(PraxisDbContext sourceContext, PraxisDbContext targetContext, bool preferSourceWhenEqual) where T : class
        {

            // Read all rows from the source (no tracking to prevent memory leaks)
            var sourceRows = await sourceContext.Set<T>().AsNoTracking().ToListAsync();
            // When the source table is empty nothing is written, and the local row count is
            // reported instead.
            if (sourceRows.Count == 0)
                return await targetContext.Set<T>().CountAsync();

            // Find primary key property name dynamically
            var entityType = targetContext.Model.FindEntityType(typeof(T));
            // Only the first key property is used, with a public "Id" property as fallback when
            // the model gives none.
            var pkProp = entityType?.FindPrimaryKey()?.Properties.FirstOrDefault()?.PropertyInfo
                         ?? typeof(T).GetProperty("Id");

            if (pkProp == null)
                return 0; // Cannot copy without PK

            // Optional ModifiedAt property
            var modifiedAtProp = typeof(T).GetProperty("ModifiedAt");

            // One transaction per table; if an exception escapes before the commit, disposing it
            // rolls back that table's changes.
            using var tx = await targetContext.Database.BeginTransactionAsync();
            foreach (var srcRow in sourceRows)
            {
                var pkVal = pkProp.GetValue(srcRow);
                if (pkVal == null) continue;

                // FindAsync checks the change tracker before the database, so rows added earlier
                // in this loop are also found.
                var tgtRow = await targetContext.Set<T>().FindAsync(pkVal);
                if (tgtRow == null)
                {
                    // The untracked source instance itself becomes the new tracked row.
                    targetContext.Set<T>().Add(srcRow);
                    continue;
                }

                if (ShouldOverwriteRecord<T>(srcRow, tgtRow, modifiedAtProp, preferSourceWhenEqual))
                {
                    // The winning source row first takes over local patient fields that are blank
                    // in the cloud, so SetValues does not blank them out.
                    if (srcRow is PatientEntity srcPatient && tgtRow is PatientEntity tgtPatient)
                        MergePatientEmptyFields(srcPatient, tgtPatient);

                    // Copies the source's scalar values onto the tracked local row, which marks
                    // changed columns as modified.
                    targetContext.Entry(tgtRow).CurrentValues.SetValues(srcRow);
                }
                else if (srcRow is PatientEntity srcPatient2 && tgtRow is PatientEntity tgtPatient2)
                {
                    // The local row wins but is tracked, so filling its blank fields from the
                    // cloud row is saved as well.
                    MergePatientEmptyFields(tgtPatient2, srcPatient2);
                }
            }

            await targetContext.SaveChangesAsync();
            await tx.CommitAsync();
            // Clears tracked rows so each table starts empty and memory does not grow with the
            // whole database.
            targetContext.ChangeTracker.Clear();

            // This is the number of rows read from the source, not the number that were inserted
            // or changed.
            return sourceRows.Count;
        }

        private static bool ShouldOverwriteRecord<T>(T srcRow, T tgtRow, PropertyInfo? modifiedAtProp, bool preferSourceWhenEqual) where T : class
        {
            // For number sequences MAX(LastValue) is the only sound merge: every node must take the
            // larger of cloud's and local's view so an already issued number is never handed out again.
            if (srcRow is NumberSequenceEntity srcSeq && tgtRow is NumberSequenceEntity tgtSeq)
                return srcSeq.LastValue > tgtSeq.LastValue;

            // Patient notes: longer content wins, so a note never reverts to a truncated or blank version.
            if (srcRow is PatientNoteEntity srcNote && tgtRow is PatientNoteEntity tgtNote)
            {
                // Lengths are compared after trimming, so "abc " (3) beats "ab" (2), and
                // whitespace-only content counts as 0.
                int srcLen = (srcNote.Inhalt ?? string.Empty).Trim().Length;
                int tgtLen = (tgtNote.Inhalt ?? string.Empty).Trim().Length;

                if (srcLen != tgtLen)
                    return srcLen > tgtLen;

                // Equal length: the newer edit wins.
                if (srcNote.ModifiedAt != tgtNote.ModifiedAt)
                    return srcNote.ModifiedAt > tgtNote.ModifiedAt;

                // Equal length and timestamp: the caller's preference decides.
                return preferSourceWhenEqual;
            }

            // Any other entity decides by ModifiedAt when the type has a DateTime property with
            // that name; properties of other types are ignored.
            if (modifiedAtProp != null)
            {
                if (modifiedAtProp.PropertyType == typeof(DateTime) || modifiedAtProp.PropertyType == typeof(DateTime?))
                {
                    var srcDt = modifiedAtProp.GetValue(srcRow) as DateTime?;
                    var tgtDt = modifiedAtProp.GetValue(tgtRow) as DateTime?;
                    // If either value is null, or both are equal, the decision falls through to
                    // the caller's preference.
                    if (srcDt.HasValue && tgtDt.HasValue && srcDt.Value != tgtDt.Value)
                        return srcDt.Value > tgtDt.Value; // Source wins if newer
                }
            }

            return preferSourceWhenEqual;
        }

        /// <summary>
        /// Merges empty fields on the winner row from the fallback row.
        /// This ensures that data only present on one side (e.g. PC) doesn't get lost
        /// when the newer row (e.g. cloud) has empty fields.
        /// </summary>
        private static void MergePatientEmptyFields(PatientEntity winner, PatientEntity fallback)
        {
            // Each check copies a field only when the winner's value is null, empty or whitespace
            // and the fallback has text. For example, a winner Email of "  " and a fallback of "x"
            // leaves the winner with "x".
            if (string.IsNullOrWhiteSpace(winner.WichtigeInfo) && !string.IsNullOrWhiteSpace(fallback.WichtigeInfo))
                winner.WichtigeInfo = fallback.WichtigeInfo;
            
            if (string.IsNullOrWhiteSpace(winner.Hauptbeschwerde) && !string.IsNullOrWhiteSpace(fallback.Hauptbeschwerde))
                winner.Hauptbeschwerde = fallback.Hauptbeschwerde;
            
            if (string.IsNullOrWhiteSpace(winner.Nebenbeschwerde) && !string.IsNullOrWhiteSpace(fallback.Nebenbeschwerde))
                winner.Nebenbeschwerde = fallback.Nebenbeschwerde;
            
            if (string.IsNullOrWhiteSpace(winner.KontaktInfo) && !string.IsNullOrWhiteSpace(fallback.KontaktInfo))
                winner.KontaktInfo = fallback.KontaktInfo;
            
            if (string.IsNullOrWhiteSpace(winner.Mobiltelefon) && !string.IsNullOrWhiteSpace(fallback.Mobiltelefon))
                winner.Mobiltelefon = fallback.Mobiltelefon;
            
            if (string.IsNullOrWhiteSpace(winner.Email) && !string.IsNullOrWhiteSpace(fallback.Email))
                winner.Email = fallback.Email;
            
            if (string.IsNullOrWhiteSpace(winner.Strasse) && !string.IsNullOrWhiteSpace(fallback.Strasse))
                winner.Strasse = fallback.Strasse;
            
            if (string.IsNullOrWhiteSpace(winner.Hausnummer) && !string.IsNullOrWhiteSpace(fallback.Hausnummer))
                winner.Hausnummer = fallback.Hausnummer;
            
            if (string.IsNullOrWhiteSpace(winner.PLZ) && !string.IsNullOrWhiteSpace(fallback.PLZ))
                winner.PLZ = fallback.PLZ;
            
            if (string.IsNullOrWhiteSpace(winner.Ort) && !string.IsNullOrWhiteSpace(fallback.Ort))
                winner.Ort = fallback.Ort;
            
            if (string.IsNullOrWhiteSpace(winner.Tags) && !string.IsNullOrWhiteSpace(fallback.Tags))
                winner.Tags = fallback.Tags;
            
            // The birth date is taken over only when the winner has none; a date already set is
            // never replaced.
            if (winner.Geburtstag == null && fallback.Geburtstag != null)
                winner.Geburtstag = fallback.Geburtstag;
        }
    }
}
