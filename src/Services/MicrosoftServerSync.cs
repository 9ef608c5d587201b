using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PraxismanagerV2.Core;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Hands the Microsoft 365 sign-in of the practice to the licence server, as GoogleServerSync
    /// does for the Google calendar, so the server can refresh the staff schedules.
    /// </summary>
    public static class MicrosoftServerSync
    {
        private const string ApiUrl = "https://licensing.example/lizenz_server.php";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private static string _lastUploadedKey = string.Empty;
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public static async Task<bool> EnsureUploadedAsync(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey)) return false;
            // Only the master of an Ultra practice uploads.
            if (AppSession.IsUltra && AppSession.CurrentUser != null && !AppSession.CurrentUser.IsMaster) return false;

            await _gate.WaitAsync();
            try
            {
                string token = await MicrosoftGraphService.GetAccessTokenSilentAsync();
                if (string.IsNullOrEmpty(token)) return false;

                // An unchanged token and licence skip the server call.
                string key = token + "|" + licenseKey;
                if (key == _lastUploadedKey) return true;

                var data = new Dictionary<string, string>
                {
                    { "action", "api" },
                    { "task", "save_microsoft_token" },
                    { "license_key", licenseKey },
                    { "access_token", token }
                };

                using var resp = await Http.PostAsync(ApiUrl, new FormUrlEncodedContent(data));
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                bool ok = doc.RootElement.TryGetProperty("Success", out var s) && s.ValueKind == JsonValueKind.True;
                if (ok) _lastUploadedKey = key;
                return ok;
            }
            catch { return false; }
            finally { _gate.Release(); }
        }
    }
}
