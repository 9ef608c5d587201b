/*
 * Builds the week and month grids of the appointments page from in-memory display models, and
 * backs the new-appointment and online-booking editor with derived properties and commands. The
 * navigation commands shift CurrentWeekDate or CurrentMonthDate and rebuild only the visible grid
 * from _lastFilteredAppointments. They mark the other grid dirty and start a background refresh
 * when the target date nears the edge of the last synced range. MergeLegacyBlockersAsync is a
 * load-time pass that folds old blocker appointments into their parents' buffer tags and deletes
 * them. A session flag keeps it from rescanning once a pass has finished.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class AppointmentsViewModel : ObservableObject
    {
        public bool IsAppointmentPopupOpen
        {
            get => _isAppointmentPopupOpen;
            set
            {
                // SetProperty returns true only when the value actually changes, so the opening
                // hook runs once per transition to open, not on every redundant set or on closing.
                if (SetProperty(ref _isAppointmentPopupOpen, value) && value)
                {
                    OnAppointmentPopupOpening();
                }
            }
        }

        public string EditingOnlineBookingSummary
        {
            get
            {
                // Non-portal appointments get an empty summary so the view can bind
                // unconditionally.
                if (!IsEditingUnassignedOnlineBooking)
                    return string.Empty;

                var rawNotes = _editingDisplayModel?.Appointment?.Notizen ?? string.Empty;
                // Splitting on '\n' leaves a trailing '\r' on Windows line endings, which the Trim
                // below removes. A line only matches if "Patient:" is its very first text, with no
                // leading spaces.
                foreach (var rawLine in rawNotes.Split('\n'))
                {
                    if (rawLine.StartsWith("Patient:", StringComparison.OrdinalIgnoreCase))
                    {
                        var value = rawLine.Substring("Patient:".Length).Trim();
                        if (!string.IsNullOrWhiteSpace(value))
                            return value;
                    }
                }

                // Fallback order is the first non-empty "Patient:" line in the notes, then the
                // display model's PatientName, then the fixed label.
                return string.IsNullOrWhiteSpace(_editingDisplayModel?.PatientName)
                    ? "Online-Buchung"
                    : _editingDisplayModel.PatientName;
            }
        }

        public bool IsEditingUnassignedOnlineBooking =>
            string.Equals(_editingDisplayModel?.Appointment?.PatientId, "PORTAL", StringComparison.Ordinal);

        /// <summary>
        /// The cast truncates rather than rounds, e.g. a zoom of 1.255 gives 125.5 and shows
        /// "125%".
        /// </summary>
        public string CalendarZoomPercent => $"{(int)(CalendarZoom * 100)}%";

        public bool HasApptNotes => !string.IsNullOrWhiteSpace(NewApptNotes);

        /// <summary>
        /// One-shot transparent cleanup of legacy per-visit 'Blocker (...)' appointments.
        /// Merges every blocker cluster into its own parent appointment (adding offsets/buffer
        /// minutes to the parent's [BUF] tag if the parent has none yet), deletes the blockers
        /// from DB, and returns the cleaned list. Idempotent: runs until the first successful
        /// pass, never mutates anything when no legacy blockers are present.
        /// </summary>
        private async Task<List<AppointmentEntity>> MergeLegacyBlockersAsync(List<AppointmentEntity> all)
        {
            // Once a pass has completed in this session, later loads skip the scan entirely. The
            // catch below does not set the flag, so a failed pass is retried on the next load.
            if (_legacyBlockersCheckedInSession) return all;
            try
            {
                // A legacy blocker needs a title starting with "Blocker (" and notes that match
                // the link pattern. The pattern's first capture group is taken as the parent
                // appointment's Id.
                var blockers = all.Where(a =>
                    !string.IsNullOrEmpty(a.Notizen) &&
                    !string.IsNullOrEmpty(a.Titel) &&
                    a.Titel.StartsWith("Blocker (", StringComparison.Ordinal) &&
                    s_legacyLinkRx.IsMatch(a.Notizen)).ToList();

                if (blockers.Count == 0)
                {
                    _legacyBlockersCheckedInSession = true;
                    return all;
                }

                // Grouping by Id before building the dictionary keeps duplicate Ids from throwing;
                // the first entity per Id wins.
                var byId = all.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
                foreach (var grp in blockers.GroupBy(b => s_legacyLinkRx.Match(b.Notizen).Groups[1].Value))
                {
                    if (byId.TryGetValue(grp.Key, out var parent))
                    {
                        var (vorlauf, nachlauf) = AppointmentBuffers.Parse(parent.Notizen);
                        // The buffer tag is only rebuilt when the parent carries no buffer minutes
                        // yet, so existing tags are never overwritten.
                        if (vorlauf == 0 && nachlauf == 0)
                        {
                            // Bisher nur Legacy-Blocker (kein Parent-Segment): Puffer wiederherstellen.
                            int bV = 0, bN = 0;
                            foreach (var bl in grp)
                            {
                                // Each blocker's length is rounded to whole minutes. Titles
                                // containing "Vorlauf" add to the before-buffer, all others to the
                                // after-buffer. For example, a 15-minute Vorlauf blocker plus a
                                // 10-minute other blocker give a tag of 15/10.
                                int dv = (int)Math.Round((bl.EndTime - bl.StartTime).TotalMinutes);
                                if (bl.Titel.Contains("Vorlauf")) bV += dv; else bN += dv;
                            }
                            parent.Notizen = AppointmentBuffers.WithTag(parent.Notizen, bV, bN);
                            await _db.SaveAppointmentAsync(parent);
                        }
                        // Wenn der Parent Buffer hat (serieller Nachzug): nur kaputte Blocker löschen.
                    }
                    // Kaputte Legacy-Blocker entfernen (mit oder ohne Parent)
                    foreach (var bl in grp)
                        await _db.DeleteAppointmentAsync(bl);
                }

                _legacyBlockersCheckedInSession = true;
                // The returned list omits every detected blocker, so callers never render them
                // even though the caller's original list is left as it was.
                return all.Where(a => !blockers.Contains(a)).ToList();
            }
            catch (Exception) { return all; }
        }

        private void BuildWeekView(List<AppointmentDisplayModel> allAppts)
        {
            // Adding 7 before the modulo keeps the result non-negative. For a Sunday this gives (7
            // + 0 - 1) % 7 = 6, so the week starts on the preceding Monday.
            int daysFromMonday = (7 + ((int)CurrentWeekDate.DayOfWeek - (int)DayOfWeek.Monday)) % 7;
            DateTime startOfWeek = CurrentWeekDate.AddDays(-1 * daysFromMonday).Date;
            DateTime endOfWeek = startOfWeek.AddDays(6).AddHours(23).AddMinutes(59);
            WeekViewTitle = $"{startOfWeek:dd. MMMM} - {endOfWeek:dd. MMMM yyyy}";

            // Header-Tage (samt Wochenende, falls eingeblendet)
            WeekDayHeaders.Clear();
            // Hiding weekends shrinks the grid to Monday–Friday columns. Header column indices
            // start at 1, leaving column 0 of the view free.
            int maxCols = ShowWeekends ? 7 : 5;
            for (int i = 0; i < maxCols; i++)
            {
                DateTime d = startOfWeek.AddDays(i);
                WeekDayHeaders.Add(new WeekDayHeaderModel
                {
                    Date = d,
                    DisplayText = $"{d:ddd, dd.MM.}",
                    ColumnIndex = i + 1
                });
            }

            WeekAppointments.Clear();
            WeekBuffers.Clear();
            AllDayAppointments.Clear();

            // The end bound is exclusive, so an appointment ending exactly at Monday 00:00 of this
            // week is left out.
            var weekAppts = allAppts
                .Where(a => a.Appointment.StartTime <= endOfWeek &&
                            (a.Appointment.EndTime > startOfWeek || a.Appointment.StartTime >= startOfWeek))
                .ToList();

            var multiDayCandidates = new List<AppointmentDisplayModel>();
            foreach (var appt in weekAppts)
            {
                // Sunday (DayOfWeek 0) becomes -1 and is remapped to column 6, giving Monday = 0 …
                // Sunday = 6. WeekColumn and ColumnSpan are written onto the shared display model
                // objects.
                int day = (int)appt.Appointment.StartTime.DayOfWeek - (int)DayOfWeek.Monday;
                if (day < 0) day = 6;
                appt.WeekColumn = day;

                // Ganztägige Termine werden als durchgehender Balken dargestellt
                if (appt.IsAllDay)
                {
                    // Für die Anzeige nutzen wir immer den Tagesanfang (und das Tagesende)

                    if (appt.Appointment.StartTime < startOfWeek)
                    {
                        // Clipping: Termin beginnt vor dem Wochenstart
                        appt.WeekColumn = 0;
                    }

                    // All-day bars work on whole dates. A start before the week is clamped to
                    // Monday, which matches the column-0 clipping above.
                    DateTime effectiveStart = appt.Appointment.StartTime.Date < startOfWeek.Date ? startOfWeek.Date : appt.Appointment.StartTime.Date;
                    // An end exactly at midnight on a later date is treated as exclusive. For
                    // example, an event from Monday 00:00 to Wednesday 00:00 ends on Tuesday,
                    // giving a span of 2.
                    DateTime effectiveEnd = appt.Appointment.EndTime.Hour == 0 && appt.Appointment.EndTime.Minute == 0 && appt.Appointment.EndTime.Date > appt.Appointment.StartTime.Date ? appt.Appointment.EndTime.Date.AddDays(-1) : appt.Appointment.EndTime.Date;

                    int actualSpan = Math.Max(1, (effectiveEnd - effectiveStart).Days + 1);

                    int maxCols2 = ShowWeekends ? 7 : 5; // ausgeblendetes Wochenende nicht überlaufen
                    // A span that would run past the last visible column is cut. For example, a
                    // bar starting Thursday (column 3) with span 4 and weekends hidden becomes 5 -
                    // 3 = 2.
                    if (appt.WeekColumn + actualSpan > maxCols2)
                    {
                        actualSpan = maxCols2 - appt.WeekColumn;
                    }

                    // A bar starting on Saturday or Sunday while weekends are hidden ends up with
                    // a span of zero or less and is dropped here.
                    if (appt.WeekColumn < maxCols2 && actualSpan > 0)
                    {
                        appt.ColumnSpan = actualSpan;
                        multiDayCandidates.Add(appt);
                    }
                }
                else if (!ShowWeekends && appt.WeekColumn > 4)
                {
                    // Samstag/Sonntag bei ausgeblendetem Wochenende nicht rendern
                }
                else
                {
                    WeekAppointments.Add(appt);
                    // Buffer segments are only collected for timed appointments that are actually
                    // placed, so hidden weekend appointments bring no buffers.
                    if (appt.BeforeBuffer != null)
                        WeekBuffers.Add(appt.BeforeBuffer);
                    if (appt.AfterBuffer != null)
                        WeekBuffers.Add(appt.AfterBuffer);
                }
            }

            // 1. Duplikate über alle (visuellen) Tage hinweg herausfiltern 
            // (Wir sortieren zuvor so, dass wenn es ungerade ClipTage gibt, der "längste" bevorzugt wird)
            multiDayCandidates = multiDayCandidates.OrderBy(a => a.WeekColumn).ThenByDescending(a => a.ColumnSpan).ToList();
            var uniqueMultiDay = new List<AppointmentDisplayModel>();
            foreach (var appt in multiDayCandidates)
            {
                // Bars count as duplicates when they have the same title and the same IsExternal
                // flag, and they overlap or touch. For example, an existing bar at column 0 with
                // span 2 ends at 2. A candidate at column 2 satisfies !(2 < 2), so the two are
                // merged.
                var existing = uniqueMultiDay.FirstOrDefault(m =>
                    m.Appointment.Titel == appt.Appointment.Titel &&
                    m.IsExternal == appt.IsExternal &&
                    !(m.WeekColumn + m.ColumnSpan < appt.WeekColumn)); // Überschneidung oder Berührung der Kalendertage

                if (existing != null)
                {
                    // Merge: Span bis zum spätesten Ende verlängern
                    int mergedEnd = Math.Max(existing.WeekColumn + existing.ColumnSpan, appt.WeekColumn + appt.ColumnSpan);
                    // The merged bar keeps the earlier start because candidates are sorted by
                    // column first. For example, ends at 2 and 5 give a span of 5 from column 0.
                    existing.ColumnSpan = mergedEnd - existing.WeekColumn;
                }
                else
                {
                    uniqueMultiDay.Add(appt);
                }
            }
            multiDayCandidates = uniqueMultiDay;

            // 2. Überlappungsprüfung und Multi-Row Packing für Tagesleiste (AllDayRow)

            var sortedMultiDay = multiDayCandidates.OrderBy(a => a.WeekColumn).ThenByDescending(a => a.ColumnSpan).ToList();
            var allDayRows = new List<bool[]>();

            // Greedy first-fit packing: each bar, taken in column order with longer bars first,
            // goes into the lowest row whose cells over its columns are all free.
            foreach (var appt in sortedMultiDay)
            {
                int currentRow = 0;
                while (true)
                {
                    // A fresh row is created on demand. Because a new row is always empty, the
                    // search ends at the latest there.
                    if (allDayRows.Count <= currentRow)
                    {
                        allDayRows.Add(new bool[7]); // 7 Tage in der Woche
                    }

                    bool isOverlap = false;
                    for (int i = appt.WeekColumn; i < appt.WeekColumn + appt.ColumnSpan; i++)
                    {
                        // The i < 7 guard keeps indexing inside the seven-cell row array.
                        if (i < 7 && allDayRows[currentRow][i])
                        {
                            isOverlap = true;
                            break;
                        }
                    }

                    if (!isOverlap)
                    {
                        // Termin in diesen Tagen in dieser Zeile platzieren
                        for (int i = appt.WeekColumn; i < appt.WeekColumn + appt.ColumnSpan; i++)
                        {
                            if (i < 7) allDayRows[currentRow][i] = true;
                        }

                        // AllDayRow tells the view which stacked line of the all-day strip to draw
                        // the bar in.
                        appt.AllDayRow = currentRow;
                        AllDayAppointments.Add(appt);
                        break; // Die passende Zeile wurde gefunden
                    }

                    currentRow++;
                }
            }
        }

        private void BuildMonthView(List<AppointmentDisplayModel> allAppts)
        {
            MonthViewTitle = CurrentMonthDate.ToString("MMMM yyyy");
            MonthDays.Clear();

            int daysInMonth = DateTime.DaysInMonth(CurrentMonthDate.Year, CurrentMonthDate.Month);
            var firstOfMonth = new DateTime(CurrentMonthDate.Year, CurrentMonthDate.Month, 1);
            // This converts to a Monday-first index with Sunday mapped to 6. For example, a month
            // beginning on Wednesday gives 2, so two leading cells show the previous month's
            // Monday and Tuesday.
            int firstDayOfWeek = (int)firstOfMonth.DayOfWeek - 1;
            if (firstDayOfWeek < 0) firstDayOfWeek = 6;

            for (int i = 0; i < firstDayOfWeek; i++)
            {
                MonthDays.Add(new CalendarDayModel { Date = firstOfMonth.AddDays(-firstDayOfWeek + i), IsCurrentMonth = false });
            }

            for (int i = 1; i <= daysInMonth; i++)
            {
                var dayDate = new DateTime(CurrentMonthDate.Year, CurrentMonthDate.Month, i);
                var calDay = new CalendarDayModel { Date = dayDate, IsCurrentMonth = true };

                // A day lists every appointment whose start date is on or before it and whose
                // effective end date is on or after it, using the same exclusive-midnight rule as
                // the week view. All-day entries sort first, then entries sort by start time.
                var dayAppts = allAppts.Where(a => a.Appointment.StartTime.Date <= dayDate.Date &&
                                                   (a.Appointment.EndTime.Hour == 0 && a.Appointment.EndTime.Minute == 0 && a.Appointment.EndTime.Date > a.Appointment.StartTime.Date ? a.Appointment.EndTime.Date.AddDays(-1) : a.Appointment.EndTime.Date) >= dayDate.Date)
                                       .OrderBy(a => a.IsAllDay ? 0 : 1)
                                       .ThenBy(a => a.Appointment.StartTime)
                                       .ToList();
                foreach (var dayAppt in dayAppts)
                {
                    calDay.Appointments.Add(dayAppt);
                }

                MonthDays.Add(calDay);
            }

            // The grid is padded to 42 cells, six rows of seven. Leading plus month days are at
            // most 6 + 31 = 37, so at least five trailing cells are added. Padding cells get no
            // appointments assigned here.
            int remainingDays = 42 - MonthDays.Count;
            var lastOfMonth = new DateTime(CurrentMonthDate.Year, CurrentMonthDate.Month, daysInMonth);
            for (int i = 1; i <= remainingDays; i++)
            {
                MonthDays.Add(new CalendarDayModel { Date = lastOfMonth.AddDays(i), IsCurrentMonth = false });
            }
        }

        /// <summary>
        /// Stellt sicher, dass alle Termine für das gewählte Datum synchronisiert sind.
        /// </summary>
        private void EnsureSyncedForDate(DateTime targetDate)
        {
            // Nur nachladen, wenn das Datum außerhalb des zuletzt synchronisierten Bereichs liegt.
            if (_unfilteredDisplayAppointments.Count == 0 ||
                targetDate.AddDays(-7) < _lastGoogleSyncRangeStart ||
                targetDate.AddDays(35) > _lastGoogleSyncRangeEnd)
            {
                _ = RefreshCalendarsAsync(true, false, true, null);
            }
        }

        [RelayCommand]
        private void PrevWeek()
        {
            // The month anchor follows the week to the first of that week's month, so switching to
            // the month view later shows the month being browsed.
            CurrentWeekDate = CurrentWeekDate.AddDays(-7);
            CurrentMonthDate = new DateTime(CurrentWeekDate.Year, CurrentWeekDate.Month, 1);
            BuildWeekView(_lastFilteredAppointments);
            _weekViewDirty = false;
            // Only the week grid is rebuilt now. The dirty flag defers the month rebuild until it
            // is needed.
            _monthViewDirty = true;

            EnsureSyncedForDate(CurrentWeekDate);
        }

        [RelayCommand]
        private void NextWeek()
        {
            CurrentWeekDate = CurrentWeekDate.AddDays(7);
            CurrentMonthDate = new DateTime(CurrentWeekDate.Year, CurrentWeekDate.Month, 1);
            BuildWeekView(_lastFilteredAppointments);
            _weekViewDirty = false;
            _monthViewDirty = true;

            EnsureSyncedForDate(CurrentWeekDate);
        }

        [RelayCommand]
        private void PrevMonth()
        {
            // AddMonths keeps the anchor on the 1st, because every path shown here that sets
            // CurrentMonthDate uses day 1.
            CurrentMonthDate = CurrentMonthDate.AddMonths(-1);
            BuildMonthView(_lastFilteredAppointments);
            _monthViewDirty = false;
            _weekViewDirty = true;

            EnsureSyncedForDate(CurrentMonthDate);
        }

        [RelayCommand]
        private void NextMonth()
        {
            CurrentMonthDate = CurrentMonthDate.AddMonths(1);
            BuildMonthView(_lastFilteredAppointments);
            _monthViewDirty = false;
            _weekViewDirty = true;

            EnsureSyncedForDate(CurrentMonthDate);
        }
        public event Action ScrollToCurrentTimeRequested;
        [RelayCommand]
        private void GoToToday()
        {
            CurrentWeekDate = DateTime.Today;
            CurrentMonthDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Both anchors move to today before the rebuild. The scroll event is raised last so
            // that subscribers scroll a grid that is already rebuilt.
            RebuildCalendarViewsFromMemory();
            EnsureSyncedForDate(CurrentWeekDate);
            ScrollToCurrentTimeRequested?.Invoke();
        }

        /// <summary>
        /// Uses the same Monday-first formula as BuildWeekView, returning midnight of that Monday
        /// so that any two dates in one week compare equal.
        /// </summary>
        static DateTime GetMondayOfWeek(DateTime d)
        {
            int daysFromMonday = (7 + ((int)d.DayOfWeek - (int)DayOfWeek.Monday)) % 7;
            return d.Date.AddDays(-daysFromMonday);
        }

        /// <summary>
        /// "Today", wenn die aktuelle Woche/der aktuelle Monat angezeigt wird, sonst "Away".
        /// </summary>
        public string WeekTodayPillState =>
            GetMondayOfWeek(CurrentWeekDate) == GetMondayOfWeek(DateTime.Today) ? "Today" : "Away";

        /// <summary>
        /// Only year and month are compared, so any day within the current month reports "Today".
        /// </summary>
        public string MonthTodayPillState =>
            (CurrentMonthDate.Year == DateTime.Today.Year && CurrentMonthDate.Month == DateTime.Today.Month)
                ? "Today" : "Away";

        // Standort-Filter
        public bool IsFilterAll => LocationFilterMode == "ALL";
        public bool IsFilterPractice => LocationFilterMode == "PRACTICE";
        public bool IsFilterHouseCall => LocationFilterMode == "HOUSECALL";

        [RelayCommand]
        private void SetLocationFilter(string mode)
        {
            // The switch compares exact case, so only upper-case "PRACTICE" and "HOUSECALL" are
            // recognised. Any "LOC:"-prefixed value passes through unchanged, and everything else,
            // including null, becomes "ALL".
            string m = mode switch
            {
                "PRACTICE" => "PRACTICE",
                "HOUSECALL" => "HOUSECALL",
                _ when !string.IsNullOrWhiteSpace(mode) && mode.StartsWith("LOC:", StringComparison.OrdinalIgnoreCase) => mode,
                _ => "ALL"
            };
            // An unchanged mode returns early, so no pill update or calendar rebuild happens.
            if (string.Equals(LocationFilterMode, m, StringComparison.OrdinalIgnoreCase)) return;
            LocationFilterMode = m;
            UpdateLocationPillsSelection();
            RebuildCalendarViewsFromMemory();
        }

        // ===== Neuer Termin: Standort-Optionen =====
        [RelayCommand]
        private void SetNewApptPraxis()
        {
            NewApptIsHouseCall = false;
        }

        [RelayCommand]
        private void SetNewApptHouseCall()
        {
            NewApptIsHouseCall = true;
            // Beim ersten Umschalten Patientenadresse als Besuchsadresse vorschlagen.
            if (string.IsNullOrWhiteSpace(NewApptVisitAddress))
            {
                FillVisitAddressFromPatient();
            }
        }

        [RelayCommand]
        private void FillVisitAddressFromPatient()
        {
            if (SelectedPatient == null) return;
            // The company name, trimmed, is preferred as the location label. The patient's display
            // name is used when no company is set.
            NewApptVisitLocationName = !string.IsNullOrWhiteSpace(SelectedPatient.Firma)
                ? SelectedPatient.Firma.Trim()
                : SelectedPatient.DisplayName;
            NewApptVisitAddress = OfflineTourRoutingService.BuildPatientAddress(SelectedPatient);
        }
        public string NotesLinkUrl
        {
            get
            {
                // Zoom/Jitsi/Google-Meet/Teams-Links: einfach die erste URL zurückgeben.
                var match = System.Text.RegularExpressions.Regex.Match(NewApptNotes ?? "", @"https?://[^\s<>""')\]}]+");
                var link = match.Value.TrimEnd('.', ',', ';', ':');

                if (!string.IsNullOrEmpty(link)) return link;

                link = System.Text.RegularExpressions.Regex.Match(HiddenTeamsLink ?? "", @"https?://[^\s<>""')\]}]+").Value.TrimEnd('.', ',', ';', ':');
                if (!string.IsNullOrEmpty(link)) return link;

                // The course's own meeting URL is only consulted for an online group course, and
                // only after the notes and the hidden Teams link have yielded nothing.
                if (NewApptIsGroupCourse && NewApptIsOnlineCourse && NewApptCourseOptions != null
                    && !string.IsNullOrWhiteSpace(NewApptCourseOptions.CustomMeetingUrl))
                {
                    link = System.Text.RegularExpressions.Regex.Match(NewApptCourseOptions.CustomMeetingUrl, @"https?://[^\s<>""')\]}]+").Value.TrimEnd('.', ',', ';', ':');
                    if (!string.IsNullOrEmpty(link)) return link;
                }

                // A failed match has an empty Value, so the property returns an empty string
                // rather than null when no link is found.
                return link;
            }
        }

        public string NotesLinkButtonText
        {
            get
            {
                var link = NotesLinkUrl;
                if (string.IsNullOrEmpty(link)) return "🎥 Meeting-Link kopieren & öffnen";

                // Host checks run in order and the first substring match picks the label.
                // Unrecognised hosts get the generic link text.
                if (link.Contains("zoom.us", StringComparison.OrdinalIgnoreCase) || link.Contains("zoomgov.com", StringComparison.OrdinalIgnoreCase))          return "🎥 Zoom-Meeting kopieren & öffnen";
                if (link.Contains("teams.microsoft.com", StringComparison.OrdinalIgnoreCase) || link.Contains("teams.live.com", StringComparison.OrdinalIgnoreCase)) return "🎥 Teams-Link kopieren & öffnen";
                if (link.Contains("meet.google.com", StringComparison.OrdinalIgnoreCase))      return "🎥 Google Meet kopieren & öffnen";
                if (link.Contains("webex.com", StringComparison.OrdinalIgnoreCase))           return "🎥 Webex-Meeting kopieren & öffnen";
                if (link.Contains("jit.si", StringComparison.OrdinalIgnoreCase) || link.Contains("jitsi", StringComparison.OrdinalIgnoreCase))       return "🎥 Jitsi-Meeting kopieren & öffnen";
                return "🔗 Link kopieren & öffnen";
            }
        }

        public bool HasCourseOnlineMeetingLink =>
            NewApptIsGroupCourse && NewApptIsOnlineCourse && !string.IsNullOrWhiteSpace(NotesLinkUrl);

        [RelayCommand]
        private void OpenNotesLink()
        {
            var link = NotesLinkUrl;
            if (string.IsNullOrEmpty(link)) return;

            // Clipboard and launch are each wrapped on their own, so a failing clipboard does not
            // stop the link from opening, and failures are silently ignored.
            try { System.Windows.Clipboard.SetText(link); } catch { }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true }); } catch { }
        }

        // ===== Bindung vs. Vorschlag (neuer Termin) =====
        public bool NewApptIsBinding => !NewApptIsProposal;
        [RelayCommand]
        private void SetNewApptBindingMode(string mode)
        {
            // Anything other than "PROPOSAL" (case-insensitive), including null, puts the editor
            // into binding mode.
            NewApptIsProposal = string.Equals(mode, "PROPOSAL", StringComparison.OrdinalIgnoreCase);
        }
    }
}
