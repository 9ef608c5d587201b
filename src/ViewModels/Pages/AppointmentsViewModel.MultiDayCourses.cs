/*
 * Saves an edited or moved appointment, and keeps a multi-day course's session list in step with
 * the real follow-up appointments linked to it. SaveMovedAppointmentAsync persists the appointment
 * and replaces its entry in the shared _allAppointmentEntities cache. For a group course it then
 * either updates the matching session on the primary appointment or, if the primary itself moved,
 * resyncs its children. It then refreshes the calendars and pushes the change to Google in the
 * background. BuildResolvedMultiDayCourseSessions turns the primary's AdditionalSessions into
 * date-sorted sessions with normalized times and a chronological rank, and both the one-time
 * repair and SyncMultiDayCourseLinkedSessionsAsync rely on it. Sync reads and writes
 * _allAppointmentEntities directly, so the repair assigns its list to that field before each call
 * and reads it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using System.Net.NetworkInformation;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Services;
using Wpf.Ui.Controls;
using Google.Apis.Calendar.v3;
using ControlAppearance = Wpf.Ui.Controls.ControlAppearance;
using IconElement = Wpf.Ui.Controls.IconElement;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using PraxismanagerV2.Helpers;
namespace PraxismanagerV2.ViewModels.Pages
{
    /// <summary>
    /// Editieren/verschieben/speichern von Terminen.
    /// </summary>
    public partial class AppointmentsViewModel
    {
        // ---------- Termin speichern (gemeinsam genutzt von Save + Move) -----

        public async Task SaveMovedAppointmentAsync(AppointmentDisplayModel model)
        {
            // Without a valid license nothing is saved, refreshed or shown.
            if (!AppLicenseManager.IsLicenseValid()) return;
            if (model.IsExternal) return;
            // When editing is refused, the calendars are redrawn from the cache (passed only when
            // it holds entries), so the item appears again at its stored time.
            if (!EnsureCanEdit(model, false)) { await RefreshCalendarsAsync(false, false, false, _allAppointmentEntities.Count > 0 ? _allAppointmentEntities : null); return; }

            // Move path can save PatientId but intentionally not always every field
            // (depending on interaction source). Clear "IMPORT_" prefix when the import
            // has a real PatientId already, otherwise the import gets picked up again.
            bool hasPatientMove = !string.IsNullOrEmpty(model.Appointment.PatientId);
            // Substring(7) cuts exactly the seven characters of "IMPORT_", e.g. "IMPORT_abc"
            // becomes "abc"; without a PatientId the prefix stays.
            if (hasPatientMove && !string.IsNullOrEmpty(model.Appointment.GoogleEventId)
                && model.Appointment.GoogleEventId.StartsWith("IMPORT_"))
                model.Appointment.GoogleEventId = model.Appointment.GoogleEventId.Substring(7);

            // The same object then replaces the cached entry, so the refresh below shows the new
            // time without reloading; an appointment not found in the cache is not added.
            await _db.SaveAppointmentAsync(model.Appointment);

            int cacheIdx = _allAppointmentEntities.FindIndex(a => a.Id == model.Appointment.Id);
            if (cacheIdx >= 0) _allAppointmentEntities[cacheIdx] = model.Appointment;

            // Kurs-Ableger: Terminzeit (Drag/Resize/Bearbeitung) muss in der Optionsliste des
            // Kurses mitgezogen werden, sonst überschreibt der nächste Reload wieder alte DateIso.
            if (model.Appointment.IsGroupCourse && !string.IsNullOrWhiteSpace(model.Appointment.CourseOptionsJson))
            {
                // A child session's options hold only PrimaryCourseAppointmentId (see the sync
                // below), so a non-empty value means the moved appointment is a follow-up day, not
                // the primary.
                var movedOpts = CoursePortalOptionsModel.FromJson(model.Appointment.CourseOptionsJson!);
                if (!string.IsNullOrWhiteSpace(movedOpts.PrimaryCourseAppointmentId))
                {
                    // The primary is looked up only in the cache; if it is not loaded, its session
                    // list keeps the old date and time.
                    var primaryAppt = _allAppointmentEntities.FirstOrDefault(a =>
                        a != null && string.Equals(a.Id, movedOpts.PrimaryCourseAppointmentId, StringComparison.OrdinalIgnoreCase));
                    if (primaryAppt != null)
                    {
                        var primaryOpts = CoursePortalOptionsModel.FromJson(primaryAppt.CourseOptionsJson);
                        var sess = primaryOpts.AdditionalSessions?.FirstOrDefault(x =>
                            string.Equals(x.LinkedAppointmentId, model.Appointment.Id, StringComparison.OrdinalIgnoreCase));
                        if (sess != null)
                        {
                            // The date uses invariant culture and the times use "HH:mm", e.g. a
                            // move to 14:05–15:35 stores StartTime "14:05" and EndTime "15:35".
                            sess.DateIso = model.Appointment.StartTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            sess.StartTime = model.Appointment.StartTime.ToString("HH:mm");
                            sess.EndTime = model.Appointment.EndTime.ToString("HH:mm");
                            primaryAppt.CourseOptionsJson = primaryOpts.ToJson();
                            // The primary is saved before the resync because the sync rebuilds
                            // every child from these sessions; the moved child may get a new rank
                            // in its title if it now falls before another course day.
                            await _db.SaveAppointmentAsync(primaryAppt);
                            // Mehrtageskurs: Folgetermine nach dem verschobenen Ableger neu abgleichen.
                            await SyncMultiDayCourseLinkedSessionsAsync(primaryAppt, primaryOpts);
                        }
                    }
                }
                else if (movedOpts.IsMultiDayCourse)
                {
                    // Primärtermin wurde verschoben – Folgetermine anpassen.
                    await SyncMultiDayCourseLinkedSessionsAsync(model.Appointment, movedOpts);
                }
            }

            // Cache is already updated with the model, so just regenerate UI collections
            await RefreshCalendarsAsync(false, false, false, _allAppointmentEntities.Count > 0 ? _allAppointmentEntities : null);

            // The confirmation is shown for two seconds, before the background Google push has
            // run.
            _snackbar.Show(
                "Aktualisiert",
                "Terminzeit wurde angepasst.",
                Wpf.Ui.Controls.ControlAppearance.Success,
                new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24, 14),
                TimeSpan.FromSeconds(2));

            // The push runs only when the current user has an active Google connection and the
            // appointment belongs to that user's external sync.
            if (GoogleCalendarService.HasActiveConnectionForCurrentUser() && BelongsToCurrentUserExternalSync(model.Appointment))
            {
                // The patient and the cleaned notes are captured here, before the background task
                // starts, and handed to the push.
                var patMove = Patients.FirstOrDefault(p => p.Id == model.Appointment.PatientId);
                string? cleanNotesCopy = model.CleanNotes;
                // Fire-and-forget: the method returns without waiting, and any failure is only
                // logged through BreadcrumbLogger.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Remove BillingHash so the termin is considered "changed" after a move,
                        // which causes both Google Calendar and Nextcloud to be updated.
                        if (!string.IsNullOrEmpty(model.Appointment.BillingHash))
                        {
                            // The extra save happens only when a hash was present; otherwise the
                            // push goes out directly.
                            model.Appointment.BillingHash = null;
                            await _db.SaveAppointmentAsync(model.Appointment);
                        }
                        // The second argument tells the push whether a matching patient was found.
                        await PushModifiedEventToGoogle(model, patMove != null, patMove, cleanNotesCopy ?? string.Empty);
                    }
                    catch (Exception ex) { BreadcrumbLogger.LogError("Termin-Sync fehlgeschlagen", ex); }
                });
            }
        }

        // ---------- Mehrtageskurs-Sessions (Chronologie + Persistenz-Reparatur) -

        internal static string StripCourseSessionSuffix(string? title)
        {
            // Null, empty or whitespace titles yield an empty string.
            if (string.IsNullOrWhiteSpace(title)) return string.Empty;
            var t = title.Trim();
            // All matches of s_courseSessionSuffixRx are removed from the trimmed title; if
            // nothing is left, the trimmed original is returned, so a title made only of a suffix
            // survives.
            var stripped = s_courseSessionSuffixRx.Replace(t, string.Empty).Trim();
            return string.IsNullOrWhiteSpace(stripped) ? t : stripped;
        }

        /// <summary>Sortierte Folge-Sessions eines Mehrtageskurses (Primär fest an Tag 1).</summary>
        private static List<ResolvedCourseSession> BuildResolvedMultiDayCourseSessions(
            AppointmentEntity primaryAppt, CoursePortalOptionsModel options)
        {
            // A course that is not multi-day, or has no sessions, resolves to an empty list.
            if (!options.IsMultiDayCourse || options.AdditionalSessions == null || options.AdditionalSessions.Count == 0)
                return new List<ResolvedCourseSession>();

            var defaultStart = primaryAppt.StartTime.TimeOfDay;
            // The primary's length is the difference of its times of day, or one hour when the end
            // is not after the start; e.g. 09:00–12:30 gives 3:30.
            var primaryDur = (primaryAppt.EndTime > primaryAppt.StartTime ? primaryAppt.EndTime.TimeOfDay : defaultStart.Add(TimeSpan.FromHours(1))) - defaultStart;

            var drafts = new List<(CourseSessionDateItem Source, DateTime StartDt, DateTime EndDt, string NormStart, string NormEnd)>();
            foreach (var s in options.AdditionalSessions)
            {
                // Sessions with a missing date or one not in "yyyy-MM-dd" are dropped, so the
                // resolved list can be shorter than AdditionalSessions.
                if (s == null || string.IsNullOrWhiteSpace(s.DateIso)) continue;
                if (!DateTime.TryParseExact(s.DateIso.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var sessDate)) continue;
                // A session on the primary's own date is dropped, because that day is the primary
                // itself.
                if (sessDate.Date == primaryAppt.StartTime.Date) continue; // Tag 1 = Primärtermin

                // A missing start falls back to the primary's start time; a missing end, or one
                // not after the start, becomes start plus the primary's length via
                // AddClampedSameDay, e.g. "10:00" with a 3:30 primary gives 13:30.
                var st = ClockTimeHelper.TryParseClockTime(s.StartTime, out var parsedStart) ? parsedStart : defaultStart;
                var et = ClockTimeHelper.TryParseClockTime(s.EndTime, out var parsedEnd) && parsedEnd > st
                    ? parsedEnd
                    : ClockTimeHelper.AddClampedSameDay(st, primaryDur);
                // NormStart and NormEnd are the ClockTimeHelper.Format strings that callers
                // compare with the stored session times to detect changes.
                drafts.Add((s, sessDate.Date + st, sessDate.Date + et, ClockTimeHelper.Format(st), ClockTimeHelper.Format(et)));
            }

            // Sorted by start, then end; OrderBy is stable, so exact ties keep their stored order.
            var orderedDrafts = drafts.OrderBy(x => x.StartDt).ThenBy(x => x.EndDt).ToList();
            var resolved = new List<ResolvedCourseSession>(orderedDrafts.Count);
            for (var i0 = 0; i0 < orderedDrafts.Count; i0++)
            {
                var d = orderedDrafts[i0];
                // The primary takes one rank slot: sessions before it get i0+1, those after get
                // i0+2; e.g. primary on Wednesday with sessions on Monday and Friday gives Monday
                // 1, primary 2, Friday 3.
                var rank = d.StartDt < primaryAppt.StartTime ? i0 + 1 : i0 + 2;
                resolved.Add(new ResolvedCourseSession(d.Source, d.StartDt, d.EndDt, d.NormStart, d.NormEnd, rank));
            }

            return resolved;
        }

        /// <summary>
        /// Repariert bereits gespeicherte Mehrtages-Sessions (falsche Titel „(1. Termin von 1)“, leere Verlinkung),
        /// damit Kalender, Detail-Flyout und der Online-Anmeldelink dieselben Termine zeigen.
        /// </summary>
        internal async Task<List<AppointmentEntity>> RepairMultiDayCourseSessionsIfNeededAsync(
            List<AppointmentEntity> appointments)
        {
            // The flag is set before any work, so the repair runs at most once per view-model
            // lifetime, even if it fails; a null list yields a new empty list.
            if (_multiDayCoursesVerifiedInSession || appointments == null) return appointments ?? new List<AppointmentEntity>();
            _multiDayCoursesVerifiedInSession = true;

            try
            {
                // ToDictionary throws on Ids that are equal ignoring case, which the catch below
                // turns into returning the list unrepaired.
                var byId = appointments
                    .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Id))
                    .ToDictionary(a => a.Id!, a => a!, StringComparer.OrdinalIgnoreCase);

                // This also picks up child sessions; they are skipped in the loop because their
                // options carry PrimaryCourseAppointmentId.
                var multiDayPrimaries = appointments
                    .Where(a => a != null && a.IsGroupCourse && !string.IsNullOrWhiteSpace(a.CourseOptionsJson))
                    .ToList();

                foreach (var primaryAppt in multiDayPrimaries)
                {
                    var primaryOpts = CoursePortalOptionsModel.FromJson(primaryAppt.CourseOptionsJson);
                    if (!string.IsNullOrWhiteSpace(primaryOpts.PrimaryCourseAppointmentId)) continue;
                    if (!primaryOpts.IsMultiDayCourse || primaryOpts.AdditionalSessions == null || primaryOpts.AdditionalSessions.Count == 0) continue;

                    var resolved = BuildResolvedMultiDayCourseSessions(primaryAppt, primaryOpts);
                    // The total counts the primary as well, e.g. two resolved sessions give "von
                    // 3".
                    var total = resolved.Count + 1;

                    var baseTitle = StripCourseSessionSuffix(primaryAppt.Titel);
                    if (string.IsNullOrWhiteSpace(baseTitle)) baseTitle = "Workshop / Kurs";

                    // A fix is needed when sessions were dropped while resolving or the primary's
                    // title still carries a count suffix.
                    var needsFix = resolved.Count != primaryOpts.AdditionalSessions.Count
                        || !string.Equals(primaryAppt.Titel, baseTitle, StringComparison.Ordinal);

                    if (!needsFix)
                    {
                        var activeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (var i = 0; i < resolved.Count; i++)
                        {
                            var r = resolved[i];
                            // Each stored session must already sit in chronological order (the
                            // same object at the same index), hold the normalized times, and link
                            // to a loaded appointment.
                            if (!ReferenceEquals(primaryOpts.AdditionalSessions![i], r.Source)
                                || !string.Equals(r.Source.StartTime, r.NormStart, StringComparison.Ordinal)
                                || !string.Equals(r.Source.EndTime, r.NormEnd, StringComparison.Ordinal)
                                || string.IsNullOrWhiteSpace(r.Source.LinkedAppointmentId)
                                || !byId.TryGetValue(r.Source.LinkedAppointmentId!, out var child))
                            {
                                needsFix = true;
                                break;
                            }

                            activeIds.Add(child.Id);
                            // e.g. base title "Yoga" and rank 2 of 3 gives "Yoga (2. Termin von
                            // 3)"; the child's times must also match exactly.
                            var expectedTitle = $"{baseTitle} ({r.ChronologicalRank}. Termin von {total})";
                            if (!string.Equals(child.Titel, expectedTitle, StringComparison.Ordinal)
                                || child.StartTime != r.StartDt || child.EndTime != r.EndDt)
                            {
                                needsFix = true;
                                break;
                            }
                        }

                        if (!needsFix)
                        {
                            // Other group-course appointments pointing back to this primary but
                            // not linked from its sessions are leftovers; the sync deletes them.
                            var staleOrphans = appointments.Any(a =>
                                a != null && a.IsGroupCourse
                                && a.Id != primaryAppt.Id
                                && !activeIds.Contains(a.Id)
                                && !string.IsNullOrWhiteSpace(a.CourseOptionsJson)
                                && string.Equals(
                                    CoursePortalOptionsModel.FromJson(a.CourseOptionsJson!).PrimaryCourseAppointmentId,
                                    primaryAppt.Id,
                                    StringComparison.OrdinalIgnoreCase));
                            if (staleOrphans) needsFix = true;
                        }
                    }

                    if (!needsFix) continue;

                    // The sync works on _allAppointmentEntities, so the list is handed over and
                    // read back after children were added or removed; byId is rebuilt for the next
                    // primary, while the loop itself runs over its own separate list.
                    _allAppointmentEntities = appointments;
                    await SyncMultiDayCourseLinkedSessionsAsync(primaryAppt, primaryOpts);
                    appointments = _allAppointmentEntities;

                    byId = appointments
                        .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Id))
                        .ToDictionary(a => a.Id!, a => a!, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch
            {
                // still starten auch wenn Reparatur scheitert
            }

            return appointments;
        }

        /// <summary>
        /// Mehrtageskurs: erzeugt für jeden weiteren Kurstag einen echten Termin im Terminkalender
        /// (verknüpft per CoursePortalOptions + Session.LinkedAppointmentId) mit identischen
        /// Dauer-/Funktions-Parametern, liegend nach dem Primärtermin (Tag 1).
        /// </summary>
        private async Task SyncMultiDayCourseLinkedSessionsAsync(
            AppointmentEntity primaryAppt,
            CoursePortalOptionsModel options,
            bool settleObsoleteSessions = true)
        {
            try
            {
                // Holds the ids of children kept in this run; every other appointment pointing to
                // the primary is treated as obsolete afterwards.
                var activeLinkedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool optionsChanged = false;
                bool primaryChanged = false;

                // Basis-Titel ohne alte Zähl-Suffixe – "(1. Termin von 1)" darf nie bleiben.
                var baseTitle = StripCourseSessionSuffix(primaryAppt.Titel);
                // A title made only of whitespace falls back to a generic course title.
                if (string.IsNullOrWhiteSpace(baseTitle)) baseTitle = "Workshop / Kurs";
                if (!string.Equals(primaryAppt.Titel, baseTitle, StringComparison.Ordinal))
                {
                    primaryAppt.Titel = baseTitle;
                    primaryChanged = true;
                }

                // The service text is stripped too, because each child copies it from the primary.
                if (!string.IsNullOrWhiteSpace(primaryAppt.CourseServiceText))
                {
                    var straightService = StripCourseSessionSuffix(primaryAppt.CourseServiceText);
                    if (!string.Equals(primaryAppt.CourseServiceText, straightService, StringComparison.Ordinal))
                    {
                        primaryAppt.CourseServiceText = straightService;
                        primaryChanged = true;
                    }
                }

                var resolved = BuildResolvedMultiDayCourseSessions(primaryAppt, options);
                if (resolved.Count > 0)
                {
                    // A differing count (dropped sessions) or order makes the resolved sources, in
                    // chronological order, the new AdditionalSessions; this also removes undated
                    // sessions and those on the primary's date.
                    if (options.AdditionalSessions == null || options.AdditionalSessions.Count != resolved.Count)
                        optionsChanged = true;
                    else
                    {
                        for (var i = 0; i < resolved.Count; i++)
                        {
                            if (!ReferenceEquals(options.AdditionalSessions[i], resolved[i].Source))
                            {
                                optionsChanged = true;
                                break;
                            }
                        }
                    }

                    if (optionsChanged)
                    {
                        options.AdditionalSessions = resolved.Select(r => r.Source).ToList();
                    }

                    var total = resolved.Count + 1;

                    foreach (var r in resolved)
                    {
                        var sess = r.Source;
                        // Normalized times are written back into the session, so later comparisons
                        // in the repair see no difference.
                        if (!string.Equals(sess.StartTime, r.NormStart, StringComparison.Ordinal))
                        {
                            sess.StartTime = r.NormStart;
                            optionsChanged = true;
                        }
                        if (!string.Equals(sess.EndTime, r.NormEnd, StringComparison.Ordinal))
                        {
                            sess.EndTime = r.NormEnd;
                            optionsChanged = true;
                        }

                        AppointmentEntity? child = null;
                        // A link pointing to no cached appointment is treated like a missing link:
                        // a new child with a fresh GUID ("N" format, 32 hex digits) is created and
                        // the session is relinked.
                        if (!string.IsNullOrWhiteSpace(sess.LinkedAppointmentId))
                            child = _allAppointmentEntities.FirstOrDefault(a => a.Id == sess.LinkedAppointmentId);

                        if (child == null)
                        {
                            child = new AppointmentEntity { Id = Guid.NewGuid().ToString("N") };
                            sess.LinkedAppointmentId = child.Id;
                            optionsChanged = true;
                        }

                        // All these fields are overwritten from the primary on every sync, so
                        // values changed on a child alone do not survive; publishing stays off so
                        // only the primary is offered online.
                        child.Titel = $"{baseTitle} ({r.ChronologicalRank}. Termin von {total})";
                        child.StartTime = r.StartDt;
                        child.EndTime = r.EndDt;
                        child.IsGroupCourse = true;
                        child.PublishCourseOnline = false;
                        child.IsOnlineCourse = primaryAppt.IsOnlineCourse;
                        child.MaxParticipants = primaryAppt.MaxParticipants;
                        child.CoursePrice = primaryAppt.CoursePrice;
                        child.CourseZiffer = primaryAppt.CourseZiffer;
                        child.CourseServiceText = primaryAppt.CourseServiceText;
                        child.CourseDescription = primaryAppt.CourseDescription;
                        child.LocationId = primaryAppt.LocationId;
                        child.RoomId = primaryAppt.RoomId;
                        child.OwnerUserId = primaryAppt.OwnerUserId;
                        child.IsHouseCall = primaryAppt.IsHouseCall;
                        child.VisitLocationName = primaryAppt.VisitLocationName;
                        child.VisitAddress = primaryAppt.VisitAddress;
                        child.EntfernungKm = primaryAppt.EntfernungKm;
                        // The child's options contain only the back-link, which is what marks it
                        // as a child in the save path and the repair.
                        child.CourseOptionsJson = new CoursePortalOptionsModel
                        {
                            PrimaryCourseAppointmentId = primaryAppt.Id
                        }.ToJson();

                        // Each child is saved on its own; the cache entry is replaced, or the
                        // child is appended if it is new.
                        await _db.SaveAppointmentAsync(child);
                        var cacheIdx = _allAppointmentEntities.FindIndex(a => a.Id == child.Id);
                        if (cacheIdx >= 0) _allAppointmentEntities[cacheIdx] = child;
                        else _allAppointmentEntities.Add(child);
                        activeLinkedIds.Add(child.Id);
                    }
                }

                // Obsolete children are group courses pointing to this primary that were not kept
                // above, such as sessions removed from the list or dropped while resolving.
                var obsoleteChildren = _allAppointmentEntities
                    .Where(a =>
                        a.IsGroupCourse
                        && a.Id != primaryAppt.Id
                        && !activeLinkedIds.Contains(a.Id)
                        && !string.IsNullOrWhiteSpace(a.CourseOptionsJson)
                        && string.Equals(
                            CoursePortalOptionsModel.FromJson(a.CourseOptionsJson!).PrimaryCourseAppointmentId,
                            primaryAppt.Id,
                            StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Before deletion the cancelled sessions are settled; e.g. two kept sessions and
                // one obsolete give rankAfterSave 3, total 4 and removedDates as that child's date
                // in "dd.MM.yyyy".
                if (settleObsoleteSessions && obsoleteChildren.Count > 0)
                {
                    var rankAfterSave = Math.Max(1, resolved.Count + 1);
                    var totalAfterCleanup = rankAfterSave + obsoleteChildren.Count;
                    var removedDates = string.Join(", ",
                        obsoleteChildren.OrderBy(c => c.StartTime).Select(c => c.StartTime.ToString("dd.MM.yyyy")));
                    await SettleCancelledCourseSessionsAsync(
                        primaryAppt, options, totalAfterCleanup, rankAfterSave, removedDates);
                }

                foreach (var oldChild in obsoleteChildren)
                {
                    // A failed delete is ignored, yet the entry still leaves the cache, so it
                    // disappears from the view until the next load.
                    try { await _db.DeleteAppointmentAsync(oldChild); }
                    catch { /* ignore */ }
                    _allAppointmentEntities.RemoveAll(a => a.Id == oldChild.Id);
                }

                // The primary is saved once at the end, and only when its title, service text or
                // sessions changed; the options JSON is rewritten only for session changes.
                if (optionsChanged || primaryChanged)
                {
                    if (optionsChanged)
                        primaryAppt.CourseOptionsJson = options.ToJson();
                    await _db.SaveAppointmentAsync(primaryAppt);
                }
            }
            catch
            {
                // nicht-kritisch
            }
        }
    }
}
