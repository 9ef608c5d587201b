/*
 * Connects the practice app to Google Calendar for one user at a time. It authorizes through OAuth
 * with a per-user token folder and keeps per-calendar settings in JSON and text files in that
 * folder. It fetches events from the selected calendars in parallel, and it creates, updates,
 * moves and deletes events. Every network operation first calls GetCurrentService, which drops the
 * cached service and all in-memory lookup state when the auth folder differs from the one it was
 * bound to. GetUpcomingEventsAsync fills the event-to-calendar map that UpdateEventAsync and
 * DeleteEventAsync use to try an event's home calendar first, and it records which calendars
 * answered. Settings reads fall back from calendar_configs.json to the older list files, then to
 * defaults such as "primary", and most file or network failures become empty results, empty
 * strings or false.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;

namespace PraxismanagerV2.Services
{
    /// <summary>
    /// Holds a cached CalendarService plus lookup state that only GetUpcomingEventsAsync,
    /// CreateBlockedEventAsync and UpdateEventAsync fill, so on a fresh instance
    /// IsEventFromPrivateCalendar returns false and GetEventCalendarId returns an empty string
    /// until a fetch has run.
    /// </summary>
    public class GoogleCalendarService : IGoogleCalendarService
    {
        internal const string ClientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
        internal const string ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        /// <summary>
        /// Null until AuthenticateAsync succeeds, and set back to null by GetCurrentService when
        /// the auth folder changes; callers test for null to decide whether to authenticate again.
        /// </summary>
        private CalendarService? _service;
        /// <summary>
        /// Holds only IDs of non-cancelled events from calendars marked private in the last
        /// completed fetch round; the whole set is replaced at the end of each round instead of
        /// being edited in place.
        /// </summary>
        private HashSet<string> _privateEventIds = new HashSet<string>(); // Store only IDs to save memory
        /// <summary>
        /// Concurrent because the parallel fetch tasks write to it at the same time; entries
        /// survive across fetch rounds and are cleared only when the auth folder changes.
        /// </summary>
        private ConcurrentDictionary<string, string> _eventCalendarMap = new(); // Maps Event ID -> Calendar ID

        // Tracks which calendars were successfully fetched (HTTP 200).
        // Used to determine whether a missing event was genuinely deleted or just not fetched due to error.
        private HashSet<string> _lastFetchedCalendars = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Gibt true zurück wenn der Kalender in der letzten Fetch-Runde erfolgreich abgefragt wurde.</summary>
        public bool WasCalendarFetched(string calendarId)
        {
            // Called first so that a switch to another user clears the fetched set before it is
            // read; otherwise the previous user's calendars would count as fetched.
            GetCurrentService();
            // A blank ID asks about the whole round, so the answer is the overall success flag.
            if (string.IsNullOrWhiteSpace(calendarId)) return LastFetchSucceeded;
            if (_lastFetchedCalendars.Contains(calendarId)) return true;

            // Primär-Kalender haben manchmal ID-Aliase (primary <-> Email)
            var primary = GetCalendarConfigs().FirstOrDefault(c => c.IsPrimary)?.Id;
            // Example: the fetch asked for "primary", but the caller passes the account's own
            // calendar ID stored on the primary config; either spelling found in the set counts as
            // fetched, and the reverse case works the same way.
            if (!string.IsNullOrEmpty(primary) &&
                (string.Equals(calendarId, "primary", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(calendarId, primary, StringComparison.OrdinalIgnoreCase)))
            {
                if (_lastFetchedCalendars.Contains("primary") || _lastFetchedCalendars.Contains(primary))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Empty until the first bind, so the first GetCurrentService call always runs the reset
        /// branch, which is harmless on empty state, and records the folder.
        /// </summary>
        private string _boundAuthDir = string.Empty;

        /// <summary>
        /// Full calendar scope is requested because the service inserts, updates, moves and deletes
        /// events, not just reads them.
        /// </summary>
        private static readonly string[] Scopes = [
            CalendarService.Scope.Calendar,
        ];

        /// <summary>
        /// Assigned in order only to calendars that have neither a "#"-prefixed Google background
        /// color nor a previously stored color; the index wraps, so the tenth such calendar gets
        /// the first color again.
        /// </summary>
        private static readonly string[] FallbackColors = [
            "#0288D1", "#10B981", "#8B5CF6", "#F59E0B", "#EC4899", "#14B8A6", "#6366F1", "#EF4444", "#3A5A40"
        ];

        // Per-user token directory
        private string AuthDir => GetCurrentUserAuthDir();

        /// <summary>
        /// Returns the base GoogleAuth folder under ApplicationData when the session is not Ultra
        /// or no user ID is known; otherwise it returns a Users subfolder named after the ID.
        /// Example: the ID " a/b " is trimmed to "a/b", and '/' is an invalid file name character,
        /// so the folder becomes "a_b".
        /// </summary>
        public static string GetCurrentUserAuthDir()
        {
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                          "PraxismanagerV2", "GoogleAuth");
            if (!AppSession.IsUltra || AppSession.CurrentUser == null || string.IsNullOrWhiteSpace(AppSession.CurrentUser.Id))
                return baseDir;

            string safeUserId = AppSession.CurrentUser.Id.Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
                safeUserId = safeUserId.Replace(c, '_');

            var userDir = Path.Combine(baseDir, "Users", safeUserId);

            // For the master user, files left directly in the base folder are moved into the
            // master's own folder, but only while that folder is missing or holds no files.
            // Subfolders such as Users are not touched, each file is copied before its original is
            // deleted, a failed delete leaves the original in place, and any IO error ends the
            // move without changing the returned path.
            bool isMaster = AppSession.CurrentUser.IsMaster;
            if (isMaster)
            {
                try
                {
                    bool userDirEmpty = !Directory.Exists(userDir) || Directory.GetFiles(userDir).Length == 0;
                    if (userDirEmpty && Directory.Exists(baseDir))
                    {
                        var legacyFiles = Directory.GetFiles(baseDir);
                        if (legacyFiles.Length > 0)
                        {
                            Directory.CreateDirectory(userDir);
                            foreach (var f in legacyFiles)
                            {
                                var dest = Path.Combine(userDir, Path.GetFileName(f));
                                File.Copy(f, dest, overwrite: true);
                                try { File.Delete(f); } catch { }
                            }
                        }
                    }
                }
                catch { }
            }

            return userDir;
        }

        /// <summary>True, wenn im Google-Auth-Ordner des aktuellen Nutzers Token-Dateien liegen.</summary>
        public static bool HasActiveConnectionForCurrentUser()
        {
            // Any file in the folder counts, including the settings JSON files, and any exception
            // such as denied access reads as not connected.
            try
            {
                var dir = GetCurrentUserAuthDir();
                if (!Directory.Exists(dir))
                    return false;
                return Directory.GetFiles(dir).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        private CalendarService? GetCurrentService()
        {
            var dir = AuthDir;
            if (!string.Equals(_boundAuthDir, dir, StringComparison.OrdinalIgnoreCase))
            {
                // All cached state is cleared before the new folder is stored, so the caller sees
                // a null service and authenticates for the new user instead of reusing the old
                // token or event maps.
                _service = null;
                LastFetchSucceeded = false;
                _privateEventIds = new HashSet<string>();
                _eventCalendarMap.Clear();
                // Locked because fetch tasks add to this set under the same lock.
                lock (_lastFetchedCalendars) { _lastFetchedCalendars.Clear(); }
                _boundAuthDir = dir;
            }
            return _service;
        }

        /// <summary>
        /// All settings files live in the per-user auth folder, so switching users also switches
        /// the calendar selection.
        /// </summary>
        private string GetConfigPath() => Path.Combine(AuthDir, "selected_calendars.json");
        private string GetPrivateConfigPath() => Path.Combine(AuthDir, "private_calendars.json");
        private string GetRichConfigPath() => Path.Combine(AuthDir, "calendar_configs.json");
        private string GetWriteConfigPath() => Path.Combine(AuthDir, "write_calendar.txt");

        /// <summary>
        /// A missing file, a read or parse error and an empty list all return an empty list, so
        /// callers cannot tell "never configured" from "unreadable" and fall back to the legacy
        /// files in both cases.
        /// </summary>
        public List<GoogleCalendarConfig> GetCalendarConfigs()
        {
            try
            {
                string path = GetRichConfigPath();
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var configs = System.Text.Json.JsonSerializer.Deserialize<List<GoogleCalendarConfig>>(json);
                    if (configs != null && configs.Count > 0)
                        return configs;
                }
            }
            catch { }

            return new List<GoogleCalendarConfig>();
        }

        public void SaveCalendarConfigs(List<GoogleCalendarConfig> configs)
        {
            try
            {
                Directory.CreateDirectory(AuthDir);
                var options = new JsonSerializerOptions { WriteIndented = true };
                // The rich file is written first; if it throws, the catch skips the legacy files,
                // leaving them as they were.
                File.WriteAllText(GetRichConfigPath(), JsonSerializer.Serialize(configs, options));
                
                // Keep legacy sync format too
                SaveSelectedCalendars(configs.Where(c => c.IsSelected).Select(c => c.Id).ToList());
                // The legacy selected and private lists are rewritten from the same flags, so
                // GetSelectedCalendars and GetPrivateCalendars agree whichever source they end up
                // reading.
                SavePrivateCalendars(configs.Where(c => c.IsPrivate).Select(c => c.Id).ToList());
            }
            catch { }
        }

        /// <summary>
        /// Matches IDs case-insensitively; the alias "primary" resolves to the config flagged as
        /// primary when no config carries that literal ID.
        /// </summary>
        public GoogleCalendarConfig? GetCalendarConfig(string calendarId)
        {
            if (string.IsNullOrWhiteSpace(calendarId)) return null;
            var configs = GetCalendarConfigs();
            var c = configs.FirstOrDefault(x => string.Equals(x.Id, calendarId, StringComparison.OrdinalIgnoreCase));
            if (c == null && string.Equals(calendarId, "primary", StringComparison.OrdinalIgnoreCase))
                c = configs.FirstOrDefault(x => x.IsPrimary);
            return c;
        }

        /// <summary>
        /// Rebuilds the config list from Google's calendar list, carrying over user settings from
        /// the previous snapshot by ID, saves it, and repairs the stored write calendar if it is no
        /// longer usable.
        /// </summary>
        public async Task<List<GoogleCalendarConfig>> RefreshAndGetCalendarConfigsAsync()
        {
            var existing = GetCalendarConfigs();
            var legacySelected = GetSelectedCalendars();
            var legacyPrivate = GetPrivateCalendars();
            // Both flags are captured before SaveCalendarConfigs rewrites the rich file and the
            // legacy selection file further down.
            var hadRichConfig = existing.Count > 0;
            var hadLegacySelected = File.Exists(GetConfigPath());
            
            var calendars = await GetAvailableCalendarsAsync();
            // An empty list can mean failed authentication, a network error or an account with no
            // calendars; in every case the stored configs are returned unchanged.
            if (calendars.Count == 0) return existing; // Don't wipe existing configs if fetch fails

            var newConfigs = new List<GoogleCalendarConfig>();
            int colorIdx = 0;
            
            // Primary first, then owner or writer calendars, then by display name; this order
            // decides which calendars receive which fallback color and which calendar the
            // FirstOrDefault picks below choose as write calendar.
            foreach (var cal in calendars.OrderByDescending(c => c.Primary ?? false)
                                         .ThenByDescending(c => string.Equals(c.AccessRole, "owner", StringComparison.OrdinalIgnoreCase) || string.Equals(c.AccessRole, "writer", StringComparison.OrdinalIgnoreCase))
                                         .ThenBy(c => c.SummaryOverride ?? c.Summary ?? "")
                                         .ToList())
            {
                var id = cal.Id ?? "";
                if (string.IsNullOrEmpty(id)) continue;

                var oldCfg = existing.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                // The primary calendar can match an old entry stored under the literal "primary"
                // ID, so its settings survive when Google reports it under its real ID.
                if (oldCfg == null && (cal.Primary ?? false))
                    oldCfg = existing.FirstOrDefault(x => x.IsPrimary || x.Id == "primary");
                var name = !string.IsNullOrWhiteSpace(cal.SummaryOverride)
                    ? cal.SummaryOverride!
                    : (cal.Summary ?? id);
                
                // Google's color is used only when it starts with "#"; the fallback index advances
                // only when a fallback color is actually taken, so calendars with their own colors
                // do not consume palette entries.
                var color = !string.IsNullOrWhiteSpace(cal.BackgroundColor) && cal.BackgroundColor.StartsWith("#")
                    ? cal.BackgroundColor
                    : (oldCfg?.ColorHex ?? FallbackColors[colorIdx++ % FallbackColors.Length]);
                
                var isPrimary = cal.Primary ?? false;
                // A missing access role defaults to "owner" for the primary calendar and "reader"
                // for others.
                var accessRole = cal.AccessRole ?? (isPrimary ? "owner" : "reader");
                
                var cfg = new GoogleCalendarConfig
                {
                    Id = id,
                    Name = name,
                    ColorHex = color,
                    IsPrimary = isPrimary,
                    AccessRole = accessRole
                };

                // Week-number calendars are recognized by an ID containing "#weeknum" or the name
                // "Kalenderwochen"; this only keeps them from being auto-selected on first setup.
                bool nameLooksLikeWeeknum = id.Contains("#weeknum", StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(name.Trim(), "Kalenderwochen", StringComparison.OrdinalIgnoreCase);

                if (oldCfg != null)
                {
                    cfg.IsSelected = oldCfg.IsSelected;
                    cfg.IsVisibleInView = oldCfg.IsVisibleInView;
                    cfg.IsPrivate = oldCfg.IsPrivate;
                    // An empty stored BlockOnline value is refilled as "Immer" for writable
                    // calendars and "Nie" for read-only ones; any non-empty stored value is kept.
                    cfg.BlockOnline = string.IsNullOrWhiteSpace(oldCfg.BlockOnline) ? (cfg.IsWritable ? "Immer" : "Nie") : oldCfg.BlockOnline;
                    cfg.DefaultRoomId = oldCfg.DefaultRoomId ?? string.Empty;
                    cfg.DefaultOwnerUserId = oldCfg.DefaultOwnerUserId ?? string.Empty;
                }
                else
                {
                    // First snapshot only — match GetSelectedCalendars() legacy (primary / legacy list).
                    var newlyInLegacy = legacySelected.Contains(id)
                        || (isPrimary && legacySelected.Contains("primary"));
                    // If a legacy selection file existed, new calendars are selected exactly when
                    // that list names them, with "primary" matching the primary calendar.
                    // Otherwise primary and writable calendars are auto-selected unless they look
                    // like week numbers. Example: on a fresh setup the primary is selected and a
                    // read-only shared calendar is not.
                    cfg.IsSelected = hadLegacySelected
                        ? newlyInLegacy
                        : (!nameLooksLikeWeeknum && (isPrimary || cfg.IsWritable));
                    cfg.IsVisibleInView = true;
                    cfg.IsPrivate = legacyPrivate.Contains(id);
                    cfg.BlockOnline = cfg.IsWritable ? "Immer" : "Nie";
                    cfg.DefaultRoomId = string.Empty;
                    cfg.DefaultOwnerUserId = string.Empty;
                }

                if (!cfg.IsWritable && !hadRichConfig)
                {
                    cfg.BlockOnline = "Nie";
                }

                newConfigs.Add(cfg);
            }

            // Saving also rewrites the legacy selected and private lists from these flags.
            SaveCalendarConfigs(newConfigs);

            // If the stored write calendar is missing or read-only,
            // pick the most sensible writable calendar instead.
            var currentWrite = GetWriteCalendar();
            var current = newConfigs.FirstOrDefault(c => string.Equals(c.Id, currentWrite, StringComparison.OrdinalIgnoreCase));
            // Preference order: a writable, selected calendar whose name contains "Praxis", then
            // the writable primary, then any writable selected calendar, then any writable one; if
            // none is writable the stored value is left as it is.
            if (current == null || !current.IsWritable)
            {
                var best = newConfigs.FirstOrDefault(c => c.IsWritable && c.IsSelected && c.Name.Contains("Praxis", StringComparison.OrdinalIgnoreCase))
                            ?? newConfigs.FirstOrDefault(c => c.IsPrimary && c.IsWritable)
                            ?? newConfigs.FirstOrDefault(c => c.IsWritable && c.IsSelected)
                            ?? newConfigs.FirstOrDefault(c => c.IsWritable);
                if (best != null)
                    SaveWriteCalendar(best.Id);
            }

            return newConfigs;
        }

        /// <summary>
        /// Uses the rich config's selected IDs when at least one is selected; a rich config with
        /// nothing selected falls through to the legacy file and finally to ["primary"], so the
        /// result is never empty.
        /// </summary>
        public List<string> GetSelectedCalendars()
        {
            try
            {
                var rich = GetCalendarConfigs();
                if (rich.Count > 0)
                {
                    var selectedIds = rich.Where(c => c.IsSelected).Select(c => c.Id).ToList();
                    if (selectedIds.Count > 0)
                        return selectedIds;
                }

                var path = GetConfigPath();
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var list = JsonSerializer.Deserialize<List<string>>(json);
                    if (list != null && list.Count > 0) return list;
                }
            }
            catch { }
            return new List<string> { "primary" };
        }

        public void SaveSelectedCalendars(List<string> calendarIds)
        {
            try
            {
                Directory.CreateDirectory(AuthDir);
                var json = JsonSerializer.Serialize(calendarIds);
                File.WriteAllText(GetConfigPath(), json);
            }
            catch { }
        }

        /// <summary>
        /// Gibt die Liste der Kalender-IDs zurück die als privat markiert sind.
        /// Private Kalender zeigen in der Tagesansicht nur einen generischen "Besetzt"-Block.
        /// </summary>
        public List<string> GetPrivateCalendars()
        {
            try
            {
                // Once a rich config exists its flags are authoritative even when no calendar is
                // private, unlike GetSelectedCalendars, which falls through on an empty selection.
                var rich = GetCalendarConfigs();
                if (rich.Count > 0)
                {
                    return rich.Where(c => c.IsPrivate).Select(c => c.Id).ToList();
                }
                var path = GetPrivateConfigPath();
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var list = JsonSerializer.Deserialize<List<string>>(json);
                    // A legacy list that parses as empty is returned as is.
                    if (list != null) return list;
                }
            }
            catch { }
            return new List<string>();
        }

        /// <summary>
        /// Speichert die Liste der als privat markierten Kalender-IDs.
        /// </summary>
        public void SavePrivateCalendars(List<string> calendarIds)
        {
            try
            {
                Directory.CreateDirectory(AuthDir);
                var json = JsonSerializer.Serialize(calendarIds);
                File.WriteAllText(GetPrivateConfigPath(), json);
            }
            catch { }
        }

        /// <summary>
        /// Prüft ob ein Termin aus einem privaten Kalender stammt.
        /// </summary>
        public bool IsEventFromPrivateCalendar(string? eventId)
        {
            // Reflects only the most recent completed fetch round, because the set is replaced at
            // the end of each GetUpcomingEventsAsync call.
            return !string.IsNullOrEmpty(eventId) && _privateEventIds.Contains(eventId);
        }

        /// <summary>
        /// Gibt die Kalender-ID zurück unter der ein Termin gespeichert ist.
        /// </summary>
        public string GetEventCalendarId(string? eventId)
        {
            if (string.IsNullOrEmpty(eventId)) return string.Empty;
            // Unknown or empty IDs give an empty string rather than a default calendar.
            return _eventCalendarMap.TryGetValue(eventId, out var calId) ? calId : string.Empty;
        }

        public string GetWriteCalendar()
        {
            // Configs are loaded before the file read so that a stored ID known to be read-only
            // can be rejected.
            var configs = GetCalendarConfigs();
            try
            {
                var path = GetWriteConfigPath();
                if (File.Exists(path))
                {
                    string id = File.ReadAllText(path).Trim();
                    // Week-number, holiday and ID-ending-in-@group.v.calendar.google.com calendars
                    // are never accepted as write targets from the stored file.
                    bool isPseudo = id.Contains("#weeknum", StringComparison.OrdinalIgnoreCase) ||
                                    id.Contains("#holiday", StringComparison.OrdinalIgnoreCase) ||
                                    id.EndsWith("@group.v.calendar.google.com", StringComparison.OrdinalIgnoreCase);
                    if (!string.IsNullOrEmpty(id) && !isPseudo)
                    {
                        var c = configs.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                        // A stored ID is returned when it is absent from the configs, such as
                        // before the first refresh, or when its config is writable; a known
                        // read-only ID falls through to the picks below.
                        if (c == null || c.IsWritable) return id;
                    }
                }
            }
            catch { }
            if (configs.Count > 0)
            {
                // Same preference order as in RefreshAndGetCalendarConfigsAsync, so both places
                // settle on the same calendar for the same configs.
                var best = configs.FirstOrDefault(c => c.IsWritable && c.IsSelected && c.Name.Contains("Praxis", StringComparison.OrdinalIgnoreCase))
                            ?? configs.FirstOrDefault(c => c.IsPrimary && c.IsWritable)
                            ?? configs.FirstOrDefault(c => c.IsWritable && c.IsSelected)
                            ?? configs.FirstOrDefault(c => c.IsWritable);
                if (best != null)
                    return best.Id;
            }

            // Last resort without any writable config: the first selected ID that is not a pseudo
            // calendar; if filtering removes them all, "primary" is returned.
            var ids = GetSelectedCalendars().Where(id =>
            {
                bool isPseudo = id.Contains("#weeknum", StringComparison.OrdinalIgnoreCase) ||
                                id.Contains("#holiday", StringComparison.OrdinalIgnoreCase) ||
                                id.EndsWith("@group.v.calendar.google.com", StringComparison.OrdinalIgnoreCase);
                return !isPseudo;
            }).ToList();
            
            if (ids.Count == 0)
                return "primary";
            
            return ids[0];
        }


        /// <summary>
        /// Overwrites the whole file with the bare ID; GetWriteCalendar trims it when reading it
        /// back.
        /// </summary>
        public void SaveWriteCalendar(string calendarId)
        {
            try
            {
                Directory.CreateDirectory(AuthDir);
                File.WriteAllText(GetWriteConfigPath(), calendarId);
            }
            catch { }
        }

        /// <summary>
        /// Authenticates on demand, which may open the browser; any failure yields an empty list,
        /// which RefreshAndGetCalendarConfigsAsync treats as "keep the existing configs".
        /// </summary>
        public async Task<List<CalendarListEntry>> GetAvailableCalendarsAsync()
        {
            var svc = GetCurrentService();
            if (svc == null)
            {
                bool ok = await AuthenticateAsync();
                // Checks the field, not the local, because AuthenticateAsync stores the new
                // service in _service.
                if (!ok || _service == null) return new List<CalendarListEntry>();
            }

            try
            {
                var request = _service!.CalendarList.List();
                var res = await request.ExecuteAsync();
                return res.Items != null ? new List<CalendarListEntry>(res.Items) : new List<CalendarListEntry>();
            }
            catch (Exception)
            {
                return new List<CalendarListEntry>();
            }
        }

        public async Task<bool> AuthenticateAsync()
        {
            // Note: In WPF Desktop, Web Auth opens the default browser.
            try {
                var secrets = new ClientSecrets {
                    ClientId = ClientId,
                    ClientSecret = ClientSecret
                };

                // The data store is rooted in the current user's auth folder, so each user keeps
                // separate tokens, and "user" is the key under which the broker stores them inside
                // that folder.
                var dataStore = new DpapiGoogleDataStore(AuthDir);
                var cred = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    secrets,
                    Scopes,
                    "user",
                    CancellationToken.None,
                    dataStore);

                _service = new CalendarService(new BaseClientService.Initializer
                {
                    HttpClientInitializer = cred,
                    ApplicationName = "SolreTo Praxismanager"
                });
                // Binding the folder here keeps the next GetCurrentService call from discarding
                // the new service, as long as the user does not change.
                _boundAuthDir = AuthDir;

                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>True when the last fetch round succeeded for every requested calendar.</summary>
        public bool LastFetchSucceeded { get; private set; }

        /// <summary>
        /// Fetches every selected calendar, plus the write calendar when allowed, in parallel for
        /// the given range, merges the results, drops cancelled duplicates of active events and
        /// sorts by start; side effects are the event-to-calendar map, the private ID set, the
        /// fetched-calendar set and LastFetchSucceeded.
        /// </summary>
        public async Task<List<Event>> GetUpcomingEventsAsync(DateTime? from = null, DateTime? to = null)
        {
            // Lazy-Auth: if token was deleted (logout), re-authenticate automatically
            if (GetCurrentService() == null)
            {
                bool ok = await AuthenticateAsync();
                if (!ok || _service == null) return new List<Event>();
            }

            // Make sure calendar configs exist before the first fetch.
            if (GetCalendarConfigs().Count == 0)
            {
                // Failures here are ignored; the fetch then runs on the legacy or default
                // selection.
                try { await RefreshAndGetCalendarConfigsAsync(); } catch { }
            }

            var privateCals = new HashSet<string>(GetPrivateCalendars(), StringComparer.OrdinalIgnoreCase);
            // Reset before any task starts, so anything reading the flag during the round sees
            // false.
            LastFetchSucceeded = false; // reset before each fetch round
            lock (_lastFetchedCalendars) { _lastFetchedCalendars.Clear(); }
            // Shared error counter for this fetch round (thread-safe via Interlocked)
            int fetchErrorCount = 0;
            var privateIds = new ConcurrentBag<string>();

            var selected = GetSelectedCalendars();
            var writeCal = GetWriteCalendar();

            // Ensure writeCal is included in the fetch list, so events created there
            // also appear in the upcoming events list.
            if (!string.IsNullOrEmpty(writeCal) && !selected.Contains(writeCal, StringComparer.OrdinalIgnoreCase))
            {
                var allConfigs = GetCalendarConfigs();
                var writeCfg = allConfigs.FirstOrDefault(c => string.Equals(c.Id, writeCal, StringComparison.OrdinalIgnoreCase));
                // Only inject if writeCal has a selected config entry or no configs exist yet (legacy mode).
                if (allConfigs.Count == 0 || (writeCfg != null && writeCfg.IsSelected))
                    selected.Add(writeCal);
            }

            // BATCH FETCH: Parallel requests for all calendars.
            // Deduplicate in case a calendar appears in both `selected` and `writeCal` lists.
            var results = await Task.WhenAll(selected.Distinct(StringComparer.OrdinalIgnoreCase).Select(async calendarId =>
            {
                try
                {
                    var request = _service!.Events.List(calendarId);
                    // Defaults to the window from today at midnight to three months later, in
                    // local time.
                    request.TimeMinDateTimeOffset = from ?? DateTime.Today;
                    request.TimeMaxDateTimeOffset = to ?? DateTime.Today.AddMonths(3);
                    // With ShowDeleted, cancelled items come back with status "cancelled"; they
                    // are mapped below and partly removed after the merge.
                    request.ShowDeleted = true; // Needed to hide cancelled events from UI
                    // Recurring series are expanded into separate instances, each with its own ID,
                    // which is what the map and private set are keyed by.
                    request.SingleEvents = true;
                    request.MaxResults = 2500;
                    // The final order comes from the sort after merging, so this only decides
                    // which events land in which page when the page cap is hit.
                    request.OrderBy = EventsResource.ListRequest.OrderByEnum.Updated;

                    var events = await request.ExecuteAsync();
                    var allCalItems = events.Items != null ? new List<Event>(events.Items) : new List<Event>();

                    // Pagination safety: Google caps one response at 2500 items but will set NextPageToken if more exist.
                    // We page up to 10 * 2500 = 25k events per calendar to protect against infinite loops.
                    var pageToken = events.NextPageToken;
                    int pageCount  = 1;
                    // The same request object is reused with the next page token, and at most ten
                    // pages are read per calendar; events beyond that are not returned.
                    while (!string.IsNullOrEmpty(pageToken) && pageCount < 10)
                    {
                        request.PageToken = pageToken;
                        var nextPage = await request.ExecuteAsync();
                        if (nextPage.Items != null && nextPage.Items.Count > 0)
                            allCalItems.AddRange(nextPage.Items);
                        pageToken = nextPage.NextPageToken;
                        pageCount++;
                    }
                    events.Items = allCalItems;

                    // NUR nach erfolgreichem Fetch: Kalender als "abgerufen" markieren.
                    lock (_lastFetchedCalendars) { _lastFetchedCalendars.Add(calendarId); }

                    // Tag events with calendar ID for move support
                    if (events.Items != null)
                    {
                        bool isPrivate = privateCals.Contains(calendarId);
                        foreach (var ev in events.Items)
                        {
                            if (!string.IsNullOrEmpty(ev.Id))
                            {
                                // Example: an event moved from calendar A to B comes back
                                // cancelled in A and active in B. If B is processed first, the
                                // cancelled copy in A does not overwrite the map; if A comes
                                // first, the active copy in B overwrites it afterwards.
                                bool isCancelled = string.Equals(ev.Status, "cancelled", StringComparison.OrdinalIgnoreCase);
                                // Never let a later calendar poll steal the last known
                                // home calendar for a cancelled occurrence.
                                if (!isCancelled || !_eventCalendarMap.ContainsKey(ev.Id))
                                    _eventCalendarMap[ev.Id] = calendarId;
                                if (isPrivate && !isCancelled)
                                    privateIds.Add(ev.Id);
                            }
                        }
                        return (IList<Event>)events.Items;
                    }
                }
                catch (Exception ex)
                {
                    // Interlocked because the tasks can finish concurrently on different threads.
                    System.Threading.Interlocked.Increment(ref fetchErrorCount);
                    Debug.WriteLine($"Error fetching calendar {calendarId}: {ex}");
                }
                // Failed calendars contribute no events instead of failing the whole round.
                return Array.Empty<Event>();
            }).ToArray());

            // Ein Fehler während des Polls darf nicht als "alle Ereignisse in diesem Kalender weg"
            // interpretiert werden; Aufrufer prüfen das über `LastFetchSucceeded` bzw. `WasCalendarFetched`.
            LastFetchSucceeded = fetchErrorCount == 0 && _lastFetchedCalendars.Count > 0;

            var allEvents = results.SelectMany(x => x).ToList();

            // Abgesagte Einträge entfernen, deren ID zugleich als aktiver Termin vorliegt.
            var activeEventIds = new HashSet<string>(
                allEvents.Where(e => !string.IsNullOrEmpty(e.Id)
                                     && !string.Equals(e.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                    .Select(e => e.Id!),
                StringComparer.Ordinal);
            // Example: ID X is cancelled in A and confirmed in B, so only the confirmed copy
            // stays; a cancelled X with no active copy remains in the result, so callers can see
            // the cancellation.
            allEvents.RemoveAll(e =>
                !string.IsNullOrEmpty(e.Id)
                && string.Equals(e.Status, "cancelled", StringComparison.OrdinalIgnoreCase)
                && activeEventIds.Contains(e.Id!));

            // Sort by start time
            allEvents.Sort((a, b) => EventSortKey(a).CompareTo(EventSortKey(b)));

            // Single atomic write, so readers never see an empty or partial set.
            _privateEventIds = new HashSet<string>(privateIds);

            // The list contains cancelled events without an active copy, so callers filtering by
            // status still see them.
            return allEvents;
        }
        /// <summary>
        /// Creates the event in the given calendar, or in the resolved write calendar when none is
        /// given, with Europe/Berlin as the time zone; returns the new ID, or an empty string on
        /// failed authentication or any API error.
        /// </summary>
        public async Task<string> CreateBlockedEventAsync(DateTime start, DateTime end, string summary = "Praxis-Termin (Blockiert)", string description = "", string? targetCalendarId = null)
        {
            if (GetCurrentService() == null)
            {
                bool ok = await AuthenticateAsync();
                if (!ok || _service == null) return string.Empty;
            }

            try
            {
                var writeCalendarId = !string.IsNullOrWhiteSpace(targetCalendarId)
                    ? targetCalendarId!
                    : GetWriteCalendar();
                var ev = new Event
                {
                    Summary = summary,
                    Description = description,
                    Start = new EventDateTime { DateTimeDateTimeOffset = start, TimeZone  = "Europe/Berlin" },
                    End   = new EventDateTime { DateTimeDateTimeOffset = end,   TimeZone  = "Europe/Berlin" }
                };
                // Color codes mapping for Google Calendar API v3 (11 is tomato/red)
                if (summary != null && (summary.Contains("Blockiert", StringComparison.OrdinalIgnoreCase) || summary.StartsWith("Praxis:", StringComparison.OrdinalIgnoreCase)))
                {
                    // Only summaries containing "Blockiert" or starting with "Praxis:" get the
                    // color; other events keep the calendar's default.
                    ev.ColorId = "11";
                }

                var created = await _service!.Events.Insert(ev, writeCalendarId).ExecuteAsync();
                // Records the home calendar right away, so an update or delete before the next
                // fetch tries the right calendar first.
                if (!string.IsNullOrEmpty(created?.Id))
                    _eventCalendarMap[created.Id] = writeCalendarId;
                return created?.Id ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Treats the literal "primary" and the primary config's ID as the same calendar; a blank
        /// argument on either side is never equal.
        /// </summary>
        private bool IsSameCalendar(string? calA, string? calB)
        {
            if (string.IsNullOrWhiteSpace(calA) || string.IsNullOrWhiteSpace(calB)) return false;
            if (string.Equals(calA, calB, StringComparison.OrdinalIgnoreCase)) return true;
            var primaryId = GetCalendarConfigs().FirstOrDefault(c => c.IsPrimary)?.Id;
            if (!string.IsNullOrEmpty(primaryId))
            {
                bool aIsPrim = string.Equals(calA, "primary", StringComparison.OrdinalIgnoreCase) || string.Equals(calA, primaryId, StringComparison.OrdinalIgnoreCase);
                bool bIsPrim = string.Equals(calB, "primary", StringComparison.OrdinalIgnoreCase) || string.Equals(calB, primaryId, StringComparison.OrdinalIgnoreCase);
                if (aIsPrim && bIsPrim) return true;
            }
            return false;
        }

        /// <summary>
        /// Searches candidate calendars in this order without duplicates: the mapped home calendar,
        /// the requested target, the selected calendars and the write calendar. The first calendar
        /// that returns a non-cancelled copy is updated, then the event is moved when a different
        /// target is requested.
        /// </summary>
        public async Task UpdateEventAsync(string eventId, DateTime start, DateTime end, string summary, string description, string? targetCalendarId = null)
        {
            if (string.IsNullOrWhiteSpace(eventId)) return;
            if (GetCurrentService() == null)
            {
                bool ok = await AuthenticateAsync();
                if (!ok || _service == null) return;
            }

            var searchList = new List<string>();
            if (_eventCalendarMap.TryGetValue(eventId, out var mappedCal))
            {
                if (!searchList.Contains(mappedCal, StringComparer.OrdinalIgnoreCase))
                    searchList.Add(mappedCal);
            }
            if (!string.IsNullOrWhiteSpace(targetCalendarId))
            {
                if (!searchList.Contains(targetCalendarId, StringComparer.OrdinalIgnoreCase))
                    searchList.Add(targetCalendarId);
            }
            
            foreach (var cal in GetSelectedCalendars())
            {
                if (!searchList.Contains(cal, StringComparer.OrdinalIgnoreCase))
                    searchList.Add(cal);
            }
            
            var writeCal = GetWriteCalendar();
            if (!searchList.Contains(writeCal, StringComparer.OrdinalIgnoreCase))
            {
                searchList.Add(writeCal);
            }
            
            Exception? lastEx = null;
            foreach (var calendarId in searchList)
            {
                try
                {
                    // A Get failure (for example not found in this calendar) is remembered and the
                    // search continues with the next candidate.
                    var ev = await _service!.Events.Get(calendarId, eventId).ExecuteAsync();
                    // A cancelled copy is skipped, so the search continues to a calendar that
                    // holds the live event.
                    if (ev != null && !string.Equals(ev.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                    {
                        // Start and End are replaced whole, so an all-day event becomes a timed
                        // event in the Europe/Berlin zone.
                        ev.Start = new EventDateTime { DateTimeDateTimeOffset = start, TimeZone = "Europe/Berlin" };
                        ev.End = new EventDateTime { DateTimeDateTimeOffset = end, TimeZone = "Europe/Berlin" };
                        ev.Summary = summary;
                        ev.Description = description;
                        await _service!.Events.Update(ev, calendarId, eventId).ExecuteAsync();
                        _eventCalendarMap[eventId] = calendarId;

                        // The move is skipped when source and target are the same calendar,
                        // including the primary alias, or when the target equals the organizer's
                        // email; a failed move is ignored, leaving the updated event in its source
                        // calendar with the map pointing there.
                        if (!string.IsNullOrWhiteSpace(targetCalendarId) && !IsSameCalendar(calendarId, targetCalendarId))
                        {
                            if (!string.Equals(ev.Organizer?.Email, targetCalendarId, StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    await _service!.Events.Move(calendarId, eventId, targetCalendarId).ExecuteAsync();
                                    _eventCalendarMap[eventId] = targetCalendarId;
                                }
                                catch { }
                            }
                        }
                        // Stops after the first successful update; later candidates are not
                        // touched.
                        return;
                    }
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                }
            }
            
            // Only an exception is logged; if no candidate held a live copy and none threw, the
            // method returns silently.
            if (lastEx != null)
            {
                Debug.WriteLine($"UpdateEventAsync failed for {eventId}: {lastEx.Message}");
            }
        }

        /// <summary>
        /// Tries the mapped calendar first, then the selected calendars and the write calendar, and
        /// stops at the first delete call that does not throw; every failure is ignored and the map
        /// entry is kept.
        /// </summary>
        public async Task DeleteEventAsync(string eventId)
        {
            if (string.IsNullOrWhiteSpace(eventId)) return;
            if (GetCurrentService() == null)
            {
                bool ok = await AuthenticateAsync();
                if (!ok || _service == null) return;
            }

            var searchList = new List<string>();
            
            if (_eventCalendarMap.TryGetValue(eventId, out var mappedCal))
            {
                searchList.Add(mappedCal);
            }
            
            foreach (var cal in GetSelectedCalendars())
            {
                if (!searchList.Contains(cal, StringComparer.OrdinalIgnoreCase))
                    searchList.Add(cal);
            }
            
            var writeCal = GetWriteCalendar();
            if (!searchList.Contains(writeCal, StringComparer.OrdinalIgnoreCase))
            {
                searchList.Add(writeCal);
            }
            
            foreach (var calendarId in searchList)
            {
                try
                {
                    await _service!.Events.Delete(calendarId, eventId).ExecuteAsync();
                    return;
                }
                catch { }
            }
        }

        /// <summary>Decrypts token.json. Plain-text files are migrated to the protected format. Mirrors <see cref="DpapiGoogleDataStore"/> read rules.</summary>
        public static string? ReadProtectedTokenJson(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return null;

                var text = File.ReadAllText(filePath);
                if (string.IsNullOrWhiteSpace(text))
                    return null;

                // Text with the "DPAPI1:" prefix is base64 of the protected bytes; a bad base64
                // string or a payload protected for another Windows account throws and ends in the
                // outer catch with null.
                if (text.StartsWith("DPAPI1:", StringComparison.Ordinal))
                {
                    var b64 = text["DPAPI1:".Length..];
                    var protectedPayload = Convert.FromBase64String(b64);
                    // CurrentUser scope means only the same Windows account can decrypt the token.
                    var plain = ProtectedData.Unprotect(protectedPayload, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain);
                }

                // Text without the prefix is treated as plain JSON: the file is rewritten in the
                // protected form, and the original text is returned even when that rewrite fails.
                try
                {
                    var plain = Encoding.UTF8.GetBytes(text);
                    var protectedPayload = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                    File.WriteAllText(filePath, "DPAPI1:" + Convert.ToBase64String(protectedPayload));
                }
                catch
                {
                    // best-effort migration
                }

                return text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Timed events sort by their start offset; all-day events parse their date string with the
        /// local offset, which puts them at midnight before timed events of the same day; events
        /// with no start or an unparsable date sort last.
        /// </summary>
        internal static DateTimeOffset EventSortKey(Event ev)
        {
            if (ev.Start == null) return DateTimeOffset.MaxValue;
            if (ev.Start.DateTimeDateTimeOffset.HasValue) return ev.Start.DateTimeDateTimeOffset.Value;
            if (!string.IsNullOrEmpty(ev.Start.Date) && DateTimeOffset.TryParse(ev.Start.Date, out var parsed))
                return parsed;
            return DateTimeOffset.MaxValue;
        }
    }
}
