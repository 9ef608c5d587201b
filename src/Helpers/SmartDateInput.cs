/*
 * Adds typed-date input and a custom calendar popover to every WPF DatePicker in the application
 * through process-wide class handlers. Text typed into a picker's text box is parsed by a lenient
 * parser that accepts compact digit forms and several separators. It is committed on Enter, Tab,
 * focus loss, clicks outside the picker, or when the popover opens, and the result is always
 * written back as dd.MM.yyyy. The built-in calendar drop-down is closed as soon as it opens and
 * replaced by a popup built in code, which has quick-pick buttons, a month grid and a year/month
 * chooser. A static field allows only one such popup at a time, and Register must run once before
 * any of this takes effect.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PraxismanagerV2.Helpers
{
    /// <summary>
    /// Holds only static state and is wired in through Register, so every DatePicker and every
    /// TextBox inside one is affected without any per-control setup.
    /// </summary>
    public static class SmartDateInput
    {
        /// <summary>
        /// Guards Register, because class handlers cannot be removed and a second registration
        /// would run every handler twice.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Popover that is currently open, if any. It is used to close an older popover before a
        /// new one opens and is cleared when that popover closes.
        /// </summary>
        private static Popup? _activePopup;
        /// <summary>
        /// German culture used only for the month-and-year heading in the popover.
        /// </summary>
        private static readonly CultureInfo DeCulture = new CultureInfo("de-DE");

        /// <summary>
        /// Installs the display-format override and all class handlers. It should run once at
        /// startup, before pickers are loaded, because pickers that are already loaded do not get
        /// the Loaded-time setup.
        /// </summary>
        public static void Register()
        {
            // Repeated calls return here without doing anything.
            if (_registered) return;
            _registered = true;

            // Nur Anzeige-Format auf Short erzwingen (die Bindung SelectedDate->ViewModel
            // bleibt komplett unberührt).
            try
            {
                // When the override is accepted, its coerce callback turns any SelectedDateFormat
                // value into Short. The empty catch swallows any exception from the override so
                // that the handler registration below still runs.
                DatePicker.SelectedDateFormatProperty.OverrideMetadata(typeof(DatePicker),
                    new FrameworkPropertyMetadata(DatePickerFormat.Short, FrameworkPropertyMetadataOptions.None,
                        null, (_, _) => DatePickerFormat.Short));
            }
            catch { }

            // handledEventsToo on every registration means these handlers also run when the picker
            // template or another handler has already marked the event handled. Both lost-focus
            // variants route to the same commit, which can therefore run more than once for a
            // single focus change.
            EventManager.RegisterClassHandler(typeof(DatePicker), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnPickerLoaded), handledEventsToo: true);
            EventManager.RegisterClassHandler(typeof(DatePicker), DatePicker.SelectedDateChangedEvent, new EventHandler<SelectionChangedEventArgs>(OnSelectedDateChanged), handledEventsToo: true);
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnTextBoxGotFocus), handledEventsToo: true);
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewLostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnTextBoxPreviewLostFocus), handledEventsToo: true);
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnTextBoxPreviewLostFocus), handledEventsToo: true);
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.LostFocusEvent, new RoutedEventHandler(OnTextBoxLostRoutedFocus), handledEventsToo: true);
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnTextBoxPreviewKeyDown), handledEventsToo: true);
            // Klicks auf das Kalender-Popup ziehen den Fokus weg, BEVOR Click feuert → Text-Commit holen
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(OnWindowPreviewMouseDown), handledEventsToo: true);
            // Der Kalender-Button (NdCalendarOpenButton) hat ein eigenes Handling — wir ersetzen ihn nur.
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Primitives.ButtonBase), System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnAnyButtonClick), handledEventsToo: true);
        }

        /// <summary>
        /// Commits typed text when the mouse goes down anywhere in a window while a picker's text
        /// box has keyboard focus. Because this is the tunnelling preview, the commit happens
        /// before the clicked control reacts.
        /// </summary>
        private static void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a focused TextBox that sits inside a DatePicker is of interest. Every other
            // focus owner is ignored.
            if (Keyboard.FocusedElement is TextBox fc)
            {
                var owner = FindParentDatePicker(fc);
                // If the click lands inside the same picker, for example on its open button, this
                // handler does nothing and that button's own handler commits instead.
                if (owner != null)
                {
                    // Klick innerhalb desselben Pickers (z.B. Öffnen-Button) → kein Kommit hier
                    if (e.OriginalSource is DependencyObject ds && FindParentDatePicker(ds) == owner) return;
                    CommitSmartText(owner, fc);
                }
            }
        }

        /// <summary>
        /// Bubbling LostFocus path, routed to the same commit as the keyboard-focus events.
        /// </summary>
        private static void OnTextBoxLostRoutedFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                var dp = FindParentDatePicker(tb);
                if (dp != null) CommitSmartText(dp, tb);
            }
        }

        /// <summary>
        /// Selects all text whenever a picker's text box gains keyboard focus, so the next
        /// keystroke replaces the whole date.
        /// </summary>
        private static void OnTextBoxGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The selection is queued at Input priority so that it runs after WPF finishes placing
            // the caret for the click or focus change. Otherwise the caret placement would undo
            // the selection.
            if (sender is TextBox tb && FindParentDatePicker(tb) != null)
            {
                // Nachdem WPF fertig ist die Caret-Position fürs Feld zu setzen → dann alles markieren
                tb.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tb.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Per-instance setup that runs on every Loaded event, which can happen many times when a
        /// picker leaves and re-enters the visual tree.
        /// </summary>
        private static void OnPickerLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DatePicker dp) return;

            // The display format is set on each instance as well, in addition to the metadata
            // override in Register.
            dp.SelectedDateFormat = DatePickerFormat.Short;
            // Removing the handler before adding it keeps exactly one subscription, however many
            // times Loaded fires.
            dp.DateValidationError -= OnDateValidationError;
            dp.DateValidationError += OnDateValidationError;
            dp.CalendarOpened -= OnCalendarOpened;
            dp.CalendarOpened += OnCalendarOpened;

            // Applies the template first so that PART_TextBox can be found by FormatPickerTextBox.
            dp.ApplyTemplate();
            FormatPickerTextBox(dp);
        }

        /// <summary>
        /// Closes the built-in calendar drop-down at once and shows the custom popover in its
        /// place, so whichever way the stock calendar opens, the user sees the popover.
        /// </summary>
        private static void OnCalendarOpened(object sender, RoutedEventArgs e)
        {
            if (sender is not DatePicker dp) return;
            dp.IsDropDownOpen = false;
            OpenSolreToPopover(dp);
        }

        /// <summary>
        /// After any selection change, rewrites the text box as dd.MM.yyyy so the displayed form
        /// stays the same whatever set the date.
        /// </summary>
        private static void OnSelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not DatePicker dp) return;
            dp.SelectedDateFormat = DatePickerFormat.Short;
            FormatPickerTextBox(dp);
        }

        /// <summary>
        /// Runs when the DatePicker's own parser rejects the text. It stops the exception and tries
        /// the lenient parser instead.
        /// </summary>
        private static void OnDateValidationError(object sender, DatePickerDateValidationErrorEventArgs e)
        {
            // This is set before the type check so the exception is suppressed in every case.
            e.ThrowException = false;

            if (sender is not DatePicker dp) return;

            // For a birth-date picker, a two-digit year resolves to the past. For example,
            // "1.2.30" becomes 1930 instead of 2030.
            bool preferPastYear = IsBirthdatePicker(dp);
            if (TryParseDate(e.Text, out DateTime d, preferPastYear))
            {
                ApplyDateToPicker(dp, d);
            }
            else if (dp.SelectedDate.HasValue)
            {
                // If the text cannot be parsed but a date is already selected, the text box shows
                // that date again. If nothing is selected, the typed text stays as it is.
                FormatPickerTextBox(dp);
            }
        }

        /// <summary>
        /// Shared by PreviewLostKeyboardFocus and LostKeyboardFocus. It commits whatever is in the
        /// text box before focus leaves it.
        /// </summary>
        private static void OnTextBoxPreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                var dp = FindParentDatePicker(tb);
                if (dp != null) CommitSmartText(dp, tb);
            }
        }

        /// <summary>
        /// Handles Enter, Return, Tab, Alt+Down and F4 inside a picker's text box. All other keys
        /// pass through untouched.
        /// </summary>
        private static void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb) return;
            var dp = FindParentDatePicker(tb);
            if (dp == null) return;

            // Tab commits but is not marked handled, so focus still moves on. Enter is marked
            // handled, which keeps focus in the field.
            if (e.Key == Key.Enter || e.Key == Key.Return || e.Key == Key.Tab)
            {
                CommitSmartText(dp, tb);
                // Enter springt nie in den nächsten Button — bleibt im Datumsfeld und markiert es.
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    // Selecting everything after Enter lets the user type the next date straight
                    // over the committed one.
                    tb.SelectAll();
                    e.Handled = true;
                }
            }
            else if (((e.Key == Key.System ? e.SystemKey : e.Key) == Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) || e.Key == Key.F4)
            {
                // Alt+Down and F4 open the custom popover instead of the stock drop-down. While
                // Alt is held, WPF reports Key.System and puts the real key in SystemKey, which is
                // why both are checked above.
                CommitSmartText(dp, tb);
                OpenSolreToPopover(dp);
                e.Handled = true;
            }
        }

        /// <summary>
        /// A class handler for every button click in the application, filtered by control name.
        /// Only a button named NdCalendarOpenButton inside a DatePicker is acted on.
        /// </summary>
        private static void OnAnyButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is not ButtonBase btn) return;
            if (btn.Name != "NdCalendarOpenButton") return;
            var dp = FindParentDatePicker(btn);
            // Clicks are ignored when the picker is disabled. Marking the click handled keeps the
            // stock drop-down from opening on top of the popover.
            if (dp != null && dp.IsEnabled)
            {
                // Text that has not been committed yet is committed first, so the popover opens on
                // the typed date.
                if (dp.Template?.FindName("PART_TextBox", dp) is TextBox tb) CommitSmartText(dp, tb);
                OpenSolreToPopover(dp);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Turns the text box content into the picker's SelectedDate. Empty text clears the date,
        /// parseable text sets it, and unparseable text is replaced by the previous date when there
        /// is one.
        /// </summary>
        private static void CommitSmartText(DatePicker dp, TextBox tb)
        {
            string txt = tb.Text?.Trim() ?? string.Empty;
            // Text that is empty or only whitespace clears the selection. UpdateSource pushes the
            // null to the bound property right away instead of waiting for the binding's own
            // trigger.
            if (string.IsNullOrEmpty(txt))
            {
                if (dp.SelectedDate != null)
                {
                    dp.SelectedDate = null;
                    dp.GetBindingExpression(DatePicker.SelectedDateProperty)?.UpdateSource();
                }
                return;
            }

            // A successful parse goes through ApplyDateToPicker, which formats the text and
            // updates the source. For example, "050324" becomes 05.03.2024.
            bool preferPastYear = IsBirthdatePicker(dp);
            if (TryParseDate(txt, out DateTime d, preferPastYear))
            {
                ApplyDateToPicker(dp, d);
            }
            else if (dp.SelectedDate != null)
            {
                // Parsing failed, so the text box shows the last valid date again. If no date was
                // selected, the typed text is left unchanged.
                tb.Text = dp.SelectedDate.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Public entry point, also used by every popover button. It sets text, SelectedDate,
        /// DisplayDate and Text, pushes them to their bindings, and then re-applies the date on a
        /// later dispatcher pass.
        /// </summary>
        public static void ApplyDateToPicker(DatePicker dp, DateTime chosenDate)
        {
            // The time part is dropped, so the bound value is always at midnight. The text is
            // always dd.MM.yyyy with the invariant culture, for example 7 March 2024 becomes
            // "07.03.2024".
            DateTime cleanDate = chosenDate.Date;
            string formatted = cleanDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

            // The format is forced to Short here as well.
            dp.SelectedDateFormat = DatePickerFormat.Short;

            // Textfeld SOFORT synchron setzen, sonst springt es mit dem alten Datum zurück
            if (dp.Template?.FindName("PART_TextBox", dp) is TextBox tb)
            {
                // The text box is updated before SelectedDate changes so the picker does not read
                // the old text back and revert the date. It is written only when it differs, which
                // avoids extra TextChanged events.
                if (tb.Text != formatted) tb.Text = formatted;
            }

            // Auch die DatePicker.Text-Eigenschaft direkt setzen (hält das Anzeigefeld).
            dp.SelectedDate = cleanDate;
            // DisplayDate moves the stock calendar to the chosen month as well.
            dp.DisplayDate = cleanDate;
            dp.Text = formatted;

            // Both bindings are pushed explicitly, so the source sees the new value even when
            // UpdateSourceTrigger is not PropertyChanged.
            dp.GetBindingExpression(DatePicker.SelectedDateProperty)?.UpdateSource();
            (dp.GetBindingExpression(DatePicker.TextProperty))?.UpdateSource();

            // SelectedDateChanged feuert später (asynchron) — wir legen das Datum richtig drüber
            dp.Dispatcher.BeginInvoke(new Action(() =>
            {
                // This runs at Background priority, after queued work such as the picker's own
                // text handling. If that work replaced the date or the text, this puts the chosen
                // values back and pushes them to the source again.
                if (dp.SelectedDate != cleanDate)
                    dp.SelectedDate = cleanDate;

                if (dp.Template?.FindName("PART_TextBox", dp) is TextBox tb2)
                {
                    if (tb2.Text != formatted) tb2.Text = formatted;
                }

                dp.GetBindingExpression(DatePicker.SelectedDateProperty)?.UpdateSource();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Rewrites the text box from SelectedDate. It does nothing when the template has no
        /// PART_TextBox yet.
        /// </summary>
        private static void FormatPickerTextBox(DatePicker dp)
        {
            if (dp.Template?.FindName("PART_TextBox", dp) is not TextBox tb) return;

            // When no date is selected, the text is left as it is, so a partly typed entry is not
            // wiped.
            if (dp.SelectedDate != null)
            {
                string fmt = dp.SelectedDate.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                if (tb.Text != fmt) tb.Text = fmt;
            }
        }

        /// <summary>
        /// Decides whether two-digit years should resolve to the past. The check is
        /// case-insensitive on the picker's Tag and on the path of its SelectedDate binding.
        /// </summary>
        private static bool IsBirthdatePicker(DatePicker dp)
        {
            // A string Tag containing "Birth" is enough, so XAML can mark a picker without any
            // binding.
            if (dp.Tag is string tag && tag.IndexOf("Birth", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // GetBinding returns only a plain Binding, so a picker bound with another binding type
            // falls through to false. A path such as "Patient.DateOfBirth" matches "Birth" and
            // returns true.
            string? path = System.Windows.Data.BindingOperations.GetBinding(dp, DatePicker.SelectedDateProperty)?.Path?.Path;
            return path != null &&
                   (path.IndexOf("Birth", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    path.IndexOf("Geburt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    path.IndexOf("Dob", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Walks up from an element to the nearest DatePicker and returns the element itself if it
        /// is one. It returns null when none is found.
        /// </summary>
        private static DatePicker? FindParentDatePicker(DependencyObject child)
        {
            DependencyObject? parent = child;
            while (parent != null)
            {
                if (parent is DatePicker dp) return dp;
                // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements
                // climb the logical tree only. A visual element without a visual parent, such as
                // the root of a popup, falls back to its logical parent.
                parent = (parent is Visual || parent is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(parent) ?? LogicalTreeHelper.GetParent(parent)
                    : LogicalTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Lenient day-month-year parser. It accepts separated parts ("5.3", "05/03/24",
        /// "5-3-2024") or pure digit strings of length 3, 4, 6 or 8, and requires a year from 1900
        /// to 2100 and a real calendar day.
        /// </summary>
        public static bool TryParseDate(string input, out DateTime result, bool preferPastForTwoDigitYear = false)
        {
            result = default;
            if (string.IsNullOrWhiteSpace(input)) return false;

            string s = input.Trim();
            // The year defaults to the current year, so forms without a year, such as "5.3" or
            // "0503", land in this year.
            int day = 0, month = 0, year = DateTime.Today.Year;

            // Dot, slash, hyphen, space and comma all separate parts, and empty entries are
            // removed. Because the hyphen is a separator, a part can never be negative. Parts
            // after the third are ignored.
            string[] parts = s.Split(new[] { '.', '/', '-', ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                // The first part is always the day and the second the month. The validity of the
                // values is checked further down.
                if (!int.TryParse(parts[0], out day) || !int.TryParse(parts[1], out month))
                    return false;

                if (parts.Length >= 3)
                {
                    if (!int.TryParse(parts[2], out year)) return false;
                    // Years below 100 are expanded, so "1.2.24" gets a full year, while a
                    // three-digit year like 999 stays as it is and then fails the range check.
                    if (year < 100) year = ExpandTwoDigitYear(year, preferPastForTwoDigitYear);
                }
            }
            else
            {
                // Without separators, only pure digit strings are accepted. A length that is not
                // listed below returns false.
                if (!s.All(char.IsDigit)) return false;

                switch (s.Length)
                {
                    // Three digits are ambiguous. "112" reads month 12 after day 1, giving 1.12.
                    // "123" has 23 as a month, which is invalid, so it becomes day 12 and month 3.
                    case 3:
                        int d3 = int.Parse(s.Substring(0, 1));
                        int m3 = int.Parse(s.Substring(1, 2));
                        if (m3 >= 1 && m3 <= 12) { day = d3; month = m3; }
                        else { day = int.Parse(s.Substring(0, 2)); month = int.Parse(s.Substring(2, 1)); }
                        break;
                    // DDMM, where "1503" means 15.03 of the current year.
                    case 4:
                        day = int.Parse(s.Substring(0, 2));
                        month = int.Parse(s.Substring(2, 2));
                        break;
                    // DDMMYY, where the two-digit year goes through ExpandTwoDigitYear.
                    case 6:
                        day = int.Parse(s.Substring(0, 2));
                        month = int.Parse(s.Substring(2, 2));
                        year = ExpandTwoDigitYear(int.Parse(s.Substring(4, 2)), preferPastForTwoDigitYear);
                        break;
                    // DDMMYYYY, where "05032024" means 05.03.2024.
                    case 8:
                        day = int.Parse(s.Substring(0, 2));
                        month = int.Parse(s.Substring(2, 2));
                        year = int.Parse(s.Substring(4, 4));
                        break;
                    // Five, seven and all other lengths are rejected.
                    default:
                        return false;
                }
            }

            // The range check must come before DaysInMonth, which throws for a month outside 1 to
            // 12. "31.2" fails on the day count that follows.
            if (year < 1900 || year > 2100 || month < 1 || month > 12 || day < 1) return false;
            int daysInMonth = DateTime.DaysInMonth(year, month);
            if (day > daysInMonth) return false;

            // The catch turns any remaining constructor exception into false, so callers only ever
            // see a bool.
            try
            {
                result = new DateTime(year, month, day);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Expands a two-digit year to a full year relative to today.
        /// </summary>
        private static int ExpandTwoDigitYear(int yy, bool preferPast)
        {
            // For example, in 2025 the current short year is 25.
            int currentShortYear = DateTime.Today.Year % 100;
            if (preferPast)
                return yy <= currentShortYear ? 2000 + yy : 1900 + yy;

            // Without preferPast, the window reaches ten years ahead. In 2025 the pivot is 35, so
            // 30 gives 2030 and 40 gives 1940. The modulo wraps the pivot, so in 2095 it is 5.
            // With preferPast in 2025, 25 gives 2025 and 26 gives 1926.
            int pivot = (currentShortYear + 10) % 100;
            return yy <= pivot ? 2000 + yy : 1900 + yy;
        }

        /// <summary>
        /// Builds and opens the custom calendar popover under the picker. The view state (month,
        /// year, mode and year page) lives in locals captured by the nested renderer and the click
        /// handlers.
        /// </summary>
        private static void OpenSolreToPopover(DatePicker dp)
        {
            // Only one popover is open at a time. A previous one is closed before the new one is
            // built.
            if (_activePopup != null)
            {
                _activePopup.IsOpen = false;
                _activePopup = null;
            }

            // The palette follows the current theme reported by Wpf.Ui's ApplicationThemeManager
            // and is picked once, when the popover opens.
            bool isDark = Wpf.Ui.Appearance.ApplicationThemeManager.GetAppTheme() == Wpf.Ui.Appearance.ApplicationTheme.Dark;

            var surfaceColor = BrushFromHex(isDark ? "#1B1F1D" : "#FFFFFF");
            var borderColor = BrushFromHex(isDark ? "#38443D" : "#CBD5E1");
            var textPrimary = BrushFromHex(isDark ? "#F3F4F6" : "#1E293B");
            var textSecondary = BrushFromHex(isDark ? "#9CA3AF" : "#64748B");
            var textMuted = BrushFromHex(isDark ? "#4B5563" : "#CBD5E1");
            var chipBg = BrushFromHex(isDark ? "#252B28" : "#F1F5F9");
            var hoverBg = BrushFromHex(isDark ? "#323A36" : "#E2E8F0");
            var dividerBrush = BrushFromHex(isDark ? "#22FFFFFF" : "#E2E8F0");

            Brush accentGreenText;
            Brush todayChipBg;
            SolidColorBrush todayChipBorder;
            Brush ndGreenGrad;
            int displayYear;
            int displayMonth;
            bool isYearMonthMode;
            int yearPageStart;
            TextBlock headerLabelText;
            Path headerChevron;
            Border bodyHost;

            // Application resources take precedence for the accent, tint and gradient brushes. The
            // built-in values are used only when a key is missing or does not hold a Brush.
            if (Application.Current?.Resources["NdAccentBrush"] is Brush appAccent)
            {
                accentGreenText = appAccent;
            }
            else
            {
                accentGreenText = BrushFromHex(isDark ? "#66BB6A" : "#2E7D32");
            }

            if (Application.Current?.Resources["NdAccentTintBrush"] is Brush appTint)
            {
                todayChipBg = appTint;
            }
            else
            {
                todayChipBg = BrushFromHex(isDark ? "#264CAF50" : "#1F4CAF50");
            }

            // The today-chip border uses the RGB of the first SolidColorBrush found among the
            // resource keys, with alpha fixed at 136 of 255, so it is a translucent version of the
            // accent.
            var accentColor = (Application.Current?.Resources["NdAccentPrimaryBrush"] as SolidColorBrush)?.Color
                             ?? (Application.Current?.Resources["NdAccentBrush"] as SolidColorBrush)?.Color
                             ?? ColorFromHex("#4CAF50");
            // Brushes are frozen because they are shared by many cells and never change.
            todayChipBorder = new SolidColorBrush(Color.FromArgb(136, accentColor.R, accentColor.G, accentColor.B));
            todayChipBorder.Freeze();

            // The gradient is used for the selected day and for the current year or month button.
            if (Application.Current?.Resources["NdGreenGradient"] is Brush appGreenGrad)
            {
                ndGreenGrad = appGreenGrad;
            }
            else
            {
                var gradBrush = new LinearGradientBrush(ColorFromHex("#4CAF50"), ColorFromHex("#2E7D32"), new Point(0, 0), new Point(1, 1));
                gradBrush.Freeze();
                ndGreenGrad = gradBrush;
            }

            // The view opens on the selected month, or on the current month when nothing is
            // selected.
            displayYear = (dp.SelectedDate ?? DateTime.Today).Year;
            displayMonth = (dp.SelectedDate ?? DateTime.Today).Month;
            isYearMonthMode = false;
            // Year pages start seven years before the displayed year. For 2025 this gives 2018 to
            // 2029. The header click recomputes this value with clamping before year mode is
            // shown.
            yearPageStart = displayYear - 7;

            // StaysOpen false closes the popover when the user clicks outside it.
            // AllowsTransparency is needed for the rounded corners and the shadow.
            var popup = new Popup
            {
                PlacementTarget = dp,
                Placement = PlacementMode.Bottom,
                VerticalOffset = 2,
                HorizontalOffset = -8,
                AllowsTransparency = true,
                StaysOpen = false,
                PopupAnimation = PopupAnimation.Fade
            };

            // The margin leaves room for the drop shadow, which would otherwise be clipped at the
            // popup edge.
            var shadowWrapper = new Grid
            {
                Margin = new Thickness(8)
            };

            // The width is fixed so the seven-column day grid and the four-column year and month
            // grids keep the same size.
            var mainBorder = new Border
            {
                Width = 288,
                Background = surfaceColor,
                BorderBrush = borderColor,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 18,
                    ShadowDepth = 4,
                    Direction = 270,
                    Opacity = isDark ? 0.55 : 0.22,
                    Color = Colors.Black
                }
            };

            var rootPanel = new StackPanel();

            // 1. Quick-Action Tray
            var quickRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // Four columns of equal width for the quick-pick buttons.
            quickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            quickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            quickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            quickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Each quick-pick button closes the popover and applies a date relative to today:
            // yesterday, today, tomorrow and one week ahead.
            var btnYesterday = CreatePillButton("Gestern", chipBg, hoverBg, Brushes.Transparent, textPrimary, false);
            btnYesterday.Margin = new Thickness(0, 0, 4, 0);
            btnYesterday.Click += (_, __) => { popup.IsOpen = false; ApplyDateToPicker(dp, DateTime.Today.AddDays(-1)); };
            Grid.SetColumn(btnYesterday, 0);

            // The Today chip uses the accent tint, border and text, so it stands out from the
            // other three.
            var btnToday = CreatePillButton("Heute", todayChipBg, hoverBg, todayChipBorder, accentGreenText, true);
            btnToday.Margin = new Thickness(2, 0, 2, 0);
            btnToday.Click += (_, __) => { popup.IsOpen = false; ApplyDateToPicker(dp, DateTime.Today); };
            Grid.SetColumn(btnToday, 1);

            var btnTomorrow = CreatePillButton("Morgen", chipBg, hoverBg, Brushes.Transparent, textPrimary, false);
            btnTomorrow.Margin = new Thickness(2, 0, 2, 0);
            btnTomorrow.Click += (_, __) => { popup.IsOpen = false; ApplyDateToPicker(dp, DateTime.Today.AddDays(1)); };
            Grid.SetColumn(btnTomorrow, 2);

            var btnPlus7 = CreatePillButton("+1 Wo.", chipBg, hoverBg, Brushes.Transparent, textPrimary, false);
            btnPlus7.Margin = new Thickness(4, 0, 0, 0);
            btnPlus7.Click += (_, __) => { popup.IsOpen = false; ApplyDateToPicker(dp, DateTime.Today.AddDays(7)); };
            Grid.SetColumn(btnPlus7, 3);

            quickRow.Children.Add(btnYesterday);
            quickRow.Children.Add(btnToday);
            quickRow.Children.Add(btnTomorrow);
            quickRow.Children.Add(btnPlus7);
            rootPanel.Children.Add(quickRow);

            // A one-pixel divider between the quick-pick row and the calendar.
            rootPanel.Children.Add(new Border { Height = 1, Background = dividerBrush, Margin = new Thickness(0, 0, 0, 8) });

            // 2. Navigation Header Grid (Heading + Navigation Buttons)
            var headerRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The text and chevron are kept in variables because RenderPopupBody rewrites them for
            // each mode.
            headerLabelText = new TextBlock
            {
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = textPrimary,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The chevron points down in day mode and is flipped to point up in year/month mode.
            headerChevron = new Path
            {
                Data = Geometry.Parse("M 1,3 L 5,7 L 9,3"),
                Stroke = accentGreenText,
                StrokeThickness = 2.0,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 10,
                Height = 10,
                Margin = new Thickness(6, 2, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            // Clicking the header switches between the day grid and the year/month chooser.
            var headerLabelCard = CreateSurfaceButton(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { headerLabelText, headerChevron }
            }, Brushes.Transparent, hoverBg, new CornerRadius(6), new Thickness(8, 5, 8, 5));
            headerLabelCard.HorizontalAlignment = HorizontalAlignment.Left;
            headerLabelCard.ToolTip = "Klicken für schnellen Jahres- & Monatswechsel";
            Grid.SetColumn(headerLabelCard, 0);

            var navButtonsPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // Left and right arrows. In day mode they step one month and in year mode one page of
            // twelve years.
            var btnLeftNav = CreateNavIconButton("M 6,1 L 1,6 L 6,11", hoverBg, textSecondary);
            btnLeftNav.Margin = new Thickness(0, 0, 4, 0);
            var btnRightNav = CreateNavIconButton("M 1,1 L 6,6 L 1,11", hoverBg, textSecondary);

            navButtonsPanel.Children.Add(btnLeftNav);
            navButtonsPanel.Children.Add(btnRightNav);
            Grid.SetColumn(navButtonsPanel, 1);

            headerRow.Children.Add(headerLabelCard);
            headerRow.Children.Add(navButtonsPanel);
            rootPanel.Children.Add(headerRow);

            // 3. Body Host Panel
            bodyHost = new Border { Background = Brushes.Transparent };
            rootPanel.Children.Add(bodyHost);

            // Rebuilds the body for the current mode and state and replaces bodyHost's child.
            // Every navigation handler changes the captured state and then calls this again.
            void RenderPopupBody()
            {
                string monthHeader = new DateTime(displayYear, displayMonth, 1).ToString("MMMM yyyy", DeCulture);
                // The first character is made upper case with the German culture, so the heading
                // always starts with a capital.
                monthHeader = char.ToUpper(monthHeader[0], DeCulture) + monthHeader.Substring(1);

                // Day mode shows a seven-column grid starting on Monday, and it returns early. The
                // code after this block builds year/month mode.
                if (!isYearMonthMode)
                {
                    headerLabelText.Text = monthHeader;
                    headerChevron.Data = Geometry.Parse("M 1,3 L 5,7 L 9,3");

                    var dayPanel = new StackPanel { Background = Brushes.Transparent };
                    var weekdayRow = new UniformGrid { Columns = 7, Margin = new Thickness(0, 0, 0, 4) };
                    foreach (string weekday in new[] { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" })
                    {
                        weekdayRow.Children.Add(new TextBlock
                        {
                            Text = weekday,
                            FontSize = 11.5,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = textSecondary,
                            HorizontalAlignment = HorizontalAlignment.Center
                        });
                    }
                    dayPanel.Children.Add(weekdayRow);

                    var dayGrid = new UniformGrid { Rows = 6, Columns = 7 };
                    var firstOfMonth = new DateTime(displayYear, displayMonth, 1);
                    // DayOfWeek counts from Sunday as 0, and shifting by 6 modulo 7 gives 0 for
                    // Monday and 6 for Sunday. If the first of the month is a Wednesday (3), then
                    // (3+6)%7 gives 2, so two days from the previous month come first.
                    int leadingDays = ((int)firstOfMonth.DayOfWeek + 6) % 7;
                    var gridStart = firstOfMonth.AddDays(-leadingDays);
                    // There are always 42 cells, six rows of seven, enough for any month. Days
                    // outside the displayed month are drawn in the muted colour.
                    for (int i = 0; i < 42; i++)
                    {
                        DateTime day = gridStart.AddDays(i);
                        bool inMonth = day.Month == displayMonth && day.Year == displayYear;
                        // If a day is both selected and today, the selected style wins because it
                        // is checked first in each choice below.
                        bool isSelected = dp.SelectedDate.HasValue && day.Date == dp.SelectedDate.Value.Date;
                        bool isToday = day.Date == DateTime.Today;

                        Brush cellBg = isSelected ? ndGreenGrad : isToday ? todayChipBg : Brushes.Transparent;
                        Brush cellBorder = isSelected ? Brushes.Transparent : isToday ? todayChipBorder : Brushes.Transparent;
                        Brush cellFg = isSelected ? Brushes.White : isToday ? accentGreenText : inMonth ? textPrimary : textMuted;

                        // A selected cell uses the gradient as its hover background too, so
                        // hovering does not hide the selection.
                        var cell = CreateCellButton(day.Day.ToString(CultureInfo.InvariantCulture), cellBg, isSelected ? ndGreenGrad : hoverBg, cellBorder, cellFg, isSelected || isToday);
                        cell.Height = 31;
                        cell.Margin = new Thickness(1.5);
                        // Clicking a day, including a day from a neighbouring month, closes the
                        // popover and applies that date.
                        cell.Click += (_, __) => { popup.IsOpen = false; ApplyDateToPicker(dp, day); };
                        dayGrid.Children.Add(cell);
                    }
                    dayPanel.Children.Add(dayGrid);

                    // The mouse wheel changes the month. Scrolling down (negative Delta) shows the
                    // next month, and the event is marked handled so nothing behind the popover
                    // scrolls.
                    dayPanel.PreviewMouseWheel += (_, we) =>
                    {
                        we.Handled = true;
                        // Stepping from the first of the month keeps AddMonths from clamping a day
                        // and rolls the year over correctly, so January minus one month gives
                        // December of the previous year.
                        var shifted = new DateTime(displayYear, displayMonth, 1).AddMonths(we.Delta < 0 ? 1 : -1);
                        displayYear = shifted.Year;
                        displayMonth = shifted.Month;
                        RenderPopupBody();
                    };
                    bodyHost.Child = dayPanel;
                    return;
                }

                // In year/month mode, the header shows the twelve-year page, for example "2018 –
                // 2029".
                headerLabelText.Text = $"{yearPageStart} – {yearPageStart + 11}";
                headerChevron.Data = Geometry.Parse("M 1,7 L 5,3 L 9,7");

                var yearMonthPanel = new StackPanel { Background = Brushes.Transparent };
                yearMonthPanel.Children.Add(new TextBlock
                {
                    Text = "Jahr wählen (Mausrad oder ‹ › zum Blättern):",
                    FontSize = 11,
                    Foreground = textSecondary,
                    Margin = new Thickness(2, 0, 0, 4)
                });

                // Twelve years in three rows of four. The displayed year is highlighted.
                var yearGrid = new UniformGrid { Rows = 3, Columns = 4, Margin = new Thickness(0, 0, 0, 8) };
                for (int i = 0; i < 12; i++)
                {
                    // Picking a year only changes displayYear and stays in year/month mode so a
                    // month can be chosen next.
                    int year = yearPageStart + i;
                    bool isCurrent = year == displayYear;
                    var yearButton = CreateCellButton(year.ToString(CultureInfo.InvariantCulture), isCurrent ? ndGreenGrad : chipBg, isCurrent ? ndGreenGrad : hoverBg, Brushes.Transparent, isCurrent ? Brushes.White : textPrimary, isCurrent);
                    yearButton.Height = 28;
                    yearButton.Margin = new Thickness(2);
                    // Each handler captures its own year from the loop body.
                    yearButton.Click += (_, __) =>
                    {
                        displayYear = year;
                        RenderPopupBody();
                    };
                    yearGrid.Children.Add(yearButton);
                }
                yearMonthPanel.Children.Add(yearGrid);

                yearMonthPanel.Children.Add(new Border { Height = 1, Background = dividerBrush, Margin = new Thickness(0, 0, 0, 6) });
                yearMonthPanel.Children.Add(new TextBlock
                {
                    Text = "Monat wählen:",
                    FontSize = 11,
                    Foreground = textSecondary,
                    Margin = new Thickness(2, 0, 0, 4)
                });

                // Choosing a month sets displayMonth and returns to the day grid for that year and
                // month.
                var monthGrid = new UniformGrid { Rows = 3, Columns = 4 };
                string[] monthNames = { "Jan", "Feb", "Mär", "Apr", "Mai", "Jun", "Jul", "Aug", "Sep", "Okt", "Nov", "Dez" };
                for (int month = 1; month <= 12; month++)
                {
                    int chosenMonth = month;
                    bool isCurrent = chosenMonth == displayMonth;
                    var monthButton = CreateCellButton(monthNames[chosenMonth - 1], isCurrent ? ndGreenGrad : chipBg, isCurrent ? ndGreenGrad : hoverBg, Brushes.Transparent, isCurrent ? Brushes.White : textPrimary, isCurrent);
                    monthButton.Height = 28;
                    monthButton.Margin = new Thickness(2);
                    monthButton.Click += (_, __) =>
                    {
                        displayMonth = chosenMonth;
                        isYearMonthMode = false;
                        RenderPopupBody();
                    };
                    monthGrid.Children.Add(monthButton);
                }
                yearMonthPanel.Children.Add(monthGrid);

                // Here the wheel moves by one row of four years. The start is clamped to 1900 to
                // 2090, so a page never ends later than 2101.
                yearMonthPanel.PreviewMouseWheel += (_, we) =>
                {
                    we.Handled = true;
                    yearPageStart = Math.Clamp(yearPageStart + (we.Delta < 0 ? 4 : -4), 1900, 2090);
                    RenderPopupBody();
                };
                bodyHost.Child = yearMonthPanel;
            }

            // Toggles the mode. Entering year/month mode centres the page on the displayed year
            // again, clamped to the same range.
            headerLabelCard.Click += (_, __) =>
            {
                isYearMonthMode = !isYearMonthMode;
                if (isYearMonthMode)
                {
                    yearPageStart = Math.Clamp(displayYear - 7, 1900, 2090);
                }
                RenderPopupBody();
            };

            // In day mode this steps back one month. In year mode it moves back one page of
            // twelve, within the clamp.
            btnLeftNav.Click += (_, __) =>
            {
                if (!isYearMonthMode)
                {
                    var prev = new DateTime(displayYear, displayMonth, 1).AddMonths(-1);
                    displayYear = prev.Year;
                    displayMonth = prev.Month;
                }
                else
                {
                    yearPageStart = Math.Clamp(yearPageStart - 12, 1900, 2090);
                }
                RenderPopupBody();
            };

            // The mirror of the left arrow: one month forward, or one page of twelve years
            // forward.
            btnRightNav.Click += (_, __) =>
            {
                if (!isYearMonthMode)
                {
                    var next = new DateTime(displayYear, displayMonth, 1).AddMonths(1);
                    displayYear = next.Year;
                    displayMonth = next.Month;
                }
                else
                {
                    yearPageStart = Math.Clamp(yearPageStart + 12, 1900, 2090);
                }
                RenderPopupBody();
            };

            // The first render fills the header and body before the popup is shown.
            RenderPopupBody();

            shadowWrapper.Children.Add(mainBorder);
            mainBorder.Child = rootPanel;

            popup.Child = shadowWrapper;
            // Clears the static field only if it still points to this popup, so an older popover
            // closing late does not forget a newer one.
            popup.Closed += (_, __) => { if (_activePopup == popup) _activePopup = null; };
            _activePopup = popup;
            popup.IsOpen = true;
        }

        #region Visual Helper Methods

        /// <summary>
        /// A quick-pick chip: a surface button with bold or medium text and an optional one-pixel
        /// border.
        /// </summary>
        private static Button CreatePillButton(string text, Brush bg, Brush hoverBg, Brush borderBrush, Brush fg, bool isBold)
        {
            var b = CreateSurfaceButton(new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                FontWeight = isBold ? FontWeights.Bold : FontWeights.Medium,
                Foreground = fg,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }, bg, hoverBg, new CornerRadius(6), new Thickness(4, 5, 4, 5));
            b.BorderBrush = borderBrush;
            // The border is dropped only when the caller passes the shared Brushes.Transparent
            // instance. Any other brush, even a transparent one, gets a one-pixel border.
            b.BorderThickness = borderBrush == Brushes.Transparent ? new Thickness(0) : new Thickness(1);
            return b;
        }

        /// <summary>
        /// A day, year or month cell. It has no padding, so the text is centred in the fixed height
        /// that the caller sets.
        /// </summary>
        private static Button CreateCellButton(string text, Brush bg, Brush hoverBg, Brush borderBrush, Brush fg, bool isBold)
        {
            var b = CreateSurfaceButton(new TextBlock
            {
                Text = text,
                FontSize = 12.0,
                FontWeight = isBold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = fg,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }, bg, hoverBg, new CornerRadius(6), new Thickness(0));
            b.BorderBrush = borderBrush;
            // The same reference test against Brushes.Transparent as the chip. Cells with a
            // visible border, such as today, get 1.5 pixels.
            b.BorderThickness = borderBrush == Brushes.Transparent ? new Thickness(0) : new Thickness(1.5);
            return b;
        }

        /// <summary>
        /// A 26 by 26 square button that shows a stroked chevron drawn from the given path data.
        /// </summary>
        private static Button CreateNavIconButton(string pathData, Brush hoverBg, Brush iconStroke)
        {
            var pathIcon = new Path
            {
                Data = Geometry.Parse(pathData),
                Stroke = iconStroke,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 7,
                Height = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var btn = CreateSurfaceButton(pathIcon, Brushes.Transparent, hoverBg, new CornerRadius(6), new Thickness(0));
            btn.Width = 26;
            btn.Height = 26;
            return btn;
        }

        /// <summary>
        /// Creates a button with a ControlTemplate built in code: a rounded Border around a centred
        /// ContentPresenter, with triggers for hover and press.
        /// </summary>
        private static Button CreateSurfaceButton(UIElement content, Brush normalBg, Brush hoverBg, CornerRadius radius, Thickness padding)
        {
            // Focusable is false so clicking popover buttons does not take keyboard focus.
            var btn = new Button
            {
                Content = content,
                Background = normalBg,
                Padding = padding,
                Cursor = Cursors.Hand,
                Focusable = false,
                FocusVisualStyle = null
            };

            // The Border is named BtnBorder so the trigger setters below can target it.
            // Background, border and padding are template-bound to the Button, so callers can set
            // them afterwards, as CreatePillButton does.
            var templateBorder = new FrameworkElementFactory(typeof(Border), "BtnBorder");
            templateBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            templateBorder.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            templateBorder.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            templateBorder.SetValue(Border.CornerRadiusProperty, radius);
            templateBorder.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            templateBorder.SetValue(Border.SnapsToDevicePixelsProperty, true);

            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            templateBorder.AppendChild(contentPresenter);

            var template = new ControlTemplate(typeof(Button)) { VisualTree = templateBorder };

            // Hovering replaces the Border background with the hover brush. The Button's own
            // Background is left unchanged.
            var triggerMouseOver = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            triggerMouseOver.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "BtnBorder"));
            template.Triggers.Add(triggerMouseOver);

            // While pressed, the opacity drops to 0.8 as press feedback.
            var triggerPressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
            triggerPressed.Setters.Add(new Setter(Border.OpacityProperty, 0.8, "BtnBorder"));
            template.Triggers.Add(triggerPressed);

            btn.Template = template;

            return btn;
        }

        /// <summary>
        /// Creates a frozen SolidColorBrush from a hex string, so it cannot be changed and can be
        /// shared.
        /// </summary>
        private static SolidColorBrush BrushFromHex(string hex)
        {
            var b = new SolidColorBrush(ColorFromHex(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// ColorConverter accepts both #RRGGBB and #AARRGGBB, where alpha comes first, and it
        /// throws on a string it cannot parse.
        /// </summary>
        private static Color ColorFromHex(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        #endregion
    }
}
