/*
 * View model for the login window and the first-start setup wizard. The constructor takes the
 * database, crypto and email services and runs the synchronous start steps in a fixed order. It
 * then starts a backup scan on the thread pool and an update check, which it exposes as
 * StartupUpdateCheckTask. If no update is found, that task runs the data-structure migration and
 * then starts the login screen. Most state lives in fields marked ObservableProperty. The computed
 * properties depend on SetupLicenseTier, FirstStartStep and the Ultra user list, and they report
 * changes only when something raises PropertyChanged for their names, as RefreshLicenseUI does.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core.Interfaces;
using QRCoder;
using Velopack;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;
using Microsoft.EntityFrameworkCore;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers; // Zwingend notwendig für SafeFile und andere Helfer
using PraxismanagerV2.Services; // Zwingend notwendig für DatabaseHelper_v2

namespace PraxismanagerV2.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        /// <summary>
        /// Services are assigned once in the constructor and never replaced; none of them is
        /// checked for null.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        private readonly ICryptoService _cryptoService;
        private readonly IEmailService _emailService;
        private bool _hasCheckedOnlineInSession;

        /// <summary>
        /// The CommunityToolkit source generator turns each field marked ObservableProperty into a
        /// public property with the capitalised name (here IsMasterKeyNeeded) that raises
        /// PropertyChanged on change; bindings use those generated names, not the fields.
        /// </summary>
        [ObservableProperty] private bool _isMasterKeyNeeded = true;
        [ObservableProperty] private ObservableCollection<PraxismanagerV2.Core.Models.UserEntity> _availableUsers = new ObservableCollection<PraxismanagerV2.Core.Models.UserEntity>();
        [ObservableProperty] private PraxismanagerV2.Core.Models.UserEntity _selectedUser;
        [ObservableProperty] private string _userPassword = string.Empty;
        [ObservableProperty] private string _password = string.Empty;
        [ObservableProperty] private string _errorMessage = string.Empty;
        [ObservableProperty] private string _successMessage = string.Empty;
        [ObservableProperty] private bool _isDemoMode;

        [ObservableProperty] private bool _showPcResetOption;
        [ObservableProperty] private bool _isRecoveryMode;
        [ObservableProperty] private bool _isTwoFactorStep;
        [ObservableProperty] private string _twoFactorPin = string.Empty;

        [ObservableProperty] private bool _isTwoFactorSetup;
        [ObservableProperty] private string _twoFactorSecretTemp = string.Empty;
        [ObservableProperty] private BitmapImage _twoFactorQrImage;
        [ObservableProperty] private string _recoveryEmailInput = string.Empty;

        /// <summary>
        /// Initial window size in pixels, 580 by 700, exposed as bindable properties.
        /// </summary>
        [ObservableProperty] private int _windowWidth = 580;
        [ObservableProperty] private int _windowHeight = 700;

        [ObservableProperty] private bool _isFirstStart;

        [ObservableProperty] private string _latestBackupDateDisplay = string.Empty;
        [ObservableProperty] private bool _showSmartBackupCard = true;
        /// <summary>
        /// Wizard step counter, starting at 0; every IsStepN and navigation property below is
        /// derived from this value by comparison.
        /// </summary>
        [ObservableProperty] private int _firstStartStep = 0;

        // Variable zum Speichern des gefundenen Backup-Ordners
        private string _latestBackupPath = string.Empty;
        [ObservableProperty] private bool _hasExistingBackup;

        /// <summary>
        /// Filled in the constructor from GetCurrentVersion before anything else can read it.
        /// </summary>
        [ObservableProperty] private string _currentAppVersion = string.Empty;
        [ObservableProperty] private bool _showTrialReminder;
        [ObservableProperty] private string _trialReminderText = string.Empty;
        [ObservableProperty] private string _trialReminderColor = "Gray";
        [ObservableProperty] private Wpf.Ui.Controls.SymbolRegular _trialReminderIcon = Wpf.Ui.Controls.SymbolRegular.Info24;

        [ObservableProperty] private string _setupMainUserName = string.Empty;

        private bool _setupDbExists;

        /// <summary>
        /// Get-only collection, so the instance never changes and only its contents do; its Count
        /// drives SetupHasExistingUltraUsers, which does not notify by itself when items are added.
        /// </summary>
        public ObservableCollection<PraxismanagerV2.Core.Models.UserEntity> SetupUltraUsers { get; } = new ObservableCollection<PraxismanagerV2.Core.Models.UserEntity>();

        [ObservableProperty] private PraxismanagerV2.Core.Models.UserEntity _setupSelectedUltraUser;

        [ObservableProperty] private string _setupUltraUserPassword = string.Empty;

        private string _existingDbUnlockPassword = string.Empty;

        /// <summary>
        /// Written by hand instead of with the attribute; SetProperty stores the value and raises
        /// PropertyChanged only when it differs from the current one.
        /// </summary>
        public string ExistingDbUnlockPassword
        {
            get => _existingDbUnlockPassword;
            set => SetProperty(ref _existingDbUnlockPassword, value);
        }

        [ObservableProperty] private bool _setupUltraUserVerified;

        /// <summary>
        /// The role match ignores case, so "master" and "MASTER" both count; no selection gives
        /// false.
        /// </summary>
        public bool SetupIsUltraMasterSelected =>
            SetupSelectedUltraUser != null &&
            string.Equals(SetupSelectedUltraUser.Role, "Master", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any selected user whose role is not Master counts as an employee, including a null or
        /// empty role.
        /// </summary>
        public bool SetupIsUltraEmployeeSelected =>
            SetupSelectedUltraUser != null &&
            !SetupIsUltraMasterSelected;

        [ObservableProperty] private string _setupLicenseKey = string.Empty;
        /// <summary>
        /// Tier text starts as "FREE"; the tier checks below trim it and upper-case it, so " ultra
        /// " is treated as ULTRA.
        /// </summary>
        [ObservableProperty] private string _setupLicenseTier = "FREE";

        [ObservableProperty] private bool _setupIsKleinunternehmer;
        [ObservableProperty] private bool _setupIsGewerbe;
        [ObservableProperty] private bool _setupHasSecondProfile;

        [ObservableProperty] private bool _setupIsHeilpraktiker = true;
        [ObservableProperty] private string _setupPraxisName = string.Empty;
        [ObservableProperty] private string _setupInhaber = string.Empty;
        [ObservableProperty] private string _setupStrasse = string.Empty;
        [ObservableProperty] private string _setupPlzOrt = string.Empty;
        [ObservableProperty] private string _setupSteuernummer = string.Empty;
        [ObservableProperty] private string _setupFinanzamt = string.Empty;
        [ObservableProperty] private string _setupIban = string.Empty;
        [ObservableProperty] private string _setupBank = string.Empty;

        [ObservableProperty] private string _setupProfile2Name = string.Empty;
        [ObservableProperty] private string _setupProfile2Prefix = string.Empty;
        [ObservableProperty] private string _setupProfile2Steuernummer = string.Empty;
        [ObservableProperty] private string _setupProfile2UmsatzsteuerBefreiung = "Kleinunternehmer (§ 19 UStG)";
        [ObservableProperty] private string _setupProfile2Strasse = string.Empty;
        [ObservableProperty] private string _setupProfile2PlzOrt = string.Empty;
        [ObservableProperty] private string _setupProfile2Bank = string.Empty;
        [ObservableProperty] private string _setupProfile2Iban = string.Empty;

        [ObservableProperty] private string _setupLogoPath = string.Empty;
        [ObservableProperty] private BitmapImage _setupLogoImage;

        /// <summary>
        /// Preset PDF accent colours as display name plus hex code; the default SetupPdfColor
        /// matches the "Natura Grün (Standard)" entry.
        /// </summary>
        public List<ColorPreset> AvailableColors { get; } = new List<ColorPreset>
        {
            new ColorPreset { Name = "Klassisch Schwarz", Hex = "#333333" },
            new ColorPreset { Name = "Dunkelgrau (Dezent)", Hex = "#666666" },
            new ColorPreset { Name = "Hellgrau", Hex = "#999999" },
            new ColorPreset { Name = "Natura Grün (Standard)", Hex = "#3A5A40" },
            new ColorPreset { Name = "Natura Hellgrün", Hex = "#577A5E" },
            new ColorPreset { Name = "Dunkelblau (Business)", Hex = "#0277BD" },
            new ColorPreset { Name = "Elegantes Marineblau", Hex = "#1A237E" },
            new ColorPreset { Name = "Weinrot (Premium)", Hex = "#880E4F" },
            new ColorPreset { Name = "Warmes Orange", Hex = "#E65100" },
            new ColorPreset { Name = "Medizinisch Türkis", Hex = "#00838F" },
            new ColorPreset { Name = "Kräftiges Violett", Hex = "#4A148C" },
            new ColorPreset { Name = "Zartes Rosa", Hex = "#F48FB1" },
            new ColorPreset { Name = "Goldgelb", Hex = "#FFB300" },
            new ColorPreset { Name = "Sanftes Braun", Hex = "#8D6E63" },
            new ColorPreset { Name = "Petrol", Hex = "#00695C" }
        };

        [ObservableProperty] private string _setupPdfColor = "#3A5A40";

        /// <summary>
        /// Font choices for the setup; SetupFont starts on the first entry, "Segoe UI".
        /// </summary>
        public List<string> AvailableFonts { get; } = new List<string>
        {
            "Segoe UI", "Arial", "Verdana", "Tahoma", "Trebuchet MS", "Georgia",
            "Times New Roman", "Palatino Linotype", "Consolas", "Calibri",
            "Comic Sans MS", "Gabriola", "Brush Script MT", "Century Gothic", "Corbel"
        };

        [ObservableProperty] private string _setupFont = "Segoe UI";
        [ObservableProperty] private string _setupBackupPath = string.Empty;
        /// <summary>
        /// Working hours are kept as "HH:mm" strings, not as time values.
        /// </summary>
        [ObservableProperty] private string _setupStartTime = "08:00";
        [ObservableProperty] private string _setupEndTime = "18:00";

        [ObservableProperty] private string _setupPassword = string.Empty;
        [ObservableProperty] private string _setupConfirmPassword = string.Empty;
        [ObservableProperty] private string _setupPasswordStrengthText = "Bitte Passwort eingeben";
        [ObservableProperty] private string _setupPasswordStrengthColor = "#757575";
        [ObservableProperty] private double _setupPasswordStrengthValue;

        [ObservableProperty] private string _setupRecoveryEmail = string.Empty;
        [ObservableProperty] private string _setupSmtpServer = "smtp.web.de";
        /// <summary>
        /// The SMTP port is held as text, so it is a string such as "587" and not a number.
        /// </summary>
        [ObservableProperty] private string _setupSmtpPort = "587";
        [ObservableProperty] private string _setupSmtpUser = string.Empty;
        [ObservableProperty] private string _setupSmtpPassword = string.Empty;
        [ObservableProperty] private string _smtpAutoDetectedText = string.Empty;

        [ObservableProperty] private bool _acceptedEula;
        [ObservableProperty] private bool _acceptedAvv;
        [ObservableProperty] private bool _acceptedPrivacy;

        [ObservableProperty] private string _praxisName = "SolreTo";
        [ObservableProperty] private string _inhaberName = "Heilpraktikerin";
        [ObservableProperty] private string _berufsbezeichnung = "Naturheilpraxis";
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private double _loadingProgress;
        [ObservableProperty] private string _loadingStatus = string.Empty;
        /// <summary>
        /// Starts as an already completed task, so awaiting it never hangs or hits null; the
        /// constructor replaces it with the running update check.
        /// </summary>
        public Task StartupUpdateCheckTask { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Plain auto-property without notification, so the update check raises PropertyChanged for
        /// it by hand after setting it.
        /// </summary>
        public bool IsUpdatingAndShuttingDown { get; private set; }

        [ObservableProperty] private bool _isWindowsHelloAvailable;

        [ObservableProperty] private bool _setupMicrosoftConnected;
        [ObservableProperty] private string _setupMicrosoftAccountEmail = string.Empty;
        [ObservableProperty] private bool _setupEnableMicrosoftEmail;

        [ObservableProperty] private bool _setupGoogleConnected;

        private bool _teamPracticePulled = false;
        private string _pendingInviteUserId;
        private string _pendingInviteUsername;

        /// <summary>
        /// Callbacks assigned from outside; they stay null until set, so invoking them requires a
        /// null check.
        /// </summary>
        public System.Action RequestClose { get; set; }
        public System.Action RequestOpenMainWindow { get; set; }
        public System.Action<bool> RequestFocusPassword { get; set; }

        /// <summary>
        /// Example: at FirstStartStep 3, IsStep3Active is true, and IsStep1Done and IsStep2Done are
        /// true, while IsStep3Done is false.
        /// </summary>
        public bool IsStep1Active => FirstStartStep == 1;
        public bool IsStep2Active => FirstStartStep == 2;
        public bool IsStep3Active => FirstStartStep == 3;
        public bool IsStep4Active => FirstStartStep == 4;
        public bool IsStep5Active => FirstStartStep == 5;

        public bool IsStep1Done => FirstStartStep > 1;
        public bool IsStep2Done => FirstStartStep > 2;
        public bool IsStep3Done => FirstStartStep > 3;
        public bool IsStep4Done => FirstStartStep > 4;

        public bool CanGoBackSetup => FirstStartStep > 1;
        /// <summary>
        /// Step 1 can be skipped only when no Ultra users already exist; steps 3 and 4 can always
        /// be skipped; steps 2 and 5 never can. Example: tier ULTRA with two users in
        /// SetupUltraUsers at step 1 gives false.
        /// </summary>
        public bool CanSkipCurrentStep => (FirstStartStep == 1 && !SetupHasExistingUltraUsers) || FirstStartStep == 3 || FirstStartStep == 4;

        /// <summary>
        /// The button reads "Jetzt anmelden &amp; starten →" only at step 1 with existing Ultra
        /// users and a non-Master user selected; in every other case it reads "Weiter →".
        /// </summary>
        public string NextSetupStepButtonText =>
            FirstStartStep == 1 && SetupHasExistingUltraUsers && SetupIsUltraEmployeeSelected
                ? "Jetzt anmelden & starten →"
                : "Weiter →";

        /// <summary>
        /// The setter also notifies SetupShowExistingDbBox, but only when the value actually
        /// changed, because that box depends on this flag.
        /// </summary>
        public bool SetupDbExists
        {
            get => _setupDbExists;
            set
            {
                if (SetProperty(ref _setupDbExists, value))
                    OnPropertyChanged(nameof(SetupShowExistingDbBox));
            }
        }

        /// <summary>
        /// The existing-database box shows only when a database exists and the tier is not ULTRA.
        /// </summary>
        public bool SetupShowExistingDbBox =>
            SetupDbExists && !SetupIsUltra;

        /// <summary>
        /// Under ULTRA exactly one of this and SetupNeedsNewUltraMainUser is true; for any other
        /// tier both are false.
        /// </summary>
        public bool SetupHasExistingUltraUsers =>
            SetupIsUltra && SetupUltraUsers.Count > 0;

        public bool SetupNeedsNewUltraMainUser =>
            SetupIsUltra && !SetupHasExistingUltraUsers;

        public bool SetupIsUltra
        {
            get
            {
                // A null or blank tier never counts as Ultra; the comparison runs on the trimmed,
                // upper-cased text.
                if (string.IsNullOrWhiteSpace(SetupLicenseTier)) return false;
                return SetupLicenseTier.Trim().ToUpper() == "ULTRA";
            }
        }

        public bool SetupIsPremium
        {
            get
            {
                if (string.IsNullOrWhiteSpace(SetupLicenseTier)) return false;
                // Both "PREM" and "PREMIUM" are accepted in any case or spacing.
                var t = SetupLicenseTier.Trim().ToUpper();
                return (t == "PREM" || t == "PREMIUM") && !SetupIsUltra;
                
            }
        }

        /// <summary>
        /// Any non-blank tier other than FREE or TEST counts as licensed, including unlisted
        /// strings. Example: "BASIC" gives a license and, with neither Premium nor Ultra, makes
        /// SetupIsBasic true.
        /// </summary>
        public bool SetupHasLicense
        {
            get
            {
                if (string.IsNullOrWhiteSpace(SetupLicenseTier)) return false;
                var t = SetupLicenseTier.Trim().ToUpper();
                return t != "FREE" && t != "TEST";
            }
        }

        public bool SetupIsBasic => SetupHasLicense && !SetupIsPremium && !SetupIsUltra;
        public bool SetupNeedsLicense => !SetupHasLicense;
        /// <summary>
        /// TEST has no license but may still use Google sync, as do Premium and Ultra; FREE, blank
        /// and Basic may not.
        /// </summary>
        public bool SetupCanUseGoogleSync => SetupIsPremium || SetupIsUltra || (!string.IsNullOrWhiteSpace(SetupLicenseTier) && SetupLicenseTier.Trim().ToUpper() == "TEST");

        /// <summary>
        /// Computed properties have no backing field, so bindings see a new value only when
        /// PropertyChanged is raised for their names. This method does that for every value derived
        /// from the tier, the Ultra user list, the selected Ultra user and the step-dependent skip
        /// and button text.
        /// </summary>
        private void RefreshLicenseUI()
        {
            OnPropertyChanged(nameof(SetupIsBasic));
            OnPropertyChanged(nameof(SetupIsPremium));
            OnPropertyChanged(nameof(SetupIsUltra));
            OnPropertyChanged(nameof(SetupHasLicense));
            OnPropertyChanged(nameof(SetupNeedsLicense));
            OnPropertyChanged(nameof(SetupCanUseGoogleSync));

            OnPropertyChanged(nameof(SetupShowExistingDbBox));
            OnPropertyChanged(nameof(SetupHasExistingUltraUsers));
            OnPropertyChanged(nameof(SetupNeedsNewUltraMainUser));
            OnPropertyChanged(nameof(SetupIsUltraMasterSelected));
            OnPropertyChanged(nameof(SetupIsUltraEmployeeSelected));
            OnPropertyChanged(nameof(CanSkipCurrentStep));
            OnPropertyChanged(nameof(NextSetupStepButtonText));
        }

        /// <summary>
        /// Derived from SetupLogoPath and not included in RefreshLicenseUI, so it needs its own
        /// notification when the path changes.
        /// </summary>
        public bool HasSetupLogo => !string.IsNullOrWhiteSpace(SetupLogoPath);

        /// <summary>
        /// The synchronous calls run in the order shown on the constructing thread before the
        /// object is returned; only the backup scan and the update check continue after it.
        /// </summary>
        public LoginViewModel(IDatabaseService databaseService, ICryptoService cryptoService, IEmailService emailService)
        {
            _databaseService = databaseService;
            _cryptoService = cryptoService;
            _emailService = emailService;

            // Sets the default backup folder first, so the field is filled before the later start
            // steps run.
            SetupBackupPath = SafeFile.DefaultBackupFolder();

            CurrentAppVersion = GetCurrentVersion();

            MigrateFromStoreVersion();
            CheckFirstStart();
            LoadPraxisData();
            CheckWindowsHelloAvailability();

            // Die blockierende Suche nach Backups ist ausgelagert
            Task.Run(() => CheckForExistingBackups());

            // Der Update-Check blockiert die Login-Anzeige nicht. Nur wenn wirklich
            // ein Update da ist, bleibt das Fenster kurz stehen (Animation + Restart).
            StartupUpdateCheckTask = CheckForUpdatesAndInitializeAsync();
        }

        // --- Update-Check fuer den Splash-Screen (Rueckgabe an StartupFlowService) ---
        // Bei wirklich vorhandenem Update startet der Updater den Restart selbst; den
        // uebernimmt das StartupFlowService zusammen mit dem Lade-Splash. Bei "kein
        // Update" / Fehler laeuft der Start ganz normal durch.
        private async Task CheckForUpdatesAndInitializeAsync()
        {
            // The empty catch swallows every exception, so a failure anywhere in the update
            // branch, including the restart call, falls through to the normal start below.
            try
            {
                // A null result means no update is available; otherwise the result is passed to
                // UpdateAndRestart.
                var update = await UpdateHelper.CheckAndDownloadUpdateAsync(useBetaChannel: false);

                if (update != null)
                {
                    // Ein Update liegt vor -> kurz anzeigen, dann beenden fuer den Updater.
                    // Beim Start ist der Close-Butler harmlos (nichts ausstehend) und der
                    // Skip-Close-Prompt ist gesetzt, daher beendet sich die App sofort.
                    IsUpdatingAndShuttingDown = true;
                    // The flag and the skip-prompt request are set before Shutdown, so the exit
                    // prompt is suppressed when the app closes.
                    CloseButler.SkipNextExitPrompt();
                    OnPropertyChanged(nameof(IsUpdatingAndShuttingDown));

                    // The two-second pause leaves the update notice visible before the restart
                    // begins.
                    await Task.Delay(2000);
                    // The updater restart is requested first and the application shutdown second,
                    // in that order.
                    UpdateHelper.UpdateAndRestart(update);
                    Application.Current.Shutdown();
                    // Returning here skips the data-structure migration and the login-screen
                    // start, since the app is closing.
                    return;
                }
            }
            catch
            {
                // Kein Update / kein Netzwerk / Fehler -> einfach normal weiter.
            }

            // KEIN Update: jetzt erst sicherstellen, dass die Datenstruktur auf der
            // aktuellen Version ist (received_backups usw.). Das ist lokal, aber bei CloudDrive
            // auf Netzwerk-Laufwerken auch Netzwerk-IO -> gehoert zum Ladebildschirm nach dem
            // Splash/Update-Check, NICHT in den reinen UI-Konstruktor.
            try { LegacyMigrationService.MigrateDataStructure(); } catch { }

            // Danach der Anmeldebildschirm: Lizenz-Schnellcheck, Datenbank öffnen, Benutzer laden.
            InitializeLoginScreenAsync();
        }
    }
}
