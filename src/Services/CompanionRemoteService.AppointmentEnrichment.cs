/*
 * Builds the patient's list of upcoming appointments for the companion payload, and fills the
 * next-appointment text when none is set. A first pass over all appointments indexes them by id
 * and groups group-course sessions under the primary course id named in their course options. A
 * second pass keeps the patient's future single appointments and works out cancel and reschedule
 * deadlines and links. A third pass over course participants adds one entry per booked course,
 * deduplicated per primary course and booking. The entries are then sorted by start time and
 * written to the payload.
 */
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.ViewModels.Pages;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace PraxismanagerV2.Services
{
    public static partial class CompanionRemoteService
    {
        /// <summary>
        /// Callers may pass allAppts to save a database read; null makes the method load them
        /// itself. patEntity and praxis may be null; a null praxis gives 24-hour deadlines, no
        /// service overrides and no reschedule links.
        /// </summary>
        public static async Task EnrichPayloadWithAppointmentsAsync(CompanionPayload payload, string patientId, PatientEntity patEntity, List<AppointmentEntity>? allAppts, IDatabaseService db, PracticeSettingsModel praxis, string bookingSlug)
        {
            // An exception ends the enrichment without rethrowing; UpcomingAppointments is only
            // assigned after both passes have finished.
            try
            {
                // One local timestamp is used for the future filter and every deadline check, so
                // all comparisons agree.
                var now = DateTime.Now;
                var de = new CultureInfo("de-DE");
                // Trimmed patient email; when it is empty, portal bookings and course participants
                // can match only by patient id.
                string email = (patEntity?.Email ?? string.Empty).Trim();

                if (allAppts == null)
                {
                    allAppts = await db.GetAllAppointmentsAsync();
                    allAppts ??= new List<AppointmentEntity>();
                }

                // Negative settings are clamped to 0, and 0 means no deadline, because the checks
                // below treat hours <= 0 as always allowed.
                int standardCancelHours = Math.Max(0, praxis?.OnlineBooking?.CancelDeadlineHours ?? 24);
                int standardRescheduleHours = Math.Max(0, praxis?.OnlineBooking?.RescheduleDeadlineHours ?? 24);
                bool onlineBookingActive = praxis?.OnlineBooking?.IsActive == true;
                // Services are later matched by name inside the appointment title to pick
                // per-service deadlines.
                var bookingServices = praxis?.OnlineBooking?.Services?.ToList() ?? new List<BookingService>();

                // Ids compare case-insensitively; with duplicate ids, the last appointment seen
                // wins.
                var appointmentById = new Dictionary<string, AppointmentEntity>(StringComparer.OrdinalIgnoreCase);
                // Maps a primary course id to the group-course appointments whose options point to
                // it; sessions B and C naming primary "A" give "A" -> [B, C].
                var impactedSessionsByPrimaryId = new Dictionary<string, List<AppointmentEntity>>(StringComparer.OrdinalIgnoreCase);
                foreach (var candidate in allAppts)
                {
                    if (candidate == null || string.IsNullOrWhiteSpace(candidate.Id)) continue;
                    appointmentById[candidate.Id] = candidate;
                    if (!candidate.IsGroupCourse || string.IsNullOrWhiteSpace(candidate.CourseOptionsJson)) continue;
                    var options = CoursePortalOptionsModel.FromJson(candidate.CourseOptionsJson);
                    if (string.IsNullOrWhiteSpace(options.PrimaryCourseAppointmentId)) continue;
                    string primaryId = options.PrimaryCourseAppointmentId.Trim();
                    if (!impactedSessionsByPrimaryId.TryGetValue(primaryId, out var impacted))
                    {
                        impacted = new List<AppointmentEntity>();
                        impactedSessionsByPrimaryId[primaryId] = impacted;
                    }
                    impacted.Add(candidate);
                }

                var upcoming = new List<CompanionAppointmentDto>();

                // 1) Patient-Einzeltermine
                foreach (var a in allAppts)
                {
                    // Proposals, group courses and internal blockers or imports never appear as
                    // single appointments; courses enter the list only through participant rows.
                    if (a == null || a.IsProposal || a.IsGroupCourse || IsInternalBlockerOrImport(a)) continue;
                    // Appointments that have already started are left out.
                    if (a.StartTime < now) continue;

                    // Matches the patient id directly, or a booking stored under the "PORTAL" id
                    // whose notes carry the patient's email on the "E-Mail:" line.
                    bool matchesPatient =
                        string.Equals(a.PatientId, patientId, StringComparison.OrdinalIgnoreCase) ||
                        (string.Equals(a.PatientId, "PORTAL", StringComparison.OrdinalIgnoreCase) &&
                         !string.IsNullOrWhiteSpace(email) &&
                         string.Equals(ExtractNoteLineValue(a.Notizen, "E-Mail:"), email, StringComparison.OrdinalIgnoreCase));

                    if (!matchesPatient) continue;

                    // A title with an online code or an "Online:" prefix counts as online-booked
                    // when cleaning the title, but only a code yields links and sets
                    // IsOnlineBooked.
                    string onlineCode = ExtractOnlineCode(a.Titel);
                    bool hasOnlineCode = !string.IsNullOrWhiteSpace(onlineCode);
                    bool isOnlineBooked = hasOnlineCode ||
                                          (!string.IsNullOrWhiteSpace(a.Titel) && a.Titel.TrimStart().StartsWith("Online:", StringComparison.OrdinalIgnoreCase));
                    string cleanTitle = CleanAppointmentTitle(a.Titel, isOnlineBooked);

                    // The first service whose name appears in the cleaned title wins, so with
                    // overlapping names the order of the services decides.
                    var service = bookingServices.FirstOrDefault(s => s != null
                        && !string.IsNullOrWhiteSpace(s.Name)
                        && cleanTitle.Contains(s.Name, StringComparison.OrdinalIgnoreCase));

                    int cancelHours = service != null && service.OverrideCancelDeadline
                        ? Math.Max(0, service.CustomCancelDeadlineHours)
                        : standardCancelHours;
                    int rescheduleHours = service != null && service.OverrideRescheduleDeadline
                        ? Math.Max(0, service.CustomRescheduleDeadlineHours)
                        : standardRescheduleHours;

                    // Example: start Friday 10:00 with cancelHours 24 is allowed while now <=
                    // Thursday 10:00; at Thursday 10:01 it is blocked and the blocked reason is
                    // filled.
                    bool cancelAllowed = cancelHours <= 0 || now <= a.StartTime.AddHours(-cancelHours);
                    bool rescheduleAllowed = rescheduleHours <= 0 || now <= a.StartTime.AddHours(-rescheduleHours);

                    string cancelUrl = string.Empty;
                    string rescheduleUrl = string.Empty;
                    // Links need both an online code and a booking slug, and rescheduling also
                    // needs online booking to be active; both values are URL-escaped.
                    if (hasOnlineCode && !string.IsNullOrWhiteSpace(bookingSlug))
                    {
                        if (cancelAllowed)
                        {
                            cancelUrl = $"https://buchung.praxisportal.example/cancel?id={Uri.EscapeDataString(onlineCode!)}&s={Uri.EscapeDataString(bookingSlug)}&embed=begleiter";
                        }
                        if (rescheduleAllowed && onlineBookingActive)
                        {
                            rescheduleUrl = $"https://buchung.praxisportal.example/reschedule?id={Uri.EscapeDataString(onlineCode!)}&s={Uri.EscapeDataString(bookingSlug)}&embed=begleiter";
                        }
                    }

                    // CanCancel and CanReschedule follow whether a link was built, so a missing
                    // code and a passed deadline both give false, while the blocked reasons
                    // reflect only the deadline.
                    upcoming.Add(new CompanionAppointmentDto
                    {
                        Id = a.Id ?? string.Empty,
                        ParticipantId = string.Empty,
                        Kind = "appointment",
                        Title = cleanTitle,
                        StartIso = a.StartTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                        EndIso = a.EndTime > a.StartTime ? a.EndTime.ToString("yyyy-MM-ddTHH:mm:ss") : string.Empty,
                        DateText = a.StartTime.ToString("dddd, dd.MM.yyyy", de),
                        TimeText = a.EndTime > a.StartTime ? $"{a.StartTime:HH:mm} – {a.EndTime:HH:mm} Uhr" : $"{a.StartTime:HH:mm} Uhr",
                        Status = "Gebucht",
                        IsOnlineBooked = hasOnlineCode,
                        OnlineCode = onlineCode,
                        CanCancel = !string.IsNullOrWhiteSpace(cancelUrl),
                        CanReschedule = !string.IsNullOrWhiteSpace(rescheduleUrl),
                        CancelDeadlineHours = cancelHours,
                        RescheduleDeadlineHours = rescheduleHours,
                        CancelBlockedReason = cancelAllowed ? string.Empty : $"Online-Stornierung nur bis {FormatDeadlineHours(cancelHours)} vor Terminbeginn möglich.",
                        RescheduleBlockedReason = rescheduleAllowed ? string.Empty : $"Online-Verschiebung nur bis {FormatDeadlineHours(rescheduleHours)} vor Terminbeginn möglich.",
                        CancelUrl = cancelUrl,
                        RescheduleUrl = rescheduleUrl
                    });
                }

                // 2) Kurs-Teilnehmer
                var participants = await db.GetAllAppointmentParticipantsAsync();
                // A null participant list is treated as empty.
                participants ??= new List<AppointmentParticipantEntity>();
                // Keys are "primaryId|bookingToken", or "primaryId|participantId" when there is no
                // token; two rows for sessions of course "A" with token "T1" both give "A|T1" and
                // produce one entry.
                var emittedCourseSlots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var p in participants)
                {
                    if (p == null) continue;
                    // Cancelled participations are skipped, while waiting-list entries are kept.
                    if (string.Equals(p.Status, "Storniert", StringComparison.OrdinalIgnoreCase)) continue;

                    // Unlike single appointments, the email match here does not require the
                    // "PORTAL" patient id.
                    bool matchesPatient =
                        string.Equals(p.PatientId, patientId, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(email) &&
                         string.Equals(p.ParticipantEmail?.Trim(), email, StringComparison.OrdinalIgnoreCase));

                    if (!matchesPatient || string.IsNullOrWhiteSpace(p.AppointmentId)) continue;
                    // Participants whose appointment is unknown or a proposal are skipped.
                    if (!appointmentById.TryGetValue(p.AppointmentId, out var course) || course.IsProposal) continue;

                    var courseOptions = CoursePortalOptionsModel.FromJson(course.CourseOptionsJson);
                    string primaryAppointmentId = course.Id ?? string.Empty;
                    // A booked session that points to a known primary is replaced by that primary
                    // for id, title and options; a primary that is a proposal drops the
                    // participant. If the primary id is unknown, the session itself acts as the
                    // primary.
                    if (!string.IsNullOrWhiteSpace(courseOptions.PrimaryCourseAppointmentId) &&
                        appointmentById.TryGetValue(courseOptions.PrimaryCourseAppointmentId.Trim(), out var primaryCourse))
                    {
                        course = primaryCourse;
                        primaryAppointmentId = primaryCourse.Id ?? string.Empty;
                        if (course.IsProposal) continue;
                        courseOptions = CoursePortalOptionsModel.FromJson(course.CourseOptionsJson);
                    }

                    string bookingToken = (p.BookingToken ?? string.Empty).Trim();
                    string slotKey = $"{primaryAppointmentId}|{(string.IsNullOrEmpty(bookingToken) ? p.Id : bookingToken)}";
                    // Add returns false for a key already emitted, which skips the duplicate.
                    if (!emittedCourseSlots.Add(slotKey)) continue;

                    // Session dates this participant has cancelled are read from the notes and
                    // passed on, so those sessions are excluded.
                    var cancelledSessionKeys = AppointmentParticipantEntity.ParseCancelledSessionDates(p.Notes);
                    impactedSessionsByPrimaryId.TryGetValue(primaryAppointmentId, out var impacted);

                    // Linked sessions default to an empty list when the primary has none; with no
                    // remaining sessions, the participant gets no entry.
                    var activeSessions = ResolveActiveFutureCourseSessions(
                        course,
                        impacted ?? new List<AppointmentEntity>(),
                        courseOptions,
                        cancelledSessionKeys,
                        now);

                    if (activeSessions.Count == 0) continue;

                    // The first resolved session becomes the main date and the rest become
                    // AdditionalDates.
                    var first = activeSessions[0];
                    bool isWaiting = string.Equals(p.Status, "Warteliste", StringComparison.OrdinalIgnoreCase);
                    // The course option wins when it is set; when both it and the practice setting
                    // are unset, partial cancellation is off.
                    bool allowPartialFromCourse =(courseOptions.AllowPartialCourseCancellation
                        ?? praxis?.OnlineBooking?.AllowPartialCourseCancellation) == true;
                    // Waiting-list participants have no deadline, so cancelling is always allowed
                    // for them.
                    int cancelHours = isWaiting ? 0 : standardCancelHours;
                    // Example: 24 hours with partial cancellation, sessions Monday 18:00 and
                    // Wednesday 18:00, now Tuesday 12:00 gives allowed, since the Wednesday
                    // deadline is Tuesday 18:00; without partial cancellation only Monday counts,
                    // so it is blocked.
                    bool cancelAllowed =
                        cancelHours <= 0 ||
                        (allowPartialFromCourse && activeSessions.Count > 1
                            ? activeSessions.Any(x => now <= x.Start.AddHours(-cancelHours))
                            : now <= first.Start.AddHours(-cancelHours));

                    // Course cancel links use the participant's booking token instead of a title
                    // code; courses get no reschedule link.
                    string cancelUrl = (!string.IsNullOrWhiteSpace(bookingToken) && !string.IsNullOrWhiteSpace(bookingSlug) && cancelAllowed)
                        ? $"https://buchung.praxisportal.example/cancel?id={Uri.EscapeDataString(bookingToken)}&s={Uri.EscapeDataString(bookingSlug)}&embed=begleiter"
                        : string.Empty;

                    var additionalDates = new List<string>();
                    for (int i = 1; i < activeSessions.Count; i++)
                    {
                        var s = activeSessions[i];
                        additionalDates.Add(s.End > s.Start
                            ? $"{s.Start:dd.MM.yyyy} · {s.Start:HH:mm}–{s.End:HH:mm} Uhr"
                            : $"{s.Start:dd.MM.yyyy} · {s.Start:HH:mm} Uhr");
                    }

                    // Id is the primary course id, and ParticipantId identifies the booking row
                    // used for cancelling.
                    upcoming.Add(new CompanionAppointmentDto
                    {
                        Id = primaryAppointmentId,
                        ParticipantId = p.Id ?? string.Empty,
                        Kind = "course",
                        Title = !string.IsNullOrWhiteSpace(course.Titel) ? course.Titel.Trim() : "Kurs / Workshop",
                        StartIso = first.Start.ToString("yyyy-MM-ddTHH:mm:ss"),
                        EndIso = first.End > first.Start ? first.End.ToString("yyyy-MM-ddTHH:mm:ss") : string.Empty,
                        DateText = first.Start.ToString("dddd, dd.MM.yyyy", de),
                        TimeText = first.End > first.Start ? $"{first.Start:HH:mm} – {first.End:HH:mm} Uhr" : $"{first.Start:HH:mm} Uhr",
                        Status = string.IsNullOrWhiteSpace(p.Status) ? "Gebucht" : p.Status,
                        IsOnlineBooked = !string.IsNullOrEmpty(bookingToken),
                        OnlineCode = bookingToken,
                        CanCancel = !string.IsNullOrWhiteSpace(cancelUrl),
                        CanReschedule = false,
                        CancelDeadlineHours = cancelHours,
                        RescheduleDeadlineHours = 0,
                        CancelBlockedReason = cancelAllowed ? string.Empty : $"Online-Abmeldung nur bis {FormatDeadlineHours(cancelHours)} vor Kursbeginn möglich.",
                        RescheduleBlockedReason = string.Empty,
                        CancelUrl = cancelUrl,
                        RescheduleUrl = string.Empty,
                        AdditionalDates = additionalDates
                    });
                }

                // Ordinal string order matches time order because the StartIso pattern runs from
                // year down to second in fixed widths.
                upcoming.Sort((x, y) => string.Compare(x.StartIso, y.StartIso, StringComparison.Ordinal));
                payload.UpcomingAppointments = upcoming;

                // Fallback für den Kurztext des nächsten Termins
                if (string.IsNullOrWhiteSpace(payload.NextAppointmentText) && upcoming.Count > 0 &&
                    DateTime.TryParse(upcoming[0].StartIso, out var nextStart))
                {
                    payload.NextAppointmentText = nextStart.ToString("dddd, dd.MM.yyyy 'um' HH:mm 'Uhr'", de);
                }
            }
            catch { }
        }
    }
}
