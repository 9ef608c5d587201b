/*
 * Drives the course editor inside the appointment popup and the courses tab. It derives display
 * texts, such as participant counts, the price label and the series header, from the edit fields
 * and from `NewApptCourseOptions`. Most setters and commands first create `NewApptCourseOptions`
 * when it is null, then write to it and raise change notifications for every derived text that
 * reads it. Series edits replace `AdditionalSessions` through
 * `GermanHolidayAndCourseSeriesHelper`, and `RefreshCourseSeriesPreview` rebuilds the preview rows
 * and the holiday warning from the start date plus those sessions. Course-tab data is cached by
 * `RefreshCoursesTabCollections`, and `ApplyCourseTabFilter` projects it into
 * `CourseTabAppointments`.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Appearance;
using PraxismanagerV2.Core.Helpers;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class AppointmentsViewModel : ObservableObject
{
    public string CourseRightParticipantsTabHeader
    {
        get
        {
            // Text that does not parse, or parses to zero or less, gives max 0, and the header
            // then leaves out the limit. Example: " 12 " with 5 active gives "(5/12)", while "abc"
            // gives "(5)". The count stays 0 until `CanOpenEditingCourseParticipants` is true.
            int max = int.TryParse((NewApptMaxParticipantsText ?? string.Empty).Trim(), out var m) && m > 0 ? m : 0;
            int n = CanOpenEditingCourseParticipants ? EditingCourseActiveCount : 0;
            return max <= 0
                ? $"👥 Teilnehmer ({n})"
                : $"👥 Teilnehmer ({n}/{max})";
        }
    }

    public string CourseParticipantsPreviewSummary
    {
        get
        {
            // A course that cannot open its participants yet gets a fixed hint instead of counts.
            if (!CanOpenEditingCourseParticipants)
            {
                return "Neuer Kurs – Teilnehmer können direkt nach dem Speichern eingetragen werden";
            }

            int max = int.TryParse((NewApptMaxParticipantsText ?? string.Empty).Trim(), out var m) && m > 0 ? m : 0;
            // Example: max 10, 4 active, 2 paid and 0 on the waitlist give "4 / 10 Plätze belegt ·
            // 2 bezahlt". Zero paid or waitlist counts add nothing.
            var summary = max > 0
                ? $"{EditingCourseActiveCount} / {max} Plätze belegt"
                : $"{EditingCourseActiveCount} Teilnehmer";
            if (EditingCoursePaidCount > 0)
            {
                summary += $" · {EditingCoursePaidCount} bezahlt";
            }
            if (EditingCourseWaitlistCount > 0)
            {
                summary += $" · {EditingCourseWaitlistCount} Warteliste";
            }

            return summary;
        }
    }

    public bool IsCoursePraesenz => !NewApptIsOnlineCourse;

    public bool NewApptCourseAllowPassCards
    {
        // Reads false while no options object exists. The setter creates one so the flag has
        // somewhere to be stored, and it returns early on an unchanged value so no notification
        // fires.
        get => NewApptCourseOptions?.AllowPassCards ?? false;
        set
        {
            if (NewApptCourseOptions is null) NewApptCourseOptions = new CoursePortalOptionsModel();
            if (NewApptCourseOptions.AllowPassCards == value) return;
            NewApptCourseOptions.AllowPassCards = value;
            OnPropertyChanged(nameof(NewApptCourseAllowPassCards));
            OnPropertyChanged(nameof(CourseDetailsSummaryText));
        }
    }

    public bool NewApptCoursePricePerSession
    {
        get => NewApptCourseOptions?.PricePerSession ?? false;
        set
        {
            if (NewApptCourseOptions is null) NewApptCourseOptions = new CoursePortalOptionsModel();
            if (NewApptCourseOptions.PricePerSession == value) return;
            // `NewApptCoursePricePerCourse` and `CoursePriceFieldLabel` are computed from this
            // flag, so they are notified along with it.
            NewApptCourseOptions.PricePerSession = value;
            OnPropertyChanged(nameof(NewApptCoursePricePerSession));
            OnPropertyChanged(nameof(NewApptCoursePricePerCourse));
            OnPropertyChanged(nameof(CoursePriceFieldLabel));
            OnPropertyChanged(nameof(CourseDetailsSummaryText));
        }
    }

    public bool NewApptCoursePricePerCourse
    {
        // Has no setter and is always the negation of the per-session flag. Both price modes
        // change through `NewApptCoursePricePerSession` or `SetCoursePriceMode`.
        get => !NewApptCoursePricePerSession;
    }

    public string CoursePriceFieldLabel =>
        NewApptCoursePricePerSession ? "Einzelpreis / Termin (€)" : "Gesamtpreis / TN (€)";

    public string CourseDetailsSummaryText => NewApptCourseOptions?.BuildSummaryText()
                                               ?? "Noch keine Zusatzinfos, Zahlungshinweise oder Dokumente hinterlegt";

    public bool NewApptCourseIsSeries
    {
        get => NewApptCourseOptions?.IsMultiDayCourse ?? false;
        set
        {
            if (NewApptCourseOptions is null) NewApptCourseOptions = new CoursePortalOptionsModel();
            if (NewApptCourseOptions.IsMultiDayCourse == value) return;

            NewApptCourseOptions.IsMultiDayCourse = value;
            // Switching the series on with no stored sessions generates a default series. In every
            // other case, including switching it off, existing `AdditionalSessions` stay in the
            // options and only the preview is rebuilt, so switching back on shows them again.
            if (value && (NewApptCourseOptions.AdditionalSessions is null || NewApptCourseOptions.AdditionalSessions.Count == 0))
            {
                GenerateCourseSeriesInternal();
            }
            else
            {
                RefreshCourseSeriesPreview();
            }

            OnPropertyChanged(nameof(NewApptCourseIsSeries));
            OnPropertyChanged(nameof(CourseSeriesHeaderText));
            OnPropertyChanged(nameof(CourseDetailsSummaryText));
        }
    }

    public bool IsCreatingNewCourse => string.IsNullOrEmpty(EditingAppointmentId);

    public bool IsCourseSeriesClosedBlock
    {
        // Closed block is reported for every mode except "OPEN_SERIES", including a null mode or
        // null options, so exactly one of this and `IsCourseSeriesOpenDropIn` is true.
        get => !string.Equals(NewApptCourseOptions?.CourseSeriesBookingMode, "OPEN_SERIES", StringComparison.OrdinalIgnoreCase);
        set
        {
            // Setting false is ignored. Only the side being set to true writes a mode, so
            // unchecking one option never changes the stored mode by itself.
            if (!value)
            {
                return;
            }

            SetCourseSeriesBookingMode("CLOSED_BLOCK");
        }
    }

    public bool IsCourseSeriesOpenDropIn
    {
        get => string.Equals(NewApptCourseOptions?.CourseSeriesBookingMode, "OPEN_SERIES", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (!value)
            {
                return;
            }

            SetCourseSeriesBookingMode("OPEN_SERIES");
        }
    }

    public string CourseSeriesHeaderText
    {
        get
        {
            // Counts the start date plus every entry in `AdditionalSessions`. Example: 7
            // additional sessions give "8 Termine". A non-series course or a null list shows 1.
            int count = (NewApptCourseOptions?.IsMultiDayCourse ?? false) && NewApptCourseOptions!.AdditionalSessions is not null
                ? NewApptCourseOptions.AdditionalSessions.Count + 1
                : 1;

            return $"🔁 Serientermin / Kursreihe ({count} Termine)";
        }
    }

    public bool HasCourseSeriesHolidayWarning => !string.IsNullOrWhiteSpace(CourseSeriesHolidayWarningText);

    [RelayCommand]
    private void SetCourseSeriesBookingMode(string mode)
    {
        if (NewApptCourseOptions is null) NewApptCourseOptions = new CoursePortalOptionsModel();

        // Any mode other than "OPEN_SERIES" (case-insensitive) is stored as "CLOSED_BLOCK", so the
        // options only ever hold one of these two strings.
        NewApptCourseOptions.CourseSeriesBookingMode = string.Equals(mode, "OPEN_SERIES", StringComparison.OrdinalIgnoreCase)
            ? "OPEN_SERIES"
            : "CLOSED_BLOCK";

        OnPropertyChanged(nameof(IsCourseSeriesClosedBlock));
        OnPropertyChanged(nameof(IsCourseSeriesOpenDropIn));
        OnPropertyChanged(nameof(CourseDetailsSummaryText));
    }

    [RelayCommand]
    private void GenerateCourseSeriesWithPreset(string? countParam)
    {
        // A preset is adopted only if it parses to 2 or more; otherwise the current
        // `CourseSeriesCountText` is used. The command always turns the series on and regenerates
        // it, replacing any existing sessions.
        if (!string.IsNullOrWhiteSpace(countParam) && int.TryParse(countParam.Trim(), out int preset) && preset >= 2)
        {
            CourseSeriesCountText = preset.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (NewApptCourseOptions is null) NewApptCourseOptions = new CoursePortalOptionsModel();
        NewApptCourseOptions.IsMultiDayCourse = true;
        GenerateCourseSeriesInternal();
        OnPropertyChanged(nameof(NewApptCourseIsSeries));
        OnPropertyChanged(nameof(CourseSeriesHeaderText));
        OnPropertyChanged(nameof(CourseDetailsSummaryText));
    }

    [RelayCommand]
    private void SkipCourseSeriesHolidays()
    {
        if (NewApptCourseOptions is null) NewApptCourseOptions = new CoursePortalOptionsModel();
        // With no additional sessions there is nothing to shift, so the command does nothing.
        if (NewApptCourseOptions.AdditionalSessions is null || NewApptCourseOptions.AdditionalSessions.Count == 0)
        {
            return;
        }

        // The German state code comes from the practice's `PlzOrt` setting and is passed to the
        // holiday helper.
        string stateCode = PraxismanagerV2.Helpers.GermanHolidayAndCourseSeriesHelper.InferGermanStateCode(GetPraxisSettings().PlzOrt);
        NewApptCourseOptions.AdditionalSessions = PraxismanagerV2.Helpers.GermanHolidayAndCourseSeriesHelper.SkipHolidaysAndAppend(
            NewApptDate,
            NewApptStartTime,
            NewApptEndTime,
            NewApptCourseOptions.AdditionalSessions,
            CourseSeriesInterval,
            stateCode);
        // The helper's result replaces the session list, and the series flag follows whether any
        // sessions remain.
        NewApptCourseOptions.IsMultiDayCourse = NewApptCourseOptions.AdditionalSessions.Count > 0;

        RefreshCourseSeriesPreview();
        OnPropertyChanged(nameof(CourseSeriesHeaderText));
        OnPropertyChanged(nameof(CourseDetailsSummaryText));
    }

    [RelayCommand]
    private void RemoveCourseSeriesPreviewSession(CourseSeriesPreviewSessionVm? item)
    {
        // The start row has `CanRemove` false, so it can never be removed here.
        if (item is null || !item.CanRemove || NewApptCourseOptions?.AdditionalSessions is null)
        {
            return;
        }

        // Removes every session with the matching `DateIso`, so duplicates on the same date all go
        // at once. An empty list then switches the series off.
        NewApptCourseOptions.AdditionalSessions.RemoveAll(s =>
            s != null && string.Equals(s.DateIso, item.DateIso, StringComparison.OrdinalIgnoreCase));

        if (NewApptCourseOptions.AdditionalSessions.Count == 0)
        {
            NewApptCourseOptions.IsMultiDayCourse = false;
        }

        RefreshCourseSeriesPreview();
        OnPropertyChanged(nameof(NewApptCourseIsSeries));
        OnPropertyChanged(nameof(CourseSeriesHeaderText));
        OnPropertyChanged(nameof(CourseDetailsSummaryText));
    }

    private void GenerateCourseSeriesInternal()
    {
        if (NewApptCourseOptions is null) NewApptCourseOptions = new CoursePortalOptionsModel();

        // A null count text is treated as "8". A parsed value is clamped to 2..52, and unparsable
        // text falls back to 8. Examples: "1" becomes 2, "100" becomes 52, "x" becomes 8. The
        // result is written back so the field shows the count actually used.
        int count = int.TryParse((CourseSeriesCountText ?? "8").Trim(), out int c) ? Math.Clamp(c, 2, 52) : 8;
        CourseSeriesCountText = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string stateCode = PraxismanagerV2.Helpers.GermanHolidayAndCourseSeriesHelper.InferGermanStateCode(GetPraxisSettings().PlzOrt);

        // The helper is called in "COUNT" mode with the clamped count and the holiday-skip
        // setting. Its result replaces all existing additional sessions.
        NewApptCourseOptions.AdditionalSessions = PraxismanagerV2.Helpers.GermanHolidayAndCourseSeriesHelper.GenerateAdditionalSessions(
            NewApptDate,
            NewApptStartTime,
            NewApptEndTime,
            CourseSeriesInterval,
            null,
            "COUNT",
            count,
            null,
            CourseSeriesSkipHolidays,
            stateCode);
        NewApptCourseOptions.IsMultiDayCourse = NewApptCourseOptions.AdditionalSessions.Count > 0;

        RefreshCourseSeriesPreview();
    }

    public void RefreshCourseSeriesPreview()
    {
        // Rebuilds the preview from scratch. Row 1 is always the start date and cannot be removed.
        // Times that do not normalize fall back to 18:00 and 19:30, and these base times are also
        // the fallback for each later session.
        CourseSeriesPreviewSessions.Clear();
        string stateCode = PraxismanagerV2.Helpers.GermanHolidayAndCourseSeriesHelper.InferGermanStateCode(GetPraxisSettings().PlzOrt);
        string base0 = PraxismanagerV2.Helpers.ClockTimeHelper.NormalizeOrFallback(NewApptStartTime, "18:00");
        string base1 = PraxismanagerV2.Helpers.ClockTimeHelper.NormalizeOrFallback(NewApptEndTime, "19:30");

        var holidayWarnings = new List<string>();
        string? startHoliday = PraxismanagerV2.Helpers.GermanHolidayAndCourseSeriesHelper.GetHolidayName(NewApptDate, stateCode);
        if (!string.IsNullOrWhiteSpace(startHoliday))
        {
            // Each holiday hit adds one warning entry labelled with its row number.
            holidayWarnings.Add($"1. Termin ({NewApptDate:dd.MM.}): {startHoliday}");
        }

        CourseSeriesPreviewSessions.Add(new CourseSeriesPreviewSessionVm
        {
            Index = 1,
            Date = NewApptDate.Date,
            DateIso = NewApptDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            DateDisplay = NewApptDate.ToString("ddd, dd.MM.yyyy", DeCulture) + " (Start)",
            TimeDisplay = base0 + " – " + base1,
            HolidayName = startHoliday ?? string.Empty,
            CanRemove = false
        });

        if ((NewApptCourseOptions?.IsMultiDayCourse ?? false) && NewApptCourseOptions!.AdditionalSessions is not null)
        {
            int idx = 2;
            // `DateIso` values use "yyyy-MM-dd", so ordering the strings also orders the dates.
            // Null entries sort first and are skipped below.
            foreach (var s in NewApptCourseOptions.AdditionalSessions.OrderBy(x => x?.DateIso))
            {
                if (s is null || string.IsNullOrWhiteSpace(s.DateIso))
                {
                    continue;
                }

                // Entries with a blank or unparsable date are skipped without advancing `idx`, so
                // the row numbers stay contiguous.
                if (!DateTime.TryParseExact(s.DateIso.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                {
                    continue;
                }

                string? holidayName = PraxismanagerV2.Helpers.GermanHolidayAndCourseSeriesHelper.GetHolidayName(d, stateCode);
                if (!string.IsNullOrWhiteSpace(holidayName))
                {
                    holidayWarnings.Add($"{idx}. Termin ({d:dd.MM.}): {holidayName}");
                }

                string start = PraxismanagerV2.Helpers.ClockTimeHelper.NormalizeOrFallback(s.StartTime, base0);
                string end = PraxismanagerV2.Helpers.ClockTimeHelper.NormalizeOrFallback(s.EndTime, base1);
                CourseSeriesPreviewSessions.Add(new CourseSeriesPreviewSessionVm
                {
                    Index = idx++,
                    Date = d.Date,
                    DateIso = s.DateIso.Trim(),
                    DateDisplay = d.ToString("ddd, dd.MM.yyyy", DeCulture),
                    TimeDisplay = start + " – " + end,
                    HolidayName = holidayName ?? string.Empty,
                    CanRemove = true
                });
            }
        }

        // Example: holidays on rows 1 and 3 give the state-code prefix followed by both entries
        // joined with " · ". With no holidays the text is empty, which turns
        // `HasCourseSeriesHolidayWarning` false.
        CourseSeriesHolidayWarningText = holidayWarnings.Count > 0
            ? $"⚠️ Gesetzlicher Feiertag ({stateCode}): " + string.Join(" · ", holidayWarnings)
            : string.Empty;
        OnPropertyChanged(nameof(HasCourseSeriesHolidayWarning));
        OnPropertyChanged(nameof(CourseSeriesHeaderText));
        OnPropertyChanged(nameof(NewApptCourseIsSeries));
        OnPropertyChanged(nameof(IsCreatingNewCourse));
        OnPropertyChanged(nameof(IsCourseSeriesClosedBlock));
        OnPropertyChanged(nameof(IsCourseSeriesOpenDropIn));
    }

    public string CourseTabHeaderText => UpcomingCoursesCount > 0
        ? $"🎓 Kurse ({UpcomingCoursesCount})"
        : "🎓 Kurse";

    /// <summary>
    /// In upcoming mode the visible list holds only upcoming courses, so the total is shown in
    /// brackets; in all mode the brackets show the upcoming count.
    /// </summary>
    public string CourseTabSummaryText => ShowOnlyUpcomingCourses
        ? $"{CourseTabAppointments.Count} kommende Kurse ({TotalCoursesCount} gesamt)"
        : $"{CourseTabAppointments.Count} Kurse gesamt ({UpcomingCoursesCount} kommend)";

    public bool HasNoCoursesInTab => CourseTabAppointments.Count == 0;

    /// <summary>WPF-UI Theme. Keine <c>Application.Current.Resources.MergedDictionaries</c> mehr — dort falsches Dict → eingefrorene Texte (z. B. Schwarz).</summary>
    public static bool IsDarkUiThemeActive()
    {
        // Any exception from the theme manager is treated as the light theme.
        try
        {
            return ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark;
        }
        catch
        {
            return false;
        }
    }

    public void RefreshCourseThemePalette()
    {
        // Dark styling applies when either the active UI theme or the practice setting is dark.
        // The eight-digit colour strings carry an alpha channel for the translucent panel
        // background and border.
        bool dark = IsDarkUiThemeActive() || GetPraxisSettings().IsDarkMode;
        CourseHeaderFgBrush = CourseParticipantRowVm.ParseBrush(dark ? "#EDE9FE" : "#5B21B6");
        CourseIconFgBrush = CourseParticipantRowVm.ParseBrush(dark ? "#C4B5FD" : "#7C3AED");
        CoursePanelBgBrush = CourseParticipantRowVm.ParseBrush(dark ? "#228B5CF6" : "#0E7C3AED");
        CoursePanelBorderBrush = CourseParticipantRowVm.ParseBrush(dark ? "#77A78BFA" : "#447C3AED");

        // The participant preview is rebuilt only when the edited appointment is a group course.
        if (NewApptIsGroupCourse)
        {
            RefreshEditingCourseParticipantsPreview();
        }
    }

    [RelayCommand]
    private void SetCourseOnlineMode(string? mode)
    {
        // Any mode other than "ONLINE", including null, sets the course to in-person.
        NewApptIsOnlineCourse = string.Equals(mode, "ONLINE", StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    private void SetCoursePriceMode(string? mode)
    {
        // Any mode other than "SESSION", including null, selects the per-participant total price.
        NewApptCoursePricePerSession = string.Equals(mode, "SESSION", StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    private void SelectCourseCatalogOption(CourseCatalogOption? option)
    {
        if (option is null) return;
        // The suppression flag is raised before both the selection and the search text are written
        // and lowered after them. The popup is closed only afterwards.
        _suppressCatalogSearchPopup = true;
        SelectedCourseCatalogOption = option;
        CourseCatalogSearchText = option.Title ?? string.Empty;
        _suppressCatalogSearchPopup = false;
        IsCourseCatalogPopupOpen = false;
    }

    [RelayCommand]
    private void ClearCourseCatalogSearch()
    {
        _suppressCatalogSearchPopup = true;
        CourseCatalogSearchText = string.Empty;
        SelectedCourseCatalogOption = null;
        _suppressCatalogSearchPopup = false;
        // After clearing, the full catalog is listed, and the popup opens only if there is at
        // least one option.
        FilterCourseCatalogOptions(forceShowAll: true);
        IsCourseCatalogPopupOpen = FilteredCourseCatalogOptions.Count > 0;
    }

    [RelayCommand]
    private void ToggleCourseCatalogPopup()
    {
        if (IsCourseCatalogPopupOpen)
        {
            IsCourseCatalogPopupOpen = false;
            return;
        }

        // When the trimmed search text equals the selected title (case-insensitive), the full
        // catalog is shown instead of a list filtered down to that one title.
        bool searchMatchesSelectedTitle = SelectedCourseCatalogOption is not null
                                          && string.Equals((CourseCatalogSearchText ?? "").Trim(),
                                              SelectedCourseCatalogOption.Title,
                                              StringComparison.OrdinalIgnoreCase);
        FilterCourseCatalogOptions(searchMatchesSelectedTitle);
        IsCourseCatalogPopupOpen = FilteredCourseCatalogOptions.Count > 0;
    }

    [RelayCommand]
    private void OpenCoursePortalDetails()
    {
        // Start and end times are replaced only when they normalize, so the dialog receives
        // snapped times and invalid input stays as typed.
        if (ClockTimeHelper.TryNormalize(NewApptStartTime, out string snapStart, out _))
            NewApptStartTime = snapStart;
        if (ClockTimeHelper.TryNormalize(NewApptEndTime, out string snapEnd, out _))
            NewApptEndTime = snapEnd;

        var appSettings = GetCachedAppSettings();
        var praxis = appSettings.Praxis ?? GetPraxisSettings();
        decimal basePrice = ParseFlexibleDecimal(NewApptCoursePriceText);
        var w = new CoursePortalDetailsWindow(
            NewApptCourseOptions,
            NewApptIsOnlineCourse,
            basePrice,
            praxis,
            appSettings.DocumentTemplates,
            NewApptDate,
            NewApptStartTime,
            NewApptEndTime)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        // Only a confirmed dialog replaces the options and the online flag, then rebuilds the
        // preview and notifies every property derived from them. Cancelling leaves the editor
        // unchanged.
        if (w.ShowDialog() == true)
        {
            NewApptCourseOptions = w.ResultOptions;
            NewApptIsOnlineCourse = w.ResultIsOnlineCourse;
            RefreshCourseSeriesPreview();
            OnPropertyChanged(nameof(CourseDetailsSummaryText));
            OnPropertyChanged(nameof(NewApptCourseAllowPassCards));
            OnPropertyChanged(nameof(NewApptCoursePricePerSession));
            OnPropertyChanged(nameof(NewApptCoursePricePerCourse));
            OnPropertyChanged(nameof(CoursePriceFieldLabel));
            OnPropertyChanged(nameof(IsCoursePraesenz));
            OnPropertyChanged(nameof(NotesLinkUrl));
            OnPropertyChanged(nameof(NotesLinkButtonText));
            OnPropertyChanged(nameof(HasCourseOnlineMeetingLink));
        }
    }

    [RelayCommand]
    private void SetCourseTabFilter(string? mode)
    {
        // Any mode other than "ALL", including null, shows only upcoming courses.
        ShowOnlyUpcomingCourses = !string.Equals(mode, "ALL", StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    private void StartCoursesTour()
    {
        (App.Services?.GetService(typeof(MainViewModel)) as MainViewModel)?.StartCoursesTour();
    }

    [RelayCommand]
    private void OpenNewCoursePopup()
    {
        // Prepares a new appointment through the shared click path with a ten-hour `TimeSpan`,
        // then overrides the date with today and marks it as a group course. The palette is
        // applied before the popup becomes visible.
        PrepareNewAppointmentFromClick(0, TimeSpan.FromHours(10));
        NewApptDate = DateTime.Today;
        NewApptIsGroupCourse = true;
        CourseRightPanelTab = "SETTINGS";
        RefreshCourseThemePalette();
        IsAppointmentPopupOpen = true;
    }

    [RelayCommand]
    private async Task OpenDayTourPlannerAsync()
    {
        // Does nothing unless `IsUltra` is set.
        if (!IsUltra) return;

        // Tour-Datum: das aktuell angezeigte Datum im Kalender (CurrentWeekDate), sonst heute.
        DateTime tourDate = CurrentWeekDate.Date == default ? DateTime.Today : CurrentWeekDate.Date;

        // Uses the cached appointment entities when any are loaded, and only otherwise queries the
        // database for all appointments, keeping those on the tour date.
        var dayAppts = _allAppointmentEntities.Count > 0
            ? _allAppointmentEntities.Where(a => a is not null && a.StartTime.Date == tourDate).ToList()
            : (await _db.GetAllAppointmentsAsync()).Where(a => a is not null && a.StartTime.Date == tourDate).ToList();

        // Patients are keyed by Id, ignoring case. When several share an Id, the first one wins,
        // so building the dictionary cannot fail on duplicates.
        var patientMap = Patients
            .Where(p => p is not null && !string.IsNullOrWhiteSpace(p.Id))
            .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Aktuell aktiver Spalten-Filter → optionaler Pre-Filter im Tour-Planer
        string? locationFilter = LocationFilterMode.StartsWith("LOC:", StringComparison.OrdinalIgnoreCase)
            ? LocationFilterMode.Substring(4)
            : null;

        var tourWin = new DayTourWindow(_db, GetPraxisSettings(), tourDate, dayAppts, patientMap, locationFilter);
        if (System.Windows.Application.Current?.MainWindow is not null)
            tourWin.Owner = System.Windows.Application.Current.MainWindow;
        tourWin.ShowDialog();

        // Nach Schließen: Kalender neu laden, falls im Planer Verschiebungen gespeichert wurden
        if (tourWin.ScheduleChanged)
            await RefreshCalendarsAsync();
    }

    private void FilterCourseCatalogOptions(bool forceShowAll = false)
    {
        // The search text is split on spaces, and an option is kept only if every fragment appears
        // in its title, Ziffer or SourceTag. Each fragment may match a different field. Example:
        // "yoga 12" keeps a title "Yoga Basis" whose Ziffer is "123". No fragments keeps all
        // options.
        string normalized = forceShowAll ? string.Empty : (CourseCatalogSearchText ?? string.Empty).Trim();
        string[] frags = string.IsNullOrWhiteSpace(normalized)
            ? Array.Empty<string>()
            : normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        FilteredCourseCatalogOptions.Clear();

        foreach (var option in CourseCatalogOptions)
        {
            bool matches = true;
            foreach (var frag in frags)
            {
                if ((option.Title ?? "").Contains(frag, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if ((option.Ziffer ?? "").Contains(frag, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if ((option.SourceTag ?? "").Contains(frag, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                matches = false;
                break;
            }

            if (matches)
                FilteredCourseCatalogOptions.Add(option);
        }
    }

    public void RefreshCoursesTabCollections(IEnumerable<AppointmentDisplayModel> source)
    {
        // Keeps only group courses that are not external. "Upcoming" compares dates only, so a
        // course earlier today still counts.
        var allCourses = (source ?? Enumerable.Empty<AppointmentDisplayModel>()).Where(m => m is not null && m.IsGroupCourse && !m.IsExternal).ToList();
        _allCourseDisplayModels = allCourses;

        TotalCoursesCount = allCourses.Count;
        UpcomingCoursesCount = allCourses.Count(m => m.Appointment.StartTime.Date >= DateTime.Today);

        ApplyCourseTabFilter();
    }

    private void ApplyCourseTabFilter()
    {
        var today = DateTime.Today;
        IEnumerable<AppointmentDisplayModel> projected;
        if (!ShowOnlyUpcomingCourses)
        {
            // All mode lists upcoming courses first, earliest start first, then past courses
            // newest first. Example, with today the 10th: starts on the 12th, 11th, 5th and 8th
            // appear as 11th, 12th, 8th, 5th.
            projected = _allCourseDisplayModels
                .OrderByDescending(m => m.Appointment.StartTime.Date >= today)
                .ThenBy(m => m.Appointment.StartTime.Date >= today ? m.Appointment.StartTime : DateTime.MaxValue)
                .ThenByDescending(m => m.Appointment.StartTime);
        }
        else
        {
            // Upcoming mode drops past dates and sorts the rest by start time.
            projected = _allCourseDisplayModels
                .Where(m => m.Appointment.StartTime.Date >= today)
                .OrderBy(m => m.Appointment.StartTime);
        }

        CourseTabAppointments.Clear();
        foreach (var m in projected)
        {
            CourseTabAppointments.Add(m);
        }

        OnPropertyChanged(nameof(CourseTabSummaryText));
        OnPropertyChanged(nameof(HasNoCoursesInTab));
        OnPropertyChanged(nameof(CourseTabHeaderText));
    }

    [RelayCommand]
    private void SetCourseRightTab(string? tab)
    {
        // Tab names are trimmed and upper-cased, so " participants " becomes "PARTICIPANTS". A
        // blank or null tab falls back to "SETTINGS".
        CourseRightPanelTab = string.IsNullOrWhiteSpace(tab)
            ? "SETTINGS"
            : tab.Trim().ToUpperInvariant();
    }
}
