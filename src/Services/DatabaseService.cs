/*
 * Stores chat messages and per-practice cloud documents through the shared EF context, serialising
 * every database access with _dbLock and releasing it in finally blocks. Chat text passes through
 * ChatCrypto: it is encrypted on save and decrypted on load. The cloud-document methods return
 * early with a neutral result when no cloud connection or context exists. They strip note tags
 * from file names with CloudDocumentNoteHelper and match names case-insensitively, with or without
 * a trailing ".aes". GetNoteAttachmentAsync does not take the lock itself: it looks for a local
 * copy first and falls back to DownloadCloudDocumentAsync, which locks on its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services;

public partial class DatabaseService : IDatabaseService
{
    /// <summary>
    /// 2147483648 is 2 × 1024 × 1024 × 1024 bytes.
    /// </summary>
    public const long DEFAULT_CLOUD_STORAGE_BYTES = 2147483648L; // 2 GB
    /// <summary>
    /// Every method here checks for null first and returns an empty or neutral result instead of
    /// throwing.
    /// </summary>
    private PraxisDbContext? _context;
    private readonly string _dbFolder;
    private readonly IAuditLogService _auditLog;
    /// <summary>
    /// When false, the cloud methods skip the database entirely: upload reports success, delete and
    /// rename return true, and downloads and timestamps return null.
    /// </summary>
    private bool _isCloudConnectionActive;

    /// <summary>Wert, mit dem Ja/Nein-Einstellungen in Textform als "an" gespeichert sind.</summary>
    public const string AppTrue = "true";

    /// <summary>Stammordner der lokalen App-Daten (Datenbank, Dokumente, Einstellungen).</summary>
    public static string GetLocalRootPath() => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");

    public const string CashbookStornoPrefix = "STORNO-";
    public const string CommissionStornoPrefix = "STORNO-";

    private SqliteConnection? _sqliteConnection;

    // ── Chat ──
    // Chat messages are encrypted at rest with ChatCrypto.
    // Load decrypts, Save encrypts.
    public async Task<List<ChatMessageEntity>> GetChatMessagesAsync()
    {
        // The lock covers both the query and the decryption loop, and finally releases it even if
        // Decrypt throws.
        await _dbLock.WaitAsync();
        try
        {
            if (_context == null) return new List<ChatMessageEntity>();
            // AsNoTracking means that overwriting Message with plaintext below does not mark the
            // rows as modified, so a later SaveChangesAsync cannot write the decrypted text back.
            var list = await _context.ChatMessages.AsNoTracking().OrderBy(m => m.CreatedAt).ToListAsync();
            foreach (var m in list)
            {
                m.Message = PraxismanagerV2.Helpers.ChatCrypto.Decrypt(m.Message);
                // Null sender or recipient IDs become empty strings, so callers never see null
                // here.
                m.SenderId = m.SenderId ?? string.Empty;
                m.RecipientId = m.RecipientId ?? string.Empty;
            }
            return list;
        }
        finally { _dbLock.Release(); }
    }

    public async Task SaveChatMessageAsync(ChatMessageEntity message)
    {
        await _dbLock.WaitAsync();
        try
        {
            if (_context == null) return;
            // A separate entity is built so the caller's object keeps its plaintext Message; a
            // null colour falls back to "#3B82F6".
            var stored = new ChatMessageEntity
            {
                Id = message.Id,
                SenderName = message.SenderName ?? string.Empty,
                SenderRole = message.SenderRole ?? string.Empty,
                SenderId = message.SenderId ?? string.Empty,
                RecipientId = message.RecipientId ?? string.Empty,
                ColorHex = message.ColorHex ?? "#3B82F6",
                Message = PraxismanagerV2.Helpers.ChatCrypto.Encrypt(message.Message),
                CreatedAt = message.CreatedAt
            };
            // This is an upsert keyed by Id: a new Id is added, and an existing row has all its
            // values replaced by SetValues.
            var existing = await _context.ChatMessages.FirstOrDefaultAsync(m => m.Id == stored.Id);
            if (existing == null) _context.ChatMessages.Add(stored);
            else _context.Entry(existing).CurrentValues.SetValues(stored);
            await _context.SaveChangesAsync();
            // Clearing the tracker leaves nothing attached, so a later save with the same Id does
            // not clash with a stale tracked instance.
            _context.ChangeTracker.Clear();
        }
        finally { _dbLock.Release(); }
    }

    public async Task DeleteChatMessageAsync(string id)
    {
        await _dbLock.WaitAsync();
        try
        {
            if (_context == null) return;
            // An unknown id is silently ignored.
            var e = await _context.ChatMessages.FirstOrDefaultAsync(m => m.Id == id);
            if (e != null) { _context.ChatMessages.Remove(e); await _context.SaveChangesAsync(); }
        }
        finally { _dbLock.Release(); }
    }

    // ═══════════════════════════════════════════════════
    // Cloud Document Storage (PostgreSQL BYTEA)
    // ═══════════════════════════════════════════════════
    
    public static long MAX_CLOUD_STORAGE_BYTES => AppLicenseManager.CloudMaxStorageBytes;

    /// <summary>
    /// Returns (success, message); outside cloud mode it reports success so that local-only callers
    /// carry on normally.
    /// </summary>
    public async Task<(bool, string)> UploadCloudDocumentAsync(
        string patientId, string fileName, byte[] encryptedBytes,
        IProgress<int>? progress = null)
    {
        if (!_isCloudConnectionActive || _context == null)
            return (true, "Nicht im Cloud-Modus.");

        await _dbLock.WaitAsync();
        try
        {
            progress?.Report(20);

            // Nur Dateigrößen summieren — keine Blobs laden.
            long currentUsage = 0;
            try
            {
                // Only the FileSize column is summed. Projecting to long? makes SumAsync return
                // null on an empty table, which ?? turns into 0.
                currentUsage = await _context.CloudDocuments
                    .Select(d => (long?)d.FileSize)
                    .SumAsync() ?? 0;
            }
            catch { /* fail-open */ }

            // Example: with a quota of 2147483648, a usage of 2000000000 plus a 200000000-byte
            // upload gives 2200000000 and is rejected. When a file is being replaced, its old size
            // is still part of currentUsage.
            if (currentUsage + encryptedBytes.Length > MAX_CLOUD_STORAGE_BYTES)
            {
                // The quota is shown in GB by dividing by 1024 three times, so 2147483648 displays
                // as "2".
                return (false, $"Das Cloud-Speicherlimit von {MAX_CLOUD_STORAGE_BYTES / 1024.0 / 1024.0 / 1024.0:0.#} GB für deine Praxis wurde erreicht. Bitte kontaktiere den Support für eine Speichererweiterung.");
            }

            progress?.Report(50);

            // Stale Tracker-Einträge löschen
            _context.ChangeTracker.Clear();

            // Check if document already exists
            var existing = await _context.CloudDocuments
                .FirstOrDefaultAsync(d => d.PatientId == patientId && d.FileName == fileName);

            // The match uses the exact PatientId and FileName, with no case or ".aes" tolerance. A
            // match is overwritten in place: data, size and timestamp.
            if (existing != null)
            {
                existing.FileData = encryptedBytes;
                existing.FileSize = encryptedBytes.Length;
                existing.CreatedAt = DateTime.Now;
            }
            else
            {
                var entity = new CloudDocumentEntity
                {
                    PatientId = patientId, FileName = fileName,
                    FileData = encryptedBytes, FileSize = encryptedBytes.Length,
                    CreatedAt = DateTime.Now
                };
                _context.CloudDocuments.Add(entity);
            }

            progress?.Report(80);
            // Progress reaches 100 only once the save has succeeded.
            await _context.SaveChangesAsync();
            progress?.Report(100);
            // The audit entry is keyed "patient:file" and records INSERT or UPDATE depending on
            // whether a row existed.
            await CreateAuditLogAsync("CloudDocuments", patientId + ":" + fileName,
                existing == null ? "INSERT" : "UPDATE",
                $"Cloud-Dokument: {fileName} ({encryptedBytes.Length / 1024.0:0.#} KB, AES-256)");
            return (true, "Dokument erfolgreich in die Praxis-Cloud hochgeladen.");
        }
        catch (Exception ex)
        {
            // Stale Tracker-Einträge aufräumen
            try { _context.ChangeTracker.Clear(); } catch { }
            // The catch clears the tracker first, so a failed Add or change cannot be saved by the
            // next SaveChangesAsync.
            return (false, $"Cloud-Upload fehlgeschlagen: {ex.Message}");
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Returns null outside cloud mode, when nothing matches, when the stored data is empty, and on
    /// any exception.
    /// </summary>
    public async Task<byte[]?> DownloadCloudDocumentAsync(string patientId, string fileName,
        IProgress<int>? progress = null)
    {
        if (!_isCloudConnectionActive || _context == null)
            return null;

        // Notiz vom Dateinamen trennen
        fileName = PraxismanagerV2.Helpers.CloudDocumentNoteHelper.TryExtractFileName(fileName) ?? fileName;

        await _dbLock.WaitAsync();
        try
        {
            // The special patient ID "__belege__" also matches rows whose PatientId is empty or
            // null.
            progress?.Report(30);

            // Dokumente des Patienten laden (Belege auch ohne Patientenzuordnung)
            var list = await _context.CloudDocuments.AsNoTracking()
                .Where(d => d.PatientId == patientId || (patientId == "__belege__" && (d.PatientId == "" || d.PatientId == null)))
                .ToListAsync();
            // Exakter Name hat Vorrang, dann Name mit .aes, dann Vergleich ohne .aes-Endung.
            var doc = list.FirstOrDefault(d => string.Equals(d.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                   ?? list.FirstOrDefault(d => string.Equals(d.FileName, fileName + ".aes", StringComparison.OrdinalIgnoreCase))
                   ?? list.FirstOrDefault(d => string.Equals(
                          d.FileName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase) ? d.FileName[..^4] : d.FileName,
                          (fileName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase) ? fileName[..^4] : fileName),
                          StringComparison.OrdinalIgnoreCase));
            // Example of the three lookup steps: a request for "scan.pdf" finds "SCAN.PDF" in the
            // first step, "scan.pdf.aes" in the second, and a request for "scan.pdf.aes" finds
            // "scan.pdf" in the third.
            progress?.Report(80);
            // A row with null or zero-length data counts as not found.
            if (doc != null && doc.FileData != null && doc.FileData.Length > 0)
            {
                progress?.Report(100);
                return doc.FileData;
            }
            return null;
        }
        catch { return null; }
        finally { _dbLock.Release(); }
    }

    /// <summary>
    /// Die Datei, auf die eine Dokument-Notiz verweist, entschlüsselt: zuerst die lokale Kopie unter
    /// Dokumente/&lt;Patient&gt;, sonst das Cloud-Dokument. Null, wenn es keine gibt.
    /// </summary>
    public async Task<CloudDocumentEntity?> GetNoteAttachmentAsync(string noteId)
    {
        var note = await GetNoteByIdAsync(noteId);
        if (note == null || string.IsNullOrWhiteSpace(note.Inhalt)) return null;
        // The tagged file name is used if it can be extracted, otherwise the trimmed note text;
        // GetFileName keeps only the last path segment.
        string fileName = System.IO.Path.GetFileName(PraxismanagerV2.Helpers.CloudDocumentNoteHelper.TryExtractFileName(note.Inhalt) ?? note.Inhalt.Trim());
        string plainName = fileName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase) ? fileName[..^4] : fileName;
        // The key comes from ICryptoService when App.Services can resolve one, and is used for
        // both local and cloud decryption.
        string key = App.Services?.GetService(typeof(ICryptoService)) is ICryptoService crypto ? crypto.RetrieveAndUnprotectDbKey() : string.Empty;
        byte[]? data = null;
        string? encryptedPath = null;
        // Local copies are searched under ApplicationData first, then MyDocuments. In each folder
        // a ".aes" file wins over a plain one, and the first hit ends the search.
        foreach (var folder in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.MyDocuments })
        {
            string basePath = System.IO.Path.Combine(Environment.GetFolderPath(folder), "PraxismanagerV2", "Dokumente", note.PatientId, plainName);
            if (System.IO.File.Exists(basePath + ".aes")) { encryptedPath = basePath + ".aes"; break; }
            // A plain local file is returned as-is, without decryption.
            if (System.IO.File.Exists(basePath)) { data = await System.IO.File.ReadAllBytesAsync(basePath); break; }
        }
        if (data == null && encryptedPath == null)
        {
            // This call takes _dbLock itself, which is why this method does not hold the lock. The
            // name may still end in ".aes", which the download's matching tolerates.
            var cloudBytes = await DownloadCloudDocumentAsync(note.PatientId, fileName);
            if (cloudBytes == null || cloudBytes.Length == 0) return null;
            // The downloaded bytes go to a randomly named temp file because DecryptToBytesAsync
            // takes a path; finally deletes the file in every case.
            encryptedPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".aes");
            await System.IO.File.WriteAllBytesAsync(encryptedPath, cloudBytes);
            // If decryption throws, the downloaded bytes are returned unchanged.
            try { data = await PraxismanagerV2.Helpers.FileSecurityHelper.DecryptToBytesAsync(encryptedPath, key); }
            catch { data = cloudBytes; }
            finally { try { System.IO.File.Delete(encryptedPath); } catch { } }
        }
        else if (data == null)
        {
            // Unlike the cloud branch, a decryption failure here propagates to the caller.
            data = await PraxismanagerV2.Helpers.FileSecurityHelper.DecryptToBytesAsync(encryptedPath!, key);
        }
        // The result is a fresh, unsaved entity named without ".aes"; Id and CreatedAt keep their
        // defaults.
        return new CloudDocumentEntity { PatientId = note.PatientId, FileName = plainName, FileData = data, FileSize = data.Length };
    }

    /// <summary>
    /// Only an exact PatientId and FileName match counts here, and the result is null when nothing
    /// matches or on error.
    /// </summary>
    public async Task<DateTime?> GetCloudDocumentTimestampAsync(string patientId, string fileName)
    {
        if (!_isCloudConnectionActive || _context == null) return null;
        // Notiz trennen — getaggte Zielnamen dürfen die DB-Suche nicht verfehlen
        fileName = PraxismanagerV2.Helpers.CloudDocumentNoteHelper.TryExtractFileName(fileName) ?? fileName;
        await _dbLock.WaitAsync();
        try
        {
            return await _context.CloudDocuments
                .AsNoTracking()
                .Where(d => d.PatientId == patientId && d.FileName == fileName)
                .Select(d => (DateTime?)d.CreatedAt)
                .FirstOrDefaultAsync();
        }
        catch { return null; }
        finally { _dbLock.Release(); }
    }

    /// <summary>
    /// Returns false only on an exception; when nothing matches, the result is still true.
    /// </summary>
    public async Task<bool> DeleteCloudDocumentAsync(string patientId, string fileName)
    {
        if (!_isCloudConnectionActive || _context == null) return true; // ok for local

        // Notiz trennen
        fileName = PraxismanagerV2.Helpers.CloudDocumentNoteHelper.TryExtractFileName(fileName) ?? fileName;
        
        await _dbLock.WaitAsync();
        try
        {
            // Treffer: exakter Name, Name mit .aes oder gleicher Name ohne .aes-Endung.
            var docs = await _context.CloudDocuments
                .Where(d => d.PatientId == patientId || (patientId == "__belege__" && (d.PatientId == "" || d.PatientId == null)))
                .ToListAsync();
            // Example: "x.pdf" removes "x.pdf", "X.PDF" and "x.pdf.aes" together, and "x.pdf.aes"
            // also removes "x.pdf". Every match is removed, not just the first, and the audit
            // entry is written only if something was deleted.
            var _norm = fileName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase) ? fileName[..^4] : fileName;
            var toRemove = docs.Where(d => string.Equals(d.FileName, fileName, StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(d.FileName, fileName + ".aes", StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(d.FileName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase) ? d.FileName[..^4] : d.FileName,
                                                         _norm, StringComparison.OrdinalIgnoreCase)).ToList();
            if (toRemove.Count > 0)
            {
                _context.CloudDocuments.RemoveRange(toRemove);
                await _context.SaveChangesAsync();
                await CreateAuditLogAsync("CloudDocuments", patientId + ":" + fileName, "DELETE",
                    $"Cloud-Dokument gelöscht: {fileName}");
            }
            return true;
        }
        catch { return false; }
        finally { _dbLock.Release(); }
    }

    /// <summary>Benennt ein Cloud-Dokument um. Kollidiert der neue Name mit einem anderen Dokument, wird das alte entfernt.</summary>
    public async Task<bool> RenameCloudDocumentAsync(string patientId, string oldFileName, string newFileName)
    {
        // Returns true outside cloud mode and when no document matches the old name.
        if (!_isCloudConnectionActive || _context == null) return true;
        // Notizen abhängen — sonst entstehen getaggte Dateinamen
        oldFileName = PraxismanagerV2.Helpers.CloudDocumentNoteHelper.TryExtractFileName(oldFileName) ?? oldFileName;
        newFileName = PraxismanagerV2.Helpers.CloudDocumentNoteHelper.TryExtractFileName(newFileName) ?? newFileName;
        await _dbLock.WaitAsync();
        try
        {
            // Only rows with exactly this patientId are candidates; "__belege__" gets no special
            // handling here.
            var rows = await _context.CloudDocuments.Where(d => d.PatientId == patientId).ToListAsync();
            var doc = rows.FirstOrDefault(d => d.FileName == oldFileName)
                   ?? rows.FirstOrDefault(d => NormalizeDocKey(d.FileName) == NormalizeDocKey(oldFileName));
            if (doc == null) return true; // nix zum Umbenennen
            // kollidiert der neue Name mit einem ANDEREN Dokument → altes weg
            if (rows.Any(d => d.Id != doc.Id && NormalizeDocKey(d.FileName) == NormalizeDocKey(newFileName)))
                _context.CloudDocuments.Remove(doc);
            else
                doc.FileName = newFileName;
            // If another row already has the new name under NormalizeDocKey, the renamed document
            // is deleted and the other one stays; otherwise only FileName changes. On error the
            // catch clears the tracker and returns false.
            await _context.SaveChangesAsync();
            return true;
        }
        catch { _context.ChangeTracker.Clear(); return false; }
        finally { _dbLock.Release(); }
    }

    /// Gibt den aktuellen Cloud-Storage-Verbrauch zurück (belegt/quota in Bytes)
    public async Task<(long, long)> GetCloudStorageUsageAsync()
    {
        // A usage of -1 tells callers the usage is unknown, while the quota is still returned.
        if (!_isCloudConnectionActive || _context == null)
            return (-1, MAX_CLOUD_STORAGE_BYTES);

        await _dbLock.WaitAsync();
        try
        {
            // Nur alle FileSize-Werte summieren — keine Blob-Downloads
            long usedBytes = await _context.CloudDocuments
                .AsNoTracking()
                .Select(d => (long?)d.FileSize)
                .SumAsync() ?? 0;
            // Die Größe der gesamten Datenbank gilt als Untergrenze des Verbrauchs.
            try
            {
                // The connection is opened only if it was closed and closed again afterwards, so
                // the context's connection is left in the state it was found in.
                var conn = _context.Database.GetDbConnection();
                bool wasClosed = conn.State != System.Data.ConnectionState.Open;
                if (wasClosed) await conn.OpenAsync();
                try
                {
                    using var cmd = conn.CreateCommand();
                    // pg_database_size is a PostgreSQL function, and the larger of the two figures
                    // is kept: a 300 MB file sum with a 450 MB database reports 450 MB. If the
                    // query fails, the file sum alone is used.
                    cmd.CommandText = "SELECT pg_database_size(current_database())";
                    var dbBytes = await cmd.ExecuteScalarAsync();
                    if (dbBytes != null && dbBytes != DBNull.Value)
                        usedBytes = Math.Max(usedBytes, Convert.ToInt64(dbBytes));
                }
                finally { if (wasClosed) await conn.CloseAsync(); }
            }
            catch { /* pg_database_size nicht verfügbar → SUM(FileSize) allein */ }
            return (usedBytes, MAX_CLOUD_STORAGE_BYTES);
        }
        catch
        {
            // Any failure in the sum query reports -1, the same as outside cloud mode.
            return (-1, MAX_CLOUD_STORAGE_BYTES);
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// Gibt alle Cloud-Dokumente als Liste zurück
    public async Task<List<CloudDocumentEntity>> GetAllCloudDocumentsAsync()
    {
        if (!_isCloudConnectionActive || _context == null)
            return new List<CloudDocumentEntity>();

        await _dbLock.WaitAsync();
        try
        {
            // The projection leaves out FileData so no blobs are loaded, and the returned entities
            // carry no file data. Errors return an empty list, the same result as outside cloud
            // mode.
            return await _context.CloudDocuments
                .Select(d => new CloudDocumentEntity
                {
                    Id = d.Id, PatientId = d.PatientId,
                    FileName = d.FileName, FileSize = d.FileSize, CreatedAt = d.CreatedAt
                })
                .ToListAsync();
        }
        catch { return new List<CloudDocumentEntity>(); }
        finally { _dbLock.Release(); }
    }
}
