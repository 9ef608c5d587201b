/*
 * Keeps notification read flags, a capped notification history and per-user chat read times in one
 * JSON file under the user's application data folder. All of it lives in one cached State object
 * that Get loads on first use. Public methods hold the shared lock while using it, and the ones
 * that change it call Save, which writes the whole object back. Load and save errors are
 * swallowed, so an unreadable file gives an empty state, and the next save writes that state over
 * the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PraxismanagerV2.ViewModels;

namespace PraxismanagerV2.Core
{
    /// <summary>
    /// Persistiert den Lesestatus von Benachrichtigungen und Chats sitzungsübergreifend
    /// (JSON in %AppData%), damit nach einem Neustart weder der rote Dot noch der
    /// Glocken-Verlauf verloren gehen.
    /// </summary>
    public static class NotificationStateStore
    {
        /// <summary>
        /// Guards _state. Get and Save take no lock themselves, so call them only while holding
        /// this one.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Applied both when the history is saved and when it is returned.
        /// </summary>
        public const int MaxHistoryCount = 20;

        private class State
        {
            public List<string> SeenKeys { get; set; } = new List<string>();
            public List<NotificationItem> History { get; set; } = new List<NotificationItem>();
            public Dictionary<string, DateTime> ChatSeen { get; set; } = new Dictionary<string, DateTime>();
            public DateTime? ChatDefaultSeen { get; set; }
        }

        /// <summary>
        /// Null until the first Get. After that the same object is reused for the rest of the
        /// process.
        /// </summary>
        private static State? _state; private static string? _loadedFor;

        /// <summary>
        /// Creates the folder on every call, which does nothing if it already exists.
        /// </summary>
        private static string FilePath()

        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PraxismanagerV2");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "notification_state.json");
        }

        /// <summary>
        /// Prefixes the current user's Id, or "-" when there is no user, so chat read times are
        /// kept per user. For example, user "u1" and conversation "c7" give "u1|c7".
        /// </summary>
        private static string ChatKey(string conversationKey) => (AppSession.CurrentUser?.Id ?? "-") + "|" + conversationKey;

        private static State Get()
        {
            // A missing file, a file holding JSON null, or any read or parse exception all leave
            // an empty State.
            if (_state != null) return _state;
            try
            {
                var p = FilePath();
                _state = File.Exists(p) ? JsonSerializer.Deserialize<State>(File.ReadAllText(p)) ?? new State() : new State();
            }
            catch { _state = new State(); }
            _loadedFor = "global";
            return _state;
        }

        private static void Save()
        {
            // Above 800 seen keys, only the last 500 (the most recently appended) are kept, so 801
            // keys lose their first 301. History is cut to its first MaxHistoryCount entries,
            // which SaveRecentNotifications stores newest first.
            try
            {
                if (_state == null) return;
                // Deckel: nie unbegrenzt wachsen lassen
                if (_state.SeenKeys.Count > 800)
                    _state.SeenKeys = _state.SeenKeys.Skip(_state.SeenKeys.Count - 500).ToList();
                if (_state.History != null && _state.History.Count > MaxHistoryCount)
                    _state.History = _state.History.Take(MaxHistoryCount).ToList();
                // Failures are ignored, so the in-memory state can differ from the file until a
                // later save succeeds.
                File.WriteAllText(FilePath(), JsonSerializer.Serialize(_state));
            }
            catch { }
        }

        public static bool IsSeen(string key)
        {
            // A null or empty key is never reported as seen.
            if (string.IsNullOrEmpty(key)) return false;
            lock (_lock) return Get().SeenKeys.Contains(key);
        }

        public static void MarkSeen(IEnumerable<string> keys)
        {
            lock (_lock)
            {
                var st = Get(); var changed = false;
                // Drops null keys, empty keys and duplicates. New keys are appended at the end,
                // which is the part Save keeps when trimming.
                var keySet = new HashSet<string>(keys.Where(k => !string.IsNullOrEmpty(k)));
                foreach (var k in keySet)
                    if (!st.SeenKeys.Contains(k)) { st.SeenKeys.Add(k); changed = true; }
                // Verlaufs-Einträge im Store mitziehen
                if (st.History != null) foreach (var h in st.History.Where(h => keySet.Contains(h.Key) && !h.IsRead))
                        { h.IsRead = true; changed = true; }
                // Writes only when a key was added or a history item was flagged read.
                if (changed) Save();
            }
        }

        public static List<NotificationItem> GetRecentNotifications()
        {
            lock (_lock)
            {
                var st = Get();
                if (st.History == null || st.History.Count == 0) return new List<NotificationItem>();
                // Syncs IsRead from SeenKeys on the stored items themselves, without saving. The
                // returned list holds those same objects, so changes callers make to them also
                // change the store.
                foreach (var item in st.History)
                    if (st.SeenKeys.Contains(item.Key)) item.IsRead = true;
                // Keeps the first item for each Key, sorts by newest Timestamp and caps at
                // MaxHistoryCount.
                return st.History.GroupBy(x => x.Key).Select(g => g.First()).OrderByDescending(x => x.Timestamp).Take(MaxHistoryCount).ToList();
            }
        }

        public static void SaveRecentNotifications(IEnumerable<NotificationItem> items)
        {
            if (items == null) return;
            lock (_lock)
            {
                // Replaces the whole history. Null items are dropped, the first item per Key in
                // input order is kept, and the result is sorted newest first and capped.
                Get().History = items.Where(x => x != null)
                    .GroupBy(x => x.Key).Select(g => g.First())
                    .OrderByDescending(x => x.Timestamp).Take(MaxHistoryCount).ToList();
                Save();
            }
        }

        public static void ClearHistory()
        {
            lock (_lock)
            {
                var st = Get();
                if (st.History != null)
                {
                    // Keys of cleared items become seen, so IsSeen still reports them as read
                    // after the history is gone. Save runs even when nothing changed.
                    foreach (var item in st.History.Where(x => !string.IsNullOrEmpty(x.Key)))
                        if (!st.SeenKeys.Contains(item.Key)) st.SeenKeys.Add(item.Key);
                    st.History.Clear();
                }
                Save();
            }
        }

        public static DateTime? GetChatSeen(string conversationKey)
        {
            lock (_lock)
            {
                var st = Get();
                // Returns the later of the conversation's own time and the user's default "*"
                // time. For example, own 10:00 and default 12:00 give 12:00, so a newer default
                // covers every conversation. Returns null if neither exists.
                var hasChat = st.ChatSeen.TryGetValue(ChatKey(conversationKey), out var ts);
                var hasDef = st.ChatSeen.TryGetValue(ChatKey("*"), out var def);
                if (hasChat && hasDef) return ts > def ? ts : def;
                if (hasChat) return ts;
                if (hasDef) return def;
                return null;
            }
        }

        public static void SetChatSeen(string conversationKey, DateTime when)
        {
            lock (_lock)
            {
                // Overwrites the stored value unconditionally, even with an earlier time.
                Get().ChatSeen[ChatKey(conversationKey)] = when;
                Save();
            }
        }

        public static void SetChatDefaultSeen(DateTime when)
        {
            lock (_lock)
            {
                // Stored in ChatSeen under the current user's "*" key, which GetChatSeen compares
                // with every conversation's own time.
                Get().ChatSeen[ChatKey("*")] = when;
                Save();
            }
        }
    }
}
