/*
 * Backs the profile editor window: LoadAsync copies the signed-in user's stored record and the
 * practice settings into observable properties and collections, the relay commands let the view
 * edit them, and SaveAsync checks the input and writes it all back to a freshly read user record
 * before raising RequestClose. LoadAsync has to run first, because SaveAsync closes with false
 * while _user is still null. The online booking part links the bookable services, the Google
 * calendar list and each service's target calendar through RebuildServiceCalendarOptions, which
 * reruns whenever either list changes. Connecting to Google runs an OAuth sign-in and fills the
 * calendar list from that account.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Windows
{
    public partial class ProfileEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Service rows for online booking, filled by LoadAsync from the practice settings;
        /// IsSelected marks the services this user offers and TargetGoogleCalendarId holds the
        /// chosen calendar key.
        /// </summary>
        public ObservableCollection<ProfileServiceOption> BookableServices { get; } = new();
        /// <summary>
        /// Choices for each service's target calendar, rebuilt only by
        /// RebuildServiceCalendarOptions; an option with an empty Key stands for the main calendar.
        /// </summary>
        public ObservableCollection<ProfileOption> ServiceCalendarOptions { get; } = new();
        /// <summary>
        /// Same quarter-hour sequence as TimeOptions with an empty first entry, so a time can be
        /// left unset: 78 entries, "" followed by 03:00 through 22:00.
        /// </summary>
        public List<string> OptionalTimeOptions { get; } = new Func<List<string>>(() =>
        {
            var l = new List<string>(); l.Add(string.Empty);
            // i runs from 12 to 91, giving 180 to 1365 minutes; the filter stops at 22:00 (i =
            // 88), so the list reads 03:00, 03:15, ... 22:00. The hh\:mm format renders a 9.5-hour
            // TimeSpan as "09:30".
            l.AddRange(Enumerable.Range(12, 80).Select(i => TimeSpan.FromMinutes(i * 15)).Where(t => t.TotalHours <= 22).Select(t => t.ToString(@"hh\:mm")));
            return l;
        })().ToList();
        private readonly IDatabaseService _db;
        /// <summary>
        /// The user record loaded by LoadAsync; while null, SaveAsync closes without saving and
        /// RebuildServiceCalendarOptions skips the central calendar merge.
        /// </summary>
        private UserEntity? _user;

        [ObservableProperty] private bool _hideOnDocuments;
        [ObservableProperty] private bool _hasAvatar;
        [ObservableProperty] private ProfileOption _selectedStartPage;
        [ObservableProperty] private ProfileOption _selectedRoom;
        [ObservableProperty] private bool _hasRooms;
        [ObservableProperty] private bool _isSaving;
        [ObservableProperty] private string _username = string.Empty;
        [ObservableProperty] private string _displayName = string.Empty;
        [ObservableProperty] private string _jobTitle = string.Empty;
        [ObservableProperty] private string _colorHex = "#0277BD";
        [ObservableProperty] private string _avatarBase64 = string.Empty;
        [ObservableProperty] private string _documentRole = "Behandler";
        [ObservableProperty] private string _initials = "?";
        [ObservableProperty] private string _statusText = string.Empty;
        [ObservableProperty] private string _roleLabel = string.Empty;
        [ObservableProperty] private bool _hasBookingServices;
        [ObservableProperty] private bool _showOnlineCard;
        [ObservableProperty] private bool _showSoloGoogleCard;
        [ObservableProperty] private bool _onlineEnabled;
        [ObservableProperty] private bool _onlineShowPhoto = true;
        [ObservableProperty] private bool _onlineShowJobTitle = true;
        [ObservableProperty] private string _onlineFrom = string.Empty;
        [ObservableProperty] private string _onlineTo = string.Empty;
        [ObservableProperty] private string _breakFrom = string.Empty;
        [ObservableProperty] private string _breakTo = string.Empty;
        /// <summary>
        /// Nullable buffer values; SaveAsync treats null as 0, truncates to whole minutes and
        /// clamps negatives to 0.
        /// </summary>
        [ObservableProperty] private double? _bufferMinutes = 0;
        [ObservableProperty] private double? _bufferBeforeMinutes = 0;
        // Online-Termine eines Eintrags im Google-Kalender-Multi-Picker blocken?
        [RelayCommand]
        private void ToggleGoogleCalendarBlock(EmployeeGoogleCalendar cal)
        {
            // Cycles the blocking mode Immer → NurBeschäftigt → Nie → Immer; any other value,
            // including empty, restarts the cycle at Immer.
            if (cal.BlockOnline == "Immer") cal.BlockOnline = "NurBeschäftigt";
            else if (cal.BlockOnline == "NurBeschäftigt") cal.BlockOnline = "Nie";
            else cal.BlockOnline = "Immer";
            
            // Notify the UI
            var idx = GoogleCalendars.IndexOf(cal);
            // The calendar is swapped for a copy at the same index so the collection raises a
            // replace notification and bound views redraw the entry; a calendar not found in
            // GoogleCalendars only gets its field changed.
            if (idx >= 0)
            {
                // The copy must carry every field, because it replaces the original in the list
                // that SaveAsync serializes into GoogleCalendarsJson.
                var newCal = new EmployeeGoogleCalendar
                {
                    Id = cal.Id, Name = cal.Name, BlockOnline = cal.BlockOnline, IsPrimary = cal.IsPrimary,
                    ColorHex = cal.ColorHex, DefaultRoomId = cal.DefaultRoomId, DefaultOwnerUserId = cal.DefaultOwnerUserId
                };
                GoogleCalendars[idx] = newCal;
            }
        }
        /// <summary>
        /// Held outside the bindable properties; GoogleConnected mirrors whether it is non-empty,
        /// and SaveAsync writes it into the online booking settings.
        /// </summary>
        private string _googleRefreshToken = string.Empty;
        /// <summary>
        /// Calendar id stored with the booking settings; LoadAsync turns a blank stored value into
        /// "primary", and ConnectGoogleAsync resets it to "primary".
        /// </summary>
        private string _googleCalendarId = "primary";
        [ObservableProperty] private bool _googleConnected;
        [ObservableProperty] private bool _isGoogleBusy;
        /// <summary>
        /// Calendars shown in the multi-picker; SaveAsync serializes them only while
        /// GoogleConnected is true.
        /// </summary>
        [ObservableProperty] private ObservableCollection<EmployeeGoogleCalendar> _googleCalendars = new();

        // ══ SERVICE-KALENDER: haengt an der Google-Kalenderliste ══
        // Pro Service ein Ziel-Google-Kalender, gespeichert als Eintrag in
        // OnlineBooking.ServiceGoogleCalendars. Leer = Hauptkalender.
        private void RebuildServiceCalendarOptions(System.Collections.Generic.Dictionary<string, string>? savedMap = null)
        {
            // Without a saved map, the current choices on the service rows are reused, so a
            // rebuild after the calendar list changes keeps each service's target; only non-blank
            // targets enter the map.
            var saved = savedMap ?? BookableServices.Where(s => !string.IsNullOrWhiteSpace(s.TargetGoogleCalendarId))
                .ToDictionary(s => s.Id, s => s.TargetGoogleCalendarId);
            // The list is built from scratch on every call, so no option from an earlier calendar
            // list survives unless a service still points to it.
            ServiceCalendarOptions.Clear();

            // 'Primary' takes the top but must NOT exist twice.
            var primCal = GoogleCalendars.FirstOrDefault(c => c.IsPrimary);
            // For example, a primary calendar named "Team" gives "Hauptkalender (Team)"; with no
            // primary or a blank name, the generic label is used.
            var primName = primCal != null && !string.IsNullOrWhiteSpace(primCal.Name) ? $"Hauptkalender ({primCal.Name})" : "Hauptkalender (Standard)";
            ServiceCalendarOptions.Add(new ProfileOption { Key = string.Empty, Label = primName });

            // Working list of id, name and primary flag, starting from the user's own calendars.
            var all = new List<(string Id, string Name, bool IsPrimary)>();
            foreach (var c in GoogleCalendars) all.Add((c.Id, c.Name, c.IsPrimary));

            // Master: also merge in the central calendar list.
            if (_user != null && _user.IsMaster)
            {
                try
                {
                    // Uses the registered calendar service or a new instance; any exception while
                    // reading the central configs is swallowed, so the options still build from
                    // the user's own calendars.
                    var svc = (App.Services?.GetService<PraxismanagerV2.Core.Interfaces.IGoogleCalendarService>()) ?? new PraxismanagerV2.Services.GoogleCalendarService();
                    // Central entries are added only when their id is not already present,
                    // compared case-insensitively.
                    foreach (var c in svc.GetCalendarConfigs())
                        if (!all.Any(x => string.Equals(x.Id, c.Id, StringComparison.OrdinalIgnoreCase))) 
                            all.Add((c.Id, c.Name, c.IsPrimary));
                }
                catch { }
            }

            foreach (var c in all)
            {
                // The primary calendar is already covered by the empty-key entry at the top,
                // whether it is flagged IsPrimary or carries the id "primary".
                if (c.IsPrimary || string.Equals(c.Id, "primary", StringComparison.OrdinalIgnoreCase)) continue;
                // Blank ids and ids containing "#holiday@", "#weeknum@" or "#contacts@", or ending
                // in "@group.v.calendar.google.com", are skipped, so these calendars never become
                // selectable targets.
                if (string.IsNullOrWhiteSpace(c.Id) || c.Id.Contains("#holiday@", StringComparison.OrdinalIgnoreCase) || c.Id.Contains("#weeknum@", StringComparison.OrdinalIgnoreCase) || c.Id.Contains("#contacts@", StringComparison.OrdinalIgnoreCase) || c.Id.EndsWith("@group.v.calendar.google.com", StringComparison.OrdinalIgnoreCase)) continue;
                // The label falls back to the id when the calendar has no name.
                ServiceCalendarOptions.Add(new ProfileOption { Key = c.Id, Label = string.IsNullOrWhiteSpace(c.Name) ? c.Id : c.Name });
            }

            // Applies the saved choices to each service; a service with no saved entry, or a blank
            // one, ends up on the main calendar (empty key).
            foreach (var s in BookableServices)
            {
                // Checks run in order: the primary calendar's id or the literal "primary" (both
                // case-insensitive) becomes the empty key; an id matching an existing option's Key
                // exactly (case-sensitive) is kept; any other id gets an extra option labelled
                // with the raw id, so the saved target stays selectable even when that calendar is
                // no longer listed.
                if (saved != null && saved.TryGetValue(s.Id, out var calId) && !string.IsNullOrWhiteSpace(calId))
                {
                    if (primCal != null && string.Equals(calId, primCal.Id, StringComparison.OrdinalIgnoreCase)) s.TargetGoogleCalendarId = string.Empty;
                    else if (string.Equals(calId, "primary", StringComparison.OrdinalIgnoreCase)) s.TargetGoogleCalendarId = string.Empty;
                    else if (ServiceCalendarOptions.Any(o => o.Key == calId)) s.TargetGoogleCalendarId = calId;
                    else { ServiceCalendarOptions.Add(new ProfileOption { Key = calId, Label = calId }); s.TargetGoogleCalendarId = calId; }
                }
                else s.TargetGoogleCalendarId = string.Empty;
            }
        }

        [ObservableProperty] private string _oldPassword = string.Empty;
        [ObservableProperty] private string _newPassword = string.Empty;
        [ObservableProperty] private string _confirmNewPassword = string.Empty;
        /// <summary>
        /// In first-setup mode SaveAsync also accepts and checks a new Username; outside it the
        /// username is never written.
        /// </summary>
        [ObservableProperty] private bool _isFirstSetup;

        /// <summary>
        /// Palette; LoadAsync may insert an "Aktuell" entry at index 0 for a color outside it, and
        /// UpdateSelectedColor keeps IsSelected in step with ColorHex.
        /// </summary>
        public ObservableCollection<ProfileColorOption> Colors { get; } = new()
        {
            new() { Hex = "#0277BD", Name = "Ozean" },
            new() { Hex = "#3A5A40", Name = "Salbei" },
            new() { Hex = "#10B981", Name = "Smaragd" },
            new() { Hex = "#8B5CF6", Name = "Lavendel" },
            new() { Hex = "#EC4899", Name = "Rose" },
            new() { Hex = "#F59E0B", Name = "Bernstein" },
            new() { Hex = "#EF4444", Name = "Koralle" },
            new() { Hex = "#14B8A6", Name = "Türkis" },
            new() { Hex = "#6366F1", Name = "Indigo" },
            new() { Hex = "#78716C", Name = "Stein" },
            new() { Hex = "#0EA5E9", Name = "Himmel" },
            new() { Hex = "#A16207", Name = "Zimt" }
        };

        /// <summary>
        /// Presence choices; LoadAsync and SelectPresence leave exactly one selected, and SaveAsync
        /// stores the Key of the first selected entry, falling back to "available".
        /// </summary>
        public ObservableCollection<PresenceOption> PresenceOptions { get; } = new()
        {
            new() { Key = "available", Label = "Verfügbar", Color = "#22C55E", Hint = "Kollegen sehen dich grün" },
            new() { Key = "busy", Label = "In Behandlung", Color = "#EF4444", Hint = "Bitte nicht stören" },
            new() { Key = "break", Label = "Pause", Color = "#F59E0B", Hint = "Gleich wieder da" },
            new() { Key = "offline", Label = "Als offline anzeigen", Color = "#9CA3AF", Hint = "Du bist unsichtbar, kannst aber alles nutzen" }
        };

        /// <summary>
        /// Preset status texts applied through UseStatusSuggestion.
        /// </summary>
        public ObservableCollection<string> StatusSuggestions { get; } = new()
        {
            "🌿 Heute im Behandlungsraum", "☕ Kurze Pause", "📞 Nur Notfälle",
            "🏠 Homeoffice – Buchhaltung", "🎓 Fortbildung"
        };

        /// <summary>
        /// The Key is what gets stored as StartPage; LoadAsync falls back to the first entry when
        /// the stored key matches none.
        /// </summary>
        public ObservableCollection<ProfileOption> StartPages { get; } = new()
        {
            new() { Key = "Dashboard", Label = "Dashboard" },
            new() { Key = "Kalender", Label = "Terminkalender" },
            new() { Key = "Patienten", Label = "Patientenkartei" },
            new() { Key = "Aufgaben", Label = "Aufgaben & To-Dos" },
            new() { Key = "Buchhaltung", Label = "Buchhaltung" },
            new() { Key = "Chat", Label = "Team Chat" }
        };

        /// <summary>
        /// Filled by LoadAsync; the first entry has an empty key and means no fixed room.
        /// </summary>
        public ObservableCollection<ProfileOption> Rooms { get; } = new();
        /// <summary>
        /// Editable copies of the user's work hours; SaveAsync maps every row back to a
        /// WorkHourDay.
        /// </summary>
        public ObservableCollection<WorkHourRow> WorkHours { get; } = new();

        /// <summary>
        /// 77 entries from 03:00 to 22:00 in 15-minute steps, the same sequence as
        /// OptionalTimeOptions without the blank entry.
        /// </summary>
        public List<string> TimeOptions { get; } = Enumerable.Range(12, 80)
            .Select(i => TimeSpan.FromMinutes(i * 15))
            .Where(t => t.TotalHours <= 22)
            .Select(t => t.ToString(@"hh\:mm"))
            .ToList();

        /// <summary>
        /// Raised with true after a successful save, and with false on cancel or when no user was
        /// loaded.
        /// </summary>
        public event Action<bool>? RequestClose;

        public ProfileEditorViewModel()
        {
            // The app's service container must be built before this view model is created, since
            // GetRequiredService throws when the service is missing.
            _db = App.Services.GetRequiredService<IDatabaseService>();
        }

        /// <summary>
        /// Keeps the avatar initials in step with the display name as it is typed.
        /// </summary>
        partial void OnDisplayNameChanged(string value) => UpdateInitials();

        /// <summary>
        /// Keeps the palette highlight in step with the chosen color.
        /// </summary>
        partial void OnColorHexChanged(string value) => UpdateSelectedColor();

        public async Task LoadAsync()
        {
            // Without a signed-in user nothing loads and _user stays null.
            var current = AppSession.CurrentUser;
            if (current == null) return;

            // Reads a fresh copy from the database and falls back to the session object when the
            // lookup returns null.
            _user = await _db.GetUserAsync(current.Id) ?? current;
            Username = _user.Username;
            // An empty display name falls back to the username.
            DisplayName = string.IsNullOrWhiteSpace(_user.DisplayName) ? _user.Username : _user.DisplayName;
            JobTitle = _user.JobTitle;
            DocumentRole = string.IsNullOrWhiteSpace(_user.DocumentRole) ? "Behandler" : _user.DocumentRole;
            
            // Strips the "System.Windows.Controls.ComboBoxItem:" prefix, so
            // "System.Windows.Controls.ComboBoxItem: Behandler" becomes "Behandler"; SaveAsync
            // applies the same cleanup before writing.
            if (DocumentRole != null && DocumentRole.Contains("ComboBoxItem:"))
            {
                DocumentRole = DocumentRole.Replace("System.Windows.Controls.ComboBoxItem:", "").Trim();
            }
            HideOnDocuments = _user.HideOnDocuments;
            ColorHex = string.IsNullOrWhiteSpace(_user.ColorHex) ? "#0277BD" : _user.ColorHex;
            // A stored color missing from the palette (compared case-insensitively) is inserted at
            // the top as "Aktuell" so it can show as selected.
            if (!Colors.Any(c => string.Equals(c.Hex, ColorHex, StringComparison.OrdinalIgnoreCase)))
                Colors.Insert(0, new ProfileColorOption { Hex = ColorHex, Name = "Aktuell" });
            // Called explicitly because the generated change hook fires only when ColorHex
            // actually changes, and it may have run before the "Aktuell" entry existed.
            UpdateSelectedColor();
            AvatarBase64 = _user.AvatarBase64 ?? string.Empty;
            HasAvatar = !string.IsNullOrWhiteSpace(AvatarBase64);
            StatusText = _user.StatusText ?? string.Empty;
            RoleLabel = _user.RoleLabel;
            // Called explicitly for the case where DisplayName kept its previous value and its
            // change hook did not fire.
            UpdateInitials();

            // An empty stored status counts as "available"; keys are compared exactly.
            var pres = string.IsNullOrEmpty(_user.PresenceStatus) ? "available" : _user.PresenceStatus;
            foreach (var p in PresenceOptions) p.IsSelected = p.Key == pres;

            SelectedStartPage = StartPages.FirstOrDefault(s => s.Key == _user.StartPage) ?? StartPages[0];

            // Räume aus den Einstellungen
            try
            {
                // Any failure in this block is swallowed, leaving Rooms and SelectedRoom as they
                // were before.
                var settings = await App.Services.GetRequiredService<ISettingsService>().LoadSettingsAsync();
                Rooms.Clear();
                // The placeholder always goes first, so Rooms[0] exists for the fallback below.
                Rooms.Add(new ProfileOption { Key = "", Label = "— kein fester Raum —" });
                foreach (var r in settings.Praxis.Rooms.Where(r => r.IsActive))
                    Rooms.Add(new ProfileOption { Key = r.Id, Label = r.Name });
                // True only when at least one active room follows the placeholder.
                HasRooms = Rooms.Count > 1;
                // A null DefaultRoomId is treated as empty and so selects the placeholder.
                SelectedRoom = Rooms.FirstOrDefault(r => r.Key == (_user.DefaultRoomId ?? "")) ?? Rooms[0];
            }
            catch { }

            // These capture the old single online window; after WorkHours are loaded they drive
            // its conversion into per-day online times.
            var legacyOnline = false;
            var legacyFrom = string.Empty;
            var legacyTo = string.Empty;
            try
            {
                // The whole online section sits in one try: an exception stops it at that point
                // and leaves the later properties at their previous values, with legacyOnline
                // still false unless already set.
                var onlineBooking = _user.GetOnlineBooking();
                legacyFrom = onlineBooking.OnlineFrom ?? string.Empty;
                legacyTo = onlineBooking.OnlineTo ?? string.Empty;
                OnlineEnabled = onlineBooking.Enabled;
                OnlineShowPhoto = onlineBooking.ShowPhoto;
                OnlineShowJobTitle = onlineBooking.ShowJobTitle;
                OnlineFrom = onlineBooking.OnlineFrom ?? string.Empty;
                OnlineTo = onlineBooking.OnlineTo ?? string.Empty;
                BreakFrom = onlineBooking.BreakFrom ?? string.Empty;
                BreakTo = onlineBooking.BreakTo ?? string.Empty;
                BufferMinutes = onlineBooking.BufferMinutes;
                BufferBeforeMinutes = onlineBooking.BufferBeforeMinutes;
                // PerDay false marks the old format with one global online window.
                legacyOnline = !onlineBooking.PerDay;
                _googleRefreshToken = onlineBooking.GoogleRefreshToken ?? string.Empty;
                // A blank stored calendar id becomes "primary".
                _googleCalendarId = string.IsNullOrWhiteSpace(onlineBooking.GoogleCalendarId) ? "primary" : onlineBooking.GoogleCalendarId;
                GoogleCalendars.Clear();
                if (!string.IsNullOrWhiteSpace(onlineBooking.GoogleCalendarsJson))
                {
                    // Malformed JSON is ignored and leaves the list empty.
                    try { var ls = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<PraxismanagerV2.Core.Models.EmployeeGoogleCalendar>>(onlineBooking.GoogleCalendarsJson); if (ls != null) foreach (var c in ls) GoogleCalendars.Add(c); } catch { }
                }
                // Zentrale Kalenderliste (Verwaltung) ersetzt die lokale — nur fuer den aktiven Mitarbeiter.
                if (_user.Id == AppSession.CurrentUser?.Id)
                {
                    // A non-empty central list replaces the local one, copying only entries marked
                    // IsSelected; a failure here keeps the local list.
                    try
                    {
                        var cal = App.Services?.GetService<PraxismanagerV2.Core.Interfaces.IGoogleCalendarService>() ?? new PraxismanagerV2.Services.GoogleCalendarService();
                        var merged = cal.GetCalendarConfigs();
                        if (merged.Count > 0)
                        {
                            GoogleCalendars.Clear();
                            foreach (var g in merged.Where(c => c.IsSelected))
                            {
                                GoogleCalendars.Add(new PraxismanagerV2.Core.Models.EmployeeGoogleCalendar
                                {
                                    Id = g.Id, Name = g.Name, BlockOnline = g.BlockOnline, IsPrimary = g.IsPrimary,
                                    ColorHex = g.ColorHex, DefaultRoomId = g.DefaultRoomId, DefaultOwnerUserId = g.DefaultOwnerUserId
                                });
                            }
                            // Der Refresh-Token der Zentral-Verwaltung (eigener Ordner) gilt auch hier.
                            if (string.IsNullOrEmpty(_googleRefreshToken))
                            {
                                // Only when no refresh token is stored with the booking: reads the
                                // token file in the central auth folder and takes its
                                // "refresh_token" property.
                                var tokenStore = System.IO.Path.Combine(PraxismanagerV2.Services.GoogleCalendarService.GetCurrentUserAuthDir(), "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");
                                if (System.IO.File.Exists(tokenStore))
                                {
                                    var tokenJson = PraxismanagerV2.Services.GoogleCalendarService.ReadProtectedTokenJson(tokenStore);
                                    if (!string.IsNullOrWhiteSpace(tokenJson))
                                        using (var doc = System.Text.Json.JsonDocument.Parse(tokenJson))
                                            if (doc.RootElement.TryGetProperty("refresh_token", out var rt)) _googleRefreshToken = rt.GetString() ?? string.Empty;
                                }
                            }
                        }
                    }
                    catch { }
                }
                // Connected only means a refresh token is present; no calendar request is made
                // here.
                GoogleConnected = !string.IsNullOrEmpty(_googleRefreshToken);
                var appSettings = await App.Services.GetRequiredService<ISettingsService>().LoadSettingsAsync();
                BookableServices.Clear();
                foreach (var service in appSettings.Praxis.OnlineBooking.Services)
                {
                    // After migration to staff schedules, a service counts as assigned when it
                    // does not use staff schedules at all, or has a schedule for this user with at
                    // least one day; before migration, the user's own ServiceIds list decides.
                    var isAssigned = appSettings.Praxis.OnlineBooking.StaffScheduleMigrated
                        ? !service.UseStaffSchedule || service.StaffSchedules.Any(x => x.UserId == _user.Id && x.Days.Count > 0)
                        : onlineBooking.ServiceIds.Contains(service.Id);
                    BookableServices.Add(new ProfileServiceOption
                    {
                        Id = service.Id,
                        Name = service.Name,
                        IsSelected = isAssigned
                    });
                }

                // Must run after BookableServices and GoogleCalendars are filled, since it reads
                // both; the stored map applies each service's saved target.
                RebuildServiceCalendarOptions(onlineBooking.ServiceGoogleCalendars);

                // The booking section applies only to users shown in the calendar and only when at
                // least one service exists.
                HasBookingServices = _user.IsShownInCalendar && BookableServices.Count > 0;
                // The online card needs at least two users shown in the calendar; if the user
                // query fails it falls back to the booking flag alone.
                try { ShowOnlineCard = HasBookingServices && (await _db.GetAllUsersAsync()).Count(u => u.IsShownInCalendar) >= 2; }
                catch { ShowOnlineCard = HasBookingServices; }
                // The solo Google card takes over when booking applies but the online card does
                // not, so the two cards never show together.
                ShowSoloGoogleCard = HasBookingServices && !ShowOnlineCard;
            }
            catch { }

            WorkHours.Clear();
            // Copies each stored day into a row field by field; SaveAsync mirrors this mapping, so
            // a new field has to be added in both places.
            foreach (var w in _user.GetWorkHours())
            {
                WorkHours.Add(new WorkHourRow
                {
                    DayOfWeek = w.DayOfWeek,
                    DayName = w.DayName,
                    IsActive = w.IsActive,
                    StartTime = w.StartTime,
                    EndTime = w.EndTime,
                    HasSecondBlock = w.HasSecondBlock,
                    StartTime2 = w.StartTime2,
                    EndTime2 = w.EndTime2,
                    OnlineActive = w.OnlineActive,
                    OnlineStartTime = w.OnlineStartTime,
                    OnlineEndTime = w.OnlineEndTime,
                    OnlineHasSecondBlock = w.OnlineHasSecondBlock,
                    OnlineStartTime2 = w.OnlineStartTime2,
                    OnlineEndTime2 = w.OnlineEndTime2
                });
            }

            // Legacy conversion: each day's online times start from its work times clamped into
            // the old window, and online activity mirrors work activity.
            if (legacyOnline)
            {
                // An unparseable bound turns off clamping on that side.
                bool hasFrom = TimeSpan.TryParse(legacyFrom, out var gFrom);
                bool hasTo = TimeSpan.TryParse(legacyTo, out var gTo);
                // Example: work 07:30–18:00 with an old window of 09:00–17:00 gives 09:00–17:00,
                // while a start of 10:00 stays 10:00. Unparseable times, such as "", are returned
                // unchanged.
                string Doy(string s, bool isStart)
                {
                    if (!TimeSpan.TryParse(s, out var t)) return s;
                    if (isStart && hasFrom && t < gFrom) t = gFrom;
                    if (!isStart && hasTo && t > gTo) t = gTo;
                    return t.ToString(@"hh\:mm");
                }
                foreach (var w in WorkHours)
                {
                    w.OnlineActive = w.IsActive;
                    w.OnlineStartTime = Doy(w.StartTime, true);
                    w.OnlineEndTime = Doy(w.EndTime, false);
                    w.OnlineStartTime2 = Doy(w.StartTime2, true);
                    w.OnlineEndTime2 = Doy(w.EndTime2, false);
                    // The second online block survives only when the work day has one and the
                    // clamped block still ends after it starts; work 15:00–19:00 with a window
                    // ending at 14:00 becomes 15:00–14:00 and is turned off.
                    w.OnlineHasSecondBlock = w.HasSecondBlock && TimeSpan.TryParse(w.OnlineStartTime2, out var os) && TimeSpan.TryParse(w.OnlineEndTime2, out var oe) && oe > os;
                }
            }
        }

        /// <summary>
        /// Meldet den Mitarbeiter mit SEINEM EIGENEN Google-Konto an.
        /// </summary>
        [RelayCommand]
        private async Task ConnectGoogleAsync()
        {
            // The busy flag blocks a second run while one is in progress; without a loaded user
            // there is nothing to connect.
            if (_user == null || IsGoogleBusy) return;
            IsGoogleBusy = true;
            try
            {
                // Tokens go to a folder under the roaming AppData directory, separate from the
                // central auth folder that LoadAsync reads.
                var googleTokenDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "GoogleAuthStaff");
                var secrets = new Google.Apis.Auth.OAuth2.ClientSecrets
                {
                    ClientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com",
                    ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET"
                };
                // Prompt "consent" forces the consent screen on every sign-in, so a refresh token
                // is returned even for an account that already granted access.
                var flow = new Google.Apis.Auth.OAuth2.Flows.GoogleAuthorizationCodeFlow(new Google.Apis.Auth.OAuth2.Flows.GoogleAuthorizationCodeFlow.Initializer
                {
                    ClientSecrets = secrets,
                    Scopes = new[] { Google.Apis.Calendar.v3.CalendarService.Scope.Calendar },
                    DataStore = new Google.Apis.Util.Store.FileDataStore(googleTokenDir, fullPath: true),
                    Prompt = "consent"
                });
                // Opens the browser and waits on a local loopback listener; the key "staff_" plus
                // the user id keeps a separate token per staff member in the same file store.
                var credential = await new Google.Apis.Auth.OAuth2.AuthorizationCodeInstalledApp(
                    flow,
                    new Google.Apis.Auth.OAuth2.LocalServerCodeReceiver()).AuthorizeAsync("staff_" + _user.Id, System.Threading.CancellationToken.None);

                // Without a refresh token nothing changes; the user is warned and the finally
                // block clears the busy flag.
                var refreshToken = credential?.Token?.RefreshToken;
                if (string.IsNullOrEmpty(refreshToken))
                {
                    AppDialog.Show("Google hat keinen dauerhaften Zugang geliefert. Bitte versuche es erneut.", "Google-Kalender", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // A new connection always resets the booking calendar to "primary".
                _googleRefreshToken = refreshToken;
                _googleCalendarId = "primary";
                GoogleConnected = true;

                // Load list so checkboxes appear in the UI
                try
                {
                    // A failure from here on only reports the error; the new token and the
                    // connected state stay in place.
                    var service = new Google.Apis.Calendar.v3.CalendarService(new Google.Apis.Services.BaseClientService.Initializer { HttpClientInitializer = credential, ApplicationName = "SolreTo" });
                    var cals = await service.CalendarList.List().ExecuteAsync();
                    // Updates the bound collections on the UI dispatcher.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        GoogleCalendars.Clear();
                        if (cals.Items != null)
                        {
                            // The primary calendar comes first, because false sorts before true.
                            foreach (var entry in cals.Items.OrderBy(x => x.Primary != true))
                            {
                                // The primary calendar blocks online bookings by default
                                // ("Immer"), others do not ("Nie"); a color not starting with "#"
                                // falls back to "#0288D1".
                                GoogleCalendars.Add(new PraxismanagerV2.Core.Models.EmployeeGoogleCalendar {
                                    Id = entry.Id,
                                    Name = entry.SummaryOverride ?? entry.Summary,
                                    BlockOnline = entry.Primary == true ? "Immer" : "Nie",
                                    IsPrimary = entry.Primary == true,
                                    ColorHex = !string.IsNullOrWhiteSpace(entry.BackgroundColor) && entry.BackgroundColor.StartsWith("#") ? entry.BackgroundColor : "#0288D1"
                                });
                            }
                        }
                        // Rebuilt without a saved map, so current service targets carry over;
                        // targets pointing to calendars no longer listed stay as raw-id options.
                        RebuildServiceCalendarOptions();
                    });
                }
                catch (Exception calEx)
                {
                    System.Windows.MessageBox.Show("Fehler beim Laden der Kalender: " + calEx.Message);
                }
            }
            catch (Exception ex)
            {
                // A failed sign-in shows a warning and leaves the previous token state as it was.
                AppDialog.Show("Google-Verbindung fehlgeschlagen: " + ex.Message, "Google-Kalender", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                IsGoogleBusy = false;
            }
        }

        /// <summary>
        /// Trennt nur die Online-Buchung dieses Mitarbeiters von Google.
        /// </summary>
        [RelayCommand]
        private void DisconnectGoogle()
        {
            // Clears only the in-memory state; on save an empty token is written and
            // GoogleCalendarsJson stays empty because GoogleConnected is false. The token file in
            // the staff folder is not touched.
            _googleRefreshToken = string.Empty;
            GoogleConnected = false;
        }

        private void UpdateInitials()
        {
            // A throwaway entity reuses UserEntity's own initials rule for the current name
            // fields.
            var u = new UserEntity { Username = Username, DisplayName = DisplayName };
            Initials = u.Initials;
        }

        private void UpdateSelectedColor()
        {
            foreach (var c in Colors)
                c.IsSelected = string.Equals(c.Hex, ColorHex, StringComparison.OrdinalIgnoreCase);
        }

        [RelayCommand]
        private void SelectColor(string? hex)
        {
            // A null or empty value is ignored; the ColorHex change hook updates the highlight.
            if (!string.IsNullOrEmpty(hex)) ColorHex = hex;
        }

        [RelayCommand]
        private void SelectPresence(PresenceOption? option)
        {
            if (option == null) return;
            // Reference equality means only the passed instance ends up selected.
            foreach (var p in PresenceOptions) p.IsSelected = ReferenceEquals(p, option);
        }

        [RelayCommand]
        private void UseStatusSuggestion(string? text)
        {
            // A null suggestion clears the status text.
            StatusText = text ?? string.Empty;
        }

        [RelayCommand]
        private void PickPhoto()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Profilfoto auswählen",
                Filter = "Bilder|*.jpg;*.jpeg;*.png;*.bmp;*.gif|Alle Dateien|*.*"
            };
            // ShowDialog returns true only on confirm; cancelling leaves the current photo
            // unchanged.
            if (dlg.ShowDialog() == true)
            {
                // A null result means the image could not be turned into an avatar, and the old
                // photo is kept.
                var base64 = AvatarImageHelper.CreateAvatarBase64(dlg.FileName, 256);
                if (base64 != null)
                {
                    AvatarBase64 = base64;
                    HasAvatar = true;
                }
                else
                {
                    AppDialog.Show("Das Bild konnte nicht geladen werden.", "Profilfoto", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        [RelayCommand]
        private void RemovePhoto()
        {
            AvatarBase64 = string.Empty;
            HasAvatar = false;
        }

        [RelayCommand]
        private void Cancel()
        {
            // Closes without saving anything.
            RequestClose?.Invoke(false);
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            // With nothing loaded, saving closes as if cancelled.
            if (_user == null) { RequestClose?.Invoke(false); return; }

            // Passwort nur wechseln, wenn alte Daten stimmen und neue gefuellt sind.
            if (!string.IsNullOrWhiteSpace(NewPassword))
            {
                // These checks run before IsSaving is set, so an early return leaves no busy state
                // behind.
                if (NewPassword != ConfirmNewPassword)
                {
                    AppDialog.Show("Die neuen Passwörter stimmen nicht überein.", "Profil", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var cryptoSvc = App.Services.GetRequiredService<ICryptoService>();
                if (cryptoSvc == null) return;

                // The old password is checked only when the user already has a hash, so a user
                // without one can set a password directly; the check re-hashes the entered text
                // with the stored salt and compares the strings.
                if (!string.IsNullOrEmpty(_user.PasswordHash))
                {
                    if (string.IsNullOrWhiteSpace(OldPassword))
                    {
                        AppDialog.Show("Bitte gib dein altes Passwort ein, um es zu ändern.", "Profil", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // A null salt is read as an empty string, which decodes to an empty byte
                    // array.
                    var saltBytes = Convert.FromBase64String(_user.PasswordSalt ?? "");
                    var oldHash = cryptoSvc.HashPasswordWithArgon2(OldPassword, saltBytes);
                    if (oldHash != _user.PasswordHash)
                    {
                        AppDialog.Show("Das alte Passwort ist nicht korrekt.", "Profil", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
            }

            // From here on, every return passes through the finally block, which clears IsSaving.
            IsSaving = true;
            try
            {
                var allUsers = await _db.GetAllUsersAsync();
                // Colors must be unique across users, compared case-insensitively, so "#0277bd"
                // conflicts with "#0277BD".
                var colorConflict = allUsers.FirstOrDefault(u => u.Id != _user.Id && string.Equals(u.ColorHex, ColorHex, StringComparison.OrdinalIgnoreCase));
                if (colorConflict != null)
                {
                    AppDialog.Show($"Diese Farbe wird bereits von {colorConflict.Username} verwendet. Bitte wähle eine andere Farbe.", "Farbe belegt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Re-reads the record so values this editor does not set come from the stored row,
                // falling back to the loaded user.
                var target = await _db.GetUserAsync(_user.Id) ?? _user;

                if (IsFirstSetup)
                {
                    // In first-setup mode the username is trimmed, must not be empty and must be
                    // unique among other users, ignoring case.
                    var newName = (Username ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(newName))
                    {
                        AppDialog.Show("Bitte gib einen Anmeldenamen ein.", "Profil", MessageBoxButton.OK, MessageBoxImage.Warning);
                        IsSaving = false;
                        return;
                    }

                    var usernameTaken = allUsers.Any(u => u.Id != target.Id && string.Equals(u.Username, newName, StringComparison.OrdinalIgnoreCase));
                    if (usernameTaken)
                    {
                        AppDialog.Show("Dieser Anmeldename ist bereits vergeben.", "Profil", MessageBoxButton.OK, MessageBoxImage.Warning);
                        IsSaving = false;
                        return;
                    }

                    target.Username = newName;
                }

                target.DisplayName = (DisplayName ?? string.Empty).Trim();
                target.JobTitle = (JobTitle ?? string.Empty).Trim();
                // A null role becomes "Behandler", and the same ComboBoxItem prefix cleanup as in
                // LoadAsync applies.
                target.DocumentRole = (DocumentRole ?? "Behandler").Trim();
                if (target.DocumentRole.Contains("ComboBoxItem:"))
                {
                    target.DocumentRole = target.DocumentRole.Replace("System.Windows.Controls.ComboBoxItem:", "").Trim();
                }
                target.HideOnDocuments = HideOnDocuments;
                target.ColorHex = ColorHex;
                target.AvatarBase64 = AvatarBase64 ?? string.Empty;
                target.StatusText = (StatusText ?? string.Empty).Trim();
                // Stores the key of the first selected presence, or "available" when none is
                // selected.
                target.PresenceStatus = PresenceOptions.FirstOrDefault(p => p.IsSelected)?.Key ?? "available";
                target.StartPage = SelectedStartPage?.Key ?? "Dashboard";
                target.DefaultRoomId = SelectedRoom?.Key ?? string.Empty;
                target.LastSeenAt = DateTime.Now;

                // Booking settings are replaced only while the booking section is shown; otherwise
                // the online settings already on the record stay as they are.
                if (HasBookingServices)
                {
                    // Always written in the per-day format with the global window and breaks
                    // cleared, so the legacy conversion in LoadAsync does not run again for this
                    // user. Buffers: 7.9 becomes 7, -5 becomes 0, null becomes 0.
                    target.SetOnlineBooking(new UserOnlineBooking
                    {
                        Enabled = OnlineEnabled,
                        ServiceIds = BookableServices.Where(s => s.IsSelected).Select(s => s.Id).ToList(),
                        ShowPhoto = OnlineShowPhoto,
                        ShowJobTitle = OnlineShowJobTitle,
                        OnlineFrom = string.Empty,
                        OnlineTo = string.Empty,
                        PerDay = true,
                        BreakFrom = string.Empty,
                        BreakTo = string.Empty,
                        BufferMinutes = System.Math.Max(0, (int)(BufferMinutes ?? 0)),
                        BufferBeforeMinutes = System.Math.Max(0, (int)(BufferBeforeMinutes ?? 0)),
                        GoogleRefreshToken = _googleRefreshToken,
                        GoogleCalendarId = _googleCalendarId,
                        GoogleCalendarsJson = (GoogleConnected && GoogleCalendars.Count > 0) ? System.Text.Json.JsonSerializer.Serialize(GoogleCalendars.ToList()) : string.Empty,
                        ServiceGoogleCalendars = BookableServices.Where(s => !string.IsNullOrWhiteSpace(s.TargetGoogleCalendarId)).ToDictionary(s => s.Id, s => s.TargetGoogleCalendarId)
                    });

                    // For a master account with connected calendars, each calendar's BlockOnline
                    // is copied into the central config by case-insensitive id; unmatched entries
                    // stay unchanged, and failures are swallowed so the profile save goes on.
                    if (target.IsMaster && GoogleConnected && GoogleCalendars.Count > 0)
                    {
                        try
                        {
                            var cal = (App.Services?.GetService<IGoogleCalendarService>()) ?? new PraxismanagerV2.Services.GoogleCalendarService();
                            var merged = cal.GetCalendarConfigs();
                            if (merged.Count > 0)
                            {
                                foreach (var gc in GoogleCalendars)
                                {
                                    var m = merged.FirstOrDefault(r => string.Equals(r.Id, gc.Id, StringComparison.OrdinalIgnoreCase));
                                    if (m != null) m.BlockOnline = gc.BlockOnline;
                                }
                                cal.SaveCalendarConfigs(merged);
                            }
                        }
                        catch { }
                    }
                }

                // Reverse of the row mapping in LoadAsync.
                target.SetWorkHours(WorkHours.Select(w => new WorkHourDay
                {
                    DayOfWeek = w.DayOfWeek,
                    DayName = w.DayName,
                    IsActive = w.IsActive,
                    StartTime = w.StartTime,
                    EndTime = w.EndTime,
                    HasSecondBlock = w.HasSecondBlock,
                    StartTime2 = w.StartTime2,
                    EndTime2 = w.EndTime2,
                    OnlineActive = w.OnlineActive,
                    OnlineStartTime = w.OnlineStartTime,
                    OnlineEndTime = w.OnlineEndTime,
                    OnlineHasSecondBlock = w.OnlineHasSecondBlock,
                    OnlineStartTime2 = w.OnlineStartTime2,
                    OnlineEndTime2 = w.OnlineEndTime2
                }));

                // A password change gets a fresh 16-byte random salt, stored as base64, and an
                // Argon2 hash; the chat key is rewrapped for the new password using the old one.
                // This comes before SaveUserAsync so a single write stores everything.
                if (!string.IsNullOrWhiteSpace(NewPassword))
                {
                    var cryptoSvc = App.Services.GetRequiredService<ICryptoService>();
                    var salt = new byte[16];
                    System.Security.Cryptography.RandomNumberGenerator.Fill(salt);
                    target.PasswordSalt = Convert.ToBase64String(salt);
                    target.PasswordHash = cryptoSvc.HashPasswordWithArgon2(NewPassword, salt);
                    target.ChatKeyWrapped = ChatKeyService.WrapForPassword(NewPassword, target.ChatKeyWrapped, OldPassword);
                }

                // After the write, the session user is replaced and the change event is raised so
                // other views pick up the new data; the window then closes with true.
                await _db.SaveUserAsync(target);
                AppSession.CurrentUser = target;
                AppSession.RaiseCurrentUserChanged();
                RequestClose?.Invoke(true);
            }
            catch (Exception ex)
            {
                // On failure the window stays open and shows the exception message.
                AppDialog.Show("Profil konnte nicht gespeichert werden: " + ex.Message, "Profil", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsSaving = false;
            }
        }
    }
}
