/*
 * Keeps the app's local licence state in step with a remote licence server. It also answers
 * licence and trial questions from the settings JSON stored in the user's ApplicationData folder.
 * IsLicenseValid, IsSandboxAllowed and GetCurrentLicense only read that file.
 * CheckAndUpdateOnlineAsync posts a validate request, writes tier, expiry, cloud data and the
 * check time back to the file, and fills the static token, pub ID and storage limit that the other
 * getters return. Server calls send at most three POSTs each, following redirects by hand, and a
 * LastOnlineCheck of DateTime.MinValue never counts as stale. Nearly every failure becomes a false
 * result, a default or a message rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Views.Windows;

namespace PraxismanagerV2.Core.Models
{
    /// <summary>
    /// All state here is static and lives for the whole process: CloudMaxStorageMb, AnamneseToken,
    /// AnamnesePub and _anamneseFetchTried start at defaults and are filled only by
    /// CheckAndUpdateOnlineAsync or UpdateCloudMaxStorageMb.
    /// </summary>
    public static class AppLicenseManager
    {
        private const string LicenseServerUrl = "https://licensing.example/lizenz_server.php";

        // Konfigurierbares Speicher-Limit für die Cloud (in MB).
        // Kommt vom Server (max_storage_mb in der validate-Antwort).
        public static long CloudMaxStorageMb { get; private set; } = 2048;

        /// <summary>Speicher-Limit der Cloud in Bytes (mindestens 1 MB).</summary>
        public static long CloudMaxStorageBytes => Math.Max(1L, CloudMaxStorageMb) * 1024L * 1024L;

        /// <summary>Übernimmt ein neues Speicher-Limit, sofern es größer als 0 ist.</summary>
        public static void UpdateCloudMaxStorageMb(long mb)
        {
            // Zero or negative values are ignored, so the previous limit stays in place.
            // CloudMaxStorageBytes then turns the default 2048 into 2048 * 1024 * 1024 =
            // 2,147,483,648 bytes, and clamps anything below 1 to 1 MB (1,048,576 bytes).
            if (mb > 0)
                CloudMaxStorageMb = mb;
        }

        /// <summary>
        /// Persönliches Anamnese-Token der Lizenz (kommt vom Server mit der
        /// validate-Antwort). Ohne Lizenz/offline bleibt es leer.</summary>
        public static string AnamneseToken { get; private set; } = string.Empty;

        /// <summary>
        /// Opake ID für den Anamnese-Link (pub=…). Fehlt sie, wird auf
        /// lic=… zurückgefallen.</summary>
        public static string AnamnesePub { get; private set; } = string.Empty;

        /// <summary>
        /// Shared by GetAnamneseTokenAsync and GetAnamneseLinkIdAsync, so one lazy online attempt
        /// by either getter suppresses the other's. It is set even when that attempt fails; only
        /// RefreshAnamneseTokenAsync triggers another fetch afterwards.
        /// </summary>
        private static bool _anamneseFetchTried = false;

        /// <summary>
        /// Stiller Token-Lookup: versucht beim ersten Mal einen Online-Check,
        /// danach wird der zwischengespeicherte Wert geliefert.</summary>
        public static async System.Threading.Tasks.Task<string> GetAnamneseTokenAsync()
        {
            // A fetch happens only when no token is cached and no attempt was made yet. After a
            // failed first attempt, every later call returns the empty string without contacting
            // the server.
            if (string.IsNullOrEmpty(AnamneseToken) && !_anamneseFetchTried)
            {
                // The flag is set before awaiting, so a second call arriving while this check is
                // still running returns the current token instead of starting another request.
                _anamneseFetchTried = true;
                // The non-interactive check never shows the machine-confirmation dialog, and its
                // result tuple is discarded. Only the static AnamneseToken it may set matters
                // here.
                try { await CheckAndUpdateOnlineAsync(interactive: false); }
                catch { /* offline - ist egal */ }
            }
            return AnamneseToken;
        }

        /// <summary>
        /// Re-Fetch erzwingen (z. B. wenn das Token abgelaufen ist).</summary>
        public static async System.Threading.Tasks.Task<string> RefreshAnamneseTokenAsync()
        {
            // Clearing the token first means a failed or offline re-check returns an empty string
            // rather than the old token. The flag is set so the lazy getters will not fetch again
            // afterwards.
            _anamneseFetchTried = true;
            AnamneseToken = string.Empty;
            try
            {
                await CheckAndUpdateOnlineAsync(interactive: false);
            }
            catch { /* offline - ist egal */ }
            return AnamneseToken;
        }

        /// <summary>
        /// Synchroner Link-Baustein ohne Netzwerkaufruf:
        /// "pub=…" wenn vorhanden, sonst "lic=…".
        /// </summary>
        public static string GetAnamneseLinkIdCached(string licenseKey)
        {
            // Makes no network call, so it depends on an earlier online check having filled
            // AnamnesePub. Before that, it always yields "lic=" plus the given key.
            if (!string.IsNullOrEmpty(AnamnesePub))
                return "pub=" + AnamnesePub;
            return "lic=" + licenseKey; // lic= als letztes Mittel
        }

        /// <summary>
        /// Asynchrone Variante: holt die Pub-ID beim ersten Aufruf einmalig
        /// vom Server, bevor der Link-Baustein geliefert wird.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> GetAnamneseLinkIdAsync(string licenseKey)
        {
            // Uses the same one-time flag as the token getter. If GetAnamneseTokenAsync already
            // tried, no request is made here even though AnamnesePub is still empty.
            if (string.IsNullOrEmpty(AnamnesePub) && !_anamneseFetchTried)
            {
                _anamneseFetchTried = true;
                try { await CheckAndUpdateOnlineAsync(interactive: false); }
                catch { /* offline - ist egal, lic= greift */ }
            }
            // Re-checks AnamnesePub after the fetch, since CheckAndUpdateOnlineAsync sets it only
            // when the server sends a non-blank value.
            return !string.IsNullOrEmpty(AnamnesePub) ? ("pub=" + AnamnesePub) : ("lic=" + licenseKey);
        }

        /// <summary>
        /// Liest die exakte Version, unter der die App gerade läuft:
        ///   1. ClickOnce-Version (falls netzwerkinstalliert)
        ///   2. Datei-Version der Assembly
        ///   3. Assembly-Version
        ///   4. Fallback "1.0.0.0"
        /// </summary>
        private static string GetRealAppVersion()
        {
            try
            {
                // The deployment information is read from environment variables. The flag is
                // compared after lowercasing, so "True" and "TRUE" also match.
                if (System.Environment.GetEnvironmentVariable("ClickOnce_IsNetworkDeployed")?.ToLower() == "true")
                {
                    var coVersion = System.Environment.GetEnvironmentVariable("ClickOnce_CurrentVersion");
                    if (!string.IsNullOrWhiteSpace(coVersion)) return coVersion;
                }

                // Reached when not network-deployed, or when the deployed version variable is
                // blank.
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrWhiteSpace(fvi.FileVersion))
                {
                    return fvi.FileVersion;
                }

                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                       ?? "1.0.0.0";
            }
            catch { }

            // Any exception in the steps above ends here directly, skipping the later fallbacks.
            return "1.0.0.0";
        }

        public static PracticeSettingsModel GetCurrentLicense()
        {
            var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            // The file name comes from AppSession, so this reads either the normal or the sandbox
            // settings, depending on the session.
            var settingsPath = Path.Combine(appData, "PraxismanagerV2", PraxismanagerV2.Core.AppSession.SettingsFileName);
            if (File.Exists(settingsPath))
            {
                try
                {
                    var json = File.ReadAllText(settingsPath);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var dbConfig = JsonSerializer.Deserialize<AppSettingsModel>(json, options);
                    // Never returns null: a missing file, unreadable JSON or a missing Praxis
                    // section all yield a fresh PracticeSettingsModel.
                    return dbConfig?.Praxis ?? new PracticeSettingsModel();
                }
                catch { }
            }
            return new PracticeSettingsModel();
        }

        /// <summary>
        /// Liefert das echte Installationsdatum der App: das früheste Erstell-
        /// bzw. Änderungsdatum (ab 2024) der Einstellungs- und Datenbankdateien
        /// sowie des gespeicherten Datums. Das Ergebnis wird in der
        /// Einstellungsdatei gespeichert.
        /// </summary>
        public static DateTime GetOrPersistRealInstallDate()
        {
            var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            var configDir = System.IO.Path.Combine(appData, "PraxismanagerV2");
            var settingsPath = System.IO.Path.Combine(configDir, "settings.json");

            // Starts at today and only ever moves earlier, so with no usable file dates the
            // install date is today.
            DateTime realInstallDate = DateTime.Today;

            // Always uses the fixed settings.json name, not AppSession.SettingsFileName, plus the
            // sandbox file and both database files, whichever of them exist.
            var candidatePaths = new[]
            {
                settingsPath,
                System.IO.Path.Combine(configDir, "sandbox_settings.json"),
                System.IO.Path.Combine(configDir, "Database", "praxis_datenbank.db"),
                System.IO.Path.Combine(configDir, "Database", "praxis_datenbank_demo.db"),
            };
            foreach (var candidate in candidatePaths)
            {
                try
                {
                    if (File.Exists(candidate))
                    {
                        // Both creation and last-write dates count, each reduced to a calendar
                        // date. Example: a file created 10 days ago but last written 40 days ago
                        // yields 40 days ago; dates before the year threshold are skipped.
                        var created = File.GetCreationTime(candidate).Date;
                        if (created.Year >= 2024 && created < realInstallDate)
                            realInstallDate = created;

                        // A failure on one file is caught per file, so the remaining candidates
                        // are still checked.
                        var modified = File.GetLastWriteTime(candidate).Date;
                        if (modified.Year >= 2024 && modified < realInstallDate)
                            realInstallDate = modified;
                    }
                }
                catch { }
            }

            try
            {
                if (File.Exists(settingsPath))
                {
                    var json = File.ReadAllText(settingsPath);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var dbConfig = JsonSerializer.Deserialize<AppSettingsModel>(json, options);

                    // The stored date can only pull the result earlier. It is ignored below the
                    // same year threshold used for file dates.
                    if (dbConfig?.Praxis != null)
                    {
                        if (dbConfig.Praxis.InstallDateTicks > 0)
                        {
                            var storedDate = new DateTime(dbConfig.Praxis.InstallDateTicks).Date;
                            if (storedDate.Year >= 2024 && storedDate < realInstallDate)
                                realInstallDate = storedDate;
                        }

                        // Writes back when nothing was stored (0 ticks) or the stored date is
                        // later than the computed one. The persisted date therefore only moves
                        // earlier. A stored date below the year threshold is left untouched,
                        // because it is not later.
                        if (dbConfig.Praxis.InstallDateTicks == 0 ||
                            new DateTime(dbConfig.Praxis.InstallDateTicks).Date > realInstallDate)
                        {
                            dbConfig.Praxis.InstallDateTicks = realInstallDate.Ticks;
                            // Serialized without the case-insensitive read options. It rewrites
                            // the whole settings object with only InstallDateTicks changed.
                            PraxismanagerV2.Helpers.SafeFile.WriteAllText(settingsPath,
                                JsonSerializer.Serialize(dbConfig, new JsonSerializerOptions { WriteIndented = true }));
                        }
                    }
                }
            }
            catch { }

            return realInstallDate;
        }

        /// <summary>
        /// Returns true either for a current paid licence (trialDaysLeft 999) or while the trial
        /// runs. Both out values are set on every path, starting at 0 and false.
        /// </summary>
        public static bool IsSandboxAllowed(out int trialDaysLeft, out bool hasValidPaidLicense)
        {
            trialDaysLeft = 0;
            hasValidPaidLicense = false;

            try
            {
                var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                var settingsPath = System.IO.Path.Combine(appData, "PraxismanagerV2", "settings.json");
                if (File.Exists(settingsPath))
                {
                    var json = File.ReadAllText(settingsPath);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var dbConfig = JsonSerializer.Deserialize<AppSettingsModel>(json, options);

                    if (dbConfig?.Praxis != null)
                    {
                        // The tier is normalised to trimmed upper case, so " premium" matches
                        // "PREMIUM". Any tier outside the five listed names, including empty or
                        // FREE, falls through to the trial.
                        var tier = (dbConfig.Praxis.LicenseTier ?? string.Empty).Trim().ToUpperInvariant();
                        bool isPaidTier = tier == "BASE" || tier == "BASIC" || tier == "PREM" || tier == "PREMIUM" || tier == "ULTRA";
                        bool hasKey = !string.IsNullOrWhiteSpace(dbConfig.Praxis.LicenseKey);
                        // DateTime.MinValue means never checked online and counts as verified.
                        // Otherwise the last check must be at most 14 days old, so 14.5 days
                        // fails.
                        bool recentlyVerified = dbConfig.Praxis.LastOnlineCheck == DateTime.MinValue
                            || (DateTime.Now - dbConfig.Praxis.LastOnlineCheck).TotalDays <= 14;
                        // A missing expiry counts as not expired; an expiry of today still passes.
                        bool notExpired = !(dbConfig.Praxis.LicenseExpiresAt is DateTime expires) || expires >= DateTime.Today;

                        if (isPaidTier && hasKey && recentlyVerified && notExpired)
                        {
                            hasValidPaidLicense = true;
                            trialDaysLeft = 999;
                            return true;
                        }
                    }
                }
            }
            catch { }

            // Reached for unpaid or stale licences, an unreadable file, or no settings file. This
            // call may also rewrite InstallDateTicks in settings.json.
            var realInstallDate = GetOrPersistRealInstallDate();
            // Whole days since install are truncated. Installed 3 days ago gives 7 - 3 = 4 and
            // true; 7 or more days ago gives 0 or less and false.
            trialDaysLeft = 7 - (int)(DateTime.Today - realInstallDate.Date).TotalDays;
            return trialDaysLeft > 0;
        }

        public static bool IsLicenseValid()
        {
            // Sandbox sessions skip the paid-licence file check and use the trial rules of
            // IsSandboxAllowed instead.
            if (string.Equals(PraxismanagerV2.Core.AppSession.SettingsFileName, "sandbox_settings.json", System.StringComparison.OrdinalIgnoreCase))
            {
                return IsSandboxAllowed(out _, out _);
            }

            var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            var settingsPath = Path.Combine(appData, "PraxismanagerV2", PraxismanagerV2.Core.AppSession.SettingsFileName);

            if (File.Exists(settingsPath))
            {
                try
                {
                    var json = File.ReadAllText(settingsPath);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var dbConfig = JsonSerializer.Deserialize<AppSettingsModel>(json, options);

                    if (dbConfig?.Praxis != null)
                    {
                        // Only the exact upper-case "FREE" is rejected here. An empty or unknown
                        // tier passes on to the remaining checks.
                        if (dbConfig.Praxis.LicenseTier == "FREE") return false;
                        // The same 14-day grace rule as in CheckAndUpdateOnlineAsync: a check 15
                        // days ago fails, and a never-set LastOnlineCheck does not.
                        if ((DateTime.Now - dbConfig.Praxis.LastOnlineCheck).TotalDays > 14 && dbConfig.Praxis.LastOnlineCheck != DateTime.MinValue)
                            return false;
                        if (dbConfig.Praxis.LicenseExpiresAt.HasValue && dbConfig.Praxis.LicenseExpiresAt.Value < DateTime.Today)
                            return false;

                        // Valid when not FREE, not stale and not expired, whatever the tier string
                        // otherwise holds.
                        return true;
                    }
                }
                catch { }
            }

            // A missing file, unreadable JSON or a missing Praxis section all count as no licence.
            return false;
        }

        // ----------------------------------------------------------------
        // Sendet die Felder als Formular-POST an den Lizenz-Server, folgt bis
        // zu drei Weiterleitungen selbst und liefert die JSON-Antwort
        // (oder null bei Fehlern / Nicht-JSON-Antwort).
        // ----------------------------------------------------------------
        private static async System.Threading.Tasks.Task<JsonElement?> PostLicenseServerAsync(
            params (string Name, string Value)[] fields)
        {
            try
            {
                // Automatic redirects are off so the loop below can resend the same form POST to
                // each Location. The 15-second timeout applies to each request.
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };

                string fullUrl = LicenseServerUrl;

                // At most three POSTs are sent. If the third response is still a redirect, the
                // loop ends and the method returns null.
                for (int redirects = 0; redirects < 3; redirects++)
                {
                    // The form content is rebuilt for each attempt, because each request message
                    // is disposed at the end of its iteration.
                    var content = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)));
                    using var respPost = new HttpRequestMessage(HttpMethod.Post, fullUrl) { Version = new Version(1, 1), Content = content };
                    var response = await client.SendAsync(respPost);
                    // Any 3xx with a Location header counts as a redirect. A 3xx without one is
                    // read as a normal response below.
                    if ((int)response.StatusCode >= 300 && (int)response.StatusCode <= 399 && response.Headers.Location != null)
                    {
                        var next = response.Headers.Location;
                        if (!next.IsAbsoluteUri) next = new Uri(new Uri(fullUrl), next);
                        fullUrl = next.ToString();
                        continue;
                    }

                    var text = await response.Content.ReadAsStringAsync();
                    // The HTTP status is not checked. Any body starting with "{" is parsed,
                    // including error responses, and anything else, such as an HTML page, gives
                    // null.
                    if (!text.TrimStart().StartsWith("{")) return null;

                    using var doc = JsonDocument.Parse(text);
                    // Clone copies the root element out of the JsonDocument, which is disposed
                    // when this method returns.
                    return doc.RootElement.Clone();
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Yields the fallback when the property is missing, not a JSON string, or null.
        /// </summary>
        private static string JsonStr(JsonElement e, string name, string fallback = "")
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? fallback) : fallback;

        /// <summary>
        /// Only a literal JSON true counts. The string "true", the number 1 and a missing property
        /// all give false.
        /// </summary>
        private static bool JsonBool(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        private static (string key, string machine) GetKeyAndMachine()
        {
            var s = GetCurrentLicense();
            // The key is trimmed, and a missing key becomes an empty string rather than null, so
            // the form POST always carries a key field.
            return ((s.LicenseKey ?? string.Empty).Trim(), HardwareIdHelper.GetMachineId());
        }

        /// <summary>
        /// PC-Reset 1. Schritt: Der Server sendet einen Bestätigungscode für den angegebenen Schlüssel.</summary>
        public static async System.Threading.Tasks.Task<(bool ok, string message)> RequestPcResetAsync(string overrideKey)
        {
            // Uses the key the caller passes instead of the stored one, along with this machine's
            // ID and name.
            var json = await PostLicenseServerAsync(
                ("action", "request_pc_reset"),
                ("key", overrideKey.Trim()),
                ("machine_id", HardwareIdHelper.GetMachineId()),
                ("machine_name", System.Environment.MachineName));

            // Null covers network errors, non-JSON bodies and too many redirects alike.
            if (json is null) return (false, "Der Server ist nicht erreichbar.");
            return (JsonBool(json.Value, "success"), JsonStr(json.Value, "message", "Unbekannte Antwort des Servers."));
        }

        /// <summary>
        /// PC-Reset 2. Schritt: Bestätigt den Reset mit dem erhaltenen Code.</summary>
        public static async System.Threading.Tasks.Task<(bool ok, string message)> ConfirmPcResetAsync(string overrideKey, string code)
        {
            var json = await PostLicenseServerAsync(
                ("action", "confirm_pc_reset"),
                ("key", overrideKey.Trim()),
                ("machine_id", HardwareIdHelper.GetMachineId()),
                ("code", code ?? string.Empty),
                ("machine_name", System.Environment.MachineName));

            if (json is null) return (false, "Der Server ist nicht erreichbar.");
            return (JsonBool(json.Value, "success"), JsonStr(json.Value, "message", "Unbekannte Antwort des Servers."));
        }

        /// <summary>Bestätigt diesen Arbeitsplatz per Code beim Server.</summary>
        public static async System.Threading.Tasks.Task<(bool ok, string message)> ConfirmMachineAsync(string code)
        {
            // Uses the stored licence key and this machine's ID, so it depends on the settings
            // file being present.
            var (key, machine) = GetKeyAndMachine();
            var json = await PostLicenseServerAsync(
                ("action", "confirm_machine"),
                ("key", key),
                ("machine_id", machine),
                ("code", code ?? string.Empty));

            if (json is null) return (false, "Der Server ist nicht erreichbar. Bitte prüfe deine Internetverbindung.");
            return (JsonBool(json.Value, "success"), JsonStr(json.Value, "message", "Unbekannte Antwort des Servers."));
        }

        /// <summary>Fordert einen frischen Bestätigungscode an.</summary>
        public static async System.Threading.Tasks.Task<(bool ok, string message)> ResendMachineCodeAsync()
        {
            var (key, machine) = GetKeyAndMachine();
            // Sends the regular validate action with interactive and resend set to 1, but reads
            // only the pending and valid flags. It saves nothing to the settings file.
            var json = await PostLicenseServerAsync(
                ("action", "validate"),
                ("key", key),
                ("machine_id", machine),
                ("machine_name", System.Environment.MachineName),
                ("version", GetRealAppVersion()),
                ("interactive", "1"),
                ("resend", "1"));

            if (json is null) return (false, "Der Server ist nicht erreichbar. Bitte prüfe deine Internetverbindung.");
            // A pending answer is reported as success because it means a code is on its way.
            // Otherwise the validate result decides ok.
            if (JsonBool(json.Value, "pending")) return (true, "Ein neuer Code wurde gesendet (bitte kurz warten, falls er gerade erst verschickt wurde).");
            return (JsonBool(json.Value, "valid"), JsonStr(json.Value, "message", "Unbekannte Antwort des Servers."));
        }

        /// <summary>Ein für die Lizenz registrierter Arbeitsplatz.</summary>
        public class WorkstationDto
        {
            public int Id { get; set; }
            public string Name { get; set; } = string.Empty;
            public string LastSeen { get; set; } = string.Empty;
            public bool IsCurrent { get; set; }
        }

        public static async System.Threading.Tasks.Task<(bool ok, string message, int max, System.Collections.Generic.List<WorkstationDto> items)> ListWorkstationsAsync()
        {
            var (key, machine) = GetKeyAndMachine();
            var items = new System.Collections.Generic.List<WorkstationDto>();
            var json = await PostLicenseServerAsync(
                ("action", "list_machines"),
                ("key", key),
                ("machine_id", machine));

            if (json is null) return (false, "Der Server ist nicht erreichbar.", 0, items);
            if (!JsonBool(json.Value, "success")) return (false, JsonStr(json.Value, "message", "Arbeitsplätze konnten nicht geladen werden."), 0, items);

            // The server's max takes priority; 5 is used when the field is missing or not a
            // number.
            int max = json.Value.TryGetProperty("max", out var maxEl) && maxEl.ValueKind == JsonValueKind.Number ? maxEl.GetInt32() : 5;

            if (json.Value.TryGetProperty("machines", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    // Each array entry becomes a DTO with defaults for missing fields: id 0, name
                    // "Unbenannter PC", empty last-seen. IsCurrent is true only for a JSON true.
                    items.Add(new WorkstationDto
                    {
                        Id = item.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt32() : 0,
                        Name = JsonStr(item, "name", "Unbenannter PC"),
                        LastSeen = JsonStr(item, "last_seen", ""),
                        IsCurrent = JsonBool(item, "current"),
                    });
                }
            }

            return (true, string.Empty, max, items);
        }

        public static async System.Threading.Tasks.Task<(bool ok, string message)> RemoveWorkstationAsync(int id)
        {
            var (key, machine) = GetKeyAndMachine();
            var json = await PostLicenseServerAsync(
                ("action", "remove_machine"),
                ("key", key),
                ("machine_id", machine),
                ("id", id.ToString()));

            // Liefert der Server im Erfolgsfall neue Verbindungsangaben mit,
            // werden sie in die lokalen Einstellungen übernommen.
            if (json.HasValue && JsonBool(json.Value, "success"))
            {
                // Only a successful reply with a non-blank cloud_connection_string changes the
                // settings. Read or write failures are ignored and do not change the returned
                // result.
                var newCs = JsonStr(json.Value, "cloud_connection_string", "");
                if (!string.IsNullOrWhiteSpace(newCs))
                {
                    try
                    {
                        var appDataD = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                        var settingsD = Path.Combine(appDataD, "PraxismanagerV2", AppSession.SettingsFileName);
                        var sjD = File.ReadAllText(settingsD);
                        var cfgD = JsonSerializer.Deserialize<AppSettingsModel>(sjD);
                        if (cfgD != null)
                        {
                            cfgD.Praxis.CloudConnectionString = newCs;
                            File.WriteAllText(settingsD, JsonSerializer.Serialize(cfgD, new JsonSerializerOptions { WriteIndented = true }));
                        }
                    }
                    catch { }
                }
            }

            // The null check comes after the settings update, which itself only runs when json has
            // a value.
            if (json is null) return (false, "Der Server ist nicht erreichbar.");
            return (JsonBool(json.Value, "success"), JsonStr(json.Value, "message", "Unbekannte Antwort des Servers."));
        }

        /// <summary>
        /// Noch nicht bestätigter Gerätewechsel: zeigt den Bestätigungsdialog
        /// auf dem UI-Thread an.
        /// </summary>
        private static System.Threading.Tasks.Task<bool> ShowMachineConfirmAsync(string message)
        {
            // Without a running WPF Application no dialog can be shown, so the change is treated
            // as declined.
            if (Application.Current is not Application app) return System.Threading.Tasks.Task.FromResult(false);

            // The window is shown through the UI thread's Dispatcher, so this may be awaited from
            // a background thread. Its bool result becomes the task result.
            return app.Dispatcher.InvokeAsync(() => PraxismanagerV2.Views.Windows.MachineConfirmWindow.ShowFor(message)).Task;
        }

        /// <summary>
        /// Online-Check der Lizenz: aktualisiert Tarif, Speicher-Limit, Tokens,
        /// Cloud-Verbindung und Ablaufdatum in den Einstellungen.</summary>
        public static async System.Threading.Tasks.Task<(bool ok, string message)> CheckAndUpdateOnlineAsync(bool interactive = true, bool resend = false)
        {
            // Every call, including the recursive retry after a confirmation, waits 600 ms before
            // doing anything else.
            await System.Threading.Tasks.Task.Delay(600);

            var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            var settingsPath = Path.Combine(appData, "PraxismanagerV2", PraxismanagerV2.Core.AppSession.SettingsFileName);

            // Missing or unreadable settings and a blank key all return before any network call,
            // without touching the 14-day grace logic.
            if (!File.Exists(settingsPath)) return (false, "Einstellungen nicht gefunden.");

            AppSettingsModel? settings;
            try
            {
                var json = File.ReadAllText(settingsPath);
                settings = JsonSerializer.Deserialize<AppSettingsModel>(json);
            }
            catch { return (false, "Fehler beim Lesen der Einstellungen."); }

            if (settings?.Praxis == null || string.IsNullOrWhiteSpace(settings.Praxis.LicenseKey))
                return (false, "Kein Lizenzschlüssel hinterlegt.");

            // Zuletzt bekannten Server-Maximalwert übernehmen.
            if (settings.Praxis.CloudMaxStorageMb > 0) CloudMaxStorageMb = settings.Praxis.CloudMaxStorageMb;

            // The key and machine ID are fixed before the loop, so every redirected POST sends
            // identical fields.
            string key = settings.Praxis.LicenseKey.Trim();
            string machineId = HardwareIdHelper.GetMachineId();
            string appVersion = GetRealAppVersion();

            string currentUrl = LicenseServerUrl;
            string jsonText = string.Empty;

            try
            {
                // Same manual redirect handling as PostLicenseServerAsync, but with a 10-second
                // timeout and an explicit status check afterwards.
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };

                HttpResponseMessage? response = null;

                // Weiterleitungen (max. 3) werden selbst verfolgt.
                for (int redirects = 0; redirects < 3; redirects++)
                {
                    // The interactive and resend flags are passed on to the server as "1" or "0".
                    using var q = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("action", "validate"),
                        new KeyValuePair<string, string>("machine_name", System.Environment.MachineName),
                        new KeyValuePair<string, string>("interactive", interactive ? "1" : "0"),
                        new KeyValuePair<string, string>("resend", resend ? "1" : "0"),
                        new KeyValuePair<string, string>("key", key),
                        new KeyValuePair<string, string>("machine_id", machineId),
                        new KeyValuePair<string, string>("version", appVersion)
                    });

                    // This request message is not in a using, unlike the one in
                    // PostLicenseServerAsync.
                    var req = new HttpRequestMessage(HttpMethod.Post, currentUrl) { Version = new Version(1, 1), Content = q };
                    response = await client.SendAsync(req);

                    // A followed redirect leaves jsonText empty. If all three responses redirect,
                    // the last 3xx remains in response and fails the status check below.
                    if ((int)response.StatusCode >= 300 && (int)response.StatusCode <= 399 && response.Headers.Location != null)
                    {
                        var next = response.Headers.Location;
                        if (!next.IsAbsoluteUri) next = new Uri(new Uri(currentUrl), next);
                        currentUrl = next.ToString();
                        continue;
                    }

                    jsonText = await response.Content.ReadAsStringAsync();
                    break;
                }

                // Non-success statuses, including a final redirect, are thrown as exceptions, so
                // they end in the offline/grace branch of the catch block rather than the FREE
                // fallback.
                if (response == null || !response.IsSuccessStatusCode)
                    throw new Exception($"Server antwortete mit Fehler {response?.StatusCode} (Ist die URL {currentUrl} korrekt?)");

                // A non-JSON body, such as an error page, also goes to the catch block, and its
                // text becomes part of the returned message.
                if (!jsonText.Trim().StartsWith("{"))
                    throw new Exception("Das PHP-Skript sendet kein gültiges JSON. Antwort des Servers: " + jsonText);

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Deserialized case-insensitively into LicenseApiResponse; only a non-null result
                // with valid set counts as a licence.
                var result = JsonSerializer.Deserialize<LicenseApiResponse>(jsonText, options);

                if (result != null && result.valid)
                {
                    // The normalised tier is used only for comparisons. The raw result.tier is
                    // what gets saved below.
                    var newTier = (result.tier ?? string.Empty).Trim().ToUpperInvariant();

                    // Bei einem Tarifwechsel den bisherigen Tarif merken.
                    var oldTier = (settings.Praxis.LicenseTier ?? string.Empty).Trim().ToUpperInvariant();
                    // LastKnownTier is recorded only when there was a real previous paid tier. An
                    // empty old tier or FREE never overwrites it.
                    if (!string.IsNullOrWhiteSpace(oldTier) && oldTier != "FREE"
                        && !string.Equals(oldTier, newTier, System.StringComparison.OrdinalIgnoreCase))
                    {
                        settings.Praxis.LastKnownTier = oldTier;

                        // Beim Wechsel auf ULTRA (noch ohne Cloud-Datenbank) eine
                        // Kopie der Einstellungen als Snapshot ablegen.
                        if (newTier == "ULTRA"
                            && !settings.Praxis.UseCloudDatabase
                            && settings.HasCompletedOnboarding)
                        {
                            // The snapshot copies the settings file as it is before this check is
                            // saved, overwriting an older snapshot. A failed copy does not stop
                            // the update.
                            try
                            {
                                var snapPath = Path.Combine(appData, "PraxismanagerV2",
                                    "settings.vor_ultra_switch.json");
                                File.Copy(settingsPath, snapPath, true);
                            }
                            catch { } // Snapshot ist best-effort
                        }
                    }

                    // Stored exactly as the server sent it, which may differ in case from the
                    // normalised tier.
                    settings.Praxis.LicenseTier = result.tier;
                    // Speicher-Limit vom Server übernehmen und persistieren.
                    if (result.max_storage_mb > 0)
                    {
                        // Updates both the static limit and the persisted value, so later runs
                        // start with it through the load step above.
                        CloudMaxStorageMb = result.max_storage_mb;
                        settings.Praxis.CloudMaxStorageMb = result.max_storage_mb;
                    }
                    // Anamnese-Token zwischenspeichern.
                    if (!string.IsNullOrWhiteSpace(result.anamnese_token))
                    {
                        // Marking the flag means the lazy Anamnese getters will not fetch again
                        // while this token is cached.
                        AnamneseToken = result.anamnese_token;
                        _anamneseFetchTried = true;
                    }
                    // Pub-ID für den Anamnese-Link zwischenspeichern.
                    if (!string.IsNullOrWhiteSpace(result.anamnese_pub))
                    {
                        AnamnesePub = result.anamnese_pub;
                    }

                    // Bestelldaten nur übernehmen, wenn der Server sie liefert.
                    if (result.order_id != null)
                    {
                        // A missing order_id leaves the stored order data untouched. The provider
                        // is replaced only when the server sends a non-blank one.
                        settings.Praxis.LicenseOrderId   = result.order_id;
                        if (!string.IsNullOrWhiteSpace(result.provider))
                            settings.Praxis.LicenseProvider  = result.provider;
                    }

                    // Cloud-Verbindung übernehmen, sofern der Server eine mitschickt.
                    if (!string.IsNullOrWhiteSpace(result.cloud_connection_string))
                    {
                        settings.Praxis.CloudConnectionString = result.cloud_connection_string;
                    }

                    // The expiry is parsed with the invariant culture. An empty or unparseable
                    // value clears the stored expiry, which the offline checks treat as never
                    // expiring.
                    if (!string.IsNullOrWhiteSpace(result.expires_at)
                        && DateTime.TryParse(result.expires_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime expDt))
                    {
                        settings.Praxis.LicenseExpiresAt = expDt;
                    }
                    else
                    {
                        settings.Praxis.LicenseExpiresAt = null;
                    }

                    // Only a successful validation refreshes LastOnlineCheck, which restarts the
                    // 14-day grace period used by IsLicenseValid and IsSandboxAllowed.
                    settings.Praxis.LastOnlineCheck = DateTime.Now;

                    // A failed write throws into the catch block below, even though the server
                    // accepted the licence.
                    PraxismanagerV2.Helpers.SafeFile.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
                    return (true, "Lizenz aktualisiert.");
                }

                // A pending device confirmation shows the dialog only in interactive mode. In
                // silent mode, such as the Anamnese getters, it falls through to the FREE
                // downgrade.
                if (result != null && result.pending == true && interactive)
                {
                    if (await ShowMachineConfirmAsync(result.message))
                    {
                        // After the user confirms, the check restarts from the beginning in
                        // interactive mode with resend off, and its result replaces this one.
                        return await CheckAndUpdateOnlineAsync(interactive: true);
                    }
                }

                // Lizenz nicht gültig/abgelaufen -> fallback FREE
                settings.Praxis.LicenseTier = "FREE";
                // Reached for an invalid licence, a declined or silent pending state, or an
                // unparsable result. The tier becomes FREE, but LastOnlineCheck is kept.
                PraxismanagerV2.Helpers.SafeFile.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
                return (false, result?.message ?? "Lizenz ungültig oder abgelaufen.");
            }
            catch (Exception ex)
            {
                // Grace-Period von 14 Tagen prüfen
                if ((DateTime.Now - settings.Praxis.LastOnlineCheck).TotalDays > 14 && settings.Praxis.LastOnlineCheck != DateTime.MinValue)
                {
                    // Exceptions cover network errors, timeouts, bad statuses, non-JSON bodies and
                    // save failures. The licence is downgraded only when the last successful check
                    // is more than 14 days old and was ever set.
                    settings.Praxis.LicenseTier = "FREE";
                    PraxismanagerV2.Helpers.SafeFile.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
                    return (false, "Aus Sicherheitsgründen gesperrt (14 Tage ohne Online-Check). Grund: " + ex.Message);
                }
                // Within the grace period, or when no online check was ever recorded, errors still
                // report ok, so the app keeps working offline.
                return (true, "Offline-Modus aktiv. Fehler: " + ex.Message);
            }
        }

        /// <summary>
        /// Startet den kostenlosen Testmodus direkt auf dem Server.
        /// </summary>
        public static async System.Threading.Tasks.Task<(bool ok, string message)> StartTestModeAsync()
        {
            // Needs no licence key or settings file; the machine ID and app version identify the
            // request.
            try
            {
                string machineId = HardwareIdHelper.GetMachineId();
                string appVersion = GetRealAppVersion();

                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };

                string currentUrl = LicenseServerUrl;
                HttpResponseMessage? response = null;
                string jsonText = string.Empty;

                // Same three-request redirect loop. Here a final redirect or an error status is
                // returned as a network-error message instead of being thrown.
                for (int redirects = 0; redirects < 3; redirects++)
                {
                    using var q = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("action", "start_test"),
                        new KeyValuePair<string, string>("machine_id", machineId),
                        new KeyValuePair<string, string>("version", appVersion),
                    });
                    var req = new HttpRequestMessage(HttpMethod.Post, currentUrl) { Version = new Version(1, 1), Content = q };
                    response = await client.SendAsync(req);

                    if ((int)response.StatusCode >= 300 && (int)response.StatusCode <= 399 && response.Headers.Location != null)
                    {
                        var next = response.Headers.Location;
                        if (!next.IsAbsoluteUri) next = new Uri(new Uri(currentUrl), next);
                        currentUrl = next.ToString();
                        continue;
                    }

                    jsonText = await response.Content.ReadAsStringAsync();
                    break;
                }

                // Any non-success status, including a final 3xx, returns before the body is
                // parsed.
                if (response == null || !response.IsSuccessStatusCode)
                    return (false, $"Netzwerkfehler: Server antwortete mit {response?.StatusCode}");

                try
                {
                    using var doc = JsonDocument.Parse(jsonText);
                    // A missing success property or a non-bool value throws something other than
                    // JsonException. That is caught by the outer handler and reported as a
                    // connection error.
                    bool ok = doc.RootElement.GetProperty("success").GetBoolean();
                    string message = doc.RootElement.TryGetProperty("message", out var msgEl) ? (msgEl.GetString() ?? "") : "";
                    return (ok, message);
                }
                catch (JsonException)
                {
                    // Only malformed JSON reaches this branch, and the raw response text is
                    // included in the message.
                    return (false, $"Ungültiges Antwortformat vom Server. Antwort war: {jsonText}");
                }
            }
            catch (Exception ex)
            {
                return (false, "Verbindungsfehler: " + ex.Message);
            }
        }

        /// <summary>
        /// Reports the running version and machine ID to the server with a 5-second timeout.
        /// Nothing is returned, and all errors are swallowed.
        /// </summary>
        public static async System.Threading.Tasks.Task PingVersionAsync()
        {
            try
            {
                string machineId = HardwareIdHelper.GetMachineId();
                string appVersion = GetRealAppVersion();

                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };

                string currentUrl = LicenseServerUrl;

                // Only the final non-redirect response ends the loop early. Its status and body
                // are never read.
                for (int redirects = 0; redirects < 3; redirects++)
                {
                    using var q = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("action", "ping_version"),
                        new KeyValuePair<string, string>("machine_id", machineId),
                        new KeyValuePair<string, string>("version", appVersion)
                    });

                    var req = new HttpRequestMessage(HttpMethod.Post, currentUrl) { Version = new Version(1, 1), Content = q };
                    var response = await client.SendAsync(req);

                    if ((int)response.StatusCode >= 300 && (int)response.StatusCode <= 399 && response.Headers.Location != null)
                    {
                        var next = response.Headers.Location;
                        if (!next.IsAbsoluteUri) next = new Uri(new Uri(currentUrl), next);
                        currentUrl = next.ToString();
                        continue;
                    }

                    break; // Ping abgesetzt - Antwort wird ignoriert
                }
            }
            catch { }
        }
    }
}
