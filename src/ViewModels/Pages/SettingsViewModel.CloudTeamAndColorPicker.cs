/*
 * Part of the settings view model that joins an existing cloud team and declares the native color
 * dialog interop. TryJoinExistingCloudTeamAsync checks the current license, probes the cloud
 * database for a team, rewrites the saved settings file to enable the cloud database and preselect
 * the invited user, mirrors that in the bound Praxis settings, informs the user and then logs out
 * through the main view model. LoadPersisted reads the same settings file statically. The
 * CHOOSECOLOR struct and the ChooseColor import describe the comdlg32 color dialog call.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Helpers;
using PraxismanagerV2.Services;
using PraxismanagerV2.Views.Windows;
using Wpf.Ui;
using Microsoft.Extensions.DependencyInjection;

namespace PraxismanagerV2.ViewModels.Pages;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Prüft, ob eine Ultra-Lizenz auf ein bereits eingerichtetes Cloud-Team zeigt.
    /// Ist das der Fall, wird die Cloud-Datenbank in den gespeicherten Einstellungen
    /// aktiviert, der eingeladene Mitarbeiter vorausgewählt und abgemeldet.
    /// </summary>
    private async Task<bool> TryJoinExistingCloudTeamAsync(string? invitedUsername)
    {
        // Any exception, such as a missing settings file or a failed probe, ends in false, so
        // callers only learn whether the join happened.
        try
        {
            var license = AppLicenseManager.GetCurrentLicense();
            // Continues only for tier ULTRA (trimmed, case-insensitive) that is not yet on the
            // cloud database and has a connection string; a null tier gives false.
            if (!string.Equals(license.LicenseTier?.Trim(), "ULTRA", StringComparison.OrdinalIgnoreCase)
                || license.UseCloudDatabase
                || string.IsNullOrWhiteSpace(license.CloudConnectionString))
            {
                return false;
            }

            // Without an existing team there is nothing to join, so the settings file stays
            // untouched.
            if (!await CloudTeamProbe.TeamExistsAsync(license.CloudConnectionString))
            {
                return false;
            }

            var settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2",
                AppSession.SettingsFileName);
            // Unlike LoadPersisted, this read uses default case-sensitive options; a null result
            // returns before anything is written.
            var appSettings = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(settingsPath));
            if (appSettings == null)
            {
                return false;
            }

            // Only the cloud flag and, when given, the trimmed user name are changed before the
            // loaded model is serialized back.
            appSettings.Praxis.UseCloudDatabase = true;
            if (!string.IsNullOrWhiteSpace(invitedUsername))
            {
                appSettings.LastLoggedInUser = invitedUsername.Trim();
            }

            SafeFile.WriteAllText(settingsPath,
                JsonSerializer.Serialize(appSettings, new JsonSerializerOptions { WriteIndented = true }));
            // Keeps the in-memory Praxis settings in step with the file just written.
            Praxis.UseCloudDatabase = true;

            var loginHint = !string.IsNullOrWhiteSpace(invitedUsername)
                ? "Dein Mitarbeiter-Profil „" + invitedUsername + "“ wurde bereits vorausgewählt. Gib bei der Anmeldung einfach das Passwort ein, das dir der Hauptadmin vergeben hat."
                : "Du wirst jetzt zur Anmeldung weitergeleitet. Wähle dort deinen Namen und gib das Passwort ein, das dir der Hauptadmin vergeben hat.";

            AppDialog.Show(
                "Ultra-Lizenz erkannt! Dein Team ist bereits eingerichtet.\n\n" + loginHint +
                "\n\nHinweis: Die bisherigen lokalen Daten dieses PCs bleiben auf dem PC gespeichert, werden aber nicht in die Praxis-Cloud übernommen.",
                "Ultra-Lizenz erkannt",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // True needs a resolved MainViewModel; the settings file has already been written
            // either way.
            var mainViewModel = App.Services.GetService<MainViewModel>();
            mainViewModel?.LogoutCommand.Execute(null);
            return mainViewModel != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Field order and types must match the native CHOOSECOLOR layout for marshalling.
    /// </summary>
    /// <summary>
    /// The practice settings as last saved to the settings file, for code that has no settings
    /// page at hand (e.g. the crop format of the treatment window's image preview). A missing or
    /// unreadable file gives the defaults.
    /// </summary>
    public static PracticeSettingsModel LoadPersisted()
    {
        try
        {
            var settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PraxismanagerV2",
                AppSession.SettingsFileName);
            // Keys match regardless of casing, and a null document or null Praxis section also
            // falls back to defaults.
            return JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(settingsPath),
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })?.Praxis
                   ?? new PracticeSettingsModel();
        }
        catch
        {
            return new PracticeSettingsModel();
        }
    }

    /// <summary>
    /// CharSet.Auto resolves to the Unicode entry point on current Windows; the call returns true
    /// when the user confirms a color.
    /// </summary>
    [DllImport("comdlg32.dll", CharSet = CharSet.Auto)]
    private static extern bool ChooseColor(ref CHOOSECOLOR lpcc);

    /// <summary>
    /// lStructSize must hold the marshalled size of this struct before the call; rgbResult is a
    /// COLORREF with red in the lowest byte, and lpCustColors points to an array of 16 COLORREF
    /// values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CHOOSECOLOR
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public int rgbResult;
        public IntPtr lpCustColors;
        public int Flags;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public IntPtr lpTemplateName;
    }
}
