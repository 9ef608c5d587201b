/*
 * Checks the entered license key online during first-start setup and, for an ULTRA license with a
 * cloud connection, loads the team's active users so one can be picked. A team invite code is
 * first split into its license key and a pending user, and the key is saved to settings before the
 * online check. If the check reports a full device slot, a reset code is requested, a confirmation
 * window is shown and the check is repeated. On failure the setup falls back to FREE and step 1.
 * On success the cloud branch pulls practice data, opens the database to fill and preselect from
 * SetupUltraUsers, then closes it, and the tier is normalized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Views.Windows;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        /// <summary>
        /// Returns true only when the online check, or its repeat after a PC reset, succeeds; with
        /// showErrorDialog false the modal dialog is skipped but ErrorMessage is still set.
        /// </summary>
        public async Task<bool> CheckLicenseAndLoadUsersAsync(bool showErrorDialog = true)
        {
            bool pendingInvite = false;
            // On a match, SetupLicenseKey is replaced by the bare key, so the save and the reset
            // request below use it; the pending invite fields are not cleared when parsing fails,
            // so values from an earlier call still steer preselection.
            if (PraxismanagerV2.Helpers.TeamInviteCodeHelper.TryParseInviteCode(SetupLicenseKey, out var licKey, out var userId, out var uname))
            {
                pendingInvite = true;
                _pendingInviteUserId = userId;
                _pendingInviteUsername = uname;
                SetupLicenseKey = licKey;
            }

            // The key stays saved even if the check below fails.
            var settings = GetSettings();
            settings.Praxis.LicenseKey = SetupLicenseKey;
            SaveSettings(settings);

            IsLoading = true;
            LoadingStatus = "Prüfe Lizenz...";

            var (ok, onlineResult) = await AppLicenseManager.CheckAndUpdateOnlineAsync(true);
            IsLoading = false;
            // Set whatever the outcome of the check.
            _hasCheckedOnlineInSession = true;

            // Device-Slot voll: anbieten, einen anderen PC freizugeben
            if (!ok && !string.IsNullOrEmpty(onlineResult) && onlineResult.Contains("anderen PC", StringComparison.OrdinalIgnoreCase))
            {
                IsLoading = true;
                LoadingStatus = "Sende Bestätigungscode für neuen PC per E-Mail...";
                // The message returned here is handed to the confirmation window.
                var resetReq = await AppLicenseManager.RequestPcResetAsync(SetupLicenseKey);
                IsLoading = false;
                if (resetReq.ok)
                {
                    // The first LoginWindow becomes owner only while visible; otherwise the window
                    // has no owner, opens centered on screen and is made topmost.
                    var confirmWin = new PraxismanagerV2.Views.Windows.MachineConfirmWindow(resetReq.message, SetupLicenseKey)
                    {
                        Owner = System.Windows.Application.Current?.Windows
                                    .OfType<PraxismanagerV2.Views.Windows.LoginWindow>().FirstOrDefault() is { } lw && lw.IsVisible ? lw : null,
                        WindowStartupLocation = System.Windows.Application.Current?.Windows
                                    .OfType<PraxismanagerV2.Views.Windows.LoginWindow>().FirstOrDefault() is { } lw2 && lw2.IsVisible
                            ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
                    };
                    if (confirmWin.Owner == null) confirmWin.Topmost = true;

                    // Only an explicit true result triggers the recheck; a cancelled dialog keeps
                    // ok false and the original message, so the failure branch runs.
                    if (confirmWin.ShowDialog() == true)
                    {
                        IsLoading = true;
                        LoadingStatus = "Prüfe Lizenz...";
                        var recheck = await AppLicenseManager.CheckAndUpdateOnlineAsync(true);
                        ok = recheck.ok;
                        onlineResult = recheck.message;
                        IsLoading = false;
                    }
                }
            }

            // Failure resets the setup to FREE with an empty team list and returns to step 1.
            if (!ok)
            {
                ErrorMessage = $"Die Lizenz konnte nicht verifiziert werden: {onlineResult}";
                if (showErrorDialog)
                {
                    PraxismanagerV2.Views.Windows.AppDialog.Show(ErrorMessage,
                        "Lizenz-Prüfung fehlgeschlagen",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
                settings = GetSettings();
                SetupLicenseTier = "FREE";
                SetupUltraUsers.Clear();
                SetupSelectedUltraUser = null;
                RefreshLicenseUI();
                FirstStartStep = 1;
                return false;
            }

            // Reloaded so the tier and connection string below come from the stored settings
            // rather than the copy saved before the check.
            settings = GetSettings();

            // The tier match is exact and case-sensitive; cloud use is switched on and saved
            // before the pull.
            if (settings.Praxis.LicenseTier == "ULTRA" && !string.IsNullOrWhiteSpace(settings.Praxis.CloudConnectionString))
            {
                settings.Praxis.UseCloudDatabase = true;
                SaveSettings(settings);

                LoadingStatus = "Praxis-Stammdaten werden geladen...";
                IsLoading = true;
                bool pulled = await PraxismanagerV2.Helpers.PracticeSyncService.PullAsync(settings);
                IsLoading = false;
                // A failed pull does not stop user loading; only a successful one saves again and
                // refills the setup fields.
                if (pulled)
                {
                    _teamPracticePulled = true;
                    SaveSettings(settings);
                    PopulateSetupFieldsFromSettings(settings);
                }
                LoadingStatus = "Lade Benutzerprofile aus der Cloud...";
                IsLoading = true;
                try
                {
                    string userDbKey = _cryptoService.RetrieveAndUnprotectDbKey();
                    // An empty stored key falls back to the fixed value shown.
                    if (string.IsNullOrEmpty(userDbKey)) userDbKey = "cloud";
                    await _databaseService.InitializeAsync(userDbKey);

                    var cloudUsers = await _databaseService.GetAllUsersAsync();
                    // Descending on a bool puts Master users first, then usernames in order:
                    // Bob(User), anna(Master), Carl(User) becomes anna, Bob, Carl.
                    var activeUsers = (cloudUsers ?? new List<UserEntity>())
                        .Where(u => u.IsActive)
                        .OrderByDescending(u => string.Equals(u.Role, "Master", StringComparison.OrdinalIgnoreCase))
                        .ThenBy(u => u.Username)
                        .ToList();
                    SetupUltraUsers.Clear();
                    foreach (var u in activeUsers)
                        SetupUltraUsers.Add(u);
                    // Bevorzugt: User aus dem Einladungslink (per UserId/Name), sonst letzter Login,
                    // sonst Master, sonst erster
                    if (SetupUltraUsers.Count > 0)
                    {
                        UserEntity? selUser = null;
                        if (!string.IsNullOrWhiteSpace(_pendingInviteUserId) || !string.IsNullOrWhiteSpace(_pendingInviteUsername))
                        {
                            selUser = SetupUltraUsers.FirstOrDefault(u =>
                                (!string.IsNullOrWhiteSpace(_pendingInviteUserId) && string.Equals(u.Id, _pendingInviteUserId!, StringComparison.OrdinalIgnoreCase)) ||
                                (!string.IsNullOrWhiteSpace(_pendingInviteUsername) && string.Equals(u.Username, _pendingInviteUsername!, StringComparison.OrdinalIgnoreCase)));
                        }
                        // Fallback order: invite user by Id or name, then last logged-in user,
                        // then first Master, then the first entry, which exists because Count > 0.
                        var preSelected = selUser
                            ?? SetupUltraUsers.FirstOrDefault(u => string.Equals(u.Username, settings.LastLoggedInUser, StringComparison.OrdinalIgnoreCase))
                            ?? SetupUltraUsers.FirstOrDefault(u => string.Equals(u.Role, "Master", StringComparison.OrdinalIgnoreCase))
                            ?? SetupUltraUsers.First();
                        SetupSelectedUltraUser = preSelected;
                        SetupMainUserName = preSelected.Username;
                    }
                    // An exception anywhere in this block skips the close and is swallowed,
                    // leaving the list as far as it was filled; the method still sets the tier and
                    // returns true.
                    await _databaseService.CloseDatabaseAsync();
                }
                catch { }
                finally
                {
                    IsLoading = false;
                }
            }
            else
            {
                // Non-cloud licenses keep no team list.
                SetupUltraUsers.Clear();
                SetupSelectedUltraUser = null;
            }

            string newTier = settings.Praxis.LicenseTier ?? "";
            // Null, blank or "free" in any case and padding becomes BASIC; any other value is kept
            // as stored, untrimmed.
            if (string.IsNullOrWhiteSpace(newTier) || newTier.Trim().ToUpper() == "FREE")
            {
                newTier = "BASIC";
            }
            SetupLicenseTier = newTier;

            RefreshLicenseUI();

            // The invite greeting needs both an invite parsed in this call and a selected user.
            SuccessMessage = pendingInvite && SetupSelectedUltraUser != null
                ? $"Einladung erkannt: Hallo {SetupSelectedUltraUser.Username}! Bitte gib unten dein persönliches Passwort ein."
                : "Lizenz erfolgreich verifiziert!";
            return true;
        }
    }
}
