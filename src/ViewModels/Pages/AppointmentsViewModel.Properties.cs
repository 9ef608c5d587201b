/*
 * Holds the state and bindable properties behind an appointments calendar page, and handles
 * settings access, preparing a blank appointment editor, and loading page data.
 * GetCachedAppSettings reads settings.json from the roaming application-data folder and re-parses
 * it only when the file's write time changes. GetPraxisSettings and the constructor both build on
 * that cache. LoadDataAsync reads the practice settings first and refreshes the location and
 * course options, then starts the room and team load. It fills the patient list, waits for the
 * team load, and refreshes the calendars. After that it may start a background patient reload and
 * a throttled check for expired proposals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Helpers;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;
using IoPath = System.IO.Path;
using Microsoft.Win32;
using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AppointmentsViewModel : ObservableObject
{
    // Range of the last Google sync.
    private DateTime _lastGoogleSyncRangeStart = DateTime.MinValue;
    private DateTime _lastGoogleSyncRangeEnd = DateTime.MinValue;

    private DateTime _lastCloudSyncUtc = DateTime.MinValue;
    /// <summary>
    /// A count of one with a maximum of one lets only a single caller hold the lock at a time, so
    /// any cloud-sync code that waits on it runs one call after another.
    /// </summary>
    private readonly SemaphoreSlim _cloudSyncLock = new(1, 1);
    private List<AppointmentEntity> _cachedAppleEvents = new();

    private bool _localAppointmentsVisible = true;
    private List<AppointmentDisplayModel> _lastFilteredAppointments = new();

    // -----------------------------------------------------------------
    // OBSERVABLE PROPERTIES (Binding für die XAML View)
    // -----------------------------------------------------------------
    
    [ObservableProperty]
    private ObservableCollection<PatientEntity> _patients = new();

    [ObservableProperty]
    private ObservableCollection<PatientEntity> _filteredPatients = new();

    [ObservableProperty]
    private ObservableCollection<AppointmentDisplayModel> _allOnlineBookings = new();

    [ObservableProperty]
    private string _mostPopularOnlineService = "-";

    /// <summary>
    /// Keys use ordinal ignore-case comparison, so location ids that differ only in letter case
    /// resolve to the same entry.
    /// </summary>
    private readonly Dictionary<string, PracticeLocation> _locationById = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The same case-insensitive comparer is used here and in the two invoice-id sets below, so
    /// "ABC" and "abc" count as one id.
    /// </summary>
    private Dictionary<string, List<AppointmentParticipantEntity>> _participantsByAppointmentId =
        new(StringComparer.OrdinalIgnoreCase);

    private HashSet<string> _paidInvoiceIds = new(StringComparer.OrdinalIgnoreCase);

    private HashSet<string> _activeInvoiceIds = new(StringComparer.OrdinalIgnoreCase);

    private List<AppointmentDisplayModel> _allCourseDisplayModels = new();
    public ObservableCollection<LocationOptionItem> ActiveLocationPills { get; } = new();
    public ObservableCollection<PracticeLocation> LocationPopupOptions { get; } = new();
    public ObservableCollection<CourseCatalogOption> CourseCatalogOptions { get; } = new();
    public ObservableCollection<CourseCatalogOption> FilteredCourseCatalogOptions { get; } = new();
    public ObservableCollection<AppointmentDisplayModel> CourseTabAppointments { get; } = new();

    private string _locationOptionsSignature = string.Empty;

    // Räume & Termin-Inhaber (global, für Standort → Raum-Filter)
    public ObservableCollection<RoomItem> Rooms { get; } = new();
    public ObservableCollection<RoomItem> RoomOptions { get; } = new();
    public ObservableCollection<UserEntity> TeamUsers { get; } = new();
    public ObservableCollection<OwnerOption> OwnerOptions { get; } = new();
    public ObservableCollection<CalendarFilterChipModel> CalendarFilterChips { get; } = new();
    public ObservableCollection<GoogleCalendarOptionModel> WritableGoogleCalendarOptions { get; } = new();
    [ObservableProperty]
    private string _selectedGoogleCalendarId = string.Empty;

    [ObservableProperty]
    private string _newApptRoomId = string.Empty;

    [ObservableProperty]
    private string _newApptOwnerUserId = string.Empty;

    [ObservableProperty]
    private string _roomConflictText = string.Empty;

    private List<AppointmentDisplayModel> _lastDisplayAppointments = new();
    private List<AppointmentDisplayModel> _unfilteredDisplayAppointments = new();
    private List<AppointmentEntity> _allAppointmentEntities = new();
    private DateTime _teamLoadedAt = DateTime.MinValue;
    private int _loadedTeamUsersVersion = -1;
    private List<UserEntity> _allActiveTeamUsers = new();
    private string _roomOptionsSignature = string.Empty;
    private string _ownerOptionsSignature = string.Empty;
    [ObservableProperty]
    private ObservableCollection<string> _titleSuggestions = new();

    private DateTime _patientsLoadedUtc = DateTime.MinValue;
    private DateTime _lastExpiredProposalsCheckUtc = DateTime.MinValue;

    public int StartHour { get; set; } = 8;
    public int EndHour { get; set; } = 18;

    [ObservableProperty]
    private ObservableCollection<AppointmentDisplayModel> _upcomingAppointments = new();

    [ObservableProperty]
    private ObservableCollection<AppointmentDisplayModel> _onlineProposals = new();

    [ObservableProperty]
    private ObservableCollection<AppointmentDisplayModel> _weekAppointments = new();

    public ObservableCollection<BufferDisplayModel> WeekBuffers { get; } = new();

    [ObservableProperty]
    private ObservableCollection<AppointmentDisplayModel> _allDayAppointments = new();
    
    [ObservableProperty]
    private ObservableCollection<WeekDayHeaderModel> _weekDayHeaders = new();

    [ObservableProperty]
    private ObservableCollection<string> _hours = new();

    [ObservableProperty]
    private ObservableCollection<CalendarDayModel> _monthDays = new();

    /// <summary>
    /// Starts at the first day of the current month, and every change also raises
    /// MonthTodayPillState.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MonthTodayPillState))]
    private DateTime _currentMonthDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WeekTodayPillState))]
    private string _weekViewTitle = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MonthTodayPillState))]
    private string _monthViewTitle = string.Empty;

    [ObservableProperty]
    private string _newApptVisitLocationName = string.Empty;

    [ObservableProperty]
    private string _newApptVisitAddress = string.Empty;
    
    /// <summary>
    /// Defaults to "ALL". A value of the form "LOC:&lt;id&gt;" is read back by
    /// PrepareNewAppointmentFromClick to preselect that location for a new appointment.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilterAll))]
    [NotifyPropertyChangedFor(nameof(IsFilterPractice))]
    [NotifyPropertyChangedFor(nameof(IsFilterHouseCall))]
    private string _locationFilterMode = "ALL";

    [ObservableProperty]
    private bool _showWeekends = true; 

    /// <summary>
    /// One star unit gives weekend columns the same proportional share as weekday columns of the
    /// same star weight.
    /// </summary>
    [ObservableProperty]
    private GridLength _weekendColumnWidth = new GridLength(1.0, GridUnitType.Star);
    
    [ObservableProperty]
    private double _timeGridHeight = 720.0;

    [ObservableProperty]
    private double _calendarZoom = 1.5; 
    
    [ObservableProperty]
    private string _searchPatientText = string.Empty;

    [ObservableProperty]
    private DateTime _newApptDate = DateTime.Today;

    [ObservableProperty]
    private string _newApptStartTime = "09:00";

    [ObservableProperty]
    private string _newApptEndTime = "10:00";
    
    [ObservableProperty]
    private string _newApptTitle = string.Empty;

    public string HiddenTeamsLink { get; set; } = string.Empty;
    
    [ObservableProperty]
    private ObservableCollection<string> _availableTimes = new();

    [ObservableProperty]
    private string _newApptLocationId = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CourseRightParticipantsTabHeader))]
    [NotifyPropertyChangedFor(nameof(CourseParticipantsPreviewSummary))]
    private string _newApptMaxParticipantsText = "8";

    public ObservableCollection<CourseParticipantPreviewItem> EditingCourseParticipantsPreview { get; } = new();

    [ObservableProperty]
    private string _newApptCourseDescription = string.Empty;

    public CoursePortalOptionsModel NewApptCourseOptions { get; set; } = new CoursePortalOptionsModel();

    public ObservableCollection<CourseSeriesPreviewSessionVm> CourseSeriesPreviewSessions { get; } = new();

    [ObservableProperty]
    private string _courseSeriesInterval = "WEEKLY";

    [ObservableProperty]
    private string _courseSeriesCountText = "8";

    [ObservableProperty]
    private string _courseSeriesHolidayWarningText = string.Empty;

    [ObservableProperty]
    private string _courseCatalogSearchText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CourseTabSummaryText))]
    private bool _showOnlyUpcomingCourses = true;

    [ObservableProperty]
    private Brush _courseHeaderFgBrush = CourseParticipantRowVm.ParseBrush("#DDD6FE");

    [ObservableProperty]
    private Brush _courseIconFgBrush = CourseParticipantRowVm.ParseBrush("#C4B5FD");

    [ObservableProperty]
    private Brush _coursePanelBgBrush = CourseParticipantRowVm.ParseBrush("#1E8B5CF6");

    [ObservableProperty]
    private Brush _coursePanelBorderBrush = CourseParticipantRowVm.ParseBrush("#66A78BFA");

    private DateTime _cachedAppSettingsWriteUtc = DateTime.MinValue;
    private string _cachedAppSettingsPath = string.Empty;

    [ObservableProperty]
    private bool _isPatientSelectionEnabled = true;

    public AppointmentsViewModel(IDatabaseService db, IAppleCalendarService appleCalendarService, IGoogleCalendarService googleCalendar, ISnackbarService snackbar)
    {
        _db = db;
        _appleCalendarService = appleCalendarService;
        _googleCalendar = googleCalendar;
        _snackbar = snackbar;
        
        // Builds quarter-hour slots for hours 6 through 22 inclusive. That gives 17 × 4 = 68
        // entries, from "06:00" to "22:45".
        for (int h = 6; h <= 22; h++)
        {
            AvailableTimes.Add($"{h:00}:00");
            AvailableTimes.Add($"{h:00}:15");
            AvailableTimes.Add($"{h:00}:30");
            AvailableTimes.Add($"{h:00}:45");
        }
        // Computed here from the settings file. LoadDataAsync recomputes it each time it runs, so
        // a tier change shows up on the next load.
        IsUltra = GetPraxisSettings().LicenseTier?.Trim().ToUpper() == "ULTRA";
    }

    /// <summary>Read settings.json only when its write-time changes. Avoids re-parsing
    /// the file on every call.</summary>
    public AppSettingsModel GetCachedAppSettings()
    {
        // The path is rebuilt on every call, so a different roaming folder would be caught by the
        // path check below.
        var appSupport = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        var settingsPath = IoPath.Combine(appSupport, "PraxismanagerV2", AppSession.SettingsFileName);

        if (System.IO.File.Exists(settingsPath))
        {
            try
            {
                // The cache is returned only when the same path and an identical last-write
                // timestamp were seen before. Any touch of the file forces a fresh read and parse.
                var writeUtc = System.IO.File.GetLastWriteTimeUtc(settingsPath);
                if (_cachedAppSettings is not null && _cachedAppSettingsPath == settingsPath && _cachedAppSettingsWriteUtc == writeUtc)
                    return _cachedAppSettings;

                var json = System.IO.File.ReadAllText(settingsPath);
                var fresh = JsonSerializer.Deserialize<AppSettingsModel>(json, s_caseInsensitiveJson);
                // A JSON literal null deserializes to null and leaves the earlier cache in place;
                // control then falls through to the final return.
                if (fresh is not null)
                {
                    _cachedAppSettings = fresh;
                    _cachedAppSettingsPath = settingsPath;
                    _cachedAppSettingsWriteUtc = writeUtc;
                    return fresh;
                }
            }
            catch
            {
                // Fall through to cached or empty default
            }
        }

        // Reached when the file is missing, unreadable or unparsable. A new default is handed out
        // but not cached, so each such call gets a separate instance.
        return _cachedAppSettings ?? new AppSettingsModel();
    }
    
    public PracticeSettingsModel GetPraxisSettings()
    {
        var settings = GetCachedAppSettings();
        // A missing Praxis section gives a fresh default that is not stored back into the settings
        // object.
        return settings.Praxis ?? new PracticeSettingsModel();
    }

    /// <summary>
    /// Resets every editor field for creating a new appointment at the clicked grid cell. dayIndex
    /// counts from Monday: 0 is Monday and 6 is Sunday.
    /// </summary>
    public void PrepareNewAppointmentFromClick(int dayIndex, TimeSpan timeOfDay)
    {
        // Kalendarwoche beginnt montags; C#: Montag=1 … Sonntag=0
        var diff = (int)CurrentWeekDate.DayOfWeek - 1;
        // DayOfWeek numbers Sunday as 0, so Sunday gives −1, which becomes 6 and steps back to the
        // Monday before. Wednesday gives 3 − 1 = 2 days back.
        if (diff < 0) diff = 6;
        var weekStart = CurrentWeekDate.AddDays(-diff).Date;
        NewApptDate = weekStart.AddDays(dayIndex);
        
        NewApptStartTime = $"{timeOfDay.Hours:00}:{ timeOfDay.Minutes:00}";
        // The default length is one hour, so 09:15 becomes 10:15. TimeSpan.Hours is only the hour
        // component, so a 23:30 click yields "00:30" rather than 24:30.
        var endOfSlot = timeOfDay.Add(TimeSpan.FromMinutes(60));
        NewApptEndTime = $"{endOfSlot.Hours:00}:{endOfSlot.Minutes:00}";
        
        NewApptTitle = string.Empty;
        NewApptNotes = string.Empty;
        HiddenTeamsLink = string.Empty;
        NewApptIsProposal = false;
        NewApptIsGroupCourse = false;
        NewApptMaxParticipantsText = "8";
        NewApptPublishCourseOnline = false;
        NewApptCoursePriceText = "0,00";

        NewApptCourseZiffer = string.Empty;
        NewApptCourseServiceText = string.Empty;
        NewApptCourseDescription = string.Empty;
        NewApptIsOnlineCourse = false;
        NewApptCourseOptions = new PraxismanagerV2.Core.Models.CoursePortalOptionsModel();
        // The flag is true only while the search text is cleared, so code that checks it can tell
        // this reset apart from typing.
        _suppressCatalogSearchPopup = true;
        CourseCatalogSearchText = string.Empty;
        _suppressCatalogSearchPopup = false;
        IsCourseCatalogPopupOpen = false;
        
        // These computed properties are raised by hand so bindings re-read them after the resets
        // above.
        OnPropertyChanged(nameof(CourseDetailsSummaryText));
        OnPropertyChanged(nameof(NewApptCourseAllowPassCards));
        OnPropertyChanged(nameof(IsCoursePraesenz));

        RefreshLocationOptions();
        RefreshCourseCatalogOptions();
        RefreshCourseThemePalette();
        // "LOC:abc" yields "abc". Any other mode, such as "ALL", leaves no preselected location.
        NewApptLocationId = LocationFilterMode.StartsWith("LOC:", StringComparison.OrdinalIgnoreCase)
            ? LocationFilterMode.Substring(4)
            : string.Empty;

        var loc = ResolveLocation(NewApptLocationId);
        // A house call is only ever preset in the ULTRA tier. It is set when the resolved location
        // is mobile or the practice default asks for it. An unresolved location falls back to that
        // default alone.
        NewApptIsHouseCall = IsUltra && (loc?.IsMobile == true || GetPraxisSettings().DefaultAppointmentsAsHouseCall);
        NewApptVisitLocationName = string.Empty;
        NewApptVisitAddress = string.Empty;
        SelectedPatient = null;
        SearchPatientText = string.Empty;
        IsTitleSuggestionPopupOpen = false;
        
        // A null id and display model put the editor in create mode.
        // CanOpenEditingCourseParticipants then turns false and the unsaved-course hint shows.
        EditingAppointmentId = null;
        _editingDisplayModel = null;
        OnPropertyChanged(nameof(IsEditingUnassignedOnlineBooking));
        OnPropertyChanged(nameof(EditingOnlineBookingSummary));
        IsPatientSelectionEnabled = true;
        CourseRightPanelTab = "SETTINGS";
        RefreshEditingCourseParticipantsPreview();
    }

    
    /// <summary>
    /// Replaces Patients with a new collection sorted by Nachname and stamps the load time used by
    /// LoadDataAsync's 60-second staleness check. It then restores the earlier selection.
    /// </summary>
    private void ApplyPatientsList(IEnumerable<PatientEntity> source, string? previouslySelectedId, PatientEntity? previousPatient)
    {
        var sorted = source.OrderBy(p => p.Nachname).ToList();
        Patients = new ObservableCollection<PatientEntity>(sorted);
        _patientsLoadedUtc = DateTime.UtcNow;

        // Prime the search list directly with the first 50 sorted patients.
        FilteredPatients.Clear();
        // Only the first 50 sorted patients seed the search list; a list of 12 gives all 12.
        int top = Math.Min(50, sorted.Count);
        for (int i = 0; i < top; i++) FilteredPatients.Add(sorted[i]);

        if (previouslySelectedId != null)
        {
            // If the previously selected id is gone from the new list, the old object is kept so
            // the selection still survives the reload.
            var patient = sorted.FirstOrDefault(p => p.Id == previouslySelectedId) ?? previousPatient;
            if (patient != null)
            {
                // A selected patient outside the first 50 is put at the top so the search list can
                // still show it.
                if (!FilteredPatients.Contains(patient))
                    FilteredPatients.Insert(0, patient);
                SelectedPatient = patient;
                SearchPatientText = patient.DisplayName;
                IsPatientPopupOpen = false;
            }
        }
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        var praxis = GetPraxisSettings();
        
        // Only the hour component is used, so "07:30" gives StartHour 7. A parse failure keeps the
        // previous value.
        if (TimeSpan.TryParse(praxis.KalenderStart, out var startT)) StartHour = startT.Hours;
        if (TimeSpan.TryParse(praxis.KalenderEnde, out var endT)) EndHour = endT.Hours;
        IsUltra = praxis.LicenseTier?.Trim().ToUpper() == "ULTRA";

        RefreshLocationOptions(praxis);
        RefreshCourseCatalogOptions();
        OnPropertyChanged(nameof(ShowLegacyLocationFilterBar));
        OnPropertyChanged(nameof(ShowCustomLocationFilterBar));
        RefreshPermissionBindings();

        // 1. Rooms/Users kick off in the background — they don't affect the appointment render path.
        var teamTask = LoadRoomsAndTeamAsync();

        // 2. Patients: prefer PatientsViewModel's already-loaded list (zero DB hit). Falls back to DB only when empty.
        var previousPatient = SelectedPatient;
        var previouslySelectedId = previousPatient?.Id;

        // Can be null when that view model is not registered. The patient steps below then rely on
        // the database alone.
        var parent = App.Services.GetService<PatientsViewModel>();
        // The shared list is borrowed only while this page has no patients of its own.
        if (Patients.Count == 0 && parent != null && parent.Patients.Count > 0)
        {
            ApplyPatientsList(parent.Patients, previouslySelectedId, previousPatient);
        }
        // The list counts as stale when it is empty or was applied more than 60 seconds ago.
        var needFreshPatients = Patients.Count == 0
                              || (DateTime.UtcNow - _patientsLoadedUtc).TotalSeconds > 60;
        // Still empty after borrowing, so the database is queried and awaited before calendars
        // render.
        if (Patients.Count == 0)
        {
            var patFetch = await _db.GetAllPatientsAsync();
            ApplyPatientsList(patFetch, previouslySelectedId, previousPatient);
            needFreshPatients = false; // we just fetched
        }
        else if (parent != null && parent.Patients.Count != Patients.Count)
        {
            // Re-use parent's list if its count differs from ours.
            ApplyPatientsList(parent.Patients, previouslySelectedId, previousPatient);
        }

        // Wait for Rooms/Team before showing appointments.
        await teamTask;

        // Runs only after the team load finishes, so room and owner data are in place when
        // appointments are drawn.
        await RefreshCalendarsAsync(false);

        // Kick off a fresh-patient fetch in the background only when the list looks stale.
        if (needFreshPatients)
        {
            // Fire-and-forget reload. Its result is applied on the UI dispatcher because Patients
            // and FilteredPatients are bound to the view.
            _ = Task.Run(async () =>
            {
                try
                {
                    var fresh = await _db.GetAllPatientsAsync();
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Calendar views are rebuilt only when the patient count changed. A list
                        // of the same size with edited entries updates the patient lists but not
                        // the calendar.
                        var changed = fresh.Count != Patients.Count;
                        ApplyPatientsList(fresh, SelectedPatient?.Id, SelectedPatient);
                        if (changed) RebuildCalendarViewsFromMemory();
                    });
                }
                catch { /* non-fatal */ }
            });
        }

        // 5-min throttle for the expired-proposals check.
        if ((DateTime.UtcNow - _lastExpiredProposalsCheckUtc).TotalMinutes >= 5)
        {
            // The timestamp is set before the check starts, so loads within the next five minutes
            // skip it even while it is still running.
            _lastExpiredProposalsCheckUtc = DateTime.UtcNow;
            _ = CheckExpiredProposalsAsync(_allAppointmentEntities);
        }
    }

    /// <summary>
    /// Resets the search list to the first 50 patients by surname and opens the popup, ignoring any
    /// text already typed.
    /// </summary>
    public void TriggerPatientSearch()
    {
        FilteredPatients.Clear();
        foreach (var p in Patients.OrderBy(p => p.Nachname).Take(50)) // Limit initial view to 50
        {
            FilteredPatients.Add(p);
        }
        IsPatientPopupOpen = true;
    }

    /// <summary>
    /// The legacy bar needs no practice locations and the custom bar needs some, so the two never
    /// show together.
    /// </summary>
    public bool ShowLegacyLocationFilterBar => IsUltra && !HasPracticeLocations;

    public bool ShowCustomLocationFilterBar => HasPracticeLocations;

    public bool IsSingleAppointmentMode => !NewApptIsGroupCourse;

    public bool CanOpenEditingCourseParticipants => !string.IsNullOrEmpty(EditingAppointmentId) && NewApptIsGroupCourse;

    /// <summary>
    /// The tab comparison ignores case. PrepareNewAppointmentFromClick resets the tab to
    /// "SETTINGS".
    /// </summary>
    public bool IsCourseRightSettingsTab => string.Equals(CourseRightPanelTab, "SETTINGS", StringComparison.OrdinalIgnoreCase);

    public bool IsCourseRightParticipantsTab => string.Equals(CourseRightPanelTab, "PARTICIPANTS", StringComparison.OrdinalIgnoreCase);

    public bool IsCourseRightNotesTab => string.Equals(CourseRightPanelTab, "NOTES", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Together with the next two properties this forms exactly one true state: saved with
    /// participants, saved but empty, or not yet a saved group course.
    /// </summary>
    public bool HasEditingCourseParticipants => CanOpenEditingCourseParticipants && EditingCourseParticipantsPreview.Count > 0;

    public bool ShowEmptySavedCourseParticipantsHint => CanOpenEditingCourseParticipants && EditingCourseParticipantsPreview.Count == 0;

    public bool ShowUnsavedNewCourseParticipantsHint => !CanOpenEditingCourseParticipants;
}
