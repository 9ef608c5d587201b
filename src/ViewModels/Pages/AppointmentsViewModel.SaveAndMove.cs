/*
 * Saves an appointment from the editor fields and moves an appointment by drag and drop, as part
 * of AppointmentsViewModel. SaveAppointmentAsync first checks the license, the patient or title,
 * and the times. It then loads or creates the entity and rebuilds its Notizen from the editor's
 * free text plus the log and bracket tags carried over from the stored notes. After applying
 * course or patient data and choosing a Google target calendar, it saves to the database and to
 * the in-memory list _allAppointmentEntities, then mirrors to Google on a background task
 * serialized by _cloudSyncLock. MoveAppointmentAsync shifts start and end while keeping the
 * duration and hands off to SaveMovedAppointmentAsync. Both paths end with
 * NotifyAppointmentMovedAsync, which receives the old start time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using PraxismanagerV2.Services;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using PraxismanagerV2.Views.Pages;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AppointmentsViewModel : ObservableObject
    {
        /// <summary>
        /// The CommunityToolkit RelayCommand attribute generates a SaveAppointmentCommand for this
        /// method. Every validation failure shows a snackbar and returns before anything is
        /// written.
        /// </summary>
        [RelayCommand]
        private async Task SaveAppointmentAsync()
        {
            // The license check comes first, so nothing is changed or saved in read mode.
            if (!AppLicenseManager.IsLicenseValid()) { _snackbar.Show("Lese-Modus", "Deine Lizenz ist abgelaufen. Termine können nicht gespeichert werden.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4)); return; }
            // A typed but unpicked name is resolved by an exact, case-insensitive DisplayName
            // match, and the first match wins. With no match, SelectedPatient stays null and the
            // title-only rule below applies.
            if (SelectedPatient == null && !string.IsNullOrWhiteSpace(SearchPatientText))
            {
                SelectedPatient = Patients.FirstOrDefault(p => p.DisplayName.Equals(SearchPatientText, StringComparison.OrdinalIgnoreCase));
            }

            // True only when editing an appointment whose stored PatientId is "PORTAL" and no
            // patient is chosen. Such an appointment may be saved without a patient or title and
            // keeps "PORTAL" as its PatientId later.
            bool isUnassignedPortalEdit = !string.IsNullOrEmpty(EditingAppointmentId)
                && _editingDisplayModel?.Appointment?.PatientId == "PORTAL"
                && SelectedPatient == null;
            // Group courses always need a title. Other appointments need a patient, the portal
            // case, or a title.
            if (NewApptIsGroupCourse)
            {
                if (string.IsNullOrWhiteSpace(NewApptTitle))
                {
                    _snackbar.Show("Fehler", "Bitte gib einen Titel für den Workshop / Kurs an.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(3));
                    return;
                }
            }
            else
            {
                if (SelectedPatient == null && !isUnassignedPortalEdit && string.IsNullOrWhiteSpace(NewApptTitle))
                {
                    _snackbar.Show("Fehler", "Bitte Patient auswählen oder einen Titel (für eigene Termine) angeben.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(3));
                    return;
                }
            }
            // Both times must normalize. The canonical text is written back to the editor fields
            // so the UI shows what was actually saved.
            if (!ClockTimeHelper.TryNormalize(NewApptStartTime, out var normalizedStart, out var startTime) ||
                !ClockTimeHelper.TryNormalize(NewApptEndTime, out var normalizedEnd, out var endTime))
            {
                _snackbar.Show("Fehler", "Uhrzeit ungültig (Bitte Format HH:mm nutzen).", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(3));
                return;
            }
            NewApptStartTime = normalizedStart;
            NewApptEndTime = normalizedEnd;

            // Both times sit on the same date, so an overnight range such as 23:00 to 01:00 gives
            // endDt <= startDt and is rejected.
            DateTime startDt = NewApptDate.Date + startTime;
            DateTime endDt = NewApptDate.Date + endTime;
            if (endDt <= startDt)
            {
                _snackbar.Show("Ungültige Uhrzeit", "Die Endzeit muss nach der Startzeit liegen (z.B. von 14:00 bis 15:00 Uhr).", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(4));
                return;
            }

            // Stays null for new appointments. When set, it is the database copy used to recover
            // notes, the meeting tag and course options.
            AppointmentEntity? existingOriginal = null;

            // Wenn bearbeitet wird, so bleibt die ID gleich
            AppointmentEntity appt;
            if (!string.IsNullOrEmpty(EditingAppointmentId))
            {
                // Wir laden das Original DIREKT und vollständig aus der Datenbank,
                // um zu sehen, welcher PatientId es vorher gehört hat.
                var allAppts = await _db.GetAllAppointmentsAsync();
                // The whole table is read here just to find the stored version of the edited
                // appointment.
                existingOriginal = allAppts.FirstOrDefault(a => a.Id == EditingAppointmentId);

                var cached = _allAppointmentEntities.FirstOrDefault(a => a.Id == EditingAppointmentId);
                // The cached instance is preferred so the list entry and the saved object are the
                // same object. If neither copy exists, a fresh entity keeps the edited Id.
                appt = cached ?? existingOriginal ?? new AppointmentEntity { Id = EditingAppointmentId };
            }
            else
            {
                // The "N" format gives 32 hex digits without hyphens.
                appt = new AppointmentEntity { Id = Guid.NewGuid().ToString("N") };
            }

            // Notes normally come from the cached entity. If that copy lacks the log marker but
            // the database copy has it, the database notes are used so the log is not lost.
            string notes = appt.Notizen ?? "";
            if (existingOriginal != null && !string.IsNullOrWhiteSpace(existingOriginal.Notizen))
            {
                // When the editor holds no hidden meeting tag, the first [MSEVT:…] or [ZMID:…] tag
                // from the stored notes is recovered; it is re-appended below.
                if (string.IsNullOrWhiteSpace(HiddenTeamsLink))
                {
                    var linkMatch = System.Text.RegularExpressions.Regex.Match(existingOriginal.Notizen, @"\[MSEVT:[^\]]+\]|\[ZMID:[^\]]+\]");
                    if (linkMatch.Success) HiddenTeamsLink = linkMatch.Value;
                }
                if (!notes.Contains("--- LOG ---", StringComparison.Ordinal)
                    && existingOriginal.Notizen.Contains("--- LOG ---", StringComparison.Ordinal))
                    notes = existingOriginal.Notizen;
            }

            // The Google ids are captured before any change and are restored further down only if
            // they are non-empty.
            string currentGoogleEventId = appt.GoogleEventId;
            string currentGoogleCalId = appt.GoogleCalendarId;

            // Because Notizen is rebuilt from the free-text field, every machine-readable tag in
            // the old notes is captured here and re-appended later.
            var (existingPreBuffer, existingPostBuffer) = AppointmentBuffers.Parse(notes);
            bool gpriv = notes.Contains("[GPRIV]");
            var gstaffMatch = System.Text.RegularExpressions.Regex.Match(notes, @"\[GSTAFF:[^\]]+\]");
            var csyncMatch = System.Text.RegularExpressions.Regex.Match(notes, @"\[CSYNC:[^\]]+\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var existingReminders = System.Text.RegularExpressions.Regex.Matches(notes, @"\[REMIND:[^\]]*\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var existingAnamneseLinks = System.Text.RegularExpressions.Regex.Matches(notes, @"\[ANAMNESE:[^\]]*\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var existingPostLinks = System.Text.RegularExpressions.Regex.Matches(notes, @"\[LINK:[^\]]*\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // The log block runs from the marker to the end of the notes, with meta tags stripped
            // so tags are not duplicated. It is kept only if text follows the marker; a bare "---
            // LOG ---" is dropped.
            string preservedLog = "";
            int logIdx = notes.IndexOf("--- LOG ---", StringComparison.Ordinal);
            if (logIdx >= 0)
            {
                var logBlock = AppointmentBuffers.StripMetaTagsOnly(notes.Substring(logIdx));
                var logPayload = logBlock.StartsWith("--- LOG ---", StringComparison.Ordinal)
                    ? logBlock.Substring("--- LOG ---".Length).Trim() : logBlock.Trim();
                if (!string.IsNullOrWhiteSpace(logPayload))
                    preservedLog = logBlock;
            }

            // Raum/Besitzer auflösen (kann false liefern bei abgebrochener Kollisions-Auflösung).
            if (!ApplyRoomAndOwner(appt, isEdit: !string.IsNullOrEmpty(EditingAppointmentId)))
                return;
            // Read after ApplyRoomAndOwner but before StartTime is overwritten below. For new
            // appointments it is default(DateTime); NotifyAppointmentMovedAsync receives it at the
            // end.
            var oldStartEdit = string.IsNullOrEmpty(EditingAppointmentId)
                ? default(DateTime)
                : appt.StartTime;

            if (NewApptIsGroupCourse)
            {
                // A row without PrimaryCourseAppointmentId is the primary session. Only for that
                // row is the session suffix stripped from the title and the service text.
                bool isPrimarySessionRow = string.IsNullOrWhiteSpace(NewApptCourseOptions?.PrimaryCourseAppointmentId);
                if (isPrimarySessionRow)
                    NewApptTitle = StripCourseSessionSuffix(NewApptTitle);
                // Course appointments never carry a patient.
                appt.PatientId = string.Empty;
                appt.IsGroupCourse = true;
                // Math.Max keeps the capacity at least 1 whatever ParseMaxParticipants returns. 8
                // is the value passed as its fallback.
                appt.MaxParticipants = Math.Max(1, ParseMaxParticipants(NewApptMaxParticipantsText, 8));
                appt.PublishCourseOnline = NewApptPublishCourseOnline;
                appt.CoursePrice = ParseFlexibleDecimal(NewApptCoursePriceText);
                appt.CourseZiffer = (NewApptCourseZiffer ?? string.Empty).Trim();
                // When the service text is blank, the trimmed title is used, or an empty string if
                // the title is null.
                appt.CourseServiceText = !string.IsNullOrWhiteSpace(NewApptCourseServiceText)
                    ? (isPrimarySessionRow
                        ? StripCourseSessionSuffix(NewApptCourseServiceText)
                        : NewApptCourseServiceText.Trim())
                    : NewApptTitle?.Trim() ?? string.Empty;
                appt.CourseDescription = (NewApptCourseDescription ?? string.Empty).Trim();
                appt.IsOnlineCourse = NewApptIsOnlineCourse;

                // Preserve the previously-stored CustomMeetingUrl when the editor doesn't
                // overwrite it.
                if (existingOriginal != null && NewApptIsOnlineCourse
                    && ((NewApptCourseOptions?.CreateTeamsLink ?? false) || (NewApptCourseOptions?.CreateZoomLink ?? false))
                    && string.IsNullOrWhiteSpace(NewApptCourseOptions?.CustomMeetingUrl))
                {
                    // The stored URL is copied only if it is non-empty. NewApptCourseOptions is
                    // created when null so the value reaches the JSON written just below.
                    var prevOpts = CoursePortalOptionsModel.FromJson(existingOriginal.CourseOptionsJson);
                    if (!string.IsNullOrWhiteSpace(prevOpts.CustomMeetingUrl))
                    {
                        NewApptCourseOptions ??= new CoursePortalOptionsModel();
                        NewApptCourseOptions.CustomMeetingUrl = prevOpts.CustomMeetingUrl;
                    }
                }

                // Null options are stored as an empty string.
                appt.CourseOptionsJson = NewApptCourseOptions?.ToJson() ?? string.Empty;
            }
            else
            {
                // The patient id is the selected patient's id, else "PORTAL" for unassigned portal
                // edits, else empty for an own appointment.
                appt.PatientId = SelectedPatient != null ? SelectedPatient.Id : (isUnassignedPortalEdit ? "PORTAL" : "");
                appt.IsGroupCourse = false;
                appt.PublishCourseOnline = false;
                appt.IsOnlineCourse = false;
            }

            appt.LocationId = NewApptLocationId ?? string.Empty;
            appt.StartTime = startDt;
            appt.EndTime = endDt;
            // The title falls back to the patient's display name, then to "Termin".
            appt.Titel = string.IsNullOrWhiteSpace(NewApptTitle)
                ? (SelectedPatient != null ? SelectedPatient.DisplayName : "Termin")
                : NewApptTitle;

            // Hausbesuch-Felder NUR anfassen, wenn die Hausbesuch-Sektion im UI überhaupt
            // sichtbar war (Ultra).
            if (IsUltra)
            {
                // Outside Ultra, the house-call fields keep whatever the loaded entity held.
                appt.IsHouseCall        = NewApptIsHouseCall;
                if (NewApptIsHouseCall)
                {
                    // An empty address is filled from the patient before it is read, so the filled
                    // value is what gets saved.
                    if (string.IsNullOrWhiteSpace(NewApptVisitAddress))
                        FillVisitAddressFromPatient();
                    appt.VisitLocationName  = (NewApptVisitLocationName ?? string.Empty).Trim();
                    appt.VisitAddress       = (NewApptVisitAddress ?? string.Empty).Trim();
                }
                else
                {
                    // Turning the house call off clears the name, the address and the distance.
                    appt.VisitLocationName  = string.Empty;
                    appt.VisitAddress       = string.Empty;
                    appt.EntfernungKm       = 0;
                }
            }

            // Notizen is rebuilt in this order: free text, then the preserved log after a blank
            // line, then the meeting tag, buffer tag, reminders, anamnesis links, LINK tags,
            // GPRIV, GSTAFF and CSYNC, each on its own line.
            string freeNotes = (NewApptNotes ?? "").Trim();
            appt.Notizen = freeNotes;
            if (!string.IsNullOrWhiteSpace(preservedLog))
                appt.Notizen += (string.IsNullOrWhiteSpace(appt.Notizen) ? "" : "\n\n") + preservedLog;

            if (!string.IsNullOrWhiteSpace(HiddenTeamsLink))
                appt.Notizen += (string.IsNullOrWhiteSpace(appt.Notizen) ? "" : "\n") + HiddenTeamsLink;
            // The buffer tag is written only when at least one buffer is above zero.
            if (existingPreBuffer > 0 || existingPostBuffer > 0)
                appt.Notizen = AppointmentBuffers.WithTag(appt.Notizen, existingPreBuffer, existingPostBuffer);
            // Each Contains check skips a tag the user already typed into the free notes, so it is
            // not appended twice.
            foreach (System.Text.RegularExpressions.Match rm in existingReminders)
            {
                if (!appt.Notizen.Contains(rm.Value, StringComparison.OrdinalIgnoreCase))
                    appt.Notizen += (string.IsNullOrWhiteSpace(appt.Notizen) ? "" : "\n") + rm.Value;
            }

            foreach (System.Text.RegularExpressions.Match anMatch in existingAnamneseLinks)
            {
                if (!appt.Notizen.Contains(anMatch.Value, StringComparison.OrdinalIgnoreCase))
                    appt.Notizen += (string.IsNullOrWhiteSpace(appt.Notizen) ? "" : "\n") + anMatch.Value;
            }

            foreach (System.Text.RegularExpressions.Match pmMatch in existingPostLinks)
            {
                if (!appt.Notizen.Contains(pmMatch.Value, StringComparison.OrdinalIgnoreCase))
                    appt.Notizen += (string.IsNullOrWhiteSpace(appt.Notizen) ? "" : "\n") + pmMatch.Value;
            }

            // GPRIV and GSTAFF are checked case-sensitively, while CSYNC, reminders and links are
            // compared ignoring case.
            if (gpriv && !appt.Notizen.Contains("[GPRIV]")) appt.Notizen += (string.IsNullOrWhiteSpace(appt.Notizen) ? "" : "\n") + "[GPRIV]";
            if (gstaffMatch.Success && !appt.Notizen.Contains(gstaffMatch.Value)) appt.Notizen += (string.IsNullOrWhiteSpace(appt.Notizen) ? "" : "\n") + gstaffMatch.Value;
            if (csyncMatch.Success && !appt.Notizen.Contains(csyncMatch.Value, StringComparison.OrdinalIgnoreCase))
                appt.Notizen += (string.IsNullOrWhiteSpace(appt.Notizen) ? "" : "\n") + csyncMatch.Value;
            if (!string.IsNullOrEmpty(currentGoogleEventId))
            {
                appt.GoogleEventId = currentGoogleEventId;
            }

            // Győződjünk meg róla, hogy a tükrözés kalendárium-azonosítója is átmásolódjon
            if (!string.IsNullOrEmpty(currentGoogleCalId))
            {
                appt.GoogleCalendarId = currentGoogleCalId;
            }

            appt.IsProposal = NewApptIsProposal; // Vom UI-Checkbox

            // ✨ Verfalls-Logik für Vorschläge (Standard: 2 Tage / 48 Std.) oder manuell durch Admin gesetzt
            if (appt.IsProposal)
            {
                // An existing expiry is kept on edits. Otherwise the expiry comes from settings,
                // using 48 hours when the setting is not positive: a setting of 0 gives now plus
                // 48h, and 72 gives now plus 72h.
                if (!appt.ProposalExpiryDate.HasValue)
                {
                    var set = GetPraxisSettings();
                    int validityHours = set.ProposalValidityHours > 0 ? set.ProposalValidityHours : 48; // 2 Tage als Fallback
                    appt.ProposalExpiryDate = DateTime.Now.AddHours(validityHours);
                }
            }
            else
            {
                // Turning a proposal into a regular appointment clears any expiry.
                appt.ProposalExpiryDate = null;
            }

            // Falls es ein importierter Google-Termin ist, der jetzt einem Patienten zugewiesen wird,
            // die "IMPORT_" Markierung entfernen, um Löschung vom Raster zu verhindern!
            if (!string.IsNullOrEmpty(appt.PatientId) && !string.IsNullOrEmpty(appt.GoogleEventId) && appt.GoogleEventId.StartsWith("IMPORT_"))
            {
                // Substring(7) removes the seven-character "IMPORT_" prefix, so "IMPORT_abc"
                // becomes "abc".
                appt.GoogleEventId = appt.GoogleEventId.Substring(7);
                appt._LegacyGoogleEventId = "";
            }

            // Google work happens only when the current user has an active connection and the
            // appointment belongs to that user's external sync.
            bool hasGoogleConnection = GoogleCalendarService.HasActiveConnectionForCurrentUser()
                && BelongsToCurrentUserExternalSync(appt);
            string? targetCalId = "";
            string? googleDeleteEventId = null;
            string googleTitle = "";
            string googleDesc = "";
            bool hasPatient = !string.IsNullOrEmpty(appt.PatientId);

            // The default "Immer" applies unless a calendar config supplies BlockOnline.
            string blockMode = "Immer";
            if (hasGoogleConnection)
            {
                try
                {
                    // The editor's chosen writable calendar wins; otherwise the service's write
                    // calendar is used.
                    targetCalId = HasWritableGoogleCalendars && !string.IsNullOrWhiteSpace(SelectedGoogleCalendarId)
                        ? SelectedGoogleCalendarId : _googleCalendar.GetWriteCalendar();
                    // "__NONE__" turns mirroring off. Any existing event id is remembered for
                    // deletion in the background task, and the stored ids are cleared.
                    if (targetCalId == "__NONE__")
                    {
                        if (!string.IsNullOrEmpty(appt.GoogleEventId))
                        {
                            googleDeleteEventId = appt.GoogleEventId.Replace("IMPORT_", "");
                            appt.GoogleEventId = "";
                        }
                        appt.GoogleCalendarId = "__NONE__";
                        appt._LegacyGoogleEventId = "";
                    }
                    else if (!string.IsNullOrWhiteSpace(targetCalId))
                    {
                        // Syncing to a real calendar removes a CSYNC:NONE or CSYNC:GOOGLE tag left
                        // from an earlier setting.
                        if (!string.IsNullOrEmpty(appt.Notizen) && System.Text.RegularExpressions.Regex.IsMatch(appt.Notizen, @"\[CSYNC:(?:NONE|GOOGLE:[^\]]+)\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            appt.Notizen = System.Text.RegularExpressions.Regex.Replace(appt.Notizen, @"\s*\[CSYNC:(?:NONE|GOOGLE:[^\]]+)\]", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
                        }
                        var calConfig = _googleCalendar.GetCalendarConfig(targetCalId);
                        blockMode = calConfig?.BlockOnline ?? "Immer";
                        // In Ultra, the calendar's default room and owner fill only empty fields.
                        // A private calendar adds [GPRIV] and falls back to the current user as
                        // owner; a non-private calendar removes the tag.
                        if (AppSession.IsUltra && calConfig != null)
                        {
                            if (!string.IsNullOrEmpty(calConfig.DefaultRoomId) && string.IsNullOrEmpty(appt.RoomId))
                                appt.RoomId = calConfig.DefaultRoomId;
                            if (!string.IsNullOrEmpty(calConfig.DefaultOwnerUserId) && string.IsNullOrEmpty(appt.OwnerUserId))
                                appt.OwnerUserId = calConfig.DefaultOwnerUserId;

                            bool hasGpriv = (appt.Notizen ?? "").Contains("[GPRIV]");
                            if (calConfig.IsPrivate && !hasGpriv)
                            {
                                appt.Notizen += "\n[GPRIV]";
                                if (string.IsNullOrEmpty(appt.OwnerUserId))
                                    appt.OwnerUserId = AppSession.CurrentUser?.Id ?? "";
                            }
                            else if (!calConfig.IsPrivate && hasGpriv)
                            {
                                appt.Notizen = System.Text.RegularExpressions.Regex.Replace(appt.Notizen ?? "", @"\s*\[GPRIV\]", "");
                            }
                        }

                        var patientObj = SelectedPatient ?? Patients.FirstOrDefault(p => p.Id == appt.PatientId);

                        bool isAnon = IsGoogleAnonymized();
                        // Patient appointments get titles and descriptions built with the
                        // anonymization setting. Other appointments use the title, prefixed
                        // "[Vorschlag] " for proposals, and the free notes.
                        googleTitle = hasPatient ? BuildPatientGoogleTitle(appt, patientObj, isAnon)
                            : (appt.IsProposal ? "[Vorschlag] " + appt.Titel : appt.Titel);
                        googleDesc = hasPatient ? BuildPatientGoogleDescription(appt, patientObj, freeNotes, isAnon)
                            : freeNotes;

                        // Patientless appointments store the event id with the "IMPORT_" prefix
                        // and patient appointments store it raw. For example, "abc" without a
                        // patient becomes "IMPORT_abc".
                        if (!string.IsNullOrEmpty(appt.GoogleEventId))
                        {
                            string rawId = appt.GoogleEventId.StartsWith("IMPORT_")
                                ? appt.GoogleEventId.Substring(7) : appt.GoogleEventId;
                            appt.GoogleEventId = hasPatient ? rawId : $"IMPORT_{rawId}";
                        }
                        appt.GoogleCalendarId = targetCalId;

                        // In Ultra, a patientless appointment on a calendar whose blockMode is
                        // "Nie" gets a NOBLOCK_ marker holding the raw event id; all other cases
                        // clear the marker.
                        if (AppSession.IsUltra && !string.IsNullOrEmpty(appt.GoogleEventId))
                        {
                            appt._LegacyGoogleEventId = (!hasPatient && blockMode == "Nie")
                                ? $"NOBLOCK_{appt.GoogleEventId.Replace("IMPORT_", "")}"
                                : "";
                        }
                        else
                        {
                            appt._LegacyGoogleEventId = "";
                        }
                    }
                }
                catch { }
            }

            // True only when creating a new multi-day course with at least one additional session
            // and booking mode OPEN_SERIES.
            bool isOpenCourseSeriesCreation = string.IsNullOrEmpty(EditingAppointmentId)
                && appt.IsGroupCourse
                && NewApptCourseOptions != null
                && NewApptCourseOptions.IsMultiDayCourse
                && NewApptCourseOptions.AdditionalSessions != null
                && NewApptCourseOptions.AdditionalSessions.Count > 0
                && string.Equals(NewApptCourseOptions.CourseSeriesBookingMode, "OPEN_SERIES", StringComparison.OrdinalIgnoreCase);

            List<CourseSessionDateItem>? openSeriesAdditional = null;
            var openSeriesGroupId = string.Empty;
            // The sessions are copied before the options are cleared. The primary then becomes a
            // single-day course, and every session shares the new CSER_ group id through the same
            // CourseOptionsJson.
            if (isOpenCourseSeriesCreation && NewApptCourseOptions != null)
            {
                openSeriesGroupId = "CSER_" + Guid.NewGuid().ToString("N");
                openSeriesAdditional = NewApptCourseOptions.AdditionalSessions.ToList();
                NewApptCourseOptions.IsMultiDayCourse = false;
                NewApptCourseOptions.AdditionalSessions = new List<CourseSessionDateItem>();
                NewApptCourseOptions.CourseSeriesGroupId = openSeriesGroupId;
                NewApptCourseOptions.CourseSeriesBookingMode = "OPEN_SERIES";
                appt.CourseOptionsJson = NewApptCourseOptions.ToJson();
            }

            // The primary is saved before the extra sessions are created.
            await _db.SaveAppointmentAsync(appt);

            // The cache entry is replaced in place when present, otherwise added, so the refresh
            // below sees the saved state.
            var idx = _allAppointmentEntities.FindIndex(a => a.Id == appt.Id);
            if (idx >= 0)
            {
                _allAppointmentEntities[idx] = appt;
            }
            else
            {
                _allAppointmentEntities.Add(appt);
            }

            if (isOpenCourseSeriesCreation && openSeriesAdditional != null)
            {
                var defStart = appt.StartTime.TimeOfDay;
                // Because validation made end later than start, this is normally the real length:
                // 14:00 to 15:30 gives 1:30. The one-hour value applies only if end is not after
                // start.
                var defDuration = (appt.EndTime > appt.StartTime ? appt.EndTime.TimeOfDay : defStart.Add(TimeSpan.FromHours(1))) - defStart;
                foreach (var ex in openSeriesAdditional)
                {
                    // Sessions with no entry, a blank or non yyyy-MM-dd date, or the primary's own
                    // date are skipped.
                    if (ex == null || string.IsNullOrWhiteSpace(ex.DateIso)) continue;
                    if (!DateTime.TryParseExact(ex.DateIso.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dDate)) continue;
                    if (dDate.Date == appt.StartTime.Date) continue;

                    // Missing times fall back to the primary's start. An end that is missing or
                    // not after the start becomes start plus the default duration, clamped to the
                    // same day.
                    TimeSpan exStart = ClockTimeHelper.TryParseClockTime(ex.StartTime, out var exS) ? exS : defStart;
                    TimeSpan exEnd = ClockTimeHelper.TryParseClockTime(ex.EndTime, out var exE) && exE > exStart ? exE : ClockTimeHelper.AddClampedSameDay(exStart, defDuration);

                    // Each standalone session copies the course data, notes, location, room, owner
                    // and house-call fields, but no Google ids.
                    var standaloneCourse = new AppointmentEntity
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        PatientId = string.Empty,
                        Titel = appt.Titel,
                        StartTime = dDate.Date + exStart,
                        EndTime = dDate.Date + exEnd,
                        Notizen = appt.Notizen,
                        IsGroupCourse = true,
                        MaxParticipants = appt.MaxParticipants,
                        PublishCourseOnline = appt.PublishCourseOnline,
                        CoursePrice = appt.CoursePrice,
                        CourseZiffer = appt.CourseZiffer,
                        CourseServiceText = appt.CourseServiceText,
                        CourseDescription = appt.CourseDescription,
                        IsOnlineCourse = appt.IsOnlineCourse,
                        CourseOptionsJson = appt.CourseOptionsJson,
                        LocationId = appt.LocationId,
                        RoomId = appt.RoomId,
                        OwnerUserId = appt.OwnerUserId,
                        IsHouseCall = appt.IsHouseCall,
                        VisitLocationName = appt.VisitLocationName,
                        VisitAddress = appt.VisitAddress,
                        EntfernungKm = appt.EntfernungKm,
                    };
                    await _db.SaveAppointmentAsync(standaloneCourse);
                    _allAppointmentEntities.Add(standaloneCourse);
                }
            }
            else if (appt.IsGroupCourse && NewApptCourseOptions != null && string.IsNullOrWhiteSpace(NewApptCourseOptions.PrimaryCourseAppointmentId))
            {
                // Primary course rows that are not open-series creation have their linked sessions
                // handled by SyncMultiDayCourseLinkedSessionsAsync.
                await SyncMultiDayCourseLinkedSessionsAsync(appt, NewApptCourseOptions, true);
            }

            // Erst schließen, dann Refresh.
            CancelEdit();

            // Lokales UI sofort aktualisieren
            await RefreshCalendarsAsync(false, false, false, _allAppointmentEntities);

            // Hintergrund-Synchronisation mit Google Calendar (NICHT blockierend!)
            if (hasGoogleConnection)
            {
                // The task runs after the editor has closed and works on the captured appt and
                // strings. It either deletes the remembered event, or creates or updates the event
                // on the target calendar.
                _ = Task.Run(async () =>
                {
                    // The lock keeps this sync from overlapping with other cloud sync work and is
                    // released in finally.
                    await _cloudSyncLock.WaitAsync();
                    try
                    {
                        if (!string.IsNullOrEmpty(googleDeleteEventId))
                        {
                            try { await _googleCalendar.DeleteEventAsync(googleDeleteEventId); } catch { }
                        }
                        else if (!string.IsNullOrWhiteSpace(targetCalId) && targetCalId != "__NONE__")
                        {
                            if (string.IsNullOrEmpty(appt.GoogleEventId))
                            {
                                // A new event id is stored with the same IMPORT_ and NOBLOCK_
                                // rules as above, and the appointment is saved a second time so
                                // the id persists.
                                string? newEvtId = await _googleCalendar.CreateBlockedEventAsync(
                                    appt.StartTime, appt.EndTime, googleTitle, googleDesc, targetCalId);

                                if (!string.IsNullOrEmpty(newEvtId))
                                {
                                    appt.GoogleEventId = hasPatient ? newEvtId : $"IMPORT_{newEvtId}";
                                    if (AppSession.IsUltra)
                                        appt._LegacyGoogleEventId = (!hasPatient && blockMode == "Nie")
                                            ? $"NOBLOCK_{newEvtId}" : "";
                                    await _db.SaveAppointmentAsync(appt);
                                }
                            }
                            else
                            {
                                // Updates always use the raw id without the "IMPORT_" prefix.
                                string evtId = appt.GoogleEventId.StartsWith("IMPORT_")
                                    ? appt.GoogleEventId.Substring(7) : appt.GoogleEventId;
                                await _googleCalendar.UpdateEventAsync(
                                    evtId, appt.StartTime, appt.EndTime, googleTitle, googleDesc, targetCalId);
                            }
                        }
                    }
                    catch { }
                    finally { _cloudSyncLock.Release(); }
                });
            }

            // ✨ UI-Refresh: Falls der aktuell geöffnete Patient geändert wurde, Patient-View refreshen!
            var patientsVm = App.Services.GetRequiredService<PatientsViewModel>();
            // The patient page reloads only when it shows the patient this appointment belongs to.
            if (patientsVm.SelectedPatient != null && patientsVm.SelectedPatient.Id == appt.PatientId)
            {
                await patientsVm.LoadDataCommand.ExecuteAsync(null);
            }

            // The success message appears while the Google task may still be running.
            _snackbar.Show("Gespeichert", "Termin wurde erfolgreich im Kalender eingetragen.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Checkmark24), TimeSpan.FromSeconds(3));
            await NotifyAppointmentMovedAsync(appt, oldStartEdit);
        }

        public async Task MoveAppointmentAsync(AppointmentDisplayModel model, DateTime newStartTime)
        {
            // Drag and drop follows the same license gate as saving.
            if (!AppLicenseManager.IsLicenseValid()) { _snackbar.Show("Lese-Modus", "Deine Lizenz ist abgelaufen. Drag & Drop ist deaktiviert.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4)); return; }
            // External mirror entries are ignored silently.
            if (model.IsExternal) return; // Google-Spiegel sind read-only

            if (model.Appointment.IsAbgerechnet)
            {
                _snackbar.Show("Gesperrt", "Abgerechnete Termine können nicht mehr verschoben werden. Storniere zuerst die Rechnung.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24), TimeSpan.FromSeconds(4));
                return;
            }

            // When editing is refused, the calendars are redrawn so the dragged item snaps back;
            // null is passed when the cache is empty.
            if (!EnsureCanEdit(model, showInfo: true))
            {
                await RefreshCalendarsAsync(false, false, false,
                    _allAppointmentEntities.Count > 0 ? _allAppointmentEntities : null);
                return;
            }

            // The duration is kept, so 10:00 to 10:45 dropped at 13:00 becomes 13:00 to 13:45. The
            // entity is changed in place before it is saved.
            TimeSpan duration = model.Appointment.EndTime - model.Appointment.StartTime;
            var oldStartMoved = model.Appointment.StartTime;
            model.Appointment.StartTime = newStartTime;
            model.Appointment.EndTime = newStartTime + duration;

            await SaveMovedAppointmentAsync(model);
            await NotifyAppointmentMovedAsync(model.Appointment, oldStartMoved);
        }

    }
}
