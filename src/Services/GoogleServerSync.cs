/*
 * Keeps Google API auth data in files encrypted with Windows DPAPI for the current user, and sends
 * the stored refresh token with a calendar id to a licensing server under a license key.
 * DpapiGoogleDataStore serializes values to JSON, protects them and writes a prefixed Base64 file
 * per type and key, reading back through GoogleCalendarService.ReadProtectedTokenJson.
 * GoogleServerSync reads the token file the store writes for TokenResponse under key "user",
 * uploads it at most once per unchanged token, calendar and license combination, and RemoveAsync
 * resets that memory and asks the server to delete.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Cryptography;
using PraxismanagerV2.Core;

namespace PraxismanagerV2.Services
{
    internal sealed class DpapiGoogleDataStore : IDataStore
    {
        private const string Prefix = "DPAPI1:";
        private readonly string _folder;
        public DpapiGoogleDataStore(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(_folder);
        }

        /// <summary>
        /// GetPath&lt;TokenResponse&gt;("user") gives
        /// folder\Google.Apis.Auth.OAuth2.Responses.TokenResponse-user, the same file
        /// ReadRefreshToken opens.
        /// </summary>
        private string GetPath<T>(string key)
        {
            return Path.Combine(_folder, typeof(T).FullName + "-" + key);
        }

        public Task StoreAsync<T>(string key, T value)
        {
            // Recreated here as well, in case the folder was removed after construction.
            Directory.CreateDirectory(_folder);
            var path = GetPath<T>(key);

            string json = JsonConvert.SerializeObject(value);

            byte[] plainBytes = Encoding.UTF8.GetBytes(json);

            // CurrentUser scope means only the same Windows account can unprotect the bytes; no
            // extra entropy is used.
            byte[] protectedBytes = ProtectedData.Protect(
                plainBytes,
                null,
                DataProtectionScope.CurrentUser);

            // The file holds Prefix followed by the Base64 ciphertext and overwrites any earlier
            // value for this type and key.
            File.WriteAllText(
                path,
                Prefix + Convert.ToBase64String(protectedBytes));

            return Task.CompletedTask;
        }

        public Task DeleteAsync<T>(string key)
        {
            var path = GetPath<T>(key);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            return Task.CompletedTask;
        }

        public Task<T> GetAsync<T>(string key)
        {
            var path = GetPath<T>(key);

            string json = GoogleCalendarService.ReadProtectedTokenJson(path);

            // A missing or blank token yields default(T) instead of an exception.
            if (string.IsNullOrWhiteSpace(json))
            {
                return Task.FromResult<T>(default);
            }

            return Task.FromResult(
                JsonConvert.DeserializeObject<T>(json));
        }

        /// <summary>
        /// Only files whose names start with "Google.Apis.Auth." are removed; a delete that throws
        /// is skipped so the rest still go.
        /// </summary>
        public Task ClearAsync()
        {
            if (Directory.Exists(_folder))
            {
                foreach (var file in Directory.GetFiles(_folder, "Google.Apis.Auth.*"))
                {
                    try { File.Delete(file); } catch { }
                }
            }
            return Task.CompletedTask;
        }
    }

    public static class GoogleServerSync
    {
        private const string ApiUrl = "https://licensing.example/lizenz_server.php";

        private static string AuthDir => GoogleCalendarService.GetCurrentUserAuthDir();

        /// <summary>
        /// Any read or parse failure gives null, which makes EnsureUploadedAsync return false.
        /// </summary>
        private static string ReadRefreshToken()
        {
            try
            {
                string path = Path.Combine(AuthDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");
                string json = GoogleCalendarService.ReadProtectedTokenJson(path);
                if (string.IsNullOrWhiteSpace(json)) return null;

                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.TryGetProperty("refresh_token", out var tok) ? tok.GetString() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// One shared client with a 20-second timeout; a timeout throws and is caught, giving
        /// false.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Last combination the server confirmed, used to skip repeat uploads.
        /// </summary>
        private static string _lastUploadedKey = string.Empty;

        /// <summary>
        /// Allows one upload at a time, so a waiting caller sees _lastUploadedKey as left by the
        /// previous one.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public static async Task<bool> EnsureUploadedAsync(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey)) return false;
            // In Ultra mode only the master user uploads; with no current user the check passes.
            if (AppSession.IsUltra && AppSession.CurrentUser != null && !AppSession.CurrentUser.IsMaster) return false;

            await _gate.WaitAsync();
            try
            {
                string refreshToken = ReadRefreshToken();
                if (string.IsNullOrEmpty(refreshToken)) return false;

                // Falls back to "primary" when no write calendar is set or reading it throws.
                string calendarId = "primary";
                try
                {
                    string configured = new GoogleCalendarService().GetWriteCalendar();
                    if (!string.IsNullOrWhiteSpace(configured)) calendarId = configured;
                }
                catch { }

                // Token "abc", calendar "primary", key "K1" give "abc|primary|K1"; changing any
                // part forces a new upload.
                string key = refreshToken + "|" + calendarId + "|" + licenseKey;
                if (key == _lastUploadedKey) return true;

                var data = new Dictionary<string, string>
                {
                    { "action", "api" },
                    { "task", "save_google_token" },
                    { "license_key", licenseKey },
                    { "refresh_token", refreshToken },
                    { "calendar_id", calendarId }
                };

                using var resp = await Http.PostAsync(ApiUrl, new FormUrlEncodedContent(data));
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // Success requires a "Success" property that is JSON true; a string "true" or a
                // non-JSON body (Parse throws) counts as failure.
                bool ok = doc.RootElement.TryGetProperty("Success", out var s) && s.ValueKind == JsonValueKind.True;
                if (ok)
                {
                    _lastUploadedKey = key;
                }
                return ok;
            }
            catch { return false; }
            finally { _gate.Release(); }
        }

        public static async Task RemoveAsync(string licenseKey)
        {
            // Cleared before the checks, so the next EnsureUploadedAsync uploads again even if
            // this call sends nothing.
            _lastUploadedKey = string.Empty;
            if (string.IsNullOrWhiteSpace(licenseKey)) return;
            if (AppSession.IsUltra && AppSession.CurrentUser != null && !AppSession.CurrentUser.IsMaster) return;

            try
            {
                var data = new Dictionary<string, string>
                {
                    { "action", "api" },
                    { "task", "delete_google_token" },
                    { "license_key", licenseKey }
                };

                // The response is not inspected and errors are swallowed, so the caller cannot
                // tell whether deletion happened.
                using var resp = await Http.PostAsync(ApiUrl, new FormUrlEncodedContent(data));
            }
            catch { }
        }
    }
}
