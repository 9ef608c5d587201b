/*
 * Takes the login screen from program start to the main window. InitializeLoginScreenAsync runs an
 * online license check with a time limit, may switch an Ultra install to cloud mode, opens the
 * database with the stored key (or the "cloud" placeholder), loads the active users, and then
 * either waits on the login step or asks for the master key. ExecuteLoginAsync checks the typed
 * password against the selected user's ASCII and salted hashes and may store a new hash. It then
 * hands over to the two-factor step or to CompleteLoginFlowAsync, which picks the database key,
 * runs the document update when needed, sets the session user and raises the open and close
 * events. Settings are a JSON file in the roaming application-data folder and are read from disk
 * again on each GetSettings call, so every step sees what the last SaveSettings wrote.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Infrastructure;
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        // Sind die Praxisdaten im Setup bereits aus einem vorhandenen Ultra-Team
        // übernommen worden? Dann entfallen die Praxis-Schritte im Setup.
        public bool SetupSkipPracticeSteps =>
            _teamPracticePulled && (!SetupHasExistingUltraUsers || !SetupIsUltraMasterSelected);

        /// <summary>
        /// Because the method is async void, callers cannot await it. On first start it only runs
        /// the license setup, and only when a setup key is already present; IsLoading is never
        /// touched there. On every other path IsLoading stays true until the finally block. The run
        /// ends in one of three states: the login step with users loaded, the Windows Hello check
        /// started, or IsMasterKeyNeeded set.
        /// </summary>
        private async void InitializeLoginScreenAsync()
        {
            // If first start, route to installer page and abort normal initialization
            if (IsFirstStart)
            {
                // With a blank setup key the first-start branch returns at once, so none of the
                // normal database or user loading below runs.
                if (!string.IsNullOrWhiteSpace(SetupLicenseKey))
                {
                    await InitializeFirstStartLicenseAsync();
                }
                return;
            }

            // The finally block below resets this on every exit, including the early returns
            // inside the database branch.
            IsLoading = true;

            try
            {
                // Direkt-Sandbox: im Demo-Modus keine Online-Lizenzprüfung.
                if (!IsDemoMode)
                {
                    // 1. Schnell-Lizenzcheck + Update-Prüfung (voll integriert in den Autologin)
                    var setting = GetSettings();
                    // The online check only runs when a license key is stored; without one,
                    // startup goes straight to the database step with no message.
                    if (!string.IsNullOrWhiteSpace(setting.Praxis?.LicenseKey))
                    {
                        LoadingStatus = "Prüfe Lizenz & Version...";
                        try
                        {
                            // The call is not cancelled when the timeout wins; it keeps running,
                            // and its result is simply never read here.
                            var licResultTask = AppLicenseManager.CheckAndUpdateOnlineAsync(true, false);
                            // Warte maximal 6.0 Sekunden auf die Antwort der Lizenz- und Update-Server!
                            var timeoutTask = Task.Delay(6000);
                            // Whichever task finishes first is returned. If the six-second delay
                            // wins, the license result is ignored and startup continues. For
                            // example, a server that answers after seven seconds has no effect on
                            // this screen.
                            var completedTask = await Task.WhenAny(licResultTask, timeoutTask);

                            // IsCompletedSuccessfully rules out faulted and cancelled tasks, so
                            // reading Result below cannot throw. A failed check is skipped in
                            // silence like a timeout.
                            if (completedTask == licResultTask && licResultTask.IsCompletedSuccessfully)
                            {
                                var licResult = licResultTask.Result;
                                // The reset option appears only for a failed check whose message
                                // mentions another PC. The error text is then set with the prefix;
                                // other failures leave ErrorMessage unchanged.
                                UpdatePcResetOption(licResult.ok, licResult.message);
                                if (ShowPcResetOption)
                                {
                                    ErrorMessage = "Achtung: " + licResult.message;
                                }
                            }
                        }
                        catch { }
                    }
                }

                // A fresh copy of the settings file. It is the copy that is changed and saved by
                // the cloud probe below.
                var settings = GetSettings();

                // Ultra: Ist eine Cloud-Verbindung hinterlegt, der Cloud-Modus aber noch aus,
                // wird geprüft, ob das Team in der Cloud existiert, und der Cloud-Modus aktiviert.
                bool isUltra = settings.Praxis != null && settings.Praxis.LicenseTier?.Trim().ToUpper() == "ULTRA";
                // The tier is trimmed and upper-cased before the compare, so " ultra" counts as
                // Ultra. The cloud probe runs only when cloud mode is still off and a connection
                // string exists.
                if (isUltra && !IsDemoMode && settings.Praxis != null &&
                    !settings.Praxis.UseCloudDatabase &&
                    !string.IsNullOrWhiteSpace(settings.Praxis.CloudConnectionString))
                {
                    LoadingStatus = "Prüfe Ultra-Team...";
                    try
                    {
                        // A probe that returns false or throws leaves cloud mode off. The catch
                        // swallows the error, so startup goes on with the local settings.
                        if (await Helpers.CloudTeamProbe.TeamExistsAsync(settings.Praxis.CloudConnectionString))
                        {
                            settings.Praxis.UseCloudDatabase = true;
                            SaveSettings(settings);
                            // The settings are read back after saving, so the checks below see the
                            // stored UseCloudDatabase value.
                            settings = GetSettings();
                        }
                    }
                    catch { }
                }

                // This may be null or empty. Unless the cloud placeholder below applies, that ends
                // in the master-key prompt.
                string? storedDbKey = _cryptoService.RetrieveAndUnprotectDbKey();

                // Ultra: Im Cloud-Modus hinterlegt Setup/Cloud-Join keinen lokalen DB-Key –
                // der Praxis-DB-Key kommt aus der Cloud und wird erst nach dem Datenbankstart
                // lokal gespeichert. Ein nicht vorhandener Key darf dort keine falsche
                // Master-Passwort-Anmeldung erzwingen. Der Platzhalter "cloud" unterscheidet
                // den Cloud-Modus von einer fehlenden DB-Verbindung.
                if (isUltra && !IsDemoMode && settings.Praxis != null && settings.Praxis.UseCloudDatabase && string.IsNullOrEmpty(storedDbKey))
                {
                    // Only the Ultra, non-demo, cloud-mode case with no local key gets the
                    // placeholder. Any other empty key falls to the else branch and requires the
                    // master key.
                    storedDbKey = "cloud";
                }

                if (!string.IsNullOrEmpty(storedDbKey))
                {
                    LoadingStatus = "Bereite Datenbank vor...";
                    try
                    {
                        // The database is opened on a thread-pool thread so the login window stays
                        // responsive. An exception from InitializeAsync comes back through the
                        // await into the catch below.
                        await Task.Run(async () =>
                        {
                            await _databaseService.InitializeAsync(storedDbKey, IsDemoMode);
                        });

                        // Users are loaded for every tier before the Ultra branch, so the user
                        // list is filled even when the master key is asked for next.
                        await LoadLoginUsersAsync(settings);

                        if (isUltra)
                        {
                            // For Ultra, an empty or null user list after a successful start leads
                            // to the master-key prompt instead of the login step.
                            var users = await _databaseService.GetAllUsersAsync();
                            if (users != null && users.Any())
                            {
                                // Dispatcher.Invoke runs the check on the UI thread. Because
                                // CheckWindowsHelloAvailability is async void, Invoke returns as
                                // soon as that method reaches its first incomplete await.
                                Application.Current.Dispatcher.Invoke(() => CheckWindowsHelloAvailability());
                                return; // Exit the method, staying on Login Step
                            }
                            else
                            {
                                IsMasterKeyNeeded = true;
                                return;
                            }
                        }
                        else
                        {
                            // Outside Ultra, the master key is always requested after startup,
                            // even when the database opened with the stored key.
                            IsMasterKeyNeeded = true;
                            return; // Exit the method, staying on Login Step
                        }
                    }
                    catch
                    {
                        // Any failure while opening the database or loading users leads to the
                        // master-key prompt. The exception itself is discarded.
                        IsMasterKeyNeeded = true;
                        return; // Exit the method, staying on Login Step
                    }
                }
                else
                {
                    // Reached when no key is stored and the cloud placeholder did not apply.
                    IsMasterKeyNeeded = true;
                }
            }
            finally
            {
                // Runs after every return above. For Ultra it therefore runs after
                // CheckWindowsHelloAvailability has only started, not finished.
                IsLoading = false;
            }
        }

        // Die aktiven Benutzer stehen zur Anmeldung zur Auswahl, der zuletzt angemeldete ist vorgewählt.
        private async Task LoadLoginUsersAsync(AppSettingsModel settings)
        {
            // A null result from the database service is treated as an empty list, which leaves
            // AvailableUsers empty and SelectedUser null.
            var loginUsers = await _databaseService.GetAllUsersAsync() ?? new List<UserEntity>();
            // Inactive users are never offered on the login screen.
            AvailableUsers = new System.Collections.ObjectModel.ObservableCollection<UserEntity>(loginUsers.Where(u => u.IsActive));
            // The last user is matched by exact, case-sensitive username. If that user is missing
            // or inactive, the first active user is preselected; with no active users the
            // selection is null.
            SelectedUser = AvailableUsers.FirstOrDefault(u => u.Username == settings.LastLoggedInUser) ?? AvailableUsers.FirstOrDefault();
        }

        /// <summary>
        /// Copies the database and settings file from a packaged-app folder into the roaming
        /// ApplicationData folder, despite the variable name below. It does nothing once a database
        /// already exists there.
        /// </summary>
        private void MigrateFromStoreVersion()
        {
            string currentLocalAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");

            // An existing database is never overwritten by this method.
            if (File.Exists(Path.Combine(currentLocalAppData, "Database", "praxis_datenbank.db")))
            {
                return;
            }

            string packagesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
            if (!Directory.Exists(packagesPath))
            {
                return;
            }

            // The search looks for package folders under LocalApplicationData\Packages whose names
            // contain "Praxismanager".
            var storeDirs = Directory.GetDirectories(packagesPath, "*Praxismanager*");
            if (storeDirs.Length == 0)
            {
                return;
            }

            foreach (var storeDir in storeDirs)
            {
                // Inside each package, LocalCache\Roaming is tried first and LocalState is the
                // fallback when that folder does not exist.
                string storeRoamingPath = Path.Combine(storeDir, @"LocalCache\Roaming\PraxismanagerV2");

                if (!Directory.Exists(storeRoamingPath))
                {
                    storeRoamingPath = Path.Combine(storeDir, @"LocalState\PraxismanagerV2");
                }

                string storeDbPath = Path.Combine(storeRoamingPath, "Database", "praxis_datenbank.db");
                if (File.Exists(storeDbPath))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.Combine(currentLocalAppData, "Database"));
                        // The overwrite flag mainly matters for the settings copy, since the
                        // database target was checked to be missing above.
                        File.Copy(storeDbPath, Path.Combine(currentLocalAppData, "Database", "praxis_datenbank.db"), true);
                        string storeSettingsFile = Path.Combine(storeRoamingPath, AppSession.SettingsFileName);
                        if (File.Exists(storeSettingsFile))
                        {
                            File.Copy(storeSettingsFile, Path.Combine(currentLocalAppData, AppSession.SettingsFileName), true);
                        }

                        // Stops after the first package whose copy succeeds. With several matching
                        // packages, the order from GetDirectories decides which one wins.
                        break;
                    }
                    catch
                    {
                        // A failed copy moves on to the next package folder. Anything already
                        // copied stays in place.
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the version text in three steps: the version the updater reports for an installed
        /// build, then the executable's file version marked "(Lokal)", then the assembly version
        /// marked "(Lokal)". Any unexpected failure gives "Unbekannt".
        /// </summary>
        private string GetCurrentVersion()
        {
            try
            {
                try
                {
                    // The Velopack UpdateManager is created here only to read the install state
                    // and current version. An exception from it falls through to the file version
                    // below.
                    var dummy = new Velopack.UpdateManager("https://desktop.vendor.example/updates");
                    if (dummy.IsInstalled && dummy.CurrentVersion != null)
                    {
                        return $"Version {dummy.CurrentVersion}";
                    }
                }
                catch { }

                string? exeFileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
                if (!string.IsNullOrWhiteSpace(exeFileVersion))
                {
                    return "Version " + exeFileVersion + " (Lokal)";
                }

                return $"Version {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version} (Lokal)";
            }
            catch
            {
                return "Unbekannt";
            }
        }

        private string GetCurrentVersionNumberOnly()
        {
            try
            {
                try
                {
                    var dummy = new Velopack.UpdateManager("https://desktop.vendor.example/updates");
                    if (dummy.IsInstalled && dummy.CurrentVersion != null)
                    {
                        return dummy.CurrentVersion.ToString();
                    }
                }
                catch { }

                string? exeFileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
                if (!string.IsNullOrWhiteSpace(exeFileVersion))
                {
                    return exeFileVersion;
                }

                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
            }
            catch
            {
                return "1.0.0.0";
            }
        }

        private async void CheckWindowsHelloAvailability()
        {
            // Start checking Master with empty password in the background immediately
            // to see if we can log in via Windows Hello without overlapping with user typing!
            await ExecuteLoginAsync(true);

            await Task.Delay(500);

            try
            {
                bool isAvailable = await HelloAuthService.IsAvailableAsync();
            }
            catch { }
        }

        /// <summary>
        /// Reads the settings JSON from the roaming ApplicationData folder. A missing file,
        /// unreadable content or invalid JSON all give a new default model, so callers never
        /// receive null. A damaged file therefore looks like fresh defaults.
        /// </summary>
        private AppSettingsModel GetSettings()
        {
            string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
            if (File.Exists(settingsPath))
            {
                try
                {
                    // Deserialize returns null for a file that contains only JSON null. The ??
                    // turns that into defaults as well.
                    return JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(settingsPath)) ?? new AppSettingsModel();
                }
                catch
                {
                }
            }

            return new AppSettingsModel();
        }

        /// <summary>
        /// Overwrites the settings file with indented JSON. File.WriteAllText throws if the folder
        /// does not exist; callers above that wrap this in try/catch swallow such errors.
        /// </summary>
        private void SaveSettings(AppSettingsModel settings)
        {
            string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }

        private void UpdatePcResetOption(bool isValid, string msg)
        {
            // Example: isValid false and the message contains "anderen PC" in any casing gives
            // true. Every valid result, and every other failure text, hides the option.
            ShowPcResetOption = !isValid && !string.IsNullOrEmpty(msg) && msg.Contains("anderen PC", StringComparison.OrdinalIgnoreCase);
        }

        [RelayCommand]
        private async Task RequestPcResetAsync()
        {
            // A missing key is sent as an empty string. On failure nothing is shown and the
            // current ErrorMessage stays.
            var (success, _) = await AppLicenseManager.RequestPcResetAsync(GetSettings().Praxis?.LicenseKey ?? string.Empty);
            if (success)
            {
                ErrorMessage = "Reset erfolgreich! Der PC ist jetzt freigegeben. Wir starten die Lizenzprüfung neu...";
                // Startup is restarted without an await, because the method is async void. This
                // command therefore finishes before the new license check does.
                InitializeLoginScreenAsync();
            }
        }

        // Set only while a login that Windows Hello confirmed runs; a typed password never sets it.
        private bool _helloVerified;

        [RelayCommand]
        private async Task LoginWithWindowsHelloAsync()
        {
            if (SelectedUser == null)
            {
                ErrorMessage = "Bitte wähle deinen Account aus der Liste aus.";
                return;
            }

            if (!await HelloAuthService.IsAvailableAsync())
            {
                ErrorMessage = "Windows Hello ist auf diesem Rechner nicht verfügbar oder wurde nicht vorab eingerichtet. Bitte nutze dein Passwort.";
                return;
            }

            // The greeting uses the selected user's display name as the prompt text for the
            // Windows Hello dialog.
            var result = await HelloAuthService.AuthenticateAsync($"Willkommen zurück, {SelectedUser.DisplayName}!");
            if (result == HelloAuthResult.Success)
            {
                // ExecuteLoginAsync recognizes this marker when bypassPassword is set and replaces
                // it with an empty string before any length check or hashing.
                Password = "hello_authenticated";
                _helloVerified = true;
                // The flag is cleared right after this call, so later logins with a typed password
                // are checked against the hashes again.
                await ExecuteLoginAsync(bypassPassword: true);
                _helloVerified = false;
            }
            else if (result == HelloAuthResult.KeyNotFound)
            {
                ErrorMessage = "Kein Windows Hello Geheimnis gefunden. Ein Admin muss Windows Hello unter diesem Account erneut in den Systemeinstellungen aktivieren.";
            }
            else if (result == HelloAuthResult.Canceled)
            {
                // A cancelled prompt returns without touching ErrorMessage, so an earlier message
                // stays visible.
                return;
            }
            else
            {
                ErrorMessage = "Windows Hello Anmeldung fehlgeschlagen oder fehlerhaft.";
            }
        }

        [RelayCommand]
        private async Task LoginAsync()
        {
            await ExecuteLoginAsync();
        }

        // Direkt-Sandbox-Einstieg: aktiviert den Demo-Modus und startet die Anmeldung.
        [RelayCommand]
        private async Task StartSandboxDirectAsync()
        {
            // Demo mode is switched on before the login runs, so ExecuteLoginAsync uses the demo
            // checks and CompleteLoginFlowAsync uses the demo database key.
            IsDemoMode = true;
            await ExecuteLoginAsync();
            // Ist die Anmeldung nicht weitergelaufen, den Schalter zurücksetzen.
            if (!IsLoading)
            {
                // A successful login leaves IsLoading true, because CompleteLoginFlowAsync sets it
                // and only resets it on error. False here therefore means the login stopped
                // earlier, and demo mode and the settings file name are reset.
                IsDemoMode = false;
                AppSession.SettingsFileName = "settings.json";
            }
        }

        /// <summary>
        /// The steps run in this order: a user must be selected, master or admin accounts pass the
        /// online license check, then the minimum length is checked. Master accounts go through the
        /// master-hash checks, and every account that is not done by then goes through the normal
        /// or demo checks, then the two-factor step or CompleteLoginFlowAsync. Any check that fails
        /// sets ErrorMessage and returns.
        /// </summary>
        private async Task ExecuteLoginAsync(bool bypassPassword = false)
        {
            if (SelectedUser == null)
            {
                ErrorMessage = "Bitte wähle deinen Account aus der Liste aus.";
                return;
            }

            // Lizenz-Prüfung für das MASTER-Konto beim Login vor Datenbankzugriff:
            if (SelectedUser.IsMaster && SelectedUser.Username?.Trim().ToLower() is "master" or "admin")
            {
                // The pattern binds before &&, so only master accounts whose trimmed, lower-cased
                // username is "master" or "admin" need a valid license. Other master accounts skip
                // the online check.
                var licResult = await AppLicenseManager.CheckAndUpdateOnlineAsync();
                UpdatePcResetOption(licResult.ok, licResult.message);

                if (!licResult.ok)
                {
                    ErrorMessage = licResult.message;
                    IsLoading = false;
                    // The session is initialized only when the localized error title comes back
                    // empty, so that the text service is available for the messages that follow.
                    if (string.IsNullOrEmpty(AppSession.CurrentText?.Localize("Error_Title")))
                    {
                        AppSession.InitializeSession(); // Sicherstellen, dass TextService geladen ist
                    }
                    return;
                }
            }

            // Secure password length checks (min. 4 chars)
            if (!IsDemoMode)
            {
                // Only accounts with a stored hash for their role need the minimum length. An
                // account without one passes this check with any input, including an empty one.
                // Demo mode skips the whole check.
                bool hasPassword = SelectedUser.IsMaster
                    ? !string.IsNullOrEmpty(SelectedUser.MasterPasswordHash)
                    : !string.IsNullOrEmpty(SelectedUser.PasswordHash);

                if (hasPassword)
                {
                    string inputCheck = Password ?? "";
                    // The Hello marker counts as an empty input here, so on its own it fails the
                    // four-character rule below.
                    if (bypassPassword && inputCheck == "hello_authenticated")
                    {
                        inputCheck = "";
                    }

                    // Example: "abc" has length 3 and is rejected unless Windows Hello confirmed
                    // the login. "abcd" passes on to the hash checks.
                    if (inputCheck.Length < 4 && !_helloVerified)
                    {
                        ErrorMessage = "Dein Passwort muss aus mindestens 4 Zeichen bestehen.";
                        return;
                    }
                }
            }

            // Earlier messages are cleared only after the pre-checks pass, so a rejected attempt
            // keeps its own message.
            ErrorMessage = string.Empty;

            // A master account that fails every check in this block is not rejected here. Control
            // falls through to the normal password branch below, which may still accept or reject
            // it.
            if (SelectedUser.IsMaster)
            {
                // Check Master password hash (hash the ASCII version now)
                string inputPassword = Password ?? "";
                if (bypassPassword && inputPassword == "hello_authenticated")
                {
                    inputPassword = "";
                }

                // The stored value is normalized to "" when missing, so the compare below never
                // works with null.
                string inputHash = CryptoHelper.HashPasswordAscii(inputPassword);
                string storedHash = string.IsNullOrEmpty(SelectedUser.MasterPasswordHash) ? "" : SelectedUser.MasterPasswordHash;

                // Fallback: If ASCII hashing fails, try the legacy Unicode hashing (with PasswordSalt)
                if (inputHash != storedHash && !string.IsNullOrEmpty(SelectedUser.PasswordSalt) && !string.IsNullOrEmpty(SelectedUser.MasterPasswordHash))
                {
                    // The salted hash replaces inputHash only when the ASCII hash differs and both
                    // a salt and a master hash exist. From here on, inputHash may hold either
                    // form.
                    inputHash = CryptoHelper.HashPassword(inputPassword, SelectedUser.PasswordSalt);
                }

                // Fallback: Check if it's still empty, and fallback to user password if hash matches
                bool matchesMasterHash = inputHash == SelectedUser.MasterPasswordHash;
                // A master account can also log in with the password stored as its regular user
                // hash.
                bool matchesUserHash = !string.IsNullOrEmpty(SelectedUser.PasswordHash) && inputHash == SelectedUser.PasswordHash;

                // The two legacy checks recompute the salted hash on their own, so they hold even
                // when inputHash stayed in ASCII form above.
                bool matchesLegacyMaster = !string.IsNullOrEmpty(SelectedUser.PasswordSalt) && CryptoHelper.HashPassword(inputPassword, SelectedUser.PasswordSalt) == SelectedUser.MasterPasswordHash;
                bool matchesLegacyUser = !string.IsNullOrEmpty(SelectedUser.PasswordSalt) && !string.IsNullOrEmpty(SelectedUser.PasswordHash) && CryptoHelper.HashPassword(inputPassword, SelectedUser.PasswordSalt) == SelectedUser.PasswordHash;

                if (_helloVerified || matchesMasterHash || matchesUserHash || matchesLegacyMaster || matchesLegacyUser)
                {
                    // If hashes matched via fallback, save the new ASCII hash immediately to DB
                    if (!matchesMasterHash && !bypassPassword)
                    {
                        SelectedUser.MasterPasswordHash = inputHash;
                        SelectedUser.PasswordHash = inputHash;
                        await _databaseService.SaveUserAsync(SelectedUser);
                    }
                    else if (!_helloVerified && InputValidationHelper.IsAsciiString(inputPassword) && inputHash != storedHash)
                    {
                        string newHash = CryptoHelper.HashPasswordAscii(inputPassword);
                        SelectedUser.MasterPasswordHash = newHash;
                        SelectedUser.PasswordHash = newHash;
                        await _databaseService.SaveUserAsync(SelectedUser);
                    }

                    // Two-factor runs only outside demo mode. A user with no stored secret gets a
                    // new one to set up, and VerifyTwoFactorAsync stores it only after a correct
                    // code.
                    if (SelectedUser.IsTwoFactorEnabled && !IsDemoMode)
                    {
                        IsTwoFactorStep = true;
                        IsTwoFactorSetup = string.IsNullOrWhiteSpace(SelectedUser.TwoFactorSecret);

                        if (IsTwoFactorSetup)
                        {
                            TwoFactorSecretTemp = TotpHelper.GenerateSecret();
                        }
                        else
                        {
                            TwoFactorSecretTemp = SelectedUser.TwoFactorSecret;
                        }
                        return;
                    }

                    await CompleteLoginFlowAsync();
                    return;
                }
            }

            // Also reached by master accounts whose checks above all failed, and by every
            // non-master account outside demo mode.
            if (SelectedUser != null && !IsDemoMode)
            {
                string inputPassword = Password ?? "";
                if (bypassPassword && inputPassword == "hello_authenticated")
                {
                    inputPassword = "";
                }

                string inputHash = CryptoHelper.HashPasswordAscii(inputPassword);
                string storedHash = string.IsNullOrEmpty(SelectedUser.PasswordHash) ? "" : SelectedUser.PasswordHash;

                // System token for automatic DB migrations
                if (storedHash.StartsWith("TOKEN:"))
                {
                    char[] charArray = storedHash.ToCharArray();
                    Array.Reverse(charArray);
                    string decoded = new string(charArray).Replace("-", "+").Replace("_", "/");
                    switch (decoded.Length % 4)
                    {
                        case 2: decoded += "=="; break;
                        case 3: decoded += "="; break;
                    }

                    try
                    {
                        var rawBytes = Convert.FromBase64String(decoded);
                        int len = rawBytes[0];
                        string legacyPw = System.Text.Encoding.UTF8.GetString(rawBytes, 1, len);

                        if (inputPassword == legacyPw)
                        {
                            SelectedUser.PasswordHash = inputHash;
                            SelectedUser.MasterPasswordHash = inputHash;
                            await _databaseService.SaveUserAsync(SelectedUser);
                        }
                        else
                        {
                            ErrorMessage = "Ungültiges Passwort.";
                            return;
                        }
                    }
                    catch
                    {
                        ErrorMessage = "Ungültiges Passwort.";
                        return;
                    }
                }
                else
                {
                    // Fallback: If ASCII hashing fails, try the legacy Unicode hashing (with PasswordSalt)
                    bool matchesUserHash = !string.IsNullOrEmpty(storedHash) && inputHash == storedHash;
                    bool matchesLegacyUserHash = !string.IsNullOrEmpty(SelectedUser.PasswordSalt) && !string.IsNullOrEmpty(storedHash) && CryptoHelper.HashPassword(inputPassword, SelectedUser.PasswordSalt) == storedHash;
                    bool bypassMatched = _helloVerified || matchesUserHash || matchesLegacyUserHash;

                    // Only the exact, case-sensitive username "master" gets this extra check
                    // against both the master hash and the user hash, each in ASCII and salted
                    // form.
                    if (!bypassMatched && SelectedUser.Username == "master")
                    {
                        if (inputHash == (SelectedUser.MasterPasswordHash ?? string.Empty) ||
                            (!string.IsNullOrEmpty(SelectedUser.PasswordSalt) && CryptoHelper.HashPassword(inputPassword, SelectedUser.PasswordSalt) == (SelectedUser.MasterPasswordHash ?? string.Empty)) ||
                            inputHash == (SelectedUser.PasswordHash ?? string.Empty) ||
                            (!string.IsNullOrEmpty(SelectedUser.PasswordSalt) && CryptoHelper.HashPassword(inputPassword, SelectedUser.PasswordSalt) == (SelectedUser.PasswordHash ?? string.Empty)))
                        {
                            bypassMatched = true;
                        }
                    }

                    if (bypassMatched)
                    {
                        // If hashes matched via fallback, save the new ASCII hash immediately to DB
                        if (!matchesUserHash && !bypassPassword)
                        {
                            SelectedUser.PasswordHash = inputHash;
                            SelectedUser.MasterPasswordHash = inputHash;
                            await _databaseService.SaveUserAsync(SelectedUser);
                        }
                        else if (!_helloVerified && InputValidationHelper.IsAsciiString(inputPassword) && inputHash != storedHash)
                        {
                            string newHash = CryptoHelper.HashPasswordAscii(inputPassword);
                            SelectedUser.PasswordHash = newHash;
                            SelectedUser.MasterPasswordHash = newHash;
                            await _databaseService.SaveUserAsync(SelectedUser);
                        }
                    }
                    else
                    {
                        ErrorMessage = "Ungültiges Passwort.";
                        return;
                    }
                }
            }
            else if (SelectedUser != null && IsDemoMode)
            {
                // Demo-Modus: im Sandbox wird das Master-Passwort nicht geprüft (vereinbartes
                // Verhalten). Bei Nicht-Master erwarten wir jetzt auch das eingegebene Passwort:
                string inputPw = (Password ?? "").Trim();
                // Unlike the normal branch, the demo input is trimmed first. For example, "abcd "
                // matches a stored hash of "abcd" only in demo mode.
                string inputHash = CryptoHelper.HashPasswordAscii(inputPw);
                string storedUserHash = SelectedUser.PasswordHash ?? "";

                // In demo mode the master-hash block above has no effect on the outcome here: only
                // the user hash is compared, first in ASCII form and then in salted form when a
                // salt exists.
                bool pwMatch = _helloVerified || inputHash == storedUserHash;
                if (!pwMatch && !string.IsNullOrEmpty(SelectedUser.PasswordSalt))
                {
                    string oldHash = CryptoHelper.HashPassword(inputPw, SelectedUser.PasswordSalt);
                    pwMatch = oldHash == storedUserHash;
                }

                if (!pwMatch)
                {
                    // A failed demo check returns before the two-factor step and before
                    // CompleteLoginFlowAsync, so StartSandboxDirectAsync sees IsLoading false and
                    // resets demo mode.
                    ErrorMessage = "Ungültiges Passwort für den ausgewählten Account.";
                    return;
                }
            }

            // This is the two-factor entry for logins that came through the normal or demo branch.
            // Demo mode always skips it, as in the master block.
            if (SelectedUser!.IsTwoFactorEnabled && !IsDemoMode)
            {
                IsTwoFactorStep = true;
                IsTwoFactorSetup = string.IsNullOrWhiteSpace(SelectedUser.TwoFactorSecret);

                if (IsTwoFactorSetup)
                {
                    TwoFactorSecretTemp = TotpHelper.GenerateSecret();
                }
                else
                {
                    TwoFactorSecretTemp = SelectedUser.TwoFactorSecret;
                }
                return;
            }

            await CompleteLoginFlowAsync();
        }

        /// <summary>
        /// Bei Herunterstufung einer Cloud-Praxis (keine Ultra-Lizenz mehr) werden die
        /// Praxisdaten aus der Cloud zurück auf den Rechner geladen. Dafür wird mit 7 Tagen
        /// Schonfrist nachgefragt – wer ablehnt, bleibt vorerst mit der Cloud verbunden.
        /// Der eigentliche Datenabgleich liegt in
        /// <see cref="IDatabaseService.MigrateAllFromCloudToLocalAsync"/>.
        /// </summary>
        private async Task HandleCloudDowngradeIfNeededAsync(string dbKey)
        {
            // Any exception in this method, including a missing Praxis section in the settings,
            // ends in the error dialog in the outer catch. The app then keeps running with
            // whatever database is currently open.
            try
            {
                var settings = GetSettings();
                // The tier is trimmed and upper-cased, so only the listed Basic and Premium
                // spellings count as a downgrade. Ultra or an unknown tier leaves cloud mode
                // untouched.
                var tier = (settings.Praxis.LicenseTier ?? "").Trim().ToUpperInvariant();
                bool isNonUltraCloud = settings.Praxis.UseCloudDatabase &&
                                       (tier == "BASE" || tier == "BASIC" || tier == "PREMIUM" || tier == "PREM");

                string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", AppSession.SettingsFileName);

                if (!isNonUltraCloud)
                {
                    // Keine Herunterstufung einer Cloud-Praxis – eine eventuell offene
                    // Karenzzeit immer zurücksetzen.
                    if (settings.Praxis.CloudDowngradeDetectedAt != null)
                    {
                        settings.Praxis.CloudDowngradeDetectedAt = null;
                        // The stored detection time is cleared only when it is set, so the file is
                        // not rewritten when nothing changed.
                        SafeFile.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
                    }
                    return;
                }

                // Falls es bereits ein Suffix-Backup gibt, wurde die Umstellung früher schon einmal durchgeführt.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Database");
                // A backup named with this pattern serves as the sign that the local copy already
                // exists. The settings then switch to the local database without asking again.
                if (Directory.Exists(folder) && Directory.GetFiles(folder, "praxis_datenbank.db.vor_cloud_download_*.bak").Length > 0)
                {
                    // Die DB wurde schon lokal abgeglichen, aber das Cloud-Flag steht noch auf true.
                    // Ohne diese Korrektur würde SolreTo trotz lokal abgeglichener DB mit der
                    // Cloud-ConnectionString weiterlaufen.
                    settings.Praxis.UseCloudDatabase = false;
                    settings.Praxis.CloudConnectionString = string.Empty;
                    settings.Praxis.UltraCloudMigrationDone = false;
                    settings.Praxis.CloudDowngradeDetectedAt = null;
                    SafeFile.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
                    // The database is opened again with the same key, so the rest of the session
                    // uses the local connection from the updated settings.
                    await _databaseService.InitializeAsync(dbKey, IsDemoMode);
                    return;
                }

                // Karenzzeit fortschreiben: 7 volle Tage nach Erkennung reichen zum Umstellen.
                if (settings.Praxis.CloudDowngradeDetectedAt == null)
                {
                    // The detection time is stored only once. Later logins count the grace period
                    // from this first value, not from the current login.
                    settings.Praxis.CloudDowngradeDetectedAt = DateTime.Now;
                    SafeFile.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
                }

                const int gracePeriodDays = 7;
                // Example: detected 2.5 days ago gives TotalDays 2.5, truncated to 2, so 5 days
                // remain. From day 7 on the result is 0 or less and the switch becomes mandatory.
                int remainingDays = gracePeriodDays - (int)(DateTime.Now - settings.Praxis.CloudDowngradeDetectedAt.Value).TotalDays;
                bool mustSwitch = remainingDays <= 0;

                // Every tier starting with "PREM" is shown as Premium; BASE and BASIC are shown as
                // Basic.
                var tierName = tier.StartsWith("PREM") ? "Premium" : "Basic";
                // Non-master users only see a notice. The grace period keeps running, and the
                // download waits for a master login.
                if (!AppSession.IsMaster)
                {
                    // Normale Mitarbeiter dürfen den Download nicht auslösen – sie warten,
                    // bis der Master einmal eingeloggt ist.
                    AppDialog.Show(
                        "Deine Lizenz wurde auf " + tierName + " umgestellt. Die Praxisdaten liegen noch in der Cloud.\n\n" +
                        "Bitte melde dich einmal als Master-Admin an – dann werden die Daten auf diesen PC übernommen.",
                        "Lizenzänderung", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string hinweis =
                    "Deine Lizenz ist jetzt " + tierName + ". Die Cloud-Datenbank ist nur in Ultra enthalten.\n\n" +
                    "SolreTo lädt jetzt alle Praxisdaten und Dokumente aus der Cloud auf diesen PC " +
                    "und stellt auf die lokale Datenbank um.\n\n" +
                    "Bitte beende die App währenddessen nicht. Deine Daten in der Cloud bleiben bis zum Ende " +
                    "der Aufbewahrungsfrist erhalten.\n\n";

                if (mustSwitch)
                {
                    AppDialog.Show(
                        hinweis + "Die Frist von 7 Tagen ist abgelaufen – die Umstellung ist jetzt verpflichtend und startet mit OK.",
                        "Lizenzänderung – Umstellung erforderlich", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    var choice = AppDialog.Show(
                        hinweis + $"Du kannst die Umstellung noch bis zu {remainingDays} Tag(e) aufschieben. Danach ist sie verpflichtend.\n\n" +
                        "Jetzt umstellen?",
                        "Lizenzänderung erkannt", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    // Any answer other than Yes postpones the switch, and the question comes back
                    // on the next login while days remain.
                    if (choice != MessageBoxResult.Yes) return;
                }

                // Sicherung der bisher lokalen Datenbank (falls vorhanden) vor dem Abgleich
                try
                {
                    // The backup is named with the same pattern the early check above looks for. A
                    // copy failure is swallowed and does not stop the download.
                    string currentDb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Database", "praxis_datenbank.db");
                    if (File.Exists(currentDb))
                        File.Copy(currentDb, currentDb + $".vor_cloud_download_{DateTime.Now:yyyyMMdd_HHmmss}.bak", true);
                }
                catch { /* Backup ist nachrangig, der Abgleich hängt nicht daran */ }

                // The progress window is closed in the finally block even when the migration
                // throws. Such an exception then reaches the outer catch.
                var progressWin = new Views.Windows.CloudProgressWindow(
                    "Umstellung auf lokale Datenbank",
                    "Verbindung zur Cloud wird aufgebaut...",
                    isDownload: true);
                progressWin.Show();

                (bool success, string message) result;
                try
                {
                    // Progress<T> posts each report to the context that was current when it was
                    // created, here the UI thread, so the window can be updated directly.
                    var progress = new Progress<(string status, int percent)>(r =>
                        progressWin.SetProgress(r.percent, r.status));
                    result = await _databaseService.MigrateAllFromCloudToLocalAsync(dbKey, progress);
                }
                finally
                {
                    progressWin.Close();
                }

                // On failure the settings keep cloud mode and the detection time, so the countdown
                // continues and the switch is offered again on the next login.
                if (!result.success)
                {
                    AppDialog.Show(
                        result.message + "\n\nDie App bleibt vorerst mit der Cloud verbunden. Beim nächsten Login wird die Umstellung erneut angeboten.",
                        "Umstellung nicht abgeschlossen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Einstellungen aktualisieren und lokale DB für den Rest der Sitzung aktiv machen
                var newSettings = GetSettings();
                newSettings.Praxis.UseCloudDatabase = false;
                newSettings.Praxis.CloudConnectionString = string.Empty;
                newSettings.Praxis.UltraCloudMigrationDone = false;
                newSettings.Praxis.CloudDowngradeDetectedAt = null;
                File.WriteAllText(settingsPath, JsonSerializer.Serialize(newSettings, new JsonSerializerOptions { WriteIndented = true }));
                await _databaseService.InitializeAsync(dbKey, IsDemoMode);

                AppDialog.Show(result.message + "\n\nSolreTo arbeitet jetzt mit der lokalen Datenbank (" + tierName + ").",
                    "Umstellung abgeschlossen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppDialog.Show("Die Umstellung auf die lokale Datenbank ist fehlgeschlagen:\n" + ex.Message,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        [RelayCommand]
        private async Task VerifyTwoFactorAsync()
        {
            // Only the length of the code is checked here. For example, "12345" is rejected at
            // once, while six characters of any kind go on to TotpHelper.
            if (string.IsNullOrWhiteSpace(TwoFactorPin) || TwoFactorPin.Length != 6)
            {
                ErrorMessage = "Bitte einen 6-stelligen Code eingeben.";
                return;
            }

            ErrorMessage = string.Empty;

            // During setup, the new secret is stored on the user only after a correct code. A
            // wrong code leaves the stored account unchanged.
            if (TotpHelper.ValidateCode(TwoFactorSecretTemp, TwoFactorPin))
            {
                if (IsTwoFactorSetup && SelectedUser != null)
                {
                    SelectedUser.TwoFactorSecret = TwoFactorSecretTemp;
                    await _databaseService.SaveUserAsync(SelectedUser);
                }
                await CompleteLoginFlowAsync();
            }
            else
            {
                ErrorMessage = "Der eingegebene Code ist falsch oder abgelaufen.";
            }
        }

        [RelayCommand]
        private void CancelTwoFactor()
        {
            // All two-factor state is cleared. The selected user and the typed password stay, so
            // the user can try the login again.
            IsTwoFactorStep = false;
            IsTwoFactorSetup = false;
            TwoFactorPin = string.Empty;
            TwoFactorSecretTemp = string.Empty;
            TwoFactorQrImage = null;
            ErrorMessage = string.Empty;
        }

        private async Task CompleteLoginFlowAsync()
        {
            try
            {
                IsLoading = true;

                // Demo mode uses a fixed key. When the master key is needed, the typed password
                // becomes the key unless it is the Windows Hello marker. Otherwise the stored
                // protected key is read again.
                string dbKeyToUse = IsDemoMode
                    ? "demo_sandbox_key"
                    : (IsMasterKeyNeeded && Password != "hello_authenticated" ? Password : _cryptoService.RetrieveAndUnprotectDbKey());

                // Bei Bedarf zuerst das Sicherheits-Update der Dokumente als eigenen Schritt ausführen.
                if (!IsDemoMode && Views.Windows.DocumentMigrationWindow.NeedsMigration())
                {
                    LoadingStatus = "Starte Sicherheits-Update...";
                    await Task.Delay(200); // UI-Frame freistellen
                    var migrationWin = new Views.Windows.DocumentMigrationWindow(dbKeyToUse);
                    migrationWin.ShowDialog();
                }

                // The progress and status text are set before the short delay so they can be shown
                // before the main window opens.
                LoadingProgress = 100;
                LoadingStatus = "SolreTo wird gestartet...";
                await Task.Delay(300);

                // Der angemeldete Benutzer gilt für die ganze Sitzung (Rechte, Profil, Chat).
                AppSession.CurrentUser = SelectedUser;

                // Ultra-Status für die Sitzung setzen und im Team den Login des Nutzers vermerken.
                try
                {
                    var settingsForEncryption = GetSettings();
                    // The session counts as Ultra only outside demo mode, and only when the
                    // trimmed, upper-cased tier equals ULTRA.
                    AppSession.IsUltra = !IsDemoMode && settingsForEncryption.Praxis?.LicenseTier?.Trim().ToUpper() == "ULTRA";
                    // The login time is stored only for Ultra users with a password hash. A failed
                    // save is swallowed and does not block the start.
                    if (AppSession.IsUltra && AppSession.CurrentUser != null && !string.IsNullOrEmpty(AppSession.CurrentUser.PasswordHash))
                    {
                        AppSession.CurrentUser.LastLogin = DateTime.Now;
                        AppSession.CurrentUser.LastSeenAt = DateTime.Now;
                        await _databaseService.SaveUserAsync(AppSession.CurrentUser);
                    }
                }
                catch
                {
                }

                // The main window is requested before the login window closes. Both events may
                // have no subscriber, and then nothing happens.
                RequestOpenMainWindow?.Invoke();
                RequestClose?.Invoke();
            }
            catch (Exception ex)
            {
                // IsLoading is reset so that StartSandboxDirectAsync and the view see the start as
                // failed.
                ErrorMessage = "Fehler beim Starten: " + ex.Message;
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task ShowUpdateNewsAsync()
        {
            try
            {
                // The bare version number is what the news window receives, without the "Version"
                // prefix.
                string currentVersionString = GetCurrentVersionNumberOnly();
                string newsContent = string.Empty;

                try
                {
                    using var client = new System.Net.Http.HttpClient();
                    client.Timeout = TimeSpan.FromSeconds(3);
                    // The ticks value makes each request URL unique, so a cached copy of the news
                    // file is not served.
                    string newsUrl = $"https://desktop.vendor.example/app/neues.txt?t={DateTime.Now.Ticks}";
                    // After the three-second timeout, or on any other failure, the German fallback
                    // text below is shown instead.
                    newsContent = await client.GetStringAsync(newsUrl);
                }
                catch
                {
                    newsContent = "Leider konnten die Update-News nicht vom Server geladen werden. Bitte prüfe deine Internetverbindung.";
                }

                var updateWin = new UpdateNewsWindow(currentVersionString, newsContent);
                updateWin.ShowDialog();
            }
            catch
            {
                // Fallback silently ignore error to not clutter login
            }
        }

        /// <summary>
        /// Fills the practice fields from settings and decides what the trial reminder shows. A
        /// stored TEST or FREE tier is saved as soon as the trial state calls for it.
        /// </summary>
        private void LoadPraxisData()
        {
            var settings = GetSettings();
            if (settings?.Praxis != null)
            {
                // Load existing data if present
                if (!string.IsNullOrWhiteSpace(settings.Praxis.PraxisName)) PraxisName = settings.Praxis.PraxisName;
                if (!string.IsNullOrWhiteSpace(settings.Praxis.Inhaber)) InhaberName = settings.Praxis.Inhaber;
                if (!string.IsNullOrWhiteSpace(settings.Praxis.Berufsbezeichnung)) Berufsbezeichnung = settings.Praxis.Berufsbezeichnung;

                // These compares are exact and case-sensitive, unlike the trimmed checks
                // elsewhere. Any stored license key counts as Basic, so the trial reminder is
                // hidden whenever a key exists.
                bool isUltra = settings.Praxis.LicenseTier == "ULTRA";
                bool isPremium = settings.Praxis.LicenseTier == "PREM" || settings.Praxis.LicenseTier == "PREMIUM" || settings.Praxis.LicenseTier == "ULTRA" || settings.Praxis.LicenseTier == "ULTRA";
                bool isBasic = settings.Praxis.LicenseTier == "BASE" || settings.Praxis.LicenseTier == "BASIC" || !string.IsNullOrWhiteSpace(settings.Praxis.LicenseKey);

                if (isUltra || isPremium || isBasic)
                {
                    ShowTrialReminder = false;
                    return;
                }

                ShowTrialReminder = true;
                // Example: installed three days ago gives daysUsed 3 and daysLeft 4. On the
                // seventh day daysLeft is 0, and the expired text is shown.
                var installDate = new DateTime(AppLicenseManager.GetOrPersistRealInstallDate().Ticks);
                int totalDaysAllowed = 7;
                var today = DateTime.Today;
                var startDate = installDate.Date;
                int daysUsed = (int)(today - startDate).TotalDays;

                int daysLeft = totalDaysAllowed - daysUsed;
                if (daysLeft > 0)
                {
                    TrialReminderText = $"Testversion: Noch {daysLeft} Tage nutzbar";
                    TrialReminderColor = "#D97706"; // Orange
                    TrialReminderIcon = Wpf.Ui.Controls.SymbolRegular.Clock24;

                    // Sicherstellen, dass TEST-Tier fest gespeichert wird
                    if (settings.Praxis.LicenseTier != "TEST")
                    {
                        settings.Praxis.LicenseTier = "TEST";
                        SaveSettings(settings);
                    }
                }
                else
                {
                    TrialReminderText = "Testversion abgelaufen (Lesemodus aktiv)!";
                    TrialReminderColor = "#C62828"; // Rot
                    TrialReminderIcon = Wpf.Ui.Controls.SymbolRegular.Lock24;

                    // Sicherstellen, dass FREE-Tier fest gespeichert wird
                    if (settings.Praxis.LicenseTier != "FREE")
                    {
                        // After expiry the tier is saved as FREE. FREE is not in the lists above,
                        // so the reminder keeps showing the expired state.
                        settings.Praxis.LicenseTier = "FREE";
                        SaveSettings(settings);
                    }
                }
            }
        }

        private void CheckFirstStart()
        {
            var settings = GetSettings();
            var dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Database", "praxis_datenbank.db");
            // A database file of zero bytes counts as absent.
            SetupDbExists = File.Exists(dbPath) && new FileInfo(dbPath).Length > 0;

            // Solange das Setup nicht im Masterpasswort-Schritt abgeschlossen wurde
            // (HasCompletedOnboarding + PIN), wird das erste Setup geöffnet – neu
            // installiert oder mit angelegtem, aber noch nicht fertiggestelltem Konto.
            if (!settings.HasCompletedOnboarding || string.IsNullOrEmpty(settings.AppPasswordHash))
            {
                // The setup opens when the onboarding flag is false or the app password hash is
                // empty, so a setup that was stopped part-way opens again.
                IsFirstStart = true;
                FirstStartStep = 1; // Willkommen / Dateninstallation
                SetupLicenseKey = settings.Praxis.LicenseKey ?? string.Empty;
                // A missing tier becomes "FREE", while an empty or whitespace tier becomes
                // "BASIC". For example, null gives FREE and "" gives BASIC.
                var tier = settings.Praxis.LicenseTier ?? "FREE";
                if (string.IsNullOrWhiteSpace(tier)) tier = "BASIC";
                SetupLicenseTier = tier;
                RefreshLicenseUI();

                // Bei abgebrochenem Ersteinrichten bereits eingegebene Praxisdaten wiederherstellen
                PopulateSetupFieldsFromSettings(settings);
                SetupGoogleConnected = Services.GoogleCalendarService.HasActiveConnectionForCurrentUser();
            }
            else
            {
                IsFirstStart = false;
                FirstStartStep = 0;
            }
        }
    }
}
