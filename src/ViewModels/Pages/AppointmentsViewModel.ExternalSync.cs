using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AppointmentsViewModel : ObservableObject
    {
        private async Task SyncExternalCalendarsCoreAsync(PracticeSettingsModel praxis, bool isPremium, bool hasGoogleConnection, string googleAuthDir, List<TagItem> allTags, List<GoogleCalendarConfig> calConfigs, bool forceCloudSync, List<AppointmentEntity> initialAppointments = null)
        {
            // This fast path runs before the wait. A non-forced call returns at once while another
            // run holds the lock instead of queuing behind it. Forced calls always wait. The
            // return here comes before WaitAsync, so nothing needs releasing.
            if (!forceCloudSync && _cloudSyncLock.CurrentCount == 0)
                return; // Skip valid cache calls to prevent background thrashing

            await _cloudSyncLock.WaitAsync();

            try
            {
                // The window runs from two months before the earlier date's month to three months
                // after the later date's month. With a week in March and a month view of April it
                // covers January 1 up to July 1.
                DateTime focusDate = CurrentWeekDate < CurrentMonthDate ? CurrentWeekDate : CurrentMonthDate;
                DateTime lengthDate = CurrentWeekDate > CurrentMonthDate ? CurrentWeekDate : CurrentMonthDate;

                DateTime syncStart = new DateTime(focusDate.Year, focusDate.Month, 1).AddMonths(-2);
                DateTime syncEnd = new DateTime(lengthDate.Year, lengthDate.Month, 1).AddMonths(3);

                // If a non-forced background sync is triggered while we are still fully covered by the last sync, skip it entirely.
                if (!forceCloudSync)
                {
                    var timeSinceLast = DateTime.UtcNow - _lastCloudSyncUtc;
                    // The skip needs a finished run within the last 20 seconds and a requested
                    // window that lies fully inside the last recorded Google window. MinValue
                    // means no window has been recorded yet.
                    if (timeSinceLast.TotalSeconds < 20 && _lastGoogleSyncRangeStart != DateTime.MinValue && syncStart >= _lastGoogleSyncRangeStart && syncEnd <= _lastGoogleSyncRangeEnd)
                    {
                        // This return is inside the try, so the finally block still releases the
                        // lock.
                        return;
                    }
                }

                bool anyChanges = false;

                // Snapshot for thread-safety
                var patientsSnapshot = Patients.ToList();
                // For duplicate patient Ids the later patient wins. For emails the first patient
                // wins, compared case-insensitively.
                var patientsById = new Dictionary<string, PatientEntity>(patientsSnapshot.Count, StringComparer.Ordinal);
                var patientsByEmail = new Dictionary<string, PatientEntity>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in patientsSnapshot)
                {
                    if (!string.IsNullOrEmpty(p.Id)) patientsById[p.Id] = p;
                    if (!string.IsNullOrWhiteSpace(p.Email) && !patientsByEmail.ContainsKey(p.Email))
                        patientsByEmail[p.Email] = p;
                }

                // Prefetch Google Calendar Configs if needed to determine "privat" blocks in the same pass as event fetching
                if (isPremium && hasGoogleConnection && calConfigs.Count == 0)
                {
                    try
                    {
                        // Configs are fetched once when none were passed in. A failure leaves the
                        // list empty, and events then get no calendar config.
                        calConfigs = await _googleCalendar.RefreshAndGetCalendarConfigsAsync();
                        if (calConfigs.Count > 0) {
                            // Setting anyChanges makes the view redraw with the new configs. The
                            // chips must be rebuilt on the UI thread.
                            anyChanges = true;
                            await Application.Current.Dispatcher.InvokeAsync(() => RebuildCalendarFilterChips(true, calConfigs));
                        }
                    }
                    catch { }
                }
                var calConfigById = new Dictionary<string, GoogleCalendarConfig>(StringComparer.Ordinal);
                foreach (var c in calConfigs)
                {
                    if (!string.IsNullOrEmpty(c.Id)) calConfigById[c.Id] = c;
                }

                // Responsive optimization: Reuse initial appointments from continuous load if available
                var existingAppts = initialAppointments != null ? new List<AppointmentEntity>(initialAppointments) : null;
                if (isPremium && hasGoogleConnection)
                {
                    try
                    {
                        _lastGoogleSyncRangeStart = syncStart;
                        _lastGoogleSyncRangeEnd = syncEnd;
                        var googleAppts = await _googleCalendar.GetUpcomingEventsAsync(syncStart, syncEnd);

                        if (existingAppts == null)
                            existingAppts = await _db.GetAllAppointmentsAsync();

                        // One-time migration: if _LegacyGoogleEventId still holds a raw Google ID (IMPORT_ prefix),
                        // promote it to GoogleEventId so the sync lookup can find the event properly.
                        // (Happens for entries that never went through IMPORT_ normalisation because they were found by title/patient)
                        if (!_oneTimeSyncMigrationsCheckedInSession)
                        {
                            // The flag is set before the loop, so the migration runs at most once
                            // per session, even if a save throws partway through.
                            _oneTimeSyncMigrationsCheckedInSession = true;
                            foreach (var a in existingAppts)
                            {
                                // Only values carrying the IMPORT_ prefix are moved. The same
                                // field also holds "NOBLOCK_" markers written during import, and
                                // those must stay where they are.
                                if (!string.IsNullOrEmpty(a._LegacyGoogleEventId) && a._LegacyGoogleEventId.StartsWith("IMPORT_"))
                                {
                                    a.GoogleEventId = a._LegacyGoogleEventId;
                                    a._LegacyGoogleEventId = "";
                                    await _db.SaveAppointmentAsync(a);
                                    anyChanges = true;
                                }
                            }
                        }

                        // Prepare Lookup Dictionaries for O(1) performance
                        var existingByGoogleId = new Dictionary<string, AppointmentEntity>(existingAppts.Count, StringComparer.Ordinal);
                        var staffGoogleIds = new HashSet<string>(StringComparer.Ordinal);

                        foreach (var a in existingAppts)
                        {
                            var id = a.GoogleEventId;
                            // If two appointments share an event id, the later one in the list
                            // wins.
                            if (!string.IsNullOrEmpty(id)) existingByGoogleId[id] = a;

                            // Track staff-owned IDs to skip them in import loop
                            if (!string.IsNullOrEmpty(a.Notizen) && a.Notizen.Contains("[GSTAFF:", StringComparison.Ordinal))
                            {
                                var m = s_gstaffExtractRx.Match(a.Notizen);
                                if (m.Success) staffGoogleIds.Add(m.Groups[1].Value);
                            }
                        }

                        var currentGoogleIds = new HashSet<string>(StringComparer.Ordinal);   // IMPORT_ prefixed IDs
                        var currentRawGoogleIds = new HashSet<string>(StringComparer.Ordinal); // Raw Google IDs (no prefix) for comparison with existing

                        // --- 1. IMPORT / UPDATE FROM GOOGLE ---
                        foreach (var gEvent in googleAppts)
                        {
                            // Titles matching these prefixes mark practice blockers that this app
                            // creates in Google.
                            bool isBlocker = (gEvent.Summary?.Contains("Praxis-Termin (Blockiert)") == true ||
                                             gEvent.Summary?.StartsWith("Praxis: ", StringComparison.OrdinalIgnoreCase) == true ||
                                             gEvent.Summary?.StartsWith("[Vorschlag] Praxis", StringComparison.OrdinalIgnoreCase) == true);
                            // Skip events owned by Ultra staff schedule sync (matched exactly by Google ID, NOT the GSTAFF: prefix)
                            if (!string.IsNullOrEmpty(gEvent.Id) && staffGoogleIds.Contains(gEvent.Id))
                            {
                                // Staff-owned events are skipped before the echo, cancel and
                                // import handling, so this loop never deletes or rewrites them.
                                continue;
                            }

                            // Skip events with our own prefix (echoes from Premium blocker creation)
                            if (gEvent.Summary != null && gEvent.Summary.StartsWith("Praxis-Termin:", StringComparison.OrdinalIgnoreCase))
                            {
                                // White-Glove Echo-Hunter: Clean up echoes that might have been created by other systems (like [ULTRA])
                                if (gEvent.Status != "cancelled" && gEvent.CreatedDateTimeOffset.HasValue && (DateTimeOffset.Now - gEvent.CreatedDateTimeOffset.Value).TotalMinutes > 10)
                                {
                                    // Only non-cancelled echoes created more than 10 minutes ago
                                    // are deleted in Google. Younger ones are left alone, and
                                    // delete failures are ignored.
                                    try { await _googleCalendar.DeleteEventAsync(gEvent.Id); } catch { }
                                }
                                
                                var googleEchoId = "IMPORT_" + gEvent.Id;
                                // Local copies of echoes are removed regardless of their age.
                                // Because of the continue below, echoes are never imported.
                                if (existingByGoogleId.TryGetValue(googleEchoId, out var echo))
                                {
                                    await _db.DeleteAppointmentAsync(echo);
                                    existingAppts.Remove(echo);
                                    existingByGoogleId.Remove(googleEchoId);
                                    anyChanges = true;
                                }
                                continue;
                            }

                            // Imported events are stored under "IMPORT_" plus the Google id.
                            // Events matched to a patient are switched to the raw id further down,
                            // which is why the lookup below tries both keys.
                            var googleEventViewId = "IMPORT_" + gEvent.Id;

                            // Collect for deletion check later
                            if (gEvent.Status != "cancelled") currentGoogleIds.Add(googleEventViewId);
                            if (!string.Equals(gEvent.Status, "cancelled", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(gEvent.Id))
                                currentRawGoogleIds.Add(gEvent.Id);

                            AppointmentEntity existingLocal = null;
                            if (!existingByGoogleId.TryGetValue(googleEventViewId, out existingLocal))
                            {
                                // Fallback: Check if event was stored with raw ID (v10.0.6 path)
                                if (!string.IsNullOrEmpty(gEvent.Id))
                                    existingByGoogleId.TryGetValue(gEvent.Id, out existingLocal);
                            }

                            // Events with practice-blocker titles are never imported as new
                            // appointments. They only update a local copy that already exists.
                            if (isBlocker && existingLocal == null) continue;

                            if (string.Equals(gEvent.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                            {
                                if (existingLocal != null)
                                {
                                    bool isBilled = existingLocal.IsAbgerechnet;
                                    // A booking counts as a portal booking when PatientId is
                                    // "PORTAL" or the title contains "] Online:". The orphan check
                                    // uses the same test.
                                    bool isPortal = existingLocal.PatientId == "PORTAL" || (existingLocal.Titel != null && existingLocal.Titel.Contains("] Online:"));

                                    // WICHTIG: Schutz vor Löschung!
                                    // Nur löschen, wenn es NICHT abgerechnet ist UND NICHT gerade in der UI (EditingAppointmentId) bearbeitet wird.
                                    // Das verhindert das "versehentliche Löschen mitten im Schreiben", wenn ein Sync im Hintergrund läuft.
                                    if (!isBilled && !isPortal && existingLocal.Id != EditingAppointmentId)
                                    {
                                        await _db.DeleteAppointmentAsync(existingLocal);
                                        existingAppts.Remove(existingLocal);
                                        anyChanges = true;
                                    }
                                }
                            }
                            else
                            {
                                // Events without a start or end are ignored here. Their raw id is
                                // already in currentRawGoogleIds, so their local copies are not
                                // treated as orphans.
                                if (gEvent.Start == null || gEvent.End == null) continue;

                                // An event is all-day when only a date is given. Unparsable dates
                                // fall back to today, with the end at today plus one hour.
                                bool isAllDay = gEvent.Start.DateTime == null && !string.IsNullOrEmpty(gEvent.Start.Date);
                                DateTime start = gEvent.Start.DateTime ?? (DateTime.TryParse(gEvent.Start.Date, out var sd) ? sd : DateTime.Today);
                                DateTime end = gEvent.End.DateTime ?? (DateTime.TryParse(gEvent.End.Date, out var ed) ? ed : DateTime.Today.AddHours(1));

                                // 🛡️ TIMEZONE SHIELD: Google SDK returns these as Local time.
                                // We keep them as is to preserve "Privat Block" consistency.

                                string calId = _googleCalendar.GetEventCalendarId(gEvent.Id);
                                GoogleCalendarConfig calConfig = null;
                                if (!string.IsNullOrEmpty(calId))
                                    calConfigById.TryGetValue(calId, out calConfig);

                                bool isUltraApp = AppSession.IsUltra;
                                string legacyNote = "";

                                if (isUltraApp)
                                {
                                    // "Nie" never blocks online booking. "NurBeschäftigt" blocks
                                    // unless the event is marked transparent. Any other value, or
                                    // a missing config, blocks.
                                    bool shouldBlock = (calConfig?.BlockOnline ?? "Immer") switch
                                    {
                                        "Nie" => false,
                                        "NurBeschäftigt" => !string.Equals(gEvent.Transparency, "transparent", StringComparison.OrdinalIgnoreCase),
                                        _ => true
                                    };
                                    // An empty value means the event blocks. Non-blocking events
                                    // store "NOBLOCK_" plus their id.
                                    legacyNote = shouldBlock ? "" : "NOBLOCK_" + gEvent.Id;
                                }

                                if (existingLocal != null)
                                {
                                    bool googleUpdateIsNewer = false;
                                    if (gEvent.UpdatedDateTimeOffset.HasValue)
                                    {
                                        // Compare with local modification time — 3s buffer for clock drift
                                        DateTime gUpdated = gEvent.UpdatedDateTimeOffset.Value.LocalDateTime;
                                        // With a local save at 10:00:00, a Google update at
                                        // 10:00:02 is not newer, while one at 10:00:04 is.
                                        googleUpdateIsNewer = gUpdated > existingLocal.ModifiedAt.AddSeconds(3);
                                    }
                                    // Responsive: if the app was just saved by the user, skip Google Sync updates that might be stale
                                    if (!forceCloudSync && !googleUpdateIsNewer && (DateTime.Now - existingLocal.ModifiedAt).TotalSeconds < 30)
                                    {
                                        continue;
                                    }

                                    bool hasChanges = false;
                                    if (existingLocal.StartTime != start) { existingLocal.StartTime = start; hasChanges = true; }
                                    if (existingLocal.EndTime != end)
                                    {
                                        // All-day events end at midnight in Google. A local end
                                        // one second earlier, 23:59:59 of the day before, counts
                                        // as equal and is kept.
                                        if (!isAllDay || existingLocal.EndTime != end.AddSeconds(-1))
                                        {
                                            existingLocal.EndTime = end; hasChanges = true;
                                        }
                                    }

                                    // Clinical entries, meaning those with a patient or a blocker
                                    // title, keep their local title and notes. Only private
                                    // entries take both from Google.
                                    bool isClinicalPatient = !string.IsNullOrEmpty(existingLocal.PatientId) || isBlocker;

                                    if (isClinicalPatient)
                                    {
                                        // White-Glove Bi-directional ID Healing
                                        // If the title was already changed by an individual name addition, but ID still has IMPORT_ override
                                        if (!string.IsNullOrEmpty(existingLocal.PatientId) && !string.IsNullOrEmpty(existingLocal.GoogleEventId) && existingLocal.GoogleEventId.StartsWith("IMPORT_"))
                                        {
                                            // Entries with a patient use the raw Google id without
                                            // the prefix, the same form new patient matches get
                                            // below.
                                            existingLocal.GoogleEventId = gEvent.Id; // Ensure Event ID does NOT have IMPORT_
                                            hasChanges = true; // So that DB gets the fix
                                        }
                                    }
                                    else
                                    {
                                        // Privat events: keep Titel & Notizen from Google as display source
                                        if (!string.IsNullOrWhiteSpace(gEvent.Summary) && existingLocal.Titel != gEvent.Summary)
                                        {
                                            existingLocal.Titel = gEvent.Summary;
                                            hasChanges = true;
                                        }
                                        string rawDesc = CalendarNotesHtmlHelper.CleanHtmlIfNeeded(gEvent.Description ?? "");
                                        // Google metadata is stripped from both sides before
                                        // comparing, so metadata alone never triggers a rewrite.
                                        string rawLocalNotes = s_stripGoogleMetaRx.Replace(existingLocal.Notizen ?? "", "").Trim();
                                        string rawGoogleNotes = s_stripGoogleMetaRx.Replace(rawDesc, "").Trim();
                                        if (rawLocalNotes != rawGoogleNotes)
                                        {
                                            // [CLOUD ENHANCEMENT] Explicitly restore GoogleEventId and GoogleCalendarId
                                            // if they were somehow stripped by the copy assignment
                                            string preservedGoogleId = existingLocal.GoogleEventId;
                                            string preservedCalId = existingLocal.GoogleCalendarId;
                                            
                                            existingLocal.Notizen = rawGoogleNotes;
                                            
                                            if (!string.IsNullOrEmpty(preservedGoogleId)) 
                                                existingLocal.GoogleEventId = preservedGoogleId;
                                            if (!string.IsNullOrEmpty(preservedCalId)) 
                                                existingLocal.GoogleCalendarId = preservedCalId;

                                            hasChanges = true;
                                        }
                                    }

                                    // The calendar id is overwritten only when Google reports one.
                                    if (!string.IsNullOrEmpty(calId) && existingLocal.GoogleCalendarId != calId)
                                    {
                                        existingLocal.GoogleCalendarId = calId; hasChanges = true;
                                    }

                                    // V10.0.4: Update Room, Owner assignment and Privat tag for synced Google Calendar events (Ultra or Premium for tags)
                                    if (isUltraApp)
                                    {
                                        if (calConfig != null && !string.IsNullOrEmpty(calConfig.DefaultRoomId) && existingLocal.RoomId != calConfig.DefaultRoomId)
                                        {
                                            // The calendar's default room fills an empty room or
                                            // replaces the room of an entry still keyed with
                                            // IMPORT_. Rooms on patient-keyed entries are kept.
                                            if (string.IsNullOrEmpty(existingLocal.RoomId) || existingLocal.GoogleEventId.StartsWith("IMPORT_"))
                                            {
                                                existingLocal.RoomId = calConfig.DefaultRoomId;
                                                hasChanges = true;
                                            }
                                        }
                                        if ((existingLocal._LegacyGoogleEventId ?? "") != legacyNote)
                                        {
                                            existingLocal._LegacyGoogleEventId = legacyNote;
                                            hasChanges = true;
                                        }

                                        // Keep [GPRIV] tag in sync with the calendar's isPrivate flag.
                                        bool isGoogleBlocker = string.IsNullOrEmpty(existingLocal.PatientId) || _googleCalendar.IsEventFromPrivateCalendar(gEvent.Id);
                                        bool hasGpriv = (existingLocal.Notizen ?? "").Contains("[GPRIV]");
                                        
                                        // Determine the target owner if we should be assigned one:
                                        // Prefer calendar default. If set as non-private, use the current user immediately.
                                        string targetOwnerId = string.IsNullOrEmpty(calConfig?.DefaultOwnerUserId) 
                                            ? (isGoogleBlocker ? AppSession.CurrentUser?.Id ?? "" : existingLocal.OwnerUserId)
                                            : calConfig.DefaultOwnerUserId;

                                        if (isGoogleBlocker && !hasGpriv)
                                        {
                                            existingLocal.Notizen = existingLocal.Notizen + "\n[GPRIV]";
                                            hasChanges = true;
                                        }
                                        else if (!isGoogleBlocker && hasGpriv)
                                        {
                                            existingLocal.Notizen = s_stripGprivRx.Replace(existingLocal.Notizen ?? "", "");
                                            // When the marker is removed and the calendar has no
                                            // default owner, the owner is cleared.
                                            if (string.IsNullOrEmpty(calConfig?.DefaultOwnerUserId)) targetOwnerId = "";
                                            hasChanges = true;
                                        }

                                        // Apply owner if this is an imported event (Not yet explicitly saved by full-detail editor)
                                        if (existingLocal.GoogleEventId.StartsWith("IMPORT_") && existingLocal.OwnerUserId != targetOwnerId)
                                        {
                                            existingLocal.OwnerUserId = targetOwnerId ?? "";
                                            hasChanges = true;
                                        }
                                    }

                                    // The database is written only when a field actually changed.
                                    if (hasChanges)
                                    {
                                        await _db.SaveAppointmentAsync(existingLocal);
                                        anyChanges = true;
                                    }
                                    // else: nothing changed → skip DB write entirely
                                }
                                else
                                {
                                    // New event from Google
                                    var newAppt = new AppointmentEntity
                                    {
                                        Id = Guid.NewGuid().ToString("N"),
                                        StartTime = start,
                                        EndTime = end,
                                        Titel = gEvent.Summary ?? "Online Termin",
                                        Notizen = CalendarNotesHtmlHelper.CleanHtmlIfNeeded(gEvent.Description ?? ""),
                                        _LegacyGoogleEventId = legacyNote
                                    };
                                    newAppt.GoogleEventId = googleEventViewId; // Always set properly now
                                    if (!string.IsNullOrEmpty(calId)) newAppt.GoogleCalendarId = calId;

                                    // V10.0.4: Assign Room, Default Owner and Privat Tag for new imported events (Ultra or Premium for tags)
                                    if (isUltraApp)
                                    {
                                        if (calConfig != null && !string.IsNullOrEmpty(calConfig.DefaultRoomId))
                                            newAppt.RoomId = calConfig.DefaultRoomId;
                                        if (calConfig != null && !string.IsNullOrEmpty(calConfig.DefaultOwnerUserId))
                                            newAppt.OwnerUserId = calConfig.DefaultOwnerUserId;

                                        // Always mark as Privat in the notes on first import. 
                                        // The Helper will hide it for non-private ones, and the user can remove it in the editor.
                                        newAppt.Notizen = newAppt.Notizen + "\n[GPRIV]";
                                        if (string.IsNullOrEmpty(newAppt.OwnerUserId)) newAppt.OwnerUserId = AppSession.CurrentUser?.Id ?? "";
                                    }

                                    // Ensure desc always populated into view
                                    var desc = gEvent.Description ?? "";

                                    // Loose Email Check
                                    if (!string.IsNullOrEmpty(desc))
                                    {
                                        // The first email-like match in the description is looked
                                        // up case-insensitively. The first patient registered with
                                        // that email wins.
                                        var m = s_emailRx.Match(desc);
                                        if (m.Success && patientsByEmail.TryGetValue(m.Value, out var p))
                                            newAppt.PatientId = p.Id;
                                    }

                                    // Check by Name if no ID found (Strict Nachname + Vorname check)
                                    if (string.IsNullOrEmpty(newAppt.PatientId) && !string.IsNullOrEmpty(gEvent.Summary))
                                    {
                                        // Both names must be at least 2 characters after trimming
                                        // and appear in the title, case-insensitively. This is a
                                        // substring test, so the title "Annabelle Bergmann" also
                                        // matches Vorname "Anna" with Nachname "Berg". The first
                                        // patient in the list wins.
                                        var p2 = patientsSnapshot.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Nachname) && p.Nachname.Trim().Length >= 2 &&
                                                                                      !string.IsNullOrWhiteSpace(p.Vorname) && p.Vorname.Trim().Length >= 2 &&
                                                                                      gEvent.Summary.Contains(p.Nachname.Trim(), StringComparison.OrdinalIgnoreCase) &&
                                                                                      gEvent.Summary.Contains(p.Vorname.Trim(), StringComparison.OrdinalIgnoreCase));
                                        if (p2 != null) newAppt.PatientId = p2.Id;
                                    }

                                    if (!string.IsNullOrEmpty(newAppt.PatientId))
                                    {
                                        // Patient recognized → this IS a clinical appointment, NOT a Google blocker.
                                        // Restore the raw Google ID so it renders correctly.
                                        newAppt.GoogleEventId = gEvent.Id;
                                        // Only add [GPRIV] if the event comes from a private calendar OR is explicitly not from a normal calendar
                                        if (isUltraApp && !_googleCalendar.IsEventFromPrivateCalendar(gEvent.Id))
                                        {
                                            newAppt.Notizen = s_stripGprivRx.Replace(newAppt.Notizen ?? "", "").Trim();
                                        }
                                    }
                                    // else: personal event → keep IMPORT_ prefix so it renders as blocker

                                    await _db.SaveAppointmentAsync(newAppt);
                                    existingAppts.Add(newAppt);
                                    // The entry is indexed under its final id, so a later event
                                    // with the same id in this batch finds it.
                                    existingByGoogleId[newAppt.GoogleEventId] = newAppt;
                                    anyChanges = true;
                                }
                            }
                        }

                        // --- 2. IDENTIFY ORPHANS (DELETIONS) ---
                        var toDelete = existingAppts.Where(a =>
                            _googleCalendar.LastFetchSucceeded && BelongsToCurrentUserExternalSync(a) &&
                            !a.IsAbgerechnet &&
                            a.PatientId != "PORTAL" &&
                            (a.Titel == null || !a.Titel.Contains("] Online:")) &&
                            a.Id != EditingAppointmentId &&
                            !string.IsNullOrEmpty(a.GoogleEventId) &&
                            (string.IsNullOrEmpty(a.GoogleCalendarId) || _googleCalendar.WasCalendarFetched(a.GoogleCalendarId)) &&
                            // ACTUAL SAFETY: Never delete locally changed appointments (last 15s)
                            // This prevents deletion if Google API is slow to index the entry we just saved.
                            (a.GoogleEventId.StartsWith("IMPORT_") || (DateTime.Now - a.ModifiedAt).TotalSeconds >= 15) &&
                            // Guard: only touch events within the synced window to prevent
                            // an empty API response from wiping the entire local DB.
                            a.StartTime >= syncStart && a.StartTime <= syncEnd &&
                            !currentRawGoogleIds.Contains(a.GoogleEventId.StartsWith("IMPORT_") ? a.GoogleEventId.Substring(7) : a.GoogleEventId)
                        ).ToList();

                        // Orphan rule for the filter above. An appointment is deleted only when
                        // every one of these holds: the fetch succeeded, it belongs to this user's
                        // external sync, it is not billed, not a portal booking and not open in
                        // the editor, it has an event id, its calendar is unknown or was fetched
                        // in this run, and it starts inside the sync window. Its id, with the
                        // 7-character "IMPORT_" prefix cut off, must also be missing from
                        // currentRawGoogleIds. Ids without the prefix are spared for 15 seconds
                        // after a local save.
                        foreach (var a in toDelete)
                        {
                            await _db.DeleteAppointmentAsync(a);
                            existingAppts.Remove(a);
                            anyChanges = true;
                        }
                    }
                    catch { }
                }

                // Refresh Ultra Staff Schedules
                if (isPremium && hasGoogleConnection && AppSession.IsUltra && AppSession.IsMaster)
                {
                    try
                    {
                        PraxismanagerV2.Services.GoogleServerSync.EnsureUploadedAsync(praxis.LicenseKey);
                    }
                    catch { }
                }

                // Refresh Microsoft Staff Schedules
                if (isPremium && praxis.MicrosoftConnected && AppSession.IsUltra && AppSession.IsMaster)
                {
                    try
                    {
                        PraxismanagerV2.Services.MicrosoftServerSync.EnsureUploadedAsync(praxis.LicenseKey);
                    }
                    catch { }
                }

                // Level 5 V10.0.14: Run on-demand migration of local events into Google staff calendars for Ultra Master
                if (AppSession.IsUltra && AppSession.IsMaster)
                {
                    try {
                        await PraxismanagerV2.Services.StaffScheduleMigration.RunIfNeededAsync();
                    } catch { }
                }

                // --- ONLINE ABGLEICH: POSITIVE ÜBERTRAGUNG (CRASH PROTECTION) ---
                if (isPremium && hasGoogleConnection && !AppSession.IsUltra)
                {
                    // Level 3: We push Onlinebuchungen (PORTAL) to Google using a locally mapped, meticulously crash-resilient engine
                    try
                    {
                        // The map is keyed by local appointment Id. A missing or unreadable file
                        // yields an empty map.
                        string mapPath = Path.Combine(googleAuthDir, "online_push_map.json");
                        var pushMap = new Dictionary<string, OnlinePushEntry>();
                        try
                        {
                            if (File.Exists(mapPath))
                            {
                                var js = File.ReadAllText(mapPath);
                                pushMap = JsonSerializer.Deserialize<Dictionary<string, OnlinePushEntry>>(js) ?? new Dictionary<string, OnlinePushEntry>();
                            }
                        }
                        catch { }

                        // Falls back to the database when the Google block did not load the list.
                        var allForPush = existingAppts ?? await _db.GetAllAppointmentsAsync();
                        // Keyed by local appointment Id to match the push map's keys.
                        var existingByGoogleId = new Dictionary<string, AppointmentEntity>(allForPush.Count, StringComparer.Ordinal);
                        foreach (var a in allForPush)
                        {
                            if (!string.IsNullOrEmpty(a.Id)) existingByGoogleId[a.Id] = a;
                        }

                        bool mapChanged = false;

                        // 1. HEAL: Sync existing map entries (updates/deletes existing Google events and removes missing ones)
                        foreach (var kv in pushMap.ToList())
                        {
                            // Map entries fall into four cases: the local entry is gone, its event
                            // id was replaced, it was rescheduled, or it is unchanged.
                            if (!existingByGoogleId.TryGetValue(kv.Key, out var existingLocal))
                            {
                                // Case 1: Completely Orphaned in Local DB. Hard delete from Google & unmap.
                                await _googleCalendar.DeleteEventAsync(kv.Value.GoogleId);
                                pushMap.Remove(kv.Key);
                                mapChanged = true;
                            }
                            else if (existingLocal.GoogleEventId != kv.Value.GoogleId)
                            {
                                // Case 2: Locally Overwritten! Another user (e.g. Premium owner) deleted the push event 
                                // and saved their own "Privat-Block" (or someone deleted the push event externally on Google).
                                // The App's import loop is handling updating the app's existingLocal to use the newGoogleId. 
                                // We MUST unmap it, otherwise this heal loop will destroy the block.
                                pushMap.Remove(kv.Key);
                                mapChanged = true;
                            }
                            else if (existingLocal.StartTime != kv.Value.Start || existingLocal.EndTime != kv.Value.End)
                            {
                                // Case 3: Rescheduled locally. Sync update to Google instead of deleting.
                                patientsById.TryGetValue(existingLocal.PatientId ?? "", out var p);
                                bool isAnon = IsGoogleAnonymized();
                                string pushTitle = BuildPatientGoogleTitle(existingLocal, p, isAnon);
                                string cleanedNotes = CleanNotesForGoogle(existingLocal.Notizen);
                                string pushDesc = BuildPatientGoogleDescription(existingLocal, p, cleanedNotes, isAnon);
                                await _googleCalendar.UpdateEventAsync(kv.Value.GoogleId, existingLocal.StartTime, existingLocal.EndTime, pushTitle, pushDesc);
                                kv.Value.Start = existingLocal.StartTime;
                                kv.Value.End = existingLocal.EndTime;
                                mapChanged = true;
                            }
                            else
                            {
                                // Case 4: Memory cleanup. If the event is older than 7 days, drop it from the map.
                                if (kv.Value.End < DateTime.Now.AddDays(-7))
                                {
                                    // Entries that ended more than 7 days ago are dropped from the
                                    // map without any Google call.
                                    pushMap.Remove(kv.Key);
                                    mapChanged = true;
                                }
                            }
                        }

                        // 2. DISCOVER: New, unmapped Online bookings
                        var missingPush = allForPush.Where(a =>
                            string.IsNullOrEmpty(a.GoogleEventId) &&
                            !(a.Notizen ?? "").Contains("[GSTAFF:") &&
                            !a.IsProposal && // Wichtig: Vorschlaege nicht pushen!
                            a.EndTime > DateTime.Now.AddDays(-1) &&
                            (a.Titel?.Contains("] Online:") == true || a.PatientId == "PORTAL") &&
                            AppSession.CanSeeAppointmentOf(a.OwnerUserId)
                        ).ToList();

                        // Discovery picks portal bookings without a Google id that are not staff
                        // entries or proposals, ended less than a day ago and are visible to the
                        // current user.
                        foreach (var mp in missingPush)
                        {
                            patientsById.TryGetValue(mp.PatientId ?? "", out var p);
                            bool isAnon = IsGoogleAnonymized();
                            string pushTitle = BuildPatientGoogleTitle(mp, p, isAnon);
                            string cleanedNotes = CleanNotesForGoogle(mp.Notizen);
                            string pushDesc = BuildPatientGoogleDescription(mp, p, cleanedNotes, isAnon);
                            // Level 3: Explicitly falls to Primary calendar per request
                            string newId = await _googleCalendar.CreateBlockedEventAsync(mp.StartTime, mp.EndTime, pushTitle, pushDesc);
                            // An empty id leaves the booking unmapped, so it is picked up again on
                            // the next run.
                            if (!string.IsNullOrEmpty(newId))
                            {
                                mp.GoogleEventId = newId;
                                await _db.SaveAppointmentAsync(mp);
                                pushMap[mp.Id] = new OnlinePushEntry { GoogleId = newId, Start = mp.StartTime, End = mp.EndTime };
                                mapChanged = true;
                                anyChanges = true;
                            }
                        }

                        if (mapChanged)
                        {
                            // The file is written only when an entry was added, changed or
                            // removed.
                            File.WriteAllText(mapPath, JsonSerializer.Serialize(pushMap));
                        }
                    }
                    catch { }
                }

                // --- APPLE CALENDAR SYNC ---
                try
                {
                    var appleEvents = await _appleCalendarService.FetchAppleEventsAsync();
                    // Lists of equal length are compared pair by pair by position, so a mere
                    // change of order also counts as a change.
                    bool appleChanged = (appleEvents.Count != _cachedAppleEvents.Count) ||
                                        appleEvents.Zip(_cachedAppleEvents, (a, b) => a.StartTime != b.StartTime || a.EndTime != b.EndTime || a.Titel != b.Titel).Any(diff => diff);
                    
                    if (appleChanged)
                    {
                        _cachedAppleEvents = appleEvents;
                        anyChanges = true;
                    }
                }
                catch { }

                // Set after all steps, including those whose errors were swallowed. This is the
                // timestamp the 20-second skip above reads.
                _lastCloudSyncUtc = DateTime.UtcNow;

                if (anyChanges)
                {
                    var updatedAppointments = existingAppts ?? await _db.GetAllAppointmentsAsync();
                    // Legacy blockers are merged and patients loaded before the view is rebuilt,
                    // so the view gets the complete list.
                    updatedAppointments = await MergeLegacyBlockersAsync(updatedAppointments);
                    await EnsureAppointmentPatientsLoadedAsync(updatedAppointments);

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        ApplyLocalAppointmentsToView(updatedAppointments, allTags, calConfigs, _cachedAppleEvents, isPremium && hasGoogleConnection);
                    });
                }
            }
            finally
            {
                // Runs on every path after the wait, including the early return.
                _cloudSyncLock.Release();
            }
        }
    }
}
