using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace PraxismanagerV2.Services;

/// <summary>
/// Sign-in to a Microsoft 365 account (MSAL) so that mails go out through Microsoft Graph. The
/// app registration's client id comes from the environment variable PRAXIS_MSAL_CLIENT_ID; the
/// token cache lives in the program's AppData folder.
/// </summary>
public class MicrosoftGraphService
{
    private static readonly string[] Scopes = { "User.Read", "Mail.Send" };
    private static IPublicClientApplication? _app;
    private static readonly System.Threading.SemaphoreSlim _appLock = new(1, 1);

    public static string ClientId => Environment.GetEnvironmentVariable("PRAXIS_MSAL_CLIENT_ID") ?? string.Empty;

    private static async Task<IPublicClientApplication?> GetAppAsync()
    {
        if (string.IsNullOrWhiteSpace(ClientId)) return null;
        await _appLock.WaitAsync();
        try
        {
            if (_app != null) return _app;
            var app = PublicClientApplicationBuilder.Create(ClientId)
                .WithAuthority(AzureCloudInstance.AzurePublic, AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
                .WithRedirectUri("http://localhost")
                .Build();
            var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            Directory.CreateDirectory(cacheDir);
            var storage = new StorageCreationPropertiesBuilder("msal_cache.bin", cacheDir).Build();
            var helper = await MsalCacheHelper.CreateAsync(storage);
            helper.RegisterCache(app.UserTokenCache);
            _app = app;
            return _app;
        }
        finally
        {
            _appLock.Release();
        }
    }

    /// <summary>Interactive sign-in. On success the result is the account's address, else the error text.</summary>
    public async Task<(bool success, string result)> ConnectAsync()
    {
        try
        {
            var app = await GetAppAsync();
            if (app == null) return (false, "Für Microsoft 365 ist keine App-Registrierung hinterlegt (PRAXIS_MSAL_CLIENT_ID).");
            var auth = await app.AcquireTokenInteractive(Scopes).WithPrompt(Prompt.SelectAccount).ExecuteAsync();
            return (true, auth.Account?.Username ?? string.Empty);
        }
        catch (Exception ex)
        {
            return (false, "Die Anmeldung bei Microsoft 365 ist fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>Signs every cached account out.</summary>
    public void Disconnect()
    {
        var app = GetAppAsync().GetAwaiter().GetResult();
        if (app == null) return;
        foreach (var account in app.GetAccountsAsync().GetAwaiter().GetResult().ToList())
            app.RemoveAsync(account).GetAwaiter().GetResult();
    }

    /// <summary>A Graph access token of the signed-in account without any prompt; empty when there is none.</summary>
    public static async Task<string> GetAccessTokenSilentAsync()
    {
        try
        {
            var app = await GetAppAsync();
            if (app == null) return string.Empty;
            var account = (await app.GetAccountsAsync()).FirstOrDefault();
            if (account == null) return string.Empty;
            var auth = await app.AcquireTokenSilent(Scopes, account).ExecuteAsync();
            return auth.AccessToken ?? string.Empty;
        }
        catch (MsalException)
        {
            return string.Empty;
        }
    }
}
