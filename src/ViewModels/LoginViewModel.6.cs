using CommunityToolkit.Mvvm.ComponentModel;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    // Smart-Backup-Banner auf dem Login-Screen
    [ObservableProperty] private string latestBackupDateDisplay = "Keins";
    /// <summary>
    /// Hidden by default. Something else has to switch it on.
    /// </summary>
    [ObservableProperty] private bool showSmartBackupCard = false;
    /// <summary>
    /// Set once when the view model is constructed. The generated property raises change
    /// notifications only when it is assigned, so this value does not refresh on its own.
    /// </summary>
    [ObservableProperty] private string currentAppVersion = MsalAuthService.GetAppVersion();
    [ObservableProperty] private bool showTrialReminder = false;
    [ObservableProperty] private string trialReminderText = "";
    /// <summary>
    /// Kept as a hex colour string rather than a Brush, so the bound view has to convert it.
    /// </summary>
    [ObservableProperty] private string trialReminderColor = "#C8930A";
    [ObservableProperty] private SymbolRegular trialReminderIcon = SymbolRegular.Warning24;

    [ObservableProperty] private string setupMainUserName = "Hauptanwender";
    /// <summary>
    /// Null until a user is selected. Bindings and code that read it must allow for no selection.
    /// </summary>
    [ObservableProperty] private UserEntity? setupSelectedUltraUser;
    [ObservableProperty] private string setupUltraUserPassword = string.Empty;
    /// <summary>
    /// Starts false and is stored apart from the password, so changing the password does not reset
    /// it here.
    /// </summary>
    [ObservableProperty] private bool setupUltraUserVerified;
    [ObservableProperty] private string setupLicenseKey = string.Empty;
    [ObservableProperty] private string setupLicenseTier = string.Empty;

    // Setup-Felder fuer die Stammprofil-Erstanlage
    [ObservableProperty] private bool setupIsHeilpraktiker;
    [ObservableProperty] private bool setupIsKleinunternehmer;
    [ObservableProperty] private bool setupIsGewerbe;
    [ObservableProperty] private string setupPraxisName = string.Empty;
    [ObservableProperty] private string setupInhaber = string.Empty;
    [ObservableProperty] private string setupStrasse = string.Empty;
    [ObservableProperty] private string setupPlzOrt = string.Empty;
    [ObservableProperty] private string setupSteuernummer = string.Empty;
    [ObservableProperty] private string setupFinanzamt = string.Empty;
    [ObservableProperty] private string setupIban = string.Empty;
    [ObservableProperty] private string setupBank = string.Empty;

    // Setup-Felder fuer den optionalen zweiten Praxis-Stempel.
    [ObservableProperty] private bool setupHasSecondProfile;
    [ObservableProperty] private string setupProfile2Name = string.Empty;
    [ObservableProperty] private string setupProfile2Prefix = string.Empty;
    [ObservableProperty] private string setupProfile2Steuernummer = string.Empty;
    [ObservableProperty] private string setupProfile2UmsatzsteuerBefreiung = string.Empty;
    [ObservableProperty] private string setupProfile2Strasse = string.Empty;
    [ObservableProperty] private string setupProfile2PlzOrt = string.Empty;
    [ObservableProperty] private string setupProfile2Bank = string.Empty;
    [ObservableProperty] private string setupProfile2Iban = string.Empty;
}
