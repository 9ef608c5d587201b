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
        public static async Task<(bool ok, CompanionSessionInfo? session, string? error)> CreateOrUpdateAsync(
            IDatabaseService db, PatientEntity patient, CompanionPayload payload,
            PatientNoteEntity? existingNote = null, string? customPin = null,
            bool archivePreviousIfNewPlan = false, int? customExpiresInDays = null)
        {
            // Every exception is turned into a failed result with a message. Callers never see a
            // throw.
            try
            {
                var praxis = LoadDefaultPraxis();
                // The practice's own key is preferred, with the app license as fallback. Without
                // any key the method stops before touching the database.
                string? lic = !string.IsNullOrWhiteSpace(praxis.LicenseKey)
                    ? praxis.LicenseKey
                    : PraxismanagerV2.Core.Models.AppLicenseManager.GetCurrentLicense()?.LicenseKey ?? "";
                if (string.IsNullOrWhiteSpace(lic))
                    return (false, null, "Kein aktiver Lizenzschlüssel gefunden.");

                // Newest note first by modification time, then creation time. Index 0 is the one
                // reused below.
                var notes = (await db.GetNotesForPatientAsync(patient.Id))
                    .Where(n => n.Kategorie == NoteCategory)
                    .OrderByDescending(n => n.ModifiedAt)
                    .ThenByDescending(n => n.CreatedAt)
                    .ToList();

                if (existingNote == null && notes.Count > 0)
                {
                    existingNote = notes[0];
                }

                if (notes.Count > 1 && existingNote != null)
                {
                    // Every companion note except the kept one is deleted, so only one note per
                    // patient remains. Delete failures are ignored.
                    foreach (var dup in notes.Where(n => n.Id != existingNote.Id))
                    {
                        try { await db.DeletePatientNoteAsync(dup); } catch { }
                    }
                }

                // The server-side state takes precedence over the local note. The parsed note JSON
                // is only a fallback.
                var (_, syncedExistingInfo, syncedExistingNote) = await SyncPatientCompanionAsync(db, patient.Id);
                if (syncedExistingNote != null)
                {
                    existingNote = syncedExistingNote;
                }

                CompanionSessionInfo? existingInfo = syncedExistingInfo;
                // Unreadable note JSON leaves existingInfo null. The publish then sends an empty
                // id and gets a new PIN.
                if (existingInfo == null && existingNote != null && !string.IsNullOrWhiteSpace(existingNote.Inhalt))
                {
                    try
                    {
                        existingInfo = JsonSerializer.Deserialize<CompanionSessionInfo>(existingNote.Inhalt,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch { }
                }

                if (string.IsNullOrWhiteSpace(payload.NextAppointmentText))
                {
                    payload.NextAppointmentText = await ResolveNextAppointmentTextAsync(db, patient.Id);
                }

                // Must run before the payload is serialised, so cards, invoices and appointments
                // are part of the request.
                await PopulatePatientCardsAndInvoicesAsync(db, patient.Id, praxis, payload);

                // Stored diary categories survive republishing unless the payload brings its own
                // list. A null list or one equal to the defaults (same order) counts as not
                // customised.
                if (existingInfo?.DiaryCategories != null && existingInfo.DiaryCategories.Count > 0)
                {
                    if (payload.DiaryCategories == null || payload.DiaryCategories.SequenceEqual(GetDefaultDiaryCategories()))
                    {
                        payload.DiaryCategories = new List<string>(existingInfo.DiaryCategories);
                    }
                }

                // An explicit day count always wins, even 0 or negative. Otherwise a positive
                // stored value is reused, else 90.
                int expDays = customExpiresInDays ?? (existingInfo?.ExpiresInDays > 0 ? existingInfo.ExpiresInDays : 90);
                string pin;
                // PIN precedence: a 6-character custom PIN, then the stored 6-character PIN, then
                // a fresh random one. Keeping the stored PIN keeps the patient's existing login
                // valid.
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

                // PDF targets are all open invoices plus at most the first 20 past ones. Entries
                // without an id are dropped, and ids are de-duplicated case-insensitively. First
                // occurrence wins, so an open entry beats a past entry with the same id.
                var targetPdfInvoices = (payload.OpenInvoices ?? new List<CompanionOpenInvoiceDto>())
                    .Concat((payload.PastInvoices ?? new List<CompanionOpenInvoiceDto>()).Take(20))
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.InvoiceId))
                    .GroupBy(x => x.InvoiceId, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
                var keepInvoiceIds = targetPdfInvoices.Select(x => x.InvoiceId).ToList();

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
                // A missing or false Success returns the server message. A non-boolean Success
                // throws and ends in the catch below.
                if (!root.TryGetProperty("Success", out var s) || !s.GetBoolean())
                {
                    return (false, null, root.TryGetProperty("Message", out var m) ? (m.GetString() ?? "Fehler.") : "Fehler.");
                }

                // A missing Id throws and is reported through the catch below.
                string sessionId = root.GetProperty("Id").GetString() ?? "";
                var syncedHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (root.TryGetProperty("SyncedInvoiceHashes", out var syncedHashEl) && syncedHashEl.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in syncedHashEl.EnumerateObject())
                    {
                        if (p.Value.ValueKind == JsonValueKind.String)
                            syncedHashes[p.Name] = p.Value.GetString() ?? string.Empty;
                    }
                }
                // PDFs can only be uploaded after the server returned a session id. Invoices whose
                // upload failed are left out of AvailableInvoiceIds.
                var availableInvoiceIds = await SyncInvoicePdfsAsync(db, lic, sessionId, patient, targetPdfInvoices, syncedHashes);

                // When a previous session exists, info is that same object. So the archive below
                // must be built from it before the fields are overwritten.
                var info = existingInfo ?? new CompanionSessionInfo { CreatedAt = DateTime.Now };

                // Same-day republishing counts as the same plan only when the title matches
                // (case-insensitive) and no daily checks or check-ins exist yet. A plan created
                // yesterday with an unchanged title still counts as different.
                bool isDifferentPlan = existingInfo != null && 
                    (!string.Equals(existingInfo.PlanTitle, payload.PlanTitle, StringComparison.OrdinalIgnoreCase) || 
                     existingInfo.CreatedAt.Date < DateTime.Today || 
                     (existingInfo.State?.DailyChecks?.Count > 0 || existingInfo.State?.Checkins?.Count > 0));

                if (archivePreviousIfNewPlan && existingInfo != null && isDifferentPlan && existingInfo.Items != null && existingInfo.Items.Count > 0)
                {
                    // Re-publishing within 5 minutes must not archive the same plan twice. The
                    // archive step is skipped when the newest archive has the same title and item
                    // count and is less than 5 minutes old. Example: publishing at 10:00 and again
                    // at 10:03 creates one archive entry.
                    if (info.ArchivedPlans == null || info.ArchivedPlans.Count <= 0 ||
                        !string.Equals(info.ArchivedPlans[0].PlanTitle, existingInfo.PlanTitle, StringComparison.OrdinalIgnoreCase) ||
                        info.ArchivedPlans[0].Items.Count != existingInfo.Items.Count ||
                        !info.ArchivedPlans[0].ArchivedAt.HasValue ||
                        (DateTime.Now - info.ArchivedPlans[0].ArchivedAt!.Value).TotalMinutes >= 5)
                    {
                        // Items, categories and state go into new lists and dictionaries, so the
                        // archive does not share collection instances with info.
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
                        info.ArchivedPlans.Insert(0, archivedPlan);

                        // Resets the start date so the new plan begins today. On a later same-day
                        // publish, the date clause in isDifferentPlan is then false.
                        info.CreatedAt = DateTime.Now;
                    }
                }

                info.SessionId = sessionId;
                info.Pin = pin;
                info.IsRevoked = false;
                info.IsArchived = false;
                info.PlanTitle = payload.PlanTitle;
                info.Einleitungstext = payload.Einleitungstext;
                info.Schlusstext = payload.Schlusstext;
                info.NextAppointmentText = payload.NextAppointmentText;
                info.Items = new List<CompanionPlanItemDto>(payload.Items);
                info.PassCards = payload.PassCards != null ? new List<CompanionPassCardDto>(payload.PassCards) : new List<CompanionPassCardDto>();
                info.OpenInvoices = payload.OpenInvoices != null ? new List<CompanionOpenInvoiceDto>(payload.OpenInvoices) : new List<CompanionOpenInvoiceDto>();
                info.PastInvoices = payload.PastInvoices != null ? new List<CompanionOpenInvoiceDto>(payload.PastInvoices) : new List<CompanionOpenInvoiceDto>();
                info.AvailableInvoiceIds = availableInvoiceIds;
                info.BookingUrl = payload.BookingUrl ?? string.Empty;
                info.PortalOrigin = payload.PortalOrigin ?? string.Empty;
                info.PatientId = string.IsNullOrWhiteSpace(payload.PatientId) ? (patient?.Id ?? string.Empty) : payload.PatientId;
                info.CanRedeemPassCardsOnline = payload.CanRedeemPassCardsOnline;
                info.BookingDefaultMode = payload.BookingDefaultMode ?? string.Empty;
                info.BookingPrefill = payload.BookingPrefill;
                info.UpcomingAppointments = payload.UpcomingAppointments != null ? new List<CompanionAppointmentDto>(payload.UpcomingAppointments) : new List<CompanionAppointmentDto>();
                info.DiaryCategories = new List<string>(payload.DiaryCategories);
                info.TotalDailyItems = payload.Items.Count;
                info.ExpiresInDays = expDays;
                // Expiry is recomputed from now on every publish. Each update pushes it out by
                // expDays, for example 90 days from today.
                info.ExpiresAt = DateTime.Now.AddDays(expDays); 
                info.UpdatedAt = DateTime.Now;

                string json = JsonSerializer.Serialize(info);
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

                // The note is written only after the server accepted the plan. On any earlier
                // failure the note keeps its old content, although duplicates may already be
                // deleted.
                await db.SavePatientNoteAsync(existingNote);
                return (true, info, string.Empty);
            }
            catch (Exception ex) { return (false, null, "Verbindungsfehler zum Server: " + ex.Message); }
        }

        /// <summary>
        /// Each section has its own catch, so a failure in pass cards does not stop invoices.
        /// Errors are only written to the debug output.
        /// </summary>
        public static async Task PopulatePatientCardsAndInvoicesAsync(IDatabaseService db, string patientId, PracticeSettingsModel praxis, CompanionPayload payload)
        {
            try
            {
                // Patient details and packages are only available from PraxisDatabaseService. With
                // another implementation the payment purpose carries no name and no pass cards are
                // added.
                var patient = db is PraxisDatabaseService pdb ? await pdb.GetPatientAsync(patientId) : null;
                var patEntity = patient != null ? new PatientEntity { Id = patient.Id, Vorname = patient.Vorname, Nachname = patient.Nachname, Telefon = patient.Telefon, Email = patient.Email, KrankenkasseMarke = patient.KrankenkasseMarke } : null;
                var allAppointments = await db.GetAppointmentsForPatientAsync(patientId) ?? new List<AppointmentEntity>();
                string bookingSlug = payload.BookingUrl ?? string.Empty;

                try {
                    var packages = db is PraxisDatabaseService pdbService 
                        ? await pdbService.GetPatientPackagesForPatientAsync(patientId) 
                        : new List<PatientPackageEntity>();
                    // ReclaimedCount parses everything after the first "Anzahl der Reklamationen:
                    // " marker. It is 2 only if "2" is the whole remainder; any further text
                    // yields 0. PassTitle strips both status markers and re-adds the completed
                    // marker only for COMPLETED, so it never appears twice.
                    var activeLiveCards = packages.Select(p => new CompanionPassCardDto
                    {
                        PackageId = p.Id,
                        PassTitle = (p.Title ?? "").Replace(" [ABGESCHLOSSEN]", "").Replace(" [REKLAMIERT]", "") + (p.Status == "COMPLETED" ? " [ABGESCHLOSSEN]" : ""),
                        Status = p.Status,
                        TherapyGroupCode = p.TherapyGroupCode ?? string.Empty,
                        TherapyLabel = p.TherapyGroupLabel ?? string.Empty,
                        CreatedAt = p.CreatedAt,
                        TotalSessions = p.TotalSessions,
                        RemainingSessions = p.RemainingSessions,
                        UsedSessions = p.TotalSessions - p.RemainingSessions,
                        Notes = p.Notes ?? "",
                        ExpiresAt = p.ExpiresAt,
                        DurationMinutes = p.DurationMinutes,
                        DeadlineHours = p.DeadlineHours,
                        AnchorMode = p.AnchorMode ?? "",
                        Description = p.Description ?? "",
                        IsOnline = p.Notes != null && (p.Notes.Contains("Kennzeichnung: Online", StringComparison.OrdinalIgnoreCase) || p.Notes.Contains("[#WEB-", StringComparison.OrdinalIgnoreCase)),
                        ReclaimedCount = int.TryParse((p.Notes ?? "").Split(new[] { "Anzahl der Reklamationen: " }, StringSplitOptions.None).Length > 1 ? (p.Notes ?? "").Split(new[] { "Anzahl der Reklamationen: " }, StringSplitOptions.None)[1] : "0", out int rc) ? rc : 0,
                        CanReclaim = p.Notes != null && (p.Notes.Contains("Online-Reklamation möglich: Ja", StringComparison.OrdinalIgnoreCase) || p.Notes.Contains("[Reklamation-Logik] An Portal übergeben: Ja", StringComparison.OrdinalIgnoreCase))
                    }).ToList();
                    payload.PassCards.InsertRange(0, activeLiveCards);
                } catch (Exception ex) {
                    Debug.WriteLine($"[Companion Pass Error] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                }

                try {
                    var invoices = await db.GetInvoicesForPatientAsync(patientId);
                    if (invoices != null)
                    {
                        foreach (var invoice in invoices)
                        {
                            // Cancelled, credit and zero or negative invoices never reach the
                            // portal.
                            if (invoice.IsCanceled || invoice.IsCredit) continue;
                            if (invoice.SummeBrutto <= 0) continue;

                            string invDate = invoice.RechnungsDatum.ToString("dd.MM.yyyy");
                            string invTotal = invoice.SummeBrutto.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
                            string invPaid = invoice.BetragBezahlt.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
                            // Overpayment is clamped. Example: 100,00 € total with 120,00 € paid
                            // shows 0,00 € remaining.
                            string invRest = Math.Max(invoice.SummeBrutto - invoice.BetragBezahlt, 0m).ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));

                            var dto = new CompanionOpenInvoiceDto {
                                InvoiceId = invoice.Id,
                                InvoiceHash = ComputeInvoiceHash(invoice),
                                InvoiceNumber = invoice.RechnungsNummer ?? "",
                                Date = invDate,
                                Amount = invTotal,
                                Paid = invPaid,
                                Remaining = invRest,
                                TypeLabel = invoice.IsStorno ? "Storno" : (invoice.IsCanceled ? "Gesperrt" : ""),
                                IsPaid = invoice.ZahlungsDatum != null || invoice.BetragBezahlt >= invoice.SummeBrutto,
                                IsOverdue = invoice.Status == "ZAHLUNG_FAELLIG" && invoice.ZahlungsDatum == null,
                                DueDate = invoice.FaelligkeitsDatum.ToString("dd.MM.yyyy"),
                                ReminderLevel = invoice.ReminderLevel,
                                PayPalMeName = ResolveInvoicePayPalTarget(invoice, praxis),
                                PaymentPurpose = $"Rechnung {invoice.RechnungsNummer} - {patEntity?.Vorname} {patEntity?.Nachname}".Trim()
                            };

                            // Storno invoices go to the past list without item text. All others
                            // get their items and are listed as open.
                            if (invoice.IsCanceled || invoice.IsStorno)
                            {
                                payload.PastInvoices.Add(dto);
                            }
                            else
                            {
                                var items = await db.GetInvoiceItemsAsync(invoice.Id);
                                var itemsList = new List<string>();
                                if (items != null)
                                {
                                    foreach (var item in items)
                                    {
                                        itemsList.Add($"{item.Quantity:0.#}x {item.Beschreibung} à {item.Einzelpreis:C2}");
                                    }
                                }

                                // Items are joined with "|", e.g. "2x Massage à 30,00 €|1x Fango à
                                // 12,00 €".
                                dto.ItemsText = string.Join("|", itemsList);
                                if (!invoice.IsCanceled) payload.OpenInvoices.Add(dto);
                            }
                        }
                    }
                } catch (Exception ex) {
                    Debug.WriteLine($"[Companion Invoice Error] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                }

                // Appointments are only filled when a booking URL is set and the caller supplied
                // none.
                if (!string.IsNullOrWhiteSpace(bookingSlug) && payload.UpcomingAppointments.Count == 0)
                {
                    await PopulateUpcomingAppointmentsHpAsync(db, patientId, patEntity, allAppointments, praxis, bookingSlug, payload);
                }
            }
            catch (Exception ex) {
                Debug.WriteLine($"[Companion Overall Population Error] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            }
        }

        private static string FormatDeadlineHours(int h)
        {
            // Whole days only when evenly divisible: 24 gives "1 Tag", 48 gives "2 Tage", 36 gives
            // "36 Stunden".
            if (h >= 24 && h % 24 == 0)
            {
                int d = h / 24;
                return d == 1 ? "1 Tag" : $"{d} Tage";
            }
            return $"{h} Stunden";
        }

        private static string ExtractNoteLineValue(string? notes, string prefix)
        {
            if (string.IsNullOrWhiteSpace(notes)) return string.Empty;
            // The first line starting with the prefix wins. Matching is case-insensitive after
            // trimming.
            var lines = notes.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(prefix.Length).Trim();
            }
            return string.Empty;
        }

        private static string ExtractOnlineCode(string? title)
        {
            if (string.IsNullOrWhiteSpace(title)) return string.Empty;
            // Accepts 6 to 32 letters, digits, "_" or "-". Example: "Massage [#AB12CD]" gives
            // "AB12CD".
            var match = System.Text.RegularExpressions.Regex.Match(title, @"\[#([A-Za-z0-9_-]{6,32})\]");
            return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
        }

        private static string CleanAppointmentTitle(string? rawTitle, bool isOnline)
        {
            if (string.IsNullOrWhiteSpace(rawTitle)) return "Termin";
            // Codes of 4 to 32 characters are removed here, a wider range than ExtractOnlineCode
            // accepts. Substring(7) removes the "Online:" prefix.
            string clean = System.Text.RegularExpressions.Regex.Replace(rawTitle, @"\s*\[#[A-Za-z0-9_-]{4,32}\]\s*", " ").Trim();
            if (clean.StartsWith("Online:", StringComparison.OrdinalIgnoreCase))
                clean = clean.Substring(7).Trim();
            
            if (isOnline)
            {
                // For online appointments only the text after the first " - " is kept. Example:
                // "Online: Praxis - Beratung [#ABC123]" becomes "Beratung".
                int dashIdx = clean.IndexOf(" - ", StringComparison.Ordinal);
                if (dashIdx >= 0 && dashIdx + 3 < clean.Length)
                {
                    string subject = clean.Substring(dashIdx + 3).Trim();
                    if (!string.IsNullOrWhiteSpace(subject)) clean = subject;
                }
            }
            return string.IsNullOrWhiteSpace(clean) ? "Termin" : clean;
        }

        private static async Task PopulateUpcomingAppointmentsHpAsync(
            IDatabaseService db, string patientId, 
            PatientEntity? patEntity, 
            List<AppointmentEntity> allAppts, 
            PracticeSettingsModel praxis, 
            string bookingSlug, CompanionPayload payload)
        {
            // Any failure leaves UpcomingAppointments as it was.
            try
            {
                // Only top-level, single-slot, non-cancelled appointments are kept. Anything
                // starting at or after midnight today counts, including earlier today.
                var upcoming = allAppts
                    .Where(a => a.Start2 == null && (a.ParentId == null || a.ParentId == Guid.Empty) && a.Status != AppointmentStatus.Canceled && a.Start >= DateTime.Today)
                    .OrderBy(a => a.Start)
                    .ToList();

                var dtos = new List<CompanionAppointmentDto>();
                foreach (var a in upcoming)
                {
                    string treatment = string.Empty;
                    string doctor = string.Empty;
                    string online = ExtractOnlineCode(a.Title);
                    bool isOnline = a.IsOnline || !string.IsNullOrWhiteSpace(online);
                    string status = a.Status.ToString();

                    // Behandlung and Terminart overwrite each other, and the later line wins.
                    // Anliegen is used only if neither came before it. Each Substring length
                    // equals its prefix length.
                    foreach (var n in (a.Notes ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string p = n.Trim();
                        if (p.StartsWith("Behandlung:", StringComparison.OrdinalIgnoreCase)) treatment = p.Substring(11).Trim();
                        else if (p.StartsWith("Terminart:", StringComparison.OrdinalIgnoreCase)) treatment = p.Substring(10).Trim();
                        else if (p.StartsWith("Anliegen:", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(treatment)) treatment = p.Substring(9).Trim();
                        else if (p.StartsWith("Therapeut:", StringComparison.OrdinalIgnoreCase)) doctor = p.Substring(10).Trim();
                    }

                    if (isOnline)
                    {
                        treatment = $"Online-Sprechstunde{(string.IsNullOrWhiteSpace(treatment) ? "" : ": " + treatment)}";
                    }
                    else
                    {
                        treatment = string.IsNullOrWhiteSpace(treatment) ? "Behandlung" : treatment;
                    }

                    string aCode = ExtractNoteLineValue(a.Notes, "Terminart-Code:");
                    // The code goes in front, e.g. "KG · Behandlung".
                    if (!string.IsNullOrWhiteSpace(aCode)) treatment = $"{aCode} · {treatment}";

                    if (string.IsNullOrWhiteSpace(doctor))
                    {
                        // Only the first assigned staff member is shown. An unknown id falls back
                        // to "Mitarbeiter".
                        var staffId = a.SelectedStaffIds?.FirstOrDefault();
                        if (staffId != null && staffId != Guid.Empty)
                        {
                            var doc = praxis.PraxisAerzte?.FirstOrDefault(x => x.Id == staffId);
                            doctor = doc != null ? $"{doc.Titel} {doc.Vorname} {doc.Nachname}".Trim() : "Mitarbeiter";
                        }
                        else
                        {
                            doctor = "Mitarbeiter";
                        }
                    }

                    dtos.Add(new CompanionAppointmentDto {
                        Start = a.Start,
                        TreatmentTitle = treatment,
                        DoctorName = doctor,
                        OnlineBookingCode = online,
                        StatusText = status,
                        IsOnline = isOnline,
                        JanaCode = a.JanaCode ?? ""
                    });
                }
                payload.UpcomingAppointments = dtos;
            }
            catch { }
        }

        private static string ResolveInvoicePayPalTarget(InvoiceEntity? invoice, PracticeSettingsModel praxis)
        {
            // A non-MAIN profile with its own data and PayPal name wins. Then the practice name,
            // then the name stored on the invoice.
            if (invoice != null && !string.IsNullOrWhiteSpace(invoice.ProfilId) && !string.Equals(invoice.ProfilId, "MAIN", StringComparison.OrdinalIgnoreCase))
            {
                if (praxis?.ZusatzProfile != null)
                {
                    var profile = praxis.ZusatzProfile.FirstOrDefault(p => string.Equals(p.Id, invoice.ProfilId, StringComparison.OrdinalIgnoreCase));
                    if (profile != null && profile.HasAbweichendeDaten && !string.IsNullOrWhiteSpace(profile.PayPalMeName))
                    {
                        return profile.PayPalMeName.Trim();
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(praxis?.PayPalMeName)) return praxis.PayPalMeName.Trim();
            return (invoice?.Snapshot_PayPalMeName ?? string.Empty).Trim();
        }

        private static string ComputeInvoiceHash(InvoiceEntity i)
        {
            // The hash covers every field that changes the PDF or the payment state. Changing a
            // payment, a reminder level or the modification time forces a re-upload. Only the
            // first 24 hex characters (96 bits) are kept, lowercased.
            string raw = $"{i.Id}|{i.RechnungsNummer}|{i.ModifiedAt.Ticks}|{i.SummeBrutto:F2}|{i.BetragBezahlt:F2}|{i.ZahlungsDatum?.Ticks ?? 0L}|{i.IsCanceled}|{i.ReminderLevel}";
            byte[] data = System.Text.Encoding.UTF8.GetBytes(raw);
            byte[] hash = System.Security.Cryptography.SHA256.HashData(data);
            return Convert.ToHexString(hash).Substring(0, 24).ToLowerInvariant();
        }

        private static string SanitizePdfFileName(string? invoiceNumber)
        {
            string s = string.IsNullOrWhiteSpace(invoiceNumber) ? "Rechnung" : invoiceNumber.Trim();
            // Invalid file-name characters and spaces become "_". An empty number becomes
            // "Rechnung".
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Replace(' ', '_');
        }

        private static async Task<List<string>> SyncInvoicePdfsAsync(
            IDatabaseService db, string lic, string sessionId,
            PatientEntity patient, List<CompanionOpenInvoiceDto> targets,
            Dictionary<string, string> syncedHashes)
        {
            var availableIds = new List<string>();
            // Without a session, license or targets, nothing is uploaded and no invoice is marked
            // available.
            if (db == null || string.IsNullOrWhiteSpace(lic) || string.IsNullOrWhiteSpace(sessionId) || targets == null || targets.Count == 0) return availableIds;

            List<InvoiceEntity>? allInvoices = null;
            foreach (var dto in targets)
            {
                if (string.IsNullOrWhiteSpace(dto.InvoiceId)) continue;
                // The server already holds a PDF with the same content hash, so it is marked
                // available without being regenerated or uploaded.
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
                    // Invoices are loaded once, and only if at least one PDF needs uploading.
                    allInvoices ??= await db.GetInvoicesForPatientAsync(patient.Id);
                    var inv = allInvoices?.FirstOrDefault(x => string.Equals(x.Id, dto.InvoiceId, StringComparison.OrdinalIgnoreCase));
                    if (inv == null) continue;

                    var items = await db.GetInvoiceItemsAsync(inv.Id) ?? new List<InvoiceItemEntity>();
                    // A unique temp name keeps parallel runs from overwriting each other's files.
                    tmpPath = Path.Combine(Path.GetTempPath(), $"nd_bginv_{Guid.NewGuid():N}.pdf");

                    var gen = new PdfGenerationService(db);
                    await gen.GeneratePdfFromDataAsync(inv, patient, items, tmpPath, false, false);

                    // A missing or empty PDF is skipped, and the invoice is not marked available.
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
                    // Only a confirmed upload makes the invoice available in the portal.
                    if (doc != null && doc.RootElement.TryGetProperty("Success", out var ok) && ok.GetBoolean()) availableIds.Add(inv.Id);
                }
                catch { }
                finally
                {
                    // The temp file is removed whether or not the upload succeeded. A failed
                    // delete is ignored.
                    if (!string.IsNullOrEmpty(tmpPath) && File.Exists(tmpPath)) { try { File.Delete(tmpPath); } catch { } }
                }
            }
            return availableIds;
        }
    }
}
