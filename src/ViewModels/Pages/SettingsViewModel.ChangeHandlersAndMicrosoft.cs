/*
 * Reacts to changes of the settings page's generated observable properties and runs the Microsoft
 * 365 connect and disconnect commands. Dropdown handlers map a German label to minutes, copy it to
 * Praxis and to an app-wide value, then start SaveSettingsAsync without awaiting it. A loading
 * flag or a null Praxis makes those handlers return early, so setting a selection during load
 * writes nothing back.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels.Pages
{
    public partial class SettingsViewModel : ObservableObject
    {
        [ObservableProperty] private PracticeLocation?      _selectedLocation;

        /// <summary>
        /// When Praxis changes, the theme, reminder and OneDrive-hint bindings derived from it are
        /// raised again.
        /// </summary>
        partial void OnPraxisChanged(PracticeSettingsModel? value)
        {
            NotifyThemeChangedLight();
            NotifyReminderChanged();
            OnPropertyChanged(nameof(BackupOneDriveHint));
        }

        partial void OnSearchLeistungTextChanged(string value)
        {
            LeistungenView?.Refresh();
        }

        partial void OnSelectedAutoLogoutOptionChanged(string value)
        {
            if (_isLoadingAutoLogoutOption || Praxis is null) return;

            // Any label not listed, including an empty one, yields 0. For example, "Nach 30
            // Minuten" stores 30 in both Praxis and AppSession.
            Praxis.AutoLogoutMinutes = value switch
            {
                "Nach 15 Minuten" => 15,
                "Nach 30 Minuten" => 30,
                "Nach 60 Minuten (1 Stunde)" => 60,
                "Nach 120 Minuten (2 Stunden)" => 120,
                _ => 0
            };
            AppSession.AutoLogoutMinutes = Praxis.AutoLogoutMinutes;
            // The returned task is discarded, so a failed save does not surface in this handler.
            _ = SaveSettingsAsync();
        }

        partial void OnSelectedInactivityShieldOptionChanged(string value)
        {
            if (_isLoadingInactivityShieldOption || Praxis is null) return;

            Praxis.InactivityShieldMinutes = value switch
            {
                "Nach 5 Minuten" => 5,
                "Nach 10 Minuten" => 10,
                "Nach 15 Minuten" => 15,
                "Nach 30 Minuten" => 30,
                _ => 0
            };
            App.InactivityShieldMinutes = Praxis.InactivityShieldMinutes;
            _ = SaveSettingsAsync();
        }

        partial void OnSelectedPriceProfileChanged(PriceProfileModel? value)
        {
            RebuildSelectedProfileLeistungen(value);
        }

        partial void OnEditUserIsMasterChanged(bool value)
        {
            // Turning master on checks every item and locks the matrix. Turning it off only
            // unlocks the matrix and leaves the boxes checked.
            IsPermissionMatrixEnabled = !value;

            // Wenn Master aktiviert wird, alle Rechte anhaken
            if (value)
            {
                foreach (var item in EditPermissionGroups.SelectMany(g => g.Items))
                {
                    item.IsChecked = true;
                }
            }

            UpdatePermissionDependencies();
        }

        [ObservableProperty] private bool _editUserIsMaster;
        [ObservableProperty] private bool    _canToggleMaster;
        [ObservableProperty] private bool   _showWorkstations;



        [RelayCommand] private Task ConnectMicrosoftAsync() => ConnectMicrosoftInternalAsync();
        [RelayCommand] private Task DisconnectMicrosoftAsync() => DisconnectMicrosoftInternalAsync();

        /// <summary>
        /// Signs in to Microsoft 365 (Teams links, e-mail through Graph) and keeps the account in the
        /// practice settings.
        /// </summary>
        private async Task ConnectMicrosoftInternalAsync()
        {
            if (Praxis is null) return;
            // On success, result holds the account e-mail. On failure, it holds an error message
            // or is blank, and a blank value gets the default text.
            var (success, result) = await _microsoftGraphService.ConnectAsync();
            if (!success)
            {
                _snackbarService.Show("Microsoft", string.IsNullOrWhiteSpace(result) ? "Die Anmeldung wurde abgebrochen oder ist fehlgeschlagen." : result,
                    ControlAppearance.Danger, null, System.TimeSpan.FromSeconds(5));
                return;
            }
            Praxis.MicrosoftConnected = true;
            Praxis.MicrosoftAccountEmail = result;
            Praxis.EnableMicrosoftEmail = true;
            // Only members of the same Praxis instance changed, so the property is raised again to
            // refresh bindings.
            OnPropertyChanged(nameof(Praxis));
            await SaveSettingsAsync();
        }

        private async Task DisconnectMicrosoftInternalAsync()
        {
            if (Praxis is null) return;
            _microsoftGraphService.Disconnect();
            Praxis.MicrosoftConnected = false;
            // Clears the stored account and turns Graph e-mail off before saving, the reverse of
            // the connect path.
            Praxis.MicrosoftAccountEmail = string.Empty;
            Praxis.EnableMicrosoftEmail = false;
            OnPropertyChanged(nameof(Praxis));
            await SaveSettingsAsync();
        }



    }
}
