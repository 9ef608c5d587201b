using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using Wpf.Ui;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class DashboardViewModel : ObservableObject
    {
        private readonly IDatabaseService _databaseService;
        private readonly IAppleCalendarService _appleCalendarService;
        private readonly INavigationService _navigationService;

        [ObservableProperty]
        private string _greetingText = "Guten Tag,";

        [ObservableProperty]
        private string _userName = "Mira";

        [ObservableProperty]
        private string _praxisName = "SolreTo";

        /// <summary>
        /// Formatted once when the view model is created, with the current culture's day and month
        /// names; nothing in this class refreshes it afterwards.
        /// </summary>
        [ObservableProperty]
        private string _currentDate = DateTime.Now.ToString("dddd, dd. MMMM yyyy");

        [ObservableProperty]
        private bool _isPremium;

        [ObservableProperty]
        private bool _isUltra;

        [ObservableProperty]
        private System.Windows.Media.ImageSource? _practiceLogoPath;

        /// <summary>
        /// Set from App.IsDiscretionModeActive in the constructor and kept current through the
        /// App.DiscretionModeChanged event.
        /// </summary>
        [ObservableProperty]
        private bool _isDiscretionMode;

        /// <summary>
        /// Recomputed on every read from AppSession.IsUltra, so the "Nur für mich" choice is only
        /// offered in Ultra sessions; OpenSettings raises a change for it because nothing else
        /// notifies the view.
        /// </summary>
        public List<string> TasksOptions => PraxismanagerV2.Core.AppSession.IsUltra
            ? new List<string> { "Alle", "Nur überfällige", "Nur für mich" }
            : new List<string> { "Alle", "Nur überfällige" };

        /// <summary>
        /// IsChart6Months and IsChart12Months are always set together in LoadDataAsync as
        /// opposites, from whether the stored chart timeframe contains "12".
        /// </summary>
        [ObservableProperty]
        private bool _isChart6Months = true;

        [ObservableProperty]
        private bool _isChart12Months;

        [ObservableProperty]
        private bool _isFinanceSummaryVisible = true;

        [ObservableProperty]
        private bool _isFinanceChartVisible = true;

        [ObservableProperty]
        private bool _isTasksVisible = true;

        [ObservableProperty]
        private bool _isBirthdaysVisible = true;

        [ObservableProperty]
        private bool _isAppointmentsVisible = true;

        /// <summary>
        /// Filled only in Ultra sessions by RefreshAppointmentOwnerFiltersAsync: an "ALL" entry
        /// first, then one entry per user whose appointments may be seen.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DashboardApptOwnerFilterOption> _appointmentOwnerFilters = new();

        [ObservableProperty]
        private DashboardApptOwnerFilterOption? _selectedAppointmentOwnerFilter;

        [ObservableProperty]
        private bool _showAppointmentOwnerFilter;

        /// <summary>
        /// Set while RefreshAppointmentOwnerFiltersAsync assigns SelectedAppointmentOwnerFilter
        /// itself, so the change handler does not write the restored choice back to the settings
        /// file and reload appointments a second time.
        /// </summary>
        private bool _suppressOwnerFilterSave;

        /// <summary>
        /// Patients from the last LoadDataAsync with the appointments card visible; reused when the
        /// owner filter changes so appointments can be rebuilt without fetching patients again.
        /// </summary>
        private List<PatientEntity> _lastLoadedPatients = new();

        [ObservableProperty]
        private string _financeSummaryTitle = "Finanzen";

        [ObservableProperty]
        private string _financeChartTitle = "Umsatz & Gewinn";

        [ObservableProperty]
        private string _tasksTitle = "Aktuelle Aufgaben";

        [ObservableProperty]
        private string _birthdaysTitle = "Geburtstage";

        /// <summary>
        /// The 1.2 : 1 default matches the layout LoadDataAsync applies for non-premium licenses.
        /// </summary>
        [ObservableProperty]
        private GridLength _leftColumnWidth = new GridLength(1.2, GridUnitType.Star);

        [ObservableProperty]
        private GridLength _rightColumnWidth = new GridLength(1.0, GridUnitType.Star);

        /// <summary>
        /// "Lade..." placeholders stay until the finance summary is computed; while that card is
        /// hidden they are not replaced.
        /// </summary>
        [ObservableProperty]
        private string _openInvoicesCount = "Lade...";

        [ObservableProperty]
        private string _revenueMonth = "Lade...";

        [ObservableProperty]
        private string _expensesMonth = "Lade...";

        [ObservableProperty]
        private string _profitMonth = "Lade...";

        [ObservableProperty]
        private ObservableCollection<TodoEntity> _todos = new();

        /// <summary>
        /// Birthdays holds plain text lines, while BirthdayItems holds the same patients as
        /// clickable rows with a greeting-sent flag; LoadDataAsync fills both.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _birthdays = new();

        [ObservableProperty]
        private ObservableCollection<RevenueDataPoint> _revenueTrend = new();

        [ObservableProperty]
        private ObservableCollection<AppointmentDisplayModel> _upcomingDashboardAppointments = new();

        [ObservableProperty]
        private ObservableCollection<DashboardBirthdayItem> _birthdayItems = new();

        [ObservableProperty]
        private bool _isSettingsOverlayVisible;

        /// <summary>
        /// The Set* properties are a staging copy of the dashboard settings: OpenSettings fills
        /// them from the file, SaveDashboardSettingsAsync writes them back, and LoadDataAsync
        /// refreshes the three chart flags so the chart toggles show the stored state.
        /// </summary>
        [ObservableProperty]
        private bool _setFinanceChartCompare;

        [ObservableProperty]
        private bool _setFinanceChartExpenses;

        [ObservableProperty]
        private bool _setShowAllAppointments;

        [RelayCommand]
        private void OpenSettings()
        {
            // TasksOptions depends on the session and has no backing field, so a change is raised
            // by hand before the overlay shows it.
            OnPropertyChanged(nameof(TasksOptions));
            // Staging values are reloaded from the file each time the overlay opens, so edits left
            // unsaved on a previous open are dropped; null strings fall back to the first or
            // default entries of the option lists.
            var praxis = GetSettings();
            SetLayoutMode = praxis.DbLayoutMode ?? "Standard (Ausgewogen)";
            SetFinanceSummary = praxis.DbShowFinanceSummary;
            SetFinanceSummaryTimeframe = praxis.DbFinanceSummaryTimeframe ?? "Aktueller Monat";
            SetFinanceChart = praxis.DbShowFinanceChart;
            SetFinanceChartTimeframe = praxis.DbFinanceChartTimeframe ?? "Aktuelles Halbjahr (6 Monate)";
            SetFinanceChartCompare = praxis.DbFinanceChartCompare;
            SetFinanceChartExpenses = praxis.DbFinanceChartExpenses;
            SetFinanceChartProfitLine = praxis.DbFinanceChartProfitLine;
            SetTasks = praxis.DbShowTasks;
            SetTasksFilter = praxis.DbTasksFilter ?? "Alle";
            SetBirthdays = praxis.DbShowBirthdays;
            SetBirthdaysFilter = praxis.DbBirthdaysFilter ?? "Dieser Monat";
            SetAppointments = praxis.DbShowAppointments;
            SetShowAllAppointments = praxis.DbShowAllAppointments;
            IsSettingsOverlayVisible = true;
        }

        [RelayCommand]
        private async Task SaveDashboardSettingsAsync()
        {
            // Starts from the freshly read settings so values the overlay does not edit, such as
            // the per-user appointment filter, keep what is stored.
            var praxis = GetSettings();
            praxis.DbLayoutMode = SetLayoutMode;
            praxis.DbShowFinanceSummary = SetFinanceSummary;
            praxis.DbFinanceSummaryTimeframe = SetFinanceSummaryTimeframe;
            praxis.DbShowFinanceChart = SetFinanceChart;
            praxis.DbFinanceChartTimeframe = SetFinanceChartTimeframe;
            praxis.DbFinanceChartCompare = SetFinanceChartCompare;
            praxis.DbFinanceChartExpenses = SetFinanceChartExpenses;
            praxis.DbFinanceChartProfitLine = SetFinanceChartProfitLine;
            praxis.DbShowTasks = SetTasks;
            praxis.DbTasksFilter = SetTasksFilter;
            praxis.DbShowBirthdays = SetBirthdays;
            praxis.DbBirthdaysFilter = SetBirthdaysFilter;
            praxis.DbShowAppointments = SetAppointments;
            praxis.DbShowAllAppointments = SetShowAllAppointments;

            SaveSettings(praxis);
            IsSettingsOverlayVisible = false;
            // Reloading applies the new visibility, titles, layout and filters to every card.
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task SetChartMonthsAsync(string months)
        {
            var praxis = GetSettings();
            // Any argument other than "12" (compared case-insensitively), including null, selects
            // the six-month timeframe.
            bool is12 = string.Equals(months, "12", StringComparison.OrdinalIgnoreCase);
            praxis.DbFinanceChartTimeframe = is12 ? "Aktuelles Jahr (12 Monate)" : "Aktuelles Halbjahr (6 Monate)";

            SaveSettings(praxis);
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task ToggleChartCompareAsync()
        {
            var praxis = GetSettings();
            // The toggle flips the stored value, not the bound SetFinanceChartCompare, so the file
            // decides the new state; the same holds for the expense and profit-line toggles.
            praxis.DbFinanceChartCompare = !praxis.DbFinanceChartCompare;
            SaveSettings(praxis);
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task ToggleChartExpensesAsync()
        {
            var praxis = GetSettings();
            praxis.DbFinanceChartExpenses = !praxis.DbFinanceChartExpenses;
            SaveSettings(praxis);
            await LoadDataAsync();
        }

        /// <summary>
        /// Default true, so the profit line is shown until a stored setting says otherwise.
        /// </summary>
        [ObservableProperty]
        private bool _setFinanceChartProfitLine = true;

        [RelayCommand]
        private async Task ToggleChartProfitLineAsync()
        {
            var praxis = GetSettings();
            praxis.DbFinanceChartProfitLine = !praxis.DbFinanceChartProfitLine;
            SaveSettings(praxis);
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task OpenBirthdayGreetingAsync(DashboardBirthdayItem? item)
        {
            // Placeholder rows and rows without a patient are ignored.
            if (item?.Patient == null || item.IsPlaceholder)
                return;

            // The email service is resolved from the container at call time rather than injected
            // into this view model.
            var emailService = App.Services.GetRequiredService<IEmailService>();
            var praxis = GetSettings();
            var window = new PraxismanagerV2.Views.Windows.BirthdayGreetingWindow(
                item.Patient,
                praxis,
                _databaseService,
                emailService,
                item.IsGreetingSent);

            // The main window becomes the owner only when it exists and is visible; otherwise the
            // dialog opens without an owner.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsVisible)
                window.Owner = Application.Current.MainWindow;

            // The list is reloaded when the dialog returns true or when a greeting was logged even
            // without a true result, so the sent marker on the birthday row updates.
            if (window.ShowDialog() == true || window.WasGreetingLogged)
                await LoadDataAsync();
        }

        [RelayCommand]
        private void CloseSettings()
        {
            // Closes without saving; the staged values are read from the file again on the next
            // open.
            IsSettingsOverlayVisible = false;
        }

        [ObservableProperty]
        private string _setLayoutMode = "Standard (Ausgewogen)";

        [ObservableProperty]
        private bool _setFinanceSummary = true;

        [ObservableProperty]
        private string _setFinanceSummaryTimeframe = "Aktueller Monat";

        [ObservableProperty]
        private bool _setFinanceChart = true;

        [ObservableProperty]
        private string _setFinanceChartTimeframe = "Aktuelles Halbjahr (6 Monate)";

        [ObservableProperty]
        private bool _setTasks = true;

        [ObservableProperty]
        private string _setTasksFilter = "Alle";

        [ObservableProperty]
        private bool _setBirthdays = true;

        [ObservableProperty]
        private string _setBirthdaysFilter = "Dieser Monat";

        [ObservableProperty]
        private bool _setAppointments = true;

        /// <summary>
        /// These strings are compared literally in LoadDataAsync; a value that matches neither
        /// focus entry gets the equal-width layout.
        /// </summary>
        public List<string> LayoutOptions { get; } = new List<string>
        {
            "Standard (Ausgewogen)",
            "Fokus: Finanzen (Breiter)",
            "Fokus: Termine & Aufgaben (Breiter)"
        };

        /// <summary>
        /// LoadDataAsync picks the period by looking for "Woche", "Quartal", "Halbjahr" or "Jahr"
        /// in the chosen text; "Aktueller Monat" contains none and keeps the month default.
        /// </summary>
        public List<string> FinanceSummaryOptions { get; } = new List<string>
        {
            "Aktuelle Woche",
            "Aktueller Monat",
            "Aktuelles Quartal",
            "Aktuelles Halbjahr",
            "Aktuelles Jahr"
        };

        /// <summary>
        /// Only the presence of "12" in the stored text is checked; any other value counts as six
        /// months.
        /// </summary>
        public List<string> FinanceChartOptions { get; } = new List<string>
        {
            "Aktuelles Halbjahr (6 Monate)",
            "Aktuelles Jahr (12 Monate)"
        };

        /// <summary>
        /// "Diese Woche" and "Nächste 7 Tage" are matched exactly; every other value, including
        /// null, is treated as the current month.
        /// </summary>
        public List<string> BirthdaysOptions { get; } = new List<string>
        {
            "Diese Woche",
            "Nächste 7 Tage",
            "Dieser Monat"
        };

        public DashboardViewModel(IDatabaseService databaseService, IAppleCalendarService appleCalendarService, INavigationService navigationService)
        {
            _databaseService = databaseService;
            _appleCalendarService = appleCalendarService;
            IsDiscretionMode = App.IsDiscretionModeActive;
            // The handler is queued on the UI dispatcher so the bound property changes on the UI
            // thread; when Application.Current is null the update is skipped.
            App.DiscretionModeChanged += active => Application.Current?.Dispatcher.InvokeAsync(() => IsDiscretionMode = active);
            _navigationService = navigationService;

            // Called here so the header shows names, greeting and logo before the first data load.
            UpdateGreetingAndTitle();
        }

        /// <summary>
        /// Reads the Praxis section of the settings JSON on every call, ignoring property-name
        /// case. A missing file, unreadable JSON or a null Praxis section all give a new
        /// PracticeSettingsModel with its defaults, so callers never receive null, and any
        /// exception is swallowed.
        /// </summary>
        private PracticeSettingsModel GetSettings()
        {
            string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", PraxismanagerV2.Core.AppSession.SettingsFileName);
            if (File.Exists(settingsPath))
            {
                try
                {
                    string jsonString = File.ReadAllText(settingsPath);
                    var wrapper = JsonSerializer.Deserialize<AppSettingsModel>(jsonString, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (wrapper?.Praxis != null) return wrapper.Praxis;
                }
                catch { }
            }
            return new PracticeSettingsModel();
        }

        /// <summary>
        /// Replaces only the Praxis section: the existing file (or "{}" when there is none) is
        /// deserialized, Praxis is swapped in and the whole wrapper serialized again, so the other
        /// sections AppSettingsModel holds, such as PatientTags, are written back unchanged.
        /// </summary>
        private void SaveSettings(PracticeSettingsModel praxis)
        {
            string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", PraxismanagerV2.Core.AppSession.SettingsFileName);
            try
            {
                string jsonString = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : "{}";
                // A file whose JSON is "null" deserializes to null and is replaced by a new
                // wrapper.
                var wrapper = JsonSerializer.Deserialize<AppSettingsModel>(jsonString, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new AppSettingsModel();
                wrapper.Praxis = praxis;

                string updatedJson = JsonSerializer.Serialize(wrapper, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                PraxismanagerV2.Helpers.SafeFile.WriteAllText(settingsPath, updatedJson);

                // Sync to the live instance of SettingsViewModel so it doesn't overwrite UI settings on next save
                try
                {
                    // GetService returns null when no SettingsViewModel is registered, and the
                    // copy is then skipped; errors in this step are ignored so the file write
                    // above still stands.
                    var settingsModel = App.Services?.GetService<SettingsViewModel>();
                    if (settingsModel?.Praxis != null)
                    {
                        settingsModel.Praxis.DbLayoutMode = praxis.DbLayoutMode;
                        settingsModel.Praxis.DbShowFinanceSummary = praxis.DbShowFinanceSummary;
                        settingsModel.Praxis.DbFinanceSummaryTimeframe = praxis.DbFinanceSummaryTimeframe;
                        settingsModel.Praxis.DbShowFinanceChart = praxis.DbShowFinanceChart;
                        settingsModel.Praxis.DbFinanceChartTimeframe = praxis.DbFinanceChartTimeframe;
                        settingsModel.Praxis.DbFinanceChartCompare = praxis.DbFinanceChartCompare;
                        settingsModel.Praxis.DbFinanceChartExpenses = praxis.DbFinanceChartExpenses;
                        settingsModel.Praxis.DbShowTasks = praxis.DbShowTasks;
                        settingsModel.Praxis.DbTasksFilter = praxis.DbTasksFilter;
                        settingsModel.Praxis.DbShowBirthdays = praxis.DbShowBirthdays;
                        settingsModel.Praxis.DbBirthdaysFilter = praxis.DbBirthdaysFilter;
                        settingsModel.Praxis.DbShowAppointments = praxis.DbShowAppointments;
                        settingsModel.Praxis.DbShowAllAppointments = praxis.DbShowAllAppointments;
                        // A null filter map becomes an empty one in the live instance.
                        settingsModel.Praxis.DbAppointmentFilterByUser = praxis.DbAppointmentFilterByUser ?? new();
                    }
                }
                catch { }
                
                // Async Backup zur Cloud
                _ = _databaseService.UpdateCloudSettingsBackupAsync(updatedJson);

                // Ultra: Einstellungen bei Cloud-Datenbank mit der Praxis synchronisieren.
                if (praxis.UseCloudDatabase && Core.AppSession.IsUltra)
                    _ = Helpers.PracticeSyncService.PushAsync(wrapper);
            }
            catch
            {
            }
        }
/// <summary>
/// Returns the first space-separated word that is not a title or salutation from the set below,
/// compared case-insensitively: "HP Dr. Vorname Nachname" gives "Vorname". If every word is a
/// title, such as "Frau Dr.", the first word "Frau" is returned; null, empty or whitespace-only
/// input returns the fallback.
/// </summary>
private static string ExtractGreetingFirstName(string rawName, string fallback = "Mira")
{
    if (string.IsNullOrWhiteSpace(rawName)) return fallback;
    var parts = rawName.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    var titles = new System.Collections.Generic.HashSet<string>(
        new[] { "HP", "Dr.", "Dr", "Prof.", "Prof", "Dipl.", "Heilpraktiker", "Heilpraktikerin", "Frau", "Herr" },
        System.StringComparer.OrdinalIgnoreCase);
    foreach (var p in parts)
        if (!titles.Contains(p)) return p;
    if (parts.Length == 0) return fallback;
    // If every part is a title, use the first part.
    return parts[0];
}

/// <summary>
/// Rebuilds the header from settings and session: displayed name, practice name, license flags,
/// logo and time-of-day greeting, then copies the practice name into the main window title.
/// LoadDataAsync relies on it running first because it sets IsPremium and IsUltra.
/// </summary>
private void UpdateGreetingAndTitle()
        {
            var praxis = GetSettings();
            // The owner's first name is the base; it falls back to "Mira" when the owner field is
            // empty.
            string greetName = ExtractGreetingFirstName(praxis.Inhaber, "Mira");
            // Ultra mit angemeldetem Benutzer: dessen Namen zeigen; sonst den Inhaber.
            if (PraxismanagerV2.Core.AppSession.IsUltra)
            {
                var cu = PraxismanagerV2.Core.AppSession.CurrentUser;
                // In Ultra sessions the signed-in user's ShownName wins; with no user signed in or
                // a blank ShownName, the owner's first name is used.
                UserName = cu != null
                    ? (!string.IsNullOrWhiteSpace(cu.ShownName) ? ExtractGreetingFirstName(cu.ShownName, greetName) : greetName)
                    : greetName;
            }
            else
            {
                UserName = greetName;
            }
            PraxisName = string.IsNullOrWhiteSpace(praxis.PraxisName) ? "SolreTo" : praxis.PraxisName;

            // Tier strings are compared exactly, so only "PREM", "PREMIUM" and "ULTRA" count as
            // premium. IsUltra here comes from the license tier in the file, while other checks in
            // this class read AppSession.IsUltra.
            IsPremium = praxis.LicenseTier == "PREM" || praxis.LicenseTier == "PREMIUM" || praxis.LicenseTier == "ULTRA";
            IsUltra = praxis.LicenseTier == "ULTRA";
            if (!string.IsNullOrWhiteSpace(praxis.LogoPath) && File.Exists(praxis.LogoPath))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // With OnLoad the image is decoded fully during EndInit, so the memory stream
                    // can be disposed when the using block ends; Freeze makes the bitmap immutable
                    // and usable from other threads.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // Datei-Handle sofort freigeben
                    using (var ms = new MemoryStream(File.ReadAllBytes(praxis.LogoPath)))
                    {
                        bitmap.StreamSource = ms;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        PracticeLogoPath = bitmap;
                    }
                }
                catch
                {
                    // An unreadable or undecodable logo file clears the logo instead of stopping
                    // the header update.
                    PracticeLogoPath = null;
                }
            }
            else
            {
                PracticeLogoPath = null;
            }
            
            // Hours map to greetings like this: 5–11 morning, 12–17 day, 18–21 evening, and 22–4
            // night, so 04:30 shows "Gute Nacht,".
            int hour = DateTime.Now.Hour;
            if (hour >= 5 && hour < 12) GreetingText = "Guten Morgen,";
            else if (hour >= 12 && hour < 18) GreetingText = "Guten Tag,";
            else if (hour >= 18 && hour < 22) GreetingText = "Guten Abend,";
            else GreetingText = "Gute Nacht,";

            try
            {
                // Any exception here, including one from Application.Current being null, is
                // ignored.
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Title = PraxisName;
                }
            }
            catch { }
        }

        [RelayCommand]
        private async Task OnNavigatedToAsync()
        {
            // Runs when the page is shown; LoadDataAsync refreshes the header again before it
            // loads the cards.
            UpdateGreetingAndTitle();
            await LoadDataAsync();
        }

        public async Task LoadDataAsync()
        {
            // Must run before the visibility branch because it sets IsPremium and IsUltra from the
            // license tier.
            UpdateGreetingAndTitle();
            var praxis = GetSettings();

            // Wenn kein Upgrade besteht, erzwinge die Standard-Sichtbarkeit
            if (!IsPremium)
            {
                // Non-premium licenses ignore the Db* dashboard settings: both finance cards
                // follow the single ShowFinanceOnDashboard flag, the other cards are always shown,
                // and titles and the 1.2 : 1 layout are fixed. The permission checks in the other
                // branch apply only to premium licenses.
                IsFinanceSummaryVisible = praxis.ShowFinanceOnDashboard;
                IsFinanceChartVisible = praxis.ShowFinanceOnDashboard;
                IsTasksVisible = true;
                IsBirthdaysVisible = true;
                IsAppointmentsVisible = true;

                FinanceSummaryTitle = "Finanzen (Monat)";
                FinanceChartTitle = "Umsatz & Gewinn (6 Monate)";
                TasksTitle = "Aktuelle Aufgaben";
                BirthdaysTitle = "Geburtstage im Monat";
                LeftColumnWidth = new GridLength(1.2, GridUnitType.Star);
                RightColumnWidth = new GridLength(1.0, GridUnitType.Star);
            }
            else
            {
                IsFinanceSummaryVisible = praxis.DbShowFinanceSummary;
                IsFinanceChartVisible = praxis.DbShowFinanceChart;
                IsTasksVisible = praxis.DbShowTasks;
                IsBirthdaysVisible = praxis.DbShowBirthdays;
                IsAppointmentsVisible = praxis.DbShowAppointments;

                // Sichtbarkeit der Dashboard-Bausteine folgt den Berechtigungen des
                // eingeloggten Benutzers (Rechnungen / Kalender / Patienten).
                if (!Core.AppSession.Permissions.ViewAccounting)
                {
                    IsFinanceSummaryVisible = false;
                    IsFinanceChartVisible = false;
                }
                if (!Core.AppSession.Permissions.ViewCalendar)
                {
                    IsAppointmentsVisible = false;
                }
                if (!Core.AppSession.Permissions.ViewPatients)
                {
                    IsBirthdaysVisible = false;
                }

                // The title is built by string replacement on the stored timeframe text, e.g.
                // "Aktuelle Woche" becomes "Finanzen (Woche)".
                FinanceSummaryTitle = "Finanzen (" + praxis.DbFinanceSummaryTimeframe.Replace("Aktuelle ", "").Replace("s ", " ") + ")";
                string chartMonthsStr = praxis.DbFinanceChartTimeframe.Contains("12") ? "12" : "6";
                FinanceChartTitle = "Umsatz & Gewinn (" + chartMonthsStr + " Monate)";
                
                // Tasks Title
                TasksTitle = praxis.DbTasksFilter == "Nur überfällige" ? "Überfällige Aufgaben" : (praxis.DbTasksFilter == "Nur für mich" ? "Meine Aufgaben (Nur für mich)" : "Aktuelle Aufgaben");

                // Birthdays Title
                BirthdaysTitle = "Geburtstage (" + praxis.DbBirthdaysFilter + ")";

                // Focus on finances gives 1.6 : 1, focus on appointments and tasks gives 1 : 1.6,
                // and anything else gives 1 : 1 for premium licenses.
                string layoutMode = praxis.DbLayoutMode ?? "Standard (Ausgewogen)";
                if (layoutMode == "Fokus: Finanzen (Breiter)")
                {
                    LeftColumnWidth = new GridLength(1.6, GridUnitType.Star);
                    RightColumnWidth = new GridLength(1.0, GridUnitType.Star);
                }
                else if (layoutMode == "Fokus: Termine & Aufgaben (Breiter)")
                {
                    LeftColumnWidth = new GridLength(1.0, GridUnitType.Star);
                    RightColumnWidth = new GridLength(1.6, GridUnitType.Star);
                }
                else
                {
                    LeftColumnWidth = new GridLength(1.0, GridUnitType.Star);
                    RightColumnWidth = new GridLength(1.0, GridUnitType.Star);
                }
            }

            // Runs for both tiers, so chart length and the compare, expense and profit-line flags
            // come from the file even for non-premium licenses. The chart title set in either
            // branch above is overwritten here from IsChart12Months.
            IsChart12Months = (praxis.DbFinanceChartTimeframe ?? "").Contains("12");
            IsChart6Months = !IsChart12Months;
            SetFinanceChartCompare = praxis.DbFinanceChartCompare;
            SetFinanceChartExpenses = praxis.DbFinanceChartExpenses;
            SetFinanceChartProfitLine = praxis.DbFinanceChartProfitLine;

            FinanceChartTitle = "Umsatz & Gewinn (" + (IsChart12Months ? "12" : "6") + " Monate)";

            // All four lists are loaded one after another, whichever cards are visible.
            var allInvoices = await _databaseService.GetAllInvoicesAsync();
            var allExpenses = await _databaseService.GetAllCashbookEntriesAsync();
            var allCommissions = await _databaseService.GetAllCommissionsAsync();
            var allPatients = await _databaseService.GetAllPatientsAsync();

            // The reminder fee is added to an invoice when its ReminderLevel is at or above
            // MahngebuehrAbStufe and the fee is not waived.
            decimal mahngebuehr = praxis.Mahngebuehr;
            int abStufe = praxis.MahngebuehrAbStufe;

            // Builds the invoice set used for revenue. Invoices other than cancellations (Zahlart
            // "Storno") always count. A cancellation counts only when the invoice it references
            // was paid (a payment date or BetragBezahlt above 0) and no cashbook entry has the
            // cancellation's number as BelegNummer; cancellations of unpaid invoices, or with a
            // matching cashbook entry, are left out.
            var validInvoices = new List<InvoiceEntity>();
            foreach (var inv in allInvoices)
            {
                if (inv.Zahlart == "Storno")
                {
                    var origInv = allInvoices.FirstOrDefault(x => x.Id == inv.StornoReferenceId);
                    if (origInv != null && (origInv.ZahlungsDatum != null || origInv.BetragBezahlt > 0))
                    {
                        bool refunded = allExpenses.Any(e => e.BelegNummer == inv.RechnungsNummer);
                        if (!refunded)
                        {
                            validInvoices.Add(inv);
                        }
                    }
                }
                else
                {
                    validInvoices.Add(inv);
                }
            }

            // CARD 1: Finance Summary
            if (IsFinanceSummaryVisible)
            {
                // Counts invoices still owed, leaving out cancelled, withheld, cancellation
                // documents and drafts whose number starts with "ENTWURF"; a null number is not
                // treated as a draft. Owed means gross plus any due reminder fee exceeds what was
                // paid: gross 100, fee 5 due, paid 100 gives 105 > 100, so it stays open. All
                // invoices are checked here, not the revenue set.
                int openCount = allInvoices.Where(i => !i.IsCanceled && !i.IsZurueckgehalten && i.Zahlart != "Storno" && (i.RechnungsNummer == null || !i.RechnungsNummer.StartsWith("ENTWURF", StringComparison.OrdinalIgnoreCase))).Count(i => (i.SummeBrutto + ((i.ReminderLevel >= abStufe && !i.IsMahngebuehrErlassen) ? mahngebuehr : 0)) > i.BetragBezahlt);
                // Singular label for exactly one document, plural otherwise, including zero.
                OpenInvoicesCount = openCount == 1 ? "1 Beleg" : $"{openCount} Belege";

                // Default period is the current calendar month, from day 1 to the day before the
                // first of next month.
                DateTime startFilter = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                DateTime endFilter = startFilter.AddMonths(1).AddDays(-1);
                
                // Non-premium licenses always summarize the current month.
                string summarySetting = IsPremium ? praxis.DbFinanceSummaryTimeframe : "Aktueller Monat";
                if (summarySetting.Contains("Woche"))
                {
                    // Weeks run Monday to Sunday: DayOfWeek has Sunday as 0, so Sunday gets diff 6
                    // and reaches back to Monday, and Wednesday (3) gets diff 2.
                    int diff = DateTime.Today.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)DateTime.Today.DayOfWeek - 1;
                    startFilter = DateTime.Today.AddDays(-1 * diff);
                    endFilter = startFilter.AddDays(6);
                }
                else if (summarySetting.Contains("Quartal"))
                {
                    // Month 5 gives quarter (4 / 3) + 1 = 2, so the start is month 4 and the end
                    // is three months later minus one day, the last day of month 6.
                    int currentQuarter = (DateTime.Today.Month - 1) / 3 + 1;
                    startFilter = new DateTime(DateTime.Today.Year, (currentQuarter * 3) - 2, 1);
                    endFilter = startFilter.AddMonths(3).AddDays(-1);
                }
                else if (summarySetting.Contains("Halbjahr"))
                {
                    // Months 1–6 use the first half (January to June) and months 7–12 the second.
                    int currentHalf = DateTime.Today.Month <= 6 ? 1 : 2;
                    startFilter = new DateTime(DateTime.Today.Year, currentHalf == 1 ? 1 : 7, 1);
                    endFilter = startFilter.AddMonths(6).AddDays(-1);
                }
                else if (summarySetting.Contains("Jahr"))
                {
                    startFilter = new DateTime(DateTime.Today.Year, 1, 1);
                    endFilter = new DateTime(DateTime.Today.Year, 12, 31);
                }

                // Only flow dates are compared, with both ends inclusive; the reminder fee is
                // passed to the flows only for due, unwaived, non-cancelled invoices that are not
                // cancellation documents.
                decimal revenue = 0;
                foreach (var inv in validInvoices)
                {
                    decimal rt = (inv.ReminderLevel >= abStufe && !inv.IsMahngebuehrErlassen && !inv.IsCanceled && inv.Zahlart != "Storno") ? mahngebuehr : 0m;
                    foreach (var flow in inv.GetRevenueFlowsWithTax(rt))
                    {
                        if (flow.Date.Date >= startFilter.Date && flow.Date.Date <= endFilter.Date)
                            revenue += flow.GrossAmount;
                    }
                }

                // Net commissions are added to revenue and cashbook outflows count as expenses:
                // revenue 1000, commissions 200 and expenses 300 give a profit of 900.
                decimal comNetMonth = allCommissions.Where(c => c.Datum.Date >= startFilter.Date && c.Datum.Date <= endFilter.Date).Sum(c => c.BetragNetto);
                decimal expensesMonth = allExpenses.Where(e => e.Datum.Date >= startFilter.Date && e.Datum.Date <= endFilter.Date).Sum(e => e.BetragAusgang);
                
                decimal totalRevenue = revenue + comNetMonth;
                decimal totalExpenses = expensesMonth;
                decimal profitMonth = totalRevenue - totalExpenses;

                // N2 formats with two decimals and the current culture's separators.
                RevenueMonth = $"{totalRevenue:N2} €";
                ExpensesMonth = $"{totalExpenses:N2} €";
                ProfitMonth = $"{profitMonth:N2} €";
            }

            if (IsFinanceChartVisible)
            {
                ObservableCollection<RevenueDataPoint> trendData = new ObservableCollection<RevenueDataPoint>();
                // The chart length follows the stored timeframe for every license tier.
                int monthsToFetch = IsChart12Months ? 12 : 6;

                bool showCompare = SetFinanceChartCompare;
                bool showExpenses = SetFinanceChartExpenses;

                // Runs from the oldest month to the current one so the points are in order: with
                // six months, i goes 5 down to 0, giving the five previous months and then the
                // current one. Only year and month of each date are used.
                for (int i = monthsToFetch - 1; i >= 0; i--)
                {
                    DateTime m = DateTime.Today.AddMonths(-i);
                    // The comparison month is the same month one year earlier.
                    DateTime mPrev = m.AddYears(-1);

                    decimal mIncome = 0;
                    foreach (var inv in validInvoices)
                    {
                        decimal rt = (inv.ReminderLevel >= abStufe && !inv.IsMahngebuehrErlassen && !inv.IsCanceled && inv.Zahlart != "Storno") ? mahngebuehr : 0m;
                        foreach (var flow in inv.GetRevenueFlowsWithTax(rt))
                        {
                            if (flow.Date.Year == m.Year && flow.Date.Month == m.Month) mIncome += flow.GrossAmount;
                        }
                    }
                    decimal mCommission = allCommissions.Where(c => c.Datum.Year == m.Year && c.Datum.Month == m.Month).Sum(c => c.BetragNetto);
                    decimal mExpense = allExpenses.Where(e => e.Datum.Year == m.Year && e.Datum.Month == m.Month).Sum(e => e.BetragAusgang);
                    
                    decimal prevMRev = 0;
                    decimal prevMExp = 0;
                    // Last year's figures are only computed in compare mode and stay 0 otherwise.
                    if (showCompare)
                    {
                        foreach (var inv in validInvoices)
                        {
                            decimal rt = (inv.ReminderLevel >= abStufe && !inv.IsMahngebuehrErlassen && !inv.IsCanceled && inv.Zahlart != "Storno") ? mahngebuehr : 0m;
                            foreach (var flow in inv.GetRevenueFlowsWithTax(rt))
                            {
                                if (flow.Date.Year == mPrev.Year && flow.Date.Month == mPrev.Month) prevMRev += flow.GrossAmount;
                            }
                        }
                        prevMRev += allCommissions.Where(c => c.Datum.Year == mPrev.Year && c.Datum.Month == mPrev.Month).Sum(c => c.BetragNetto);
                        prevMExp = allExpenses.Where(e => e.Datum.Year == mPrev.Year && e.Datum.Month == mPrev.Month).Sum(e => e.BetragAusgang);
                    }

                    // Month labels use the current culture's abbreviated month name.
                    trendData.Add(new RevenueDataPoint
                    {
                        Month = m.ToString("MMM"), 
                        RevenueValue = (double)(mIncome + mCommission),
                        ProfitValue = (double)((mIncome + mCommission) - mExpense),
                        LastYearValue = (double)prevMRev,
                        LastYearProfitValue = (double)(prevMRev - prevMExp),
                        ShowProfitLine = SetFinanceChartProfitLine,
                        ShowCompare = showCompare,
                        ExpenseValue = (double)mExpense,
                        ShowExpenses = showExpenses
                    });
                }

                // The scale is set by the largest revenue, profit, last-year revenue or, when
                // shown, expense value over all months; last-year profit does not count. When
                // everything is zero or negative the maximum becomes 1.
                double maxVal = trendData.Max(x => Math.Max(Math.Max(Math.Max(x.RevenueValue, x.ProfitValue), x.LastYearValue), x.ShowExpenses ? x.ExpenseValue : 0));
                if (maxVal <= 0) maxVal = 1; // Avoid division by zero

                // The largest value is drawn 220 pixels tall and all other bars scale from it.
                double chartMaxPixelHeight = 220.0;

                foreach (var item in trendData)
                {
                    // Height is value / max × 220, so with max 4000 a revenue of 1000 gives 55 px.
                    // Positive values that would be shorter than 5 px are raised to 5 px so they
                    // stay visible.
                    item.RevenueBarHeight = (item.RevenueValue / maxVal) * chartMaxPixelHeight;
                    if (item.RevenueBarHeight < 5 && item.RevenueValue > 0) item.RevenueBarHeight = 5;

                    // Zero or negative profit gets no bar.
                    item.ProfitBarHeight = item.ProfitValue > 0 ? (item.ProfitValue / maxVal) * chartMaxPixelHeight : 0;
                    if (item.ProfitBarHeight < 5 && item.ProfitValue > 0) item.ProfitBarHeight = 5;

                    item.LastYearBarHeight = (item.LastYearValue / maxVal) * chartMaxPixelHeight;
                    if (item.LastYearBarHeight < 5 && item.LastYearValue > 0) item.LastYearBarHeight = 5;

                    // Expense bars have zero height unless expenses are shown.
                    item.ExpenseBarHeight = item.ShowExpenses ? (item.ExpenseValue / maxVal) * chartMaxPixelHeight : 0;
                    if (item.ExpenseBarHeight < 5 && item.ExpenseValue > 0 && item.ShowExpenses) item.ExpenseBarHeight = 5;
                }

                // The whole collection is replaced rather than edited, so a single property change
                // tells the view to redraw the chart.
                RevenueTrend = trendData;
            }

            if (IsBirthdaysVisible)
            {
                Birthdays.Clear();
                // Non-premium licenses always use the current-month filter.
                string bdFilter = IsPremium ? praxis.DbBirthdaysFilter : "Dieser Monat";

                var filteredBirthdays = allPatients.Where(p => p.Geburtstag != null).ToList();
                
                if (bdFilter == "Diese Woche")
                {
                    // Same Monday-to-Sunday week as the finance summary.
                    int diff = DateTime.Today.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)DateTime.Today.DayOfWeek - 1;
                    DateTime start = DateTime.Today.AddDays(-1 * diff);
                    DateTime end = start.AddDays(6);
                    filteredBirthdays = filteredBirthdays.Where(p => {
                        int bMonth = p.Geburtstag!.Value.Month;
                        // The birthday is moved into the year of the week start, or the next year
                        // if it falls before the start. DaysInMonth clamps a 29
                        // February birthday to the 28th in non-leap years.
                        DateTime bDate = new DateTime(start.Year, bMonth, Math.Min(p.Geburtstag.Value.Day, DateTime.DaysInMonth(start.Year, bMonth)));
                        // A birthday in early January, checked in a week that starts in late
                        // December, moves to next year and falls inside the window.
                        if (bDate < start) bDate = new DateTime(start.Year + 1, bMonth, Math.Min(p.Geburtstag.Value.Day, DateTime.DaysInMonth(start.Year + 1, bMonth)));
                        return bDate >= start && bDate <= end;
                    }).ToList();
                }
                else if (bdFilter == "Nächste 7 Tage")
                {
                    // The window runs from today to seven days ahead, both ends included, so eight
                    // calendar days count.
                    DateTime next7 = DateTime.Today.AddDays(7);
                    filteredBirthdays = filteredBirthdays.Where(p => {
                        int bMonth = p.Geburtstag!.Value.Month;
                        DateTime bDate = new DateTime(DateTime.Today.Year, bMonth, Math.Min(p.Geburtstag.Value.Day, DateTime.DaysInMonth(DateTime.Today.Year, bMonth)));
                        if (bDate < DateTime.Today) bDate = new DateTime(DateTime.Today.Year + 1, bMonth, Math.Min(p.Geburtstag.Value.Day, DateTime.DaysInMonth(DateTime.Today.Year + 1, bMonth)));
                        return bDate >= DateTime.Today && bDate <= next7;
                    }).ToList();
                }
                else // Dieser Monat
                {
                    // Only the rest of this month, today included; birthdays earlier in the month
                    // are left out.
                    filteredBirthdays = filteredBirthdays.Where(p => p.Geburtstag!.Value.Month == DateTime.Today.Month && p.Geburtstag.Value.Day >= DateTime.Today.Day).ToList();
                }

                // Sorted by day of the month only.
                filteredBirthdays = filteredBirthdays.OrderBy(p => p.Geburtstag!.Value.Day).ToList();

                // The text list and the clickable list are filled from the same patients, each
                // with its own placeholder when none match.
                if (filteredBirthdays.Any())
                {
                    foreach (var p in filteredBirthdays)
                        Birthdays.Add($"🎂 {p.Geburtstag!.Value:dd.MM.} {p.Vorname} {p.Nachname}");

                    await PopulateBirthdayItemsAsync(filteredBirthdays, true);
                }
                else
                {
                    Birthdays.Add("Keine Geburtstage in diesem Zeitraum.");
                    await PopulateBirthdayItemsAsync(filteredBirthdays, false);
                }
            }

            if (IsTasksVisible)
            {
                var allTodos = await _databaseService.GetAllTodosAsync();
                Todos.Clear();
                var filteredTodos = allTodos.Where(x => !x.IsCompleted);
                if (IsPremium && praxis.DbTasksFilter == "Nur überfällige")
                {
                    filteredTodos = filteredTodos.Where(x => x.IsOverdue);
                }
                else if (IsUltra && praxis.DbTasksFilter == "Nur für mich")
                {
                    filteredTodos = filteredTodos.Where(x => x.IsPrivate);
                }

                foreach (var todo in filteredTodos.OrderByDescending(x => x.IsOverdue).ThenBy(x => x.DueDate).Take(15)) Todos.Add(todo);
            }

            if (IsAppointmentsVisible)
            {
                // Patients are kept for the owner-filter handler, and the filters are refreshed
                // before the appointments so the restored owner choice is already in place when
                // they load.
                _lastLoadedPatients = allPatients;
                await RefreshAppointmentOwnerFiltersAsync(praxis);
                await LoadUpcomingAppointmentsAsync(allPatients);
            }
            else
            {
                // With the appointments card hidden, the owner filter is hidden as well.
                ShowAppointmentOwnerFilter = false;
            }
        }

        /// <summary>
        /// Builds the clickable birthday rows and marks patients who already got a greeting this
        /// calendar year.
        /// </summary>
        private async Task PopulateBirthdayItemsAsync(List<PatientEntity> filteredBirthdays, bool hasBirthdays)
        {
            BirthdayItems.Clear();

            // An empty or null list gives one placeholder row, which cannot open the greeting
            // dialog.
            if (!hasBirthdays || filteredBirthdays == null || filteredBirthdays.Count == 0)
            {
                BirthdayItems.Add(new DashboardBirthdayItem { DisplayText = "Keine Geburtstage in diesem Zeitraum.", IsPlaceholder = true });
                return;
            }

            // Versendete Geburtstagsgrüße des laufenden Jahres ermitteln
            var sentPatientIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int currentYear = DateTime.Today.Year;
            try
            {
                // A greeting counts as sent when a note from this year for the patient contains
                // both "Geburtstagsgruß" and "gesendet"; patient ids are compared
                // case-insensitively.
                var allNotes = await _databaseService.GetNotesByCategoryAsync("Notiz");
                foreach (var note in allNotes)
                {
                    if (note.CreatedAt.Year != currentYear) continue;
                    if (string.IsNullOrWhiteSpace(note.PatientId)) continue;
                    if (string.IsNullOrWhiteSpace(note.Inhalt)) continue;
                    if (note.Inhalt.Contains("Geburtstagsgruß", StringComparison.OrdinalIgnoreCase)
                        && note.Inhalt.Contains("gesendet", StringComparison.OrdinalIgnoreCase))
                    {
                        sentPatientIds.Add(note.PatientId);
                    }
                }

                // Auch E-Mail-Kategorie prüfen
                var emailNotes = await _databaseService.GetNotesByCategoryAsync("E-Mail");
                foreach (var note in emailNotes)
                {
                    if (note.CreatedAt.Year != currentYear) continue;
                    if (string.IsNullOrWhiteSpace(note.PatientId)) continue;
                    if (string.IsNullOrWhiteSpace(note.Inhalt)) continue;
                    // Email notes count when they contain the marker "[BIRTHDAY:" followed by the
                    // current year.
                    if (note.Inhalt.Contains($"[BIRTHDAY:{currentYear}]", StringComparison.OrdinalIgnoreCase))
                    {
                        sentPatientIds.Add(note.PatientId);
                    }
                }
            }
            catch { }

            foreach (var patient in filteredBirthdays)
            {
                // Compares month and day only, so a 29 February birthday is never marked as today
                // in non-leap years.
                bool isToday = patient.Geburtstag != null
                    && patient.Geburtstag.Value.Month == DateTime.Today.Month
                    && patient.Geburtstag.Value.Day == DateTime.Today.Day;

                BirthdayItems.Add(new DashboardBirthdayItem
                {
                    DisplayText = $"🎂 {patient.Geburtstag!.Value:dd.MM.} {patient.Vorname} {patient.Nachname}".Trim(),
                    Patient = patient,
                    IsPlaceholder = false,
                    IsGreetingSent = sentPatientIds.Contains(patient.Id),
                    IsToday = isToday
                });
            }
        }

        /// <summary>
        /// Offers owner filters only in Ultra sessions; otherwise the selector is hidden and
        /// emptied.
        /// </summary>
        private async Task RefreshAppointmentOwnerFiltersAsync(PracticeSettingsModel praxis)
        {
            if (!Core.AppSession.IsUltra)
            {
                ShowAppointmentOwnerFilter = false;
                AppointmentOwnerFilters.Clear();
                return;
            }

            var users = await _databaseService.GetAllUsersAsync();
            // Offers active users who are shown in the calendar and whose appointments the session
            // may see, masters first, then by name.
            var userChoices = users
                .Where(u => u.IsActive && u.IsShownInCalendar && Core.AppSession.CanSeeAppointmentOf(u.Id))
                .OrderByDescending(u => u.IsMaster)
                .ThenBy(u => u.ShownName)
                .ToList();

            var currentUser = Core.AppSession.CurrentUser;
            // The signed-in user is always offered, even if filtered out above; the database
            // record is used when there is one.
            if (currentUser != null && !userChoices.Any(u => u.Id == currentUser.Id))
            {
                var ownSource = users.FirstOrDefault(u => u.Id == currentUser.Id) ?? currentUser;
                userChoices.Insert(0, ownSource);
            }

            // With one choice or none there is nothing to filter, so the selector is hidden and
            // the selection cleared without saving it.
            if (userChoices.Count <= 1)
            {
                ShowAppointmentOwnerFilter = false;
                AppointmentOwnerFilters.Clear();
                _suppressOwnerFilterSave = true;
                SelectedAppointmentOwnerFilter = null;
                _suppressOwnerFilterSave = false;
                return;
            }

            // Counts first names so that users sharing one are labelled with their full ShownName
            // while others get just their first name.
            var firstNameCounts = userChoices
                .GroupBy(u => ExtractGreetingFirstName(u.ShownName, u.ShownName), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            // The "ALL" entry is always first and is the fallback selection.
            var filters = new List<DashboardApptOwnerFilterOption>
            {
                new DashboardApptOwnerFilterOption
                {
                    UserId = "ALL",
                    Label = "Alle Termine",
                    ColorHex = "#64748B",
                    IsMasterUser = false
                }
            };

            // Order is the signed-in user first, then masters, then by displayed name.
            foreach (var u in userChoices.OrderByDescending(u => currentUser != null && u.Id == currentUser.Id).ThenByDescending(u => u.IsMaster).ThenBy(u => u.ShownName).ToList())
            {
                string first = ExtractGreetingFirstName(u.ShownName, u.ShownName);
                string label = firstNameCounts.TryGetValue(first, out int c) && c > 1 ? u.ShownName : first;
                filters.Add(new DashboardApptOwnerFilterOption
                {
                    UserId = u.Id,
                    Label = "Nur " + label,
                    ColorHex = string.IsNullOrWhiteSpace(u.ColorHex) ? "#3A5A40" : u.ColorHex,
                    IsMasterUser = u.IsMaster
                });
            }

            // The choice is stored per signed-in user id, or under "MASTER" when nobody is signed
            // in; without a stored value, all appointments are shown.
            string currentFilterId = currentUser?.Id ?? "MASTER";
            string savedFilterId = "ALL";
            if (praxis.DbAppointmentFilterByUser != null
                && praxis.DbAppointmentFilterByUser.TryGetValue(currentFilterId, out var storedFilter)
                && !string.IsNullOrWhiteSpace(storedFilter))
            {
                savedFilterId = storedFilter;
            }

            // The stored id is matched case-insensitively; if that user is no longer offered, the
            // "ALL" entry is selected.
            var selected = filters.FirstOrDefault(o =>
                string.Equals(o.UserId, savedFilterId, StringComparison.OrdinalIgnoreCase))
                ?? filters[0];

            // The try/finally resets the flag even if filling the collection throws, so later
            // changes by the user are still saved.
            _suppressOwnerFilterSave = true;
            try
            {
                AppointmentOwnerFilters.Clear();
                foreach (var option in filters)
                    AppointmentOwnerFilters.Add(option);
                SelectedAppointmentOwnerFilter = selected;
                ShowAppointmentOwnerFilter = true;
            }
            finally
            {
                _suppressOwnerFilterSave = false;
            }
        }

        /// <summary>
        /// Handles a change made by the user: stores the choice per user in the settings file and
        /// reloads appointments with the cached patients, without awaiting the reload. Null values
        /// and non-Ultra sessions are ignored.
        /// </summary>
        partial void OnSelectedAppointmentOwnerFilterChanged(DashboardApptOwnerFilterOption? value)
        {
            if (_suppressOwnerFilterSave || value == null) return;
            if (!PraxismanagerV2.Core.AppSession.IsUltra) return;

            string currentFilterId = PraxismanagerV2.Core.AppSession.CurrentUser?.Id ?? "MASTER";
            var praxis = GetSettings();
            praxis.DbAppointmentFilterByUser ??= new();
            praxis.DbAppointmentFilterByUser[currentFilterId] = value.UserId;
            SaveSettings(praxis);

            _ = LoadUpcomingAppointmentsAsync(_lastLoadedPatients);
        }

        [RelayCommand]
        private async Task ToggleTodoAsync(TodoEntity todo)
        {
            if (todo == null) return;
            await _databaseService.SaveTodoAsync(todo);
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task ToggleTodoPrivateAsync(TodoEntity todo)
        {
            if (todo == null || !PraxismanagerV2.Core.AppSession.IsUltra || PraxismanagerV2.Core.AppSession.CurrentUser == null) return;
            todo.OwnerUserId = todo.IsPrivate ? string.Empty : PraxismanagerV2.Core.AppSession.CurrentUser.Id;
            await _databaseService.SaveTodoAsync(todo);
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task AddTodoAsync(string taskName)
        {
            if (string.IsNullOrWhiteSpace(taskName)) return;
            var t = new TodoEntity { Id = Guid.NewGuid().ToString("N"), TaskName = taskName, IsCompleted = false, DueDate = DateTime.Today };
            await _databaseService.SaveTodoAsync(t);
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task NavigateToPatientFromTodoAsync(TodoEntity todo)
        {
            if (todo == null || string.IsNullOrWhiteSpace(todo.PatientId)) return;
            var patientsVM = App.Services.GetRequiredService<PatientsViewModel>();
            // The patient is opened in the shared PatientsViewModel before navigating, so the
            // patients page shows that record.
            await patientsVM.OpenPatientDirectlyByIdAsync(todo.PatientId);
            _navigationService.Navigate(typeof(PraxismanagerV2.Views.Pages.PatientsPage));
        }

        /// <summary>
        /// Lists appointments from now until 23:59 seven days ahead, applying visibility rules, the
        /// owner filter and the show-all setting, and adds patient names and tag colors.
        /// </summary>
        private async Task LoadUpcomingAppointmentsAsync(List<PatientEntity> allPatients)
        {
            var praxis = GetSettings();
            var now = DateTime.Now;
            // An appointment counts if it ends at or after now and starts by the end of the
            // window, so one that is already in progress is still listed.
            DateTime nextWeek = DateTime.Today.AddDays(7).AddHours(23).AddMinutes(59);
            
            var upcomingList = new List<AppointmentDisplayModel>();
            var allAppts = await _databaseService.GetAllAppointmentsAsync();
            var appointments = allAppts
                .Where(a => a.EndTime >= now && a.StartTime <= nextWeek)
                .Where(a => !Core.AppSession.IsHiddenPrivateImport(a))
                .Where(a => !Core.AppSession.IsUltra || Core.AppSession.CanSeeAppointmentOf(a.OwnerUserId))
                .ToList();

            // Ultra: Termin-Filter (Dashboard-Ansicht) – zeigt nur Termine des gewählten Kontos.
            if (Core.AppSession.IsUltra && SelectedAppointmentOwnerFilter != null && !SelectedAppointmentOwnerFilter.IsAll)
            {
                // Owner ids are trimmed and compared case-insensitively; choosing a master user
                // also shows appointments that have no owner.
                string filterOwnerId = SelectedAppointmentOwnerFilter.UserId;
                bool includeUnassignedForMaster = SelectedAppointmentOwnerFilter.IsMasterUser;
                appointments = appointments
                    .Where(a => string.Equals((a.OwnerUserId ?? string.Empty).Trim(), filterOwnerId, StringComparison.OrdinalIgnoreCase)
                                || (includeUnassignedForMaster && string.IsNullOrWhiteSpace(a.OwnerUserId)))
                    .ToList();
            }

            // Settings für Tags laden (wird von mehreren Terminen genutzt)
            string jsonStringSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", PraxismanagerV2.Core.AppSession.SettingsFileName);
            // Tag definitions are read straight from the settings file; if reading fails the list
            // stays empty and every tag is shown grey.
            List<TagItem> availableTags = new();
            if (File.Exists(jsonStringSettings))
            {
                try
                {
                    var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var wrapperJson = File.ReadAllText(jsonStringSettings);
                    var wrapper = JsonSerializer.Deserialize<AppSettingsModel>(wrapperJson, opts);
                    if (wrapper?.PatientTags != null) availableTags = wrapper.PatientTags;
                }
                catch { }
            }

            foreach (var a in appointments)
            {
                // Wenn nicht alle angezeigt werden sollen, aber der Termin keinen Patienten hat, überspringen
                if (!praxis.DbShowAllAppointments && string.IsNullOrEmpty(a.PatientId))
                    continue;

                // Appointments whose patient is not found show "Unbekannt" with no email.
                var p = allPatients.FirstOrDefault(x => x.Id == a.PatientId);
                string pName = p != null ? p.DisplayName : "Unbekannt";
                string pEmail = p != null ? p.Email : "";
                
                var model = new AppointmentDisplayModel { Appointment = a, PatientName = pName, PatientEmail = pEmail };
                
                if (p != null && !string.IsNullOrWhiteSpace(p.Tags))
                {
                    // Tags are a comma-separated list; each name adds one color, with grey
                    // "#E0E0E0" for names that have no definition.
                    var myTags = p.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim());
                    foreach (var tagName in myTags)
                    {
                        var tagDef = availableTags.FirstOrDefault(t => t.Name.Equals(tagName, StringComparison.OrdinalIgnoreCase));
                        if (tagDef != null) model.TagColors.Add(tagDef.ColorHex);
                        else model.TagColors.Add("#E0E0E0");
                    }
                }

                upcomingList.Add(model);
            }

            // The collection is cleared and refilled in place, sorted by start time.
            UpcomingDashboardAppointments.Clear();
            foreach (var item in upcomingList.OrderBy(x => x.Appointment.StartTime))
            {
                UpcomingDashboardAppointments.Add(item);
            }
        }

        [RelayCommand]
        private async Task ShowAppointmentDetailsAsync(AppointmentDisplayModel? model)
        {
            if (model == null) return;
            // The quick view is modal and owned by the main window.
            var win = new PraxismanagerV2.Views.Windows.AppointmentQuickViewWindow(model) { Owner = Application.Current.MainWindow };
            win.ShowDialog();

            // The window sets OpenPatient when the user asked to open the patient; navigation
            // happens after the dialog closes.
            if (win.OpenPatient)
            {
                await NavigateToPatientAsync(model);
            }
        }

        [RelayCommand]
        private async Task NavigateToPatientAsync(AppointmentDisplayModel? model)
        {
            // Private appointments and appointments without a patient are ignored.
            if (model == null || model.IsPrivate || string.IsNullOrWhiteSpace(model.Appointment?.PatientId)) return;
            var patientsVM = App.Services.GetRequiredService<PatientsViewModel>();
            await patientsVM.OpenPatientDirectlyByIdAsync(model.Appointment.PatientId);
            _navigationService.Navigate(typeof(PraxismanagerV2.Views.Pages.PatientsPage));
        }

        [RelayCommand]
        private async Task OpenTodayBriefingAsync()
        {
            // The dashboard reloads after the briefing closes so any changes show up.
            await Views.Windows.PatientBriefingWindow.ShowForTodayAsync();
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task OpenPatientBriefingAsync(AppointmentDisplayModel? model)
        {
            if (model == null || model.IsPrivate || string.IsNullOrWhiteSpace(model.Appointment?.PatientId)) return;
            await Views.Windows.PatientBriefingWindow.ShowForPatientAsync(model.Appointment.PatientId);
            await LoadDataAsync();
        }

        [RelayCommand]
        private void SendConfirmationEmail(AppointmentDisplayModel? model)
        {
            // Delegates to the shared AppointmentsViewModel commands and runs them only if their
            // CanExecute allows it.
            if (model == null || model.IsPrivate) return;
            var appointmentsVM = App.Services.GetRequiredService<AppointmentsViewModel>();
            if (appointmentsVM.SendAppointmentConfirmationCommand.CanExecute(model))
                appointmentsVM.SendAppointmentConfirmationCommand.Execute(model);
        }

        [RelayCommand]
        private void SendReminderEmail(AppointmentDisplayModel? model)
        {
            if (model == null || model.IsPrivate) return;
            var appointmentsVM = App.Services.GetRequiredService<AppointmentsViewModel>();
            if (appointmentsVM.HandleEmailReminderCommand.CanExecute(model))
                appointmentsVM.HandleEmailReminderCommand.Execute(model);
        }

        [RelayCommand]
        private async Task CreateInvoiceFromAppointmentAsync(AppointmentDisplayModel? model)
        {
            if (model == null || model.IsPrivate || model.Appointment == null) return;

            var invoicesVM = App.Services.GetRequiredService<InvoicesViewModel>();
            await invoicesVM.PrepareFromAppointmentAsync(model.Appointment);

            _navigationService.Navigate(typeof(PraxismanagerV2.Views.Pages.InvoicesPage));
        }

        [RelayCommand]
        private async Task DeleteAppointmentAsync(AppointmentDisplayModel? model)
        {
            if (model == null || model.IsPrivate) return;
            // Nothing happens unless the user confirms the deletion.
            var result = Views.Windows.AppDialog.Show("Möchtest du den Termin '" + model.Appointment.Titel + "' wirklich löschen?", "Löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {

                bool sendEmail = false;
                // The email question is asked before deleting, and only when the patient has an
                // address.
                if (!string.IsNullOrWhiteSpace(model.PatientEmail))
                {
                    var mailRes = Views.Windows.AppDialog.Show("Möchtest du dem Patienten eine Terminabsage per E-Mail senden?", "Stornierungs-E-Mail", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (mailRes == MessageBoxResult.Yes)
                    {
                        sendEmail = true;
                    }
                }

                // The appointment is deleted and the dashboard reloaded before the email draft
                // opens.
                await _databaseService.DeleteAppointmentAsync(model.Appointment);
                await LoadDataAsync();

                if (sendEmail)
                {
                    // The patient is loaded again by id to build the salutation; if not found, no
                    // email is drafted.
                    var patient = await _databaseService.GetPatientAsync(model.Appointment.PatientId);
                    if (patient != null)
                    {
                        var praxis = GetSettings();
                        // The signature is the first space-separated word of the owner field as it
                        // stands, without the title filtering used for the greeting, or "Dein
                        // Praxisteam" when the field is empty.
                        string pDoc = string.IsNullOrWhiteSpace(praxis.Inhaber) ? "Dein Praxisteam" : praxis.Inhaber.Split(' ')[0];
                        string subject = $"Terminabsage: {model.Appointment.Titel} - {praxis.PraxisName}";
                        string briefanrede = patient.Briefanrede(praxis.StandardAnsprache);
                        string body;
                        // Only the exact value "Sie" gives the formal text; any other setting
                        // gives the informal one.
                        if (praxis.StandardAnsprache == "Sie")
                        {
                            body = $"{briefanrede}\n\nhiermit bestätige ich die Stornierung Ihres Termins am {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr.\n\nSollten Sie Fragen haben oder einen neuen Termin vereinbaren wollen, melden Sie sich gerne bei mir.\n\nViele Grüße,\n{pDoc}";
                        }
                        else
                        {
                            body = $"{briefanrede}\n\nhiermit bestätige ich die Stornierung unseres Termins am {model.Appointment.StartTime:dd.MM.yyyy} um {model.Appointment.StartTime:HH:mm} Uhr.\n\nSolltest du Fragen haben oder einen neuen Termin vereinbaren wollen, melde dich gerne bei mir.\n\nViele Grüße,\n{pDoc}";
                        }
                        
                        var previewWin = App.Services.GetRequiredService<PraxismanagerV2.Views.Windows.EmailPreviewWindow>();
                        // The draft opens for review with an empty list as the last argument;
                        // sending is left to the preview window.
                        previewWin.LoadDraft(model.Appointment.PatientId, model.PatientEmail, subject, body, new List<string>());
                        previewWin.ShowDialog();
                    }
                }
            }
        }
    }
}
