/*
 * Reads and writes user records and the distinct medication dosages through one shared EF Core
 * context, and adds two static helpers for document file names and settings JSON. Every database
 * method first waits on _dbLock and releases it in finally, so calls on the context run one at a
 * time. A null _context gives an empty list, null or no action. The presence methods load a
 * tracked user, change fields, save and then clear the change tracker. SaveUserAsync and
 * DeleteUserAsync detach any locally tracked copy before handing the passed entity to the context,
 * and write an audit entry after saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    public partial class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Liefert alle EINDEUTIGEN Dosierungswerte aus der Patientenmedikation.
        /// Diese "zusätzlichen Dosierungen" werden im Stammdaten-Dropdown als Vorschlagsyliste angezeigt,
        /// damit der User aus bereits existierenden Patientenmedikationen wählen kann.
        /// </summary>
        public async Task<List<string>> GetUniqueMedicationDosagesAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                // Without a context the dropdown gets an empty list instead of an exception.
                if (_context == null) return new List<string>();

                // Null and empty values are filtered and duplicates collapsed in the query, so
                // rows "1-0-1", "1-0-1" and "" yield just ["1-0-1"]; AsNoTracking keeps the
                // context's tracker untouched.
                var uniqueDosages = await _context.PatientMedications
                    .AsNoTracking()
                    .Where(m => m.Dosierung != null && m.Dosierung != "")
                    .Select(m => m.Dosierung!)
                    .Distinct()
                    .OrderBy(d => d)
                    .ToListAsync();

                return uniqueDosages;
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task<PraxismanagerV2.Core.Models.UserEntity?> GetUserAsync(string id)
        {
            // A null or empty id returns null before the lock is taken.
            if (string.IsNullOrEmpty(id)) return null;

            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return null;
                return await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id);
            }
            catch
            {
                // Any query failure also yields null, so callers cannot tell a failed query from a
                // missing user.
                return null;
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task UpdateUserPresenceAsync(string userId, string status, string statusText)
        {
            if (string.IsNullOrEmpty(userId)) return;
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return;
                // Queried with tracking, unlike the read methods, so the property changes below
                // are picked up by SaveChangesAsync.
                var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == userId);
                if (user == null) return;
                // Null arguments fall back to "available" and an empty status text.
                user.PresenceStatus = status ?? "available";
                user.StatusText = statusText ?? string.Empty;
                // Stored in local time, not UTC.
                user.LastSeenAt = DateTime.Now;
                await _context.SaveChangesAsync();
                _context.ChangeTracker.Clear(); // Entität für nachfolgende Abfragen neu laden
            }
            catch (Exception) { /* offline-tolerant */ }
            finally { _dbLock.Release(); }
        }

        /// <summary>Heartbeat: Anwesenheit aktualisieren (der Präsenzstatus selbst bleibt unverändert).</summary>
        public async Task TouchUserLastSeenAsync(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return;
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return;
                var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == userId);
                if (user == null) return;
                // Only LastSeenAt changes; PresenceStatus and StatusText keep their values.
                user.LastSeenAt = DateTime.Now;
                await _context.SaveChangesAsync();
                // Clearing the tracker keeps this instance from being served to later queries on
                // the shared context.
                _context.ChangeTracker.Clear();
            }
            catch (Exception) { }
            finally { _dbLock.Release(); }
        }

        /// <summary>Bei sauberer Abmeldung: Nutzer sofort als offline markieren.</summary>
        public async Task MarkUserLoggedOutAsync(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return;
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return;
                var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == userId);
                if (user == null) return;
                user.LastSeenAt = null;   // kein LastSeenAt -> offline in der Übersicht
                await _context.SaveChangesAsync();
                _context.ChangeTracker.Clear();
            }
            catch (Exception) { }
            finally { _dbLock.Release(); }
        }

        public async Task<List<PraxismanagerV2.Core.Models.UserEntity>> GetAllUsersAsync()
        {
            await _dbLock.WaitAsync();
            try
            {
                // Returns every user unfiltered, including inactive ones, as untracked objects.
                return _context != null ? await _context.Users.AsNoTracking().ToListAsync() : new List<PraxismanagerV2.Core.Models.UserEntity>();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task SaveUserAsync(PraxismanagerV2.Core.Models.UserEntity user)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return;

                // A blank or whitespace Id gets a new GUID in "N" format (32 hex digits, no
                // hyphens), written onto the caller's object so it sees the assigned Id.
                if (string.IsNullOrWhiteSpace(user.Id)) user.Id = Guid.NewGuid().ToString("N");

                // Reset context for this specific ID to avoid state conflicts
                var existingLocal = _context.Users.Local.FirstOrDefault(u => u.Id == user.Id);
                // Add or Update would throw if a different instance with the same key were already
                // tracked, so that copy is detached first.
                if (existingLocal != null) _context.Entry(existingLocal).State = EntityState.Detached;

                // This untracked lookup decides between Add and Update and also whether the audit
                // action is INSERT or UPDATE.
                var existing = await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == user.Id);
                if (existing == null)
                {
                    _context.Users.Add(user);
                }
                else
                {
                    // Update marks every property as modified, so the passed object overwrites all
                    // stored columns.
                    _context.Users.Update(user);
                }
                // If saving throws, no audit entry is written and the exception reaches the caller
                // after the lock is released.
                await _context.SaveChangesAsync();
                
                // --- AUDIT LOG ---
                await CreateAuditLogAsync("Users", user.Id, existing == null ? "INSERT" : "UPDATE", 
                    $"Benutzer: {user.Username} (Rolle: {user.Role}, Aktiv: {(user.IsActive ? "Ja" : "Nein")}, 2FA: {(user.IsTwoFactorEnabled ? "Ja" : "Nein")})");
            }
            finally
            {
                _dbLock.Release();
            }
        }

        public async Task DeleteUserAsync(PraxismanagerV2.Core.Models.UserEntity user)
        {
            await _dbLock.WaitAsync();
            try
            {
                if (_context == null) return;

                var existingLocal = _context.Users.Local.FirstOrDefault(u => u.Id == user.Id);
                // Detached for the same reason as in SaveUserAsync: Remove attaches the passed
                // instance and needs the key to be free.
                if (existingLocal != null) _context.Entry(existingLocal).State = EntityState.Detached;

                _context.Users.Remove(user);
                await _context.SaveChangesAsync();
                // The audit entry is only written once the delete has been saved.
                await CreateAuditLogAsync("Users", user.Id, "DELETE", $"Benutzer gelöscht: {user.Username} (Rolle: {user.Role})");
            }
            finally
            {
                _dbLock.Release();
            }
        }

        /// <summary>Kanonischer Dokument-Schlüsselteil aus dem Dateinamen (Case-insensitiv, .aes/Whitespace unwichtig).</summary>
        internal static string NormalizeDocKey(string fileName)
        {
            // .aes-Suffix und Whitespace entfernen, in Kleinschreibung vereinheitlichen.
            var n = (fileName ?? string.Empty).Trim();
            // Example: " Befund.PDF.aes " is trimmed, loses its suffix (matched
            // case-insensitively) and becomes "befund.pdf"; only one trailing .aes is removed.
            if (n.EndsWith(".aes", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 4);
            return n.ToLowerInvariant();
        }

        /// <summary>Normalisiert NUR den Dateinamen (ohne PatientId) für Vergleiche über Patienten hinweg.</summary>
        internal static string NormalizeFileName(string fileName) => NormalizeDocKey(fileName);

        /// <summary>Die von ParseProfileJson befüllten Snapshot-Listen samt Leseoptionen.</summary>
        private struct ProfileSnapshotLists
        {
            /// <summary>
            /// Options handed to the deserializer for every JSON read into this struct.
            /// </summary>
            public System.Text.Json.JsonSerializerOptions jsonOpts;
            /// <summary>
            /// Must be created by the caller before ParseProfileJson runs, as must otherSnapshots;
            /// snapshots are appended, never replaced.
            /// </summary>
            public List<AppSettingsModel> localModeSnapshots;
            public List<AppSettingsModel> otherSnapshots;
        }

        /// <summary>Liest ein Einstellungs-JSON und ordnet es den lokalen bzw. übrigen Snapshots zu.</summary>
        private static void ParseProfileJson(string json, ref ProfileSnapshotLists result)
        {
            // Blank input adds nothing to either list.
            if (string.IsNullOrWhiteSpace(json)) return;
            try
            {
                var snap = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(json, result.jsonOpts);
                if (snap == null) return;

                // Only snapshots with a Praxis section and UseCloudDatabase false count as local;
                // a missing Praxis section goes to otherSnapshots.
                if (snap.Praxis != null && !snap.Praxis.UseCloudDatabase)
                {
                    result.localModeSnapshots.Add(snap);
                }
                else
                {
                    result.otherSnapshots.Add(snap);
                }
            }
            catch { /* korrupte settings.json → überspringen */ }
        }
    }
}
