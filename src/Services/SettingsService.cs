/*
 * Loads and saves the application settings as indented JSON in the user's roaming application-data
 * folder, in a file named by AppSession.SettingsFileName. One semaphore serialises every load and
 * save on this instance, so a read never overlaps a write. Loading falls back to default settings
 * on a missing or unreadable file and converts old stored dunning-mode values. Saving writes the
 * local file first and then, in cloud mode with Ultra, mirrors the JSON to the database and pushes
 * practice settings.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.Services
{
    public class SettingsService : ISettingsService
    {
        private readonly string _settingsPath;
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Capacity one makes this a mutex for the async methods; it is not reentrant, so code
        /// holding it must not call LoadSettingsAsync or GetPraxisSettingsAsync.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _semaphore = new System.Threading.SemaphoreSlim(1, 1);

        public SettingsService()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _settingsPath = Path.Combine(appData, "PraxismanagerV2", AppSession.SettingsFileName);
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
        }

        /// <summary>
        /// Recomputed on every call instead of read from the stored field, so a change to
        /// AppSession.SettingsFileName during the session takes effect on the next load or save.
        /// </summary>
        private string GetActiveSettingsPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "PraxismanagerV2", AppSession.SettingsFileName);
        }

        public async Task<AppSettingsModel> LoadSettingsAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                // Determine active path based on active session mode to prevent cross-contamination
                string activePath = GetActiveSettingsPath();

                if (!File.Exists(activePath))
                {
                    // A missing sandbox file yields filled-in demo practice data; any other
                    // missing file yields empty defaults.
                    if (activePath.Contains("sandbox"))
                    {
                        return new AppSettingsModel
                        {
                            Praxis = new PracticeSettingsModel
                            {
                                PraxisName = "Sandbox-Praxis Mustermann",
                                Inhaber = "Max Mustermann",
                                Strasse = "Musterstraße 1",
                                PlzOrt = "12345 Musterstadt",
                                Email = "demo@praxis-mustermann.de",
                                Bank = "Musterbank",
                                Iban = "DE00 0000 0000 0000 0000 00"
                            }
                        };
                    }
                    return new AppSettingsModel();
                }

                string json = await File.ReadAllTextAsync(activePath);
                // A file holding the JSON literal null deserialises to null, which is replaced by
                // defaults.
                var settings = JsonSerializer.Deserialize<AppSettingsModel>(json, _jsonOptions) ?? new AppSettingsModel();
                
                // Older files may hold the text of a WPF ComboBoxItem instead of a mode code; its
                // prefix is stripped and the display text mapped to RemindOnly, AutoSend, Ask,
                // Print or Off. Text matching none of them leaves the stored value unchanged.
                if (settings.Praxis != null && !string.IsNullOrWhiteSpace(settings.Praxis.DunningMode) && settings.Praxis.DunningMode.Contains("ComboBoxItem:"))
                {
                    string raw = settings.Praxis.DunningMode.Replace("System.Windows.Controls.ComboBoxItem:", "").Trim();
                    if (raw == "Nur erinnern") settings.Praxis.DunningMode = "RemindOnly";
                    else if (raw == "Mahnungen automatisch per E-Mail senden") settings.Praxis.DunningMode = "AutoSend";
                    else if (raw.Contains("Assistent fragt")) settings.Praxis.DunningMode = "Ask";
                    else if (raw.Contains("Ausdrucken")) settings.Praxis.DunningMode = "Print";
                    else if (raw == "Nichts tun") settings.Praxis.DunningMode = "Off";
                }
                
                return settings;
            }
            catch
            {
                // Any read or parse error, including malformed JSON, is swallowed and returns
                // empty defaults, so callers cannot tell a broken file from a missing one.
                return new AppSettingsModel();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task SaveSettingsAsync(AppSettingsModel settings)
        {
            await _semaphore.WaitAsync();
            try
            {
                string activePath = GetActiveSettingsPath();
                string json = JsonSerializer.Serialize(settings, _jsonOptions);
                // Creates the application folder on first save; the path always has a directory
                // part, so the null-forgiving operator holds.
                Directory.CreateDirectory(Path.GetDirectoryName(activePath)!);
                await File.WriteAllTextAsync(activePath, json);
                
                // Keep the cloud DB updated if in cloud mode (Ultra only feature)
                if (settings.Praxis != null && settings.Praxis.UseCloudDatabase && AppSession.IsUltra)
                {
                    try
                    {
                        // Resolved from the global service provider at save time; if no database
                        // service is registered, the backup step is skipped.
                        var db = (IDatabaseService?)App.Services.GetService(typeof(IDatabaseService));
                        if (db != null)
                        {
                            await db.UpdateCloudSettingsBackupAsync(json);
                        }
                        
                        // Push practice settings so other users see the changes
                        if (AppSession.CurrentUser?.Role == "Master" || AppSession.Permissions.ManageSettings)
                        {
                            // Only the Master role or users with the ManageSettings permission
                            // push practice settings to other users, while the cloud backup above
                            // runs for anyone saving in cloud mode.
                            await PraxismanagerV2.Helpers.PracticeSyncService.PushAsync(settings);
                        }
                    }
                    catch
                    {
                        // Ignore cloud saving errors
                    }
                }
            }
            catch
            {
                // Write errors reach the caller
                throw;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Goes through LoadSettingsAsync, so it takes the semaphore there, inherits its fallbacks
        /// and never returns null.
        /// </summary>
        public async Task<PracticeSettingsModel> GetPraxisSettingsAsync()
        {
            var settings = await LoadSettingsAsync();
            return settings.Praxis ?? new PracticeSettingsModel();
        }
    }
}
