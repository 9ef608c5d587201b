/*
 * Creates or updates a patient's companion session on a remote server and stores the result as a
 * JSON patient note. CreateOrUpdateAsync picks one note for the patient, merges any stored or
 * synced session data, and chooses the PIN, expiry and invoice list. It then posts the payload,
 * uploads invoice PDFs through SyncInvoicePdfsAsync and rewrites the note. Invoice uploads are
 * skipped when the server's hash for an invoice matches the caller's. The small helpers format
 * deadlines, read prefixed note lines, pull or strip bracketed online codes from appointment
 * titles, hash invoices and build safe PDF file names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using System.Diagnostics;
using Windows.Security.Credentials;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Cloud-Bridge für den Patienten-Begleiter.
    /// </summary>
    public static partial class CompanionRemoteService
    {
        /// <summary>
        /// Returns ok with the saved session info, or false with a German error message. Every
        /// exception ends in the outer catch, including a missing "Id" or a non-boolean "Success"
        /// in the reply.
        /// </summary>
        public static async Task<(bool ok, CompanionSessionInfo? session, string? error)> CreateOrUpdateAsync(
            IDatabaseService db, PatientEntity patient, CompanionPayload payload,
            PatientNoteEntity? existingNote = null, string? customPin = null,
            bool archivePreviousIfNewPlan = false, int? customExpiresInDays = null)
        {
            try
            {
                var praxis = LoadDefaultPraxis();
                // The practice's own key wins; the application license is only the fallback, and a
                // blank result ends the call before any database or network work.
                string? lic = !string.IsNullOrWhiteSpace(praxis.LicenseKey)
                    ? praxis.LicenseKey
                    : PraxismanagerV2.Core.Models.AppLicenseManager.GetCurrentLicense()?.LicenseKey ?? "";
                if (string.IsNullOrWhiteSpace(lic))
                    return (false, null, "Kein aktiver Lizenzschlüssel gefunden.");

                // Sorts the patient's companion notes newest first, by ModifiedAt and then
                // CreatedAt, so index 0 is the most recently touched one.
                var notes = (await db.GetNotesForPatientAsync(patient.Id))
                    .Where(n => n.Kategorie == NoteCategory)
                    .OrderByDescending(n => n.ModifiedAt)
                    .ThenByDescending(n => n.CreatedAt)
                    .ToList();

                // Without a caller-supplied note, the newest companion note becomes the one to
                // update.
                if (existingNote == null && notes.Count > 0)
                {
                    existingNote = notes[0];
                }

                // When more than one companion note exists, every note whose Id differs from the
                // chosen one is deleted, leaving one note per patient. A failed delete is ignored
                // and the loop goes on.
                if (notes.Count > 1 && existingNote != null)
                {
                    foreach (var dup in notes.Where(n => n.Id != existingNote.Id))
                    {
                        try { await db.DeletePatientNoteAsync(dup); } catch { }
                    }
                }

                // A note returned by the sync replaces the locally chosen one, so the later update
                // targets that note.
                var (_, syncedExistingInfo, syncedExistingNote) = await SyncPatientCompanionAsync(db, patient.Id);
                if (syncedExistingNote != null)
                {
                    existingNote = syncedExistingNote;
                }

                CompanionSessionInfo? existingInfo = syncedExistingInfo;
                // Falls back to the JSON stored in the note, matched case-insensitively. If
                // parsing fails, existingInfo stays null and the call proceeds as for a brand-new
                // session.
                if (existingInfo == null && existingNote != null && !string.IsNullOrWhiteSpace(existingNote.Inhalt))
                {
                    try
                    {
                        existingInfo = JsonSerializer.Deserialize<CompanionSessionInfo>(existingNote.Inhalt,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch { }
                }

                // A blank appointment text is filled in before the payload is serialized, so the
                // server receives it.
                if (string.IsNullOrWhiteSpace(payload.NextAppointmentText))
                {
                    payload.NextAppointmentText = await ResolveNextAppointmentTextAsync(db, patient.Id);
                }

                await TryStartRemoteSyncAsync(praxis, db, patient.Id, payload);

                // Stored diary categories survive when the payload carries none or only the
                // defaults. Categories the caller has actually changed replace them.
                if (existingInfo?.DiaryCategories != null && existingInfo.DiaryCategories.Count > 0)
                {
                    if (payload.DiaryCategories == null || payload.DiaryCategories.SequenceEqual(GetDefaultDiaryCategories()))
                    {
                        payload.DiaryCategories = new List<string>(existingInfo.DiaryCategories);
                    }
                }

                // A custom value wins; otherwise a positive stored value is kept, else 90.
                // Example: stored 30 gives 30, stored 0 gives 90.
                int expDays = customExpiresInDays ?? (existingInfo?.ExpiresInDays > 0 ? existingInfo.ExpiresInDays : 90);
                string pin;
                // A custom PIN counts only if it is exactly six characters. Otherwise the stored
                // six-character PIN is reused so the patient's access stays the same, and a random
                // PIN is the last resort.
                if (!string.IsNullOrWhiteSpace(customPin) && customPin.Length == 6)
                {
                    pin = customPin;
                }
                else if (!string.IsNullOrWhiteSpace(existingInfo?.Pin) && existingInfo.Pin.Length == 6)
                {
                    pin = existingInfo.Pin;
                }
                else
                {
                    pin = GenerateRandomPin();
                }

                // Combines all open invoices with at most the first 20 past ones and drops entries
                // with a blank id. It then keeps the first entry per id, ignoring case, so an open
                // invoice outranks a past one. Example: open [A], past [a, B] gives [A, B].
                var targetPdfInvoices = (payload.OpenInvoices ?? new List<CompanionOpenInvoiceDto>())
                    .Concat((payload.PastInvoices ?? new List<CompanionOpenInvoiceDto>()).Take(20))
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.InvoiceId))
                    .GroupBy(x => x.InvoiceId, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
                // These ids are sent as keep_invoice_ids so the server receives the full list of
                // invoices in scope.
                var keepInvoiceIds = targetPdfInvoices.Select(x => x.InvoiceId).ToList();

                // An empty "id" is sent when no session is known. expires_days uses the invariant
                // culture, so the number never carries local formatting.
                var data = new Dictionary<string, string> {
                    ["payload"] = JsonSerializer.Serialize(payload),
                    ["pin"] = pin,
                    ["patient_ref"] = patient.Id,
                    ["id"] = existingInfo?.SessionId ?? "",
                    ["expires_days"] = expDays.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["keep_invoice_ids"] = JsonSerializer.Serialize(keepInvoiceIds)
                };

                using var doc = await PostAsync("create_or_update", lic, data);
                if (doc == null) return (false, null, "Der Begleiter-Server hat nicht geantwortet.");

                var root = doc.RootElement;
                // A missing or false Success returns the server's Message, or "Fehler." when there
                // is none.
                if (!root.TryGetProperty("Success", out var s) || !s.GetBoolean())
                {
                    return (false, null, root.TryGetProperty("Message", out var m) ? (m.GetString() ?? "Fehler.") : "Fehler.");
                }

                string sessionId = root.GetProperty("Id").GetString() ?? "";
                // Collects the server's per-invoice hashes keyed case-insensitively; non-string
                // values are skipped.
                var syncedHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (root.TryGetProperty("SyncedInvoiceHashes", out var syncedHashEl) && syncedHashEl.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in syncedHashEl.EnumerateObject())
                    {
                        if (p.Value.ValueKind == JsonValueKind.String)
                            syncedHashes[p.Name] = p.Value.GetString() ?? string.Empty;
                    }
                }
                // Only ids whose PDF is already current or was uploaded successfully come back;
                // they become AvailableInvoiceIds.
                var availableInvoiceIds = await SyncInvoicePdfsAsync(db, lic, sessionId, patient, targetPdfInvoices, syncedHashes);

                // Reusing the stored object carries over fields the assignments below do not
                // touch, such as ArchivedPlans and State. A new session starts with CreatedAt set
                // to now.
                var info = existingInfo ?? new CompanionSessionInfo { CreatedAt = DateTime.Now };

                // A plan counts as different if its title changed (ignoring case), if it was
                // created before today, or if daily checks or check-ins exist. Example: the same
                // title created today with no activity is the same plan.
                bool isDifferentPlan = existingInfo != null && 
                    (!string.Equals(existingInfo.PlanTitle, payload.PlanTitle, StringComparison.OrdinalIgnoreCase) || 
                     existingInfo.CreatedAt.Date < DateTime.Today || 
                     (existingInfo.State?.DailyChecks?.Count > 0 || existingInfo.State?.Checkins?.Count > 0));

                // Archiving needs the caller's request, a stored session, a different plan and at
                // least one stored item.
                if (archivePreviousIfNewPlan && existingInfo != null && isDifferentPlan && existingInfo.Items != null && existingInfo.Items.Count > 0)
                {
                    // Blocks a double archive: if the newest archive has the same title and item
                    // count and was archived less than five minutes ago, nothing is added.
                    // Example: saving again two minutes later archives nothing.
                    if (info.ArchivedPlans == null || info.ArchivedPlans.Count <= 0 ||
                        !string.Equals(info.ArchivedPlans[0].PlanTitle, existingInfo.PlanTitle, StringComparison.OrdinalIgnoreCase) ||
                        info.ArchivedPlans[0].Items.Count != existingInfo.Items.Count ||
                        !info.ArchivedPlans[0].ArchivedAt.HasValue ||
                        (DateTime.Now - info.ArchivedPlans[0].ArchivedAt!.Value).TotalMinutes >= 5)
                    {
                        // The snapshot gets its own lists and dictionary, so later changes to
                        // info's collections do not alter it. The list elements themselves are
                        // shared, not copied.
                        var archivedPlan = new CompanionSessionInfo 
                        {
                            ArchiveId = Guid.NewGuid().ToString("N"),
                            SessionId = existingInfo.SessionId,
                            Pin = existingInfo.Pin,
                            PlanTitle = existingInfo.PlanTitle,
                            CreatedAt = existingInfo.CreatedAt,
                            UpdatedAt = existingInfo.UpdatedAt,
                            LastSyncedAt = existingInfo.LastSyncedAt,
                            ExpiresAt = existingInfo.ExpiresAt,
                            ExpiresInDays = existingInfo.ExpiresInDays,
                            IsArchived = true,
                            ArchivedAt = DateTime.Now,
                            Einleitungstext = existingInfo.Einleitungstext,
                            Schlusstext = existingInfo.Schlusstext,
                            Items = existingInfo.Items != null ? new List<CompanionPlanItemDto>(existingInfo.Items) : new List<CompanionPlanItemDto>(),
                            DiaryCategories = existingInfo.DiaryCategories != null ? new List<string>(existingInfo.DiaryCategories) : GetDefaultDiaryCategories(),
                            TotalDailyItems = existingInfo.TotalDailyItems,
                            State = new CompanionPatientState
                            {
                                DailyChecks = existingInfo.State?.DailyChecks != null ? new Dictionary<string, List<string>>(existingInfo.State.DailyChecks) : new Dictionary<string, List<string>>(),
                                Checkins = existingInfo.State?.Checkins != null ? new List<CompanionDiaryEntry>(existingInfo.State.Checkins) : new List<CompanionDiaryEntry>(),
                                NutritionLogs = existingInfo.State?.NutritionLogs != null ? new List<CompanionNutritionEntry>(existingInfo.State.NutritionLogs) : new List<CompanionNutritionEntry>()
                            }
                        };

                        info.ArchivedPlans ??= new List<CompanionSessionInfo>();
                        // Archives are kept newest first; the guard above checks index 0.
                        info.ArchivedPlans.Insert(0, archivedPlan);

                        // The new plan starts with a fresh CreatedAt and empty tracking state;
                        // only messages and message consent carry over.
                        info.CreatedAt = DateTime.Now;
                        info.State = new CompanionPatientState
                        {
                            Messages = info.State?.Messages ?? new List<CompanionMessageEntry>(),
                            MsgConsentAt = info.State?.MsgConsentAt ?? string.Empty
                        };
                    }
                }

                // These fields are always overwritten from the server reply and the payload,
                // whether or not an archive happened. Revoked and archived flags are cleared.
                info.SessionId = sessionId;
                info.Pin = pin;
                info.IsRevoked = false;
                info.IsArchived = false;
                info.PlanTitle = payload.PlanTitle;
                info.Einleitungstext = payload.Einleitungstext;
                info.Schlusstext = payload.Schlusstext;
                info.NextAppointmentText = payload.NextAppointmentText;
                // payload.Items must not be null; a null list throws here and ends in the
                // connection-error result.
                info.Items = new List<CompanionPlanItemDto>(payload.Items);
                info.PassCards = payload.PassCards != null ? new List<CompanionPassCardDto>(payload.PassCards) : new List<CompanionPassCardDto>();
                info.OpenInvoices = payload.OpenInvoices != null ? new List<CompanionOpenInvoiceDto>(payload.OpenInvoices) : new List<CompanionOpenInvoiceDto>();
                info.PastInvoices = payload.PastInvoices != null ? new List<CompanionOpenInvoiceDto>(payload.PastInvoices) : new List<CompanionOpenInvoiceDto>();
                info.AvailableInvoiceIds = availableInvoiceIds;
                info.BookingUrl = payload.BookingUrl ?? string.Empty;
                info.PortalOrigin = payload.PortalOrigin ?? string.Empty;
                // A blank payload patient id falls back to the local patient's id.
                info.PatientId = string.IsNullOrWhiteSpace(payload.PatientId) ? (patient?.Id ?? string.Empty) : payload.PatientId;
                info.CanRedeemPassCardsOnline = payload.CanRedeemPassCardsOnline;
                info.BookingDefaultMode = payload.BookingDefaultMode ?? string.Empty;
                info.BookingPrefill = payload.BookingPrefill;
                info.UpcomingAppointments = payload.UpcomingAppointments != null ? new List<CompanionAppointmentDto>(payload.UpcomingAppointments) : new List<CompanionAppointmentDto>();
                info.DiaryCategories = payload.DiaryCategories != null ? new List<string>(payload.DiaryCategories) : GetDefaultDiaryCategories();
                // Counts every plan item, not only daily ones.
                info.TotalDailyItems = payload.Items.Count;
                info.ExpiresInDays = expDays;
                // Expiry is measured from this save in local time, so each update restarts the
                // period.
                info.ExpiresAt = DateTime.Now.AddDays(expDays); 
                info.UpdatedAt = DateTime.Now;

                string json = JsonSerializer.Serialize(info);
                // Creates a new note with a fresh id when none exists; otherwise the chosen note
                // is updated in place.
                if (existingNote == null)
                {
                    existingNote = new PatientNoteEntity
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        PatientId = patient.Id,
                        Kategorie = NoteCategory,
                        Inhalt = json,
                        CreatedAt = DateTime.Now
                    };
                }
                else
                {
                    existingNote.Inhalt = json;
                    existingNote.ModifiedAt = DateTime.Now;
                }

                // The note is saved only after the server call succeeded, so a server error leaves
                // the local note unchanged.
                await db.SavePatientNoteAsync(existingNote);
                return (true, info, string.Empty);
            }
            catch (Exception ex) { return (false, null, "Verbindungsfehler zum Server: " + ex.Message); }
        }

        /// <summary>
        /// Whole days are used only for exact multiples of 24. Example: 48 gives "2 Tage", 24 gives
        /// "1 Tag", 36 and 0 give "36 Stunden" and "0 Stunden".
        /// </summary>
        private static string FormatDeadlineHours(int h)
        {
            if (h >= 24 && h % 24 == 0)
            {
                int d = h / 24;
                return d == 1 ? "1 Tag" : $"{d} Tage";
            }
            return $"{h} Stunden";
        }

        /// <summary>
        /// Returns the trimmed rest of the first line that starts with the prefix, ignoring case,
        /// or empty. Example: prefix "Ort:" on a line "  Ort: Raum 2" gives "Raum 2".
        /// </summary>
        private static string ExtractNoteLineValue(string? notes, string prefix)
        {
            if (string.IsNullOrWhiteSpace(notes)) return string.Empty;
            var lines = notes.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(prefix.Length).Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Only a bracketed code of 6 to 32 letters, digits, underscores or hyphens matches.
        /// Example: "Beratung [#ab12cd]" gives "ab12cd", while "[#abc]" gives empty.
        /// </summary>
        private static string ExtractOnlineCode(string? title)
        {
            if (string.IsNullOrWhiteSpace(title)) return string.Empty;
            var match = System.Text.RegularExpressions.Regex.Match(title, @"\[#([A-Za-z0-9_-]{6,32})\]");
            return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
        }

        /// <summary>
        /// Strips bracketed codes of 4 to 32 characters and a leading "Online:". For online titles
        /// it keeps only the text after the first " - ". Example: "Online: Name - Erstgespräch
        /// [#ab12cd]" gives "Erstgespräch". An empty result falls back to "Termin".
        /// </summary>
        private static string CleanAppointmentTitle(string? rawTitle, bool isOnline)
        {
            if (string.IsNullOrWhiteSpace(rawTitle)) return "Termin";
            string clean = System.Text.RegularExpressions.Regex.Replace(rawTitle, @"\s*\[#[A-Za-z0-9_-]{4,32}\]\s*", " ").Trim();
            if (clean.StartsWith("Online:", StringComparison.OrdinalIgnoreCase))
                clean = clean.Substring(7).Trim();
            
            if (isOnline)
            {
                int dashIdx = clean.IndexOf(" - ", StringComparison.Ordinal);
                if (dashIdx >= 0 && dashIdx + 3 < clean.Length)
                {
                    string subject = clean.Substring(dashIdx + 3).Trim();
                    if (!string.IsNullOrWhiteSpace(subject)) clean = subject;
                }
            }
            return string.IsNullOrWhiteSpace(clean) ? "Termin" : clean;
        }

        /// <summary>
        /// Joins id, number, modification time, amounts, payment date, cancel flag and reminder
        /// level, so a change in any of them changes the hash. Returns the first 24 hex characters
        /// of the SHA-256 digest, lowercased.
        /// </summary>
        private static string ComputeInvoiceHash(InvoiceEntity i)
        {
            string raw = $"{i.Id}|{i.RechnungsNummer}|{i.ModifiedAt.Ticks}|{i.SummeBrutto:F2}|{i.BetragBezahlt:F2}|{i.ZahlungsDatum?.Ticks ?? 0L}|{i.IsCanceled}|{i.ReminderLevel}";
            byte[] data = System.Text.Encoding.UTF8.GetBytes(raw);
            byte[] hash = System.Security.Cryptography.SHA256.HashData(data);
            return Convert.ToHexString(hash).Substring(0, 24).ToLowerInvariant();
        }

        /// <summary>
        /// Replaces characters that are invalid in file names and spaces with underscores; a blank
        /// number becomes "Rechnung". Example: "RE 17/3" becomes "RE_17_3".
        /// </summary>
        private static string SanitizePdfFileName(string? invoiceNumber)
        {
            string s = string.IsNullOrWhiteSpace(invoiceNumber) ? "Rechnung" : invoiceNumber.Trim();
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Replace(' ', '_');
        }

        /// <summary>
        /// Returns the ids of target invoices whose PDF the server has, whether already current or
        /// uploaded now. It returns an empty list when there is no database, license key, session
        /// or target.
        /// </summary>
        private static async Task<List<string>> SyncInvoicePdfsAsync(
            IDatabaseService db, string lic, string sessionId,
            PatientEntity patient, List<CompanionOpenInvoiceDto> targets,
            Dictionary<string, string> syncedHashes)
        {
            var availableIds = new List<string>();
            if (db == null || string.IsNullOrWhiteSpace(lic) || string.IsNullOrWhiteSpace(sessionId) || targets == null || targets.Count == 0) return availableIds;

            List<InvoiceEntity>? allInvoices = null;
            foreach (var dto in targets)
            {
                if (string.IsNullOrWhiteSpace(dto.InvoiceId)) continue;
                // A matching, non-blank server hash means the stored PDF is current, so the id
                // counts as available without any upload.
                if (syncedHashes.TryGetValue(dto.InvoiceId, out var existingHash) &&
                    !string.IsNullOrWhiteSpace(existingHash) &&
                    string.Equals(existingHash, dto.InvoiceHash, StringComparison.OrdinalIgnoreCase))
                {
                    availableIds.Add(dto.InvoiceId);
                    continue;
                }

                string tmpPath = string.Empty;
                try
                {
                    // The patient's invoices are loaded at most once, and only when some invoice
                    // actually needs an upload.
                    allInvoices ??= await db.GetInvoicesForPatientAsync(patient.Id);
                    var inv = allInvoices?.FirstOrDefault(x => string.Equals(x.Id, dto.InvoiceId, StringComparison.OrdinalIgnoreCase));
                    // Invoices not found locally are left out of the result; the finally block
                    // still runs on continue.
                    if (inv == null) continue;

                    var items = await db.GetInvoiceItemsAsync(inv.Id) ?? new List<InvoiceItemEntity>();
                    // A unique temp name lets the generated PDF be read back as bytes and removed
                    // afterwards.
                    tmpPath = Path.Combine(Path.GetTempPath(), $"nd_bginv_{Guid.NewGuid():N}.pdf");

                    var gen = new PdfGenerationService(db);
                    await gen.GeneratePdfFromDataAsync(inv, patient, items, tmpPath, false, false);

                    if (!File.Exists(tmpPath)) continue;
                    byte[] bytes = await File.ReadAllBytesAsync(tmpPath);
                    if (bytes.Length == 0) continue;

                    var data = new Dictionary<string, string> {
                        ["id"] = sessionId,
                        ["invoice_id"] = inv.Id,
                        ["invoice_hash"] = dto.InvoiceHash,
                        ["file_name"] = "Rechnung_" + SanitizePdfFileName(inv.RechnungsNummer) + ".pdf",
                        ["pdf_base64"] = Convert.ToBase64String(bytes)
                    };

                    using var doc = await PostAsync("upload_invoice_pdf", lic, data);
                    // Only an explicit Success of true marks the invoice as available; failures
                    // leave it out without stopping the loop.
                    if (doc != null && doc.RootElement.TryGetProperty("Success", out var ok) && ok.GetBoolean()) availableIds.Add(inv.Id);
                }
                catch { }
                finally
                {
                    // The temp file is removed whether the upload succeeded, failed or was
                    // skipped, and a failed delete is ignored.
                    if (!string.IsNullOrEmpty(tmpPath) && File.Exists(tmpPath)) { try { File.Delete(tmpPath); } catch { } }
                }
            }
            return availableIds;
        }
    }
}
