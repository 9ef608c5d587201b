/*
 * Keeps per-user calendar view choices in a lazily loaded, case-insensitive dictionary that
 * mirrors a JSON file. Every read and save takes the shared lock. On first use the map is loaded
 * from the file. A save changes the cached entry in place and writes the whole map back, but only
 * when a value really changed. Read and write errors are caught and ignored, so a missing or
 * unreadable file gives an empty map and default preferences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using PraxismanagerV2.Core;

namespace PraxismanagerV2.Helpers
{
    /// <summary>
    /// Persistiert die zuletzt gewaehlte Ansicht der Termin-Maske pro Benutzer:
    /// oberste Ansicht (Woche/Monat/Liste/Raeume) sowie bei
    /// Raeume die Unteransicht (Woche/Tag) und Gruppierung (Raeume/Nutzer).
    /// Speicherung in %APPDATA%\PraxismanagerV2\calendar_view_prefs.json,
    /// Schluessel = aktueller angemeldeter Benutzer (AppSession).
    /// </summary>
    public sealed class CalendarUserViewPref
    {
        public string MainTab { get; set; } = "week"; // "week" | "month" | "list" | "rooms"
        public bool RoomsWeekMode { get; set; } = false;
        public bool RoomsGroupByUsers { get; set; } = false;
    }

    public static class CalendarViewPrefsHelper
    {
        /// <summary>
        /// Serializes all access to _cache and to the file writes made by the public get and save
        /// methods.
        /// </summary>
        private static readonly object SyncLock = new object();
        private static Dictionary<string, CalendarUserViewPref>? _cache;

        private static string PrefsFilePath
        {
            get
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "PraxismanagerV2", "calendar_view_prefs.json");
            }
        }

        public static string GetCurrentUserKey()
        {
            // Only when IsUltra is set and the user has a non-blank id do preferences become per
            // user; in all other cases every user shares the "__DEFAULT__" entry.
            if (AppSession.IsUltra && AppSession.CurrentUser != null
                && !string.IsNullOrWhiteSpace(AppSession.CurrentUser.Id))
            {
                return AppSession.CurrentUser.Id.Trim();
            }
            return "__DEFAULT__";
        }

        private static Dictionary<string, CalendarUserViewPref> EnsureLoaded()
        {
            // Once set, the cache is reused for the rest of the process, so the file is never read
            // again.
            if (_cache != null) return _cache;
            try
            {
                var path = PrefsFilePath;
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var map = JsonSerializer.Deserialize<Dictionary<string, CalendarUserViewPref>>(
                        json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (map != null)
                    {
                        // The deserialized dictionary is rebuilt with OrdinalIgnoreCase so that
                        // keys "ABC" and "abc" hit the same entry; two stored keys that differ
                        // only in case make this constructor throw, which lands in the catch and
                        // yields an empty map.
                        _cache = new Dictionary<string, CalendarUserViewPref>(
                            map,
                            StringComparer.OrdinalIgnoreCase);
                        return _cache;
                    }
                }
            }
            catch
            {
            }

            _cache = new Dictionary<string, CalendarUserViewPref>(StringComparer.OrdinalIgnoreCase);
            return _cache;
        }

        private static void PersistInternal()
        {
            if (_cache == null) return;
            try
            {
                var path = PrefsFilePath;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
                SafeFile.WriteAllText(path, json);
            }
            catch
            {
            }
        }

        public static CalendarUserViewPref GetForCurrentUser()
        {
            lock (SyncLock)
            {
                var map = EnsureLoaded();
                var key = GetCurrentUserKey();
                if (map.TryGetValue(key, out var pref) && pref != null)
                {
                    // A copy is returned so the caller cannot change the cached entry; a blank
                    // MainTab falls back to "week", while any other stored string passes through
                    // unchecked.
                    return new CalendarUserViewPref
                    {
                        MainTab = string.IsNullOrWhiteSpace(pref.MainTab) ? "week" : pref.MainTab,
                        RoomsWeekMode = pref.RoomsWeekMode,
                        RoomsGroupByUsers = pref.RoomsGroupByUsers
                    };
                }
                return new CalendarUserViewPref();
            }
        }

        public static void SaveMainTab(string? tabKey)
        {
            if (string.IsNullOrWhiteSpace(tabKey)) return;
            // For example " Rooms " becomes "rooms"; anything other than the four known tabs is
            // dropped without saving.
            var normalized = tabKey.Trim().ToLowerInvariant();
            if (normalized != "week" && normalized != "month" && normalized != "list" && normalized != "rooms")
                return;

            lock (SyncLock)
            {
                var map = EnsureLoaded();
                var key = GetCurrentUserKey();
                if (!map.TryGetValue(key, out var pref) || pref == null)
                {
                    pref = new CalendarUserViewPref();
                    map[key] = pref;
                }
                // A first call with "week" creates a default entry in memory but returns here
                // without writing the file.
                if (string.Equals(pref.MainTab, normalized, StringComparison.OrdinalIgnoreCase))
                    return;
                pref.MainTab = normalized;
                PersistInternal();
            }
        }

        public static void SaveRoomsSubView(bool weekMode, bool groupByUsers)
        {
            lock (SyncLock)
            {
                var map = EnsureLoaded();
                var key = GetCurrentUserKey();
                if (!map.TryGetValue(key, out var pref) || pref == null)
                {
                    pref = new CalendarUserViewPref();
                    map[key] = pref;
                }
                // As with the main tab, an unchanged pair skips the write even when the entry was
                // just created.
                if (pref.RoomsWeekMode == weekMode && pref.RoomsGroupByUsers == groupByUsers)
                    return;
                pref.RoomsWeekMode = weekMode;
                pref.RoomsGroupByUsers = groupByUsers;
                PersistInternal();
            }
        }
    }
}
