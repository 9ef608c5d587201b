/*
 * Keeps a patient's companion session in step with a remote server; the session is stored as JSON
 * in the newest patient note of category NoteCategory, and the server is reached through PostAsync
 * with the actions set_expiry, delete_session, fetch_patient and send_practice_message. Each
 * server-facing method first resolves a license key and returns a failure tuple without any
 * request when none exists. After a response whose Success flag is true, the method reloads the
 * note, deserializes it into CompanionSessionInfo, changes the affected fields and saves it back,
 * so the note acts as the local copy of the server state. Most methods catch errors and turn them
 * into a false result or ignore them. Incoming patient messages become bell notifications and
 * optional snackbars on the UI thread, and a per-run set of message ids keeps them from repeating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Services
{
    public static partial class CompanionRemoteService
    {
        /// <summary>Aktualisiert den Status locally in BegleiterLink-Note und ruft den Server auf,
        /// wenn die Sitzung aktiv ist. Wird von ViewModels aufgerufen, wenn sich Patientendaten ändern.</summary>
        public static async Task RefreshCompanionIfActiveAsync(PraxismanagerV2.Core.Interfaces.IDatabaseService db, PatientEntity patient)
        {
            // Missing inputs end the call quietly; nothing is thrown back to the ViewModel.
            if (db == null || patient == null || string.IsNullOrWhiteSpace(patient.Id)) return;
            try
            {
                // Only Ultra sessions push updates, and other sessions return before any database
                // access.
                if (!AppSession.IsUltra) return;

                var notes = await db.GetNotesForPatientAsync(patient.Id);
                // When several companion notes exist, the newest by ModifiedAt wins and CreatedAt
                // breaks ties; every method here uses this same selection, so they all read and
                // write the same note.
                var note = notes.Where(n => n.Kategorie == NoteCategory).OrderByDescending(n => n.ModifiedAt).ThenByDescending(n => n.CreatedAt).FirstOrDefault();
                if (note == null || string.IsNullOrWhiteSpace(note.Inhalt)) return;

                // Case-insensitive matching lets stored JSON load even when property names differ
                // only in letter case.
                var info = System.Text.Json.JsonSerializer.Deserialize<CompanionSessionInfo>(note.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A revoked session, one without an id, or the fixed tour demo session id is never
                // pushed to the server.
                if (info == null || info.IsRevoked || string.IsNullOrWhiteSpace(info.SessionId) || info.SessionId == "TOUR_DEMO_SESSION") return;

                var praxis = LoadDefaultPraxis();
                // The next appointment text is recomputed on each refresh, so the payload reflects
                // current appointments rather than the value stored in the note.
                info.NextAppointmentText = await ResolveNextAppointmentTextAsync(db, patient.Id);
                var payload = BuildPayloadFromSession(patient, info, praxis);
                // Re-sends the payload with the stored PIN and stored validity; an ExpiresInDays
                // of 0 or less falls back to 90, e.g. -1 becomes 90 while 30 stays 30.
                await CreateOrUpdateAsync(
                    db, patient, payload, note, info.Pin, false,
                    info.ExpiresInDays > 0 ? info.ExpiresInDays : 90
                );
            }
            catch { /* Hintergrund-Refresh ist best-effort */ }
        }

        /// <summary>
        /// Finds the patient by scanning the full patient list, then delegates to
        /// RefreshCompanionIfActiveAsync; an unknown id does nothing and any error is swallowed.
        /// </summary>
        public static async Task RefreshCompanionIfActiveByPatientIdAsync(PraxismanagerV2.Core.Interfaces.IDatabaseService db, string patientId)
        {
            if (db == null || string.IsNullOrWhiteSpace(patientId)) return;
            try
            {
                if (!AppSession.IsUltra) return;
                var allPatients = await db.GetAllPatientsAsync();
                var patient = allPatients.FirstOrDefault(p => p.Id == patientId);
                if (patient != null)
                    await RefreshCompanionIfActiveAsync(db, patient);
            }
            catch { }
        }

        /// <summary>Verlängert Ultra-Sitzung auf dem Server UND speichert das neue Ablaufdatum lokal in der Note.</summary>
        public static async Task<(bool ok, DateTime? newExpiry, string message)> SetExpiryOnServerAsync(
            PraxismanagerV2.Core.Interfaces.IDatabaseService db, string patientId, string sessionId, int expiresInDays)
        {
            try
            {
                var praxis = LoadDefaultPraxis();
                // The practice's own license key takes precedence, and the current app license is
                // used only when the practice has none; if neither exists, the result is an empty
                // string, which the next check rejects.
                string licKey = string.IsNullOrWhiteSpace(praxis.LicenseKey)
                    ? (AppLicenseManager.GetCurrentLicense()?.LicenseKey ?? "")
                    : praxis.LicenseKey;

                if (string.IsNullOrWhiteSpace(licKey))
                    return (false, null, "Kein Lizenzschlüssel gefunden.");

                var vals = new Dictionary<string, string>
                {
                    ["id"] = sessionId,
                    ["expires_days"] = expiresInDays.ToString(CultureInfo.InvariantCulture)
                };

                using var doc = await PostAsync("set_expiry", licKey, vals);
                var root = doc.RootElement;
                // A missing Success property or a false value counts as failure and returns the
                // server's Message if present; a non-boolean Success makes GetBoolean throw, and
                // the catch then returns the exception text.
                if (!root.TryGetProperty("Success", out var okEl) || !okEl.GetBoolean())
                {
                    return (false, null, root.TryGetProperty("Message", out var msgEl) ? (msgEl.GetString() ?? "Fehler.") : "Fehler.");
                }

                // The new expiry is computed locally from the current time, not read from the
                // server response, e.g. 30 days requested at 10:00 yields 10:00 thirty days later.
                DateTime newExp = DateTime.Now.AddDays(expiresInDays);

                // lokale Note aktualisieren
                var allNotes = await db.GetNotesForPatientAsync(patientId);
                var note = allNotes.Where(n => n.Kategorie == NoteCategory).OrderByDescending(n => n.ModifiedAt).ThenByDescending(n => n.CreatedAt).FirstOrDefault();
                // Without a readable companion note the server change still counts as success, and
                // only the local copy stays unchanged.
                if (note != null && !string.IsNullOrWhiteSpace(note.Inhalt))
                {
                    var info = System.Text.Json.JsonSerializer.Deserialize<CompanionSessionInfo>(note.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (info != null)
                    {
                        info.ExpiresInDays = expiresInDays;
                        info.ExpiresAt = newExp;
                        // Extending also clears a previous revocation, so a revoked note becomes
                        // active again locally.
                        info.IsRevoked = false;
                        note.Inhalt = System.Text.Json.JsonSerializer.Serialize(info);
                        note.ModifiedAt = DateTime.Now;
                        await db.SavePatientNoteAsync(note);
                    }
                }

                return (true, newExp, string.Empty);
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }

        /// <summary>Löscht die Sitzung auf dem Server und markiert sie lokal als widerrufen.</summary>
        public static async Task<(bool ok, string message)> RevokeSessionOnServerAsync(
            PraxismanagerV2.Core.Interfaces.IDatabaseService db, string patientId, string sessionId)
        {
            try
            {
                var praxis = LoadDefaultPraxis();
                string licKey = string.IsNullOrWhiteSpace(praxis.LicenseKey)
                    ? (AppLicenseManager.GetCurrentLicense()?.LicenseKey ?? "")
                    : praxis.LicenseKey;

                if (string.IsNullOrWhiteSpace(licKey))
                    return (false, "Kein Lizenzschlüssel gefunden.");

                // Only the session id is sent; the patient id is used solely to locate the local
                // note afterwards.
                var vals = new Dictionary<string, string> { ["id"] = sessionId };

                // The note is marked revoked only when the server reports success. A response
                // without "Success" counts as failure.
                using var doc = await PostAsync("delete_session", licKey, vals);
                var root = doc.RootElement;
                if (!root.TryGetProperty("Success", out var okEl) || !okEl.GetBoolean())
                {
                    return (false, root.TryGetProperty("Message", out var msgEl) ? (msgEl.GetString() ?? "Fehler.") : "Fehler.");
                }
                // The note is read again after the server call, so the version that is current at
                // that moment is the one updated.
                var allNotes = await db.GetNotesForPatientAsync(patientId);
                var note = allNotes.Where(n => n.Kategorie == NoteCategory).OrderByDescending(n => n.ModifiedAt).ThenByDescending(n => n.CreatedAt).FirstOrDefault();
                if (note != null && !string.IsNullOrWhiteSpace(note.Inhalt))
                {
                    var info = System.Text.Json.JsonSerializer.Deserialize<CompanionSessionInfo>(note.Inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (info != null)
                    {
                        info.IsRevoked = true;
                        info.ExpiresAt = DateTime.Now; // sofort ungültig
                        note.Inhalt = System.Text.Json.JsonSerializer.Serialize(info);
                        note.ModifiedAt = DateTime.Now;
                        await db.SavePatientNoteAsync(note);
                    }
                }

                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Pulls the server state for a patient and merges it into the local companion note,
        /// returning the success flag, the merged info and the saved note.
        /// </summary>
        public static async Task<(bool ok, CompanionSessionInfo? info, PatientNoteEntity? note)> SyncPatientCompanionAsync(
            PraxismanagerV2.Core.Interfaces.IDatabaseService db, string patientId)
        {
            try
            {
                var notes = await db.GetNotesForPatientAsync(patientId);
                var note = notes
                    .Where(n => n.Kategorie == NoteCategory)
                    .OrderByDescending(n => n.ModifiedAt)
                    .ThenByDescending(n => n.CreatedAt)
                    .FirstOrDefault();

                CompanionSessionInfo? info = null;
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                if (note != null && !string.IsNullOrWhiteSpace(note.Inhalt))
                {
                    // A note whose content is not valid JSON is treated like having no session
                    // instead of failing the sync.
                    try { info = System.Text.Json.JsonSerializer.Deserialize<CompanionSessionInfo>(note.Inhalt, opts); }
                    catch { info = null; }
                }

                var praxis = LoadDefaultPraxis();
                string licKey = string.IsNullOrWhiteSpace(praxis.LicenseKey)
                    ? (AppLicenseManager.GetCurrentLicense()?.LicenseKey ?? "")
                    : praxis.LicenseKey;

                if (string.IsNullOrWhiteSpace(licKey))
                {
                    // Without a license key, the locally stored info and note are returned
                    // unchanged with ok set to false.
                    return (false, info, note);
                }

                var vals = new Dictionary<string, string>
                {
                    ["id"] = info?.SessionId ?? "",
                    ["patient_ref"] = patientId
                };

                using var doc = await PostAsync("fetch_patient", licKey, vals);
                var root = doc.RootElement;
                // A server failure returns the local data with ok false; a successful response
                // without Found true returns it with ok true, meaning the sync ran but nothing was
                // merged or saved.
                if (!root.TryGetProperty("Success", out var successEl) || !successEl.GetBoolean())
                {
                    return (false, info, note);
                }
                if (!root.TryGetProperty("Found", out var foundEl) || !foundEl.GetBoolean())
                {
                    return (true, info, note);
                }

                // From here the server reports a session, so a missing or unreadable local record
                // starts from a fresh CompanionSessionInfo.
                if (info == null) info = new CompanionSessionInfo();

                // Each field is taken over only when present with the expected JSON kind,
                // otherwise the local value stays; a null Id string keeps the old session id.
                if (root.TryGetProperty("Id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                    info.SessionId = idEl.GetString() ?? info.SessionId;

                // The expiry string is parsed by DateTime.TryParse under the current culture, and
                // an unparsable value leaves the local ExpiresAt as it was.
                if (root.TryGetProperty("ExpiresAt", out var expEl) && expEl.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(expEl.GetString(), out DateTime expiresAt))
                {
                    info.ExpiresAt = expiresAt;
                }

                if (root.TryGetProperty("State", out var stateEl) && stateEl.ValueKind == JsonValueKind.Object)
                {
                    // State and uploads replace the local values as a whole instead of being
                    // merged item by item.
                    var st = System.Text.Json.JsonSerializer.Deserialize<CompanionPatientState>(stateEl.GetRawText(), opts);
                    if (st != null) info.State = st;
                }

                if (root.TryGetProperty("Uploads", out var ulEl) && ulEl.ValueKind == JsonValueKind.Array)
                {
                    var uls = System.Text.Json.JsonSerializer.Deserialize<List<CompanionUploadMeta>>(ulEl.GetRawText(), opts);
                    if (uls != null) info.PendingUploads = uls;
                }

                // LastSyncedAt uses the local clock and marks this merge, not a server timestamp.
                info.LastSyncedAt = DateTime.Now;

                if (note == null)
                {
                    // A patient without a companion note gets a new one on the first successful
                    // sync, with a Guid in format N, which is 32 hex digits without hyphens.
                    note = new PatientNoteEntity
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        PatientId = patientId,
                        Kategorie = NoteCategory,
                        Inhalt = System.Text.Json.JsonSerializer.Serialize(info),
                        CreatedAt = DateTime.Now
                    };
                }
                else
                {
                    note.Inhalt = System.Text.Json.JsonSerializer.Serialize(info);
                    note.ModifiedAt = DateTime.Now;
                }

                await db.SavePatientNoteAsync(note);

                // Uploads: Notification anzeigen
                if (info.PendingUploads != null && info.PendingUploads.Count > 0)
                {
                    // Pending uploads raise bell notifications only; the snackbar is suppressed
                    // for this background path.
                    await NotifyPendingUploadsForPatientAsync(db, patientId, info.PendingUploads, showSnackbar: false);
                }

                return (true, info, note);
            }
            catch
            {
                // Any exception discards even the local data and returns null for both info and
                // note.
                return (false, null, null);
            }
        }

        /// <summary>Therapeut sendet eine Nachricht an den Patienten. Funktioniert unabhängig vom IsUltra-Flag.</summary>
        public static async Task<(bool ok, CompanionMessageEntry? created, System.Collections.Generic.List<CompanionMessageEntry>? allMessages, string message)> SendPracticeMessageAsync(
            PraxismanagerV2.Core.Interfaces.IDatabaseService db,
            string patientId,
            string sessionId,
            string text,
            string? senderName)
        {
            try
            {
                // The text is trimmed before both the emptiness check and sending, so
                // whitespace-only input is rejected without a server call.
                string safeText = (text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(safeText))
                    return (false, null, null, "Bitte gib einen Nachrichtentext ein.");

                var praxis = LoadDefaultPraxis();
                string licKey = string.IsNullOrWhiteSpace(praxis.LicenseKey)
                    ? (AppLicenseManager.GetCurrentLicense()?.LicenseKey ?? "")
                    : praxis.LicenseKey;

                if (string.IsNullOrWhiteSpace(licKey))
                    return (false, null, null, "Kein Lizenzschlüssel gefunden.");

                // The sender falls back from the given name (trimmed) to the practice name, then
                // the owner name, then the literal default when the owner is null.
                string safeSender = string.IsNullOrWhiteSpace(senderName)
                    ? (string.IsNullOrWhiteSpace(praxis.PraxisName) ? (praxis.Inhaber ?? "Ihre Praxis") : praxis.PraxisName)
                    : senderName!.Trim();

                var vals = new Dictionary<string, string>
                {
                    ["id"] = sessionId ?? string.Empty,
                    ["patient_ref"] = patientId ?? string.Empty,
                    ["sender_name"] = safeSender,
                    ["text"] = safeText
                };

                using var doc = await PostAsync("send_practice_message", licKey, vals);
                var root = doc.RootElement;

                if (!root.TryGetProperty("Success", out var successEl) || !successEl.GetBoolean())
                {
                    string msg = root.TryGetProperty("Message", out var msgEl) ? (msgEl.GetString() ?? "Nachricht konnte nicht gesendet werden.") : "Nachricht konnte nicht gesendet werden.";
                    return (false, null, null, msg);
                }

                // MessageItem and Messages are optional in the response; each stays null when
                // absent or of the wrong JSON kind.
                CompanionMessageEntry? createdItem = null;
                if (root.TryGetProperty("MessageItem", out var miEl) && miEl.ValueKind == JsonValueKind.Object)
                {
                    createdItem = System.Text.Json.JsonSerializer.Deserialize<CompanionMessageEntry>(miEl.GetRawText(),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }

                System.Collections.Generic.List<CompanionMessageEntry>? allMessages = null;
                if (root.TryGetProperty("Messages", out var msgsEl) && msgsEl.ValueKind == JsonValueKind.Array)
                {
                    allMessages = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<CompanionMessageEntry>>(msgsEl.GetRawText(),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }

                // Lokale Note aktualisieren
                if (!string.IsNullOrWhiteSpace(patientId))
                {
                    // The local note is touched only for a known patient id and an existing,
                    // parseable companion note; otherwise the send still returns success.
                    var allNotes = await db.GetNotesForPatientAsync(patientId);
                    var note = allNotes.Where(n => n.Kategorie == NoteCategory).OrderByDescending(n => n.ModifiedAt).ThenByDescending(n => n.CreatedAt).FirstOrDefault();
                    if (note != null && !string.IsNullOrWhiteSpace(note.Inhalt))
                    {
                        var info = System.Text.Json.JsonSerializer.Deserialize<CompanionSessionInfo>(note.Inhalt,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (info != null)
                        {
                            info.State ??= new CompanionPatientState();
                            // A full message list from the server replaces the local one; with
                            // only the created item, that item is appended, and with neither, only
                            // LastSyncedAt changes.
                            if (allMessages != null)
                                info.State.Messages = allMessages;
                            else if (createdItem != null)
                            {
                                info.State.Messages ??= new System.Collections.Generic.List<CompanionMessageEntry>();
                                info.State.Messages.Add(createdItem);
                            }
                            info.LastSyncedAt = DateTime.Now;
                            note.Inhalt = System.Text.Json.JsonSerializer.Serialize(info);
                            note.ModifiedAt = DateTime.Now;
                            await db.SavePatientNoteAsync(note);
                        }
                    }
                }

                return (true, createdItem, allMessages, string.Empty);
            }
            catch (Exception ex)
            {
                return (false, null, null, ex.Message);
            }
        }

        /// <summary>
        /// Prüft die übergebene Liste von CompanionMessageEntry-Objekten auf neue Nachrichten vom Patienten.
        /// Zeigt Benachrichtigungsglocke + Snackbar an.
        /// </summary>
        public static async Task NotifyPendingMessagesForPatientAsync(
            PraxismanagerV2.Core.Interfaces.IDatabaseService db,
            string patientId,
            System.Collections.Generic.IEnumerable<CompanionMessageEntry>? messages,
            bool showSnackbar = true)
        {
            // A null list or missing patient id ends the call before any lookup.
            if (messages == null || string.IsNullOrWhiteSpace(patientId)) return;

            // Patient-Nachrichten, die in dieser Sitzung noch nicht gemeldet wurden
            var patientMsgs = messages
                .Where(m => m != null && !m.IsPractice && !string.IsNullOrWhiteSpace(m.Id)
                         && !_notifiedMessageIdsInSession.Contains(m.Id))
                .ToList();

            // Only messages not sent by the practice, having an id and not yet reported in this
            // run remain; if none do, the patient lookup is skipped.
            if (patientMsgs.Count == 0) return;

            // Placeholder name kept when the patient cannot be loaded or has no display name;
            // lookup errors are ignored.
            string patName = "Patient/in";
            try
            {
                var pat = await db.GetPatientAsync(patientId);
                if (pat != null && !string.IsNullOrWhiteSpace(pat.DisplayName)) patName = pat.DisplayName;
            }
            catch { }

            foreach (var m in patientMsgs)
            {
                string key = "begleiter_msg:" + m.Id;
                // alreadySeen reflects the persisted read state for this key, so a message read in
                // an earlier run appears as read and raises no snackbar.
                bool alreadySeen = PraxismanagerV2.Core.NotificationStateStore.IsSeen(key);
                // Add returns false for an id already in the set, which also drops every repeat of
                // an id within the same list after its first occurrence.
                bool isNewSession = _notifiedMessageIdsInSession.Add(m.Id);

                if (!isNewSession) continue;

                // Falls back to the current time when CreatedAtUtc is missing or unparsable;
                // parsed values are converted to local time.
                DateTime createdAt = DateTime.Now;
                DateTime parsed;
                if (!string.IsNullOrWhiteSpace(m.CreatedAtUtc) && DateTime.TryParse(m.CreatedAtUtc, out parsed))
                    createdAt = parsed.ToLocalTime();

                // The message's own sender name is used only when the patient lookup gave no
                // display name.
                string displayName = patName == "Patient/in" && !string.IsNullOrWhiteSpace(m.SenderName) ? m.SenderName.Trim() : patName;
                string bodyText = (m.Text ?? string.Empty).Trim();
                // Long bodies are cut to 99 characters with trailing whitespace trimmed, plus an
                // ellipsis, so a 150-character text becomes at most 100.
                if (bodyText.Length > 100) bodyText = bodyText[..99].TrimEnd() + "…";

                string title = "Neue Nachricht von " + displayName;
                string message = string.IsNullOrWhiteSpace(bodyText)
                    ? displayName + " hat eine Nachricht über den Therapie-Begleiter gesendet."
                    : $"💬 {displayName}: „{bodyText}“";

                // Notification collections are changed on the dispatcher thread, and Invoke blocks
                // this loop for each message; with no running application nothing is shown, but
                // the id stays recorded.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    var mainVm = App.Services?.GetService(typeof(MainViewModel)) as MainViewModel;
                    // A notification whose key is already in the list is not inserted again; new
                    // entries go to the top.
                    if (mainVm != null && !mainVm.Notifications.Any(n => n.Key == key))
                    {
                        var item = new NotificationItem
                        {
                            Id = key,
                            PersistKey = key,
                            Title = title,
                            Message = message,
                            Type = "begleiter",
                            TargetType = NotificationTarget.Begleiter,
                            TargetId = patientId,
                            Timestamp = createdAt,
                            IsRead = alreadySeen
                        };
                        mainVm.Notifications.Insert(0, item);
                        if (!alreadySeen)
                        {
                            mainVm.HasUnreadNotifications = true;
                            // The unread count is recomputed over the whole list rather than
                            // incremented.
                            mainVm.UnreadNotificationCount = mainVm.Notifications.Count(x => !x.IsRead);
                        }
                    }
                    // The snackbar appears for unseen messages even if the bell entry already
                    // existed, unless showSnackbar is false.
                    if (!alreadySeen && showSnackbar)
                    {
                        var snackbar = App.Services?.GetService(typeof(ISnackbarService)) as ISnackbarService;
                        snackbar?.Show(title, message, ControlAppearance.Success, new SymbolIcon(SymbolRegular.Chat24), TimeSpan.FromSeconds(8));
                    }
                });
            }
        }
    }
}
