/*
 * Syncs pending patient uploads and patient messages for every companion session in one remote
 * call, with a per-patient fallback. After the Ultra and medical-record permission checks, one
 * identifier is posted as "list_pending_uploads". Uploads and messages from the reply are grouped
 * by patient reference, and a missing reference is resolved through a session-to-patient map built
 * from stored notes. Each patient is then notified in turn. Only when the reply is unusable or the
 * call throws are up to 25 stored sessions synced one by one; exceptions inside the outer try are
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;

namespace PraxismanagerV2.Services;

public static partial class CompanionRemoteService
{
    /// <summary>
    /// Fragt ausstehende Patienten-Uploads und Patienten-Nachrichten global ueber Supabase ab.
    /// Liefert der globale Endpunkt keine Daten, werden die lokal gespeicherten Sessions geprueft.
    /// </summary>
    public static async Task SyncAllCompanionSessionsAsync(IDatabaseService db)
    {
        // Nur aktiv bei Ultra UND Berechtigung fuer Krankenakten
        if (!AppSession.IsUltra || !AppSession.Permissions.ViewMedicalRecords) return;

        try
        {
            var praxis = LoadDefaultPraxis();
            // The identifier is the praxis license key, or the current license's key when the
            // praxis key is blank; if both are blank the sync ends silently.
            var email = string.IsNullOrWhiteSpace(praxis.LicenseKey)
                ? (AppLicenseManager.GetCurrentLicense()?.LicenseKey ?? "")
                : praxis.LicenseKey;
            if (string.IsNullOrWhiteSpace(email)) return;

            // This flag decides whether the local fallback runs. It turns true only for a
            // successful reply with an Uploads array, even an empty one.
            var handled = false;

            // Schritt 1: Alle pending Uploads global abfragen (ohne Patient-Bindung)
            try
            {
                using var doc = await PostAsync("list_pending_uploads", email);
                if (doc != null)
                {
                    // A missing or false Success leaves the flag false, so the fallback runs. A
                    // non-boolean Success makes GetBoolean throw into the inner catch, which also
                    // leads to the fallback.
                    var ok = doc.RootElement.TryGetProperty("Success", out var s) && s.GetBoolean();
                    if (ok && doc.RootElement.TryGetProperty("Uploads", out var uploadsEl) && uploadsEl.ValueKind == JsonValueKind.Array)
                    {
                        // The flag is set before any processing, so an exception while parsing or
                        // notifying still skips the fallback.
                        handled = true;
                        var byPatient = new Dictionary<string, List<CompanionUploadMeta>>();
                        // Lookup: SessionId -> PatientId
                        Dictionary<string, string>? sessPatLocal = null;
                        foreach (var u in uploadsEl.EnumerateArray())
                        {
                            var uid = u.TryGetProperty("UploadId", out var uidEl) ? (uidEl.GetString() ?? "") : "";
                            // An upload without an UploadId is dropped.
                            if (string.IsNullOrWhiteSpace(uid)) continue;
                            var pat = u.TryGetProperty("PatientRef", out var patEl) ? (patEl.GetString() ?? "") : "";
                            var sid = u.TryGetProperty("SessionId", out var sidEl) ? (sidEl.GetString() ?? "") : "";
                            if (string.IsNullOrWhiteSpace(pat) && !string.IsNullOrWhiteSpace(sid))
                            {
                                // SessionId -> PatientId ueber Notes aufloesen
                                sessPatLocal ??= await BuildCompanionSessionLookupAsync(db);
                                // An unknown session leaves pat null, and the check below then
                                // drops the upload. Session ids match case-insensitively.
                                sessPatLocal.TryGetValue(sid, out pat);
                            }
                            if (string.IsNullOrWhiteSpace(pat)) continue;

                            // Grouping uses the default case-sensitive comparer, so "P1" and "p1"
                            // become two separate patients.
                            if (!byPatient.TryGetValue(pat, out var list))
                            {
                                list = new List<CompanionUploadMeta>();
                                byPatient[pat] = list;
                            }
                            // Missing fields fall back to defaults: FileName "Befund", UploadType
                            // "lab", Comment "" and CreatedAt "". SizeBytes becomes 0 when it is
                            // absent or does not fit in Int32.
                            list.Add(new CompanionUploadMeta
                            {
                                UploadId = uid,
                                FileName = u.TryGetProperty("FileName", out var fn) ? (fn.GetString() ?? "Befund") : "Befund",
                                UploadType = u.TryGetProperty("UploadType", out var ut) ? (ut.GetString() ?? "lab") : "lab",
                                Comment = u.TryGetProperty("Comment", out var cm) ? (cm.GetString() ?? "") : "",
                                SizeBytes = u.TryGetProperty("SizeBytes", out var sz) && sz.TryGetInt32(out var szi) ? szi : 0,
                                CreatedAt = u.TryGetProperty("CreatedAt", out var ca) ? (ca.GetString() ?? "") : ""
                            });
                        }
                        // Patients are notified one at a time, awaiting each call before the next.
                        foreach (var kv in byPatient)
                            await NotifyPendingUploadsForPatientAsync(db, kv.Key, kv.Value, true);

                        // Schritt 2: Patienten-Nachrichten aus Supabase synchronisieren
                        var root = doc.RootElement;
                        // Messages come from the same reply. A missing RecentPatientMessages array
                        // only skips this step, and the flag stays true.
                        if (root.TryGetProperty("RecentPatientMessages", out var recsEl) && recsEl.ValueKind == JsonValueKind.Array)
                        {
                            var byPatMsg = new Dictionary<string, List<CompanionMessageEntry>>();
                            foreach (var rm in recsEl.EnumerateArray())
                            {
                                var mid = rm.TryGetProperty("MessageId", out var midE) ? (midE.GetString() ?? "") : "";
                                // A message without a MessageId is dropped, like an upload without
                                // an id.
                                if (string.IsNullOrWhiteSpace(mid)) continue;
                                var patRef = rm.TryGetProperty("PatientRef", out var prE) ? (prE.GetString() ?? "") : "";
                                var sess = rm.TryGetProperty("SessionId", out var sxE) ? (sxE.GetString() ?? "") : "";
                                // The lookup is built here if no upload needed it yet.
                                if (string.IsNullOrWhiteSpace(patRef) && !string.IsNullOrWhiteSpace(sess))
                                {
                                    sessPatLocal ??= await BuildCompanionSessionLookupAsync(db);
                                    sessPatLocal.TryGetValue(sess, out patRef);
                                }
                                if (string.IsNullOrWhiteSpace(patRef)) continue;
                                if (!byPatMsg.TryGetValue(patRef, out var mList))
                                {
                                    mList = new List<CompanionMessageEntry>();
                                    byPatMsg[patRef] = mList;
                                }
                                // Every entry from this list is recorded with Sender "patient".
                                mList.Add(new CompanionMessageEntry
                                {
                                    Id = mid,
                                    Sender = "patient",
                                    SenderName = rm.TryGetProperty("SenderName", out var snE) ? (snE.GetString() ?? "Patient") : "Patient",
                                    Text = rm.TryGetProperty("Text", out var txE) ? (txE.GetString() ?? "") : "",
                                    CreatedAtUtc = rm.TryGetProperty("CreatedAtUtc", out var cuE) ? (cuE.GetString() ?? "") : "",
                                    AuditHash = rm.TryGetProperty("AuditHash", out var ahE) ? (ahE.GetString() ?? "") : ""
                                });
                            }
                            foreach (var kv in byPatMsg)
                                await NotifyPendingMessagesForPatientAsync(db, kv.Key, kv.Value, true);
                        }
                    }
                }
            }
            catch { /* fallback auf lokale Sessions */ }

            // A usable global reply ends the sync here, even if it listed nothing.
            if (handled) return; // globaler Endpunkt hat alles erfasst

            // Fallback: lokale Notes pruefen
            var allSessions = await db.GetNotesByCategoryAsync(NoteCategory);
            // Only the first 25 notes, in the order the database returns them, are examined.
            foreach (var n in allSessions.Take(25))
            {
                try
                {
                    var cp = System.Text.Json.JsonSerializer.Deserialize<CompanionSessionInfo>(
                        n.Inhalt, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // Notes that are revoked or have no session id are skipped, as are notes that
                    // do not deserialize.
                    if (cp == null || cp.IsRevoked || string.IsNullOrWhiteSpace(cp.SessionId)) continue;
                    // Expiry is compared with local time. A null ExpiresAt counts as never
                    // expiring.
                    if (cp.ExpiresAt.HasValue && cp.ExpiresAt.Value < DateTime.Now) continue;
                    // Each valid note triggers a full sync for its patient. In this path only
                    // pending uploads are passed on; messages are not notified.
                    var (ok, synced, _) = await SyncPatientCompanionAsync(db, n.PatientId);
                    if (ok && synced?.PendingUploads != null && synced.PendingUploads.Count > 0)
                        await NotifyPendingUploadsForPatientAsync(db, n.PatientId, synced.PendingUploads, true);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds a case-insensitive map from session id to patient id over all stored session notes.
    /// Unparseable notes and notes without a session id are skipped. When two notes share a session
    /// id, the later note in the list wins.
    /// </summary>
    private static async Task<Dictionary<string, string>> BuildCompanionSessionLookupAsync(IDatabaseService db)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var notes = await db.GetNotesByCategoryAsync(NoteCategory);
        // One options instance is reused for every note in the loop.
        var lookupOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        foreach (var note in notes)
        {
            try
            {
                var info = JsonSerializer.Deserialize<CompanionSessionInfo>(note.Inhalt, lookupOptions);
                if (info != null && !string.IsNullOrWhiteSpace(info.SessionId))
                    map[info.SessionId] = note.PatientId;
            }
            catch { }
        }
        // The map may be empty. Callers then resolve nothing and drop the affected entries.
        return map;
    }
}
