/*
 * Finishes the first-run setup, resets a forgotten master password by e-mail, deletes the local
 * database so setup can start over, and finds a usable backup on disk. FinishSetupAsync checks the
 * setup fields, can re-key an existing local database, writes a new Argon2 hash and salt into the
 * settings, fills in practice data, syncs with the cloud practice, saves once, and then reopens
 * the database to log in. SendRecoveryEmailAsync opens the database with the key held by the
 * crypto service, mails a random password, and then applies it to master users, the settings and,
 * locally, the database key. CheckForExistingBackups stores the chosen archive in
 * _latestBackupPath, which TryVerifyPasswordAgainstLatestBackup then reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        /// <summary>
        /// Runs when the user confirms the last setup step. Every validation failure sets
        /// ErrorMessage and returns before IsLoading is raised or anything is written.
        /// </summary>
        [RelayCommand]
        private async Task FinishSetupAsync()
        {
            // Clearing first means a message from an earlier attempt does not survive a later run.
            ErrorMessage = string.Empty;

            // When an existing team user is joined and only that user's password was typed, the
            // password fields are filled from it. The checks below and the hash written later then
            // all use that one value.
            if (SetupHasExistingUltraUsers && SetupSelectedUltraUser != null && !string.IsNullOrWhiteSpace(SetupUltraUserPassword)
                && string.IsNullOrWhiteSpace(SetupPassword) && string.IsNullOrWhiteSpace(SetupConfirmPassword))
            {
                SetupPassword = SetupUltraUserPassword;
                SetupConfirmPassword = SetupUltraUserPassword;
            }

            // Zur alten (lokalen) Datenbank: Neues Passwort optional
            bool localDbExists = SetupDbExists && !SetupIsUltra;
            // True only when a local, non-Ultra database exists and all three password fields are
            // blank. In that case the old database and its stored key stay as they are, no new
            // hash is written and no automatic login follows.
            bool skipPasswordChange = localDbExists && string.IsNullOrWhiteSpace(ExistingDbUnlockPassword)
                                     && string.IsNullOrWhiteSpace(SetupPassword) && string.IsNullOrWhiteSpace(SetupConfirmPassword);

            if (!skipPasswordChange)
            {
                // For example, SetupPassword "abc" with SetupConfirmPassword "abd" stops here, and
                // so does a blank pair.
                if (string.IsNullOrWhiteSpace(SetupPassword) || SetupPassword != SetupConfirmPassword)
                {
                    ErrorMessage = "Passwörter stimmen nicht überein oder sind leer.";
                    return;
                }

                // Re-keying a local database needs its current password to open it, so a new
                // password without the old one is refused.
                if (localDbExists && string.IsNullOrWhiteSpace(ExistingDbUnlockPassword))
                {
                    ErrorMessage = "Da eine alte Datenbank gefunden wurde, musst du das alte Passwort eingeben, um ein neues festzulegen.";
                    return;
                }
            }

            // Ultra setups need this name because a Master user with it is created further down
            // when the team has no users yet.
            if (SetupIsUltra && string.IsNullOrWhiteSpace(SetupMainUserName))
            {
                ErrorMessage = "Bitte gib den Namen des Hauptnutzers ein (Schritt 5).";
                return;
            }

            // Only a blank value or one without '@' is rejected. No other part of the address
            // format is checked.
            if (string.IsNullOrWhiteSpace(SetupRecoveryEmail) || !SetupRecoveryEmail.Contains("@"))
            {
                ErrorMessage = "Bitte gib eine gültige Notfall-E-Mail ein.";
                return;
            }

            // All three must be accepted. Their acceptance times are written just before saving.
            if (!AcceptedEula || !AcceptedAvv || !AcceptedPrivacy)
            {
                ErrorMessage = "Bitte akzeptiere alle rechtlichen Bedingungen, um SolreTo rechtssicher nutzen zu können.";
                return;
            }

            // The short Task.Delay yields so the view can show the loading state before the work
            // starts.
            IsLoading = true;
            LoadingStatus = "Datenbank wird gesichert...";
            await Task.Delay(100);

            // This settings object is changed throughout and saved only once near the end. An
            // early return after this point leaves the settings file unsaved.
            var settings = GetSettings();

            if (!skipPasswordChange)
            {
                if (localDbExists)
                {
                    LoadingStatus = "Entsperre alte Datenbank...";
                    await Task.Delay(100);
                    try
                    {
                        // Opening with the old password acts as the password check. Any exception
                        // from these three calls lands in the catch below and is reported as a
                        // wrong master password.
                        await _databaseService.InitializeAsync(ExistingDbUnlockPassword, isDemoMode: false);
                        // The database is re-keyed only when the password actually changes. It is
                        // then closed so that it can be reopened with SetupPassword later.
                        if (ExistingDbUnlockPassword != SetupPassword)
                            await _databaseService.ChangeDatabasePasswordAsync(SetupPassword);
                        await _databaseService.CloseDatabaseAsync();
                    }
                    catch
                    {
                        IsLoading = false;
                        ErrorMessage = "Das alte Master-Passwort ist falsch! Die Datenbank konnte nicht entsperrt werden.";
                        return;
                    }
                }

                // A fresh 16-byte random salt is drawn on every run, so the stored hash changes
                // even when the password is the same as before.
                var saltBytes = new byte[16];
                RandomNumberGenerator.Fill(saltBytes);
                settings.AppPasswordSalt = Convert.ToBase64String(saltBytes);
                settings.AppPasswordHash = _cryptoService.HashPasswordWithArgon2(SetupPassword, saltBytes);

                // If a team practice was pulled and a protected key already exists, that key is
                // kept. Otherwise SetupPassword is stored as the database key.
                // RetrieveAndUnprotectDbKey is only called when _teamPracticePulled is true.
                string existingPracticeKey = _teamPracticePulled ? _cryptoService.RetrieveAndUnprotectDbKey() : string.Empty;
                if (!_teamPracticePulled || string.IsNullOrWhiteSpace(existingPracticeKey))
                    _cryptoService.ProtectAndSaveDbKey(SetupPassword);

                if (SetupIsUltra && settings.Praxis.UseCloudDatabase && !string.IsNullOrWhiteSpace(settings.Praxis.CloudConnectionString))
                {
                    LoadingStatus = "Praxis-Datenbank wird abgeglichen...";
                    try
                    {
                        // The database is opened with the new password. Whether its user list is
                        // empty decides between creating a new team and joining an existing one.
                        await _databaseService.InitializeAsync(SetupPassword, isDemoMode: false);
                        var teamUsers = await _databaseService.GetAllUsersAsync();

                        // A null or empty list means a new team. The first user is created as
                        // Master with the app's salt and hash, so the setup password also logs
                        // that user in.
                        if (teamUsers == null || teamUsers.Count == 0)
                        {
                            var mainUser = new UserEntity
                            {
                                Id = Guid.NewGuid().ToString("N"),
                                Username = SetupMainUserName.Trim(),
                                Role = "Master",
                                PasswordSalt = settings.AppPasswordSalt,
                                PasswordHash = settings.AppPasswordHash,
                                ColorHex = "#D4AF37",
                                IsActive = true,
                                CreatedAt = DateTime.Now
                            };
                            await _databaseService.SaveUserAsync(mainUser);
                            settings.LastLoggedInUser = mainUser.Username;
                        }
                        else if (SetupSelectedUltraUser != null)
                        {
                            // When joining, the chosen user becomes the default login. Their
                            // stored hash is replaced only when a setup password different from
                            // their own was typed.
                            settings.LastLoggedInUser = SetupSelectedUltraUser.Username;

                            if (!string.IsNullOrWhiteSpace(SetupUltraUserPassword) && SetupPassword != SetupUltraUserPassword)
                            {
                                SetupSelectedUltraUser.PasswordSalt = settings.AppPasswordSalt;
                                SetupSelectedUltraUser.PasswordHash = settings.AppPasswordHash;
                                await _databaseService.SaveUserAsync(SetupSelectedUltraUser);
                            }
                        }

                        await _databaseService.CloseDatabaseAsync();
                    }
                    catch (Exception ex)
                    {
                        IsLoading = false;
                        // The exception text is appended so the cause shows on the setup screen.
                        ErrorMessage = "Die Praxis-Datenbank konnte nicht eingerichtet werden: " + ex.Message;
                        return;
                    }
                }
            }

            // When the practice steps are skipped, this whole block is left out and the practice
            // data comes from PracticeSyncService.PullAsync further down.
            if (!SetupSkipPracticeSteps)
            {
                // Heilpraktiker is checked first, so it wins when both flags are set.
                if (SetupIsHeilpraktiker)
                    settings.Praxis.UmsatzsteuerBefreiung = "Heilpraktiker (§ 4 Nr. 14 UStG)";
                else if (SetupIsKleinunternehmer)
                    settings.Praxis.UmsatzsteuerBefreiung = "Kleinunternehmer (§ 19 UStG)";
                else
                    settings.Praxis.UmsatzsteuerBefreiung = "Keine Befreiung";

                settings.Praxis.PraxisName = SetupPraxisName;
                settings.Praxis.Inhaber = SetupInhaber;
                settings.Praxis.Strasse = SetupStrasse;
                settings.Praxis.PlzOrt = SetupPlzOrt;
                settings.Praxis.Steuernummer = SetupSteuernummer;
                settings.Praxis.Finanzamt = SetupFinanzamt;
                settings.Praxis.Iban = SetupIban;
                settings.Praxis.Bank = SetupBank;

                // Zweiten Abrechnungsbereich nur anlegen, wenn gewuenscht.
                if (SetupHasSecondProfile)
                {
                    // Only the first entry of ZusatzProfile serves as the second billing area. It
                    // is updated in place if it exists; otherwise a new profile with a fresh Id is
                    // added.
                    if (settings.Praxis.ZusatzProfile == null) settings.Praxis.ZusatzProfile = new List<StammdatenProfil>();

                    if (settings.Praxis.ZusatzProfile.Count > 0)
                    {
                        var p = settings.Praxis.ZusatzProfile[0];
                        p.ProfilName = SetupProfile2Name;
                        p.InvoicePrefix = SetupProfile2Prefix;
                        p.Steuernummer = SetupProfile2Steuernummer;
                        p.UmsatzsteuerBefreiung = SetupProfile2UmsatzsteuerBefreiung;
                        // True when either the street or the IBAN is filled. PLZ/Ort or the bank
                        // alone do not set it.
                        p.HasAbweichendeDaten = !string.IsNullOrWhiteSpace(SetupProfile2Strasse) || !string.IsNullOrWhiteSpace(SetupProfile2Iban);
                        p.Strasse = SetupProfile2Strasse;
                        p.PlzOrt = SetupProfile2PlzOrt;
                        p.Bank = SetupProfile2Bank;
                        p.Iban = SetupProfile2Iban;
                    }
                    else
                    {
                        settings.Praxis.ZusatzProfile.Add(new StammdatenProfil
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            ProfilName = SetupProfile2Name,
                            InvoicePrefix = SetupProfile2Prefix,
                            Steuernummer = SetupProfile2Steuernummer,
                            UmsatzsteuerBefreiung = SetupProfile2UmsatzsteuerBefreiung,
                            HasAbweichendeDaten = !string.IsNullOrWhiteSpace(SetupProfile2Strasse) || !string.IsNullOrWhiteSpace(SetupProfile2Iban),
                            Strasse = SetupProfile2Strasse,
                            PlzOrt = SetupProfile2PlzOrt,
                            Bank = SetupProfile2Bank,
                            Iban = SetupProfile2Iban
                        });
                    }
                }
                else if (settings.Praxis.ZusatzProfile != null && settings.Praxis.ZusatzProfile.Count > 0)
                {
                    // Turning the option off removes only the first extra profile. Any further
                    // entries stay.
                    settings.Praxis.ZusatzProfile.RemoveAt(0);
                }

                settings.Praxis.LogoPath = SetupLogoPath;
                settings.Praxis.PdfColor = SetupPdfColor;
                // One chosen font is applied to the company name, the document title and the
                // subtitle.
                settings.Praxis.FontCompanyName = SetupFont;
                settings.Praxis.FontDocumentTitle = SetupFont;
                settings.Praxis.FontSubtitle = SetupFont;
            }

            // From here on, fields are written whether or not the practice steps were skipped.
            settings.Praxis.BackupFolderPath = SetupBackupPath;
            settings.Praxis.KalenderStart = SetupStartTime;
            settings.Praxis.KalenderEnde = SetupEndTime;
            
            settings.Praxis.RecoveryEmail = SetupRecoveryEmail;
            settings.Praxis.SmtpServer = SetupSmtpServer;
            settings.Praxis.SmtpPort = SetupSmtpPort;
            settings.Praxis.SmtpUser = SetupSmtpUser;
            settings.Praxis.SmtpPassword = SetupSmtpPassword;

            settings.Praxis.MicrosoftConnected = SetupMicrosoftConnected;
            settings.Praxis.MicrosoftAccountEmail = SetupMicrosoftAccountEmail;
            settings.Praxis.EnableMicrosoftEmail = SetupEnableMicrosoftEmail;

            // The SMTP user becomes the practice e-mail only when no practice e-mail is set yet.
            if (string.IsNullOrWhiteSpace(settings.Praxis.Email)) settings.Praxis.Email = SetupSmtpUser;

            // The payment bar is switched off on every completed setup.
            settings.Praxis.PaymentBarEnabled = false;

            if (SetupSkipPracticeSteps)
            {
                // A pull runs when the practice steps were skipped. Otherwise an Ultra setup with
                // the cloud database pushes the entered data. Both run before SaveSettings, so any
                // change they make to settings is saved with it.
                await PraxismanagerV2.Helpers.PracticeSyncService.PullAsync(settings);
            }
            else if (SetupIsUltra && settings.Praxis.UseCloudDatabase)
            {
                await PraxismanagerV2.Helpers.PracticeSyncService.PushAsync(settings);
            }

            // Each acceptance time comes from its own DateTime.Now call, so the three can differ
            // by a few ticks.
            settings.HasCompletedOnboarding = true;
            settings.AcceptedEulaAt = DateTime.Now;
            settings.AcceptedAvvAt = DateTime.Now;
            settings.AcceptedPrivacyAt = DateTime.Now;

            PraxismanagerV2.Helpers.BreadcrumbLogger.Log($"RECHTLICHES AKZEPTIERT: EULA, AVV und Datenschutz wurden am {DateTime.Now} durch die Praxis {SetupPraxisName} rechtskräftig bestätigt.");

            // The single point where the settings changed above are persisted.
            SaveSettings(settings);

            IsLoading = false;
            IsFirstStart = false;
            // Success is shown before the login attempt. If reopening fails below, this message
            // stays set next to ErrorMessage.
            SuccessMessage = "Einrichtung erfolgreich abgeschlossen!";

            // When the password change was skipped, this method does not know the database
            // password, so no automatic login is tried.
            if (!skipPasswordChange)
            {
                // The users were loaded at start, before setup created the first one: open the
                // database with the new password and load them again.
                try
                {
                    // The database is opened with the new password.
                    await _databaseService.InitializeAsync(SetupPassword, isDemoMode: false);
                    await LoadLoginUsersAsync(settings);
                }
                catch (Exception ex)
                {
                    ErrorMessage = "Die Datenbank konnte nicht geöffnet werden: " + ex.Message;
                    return;
                }

                // A preselected team user is used directly, and the master-key prompt is cleared.
                // Otherwise only Password is set and SelectedUser is left as it is.
                if (SetupHasExistingUltraUsers && SetupSelectedUltraUser != null)
                {
                    IsMasterKeyNeeded = false;
                    SelectedUser = SetupSelectedUltraUser;
                    Password = SetupPassword;
                }
                else
                {
                    Password = SetupPassword;
                }

                // LoginAsync uses the Password and user set just above.
                await LoginAsync();
            }
        }

        /// <summary>
        /// Deletes the local database file and its -wal and -shm companions after a Yes/No warning.
        /// It then clears the onboarding flag and the stored hash and salt so that setup starts
        /// over.
        /// </summary>
        [RelayCommand]
        private void DeleteOldDatabaseAndRestart()
        {
            var confirm = AppDialog.Show("Bist du sicher, dass du die bestehende Datenbank unwiderruflich LÖSCHEN möchtest?\n\nAlle bisherigen Patientendaten und Rechnungen gehen dabei dauerhaft verloren!",
                "Achtung: Datenverlust", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                
            if (confirm == MessageBoxResult.Yes)
            {
                try
                {
                    // The path is fixed under the roaming AppData folder, so this method touches
                    // only a database at that location.
                    string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", "Database", "praxis_datenbank.db");
                    if (File.Exists(dbPath))
                    {
                        // ClearAllPools closes pooled connections that would otherwise keep the
                        // file open and make File.Delete fail.
                        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                        File.Delete(dbPath);
                    }
                    // The companion files are removed even when the main file is already missing.
                    if (File.Exists(dbPath + "-wal")) File.Delete(dbPath + "-wal");
                    if (File.Exists(dbPath + "-shm")) File.Delete(dbPath + "-shm");

                    var settings = GetSettings();
                    settings.HasCompletedOnboarding = false;
                    settings.AppPasswordHash = string.Empty;
                    settings.AppPasswordSalt = string.Empty;
                    SaveSettings(settings);

                    try
                    {
                        // Errors while deleting the settings .bak copy are swallowed, so they do
                        // not turn a finished reset into an error message.
                        if (File.Exists(SafeFile.SettingsPath + ".bak"))
                            File.Delete(SafeFile.SettingsPath + ".bak");
                    }
                    catch { }

                    // The backup scan is repeated so the backup properties reflect the folders
                    // after the reset.
                    CheckForExistingBackups();

                    SetupDbExists = false;
                    ExistingDbUnlockPassword = string.Empty;

                    ErrorMessage = string.Empty;
                    IsRecoveryMode = false;

                    CheckFirstStart();
                    SuccessMessage = "Die alte Datenbank wurde gelöscht. Das System wurde zurückgesetzt.";
                }
                catch (Exception ex)
                {
                    // Any exception, such as a file that is still locked, stops the reset at that
                    // point and is shown here.
                    ErrorMessage = "Fehler beim Löschen der Datenbankdatei: " + ex.Message;
                }
            }
        }

        [RelayCommand]
        private void ToggleRecoveryMode()
        {
            IsRecoveryMode = !IsRecoveryMode;

            // Entering recovery mode starts the backup scan on a thread-pool thread without
            // awaiting it. CheckForExistingBackups sends its property updates through the
            // dispatcher itself.
            if (IsRecoveryMode)
                Task.Run(() => CheckForExistingBackups());

            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
        }

        /// <summary>
        /// Resets the master password when the user repeats the stored recovery address. The new
        /// password is mailed before any user, key or settings change is made.
        /// </summary>
        [RelayCommand]
        private async Task SendRecoveryEmailAsync()
        {
            ErrorMessage = string.Empty; SuccessMessage = string.Empty;
            var settings = GetSettings();

            if (string.IsNullOrWhiteSpace(settings.Praxis.RecoveryEmail))
            {
                ErrorMessage = "Es wurde keine Wiederherstellungs-E-Mail hinterlegt.";
                return;
            }

            // The comparison ignores letter case and surrounding spaces, so an input that differs
            // only in those still matches.
            if (RecoveryEmailInput.Trim().ToLower() != settings.Praxis.RecoveryEmail.Trim().ToLower())
            {
                ErrorMessage = "Diese E-Mail-Adresse stimmt nicht überein.";
                return;
            }

            try
            {
                // LicenseTier counts as Ultra in any letter case and with surrounding spaces.
                bool ultraTier = string.Equals(settings.Praxis.LicenseTier?.Trim(), "ULTRA", StringComparison.OrdinalIgnoreCase);

                // An Ultra install that has a connection string but cloud use switched off checks
                // whether the team exists. If it does, cloud use is switched on, saved and the
                // settings are read again. Any error from the check is ignored, and the reset
                // continues without cloud mode.
                if (ultraTier && !IsDemoMode && !settings.Praxis.UseCloudDatabase && !string.IsNullOrWhiteSpace(settings.Praxis.CloudConnectionString))
                {
                    try
                    {
                        if (await CloudTeamProbe.TeamExistsAsync(settings.Praxis.CloudConnectionString))
                        {
                            settings.Praxis.UseCloudDatabase = true;
                            SaveSettings(settings);
                            settings = GetSettings();
                        }
                    }
                    catch
                    {
                    }
                }

                bool cloudMode = ultraTier && !IsDemoMode && settings.Praxis.UseCloudDatabase;

                // In cloud mode a missing local key is replaced by the literal "cloud", so the
                // check below passes and InitializeAsync is still called. In local mode a missing
                // key ends the reset.
                string currentKey = _cryptoService.RetrieveAndUnprotectDbKey();
                if (cloudMode && string.IsNullOrEmpty(currentKey))
                {
                    currentKey = "cloud";
                }
                if (string.IsNullOrEmpty(currentKey))
                {
                    ErrorMessage = "Der Datenbank-Schlüssel dieses PCs konnte aus Windows nicht wiederhergestellt werden. Stelle ein Backup wieder her oder lege die Datenbank neu an (Button auf dem Anmeldebildschirm).";
                    return;
                }

                try
                {
                    await _databaseService.InitializeAsync(currentKey, isDemoMode: IsDemoMode);
                }
                catch
                {
                    // The two modes give different advice because the failure means either no
                    // connection or an unreadable local file.
                    ErrorMessage = cloudMode
                        ? "Die Praxis-Datenbank (Cloud) ist gerade nicht erreichbar. Bitte prüfe deine Internetverbindung und versuche es erneut."
                        : "Die lokale Datenbankdatei lässt sich nicht öffnen (evtl. nach einem PC-Absturz beschädigt). Bitte stelle unten über 'Backup wiederherstellen' deine letzte Sicherung wieder her.";
                    return;
                }

                // The new password is "ND-" plus 24 upper-case hex digits from a cryptographic
                // random source, which gives 96 bits of entropy.
                var pwBytes = new byte[12];
                System.Security.Cryptography.RandomNumberGenerator.Fill(pwBytes);
                string newPassword = "ND-" + BitConverter.ToString(pwBytes).Replace("-", "");

                // One salt and one hash are shared by every master user updated below and by the
                // app settings.
                var saltBytes = new byte[16];
                System.Security.Cryptography.RandomNumberGenerator.Fill(saltBytes);
                string newSaltString = Convert.ToBase64String(saltBytes);
                string newHashString = _cryptoService.HashPasswordWithArgon2(newPassword, saltBytes);

                var allUsers = await _databaseService.GetAllUsersAsync();
                // Master users are sorted oldest first, with Id breaking ties. In cloud mode only
                // the oldest is reset, so the mail can name one user, while locally every master
                // gets the new password.
                var masterUsers = allUsers.Where(u => u.Role == "Master").OrderBy(u => u.CreatedAt).ThenBy(u => u.Id).ToList();
                if (cloudMode && masterUsers.Count > 1) masterUsers = masterUsers.Take(1).ToList();

                // The local mail mentions the re-keyed database. The cloud mail names the reset
                // user, or "Hauptnutzer" when there is no master.
                string mailBody = !cloudMode
                    ? $"Hallo {settings.Praxis.Inhaber},\n\ndein Passwort für {settings.Praxis.PraxisName} wurde erfolgreich zurückgesetzt und deine Datenbank wurde sicher umgeschlüsselt.\n\nDein neues Login-Passwort lautet:\n{newPassword}\n\nBitte logge dich damit ein und ändere es anschließend unter den Benutzer-Einstellungen."
                    : $"Hallo {settings.Praxis.Inhaber},\n\ndein Passwort für {settings.Praxis.PraxisName} wurde zurückgesetzt.\n\nBenutzer: {(masterUsers.Count > 0 ? masterUsers[0].Username : "Hauptnutzer")}\nNeues Login-Passwort:\n{newPassword}\n\nBitte logge dich damit ein und ändere es anschließend unter den Benutzer-Einstellungen.";
                // The mail is sent before anything is changed. A send failure therefore goes to
                // the outer catch while users, key and settings are still as before.
                await _emailService.SendEmailAsync(
                    settings.Praxis.RecoveryEmail,
                    $"{settings.Praxis.PraxisName} - Neues Passwort",
                    mailBody,
                    new List<string>());

                // Hauptnutzer bekommen das neue Passwort; Mitglieder behalten ihres.
                foreach (var u in masterUsers)
                {
                    u.PasswordSalt = newSaltString;
                    u.PasswordHash = newHashString;
                    await _databaseService.SaveUserAsync(u);
                }

                // Only the local database is re-keyed, and the protected key is replaced after the
                // settings are saved. In cloud mode the database key stays unchanged.
                if (!cloudMode)
                    await _databaseService.ChangeDatabasePasswordAsync(newPassword);

                // The settings hash and salt are updated in both modes.
                settings.AppPasswordSalt = newSaltString;
                settings.AppPasswordHash = newHashString;
                SaveSettings(settings);
                if (!cloudMode)
                    _cryptoService.ProtectAndSaveDbKey(newPassword);

                // Closing lets the next login open the database with the new password.
                await _databaseService.CloseDatabaseAsync();

                IsRecoveryMode = false;
                SuccessMessage = cloudMode
                    ? "Ein neues Passwort wurde generiert und per E-Mail an dich gesendet!"
                    : "Ein neues Passwort wurde generiert, die Datenbank wurde umgeschlüsselt und eine E-Mail ist auf dem Weg zu dir!";
                RecoveryEmailInput = string.Empty;
            }
            catch (Exception ex) { ErrorMessage = "Fehler beim Zurücksetzen: " + ex.Message; }
        }

        /// <summary>
        /// Selects the newest backup zip that passes IsBackupArchiveUsable. If none passes, it
        /// falls back to the newest zip that merely holds a .db or settings.json entry, and then
        /// publishes the result to the bound properties.
        /// </summary>
        private void CheckForExistingBackups()
        {
            try
            {
                var cur = GetSettings();
                var primaryFolder = !string.IsNullOrWhiteSpace(cur.Praxis?.BackupFolderPath) ? cur.Praxis!.BackupFolderPath! : SafeFile.DefaultBackupFolder();

                // Zips from every existing candidate folder are merged, empty files are dropped,
                // and the rest are sorted newest first by last write time, so each FirstOrDefault
                // returns the most recent match.
                var candidates = SafeFile.GetCandidateBackupFolders(cur.Praxis?.BackupFolderPath)
                    .Where(Directory.Exists)
                    .SelectMany(d => new DirectoryInfo(d).GetFiles("*.zip"))
                    .Where(f => f.Length > 0)
                    .OrderByDescending(f => f.LastWriteTime)
                    .ToList();

                FileInfo? lastGood = null;

                // Candidates are checked fully in order until one passes, which can mean
                // extracting and opening several databases.
                lastGood = candidates.FirstOrDefault(f => IsBackupArchiveUsable(f.FullName));

                if (lastGood == null)
                {
                    // This weaker fallback only checks that the archive opens and has a .db or
                    // settings.json entry. An archive that fails to open counts as no match.
                    lastGood = candidates.FirstOrDefault(f =>
                    {
                        try
                        {
                            using var z = BackupService.OpenBackupArchiveRead(f.FullName);
                            return z.Entries.Any(e => e.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) || e.Name.Equals("settings.json", StringComparison.OrdinalIgnoreCase));
                        }
                        catch { return false; }
                    });
                }

                // When nothing is found, the properties are left as they were. HasExistingBackup
                // is set to false only by the catch below.
                if (lastGood != null)
                {
                    string foundPath = lastGood.FullName;
                    // Shows the last write time as day.month.year and 24-hour hours:minutes.
                    string display = $"Gefunden: Backup vom {lastGood.LastWriteTime:dd.MM.yyyy} um {lastGood.LastWriteTime:HH:mm} Uhr";
                    // The path is stored on the calling thread before any dispatching, so
                    // TryVerifyPasswordAgainstLatestBackup can read it right after a synchronous
                    // call.
                    _latestBackupPath = foundPath;

                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    // The method runs both on the UI thread and from Task.Run, so the bound
                    // properties are set through the dispatcher when off the UI thread. They are
                    // set directly on the UI thread or when there is no Application.
                    if (dispatcher != null && !dispatcher.CheckAccess())
                    {
                        dispatcher.Invoke(() =>
                        {
                            HasExistingBackup = true;
                            ShowSmartBackupCard = true;
                            LatestBackupDateDisplay = display;
                        });
                    }
                    else
                    {
                        HasExistingBackup = true;
                        ShowSmartBackupCard = true;
                        LatestBackupDateDisplay = display;
                    }
                }
            }
            catch
            {
                // Any error in the scan clears HasExistingBackup, but leaves ShowSmartBackupCard
                // and the display text unchanged.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                    dispatcher.Invoke(() => HasExistingBackup = false);
                else
                    HasExistingBackup = false;
            }
        }

        // Prueft ein Backup: ZIP lesbar, eine echte DB-Datei drin. Mit hinterlegtem Praxispasswort
        // wird zusaetzlich die DB-Entschluesselung getestet (immer gegen eine Kopie, Original unangetastet).
        private bool IsBackupArchiveUsable(string zipPath)
        {
            try
            {
                using var archive = PraxismanagerV2.Services.BackupService.OpenBackupArchiveRead(zipPath);
                // The first entry matching either condition wins, in archive order. A differently
                // named non-demo .db that comes earlier can therefore be chosen over
                // praxis_datenbank.db.
                var dbEntry = archive.Entries.FirstOrDefault(e =>
                    e.Name.Equals("praxis_datenbank.db", StringComparison.OrdinalIgnoreCase) ||
                    (e.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) && !e.Name.Contains("demo", StringComparison.OrdinalIgnoreCase)));
                // An archive without such a database still counts as usable if it contains
                // settings.json.
                if (dbEntry == null) return archive.Entries.Any(e => e.Name.Equals("settings.json", StringComparison.OrdinalIgnoreCase));
                // A database entry with zero length marks the archive as unusable.
                if (dbEntry.Length <= 0) return false;

                // The typed login Password is preferred, and the stored database key is used only
                // when Password is blank.
                var passwordForCheck = !string.IsNullOrWhiteSpace(Password) ? Password : _cryptoService.RetrieveAndUnprotectDbKey();
                if (string.IsNullOrWhiteSpace(passwordForCheck)) return true; // nichts zum Testen vorhanden, DB-Datei ist aber vollstaendig

                // A random GUID in the name keeps parallel checks from sharing a temporary file.
                string tempDb = Path.Combine(Path.GetTempPath(), $"nd_chk_{Guid.NewGuid():N}.db");
                try
                {
                    dbEntry.ExtractToFile(tempDb, true);
                    // Pooling=False makes disposing really close the file, so the finally block
                    // can delete it.
                    using (var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + tempDb + ";Pooling=False;"))
                    {
                        conn.Open();
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = $"PRAGMA key = '{passwordForCheck.Replace("'", "''")}'; PRAGMA cipher_compatibility = 4; PRAGMA kdf_iter = 256000; PRAGMA cipher_page_size = 4096; PRAGMA cipher_mac_algorithm = HMAC_SHA256;";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "SELECT count(*) FROM sqlite_master;";
                        // Reading sqlite_master is the key test. With a wrong key it throws, and
                        // the catch below turns that into false.
                        cmd.ExecuteScalar();
                        try
                        {
                            // REINDEX errors are swallowed, so they do not mark the backup as
                            // unusable.
                            cmd.CommandText = "REINDEX;";
                            cmd.ExecuteNonQuery();
                        }
                        catch { }
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='Patients' COLLATE NOCASE;";
                        var tablename = cmd.ExecuteScalar() as string;
                        // When a Patients table exists, counting its rows reads its pages as well.
                        // An error there fails the check.
                        if (!string.IsNullOrEmpty(tablename)) { cmd.CommandText = "SELECT count(*) FROM Patients;"; cmd.ExecuteScalar(); }
                        return true;
                    }
                }
                catch { return false; }
                finally { try { if (File.Exists(tempDb)) File.Delete(tempDb); } catch { } }
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks a candidate password against the Argon2 hash and salt stored in the newest
        /// backup's settings. It returns false on any missing piece or error instead of throwing.
        /// </summary>
        private bool TryVerifyPasswordAgainstLatestBackup(string candidatePassword)
        {
            if (string.IsNullOrWhiteSpace(candidatePassword)) return false;
            try
            {
                // Runs a full backup rescan on the calling thread first, which can include
                // test-decrypting archives, and relies on it to set _latestBackupPath.
                CheckForExistingBackups();
                if (!HasExistingBackup || string.IsNullOrWhiteSpace(_latestBackupPath) || !File.Exists(_latestBackupPath)) return false;

                using var archive = PraxismanagerV2.Services.BackupService.OpenBackupArchiveRead(_latestBackupPath);
                // The entry is looked up first by AppSession.SettingsFileName as a full entry
                // path, then by any entry named settings.json.
                var settingsEntry = archive.GetEntry(PraxismanagerV2.Core.AppSession.SettingsFileName)
                    ?? archive.Entries.FirstOrDefault(e => e.Name.Equals("settings.json", StringComparison.OrdinalIgnoreCase));
                if (settingsEntry == null || settingsEntry.Length == 0) return false;

                using var stream = new StreamReader(settingsEntry.Open());
                var fileSettings = JsonSerializer.Deserialize<AppSettingsModel>(stream.ReadToEnd());
                if (fileSettings == null || string.IsNullOrEmpty(fileSettings.AppPasswordHash) || string.IsNullOrEmpty(fileSettings.AppPasswordSalt)) return false;

                var saltBytes = Convert.FromBase64String(fileSettings.AppPasswordSalt);
                // The backup's own salt is reused, so the same password yields the same hash
                // string. Only an exact match returns true.
                return _cryptoService.HashPasswordWithArgon2(candidatePassword, saltBytes) == fileSettings.AppPasswordHash;
            }
            catch { return false; }
        }
    }
}
