/*
 * Holds the state of the settings page view model: bindable fields generated by the MVVM toolkit,
 * fixed option lists for the pickers, and the injected services. The constructor stores the
 * services, fills the data path and version text, loads settings, and then builds sorted views
 * over the service and partner collections. Version lookup tries the update manager of an
 * installed copy first and falls back to the assembly's file version and then its assembly
 * version. A native color dialog writes the online booking theme color. A refresh method re-reads
 * the JSON settings file and merges license, dashboard, travel, template and catalog values into
 * the in-memory models before it raises the permission-related properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Services;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using Velopack;
using Velopack.Sources;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using Wpf.Ui;
using AppSessionStorage = PraxismanagerV2.Core.AppSession;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class SettingsViewModel : ObservableObject
    {
        #region Properties

        /// <summary>
        /// Created by the field initializer rather than passed into the constructor like the
        /// services below, so each view model instance holds its own instance.
        /// </summary>
        private MicrosoftGraphService _microsoftGraphService = new MicrosoftGraphService();

        // UI States
        [ObservableProperty] private bool _isYearSelected = true;
        /// <summary>
        /// Of the three period flags, only the year flag above starts true, so the page opens with
        /// the yearly period chosen.
        /// </summary>
        [ObservableProperty] private bool _isMonthSelected;
        [ObservableProperty] private bool _isTwoYearsSelected;
        [ObservableProperty] private bool _isZoomConnecting;
        /// <summary>
        /// Changing this flag also raises a change for KeyVaultStatusText, so text bound to that
        /// derived property updates without a separate notification.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(KeyVaultStatusText))] private bool _isKeyVaultSynced;
        /// <summary>
        /// Null until an image is assigned, so bindings must tolerate a missing QR code.
        /// </summary>
        [ObservableProperty] private System.Windows.Media.Imaging.BitmapImage? _webAppQrCodeImage;
        [ObservableProperty] private string _expandedServiceId = string.Empty;
        [ObservableProperty] private int _selectedTabIndex = 1;
        /// <summary>
        /// Filled once in the constructor from the roaming application data folder; nothing in this
        /// class changes it later.
        /// </summary>
        [ObservableProperty] private string _currentAppDataPath = string.Empty;
        [ObservableProperty] private string _currentAppVersion = string.Empty;
        /// <summary>
        /// RefreshPermissions sets this to the first partner when it is still null after it fills
        /// an empty partner list.
        /// </summary>
        [ObservableProperty] private PartnerItem? _selectedPartner;

        /// <summary>
        /// These services are assigned only in the constructor, which stores them without null
        /// checks.
        /// </summary>
        private readonly ISnackbarService _snackbarService;
        private readonly IBackupService _backupService;
        private readonly IDatabaseService _databaseService;
        private readonly IDataMigrationService _migrationService;
        private readonly ICryptoService _cryptoService;
        private readonly IGoogleCalendarService _googleCalendarService;
        private readonly IForeignSystemImportService _foreignSystemImportService;
        private readonly IUpdateService _updateService;

        // Set while the option text is filled from the stored minutes, so the change handlers
        // neither map it back nor save.
        private bool _isLoadingAutoLogoutOption;
        /// <summary>
        /// Works like the auto-logout flag above, but for the inactivity shield option;
        /// RefreshPermissions sets it around assigning SelectedInactivityShieldOption.
        /// </summary>
        private bool _isLoadingInactivityShieldOption;
        private bool _updatingDeps;
        private List<RoomItem>? _bookingRoomOptionsCache;

        // Colors
        public ObservableCollection<ColorOption> PredefinedColors { get; } = new ObservableCollection<ColorOption>
        {
            new ColorOption { Name = "Zartgrün", Hex = "#E8F5E9" }, new ColorOption { Name = "Hellgrün", Hex = "#C8E6C9" },
            new ColorOption { Name = "Zartblau", Hex = "#E3F2FD" }, new ColorOption { Name = "Himmelblau", Hex = "#BBDEFB" },
            new ColorOption { Name = "Zartrosa", Hex = "#FCE4EC" }, new ColorOption { Name = "Rosa", Hex = "#F8BBD0" },
            new ColorOption { Name = "Zartrot", Hex = "#FFEBEE" }, new ColorOption { Name = "Hellrot", Hex = "#FFCDD2" },
            new ColorOption { Name = "Zartgelb", Hex = "#FFFDE7" }, new ColorOption { Name = "Hellgelb", Hex = "#FFF9C4" },
            new ColorOption { Name = "Zartorange", Hex = "#FFF3E0" }, new ColorOption { Name = "Hellorange", Hex = "#FFE0B2" },
            new ColorOption { Name = "Hellgrau", Hex = "#F5F5F5" }, new ColorOption { Name = "Grau", Hex = "#E0E0E0" },
            new ColorOption { Name = "Admin Gold", Hex = "#D4AF37" }, new ColorOption { Name = "Natura Grün", Hex = "#3A5A40" }
        };

        // Cloud Support
        [ObservableProperty] private string _cloudSupportServer = "-";
        /// <summary>
        /// Like the server field above, these start as "-" so the page shows a placeholder until
        /// UpdateCloudSupportInfo fills them, which RefreshPermissions calls when the license tier
        /// changes.
        /// </summary>
        [ObservableProperty] private string _cloudSupportDatabase = "-";
        [ObservableProperty] private string _cloudSupportUser = "-";

        // Data
        [ObservableProperty] private PracticeSettingsModel _praxis = new();
        /// <summary>
        /// Settings and Praxis start as empty models so bindings never see null before loading;
        /// RefreshPermissions writes into Praxis property by property instead of replacing the
        /// object.
        /// </summary>
        [ObservableProperty] private AppSettingsModel _settings = new();
        /// <summary>
        /// The constructor wraps this exact instance in a filtered, sorted view, and
        /// RefreshPermissions changes it only through Clear and Add, so the view stays attached to
        /// the list.
        /// </summary>
        [ObservableProperty] private ObservableCollection<LeistungItem> _leistungenList = new();
        [ObservableProperty] private string _searchLeistungText = string.Empty;
        /// <summary>
        /// Sorted by name through PartnersView; RefreshPermissions fills it only while it is empty.
        /// </summary>
        [ObservableProperty] private ObservableCollection<PartnerItem> _partnersList = new();

        /// <summary>
        /// These are display texts, not stored values; RefreshPermissions turns the stored minutes
        /// into one of them through FormatAutoLogoutOption.
        /// </summary>
        public List<string> AutoLogoutOptions { get; } = new List<string>
{
    "Deaktiviert (Nie)",
    "Nach 15 Minuten",
    "Nach 30 Minuten",
    "Nach 60 Minuten (1 Stunde)",
    "Nach 120 Minuten (2 Stunden)"
};

        /// <summary>
        /// The default equals the first entry of AutoLogoutOptions, so the picker starts on the
        /// disabled choice.
        /// </summary>
        [ObservableProperty]
        private string _selectedAutoLogoutOption = "Deaktiviert (Nie)";

        // Optionen für den sensiblen Datenbildschirm
        public List<string> InactivityShieldOptions { get; } = new List<string>
{
    "Deaktiviert (Nie)",
    "Nach 5 Minuten",
    "Nach 10 Minuten",
    "Nach 15 Minuten",
    "Nach 30 Minuten"
};

        /// <summary>
        /// The default equals the first entry of InactivityShieldOptions; the shield steps run from
        /// 5 to 30 minutes, while the auto-logout steps run from 15 to 120.
        /// </summary>
        [ObservableProperty]
        private string _selectedInactivityShieldOption = "Deaktiviert (Nie)";

        // Diagnostics / Feedback
        [ObservableProperty] private string _feedbackText = string.Empty;
        /// <summary>
        /// Get-only, so bindings keep the same collection for the view model's lifetime and items
        /// are only added or removed.
        /// </summary>
        public ObservableCollection<FeedbackAttachmentItem> FeedbackAttachments { get; } = new();
        [ObservableProperty] private string _licenseKeyInput = string.Empty;

        // Misc
        [ObservableProperty] private string _importProgressMessage = string.Empty;

        [ObservableProperty] private ObservableCollection<PracticeLocation> _locationsList = new();

        /// <summary>
        /// Get-only collection; its contents are filled outside this declaration.
        /// </summary>
        public ObservableCollection<BillingProfileOption> AvailableBillingProfilesForLocations { get; } = new();

        /// <summary>
        /// Eight fixed colors for locations, kept separate from the sixteen PredefinedColors above.
        /// </summary>
        public ObservableCollection<ColorOption> LocationColors { get; } = new ObservableCollection<ColorOption>
{
    new ColorOption { Name = "Petrol", Hex = "#0F766E" },
    new ColorOption { Name = "Blau", Hex = "#2563EB" },
    new ColorOption { Name = "Violett", Hex = "#7C3AED" },
    new ColorOption { Name = "Bernstein", Hex = "#D97706" },
    new ColorOption { Name = "Smaragd", Hex = "#059669" },
    new ColorOption { Name = "Koralle", Hex = "#DC2626" },
    new ColorOption { Name = "Indigo", Hex = "#4F46E5" },
    new ColorOption { Name = "Natura Grün", Hex = "#3A5A40" }
};

        [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<PraxismanagerV2.ViewModels.Pages.PermissionGroupViewModel> _editPermissionGroups = new();
        [ObservableProperty] private bool _isPermissionMatrixEnabled = true;
        /// <summary>
        /// The initial hint text, shown until other code replaces it.
        /// </summary>
        [ObservableProperty] private string _masterToggleHint = "Darf alles – inkl. Mitarbeiterverwaltung und Einstellungen.";
        /// <summary>
        /// Empty until another member sets it.
        /// </summary>
        private string _ownerUserId = string.Empty;

        [ObservableProperty]
        private string _myProfileOldPassword = string.Empty;

        [ObservableProperty]
        private string _myProfileNewPassword = string.Empty;

        [ObservableProperty]
        private string _myProfileConfirmPassword = string.Empty;

        private string _bookingRoomOptionsSignature = string.Empty;

        /// <summary>
        /// Three gradient choices, each pairing a short Key with a longer display Label.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<PraxismanagerV2.ViewModels.Pages.GradientOption> GradientOptions { get; } = new System.Collections.Generic.List<PraxismanagerV2.ViewModels.Pages.GradientOption>
{
    new PraxismanagerV2.ViewModels.Pages.GradientOption { Key = "Keiner", Label = "Einfarbig (kein Verlauf)" },
    new PraxismanagerV2.ViewModels.Pages.GradientOption { Key = "Heller", Label = "Verlauf: Hauptfarbe → heller" },
    new PraxismanagerV2.ViewModels.Pages.GradientOption { Key = "Dunkler", Label = "Verlauf: Hauptfarbe → dunkler" }
};

        /// <summary>
        /// Twelve preset theme colors; PickThemeColor lets the user choose any other color through
        /// the native dialog.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<PraxismanagerV2.ViewModels.Pages.ThemeColorPreset> ThemeColorPresets { get; } = new System.Collections.Generic.List<PraxismanagerV2.ViewModels.Pages.ThemeColorPreset>
{
    new PraxismanagerV2.ViewModels.Pages.ThemeColorPreset { Hex = "#10B981", Name = "Smaragd" },
    new PraxismanagerV2.ViewModels.Pages.ThemeColorPreset { Hex = "#3A5A40", Name = "Salbei" },
    new PraxismanagerV2.ViewModels.Pages.ThemeColorPreset { Hex = "#0EA5E9", Name = "Himmel" },
    new PraxismanagerV2.ViewModels.Pages.ThemeColorPreset { Hex = "#2563EB", Name = "Königsblau" },
    new PraxismanagerV2.ViewModels.Pages.ThemeColorPreset { Hex = "#6366F1", Name = "Indigo" },
    new PraxismanagerV2.ViewModels.Pages.ThemeColorPreset { Hex = "#8B5CF6", Name = "Lavendel" },
    new PraxismanagerV2.ViewModels.Pages.ThemeColorPreset { Hex = "#EC4899", Name = "Rose" },
    new PraxismanagerV2.ViewModels.Pages.ThemeColorPreset { Hex = "#EF4444", Name = "Koralle" },
    new PraxismanagerV2.ViewModels.Pages.ThemeColorPreset { Hex = "#F59E0B", Name = "Bernstein" },
    new PraxismanagerV2.ViewModels.Pages.ThemeColorPreset { Hex = "#A16207", Name = "Zimt" },
    new PraxismanagerV2.ViewModels.Pages.ThemeColorPreset { Hex = "#14B8A6", Name = "Türkis" },
    new PraxismanagerV2.ViewModels.Pages.ThemeColorPreset { Hex = "#475569", Name = "Schiefer" }
};

        /// <summary>
        /// Get-only, so bound lists keep the same collection and items are only added or removed.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<WorkstationItem> Workstations { get; } = new System.Collections.ObjectModel.ObservableCollection<WorkstationItem>();

        [ObservableProperty]
        private string _workstationInfo = string.Empty;

        #endregion

        #region Constructor

        /// <summary>
        /// The order matters: LoadSettings runs before the collection views are created, so the
        /// views wrap the collections as they exist after loading.
        /// </summary>
        public SettingsViewModel(
            ISnackbarService snackbarService,
            IBackupService backupService,
            IDatabaseService databaseService,
            IDataMigrationService migrationService,
            ICryptoService cryptoService,
            IGoogleCalendarService googleCalendarService,
            IForeignSystemImportService foreignSystemImportService,
            IUpdateService updateService)
        {
            _snackbarService = snackbarService;
            _backupService = backupService;
            _databaseService = databaseService;
            _migrationService = migrationService;
            _cryptoService = cryptoService;
            _googleCalendarService = googleCalendarService;
            _foreignSystemImportService = foreignSystemImportService;
            _updateService = updateService;

            // Resolves to the roaming application data folder plus a "PraxismanagerV2" subfolder,
            // for display on the settings page.
            CurrentAppDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2");

            CurrentAppVersion = GetCurrentVersion();

            // Runs before the views are built; if it assigned new collection objects afterwards,
            // the views below would still point at the old ones.
            LoadSettings();
            // GetDefaultView returns the shared view for this list instance, so every binding to
            // LeistungenList sees the same filter and sort.
            LeistungenView = CollectionViewSource.GetDefaultView(LeistungenList);
            // FilterLeistungen decides per item whether it is shown; calling Refresh on the view
            // re-applies it.
            LeistungenView.Filter = FilterLeistungen;
            LeistungenView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            
            // The partner view is sorted by name but has no filter, so every partner is shown.
            PartnersView = CollectionViewSource.GetDefaultView(PartnersList);
            PartnersView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
        }

        #endregion

        #region Velopack Setup

        /// <summary>
        /// Builds the display text with up to three sources: the update manager of an installed
        /// copy, the file version of the executing assembly, and its assembly version. Any failure
        /// outside the first attempt returns "Unbekannt".
        /// </summary>
        private string GetCurrentVersion()
        {
            try
            {
                // The inner catch swallows update manager errors so the local fallbacks below
                // still run.
                try
                {
                    var tempUpdateManager = new UpdateManager("https://update-server.example/updates");
                    // IsInstalled is false when the app was not installed through Velopack, for
                    // example when it runs from a build folder, and then the local version is
                    // used.
                    if (tempUpdateManager.IsInstalled)
                    {
                        var currentVeloVersion = tempUpdateManager.CurrentVersion;
                        if (currentVeloVersion != null)
                        {
                            return $"Version {currentVeloVersion}";
                        }
                    }
                }
                catch {}

            
                var fallbackVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                if (!string.IsNullOrWhiteSpace(fallbackVersion))
                {
                    return $"Version {fallbackVersion} (Lokal)";
                }

                // If the assembly carries no version, the interpolation prints nothing for it,
                // which gives "Version  (Lokal)".
                return $"Version {Assembly.GetExecutingAssembly().GetName().Version} (Lokal)";
            }
            catch
            {
                return "Unbekannt";
            }
        }

        // Gibt nur die reine Versionsnummer zurück (OHNE das Wort "Version"), ideal zum Vergleichen!
        private string GetCurrentVersionNumberOnly()
        {
            // Same lookup order as GetCurrentVersion, but with no prefix or "(Lokal)" suffix, so
            // the result can be compared or parsed directly.
            try
            {
                try
                {
                    var tempUpdateManager = new UpdateManager("https://update-server.example/updates");
                    if (tempUpdateManager.IsInstalled)
                    {
                        var currentVeloVersion = tempUpdateManager.CurrentVersion;
                        if (currentVeloVersion != null) return currentVeloVersion.ToString();
                    }
                }
                catch { }

                var fallbackVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                if (!string.IsNullOrWhiteSpace(fallbackVersion)) return fallbackVersion;

                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
            }
            catch
            {
                return "1.0.0.0";
            }
        }

        /// <summary>
        /// Opens the native Windows color dialog, preselects the current online booking theme
        /// color, and on confirmation stores the chosen color as "#RRGGBB" and notifies the theme
        /// change.
        /// </summary>
        [RelayCommand]
        private void PickThemeColor()
        {
            var cc = new CHOOSECOLOR();
            cc.lStructSize = Marshal.SizeOf(cc);
            // If the main window or its handle cannot be read, the owner stays zero and the dialog
            // opens without an owner window.
            try { cc.hwndOwner = new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle; } catch { }
            cc.Flags = 0x00000100 | 0x00000001; // CC_ANYCOLOR | CC_RGBINIT
            int[] custColors = new int[16];
            // Unmanaged buffer for the dialog's 16 custom colors of 4 bytes each, zeroed by
            // copying the empty array and freed at the end of the method.
            IntPtr custColorsPtr = Marshal.AllocCoTaskMem(16 * 4);
            Marshal.Copy(custColors, 0, custColorsPtr, 16);
            cc.lpCustColors = custColorsPtr;

            // Only a parsable existing color is preselected; invalid text is ignored and the
            // dialog starts with its default.
            if (!string.IsNullOrWhiteSpace(Praxis?.OnlineBooking?.ThemeColor))
            {
                try
                {
                    var col = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Praxis.OnlineBooking.ThemeColor);
                    // Win32 colors keep red in the low byte and blue in the third byte, for
                    // example "#3A5A40" gives 0x3A | 0x5A00 | 0x400000 = 0x405A3A.
                    cc.rgbResult = col.R | (col.G << 8) | (col.B << 16);
                }
                catch { }
            }

            // ChooseColor returns false when the user cancels, and then nothing is written.
            if (ChooseColor(ref cc))
            {
                if (Praxis?.OnlineBooking != null)
                {
                    // Reverses the packing above: 0x405A3A gives r = 0x3A, g = 0x5A and b = 0x40,
                    // which formats back to "#3A5A40".
                    byte r = (byte)(cc.rgbResult & 0xFF);
                    byte g = (byte)((cc.rgbResult >> 8) & 0xFF);
                    byte b = (byte)((cc.rgbResult >> 16) & 0xFF);
                    Praxis.OnlineBooking.ThemeColor = $"#{r:X2}{g:X2}{b:X2}";
                    // Called only after a new color was written, so canceling the dialog raises no
                    // theme change.
                    NotifyThemeChanged();
                }
            }
            Marshal.FreeCoTaskMem(custColorsPtr);
        }

        /// <summary>
        /// Re-reads the settings file and merges selected values into the in-memory state, keeping
        /// unsaved local work where the code checks for it, then raises the permission-related
        /// properties and reloads or clears the user list.
        /// </summary>
        public void RefreshPermissions()
        {
            try
            {
                // When the file is missing, nothing is merged, but the steps after the catch below
                // still run.
                if (System.IO.File.Exists(_settingsFilePath))
                {
                    string json = System.IO.File.ReadAllText(_settingsFilePath);
                    // Property names are matched case-insensitively, so JSON keys that differ from
                    // the model only in letter case still load.
                    var diskSettings = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // Lizenz- & Dashboard-Werte aktualisieren
                    var diskPraxis = diskSettings?.Praxis;
                    if (diskPraxis != null)
                    {
                        // Lizenz-Stempel nur übernehmen wenn Disk-Wert neuer ist
                        if (diskPraxis.LastOnlineCheck > Praxis.LastOnlineCheck)
                        {
                            // Example: a disk check newer than the in-memory one copies both the
                            // check stamp and the expiry; an older or equal check leaves both
                            // unchanged.
                            Praxis.LastOnlineCheck = diskPraxis.LastOnlineCheck;
                            Praxis.LicenseExpiresAt = diskPraxis.LicenseExpiresAt;
                        }

                        // Prüfen, ob sich die Lizenzstufe geändert hat (Ohne Neustart hochstufen!)
                        bool tierChanged = !string.Equals(diskPraxis.LicenseTier, Praxis.LicenseTier, StringComparison.OrdinalIgnoreCase);

                        // The tier is compared case-insensitively, so "pro" and "Pro" do not count
                        // as a change; a real change also takes over the key, expiry and cloud
                        // database settings.
                        if (tierChanged)
                        {
                            Praxis.LicenseTier = diskPraxis.LicenseTier;
                            Praxis.LicenseKey = diskPraxis.LicenseKey;
                            Praxis.LicenseExpiresAt = diskPraxis.LicenseExpiresAt;
                            Praxis.UseCloudDatabase = diskPraxis.UseCloudDatabase;
                            Praxis.CloudConnectionString = diskPraxis.CloudConnectionString;

                            // UI der Einstellungsseite direkt aktualisieren!
                            UpdateLicenseUI();
                            // Both UI updates run only on a tier change, after the new license and
                            // cloud values have been copied.
                            UpdateCloudSupportInfo();
                        }

                        // UI Einstellungen sofort auf der Settings Page übernehmen
                        Praxis.DefaultHideBehandlungsdatum = diskPraxis.DefaultHideBehandlungsdatum;

                        // Ultra-Status
                        Praxis.UltraTourCompleted = diskPraxis.UltraTourCompleted;
                        Praxis.UltraProfileSetupCompleted = diskPraxis.UltraProfileSetupCompleted;
                        Praxis.UltraCloudMigrationDone = diskPraxis.UltraCloudMigrationDone;
                        Praxis.DbLayoutMode = diskPraxis.DbLayoutMode;
                        Praxis.DbShowFinanceSummary = diskPraxis.DbShowFinanceSummary;
                        Praxis.DbFinanceSummaryTimeframe = diskPraxis.DbFinanceSummaryTimeframe;
                        Praxis.DbShowFinanceChart = diskPraxis.DbShowFinanceChart;
                        Praxis.DbFinanceChartTimeframe = diskPraxis.DbFinanceChartTimeframe;
                        Praxis.DbFinanceChartCompare = diskPraxis.DbFinanceChartCompare;
                        Praxis.DbFinanceChartExpenses = diskPraxis.DbFinanceChartExpenses;
                        Praxis.DbShowTasks = diskPraxis.DbShowTasks;
                        Praxis.DbTasksFilter = diskPraxis.DbTasksFilter;
                        Praxis.DbShowBirthdays = diskPraxis.DbShowBirthdays;
                        Praxis.DbBirthdaysFilter = diskPraxis.DbBirthdaysFilter;
                        Praxis.DbShowAppointments = diskPraxis.DbShowAppointments;
                        Praxis.DbShowAllAppointments = diskPraxis.DbShowAllAppointments;
                        Praxis.TravelStartAddress = diskPraxis.TravelStartAddress;
                        Praxis.TravelRatePerKm = diskPraxis.TravelRatePerKm;
                        Praxis.TravelBaseFee = diskPraxis.TravelBaseFee;
                        Praxis.TravelFreeKm = diskPraxis.TravelFreeKm;
                        Praxis.TravelChargeBothWays = diskPraxis.TravelChargeBothWays;
                        Praxis.TravelSplitSameAddress = diskPraxis.TravelSplitSameAddress;
                        Praxis.TravelBillingTextTemplate = diskPraxis.TravelBillingTextTemplate;
                        Praxis.DefaultAppointmentsAsHouseCall = diskPraxis.DefaultAppointmentsAsHouseCall;

                        // Dokumenten-Farbkategorien
                        if (diskPraxis.DocumentColorCategories != null && diskPraxis.DocumentColorCategories.Count > 0)
                        {
                            // An empty or missing category list on disk keeps the current
                            // categories instead of clearing them.
                            Praxis.DocumentColorCategories = diskPraxis.DocumentColorCategories;
                        }

                        // Zeitautomatik
                        Praxis.AutoLogoutMinutes = diskPraxis.AutoLogoutMinutes;
                        // The flag stops the option change handler from mapping the text back and
                        // saving while the text is set from disk; it is cleared again right after.
                        _isLoadingAutoLogoutOption = true;
                        SelectedAutoLogoutOption = FormatAutoLogoutOption(Praxis.AutoLogoutMinutes);
                        // The session value is set directly because the change handler is
                        // suppressed while the flag is set.
                        AppSessionStorage.AutoLogoutMinutes = Praxis.AutoLogoutMinutes;
                        _isLoadingAutoLogoutOption = false;
                        
                        // Sensibler Bildschirm
                        Praxis.InactivityShieldMinutes = diskPraxis.InactivityShieldMinutes;
                        _isLoadingInactivityShieldOption = true;
                        SelectedInactivityShieldOption = FormatInactivityShieldOption(Praxis.InactivityShieldMinutes);
                        // The same pattern as above: the application-wide shield value is set
                        // directly while the handler is suppressed.
                        App.InactivityShieldMinutes = Praxis.InactivityShieldMinutes;
                        _isLoadingInactivityShieldOption = false;

                        // Travel modes (for backward compat if not set)
                        Praxis.TravelCalculationMode = string.IsNullOrWhiteSpace(diskPraxis.TravelCalculationMode) ? "Custom" : diskPraxis.TravelCalculationMode;
                    }

                    // Commission partners comparison & refresh
                    if (diskSettings?.CommissionPartners != null && diskSettings.CommissionPartners.Count > 0)
                    {
                        // Disk partners are taken over only while the in-memory list is empty; a
                        // non-empty list is left untouched even when the disk holds other
                        // partners.
                        if (PartnersList.Count == 0)
                        {
                            foreach (var p in diskSettings.CommissionPartners)
                            {
                                AttachPartnerHandlers(p);
                                PartnersList.Add(p);
                            }
                            // Selects the first partner only when nothing is selected yet, so an
                            // existing selection survives.
                            if (SelectedPartner == null)
                                SelectedPartner = PartnersList.FirstOrDefault();
                            PartnersView?.Refresh();
                        }
                    }

                    // Tags laden, falls die Liste noch leer ist
                    if (diskSettings?.PatientTags != null && diskSettings.PatientTags.Count > 0)
                    {
                        // Follows the partner rule: tags are loaded only into an empty list.
                        if (PatientTagsList.Count == 0)
                        {
                            foreach (var tag in diskSettings.PatientTags)
                            {
                                AttachTagHandlers(tag);
                                PatientTagsList.Add(tag);
                            }
                        }
                    }

                    // Synchronisiere gelöschte Dokumentvorlagen IDs
                    if (diskSettings?.DeletedDocumentTemplateIds != null && diskSettings.DeletedDocumentTemplateIds.Count > 0)
                    {
                        // Deleted IDs are merged as a union, never removed; blank entries are
                        // skipped, duplicates are detected case-insensitively, and new entries are
                        // trimmed before they are added.
                        Settings.DeletedDocumentTemplateIds ??= new System.Collections.Generic.List<string>();
                        foreach (var deletedId in diskSettings.DeletedDocumentTemplateIds)
                        {
                            if (!string.IsNullOrWhiteSpace(deletedId) && 
                                !Settings.DeletedDocumentTemplateIds.Contains(deletedId, StringComparer.OrdinalIgnoreCase))
                            {
                                Settings.DeletedDocumentTemplateIds.Add(deletedId.Trim());
                            }
                        }
                    }

                    // Synchronisiere Dokumentvorlagen
                    // WICHTIG: Wenn der Benutzer gerade eine Vorlage bearbeitet hat oder Änderungen am Template ungespeichert vorliegen, 
                    // überschreiben wir die Liste NICHT, da sonst der Text im Editor gelöscht wird!
                    if (!HasUnsavedTemplateChanges)
                    {
                        if (diskSettings?.DocumentTemplates != null)
                        {
                            // The set is built after the merge above, so IDs deleted on disk also
                            // filter the templates loaded here.
                            var deletedIds = new System.Collections.Generic.HashSet<string>(Settings.DeletedDocumentTemplateIds ?? new System.Collections.Generic.List<string>(), StringComparer.OrdinalIgnoreCase);

                            // The current selection is remembered before Clear, because clearing
                            // the list drops the selected item.
                            string? prevId = SelectedDocumentTemplate?.Id;
                            string? prevTitle = SelectedDocumentTemplate?.Title;

                            DocumentTemplatesList.Clear();
                            foreach (var t in diskSettings.DocumentTemplates)
                            {
                                // Templates with a blank Id are always kept, since they cannot
                                // match a deleted ID; other Ids are trimmed before the lookup.
                                if (string.IsNullOrWhiteSpace(t.Id) || !deletedIds.Contains(t.Id.Trim()))
                                {
                                    AttachDocumentTemplateHandlers(t);
                                    DocumentTemplatesList.Add(t);
                                }
                            }

                            // Versuche das ausgewählte Template nach dem Neuladen wiederherzustellen
                            if (!string.IsNullOrEmpty(prevId) || !string.IsNullOrEmpty(prevTitle))
                            {
                                // The selection is restored by Id first, then by title ignoring
                                // case, then to the first template. For example, a template that
                                // was renamed but kept its Id is found by its Id.
                                SelectedDocumentTemplate = DocumentTemplatesList.FirstOrDefault(t =>
                                    (!string.IsNullOrEmpty(prevId) && t.Id == prevId)) ??
                                        DocumentTemplatesList.FirstOrDefault(t =>
                                            string.Equals(t.Title, prevTitle, StringComparison.OrdinalIgnoreCase)) ??
                                                DocumentTemplatesList.FirstOrDefault();
                            }
                            else
                            {
                                // With no previous selection, the selection is cleared instead of
                                // picking a template.
                                SelectedDocumentTemplate = null;
                            }
                        }
                    }

                    // Leistungen-Katalog Synchronisation
                    if (diskSettings?.Leistungen != null && diskSettings.Leistungen.Count != LeistungenList.Count && diskSettings.Leistungen.Count > 0)
                    {
                        // The catalog is replaced only when the disk count differs and is not
                        // zero, so edits that keep the count the same are not taken over by this
                        // refresh.
                        LeistungenList.Clear();
                        foreach (var l in diskSettings.Leistungen)
                        {
                            AttachLeistungHandlers(l);
                            LeistungenList.Add(l);
                        }
                        LeistungenView?.Refresh();
                    }
                }
            }
            catch { }

            // Runs after the merge, so the selected price profile's catalog reflects any services
            // just loaded.
            if (SelectedPriceProfile != null)
            {
                RefreshSelectedPriceProfileCatalog();
            }
            
            // These properties are derived and have no backing fields that change here, so they
            // are raised by hand to refresh bindings such as menu visibility.
            OnPropertyChanged(nameof(IsMasterUser));

            OnPropertyChanged(nameof(IsUltraAndMaster));
            OnPropertyChanged(nameof(IsNonMasterUltraUser));

            // Benutzerliste nur für Master-Benutzer laden, sonst leeren
            if (IsMasterUser)
            {
                // Started without being awaited, so RefreshPermissions returns before the users
                // are loaded and any exception stays in the returned task.
                _ = LoadUsersAsync();
            }
            else
            {
                // The clearing runs through the UI dispatcher because UsersList is a bound
                // collection and RefreshPermissions may be called from another thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UsersList.Clear();
                    SelectedEditUser = null;
                });
            }
        }


        #endregion
    }
}
