/*
 * Turns loaded appointments into calendar display models and filters them for the week, month and
 * upcoming-list views. ApplyLocalAppointmentsToView is the entry point. It first tallies online
 * bookings into their own collections and counters. It then builds one styled
 * AppointmentDisplayModel per visible appointment and per external Apple event, stores the result,
 * and calls RebuildCalendarViewsFromMemory. That rebuild runs the list through
 * FilterAppointmentsByChips and renders only the active tab. Chip state comes from
 * RebuildCalendarFilterChips, and ToggleCalendarFilter changes it.
 * EnsureAppointmentPatientsLoadedAsync is meant to run before a build so that the patient lookup
 * can resolve names.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Diagnostics; using System.Linq; using System.Threading.Tasks;
using System.Windows; using System.Windows.Threading; using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel; using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core; using PraxismanagerV2.Core.Interfaces;
namespace PraxismanagerV2.ViewModels.Pages {
 public partial class AppointmentsViewModel : ObservableObject {
   /// <summary>
   /// Ensures that every <c>PatientId</c> referenced by a visible
   /// appointment is loaded in the local <see cref="Patients"/> collection.
   ///
   /// Background: <c>AppointmentsViewModel.Patients</c> is normally populated
   /// from <c>PatientsViewModel.AllPatients</c> when the user visits the
   /// Patienten tab. But the appointments page can be opened first (e.g. after
   /// a fresh Google Calendar sync on app startup), in which case the local
   /// collection is empty and every appointment falls back to
   /// <c>PatientName = "Unbekannt"</c>.
   ///
   /// This helper does NOT need the full patient list — it only resolves the
   /// subset referenced by the appointments we are about to render. Patients
   /// already in <c>Patients</c> are re-used; the others are fetched via
   /// <see cref="IDatabaseService.GetPatientAsync"/> and back-filled into
   /// <c>Patients</c> (so later refreshes don't re-fetch).
   /// </summary>
   private async Task EnsureAppointmentPatientsLoadedAsync(IEnumerable<AppointmentEntity> appointments) {
       // A null batch is a no-op; an empty batch ends at the missingIds check below.
       if (appointments == null) return;
       try {
           // Already-known IDs.
           var known = new HashSet<string>(
               Patients.Select(p => p.Id),
               StringComparer.Ordinal);

           // Distinct PatientIds referenced by the batch that we don't know yet.
           var missingIds = appointments
               .Select(a => a?.PatientId)
               .Where(id => !string.IsNullOrWhiteSpace(id)
                            && id != "PORTAL"
                            && id != "PRIVATE"
                            && !known.Contains(id!))
               .Distinct(StringComparer.Ordinal)
               .ToList();

           // The ordinal set of known IDs plus the PORTAL/PRIVATE exclusions mean only real,
           // not-yet-cached patient IDs reach the database.
           if (missingIds.Count == 0) return;

           // Fetch missing patients one at a time.
           var loaded = new List<PatientEntity>();
           // Each ID is awaited in turn, so the method makes one database round trip per missing
           // patient.
           foreach (var pid in missingIds) {
               var p = await _db.GetPatientAsync(pid);
               // A null result is dropped rather than cached, so the same ID is queried again on
               // the next call.
               if (p != null) loaded.Add(p);
           }
           if (loaded.Count == 0) return;

           // Back-fill the shared Patients collection on the UI thread so the
           // next rebuild (and any other consumers of AllOnlineBookings, etc.)
           // benefits too. The call is idempotent: if a background refresh
           // already added the patient we skip it.
           await Application.Current.Dispatcher.InvokeAsync(() => {
               foreach (var p in loaded) {
                   // Patients may have changed between building the known set and this dispatch,
                   // so the check is repeated by Id here.
                   if (!Patients.Any(x => x.Id == p.Id)) Patients.Add(p);
               }
           });
       } catch { }
   }
   /// <summary>
   /// Builds the full display list in three passes: online-booking statistics, one styled model per
   /// appointment the session may see, then external Apple events. All-day entries ending exactly
   /// at midnight have their EndTime moved back one second, and this changes the passed-in entities
   /// themselves. The method finishes by storing the list and redrawing the calendar.
   /// </summary>
   private void ApplyLocalAppointmentsToView(List<AppointmentEntity> allAppointments, List<TagItem> allTags, List<PraxismanagerV2.Core.Interfaces.GoogleCalendarConfig> calConfigs, List<AppointmentEntity> appleEvents, bool hasGoogle = false) {
        var results = new List<AppointmentDisplayModel>(allAppointments.Count + (appleEvents?.Count ?? 0));
        // Lookups are built once per call so each appointment resolves its patient, calendar and
        // tag colors in constant time. Patients without an Id are skipped.
        var patientLookup = new Dictionary<string, PatientEntity>(Patients.Count, StringComparer.Ordinal);
        foreach (var p in Patients)
            if (!string.IsNullOrEmpty(p.Id)) patientLookup[p.Id] = p;
        var calConfigDict = new Dictionary<string, PraxismanagerV2.Core.Interfaces.GoogleCalendarConfig>(StringComparer.Ordinal);
        if (calConfigs != null) foreach (var c in calConfigs) if (!string.IsNullOrEmpty(c.Id)) calConfigDict[c.Id] = c;
        var tagColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Tag names match case-insensitively. If two tags share a name, the first color wins.
        if (allTags != null) foreach (var t in allTags) if (!string.IsNullOrWhiteSpace(t.Name) && !tagColors.ContainsKey(t.Name)) tagColors[t.Name] = t.ColorHex;
        string defaultWriteCalId = string.Empty;
        if (hasGoogle || (calConfigs != null && calConfigs.Count > 0)) {
            // The default write calendar is only requested when Google is in play. It is the
            // fallback calendar for Google-linked events with no stored or mapped calendar.
            try { defaultWriteCalId = _googleCalendar.GetWriteCalendar() ?? string.Empty; } catch { }
        }
        // Both collections are refilled from scratch on every call, so the counters below always
        // describe the current batch only.
        OnlineProposals.Clear(); AllOnlineBookings.Clear();
        int total = 0, thisMonth = 0, unassigned = 0, newCustomers = 0, existingCustomers = 0;
        var serviceCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        // An online booking is recognised purely by its title containing "] Online:". The newest
        // bookings come first.
        var onlineAppointments = allAppointments.Where(x => x.Titel != null && x.Titel.Contains("] Online:", StringComparison.Ordinal)).OrderByDescending(x => x.CreatedAt);
        int curYear = DateTime.Today.Year; int curMonth = DateTime.Today.Month;
        foreach (var x in onlineAppointments) {
            total++; if (x.CreatedAt.Year == curYear && x.CreatedAt.Month == curMonth) thisMonth++;
            string pName = "Unbekannt";
            // The name comes from the first notes line starting with "Patient:". Substring(8)
            // skips that prefix, so "Patient: X" yields "X".
            if (!string.IsNullOrEmpty(x.Notizen)) { foreach (var line in x.Notizen.Split('\n')) { if (line.StartsWith("Patient:", StringComparison.Ordinal)) { pName = line.Substring(8).Trim(); break; } } }
            // PORTAL bookings count as both unassigned and new customers. Every other PatientId,
            // including empty, counts as existing.
            if (x.PatientId == "PORTAL") { unassigned++; newCustomers++; } else { existingCustomers++; }
            // The service is the title text after "Online: ", cut at " – ". For example, "[Web]
            // Online: Massage – Mo 10:00" gives "Massage". Titles without the marker count as
            // "Termin".
            int idx = x.Titel.IndexOf("Online: ", StringComparison.Ordinal); string service = idx >= 0 ? x.Titel.Substring(idx + 8).Trim() : "Termin";
            // The appointment date after " – " is not part of the service.
            int dash = service.IndexOf(" – ", StringComparison.Ordinal); if (dash >= 0) service = service[..dash].Trim();
            serviceCounts.TryGetValue(service, out int sc); serviceCounts[service] = sc + 1;
            var onlineDisplayModel = new AppointmentDisplayModel { AppointmentId = x.Id, Appointment = x, PatientName = pName, PatientEmail = ExtractBookingEmailFromNotes(x.Notizen) };
            AllOnlineBookings.Add(onlineDisplayModel);
            if (x.PatientId == "PORTAL") OnlineProposals.Add(onlineDisplayModel);
        }
        OnlineBookingsTotalCount = total; OnlineBookingsThisMonth = thisMonth; OnlineBookingsUnassigned = unassigned; OnlineBookingsNewCustomers = newCustomers; OnlineBookingsExistingCustomers = existingCustomers;
        // The most frequent service wins. With no online bookings the label shows "-".
        if (serviceCounts.Count > 0) { var top = serviceCounts.OrderByDescending(x => x.Value).First(); MostPopularOnlineService = top.Key; } else { MostPopularOnlineService = "-"; }

        foreach (var a in allAppointments) {
            // The online statistics above were computed before this visibility check, so they also
            // include appointments this session cannot see.
            if (!AppSession.CanSeeAppointment(a)) continue;
            PatientEntity p = null; if (!string.IsNullOrEmpty(a.PatientId)) patientLookup.TryGetValue(a.PatientId!, out p);
            // Default name: an empty PatientId or "PRIVATE" gives "Privater Termin"; any other
            // unresolved ID gives "Unbekannt". Both the PORTAL branch and a found patient
            // overwrite it below.
            string googleId = a.GoogleEventId ?? ""; bool isPortal = a.PatientId == "PORTAL"; string personName = (!string.IsNullOrEmpty(a.PatientId) && a.PatientId != "PORTAL" && a.PatientId != "PRIVATE") ? "Unbekannt" : "Privater Termin";
            if (isPortal) { personName = "Onlinebuchung"; if (!string.IsNullOrWhiteSpace(a.Notizen)) { foreach (var line in a.Notizen.Split('\n')) { if (line.StartsWith("Patient:", StringComparison.Ordinal)) { personName = line.Substring(8).Trim() + " (Online)"; break; } } } } 
            else if (p != null) { personName = (!string.IsNullOrWhiteSpace(p.Vorname) || !string.IsNullOrWhiteSpace(p.Nachname)) ? $"{p.Vorname} {p.Nachname}".Trim() : (!string.IsNullOrWhiteSpace(p.Firma) ? p.Firma : "Unbekannt"); }
            // All-day means a span of at least 20 hours, or both start and end falling in hour 0.
            // Example: 00:00 to the next day's 00:00 is 24 hours, so EndTime becomes 23:59:59 on
            // the start day and the entry stays on a single day.
            bool isAllDay = (a.EndTime - a.StartTime).TotalHours >= 20 || (a.StartTime.Hour == 0 && a.EndTime.Hour == 0);
            if (isAllDay && a.EndTime.TimeOfDay == TimeSpan.Zero && a.EndTime > a.StartTime) a.EndTime = a.EndTime.AddSeconds(-1);

            // Calendar ID resolution order: the stored GoogleCalendarId, then the mapping for the
            // event ID with any "IMPORT_" prefix (7 characters) removed, then the default write
            // calendar for non-imported events only.
            string calendarId = a.GoogleCalendarId;
            // Appointments created locally won't have a GoogleCalendarId — derive from GoogleEventId prefix or default
            if (string.IsNullOrEmpty(calendarId) && !string.IsNullOrEmpty(googleId)) {
                // Imported events have GoogleEventId like "IMPORT_cvnp...", strip prefix for lookup
                string cleanGoogleId = googleId.StartsWith("IMPORT_", StringComparison.Ordinal) ? googleId.Substring(7) : googleId;
                calendarId = _googleCalendar.GetEventCalendarId(cleanGoogleId);
                // If the real event lives in a non-default calendar, always prefer stored mapping over
                // current default-write calendar (changing default later must not move old events).
                if (string.IsNullOrEmpty(calendarId) && !googleId.StartsWith("IMPORT_", StringComparison.Ordinal)) {
                    // Imported events without a mapping keep an empty calendar ID, so they get the
                    // import styling further down instead of the default calendar's color.
                    calendarId = defaultWriteCalId;
                }
            }

            PraxismanagerV2.Core.Interfaces.GoogleCalendarConfig? calCfg = null;
            // "__NONE__" and empty IDs skip the lookup, leaving calCfg null and the chip filter
            // treating the entry as local.
            if (!string.IsNullOrEmpty(calendarId) && calendarId != "__NONE__") calConfigDict.TryGetValue(calendarId, out calCfg);
            string backgroundBrush = "#F1F8E9"; string borderBrushHex = "#445A8F69"; string calName = string.Empty;
            // Styling priority: group course, then portal booking, then a configured calendar
            // color, then imported event, otherwise the base colors.
            if (a.IsGroupCourse) { backgroundBrush = "#F3E8FF"; borderBrushHex = "#887C3AED"; }
            else if (isPortal) { backgroundBrush = "#E0F2FE"; borderBrushHex = "#660284C7"; }
            else if (calCfg != null && !string.IsNullOrWhiteSpace(calCfg.ColorHex)) { 
                // The border keeps the calendar's original color; only the background is softened.
                // Only this branch sets CalendarName.
                backgroundBrush = GetBlendedWithWhiteCached(calCfg.ColorHex); borderBrushHex = calCfg.ColorHex; calName = calCfg.Name; 
            } else if (googleId.StartsWith("IMPORT_", StringComparison.Ordinal)) { backgroundBrush = "#FFF3E0"; borderBrushHex = "#88F59E0B"; }

            var loc = ResolveLocation(a.LocationId);
            // Course capacity text is only computed for group courses.
            string courseStat = a.IsGroupCourse ? BuildCourseStats(a).Item3 : string.Empty;
            // The dark course badge colors are used if either the UI theme or the practice setting
            // reports dark mode.
            bool isDarkCourse = IsDarkUiThemeActive() || GetPraxisSettings().IsDarkMode;
            var displayModel = new AppointmentDisplayModel { AppointmentId = a.Id, Appointment = a,
                PatientName = a.IsGroupCourse ? (a.Titel ?? string.Empty) : personName,
                PatientEmail = !string.IsNullOrWhiteSpace(p?.Email) ? p!.Email : (isPortal ? ExtractBookingEmailFromNotes(a.Notizen) : ""),
                IsPrivate = !a.IsGroupCourse && string.IsNullOrEmpty(a.PatientId), IsExternal = false, IsAllDay = isAllDay,
                BackgroundBrush = backgroundBrush, BorderBrushHex = borderBrushHex,
                GoogleCalendarId = calCfg != null ? calCfg.Id : "", CalendarName = calName,
                CourseCapacityBadge = courseStat,
                CourseBadgeBgHex = isDarkCourse ? "#338B5CF6" : "#F3E8FF",
                CourseBadgeBorderHex = isDarkCourse ? "#88A78BFA" : "#C4B5FD",
                CourseBadgeFgHex = isDarkCourse ? "#EDE9FE" : "#5B21B6",
                CustomLocationName = loc != null ? (loc.IsMobile ? "🚗 " + loc.Name : "📍 " + loc.Name) : string.Empty,
                CustomLocationColor = loc != null && !string.IsNullOrWhiteSpace(loc.ColorHex) ? loc.ColorHex : "#0F766E"
            };
            // Buffers are only shown for timed appointments whose notes contain a "[BUF:" marker,
            // matched case-insensitively. A parse giving zero on both sides adds nothing.
            if (!isAllDay && !string.IsNullOrEmpty(a.Notizen) && a.Notizen.Contains("[BUF:", StringComparison.OrdinalIgnoreCase)) {
                var (bBefore, bAfter) = AppointmentBuffers.Parse(a.Notizen);
                if (bBefore > 0 || bAfter > 0) {
                    displayModel.BufferBefore = bBefore;
                    displayModel.BufferAfter = bAfter;
                    if (bBefore > 0) {
                        displayModel.BeforeBuffer = new BufferDisplayModel {
                            ToolTipText = $"Vorlauf: {bBefore} Min. (gehört zum Termin {a.StartTime:HH:mm})"
                        };
                    }
                    if (bAfter > 0) {
                        displayModel.AfterBuffer = new BufferDisplayModel {
                            ToolTipText = $"Nachlauf: {bAfter} Min. (gehört zum Termin {a.StartTime:HH:mm})"
                        };
                    }
                }
            }
            // Each comma-separated patient tag adds one color dot, trimmed and matched against
            // tagColors. Unknown tags get the neutral fallback color, so the dot count always
            // equals the tag count.
            if (p != null && !string.IsNullOrWhiteSpace(p.Tags)) { foreach (var tName in p.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries)) { string tClean = tName.Trim(); if (tagColors.TryGetValue(tClean, out string? color)) displayModel.TagColors.Add(color); else displayModel.TagColors.Add("#E0E0E0"); } }
            results.Add(displayModel);
        }
        // Apple events skip the visibility check and patient lookup. They are always marked
        // private and external, and each rebuild gives them a fresh Guid as AppointmentId.
        if (appleEvents != null) {
            foreach (var ae in appleEvents) {
                bool isAllDay = (ae.EndTime - ae.StartTime).TotalHours >= 20 || (ae.StartTime.Hour == 0 && ae.EndTime.Hour == 0);
                if (isAllDay && ae.EndTime.TimeOfDay == TimeSpan.Zero && ae.EndTime > ae.StartTime) ae.EndTime = ae.EndTime.AddSeconds(-1);
                results.Add(new AppointmentDisplayModel { AppointmentId = Guid.NewGuid().ToString("N"), Appointment = ae, PatientName = "", IsPrivate = true, IsExternal = true, IsAllDay = isAllDay, BackgroundBrush = "#EAEAEA", BorderBrushHex = "#9CA3AF" });
            }
        }
        // These fields are the in-memory source that RebuildCalendarViewsFromMemory reads, so chip
        // or tab changes can redraw without reloading.
        _unfilteredDisplayAppointments = results;
        _allAppointmentEntities = allAppointments;
        RebuildCalendarViewsFromMemory();
    }

    /// <summary>
    /// Blends a hex color with white using a fixed ratio. Used to convert vivid
    /// per-calendar colors (arbitrary, often coming from Google Calendar) into
    /// soft pastel backgrounds that match the existing appointment palette. Input
    /// may include the optional 8-digit ARGB prefix used by ColorHex fields.
    /// </summary>
    private static string GetBlendedWithWhiteCached(string hex) {
        // Empty input and any unparsable value both fall back to the same pastel.
        if (string.IsNullOrWhiteSpace(hex)) return "#FFF3E0";
        // The cache key is the raw string, so spellings that differ only in case or '#' are
        // blended and stored separately.
        if (s_blendWithWhiteCache.TryGetValue(hex, out var cached)) return cached;
        var blended = BlendWithWhite(hex, 0.16);
        s_blendWithWhiteCache[hex] = blended;
        return blended;
    }

    /// <summary>
    /// Mixes each RGB channel with white: 255·(1−ratio) + channel·ratio. With ratio 0.16, a channel
    /// of 0 becomes 214 (D6) and 255 stays 255, so "#FF0000" gives "#FFD6D6". An 8-digit value has
    /// its first two characters, the alpha byte, removed first.
    /// </summary>
    private static string BlendWithWhite(string hex, double ratio) {
        try {
            string h = hex?.Trim().TrimStart('#') ?? "";
            if (h.Length == 8) h = h.Substring(2);
            if (h.Length != 6) return "#FFF3E0";
            int r = Convert.ToInt32(h.Substring(0, 2), 16);
            int g = Convert.ToInt32(h.Substring(2, 2), 16);
            int b = Convert.ToInt32(h.Substring(4, 2), 16);
            int br = (int)Math.Clamp(255 * (1 - ratio) + r * ratio, 0, 255);
            int bg = (int)Math.Clamp(255 * (1 - ratio) + g * ratio, 0, 255);
            int bb = (int)Math.Clamp(255 * (1 - ratio) + b * ratio, 0, 255);
            return $"#{br:X2}{bg:X2}{bb:X2}";
        } catch { return "#FFF3E0"; }
    }

    /// <summary>
    /// Builds the chip row: one local chip plus one per selected Google calendar. Private calendars
    /// appear only for master users, or when no user is logged in. With no usable calendars the
    /// chips are cleared, which turns chip filtering off entirely in FilterAppointmentsByChips.
    /// </summary>
    private void RebuildCalendarFilterChips(bool hasGoogle, List<PraxismanagerV2.Core.Interfaces.GoogleCalendarConfig>? calConfigs) {
        if (!hasGoogle || calConfigs == null || !calConfigs.Any(c => c.IsSelected)) {
            CalendarFilterChips.Clear(); HasCalendarFilterChips = false; return;
        }
        bool isMaster = AppSession.CurrentUser == null || AppSession.CurrentUser.IsMaster;
        var connected = calConfigs.Where(c => c.IsSelected && (isMaster || !c.IsPrivate)).ToList();
        if (connected.Count == 0) { CalendarFilterChips.Clear(); HasCalendarFilterChips = false; return; }

        var chips = new List<CalendarFilterChipModel> {
            new CalendarFilterChipModel { Id = "__LOCAL__", Name = "Praxis (Lokal)", ColorHex = "#4CAF50", IsVisible = _localAppointmentsVisible }
        };
        foreach (var c in connected) {
            chips.Add(new CalendarFilterChipModel {
                Id = c.Id, Name = c.Name,
                ColorHex = string.IsNullOrWhiteSpace(c.ColorHex) ? "#4285F4" : c.ColorHex,
                IsVisible = c.IsVisibleInView
            });
        }

        CalendarFilterChips.Clear();
        foreach (var c in chips) CalendarFilterChips.Add(c);
        HasCalendarFilterChips = CalendarFilterChips.Count > 1;
    }

    [RelayCommand]
    private void ToggleCalendarFilter(CalendarFilterChipModel chip) {
        if (chip == null) return;
        if (chip.Id == "__LOCAL__") {
            _localAppointmentsVisible = chip.IsVisible;
        } else {
            try {
                var configs = _googleCalendar.GetCalendarConfigs();
                var target = configs.FirstOrDefault(c => c.Id == chip.Id);
                if (target != null) {
                    target.IsVisibleInView = chip.IsVisible;
                    _googleCalendar.SaveCalendarConfigs(configs);
                }
            } catch { }
        }
        RebuildCalendarViewsFromMemory();
    }

    /// <summary>
    /// Filters once, then builds only the active tab: 1 is month, 2 is the upcoming list, anything
    /// else is week. The other two views are marked dirty. The rooms data and the course
    /// collections receive the same filtered list.
    /// </summary>
    public void RebuildCalendarViewsFromMemory() {
        // Apply chip filter BEFORE building month/week selection, otherwise the chip-capped
        // renderers waste their selection budget on rows that the chip filter would immediately
        // discard again. Pre-filtering keeps us at the true cap.
        var filtered = FilterAppointmentsByChips(_unfilteredDisplayAppointments);
        _lastFilteredAppointments = filtered;
        if (_activeCalendarTabIndex == 1) {
            BuildMonthView(filtered); _monthViewDirty = false; _weekViewDirty = true; _listViewDirty = true;
        } else if (_activeCalendarTabIndex == 2) {
            BuildUpcomingListView(filtered); _listViewDirty = false; _weekViewDirty = true; _monthViewDirty = true;
        } else {
            BuildWeekView(filtered); _weekViewDirty = false; _monthViewDirty = true; _listViewDirty = true;
        }
        // Always publish the full calendar memory snapshot for full-screen tabs (Räume).
        // This guarantees follow-up filter changes can still find bookings that might fall
        // outside the currently visible month/week selection.
        PublishRoomsCalendarData(filtered, _allAppointmentEntities);
        RefreshCourseThemePalette();
        RefreshCoursesTabCollections(filtered);
    }

    private void BuildUpcomingListView(List<AppointmentDisplayModel> filtered) {
        UpcomingAppointments.Clear();
        var today = DateTime.Today;
        // Only non-private entries starting today or later appear, earliest first, and at most 50.
        var upcoming = filtered.Where(x => !x.IsPrivate && x.Appointment.StartTime.Date >= today).OrderBy(x => x.Appointment.StartTime).Take(50);
        foreach (var a in upcoming) UpcomingAppointments.Add(a);
    }

    /// <summary>
    /// Applies two filters in turn: calendar chips, then location. A null or empty source returns a
    /// new empty list.
    /// </summary>
    private List<AppointmentDisplayModel> FilterAppointmentsByChips(List<AppointmentDisplayModel> source) {
        if (source == null || source.Count == 0) return new List<AppointmentDisplayModel>();
        // The location filter only applies when locations exist (or the Ultra tier is active) and
        // a mode other than "ALL" is set.
        bool isLocationFilterActive = (IsUltra || HasPracticeLocations)
            && !string.IsNullOrEmpty(LocationFilterMode)
            && LocationFilterMode != "ALL";

        // Without chips every entry passes the chip stage. With chips, a missing local chip counts
        // as visible.
        bool hasChipFilter = CalendarFilterChips.Count > 0;
        bool localVisible = hasChipFilter
            ? (CalendarFilterChips.FirstOrDefault(c => c.Id == "__LOCAL__")?.IsVisible ?? true)
            : true;
        // Pre-compute visible-chip sets once for O(1) membership tests per appointment.
        var chipIds = hasChipFilter
            ? CalendarFilterChips.Where(c => c.Id != "__LOCAL__").Select(c => c.Id).ToHashSet()
            : new HashSet<string>();
        // chipIds is used to recognise which calendar an entry belongs to; visibleChipIds decides
        // whether that calendar is switched on.
        var visibleChipIds = hasChipFilter
            ? CalendarFilterChips.Where(c => c.Id != "__LOCAL__" && c.IsVisible).Select(c => c.Id).ToHashSet()
            : new HashSet<string>();

        var filtered = new List<AppointmentDisplayModel>(source.Count);
        foreach (var a in source) {
            bool isPatientAppointment = a.Appointment != null && !string.IsNullOrEmpty(a.Appointment.PatientId);

            bool passesChipFilter;
            // An entry in a chip calendar is shown if its chip is on. Patient appointments also
            // stay visible through the local chip even when their Google chip is off. Entries with
            // no known calendar, including Apple events, follow the local chip alone.
            if (hasChipFilter && !string.IsNullOrEmpty(a.GoogleCalendarId) && chipIds.Contains(a.GoogleCalendarId)) {
                passesChipFilter = visibleChipIds.Contains(a.GoogleCalendarId) || (isPatientAppointment && localVisible);
            } else {
                passesChipFilter = !hasChipFilter || localVisible;
            }
            if (!passesChipFilter) continue;

            if (isLocationFilterActive && a.Appointment != null) {
                // External events are exempt from the location filter.
                if (!a.IsExternal) {
                    if (LocationFilterMode.StartsWith("LOC:", StringComparison.OrdinalIgnoreCase)) {
                        // "LOC:" plus an ID keeps only appointments at that location, compared
                        // case-insensitively. A missing LocationId is treated as empty.
                        string wantedLocationId = LocationFilterMode.Substring(4);
                        bool match = string.Equals(a.Appointment.LocationId ?? string.Empty, wantedLocationId, StringComparison.OrdinalIgnoreCase);
                        if (!match) continue;
                    } else {
                        bool isPatientApp = !string.IsNullOrEmpty(a.Appointment.PatientId);
                        // PRACTICE hides house calls and HOUSECALL keeps only house calls. Both
                        // apply only to patient appointments and group courses; private entries
                        // pass, as does any other mode value.
                        if (isPatientApp || a.Appointment.IsGroupCourse) {
                            if (LocationFilterMode == "PRACTICE" && a.Appointment.IsHouseCall) continue;
                            if (LocationFilterMode == "HOUSECALL" && !a.Appointment.IsHouseCall) continue;
                        }
                    }
                }
            }
            filtered.Add(a);
        }
        return filtered;
    }
 }
}
