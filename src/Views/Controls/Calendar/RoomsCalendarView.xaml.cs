/*
 * Draws a room or team occupancy calendar for one day or one Monday-based week, using the
 * appointments the attached AppointmentsViewModel already holds. Columns are either active rooms,
 * plus inactive rooms that still have appointments and an "Ohne Raum" catch-all, or the team
 * members the session may see, plus a "Praxis" catch-all; the set is repeated once per shown date.
 * View-model notifications, navigation, zoom and toggle clicks all go through QueueRebuild, which
 * merges requests into one background Rebuild that runs only while the control is visible and
 * marked dirty. Rebuild works out the hour range, dates and columns, then configures Surface,
 * fills the header grid and places cards in side-by-side lanes. Attach must supply the view model
 * first, since most handlers return early without it, and an overlay edits a copy of the room list
 * that is stored through SaveRoomsAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui.Appearance;

namespace PraxismanagerV2.Views.Controls.Calendar;

/// <summary>
/// Räume-Ansicht des Terminkalenders: frei/belegt pro Raum bzw. pro Mitarbeiter, Tages- oder Wochenansicht.
/// Liest die bereits geladenen Termine (VM.LastDisplayAppointments) und zeichnet alles in einer gemeinsamen
/// Fläche, damit Zeiten, Tage und Spalten stets deckungsgleich ausgerichtet bleiben.
/// </summary>
public partial class RoomsCalendarView : UserControl
{
    /// <summary>
    /// Wires toggles, the room editor list, surface events and a one-minute timer; nothing is drawn
    /// until Attach supplies a view model and the control becomes visible.
    /// </summary>
    public RoomsCalendarView()
    {
        InitializeComponent();

        // No rebuild yet because _vm is still null; setting the toggle buttons inside this call
        // raises their Checked events, which _suppressToggle mutes.
        ApplySavedUserPreferences(triggerRebuild: false);

        RoomsEditList.ItemsSource = _editRooms;
        // Keeps the editor's empty hint in step with rooms added or deleted while the overlay is
        // open.
        _editRooms.CollectionChanged += (_, _) => ManageEmptyState.Visibility = _editRooms.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        Surface.FreeSlotClicked += Surface_FreeSlotClicked;
        // The header's right margin depends on both the surface width and the scroll viewer width,
        // so a resize of either recomputes it.
        Surface.SizeChanged += (_, _) => SyncHeaderToBody();
        BodyScroll.SizeChanged += (_, _) => SyncHeaderToBody();
        BodyScroll.PreviewMouseWheel += BodyScroll_PreviewMouseWheel;

        // Repaints the surface once a minute without a full Rebuild, so drawing that depends on
        // the current time moves on.
        _nowTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _nowTimer.Tick += (_, _) => { if (IsVisible) Surface.InvalidateVisual(); };

        // Changes that arrive while hidden only set _dirty (QueueRebuild bails out when not
        // visible), so becoming visible forces a rebuild; hiding stops the timer.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                _nowTimer.Start();
                // The returned task is not awaited, so the rebuild queued next draws with whatever
                // rooms and team members are already loaded.
                if (_vm != null)
                    _vm.LoadRoomsAndTeamAsync();
                QueueRebuild(force: true);
            }
            else
            {
                _nowTimer.Stop();
            }
        };
    }

    /// <summary>Mit dem Termine-ViewModel verbinden und auf dessen Datenänderungen reagieren</summary>
    public void Attach(AppointmentsViewModel vm)
    {
        // Unsubscribes from the previous view model first, so calling Attach again leaves exactly
        // one subscription and stops updates from the old instance.
        if (_vm != null) _vm.RoomsCalendarDataChanged -= OnDataChanged;
        _vm = vm;
        _vm.RoomsCalendarDataChanged += OnDataChanged;
        QueueRebuild(force: true);
    }

    /// <summary>Lädt die gespeicherten Darstellungsschalter des aktuellen Nutzers</summary>
    public void ApplySavedUserPreferences(bool triggerRebuild = false)
    {
        // Reads the stored week/day and rooms/users switches into the fields that Rebuild
        // consults.
        var pref = CalendarViewPrefsHelper.GetForCurrentUser();
        _weekMode = pref.RoomsWeekMode;
        _groupByUsers = pref.RoomsGroupByUsers;

        // Setting IsChecked raises Checked; with the flag set, Range_Checked and Group_Checked
        // return early, so the values just read are not saved back and no rebuild is queued here.
        _suppressToggle = true;
        DayModeButton.IsChecked = !_weekMode;
        WeekModeButton.IsChecked = _weekMode;
        GroupRoomsButton.IsChecked = !_groupByUsers;
        GroupUsersButton.IsChecked = _groupByUsers;
        _suppressToggle = false;

        // The constructor passes false because no view model is attached at that point.
        if (triggerRebuild) QueueRebuild(force: true);
    }

    /// <summary>Ausgewählte Palette: Hex, Name – Belegungsfarben der Räume</summary>
    public static readonly (string Hex, string Name)[] Palette =
    {
        ("#5C9E54", "Salbeigrün"), ("#14B8A6", "Türkis"), ("#0EA5E9", "Himmelblau"),
        ("#3B82F6", "Blau"), ("#8B5CF6", "Violett"), ("#EC4899", "Pink"),
        ("#EF4444", "Rot"), ("#F59E0B", "Orange"), ("#CA8A04", "Senf"),
        ("#A16207", "Braun"), ("#64748B", "Schiefer")
    };

    private AppointmentsViewModel? _vm;
    /// <summary>
    /// Starts true so the first rebuild after Attach and becoming visible actually draws.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// Set while a BeginInvoke is pending so further requests are merged into that one callback.
    /// </summary>
    private bool _rebuildQueued;
    /// <summary>
    /// The first rebuild scrolls the body once; Today_Click clears this to scroll again.
    /// </summary>
    private bool _scrolledInitially;
    /// <summary>
    /// True only while ApplySavedUserPreferences sets the toggle buttons programmatically.
    /// </summary>
    private bool _suppressToggle;
    private readonly DispatcherTimer _nowTimer;
    /// <summary>
    /// Built lazily by BufferHatch, frozen, and shared by every buffer card.
    /// </summary>
    private static Brush? _bufferHatch;
    /// <summary>Darstellungsschalter (Woche/Tag, nach Mitarbeitern/Räumen) – werden in den Benutzereinstellungen gespeichert</summary>
    private static bool _weekMode, _groupByUsers;

    /// <summary>
    /// Working copy shown in the room editor; nothing reaches the view model until
    /// ManageSave_Click.
    /// </summary>
    private readonly ObservableCollection<RoomEditItem> _editRooms = new();

    // ---- Navigation ----

    private void Range_Checked(object sender, RoutedEventArgs e)
    {
        // Both range buttons route here; the new mode is read from WeekModeButton and both
        // switches are saved together so the stored pair stays consistent.
        if (_suppressToggle) return;
        _weekMode = WeekModeButton.IsChecked == true;
        CalendarViewPrefsHelper.SaveRoomsSubView(_weekMode, _groupByUsers);
        QueueRebuild(force: true);
    }

    private void Group_Checked(object sender, RoutedEventArgs e)
    {
        if (_suppressToggle) return;
        // Same pattern as Range_Checked: the grouping is read from GroupUsersButton and saved with
        // the current range mode.
        _groupByUsers = GroupUsersButton.IsChecked == true;
        CalendarViewPrefsHelper.SaveRoomsSubView(_weekMode, _groupByUsers);
        QueueRebuild(force: true);
    }

    private void Today_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the flag makes the next Rebuild scroll to the current time again, as on first
        // display.
        _scrolledInitially = false;
        Navigate(DateTime.Today);
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // Week mode moves exactly seven days and keeps the weekday; day mode goes through StepDay
        // so hidden weekends are jumped over.
        Navigate(_weekMode ? _vm.CurrentWeekDate.AddDays(-7) : StepDay(_vm.CurrentWeekDate, -1));
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        Navigate(_weekMode ? _vm.CurrentWeekDate.AddDays(7) : StepDay(_vm.CurrentWeekDate, +1));
    }

    /// <summary>Nächsten bzw. vorherigen Tag finden – Wochenenden werden übersprungen, wenn sie ausgeblendet sind.</summary>
    private DateTime StepDay(DateTime d, int dir)
    {
        // Only +1 or -1 is passed. Example with weekends hidden: Friday +1 gives Saturday, then
        // Sunday, then Monday; Monday -1 lands on the previous Friday.
        var target = d.Date.AddDays(dir);
        if (_vm != null && !_vm.ShowWeekends)
            while (target.DayOfWeek == DayOfWeek.Saturday || target.DayOfWeek == DayOfWeek.Sunday)
                target = target.AddDays(dir);
        return target;
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so (n + 6) % 7 is the distance back to Monday: Wednesday (3)
    /// goes back 2 days, Sunday (0) goes back 6.
    /// </summary>
    private static DateTime MondayOf(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    private void Navigate(DateTime target)
    {
        if (_vm == null) return;
        // Compared against the old CurrentWeekDate, so this must be computed before the date is
        // overwritten below.
        bool crossWeek = MondayOf(target) != MondayOf(_vm.CurrentWeekDate);

        _vm.CurrentWeekDate = target.Date;
        // Moves inside the same Monday-based week skip the cache rebuild and reuse what the view
        // model already shows.
        if (crossWeek)
        {
            // Wochenwechsel: Wochenansicht aus dem Cache neu aufbauen
            _vm.RebuildWeekViewFromCache();
        }
        QueueRebuild(force: true);
    }

    // ---- Zoom ----

    private void BodyScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl+wheel zooms; a plain wheel is left alone so the scroll viewer scrolls as
        // usual.
        if (_vm == null || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        double factor = e.Delta > 0 ? 0.1 : -0.1;
        // Steps of 0.1, rounded to two decimals so repeated steps do not drift, then clamped to
        // 0.7..3.0; for example 2.95 + 0.1 = 3.05 becomes 3.0.
        _vm.CalendarZoom = Math.Max(0.7, Math.Min(3.0, Math.Round(_vm.CalendarZoom + factor, 2)));
        // Marking the event handled keeps the scroll viewer from also scrolling on a zoom gesture.
        e.Handled = true;
        QueueRebuild(force: true);
    }

    // ---- Rebuild ----

    /// <summary>Reagiert auf das vom ViewModel gemeldete Daten-Aktualisieren</summary>
    private void OnDataChanged()
    {
        // Hier bewusst nur als Markierung, neu gezeichnet wird erst, wenn die Ansicht sichtbar ist.
        _dirty = true;
        // Not forced, but _dirty was just set, so the queued callback still draws once the view is
        // visible.
        QueueRebuild();
    }

    /// <summary>
    /// Rebuild einmalig im Leerlauf des Dispatchers anstoßen; mehrere Anfragen bis dahin werden zu einem
    /// einzigen Neuaufbau zusammengefasst.
    /// </summary>
    private void QueueRebuild(bool force = false)
    {
        // force marks the view dirty even when a callback is already pending, so that pending
        // callback picks the change up.
        if (force) _dirty = true;
        if (_rebuildQueued) return;  // bereits geplant
        _rebuildQueued = true;
        // Background priority runs after input and layout work, so a burst of changes ends in a
        // single redraw.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // Cleared at the start of the callback so a request raised during Rebuild queues a
            // fresh pass instead of being dropped.
            _rebuildQueued = false;
            // When hidden, _dirty stays set and the forced rebuild in the IsVisibleChanged handler
            // draws later.
            if (!IsVisible || !_dirty) return;
            // Cleared before drawing so a data change raised while Rebuild runs marks the view
            // dirty again.
            _dirty = false;
            try { Rebuild(); } catch { }
        }));
    }

    private void Rebuild()
    {
        // Local copy so the whole pass works with one view model instance.
        var vm = _vm;
        if (vm == null) return;

        bool dark = false;
        // Falls back to the light design when the theme cannot be read.
        try { dark = ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark; } catch { }
        Surface.IsDarkTheme = dark;

        var practice = vm.GetPraxisSettings();
        // Practice hours come as strings; unparsable values fall back to 08:00 and 18:00.
        if (!TimeSpan.TryParse(practice.KalenderStart, out var practiceStart)) practiceStart = new TimeSpan(8, 0, 0);
        if (!TimeSpan.TryParse(practice.KalenderEnde, out var practiceEnde)) practiceEnde = new TimeSpan(18, 0, 0);
        // Zeilen orientieren sich an den Kalender-Zeiteinstellungen: eine Stunde Puffer davor/danach
        int startHour = Math.Max(0, practiceStart.Hours - 1);
        // Adds one hour after the end, or two when the end has minutes, so the partial last hour
        // stays visible: end 18:00 gives 19, end 18:30 gives 20; capped at 24.
        int endHour = Math.Min(24, practiceEnde.Hours + (practiceEnde.Minutes > 0 ? 2 : 1));
        // Guards inverted settings: start 20:00 and end 06:00 give 19 and 7, so the fixed range
        // 7..19 is used instead.
        if (endHour <= startHour) { startHour = 7; endHour = 19; }

        var dates = new List<DateTime>();
        // Week mode lists Monday through Friday, or through Sunday when weekends are shown; day
        // mode has just the current date.
        if (_weekMode)
        {
            var monday = MondayOf(vm.CurrentWeekDate);
            int count = vm.ShowWeekends ? 7 : 5;
            for (int i = 0; i < count; i++) dates.Add(monday.AddDays(i));
            // First and last listed date, so with weekends hidden the title ends on Friday.
            TitleText.Text = $"{dates.First():dd. MMM} – {dates.Last():dd. MMMM yyyy}";
        }
        else
        {
            dates.Add(vm.CurrentWeekDate.Date);
            TitleText.Text = vm.CurrentWeekDate.ToString("dddd, dd. MMMM yyyy",
                                                        System.Globalization.CultureInfo.CurrentCulture);
        }

        var rangeStart = dates.First();
        // Exclusive end: midnight after the last shown date.
        var rangeEnd = dates.Last().AddDays(1);
        // Whether the shown week or day contains today; Tag and tooltip of the Today button follow
        // from it.
        bool isCurrentRange = _weekMode
            ? MondayOf(vm.CurrentWeekDate) == MondayOf(DateTime.Today)
            : vm.CurrentWeekDate.Date == DateTime.Today;
        TodayButton.Tag = isCurrentRange ? "Today" : "Away";
        TodayButton.ToolTip = _weekMode ? "Zur aktuellen Woche springen" : "Zum heutigen Tag springen";

        // Keeps timed, non-external appointments that overlap the range (start before its end and
        // end after its start), including ones that began before it.
        var appts = vm.LastDisplayAppointments
            .Where(a => !a.IsExternal && !a.IsAllDay
                        && a.Appointment.StartTime < rangeEnd && a.Appointment.EndTime > rangeStart)
            .ToList();

        bool roomMode = !_groupByUsers;
        // Only active rooms get a column of their own up front.
        var rooms = vm.Rooms.Where(r => r.IsActive).ToList();
        // Leerer Zustand nur, wenn es weder aktive Räume noch Termine mit Raumzuordnung gibt
        bool noRoomsYetArea = roomMode && rooms.Count == 0 && !appts.Any(a => !string.IsNullOrEmpty(a.Appointment.RoomId));

        // The setup hint replaces the calendar only in room mode, when there are no active rooms
        // and no appointment names a room.
        bool emptySetup = noRoomsYetArea;
        EmptyState.Visibility = emptySetup ? Visibility.Visible : Visibility.Collapsed;
        CalendarFrame.Visibility = emptySetup ? Visibility.Collapsed : Visibility.Visible;
        // Room management buttons appear only for master sessions; the text below is worded for
        // each case.
        ManageRoomsButton.Visibility = AppSession.IsMaster ? Visibility.Visible : Visibility.Collapsed;
        AddFirstRoomButton.Visibility = AppSession.IsMaster ? Visibility.Visible : Visibility.Collapsed;
        EmptyStateText.Text = AppSession.IsMaster
            ? "Lege deine Behandlungsräume an – dann siehst du hier auf einen Blick, welcher Raum wann frei ist, und kannst Termine direkt einem Raum zuordnen."
            : "Der Master-Admin hat noch keine Behandlungsräume angelegt. Sobald Räume vorhanden sind, siehst du hier auf einen Blick, welcher Raum wann frei ist.";
        // Leaves header, surface and cards as they were; the collapsed frame hides them.
        if (emptySetup) return;

        // ---- Spalten bauen (je Tag wiederholt) ----
        var columns = new List<CalColumn>();
        if (roomMode)
        {
            // Room ids that already have a column, used to decide whether the "Ohne Raum" column
            // is needed.
            var knownRooms = new HashSet<string>();
            foreach (var r in rooms)
            {
                columns.Add(new CalColumn { Kind = CalColumnKind.Room, Title = r.Name, ColorHex = r.ColorHex, RoomId = r.Id });
                knownRooms.Add(r.Id);
            }
            // Raum ist inaktiv, Termin trägt ihn aber noch – Spalte bleibt sichtbar
            foreach (var r in vm.Rooms.Where(r => !r.IsActive && appts.Any(a => a.Appointment.RoomId == r.Id)))
            {
                // An inactive room gets a marked column only when a loaded appointment in range
                // still points to it.
                columns.Add(new CalColumn { Kind = CalColumnKind.Room, Title = r.Name + " (inaktiv)", ColorHex = r.ColorHex, RoomId = r.Id });
                knownRooms.Add(r.Id);
            }
            // Added only when some appointment's RoomId (null counted as empty) has no column, for
            // example an empty id or one of a room that no longer exists.
            if (appts.Any(a => !knownRooms.Contains(a.Appointment.RoomId ?? string.Empty)))
                columns.Add(new CalColumn { Kind = CalColumnKind.NoRoom, Title = "Ohne Raum", ColorHex = "#94A3B8" });
        }
        else
        {
            // User mode shows only team members whose appointments this session may see.
            var userCols = vm.TeamUsers.Where(u => AppSession.CanSeeAppointmentOf(u.Id)).ToList();
            // With an empty team list, the current user alone is shown, if the session may see
            // their own appointments.
            if (userCols.Count == 0 && AppSession.CurrentUser != null
                && AppSession.CanSeeAppointmentOf(AppSession.CurrentUser.Id))
            {
                userCols.Add(AppSession.CurrentUser); // Teamliste evtl. noch nicht geladen
            }
            var userIds = new HashSet<string>(userCols.Select(u => u.Id));
            foreach (var u in userCols)
            {
                columns.Add(new CalColumn
                {
                    Kind = CalColumnKind.User,
                    Title = u.ShownName,
                    ColorHex = string.IsNullOrWhiteSpace(u.ColorHex) ? "#0277BD" : u.ColorHex,
                    OwnerId = u.Id
                });
            }
            // The "Praxis" column collects appointments whose owner has no visible column,
            // including ones with no owner.
            if (appts.Any(a => !userIds.Contains(a.Appointment.OwnerUserId ?? string.Empty)))
                columns.Add(new CalColumn { Kind = CalColumnKind.NoOwner, Title = "Praxis", ColorHex = "#94A3B8" });
        }

        // The template columns are copied once per date, so index = day * columns.Count + column;
        // with 3 rooms over 5 days, Thursday's second room is 3 * 3 + 1 = 10. Header and card
        // placement rely on this order.
        var allCols = new List<CalColumn>();
        for (int d = 0; d < dates.Count; d++)
        {
            for (int c = 0; c < columns.Count; c++)
            {
                var col = columns[c];
                var real = new CalColumn
                {
                    Kind = col.Kind,
                    Title = col.Title,
                    ColorHex = col.ColorHex,
                    RoomId = col.RoomId,
                    OwnerId = col.OwnerId,
                    Date = dates[d],
                    DayIndex = d,
                    IsFirstOfDay = (c == 0),
                };
                // User columns get that person's work blocks for the weekday, matched as DayOfWeek
                // numbers (Sunday is 0); without work hours for that day WorkBlocks keeps its
                // default.
                if (real.Kind == CalColumnKind.User)
                {
                    // Looks the owner up in the team list first and falls back to the current user
                    // when the id matches.
                    var usr = vm.FindTeamUser(real.OwnerId) ?? (AppSession.CurrentUser?.Id == real.OwnerId ? AppSession.CurrentUser : null);
                    var wd = usr?.GetWorkHours().FirstOrDefault(w => w.DayOfWeek == (int)dates[d].DayOfWeek);
                    if (wd != null) real.WorkBlocks = wd.GetBlocks().ToList();
                }
                allCols.Add(real);
            }
        }
        // No columns can remain in user mode when the session may see nobody's calendar.
        NoColumnsText.Visibility = allCols.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NoColumnsText.Text = roomMode
            ? "Keine Räume vorhanden."
            : "Keine Mitarbeiter-Kalender sichtbar – dir fehlt die Berechtigung, Kalender von Kollegen zu sehen.";

        // 60 pixels per hour times zoom, but never below 44: zoom 0.7 would give 42, so 44 is
        // used.
        double hourHeight = Math.Max(44, 60 * vm.CalendarZoom);

        // Surface is configured first because BuildCards reads Surface.HourHeight and
        // Surface.ColumnWidth from this configuration.
        Surface.Configure(allCols, startHour, endHour, hourHeight, roomMode, practiceStart, practiceEnde);
        BuildHeader(allCols, columns.Count, dates);
        BuildCards(vm, allCols, appts, roomMode, dark);

        // Scrolls only once per first display or Today click; later rebuilds keep the user's
        // scroll position.
        if (!_scrolledInitially)
        {
            _scrolledInitially = true;
            // Loaded priority waits for layout, so the viewport height and YForHours reflect the
            // new configuration.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // Falls back to ActualHeight, then 500, while the viewer has not been measured
                // yet.
                double vh = BodyScroll.ViewportHeight > 0 ? BodyScroll.ViewportHeight
                    : BodyScroll.ActualHeight > 0 ? BodyScroll.ActualHeight : 500;
                double nowH = DateTime.Now.TimeOfDay.TotalHours;
                bool hasNowBand = dates.Any(d => d == DateTime.Today) && nowH >= startHour && nowH <= endHour;
                // Shows the current time when today is among the dates and lies inside the hour
                // range, otherwise three hours after practice start, capped at endHour: start
                // 08:00 targets 11:00.
                double showH = hasNowBand ? nowH : Math.Min(endHour, practiceStart.TotalHours + 3);
                // Centres the target vertically, never scrolling above the top.
                double y = Math.Max(0, Surface.YForHours(showH) - vh / 2);
                BodyScroll.ScrollToVerticalOffset(y);
            }));
        }
    }

    private void SyncHeaderToBody()
    {
        // The body can be wider than the surface by the vertical scrollbar; the same amount on the
        // header's right keeps header columns aligned with surface columns.
        double margin = Math.Max(0, BodyScroll.ActualWidth - Surface.ActualWidth);
        HeaderGrid.Margin = new Thickness(0, 0, margin, 0);
    }

    // ---- Kopfzeile ----

    private void BuildHeader(List<CalColumn> columns, int perDay, List<DateTime> dates)
    {
        // The header is rebuilt from scratch each time, including its row and column definitions.
        HeaderGrid.Children.Clear();
        HeaderGrid.ColumnDefinitions.Clear();
        HeaderGrid.RowDefinitions.Clear();
        if (columns.Count == 0) return;

        // A fixed 56-pixel leading column that gets no cell, then one equal star column per entry
        // in columns.
        HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        foreach (var c in columns)
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // More than one date means week layout; past 14 columns (3 rooms over 5 days is 15) names
        // are dropped and only dot or avatar plus tooltip remain.
        bool week = dates.Count > 1;
        bool compactHeader = week && columns.Count > 14;

        // Week layout adds a top row of day cells, each spanning that day's columns, above the
        // per-column row.
        if (week)
        {
            HeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            HeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int d = 0; d < dates.Count; d++)
            {
                bool isToday = dates[d] == DateTime.Today;
                var cell = new Border
                {
                    Padding = new Thickness(0, 6, 0, 4),
                    BorderThickness = new Thickness(d == 0 ? 0 : 1, 0, 0, isToday ? 2 : 0),
                    Background = isToday
                        ? new SolidColorBrush(Color.FromArgb(20, 90, 143, 105))  // leichte Salbeigrün-Tönung
                        : Brushes.Transparent
                };
                cell.BorderBrush = new SolidColorBrush(isToday ? Color.FromRgb(90, 143, 105)
                                                               : Color.FromArgb(85, 128, 128, 128));
                var tb = new TextBlock
                {
                    Text = dates[d].ToString("ddd, dd.MM.", System.Globalization.CultureInfo.CurrentCulture),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 13, FontWeight = isToday ? FontWeights.Bold : FontWeights.SemiBold
                };
                if (isToday) tb.Foreground = new SolidColorBrush(Color.FromRgb(90, 143, 105));
                cell.Child = tb;
                Grid.SetRow(cell, 0);
                // Offset by 1 for the leading column: with 3 columns per day, day 2 starts at
                // column 7 and spans 3.
                Grid.SetColumn(cell, 1 + d * perDay);
                // Math.Max keeps the span at least 1, since a Grid span of 0 is not allowed.
                Grid.SetColumnSpan(cell, Math.Max(1, perDay));
                HeaderGrid.Children.Add(cell);
            }
        }

        for (int i = 0; i < columns.Count; i++)
        {
            var col = columns[i];
            var cell = BuildHeaderCell(col, week, compactHeader);
            // In day layout there are no row definitions, so the cells stay in the single implicit
            // row.
            if (week) Grid.SetRow(cell, 1);
            Grid.SetColumn(cell, i + 1);
            HeaderGrid.Children.Add(cell);
        }
    }

    private FrameworkElement BuildHeaderCell(CalColumn col, bool week, bool compact)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Smaller avatars in week layout, where columns are narrower.
        double av = week ? 20 : 28;

        if (col.Kind == CalColumnKind.User && _vm != null)
        {
            // Falls back to the current user when the owner is not in the loaded team list.
            var u = _vm.FindTeamUser(col.OwnerId) ?? AppSession.CurrentUser;
            panel.Children.Add(BuildAvatar(u, col.ColorHex, av));
        }
        else
        {
            var dot = new Ellipse { Width = week ? 9 : 11, Height = week ? 9 : 11, VerticalAlignment = VerticalAlignment.Center };
            dot.Fill = BrushFrom(col.ColorHex);
            // Catch-all columns get a dashed outline ring instead of a filled dot.
            if (col.Kind == CalColumnKind.NoRoom || col.Kind == CalColumnKind.NoOwner)
            {
                dot.Fill = Brushes.Transparent;
                dot.Stroke = BrushFrom(col.ColorHex);
                dot.StrokeThickness = 1.5;
                dot.StrokeDashArray = new DoubleCollection { 2, 1.5 };
            }
            panel.Children.Add(dot);
        }

        if (!compact)
        {
            var name = new TextBlock
            {
                Text = col.Title,
                Margin = new Thickness(week ? 5 : 8, 0, 0, 0),
                FontSize = week ? 11.5 : 13.5,
                FontWeight = week ? FontWeights.Normal : FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(name);
        }

        var cell = new Border
        {
            Padding = new Thickness(4, week ? 4 : 9, 4, week ? 5 : 9),
            BorderThickness = new Thickness(col.IsFirstOfDay ? 1 : 0.5, week ? 1 : 0, 0, 0),
            BorderBrush = new SolidColorBrush(Color.FromArgb(51, 128, 128, 128))
        };
        cell.Child = panel;
        cell.ClipToBounds = true;
        // Catch-all columns explain themselves in the tooltip; other columns repeat their title,
        // which matters when compact headers hide names.
        cell.ToolTip = col.Kind == CalColumnKind.NoRoom ? "Termine ohne Raumzuordnung"
                     : col.Kind == CalColumnKind.NoOwner ? "Termine ohne zuständigen Mitarbeiter (Praxis)"
                     : col.Title;
        return cell;
    }

    /// <summary>Rundes Profilbild – echtes Foto (UserEntity.AvatarBase64) oder Farbscheibe mit Initialen.</summary>
    private static FrameworkElement BuildAvatar(UserEntity? user, string colorHex, double size)
    {
        // Layers on one grid: photo, or colour disc with initials, then the colour ring drawn on
        // top.
        var host = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        bool hasPhoto = false;
        BitmapImage? photo = null;
        // DecodeAvatar returns null when decoding fails, which leaves hasPhoto false and shows
        // initials.
        if (user != null && user.HasAvatar)
            hasPhoto = ((photo = DecodeAvatar(user.AvatarBase64)) != null);

        if (hasPhoto)
        {
            host.Children.Add(new Ellipse { Fill = new ImageBrush(photo!) { Stretch = Stretch.UniformToFill } });
        }
        else
        {
            host.Children.Add(new Ellipse { Fill = BrushFrom(colorHex) });
            host.Children.Add(new TextBlock
            {
                Text = user?.Initials ?? "?",
                Foreground = Brushes.White,
                FontSize = size * 0.4,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        // farbiger Ring in der Mitarbeiterfarbe
        host.Children.Add(new Ellipse { Stroke = BrushFrom(colorHex), StrokeThickness = 1.5 });
        return host;
    }

    /// <summary>
    /// Keyed by the Base64 string's hash; failed decodes are stored as null so they are not
    /// attempted again.
    /// </summary>
    private static readonly Dictionary<int, BitmapImage?> _avatarCache = new();

    /// <summary>Base64-Profilbild dekodieren und einfrieren – einmal je Bild, nicht bei jedem Kalender-Neuzeichnen</summary>
    private static BitmapImage? DecodeAvatar(string base64)
    {
        int key = base64.GetHashCode();
        // A hit returns the stored result, including a stored null.
        if (_avatarCache.TryGetValue(key, out var cached)) return cached;
        BitmapImage? img = null;
        try
        {
            byte[] bytes = Convert.FromBase64String(base64);
            img = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                img.BeginInit();
                // OnLoad reads the whole stream during EndInit, which is why the MemoryStream can
                // be disposed right after.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.DecodePixelWidth = 64;   // Thumbnail genügt, spart Speicher
                img.StreamSource = ms;
                img.EndInit();
            }
            // Freezing makes the bitmap immutable so one instance can be shared by every avatar.
            img.Freeze();
        }
        catch { img = null; }
        _avatarCache[key] = img;
        return img;
    }

    // ---- Termin-Karten ----

    private void BuildCards(AppointmentsViewModel vm, List<CalColumn> columns, List<AppointmentDisplayModel> appts,
                            bool roomsMode, bool dark)
    {
        // Old cards go first; with no columns nothing is placed.
        Surface.ClearCards();
        if (columns.Count == 0) return;

        // IDs der eigenen Raum-/Mitarbeiterspalten – alles andere landet in „Ohne Raum“ bzw. „Praxis“
        var roomIds = new HashSet<string>(columns.Where(c => c.Kind == CalColumnKind.Room).Select(c => c.RoomId));
        // Owner ids with a user column; anything else falls into the "Praxis" column.
        var userIds = new HashSet<string>(columns.Where(c => c.Kind == CalColumnKind.User).Select(c => c.OwnerId));

        // Termine je Spalte einsortieren
        var grouped = new Dictionary<int, List<AppointmentDisplayModel>>();
        foreach (var a in appts)
        {
            // Columns are matched by the start date only, so an appointment appears once, in the
            // column of its start day.
            var apptDate = a.Appointment.StartTime.Date;
            int colIndex = -1;
            for (int i = 0; i < columns.Count; i++)
            {
                var col = columns[i];
                if (col.Date != apptDate) continue;
                // The first matching column wins; for one date the room or user columns come
                // before the catch-all column.
                bool matches = col.Kind switch
                {
                    CalColumnKind.Room => a.Appointment.RoomId == col.RoomId,
                    CalColumnKind.NoRoom => !roomIds.Contains(a.Appointment.RoomId ?? string.Empty),
                    CalColumnKind.User => a.Appointment.OwnerUserId == col.OwnerId,
                    CalColumnKind.NoOwner => !userIds.Contains(a.Appointment.OwnerUserId ?? string.Empty),
                    _ => false,
                };
                if (matches) { colIndex = i; break; }
            }
            // Happens when the start date is not a shown date, for example an appointment that
            // began the day before the range.
            if (colIndex < 0) continue;
            if (!grouped.TryGetValue(colIndex, out var lst)) grouped[colIndex] = lst = new List<AppointmentDisplayModel>();
            lst.Add(a);
        }

        // Width available for one column, with at least 300 pixels assumed before the view is
        // measured.
        double colWidth = Surface.ColumnWidth(Math.Max(300, BodyScroll.ActualWidth - 14));

        foreach (var (colIndex, colAppts) in grouped)
        {
            var col = columns[colIndex];
            // für gleichzeitige Termine eigene Bahnen vergeben
            var ordered = colAppts.OrderBy(a => a.Appointment.StartTime).ThenByDescending(a => a.Appointment.EndTime).ToList();
            // Splits the start-sorted appointments into clusters of transitively overlapping ones;
            // each cluster gets its own lane count.
            var groups = new List<List<AppointmentDisplayModel>>();
            var current = new List<AppointmentDisplayModel>();
            DateTime currentEnd = DateTime.MinValue;
            foreach (var a in ordered)
            {
                // A new cluster starts when an appointment begins at or after the running end, so
                // back-to-back appointments do not share lanes. Example: 9:00–10:00, 9:30–11:00
                // and 10:30–11:00 form one cluster; 11:00–12:00 starts the next.
                if (current.Count > 0 && a.Appointment.StartTime >= currentEnd)
                {
                    groups.Add(current);
                    current = new List<AppointmentDisplayModel>();
                }
                current.Add(a);
                // The running end is the latest end in the current cluster.
                if (a.Appointment.EndTime > currentEnd || current.Count == 1)
                    currentEnd = current.Max(x => x.Appointment.EndTime);
            }
            if (current.Count > 0) groups.Add(current);

            foreach (var group in groups)
            {
                // Greedy lane fill: each appointment takes the first lane whose last end is at or
                // before its start, else opens a new lane.
                var groupEnds = new List<DateTime>();                 // Bahn-Enden innerhalb der Gruppe
                var laneOf = new Dictionary<AppointmentDisplayModel, int>();
                foreach (var a in group)
                {
                    // In the example above, 9:00–10:00 takes lane 0, 9:30–11:00 opens lane 1, and
                    // 10:30–11:00 reuses lane 0 because it ended at 10:00; the cluster has 2
                    // lanes.
                    int lane = groupEnds.FindIndex(end => end <= a.Appointment.StartTime);
                    if (lane < 0) { groupEnds.Add(a.Appointment.EndTime); lane = groupEnds.Count - 1; }
                    else groupEnds[lane] = a.Appointment.EndTime;
                    laneOf[a] = lane;
                }

                foreach (var a1 in group)
                {
                    double startH = a1.Appointment.StartTime.Date < col.Date
                        ? 0 : a1.Appointment.StartTime.TimeOfDay.TotalHours;
                    // An appointment ending on a later day is drawn to the bottom of its start
                    // day.
                    double endH = a1.Appointment.EndTime.Date > col.Date
                        ? 24 : a1.Appointment.EndTime.TimeOfDay.TotalHours;

                    var placement = new CalCardPlacement
                    {
                        Column = colIndex,
                        StartHours = startH,
                        EndHours = Math.Max(startH + 0.25, endH),
                        Lane = laneOf[a1],
                        Lanes = groupEnds.Count
                    };

                    // Passed to BuildCard as the approximate width of one lane.
                    double laneWidth = colWidth / Math.Max(1, groupEnds.Count);

                    // Vorlauf/Nachlauf als schraffierte Flächen vor bzw. hinter der Karte
                    if (!a1.IsAllDay)
                    {
                        if (a1.BufferBefore > 0)
                        {
                            // Clipped at midnight: a 15-minute lead before 00:05 starts at 0, and
                            // a card starting at 0 gets no lead area.
                            double bufferStart = Math.Max(0, startH - a1.BufferBefore / 60.0);
                            if (startH > bufferStart)
                            {
                                // Buffer areas are added before the card and use its lane.
                                Surface.AddCard(BuildBufferCard($"Vorlauf: {a1.BufferBefore} Min."), new CalCardPlacement
                                {
                                    Column = colIndex,
                                    StartHours = bufferStart,
                                    EndHours = startH,
                                    Lane = laneOf[a1],
                                    Lanes = groupEnds.Count
                                });
                            }
                        }

                        if (a1.BufferAfter > 0)
                        {
                            // Starts at the card's drawn end, which includes the quarter-hour
                            // minimum, and is capped at 24: 10:00–10:45 with 15 minutes after
                            // covers 10.75 to 11.0.
                            double bufferEnd = Math.Min(24, placement.EndHours + a1.BufferAfter / 60.0);
                            if (bufferEnd > placement.EndHours)
                            {
                                Surface.AddCard(BuildBufferCard($"Nachlauf: {a1.BufferAfter} Min."), new CalCardPlacement
                                {
                                    Column = colIndex,
                                    StartHours = placement.EndHours,
                                    EndHours = bufferEnd,
                                    Lane = laneOf[a1],
                                    Lanes = groupEnds.Count
                                });
                            }
                        }
                    }

                    // The height estimate uses the real duration, not the quarter-hour minimum;
                    // BuildCard picks its layout from it.
                    Surface.AddCard(BuildCard(vm, a1, col, roomsMode, dark, (endH - startH) * Surface.HourHeight, laneWidth), placement);
                }
            }
        }
    }

    /// <summary>Schraffur für Vor-/Nachlaufflächen – einmal erzeugt und eingefroren</summary>
    private static Brush BufferHatch()
    {
        // Built once on first use; freezing allows the static brush to be shared.
        if (_bufferHatch != null) return _bufferHatch;

        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(26, 156, 163, 175)), null,
            new RectangleGeometry(new Rect(0, 0, 8, 8))));
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(119, 156, 163, 175)), 1);
        // The diagonal runs one unit past both tile corners so the stroke fills the corners and
        // neighbouring tiles join into unbroken stripes.
        drawing.Children.Add(new GeometryDrawing(null, pen, new LineGeometry(new Point(-1, 9), new Point(9, -1))));

        var hatch = new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 8, 8),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 8, 8),
            ViewboxUnits = BrushMappingMode.Absolute
        };
        hatch.Freeze();
        _bufferHatch = hatch;
        return hatch;
    }

    /// <summary>
    /// Not hit-testable, so clicks on a buffer area reach whatever lies beneath it.
    /// </summary>
    private static FrameworkElement BuildBufferCard(string tooltip) => new Border
    {
        Background = BufferHatch(),
        BorderBrush = new SolidColorBrush(Color.FromArgb(85, 156, 163, 175)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Margin = new Thickness(2, 0, 2, 0),
        ToolTip = tooltip,
        IsHitTestVisible = false
    };

    /// <summary>Terminkarte: hell getönter Hintergrund in Spaltenfarbe, in beiden Designs lesbar; Vorschläge mit Präfix</summary>
    private FrameworkElement BuildCard(AppointmentsViewModel vm, AppointmentDisplayModel a, CalColumn col,
                                       bool roomsMode, bool dark, double approxHeight, double approxWidth)
    {
        var appt = a.Appointment;
        var room = vm.FindRoom(appt.RoomId);
        var owner = vm.FindTeamUser(appt.OwnerUserId);
        // Edit permission decides the lock prefix, the context menu and the tooltip note; the
        // click still asks EnsureCanEdit.
        bool canEdit = AppSession.CanEditAppointmentOf(appt.OwnerUserId);

        // Room mode uses the room's colour, user mode the owner's colour or the column's;
        // proposals override both.
        string colorHex = roomsMode ? room?.ColorHex ?? "#94A3B8" : owner?.ColorHex ?? col.ColorHex;
        if (appt.IsProposal) colorHex = "#D97706";   // Vorschlag = Bernstein, übersteuert Farben
        var stripe = ParseColor(colorHex, Color.FromRgb(148, 163, 184));
        // Mix moves each channel toward a background colour by the given share: a channel of 100
        // mixed 0.82 toward 255 gives 100 + 155 * 0.82 = 227.1, truncated to 227.
        var cardColor = dark ? Mix(stripe, Color.FromRgb(43, 43, 43), 0.72) : Mix(stripe, Colors.White, 0.82);

        // Three layouts by height: under 36 a single line, 36 to under 54 time plus one combined
        // line, otherwise time, type and patient on separate lines; at 60 px per hour, 30 minutes
        // gives 28 (compact) and 45 minutes gives 43 (single).
        double cardHeight = Math.Max(20, approxHeight - 2);
        bool compact = cardHeight < 36;
        bool single = !compact && cardHeight < 54;

        var card = new Border
        {
            CornerRadius = new CornerRadius(compact ? 6 : 7),
            Background = new SolidColorBrush(cardColor),
            BorderBrush = new SolidColorBrush(stripe),
            BorderThickness = new Thickness(3.5, 0, 0, 0),
            Padding = compact ? new Thickness(7, 1, 5, 1) : single ? new Thickness(7, 2, 5, 2) : new Thickness(7, 3, 5, 3),
            Cursor = Cursors.Hand,
            ClipToBounds = true,
            SnapsToDevicePixels = true,
            DataContext = a,
            Tag = vm,
            Opacity = a.IsPast ? 0.78 : 1.0,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = dark ? 0.35 : 0.12, Color = Colors.Black },
        };
        // Proposals get a full outline in addition to the stripe.
        if (appt.IsProposal) card.BorderThickness = new Thickness(3.5, 1, 1, 1);

        string timeShort = appt.StartTime.ToString("HH:mm") + "–" + appt.EndTime.ToString("HH:mm");
        // The patient name is hidden for private appointments and when empty.
        bool showPatient = !a.IsPrivate && !string.IsNullOrWhiteSpace(a.PatientName);
        string typeText = (appt.IsProposal ? "Vorschlag: " : "")
            + (string.IsNullOrWhiteSpace(appt.Titel) ? "Termin" : appt.Titel.Trim());
        // Skips the type text when it repeats the patient name, compared trimmed and
        // case-insensitively.
        bool hasType = !showPatient || !string.Equals(a.PatientName.Trim(), typeText, StringComparison.OrdinalIgnoreCase);
        // Darker text of the stripe colour in the light design, lighter in the dark one.
        var typeBrush = new SolidColorBrush(Darken(stripe, dark));

        if (compact)
        {
            var oneLine = new TextBlock
            {
                FontSize = 11.5,
                FontFamily = new FontFamily("Segoe UI"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Resource references keep the text in step with theme resource changes without a
            // rebuild.
            oneLine.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            oneLine.Inlines.Add(Themed(new Run((canEdit ? "" : "🔒 ") + $"{appt.StartTime:HH:mm}")
            {
                FontWeight = FontWeights.SemiBold,
            }, "TextFillColorSecondaryBrush"));
            if (showPatient)
            {
                oneLine.Inlines.Add(Themed(new Run("  " + a.PatientName.Trim())
                {
                    FontWeight = FontWeights.Bold,
                }, "TextFillColorPrimaryBrush"));
                if (hasType)
                {
                    oneLine.Inlines.Add(Themed(new Run("  ·  "), "TextFillColorSecondaryBrush"));
                    oneLine.Inlines.Add(new Run(typeText)
                    {
                        FontStyle = FontStyles.Italic,
                        Foreground = typeBrush,
                    });
                }
                else if (!roomsMode && room != null)
                {
                    // With a redundant type text, user mode puts the room name in its place.
                    oneLine.Inlines.Add(Themed(new Run("  ·  "), "TextFillColorSecondaryBrush"));
                    oneLine.Inlines.Add(new Run(room.Name)
                    {
                        FontStyle = FontStyles.Italic,
                        Foreground = new SolidColorBrush(Darken(ParseColor(room.ColorHex, stripe), dark)),
                    });
                }
            }
            else
            {
                oneLine.Inlines.Add(Themed(new Run("  " + typeText)
                {
                    FontWeight = FontWeights.SemiBold,
                }, "TextFillColorPrimaryBrush"));
                if (!roomsMode && room != null)
                {
                    oneLine.Inlines.Add(new Run("  ·  " + room.Name)
                    {
                        FontStyle = FontStyles.Italic,
                        Foreground = new SolidColorBrush(Darken(ParseColor(room.ColorHex, stripe), dark)),
                    });
                }
                else if (roomsMode && owner != null && vm.TeamUsers.Count > 1)
                {
                    // Owner initials appear only when the team has more than one member, where
                    // they tell owners apart.
                    oneLine.Inlines.Add(new Run("  ·  " + owner.Initials)
                    {
                        FontStyle = FontStyles.Italic,
                        Foreground = typeBrush,
                    });
                }
            }
            if (a.ShowBilledBadge)
            {
                // Star plus auto columns let the text trim while the badge keeps its size at the
                // right.
                var oneLineGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
                oneLineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                oneLineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(oneLine, 0);
                oneLineGrid.Children.Add(oneLine);
                var oneBadge = BuildBilledBadge();
                Grid.SetColumn(oneBadge, 1);
                oneLineGrid.Children.Add(oneBadge);
                card.Child = oneLineGrid;
            }
            else card.Child = oneLine;
        }
        else
        {
            var panel = new StackPanel();
            var timeRun = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontFamily = new FontFamily("Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            timeRun.Inlines.Add(new Run((canEdit ? "" : "🔒 ") + timeShort));
            // Same rule as the compact line: initials only with more than one team member.
            if (roomsMode && owner != null && vm.TeamUsers.Count > 1)
            {
                timeRun.Inlines.Add(new Run("  · " + owner.Initials)
                {
                    Foreground = new SolidColorBrush(stripe)
                });
            }
            if (!roomsMode && room != null)
            {
                timeRun.Inlines.Add(new Run("  · " + room.Name)
                {
                    Foreground = new SolidColorBrush(Darken(ParseColor(room.ColorHex, stripe), dark)),
                });
            }
            timeRun.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            if (a.ShowBilledBadge)
            {
                var timeRowGrid = new Grid();
                timeRowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                timeRowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(timeRun, 0);
                timeRowGrid.Children.Add(timeRun);
                var timeBadge = BuildBilledBadge();
                Grid.SetColumn(timeBadge, 1);
                timeRowGrid.Children.Add(timeBadge);
                panel.Children.Add(timeRowGrid);
            }
            else panel.Children.Add(timeRun);

            // The single layout puts patient and type on one line; taller cards list them on
            // separate lines.
            if (single && showPatient)
            {
                var patient = new TextBlock
                {
                    FontSize = 11.5,
                    FontFamily = new FontFamily("Segoe UI"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap,
                };
                patient.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                patient.Inlines.Add(Themed(new Run(a.PatientName.Trim())
                {
                    FontWeight = FontWeights.Bold,
                }, "TextFillColorPrimaryBrush"));
                if (hasType)
                {
                    patient.Inlines.Add(Themed(new Run("  ·  "), "TextFillColorSecondaryBrush"));
                    patient.Inlines.Add(new Run(typeText)
                    {
                        FontStyle = FontStyles.Italic,
                        Foreground = typeBrush,
                    });
                }
                panel.Children.Add(patient);
            }
            else
            {
                var typeRun = new TextBlock
                {
                    Text = typeText,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = new FontFamily("Segoe UI"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = approxHeight > 64 ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    MaxHeight = approxHeight > 64 ? 34 : double.PositiveInfinity,
                };
                typeRun.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                panel.Children.Add(typeRun);

                if (showPatient)
                {
                    var patient = new TextBlock
                    {
                        Text = a.PatientName,
                        FontSize = 11,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(0, 1, 0, 0),
                    };
                    patient.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                    panel.Children.Add(patient);
                }
            }
            card.Child = panel;
        }

        // The tooltip always carries the full details that short layouts trim away.
        var tipLines = new System.Text.StringBuilder();
        tipLines.AppendLine(appt.Titel);
        if (!a.IsPrivate) tipLines.AppendLine(a.PatientName);
        tipLines.Append($"{appt.StartTime:dddd, dd.MM.} · {timeShort} Uhr");
        if (room != null) tipLines.Append($"\nRaum: {room.Name}");
        if (owner != null) tipLines.Append($"\nZuständig: {owner.ShownName}");
        else if (string.IsNullOrEmpty(appt.OwnerUserId) && AppSession.IsUltra) tipLines.Append("\nZuständig: Praxis");
        if (!canEdit) tipLines.Append("\n🔒 Nur ansehen");
        if (a.ShowBilledBadge) tipLines.Append("\n✅ Bereits abgerechnet");
        card.ToolTip = tipLines.ToString();

        // Gleiches Kontextmenü wie im Wochenkalender
        if (canEdit && TryFindResource("SharedAppointmentMenu") is System.Windows.Controls.ContextMenu cm)
            card.ContextMenu = cm;
        // Sets the card's Tag to the view model again each time the menu opens.
        card.ContextMenuOpening += (s, _) => { if (s is FrameworkElement fe) fe.Tag = vm; };

        card.MouseLeftButtonDown += (_, e) =>
        {
            // Handled so the press does not bubble on to the surface's own handlers.
            e.Handled = true;
            // EnsureCanEdit may show a notice and stop; the command is executed only if it can run
            // for this appointment.
            if (!vm.EnsureCanEdit(a, showInfo: true)) return;
            if (vm.EditAppointmentCommand.CanExecute(a)) vm.EditAppointmentCommand.Execute(a);
        };
        // Hover widens only the left stripe and keeps the other sides, so a proposal's outline
        // stays.
        card.MouseEnter += (_, _) => card.BorderThickness = new Thickness(5, card.BorderThickness.Top, card.BorderThickness.Right, card.BorderThickness.Bottom);
        card.MouseLeave += (_, _) => card.BorderThickness = new Thickness(3.5, card.BorderThickness.Top, card.BorderThickness.Right, card.BorderThickness.Bottom);

        return card;
    }

    // ---- Freie Fläche → offenen Termindialog vorbelegen ----

    private void Surface_FreeSlotClicked(CalColumn col, TimeSpan time)
    {
        if (_vm == null) return;
        // Null leaves the field unset: room columns preset only the room, user columns only the
        // owner.
        string roomId = null!;
        string ownerId = null!;
        switch (col.Kind)
        {
            case CalColumnKind.Room: roomId = col.RoomId; break;
            // The "Ohne Raum" column presets an empty room id.
            case CalColumnKind.NoRoom: roomId = string.Empty; break;
            // An owner is preset only when the session may edit that person's appointments;
            // otherwise it stays unset.
            case CalColumnKind.User: ownerId = AppSession.CanEditAppointmentOf(col.OwnerId) ? col.OwnerId : null!; break;
            case CalColumnKind.NoOwner: ownerId = AppSession.CanEditAppointmentOf(string.Empty) ? string.Empty : null!; break;
        }
        // The form is prepared before the popup opens, so it shows the clicked date and time.
        _vm.PrepareNewAppointmentAt(col.Date, time, roomId, ownerId);
        _vm.IsAppointmentPopupOpen = true;
    }

    // ---- Räume verwalten (Button & leerer Zustand) ----

    private void ManageRooms_Click(object sender, RoutedEventArgs e) => OpenManageDialog();

    private void AddFirstRoom_Click(object sender, RoutedEventArgs e) => OpenManageDialog(addFirst: true);

    public void OpenManageDialog(bool addFirst = false)
    {
        if (_vm == null) return;
        // Non-master sessions get a notice instead of the editor.
        if (!AppSession.IsMaster)
        {
            AppDialog.Show("Räume können nur vom Master-Admin angelegt und verwaltet werden.",
                "Räume verwalten", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Reloads rooms from settings, then edits copies, so Cancel discards changes without
        // touching the view model.
        _vm.RefreshRoomsFromSettings();
        _editRooms.Clear();
        foreach (var r in _vm.Rooms)
            _editRooms.Add(new RoomEditItem { Id = r.Id, Name = r.Name, ColorHex = r.ColorHex, IsActive = r.IsActive });
        ManageEmptyState.Visibility = _editRooms.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The add-first button creates a room only when the list is empty.
        if (addFirst && _editRooms.Count == 0) AddRoom();
        ManageOverlay.Visibility = Visibility.Visible;
    }

    private void AddRoom_Click(object sender, RoutedEventArgs e) => AddRoom();

    private void AddRoom()
    {
        // Erste freie Palettenfarbe – keine doppelten Belegungsfarben
        var used = new HashSet<string>(_editRooms.Select(r => r.ColorHex), StringComparer.OrdinalIgnoreCase);
        // Takes the first palette colour not used by any room in the editor, compared
        // case-insensitively; once all eleven are taken it cycles by room count.
        var color = Palette.Select(p => p.Hex).FirstOrDefault(h => !used.Contains(h)) ?? Palette[_editRooms.Count % Palette.Length].Hex;
        _editRooms.Add(new RoomEditItem
        {
            Name = $"Raum {_editRooms.Count + 1}",
            ColorHex = color,
            IsActive = true,
            FocusOnLoad = true
        });
    }

    /// <summary>Neu hinzugefügte Raumzeile → Namenfeld fokussieren und Text markieren (Tippfluss)</summary>
    private void RoomNameBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement box) return;
        if (box.DataContext is not RoomEditItem item || !item.FocusOnLoad) return;
        // Cleared before focusing, because Loaded can fire again when the row is realized anew.
        item.FocusOnLoad = false;
        box.Focus();
        // Selecting the text lets typing replace the default name at once.
        if (box is TextBox tb) tb.SelectAll();
        box.BringIntoView();
    }

    private void Swatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not RoomSwatch sw) return;
        sw.Owner.ColorHex = sw.Hex;   // Zuweisung läuft über Owner statt Sender
    }

    private void DeleteRoom_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not RoomEditItem item) return;
        // Counts only appointments the view model has loaded, starting today or later, for the
        // warning text.
        int assigned = _vm?.LastDisplayAppointments.Count(a =>
            a.Appointment.RoomId == item.Id && a.Appointment.StartTime >= DateTime.Today) ?? 0;
        string hint = assigned > 0
            ? $"\n\n{assigned} kommende Termin(e) sind diesem Raum zugeordnet und erscheinen danach unter „Ohne Raum“. Tipp: Statt zu löschen kannst du den Raum auch auf „inaktiv“ stellen."
            : "";
        if (AppDialog.Show($"Raum „{item.Name}“ wirklich löschen?" + hint, "Raum löschen",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // Removes the room from the editor copy only; the change is stored on Save.
            _editRooms.Remove(item);
        }
    }

    /// <summary>
    /// Closing discards edits; the next open refills _editRooms from the view model.
    /// </summary>
    private void ManageCancel_Click(object sender, RoutedEventArgs e) => ManageOverlay.Visibility = Visibility.Collapsed;

    private async void ManageSave_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        foreach (var r in _editRooms)
        {
            // Blank names become "Raum" before the duplicate check, so two blank rooms are
            // reported as duplicates.
            if (string.IsNullOrWhiteSpace(r.Name)) r.Name = "Raum";
        }

        // Names are compared trimmed and case-insensitively, so "Raum 1" and "raum 1 " count as
        // the same.
        var dup = _editRooms.GroupBy(r => r.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (dup.Any())
        {
            AppDialog.Show($"Der Raumname „{dup.First()}“ ist doppelt vergeben. Bitte eindeutige Namen verwenden.",
                "Räume", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Builds the list to store, with trimmed names and each room's Id copied as it stands.
        var rooms = _editRooms.Select(r => new RoomItem
        {
            Id = r.Id, Name = r.Name.Trim(), ColorHex = r.ColorHex, IsActive = r.IsActive
        }).ToList();

        // Disabled while saving against a second click; finally re-enables it whether the save
        // succeeded, failed or threw.
        ManageSaveButton.IsEnabled = false;
        try
        {
            var ok = await _vm.SaveRoomsAsync(rooms);
            // On failure the overlay stays open with the edits intact.
            if (ok)
            {
                ManageOverlay.Visibility = Visibility.Collapsed;
                QueueRebuild(force: true);
            }
        }
        finally { ManageSaveButton.IsEnabled = true; }
    }

    // ---- helpers ----

    private static Color ParseColor(string hex, Color fallback)
    {
        // Accepts any string ColorConverter understands; blank or invalid input returns the
        // fallback.
        try { if (!string.IsNullOrWhiteSpace(hex)) return (Color)ColorConverter.ConvertFromString(hex); } catch { }
        return fallback;
    }

    private static Brush BrushFrom(string hex)
    {
        // Frozen so the brush can be shared and needs no change tracking.
        var b = new SolidColorBrush(ParseColor(hex, Color.FromRgb(148, 163, 184)));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Linear blend per channel: 0 keeps c, 1 gives target; FromRgb makes the result opaque and the
    /// byte cast truncates.
    /// </summary>
    private static Color Mix(Color c, Color target, double amount) =>
        Color.FromRgb(
            (byte)(c.R + (target.R - c.R) * amount),
            (byte)(c.G + (target.G - c.G) * amount),
            (byte)(c.B + (target.B - c.B) * amount));

    /// <summary>Textfarbe je Design: im hellen Design abdunkeln, im dunklen aufhellen</summary>
    private static Color Darken(Color c, bool dark) => Mix(c, dark ? Colors.White : Colors.Black, 0.25);

    /// <summary>Vordergrund eines Textabschnitts an eine Theme-Ressource binden</summary>
    private static Run Themed(Run run, string resourceKey)
    {
        // A resource reference follows theme changes, unlike a one-time brush assignment.
        run.SetResourceReference(TextElement.ForegroundProperty, resourceKey);
        return run;
    }

    /// <summary>Badge für bereits abgerechnete Termine (✓ grün)</summary>
    private static Border BuildBilledBadge() => new()
    {
        Background = new SolidColorBrush(Color.FromRgb(31, 142, 61)),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(4, 1, 4, 1),
        Margin = new Thickness(4, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip = "Bereits abgerechnet",
        Child = new TextBlock
        {
            Text = "€✓",
            Foreground = Brushes.White,
            FontSize = 8.5,
            FontWeight = FontWeights.Bold,
            LineHeight = 10,
        }
    };
}
