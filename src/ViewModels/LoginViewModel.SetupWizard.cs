/*
 * Runs the five-step first-start wizard of the login view model, with the current step held in
 * FirstStartStep. The Next, Previous, Skip and step-chip commands move between steps, check the
 * fields and can rewind. Step 1 handles the license key. When an existing Ultra team is found, it
 * checks the password against the selected user's stored Argon2 hash, and a verified regular
 * employee finishes setup at once. Saved settings can be copied back into the Setup* fields so a
 * rerun starts prefilled. The other commands fill those fields from dialogs or test Microsoft 365,
 * Google Calendar and SMTP connections, sharing the ErrorMessage/SuccessMessage pair.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using System.Windows.Media.Imaging;

namespace PraxismanagerV2.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        /// <summary>
        /// Übernimmt vorhandene Stammdaten beim Ersteinrichtungs-Assistenten.
        /// </summary>
        private void PopulateSetupFieldsFromSettings(AppSettingsModel settings)
        {
            // With no settings or no practice block, every Setup field keeps its current value;
            // nothing is reset to empty.
            if (settings?.Praxis == null) return;

            // --- Umsatzsteuer-Befreiung korrekt zurückmappen -----
            var befreiung = settings.Praxis.UmsatzsteuerBefreiung ?? string.Empty;
            // The stored exemption text is matched by substring, ignoring case, so exactly one of
            // the three tax-mode flags ends up true. Text containing both phrases goes to the
            // small-business mode because that test runs first.
            if (befreiung.Contains("Kleinunternehmer", StringComparison.OrdinalIgnoreCase))
            {
                SetupIsHeilpraktiker    = false;
                SetupIsKleinunternehmer = true;
                SetupIsGewerbe          = false;
            }
            else if (befreiung.Contains("Keine Befreiung", StringComparison.OrdinalIgnoreCase))
            {
                SetupIsHeilpraktiker    = false;
                SetupIsKleinunternehmer = false;
                SetupIsGewerbe          = true;
            }
            else // "Nach § 4 Nr. 14 UStG" oder Fallback → Heilpraktiker / steuerfrei
            {
                // Empty or unrecognized text also lands here, so a missing exemption defaults the
                // wizard to the tax-free practitioner mode.
                SetupIsHeilpraktiker    = true;
                SetupIsKleinunternehmer = false;
                SetupIsGewerbe          = false;
            }

            // Null strings become empty so the bound text boxes never receive null.
            SetupPraxisName = settings.Praxis.PraxisName ?? string.Empty;
            SetupInhaber    = settings.Praxis.Inhaber    ?? string.Empty;
            SetupStrasse    = settings.Praxis.Strasse    ?? string.Empty;
            SetupPlzOrt     = settings.Praxis.PlzOrt     ?? string.Empty;
            SetupSteuernummer = settings.Praxis.Steuernummer ?? string.Empty;
            SetupFinanzamt    = settings.Praxis.Finanzamt    ?? string.Empty;
            SetupIban       = settings.Praxis.Iban       ?? string.Empty;
            SetupBank       = settings.Praxis.Bank       ?? string.Empty;

            // --- Zweiter Geschäftszweig befüllen -------------
            if (settings.Praxis.ZusatzProfile != null && settings.Praxis.ZusatzProfile.Count > 0)
            {
                // Only the first additional profile is mapped into the wizard; further entries in
                // the list are not loaded into any field.
                var z = settings.Praxis.ZusatzProfile[0];
                SetupHasSecondProfile         = true;
                SetupProfile2Name             = z.ProfilName                  ?? string.Empty;
                SetupProfile2Prefix           = z.InvoicePrefix               ?? string.Empty;
                SetupProfile2Steuernummer     = z.Steuernummer                ?? string.Empty;
                // A blank stored exemption for the second profile is shown as the small-business
                // label rather than as an empty selection.
                SetupProfile2UmsatzsteuerBefreiung = string.IsNullOrWhiteSpace(z.UmsatzsteuerBefreiung)
                    ? "Kleinunternehmer (§ 19 UStG)"
                    : z.UmsatzsteuerBefreiung;
                SetupProfile2Strasse          = z.Strasse                     ?? string.Empty;
                SetupProfile2PlzOrt           = z.PlzOrt                      ?? string.Empty;
                SetupProfile2Bank             = z.Bank                        ?? string.Empty;
                SetupProfile2Iban             = z.Iban                        ?? string.Empty;
            }
            else
            {
                // Only the switch is turned off here; the profile 2 fields keep whatever they held
                // before.
                SetupHasSecondProfile = false;
            }

            // A stored logo is taken only if the file still exists, so a moved or deleted logo
            // leaves SetupLogoPath and the preview unchanged.
            if (!string.IsNullOrWhiteSpace(settings.Praxis.LogoPath) && System.IO.File.Exists(settings.Praxis.LogoPath))
            {
                SetupLogoPath = settings.Praxis.LogoPath;
                UpdateLogoPreview();
            }

            // This and the following optional values overwrite the wizard's current values only
            // when non-blank, so a blank stored value keeps what the Setup field already held.
            if (!string.IsNullOrWhiteSpace(settings.Praxis.PdfColor))
                SetupPdfColor = settings.Praxis.PdfColor;

            // Setup-Schriftart initialisieren
            if (!string.IsNullOrWhiteSpace(settings.Praxis.FontCompanyName))
                SetupFont = settings.Praxis.FontCompanyName;

            // Backup path, calendar hours and recovery address follow the same rule: stored blanks
            // never clear an existing wizard value.
            if (!string.IsNullOrWhiteSpace(settings.Praxis.BackupFolderPath))
                SetupBackupPath = settings.Praxis.BackupFolderPath;

            if (!string.IsNullOrWhiteSpace(settings.Praxis.KalenderStart))
                SetupStartTime = settings.Praxis.KalenderStart;

            if (!string.IsNullOrWhiteSpace(settings.Praxis.KalenderEnde))
                SetupEndTime = settings.Praxis.KalenderEnde;

            if (!string.IsNullOrWhiteSpace(settings.Praxis.RecoveryEmail))
                SetupRecoveryEmail = settings.Praxis.RecoveryEmail;

            // Server and port instead always receive a value: a blank stored server or port falls
            // back to a fixed default, and port 587 is the usual mail submission port with
            // STARTTLS.
            SetupSmtpServer   = !string.IsNullOrWhiteSpace(settings.Praxis.SmtpServer) ? settings.Praxis.SmtpServer : "smtp.web.de";
            SetupSmtpPort     = !string.IsNullOrWhiteSpace(settings.Praxis.SmtpPort)   ? settings.Praxis.SmtpPort   : "587";

            if (!string.IsNullOrWhiteSpace(settings.Praxis.SmtpUser))
                SetupSmtpUser = settings.Praxis.SmtpUser;

            // A stored SMTP password is loaded back into the wizard as a plain string, like the
            // other fields.
            if (!string.IsNullOrWhiteSpace(settings.Praxis.SmtpPassword))
                SetupSmtpPassword = settings.Praxis.SmtpPassword;

            // Microsoft Graph
            SetupMicrosoftConnected    = settings.Praxis.MicrosoftConnected;
            // The Microsoft values are copied without a blank check, so a stored false also turns
            // the wizard's connection and sending switches off.
            SetupMicrosoftAccountEmail = settings.Praxis.MicrosoftAccountEmail ?? string.Empty;
            SetupEnableMicrosoftEmail  = settings.Praxis.EnableMicrosoftEmail;
        }

        /// <summary>
        /// Runs a license check on first start, but only when a key is already present;
        /// IsFirstStart and SetupLicenseKey are read after the 150 ms delay, so they reflect any
        /// value set in the meantime.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeFirstStartLicenseAsync()
        {
            await System.Threading.Tasks.Task.Delay(150);
            if (!IsFirstStart)
                return;

            if (string.IsNullOrWhiteSpace(SetupLicenseKey))
                return;

            // Passes false for the flag that the explicit verify command passes as true.
            await CheckLicenseAndLoadUsersAsync(false);
        }

        [RelayCommand]
        private async Task StartTestModeAsync()
        {
            // Clears both messages and hides the backup card so text from an earlier action does
            // not stay visible.
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
            ShowSmartBackupCard = false;

            // With an existing Ultra team the command returns without a message and stays on step
            // 1, so the user has to verify through the user list instead.
            if (SetupHasExistingUltraUsers)
            {
                // Es existiert bereits ein Ultra-Team → Test-Modus nicht erlaubt. Nutzer muss sich verifizieren.
                return;
            }

            AppLicenseManager.StartTestModeAsync();

            // The sandbox state is read back through IsSandboxAllowed; only a positive day count
            // writes the TEST tier into the settings and refreshes the license display and
            // practice data.
            if (AppLicenseManager.IsSandboxAllowed(out int testDays, out _) && testDays > 0)
            {
                var settings = GetSettings();
                settings.Praxis.LicenseTier = "TEST";
                // The install date is stamped only when no earlier value exists, so starting the
                // test mode again keeps the original trial start.
                if (settings.Praxis.InstallDateTicks == 0)
                    settings.Praxis.InstallDateTicks = DateTime.Today.Ticks;

                SaveSettings(settings);
                SetupLicenseTier = "TEST";
                RefreshLicenseUI();
                LoadPraxisData();
            }

            // The step advances even when no test days were granted; with practice steps skipped
            // it goes straight to step 4 (backup).
            FirstStartStep = SetupSkipPracticeSteps ? 4 : 2;
        }

        [RelayCommand]
        private async Task VerifySetupLicenseAsync()
        {
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;

            // An empty key gives an error without contacting the license check.
            if (string.IsNullOrWhiteSpace(SetupLicenseKey))
            {
                ErrorMessage = "Bitte gib zuerst einen Lizenzschlüssel ein.";
                return;
            }

            await CheckLicenseAndLoadUsersAsync(true);
        }

        [RelayCommand]
        private void SkipSetupStep()
        {
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
            ShowSmartBackupCard = false;

            // Skipping step 1 jumps to the same target as Next, but without any license check; it
            // is refused silently when an Ultra team exists.
            if (FirstStartStep == 1)
            {
                // Wenn bereits ein Ultra-User existiert, ist "Überspringen" nicht erlaubt
                if (SetupHasExistingUltraUsers)
                    return;
                FirstStartStep = SetupSkipPracticeSteps ? 4 : 2;
                return;
            }

            // Schritt 3 = "Kontakt & Bankdaten" → überspringen nach Schritt 4 (Backup)
            if (FirstStartStep == 3)
            {
                // Step 2 has no case of its own, so skipping there falls through to the increment
                // below and reaches step 3 without the mandatory-field validation of
                // NextSetupStepAsync.
                FirstStartStep = 4;
                return;
            }
            // Schritt 4 = "Backup-Speicherort": zwingend (kein leerer Pfad)
            if (FirstStartStep == 4)
            {
                // Skipping step 4 cannot leave the backup path empty: a blank path is replaced
                // with the default backup folder before moving on.
                if (string.IsNullOrWhiteSpace(SetupBackupPath))
                    SetupBackupPath = SafeFile.DefaultBackupFolder();
                FirstStartStep = 5;
                return;
            }

            // Step 5 is the last step, so skipping there does nothing.
            if (FirstStartStep < 5)
            {
                FirstStartStep++;
            }
        }

        // Navigation: Fehlerfall beim Weiterschalten darf NICHT geschluckt werden —
        // sonst wirkt der Klick "unwirksam".
        [RelayCommand]
        private async Task NextSetupStepAsync()
        {
            // Everything runs inside one try so an exception from the license check, hashing or
            // FinishSetupAsync appears as a dialog, and IsLoading is reset in case a called method
            // left it on.
            try
            {
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
            ShowSmartBackupCard = false;

            if (FirstStartStep == 1)
            {
                var settings = GetSettings();
                // Captured before any check so the code can tell whether the Ultra team was found
                // by this very click.
                bool hadUltraUsersBefore = SetupHasExistingUltraUsers;

                // AP86 Fix: Auto-Verify vermeiden, wenn der User nur mit "Weiter" klickt.
                
                bool needsVerify = false;

                // Verification is needed only when a key is present and it differs from the saved
                // key, no license is active yet, or no online check has run in this session. An
                // empty key skips the check entirely.
                if (!string.IsNullOrWhiteSpace(SetupLicenseKey))
                {
                    if (SetupLicenseKey != settings.Praxis.LicenseKey) needsVerify = true;
                    if (!SetupHasLicense) needsVerify = true;
                    
                    // AP109: Immer einmalig (pro Session) online prüfen, wenn ein Key da ist
                    if (!_hasCheckedOnlineInSession) needsVerify = true;
                }

                if (needsVerify)
                {
                    // A false result from the check keeps the wizard on step 1.
                    if (!await CheckLicenseAndLoadUsersAsync(true)) return;
                }

                // AP98 Fix B7: Wenn Ultra-User existieren, MUSS der User aus der Liste auswählen.
                if (SetupHasExistingUltraUsers)
                {
                    // The click that first reveals the team only asks for a selection. For
                    // example: key entered, check finds team users, password box empty gives a
                    // success hint, no error, and the wizard stays on step 1. The next click runs
                    // the checks below.
                    if (!hadUltraUsersBefore && string.IsNullOrWhiteSpace(SetupUltraUserPassword))
                    {
                        SuccessMessage = "Ultra-Team erkannt! Bitte wähle unten dein Benutzerprofil aus und gib dein Passwort ein.";
                        return;
                    }
                    if (SetupSelectedUltraUser is null)
                    {
                        ErrorMessage = "Bitte wähle dein Benutzerprofil aus.";
                        return;
                    }
                    // AP98 Fix Senior-Audit M1: Passwort zwingend prüfen — sonst Account-Takeover via Salt-Hijacking möglich.
                    if (string.IsNullOrWhiteSpace(SetupUltraUserPassword))
                    {
                        ErrorMessage = $"Bitte gib das persönliche Passwort für '{SetupSelectedUltraUser.Username}' ein.";
                        return;
                    }
                    try
                    {
                        // The stored salt is Base64. The entered password is hashed again with it
                        // and compared as a string with the stored hash. A malformed salt throws
                        // and is reported by the catch below as a generic check error.
                        byte[] saltBytes = Convert.FromBase64String(SetupSelectedUltraUser.PasswordSalt);
                        string hash = _cryptoService.HashPasswordWithArgon2(SetupUltraUserPassword, saltBytes);
                        if (hash != SetupSelectedUltraUser.PasswordHash)
                        {
                            ErrorMessage = $"Das Passwort für '{SetupSelectedUltraUser.Username}' ist leider falsch.";
                            return;
                        }
                    }
                    catch
                    {
                        ErrorMessage = "Fehler bei der Passwort-Prüfung. Bitte versuche es erneut.";
                        return;
                    }

                    // After a match, the chosen account name and password are copied into the
                    // main-user fields, password and confirmation alike, so FinishSetupAsync and
                    // later steps see a matching pair.
                    SetupUltraUserVerified = true;
                    SetupMainUserName = SetupSelectedUltraUser.Username;
                    SetupPassword = SetupUltraUserPassword;
                    SetupConfirmPassword = SetupUltraUserPassword;

                    // Bei Ultra-Lizenz mit regulärem Mitarbeiter-Login:
                    // Setup automatisch mit den vorhandenen Praxisdaten abschliessen.
                    if (SetupIsUltraEmployeeSelected)
                    {
                        // A regular employee finishes setup without visiting steps 2 to 5, so the
                        // backup path and recovery address are filled with defaults first.
                        if (string.IsNullOrWhiteSpace(SetupBackupPath))
                            SetupBackupPath = PraxismanagerV2.Helpers.SafeFile.DefaultBackupFolder();
                        if (string.IsNullOrWhiteSpace(SetupRecoveryEmail) || !SetupRecoveryEmail.Contains("@"))
                        {
                            var localSettings = GetSettings();
                            // Order of preference: stored recovery address, then stored practice
                            // email, then a fixed placeholder; each candidate counts only if it
                            // contains '@'.
                            SetupRecoveryEmail = !string.IsNullOrWhiteSpace(localSettings?.Praxis?.RecoveryEmail) && localSettings.Praxis.RecoveryEmail.Contains("@")
                                ? localSettings.Praxis.RecoveryEmail
                                : (!string.IsNullOrWhiteSpace(localSettings?.Praxis?.Email) && localSettings.Praxis.Email.Contains("@")
                                    ? localSettings.Praxis.Email
                                    : "team@praxis-team.example");
                        }

                        // All three legal acceptance flags are set before FinishSetupAsync runs;
                        // the method returns right after, without changing FirstStartStep itself.
                        AcceptedEula = true;
                        AcceptedAvv = true;
                        AcceptedPrivacy = true;
                        await FinishSetupAsync();
                        return;
                    }
                }

                // Team administrators and single-license users continue to step 2, or to step 4
                // when practice steps are skipped.
                FirstStartStep = SetupSkipPracticeSteps ? 4 : 2;
                return;
            }

            if (FirstStartStep == 2)
            {
                // Step 2 needs all six master-data fields to be non-blank before the increment
                // below is reached.
                if (string.IsNullOrWhiteSpace(SetupPraxisName) || string.IsNullOrWhiteSpace(SetupInhaber) ||
                    string.IsNullOrWhiteSpace(SetupStrasse) || string.IsNullOrWhiteSpace(SetupPlzOrt) ||
                    string.IsNullOrWhiteSpace(SetupSteuernummer) || string.IsNullOrWhiteSpace(SetupFinanzamt))
                {
                    ErrorMessage = "Bitte fülle alle Pflichtfelder (*) aus, um fortzufahren.";
                    return;
                }

                // Wenn Zweiter Geschäftszweig aktiv, Pflichtfelder prüfen
                if (SetupHasSecondProfile)
                {
                    // For the second business line only the name and invoice prefix are required;
                    // its address, tax and bank fields may stay empty.
                    if (string.IsNullOrWhiteSpace(SetupProfile2Name) || string.IsNullOrWhiteSpace(SetupProfile2Prefix))
                    {
                        ErrorMessage = "Bitte fülle beim zweiten Geschäftszweig mindestens den Profilnamen und das Rechnungs-Präfix (z.B. WL) aus.";
                        return;
                    }
                }
            }

            // Step 3 has no checks and goes straight to the increment; step 4 requires a backup
            // path.
            if (FirstStartStep == 4)
            {
                if (string.IsNullOrWhiteSpace(SetupBackupPath))
                {
                    ErrorMessage = "Bitte wähle einen Speicherort für deine Backups aus.";
                    return;
                }
            }

            // The increment is capped at 5, so Next on the last step changes nothing.
            if (FirstStartStep < 5)
            {
                FirstStartStep++;
            }
            }
            catch (Exception ex)
            {
                // Clears the loading flag in case the failing call had set it, then shows the
                // message both inline and as a dialog.
                IsLoading = false;
                ErrorMessage = "Unerwarteter Fehler: " + ex.Message;
                PraxismanagerV2.Views.Windows.AppDialog.Show(ErrorMessage, "Systemfehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void PrevSetupStep()
        {
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
            ShowSmartBackupCard = false;

            // Bei übersprungenen Praxis-Schritten vom Backup-Schritt direkt zurück zur Anmeldung
            if (SetupSkipPracticeSteps && FirstStartStep == 4)
            {
                // Mirrors the forward jump from step 1 to 4, so going back does not land on a
                // locked practice step.
                FirstStartStep = 1;
                return;
            }

            // Step 1 is the lower bound; Previous there does nothing.
            if (FirstStartStep > 1)
            {
                FirstStartStep--;
            }
        }

        /// <summary>
        /// Schritt-Chip-Klick im Ersteinrichtungs-Banner.
        /// Ziel-Schritt: 1 Anmeldung · 2 Praxis-Stammdaten · 3 Kontakt & Bank · 4 Backup · 5 E-Mail
        ///
        /// Regeln:
        ///  - target == current: no-op.
        ///  - Zurück (target &lt; current): immer erlaubt.
        ///  - Vorwärts: nur auf den direkt folgenden Schritt über die Weiter-Prüfung;
        ///    nach bestätigtem Ultra-User frei, sofern die Praxis-Schritte nicht übersprungen werden.
        /// </summary>
        [RelayCommand]
        private async Task GoToSetupStepAsync(string stepStr)
        {
            // Non-numeric, out-of-range or current-step targets are ignored without a message.
            if (!int.TryParse(stepStr, out int targetStep)) return;
            if (targetStep < 1 || targetStep > 5) return;
            if (targetStep == FirstStartStep) return;

            // Nav-Regeln nach SetupSkipPracticeSteps: Praxis-Schritte sind hart gesperrt
            if (SetupSkipPracticeSteps && (targetStep == 2 || targetStep == 3)) return;

            // Zurück: immer erlaubt
            if (targetStep < FirstStartStep)
            {
                // Going back clears the messages and skips all validation.
                ErrorMessage = string.Empty;
                SuccessMessage = string.Empty;
                FirstStartStep = targetStep;
                return;
            }

            // Vorwärts
            if (FirstStartStep == 1 && SetupHasExistingUltraUsers && !SetupUltraUserVerified)
            {
                // Ultra-User-Gate offen: zuerst über den Weiter-Handler verifizieren.
                await NextSetupStepAsync();
                // Verification runs through the same handler as the Next button. A failed password
                // check leaves its error and step 1 in place. For a regular employee that handler
                // may already have finished the whole setup.
                if (!SetupUltraUserVerified)
                    return;

                // Nach Ultra-User-Bestätigung darf ein Praxis-Schritt nicht mehr angesteuert werden.
                if (SetupSkipPracticeSteps && (targetStep == 2 || targetStep == 3))
                    return;

                // The handler may have moved to step 2 or 4; this overrides it with the clicked
                // chip. For example, from step 1 a click on chip 5 verifies and then jumps
                // directly to step 5.
                FirstStartStep = targetStep;
                return;
            }

            // A verified Ultra user without skipped practice steps may click ahead to any step,
            // with no field checks.
            if (SetupUltraUserVerified && !SetupSkipPracticeSteps)
            {
                // Ultra-User-Flow ohne Einstellungs-Skip → Nutzer darf frei nach vorn klicken.
                ErrorMessage = string.Empty;
                SuccessMessage = string.Empty;
                FirstStartStep = targetStep;
            }
            else if (targetStep == FirstStartStep + 1)
            {
                // Otherwise only the directly following step is reachable, and only through the
                // Next handler with its validation; a chip two or more steps ahead does nothing.
                await NextSetupStepAsync();
            }
        }

        [RelayCommand]
        private void SelectPdfColor(string hex)
        {
            // Blank values are ignored; the color string is stored as given, without format checks
            // here.
            if (!string.IsNullOrWhiteSpace(hex))
                SetupPdfColor = hex;
        }

        [RelayCommand]
        private void ClearSetupLogo()
        {
            // Clears the path and preview only; the copied logo file in the application-data
            // folder stays on disk.
            SetupLogoPath = string.Empty;
            SetupLogoImage = null;
        }

        [RelayCommand]
        private void AcceptAllLegal()
        {
            AcceptedEula = true;
            AcceptedAvv = true;
            AcceptedPrivacy = true;
        }

        [RelayCommand]
        private void SelectSetupLogo()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Praxis-Logo auswählen",
                Filter = "Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };

            if (dlg.ShowDialog() == true)
            {
                // The lowercased extension is kept on the copy so the file keeps its image type.
                var ext = System.IO.Path.GetExtension(dlg.FileName).ToLower();
                // The copy goes to the per-user application-data folder with a timestamp in
                // yyyyMMddHHmmss format, so each pick gets a new name unless two picks fall within
                // the same second.
                var safePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PraxismanagerV2", $"praxis_logo_{DateTime.Now:yyyyMMddHHmmss}{ext}");
                // Overwrite is enabled, so a second pick within the same second replaces the
                // earlier copy.
                System.IO.File.Copy(dlg.FileName, safePath, true);
                // Alte Logo-Kopien sofort aufräumen. Nur das aktuell im Setup ausgewählte Logo behalten.
                try
                {
                    // Every other file matching praxis_logo*.* in that folder is deleted,
                    // including a logo saved in the settings earlier. A failed delete is ignored
                    // per file, and a failed listing is ignored as a whole.
                    foreach (var oldLogo in System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(safePath), "praxis_logo*.*"))
                    {
                        if (!string.Equals(oldLogo, safePath, StringComparison.OrdinalIgnoreCase))
                        {
                            try { System.IO.File.Delete(oldLogo); } catch { }
                        }
                    }
                }
                catch { }
                // The preview is rebuilt from the new copy, not from the file the user picked.
                SetupLogoPath = safePath;
                UpdateLogoPreview();
            }
        }

        private void UpdateLogoPreview()
        {
            // A blank or missing path leaves the current preview unchanged.
            if (!string.IsNullOrWhiteSpace(SetupLogoPath) && System.IO.File.Exists(SetupLogoPath))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the image does not keep the
                    // file open and the cleanup in SelectSetupLogo can delete it later.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(SetupLogoPath, UriKind.Absolute);
                    bmp.EndInit();
                    SetupLogoImage = bmp;
                }
                catch { SetupLogoImage = null; }
            }
        }

        [RelayCommand]
        private void SelectSetupBackupFolder()
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Speicherort für Backups auswählen"
            };

            // Cancelling the dialog keeps the existing backup path.
            if (dlg.ShowDialog() == true)
            {
                SetupBackupPath = dlg.FolderName;
            }
        }

        // Öffnet das Hilfe-Fenster zum Gmail-App-Passwort.
        [RelayCommand]
        private void OpenAppPasswordHelp()
        {
            // Shown modally, so the command returns only after the help window closes.
            var helpWin = new PraxismanagerV2.Views.Windows.AppPasswordHelpWindow();
            helpWin.ShowDialog();
        }

        [RelayCommand]
        private async Task SetupConnectMicrosoftAsync()
        {
            // Uses the registered Graph service when the service provider has one, otherwise a new
            // instance.
            var msc = App.Services?.GetService(typeof(MicrosoftGraphService)) as MicrosoftGraphService ?? new MicrosoftGraphService();
            // On success, result holds the connected account address; on failure, it may hold an
            // error text.
            var (success, result) = await msc.ConnectAsync();
            if (success)
            {
                SetupMicrosoftConnected = true;
                SetupMicrosoftAccountEmail = result;
                // Connecting also switches mail sending to Microsoft, which
                // TestSmtpConnectionAsync then prefers.
                SetupEnableMicrosoftEmail = true;
                PraxismanagerV2.Views.Windows.AppDialog.Show($"Erfolgreich mit {result} verbunden! SolreTo versendet Rechnungen ab sofort über dieses Microsoft 365 Konto.", "Microsoft verbunden", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // An empty failure text is replaced with a generic cancelled-or-failed message.
                var err = !string.IsNullOrWhiteSpace(result) ? result : "Die Anmeldung wurde abgebrochen oder ist fehlgeschlagen.";
                PraxismanagerV2.Views.Windows.AppDialog.Show($"Fehler bei der Verbindung: {err}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void SetupDisconnectMicrosoft()
        {
            var msc = App.Services?.GetService(typeof(MicrosoftGraphService)) as MicrosoftGraphService ?? new MicrosoftGraphService();
            // The connection fields are reset after Disconnect returns; an exception from it would
            // leave them unchanged.
            msc.Disconnect();
            SetupMicrosoftConnected = false;
            SetupMicrosoftAccountEmail = string.Empty;
            SetupEnableMicrosoftEmail = false;
        }

        [RelayCommand]
        private async Task SetupConnectGoogleAsync()
        {
            try
            {
                // GetRequiredService throws when the calendar service is not registered; that
                // exception lands in the catch below.
                var gcal = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<PraxismanagerV2.Core.Interfaces.IGoogleCalendarService>(App.Services);
                bool success = await gcal.AuthenticateAsync();
                if (success)
                {
                    // The connected flag comes from the per-user connection check, not from the
                    // sign-in result alone; if that check is false, no dialog appears at all.
                    SetupGoogleConnected = Services.GoogleCalendarService.HasActiveConnectionForCurrentUser();
                    if (SetupGoogleConnected)
                    {
                        // Only Ultra setups with a license key upload the connection to the
                        // server.
                        if (SetupIsUltra && !string.IsNullOrWhiteSpace(SetupLicenseKey))
                            PraxismanagerV2.Services.GoogleServerSync.EnsureUploadedAsync(SetupLicenseKey);
                        PraxismanagerV2.Views.Windows.AppDialog.Show("Erfolgreich mit deinem Google Kalender verbunden! Deine Termine werden ab sofort automatisch synchronisiert.", "Google Kalender verbunden", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    PraxismanagerV2.Views.Windows.AppDialog.Show("Die Verbindung zum Google Kalender wurde abgebrochen oder konnte nicht hergestellt werden.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                PraxismanagerV2.Views.Windows.AppDialog.Show("Fehler bei der Google-Anmeldung: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void SetupDisconnectGoogle()
        {
            try
            {
                // Server-Kopie loeschen, damit kein anderer PC mehr mit dieser Verbindung synchronisiert (Doppel-Sync).
                // Fehlertolerant, blockiert die lokale Trennung nicht (auch wenn der Server nicht erreichbar ist).
                if (!string.IsNullOrWhiteSpace(SetupLicenseKey))
                    PraxismanagerV2.Services.GoogleServerSync.RemoveAsync(SetupLicenseKey);
                // Deleting the current user's token folder, recursively, removes the local Google
                // authorization.
                var authDir = Services.GoogleCalendarService.GetCurrentUserAuthDir();
                if (System.IO.Directory.Exists(authDir))
                {
                    System.IO.Directory.Delete(authDir, true);
                }
                // The flag is cleared only after the deletion succeeded; a failure shows the
                // dialog and leaves the flag as it was.
                SetupGoogleConnected = false;
            }
            catch (Exception ex)
            {
                PraxismanagerV2.Views.Windows.AppDialog.Show("Fehler beim Trennen: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private async Task TestSmtpConnectionAsync()
        {
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;

            // Wenn Microsoft 365 aktuell aktiv ist, bevorzuge es für den Test
            if (SetupMicrosoftConnected && SetupEnableMicrosoftEmail)
            {
                // With Microsoft sending active, the test runs over Graph and the SMTP fields are
                // not checked.
                IsLoading = true;
                LoadingStatus = "Teste Microsoft 365 Verbindung...";
                try
                {
                    // An empty silent token is turned into an exception so the user sees it as a
                    // Microsoft error.
                    string token = await MicrosoftGraphService.GetAccessTokenSilentAsync();
                    if (string.IsNullOrEmpty(token)) throw new Exception("Token abgelaufen.");

                    var mail = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<PraxismanagerV2.Core.Interfaces.IEmailService>(App.Services);

                    // Rufe das private Graph-Interface über Reflexion direkt auf
                    var sendTestParams = mail.GetType().GetMethod("SendViaMicrosoftGraphAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // The send runs only if the method is found by that name. Its arguments must
                    // match its parameter order: token, practice settings, recipient, subject,
                    // body and an empty attachment list.
                    if (sendTestParams != null)
                    {
                        // Frische Einstellungen auslesen
                        var settings = GetSettings();
                        var praxis = settings.Praxis ?? new PraxismanagerV2.Core.Models.PracticeSettingsModel();

                        string rec = !string.IsNullOrWhiteSpace(SetupRecoveryEmail) ? SetupRecoveryEmail : SetupMicrosoftAccountEmail;
                        // The returned Task is awaited so a failing send reaches the catch below.
                        await (Task)sendTestParams.Invoke(mail, new object[] { token, praxis, rec, "SolreTo E-Mail Test", "Herzlichen Glückwunsch! Die Microsoft 365 Anbindung funktioniert.", new List<string>() });
                    }

                    SuccessMessage = "Erfolgreich über Microsoft 365 versendet!";
                }
                catch (Exception ex)
                {
                    ErrorMessage = $"Microsoft Fehler: {ex.Message}";
                }
                finally
                {
                    IsLoading = false;
                }
                // Returns so the SMTP path below does not also run.
                return;
            }

            // Server, user and password are required; the port may be blank.
            if (string.IsNullOrWhiteSpace(SetupSmtpServer) || string.IsNullOrWhiteSpace(SetupSmtpUser) || string.IsNullOrWhiteSpace(SetupSmtpPassword))
            {
                ErrorMessage = "Bitte fülle Server, Benutzername und Passwort aus.";
                return;
            }

            IsLoading = true;
            LoadingStatus = "Teste E-Mail Verbindung...";

            try
            {
                // The blocking SmtpClient.Send runs on a pool thread so the window stays
                // responsive; the Setup properties are read from that thread.
                await Task.Run(() =>
                {
                    int port;
                    // A port that does not parse falls back to 587.
                    if (!int.TryParse(SetupSmtpPort, out port))
                        port = 587;

                    // EnableSsl makes SmtpClient use STARTTLS on the connection, and the timeout
                    // is 10000 ms for the send.
                    using var client = new SmtpClient(SetupSmtpServer, port)
                    {
                        Credentials = new NetworkCredential(SetupSmtpUser, SetupSmtpPassword),
                        EnableSsl = true,
                        Timeout = 10000 // 10 Sek Timeout
                    };

                    // The test mail goes to the recovery address if set, otherwise back to the
                    // SMTP user itself.
                    string recipient = !string.IsNullOrWhiteSpace(SetupRecoveryEmail) ? SetupRecoveryEmail : SetupSmtpUser;

                    using var mail = new MailMessage
                    {
                        From = new MailAddress(SetupSmtpUser, $"SolreTo System-Test"),
                        Subject = $"SolreTo: Erfolgreicher E-Mail Test!",
                        Body = "Herzlichen Glückwunsch!\n\nDeine E-Mail Zugangsdaten sind korrekt in SolreTo hinterlegt. Die Software kann nun Terminerinnerungen und Rechnungen versenden.\n\nViele Grüße,\nDein SolreTo",
                        IsBodyHtml = false
                    };
                    // A malformed recipient makes Add throw, which is reported through the catch
                    // below.
                    mail.To.Add(recipient);

                    client.Send(mail);
                });

                SuccessMessage = "Erfolgreich! Test-E-Mail wurde an deine Adresse versendet.";
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Fehler: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void OpenLegalDocument(string docType)
        {
            // An empty content means the document type is unknown, and nothing is opened.
            var (titel, inhalt) = PraxismanagerV2.Core.LegalDocuments.GetDocument(docType);
            if (string.IsNullOrEmpty(inhalt)) return;
            try
            {
                // The title serves as the temp file name, so the shell picks the viewer by its
                // extension; an existing file with that name is overwritten.
                string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), titel);
                System.IO.File.WriteAllText(tempPath, inhalt, Encoding.UTF8);
                // UseShellExecute opens the file with the program associated with its type; any
                // failure here is ignored silently.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
