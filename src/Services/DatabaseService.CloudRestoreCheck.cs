/*
 * Compares the local SQLite database on this PC with the cloud database and, when apply is true,
 * adds to the cloud what exists only locally. The whole run holds _dbLock. It opens the local
 * store with the optional key and makes sure its schema is in place. It then checks eleven entity
 * sets one after another, followed by local document files and finally templates, catalog entries
 * and practice settings. Every category with a nonzero count adds to a shared total and to a
 * bullet line in the summary message, and that total is returned as ChangedCount.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        public async Task<(bool Success, string Message, int ChangedCount)> VerifyCloudRestoreCompletenessAsync(
            IProgress<(string Step, int Percent)>? progress = null, bool apply = false, string? dbKey = null)
        {
            // The lock is taken before the try block, so the finally block releases only a lock
            // that was actually acquired, and every return inside the try releases it.
            await _dbLock.WaitAsync();
            try
            {
                // Both an active cloud connection and a context are required; otherwise the result
                // is a failure with a count of zero.
                if (!_isCloudConnectionActive || _context == null)
                    return (false, "Die App ist aktuell nicht mit der Cloud verbunden.", 0);

                progress?.Report(("Öffne lokale Datenbank...", 3));

                using SqliteConnection? sqlite = OpenLocalSqliteForMigration(dbKey);
                // A missing local database counts as success with nothing to compare, not as an
                // error.
                if (sqlite == null)
                    return (true,
                        "Auf diesem PC gibt es keine lokale Datenbank – es ist alles in der Cloud.",
                        0);

                using var local = new PraxisDbContext(sqlite);

                // This runs before the first local table is read.
                await EnsureLocalSqliteSchemaAsync(sqlite, local);

                var lines = new List<string>();
                int total = 0;

                // This local helper reports a step label, prefixed according to apply, then awaits
                // the comparison. Only positive counts are added to the captured total and produce
                // a bullet line, so categories with zero items stay out of the summary.
                async Task Sync(string label, int pct, Func<Task<int>> fn)
                {
                    progress?.Report(($"{(apply ? "Ergänze" : "Prüfe")}: {label}", pct));
                    int n = await fn();
                    if (n > 0)
                    {
                        total += n;
                        lines.Add($"• {n} × {label}");
                    }
                }

                // Each table is awaited before the next starts, so the comparisons never run at
                // the same time on the shared _context. Progress rises from 8 to 66 percent in
                // this fixed order.
                await Sync("Patienten", 8, () => SyncMissingAsync(local.Patients, _context.Patients, _context, apply));
                await Sync("Akten & Notizen", 16, () => SyncMissingAsync(local.PatientNotes, _context.PatientNotes, _context, apply));
                await Sync("Medikamente", 22, () => SyncMissingAsync(local.PatientMedications, _context.PatientMedications, _context, apply));
                await Sync("Rechnungen", 30, () => SyncMissingAsync(local.Invoices, _context.Invoices, _context, apply));
                await Sync("Rechnungsposten", 38, () => SyncMissingAsync(local.InvoiceItems, _context.InvoiceItems, _context, apply));
                await Sync("Ausgaben & Belege", 46, () => SyncMissingAsync(local.CashbookEntries, _context.CashbookEntries, _context, apply));
                await Sync("Provisionen", 52, () => SyncMissingAsync(local.Commissions, _context.Commissions, _context, apply));
                await Sync("Wiederkehrende Ausgaben", 56, () => SyncMissingAsync(local.RecurringExpenses, _context.RecurringExpenses, _context, apply));
                await Sync("Termine", 62, () => SyncMissingAsync(local.Appointments, _context.Appointments, _context, apply));
                await Sync("Kursteilnehmer", 64, () => SyncMissingAsync(local.AppointmentParticipants, _context.AppointmentParticipants, _context, apply));
                await Sync("Aufgaben", 66, () => SyncMissingAsync(local.Todos, _context.Todos, _context, apply));

                progress?.Report(($"{(apply ? "Ergänze" : "Prüfe")}: Dokumente", 70));
                var localDocs = GetLocalDocumentFiles();
                HashSet<string> cloudDocs = new HashSet<string>();
                try
                {
                    // Only patient id and file name are loaded, not the file contents. They are
                    // joined as "id|name" keys so local files can be looked up in the set.
                    var docs = await _context.CloudDocuments.AsNoTracking()
                        .Select(x => new { x.PatientId, x.FileName })
                        .ToListAsync();
                    foreach (var d in docs)
                        cloudDocs.Add(d.PatientId + "|" + d.FileName);
                }
                catch (Exception ex)
                {
                    return (false, $"Abgleich fehlgeschlagen: {ex.Message}", 0);
                }

                // Local files match on patient id plus file name only, so a same-named file
                // already in the cloud counts as present whatever its content. If the cloud query
                // above fails, the run ends before this comparison.
                var missingDocs = localDocs
                    .Where(d => !cloudDocs.Contains(d.PatientId + "|" + Path.GetFileName(d.FilePath)))
                    .ToList();

                int docAdded = 0;
                int docFail = 0;
                // Uploading happens only in apply mode. In check mode the missing documents are
                // just counted.
                if (apply && missingDocs.Count > 0)
                {
                    long cloudDocBytes = 0;
                    try
                    {
                        // The current cloud document size is the starting point for the storage
                        // limit check below.
                        cloudDocBytes = await _context.CloudDocuments.SumAsync(x => (long?)x.FileSize) ?? 0L;
                    }
                    catch { }

                    int uploadIdx = 0;
                    foreach (var doc in missingDocs)
                    {
                        string patientId = doc.PatientId;
                        string filePath = doc.FilePath;
                        uploadIdx++;
                        // Progress spreads uploads over 70–98 percent. For example, with 4
                        // documents the first reports 70 + (int)(0.25 × 28) = 77 and the last
                        // reports 98.
                        progress?.Report(($"Ergänze Dokument {uploadIdx}/{missingDocs.Count}: {Path.GetFileName(filePath)}", 70 + (int)((double)uploadIdx / missingDocs.Count * 28)));
                        try
                        {
                            byte[] fileBytes = await File.ReadAllBytesAsync(filePath);
                            // Files under the "__belege__" patient id are encrypted with dbKey
                            // into a temporary file. Its bytes replace the plain ones, and the
                            // temporary file is then deleted. Other files are uploaded as read.
                            if (patientId == "__belege__")
                            {
                                string tempEnc = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".aes");
                                await FileSecurityHelper.EncryptFileAsync(filePath, tempEnc, dbKey!);
                                fileBytes = await File.ReadAllBytesAsync(tempEnc);
                                try { File.Delete(tempEnc); } catch { }
                            }
                            // The limit check includes what was already uploaded earlier in this
                            // run. A file that would exceed the limit is counted as failed and
                            // skipped.
                            if (cloudDocBytes + fileBytes.Length > MAX_CLOUD_STORAGE_BYTES) { docFail++; continue; }
                            _context.CloudDocuments.Add(new CloudDocumentEntity
                            {
                                PatientId = patientId,
                                FileName = Path.GetFileName(filePath),
                                FileData = fileBytes,
                                FileSize = fileBytes.Length,
                                CreatedAt = DateTime.Now
                            });
                            // Each document is saved separately, and the tracker is cleared
                            // afterwards. On failure the catch also clears the tracker, so a
                            // rejected entity is not sent again with the next document's
                            // SaveChanges.
                            await _context.SaveChangesAsync();
                            _context.ChangeTracker.Clear();
                            cloudDocBytes += fileBytes.Length;
                            docAdded++;
                        }
                        catch { docFail++; _context.ChangeTracker.Clear(); }
                    }
                }

                // In both modes the reported document count is the number of missing documents
                // that were found.
                if (missingDocs.Count > 0)
                {
                    total += missingDocs.Count;
                    lines.Add($"• {missingDocs.Count} × Dokumente");
                }

                progress?.Report(($"{(apply ? "Ergänze" : "Prüfe")}: Vorlagen & Einstellungen", 95));
                // This returns separate counts for templates, catalog entries and settings, and
                // apply decides whether they are also restored.
                var (tpl, cat, set) = await CompareAndRestoreLocalSettingsInternalAsync(local, apply);
                if (tpl > 0)
                {
                    total += tpl;
                    lines.Add($"• {tpl} × Dokumentvorlagen (Verträge, Datenschutz usw.)");
                }

                if (cat > 0)
                {
                    total += cat;
                    lines.Add($"• {cat} × Katalog-Einträge (Leistungen / Vorlagen)");
                }

                if (set > 0)
                {
                    total += set;
                    lines.Add($"• {set} × Praxis-Einstellungen (z. B. Du-/Sie-Form)");
                }

                progress?.Report(("Fertig!", 100));

                // A zero total gives the completeness message with a count of zero, whatever apply
                // is.
                if (total == 0)
                    return (true, "Alles vollständig ✓\n\nAlle lokalen Daten und Dokumente sind auch in der Cloud vorhanden.", 0);

                string list = string.Join("\n", lines);
                // In check mode the message lists what is present locally but missing in the
                // cloud, and the total is returned.
                if (!apply)
                    return (true, $"Folgendes ist lokal vorhanden, in der Cloud aber nicht:\n\n{list}", total);

                string msg = "Abgleich abgeschlossen. Ergänzt wurde:\n\n" + list;
                // The failure note appears only in apply mode, and only when at least one document
                // read, encryption, save or limit check failed.
                if (docFail > 0)
                    msg += $"\n\n{docFail} Dokument(e) konnten nicht übertragen werden (Speicherlimit oder Lesefehler).";
                return (true, msg, total);
            }
            catch (Exception ex)
            {
                // Any exception after the lock was taken ends in a failure message with a count of
                // zero, and the finally block still releases the lock.
                return (false, $"Abgleich fehlgeschlagen: {ex.Message}", 0);
            }
            finally
            {
                _dbLock.Release();
            }
        }
    }
}
