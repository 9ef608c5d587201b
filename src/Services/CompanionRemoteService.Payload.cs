/*
 * Builds the data sent to patient companion links and talks to the companion server.
 * ResolvePracticeAccentHex, GetCompactLogoBase64 and the practice name fallbacks give each payload
 * the practice branding. BuildPayload turns a plan's items into time-slotted entries.
 * BuildPayloadFromSession instead copies an already stored session.
 * ResolveNextAppointmentTextAsync scans individual appointments and group course participations
 * for the earliest upcoming date and turns it into German text. PostAsync sends form-encoded
 * actions to the API and retries once with a refreshed token. The logo helper shares two static
 * cache fields across calls, so repeated payloads for an unchanged logo file skip re-reading and
 * re-encoding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services;

/// <summary>Serververwaltete Begleiter-Links.</summary>
public static partial class CompanionRemoteService
{
    private const string ApiUrl = "https://companion.service.example/begleiter_api.php";
    /// <summary>
    /// BuildLink appends the session id to this base without any escaping.
    /// </summary>
    private const string LinkBase = "https://companion.service.example/begleiter.php?t=";

    public const string NoteCategory = "BegleiterLink";

    public static string BuildLink(string sessionId) => LinkBase + sessionId;

    /// <summary>
    /// A new list is created on every call, so a caller can change the returned list without
    /// affecting later defaults.
    /// </summary>
    public static List<string> GetDefaultDiaryCategories() => new() { "⚡ Energie & Antrieb", "😴 Schlafqualität", "🌿 Bauchgefühl / Verdauung" };

    /// <summary>
    /// The upper bound of GetInt32 is exclusive, so the result lies between 100000 and 999999 and
    /// always has six digits.
    /// </summary>
    public static string GenerateRandomPin()
        => RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Profil-Akzentfarbe für Begleiter (QR, Links, Geräte) = wie App „Kennfarben & Stil“ / PDF-Theme.
    /// </summary>
    public static string ResolvePracticeAccentHex(PracticeSettingsModel settings)
    {
        // Sources are tried in order: a non-default PdfColor, then a known UiColorTheme other than
        // Green, then a non-default ColorCompanyName, and finally PdfColor again. For example,
        // PdfColor "#3A5A40" with theme "Ocean" yields "#0369A1". Both hex paths go through
        // NormalizeHexColor with "#3A5A40" as its fallback.
        if (settings is null)
            return "#3A5A40";
        if (!string.IsNullOrWhiteSpace(settings.PdfColor) &&
            !string.Equals(settings.PdfColor.Trim(), "#3A5A40", StringComparison.OrdinalIgnoreCase))
            return NormalizeHexColor(settings.PdfColor, "#3A5A40");
        if (!string.IsNullOrWhiteSpace(settings.UiColorTheme) &&
            !string.Equals(settings.UiColorTheme.Trim(), "Green", StringComparison.OrdinalIgnoreCase))
        {
            // Theme names are matched case-sensitively after trimming. An unknown name maps to
            // null and falls through to the company colour check.
            var ui = settings.UiColorTheme.Trim() switch
            {
                "Mint" => "#0D9488",
                "Ocean" => "#0369A1",
                "Terracotta" => "#B45339",
                "Berry" => "#7A284D",
                "Pink" => "#AD1457",
                "Purple" => "#5B21B6",
                "Gray" => "#374151",
                "Slate" => "#B4864D",
                "BlackGold" => "#B8860B",
                _ => null
            };
            if (ui is not null)
                return ui;
        }
        if (!string.IsNullOrWhiteSpace(settings.ColorCompanyName) &&
            !string.Equals(settings.ColorCompanyName.Trim(), "#3A5A40", StringComparison.OrdinalIgnoreCase))
            return NormalizeHexColor(settings.ColorCompanyName, "#3A5A40");
        // This line is reached when every source is empty or equals the default, so the result
        // rests on NormalizeHexColor with the default fallback.
        return NormalizeHexColor(settings.PdfColor, "#3A5A40");
    }

    public static PracticeSettingsModel LoadDefaultPraxis()
    {
        // The settings file is looked up in the roaming application data folder under a
        // "PraxismanagerV2" subfolder.
        var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
        if (File.Exists(p))
        {
            try
            {
                // Property names are matched case-insensitively. A null root or a missing Praxis
                // section yields a fresh model. Read and parse errors are swallowed by the empty
                // catch, and the method then falls back to the defaults below.
                var root = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(p), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                return root?.Praxis ?? new PracticeSettingsModel();
            }
            catch { }
        }
        return new PracticeSettingsModel();
    }

    /// <summary>
    /// Returns the logo as base64, or an empty string when the path is blank, the file is missing,
    /// the file is empty or over 5,000,000 bytes, or any step throws.
    /// </summary>
    private static string GetCompactLogoBase64(string logoPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath)) return string.Empty;
            var fi = new FileInfo(logoPath);
            if (fi.Length <= 0 || fi.Length > 5_000_000) return string.Empty;

            // The key combines path, size and last write time, so editing or replacing the file
            // forces a re-encode. Only one entry is kept, so switching between two logo paths
            // re-reads the file each time.
            var cacheKey = $"{logoPath}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
            if (string.Equals(_cachedLogoCacheKey, cacheKey, StringComparison.Ordinal))
                return _cachedLogoBase64 ?? string.Empty;

            byte[] sourceBytes = File.ReadAllBytes(logoPath);
            byte[] bytes = sourceBytes;
            // Kleine Dateien unverändert lassen (keine Re-Encode/Rescale-Kosten).
            if (sourceBytes.Length > 25_000)
            {
                try
                {
                    using var ms = new MemoryStream(sourceBytes);
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // With only the decode width set, WPF scales the height proportionally. OnLoad
                    // caching reads the pixels before the memory stream is disposed at the end of
                    // the block, and Freeze makes the bitmap immutable.
                    bitmap.DecodePixelWidth = 240;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                    using var outMs = new MemoryStream();
                    encoder.Save(outMs);
                    var reduced = outMs.ToArray();
                    // The PNG is used only when it is actually smaller. A 30,000-byte JPEG that
                    // re-encodes to a 45,000-byte PNG keeps its original bytes.
                    if (reduced.Length > 0 && reduced.Length < sourceBytes.Length)
                        bytes = reduced;
                }
                catch
                {
                    // Ursprungsbytes bleiben erhalten.
                }
            }

            // Base64 output is 4 characters per 3 bytes, so the 700,000-byte limit means about
            // 933,336 characters at most. Larger images are cached and returned as empty.
            var encoded = bytes.Length <= 700_000 ? Convert.ToBase64String(bytes) : string.Empty;
            _cachedLogoCacheKey = cacheKey;
            _cachedLogoBase64 = encoded;
            return encoded;
        }
        catch { return string.Empty; }
    }

    /// <summary>Vollständiger Session-Payload für API-Session.</summary>
    public static CompanionPayload BuildPayload(
        PatientEntity patient,
        PlanData plan,
        PracticeSettingsModel praxis,
        IEnumerable<LabMeasurementColumn>? labCols = null,
        IEnumerable<LabParameterRow>? labRows = null,
        List<string>? customDiaryCategories = null,
        string? nextAppointmentText = null)
    {
        // The practice name falls back to the owner name and then to "Naturheilpraxis". The
        // closing text falls back to the affiliate text. Custom diary categories are copied into a
        // new list.
        var logo = GetCompactLogoBase64(praxis.LogoPath);
        var p = new CompanionPayload
        {
            PraxisName = string.IsNullOrWhiteSpace(praxis.PraxisName) ? (praxis.Inhaber ?? "Naturheilpraxis") : praxis.PraxisName,
            AccentColor = ResolvePracticeAccentHex(praxis),
            LogoBase64 = logo,
            PatientFirstName = patient.Vorname ?? string.Empty,
            PlanTitle = string.IsNullOrWhiteSpace(plan.Title) ? "Therapieplan" : plan.Title,
            Einleitungstext = plan.Einleitungstext ?? string.Empty,
            Schlusstext = string.IsNullOrWhiteSpace(plan.Schlusstext) ? (plan.AffiliateText ?? string.Empty) : plan.Schlusstext,
            NextAppointmentText = nextAppointmentText ?? string.Empty,
            DiaryCategories = customDiaryCategories != null && customDiaryCategories.Count > 0 ? new(customDiaryCategories) : GetDefaultDiaryCategories()
        };

        // The counter is increased before untitled items are skipped, so ids keep the plan
        // position. If item 3 has no title, the next item still gets "i4_…".
        int seq = 0;
        foreach (var pi in plan.Items)
        {
            seq++;
            var title = pi.Title ?? string.Empty;
            if (string.IsNullOrWhiteSpace(title)) continue;
            // Dosierung is preferred over Subtitle. Both the split test and the fallback entry use
            // this text.
            var dosis = string.IsNullOrWhiteSpace(pi.Dosierung) ? pi.Subtitle ?? string.Empty : pi.Dosierung;
            var hint = RezeptItem.RemoveDuplicateLines(pi.Description ?? string.Empty, dosis);
            var link = pi.Link ?? string.Empty;
            // An empty ItemType counts as medication. Any other type, or a category containing
            // "Ordnung" or "Hausaufgabe", disables splitting by time of day.
            bool isMedication = string.IsNullOrWhiteSpace(pi.ItemType) || string.Equals(pi.ItemType, "Medication", StringComparison.OrdinalIgnoreCase);
            bool isNoSplit = (pi.Kategorie ?? string.Empty).Contains("Ordnung", StringComparison.OrdinalIgnoreCase)
                             || (pi.Kategorie ?? string.Empty).Contains("Hausaufgabe", StringComparison.OrdinalIgnoreCase)
                             || !isMedication;

            // The bool result is ignored. Only the four slot outputs, the unit and the timing text
            // are inspected afterwards.
            RezeptItem.TryParseDosierungDetails(dosis, out var m, out var mi, out var a, out var na, out var unit, out var timing);
            // If parsing yields morning "1", noon "0", evening "1", night empty and unit "Tbl.",
            // two entries "i{seq}_mo" and "i{seq}_ab" with dose "1 Tbl." are added. No "_all"
            // entry is added for that item.
            if (!isNoSplit && (IsPositiveSchemaPart(m) || IsPositiveSchemaPart(mi) || IsPositiveSchemaPart(a) || IsPositiveSchemaPart(na)))
            {
                var unitSuffix = string.IsNullOrWhiteSpace(unit) ? "" : " " + unit;
                // The timing and the hint are joined with " · " when both are present. Otherwise
                // whichever is present is used.
                var infoLine = !string.IsNullOrWhiteSpace(timing) && !string.IsNullOrWhiteSpace(hint) ? timing + " · " + hint : !string.IsNullOrWhiteSpace(timing) ? timing : hint;
                
                if (IsPositiveSchemaPart(m)) p.Items.Add(new CompanionPlanItemDto { Id = $"i{seq}_mo", TimeSlot = "Morgens", Title = title, DoseText = m + unitSuffix, HintText = infoLine, Link = link });
                if (IsPositiveSchemaPart(mi)) p.Items.Add(new CompanionPlanItemDto { Id = $"i{seq}_mi", TimeSlot = "Mittags", Title = title, DoseText = mi + unitSuffix, HintText = infoLine, Link = link });
                if (IsPositiveSchemaPart(a)) p.Items.Add(new CompanionPlanItemDto { Id = $"i{seq}_ab", TimeSlot = "Abends", Title = title, DoseText = a + unitSuffix, HintText = infoLine, Link = link });
                if (IsPositiveSchemaPart(na)) p.Items.Add(new CompanionPlanItemDto { Id = $"i{seq}_na", TimeSlot = "Nachts", Title = title, DoseText = na + unitSuffix, HintText = infoLine, Link = link });
                continue;
            }

            // Kein sinnvolles Schema-Muster oder strikt "No Split" (z.B. Hausaufgabe/Ordnung): als einen Punkt behandeln (ganzer Text als Dosierung).
            string fallbackTimeSlot = isNoSplit ? "Allgemein" : DetectTimeSlotFromText(dosis + " " + hint);
            p.Items.Add(new CompanionPlanItemDto
            {
                Id = $"i{seq}_all",
                TimeSlot = fallbackTimeSlot,
                Title = title,
                DoseText = dosis,
                HintText = hint,
                Link = link
            });
        }

        return p;
    }

    public static CompanionPayload BuildPayloadFromSession(
        PatientEntity patient,
        CompanionSessionInfo session,
        PracticeSettingsModel praxis)
    {
        // Copies the already stored session instead of recomputing items. Each list is copied into
        // a new list, so the payload and the session do not share list instances; the elements
        // themselves are not cloned.
        var logo = GetCompactLogoBase64(praxis.LogoPath);
        var p = new CompanionPayload
        {
            PraxisName = string.IsNullOrWhiteSpace(praxis.PraxisName) ? (praxis.Inhaber ?? "Naturheilpraxis") : praxis.PraxisName,
            AccentColor = ResolvePracticeAccentHex(praxis),
            LogoBase64 = logo,
            PatientFirstName = patient.Vorname ?? string.Empty,
            PlanTitle = string.IsNullOrWhiteSpace(session.PlanTitle) ? "Therapieplan" : session.PlanTitle,
            Einleitungstext = session.Einleitungstext ?? string.Empty,
            Schlusstext = session.Schlusstext ?? string.Empty,
            NextAppointmentText = session.NextAppointmentText ?? string.Empty,
            DiaryCategories = session.DiaryCategories != null && session.DiaryCategories.Count > 0
                ? new(session.DiaryCategories)
                : GetDefaultDiaryCategories(),
            Items = session.Items != null ? new(session.Items) : new(),
            PassCards = session.PassCards != null ? new(session.PassCards) : new(),
            OpenInvoices = session.OpenInvoices != null ? new(session.OpenInvoices) : new(),
            PastInvoices = session.PastInvoices != null ? new(session.PastInvoices) : new(),
            AvailableInvoiceIds = session.AvailableInvoiceIds != null ? new(session.AvailableInvoiceIds) : new(),
            PatientId = string.IsNullOrWhiteSpace(session.PatientId) ? (patient?.Id ?? string.Empty) : session.PatientId,
            BookingUrl = session.BookingUrl ?? string.Empty,
            PortalOrigin = session.PortalOrigin ?? string.Empty,
            CanRedeemPassCardsOnline = session.CanRedeemPassCardsOnline,
            BookingDefaultMode = session.BookingDefaultMode ?? string.Empty,
            BookingPrefill = session.BookingPrefill,
            UpcomingAppointments = session.UpcomingAppointments != null ? new(session.UpcomingAppointments) : new()
        };

        return p;
    }

    /// <summary>
    /// Null counts as excluded. An appointment is also excluded when its notes contain "[LINK:" or
    /// its external event id starts with "NOBLOCK_" or "IMPORT_", ignoring case.
    /// </summary>
    private static bool IsInternalBlockerOrImport(AppointmentEntity? a)
    {
        if (a == null) return true;
        // 1. Ausschluss durch Link-Tag
        if (!string.IsNullOrEmpty(a.Notizen) && a.Notizen.Contains("[LINK:", StringComparison.Ordinal)) return true;
        // 2. Ausschluss durch externe Import-Kennung
        if (!string.IsNullOrEmpty(a._LegacyGoogleEventId))
        {
            if (a._LegacyGoogleEventId.StartsWith("NOBLOCK_", StringComparison.OrdinalIgnoreCase) ||
                a._LegacyGoogleEventId.StartsWith("IMPORT_", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Collects course sessions keyed by calendar day, and the first session added for a day wins.
    /// The order is the primary appointment, then non-proposal child appointments, then the
    /// additional dates from the options. The result keeps only sessions starting at or after now
    /// whose day is not cancelled, sorted by start.
    /// </summary>
    private static List<(DateTime Start, DateTime End)> ResolveActiveFutureCourseSessions(
        AppointmentEntity primaryAppt,
        List<AppointmentEntity> childAppts,
        CoursePortalOptionsModel? opts,
        HashSet<string> stornoDates,
        DateTime now)
    {
        var byDate = new Dictionary<string, (DateTime Start, DateTime End)>(StringComparer.Ordinal);
        void AddSession(DateTime st, DateTime en)
        {
            var key = st.ToString("yyyy-MM-dd");
            if (!byDate.ContainsKey(key))
                byDate[key] = (st, en);
        }

        AddSession(primaryAppt.StartTime, primaryAppt.EndTime);
        if (childAppts != null)
        {
            foreach (var ch in childAppts)
            {
                if (ch != null && !ch.IsProposal)
                    AddSession(ch.StartTime, ch.EndTime);
            }
        }

        if (opts != null && opts.IsMultiDayCourse && opts.AdditionalSessions != null)
        {
            var pTod = primaryAppt.StartTime.TimeOfDay;
            // If the primary appointment has no positive duration, additional sessions default to
            // one hour after the primary start time.
            var pEnd = primaryAppt.EndTime > primaryAppt.StartTime
                ? primaryAppt.EndTime.TimeOfDay
                : pTod.Add(TimeSpan.FromHours(1));

            foreach (var sd in opts.AdditionalSessions)
            {
                if (sd == null || string.IsNullOrWhiteSpace(sd.DateIso)) continue;
                if (!DateTime.TryParseExact(sd.DateIso.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                    continue;

                var tS = pTod;
                // Start and end times that are missing or unparsable fall back to the primary's
                // time of day or end. The other fields of the same date are still used.
                if (!string.IsNullOrWhiteSpace(sd.StartTime) && TimeSpan.TryParse(sd.StartTime.Trim(), CultureInfo.InvariantCulture, out var parsedTs))
                    tS = parsedTs;

                var tE = pEnd;
                if (!string.IsNullOrWhiteSpace(sd.EndTime) && TimeSpan.TryParse(sd.EndTime.Trim(), CultureInfo.InvariantCulture, out var parsedTe))
                    tE = parsedTe;

                var st = day.Date.Add(tS);
                var en = day.Date.Add(tE);
                // An additional session with start "18:00" and end "17:00" would end before it
                // begins, so it is set to 19:00.
                if (en <= st)
                    en = st.AddHours(1);

                AddSession(st, en);
            }
        }

        // Cancelled dates are compared in the same "yyyy-MM-dd" form used for the day keys.
        return byDate.Values.Where(x => x.Start >= now && !stornoDates.Contains(x.Start.ToString("yyyy-MM-dd")))
                             .OrderBy(x => x.Start)
                             .ToList();
    }

    public static async Task<string> ResolveNextAppointmentTextAsync(IDatabaseService db, string patientId)
    {
        try
        {
            // The 30-minute grace period keeps an appointment that began shortly ago as the "next"
            // one. The same cutoff is later passed to the course session filter.
            var cutoff = DateTime.Now.AddMinutes(-30);
            var appts = await db.GetAppointmentsForPatientAsync(patientId) ?? new();
            // Only individual appointments are considered here: proposals, group courses and
            // internal blockers or imports are dropped. Group courses are handled through
            // participations below.
            DateTime? earliest = appts
                .Where(a => a != null && !a.IsProposal && !a.IsGroupCourse && !IsInternalBlockerOrImport(a) && a.StartTime >= cutoff)
                .Select(a => (DateTime?)a.StartTime)
                .OrderBy(dt => dt)
                .FirstOrDefault();

            var allParts = await db.GetAllAppointmentParticipantsAsync() ?? new();
            if (allParts.Count > 0)
            {
                var patient = await db.GetPatientAsync(patientId);
                var patEmail = (patient?.Email ?? string.Empty).Trim();
                var allAppts = await db.GetAllAppointmentsAsync() ?? new();

                // Both lookups ignore case in ids. A duplicate appointment id keeps the last
                // appointment read.
                var byId = new Dictionary<string, AppointmentEntity>(StringComparer.OrdinalIgnoreCase);
                var childrenByPrimary = new Dictionary<string, List<AppointmentEntity>>(StringComparer.OrdinalIgnoreCase);
                foreach (var appt in allAppts)
                {
                    if (appt == null || string.IsNullOrWhiteSpace(appt.Id)) continue;
                    byId[appt.Id] = appt;
                    // Children are indexed only from group courses whose options name a primary
                    // course appointment. The id is trimmed to match the lookup below.
                    if (appt.IsGroupCourse && !string.IsNullOrWhiteSpace(appt.CourseOptionsJson))
                    {
                        var opts = CoursePortalOptionsModel.FromJson(appt.CourseOptionsJson);
                        if (!string.IsNullOrWhiteSpace(opts.PrimaryCourseAppointmentId))
                        {
                            var primaryId = opts.PrimaryCourseAppointmentId.Trim();
                            if (!childrenByPrimary.TryGetValue(primaryId, out var children))
                            {
                                children = new List<AppointmentEntity>();
                                childrenByPrimary[primaryId] = children;
                            }
                            children.Add(appt);
                        }
                    }
                }

                foreach (var part in allParts)
                {
                    if (part == null || string.Equals(part.Status, "Storniert", StringComparison.OrdinalIgnoreCase)) continue;
                    // A participation belongs to the patient by id or, when the patient has an
                    // email, by a trimmed case-insensitive email match. Cancelled participations
                    // are skipped above.
                    bool isPatient = string.Equals(part.PatientId, patientId, StringComparison.OrdinalIgnoreCase)
                                     || (!string.IsNullOrWhiteSpace(patEmail) && string.Equals(part.ParticipantEmail?.Trim(), patEmail, StringComparison.OrdinalIgnoreCase));
                    if (!isPatient || string.IsNullOrWhiteSpace(part.AppointmentId)) continue;
                    if (!byId.TryGetValue(part.AppointmentId, out var course) || course.IsProposal) continue;

                    var courseOpts = CoursePortalOptionsModel.FromJson(course.CourseOptionsJson);
                    var courseId = course.Id ?? string.Empty;
                    // A booking on a child session is redirected to its primary, so all sessions
                    // of the course are evaluated. A proposal primary drops the participation.
                    if (!string.IsNullOrWhiteSpace(courseOpts.PrimaryCourseAppointmentId) &&
                        byId.TryGetValue(courseOpts.PrimaryCourseAppointmentId.Trim(), out var primary))
                    {
                        course = primary;
                        courseId = primary.Id ?? string.Empty;
                        if (course.IsProposal) continue;
                        courseOpts = CoursePortalOptionsModel.FromJson(course.CourseOptionsJson);
                    }

                    // Cancelled session days are read per participation from its notes. One
                    // participant's cancellations do not affect another's.
                    var stornoDates = AppointmentParticipantEntity.ParseCancelledSessionDates(part.Notes);
                    childrenByPrimary.TryGetValue(courseId, out var courseChildren);
                    var sessions = ResolveActiveFutureCourseSessions(course, courseChildren ?? new List<AppointmentEntity>(), courseOpts, stornoDates, cutoff);
                    // The first session is the earliest because the list is sorted. It replaces
                    // the current candidate only when it is strictly earlier.
                    if (sessions.Count > 0 && (!earliest.HasValue || sessions[0].Start < earliest.Value))
                        earliest = sessions[0].Start;
                }
            }

            if (earliest.HasValue)
                return earliest.Value.ToString("dddd, dd.MM.yyyy 'um' HH:mm 'Uhr'", new CultureInfo("de-DE"));
        }
        catch { }
        return string.Empty;
    }

    private static bool IsPositiveSchemaPart(string? val)
    {
        if (string.IsNullOrWhiteSpace(val)) return false;
        var trim = val.Trim();
        // Only the exact trimmed values "0", "-", "0,0" and "0.0" count as no dose. Values such as
        // "0,5" or "½" count as a dose.
        return trim != "0" && trim != "-" && trim != "0,0" && trim != "0.0";
    }

    private static string DetectTimeSlotFromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "Allgemein";
        // "nüchtern" counts as morning and "schlafen" as night. Matching is substring-based and
        // ignores case.
        bool isMorning = text.Contains("morgens", StringComparison.OrdinalIgnoreCase) || text.Contains("nüchtern", StringComparison.OrdinalIgnoreCase);
        bool isNoon = text.Contains("mittags", StringComparison.OrdinalIgnoreCase);
        bool isEvening = text.Contains("abends", StringComparison.OrdinalIgnoreCase);
        bool isNight = text.Contains("schlafen", StringComparison.OrdinalIgnoreCase) || text.Contains("nachts", StringComparison.OrdinalIgnoreCase);

        int count = (isMorning ? 1 : 0) + (isNoon ? 1 : 0) + (isEvening ? 1 : 0) + (isNight ? 1 : 0);
        // Text naming several times, such as "morgens und abends", or none at all, yields
        // "Allgemein".
        if (count != 1) return "Allgemein";

        if (isMorning) return "Morgens";
        if (isNoon) return "Mittags";
        if (isEvening) return "Abends";
        if (isNight) return "Nachts";
        return "Allgemein";
    }

    /// <summary>
    /// Sends the action, license and token as multipart form fields, plus any extra fields. The
    /// returned JsonDocument belongs to the caller, who must dispose it. HTTP and JSON parse errors
    /// propagate because nothing here catches them.
    /// </summary>
    private static async Task<JsonDocument?> PostAsync(string action, string lic, Dictionary<string, string>? fields = null)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The first attempt uses the current token and the second a refreshed one. A null
            // token is sent as an empty field.
            string token = attempt == 0
                ? await AppLicenseManager.GetAnamneseTokenAsync() ?? ""
                : await AppLicenseManager.RefreshAnamneseTokenAsync() ?? "";

            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(action), "action");
            form.Add(new StringContent(lic), "lic");
            form.Add(new StringContent(token), "token");
            if (fields != null)
                foreach (var kv in fields)
                    form.Add(new StringContent(kv.Value ?? ""), kv.Key);
            var res = await Http.PostAsync(ApiUrl, form);
            var js = await res.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(js);
            // Only the first attempt can retry, and only when the response Code is
            // "TOKEN_REQUIRED". The second response is returned whatever it contains.
            if (attempt == 0 && doc.RootElement.TryGetProperty("Code", out var cEl) && string.Equals(cEl.GetString(), "TOKEN_REQUIRED", StringComparison.OrdinalIgnoreCase))
            {
                // The rejected document is disposed before retrying because it is not returned.
                doc.Dispose();
                continue;
            }
            return doc;
        }
        return null;
    }
}
