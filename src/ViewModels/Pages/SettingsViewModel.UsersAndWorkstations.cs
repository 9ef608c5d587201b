/*
 * Runs the settings commands for users, the app password and cloud workstations. Saving or
 * deleting a user checks the owner and master-admin rules against UsersList, writes through
 * _databaseService, invalidates the appointments team cache, and then reloads or trims the list.
 * Changing the password verifies the old password against the Argon2 hash in the settings JSON
 * file, re-keys the database, then stores a new salt and hash. The workstation commands only fill
 * the list for master sessions of an ULTRA license; removing a workstation goes through
 * AppLicenseManager and ends with a refresh.
 */
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Views.Windows;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Net.Http;
using System.Net.Http.Json;
using Velopack;
using Velopack.Sources;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class SettingsViewModel : ObservableObject
    {
        [RelayCommand]
        private async Task SaveUserAsync()
        {
            if (SelectedEditUser == null) return;
            // An Id starting with "NEW_" marks a row that has never been saved; it gets a real
            // Guid only after every check has passed.
            bool isNewUser = SelectedEditUser.Id.StartsWith("NEW_");

            if (isNewUser && string.IsNullOrWhiteSpace(NewUserPassword))
            {
                _snackbarService.Show("Fehler", "Ein neuer Nutzer muss zwingend ein Start-Passwort erhalten!", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14, false), TimeSpan.FromSeconds(4));
                return;
            }

            // Each password set gets its own random 16-byte salt, stored as Base64 next to the
            // Argon2 hash. A blank password on an existing user leaves the hash, salt and wrapped
            // chat key unchanged.
            if (!string.IsNullOrWhiteSpace(NewUserPassword))
            {
                byte[] salt = new byte[16];
                System.Security.Cryptography.RandomNumberGenerator.Fill(salt);
                SelectedEditUser.PasswordSalt = Convert.ToBase64String(salt);
                SelectedEditUser.PasswordHash = _cryptoService.HashPasswordWithArgon2(NewUserPassword, salt);
                // Verschluesselten Chat-Schluessel mit dem neuen Passwort nachziehen
                SelectedEditUser.ChatKeyWrapped = ChatKeyService.WrapForPassword(NewUserPassword, SelectedEditUser.ChatKeyWrapped);
            }

            // The owner always stays master, whatever the checkbox says. When the editor is not
            // the owner, the flag is forced: a new user can never become master, and an existing
            // user keeps their current flag. Only the owner can grant or revoke master.
            if (!isNewUser && SelectedEditUser.Id == _ownerUserId)
                EditUserIsMaster = true;
            else if (!IsCurrentUserOwner)
                EditUserIsMaster = !isNewUser && SelectedEditUser.IsMaster;

            // This blocks demoting the last master. Example: A is the only master and is saved
            // unchecked, so no other user is a master and the save is refused before anything is
            // written.
            if (!EditUserIsMaster && SelectedEditUser.IsMaster && UsersList.Count(u => u.IsMaster && u.Id != SelectedEditUser.Id) == 0)
            {
                _snackbarService.Show("Nicht möglich", "Es muss immer mindestens ein Master-Admin existieren.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.DismissCircle24, 14, false), TimeSpan.FromSeconds(4));
                return;
            }

            // Role and permissions are only rewritten when the permission matrix is loaded.
            // Otherwise the stored values are kept. A master always gets UserPermissions.All(),
            // not the matrix.
            if (EditPermissionGroups.Count > 0)
            {
                SelectedEditUser.Role = EditUserIsMaster ? "Master" : "Mitarbeiter";
                SelectedEditUser.SetPermissions(EditUserIsMaster ? UserPermissions.All() : CollectPermissionsFromMatrix());
            }

            // This runs after the validation returns, so a rejected save leaves the "NEW_" marker
            // in place and isNewUser stays correct on a retry.
            if (isNewUser)
                SelectedEditUser.Id = Guid.NewGuid().ToString("N");

            await _databaseService.SaveUserAsync(SelectedEditUser);
            // The team cache would keep showing the old user data until
            // invalidated.
            AppointmentsViewModel.InvalidateTeamCache();
            // The list is rebuilt from the database before the password field and the selection
            // are cleared.
            await LoadUsersAsync();
            NewUserPassword = string.Empty;
            SelectedEditUser = null;

            _snackbarService.Show("Gespeichert", "Benutzer wurde aktualisiert.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.CheckmarkCircle24, 14, false), TimeSpan.FromSeconds(3));
        }

        [RelayCommand]
        private async Task DeleteUserAsync(UserEntity user)
        {
            if (user == null) return;

            // The owner check only applies to rows that are already saved.
            if (!user.Id.StartsWith("NEW_") && user.Id == _ownerUserId)
            {
                _snackbarService.Show("Nicht möglich", "Der Hauptnutzer kann nicht gelöscht werden.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.DismissCircle24, 14, false), TimeSpan.FromSeconds(4));
                return;
            }

            // Only the owner may delete another master.
            if (user.IsMaster && !IsCurrentUserOwner)
            {
                _snackbarService.Show("Nicht möglich", "Master-Admins kann nur der Hauptnutzer löschen.", ControlAppearance.Caution, new SymbolIcon(SymbolRegular.DismissCircle24, 14, false), TimeSpan.FromSeconds(4));
                return;
            }

            // The count includes the user being deleted, so a value of 1 means this user is the
            // only master.
            if (user.IsMaster && UsersList.Count(u => u.IsMaster) <= 1)
            {
                _snackbarService.Show("Fehler", "Der letzte Master-Account darf nicht gelöscht werden!", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14, false), TimeSpan.FromSeconds(4));
                return;
            }
            // An unsaved row is only removed from the list; the database is never called for it.
            if (!user.Id.StartsWith("NEW_"))
            {
                await _databaseService.DeleteUserAsync(user);
            }
            UsersList.Remove(user);
            AppointmentsViewModel.InvalidateTeamCache();
            // If the editor was showing the deleted user, it is closed.
            if (SelectedEditUser == user) SelectedEditUser = null;
            _snackbarService.Show("Gelöscht", "Nutzer wurde entfernt.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.Delete24, 14, false), TimeSpan.FromSeconds(3));
        }

        [RelayCommand]
        private async Task ChangePasswordAsync()
        {
            // All three fields must be filled in, and the new password must be typed the same way
            // twice.
            if (string.IsNullOrWhiteSpace(OldPassword) || string.IsNullOrWhiteSpace(NewPassword) || NewPassword != ConfirmNewPassword)
            {
                _snackbarService.Show("Fehler", "Bitte fülle alle Passwort-Felder korrekt aus. Das neue Passwort muss übereinstimmen.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14, false), TimeSpan.FromSeconds(4));
                return;
            }

            try
            {
                // If the settings file is missing, defaults are used. Any exception from reading,
                // parsing, hashing or re-keying lands in the catch below and is shown as a
                // snackbar.
                string currentJson = File.Exists(_settingsFilePath) ? File.ReadAllText(_settingsFilePath) : "{}";
                var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettingsModel>(currentJson) ?? new AppSettingsModel();

                byte[] oldSaltBytes = Convert.FromBase64String(settings.AppPasswordSalt);
                string oldHash = _cryptoService.HashPasswordWithArgon2(OldPassword, oldSaltBytes);

                // The old password is accepted only if hashing it with the stored salt gives
                // exactly the stored hash string.
                if (oldHash != settings.AppPasswordHash)
                {
                    _snackbarService.Show("Fehler", "Das alte Passwort ist falsch.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14, false), TimeSpan.FromSeconds(3));
                    return;
                }

                // The database is re-keyed first, so a failure here leaves the settings file and
                // the stored key untouched. The settings file is written last.
                await _databaseService.ChangeDatabasePasswordAsync(NewPassword);

                byte[] newSalt = new byte[16];
                System.Security.Cryptography.RandomNumberGenerator.Fill(newSalt);

                settings.AppPasswordSalt = Convert.ToBase64String(newSalt);
                settings.AppPasswordHash = _cryptoService.HashPasswordWithArgon2(NewPassword, newSalt);

                _cryptoService.ProtectAndSaveDbKey(NewPassword);

                SafeFile.WriteAllText(_settingsFilePath, System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

                OldPassword = string.Empty;
                NewPassword = string.Empty;
                ConfirmNewPassword = string.Empty;

                _snackbarService.Show("Erfolgreich", "Dein Passwort wurde sicher geändert und die Datenbank erfolgreich umgeschlüsselt.", ControlAppearance.Success, new SymbolIcon(SymbolRegular.Password24, 14, false), TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                _snackbarService.Show("Fehler", $"Passwort konnte nicht geändert werden: {ex.Message}", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle24, 14, false), TimeSpan.FromSeconds(5));
            }
        }

        #region Cloud-Arbeitsplätze

        /// <summary>
        /// Laedt die Arbeitsplatz-Liste der Praxis und befuellt die UI.
        /// </summary>
        [RelayCommand]
        private async Task RefreshWorkstationsAsync()
        {
            // Management needs all four conditions: a loaded practice, the ULTRA tier, a master
            // session and a license key.
            bool canManage = Praxis != null
                && Praxis.LicenseTier == "ULTRA"
                && AppSession.IsMaster
                && !string.IsNullOrWhiteSpace(Praxis.LicenseKey);

            // Without permission, the section is hidden and any earlier list is cleared.
            ShowWorkstations = canManage;
            if (!canManage)
            {
                Workstations.Clear();
                return;
            }

            var (ok, message, maxSeats, list) = await AppLicenseManager.ListWorkstationsAsync();
            // On failure, the previous list stays and only the info text shows the error.
            if (!ok)
            {
                WorkstationInfo = message;
                return;
            }

            Workstations.Clear();
            foreach (var ws in list)
            {
                // LastSeen is parsed with the invariant culture and shown as dd.MM.yyyy HH:mm. A
                // value that cannot be parsed shows "unbekannt" instead of failing.
                string lastSeen = DateTime.TryParse(ws.LastSeen,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out DateTime d)
                    ? $"Zuletzt aktiv: {d:dd.MM.yyyy HH:mm}"
                    : "Zuletzt aktiv: unbekannt";

                // The current PC gets a "(dieser PC)" suffix so it can be recognised; its
                // IsCurrent flag also blocks its removal.
                Workstations.Add(new WorkstationItem
                {
                    Id = ws.Id,
                    Name = ws.IsCurrent ? $"{ws.Name} (dieser PC)" : ws.Name,
                    LastSeenText = lastSeen,
                    IsCurrent = ws.IsCurrent
                });
            }

            // Example: 3 entries returned with maxSeats 5 gives "3 von 5 Arbeitsplätzen belegt."
            WorkstationInfo = $"{list.Count} von {maxSeats} Arbeitsplätzen belegt.";
        }

        [RelayCommand]
        private async Task RemoveWorkstationAsync(WorkstationItem item)
        {
            // The PC running the app can never be removed from here; the call simply returns.
            if (item == null || item.IsCurrent) return;

            var confirm = AppDialog.Show(
                $"Möchtest du den Arbeitsplatz \"{item.Name}\" wirklich entfernen?\n\n" +
                "Der PC muss sich danach erneut per E-Mail-Code bestätigen, um wieder mit deiner Lizenz zu arbeiten.",
                "Arbeitsplatz entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            var (ok, message) = await AppLicenseManager.RemoveWorkstationAsync(item.Id);
            if (!ok)
            {
                AppDialog.Show(message, "Arbeitsplatz entfernen", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Zugangsdaten zur Cloud-Datenbank wurden erneuert – den frischen Zugang
                // sofort uebernehmen (andere PCs: nach dem naechsten Start).
                try
                {
                    // The renewed connection string is applied to the loaded practice at once. Any
                    // failure is swallowed, so the restart dialog still appears.
                    Praxis!.CloudConnectionString = AppLicenseManager.GetCurrentLicense().CloudConnectionString;
                }
                catch { }

                AppDialog.Show(
                    "Der Arbeitsplatz wurde entfernt und die Zugangsdaten zur Cloud-Datenbank wurden erneuert.\n\n" +
                    "Bitte starte SolreTo jetzt neu. Die anderen PCs übernehmen den neuen Zugang automatisch beim nächsten Start; bis dahin können sie nicht auf die Datenbank zugreifen.",
                    "Arbeitsplatz entfernt", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // The list is reloaded after both success and failure, so the UI matches the server
            // again.
            await RefreshWorkstationsAsync();
        }

        #endregion
    }
}
