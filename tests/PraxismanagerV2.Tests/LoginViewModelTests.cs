using System.Reflection;
using System.Runtime.CompilerServices;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels;
using Xunit;

namespace PraxismanagerV2.Tests;

// Login and first-run setup. The view model's constructor starts the update check, the database
// and Windows Hello, which a test host cannot; the rules below need none of it, so the view model
// is created without running the constructor. The setup test writes the settings and database into
// its own app data folder, so the class runs apart from the other tests that move that folder.
[Collection("app data folder")]
public class LoginViewModelTests : IDisposable
{
    private readonly string? _xdgConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdgConfigHome);
        Environment.SetEnvironmentVariable("HOME", _home);
    }

    private static LoginViewModel NewViewModel() => (LoginViewModel)RuntimeHelpers.GetUninitializedObject(typeof(LoginViewModel));

    /// <summary>The program's hashing; the database key is kept in memory, as Windows' DPAPI is missing here.</summary>
    public class MemoryKeyCrypto : DispatchProxy
    {
        private string _key = string.Empty;

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(ICryptoService.HashPasswordWithArgon2) => new CryptoService().HashPasswordWithArgon2((string)args![0]!, (byte[])args[1]!),
            nameof(ICryptoService.ProtectAndSaveDbKey) => _key = (string)args![0]!,
            _ => _key
        };
    }

    [Fact]
    public async Task FinishSetup_SignsInAsTheUserTheSetupCreated()
    {
        var dir = Path.Combine(Path.GetTempPath(), "praxis-login-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "PraxismanagerV2"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        Environment.SetEnvironmentVariable("HOME", dir);
        AppSession.SettingsFileName = "settings.json";

        var vm = NewViewModel();
        typeof(LoginViewModel).GetField("_databaseService", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, new DatabaseService(new AuditLogService()));
        typeof(LoginViewModel).GetField("_cryptoService", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, DispatchProxy.Create<ICryptoService, MemoryKeyCrypto>());
        vm.SetupPassword = "Praxis2026";
        vm.SetupConfirmPassword = "Praxis2026";
        vm.SetupRecoveryEmail = "anna@example.org";
        vm.AcceptAllLegalCommand.Execute(null);

        await vm.FinishSetupCommand.ExecuteAsync(null);

        // The setup's sign-in picks the master account the new database was seeded with and goes
        // on to the licence check, which refuses here as no key is stored.
        Assert.Equal("Admin", vm.SelectedUser?.Username);
        Assert.Equal(vm.SelectedUser, Assert.Single(vm.AvailableUsers));
        Assert.Equal("Kein Lizenzschlüssel hinterlegt.", vm.ErrorMessage);
    }

    [Fact]
    public void SetupPassword_RatesStrength_AndMailAddressPicksServer()
    {
        var vm = NewViewModel();
        vm.SetupPassword = "abc";
        Assert.Equal("Passwort-Stärke: Kurz", vm.SetupPasswordStrengthText);
        vm.SetupPassword = "Abc1";
        Assert.Equal("Passwort-Stärke: Gut", vm.SetupPasswordStrengthText);
        vm.SetupPassword = "Passwort1";
        Assert.Equal(75, vm.SetupPasswordStrengthValue);
        Assert.Equal("#2E7D32", vm.SetupPasswordStrengthColor);
        vm.SetupPassword = string.Empty;
        Assert.Equal(0, vm.SetupPasswordStrengthValue);

        vm.SetupSmtpUser = "anna@gmx.at";
        Assert.Equal("mail.gmx.net", vm.SetupSmtpServer);
        Assert.Equal("anna@gmx.at", vm.SetupRecoveryEmail);
        vm.SetupSmtpServer = "smtp.example.org";
        vm.SetupSmtpUser = "anna@unbekannt.example";
        Assert.Equal("smtp.example.org", vm.SetupSmtpServer);
        Assert.Equal(string.Empty, vm.SmtpAutoDetectedText);
    }

    [Fact]
    public void SetupLicenseTier_DecidesUltraPremiumAndBasic()
    {
        var vm = NewViewModel();
        vm.SetupLicenseTier = " prem ";
        Assert.True(vm.SetupIsPremium);
        Assert.False(vm.SetupIsBasic);
        vm.SetupLicenseTier = "basic";
        Assert.True(vm.SetupIsBasic);
        Assert.False(vm.SetupCanUseGoogleSync);
        vm.SetupLicenseTier = "FREE";
        Assert.True(vm.SetupNeedsLicense);
        vm.SetupLicenseTier = "Ultra";
        Assert.True(vm.SetupIsUltra);
        Assert.False(vm.SetupIsPremium);
    }

    [Fact]
    public async Task TwoFactor_RejectsShortOrWrongPin()
    {
        var vm = NewViewModel();
        vm.TwoFactorSecretTemp = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";
        vm.TwoFactorPin = "123";
        await vm.VerifyTwoFactorCommand.ExecuteAsync(null);
        Assert.Equal("Bitte einen 6-stelligen Code eingeben.", vm.ErrorMessage);
        vm.TwoFactorPin = "12345x";
        await vm.VerifyTwoFactorCommand.ExecuteAsync(null);
        Assert.Equal("Der eingegebene Code ist falsch oder abgelaufen.", vm.ErrorMessage);
    }
}
