/*
 * Code-behind for a WPF calendar page whose tabs show week, month and list views plus courses,
 * rooms and an online portal, all bound to AppointmentsViewModel. The constructor wires tab, grid,
 * timer and lifecycle events. On Loaded the page loads data, restores the current user's saved tab
 * once and scrolls the week view to the current time. Week cards get their pixel sizes and margins
 * from RecalculateOverlaps, which splits each day into overlapping clusters and side-by-side
 * lanes; that pass is queued whenever containers are generated, the panel resizes or the week tab
 * is shown. Click and right-click points become a day and quarter-hour slot through
 * ResolveWeekGridSlot. Other handlers drive the patient, title and course-catalog suggestion
 * popups, and known titles are kept in a JSON file under roaming application data.
 */
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.ViewModels.Pages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PraxismanagerV2.Views.Pages
{
    public partial class AppointmentsPage : System.Windows.Controls.Page, Wpf.Ui.Controls.INavigableView<AppointmentsViewModel>
    {
        /// <summary>
        /// Exposed for the INavigableView contract; the constructor also sets it as DataContext, so
        /// XAML bindings and this code use the same instance.
        /// </summary>
        public AppointmentsViewModel ViewModel { get; }
        /// <summary>
        /// Fires every 30 seconds while the page is loaded. It moves the now indicator and asks the
        /// view model for a background cloud sync, but only while the page is visible. Loaded
        /// starts it and Unloaded stops it.
        /// </summary>
        private readonly DispatcherTimer _nowTimer;
        /// <summary>
        /// Set while a recalculation is waiting in the dispatcher queue, so several triggers in one
        /// dispatcher turn cause only one layout pass.
        /// </summary>
        private bool _overlapRecalcQueued;
        /// <summary>
        /// Set by SelectTab so that the next Loaded keeps the tab the caller asked for instead of
        /// restoring the saved preference. Loaded clears it again.
        /// </summary>
        private bool _externalTabRequested;
        /// <summary>
        /// User key whose saved view was last applied. The restore runs only when the key changes,
        /// so returning to the page as the same user keeps the tab the user left open.
        /// </summary>
        private string? _lastAppliedUserPrefKey;
        /// <summary>
        /// Right-click point in TimeGrid coordinates, read by the context-menu item handlers to
        /// decide which day and time were clicked.
        /// </summary>
        private Point _lastWeekRightClickPos;
        /// <summary>
        /// True only between a right-click (or a context-menu opening with cursor data) and the
        /// next menu action that reads the position. It is cleared on use, so a later
        /// keyboard-opened menu never reuses an old click.
        /// </summary>
        private bool _hasWeekRightClickPos;

        // Overlay Properties for Day Details
        public bool IsDayDetailsOpen
        {
            get => (bool)GetValue(IsDayDetailsOpenProperty);
            set => SetValue(IsDayDetailsOpenProperty, value);
        }
        /// <summary>
        /// Backs the day-details overlay in the month view; DayNumber_MouseLeftButtonDown opens it
        /// and CloseDayDetails_Click closes it.
        /// </summary>
        public static readonly DependencyProperty IsDayDetailsOpenProperty =
            DependencyProperty.Register(nameof(IsDayDetailsOpen), typeof(bool), typeof(AppointmentsPage), new PropertyMetadata(false));

        public string SelectedDayTitle
        {
            get => (string)GetValue(SelectedDayTitleProperty);
            set => SetValue(SelectedDayTitleProperty, value);
        }
        /// <summary>
        /// Heading of the day-details overlay, formatted in DayNumber_MouseLeftButtonDown from the
        /// clicked day's date.
        /// </summary>
        public static readonly DependencyProperty SelectedDayTitleProperty =
            DependencyProperty.Register(nameof(SelectedDayTitle), typeof(string), typeof(AppointmentsPage), new PropertyMetadata(string.Empty));

        public ObservableCollection<AppointmentDisplayModel> SelectedDayAppointments
        {
            get => (ObservableCollection<AppointmentDisplayModel>)GetValue(SelectedDayAppointmentsProperty);
            set => SetValue(SelectedDayAppointmentsProperty, value);
        }
        /// <summary>
        /// Holds the clicked day's own Appointments collection, not a copy, so the overlay follows
        /// changes the view model makes to that day.
        /// </summary>
        public static readonly DependencyProperty SelectedDayAppointmentsProperty =
            DependencyProperty.Register(nameof(SelectedDayAppointments), typeof(ObservableCollection<AppointmentDisplayModel>), typeof(AppointmentsPage), new PropertyMetadata(null));

        /// <summary>
        /// Single instance that TitleSearchTextBox_TextChanged clears, refills with up to ten
        /// matches and hands to ViewModel.TitleSuggestions each time.
        /// </summary>
        private ObservableCollection<string> _filteredTitles = new();
        /// <summary>
        /// Full list of known titles. LoadKnownTitles replaces it as a whole and AddKnownTitle
        /// appends to it, skipping case-insensitive duplicates.
        /// </summary>
        private ObservableCollection<string> _allKnownTitles = new();
        /// <summary>
        /// JSON array of strings under the user's roaming application data folder. LoadKnownTitles
        /// reads it and SaveKnownTitles writes it.
        /// </summary>
        private readonly string _titlesFilePath = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "PraxismanagerV2", "known_titles.json");

        /// <summary>
        /// Starts as true so that tab selections made while the page is being built, or during
        /// RestoreSavedCalendarView, are not written back as the user's choice. The first Loaded
        /// sets it to false.
        /// </summary>
        private bool _suppressTabPrefSave = true;

        /// <summary>
        /// DataContext is assigned before InitializeComponent so the elements built from XAML
        /// inherit it. RoomsCalendar.Attach and the event wiring must follow InitializeComponent,
        /// because the named elements exist only after it.
        /// </summary>
        public AppointmentsPage(AppointmentsViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();
            SelectedDayAppointments = new ObservableCollection<AppointmentDisplayModel>();
            RoomsCalendar.Attach(ViewModel);

            MainTabControl.SelectionChanged += (s, e) =>
            {
                // SelectionChanged is a routed event that also bubbles up from combo boxes and
                // list boxes inside the tabs. Only changes raised by MainTabControl itself are
                // handled.
                if (!ReferenceEquals(e.OriginalSource, MainTabControl))
                    return;

                ViewModel.SetActiveCalendarTab(MainTabControl.SelectedIndex);

                // When Week tab becomes visible, re-calculate widths when collections are ready
                if (MainTabControl.SelectedIndex == 0)
                {
                    // The week tab's items may have been laid out while hidden with zero size, so
                    // card geometry is recomputed once it is visible.
                    QueueRecalculateOverlaps();
                }

                // Persists only selections made after the page has loaded and outside a restore.
                if (!_suppressTabPrefSave && IsLoaded)
                {
                    var selectedTab = MainTabControl.SelectedItem as TabItem;
                    // The courses and rooms tabs are matched by reference; the other tabs by
                    // index, with 0 as week, 1 as month and 2 as list. Any other tab, such as the
                    // online portal, yields null and is not saved.
                    var key = ReferenceEquals(selectedTab, CoursesTabItem)
                        ? "courses"
                        : ReferenceEquals(selectedTab, RoomsTabItem)
                            ? "rooms"
                            : MainTabControl.SelectedIndex == 0 ? "week"
                            : MainTabControl.SelectedIndex == 1 ? "month"
                            : MainTabControl.SelectedIndex == 2 ? "list"
                            : null;
                    if (key != null)
                        CalendarViewPrefsHelper.SaveMainTab(key);
                }
            };

            // The right-click position is recorded in the preview phase, before the context menu
            // opens, so the menu items can place the new appointment where the user clicked.
            TimeGrid.PreviewMouseRightButtonDown += TimeGrid_PreviewMouseRightButtonDown;
            TimeGrid.ContextMenuOpening += TimeGrid_ContextMenuOpening;
            // The now line is positioned in pixels from the grid size, so it is recomputed on
            // every resize.
            TimeGrid.SizeChanged += (s, e) =>
            {
                UpdateNowIndicator();
            };

            // Subscribe to generator status changes to force recalculate when items are added to the UI panel
            icWeekAppointments.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;
            // Both the timed and the all-day item controls report when their containers exist.
            // Only then can RecalculateOverlaps find the presenters and place them.
            icAllDayAppointments.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;

            _nowTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _nowTimer.Tick += (s, e) =>
            {
                // Ticks while the page is hidden do nothing, which avoids layout work and sync
                // calls for a page that is not shown.
                if (IsVisible)
                {
                    UpdateNowIndicator();
                    ViewModel.TriggerBackgroundCloudSyncIfNeeded();
                }
            };
            ViewModel.ScrollToCurrentTimeRequested += () =>
            {
                // Deferred to Loaded priority so the pending layout has given TimeGrid and the
                // scroll viewer their current sizes before the scroll offset is computed.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    UpdateNowIndicator();
                    ScrollWeekToCurrentTime();
                }));
            };

            Loaded += (s, e) =>
            {
                _nowTimer.Start();

                // Load known titles for AutoSuggestBox
                LoadKnownTitles();

                // The page's MaxHeight follows the owning window's height; the window is known
                // only once the page is loaded into it.
                var window = System.Windows.Window.GetWindow(this);
                if (window != null)
                {
                    UpdateMaxHeight(window);
                    window.SizeChanged += (sw, se) => UpdateMaxHeight(window);
                }

                // Data is reloaded on every Loaded, as long as the command allows it, so returning
                // to the page shows current appointments.
                if (ViewModel.LoadDataCommand.CanExecute(null))
                {
                    ViewModel.LoadDataCommand.Execute(null);
                }

                ViewModel.RefreshPermissionBindings();

                // Primärer Kalender pro Benutzer: Raum/Monat/Liste/Kurse nicht mehr für alle gemeinsam laden/speichern
                var userKey = CalendarViewPrefsHelper.GetCurrentUserKey();
                // The restore runs only if no caller picked a tab through SelectTab and the user
                // key differs from the last applied one. For example, the first load for a user
                // applies that user's saved tab; a later load for the same user leaves the current
                // tab alone.
                if (!_externalTabRequested && _lastAppliedUserPrefKey != userKey)
                {
                    _lastAppliedUserPrefKey = userKey;
                    RestoreSavedCalendarView();
                }
                // Clearing both flags here means an external tab request counts for one Loaded
                // only, and later tab changes are persisted.
                _externalTabRequested = false;
                _suppressTabPrefSave = false;

                // Background priority runs after layout and rendering work, so ActualHeight values
                // are set by the time the indicator and scroll offset use them.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    UpdateNowIndicator();
                    ScrollWeekToCurrentTime();
                }));
            };
            Unloaded += (s, e) =>
            {
                _nowTimer.Stop();
            };
        }

        /// <summary>
        /// Applies the user's saved rooms-calendar settings and main tab. The suppress flag is
        /// saved and restored around the work, so the tab changes made here do not trigger
        /// CalendarViewPrefsHelper.SaveMainTab.
        /// </summary>
        private void RestoreSavedCalendarView()
        {
            var prevSuppress = _suppressTabPrefSave;
            _suppressTabPrefSave = true;
            try
            {
                RoomsCalendar.ApplySavedUserPreferences();
                // A missing preference falls back to "week". Trimming and lower-casing make
                // matching independent of case and stray spaces, and the German alias for courses
                // is accepted too.
                var tab = (CalendarViewPrefsHelper.GetForCurrentUser().MainTab ?? "week").Trim().ToLowerInvariant();
                if (tab == "courses" || tab == "kurse")
                {
                    CoursesTabItem.IsSelected = true;
                    return;
                }
                if (tab == "rooms")
                {
                    // The rooms tab is only selected when the view model's IsUltra is true;
                    // otherwise the saved value falls back to the first tab.
                    if (ViewModel.IsUltra)
                    {
                        RoomsTabItem.IsSelected = true;
                    }
                    else if (MainTabControl.Items.Count > 0 && MainTabControl.Items[0] is TabItem firstTab)
                    {
                        firstTab.IsSelected = true;
                    }
                    return;
                }

                // Maps month and list to indexes 1 and 2, guarding against a tab control with
                // fewer items. Any other value, including "week", goes to index 0.
                TabItem? target = tab switch
                {
                    "month" => MainTabControl.Items.Count > 1 ? MainTabControl.Items[1] as TabItem : null,
                    "list" => MainTabControl.Items.Count > 2 ? MainTabControl.Items[2] as TabItem : null,
                    _ => MainTabControl.Items.Count > 0 ? MainTabControl.Items[0] as TabItem : null
                };
                // A collapsed or hidden target tab is not selected, so the current selection
                // stays.
                if (target != null && target.Visibility == Visibility.Visible)
                    target.IsSelected = true;
            }
            finally
            {
                _suppressTabPrefSave = prevSuppress;
            }
        }

        /// <summary>Aus Menütabs den richtigen Kalender-Tab öffnen (z. B. „Räume &amp; Team“).</summary>
        public void SelectTab(string name)
        {
            // Marks the request so the next Loaded does not overwrite it with the saved
            // preference. If the page is already loaded, the flag stays set until the following
            // Loaded.
            _externalTabRequested = true;
            // Null becomes an empty string, and English and German names are both accepted. An
            // unknown name selects the first tab when that tab is visible.
            var tab = (name ?? string.Empty).Trim().ToLowerInvariant();
            TabItem? target = tab switch
            {
                "courses" or "kurse" or "workshops" => CoursesTabItem,
                "rooms" or "räume" or "team" => RoomsTabItem,
                "online" or "portal" => OnlinePortalTabItem,
                "month" or "monat" => MainTabControl.Items.Count > 1 ? MainTabControl.Items[1] as TabItem : null,
                "liste" or "list" => MainTabControl.Items.Count > 2 ? MainTabControl.Items[2] as TabItem : null,
                _ => MainTabControl.Items.Count > 0 ? MainTabControl.Items[0] as TabItem : null
            };
            if (target != null && target.Visibility == Visibility.Visible)
                target.IsSelected = true;
        }

        /// <summary>Kalender und Räume verwalten öffnen (z. B. „Kalender &amp; Räume“).</summary>
        public void OpenRoomsManager()
        {
            // Switches to the rooms tab first; if that tab is not visible the selection is left as
            // it was, and the manage dialog opens anyway.
            SelectTab("rooms");
            RoomsCalendar.OpenManageDialog();
        }

        private void UpdateMaxHeight(System.Windows.Window window)
        {
            // Reserves 120 px of the window height for the surrounding chrome, with 400 px as the
            // minimum. A 900 px window gives 780; a 450 px window would give 330 and is raised to
            // 400.
            var availableHeight = window.ActualHeight - 120;
            if (availableHeight < 400) availableHeight = 400;
            MaxHeight = availableHeight;
        }

        /// <summary>
        /// Rebuilds the known titles from the JSON file. Each title has its course-session suffix
        /// stripped, blanks are dropped, duplicates are removed ignoring case and the rest are
        /// sorted. If the file is missing, null or unreadable, the existing list is kept and any
        /// exception is swallowed.
        /// </summary>
        private void LoadKnownTitles()
        {
            try
            {
                if (System.IO.File.Exists(_titlesFilePath))
                {
                    var json = System.IO.File.ReadAllText(_titlesFilePath);
                    var titles = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json);
                    if (titles != null)
                    {
                        _allKnownTitles = new ObservableCollection<string>(
                            titles
                                .Select(AppointmentsViewModel.StripCourseSessionSuffix)
                                .Where(t => !string.IsNullOrWhiteSpace(t))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .OrderBy(t => t));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the application data folder if needed and writes the titles as a sorted JSON
        /// array. Errors are swallowed, so the in-memory list stays usable even when the write
        /// fails.
        /// </summary>
        private void SaveKnownTitles()
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(_titlesFilePath);
                if (dir != null && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
                var json = System.Text.Json.JsonSerializer.Serialize(_allKnownTitles.Distinct().OrderBy(t => t).ToList());
                System.IO.File.WriteAllText(_titlesFilePath, json);
            }
            catch { }
        }

        private void AddKnownTitle(string title)
        {
            // The course-session suffix is stripped before checking, so different sessions of one
            // course are stored under one title.
            title = AppointmentsViewModel.StripCourseSessionSuffix(title);
            if (string.IsNullOrWhiteSpace(title)) return;
            // The file is only rewritten when the title is new, ignoring case. With "Yoga" already
            // stored, adding "yoga" changes nothing.
            if (!_allKnownTitles.Contains(title, StringComparer.OrdinalIgnoreCase))
            {
                _allKnownTitles.Add(title);
                SaveKnownTitles();
            }
        }

        private void ItemContainerGenerator_StatusChanged(object? sender, EventArgs e)
        {
            // Only the ContainersGenerated state matters; at that point ContainerFromItem returns
            // the presenters that RecalculateOverlaps positions.
            if (sender is ItemContainerGenerator gen && gen.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                QueueRecalculateOverlaps();
            }
        }

        /// <summary>
        /// Coalesces recalculation requests. The first call sets the flag and schedules one pass at
        /// Loaded priority, after layout, and later calls return early until that pass runs.
        /// </summary>
        private void QueueRecalculateOverlaps()
        {
            if (_overlapRecalcQueued) return;
            _overlapRecalcQueued = true;

            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // The flag is cleared before the pass runs, so size or container changes caused by
                // the pass can queue a new one.
                _overlapRecalcQueued = false;
                RecalculateOverlaps();
            }));
        }

        private void TimeGrid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _lastWeekRightClickPos = e.GetPosition(TimeGrid);
            _hasWeekRightClickPos = true;
        }

        private void TimeGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The context menu sits in its own popup tree, so its DataContext is set to the view
            // model before it opens, giving its bindings the page's commands.
            if (TimeGrid.ContextMenu != null)
                TimeGrid.ContextMenu.DataContext = ViewModel;

            // Fallback for a menu opened without a preceding right-click. The event's cursor
            // coordinates are used when they are not negative.
            if (!_hasWeekRightClickPos && e.CursorLeft >= 0 && e.CursorTop >= 0)
            {
                _lastWeekRightClickPos = new Point(e.CursorLeft, e.CursorTop);
                _hasWeekRightClickPos = true;
            }
        }

        /// <summary>
        /// Converts a point in TimeGrid coordinates into a day index, date and start time rounded
        /// down to the quarter hour. With StartHour 8, EndHour 20 and a 720 px grid, each hour is
        /// 60 px; Y = 170 gives 2.83 hours, so hour 10 and 50 minutes, floored to 10:45.
        /// </summary>
        private (int dayIdx, DateTime date, TimeSpan time) ResolveWeekGridSlot(Point pos)
        {
            int totalHours = ViewModel.EndHour - ViewModel.StartHour;
            // An empty or inverted practice-hour range falls back to 12 hours so the division
            // below stays valid.
            if (totalHours <= 0) totalHours = 12;
            // Before layout the grid has no height yet, so 60 px per hour is assumed.
            double gridH = TimeGrid.ActualHeight > 0 ? TimeGrid.ActualHeight : totalHours * 60.0;
            double hourHeight = gridH / totalHours;
            // Keeps Y inside the grid, so a point at or below the bottom edge maps into the last
            // hour instead of past EndHour.
            double yLocal = Math.Clamp(pos.Y, 0, Math.Max(0, gridH - 1));
            double hoursFromTop = yLocal / hourHeight;
            int hour = Math.Clamp(ViewModel.StartHour + (int)hoursFromTop, 0, 23);
            // Minutes are floored to 0, 15, 30 or 45; the clamp also keeps the hour within 0 to 23
            // when StartHour plus the offset would overflow.
            int minute = Math.Clamp((int)((hoursFromTop - (int)hoursFromTop) * 60) / 15 * 15, 0, 45);
            int nDays = ViewModel.ShowWeekends ? 7 : 5;
            int dayIdx = 0;

            // Uses the real column widths, so hidden weekend columns and uneven widths are
            // handled. Column 0 is the hour column. With a 60 px hour column and 100 px day
            // columns, X = 275 passes the running sums 160 and 260 and stops at 360, giving day
            // index 2, Wednesday. A point right of all columns stays at the last visible day.
            if (TimeGrid.ActualWidth > 60 && TimeGrid.ColumnDefinitions.Count >= 1 + nDays)
            {
                double acc = TimeGrid.ColumnDefinitions[0].ActualWidth;
                dayIdx = nDays - 1;
                for (int d = 1; d <= nDays; d++)
                {
                    acc += TimeGrid.ColumnDefinitions[d].ActualWidth;
                    if (pos.X < acc)
                    {
                        dayIdx = d - 1;
                        break;
                    }
                }
                // A point over the hour column is mapped to the first day.
                if (pos.X < TimeGrid.ColumnDefinitions[0].ActualWidth)
                    dayIdx = 0;
            }
            else
            {
                // Fallback when the grid is too narrow or has fewer column definitions than
                // expected. It assumes a 60 px hour column and equal day columns, using 100 px per
                // day when no width is available.
                double hourColWidth = 60.0;
                double dayColsW = TimeGrid.ActualWidth - hourColWidth;
                double columnWidth = dayColsW > 0 ? dayColsW / nDays : 100;
                dayIdx = Math.Clamp((int)((pos.X - hourColWidth) / columnWidth), 0, nDays - 1);
            }

            // (DayOfWeek + 6) % 7 counts the days since Monday: Monday gives 0, Wednesday 2 and
            // Sunday 6. Subtracting that from the current week's date gives that week's Monday.
            var monday = ViewModel.CurrentWeekDate.AddDays(-(((int)ViewModel.CurrentWeekDate.DayOfWeek + 6) % 7)).Date;
            var date = monday.AddDays(dayIdx);
            return (dayIdx, date, new TimeSpan(hour, minute, 0));
        }

        private void Appointment_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is FrameworkElement el)
            {
                // The card's Tag is set to the page view model each time its menu opens, so the
                // element carries a reference to it next to its AppointmentDisplayModel
                // DataContext.
                el.Tag = ViewModel;
            }
        }

        private void AppointmentBorder_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A single left press on a card opens it for editing. Marking the event handled stops
            // the press from reaching the grid underneath, so no double-click slot logic runs for
            // the card.
            if (sender is FrameworkElement el && el.DataContext is AppointmentDisplayModel model)
            {
                if (ViewModel.EditAppointmentCommand.CanExecute(model))
                {
                    ViewModel.EditAppointmentCommand.Execute(model);
                    e.Handled = true;
                }
            }
        }

        private void MenuEditAppointment_Click(object sender, RoutedEventArgs e) { }

        private void Calendar_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The handler also receives single clicks, so only a second click continues.
            if (e.ClickCount < 2) return;

            // Walks up from the clicked element. If it lies inside a Border bound to an
            // appointment, that appointment is edited and no new appointment is created.
            var source = e.OriginalSource as DependencyObject;
            while (source != null)
            {
                if (source is Border border && border.DataContext is AppointmentDisplayModel model)
                {
                    if (ViewModel.EditAppointmentCommand.CanExecute(model))
                        ViewModel.EditAppointmentCommand.Execute(model);
                    return;
                }
                // The hit element may be a text run inside a card, which is not a Visual, so
                // GetSafeParent is used to walk up.
                source = GetSafeParent(source);
            }

            // An empty spot was double-clicked. The position is taken relative to the sender grid
            // and passed to ResolveWeekGridSlot, which expects TimeGrid coordinates.
            if (sender is Grid grid)
            {
                var pos = e.GetPosition(grid);
                var slot = ResolveWeekGridSlot(pos);
                int dayIdx = slot.dayIdx;
                TimeSpan time = slot.time;
                ViewModel.PrepareNewAppointmentFromClick(dayIdx, time);
                ViewModel.IsAppointmentPopupOpen = true;
            }
        }

        private void MenuNewAppointment_Click(object sender, RoutedEventArgs e)
        {
            // On the week tab the slot comes from the stored right-click, or else from the current
            // mouse position over TimeGrid. On other tabs the form defaults to today at 09:00.
            if (MainTabControl.SelectedIndex == 0)
            {
                // Week View Logic
                var pos = _hasWeekRightClickPos
                    ? _lastWeekRightClickPos
                    : System.Windows.Input.Mouse.GetPosition(TimeGrid);
                // The stored position is consumed here so it cannot be reused by a later menu
                // opening.
                _hasWeekRightClickPos = false;

                var slot = ResolveWeekGridSlot(pos);
                int dayIdx = slot.dayIdx;
                TimeSpan time = slot.time;
                ViewModel.PrepareNewAppointmentFromClick(dayIdx, time);
            }
            else
            {
                // Other Tabs
                ViewModel.PrepareNewAppointmentFromClick(0, new TimeSpan(9, 0, 0));
                // Set after PrepareNewAppointmentFromClick, so today replaces any date that call
                // derived from day index 0.
                ViewModel.NewApptDate = DateTime.Today;
            }
            
            ViewModel.IsAppointmentPopupOpen = true;
        }

        /// <summary>
        /// Blocks the whole day under the right-click position. Only the resolved date is used; the
        /// time part of the slot is ignored.
        /// </summary>
        private void MenuBlockWeekDay_Click(object sender, RoutedEventArgs e)
        {
            var pos = _hasWeekRightClickPos
                ? _lastWeekRightClickPos
                : System.Windows.Input.Mouse.GetPosition(TimeGrid);
            _hasWeekRightClickPos = false;

            var slot = ResolveWeekGridSlot(pos);
            var day = slot.date;
            if (ViewModel.BlockDayCommand.CanExecute(day))
                ViewModel.BlockDayCommand.Execute(day);
        }

        private void IcWeekAppointments_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A new panel size changes the column widths that card widths and positions are
            // derived from.
            QueueRecalculateOverlaps();
        }

        private void MenuNewMonthAppointment_Click(object sender, RoutedEventArgs e)
        {
            // Opens the new-appointment form for the right-clicked month day. Each form field is
            // reset by hand to 09:00 to 10:00 with no title, notes or patient; a null
            // EditingAppointmentId marks the form as a new appointment rather than an edit.
            if (sender is FrameworkElement el && el.DataContext is CalendarDayModel day)
            {
                ViewModel.NewApptDate = day.Date;
                ViewModel.NewApptStartTime = "09:00";
                ViewModel.NewApptEndTime = "10:00";
                ViewModel.NewApptTitle = string.Empty;
                ViewModel.NewApptNotes = string.Empty;
                ViewModel.NewApptIsProposal = false;
                ViewModel.SelectedPatient = null;
                ViewModel.SearchPatientText = string.Empty;
                ViewModel.EditingAppointmentId = null;
                ViewModel.IsPatientSelectionEnabled = true;
                ViewModel.IsAppointmentPopupOpen = true;
            }
        }

        private void MonthDay_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { }

        private void DayNumber_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement el && el.DataContext is CalendarDayModel day)
            {
                // The title shows the weekday name, day, month name and year in the current UI
                // culture.
                SelectedDayTitle = day.Date.ToString("dddd, dd. MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
                SelectedDayAppointments = day.Appointments;
                IsDayDetailsOpen = true;
            }
        }

        private void CloseDayDetails_Click(object sender, RoutedEventArgs e)
        {
            IsDayDetailsOpen = false;
        }

        /// <summary>
        /// Runs only when the appointment dialog becomes visible. It closes the nested suggestion
        /// popups and scrolls the form to the top, so each opening starts from a clean state.
        /// </summary>
        private void PopupOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not bool isVisible || !isVisible)
                return;

            ViewModel.IsPatientPopupOpen = false;
            ViewModel.IsTitleSuggestionPopupOpen = false;
            ViewModel.IsCourseCatalogPopupOpen = false;
            AppointmentPopupScrollViewer?.ScrollToTop();

            // Repeated at Input priority, after bindings that run while the dialog opens, in case
            // they reopened a popup. Mouse capture held by an element outside the dialog is
            // released so the dialog gets the next clicks, and Synchronize refreshes the
            // mouse-over state before focus moves into the form.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // The dialog may already have closed again before this delayed work runs.
                if (!PopupOverlay.IsVisible)
                    return;
                ViewModel.IsPatientPopupOpen = false;
                ViewModel.IsTitleSuggestionPopupOpen = false;
                ViewModel.IsCourseCatalogPopupOpen = false;

                if (System.Windows.Input.Mouse.Captured is DependencyObject captured &&
                    !IsDescendantOf(captured, PopupOverlay))
                {
                    System.Windows.Input.Mouse.Capture(null);
                }

                System.Windows.Input.Mouse.Synchronize();
                AppointmentPopupScrollViewer?.Focus();
            }));
        }

        /// <summary>
        /// Mausrad im Dialog scrollt immer die mittlere ScrollViewer-Spalte —
        /// auch über Feldern, die das Event selbst behandeln.
        /// </summary>
        private void PopupOverlay_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (e.Handled || AppointmentPopupScrollViewer == null)
                return;

            if (e.OriginalSource is not DependencyObject origin)
                return;

            // Only wheel events from the same presentation source as the dialog are redirected.
            // Dropdowns and popups have their own source and keep their own scrolling.
            var originSource = GetPresentationSource(origin);
            var popupSource = PresentationSource.FromVisual(PopupOverlay);
            if (originSource == null || popupSource == null || originSource != popupSource)
                return;

            // Innerhalb des ScrollViewers lässt WPF die normalen Scroll-Handler arbeiten.
            if (IsDescendantOf(origin, AppointmentPopupScrollViewer))
                return;

            // Events from fields outside the central scroll viewer are turned into a smooth scroll
            // of that viewer and marked handled, so those fields do not use the wheel themselves.
            SmoothScrollHelper.DoSmoothScroll(AppointmentPopupScrollViewer, e);
            e.Handled = true;
        }

        private void SaveAppointment_Click(object sender, RoutedEventArgs e)
        {
            // Only records the title in the known-titles list for later suggestions.
            if (!string.IsNullOrWhiteSpace(ViewModel.NewApptTitle))
                AddKnownTitle(ViewModel.NewApptTitle);
        }

        // AutoSuggestBox Events
        private void PatientSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A text change while the box has no keyboard focus, such as the text set after
            // picking a patient, closes the popup instead of showing results.
            if (!PatientSearchTextBox.IsKeyboardFocusWithin)
                ViewModel.IsPatientPopupOpen = false;
        }

        /// <summary>
        /// Down moves focus into the result list and selects the first result; Escape closes the
        /// list; Enter takes the list's current selection. Enter is always marked handled, even
        /// with no selection, so it does not reach other key handlers.
        /// </summary>
        private void PatientSearchTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                PatientSearchListBox.Focus();
                if (PatientSearchListBox.Items.Count > 0) PatientSearchListBox.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ViewModel.IsPatientPopupOpen = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                if (PatientSearchListBox.SelectedItem != null)
                {
                    ViewModel.SelectedPatient = PatientSearchListBox.SelectedItem as PatientEntity;
                    ViewModel.IsPatientPopupOpen = false;
                }
                e.Handled = true;
            }
        }

        private void PatientSearchListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any selection change commits the patient, including the change made when Down in the
            // search box selects the first item. The search text is then replaced with the
            // patient's display name.
            if (PatientSearchListBox.SelectedItem is PatientEntity p)
            {
                ViewModel.SelectedPatient = p;
                ViewModel.SearchPatientText = p.DisplayName;
                ViewModel.IsPatientPopupOpen = false;
            }
        }

        private void PatientSearchListBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the list commits the selection and returns focus to the search box; Escape
            // closes without choosing; Up on the first item returns to the search box.
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                if (PatientSearchListBox.SelectedItem is PatientEntity p)
                {
                    ViewModel.SelectedPatient = p;
                    ViewModel.SearchPatientText = p.DisplayName;
                    ViewModel.IsPatientPopupOpen = false;
                    PatientSearchTextBox.Focus();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ViewModel.IsPatientPopupOpen = false;
                PatientSearchTextBox.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Up && PatientSearchListBox.SelectedIndex == 0)
            {
                // Go back to text box
                PatientSearchTextBox.Focus();
                e.Handled = true;
            }
        }

        private void PatientSearchListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its ListBoxItem, so clicking the already
            // selected item still commits it even though no SelectionChanged event fires.
            var dep = e.OriginalSource as DependencyObject;
            while ((dep != null) && !(dep is System.Windows.Controls.ListBoxItem))
            {
                dep = GetSafeParent(dep);
            }
            if (dep is System.Windows.Controls.ListBoxItem item && item.DataContext is PatientEntity p)
            {
                ViewModel.SelectedPatient = p;
                ViewModel.SearchPatientText = p.DisplayName;
                ViewModel.IsPatientPopupOpen = false;
            }
        }

        private void TitleSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Suggestions are filtered from the view model's title rather than the box text. When
            // the box has no keyboard focus, as when a suggestion is assigned in code, the popup
            // is closed instead.
            var text = ViewModel.NewApptTitle;
            if (!TitleSearchTextBox.IsKeyboardFocusWithin)
            {
                ViewModel.IsTitleSuggestionPopupOpen = false;
                return;
            }

            _filteredTitles.Clear();
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Case-insensitive substring match, sorted and limited to ten. For example, "ga"
                // matches both "Yoga" and "Gait Training".
                var matches = _allKnownTitles
                    .Where(t => t.Contains(text, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(t => t)
                    .Take(10)
                    .ToList();
                foreach (var m in matches)
                    _filteredTitles.Add(m);
            }

            // The same collection instance is handed over each time; the popup opens only when
            // there is text and at least one match.
            ViewModel.TitleSuggestions = _filteredTitles;
            ViewModel.IsTitleSuggestionPopupOpen = _filteredTitles.Count > 0 && !string.IsNullOrWhiteSpace(text);
        }

        private void TitleSearchTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Down only moves into the list while suggestions are showing; otherwise it is left to
            // the box.
            if (e.Key == Key.Down && ViewModel.IsTitleSuggestionPopupOpen)
            {
                TitleSuggestionListBox.Focus();
                if (TitleSuggestionListBox.Items.Count > 0) TitleSuggestionListBox.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ViewModel.IsTitleSuggestionPopupOpen = false;
                e.Handled = true;
            }
        }

        private void TitleSuggestionListBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // Enter copies the highlighted suggestion into the title and closes the popup;
                // Escape closes without a change; Up on the first item moves back to the text box.
                if (TitleSuggestionListBox.SelectedItem is string s)
                {
                    ViewModel.NewApptTitle = s;
                    ViewModel.IsTitleSuggestionPopupOpen = false;
                    TitleSearchTextBox.Focus();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ViewModel.IsTitleSuggestionPopupOpen = false;
                TitleSearchTextBox.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Up && TitleSuggestionListBox.SelectedIndex == 0)
            {
                TitleSearchTextBox.Focus();
                e.Handled = true;
            }
        }

        private void TitleSuggestionListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Walks up to the clicked ListBoxItem, so a click anywhere inside the item template
            // selects its title.
            var dep = e.OriginalSource as DependencyObject;
            while ((dep != null) && !(dep is System.Windows.Controls.ListBoxItem))
            {
                dep = GetSafeParent(dep);
            }
            if (dep is System.Windows.Controls.ListBoxItem item && item.DataContext is string s)
            {
                ViewModel.NewApptTitle = s;
                ViewModel.IsTitleSuggestionPopupOpen = false;
                TitleSearchTextBox.Focus();
            }
        }

        private void CourseCatalogToggleBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing the toggle while the catalog is open closes it and marks the event handled,
            // so the button's own click handling does not reopen it.
            if (ViewModel.IsCourseCatalogPopupOpen)
            {
                ViewModel.IsCourseCatalogPopupOpen = false;
                e.Handled = true;
            }
        }

        private void CourseCatalogSearchTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing an empty search box shows the whole catalog, but only when there are
            // options to show.
            if (ViewModel.FilteredCourseCatalogOptions.Count > 0 &&
                string.IsNullOrWhiteSpace(ViewModel.CourseCatalogSearchText))
            {
                ViewModel.IsCourseCatalogPopupOpen = true;
            }
        }

        private void CourseCatalogSearchTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                // Down opens the catalog if it has options, then moves focus into the list with
                // the first option selected. When nothing can be shown, the key is left to the
                // box.
                if (!ViewModel.IsCourseCatalogPopupOpen && ViewModel.FilteredCourseCatalogOptions.Count > 0)
                    ViewModel.IsCourseCatalogPopupOpen = true;

                if (ViewModel.IsCourseCatalogPopupOpen)
                {
                    CourseCatalogListBox.Focus();
                    if (CourseCatalogListBox.Items.Count > 0)
                        CourseCatalogListBox.SelectedIndex = 0;
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape && ViewModel.IsCourseCatalogPopupOpen)
            {
                ViewModel.IsCourseCatalogPopupOpen = false;
                e.Handled = true;
            }
        }

        private void CourseCatalogListBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter is only marked handled when an option is selected, so without a selection it
            // continues to other handlers.
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                if (CourseCatalogListBox.SelectedItem is CourseCatalogOption option)
                {
                    ViewModel.SelectCourseCatalogOptionCommand.Execute(option);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                ViewModel.IsCourseCatalogPopupOpen = false;
                CourseCatalogSearchTextBox.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Up && CourseCatalogListBox.SelectedIndex == 0)
            {
                CourseCatalogSearchTextBox.Focus();
                e.Handled = true;
            }
        }

        private void CourseCatalogListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its ListBoxItem and selects that option through
            // the same command the keyboard path uses.
            var dep = e.OriginalSource as DependencyObject;
            while (dep != null && dep is not ListBoxItem)
                dep = GetSafeParent(dep);

            if (dep is ListBoxItem item && item.DataContext is CourseCatalogOption option)
                ViewModel.SelectCourseCatalogOptionCommand.Execute(option);
        }

        private void CourseCatalogListBox_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            var scrollViewer = FindVisualChild<ScrollViewer>(CourseCatalogListBox);
            if (scrollViewer == null) return;

            // One wheel notch (Delta 120) scrolls 36 px, downward for negative Delta. For example,
            // Delta -240 adds 72 px, and the result is clamped between 0 and ScrollableHeight.
            var delta = -(e.Delta / 120.0) * 36;
            scrollViewer.ScrollToVerticalOffset(
                Math.Clamp(scrollViewer.VerticalOffset + delta, 0, scrollViewer.ScrollableHeight));
            e.Handled = true;
        }

        /// <summary>
        /// Depth-first search in child order that returns the first descendant of type T, or null.
        /// A null parent gives null.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) return null;
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    return match;
                var nested = FindVisualChild<T>(child);
                if (nested != null)
                    return nested;
            }
            return null;
        }

        /// <summary>
        /// Runs when either time combo loses focus. It normalizes the typed time, writes it to the
        /// matching view model property, moves the end time if the start was changed to or past it,
        /// and shows a warning when the times fall outside practice hours.
        /// </summary>
        private void TimeTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not ComboBox tb) return;

            // Normalize the typed time
            if (ClockTimeHelper.TryNormalize((tb.Text ?? string.Empty).Trim(), out var normalized, out _))
            {
                // The text and view model values are only assigned when they actually differ, so
                // an unchanged time raises no change notification.
                if (!string.Equals(tb.Text, normalized, StringComparison.Ordinal))
                    tb.Text = normalized;

                if (ReferenceEquals(tb, StartTimeCombo) && !string.Equals(ViewModel.NewApptStartTime, normalized, StringComparison.Ordinal))
                    ViewModel.NewApptStartTime = normalized;
                else if (ReferenceEquals(tb, EndTimeCombo) && !string.Equals(ViewModel.NewApptEndTime, normalized, StringComparison.Ordinal))
                    ViewModel.NewApptEndTime = normalized;
            }

            // Both times are read from the view model, not from the combo that lost focus, so the
            // check below covers the pair even when only one box was edited.
            var hasStart = ClockTimeHelper.TryParseClockTime(ViewModel.NewApptStartTime, out var st);
            var hasEnd = ClockTimeHelper.TryParseClockTime(ViewModel.NewApptEndTime, out var en);

            // If the end time is not after the start time, set it to start time + 1 hour
            if (ReferenceEquals(tb, StartTimeCombo) && hasStart && hasEnd && en <= st)
            {
                var newEnd = ClockTimeHelper.AddClampedSameDay(st, TimeSpan.FromHours(1));
                var normalizedEnd = ClockTimeHelper.Format(newEnd);
                ViewModel.NewApptEndTime = normalizedEnd;
                if (EndTimeCombo != null)
                    EndTimeCombo.Text = normalizedEnd;
                en = newEnd;
            }

            // Check for outside Practice Hours
            var isOutsideHours = hasStart && hasEnd && (st.Hours < ViewModel.StartHour || en.Hours > ViewModel.EndHour);
            if (OutsideHoursWarningText != null)
            {
                OutsideHoursWarningText.Visibility = isOutsideHours ? Visibility.Visible : Visibility.Collapsed;
                if (isOutsideHours)
                {
                    OutsideHoursWarningText.Text = $"Hinweis: Uhrzeit liegt außerhalb der Praxiszeiten ({ViewModel.StartHour:00}:00–{ViewModel.EndHour:00}:00).";
                }
            }
        }

        private void TextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Selects the whole text on focus, for both the standard WPF text box and the WPF UI
            // text box.
            if (sender is System.Windows.Controls.TextBox tb) tb.SelectAll();
            else if (sender is Wpf.Ui.Controls.TextBox wui) wui.SelectAll();
        }

        private void TextBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The first click on an unfocused box only focuses it. Marking the event handled stops
            // the click from placing the caret and undoing the select-all from
            // TextBox_GotKeyboardFocus.
            if (sender is UIElement ui && !ui.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                ui.Focus();
            }
        }

        private void LbAllBookings_ItemDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-clicking a row in the all-bookings list edits that appointment. The event is
            // marked handled even when the command refuses it.
            if (e.ClickCount < 2) return;
            if (sender is System.Windows.Controls.ListBoxItem lbi && lbi.DataContext is AppointmentDisplayModel model)
            {
                if (ViewModel.EditAppointmentCommand.CanExecute(model))
                {
                    ViewModel.EditAppointmentCommand.Execute(model);
                }
                e.Handled = true;
            }
        }

        private void LbOpenBookings_ItemDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-clicking an open online booking starts the assign command for it.
            if (e.ClickCount < 2) return;
            if (sender is System.Windows.Controls.ListBoxItem lbi && lbi.DataContext is AppointmentDisplayModel model)
            {
                if (ViewModel.AssignOnlineBookingCommand.CanExecute(model))
                {
                    ViewModel.AssignOnlineBookingCommand.Execute(model);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Sets pixel width, height, margin and compact flag on each visible week card and its
        /// buffer blocks, and lays out the all-day row. It requires a laid-out grid wider than the
        /// 60 px hour column.
        /// </summary>
        private void RecalculateOverlaps()
        {
            if (TimeGrid.ActualWidth <= 60 || TimeGrid.ActualHeight <= 0)
                return;

            // 0. Ensure AllDayGrid matches TimeGrid width
            if (FindName("AllDayGrid") is Grid adGrid)
            {
                adGrid.Width = TimeGrid.ActualWidth;
                adGrid.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            }

            // 0.1 Update Weekend Column Widths
            var weekendWidth = ViewModel.ShowWeekends ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            if (FindName("colSatTime") is ColumnDefinition satTimeCol) satTimeCol.Width = weekendWidth;
            if (FindName("colSunTime") is ColumnDefinition sunTimeCol) sunTimeCol.Width = weekendWidth;

            // Every day column gets the same width. With a 760 px grid and weekends hidden, the
            // columns are (760 - 60) / 5 = 140 px each.
            double hourColWidth = 60.0;
            double dayColsWidth = TimeGrid.ActualWidth - hourColWidth;
            int visibleDays = ViewModel.ShowWeekends ? 7 : 5;
            double columnWidth = dayColsWidth / visibleDays;

            // 0.5 Measure and Position All-Day Bookings within the AllDayGrid
            int maxAllDayRow = -1;
            // All-day items are placed into grid cells rather than by margin. Weekend items
            // (column above 4) are skipped while weekends are hidden and do not count toward the
            // row total.
            foreach (var item in icAllDayAppointments.Items)
            {
                if (item is AppointmentDisplayModel displayModel)
                {
                    int col = displayModel.WeekColumn;
                    int span = displayModel.ColumnSpan;

                    if (ViewModel.ShowWeekends || col <= 4)
                    {
                        var presenter = icAllDayAppointments.ItemContainerGenerator.ContainerFromItem(item) as ContentPresenter;
                        if (presenter != null)
                        {
                            // The ColumnDefinitions in AllDayGrid are [Hour (60px), 7 Days...]
                            // ViewModel.WeekColumn is 0..6 (Mon..Sun)
                            // The grid column for a day is col + 1
                            Grid.SetColumn(presenter, col + 1);
                            Grid.SetColumnSpan(presenter, span);
                            Grid.SetRow(presenter, displayModel.AllDayRow);
                            Grid.SetRowSpan(presenter, 1);
                            presenter.Margin = new Thickness(2);
                            // NaN means Auto, so the presenter stretches over its grid cells.
                            presenter.Width = double.NaN; // Clear any artificial width
                            presenter.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                            presenter.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                        }

                        if (displayModel.AllDayRow > maxAllDayRow)
                            maxAllDayRow = displayModel.AllDayRow;
                    }
                }
            }

            // Adjust height of the container to fit rows
            if (maxAllDayRow >= 0)
            {
                icAllDayAppointments.Height = double.NaN; // Back to Auto
                if (icAllDayAppointments.Parent is FrameworkElement parentFE) parentFE.Visibility = Visibility.Visible;
            }
            else
            {
                icAllDayAppointments.Height = 0;
                if (icAllDayAppointments.Parent is FrameworkElement parentFE) parentFE.Visibility = Visibility.Collapsed;
            }

            // 1. Calculate heights & positions
            int totalHours = ViewModel.EndHour - ViewModel.StartHour;
            if (totalHours <= 0) totalHours = 12;
            // Same hour height as UpdateNowIndicator, so cards and the now line use one scale.
            double hourHeight = TimeGrid.ActualHeight / totalHours;

            // 2. Group by WeekColumn
            var columns = new Dictionary<int, List<AppointmentDisplayModel>>();
            for (int i = 0; i < 7; i++) columns[i] = new List<AppointmentDisplayModel>();

            foreach (var item in icWeekAppointments.Items)
            {
                if (item is AppointmentDisplayModel model)
                {
                    if (columns.ContainsKey(model.WeekColumn))
                        columns[model.WeekColumn].Add(model);
                }
            }

            // 3. For each day, separate lanes
            foreach (var dayGroup in columns)
            {
                // Sorting by start lets one pass build clusters of transitively overlapping
                // appointments. For example, 09:00–10:00, 09:30–11:00, 10:30–11:30 and 12:00–13:00
                // form one cluster ending at 11:30, then a separate cluster for the last item. The
                // comparison is strict, so an appointment starting exactly when the cluster ends
                // begins a new cluster.
                var sorted = dayGroup.Value.OrderBy(a => a.Appointment.StartTime).ToList();
                if (sorted.Count == 0) continue;

                var clusters = new List<List<AppointmentDisplayModel>>();
                var currentCluster = new List<AppointmentDisplayModel>();
                DateTime currentClusterEnd = DateTime.MinValue;

                foreach (var appt in sorted)
                {
                    if (currentCluster.Count == 0)
                    {
                        currentCluster.Add(appt);
                        currentClusterEnd = appt.Appointment.EndTime;
                    }
                    else
                    {
                        if (appt.Appointment.StartTime < currentClusterEnd)
                        {
                            currentCluster.Add(appt);
                            if (appt.Appointment.EndTime > currentClusterEnd)
                                currentClusterEnd = appt.Appointment.EndTime;
                        }
                        else
                        {
                            clusters.Add(currentCluster);
                            currentCluster = new List<AppointmentDisplayModel> { appt };
                            currentClusterEnd = appt.Appointment.EndTime;
                        }
                    }
                }
                if (currentCluster.Count > 0) clusters.Add(currentCluster);

                foreach (var cluster in clusters)
                {
                    // Greedy first fit: each appointment goes into the first lane whose last item
                    // ends at or before its start. In the example above, 09:00–10:00 takes lane 0,
                    // 09:30–11:00 lane 1 and 10:30–11:30 fits back into lane 0, so the cluster
                    // needs two lanes, each half as wide as the column.
                    var lanes = new List<List<AppointmentDisplayModel>>();
                    foreach (var appt in cluster)
                    {
                        bool placed = false;
                        foreach (var lane in lanes)
                        {
                            var last = lane.Last();
                            if (last.Appointment.EndTime <= appt.Appointment.StartTime)
                            {
                                lane.Add(appt);
                                placed = true;
                                break;
                            }
                        }
                        if (!placed)
                        {
                            lanes.Add(new List<AppointmentDisplayModel> { appt });
                        }
                    }

                    int totalLanes = lanes.Count;
                    // Every lane in a cluster has the same width, so one long cluster of overlaps
                    // narrows all of its cards.
                    double laneWidth = columnWidth / totalLanes;

                    for (int laneIdx = 0; laneIdx < totalLanes; laneIdx++)
                    {
                        foreach (var appt in lanes[laneIdx])
                        {
                            // Appointments that start before StartHour are drawn from the top
                            // edge; their height is still the full duration.
                            double startHours = appt.Appointment.StartTime.TimeOfDay.TotalHours - ViewModel.StartHour;
                            if (startHours < 0) startHours = 0;
                            double topPos = startHours * hourHeight;

                            double durationHours = (appt.Appointment.EndTime - appt.Appointment.StartTime).TotalHours;
                            double apptHeight = durationHours * hourHeight;
                            // Cards are at least 20 px tall, so short appointments stay clickable.
                            if (apptHeight < 20) apptHeight = 20;

                            int originalColIdx = appt.WeekColumn;
                            // Produce width and left of the appointment container
                            if (ViewModel.ShowWeekends || originalColIdx <= 4)
                            {
                                // Left edge is the hour column, plus whole day columns, plus whole
                                // lanes, plus a 2 px inset; the width loses 4 px for a gap on both
                                // sides. With 140 px columns and two lanes, lane 1 on Wednesday
                                // starts at 60 + 280 + 70 + 2 = 412 with a width of 66.
                                double leftPos = hourColWidth + (originalColIdx * columnWidth) + (laneIdx * laneWidth) + 2;
                                double panelWidth = laneWidth - 4;
                                var panelMargin = new Thickness(leftPos, topPos, 0, 0);

                                // Values are only written when they change by more than 0.1 px,
                                // which avoids change notifications and repeated layout when a
                                // pass produces the same geometry.
                                if (Math.Abs(appt.WeekViewWidth - panelWidth) > 0.1) appt.WeekViewWidth = panelWidth;
                                if (Math.Abs(appt.WeekViewHeight - apptHeight) > 0.1) appt.WeekViewHeight = apptHeight;
                                // Cards shorter than 38 px switch to the compact template.
                                var compact = apptHeight < 38;
                                if (appt.IsCompactWeekCard != compact) appt.IsCompactWeekCard = compact;
                                if (Math.Abs(appt.WeekViewMargin.Left - panelMargin.Left) > 0.1 || Math.Abs(appt.WeekViewMargin.Top - panelMargin.Top) > 0.1)
                                    appt.WeekViewMargin = panelMargin;

                                // Buffer blocks (pre/post): sized from their minutes
                                if (appt.BeforeBuffer != null)
                                {
                                    // The before-buffer is drawn above the card and clipped at the
                                    // top of the grid. With 60 px per hour, 15 buffer minutes are
                                    // 15 px; if the card starts at 5 px, the buffer runs from 0
                                    // with a height of 5.
                                    var bufHeight = (appt.BufferBefore / 60.0) * hourHeight;
                                    var bufTop = Math.Max(0, topPos - bufHeight);
                                    PlaceBuffer(appt.BeforeBuffer, bufTop, topPos - bufTop, leftPos, panelWidth);
                                }
                                if (appt.AfterBuffer != null)
                                {
                                    var bufHeight = (appt.BufferAfter / 60.0) * hourHeight;
                                    // The after-buffer starts at the card's drawn bottom edge, so
                                    // it follows the 20 px minimum height rather than the real end
                                    // time.
                                    PlaceBuffer(appt.AfterBuffer, topPos + apptHeight, bufHeight, leftPos, panelWidth);
                                }
                            }
                        }
                    }
                }
            }

            // Card geometry may have changed the grid, so the now line is positioned again as
            // well.
            UpdateNowIndicator();
        }

        /// <summary>
        /// Positions the current-time badge and the line across the whole week. It also shows a
        /// line and dot on today's column, but only when today falls within the visible days of the
        /// displayed week. The overlay is hidden outside practice hours.
        /// </summary>
        private void UpdateNowIndicator()
        {
            if (NowIndicatorCanvas == null || TimeGrid == null || TimeGrid.ActualWidth <= 60 || TimeGrid.ActualHeight <= 0)
                return;

            int totalHours = ViewModel.EndHour - ViewModel.StartHour;
            if (totalHours <= 0) totalHours = 12;

            var now = DateTime.Now;
            var currentHour = now.TimeOfDay.TotalHours;
            if (currentHour < ViewModel.StartHour || currentHour > ViewModel.EndHour)
            {
                NowIndicatorCanvas.Visibility = Visibility.Collapsed;
                return;
            }

            double hourHeight = TimeGrid.ActualHeight / totalHours;
            // With StartHour 8, EndHour 20 and a 720 px grid, 13:30 gives 5.5 hours from the top
            // times 60 px, so the line is at Y = 330.
            double nowY = (currentHour - ViewModel.StartHour) * hourHeight;
            double hourColWidth = 60.0;
            double dayColsWidth = Math.Max(0, TimeGrid.ActualWidth - hourColWidth);
            int visibleDays = ViewModel.ShowWeekends ? 7 : 5;
            double columnWidth = visibleDays > 0 ? dayColsWidth / visibleDays : 0;

            NowIndicatorCanvas.Visibility = Visibility.Visible;
            NowTimeText.Text = now.ToString("HH:mm");
            Canvas.SetLeft(NowTimeBadge, 4);
            // The badge is centred on the line by moving it up 9 px, but never above the top of
            // the canvas.
            Canvas.SetTop(NowTimeBadge, Math.Max(0, nowY - 9));

            NowFullWeekLine.Width = dayColsWidth;
            Canvas.SetLeft(NowFullWeekLine, hourColWidth);
            Canvas.SetTop(NowFullWeekLine, nowY);

            var monday = ViewModel.CurrentWeekDate.AddDays(-(((int)ViewModel.CurrentWeekDate.DayOfWeek + 6) % 7)).Date;
            // Days between the displayed week's Monday and today. A negative value or one past the
            // visible days means today is not on screen.
            var dayOffset = (DateTime.Today - monday).Days;
            if (dayOffset >= 0 && dayOffset < visibleDays && columnWidth > 0)
            {
                double todayLeft = hourColWidth + dayOffset * columnWidth;
                NowTodayLine.Visibility = Visibility.Visible;
                NowTodayLine.Width = Math.Max(0, columnWidth);
                Canvas.SetLeft(NowTodayLine, todayLeft);
                Canvas.SetTop(NowTodayLine, nowY - 1);

                NowTodayDot.Visibility = Visibility.Visible;
                Canvas.SetLeft(NowTodayDot, todayLeft - 4);
                Canvas.SetTop(NowTodayDot, nowY - 4);
            }
            else
            {
                NowTodayLine.Visibility = Visibility.Collapsed;
                NowTodayDot.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Scrolls the week view so the current time sits in the middle of the viewport. Outside
        /// practice hours it aims at three hours after StartHour, capped at EndHour. With hours 8
        /// to 20 at 60 px per hour that target is 180 px; with a 500 px viewport the offset is
        /// max(0, 180 - 250) = 0.
        /// </summary>
        private void ScrollWeekToCurrentTime()
        {
            if (WeekScrollViewer == null || TimeGrid == null)
                return;

            int totalHours = ViewModel.EndHour - ViewModel.StartHour;
            if (totalHours <= 0) totalHours = 12;
            // Before layout, the view model's TimeGridHeight is used, then 720 px as a last
            // fallback, so a scroll requested early still lands near the right hour.
            double h = TimeGrid.ActualHeight > 0 ? TimeGrid.ActualHeight : ViewModel.TimeGridHeight;
            if (h <= 0) h = 720d;
            double hourHeight = h / totalHours;
            double currentHour = DateTime.Now.TimeOfDay.TotalHours;
            double targetY;
            if (currentHour >= ViewModel.StartHour && currentHour <= ViewModel.EndHour)
                targetY = (currentHour - ViewModel.StartHour) * hourHeight;
            else
                targetY = Math.Min(ViewModel.EndHour, ViewModel.StartHour + 3) * hourHeight - ViewModel.StartHour * hourHeight;

            // Falls back to the scroll viewer's own height, then to 500 px, when the viewport is
            // not measured yet.
            double viewport = WeekScrollViewer.ViewportHeight > 0 ? WeekScrollViewer.ViewportHeight : WeekScrollViewer.ActualHeight;
            if (viewport <= 0) viewport = 500d;
            double targetOffset = Math.Max(0, targetY - viewport / 2d);
            WeekScrollViewer.ScrollToVerticalOffset(targetOffset);
        }

        /// <summary>
        /// Sets a buffer block's margin and size; a negative height or width becomes zero.
        /// </summary>
        private static void PlaceBuffer(BufferDisplayModel buffer, double top, double height, double left, double width)
        {
            buffer.WeekViewMargin = new Thickness(left, top, 0, 0);
            buffer.WeekViewHeight = Math.Max(0, height);
            buffer.WeekViewWidth = Math.Max(0, width);
        }

        /// <summary>
        /// Like LogicalTreeHelper.GetParent but handles ContentElements (runs, spans, inlines)
        /// that would otherwise throw "Visual objects are attached to Visual trees..."
        /// </summary>
        private static DependencyObject? GetSafeParent(DependencyObject? child)
        {
            if (child == null)
                return null;

            // For content elements, the content host is tried first, then the logical parent of a
            // FrameworkContentElement, then the logical tree.
            if (child is ContentElement ce)
            {
                var ceParent = ContentOperations.GetParent(ce);
                if (ceParent != null)
                    return ceParent;
                if (ce is FrameworkContentElement fce)
                    return fce.Parent;
                return LogicalTreeHelper.GetParent(ce);
            }

            // Visuals are walked through the visual tree, so elements inside control templates
            // reach their templated parents.
            if (child is Visual || child is System.Windows.Media.Media3D.Visual3D)
                return VisualTreeHelper.GetParent(child);

            return LogicalTreeHelper.GetParent(child);
        }

        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject? parentObject = GetSafeParent(child);

            while (parentObject != null)
            {
                if (parentObject is T parent)
                {
                    return parent;
                }
                parentObject = GetSafeParent(parentObject);
            }
            return null;
        }

        /// <summary>
        /// The walk includes the starting element itself and steps through both visual and content
        /// parents, so a text run inside a control counts as a descendant of that control. A null
        /// ancestor never matches.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject? child, DependencyObject? ancestor)
        {
            var current = child;
            while (current != null)
            {
                if (current == ancestor)
                    return true;
                current = GetSafeParent(current);
            }
            return false;
        }

        /// <summary>
        /// Returns the presentation source of the nearest Visual in the parent chain. Text runs,
        /// which are not Visuals, are resolved through the element that hosts them.
        /// </summary>
        private static PresentationSource? GetPresentationSource(DependencyObject? obj)
        {
            var current = obj;
            while (current != null)
            {
                if (current is Visual visual)
                {
                    return PresentationSource.FromVisual(visual);
                }
                current = GetSafeParent(current);
            }
            return null;
        }   
        
    }
}
