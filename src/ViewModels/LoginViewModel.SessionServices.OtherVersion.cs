/*
 * Runs the login screen of a WPF desktop app. On construction it starts an online license check
 * and a startup routine. Unless stored settings mark a first start, that routine checks for an
 * application update with a four-second limit before it opens the database and fills the user
 * list. Login works in one of two ways: against the stored master hash when the selected user uses
 * master-key recovery, or against that user's own Argon2 hash. Both fall back to the newest backup
 * SQLite file in the database folder, count failed attempts toward a lockout, and then run cloud
 * sync, an optional master-data refresh and the switch to the dashboard. Registration checks the
 * username and password rules, syncs the practice when not in demo mode, creates a new database,
 * hashes the password twice with separate salts, and saves and queues the new records; Windows
 * Hello login reuses ExecuteLoginAsync with the password comparison bypassed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;
using Velopack;
using System.Windows.Threading;

namespace PraxismanagerV2.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        /// <summary>
        /// Holds only active users, sorted by username; InitializeLoginScreenAsync rebuilds it and
        /// ApplyPendingInvitation can append a placeholder user.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<UserEntity> _availableUsers = new();
        
        /// <summary>
        /// Assigning this runs OnSelectedUserChanged, which derives IsMasterKeyNeeded and clears
        /// both messages, so any code that sets a user and then changes IsMasterKeyNeeded must do
        /// so in that order.
        /// </summary>
        [ObservableProperty]
        private UserEntity? _selectedUser;

        /// <summary>
        /// In master-key mode the Windows Hello command overwrites this with the key returned by
        /// RetrieveAndUnprotectDbKey before it calls ExecuteLoginAsync.
        /// </summary>
        [ObservableProperty]
        private string _password = string.Empty;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        [ObservableProperty]
        private string _successMessage = string.Empty;

        /// <summary>
        /// Starts as true; InitializeLoginScreenAsync sets it from whether the database holds any
        /// users, and ApplyPendingInvitation forces it to false.
        /// </summary>
        [ObservableProperty]
        private bool _isFirstStart = true;

        [ObservableProperty]
        private bool _isLoading;
        
        [ObservableProperty]
        private string _welcomeMessage = "Willkommen bei SolretoPro";

        /// <summary>
        /// Passed to database initialization and creation to choose demo or live data; during
        /// registration it also skips the cloud download and triggers demo seeding.
        /// </summary>
        [ObservableProperty]
        private bool _isDemoMode = false;

        /// <summary>
        /// When true, ExecuteLoginAsync ignores SelectedUser, takes the user whose name equals
        /// settings.LastLoggedInUser and checks the password against settings.MasterManagerHash
        /// with settings.MasterKeySalt.
        /// </summary>
        [ObservableProperty]
        private bool _isMasterKeyNeeded;

        /// <summary>
        /// Written only by TryWindowsHelloLoginAsync; it stays false if the availability check
        /// throws.
        /// </summary>
        [ObservableProperty]
        private bool _isWindowsHelloAvailable;

        [ObservableProperty]
        private string _loadingStatus = string.Empty;

        /// <summary>
        /// Progress from 0 to 100; registration moves it through 0, 25, 50 and 100, and demo mode
        /// jumps straight from 0 to 50.
        /// </summary>
        [ObservableProperty]
        private double _loadingProgress;

        /// <summary>
        /// Set only after the user accepts the update prompt, just before the download starts.
        /// </summary>
        [ObservableProperty]
        private bool _isUpdatingAndShuttingDown;

        [ObservableProperty]
        private string _newRegisterUsername = string.Empty;

        [ObservableProperty]
        private string _newRegisterPassword = string.Empty;

        [ObservableProperty]
        private string _newRegisterPasswordConfirm = string.Empty;

        [ObservableProperty]
        private bool _useInvitationCode;

        [ObservableProperty]
        private string _invitationCode = string.Empty;

        /// <summary>
        /// Set by ApplyPendingInvitation. RegisterNewUserAsync uses the id, lowercased, as the new
        /// account id, uses the manager hash in place of a freshly computed master hash, and keeps
        /// the practice name only when the username is present.
        /// </summary>
        private string? _pendingInviteUserId = null;
        private string? _pendingInviteUsername = null;
        private string? _pendingInviteManagerHash = null;

        /// <summary>
        /// Cleared when the PC reset dialog is confirmed.
        /// </summary>
        [ObservableProperty]
        private bool _showPcResetOption = false;

        // Holt den deaktivierten Beta/Standard-Schalter direkt aus der neuen Lizenz-Config
        public bool IsBetaCheckDisabled => AppLicenseManager.CurrentConfig.DisableBetaTestCheck;

        /// <summary>
        /// The services come only from the constructor and are readonly, so every command works
        /// with the same instances.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        private readonly ICryptoService _cryptoService;
        private readonly INavigationService _navigationService;
        private readonly ISessionService _sessionService;
        private readonly ISyncService _syncService;
        private readonly IDemoService _demoService;

        /// <summary>
        /// The constructor returns while the license check and InitializeAsync are still running.
        /// Neither is awaited, and the license check's result is discarded.
        /// </summary>
        public LoginViewModel(IDatabaseService databaseService, ICryptoService cryptoService, INavigationService navigationService, ISessionService sessionService, ISyncService syncService, IDemoService demoService)
        {
            _databaseService = databaseService;
            _cryptoService = cryptoService;
            _navigationService = navigationService;
            _sessionService = sessionService;
            _syncService = syncService;
            _demoService = demoService;

            // WICHTIG: Prüfe Lizenz/Gerätestatus sofort beim Start der App
            _ = AppLicenseManager.CheckAndUpdateOnlineAsync(false);

            // Decides between the update check and going straight to the login screen; the
            // constructor does not wait for it.
            InitializeAsync();
        }

        /// <summary>
        /// This is the hook generated for SelectedUser. A null user, or one without recovery, gives
        /// false, and clearing the messages removes an error left over from the previously selected
        /// user.
        /// </summary>
        partial void OnSelectedUserChanged(UserEntity? value)
        {
            IsMasterKeyNeeded = value?.UsesMasterKeyRecovery ?? false;
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
        }

        /// <summary>
        /// Stores the invitation and resets the screen to plain login. It then selects a matching
        /// existing user, or creates and saves a placeholder user so that the invited account can
        /// be chosen.
        /// </summary>
        public void ApplyPendingInvitation(string id, string username, string managerHash)
        {
            _pendingInviteUserId = id;
            _pendingInviteUsername = username;
            _pendingInviteManagerHash = managerHash;

            IsDemoMode = false;
            IsFirstStart = false; // Damit wir im Login-Screen bleiben und nicht Setup-Schritt 1 sehen!
            UseInvitationCode = false;
            InvitationCode = string.Empty;
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;

            // A user matches when its id starts with the pending id, or when its username equals
            // the pending username, both case-insensitively. For example, pending id "ab12"
            // matches a user id "AB12-ffff"; blank pending values never match.
            var user = AvailableUsers.FirstOrDefault(u => 
                (!string.IsNullOrWhiteSpace(_pendingInviteUserId) && u.Id.StartsWith(_pendingInviteUserId, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(_pendingInviteUsername) && string.Equals(u.Username, _pendingInviteUsername, StringComparison.OrdinalIgnoreCase))
            );

            if (user != null)
            {
                SelectedUser = user;
            }
            else
            {
                // No listed user matched, so a placeholder is added to the stored settings, with
                // the user list created first if it is missing.
                var settings = GetSettings();
                if (settings.Users == null) settings.Users = new System.Collections.Generic.List<UserEntity>();

                // Overwrites the username parameter. The fallback name and a new GUID id are used
                // only when the matching pending value is blank.
                username = !string.IsNullOrWhiteSpace(_pendingInviteUsername) ? _pendingInviteUsername! : "Behandler";
                var targetUserId = !string.IsNullOrWhiteSpace(_pendingInviteUserId) ? _pendingInviteUserId! : Guid.NewGuid().ToString();

                // The placeholder carries the inviting manager hash; its title and name fields are
                // fixed defaults, and no password hash or salt is set here.
                var newUser = new UserEntity
                {
                    Id = targetUserId,
                    Username = username,
                    Title = "Sprechstundenhilfe",
                    FirstName = "Neuer",
                    LastName = "Behandler",
                    ManagerHash = _pendingInviteManagerHash,
                    IsActive = true
                };

                settings.Users.Add(newUser);
                // Blocks until the settings are saved, so the user is stored before it appears in
                // the list and is selected.
                _databaseService.SaveSettingsAsync(settings).Wait();

                AvailableUsers.Add(newUser);
                // Selecting the new user runs OnSelectedUserChanged, which derives
                // IsMasterKeyNeeded from the placeholder's UsesMasterKeyRecovery.
                SelectedUser = newUser;
            }
        }

        /// <summary>
        /// Runs the update check on every start except the first, then hands over to
        /// InitializeLoginScreenAsync. When the user accepts an update, the app shuts down and the
        /// login screen is never initialized.
        /// </summary>
        private async Task InitializeAsync()
        {
            // IsFirstStart steht hier noch auf dem Standardwert true; den ersten Start zeigen die gespeicherten Einstellungen.
            if (GetSettings().IsFirstStart)
            {
                InitializeLoginScreenAsync();
                return;
            }

            // Shows the loading state while the update check runs; InitializeLoginScreenAsync
            // turns IsLoading off again.
            IsLoading = true;
            LoadingStatus = "Suche nach Updates...";
            LoadingProgress = 0;

            // Declared before the try block so that the catch block can still close the splash
            // window.
            UpdateManager? mgr = null;
            UpdateInfo? newVersion = null;
            UpdateSplashWindow? splash = null;

            try
            {
                // Neues Update-Backend setzen
                mgr = new UpdateManager("https://desktop.example/updates");
                // With Velopack, IsInstalled is false when the app does not run from an installed
                // copy; the check is then skipped and the login screen loads.
                if (mgr.IsInstalled)
                {
                    // The check starts here and races the delay below; if the delay wins, the
                    // check keeps running, but its result is never read.
                    var updateTask = mgr.CheckForUpdatesAsync();
                    // 4 Sekunden Timeout: Wartet maximal 4 Sek auf den Check, ansonsten geht's weiter (kein Blockieren!)
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(4));

                    // Example: a check that takes 6 seconds loses to the 4-second delay, so no
                    // prompt appears and login goes on; a check done in 1 second is awaited for
                    // its result.
                    if (await Task.WhenAny(updateTask, timeoutTask) == updateTask)
                    {
                        // Null means no newer release was found, and login continues without a
                        // prompt.
                        newVersion = await updateTask;

                        if (newVersion != null)
                        {
                            // The same version string is used in the prompt, the splash title and
                            // the deferred-update record.
                            string verStr = newVersion.TargetFullRelease.Version.ToString();
                            // Written inside the dispatcher callback. Dispatcher.Invoke is
                            // synchronous, so the value is read only after the dialog has closed.
                            bool installNow = false;

                            // LoginWindow und Startfenster verstecken, dann nach dem Update fragen
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                // Hides the login and startup windows so that the prompt is not
                                // shown on top of them; a failed Hide is ignored for that window.
                                foreach (Window win in Application.Current.Windows)
                                {
                                    if (win is LoginWindow || win is SplashScreenWindow)
                                    {
                                        try { win.Hide(); } catch { }
                                    }
                                }

                                var result = AppDialog.Show(
                                    $"Ein neues Update (Version {verStr}) ist verfügbar.\n\nMöchtest du das Update jetzt laden und installieren?",
                                    "Update verfügbar",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Information);
                                // Only an explicit Yes starts the install; No defers the update.
                                installNow = result == MessageBoxResult.Yes;
                            });

                            if (installNow)
                            {
                                // From this point the view model reports that the app is updating
                                // and will close.
                                IsUpdatingAndShuttingDown = true;
                                LoadingStatus = $"Update {verStr} wird geladen...";

                                // Splash anzeigen und alle anderen Fenster verstecken
                                Application.Current?.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        // Assigned inside the callback so that the progress update
                                        // below and the catch block can reach the window; if
                                        // creation throws, splash stays null.
                                        splash = new UpdateSplashWindow(verStr);
                                        splash.Show();
                                        foreach (Window win in Application.Current.Windows)
                                            if (win != splash) { try { win.Hide(); } catch { } }
                                    }
                                    catch { }
                                });

                                // The download runs on the thread pool, and no progress is passed
                                // to the splash window until it finishes.
                                await Task.Run(async () => await mgr.DownloadUpdatesAsync(newVersion));
                                LoadingStatus = "Update wird installiert. Neustart...";
                                LoadingProgress = 100;

                                // Uses a null check because the splash window may not have been
                                // created inside the swallowed catch.
                                splash?.UpdateProgress(100, "Fertig! SolreTo startet gleich neu…");

                                // Kurze sichtbare Pause, bevor neu gestartet wird
                                await Task.Delay(900);

                                // Velopack starts its updater, which waits for this process to
                                // exit, then applies the release and, with the flags passed here,
                                // runs silently and restarts the app; the shutdown below lets that
                                // exit happen.
                                mgr.WaitExitThenApplyUpdates(newVersion.TargetFullRelease, true, true);

                                // Beendet sämtliche Fenster und den Haupt-Prozess:
                                Application.Current?.Dispatcher.Invoke(() =>
                                {
                                    Application.Current.Shutdown();
                                });
                                // Returning here skips InitializeLoginScreenAsync, because the
                                // process is about to shut down.
                                return;
                            }
                            else
                            {
                                // Deferred Update setzen: Nächster Neustart/Login wird sofort zwangsgeupdated!
                                AppSession.SetDeferredUpdate(verStr);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Update-Check fehlgeschlagen: Splash auf dem UI-Thread schließen
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Any failure in the check, prompt or download ends here; the splash window is
                    // closed and the login screen still loads below.
                    try { splash?.Close(); } catch { }
                });
            }

            // Reached when the app is not installed, no update exists, the check timed out, the
            // update was deferred, or the check failed.
            InitializeLoginScreenAsync();
        }

        /// <summary>
        /// Reads the stored database key, opens the live or demo database on a background thread,
        /// then fills the user list. With no users, the screen switches to first-start setup.
        /// </summary>
        [RelayCommand]
        private async Task InitializeLoginScreenAsync()
        {
            // Lade den Master-Key sicher aus Windows DPAPI
            var storedDbKey = _cryptoService.RetrieveAndUnprotectDbKey();

            // Initialisiere die richtige Umgebung (Live oder Demo)
            await Task.Run(async () => await _databaseService.InitializeAsync(storedDbKey, IsDemoMode));
            // The loading state ends once the database is open, before the users are read.
            IsLoading = false;

            var settings = GetSettings();            
            var users = await _databaseService.GetUsersAsync();

            // A null or empty user list means first start, and the setup view is shown instead of
            // the user selection.
            if (users != null && users.Any())
            {
                IsFirstStart = false;
                // The bound collection and selection are changed on the UI thread, because this
                // method may resume on a worker thread after the awaits.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    AvailableUsers.Clear();
                    // Inactive users are left out, so a database that only has inactive users
                    // shows an empty list while IsFirstStart stays false.
                    foreach (var u in users.Where(x => x.IsActive).OrderBy(x => x.Username))
                    {
                        AvailableUsers.Add(u);
                    }

                    if (AvailableUsers.Any())
                    {
                        // Preselects the last logged-in user, or else the first name in sorted
                        // order. Selecting runs OnSelectedUserChanged, which may set
                        // IsMasterKeyNeeded to true; the next line then forces it back to false,
                        // so this order must be kept.
                        SelectedUser = AvailableUsers.FirstOrDefault(u => u.Username == settings.LastLoggedInUser) ?? AvailableUsers.First();
                        IsMasterKeyNeeded = false;
                    }
                });
            }
            else
            {
                // Shows setup instead of login.
                IsFirstStart = true;
            }
        }

        /// <summary>
        /// Only checks whether Windows Hello can be used and sets IsWindowsHelloAvailable; it never
        /// authenticates anyone.
        /// </summary>
        [RelayCommand]
        private async void TryWindowsHelloLoginAsync()
        {
            try
            {
                // A WinRT call; any status other than Available, such as no device or not
                // configured, leaves the flag false.
                var availability = await global::Windows.Security.Credentials.UI.UserConsentVerifier.CheckAvailabilityAsync();
                IsWindowsHelloAvailable = availability == global::Windows.Security.Credentials.UI.UserConsentVerifierAvailability.Available;
            }
            catch
            {
                IsWindowsHelloAvailable = false;
            }
        }

        /// <summary>
        /// Asks Windows Hello for consent. On success it calls ExecuteLoginAsync with the password
        /// comparison bypassed, so the user and lockout checks there still apply.
        /// </summary>
        [RelayCommand]
        private async Task ExecuteWindowsHelloLoginAsync()
        {
            ErrorMessage = string.Empty;

            try
            {
                var result = await global::Windows.Security.Credentials.UI.UserConsentVerifier.RequestVerificationAsync(
                    "Bitte bestätige deine Identität, um SolreTo zu entsperren.");

                // Only Verified continues; a canceled or failed prompt produces the error message
                // below.
                if (result == global::Windows.Security.Credentials.UI.UserConsentVerificationResult.Verified)
                {
                    if (IsMasterKeyNeeded)
                    {
                        // This key becomes Password. ExecuteLoginAsync still hashes it in
                        // master-key mode, but with the bypass set it does not compare the result
                        // to MasterManagerHash.
                        var key = _cryptoService.RetrieveAndUnprotectDbKey();
                        if (string.IsNullOrEmpty(key))
                        {
                            ErrorMessage = "Sicherheitsschlüssel nicht gefunden. Bitte melde dich einmalig manuell an.";
                            return;
                        }
                        Password = key;
                        await ExecuteLoginAsync(bypassPassword: true);
                    }
                    else
                    {
                        // Without master-key mode, Windows Hello needs a selected user and applies
                        // to that user.
                        if (SelectedUser == null)
                        {
                            ErrorMessage = "Bitte wähle zuerst deinen Namen aus.";
                            return;
                        }

                        // Windows Hello only unlocks the account that last logged in on this
                        // machine; any other selection has to use its password first.
                        if (SelectedUser.Username != GetSettings().LastLoggedInUser)
                        {
                            ErrorMessage = "Bitte melde dich einmalig manuell mit deinem Passwort an.";
                            return;
                        }

                        await ExecuteLoginAsync(bypassPassword: true);
                    }
                }
                else
                {
                    ErrorMessage = "Anmeldung abgebrochen oder fehlgeschlagen.";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Fehler bei der Windows Hello Authentifizierung: {ex.Message}";
            }
        }

        /// <summary>
        /// Asks the license server to release the PC lock for the stored license key, shows the
        /// confirmation window, and re-checks the license online after a confirmed reset.
        /// </summary>
        [RelayCommand]
        private async Task ResetPcLicenseAsync()
        {
            // The key comes from the practice settings; a missing practice or a blank key stops
            // before any server request.
            var key = GetSettings().Praxis?.LicenseKey;
            if (string.IsNullOrWhiteSpace(key))
            {
                ErrorMessage = "Kein Lizenzschlüssel vorhanden.";
                return;
            }

            // On failure the returned message becomes the error; on success it is passed to the
            // confirmation window together with the key.
            var (success, msg) = await AppLicenseManager.RequestPcResetAsync(key);
            if (!success)
            {
                ErrorMessage = msg;
                return;
            }

            var resetWindow = new Views.Windows.MachineConfirmWindow(msg, key);
            var mainLogin = Application.Current?.Windows
                .OfType<Views.Windows.LoginWindow>()
                .FirstOrDefault();
            // Centers the dialog over the login window when one is open; otherwise it opens with
            // its default position.
            if (mainLogin != null)
            {
                resetWindow.Owner = mainLogin;
                resetWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            
            // Anything other than true, such as closing or canceling, leaves the messages and the
            // reset option unchanged.
            if (resetWindow.ShowDialog() == true)
            {
                ErrorMessage = string.Empty;
                ShowPcResetOption = false;

                // Prüfe sofort online, ob die Lizenz (und Onlinestatus) wieder aktiv ist!
                var (isValid, updateMsg) = await AppLicenseManager.CheckAndUpdateOnlineAsync(true, false);
                // A valid license shows the success text; otherwise the server's message is shown
                // and the reset option is recalculated from it.
                if (isValid)
                {
                    SuccessMessage = "Die PC-Sperre wurde aufgehoben. Du kannst dich jetzt anmelden.";
                }
                else
                {
                    ErrorMessage = $"Achtung: {updateMsg}";
                    UpdatePcResetOption(isValid, updateMsg);
                }
            }
        }

        /// <summary>
        /// Refreshes the license metadata, enforces the global and per-user lockouts, verifies the
        /// password (in master-key mode or per user, with the backup fallback), resets the
        /// counters, runs the post-login sync and prompts, and finally shows the splash window and
        /// starts navigation.
        /// </summary>
        [RelayCommand]
        private async Task ExecuteLoginAsync(bool bypassPassword = false)
        {
            // Calls with the bypass come from the Windows Hello command, which has already cleared
            // the message itself.
            if (!bypassPassword) ErrorMessage = string.Empty;

            var settings = GetSettings();
            
            // Safeguard gegen Rollenänderungen direkt aus dem Mastertresor
            var freshLicBase = await _syncService.SyncLicenseMetadataFromSupabaseAsync();
            // When fresh license metadata arrives, it is saved both to the local license file and
            // to the settings before any lock check runs.
            if (freshLicBase != null)
            {
                // Serializing and deserializing converts the returned base config into the
                // extended type; properties with matching names are copied, and properties that
                // exist only on the extended type take their defaults.
                var freshLicExt = System.Text.Json.JsonSerializer.Deserialize<AppLicenseExtendedConfig>(
                    System.Text.Json.JsonSerializer.Serialize(freshLicBase))!;
                AppLicenseManager.SaveConfigLocally(freshLicExt);
                settings.Lizenz = freshLicExt;
                await _databaseService.SaveSettingsAsync(settings);
            }
            
            // Global lock. Example: with LockoutEndTime at 14:30 and the time now 14:10, login
            // stops with "bis 14:30"; after 14:30 the check passes even though IsLocked is still
            // true, and a successful login clears it.
            if (settings.IsLocked && settings.LockoutEndTime > DateTime.Now)
            {
                ErrorMessage = $"System ist bis {settings.LockoutEndTime:HH:mm} gesperrt.";
                return;
            }

            UserEntity? user;

            if (IsMasterKeyNeeded)
            {
                // Master-key login applies to the last logged-in user, not to SelectedUser; user
                // is null if no stored user has that name.
                user = settings.Users.FirstOrDefault(u => u.Username == settings.LastLoggedInUser);

                if (user != null && user.IsLocked && user.LockoutEndTime > DateTime.Now)
                {
                    ErrorMessage = $"Auge gesperrt bis {user.LockoutEndTime:HH:mm}";
                    return;
                }
                
                var pwd = Password;
                var salt = Convert.FromBase64String(settings.MasterKeySalt!);
                // Runs the Argon2 hash on a worker thread to keep the UI responsive; with the
                // bypass the hash is computed but never compared.
                var hash = await Task.Run(() => _cryptoService.HashPasswordWithArgon2(pwd, salt));
                
                if (!bypassPassword && hash != settings.MasterManagerHash)
                {
                    // A mismatch is first checked against the newest backup, which accepts either
                    // the backup's master hash or the selected user's backup hash.
                    if (await Task.Run(() => TryVerifyPasswordAgainstLatestBackup(pwd)))
                    {
                        // Passwort im Backup gefunden! Hash lokal aktualisieren und Login erlauben
                        var latestBackup = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(_databaseService.GetDatabasePath()!) ?? "", "SolreToBackup_*.sqlite")
                            .OrderByDescending(f => System.IO.File.GetCreationTime(f))
                            .FirstOrDefault();
                        // The backup is looked up again here; when it is found, the current master
                        // hash is replaced by the backup's value and the global counters are
                        // cleared.
                        if (latestBackup != null)
                        {
                            settings.MasterManagerHash = GetMasterManagerHashFromBackup(latestBackup);
                            settings.FailedLoginAttempts = 0;
                            settings.IsLocked = false;
                            settings.LockoutEndTime = null;
                            await _databaseService.SaveSettingsAsync(settings);
                        }
                    }
                    else
                    {
                        // Three failures lock the system for 30 minutes. Example: the first miss
                        // sets the count to 1 and shows 2 remaining attempts; the third miss sets
                        // IsLocked.
                        settings.FailedLoginAttempts++;
                        if (settings.FailedLoginAttempts >= 3)
                        {
                            settings.IsLocked = true;
                            settings.LockoutEndTime = DateTime.Now.AddMinutes(30);
                            ErrorMessage = "Gesperrt! Zu viele Fehlversuche.";
                        }
                        else
                        {
                            ErrorMessage = $"Fehlerhaftes Passwort. Verbleibende Versuche: {3 - settings.FailedLoginAttempts}";
                        }
                        await _databaseService.SaveSettingsAsync(settings);
                        return; // WICHTIG: Wir halten hier an und kehren sofort zum Login-Fenster zurück!
                    }
                }
            }
            else
            {
                // Without a selected user, the method returns without any message.
                if (SelectedUser == null) return;
                user = SelectedUser;

                // The same per-user lockout rule as the global one: an expired lock end time lets
                // the attempt proceed.
                if (user.IsLocked && user.LockoutEndTime > DateTime.Now)
                {
                    ErrorMessage = $"Auge gesperrt bis {user.LockoutEndTime:HH:mm}";
                    return;
                }

                if (!bypassPassword)
                {
                    var userPwd = Password;
                    // The per-user salt is stored as Base64 in the user's MasterKeySalt field,
                    // separate from the settings-level master salt.
                    var userSalt = Convert.FromBase64String(user.MasterKeySalt!);

                    // The concrete CryptoService verifies through its own method; any other
                    // implementation recomputes the hash and compares the strings.
                    bool isValid = await Task.Run(() =>
                    {
                        if (_cryptoService is PraxismanagerV2.Services.CryptoService concreteCrypto)
                        {
                            return concreteCrypto.VerifyPasswordWithArgon2(userPwd, userSalt, SelectedUser.PasswordHash!);
                        }
                        return _cryptoService.HashPasswordWithArgon2(userPwd, userSalt) == SelectedUser.PasswordHash;
                    });

                    if (!isValid)
                    {
                        // Unlike the master-key branch, this backup check runs on the calling
                        // thread, without Task.Run.
                        if (TryVerifyPasswordAgainstLatestBackup(Password))
                        {
                            // Passwort im Backup gefunden! Hash in der DB aktualisieren und Login erlauben
                            var latestBackup = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(_databaseService.GetDatabasePath()!) ?? "", "SolreToBackup_*.sqlite")
                                .OrderByDescending(f => System.IO.File.GetCreationTime(f))
                                .FirstOrDefault();
                            if (latestBackup != null)
                            {
                                // Only the backup's password hash is applied; the user id that
                                // comes back with it is not used.
                                var (userIdFromBackup, userHashFromBackup) = GetUserHashFromBackup(latestBackup, user.Username);
                                // The backup check may have succeeded through the master hash
                                // instead; then the username may have no backup hash, the current
                                // hash stays unchanged, and login still continues.
                                if (userHashFromBackup != null)
                                {
                                    user.PasswordHash = userHashFromBackup;
                                    user.FailedLoginAttempts = 0;
                                    user.IsLocked = false;
                                    user.LockoutEndTime = null;
                                    await _databaseService.SaveUserAsync(user);
                                }
                            }
                        }
                        else
                        {
                            // A per-user counter with the same limit of three and the same
                            // 30-minute lock; it is saved to the user record, not to the settings.
                            user.FailedLoginAttempts++;
                            if (user.FailedLoginAttempts >= 3)
                            {
                                user.IsLocked = true;
                                user.LockoutEndTime = DateTime.Now.AddMinutes(30);
                                ErrorMessage = "Gesperrt! Zu viele Fehlversuche.";
                            }
                            else
                            {
                                ErrorMessage = $"Fehlerhaftes Passwort. Versuche: {3 - user.FailedLoginAttempts}";
                            }
                            await _databaseService.SaveUserAsync(user);
                            return; // WICHTIG: Login abbrechen und im Login-Fenster bleiben!
                        }
                    }
                }
            }

            // user is null only in master-key mode when no stored user matches LastLoggedInUser;
            // the post-login steps are then skipped, but navigation still runs.
            if (user != null)
            {
                try
                {
                    // Counters are written only when something is set, which avoids a save on
                    // every clean login.
                    if (user.FailedLoginAttempts > 0 || user.IsLocked)
                    {
                        user.FailedLoginAttempts = 0;
                        user.IsLocked = false;
                        user.LockoutEndTime = null;
                        await _databaseService.SaveUserAsync(user);
                    }
                    
                    if (settings.FailedLoginAttempts > 0 || settings.IsLocked)
                    {
                        settings.FailedLoginAttempts = 0;
                        settings.IsLocked = false;
                        settings.LockoutEndTime = null;
                        await _databaseService.SaveSettingsAsync(settings);
                    }

                    if (user != null)
                    {
                        // Schritt 1: Cloud-Sync vorab — neue Praxis-Id / gelöschte Praxis aus Master-Tabelle
                        await _syncService.TestAndSyncPraxisIdAsync();

                        // Schritt 2: Den UI-Dialog ZUVOR auf dem UI-Thread anfragen
                        bool? confirmDialogResult = false;
                        // Users already allowed to use the master key get the data download
                        // without a question; everyone else is asked first.
                        if (!user.DarfMasterkeyNutzen)
                        {
                            // If Application.Current is null, Invoke is never made and the result
                            // is null, so the download is skipped.
                            confirmDialogResult = Application.Current?.Dispatcher.Invoke(() =>
                            {
                                return AppDialog.Show($"Sie sind neu am Standort '{settings.Praxis?.Name}' angemeldet!\n\nSollen Ihre aktuellen Stamm- und Patientendaten aus der Praxissoftware überschrieben und auf den neuesten Stand gebracht werden?", "Daten aktualisieren", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                            });
                        }

                        // Schritt 3: Jetzt erst den Cloud-Download auf einem Hintergrund-Thread ausführen!
                        if (user.DarfMasterkeyNutzen || confirmDialogResult == true)
                        {
                            // Task.Run unwraps the async call, so the await lasts until the
                            // download and sync have finished.
                            await Task.Run(() => _syncService.DownloadAndSyncStammdatenAsync(userInitiated: true, force: false));
                        }
                        // Settings are reloaded because the sync may have changed them. Every user
                        // is then marked as allowed, so later logins on this machine skip the
                        // download question.
                        settings = GetSettings();
                        foreach (var u in settings.Users)
                        {
                            u.DarfMasterkeyNutzen = true;
                        }
                        await _databaseService.SaveSettingsAsync(settings);

                        // Schritt 4: Falls nötig, die Stammdaten-Personen durchgehen und fragen
                        var stammdaten = await _databaseService.GetStammdatenPersonenAsync();
                        // The comparison needs a linked person id and at least one master-data
                        // person.
                        if (stammdaten != null && stammdaten.Any() && !string.IsNullOrEmpty(user.PersonId))
                        {
                            // Each person id is asked about only once: the id is recorded after
                            // the check even when no differences were found, the person was
                            // missing or the user declined.
                            if (!settings.StammdatenUpdateAbgefragtFuer.Contains(user.PersonId))
                            {
                                var myPerson = stammdaten.FirstOrDefault(p => p.Id == user.PersonId);
                                if (myPerson != null)
                                {
                                    // ToList runs the lazy comparison once, so it is not repeated
                                    // by Any and Join.
                                    var diffs = CheckStammdatenDifferences(user, myPerson).ToList();
                                    if (diffs.Any())
                                    {
                                        var updateNachricht = $"Ihre assoziierten Stammdaten sind anders als im letzten Backup.\nFolgende Angaben sind unterschiedlich:\n\n{string.Join("\n", diffs)}\n\nSollen diese Angaben in Ihren Personendaten aktualisiert werden?";
                                        bool? confirmUpdateResult = Application.Current?.Dispatcher.Invoke(() =>
                                        {
                                            return AppDialog.Show(updateNachricht, "Stammdaten aktualisieren", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                                        });

                                        if (confirmUpdateResult == true)
                                        {
                                            // Only a Yes copies the master-data values into the
                                            // user and saves the user record.
                                            UpdateUserFromStammdaten(user, myPerson);
                                            await _databaseService.SaveUserAsync(user);
                                        }
                                    }
                                }

                                settings.StammdatenUpdateAbgefragtFuer.Add(user.PersonId);
                                await _databaseService.SaveSettingsAsync(settings);
                            }
                        }

                        // Removes the stored notification filters from the newest backup file.
                        ClearBackupFiltersForLogin(user);
                    }
                }
                catch
                {
                }
            }

            {
                // If an update splash window is already open, it is activated, and the method
                // returns before the login window is hidden; otherwise a new splash window is
                // shown and the first login window is hidden.
                Action showSplashAndHideLogin = () =>
                {
                    try
                    {
                        foreach (var w in Application.Current.Windows)
                        {
                            if (w is Views.Windows.UpdateSplashWindow ss) { ss.Activate(); return; }
                        }
                        var sw = new Views.Windows.UpdateSplashWindow("wird geladen...");
                        sw.Show();
                        sw.Activate();
                        foreach (Window win in Application.Current.Windows)
                        {
                            if (win is Views.Windows.LoginWindow) { try { win.Hide(); } catch { } break; }
                        }
                    }
                    catch { }
                };
                // Runs on the UI thread because it creates windows and walks
                // Application.Current.Windows.
                Application.Current?.Dispatcher.Invoke(showSplashAndHideLogin);
                
                // Navigation is started but not awaited, and the method ends right after.
                _ = _navigationService.NavigateToDashboardAsync(user!, settings);
            }
        }
        /// <summary>
        /// Reads the Base64 master salt from the Settings table of a backup file. A missing, empty
        /// or undecodable value, or any SQLite error, returns null.
        /// </summary>
        private byte[] GetSaltFromBackup(string backupPath)
        {
            try
            {
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={backupPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Value FROM Settings WHERE Key = 'MasterKeySalt' LIMIT 1";
                var result = cmd.ExecuteScalar();
                if (result != null)
                {
                    var str = result.ToString();
                    if (!string.IsNullOrWhiteSpace(str))
                    {
                        return Convert.FromBase64String(str);
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Gets the manager hash from the most recently logged-in user in the backup's Users JSON,
        /// preferring users flagged as the distinguished master-key user. Returns null if there is
        /// no row, the JSON cannot be parsed, or an error occurs.
        /// </summary>
        private string GetMasterManagerHashFromBackup(string backupPath)
        {
            try
            {
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={backupPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                // The flag is compared with both numeric and text forms of true, because the
                // stored column may hold either an integer or a string.
                cmd.CommandText = "SELECT JsonData FROM Users WHERE IsMasterKeyUserDistinguished = 1 OR IsMasterKeyUserDistinguished = 'true' OR IsMasterKeyUserDistinguished = 'True' OR IsMasterKeyUserDistinguished = '1' ORDER BY LastLoginDate DESC LIMIT 1";
                var result = cmd.ExecuteScalar();
                // With no flagged user, it falls back to the most recently logged-in user of any
                // kind.
                if (result == null)
                {
                    using var cmd2 = conn.CreateCommand();
                    cmd2.CommandText = "SELECT JsonData FROM Users ORDER BY LastLoginDate DESC LIMIT 1";
                    result = cmd2.ExecuteScalar();
                }
                if (result != null && result != DBNull.Value)
                {
                    var json = result.ToString();
                    var user = System.Text.Json.JsonSerializer.Deserialize<UserEntity>(json);
                    return user?.ManagerHash;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Looks up one user by exact username with a bound parameter and returns the id and
        /// password hash from its JSON. No match or any error returns a pair of nulls.
        /// </summary>
        private (string UserId, string PasswordHash) GetUserHashFromBackup(string backupPath, string username)
        {
            try
            {
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={backupPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT JsonData FROM Users WHERE Username = @username LIMIT 1";
                cmd.Parameters.AddWithValue("@username", username);
                var result = cmd.ExecuteScalar();
                if (result != null && result != DBNull.Value)
                {
                    var json = result.ToString();
                    var user = System.Text.Json.JsonSerializer.Deserialize<UserEntity>(json);
                    return (user?.Id, user?.PasswordHash);
                }
            }
            catch { }
            return (null, null);
        }

        /// <summary>
        /// Tests the password against the backup file with the newest creation time, first as the
        /// master key with the backup's salt and manager hash, then as the selected user's
        /// password. Any exception returns false.
        /// </summary>
        private bool TryVerifyPasswordAgainstLatestBackup(string password)
        {
            try
            {
                var dbFolder = System.IO.Path.GetDirectoryName(_databaseService.GetDatabasePath()!) ?? "";
                var latestBackup = System.IO.Directory.GetFiles(dbFolder, "SolreToBackup_*.sqlite")
                    .OrderByDescending(f => System.IO.File.GetCreationTime(f))
                    .FirstOrDefault();

                if (latestBackup != null)
                {
                    // 1. Zuerst den Master-Key im Backup überprüfen
                    var salt = GetSaltFromBackup(latestBackup);
                    // With no salt in the backup, the master check is skipped and only the user
                    // check runs.
                    if (salt != null)
                    {
                        // The backup's master hash is recomputed with the backup's own salt, so
                        // this still matches after the live salt has changed.
                        var hash = _cryptoService.HashPasswordWithArgon2(password, salt);
                        var storedHash = GetMasterManagerHashFromBackup(latestBackup);
                        if (!string.IsNullOrEmpty(storedHash) && storedHash == hash)
                        {
                            return true;
                        }
                    }

                    // 2. Dann überprüfen, ob es das aktuelle User-Passwort aus dem Backup ist
                    if (SelectedUser != null)
                    {
                        // The user's salt comes from the live record, not from the backup, so this
                        // matches only if the backup hash was created with the same salt.
                        var userSalt = Convert.FromBase64String(SelectedUser.MasterKeySalt!);
                        var (userIdFromBackup, userHashFromBackup) = GetUserHashFromBackup(latestBackup, SelectedUser.Username);
                        if (!string.IsNullOrEmpty(userHashFromBackup))
                        {
                            bool isUserMatch = false;
                            if (_cryptoService is PraxismanagerV2.Services.CryptoService concreteCrypto)
                            {
                                isUserMatch = concreteCrypto.VerifyPasswordWithArgon2(password, userSalt, userHashFromBackup);
                            }
                            else
                            {
                                var computedHash = _cryptoService.HashPasswordWithArgon2(password, userSalt);
                                isUserMatch = computedHash == userHashFromBackup;
                            }

                            // A match by either route returns true, and the callers then copy the
                            // matching hash from the same backup file.
                            if (isUserMatch)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Deletes the named notification settings and the keys with the IgnoredOnDate prefix
        /// inside the newest backup file, changing that backup in place; any error is ignored.
        /// </summary>
        private void ClearBackupFiltersForLogin(UserEntity? user)
        {
            try
            {
                var dbFolder = System.IO.Path.GetDirectoryName(_databaseService.GetDatabasePath()!) ?? "";
                var latestBackup = System.IO.Directory.GetFiles(dbFolder, "SolreToBackup_*.sqlite")
                    .OrderByDescending(f => System.IO.File.GetCreationTime(f))
                    .FirstOrDefault();

                if (latestBackup != null)
                {
                    using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={latestBackup}");
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "DELETE FROM Settings WHERE Key IN ('LocalPcPercentageNotificationsIgnored', 'LicenseMarkedAsQuotaExceeded', 'ObsoleteNotificationsIgnoredByUserId') OR Key LIKE 'IgnoredOnDate_%'";
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// True only while RegisterNewUserAsync is running; the finally block resets it.
        /// </summary>
        private bool _isRegisteringNewUser = false;

        /// <summary>
        /// Validates the input, syncs the practice and database from the cloud when not in demo
        /// mode, creates a new local database, and stores the new user with its settings and person
        /// record. Outside demo mode it queues the records for upload, then opens the dashboard.
        /// </summary>
        [RelayCommand]
        private async Task RegisterNewUserAsync()
        {
            ErrorMessage = string.Empty;

            var username = NewRegisterUsername.Trim();
            var pwd = NewRegisterPassword;
            var confirmPwd = NewRegisterPasswordConfirm;

            // The title is Therapeut/in when the practice type is blank or Privatpraxis, and
            // Sprechstundenhilfe for any other type; the practice type is later set to
            // Privatpraxis regardless.
            string title = string.IsNullOrWhiteSpace(GetSettings().Praxis?.Praxistyp) || GetSettings().Praxis.Praxistyp == "Privatpraxis" ? "Therapeut/in" : "Sprechstundenhilfe";
            string firstName = "Behandler";
            string lastName = "SolreTo";
            string betrieb = "Privatpraxis";

            // 1. Pflichtfeld / Blank-Checks
            if (string.IsNullOrWhiteSpace(username))
            {
                ErrorMessage = "Bitte gib einen Benutzernamen ein.";
                return;
            }
            // Allows only ASCII letters, digits, underscore, space and period. For example, "team
            // 2" passes, while a name that contains ü fails.
            if (!System.Text.RegularExpressions.Regex.IsMatch(username, @"^[a-zA-Z0-9_ \.]+$"))
            {
                ErrorMessage = "Benutzername enthält unzulässige Zeichen.";
                return;
            }
            // The length is checked after trimming, so leading and trailing spaces do not count
            // toward the limit of 30.
            if (username.Length > 30)
            {
                ErrorMessage = "Benutzername maximal 30 Zeichen erlaubt.";
                return;
            }
            if (string.IsNullOrWhiteSpace(pwd))
            {
                ErrorMessage = "Bitte gib ein Passwort ein.";
                return;
            }
            // The password is not trimmed. The pattern has no anchors, so any run of 8 characters
            // other than newlines is enough; "Abcdef1!" passes every rule below.
            if (!System.Text.RegularExpressions.Regex.IsMatch(pwd, @".{8,}"))
            {
                ErrorMessage = "Passwort muss mindestens 8 Zeichen enthalten.";
                return;
            }
            if (!System.Text.RegularExpressions.Regex.IsMatch(pwd, @"[a-z]"))
            {
                ErrorMessage = "Passwort muss mindestens einen Kleinbuchstaben enthalten.";
                return;
            }
            if (!System.Text.RegularExpressions.Regex.IsMatch(pwd, @"[A-Z]"))
            {
                ErrorMessage = "Passwort muss mindestens einen Großbuchstaben enthalten.";
                return;
            }
            if (!System.Text.RegularExpressions.Regex.IsMatch(pwd, @"[0-9]"))
            {
                ErrorMessage = "Passwort muss mindestens eine Zahl enthalten.";
                return;
            }
            // Only the listed symbols count. For example, "Abcdefg1#" fails here even though # is
            // a special character.
            if (!System.Text.RegularExpressions.Regex.IsMatch(pwd, @"[@$!%*?&\-]"))
            {
                ErrorMessage = "Passwort muss mindestens ein Sonderzeichen (@$!%*?&-) enthalten.";
                return;
            }
            // An exact, case-sensitive comparison of the untrimmed strings.
            if (pwd != confirmPwd)
            {
                ErrorMessage = "Passwörter stimmen nicht überein.";
                return;
            }

            _isRegisteringNewUser = true;
            IsLoading = true;
            LoadingStatus = "Praxis wird aktualisiert...";
            LoadingProgress = 0;

            try
            {
                var settings = GetSettings();

                // Führt ZUERST die Cloud-Synchronisation aus, damit wir die Cloud-Id in die neue Datenbank übernehmen können!
                if (!IsDemoMode)
                {
                    // Syncs the practice id before the full download, so the cloud id can name the
                    // new database folder.
                    await _syncService.TestAndSyncPraxisIdAsync();
                    LoadingProgress = 25; // 25% -> Schritt 1 (Praxis) ✓
                    // WICHTIG: Wir laden die ganze Datenbank von der Cloud herunter, bevor wir einen lokalen Nutzer anlegen!
                    await _syncService.DownloadAndSyncAsync(string.Empty);
                    LoadingProgress = 50; // 50% -> Schritt 2 (Datenbank) ✓
                    // Settings are reloaded because the sync and download have replaced what was
                    // read before.
                    settings = GetSettings(); // Neu laden nach dem Download & TestAndSync!
                }
                else
                {
                    LoadingProgress = 50;
                }

                // Neue lokale Datei generieren (auch für die Cloud Id nutzen!)
                string? databaseFolder = !string.IsNullOrWhiteSpace(settings.Praxis?.Id) ? settings.Praxis.Id : null;
                // Uses the practice id as the folder when one exists; without it, the folder
                // argument is null.
                var newDbKey = await _databaseService.CreateNewDatabaseAsync(IsDemoMode, databaseFolder);

            // Salt & Hash für Masterkey / Inhaber (ist der aktuelle "Besitzer" des MasterTresors)
            var masterSalt = _cryptoService.GenerateSalt();
            // The master hash and the user hash come from the same password but from separate
            // salts, so the two stored hashes differ.
            var masterHash = _cryptoService.HashPasswordWithArgon2(pwd, masterSalt);

            // Salt & Hash für Mitarbeiter/angemeldeten Account
            var userSalt = _cryptoService.GenerateSalt();
            var userHash = _cryptoService.HashPasswordWithArgon2(pwd, userSalt);

            if (settings.Users == null) settings.Users = new System.Collections.Generic.List<UserEntity>();

            var targetPersonId = Guid.NewGuid().ToString();
            // An invited id is lowercased here, while ApplyPendingInvitation stored it as
            // received.
            var targetUserId = string.IsNullOrWhiteSpace(_pendingInviteUserId) ? Guid.NewGuid().ToString() : _pendingInviteUserId.ToLower();

            // A person record linked to the user through PersonId, with the same default names and
            // title.
            var stamm = new StammdatenPersonEntity
            {
                Id = targetPersonId,
                Name = lastName,
                Vorname = firstName,
                Taetigkeit = title,
                Modified = DateTime.UtcNow,
                HatAufmerksamkeitsBedarf = false
            };

            // DarfMasterkeyNutzen is false for live accounts, so their first login asks before
            // downloading master data.
            var newUser = new PraxismanagerV2.Core.Models.UserEntity
            {
                Id = targetUserId,
                Username = username,
                Title = title,
                FirstName = firstName,
                LastName = lastName,
                PersonId = targetPersonId,
                PasswordHash = userHash,
                MasterKeySalt = userSalt != null ? Convert.ToBase64String(userSalt) : null,
                UsesMasterKeyRecovery = false,
                IsActive = true,
                DarfMasterkeyNutzen = IsDemoMode,
                LastLoginDate = DateTime.Now,
                ManagerHash = !string.IsNullOrWhiteSpace(_pendingInviteManagerHash) ? _pendingInviteManagerHash : masterHash,
                Modified = DateTime.UtcNow
            };

            // Saves the master salt and hash at the settings level, where master-key login reads
            // them. An invitation's manager hash replaces the freshly computed hash.
            settings.MasterKeySalt = masterSalt != null ? Convert.ToBase64String(masterSalt) : null;
            settings.MasterManagerHash = !string.IsNullOrWhiteSpace(_pendingInviteManagerHash) ? _pendingInviteManagerHash : masterHash;
            settings.LastLoggedInUser = username;
            settings.IsFirstStart = false;
            // The practice is renamed from the fixed last name only when no invited username is
            // pending; otherwise the synced name is kept.
            settings.Praxis.Name = string.IsNullOrWhiteSpace(_pendingInviteUsername) ? $"{lastName}s Praxis" : settings.Praxis.Name;
            settings.Praxis.Praxistyp = betrieb;
            // The database path is relative to the practice id.
            settings.DatabasePath = $"{settings.Praxis.Id}/Solreto.sqlite";
            settings.Lizenz!.InstallationDate = DateTime.Now;
            
            // A missing or past license expiry is replaced by ForcedBuildDate.
            if (settings.Lizenz.Ablauf == null || settings.Lizenz.Ablauf <= DateTime.Now)
            {
                settings.Lizenz.Ablauf = AppSession.ForcedBuildDate;
            }

            // Speichern im Hauptkontext
            await _databaseService.SaveSettingsAsync(settings);
            // The settings are saved first, then the person, then the user.
            await _databaseService.SaveStammdatenPersonAsync(stamm);
            await _databaseService.SaveUserAsync(newUser);
            LoadingProgress = 100;

            // Auf Supabase hochladen
            if (!IsDemoMode && _syncService != null)
            {
                // Queues the practice under a fixed key, and the person and user under keys built
                // as practice id, underscore and record id.
                await _syncService.QueueItemChangeAsync("553004eb", "Praxis", settings.Praxis.Id, System.Text.Json.JsonSerializer.Serialize(settings.Praxis));
                await _syncService.QueueItemChangeAsync(settings.Praxis.Id, "Stammdaten", $"{settings.Praxis.Id}_{targetPersonId}", System.Text.Json.JsonSerializer.Serialize(stamm));
                await _syncService.QueueItemChangeAsync(settings.Praxis.Id, "Users", $"{settings.Praxis.Id}_{targetUserId}", System.Text.Json.JsonSerializer.Serialize(newUser));
            }

                // Demo data is seeded after the account exists; a seeding error is ignored and
                // registration still finishes.
                if (IsDemoMode)
                {
                    try
                    {
                        await _demoService.SeedDemoDataAsync();
                    }
                    catch { }
                }

                // Zeige 100% Ladebalken für eine Sekunde an!
                LoadingStatus = "Datenbank wird optimiert und SolreTo8 wird gestartet...";
                // Keeps the full progress bar visible for a second before navigation starts.
                await Task.Delay(1000);

                // Navigation is started but not awaited; a failure in it is not caught by the
                // handler below.
                _ = _navigationService.NavigateToDashboardAsync(newUser, settings);
            }
            catch (Exception ex)
            {
                // Any failure before navigation ends the loading state and shows the exception
                // message; the user stays on the registration screen.
                IsLoading = false;
                ErrorMessage = $"Fehler beim Anlegen des Benutzerkontos: {ex.Message}";
            }
            finally
            {
                _isRegisteringNewUser = false;
            }
        }

        /// <summary>
        /// Lazily yields a German label for each contact or address field that differs between the
        /// user and the person. Strings are compared exactly, so null and empty count as different.
        /// </summary>
        private IEnumerable<string> CheckStammdatenDifferences(PraxismanagerV2.Core.Models.UserEntity user, StammdatenPersonEntity stammdaten)
        {
            if (user.EMail != stammdaten.EMail) yield return "E-Mail-Adresse";
            if (user.Telefon != stammdaten.Telefon) yield return "Telefon";
            if (user.Mobil != stammdaten.Mobil) yield return "Mobil";
            if (user.Website != stammdaten.Website) yield return "Website";

            if (user.StrassenatzAdresszusatz != stammdaten.StrassenatzAdresszusatz) yield return "Strassenatz-Adresszusatz";
            if (user.Postfach != stammdaten.Postfach) yield return "Postfach";
            if (user.Postleitzahl != stammdaten.Postleitzahl) yield return "Postleitzahl";
            if (user.PostleitzahlOrt != stammdaten.PostleitzahlOrt) yield return "PLZ-Ort";
            if (user.Strasse != stammdaten.Strasse) yield return "Strasse";
            if (user.Ortsteil != stammdaten.Ortsteil) yield return "Ortsteil";

            // Datumsvergleich (Datumstyp in SQLite ist Text)
            var birthUser = DateTime.TryParse(user.GeburtsDatum, out var d1) ? d1.Date : (DateTime?)null;
            var birthStamm = DateTime.TryParse(stammdaten.Geburtstag, out var d2) ? d2.Date : (DateTime?)null;
            if (birthUser != birthStamm) yield return "Geburtsdatum";
        }

        /// <summary>
        /// Copies the same fields that CheckStammdatenDifferences compares, plus the title from the
        /// person's Taetigkeit; the birth date is copied as the raw string.
        /// </summary>
        private void UpdateUserFromStammdaten(PraxismanagerV2.Core.Models.UserEntity user, StammdatenPersonEntity stammdaten)
        {
            user.EMail = stammdaten.EMail;
            user.Telefon = stammdaten.Telefon;
            user.Mobil = stammdaten.Mobil;
            user.Website = stammdaten.Website;

            user.StrassenatzAdresszusatz = stammdaten.StrassenatzAdresszusatz;
            user.Postfach = stammdaten.Postfach;
            user.Postleitzahl = stammdaten.Postleitzahl;
            user.PostleitzahlOrt = stammdaten.PostleitzahlOrt;
            user.Strasse = stammdaten.Strasse;
            user.Ortsteil = stammdaten.Ortsteil;

            user.GeburtsDatum = stammdaten.Geburtstag;
            user.Title = stammdaten.Taetigkeit;
        }
    }
}
