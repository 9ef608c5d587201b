/*
 * Runs the appointment popup's commands: open an entry for editing, reset, save, delete, and
 * handle proposals and navigation. EditAppointment fills the NewAppt* fields and the edit state
 * (_editingAppointment, _editingEventIds, _editingAdditionalCalendars); SaveAppointmentAsync reads
 * that state and CancelEdit clears it. So an edit save needs EditAppointment first. Saving runs
 * warnings, a safety dump and an in-memory mutation. It can then prepare and commit a whole series
 * in Google Calendar under a write journal, make one local write, and finally apply the Google
 * edit as a rollbackable operation. IsSaving guards against re-entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Wpf.Ui.Controls;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Services;
using PraxismanagerV2.Core.Data;
using PraxismanagerV2.ViewModels;
using PraxismanagerV2.Helpers;
using Appointment = PraxismanagerV2.Core.Models.AppointmentEntity;
using Patient = PraxismanagerV2.Core.Models.PatientEntity;
using Brush = System.Windows.Media.Brush;
using Color = System.Drawing.Color;
using PraxismanagerV2.Documents;
using PraxismanagerV2.Encounter.Services;
using PraxismanagerV2.Features.Apotheke.ViewModels;
using PraxismanagerV2.Messaging;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Pages;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AppointmentsViewModel : ObservableObject
    {
        /// <summary>
        /// Opens the popup for an existing entry. Waitlist entries get a short prefill and return
        /// early, without the permission checks. All other entries fill every popup field from the
        /// stored record and then run ApplyPermissionChecks.
        /// </summary>
        [RelayCommand]
        private void EditAppointment(AppointmentDisplayModel? model)
        {
            // Without a model that carries an Appointment nothing happens and the popup stays
            // closed.
            if (model?.Appointment == null)
                return;

                    var appointment = model.Appointment;
                    
                    // Handle Waitlist edit
                    if (appointment.Status == "Warteliste")
                    {
                        // Remembers which waitlist entry is being turned into a real appointment.
                        // The status becomes WAITLIST, and the stored Notes serve as both title
                        // and notes, with "Termin" as the title when Notes is null.
                        _waitlistEditTargetId = appointment.Id;
                        NewApptType = "Neuer Termin";
                        NewApptStatus = "WAITLIST";
                        NewApptTitle = appointment.Notes ?? "Termin";
                        NewApptNotes = appointment.Notes ?? string.Empty;
                        NewApptDuration = appointment.Duration;
                        NewApptIsGroupCourse = false;
                        NewApptIsPrivate = false;
                        NewApptIsHouseCall = false;
                        SelectedKalenderExternalId = null;

                        // The flag is raised only while the stored location, calendar and room are
                        // restored and lowered right after, so any prefill tied to it is off just
                        // for these assignments.
                        _suppressGoogleCalendarRoomPrefill = true;
                        // The location tab is switched only in Ultra mode, and only when the
                        // stored LocationId matches a loaded location.
                        if (IsUltra && appointment.LocationId != null) {
                            var loc = Locations.FirstOrDefault(l => l.Id == appointment.LocationId);
                            if (loc != null) SelectedLocationTab = loc;
                        }
                        SelectedGoogleCalendarId = appointment.GoogleCalendarId ?? string.Empty;
                        NewApptRoomId = appointment.RoomId ?? string.Empty;
                        _suppressGoogleCalendarRoomPrefill = false;

                        SearchPatientText = appointment.PatientName ?? string.Empty;

                        // The popup starts on today at 08:00–08:15, whatever ScheduledAt the
                        // waitlist record holds.
                        NewApptDate = DateTime.Now;
                        NewApptStartTime = "08:00";
                        NewApptEndTime = "08:15";

                        IsAppointmentPopupOpen = true;
                        return;
                    }
                    
                    // Look up the appointment in our loaded pool or filtered collection to present in popup
                    var model2 = AppointmentDisplayModels.FirstOrDefault(m => m.Appointment?.Id == appointment.Id) ??
                                 TodaysAppointments.FirstOrDefault(m => m.Appointment?.Id == appointment.Id);
                    // A loaded instance (from the pool or today's list) is preferred as the edit
                    // target. Otherwise the clicked record is used, and its linked calendars and
                    // active event ids are read from the display model.
                    if (model2 != null && model2.Appointment != null)
                    {
                        _editingAppointment = model2.Appointment;
                    }
                    else
                    {
                        // 1 event → N calendars: a merged model holds ALL linked Google
                        // events. Saving this popup must move all of them together, so
                        // collect the named local calendars.
                        // Resolve extra calendar IDs and event IDs via centralized helper functions
                        _editingAdditionalCalendars = PraxismanagerV2.Core.Services.GoogleCalendarHelper.GetCustomCalendarIdsFromModel(model);
                        // _editingEventIds lists the Google event ids the edit save targets. When
                        // it is null, the save falls back to the record's ExternalId.
                        _editingEventIds = PraxismanagerV2.Core.Services.GoogleCalendarHelper.GetActiveEventIdsFromModel(model);
                        _editingAppointment = appointment;
                    }

                    // A non-empty EditingAppointmentId is what makes SaveAppointmentAsync treat
                    // the save as an edit rather than a new entry.
                    EditingAppointmentId = appointment.Id;
                    CancelAppSeryConfirmationCommand.Execute(null);
                    // Change tracking starts clean; CancelEdit reloads the list only if
                    // _editChanged is set afterwards.
                    _editChanged = false;
                    EditStateChangedText = string.Empty;
                    NewApptType = appointment.Type;
                    NewApptStatus = appointment.Status;
                    NewApptTitle = appointment.Title ?? string.Empty;
                    NewApptNotes = appointment.Notes ?? string.Empty;
                    
                    // Centralize notification target parsing & merge logic
                    var notifParsed = PraxismanagerV2.Core.Services.GoogleCalendarHelper.ParseNotificationTarget(appointment.NotificationTarget);
                    // Calendars named in the stored NotificationTarget are merged with those taken
                    // from the model. The merged list replaces _editingAdditionalCalendars, and
                    // the save later diffs its new list against it.
                    var notifMerged = PraxismanagerV2.Core.Services.GoogleCalendarHelper.MergeEditAdditionalCalendars(_editingAdditionalCalendars, notifParsed.OtherCalendars);
                    
                    // Copies the target from the clicked record onto the edit target, which
                    // matters when the edit target is a different loaded instance.
                    _editingAppointment.NotificationTarget = appointment.NotificationTarget;
                    _editingAdditionalCalendars = notifMerged.ToArray();
                    
                    SelectedKalenderExternalId = appointment.KalenderExternalId;
                    NewApptDate = appointment.ScheduledAt;
                    // Start and end text come from ScheduledAt and Duration. For example, 09:30
                    // with 45 minutes gives 09:30 and 10:15.
                    NewApptStartTime = appointment.ScheduledAt.ToString("HH:mm");
                    NewApptEndTime = appointment.ScheduledAt.AddMinutes(appointment.Duration).ToString("HH:mm");
                    
                    // Load Additional Fields
                    NewApptDuration = appointment.Duration;
                    NewApptReason = appointment.Reason ?? string.Empty;
                    NewApptStatus = appointment.Status;
                    NewApptIsHouseCall = appointment.IsHouseCall;
                    NewApptVisitAddress = appointment.LocationName ?? string.Empty;
                    NewApptVisitNotes = appointment.VisitJustification ?? string.Empty;
                    NewApptProposedNewTime = appointment.ProposedNewTime;
                    NewApptIsGroupCourse = appointment.IsGroupCourse;
                    NewApptParticipantsText = appointment.GroupCourseRef ?? string.Empty;
                    NewApptCourseType = appointment.CourseType ?? string.Empty;
                    NewApptMaxCapacity = appointment.MaxCapacity;
                    NewApptCourseDescription = appointment.CourseDescription ?? string.Empty;
                    NewApptCourseZiffer = appointment.CourseZiffer ?? string.Empty;
                    NewApptCourseServiceText = appointment.CourseServiceText ?? string.Empty;
                    NewApptCoursePriceText = appointment.CoursePriceText ?? string.Empty;
                    // These are the ids handed to DeleteCourseChildAppointments. With no stored
                    // CourseAppointmentIds they are the record's own Id and ExternalId, blanks
                    // dropped. Otherwise they come from the stored JSON array, and a JSON null
                    // becomes an empty array.
                    var keepNotes = string.IsNullOrWhiteSpace(appointment.CourseAppointmentIds)
                        ? new[] { appointment.Id, appointment.ExternalId }
                            .Where(s => !string.IsNullOrWhiteSpace(s)).ToArray()
                        : JsonSerializer.Deserialize<string[]>(appointment.CourseAppointmentIds) ?? [];
                    DeleteCourseChildAppointments(keepNotes);

                    _suppressGoogleCalendarRoomPrefill = true;
                    // Outside Ultra mode, room and owner are cleared, so a later save writes empty
                    // room and owner ids.
                    if (IsUltra)
                    {
                        if (appointment.LocationId != null)
                        {
                            var loc = Locations.FirstOrDefault(l => l.Id == appointment.LocationId);
                            if (loc != null) SelectedLocationTab = loc;
                        }
                        SelectedGoogleCalendarId = appointment.GoogleCalendarId ?? string.Empty;
                        NewApptRoomId = appointment.RoomId ?? string.Empty;
                        NewApptOwnerUserId = appointment.OwnerUserId ?? string.Empty;
                    }
                    else
                    {
                        NewApptRoomId = string.Empty;
                        NewApptOwnerUserId = string.Empty;
                    }
                    _suppressGoogleCalendarRoomPrefill = false;

                    // The search box shows the loaded patient's display name first, then the
                    // stored patient name, then empty.
                    SelectedPatient = Patients.FirstOrDefault(p => p.Id == appointment.PatientId);
                    SearchPatientText = SelectedPatient?.DisplayName ?? appointment.PatientName ?? string.Empty;
                    // HasActiveSeries follows the stored RecurringGroupId, and the replace-series
                    // command then re-queries whether it can run.
                    HasActiveSeries = RecurringSeriesHelper.IsRecurring(appointment.RecurringGroupId);
                    ReplaceSeriesCommand.NotifyCanExecuteChanged();
                    // Recurring bookings are created on a course or an ordinary appointment
                    // (NewApptIsGroupCourse toggle) — the parent group travels in CourseTypeJson.
                    ApplyPriceFormat();
                    // The number of weekday/time slots in the stored series rule; 0 when the JSON
                    // yields no rule or no slots.
                    SelectedRecurringRuleCount = RecurringSeriesHelper.FromCourseTypeJson(appointment.CourseTypeJson)?.WeekdayTimeSlots?.Count ?? 0;

            // Reached only on the non-waitlist path, after every field has been filled.
            ApplyPermissionChecks();
            IsAppointmentPopupOpen = true;
        }

        /// <summary>
        /// Drops the edit target and resets the popup to new-entry defaults (15 minutes, status
        /// GEPLANT, capacity 10), then closes it. The appointment list reloads only if the edit
        /// changed something.
        /// </summary>
        [RelayCommand]
        private void CancelEdit()
        {
            EditingAppointmentId = string.Empty;
            _editingEventIds = null;
            _editingAppointment = null;
            _editingAdditionalCalendars = Array.Empty<string>();

            if (_editChanged)
            {
                // Fire-and-forget: CancelEdit neither waits for the reload nor observes its
                // exceptions.
                _ = RefreshAppointmentsAsync();
            }

            // A set type is kept; only an empty one falls back to "Neuer Termin".
            NewApptType = string.IsNullOrEmpty(NewApptType) ? "Neuer Termin" : NewApptType;
            NewApptDuration = 15;
            NewApptIsGroupCourse = false;
            NewApptIsPrivate = false;
            NewApptIsHouseCall = false;
            NewApptTitle = string.Empty;
            NewApptNotes = string.Empty;
            NewApptReason = string.Empty;
            NewApptStatus = "GEPLANT";
            _statusUserOverride = false;
            NewApptParticipantsText = string.Empty;
            NewApptVisitAddress = string.Empty;
            NewApptVisitNotes = string.Empty;
            NewApptProposedNewTime = null;
            NewApptCourseType = string.Empty;
            NewApptMaxCapacity = 10;
            NewApptCourseDescription = string.Empty;
            NewApptCourseZiffer = string.Empty;
            NewApptCourseServiceText = string.Empty;
            NewApptCoursePriceText = string.Empty;
            EditStateChangedText = string.Empty;
            SearchPatientText = string.Empty;
            _waitlistEditTargetId = null;
            _editChanged = false;
            IsAppointmentPopupOpen = false;
        }

        /// <summary>
        /// Saves the popup as a new entry or as an edit of _editingAppointment. The steps run in
        /// this order: checks and warnings, the IsSaving lock, the safety dump, the date parse,
        /// in-memory mutation, the notification diff, series preparation and commit, one local
        /// write, series reconciliation, the Google edit, infusion details and logging. Every
        /// return after the lock passes through finally, which releases it.
        /// </summary>
        [RelayCommand]
        private async Task SaveAppointmentAsync()
        {
            // A patient is required here because later steps read SelectedPatient.Id without
            // further checks.
            if (SelectedPatient == null)
            {
                await AppMessageService.ShowAsync("Patient fehlt", "Bitte wählen Sie einen Patienten aus.");
                return;
            }

            // ===== Plausibility checks (Fehlerkatalog v1 — microcopy per owner) =====
            // Evaluated before SAVING-lock, disk dump and apply, so a rejected save
            // leaves no trace. The warning pass is skipped once the user already saw
            // it for the identical input (provided state, no extra storage).
            if (!PlausibilityRules.AreExcludedByType(NewApptType))
            {
                // Builds the plausibility input. Diagnoses are loaded only for an existing entry.
                // For private patients the cost-bearer check is skipped and stays null; otherwise
                // it is true when the insurance number matches a known bearer.
                var issues = PlausibilityRules.Evaluate(new PlausibilityRules.Input
                {
                    Status = PlausibilityRules.NormalizeStatus(NewApptStatus),
                    Sex = SelectedPatient?.Sex,
                    BirthYear = SelectedPatient?.Birthday?.Year,
                    DiagnosenCodes = EditingAppointmentId is { Length: > 0 }
                        ? (await _appointmentService.GetDiagnosenAsync(EditingAppointmentId)).Select(d => d.DiagnoseCode)
                        : [],
                    LocationName = NewApptIsHouseCall ? NewApptVisitAddress : SelectedLocation?.Name,
                    PatientName = SelectedPatient?.DisplayName,
                    KostenbetraegerDetected = SelectedPatient?.IsPrivate == true
                        ? null
                        : _aerztekammerData.MatchKostentraeger(SelectedPatient?.VersichertenNummer) != null,
                    SpezialDetected = SelectedPatient?.Spezial is { Length: > 0 },
                    AgeAtEntryGroup = PlausibilityRules.AgeAtEntryGroup(SelectedPatient?.Birthday, NewApptDate),
                    MedikamenteCount = _patientService.GetMedikamenteForPatient(SelectedPatient?.Id ?? string.Empty).Count,
                    UltraPrefix = IsUltra ? "SolreTo-Ultra" : "SolreTo-Mini"
                });
                // The fingerprint covers the fields that decide the warnings, so the same input is
                // warned about only once.
                var fp = PlausibilityRules.Fingerprint(NewApptType, NewApptStatus, SelectedPatient?.Id,
                    NewApptDate.ToString("yyyy-MM-dd"), NewApptStartTime, NewApptEndTime,
                    NewApptIsGroupCourse, NewApptIsHouseCall, NewApptRoomId, SelectedLocation?.Id, NewApptProvider);
                // Example: the first click with issues stores fp and shows the dialog. If the user
                // goes back and clicks again without changes, fp equals _plausWarnedFingerprint
                // and the save continues without the dialog. Any changed field gives a new fp and
                // a new warning.
                if (issues.Count > 0 && fp != _plausWarnedFingerprint)
                {
                    _plausWarnedFingerprint = fp;
                    var msg = string.Join("\n\n", issues.Select(PlausibilityRules.Format));
                    // The token is read before the dialog is awaited. If it is no longer current
                    // afterwards, the save is dropped.
                    var supersessionToken = _supersessionToken.Current;
                    var res = await AppMessageService.ShowAsync(
                        issues.Count == 1 ? "Plausibilitätshinweis" : "Plausibilitätshinweise", msg,
                        primaryText: "Zurück prüfen", secondaryText: "Speichern");
                    // App restart occurred between popup open and OK → no save
                    if (!_supersessionToken.IsCurrent(supersessionToken)) return;
                    // Only the secondary button (Speichern) continues; "Zurück prüfen" or closing
                    // the dialog leaves the input as it is.
                    if (res != ContentDialogResult.Secondary)
                        return; // "Zurück prüfen" / closing = cancel, input intact
                }
            }

            // SAVING-lock: a repeat click or Enter key while the save
            // (short disk dump + GCal round-trip) is running cannot produce a
            // second appointment or a parallel move. UI thread only — uncontended.
            if (IsSaving)
                return;

            // There is no await between the IsSaving check and this assignment, so two clicks on
            // the UI thread cannot both get past the check.
            IsSaving = true;
            // The save command re-queries whether it can run now that IsSaving has changed.
            PlanCokpitSaveCommand.NotifyCanExecuteChanged();
            try
            {

            // EditingAppointmentId is empty after CancelEdit and filled only by EditAppointment.
            var isNew = string.IsNullOrEmpty(EditingAppointmentId);

            // SAFETY DUMP — persist the entered state BEFORE saving (Personalmanager
            // learning: the value exists only at save time and past attempts returned
            // null/0). A gone target / locked record is caught by the dump.
            // Skipped for recurring series (separate logic).
            var displayName = (SearchPatientText?.Trim().Length > 0 ? SearchPatientText : null) ?? SelectedPatient?.DisplayName ?? "Unbenannter Patient";
            // The name saved is the trimmed search text if there is any, otherwise the selected
            // patient's display name, otherwise "Unbenannter Patient". The dump is written only
            // for today or later and not for a recurring series.
            if (NewApptDate.Date >= DateTime.Today && !NewApptRecurring)
            {
                var dump = new DataSafetyService().SaveTerminEntry(new Dictionary<string, object?>
                {
                    [DataSafetyService.Mark] = DataSafetyService.Mark,
                    ["Operation"] = isNew ? "save/new" : $"save/edit {EditingAppointmentId}",
                    ["Datum"] = NewApptDate.ToString("yyyy-MM-dd"),
                    ["StartZeit"] = NewApptStartTime,
                    ["EndZeit"] = NewApptEndTime,
                    ["PatientName"] = displayName,
                    ["PatientId"] = SelectedPatient?.Id ?? string.Empty,
                    ["Titel"] = NewApptTitle ?? string.Empty,
                    ["Typ"] = NewApptType ?? string.Empty,
                    ["Status"] = NewApptStatus ?? string.Empty,
                    ["Dauer"] = NewApptDuration,
                    ["IstKursTermin"] = NewApptIsGroupCourse,
                    ["IstHausbesuch"] = NewApptIsHouseCall,
                    ["Privat"] = NewApptIsPrivate,
                    ["Raum"] = NewApptRoomId ?? string.Empty,
                    ["Arzt"] = NewApptProvider ?? string.Empty,
                    ["GoogleCalendarId"] = SelectedGoogleCalendarId ?? string.Empty,
                    ["KalenderFarbe"] = NewApptCalendarColor ?? string.Empty,
                });
                // Without a dump nothing is saved: the error is reported and the method returns
                // before any write.
                if (dump == null)
                {
                    AppSafetyService.ReportError("TerminSpeichern:Sicherung",
                        "Der Termin-Eintrag konnte nicht gesichert werden — nichts gespeichert.");
                    return;
                }
                _terminDumpPath = dump.FilePath;
            }

            // Turns the date and the start time text into scheduledAt. On failure the user is told
            // the expected HH:mm format and nothing is written.
            if (!TryApplyDateAndTime(out var scheduledAt))
            {
                await AppMessageService.ShowAsync("Ungültige Angaben", "Bitte gültiges Datum und gültige Uhrzeit im Format HH:mm angeben.");
                return;
            }

            // PHASE 1 — validate everything and mutate the in-memory target record.
            // No database write, no disk DTO, no calendar write happens before the
            // record is known to be valid (TerminDumpService pattern).
            Appointment appointment;
            bool targetIsCourse;
            // Stays Color.Empty unless Google returns a color that TryParseHexColor accepts;
            // ApplyCalendarColorToModel receives it at the end.
            Color appliedCalendarColor = Color.Empty;

            if (isNew)
            {
                // Omit Id - SQLite PK autoincrement assigns rowid (Microsoft-canonical)
                
                // We DON'T populate ExternalId here when Google Calendar is enabled.
                // This avoids the "race condition" / "Gotcha": we want the local
                // appointment to have an ExternalId (for unique key upserts in OOS),
                // but we must defer it until the server gives us one to avoid
                // writing to the database twice (Local, then Updated).
                appointment = new Appointment
                {
                    TenantId = AppSession.TenantId,
                    PatientId = SelectedPatient.Id,
                    PatientName = displayName,
                    ScheduledAt = scheduledAt,
                    Duration = NewApptDuration,
                    Type = NewApptType,
                    Status = NewApptStatus,
                    Title = NewApptTitle,
                    Notes = NewApptNotes,
                    Reason = NewApptReason,
                    LocationId = SelectedLocation?.Id
                };

                // For a new entry with Google connected, the event is inserted before any local
                // write. Its id, summary, description, status and color are copied onto the
                // record, and empty values leave the fields untouched.
                if (AppSession.Config.UseGoogleCalendar && _googleCalendar.IsConnected)
                {
                    var data = await _googleCalendar.InsertAppointmentAsync(appointment);
                    if (data != null)
                    {
                        var (id, summary, description, status, color) = data.Value;
                        if (!string.IsNullOrEmpty(id)) appointment.ExternalId = id;
                        if (!string.IsNullOrEmpty(summary)) appointment.GoogleSummary = summary;
                        if (!string.IsNullOrEmpty(description)) appointment.GoogleDescription = description;
                        if (!string.IsNullOrEmpty(status)) appointment.GoogleStatus = status;
                        if (!string.IsNullOrEmpty(color))
                        {
                            // The color is stored on the record and in the popup only when parsing
                            // gives a non-empty color.
                            appliedCalendarColor = TryParseHexColor(color);
                            if (!appliedCalendarColor.IsEmpty)
                            {
                                appointment.GoogleCalendarColor = color;
                                NewApptCalendarColor = color;
                            }
                        }
                    }
                }
            }
            else
            {
                // An edit without a resolved target is reported and stopped; nothing has changed
                // yet at this point.
                if (_editingAppointment == null)
                {
                    AppSafetyService.ReportError("TerminSpeichern:Ziel",
                        "Das Ziel des Termins konnte nicht aufgelöst werden — Änderung nicht gespeichert.");
                    await AppMessageService.ShowAsync("Termin nicht aufgelöst", "Der Termin konnte nicht eindeutig aufgelöst werden. Die Änderung wurde nicht gespeichert.");
                    return;
                }

                // Field-wise mutation (Personalmanager pattern) — no new
                // record with a default Id. No database write, no disk DTO here.
                appointment = _editingAppointment;
                // From here on the edit target itself is mutated, so for an edit appointment and
                // _editingAppointment are the same object.
                appointment.PatientId = SelectedPatient.Id;
                appointment.PatientName = displayName;
                appointment.ScheduledAt = scheduledAt;
                appointment.Duration = NewApptDuration;
                appointment.Type = NewApptType;
                appointment.Status = NewApptStatus;
                appointment.Title = NewApptTitle;
                appointment.Notes = NewApptNotes;
                appointment.Reason = NewApptReason;
                appointment.LocationId = SelectedLocation?.Id;
            }

            // A house call stores the visit address as the location and keeps the justification.
            // Otherwise the location name comes from the selected location and the justification
            // is cleared.
            appointment.LocationName = NewApptIsHouseCall ? NewApptVisitAddress : SelectedLocation?.Name;
            appointment.IsHouseCall = NewApptIsHouseCall;
            appointment.VisitJustification = NewApptIsHouseCall ? NewApptVisitNotes : null;
            // A proposed time is kept only with status Diskutieren, compared case-insensitively.
            appointment.ProposedNewTime = string.Equals(NewApptStatus, "Diskutieren", StringComparison.OrdinalIgnoreCase) ? NewApptProposedNewTime : null;
            
            appointment.GoogleCalendarId = SelectedGoogleCalendarId;
            // The room before the edit, for the move check below.
            var previousRoomId = appointment.RoomId;
            // previousRoomId was read before this assignment, so the move check below can compare
            // the old room with the new one.
            appointment.RoomId = NewApptRoomId;
            appointment.OwnerUserId = NewApptOwnerUserId;

            appointment.IsGroupCourse = NewApptIsGroupCourse;
            appointment.GroupCourseRef = NewApptParticipantsText;
            appointment.CourseType = NewApptCourseType;
            appointment.MaxCapacity = NewApptMaxCapacity;
            appointment.CourseDescription = NewApptCourseDescription;
            // The billing fields are kept only for group courses; the other course fields are
            // written as entered.
            appointment.CourseZiffer = NewApptIsGroupCourse ? NewApptCourseZiffer : null;
            appointment.CourseServiceText = NewApptIsGroupCourse ? NewApptCourseServiceText : null;
            appointment.CoursePriceText = NewApptIsGroupCourse ? NewApptCoursePriceText : null;

            // Target calendar: the selected Google calendar if one is set, else the record's
            // SourceCalendarId.
            var targetCalendarExternalId = !string.IsNullOrWhiteSpace(SelectedGoogleCalendarId)
                ? SelectedGoogleCalendarId
                : appointment.SourceCalendarId;

            if (isNew)
            {
                // For a new entry the target becomes both KalenderExternalId and SourceCalendarId,
                // and a blank target is stored as null in SourceCalendarId.
                appointment.KalenderExternalId = targetCalendarExternalId;
                appointment.SourceCalendarId = string.IsNullOrWhiteSpace(targetCalendarExternalId)
                    ? null
                    : targetCalendarExternalId;
                SelectedKalenderExternalId = targetCalendarExternalId;
            }
            else if (IsUltra || _hasCalendarChanged)
            {
                // Edits in Ultra mode, or after a calendar change, check for a move. The calendar
                // test is plain string inequality. For the room, null and empty count as equal,
                // e.g. null → "" is no move but "R1" → "R2" is.
                bool needsMove = false;

                // Detect if calendar changed (undef/null vs empty string means no change since needsMove would be false for unchanged)
                if (appointment.KalenderExternalId != SelectedKalenderExternalId)
                {
                    needsMove = true;
                }

                // Detect room change
                if ((previousRoomId ?? string.Empty) != (NewApptRoomId ?? string.Empty))
                {
                    needsMove = true;
                }

                if (needsMove)
                {
                    appointment.KalenderExternalId = SelectedKalenderExternalId;
                    // Clear the baseline IDs to trigger a delete/reinsert logic in the service.
                    // This prevents the email-cancellation-on-move issue.
                    appointment.SourceCalendarId      = null;
                    appointment.SourceEventExternalId = null;
                    appointment.ExternalId            = null; 
                }
            }
            
            // The notification target is resolved afresh and replaces whatever the popup had
            // loaded.
            appointment.NotificationTarget = await GetNotificationTargetAsync();

            // editingParsed comes from the edit target's stored target and saveParsed from the one
            // just resolved. Both feed the calendar and attendee diff below.
            var editingParsed = PraxismanagerV2.Core.Services.GoogleCalendarHelper.ParseNotificationTarget(_editingAppointment?.NotificationTarget);
            var saveParsed = PraxismanagerV2.Core.Services.GoogleCalendarHelper.ParseNotificationTarget(appointment.NotificationTarget);
            
            // Merge: Keep all fresh details from the popup's _editingAppointment, but override the notification
            // fields with the resolved new values returned by GetNotificationTargetAsync.
            var originalAppointment = _editingAppointment ?? appointment;
            // editAppointment carries the identity fields for the update call. For an edit,
            // appointment and _editingAppointment are one object, so these are the values already
            // written above. For a new entry they come from the new record.
            var editAppointment = new Appointment
            {
                Id                = originalAppointment.Id,
                RecurringGroupId  = originalAppointment.RecurringGroupId,
                KalenderExternalId= originalAppointment.KalenderExternalId,
                GoogleCalendarId  = originalAppointment.GoogleCalendarId,
                SourceCalendarId  = originalAppointment.SourceCalendarId,
                ExternalId          = appointment.ExternalId,
                SourceEventExternalId = originalAppointment.SourceEventExternalId,
                GoogleSummary       = originalAppointment.GoogleSummary,
                NotificationTarget= saveParsed.NotificationTarget,
                RoomId            = originalAppointment.RoomId,
                OwnerUserId       = originalAppointment.OwnerUserId
            };
            
            // The new calendar list is the resolved target's calendars, or the loaded ones when
            // the resolved target names none.
            var editAdditionalCalendars = saveParsed.OtherCalendars.Count > 0 ? saveParsed.OtherCalendars : editingParsed.OtherCalendars;
            var notifAdds     = Array.Empty<string>();
            var notifRemoves  = Array.Empty<string>();
            if (editAdditionalCalendars.Count > 0 || saveParsed.AttendeeEmails.Count > 0)
            {
                // With a previous calendar list, DiffCalendars yields adds and removes against the
                // new list and attendees. Without one, NoDiff supplies them for the new list
                // alone.
                var notifDiff = _editingAdditionalCalendars.Length > 0
                    ? PraxismanagerV2.Ultra.Services.GcalSyncService.DiffCalendars(_editingAdditionalCalendars, editAdditionalCalendars, saveParsed.AttendeeEmails.Count > 0 ? saveParsed.AttendeeEmails : editingParsed.AttendeeEmails)
                    : PraxismanagerV2.Ultra.Services.GcalSyncService.NoDiff(editAdditionalCalendars);
                notifAdds = notifDiff.Adds; notifRemoves = notifDiff.Removes;
                // Every target calendar other than the event's own calendar is ensured before any
                // Google write.
                await EnsureTargetCalendarsAsync(editAdditionalCalendars.Where(c => c != editAppointment.GoogleCalendarId).ToArray());
            }

            // ===== Recurring group: write everything all-or-nothing =====
            // One series = up to 52 events with transactional rules below. Interrupted
            // or failed → the write journal rolls back whole sets (local + Google),
            // and the prepared records are reverted.
            var recurringRows = new List<Appointment>();
            // Series state shared by preparation, commit, local write and reconciliation. It stays
            // null or empty when no series is created.
            PreparedSeriesOccurrence[]? preparedSeriesOccurrences = null;
            string seriesJournalId = string.Empty;
            IReadOnlyList<AppointmentEventLink>? seriesLinks = null;
            // Series are created only for new entries; editing never enters this block.
            if (NewApptRecurring && isNew)
            {
                // No weekday selected: the series fields are reset and the save stops before any
                // database or calendar write.
                if (!TryBuildRecurrenceRule(out var recurrenceJson))
                {
                    await AppMessageService.ShowAsync("Serienwiederholung", "Bitte wählen Sie mindestens einen Wochentag aus.");
                    appointment.RecurrenceRule = string.Empty;
                    appointment.RecurringGroupId = null;
                    return;
                }
                appointment.RecurrenceRule = recurrenceJson;
                // The series group id is taken from the record's Id as it stands at this point.
                appointment.RecurringGroupId = appointment.Id;
                // Cloned names carry their own offset prefix, so a duration longer than
                // the interval could otherwise shorten each previous occurrence.
                appointment.Duration = Math.Min(appointment.Duration, Math.Max(5, RecurringSeriesHelper.RecurrenceBaseDuration(recurrenceJson)));

                var skippedDates = new List<string>();
                var preparationFailed = false;
                // Occurrences are computed from the popup date. Index 0 is the origin event that
                // all others wait for.
                var occurrencesToPrepare = RecurringSeriesHelper.NextOccurrences(appointment, RecurringSeriesHelper.FromCourseTypeJson(recurrenceJson), NewApptDate.Date);
                preparedSeriesOccurrences = new PreparedSeriesOccurrence[occurrencesToPrepare.Count];
                var hasPreparedOccurrence = new bool[occurrencesToPrepare.Count];
                var preparationStarted = new System.Diagnostics.Stopwatch();
                Task<(GCalSeriesCreateOperationResult Operation, List<string> DeadLetters)>? originCreateTask = null;
                var pendingFollowUps = new List<(int Index, Task<(GCalSeriesCreateOperationResult Operation, List<string> DeadLetters)> Work)>();
                // How many follow-up inserts may run at once grows with series size: up to 3
                // occurrences allow 2, up to 12 allow 3, more allow 4.
                var maxActiveFollowUps = occurrencesToPrepare.Count <= 3 ? 2 :
                    occurrencesToPrepare.Count <= 12 ? 3 : 4;

                // Occurrence 1 is the origin event. Creating it first gives the
                // remaining 51 events one ID anchor, avoiding 52 ID races while
                // still preventing the origin-first user-visible event order.
                if (IsUltra && appointment.IsPrivate)
                    appointment.GoogleCalendarId = GoogleCalendarHelper.PrivateCalendarId;

                // A stable id is derived for the origin time. A null id means that time cannot be
                // expressed, and the series is dropped before any Google call.
                var firstStableId = GCalSyncService.FormatStableIdBatch([occurrencesToPrepare[0].ScheduledAt])[0];
                if (firstStableId == null)
                {
                    await AppMessageService.ShowAsync("Zeitraum nicht unterstützt",
                        "Das Ende des 52-Wochen-Zeitraums ist bei Googles Hash-ID-Verfahren nicht darstellbar.");
                    appointment.RecurrenceRule = string.Empty;
                    appointment.RecurringGroupId = null;
                    return;
                }
                // The 5-second limit of the origin wait below is measured from here.
                preparationStarted.Start();

                // The origin event is inserted first, with the configured invitation and
                // video-call settings.
                var (originPayload, originFingerprint) = GCalSyncService.BuildEventPayload(
                    appointment, AppSession.Config.GCalSendInvitations, AppSession.Config.GCalAddVideoCall, firstStableId);
                originCreateTask = _googleCalendar.InsertPreparedEventAsync(
                    appointment.GoogleCalendarId, appointment, originPayload, originFingerprint, firstStableId);

                // Starts the Google insert for follow-up occurrence index. The summary is the
                // trimmed patient name plus the occurrence prefix. If the title already contains
                // the name (case-sensitive), whatever follows a leading name and its separators is
                // appended instead. For example, title "Meier - Massage" gives "Meier Massage". A
                // provider other than "Nicht angegeben" goes in brackets into Title but not into
                // GoogleSummary.
                Task<(GCalSeriesCreateOperationResult Operation, List<string> DeadLetters)> CreatePreparedTask(int index)
                {
                    var t = occurrencesToPrepare[index];
                    var stableId = GCalSyncService.FormatStableIdBatch([t.ScheduledAt])[0]!;
                    // endOffsetDays counts how far the end runs past midnight. For example, 23:30
                    // with 60 minutes gives 1410 + 60 = 1470 minutes, so 1 day; 22:00 with 60
                    // gives 1380, so 0.
                    var totalMinutes = t.ScheduledAt.Hour * 60 + t.ScheduledAt.Minute + appointment.Duration;
                    var endOffsetDays = totalMinutes >= 1440 ? totalMinutes / 1440 : 0;
                    var titleConflict = !string.IsNullOrEmpty(t.Appointment.Title) &&
                                        t.Appointment.Title.Contains(appointment.PatientName);
                    var summaryText = appointment.PatientName.Trim();
                    if (!titleConflict)
                    {
                        var prefix = t.Prefix.Trim();
                        if (!string.IsNullOrEmpty(prefix))
                            summaryText += " " + prefix;
                    }
                    else
                    {
                        var t2 = (t.Appointment.Title ?? string.Empty).StartsWith(appointment.PatientName, StringComparison.OrdinalIgnoreCase)
                            ? t.Appointment.Title![appointment.PatientName.Length..].TrimStart(' ', '-', ':')
                            : t.Appointment.Title ?? string.Empty;
                        summaryText += string.IsNullOrWhiteSpace(t2) ? "" : " " + t2;
                    }

                    // The calendar fields come from the origin's KalenderExternalId and ExternalId
                    // is the stable id. Identity fields come from the occurrence, the shared
                    // appointment fields from the origin.
                    var row = new Appointment
                    {
                        TenantId = t.Appointment.TenantId,
                        PatientId = t.Appointment.PatientId,
                        PatientName = t.Appointment.PatientName,
                        ScheduledAt = t.ScheduledAt,
                        Duration = t.Appointment.Duration,
                        RecurrenceRule = t.Appointment.RecurrenceRule,
                        RecurringGroupId = t.Appointment.RecurringGroupId,
                        GoogleCalendarId = appointment.KalenderExternalId,
                        KalenderExternalId = t.Appointment.KalenderExternalId,
                        ExternalId = stableId,
                        SourceCalendarId = appointment.KalenderExternalId,
                        OwnerUserId = appointment.OwnerUserId,
                        LocationName = appointment.LocationName,
                        IsGroupCourse = appointment.IsGroupCourse,
                        IsPrivate = appointment.IsPrivate,
                        IsHouseCall = appointment.IsHouseCall,
                        Type = appointment.Type,
                        Status = appointment.Status,
                        Reason = appointment.Reason,
                        Title = (NewApptProvider.Trim() is { Length: > 0 } && !NewApptProvider.Equals("Nicht angegeben", StringComparison.OrdinalIgnoreCase))
                            ? $"{summaryText} ({NewApptProvider.Trim()})"
                            : summaryText,
                        CourseZiffer = appointment.CourseZiffer,
                        CourseServiceText = appointment.CourseServiceText,
                        CoursePriceText = appointment.CoursePriceText,
                        CourseDescription = appointment.CourseDescription,
                        CourseType = appointment.CourseType,
                        MaxCapacity = appointment.MaxCapacity,
                        Notes = appointment.Notes,
                        NotificationTarget = appointment.NotificationTarget,
                        GoogleSummary = summaryText,
                        GoogleCalendarColor = appointment.GoogleCalendarColor,
                        RoomId = appointment.RoomId,
                    };

                    // Private entries in Ultra mode go to the private calendar instead.
                    if (IsUltra && row.IsPrivate)
                        row.GoogleCalendarId = GoogleCalendarHelper.PrivateCalendarId;

                    // The fingerprint joins group id, stable id, summary and calendar. The event's
                    // default duration is at least 1 minute.
                    return _googleCalendar.InsertPreparedEventAsync(
                        row.GoogleCalendarId, row, fingerprint: $"gcal-series-{appointment.RecurringGroupId}|{stableId}|{summaryText}|{row.GoogleCalendarId}",
                        stableId: stableId, endDateOffsetDays: endOffsetDays, defaultDurationMinutes: Math.Max(1, row.Duration));
                }

                // Collects results. It first awaits the origin task if one is pending, recording
                // occurrence 0 or marking failure on an exception. With waitForOne it then waits
                // for any follow-up and takes the first completed one. Without it, it takes the
                // first pending follow-up whatever its state. It handles at most one follow-up per
                // call; a dead-letter result adds the date to skippedDates.
                async Task TryFinishNextFollowUpAsync(bool waitForOne)
                {
                    if (originCreateTask != null)
                    {
                        try
                        {
                            var origin = await originCreateTask;
                            // Cleared on success and on failure alike, which ends the origin wait
                            // loop below.
                            originCreateTask = null;
                            preparedSeriesOccurrences[0] = new PreparedSeriesOccurrence(occurrencesToPrepare[0],
                                origin.Operation.CreatedId, origin.Operation.CreatedSummary, origin.Operation.CreatedDescription,
                                origin.Operation.CreatedStatus, origin.Operation.CreatedColor, origin.Operation.Fingerprint);
                            hasPreparedOccurrence[0] = true;
                            if (origin.DeadLetters.Count > 0)
                                skippedDates.Add($"{occurrencesToPrepare[0].ScheduledAt:dd.MM.yyyy} (Kalender-Dead-Letter)");
                        }
                        catch
                        {
                            originCreateTask = null;
                            preparationFailed = true;
                        }
                    }

                    if (waitForOne && pendingFollowUps.Count > 0)
                        await Task.WhenAny(pendingFollowUps.Select(p => p.Work));

                    var index = 0;
                    while (index < pendingFollowUps.Count)
                    {
                        var (occurrenceIndex, task) = pendingFollowUps[index];
                        if (!waitForOne || task.IsCompleted)
                        {
                            pendingFollowUps.RemoveAt(index);
                            var item = occurrencesToPrepare[occurrenceIndex];
                            try
                            {
                                var (operation, deadLetters) = await task;
                                preparedSeriesOccurrences[occurrenceIndex] = new PreparedSeriesOccurrence(item,
                                    operation.CreatedId, operation.CreatedSummary, operation.CreatedDescription,
                                    operation.CreatedStatus, operation.CreatedColor, operation.Fingerprint);
                                hasPreparedOccurrence[occurrenceIndex] = true;
                                if (deadLetters.Count > 0)
                                    skippedDates.Add($"{item.ScheduledAt:dd.MM.yyyy} (Kalender-Dead-Letter)");
                            }
                            catch
                            {
                                preparationFailed = true;
                            }
                            // Returns after one item, so callers loop until their own condition
                            // holds.
                            return;
                        }

                        index++;
                    }
                }

                // The first call awaits the origin task to completion and sets it to null, which
                // ends this loop.
                while (preparationStarted.Elapsed.TotalSeconds < 5.0 && originCreateTask != null)
                    await TryFinishNextFollowUpAsync(false);

                // Follow-ups start only if the origin was recorded. If the origin has no
                // AppointmentId, the next date is listed as skipped and no more occurrences are
                // started.
                if (hasPreparedOccurrence[0])
                {
                    for (var i = 1; i < occurrencesToPrepare.Count; i++)
                    {
                        // Before occurrence i starts, running work is drained until fewer than
                        // maxActiveFollowUps inserts remain.
                        while (pendingFollowUps.Count >= maxActiveFollowUps)
                            await TryFinishNextFollowUpAsync(true);

                        if (preparedSeriesOccurrences[0]!.AppointmentId != null)
                            pendingFollowUps.Add((i, CreatePreparedTask(i)));
                        else
                        {
                            skippedDates.Add($"{occurrencesToPrepare[i].ScheduledAt:dd.MM.yyyy} (Grundserie nicht vorbereitet)");
                            break;
                        }
                    }
                }
                else
                {
                    // No origin result counts as a failure, and the series is dropped below.
                    preparationFailed = true;
                }

                // Every started follow-up is awaited before any result is used.
                while (pendingFollowUps.Count > 0)
                    await TryFinishNextFollowUpAsync(true);
                appointment.KalenderExternalId = appointment.GoogleCalendarId;
                // The origin record takes the stable id as its ExternalId. It is marked verified
                // only when the origin event received an id.
                appointment.ExternalId = firstStableId;
                appointment.GoogleCalendarColor = preparedSeriesOccurrences[0]?.GoogleCalendarColor;
                appointment.GoogleCalendarVerifiedAt = preparedSeriesOccurrences[0]?.AppointmentId == null
                    ? null
                    : DateTime.UtcNow.ToString("o");

                // Only occurrences that received a Google id become local rows.
                var preparedList = preparedSeriesOccurrences.Where(p => p != null && p.AppointmentId != null).ToList();

                // All-or-nothing series save: one batch for
                // all rows, Google events prepared (remote only, no rollback) →
                // only after an overall OK does anything become visible
                // locally. No per-occurrence popups.
                // Migration guard: a legacy value that was meant to be a group name,
                // not a calendar id, may never become a series calendar destination —
                // fall back to the user's own calendar.
                if (!NewApptIsPrivate && !IsUltra)
                {
                    var foundCalendar = WritableGoogleCalendarOptions.FirstOrDefault(o => o.Id == appointment.KalenderExternalId);
                    if (foundCalendar?.IsGroupCalendar == true)
                    {
                        AppSafetyService.ReportError("TerminSpeichern:MigrationGuard",
                            $"Geplanter Termin hatte Gruppenkalender „{foundCalendar.GroupLabel}“ als Ziel — auf eigenen Kalender korrigiert.");
                        appointment.KalenderExternalId = MyCalendarDefaultId;
                        appointment.GoogleCalendarId = MyCalendarDefaultId;
                    }
                }
                // Each prepared occurrence record is aligned with the origin record and the state
                // Google returned, then added to recurringRows in occurrence order.
                foreach (var p in preparedList)
                {
                    var pApp = p.Occurrence.Appointment;
                    pApp.KalenderExternalId = p.AppointmentId == null
                        ? "LOCAL"
                        : (appointment.IsPrivate && IsUltra ? GoogleCalendarHelper.PrivateCalendarId : appointment.KalenderExternalId);
                    if (p.AppointmentId != null)
                    {
                        pApp.PatientName = appointment.PatientName;
                        pApp.OwnerUserId = appointment.OwnerUserId; // Ultra: Besitzer wiederholter Termine
                        pApp.LocationName = appointment.LocationName;
                        pApp.IsGroupCourse = appointment.IsGroupCourse;
                        pApp.IsPrivate = appointment.IsPrivate;
                        pApp.IsHouseCall = appointment.IsHouseCall;
                        pApp.Type = appointment.Type;
                        pApp.Status = appointment.Status;
                        pApp.Reason = appointment.Reason;
                        // The title and the summary prefer what Google returned over the origin's
                        // values.
                        pApp.Title = p.GoogleSummary ?? appointment.Title;
                        pApp.CourseZiffer = appointment.CourseZiffer;
                        pApp.CourseServiceText = appointment.CourseServiceText;
                        pApp.CoursePriceText = appointment.CoursePriceText;
                        pApp.CourseDescription = appointment.CourseDescription;
                        pApp.CourseType = appointment.CourseType;
                        pApp.MaxCapacity = appointment.MaxCapacity;
                        pApp.Notes = appointment.Notes;
                        pApp.GoogleSummary = p.GoogleSummary ?? appointment.GoogleSummary;
                        pApp.NotificationTarget = appointment.NotificationTarget;
                        pApp.ExternalId = p.AppointmentId;
                        pApp.GoogleCalendarColor = p.GoogleCalendarColor;
                        pApp.GoogleStatus = p.GoogleStatus;
                        pApp.GoogleDescription = p.GoogleDescription;
                        pApp.GoogleCalendarVerifiedAt = DateTime.UtcNow.ToString("o");
                        pApp.FromGoogleCalendar = false;
                        recurringRows.Add(pApp);
                    }
                }

                // If nothing was listed as skipped but fewer rows exist than
                // NextSeriesOccurrenceCount, the dates from index recurringRows.Count onward are
                // listed. For example, 50 rows of 52 list occurrences 50 and 51.
                if (skippedDates.Count == 0 && recurringRows.Count < NextSeriesOccurrenceCount)
                    for (var i = recurringRows.Count; i < NextSeriesOccurrenceCount; i++)
                        skippedDates.Add(occurrencesToPrepare[i].ScheduledAt.ToString("dd.MM.yyyy"));

                // Any failure or gap cancels the whole series: the series fields are reset and no
                // local row is written.
                if (preparationFailed || skippedDates.Count > 0)
                {
                    appointment.RecurrenceRule = string.Empty;
                    appointment.RecurringGroupId = null;
                    var message = skippedDates.Count == 0
                        ? "Bei der Google-Kalender-Vorbereitung ist ein Fehler aufgetreten."
                        : "Die Google-Kalender-Vorbereitung war nicht vollständig:\n" +
                          string.Join("\n", skippedDates.Select(s => $"– {s}"));
                    await AppMessageService.ShowAsync("Wiederholung nicht angelegt", message);
                    return;
                }

                // The journal entry is opened with every row before the commit, and
                // PendingOperationId then identifies it. If it cannot be opened, the save stops.
                if (!await _calendarWriteJournal.BeginAsync(CalendarWriteJournal.RecurringSeriesCreateKind, recurringRows))
                {
                    AppSafetyService.ReportError("TerminSerie:Journal",
                        "Die Serien-Notiz für Rollback konnte nicht gesichert werden — Serie nicht gespeichert.");
                    appointment.RecurrenceRule = string.Empty;
                    appointment.RecurringGroupId = null;
                    await AppMessageService.ShowAsync("Serie nicht gespeichert", "Bitte Praxis-Backup prüfen. Die Serie wurde nicht gespeichert.");
                    return;
                }
                seriesJournalId = _calendarWriteJournal.PendingOperationId!;

                // The origin occurrence is rewritten with the stable id as its event id, plus a
                // local clone carrying that id, so the commit list includes it.
                if (appointment.KalenderExternalId != "LOCAL")
                    preparedSeriesOccurrences[0] = preparedSeriesOccurrences[0] with
                    {
                        GoogleEventId = appointment.ExternalId,
                        Appointment = Appointment.CloneLocal(preparedSeriesOccurrences[0].Appointment) with { ExternalId = appointment.ExternalId }
                    };

                // One commit for all occurrences that have an event id; the results are read by
                // position.
                var seriesCommitted = await _googleCalendar.CommitPreparedEventsAsync(
                    preparedSeriesOccurrences.Where(p => p.GoogleEventId != null)
                    .Select(p => new GCalPreparedCommit(p.GoogleCalendarId!, p.GoogleEventId!, p.Fingerprint!))
                    .ToList());

                var committedRows = new List<Appointment>();
                var committedEvents = new List<PreparedSeriesOccurrence>();
                for (var i = 0; i < preparedSeriesOccurrences.Length; i++)
                {
                    var p = preparedSeriesOccurrences[i];
                    // A position beyond the returned results counts as committed in full mode. For
                    // example, with 10 occurrences and 8 results, positions 8 and 9 are treated as
                    // committed.
                    var commit = i >= seriesCommitted.Count ? (true, PatchMode.Full) : seriesCommitted[i];
                    // Positions are matched one to one across the occurrences, the commit results
                    // and recurringRows.
                    if (p.GoogleEventId == null || commit.Committed)
                    {
                        committedEvents.Add(p);
                        if (i < recurringRows.Count)
                        {
                            var row = recurringRows[i];
                            if (p.GoogleEventId == null)
                            {
                                // A row without an event id stays local-only, with no external id
                                // and no verification time.
                                row.KalenderExternalId = "LOCAL";
                                row.ExternalId = null;
                                row.GoogleCalendarVerifiedAt = null;
                            }
                            else if (commit.Mode == PatchMode.NotesOnly)
                            {
                                // A NotesOnly commit keeps the row but marks it local-only from
                                // now on and not verified.
                                row.LocalSyncSkipReason = "notesonly";
                                row.LocalOnlySince = DateTime.UtcNow.ToString("o");
                                row.GoogleCalendarVerifiedAt = null;
                            }
                            row.OriginalGCalSnapshot = null;
                            committedRows.Add(row);
                        }
                        continue;
                    }

                    // Failed event: fall back locally, but keep the shared ID as a latent
                    // move target. A later edit can then update / NotesOnly-pass once.
                    var failed = recurringRows[i];
                    // A failed commit keeps the row as a local single entry, detached from the
                    // series, with its ExternalId still set as the comment above describes.
                    failed.KalenderExternalId = "LOCAL";
                    failed.RecurringGroupId = null;
                    failed.RecurrenceRule = string.Empty;
                    failed.OriginalGCalSnapshot = null;
                    committedRows.Add(failed);
                }

                // From here on, recurringRows holds only the kept rows and
                // preparedSeriesOccurrences only the committed events.
                recurringRows = committedRows;
                preparedSeriesOccurrences = committedEvents.ToArray();

                // Doctor preferences per confirmed series event.
                if (ZeusPreferenceSupport.AvailableItems.Count > 0)
                {
                    // Ultra client-role users send an empty item list; everyone else sends all
                    // available items.
                    var items = IsUltraClientRole ? new List<ZeusPreferenceItem>() : new List<ZeusPreferenceItem>(ZeusPreferenceSupport.AvailableItems);
                    foreach (var p in preparedSeriesOccurrences)
                    {
                        // Events without an id or calendar are skipped. A failure to set the meta
                        // is reported and the next event is handled.
                        if (p.GoogleEventId == null || p.GoogleCalendarId == null) continue;
                        var (meta, remove) = p.Occurrence.ZeusPreferenceDescriptionPatch(isUltra: IsUltra, items: items);
                        if (remove)
                        {
                            await _googleCalendar.RemoveDoctorPreferencesDescriptionAsync(p.GoogleCalendarId, p.GoogleEventId);
                            continue;
                        }
                        try
                        {
                            await _googleCalendar.SetEventPreferenceMetaAsync(p.GoogleCalendarId, p.GoogleEventId, meta);
                        }
                        catch (Exception ex)
                        {
                            AppSafetyService.ReportError("ZeusPraeferenzen:Serie", ex);
                        }
                    }
                }

                // The links for the kept rows are journaled as applied. If that fails, the series
                // is dropped before the local write.
                seriesLinks = AppointmentEventLink.ForRecurringSeries(recurringRows, appointment.KalenderExternalId);
                if (!await _calendarWriteJournal.RecordAppliedAsync(seriesJournalId, recurringRows, seriesLinks))
                {
                    AppSafetyService.ReportError("TerminSerie:Fortschritt",
                        "Die Serien-Notiz für Rollback konnte nicht aktualisiert werden — Serie nicht gespeichert.");
                    appointment.RecurrenceRule = string.Empty;
                    appointment.RecurringGroupId = null;
                    await AppMessageService.ShowAsync("Serie nicht gespeichert", "Bitte Praxis-Backup prüfen. Die Serie wurde nicht gespeichert.");
                    return;
                }
            }

            // ===== PHASE 2 — mirror board: one atomic batch for all rows
            // Mini: Google came first and its event IDs already live in the rows,
            //   so a failed batch makes retries idempotent instead of duplicating.
            // Ultra: Firestore first, then push, matching upstream commit-before-
            //   remote behavior.
            var persistedOk = false;
            // Takes any pending error text first; a failed write below replaces it with the newer
            // one.
            var failReason = DatabaseBackupService.ConsumeLastError() ?? "Datenbankfehler";
            // One local write: a new entry writes either all series rows or the single record, and
            // an edit updates using editAppointment. Event links are inserted only after a
            // successful series write.
            if (persistedOk = isNew
                ? await _appointmentService.AddAppointmentsAsync(recurringRows.Count > 0 ? recurringRows : new List<Appointment> { appointment })
                : await _appointmentService.UpdateAppointmentAsync(appointment, editAppointment))
            {
                if (recurringRows.Count > 0)
                    await _appointmentService.InsertEventLinksAsync(seriesLinks!);
            }
            else
            {
                failReason = DatabaseBackupService.ConsumeLastError() ?? failReason;
                // Single save leak: the local write failed after the event was already created,
                // so roll the created event back.
                if (isNew && !recurringRows.Any() &&
                    appointment.KalenderExternalId is { Length: > 0 } calId &&
                    appointment.ExternalId is { Length: > 0 } savedGcalId)
                {
                    // A new single entry whose Google event was created before the failed local
                    // write loses that event again.
                    await _googleCalendar.DeleteEventAsync(calId, savedGcalId);
                }
            }

            // Rollback fallout: if the local write fails afterwards (Error 9),
            // the created Google event is deleted again above (rollback). Rebind the
            // assembled local records to "LOCAL" + ExternalId = null, otherwise Google and
            // mirror store disagree beyond the organizer-only rollback limit.
            if (!persistedOk)
            {
                // An edit keeps the ids it currently carries, so a retry targets the same event.
                if (ReferenceEquals(appointment, _editingAppointment))
                {
                    appointment.KalenderExternalId = _editingAppointment.KalenderExternalId;
                    appointment.GoogleCalendarId = _editingAppointment.GoogleCalendarId;
                    appointment.SourceCalendarId = _editingAppointment.SourceCalendarId;
                    appointment.ExternalId = _editingAppointment.ExternalId; // ID intact for retry
                }
                else
                {
                    // New: the ID taken from Google is worthless.
                    appointment.KalenderExternalId = "LOCAL";
                    // A new record becomes a local-only entry with no Google ids, and every series
                    // row is treated the same way.
                    appointment.GoogleCalendarId = null;
                    appointment.SourceCalendarId = null;
                    appointment.ExternalId = null;
                }
                foreach (var rr in recurringRows)
                {
                    rr.KalenderExternalId = "LOCAL";
                    rr.GoogleCalendarId = null;
                    rr.SourceCalendarId = null;
                    rr.ExternalId = null;
                }
                AppSafetyService.ReportError("TerminSpeichern:Banner",
                    "Lokaler Ärztespiegel konnte nicht aktualisiert werden – Google-Aktion wird zurückgerollt.");
            }

            // PHASE 4 — Google Calendar as rollbackable service.
            // New: event already created in phase above; local write failed → roll it back (Error 10).
            // Recurring: all-or-nothing — interrupted or failed → everything back, Error 9.
            // Edit: Google first, then Phase 2; CAUTION never silent on local or remote
            // issues — Error 9/10 go through the notify pipeline (hider/loader/banner).
            var sid = isNew ? null : EditingAppointmentId;
            // Series reconciliation runs only with Google connected, series rows written locally,
            // and an open journal.
            if (AppSession.Config.UseGoogleCalendar && _googleCalendar.IsConnected && recurringRows.Count > 0 && seriesJournalId.Length > 0 && persistedOk)
            {
                // The full series state is applied to Google. FailedIds and RollbackEvents feed
                // the rollback decision below.
                var seriesApplied = await _googleCalendar.ApplyGoogleStateAsync(
                    RecurringSeriesHelper.BuildGoogleStateOperation(appointment, NewApptProvider, preparedSeriesOccurrences));
                // True when some kept occurrence has no event id.
                var seriesMissing = preparedSeriesOccurrences.Any(k => k.GoogleEventId == null);
                // Fingerprint = ID + time signature per row: an occurrence
                // someone moved in Google within this instant also aborts the rollback instead
                // of deleting their edit.
                var seriesFingerprints = preparedSeriesOccurrences
                    .Where(k => k.GoogleEventId != null)
                    .ToDictionary(k => k.GoogleEventId!, k => k.Fingerprint!);
                // The links are split using the events that are unchanged or stale against their
                // recorded fingerprints, and the processed ones are journaled.
                var seriesProcessedLinks = RecurringSeriesHelper.PartitionProcessed(
                    seriesLinks ?? AppointmentEventLink.ForRecurringSeries(recurringRows, appointment.KalenderExternalId),
                    RecurringSeriesHelper.UnchangedAndStaleIds(seriesFingerprints, seriesApplied.FailedIds, _googleCalendar.GetEventStateFingerprint));
                if (seriesProcessedLinks.Count > 0)
                    await _calendarWriteJournal.RecordProcessedAsync(seriesJournalId, seriesProcessedLinks);
                // Delete exactly one event per journal entry in persisted processed order. Duplicate
                // titles are therefore safe because the journal, not a title search, owns identity.
                var safeSeriesRollbackIds = seriesProcessedLinks
                    .Select(l => l.GoogleEventId).Where(id => id.Length > 0).Distinct().ToList();
                // Maps each event id to its first processed link, so rollback entries carry the
                // link's event and appointment ids.
                var processedLinkByGoogleId = seriesProcessedLinks
                    .Where(l => l.GoogleEventId.Length > 0)
                    .GroupBy(l => l.GoogleEventId)
                    .ToDictionary(g => g.Key, g => g.First());
                // Only rollback events whose ids are among the processed links are kept for
                // deletion.
                var seriesRollback = seriesApplied.RollbackEvents
                    .Where(e => safeSeriesRollbackIds.Contains(e.EventId))
                    .Select(e => processedLinkByGoogleId.TryGetValue(e.EventId, out var link)
                        ? new GoogleStateRollbackEvent(e.CalendarId, link.EventId, link.AppointmentId)
                        : e)
                    .ToList();
                var seriesRollbackResult = false;
                // Deletion happens only on a hard failure. A successful strict delete clears
                // seriesJournalId, so later journal calls receive an empty id.
                if (seriesApplied.HardFailure && safeSeriesRollbackIds.Count > 0)
                {
                    seriesRollbackResult = await _googleCalendar.DeleteEventsStrictAsync(seriesRollback);
                    if (seriesRollbackResult)
                        seriesJournalId = string.Empty;
                }
                // With nothing processed, the journal is completed right away.
                if (seriesProcessedLinks.Count == 0)
                    await _calendarWriteJournal.CompleteAsync(seriesJournalId);
                var seriesParts = new List<string>();
                if (seriesMissing)
                {
                    // A 401 or 403 from Google adds a hint to reconnect with write access.
                    var exhausted = seriesApplied.GoogleErrorCode is 401 or 403;
                    seriesParts.Add("Einige Termine konnten nicht in Google Kalender angelegt werden. Bitte `„Google synchronisieren“` in den Einstellungen." +
                                    (exhausted ? " Google hat Zugriff verweigert; Schreibrechte bitte neu verbinden." : string.Empty));
                }
                if (seriesApplied.FailedIds.Count > 0)
                    seriesParts.Add("Einige eingeladene Termine (wahrscheinlich Gruppenkurse) wurden in Google nicht aktualisiert. Details im Fehlerheft.");
                // If series creation failed entirely, strictly revert local state and return
                if (seriesParts.Count > 0 && preparedSeriesOccurrences.All(k => k.GoogleEventId == null))
                {
                    // If no event exists in Google at all, the journal is closed, the series
                    // fields are reset and the user is told.
                    await _calendarWriteJournal.CompleteAsync(seriesJournalId);
                    appointment.RecurrenceRule = string.Empty;
                    appointment.RecurringGroupId = null;
                    await AppMessageService.ShowAsync("Wiederholung nicht angelegt", string.Join("\n", seriesParts));
                    return;
                }
                // True when the strict rollback succeeded and had ids to delete.
                var organizerDeleted = seriesRollbackResult && safeSeriesRollbackIds.Count > 0;
                if (organizerDeleted && seriesProcessedLinks is { Count: > 0 })
                {
                    // After such a rollback, the rows whose events were deleted are recovered
                    // locally.
                    await LocallyRecoverStrictMissingSeriesLinksAsync(recurringRows,
                        seriesProcessedLinks.Select(l => l.GoogleEventId).ToHashSet(StringComparer.OrdinalIgnoreCase));
                }
                AppSafetyService.ReportError("TerminSpeichern:Banner", string.Join(" · ", seriesParts));
                // User-account-wide series rollback: local UI rows are only committed
                // again if every safely kept Google event is proven absent. The
                // local links remain recoverable when Google actually rejects deletion.
                if (organizerDeleted && seriesMissing)
                {
                    // After a rollback with missing events the save ends here without a further
                    // dialog.
                    return;
                }
                if (organizerDeleted)
                {
                    // After a rollback without missing events, the user is asked to restore the
                    // backup.
                    await AppMessageService.ShowAsync("Rollback fehlgeschlagen", "Bitte Backup wiederherstellen.");
                    return;
                }
                // Nothing processed: the user is told the series was not saved.
                if (seriesProcessedLinks.Count == 0)
                    await AppMessageService.ShowAsync("Serie nicht gespeichert", "Bitte Backup wiederherstellen. Die Serie ist nicht gespeichert.");
            }

            // Track if remote state was actually partial
            bool remoteIssue = false;
            // Collects Google problems from the edit path, which are shown together in one dialog
            // at the end.
            List<string> remoteIssueParts = new List<string>();

            // ExternalId-Migration write-back. The Google event itself is committed
            // before the mirror write so retries always have a durable processed
            // provenance, but the day view may display it only after mirror-apply.
            // Attendee changes are part of the prepared journal transaction.

            if (persistedOk)
            {
                try
                {
                    // The Google edit runs only for an existing entry (sid set) with Google
                    // connected.
                    if (AppSession.Config.UseGoogleCalendar && _googleCalendar.IsConnected && sid != null)
                    {
                        // For an edit, the record and the edit target are one object, so this is
                        // the usual path. The else branch reports an unknown original target and
                        // leaves Google unchanged.
                        if (ReferenceEquals(appointment, _editingAppointment))
                        {
                            // The context supplies the original calendar and event ids, whether
                            // the edit is a move, and whether a stable remote id is needed.
                            var context = GoogleEditContext.FromDtos(_editingAppointment, appointment, NewApptProvider);
                            // Event ids come from those resolved when the edit opened, else the
                            // record's ExternalId, else none.
                            var eventIds = _editingEventIds ?? (_editingAppointment.ExternalId is { Length: > 0 } legacyId
                                ? new List<string> { legacyId } : new List<string>());
                            // One link per current event id, with the one equal to ExternalId
                            // marked primary. The calendar falls back to "DELETED" when both
                            // calendar ids are null.
                            var updateLinks = eventIds.Select(id => new AppointmentEventLink
                            {
                                AppointmentId = sid,
                                TenantId = _editingAppointment.TenantId,
                                GoogleCalendarId = _editingAppointment.KalenderExternalId ?? _editingAppointment.GoogleCalendarId ?? "DELETED",
                                GoogleEventId = id,
                                Primary = string.Equals(id, _editingAppointment.ExternalId, StringComparison.Ordinal),
                                ManagedHere = true
                            }).ToList();
                            // Describes where the event should be after the write: primary, with
                            // the record's current calendar and event id.
                            var targetLink = new AppointmentEventLink
                            {
                                AppointmentId = sid,
                                TenantId = _editingAppointment.TenantId,
                                GoogleCalendarId = appointment.KalenderExternalId ?? appointment.GoogleCalendarId ?? "DELETED",
                                GoogleEventId = appointment.ExternalId ?? string.Empty,
                                Primary = true,
                                ManagedHere = true
                            };
                            // The kind is Move when the context says so, Cancel for status
                            // Abgesagt, otherwise Update. Writes that need a stable identity get 3
                            // attempts, all others 1.
                            var operation = new GoogleStateWriteOperation
                            {
                                PrimaryAppointment = appointment,
                                Kind = context.IsMove ? GoogleStateWriteKind.Move
                                    : appointment.Status.Equals("Abgesagt", StringComparison.OrdinalIgnoreCase)
                                        ? GoogleStateWriteKind.Cancel
                                        : GoogleStateWriteKind.Update,
                                MaxAttempts = context.RequiresStableRemoteIdentity ? 3 : 1,
                                Provider = NewApptProvider,
                            };
                            // A cancel writes no field edits; the other kinds apply the context
                            // and the primary metadata.
                            if (operation.Kind != GoogleStateWriteKind.Cancel)
                                operation.Edits.Add(ft => GoogleStateWriteOperation.ApplyContextAndPrimaryMetadata(ft, appointment, context));

                            // Each current event id becomes a target in the original calendar. The
                            // one equal to ExternalId is primary, the rest are confirmed peers.
                            foreach (var id in eventIds)
                            {
                                operation.Targets.Add(new GoogleStateTarget
                                {
                                    CalendarId = context.OriginalCalendarId,
                                    EventId = id,
                                    Role = string.Equals(id, _editingAppointment.ExternalId, StringComparison.Ordinal)
                                        ? GoogleStateTargetRole.Primary
                                        : GoogleStateTargetRole.ConfirmedPeer,
                                });
                            }
                            // On success the record takes the first result's id (else the original
                            // event id), status and description, and the last applied color. Where
                            // the results give none, it keeps its own values.
                            operation.Successes.Add(results => {
                                appointment.ExternalId = results.FirstOrDefault()?.Id ?? context.OriginalEventId;
                                appointment.GoogleCalendarColor = results.LastOrDefault(r => r.Applied)?.Color ?? appointment.GoogleCalendarColor;
                                appointment.GoogleStatus = results.FirstOrDefault()?.Status ?? appointment.GoogleStatus;
                                appointment.GoogleDescription = results.FirstOrDefault()?.Description ?? appointment.GoogleDescription;
                            });

                            // On a move, success first writes the preference meta to the new event
                            // and then deletes the old event, so the old one goes last.
                            if (context.IsMove)
                            {
                                var oldKalId = context.OriginalCalendarId;
                                var oldExtId = context.OriginalEventId;
                                operation.Successes.Add(async _ => {
                                    if (ZeusPreferenceSupport.AvailableItems.Count > 0 && appointment.ExternalId is { Length: > 0 })
                                    {
                                        var (meta, remove) = appointment.ZeusPreferenceDescriptionPatch(isUltra: IsUltra, items: ZeusPreferenceSupport.AvailableItems);
                                        if (remove)
                                            await _googleCalendar.RemoveDoctorPreferencesDescriptionAsync(appointment.KalenderExternalId!, appointment.ExternalId);
                                        else
                                            await _googleCalendar.SetEventPreferenceMetaAsync(appointment.KalenderExternalId!, appointment.ExternalId, meta);
                                    }
                                    await _googleCalendar.DeleteEventAsync(oldKalId, oldExtId);
                                });
                            }
                            else if (ZeusPreferenceSupport.AvailableItems.Count > 0 && appointment.ExternalId is { Length: > 0 })
                            {
                                // Without a move, preferences are applied through
                                // ApplyGoogleSuccessAsync to the result state that matches this
                                // record's calendar and event.
                                operation.Successes.Add(async state => await ApplyGoogleSuccessAsync(state, s =>
                                    s.AppointmentId == appointment.Id
                                    && string.Equals(s.CalendarId, appointment.KalenderExternalId, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(s.EventId, appointment.ExternalId, StringComparison.Ordinal)));
                            }

                            // Added notification calendars are written to the event, and every
                            // event id not reported as failed counts as patched.
                            if (notifAdds.Length > 0)
                            {
                                var patchedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                operation.Successes.Add(async _ => {
                                    var failedIds = await _googleCalendar.addNotificationToGoogleEvent(
                                        appointment.KalenderExternalId!, appointment.ExternalId!, editAppointment.NotificationTarget!, editAdditionalCalendars, saveParsed.AttendeeEmails.Count > 0 ? saveParsed.AttendeeEmails : editingParsed.AttendeeEmails);
                                    patchedIds.UnionWith(eventIds.Where(id => !failedIds.Contains(id)));
                                    return new GoogleAttendeePatchReport(patchedIds.ToList(), failedIds.ToList());
                                });
                            }
                            // For each removed calendar, the notification is deleted from the
                            // record's event. On success the matching event ids are collected; on
                            // false the calendar is listed as failed.
                            if (notifRemoves.Length > 0)
                            {
                                var failedDeight = new List<string>();
                                var deletedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                operation.Successes.Add(async _ => {
                                    foreach (var gcal in notifRemoves)
                                    {
                                        var folow = await _googleCalendar.deleteNotificationFromGoogleEvent(
                                            appointment.KalenderExternalId!, appointment.ExternalId!, $"SOURCE_ID:{editingParsed.Source}", editAppointment.NotificationTarget);
                                        if (folow == false) failedDeight.Add(gcal);
                                        else
                                        {
                                            foreach (var id in await _googleCalendar.GetMatchingEventIdsAsync(gcal, editAppointment.NotificationTarget!))
                                                if (id != null) deletedIds.Add(id);
                                        }
                                    }
                                    return new GoogleAttendeePatchReport(deletedIds.ToList(), failedDeight);
                                });
                            }

                            // All edits, targets and success handlers run as one operation.
                            var operationResult = await _googleCalendar.ApplyGoogleStateAsync(operation);
                            // The primary success state is the one for this record's current
                            // calendar and event; its color is used below.
                            var primaryAppliedState = operationResult.SucceededTargetKeys.FirstOrDefault(k =>
                                k.AppointmentId == appointment.Id
                                && string.Equals(k.CalendarId, appointment.KalenderExternalId, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(k.EventId, appointment.ExternalId, StringComparison.Ordinal));
                            var appliedIds = operationResult.SucceededTargetKeys
                                .Where(k => k.AppointmentId == appointment.Id)
                                .Select(k => k.EventId)
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);
                            // Links confirmed by the applied ids are saved as the record's Google
                            // identity and journaled. With none confirmed, the edit counts as not
                            // taken by Google and the save stops with a message.
                            var processedLinks = AppointmentEventLink.PartitionProcessed(targetLink, updateLinks, appliedIds);
                            if (processedLinks.Count > 0)
                            {
                                await _appointmentService.SaveGoogleIdentityAsync(appointment, processedLinks);
                                await _calendarWriteJournal.RecordProcessedAsync(_calendarWriteJournal.PendingOperationId, processedLinks);
                                if (primaryAppliedState != null)
                                {
                                    appliedCalendarColor = TryParseHexColor(primaryAppliedState.Color);
                                    NewApptCalendarColor = primaryAppliedState.Color ?? NewApptCalendarColor;
                                }
                            }
                            else
                            {
                                AppSafetyService.ReportError("TerminGcalEdit", "Google Calendar hat die Änderung nicht übernommen — Änderung zurückgesetzt.");
                                await AppMessageService.ShowAsync("Google Calendar", "Google Calendar hat die Änderung nicht übernommen. Daten wurden nicht geändert.");
                                return;
                            }

                            // Failed targets only add messages and set remoteIssue; the save still
                            // continues.
                            var failedCalendarIds = operationResult.FailedTargetKeys.ToList();
                            if (failedCalendarIds.Count > 0)
                            {
                                var attendeeIssues = new List<string>();
                                if (operationResult.FailedTargetKeys.Any(s => s.AppointmentId == appointment.Id))
                                    attendeeIssues.Add("Neue eingeladene Termine wurden nicht vollständig in Google aktualisiert.");
                                if (notifRemoves.Length > 0)
                                    attendeeIssues.Add("Einige entfernte Teilnehmer wurden in Google nicht aktualisiert.");
                                AppSafetyService.ReportError("TerminGcalSync", string.Join("\n", attendeeIssues));
                                remoteIssue = true;
                                remoteIssueParts.AddRange(attendeeIssues);
                            }

                            // An unsuccessful operation is reported and sets remoteIssue.
                            if (!operationResult.Succeeded)
                            {
                                remoteIssue = true;
                                AppSafetyService.ReportError("TerminGcalSync", operationResult.ErrorMessage ?? "Eine Google-Kalender-Aktion ist nicht vollständig abgeschlossen.");
                            }
                        }
                        else
                        {
                            AppSafetyService.ReportError("TerminBearbeiten:Google", "Original-Ziel der Google-Bearbeitung ist unbekannt — Google-Kalender wurde nicht verändert.");
                            await AppMessageService.ShowAsync("Google Calendar", "Das Original-Ziel des Termins konnte nicht bestimmt werden. Google-Kalender wurde nicht verändert.");
                        }
                    }

                    // Without Google, an edit is also written through
                    // UpdateAppointmentAndEditStorageAsync.
                    if (!AppSession.Config.UseGoogleCalendar)
                    {
                        if (sid != null)
                            await _appointmentService.UpdateAppointmentAndEditStorageAsync(appointment.Id, appointment, editAppointment);
                    }

                    // The popup selection follows the saved calendar, with the prefill flag raised
                    // only around the calendar assignment.
                    SelectedKalenderExternalId = editAppointment.KalenderExternalId;
                    _suppressGoogleCalendarRoomPrefill = true;
                    SelectedGoogleCalendarId = editAppointment.GoogleCalendarId ?? string.Empty;
                    _suppressGoogleCalendarRoomPrefill = false;
                    // Ultra records that have an event id are pushed on; the flag passed is true
                    // for new entries.
                    if (IsUltra && appointment.ExternalId is { Length: > 0 })
                        await TryPushAppointmentToLoaderAsync(appointment, isNew || sid == null, _editingAppointment, NewApptProvider);
                }
                catch (Exception ex)
                {
                    // An exception from the Google part is reported twice (detail and banner) and
                    // listed as a communication error for the final dialog.
                    AppSafetyService.ReportError("TerminSpeichern", ex);
                    AppSafetyService.ReportError("TerminSpeichern:Banner", "Zu aktualisieren: lokaler/Raumspiegel — Termin ist lokal, Serienrollback nicht angewendet.\n" + ex.Message);
                    remoteIssue = true;
                    remoteIssueParts.Add("Es ist ein Kommunikationsfehler mit Google Kalender aufgetreten.");
                }

                // New entries apply the color to the record, edits to the edit target; the list
                // reloads afterwards.
                ApplyCalendarColorToModel(isNew ? appointment : _editingAppointment, appliedCalendarColor, isNew);
                await RefreshAppointmentsAsync();
            }

            // Optional structured infusions
            if (ShowInfusionProtocol && IsInfusionProtocolApplicable(appointment))
            {
                // Infusion details for the record's Id are replaced whenever the protocol is shown
                // and applicable to it.
                await _appointmentService.ReplaceInfusionDetailsAsync(
                    appointment.Id,
                    BuildInfusionTypeCsv(),
                    BuildSelectedInfusionMedicationsCsv(),
                    InfusionDose,
                    InfusionDuration,
                    InfusionConcentrationPercent,
                    InfusionFlowRateMlPerHr,
                    InfusionPretreatment,
                    InfusionAutologEnabled);
                // The patient's height, weight and BMI are merged into the patient record.
                _patientService.MergePatientInfusionVitals(
                    SelectedPatient.Id,
                    InfusionPatientHeightCm,
                    InfusionPatientWeightKg,
                    InfusionPatientBmi);
            }

            // +++ TURBO LOG LOGGING +++
            try
            {
                var wText = GetCourseWeekdayFilterText();
                // The filter text "Alle Kurstage" is logged as ALL.
                var wDisplay = wText == "Alle Kurstage" ? "ALL" : wText;
                // The JSON is built by hand, escaping double quotes only in the title and the
                // source. The surrounding catch swallows any error, so logging cannot stop the
                // save.
                await _turboLog.LogTerminEventAsync("CREATE_UPDATE", appointment.Id, $"{{\"Title\":\"{appointment.Title?.Replace("\"", "\\\"")}\",\"NotificationTarget\":\"{saveParsed.Source?.Replace("\"", "\\\"")}\",\"Attendees\":\"{string.Join(",", saveParsed.AttendeeEmails)}\",\"Weekday\":\"{wDisplay}\",\"StartTime\":\"{appointment.StartTime}\",\"EndTime\":\"{appointment.EndTime}\"}}");
            }
            catch { /* ignore */ }

            if (remoteIssue)
            {
                var msg = string.Join("\n\n", remoteIssueParts);
                await AppMessageService.ShowAsync("Fehler im Google Kalender", msg);
            }
            }
            finally
            {
                // ALWAYS unlock — even on errors (otherwise
                // the SAVING-lock would hold forever)
                IsSaving = false;
                // Re-queries the save command now that the lock has been released.
                PlanCokpitSaveCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Deletes one entry. Waitlist entries are deleted without a dialog. For series entries,
        /// the future occurrences are counted in Firestore first, and a full-series warning asks
        /// for confirmation. Every non-waitlist delete then needs the disclosure dialog confirmed.
        /// </summary>
        [RelayCommand]
        private async Task DeleteAppointmentAsync(AppointmentDisplayModel? model)
        {
            if (model?.Appointment == null)
                return;

            var id = model.Appointment.Id;
            // The first entry with an appointment after the first item of today's list; in Ultra
            // mode it travels with the change message.
            var nextApp = TodaysAppointments.Skip(1).FirstOrDefault(m => m.Appointment != null)?.Appointment;

            // Waitlist removal
            if (model.Appointment.Status == "Warteliste")
            {
                await _appointmentService.DeleteAppointmentAsync(id);
                await RefreshAppointmentsAsync();
                
                if (IsUltra)
                    WeakReferenceMessenger.Default.Send(new AppointmentChangedMessage(id, nextApp?.Id));
                return;
            }

            // Recurring group deletion rules
            if (!string.IsNullOrEmpty(model.Appointment.RecurringGroupId))
            {
                var groupId = model.Appointment.RecurringGroupId;
                
                // Count all appointments in that group with date >= currently selected appointment's ScheduledAt
                int futureCount = 0;
                try
                {
                    // A Firestore structured query for appointments with this recurring_group_id
                    // and scheduled_at at or after this entry's. Both values are sent as strings,
                    // the time in round-trip ISO 8601 form.
                    var payload = new Dictionary<string, object> {
                        { "structuredQuery", new Dictionary<string, object>
                            {
                                { "from", new[] { new Dictionary<string, string> { { "collectionId", "appointments" } } } },
                                { "where", new Dictionary<string, object>
                                    {
                                        { "compositeFilter", new Dictionary<string, object>
                                            {
                                                { "op", "AND" },
                                                { "filters", new Dictionary<string, object>[] {
                                                    new Dictionary<string, object> { { "fieldFilter", new Dictionary<string, object> {
                                                            { "field", new Dictionary<string, string> { { "fieldPath", "recurring_group_id" } } },
                                                            { "op", "EQUAL" },
                                                            { "value", new Dictionary<string, string> { { "stringValue", groupId ?? string.Empty } } }
                                                        }
                                                    } },
                                                    new Dictionary<string, object> { { "fieldFilter", new Dictionary<string, object> {
                                                            { "field", new Dictionary<string, string> { { "fieldPath", "scheduled_at" } } },
                                                            { "op", "GREATER_THAN_OR_EQUAL" },
                                                            { "value", new Dictionary<string, string> { { "stringValue", model.Appointment.ScheduledAt.ToString("o") } } }
                                                        }
                                                    } }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        }
                    };
                    var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                    var res = await PraxismanagerV2.Services.FirebaseHttpService.SendHttpRequestWithIdTokenAsync(HttpMethod.Post, ":runQuery", jsonPayload);
                    if (res.IsSuccessStatusCode)
                    {
                        var responseContent = await res.Content.ReadAsStringAsync();
                        // Each result document adds one match of "document":, so 3 documents give
                        // 3. A failed request or a non-success status leaves the count at 0.
                        futureCount = System.Text.RegularExpressions.Regex.Matches(
                            responseContent, @"""document""\s*:",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
                    }
                }
                catch { futureCount = 0; }

                // The full-series warning appears only when the count reaches StoredSeriesCount.
                // With fewer, or after a failed query, no extra question is asked.
                if (futureCount >= RecurringSeriesHelper.StoredSeriesCount)
                {
                    var confirm = await AppMessageService.ShowAsync(
                        "Wiederholten Termin löschen",
                        "Sie löschen eine wiederholende Serie vollständig (alle 52 Folgetermine). Fortfahren?",
                        primaryText: "Alles löschen",
                        secondaryText: "Abbrechen");

                    if (confirm != ContentDialogResult.Primary)
                        return;
                }
            }

            {
                var partName = model.Appointment.PatientName ?? "—";
                var dlg = new PraxismanagerV2.Views.Dialogs.DisclosureDeleteDialog(this, "Termin löschen?",
                    $"Dieser Termin ist gebucht bei {partName} ({(int)model.Appointment.Duration} Min.). " +
                    "Wichtig: Im geschlossenen Bereich fragt das Programm nach, ob die Praxistermine aus den Google-Kalendern mitgelöscht werden sollen.");
                // Cancelling, or a dialog not confirmed, stops here before anything is deleted.
                if (dlg.ShowDialog() != true || !dlg.IsConfirmed) return;

                await _appointmentService.DeleteAppointmentAsync(id);
                await RefreshAppointmentsAsync();
                
                if (IsUltra)
                    WeakReferenceMessenger.Default.Send(new AppointmentChangedMessage(id, nextApp?.Id));
                // The event sync and toolbar refresh run in the background without being awaited.
                _ = RunEventSyncAndToolbarRefreshAsync();
            }
        }

        /// <summary>
        /// Marks expired proposals and reloads the list only if at least one changed; any error is
        /// swallowed.
        /// </summary>
        [RelayCommand]
        private async Task CheckExpiredProposalsAsync()
        {
            try
            {
                var updatedCount = await _appointmentService.CheckExpiredProposalsAsync();
                if (updatedCount > 0)
                {
                    await RefreshAppointmentsAsync();
                }
            }
            catch
            {
                // silently ignore
            }
        }

        /// <summary>
        /// Sends the proposal mail for an entry that has a proposed time. A mail already sent needs
        /// confirmation to resend. Only a true result marks it sent, reloads the list and confirms
        /// to the user.
        /// </summary>
        [RelayCommand]
        private async Task SendProposalsEmailAsync(AppointmentDisplayModel? model)
        {
            if (model?.Appointment == null || string.IsNullOrWhiteSpace(model.Appointment.ProposedNewTime))
                return;

            if (model.Appointment.IsProposalEmailSent)
            {
                var confirm = await AppMessageService.ShowAsync(
                    "E-Mail bereits versendet",
                    "Diese Vorschlags-E-Mail wurde bereits versendet. Soll sie erneut gesendet werden?",
                    primaryText: "Erneut senden",
                    secondaryText: "Abbrechen");
                
                if (confirm != ContentDialogResult.Primary)
                    return;
            }

            try
            {
                var sent = await _appointmentService.SendProposalEmailAsync(model.Appointment);
                if (sent)
                {
                    model.Appointment.IsProposalEmailSent = true;
                    await RefreshAppointmentsAsync();
                    await AppMessageService.ShowAsync("Erfolg", "Vorschlags-E-Mail wurde an den Patienten versendet.");
                }
            }
            catch (Exception ex)
            {
                await AppMessageService.ShowAsync("E-Mail Fehler", $"Die E-Mail konnte nicht gesendet werden: {ex.Message}");
            }
        }

        /// <summary>
        /// Moves the entry to the proposed time, confirms it, clears the proposal and the sent
        /// flag, and saves. A parse or save error is shown as a message.
        /// </summary>
        [RelayCommand]
        private async Task AcceptProposalAsync(AppointmentDisplayModel? model)
        {
            if (model?.Appointment == null || string.IsNullOrWhiteSpace(model.Appointment.ProposedNewTime))
                return;

            try
            {
                // The proposal text is parsed with the current culture and treated as local time.
                model.Appointment.ScheduledAt = DateTime.SpecifyKind(DateTime.Parse(model.Appointment.ProposedNewTime), DateTimeKind.Local);
                model.Appointment.Status = "Bestätigt";
                model.Appointment.ProposedNewTime = null; // remove the proposal
                model.Appointment.IsProposalEmailSent = false;

                await _appointmentService.UpdateAppointmentAndEditStorageAsync(model.Appointment.Id, model.Appointment, null);
                
                await RefreshAppointmentsAsync();
            }
            catch (Exception ex)
            {
                await AppMessageService.ShowAsync("Fehler", $"Vorschlag konnte nicht akzeptiert werden: {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task CreateDokuFromAppointmentAsync(AppointmentDisplayModel? model)
        {
            // Both navigation commands need an appointment and a main window; otherwise they do
            // nothing.
            if (model?.Appointment == null || PatientNavigationCoordinator.MainWindow == null)
                return;

            await PatientNavigationCoordinator.MainWindow.NavigateToPatientDocumentationAsync(
                model.Appointment.PatientId,
                createNew: true);
        }

        [RelayCommand]
        private async Task NavigateToPatientAsync(AppointmentDisplayModel? model)
        {
            if (model?.Appointment == null || PatientNavigationCoordinator.MainWindow == null)
                return;

            await PatientNavigationCoordinator.MainWindow.NavigateToPatientAsync(model.Appointment.PatientId);
        }
    }
}
