using System.Runtime.CompilerServices;
using PraxismanagerV2.ViewModels;
using Xunit;

namespace PraxismanagerV2.Tests;

// Login and first-run setup. The view model's constructor starts the update check, the database
// and Windows Hello, which a test host cannot; the rules below need none of it, so the view model
// is created without running the constructor.
public class LoginViewModelTests
{
    private static LoginViewModel NewViewModel() => (LoginViewModel)RuntimeHelpers.GetUninitializedObject(typeof(LoginViewModel));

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
