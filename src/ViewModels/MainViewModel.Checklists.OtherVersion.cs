/*
 * Builds and maintains the entries of the notification panel. Most Ensure… methods read data from
 * sandbox seed collections or the database, derive a stable PersistKey per reminder, skip keys
 * already present, insert new items at the top of Notifications, and raise the unread flag and
 * counter. CheckNotificationsOnStartupAsync runs these checks in a fixed sequence at startup.
 * Relay commands mark items read, remove or restore them, open a group chat, and complete personal
 * checklist tasks with background cloud and team sync. Static and instance helpers decide whether
 * a chat message mentions or replies to the current user.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Models;
using PraxismanagerV2.Services;
using PraxismanagerV2.ViewModels.Pages;
using PraxismanagerV2.Views.Pages;
using PraxismanagerV2.Views.Windows;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using Wpf.Ui.Appearance;

namespace PraxismanagerV2.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ── Benachrichtigungs-Panel schließen ────────────────────
    [RelayCommand]
    private void CloseNotifications() => ShowNotifications = false;

    /// <summary>
    /// Sets IsRead on every item and resets the counter and flag directly, so both end at zero and
    /// false no matter how the counter got its value.
    /// </summary>
    [RelayCommand]
    private void MarkAllRead()
    {
        foreach (var n in Notifications) n.IsRead = true;
        UnreadNotificationCount = 0;
        HasUnreadNotifications  = false;
    }

    // ── Chat-Benachrichtigung markieren → öffnet den Chat ────
    [RelayCommand]
    private async Task MarkChatRead(NotificationItem? chat)
    {
        // A null parameter from the command binding does nothing.
        if (chat == null) return;
        // In sandbox mode no group messages are loaded, so lastRead below stays null and the
        // stored read marker is not touched. Otherwise up to 100 messages of the group are read.
        var cg = _db.IsSandboxMode
            ? Enumerable.Empty<GroupMessageEntity>()
            : await _db.GetGroupMessagesAsync(chat.TargetId, limit: 100);

        // lastRead = letzte Nachricht des genannten Senders (sofern noch vorhanden), sonst letzte Gruppennachricht
        DateTime? lastRead = cg
            .Where(m => m.ChatGroupId == chat.TargetId && m.AuthorName == chat.Title)
            .Select(m => (DateTime?)m.CreatedAt)
            .LastOrDefault()
            ?? cg.Where(m => m.ChatGroupId == chat.TargetId).Select(m => (DateTime?)m.CreatedAt).LastOrDefault();

        // lastRead comes from the last message whose author equals the notification title, else
        // the last message of the group; "last" depends on the order the query returns. If neither
        // exists, the read marker is left unchanged.
        if (lastRead.HasValue)
        {
            // Stores the per-group read cut-off time and persists the session so the cut-off
            // survives a restart.
            AppSession.ChatReadUpTo[chat.TargetId] = lastRead.Value;
            AppSession.Save();
        }

        // Removes the item and saves the list before the chat window opens.
        RemoveNotification(chat);

        // Ungelesene Flagge nur löschen, wenn im öffentlichen Management-Chat nichts mehr ungelesen ist
        if (chat.TargetId == "public")
        {
            // If loading the management messages throws, stillUnread stays false and the unread
            // message flags are cleared below.
            bool stillUnread = false;
            try
            {
                var msgs = _db.IsSandboxMode
                    ? SandboxSeeder.ChatMessages
                    : await _db.GetManagementChatMessagesAsync(limit: 200);
                // Messages by the current user are ignored by a case-insensitive full-name
                // comparison; a message counts if the session reports it as unread by id and
                // creation time.
                stillUnread = msgs.Any(m =>
                    !string.Equals(m.AuthorName, AppSession.CurrentUser?.FullName, StringComparison.OrdinalIgnoreCase) &&
                    AppSession.IsChatMessageUnread(m.Id, m.CreatedAt));
            }
            catch { }
            if (!stillUnread)
            {
                HasUnreadMessages     = false;
                UnreadMessagesCount = 0;
            }
        }

        // Closes the panel before opening the chat window for the group and its key.
        ShowNotifications = false;

        // Destination: group-specific chat window
        GroupChatWindow.Open(chat.TargetId, chat.PersistKey);
    }

    /// <summary>
    /// Fügt fehlende Kontakt-Anfragen persistente Benachrichtigungen hinzu –
    /// unabhängig davon, ob das Chat-Fenster geöffnet ist.
    /// </summary>
    private async Task EnsureContactRequestNotificationsAsync()
    {
        // Any exception ends the whole pass silently; requests already processed keep their
        // notifications.
        try
        {
            var requests = _db.IsSandboxMode
                ? SandboxSeeder.ContactRequests
                : await _db.GetPendingContactRequestsAsync();
            // The chat group list is fetched again inside the loop, once per request.
            foreach (var cr in requests)
            {
                // CR-SR / CR-IR / CR-CR = angefangene/abgelehnte Anfrage → keine Alt-App-Meldung
                try { if (cr.Status.StartsWith("CR-")) continue; } catch { }
                // Dazugehöriges ChatGroup finden, falls bereits erstellt
                var cgs = _db.IsSandboxMode
                    ? SandboxSeeder.ChatGroups
                    : await _db.GetOpenChatGroupsAsync();
                // A request is linked to its chat through the group's ContactRequestId;
                // ResolvedChatGroupId is the fallback. Without either, there is no chat to open
                // and the request is skipped.
                var chatGroup = cgs.FirstOrDefault(g => g.ContactRequestId == cr.Id);
                string gid = chatGroup?.Id ?? cr.ResolvedChatGroupId ?? "";
                if (string.IsNullOrEmpty(gid)) continue;

                // If the requester is not found, the generic name "Kollegin" is used.
                var colleague = await _db.GetColleagueAsync(cr.RequestedBy);
                string name = colleague?.FullName ?? "Kollegin";
                // The key cr-{Id} depends only on the request id, so it is identical on every run.
                AddNotificationOnce(
                    $"cr-{cr.Id}",
                    "Neue Kontakt-Anfrage",
                    $"{name} möchte eine Kontakt-Anfrage",
                    "chat", gid);
            }
        }
        catch { }
    }

    /// <summary>
    /// Creates "signed" notifications for contract notes, once for phone signatures and once per
    /// matching assignee, and swallows every error.
    /// </summary>
    private async Task EnsureContractSignedNotificationsAsync()
    {
        try
        {
            // The user list starts with the logged-in user. Sandbox mode adds the sandbox user;
            // otherwise, only when someone is logged in, all users are added, de-duplicated by Id.
            var users = new List<(string Id, string Name)>();
            if (AppSession.CurrentUser != null) users.Add((AppSession.CurrentUser.Id, AppSession.CurrentUser.FullName));
            if (_db.IsSandboxMode) users.Add((SandboxSeeder.SandboxUser.Id, SandboxSeeder.SandboxUser.FullName));
            else if (AppSession.CurrentUser != null)
            {
                foreach (var c in await _db.GetAllUsersAsync())
                    if (!users.Any(u => u.Id == c.Id)) users.Add((c.Id, c.FullName));
            }
            // Every user is paired with every contract note snapshot, so phone-signed notes are
            // reached once per user. The phoneKey check stops them from being added more than
            // once.
            foreach (var (uid, name) in users)
            foreach (var (note, info) in _db.GetContractNotesSnapshot())
            {
                // Unsigned notes never produce a notification.
                if (info.SignedAt == null) continue;
                // Vom Handy unterschriebenes Dokument → zugehörigen Patienten-Chat öffnen
                if (info.SignedBy?.StartsWith("phone:", StringComparison.OrdinalIgnoreCase) == true)
                {
                    // Drops the six-character "phone:" prefix and trims. For example, "phone:   "
                    // becomes "" and then "Patient".
                    var who = info.SignedBy[6..].Trim(); if (who == "") who = "Patient";
                    // The key holds the patient id and the signing time to the minute, so two
                    // signatures for the same patient in the same minute produce a single
                    // notification.
                    var phoneKey = $"phonesigndone-{note.PatientId}-{info.SignedAt.Value:yyyyMMddHHmm}";
                    // The comparison uses Key, which is PersistKey when set and Id otherwise.
                    if (Notifications.Any(n => n.Key == phoneKey)) continue;
                    Notifications.Insert(0, new NotificationItem
                    {
                        PersistKey = phoneKey,
                        Title      = "Unterschrift erhalten",
                        Message    = $"{who} hat ein Dokument (z. B. Behandlungsvertrag) mit Handy- oder Tablet-Unterschrift unterschrieben. Öffnen zum Drucken.",
                        Type       = "booking",
                        TargetType = NotificationTarget.Patients,
                        TargetId   = note.PatientId,
                        Timestamp  = info.SignedAt.Value,
                    });
                    // Counter and flag are raised directly; SaveNotifications is not called here.
                    HasUnreadNotifications = true; UnreadNotificationCount++;
                    continue;
                }
                // Zuweisung an genau diesen Mitarbeiter = erledigt für ihn (auch wenn der Patient ein anderer PC war)
                if (!User_AssigneeMatches(info.AssignedTo, uid, name)) continue;
                // Falls back to "Patient" when no name is found.
                var patName = await _db.GetPatientNameAsync(note.PatientId) ?? "Patient";
                // The key combines user id and note id, so each matching user gets a separate
                // entry for the same note.
                var key = $"signdone:{uid}:{note.Id}";
                // The phone-signed branch above ends with continue, so a note reaches this check
                // only when it was not phone-signed.
                if (Notifications.Any(n => n.Key == key)) continue;
                Notifications.Insert(0, new NotificationItem
                {
                    PersistKey = key,
                    Title      = "Vertrag unterschrieben",
                    Message    = $"{patName} hat „{info.Title}“ unterschrieben.",
                    Type       = "booking",
                    TargetType = NotificationTarget.Patients,
                    TargetId   = note.PatientId,
                    Timestamp  = info.SignedAt.Value,
                });
                HasUnreadNotifications = true; UnreadNotificationCount++;
            }
        }
        catch { }
    }

    /// <summary>
    /// Empty or whitespace JSON starts a new list. Text matching is exact and case-sensitive, so an
    /// item with the same text is not added twice. A new item gets a 32-digit hex GUID as Id.
    /// </summary>
    private static void User_ChecklistAdd(UserEntity user, string text)
    {
        var list = string.IsNullOrWhiteSpace(user.ChecklistJson)
            ? new List<ChecklistItemDto>()
            : ChecklistItemDto.Deserialize(user.ChecklistJson!);
        if (list.Any(l => l.Text == text)) return;
        list.Add(new ChecklistItemDto { Id = Guid.NewGuid().ToString("N"), Text = text });
        user.ChecklistJson = ChecklistItemDto.Serialize(list);
    }

    /// <summary>
    /// Removes every item with exactly this text and writes the list back. Empty JSON leaves the
    /// user unchanged.
    /// </summary>
    private static void User_ChecklistRemove(UserEntity user, string text)
    {
        if (string.IsNullOrWhiteSpace(user.ChecklistJson)) return;
        var list = ChecklistItemDto.Deserialize(user.ChecklistJson!);
        list.RemoveAll(l => l.Text == text);
        user.ChecklistJson = ChecklistItemDto.Serialize(list);
    }
    /// <summary>
    /// Adds at most one admin checklist reminder per calendar day, based on the stored
    /// last-reminder date. An unparsable stored date does not block the reminder.
    /// </summary>
    private async Task EnsureAdminChecklistReminderAsync()
    {
        var today = DateTime.Today;
        // Heute noch nicht erinnert? Datum-Feld prüfen (verhindert Endlos-Reminder bei
        // Zeitzone/Clock-Drift + im selben Lauf doppeltes Notifications.Insert)
        if (!string.IsNullOrEmpty(AppSession.AdminChecklistLastReminderDate)
            && DateTime.TryParse(AppSession.AdminChecklistLastReminderDate, out var lastDate)
            && lastDate.Date == today) return;

        try
        {
            // Counts items not yet marked Done. With no open items the stored reminder date is
            // cleared, so the next day with open items reminds again.
            var list = ChecklistItemDto.Deserialize(AppSession.AdminChecklistJson);
            var open = list.Count(l => !l.Done);
            if (open == 0)
            {
                // Persistieren, damit ein vorheriger Reminder rückgängig gemacht wird
                // (sonst würde die Benachrichtigung für immer liegen bleiben)
                await _db.UpdateSettingAsync(s => { s.LastReminderDate = ""; return Task.CompletedTask; });
                return;
            }

            // Mitarbeiterdaten nur für API-Proxy aktualisieren, nicht für den lokalen Template-Admin-User
            if (AppSession.CurrentUser != null && AppSession.CurrentUser.Id != AppSession.AdminUser.Id)
            {
                // Upserts the current user only when that user is not the local AdminUser.
                await _db.UpsertUserAsync(AppSession.CurrentUser);
            }

            // Gleiches Datum auch persistieren (bleibt über Neustart erhalten, bis neues Datum gesetzt wird)
            await _db.UpdateSettingAsync(s => { s.LastReminderDate = today.ToString("o"); return Task.CompletedTask; });

            // The stored date is written as an ISO "o" string before the item is inserted. For
            // example, 3 open items give "Noch 3 Grundeinstellung(en) offen" under the key
            // admin-checklist:yyyyMMdd.
            Notifications.Insert(0, new NotificationItem
            {
                PersistKey = $"admin-checklist:{today:yyyyMMdd}",
                Title      = "🧭 Admin-Checkliste",
                Message    = $"Noch {open} Grundeinstellung(en) offen",
                Type       = "warning",
                TargetType = NotificationTarget.Settings,
                Timestamp  = DateTime.Now
            });
            HasUnreadNotifications = true;
            UnreadNotificationCount++;
        }
        catch { }
    }
    /// <summary>
    /// Liest die persönliche Aufgaben-Checkliste des Nutzers und legt jeden
    /// unerledigten Punkt als persistente Erinnerung ab.
    /// </summary>
    private async Task EnsureMyChecklistReminderAsync(string userId, string userName)
    {
        // Without a user id no reminders are created.
        if (string.IsNullOrEmpty(userId)) return;

        var today = DateTime.Today;
        try
        {
            // The target user is looked up in the full user list, or in the sandbox users.
            var rows = _db.IsSandboxMode
                ? SandboxSeeder.Users
                : await _db.GetAllUsersAsync();
            var user = rows.FirstOrDefault(u => u.Id == userId);
            // ChecklistJson is passed as null when no user with this id exists.
            var items = ChecklistItemDto.Deserialize(user?.ChecklistJson);

            // Only items not marked Done are reminded. The key uses the item Id rather than its
            // text, so one item keeps one notification even if its text changes.
            foreach (var it in items.Where(i => !i.Done))
            {
                var key = $"mychecklist:{userId}:{it.Id}";
                if (Notifications.Any(n => n.PersistKey == key)) continue;

                // Timestamp is today at midnight, not the current time.
                Notifications.Insert(0, new NotificationItem
                {
                    PersistKey = key,
                    Title      = "🧭 Checkliste",
                    Message    = $"{it.Text}",
                    Type       = "info",
                    TargetType = NotificationTarget.Settings,
                    Timestamp  = today
                });
                HasUnreadNotifications = true;
                UnreadNotificationCount++;
            }
        }
        catch { }
    }

    // ── Persönliche Aufgaben / Post-its (von Admin oder Arbeitszeit-PC) ──
    [RelayCommand]
    private async Task CompleteMyTask(NotificationItem? item)
    {
        // Null from the command binding is ignored.
        if (item == null) return;
        // Without a logged-in user the id is "", and the calls below receive an empty user id.
        var uid = AppSession.CurrentUser?.Id ?? "";

        // Wenn der Befehl vom Arbeitszeit-Pop-up kommt (kein Bell-Strip-Eintrag), nur PC-seitig schließen
        if (string.IsNullOrWhiteSpace(item.PersistKey))
        {
            // An item without PersistKey comes from the pop-up and is not in the bell list. It is
            // marked done locally and deleted from the team checklist in a background task that is
            // not awaited.
            await _db.ChecklistSetDoneByTextAsync(uid, item.Title);
            _ = Task.Run(() => _collabChecklist.DeleteTaskForUserAsync(uid, item.Title));   // Team-Sync
            return;
        }

        // Punkt tatsächlich aus der Checkliste entfernen (mit Schalter-Prüfung)
        await _db.ChecklistSetDoneByTextAsync(uid, item.Title);

        // Both flags are read now on the calling thread, so the background task uses the state at
        // the time of the click.
        var colCloud = CloudAccessible; // ungecachtes, synchron auswertbares Cloud-Flag
        var colColl  = _collabSync.IsEnabled && !_db.IsSandboxMode && uid != ""; // Sync-Schalter aktiv?
        // The task is not awaited, so the item disappears right away. Only the team checklist call
        // has its own try/catch.
        _ = Task.Run(async () =>
        {
            // 1) Cloud-Sync der Benutzerliste, wenn eigene Datenbank/Sandbox im Cloud-Modus.
            //    Nutzer aus der Team-Datenbank werden vom Onlinespeicher/Notizen-Proxy verwaltet.
            if (colCloud && !_db.IsSandboxMode)
            {
                // Uploads the freshly read user record, with the updated checklist, when it
                // exists.
                var me = await _db.GetUserAsync(uid);
                if (me != null) await _db.UploadUserAsync(me);
            }
            // 2) Team-Checkliste an alle Mitgesellschafter senden
            if (colColl) { try { await _collabChecklist.MarkDoneAsync(uid, item.Title); } catch { } }
        });

        // The item is removed from Notifications without changing the unread counter. The flag is
        // cleared only when the counter is already zero or below.
        Notifications.Remove(item);
        if (HasUnreadNotifications && UnreadNotificationCount <= 0) HasUnreadNotifications = false;
    }

    /// <summary>Eigene Checkliste nach Zuweisung sofort ins Team-Spiegelbild hochladen (wenn Teamdatenbank aktiv).</summary>
    public async Task PushMyChecklistToTeamSyncAsync()
    {
        // Does nothing when the team checklist is disabled, in sandbox mode, or when no user is
        // logged in.
        if (!_collabChecklist.IsEnabled || _db.IsSandboxMode) return;
        var uid = AppSession.CurrentUser?.Id ?? "";
        if (uid == "") return;
        // Sends the session's MyChecklistJson under the current user's id and full name.
        await _collabChecklist.LoadFromUserDtoJsonAsync(uid, AppSession.CurrentUser?.FullName ?? "", AppSession.MyChecklistJson);
    }

    // ── Anstehende JahresFeiertage/Urlaub als Kalender-Erinnerung ──
    private async Task EnsureCalendarReminderAsync()
    {
        try
        {
            // The database query asks for events within 14 days; sandbox events are unfiltered,
            // and the range check below handles them.
            var events = _db.IsSandboxMode
                ? SandboxSeeder.CalendarEvents
                : await _db.GetUpcomingCalendarEventsAsync(14);
            var today = DateTime.Today;
            foreach (var ev in events)
            {
                // The difference counts whole days between dates. For example, an event two days
                // after today gives diff 2 and "in 2 Tagen"; past events and events more than 14
                // days ahead are skipped.
                var diff = (ev.EventDate.Date - today).Days;
                if (diff < 0 || diff > 14) continue;
                // Today's date is part of the key, so the same event gets a new reminder each day
                // until it has passed.
                var key = $"calrem-{ev.Id}-{today:yyyyMMdd}";
                if (Notifications.Any(n => n.PersistKey == key)) continue;
                string when = diff == 0 ? "heute" : diff == 1 ? "morgen" : $"in {diff} Tagen";
                Notifications.Insert(0, new NotificationItem
                {
                    PersistKey = key,
                    Title      = $"📅 {ev.Title}",
                    Message    = $"{ev.EntryTypeLabel} {when} ({ev.EventDate:dd.MM.yyyy}){AppointmentHoursLabel("Ca. Zeit:", ev.TimeFrom, ev.TimeTo)}",
                    Type       = "info",
                    TargetType = NotificationTarget.Calendar,
                    Timestamp  = today
                });
                HasUnreadNotifications = true;
                UnreadNotificationCount++;
            }
        }
        catch { }
    }

    // ── Cloud-Bearbeiter-Abgleich: erkennt, wenn einer OFFLINE eine Notiz geändert hat ──
    private async Task EnsureOfflineSyncReminderAsync()
    {
        try
        {
            // Only runs with an accessible cloud and outside sandbox mode.
            if (_db.IsSandboxMode || !CloudAccessible) return;   // nur im Cloud-Modus sinnvoll
            // Looks at notes modified within the last 14 days.
            var since = DateTime.Now.AddDays(-14);
            var recent = await _db.GetNotesLastModifiedSinceAsync(since);
            var me = AppSession.CurrentUser?.FullName ?? "";
            // The current user's initials are the uppercased first letters of the space-separated
            // name parts, so "Anna Beispiel" gives "AB".
            var myInits = new System.Text.StringBuilder();
            foreach (var w in me.Split(' '))
                if (w.Length > 0) myInits.Append(char.ToUpper(w[0]));
            string myI = myInits.ToString();

            // Maps user ids to full names, so initials can be derived for known editors.
            var names = new Dictionary<string, string>();
            var users = await _db.GetAllUsersAsync();
            foreach (var u in users) names[u.Id] = u.FullName;

            // A note whose last change is less than 2 seconds after its creation counts as never
            // edited.
            foreach (var note in recent)
            {
                // 2 Sekunden Toleranz beim Vergleich
                if (note.LastModifiedAt - note.CreatedAt < TimeSpan.FromSeconds(2)) continue;

                // A missing editor id becomes "" and then goes through the checks below.
                var modById = note.LastModifiedBy ?? "";
                // Eigene Änderungen? (nach Id oder nach Kürzel)
                if (string.Equals(modById, AppSession.CurrentUser?.Id, StringComparison.OrdinalIgnoreCase)) continue;
                // For an unknown editor, the uppercased id itself becomes the title.
                string? i = modById;
                if (!string.IsNullOrEmpty(i)) i = i.ToUpper();
                // For a known editor, the initials are built the same way as myI. Equal initials
                // are treated as the current user, so another user with the same initials is
                // skipped too.
                if (!string.IsNullOrEmpty(modById) && names.TryGetValue(modById, out string? nm))
                {
                    var b = new System.Text.StringBuilder();
                    foreach (var w in nm.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        b.Append(char.ToUpper(w[0]));
                    if (string.Equals(b.ToString(), myI, StringComparison.OrdinalIgnoreCase)) continue;
                    i = b.ToString();
                }

                // The key holds the note id and the change time to the minute, so each later edit
                // creates a new notification.
                var key = $"note-offline:{note.Id}:{note.LastModifiedAt:yyyyMMddHHmm}";
                if (Notifications.Any(n => n.PersistKey == key)) continue;

                var stamp = note.LastModifiedAt.ToString("dd.MM.yyyy HH:mm");
                Notifications.Insert(0, new NotificationItem
                {
                    PersistKey = key,
                    Title      = i ?? me,
                    Message    = $"Notiz in der Sitzung '{note.Subject}' geändert: {stamp}",
                    Type       = "booking",
                    TargetType = NotificationTarget.Patients,
                    TargetId   = note.PatientId,
                    Timestamp  = note.LastModifiedAt
                });
                HasUnreadNotifications = true;
                UnreadNotificationCount++;
            }
        }
        catch { }
    }

    /// <summary>
    /// Adds one notification per pending invitation that names an inviting user; errors end the
    /// pass silently.
    /// </summary>
    private async Task EnsureUltraInviteAsync()
    {
        try
        {
            var pending = await _db.GetUsersInvitedByUsAsync();  // Status = "EINGELADEN"
            foreach (var it in pending)
            {
                // Invitations without InvitingUserId are skipped.
                var target = it.InvitingUserId ?? "";
                if (string.IsNullOrEmpty(target)) continue;
                // The key combines inviting user and invitation id, so the same invitation is
                // announced only once.
                var key = $"ultra-invite:{target}:{it.Id}";
                if (Notifications.Any(n => n.PersistKey == key)) continue;
                Notifications.Insert(0, new NotificationItem
                {
                    PersistKey = key,
                    Id         = key,          // stabile Id = PersistKey, damit Notification.Key konsistent bleibt
                    Title    = "SolreTo Ultra-Einladung",
                    Message  = $"Du wurdest von {it.InvitedByName} eingeladen. Aktivieren unter Einstellungen → Team.",
                    Type     = "info",
                    TargetType = NotificationTarget.Settings,
                    TargetId   = it.Id,
                    Timestamp  = it.UpdatedAt,
                });
                HasUnreadNotifications = true;
                UnreadNotificationCount++;
            }
        }
        catch { }
    }

    // ── Mahnungen-Badge ─────────────────────────────────────
    private async Task EnsureMahnungenNotificationAsync()
    {
        try
        {
            // Reads all invoices from the database, or the sandbox invoices.
            var all = _db.IsSandboxMode
                ? SandboxSeeder.Invoices
                : await _db.GetInvoicesAsync();
            var now = DateTime.Now.Date;
            // Overdue means a status other than BEZAHLT, STORNIERT or MAHNUNG_LV and a due date
            // before today.
            var overdue = all.Where(i =>
                i.Status != "BEZAHLT" && i.Status != "STORNIERT" && i.Status != "MAHNUNG_LV" &&
                i.FaelligkeitsDatum.HasValue && i.FaelligkeitsDatum.Value.Date < now).ToList();
            // Of these, only invoices never reminded or last reminded before today are counted.
            // For example, 5 overdue with 2 reminded today gives mahnen 3 and the title "Mahnungen
            // fällig (3/5)".
            int mahnen = overdue.Count(i =>
                i.Status is not ("BEZAHLT" or "STORNIERT") &&
                (i.DueReminderSentAt is null || i.DueReminderSentAt.Value.Date < now));
            // The key holds the date and the count, so a new day or a changed count yields a new
            // key.
            string mahnKey = $"dunning-remind:{now:yyyyMMdd}:{mahnen}";

            // Altes Datum wegräumen
            var stale = Notifications.Where(n =>
                n.PersistKey?.StartsWith("dunning-remind:", StringComparison.Ordinal) == true && n.PersistKey != mahnKey).ToList();
            // Every other dunning-remind entry is removed, even when mahnen is 0, so a finished
            // dunning run clears the reminder.
            foreach (var s in stale) Notifications.Remove(s);

            if (mahnen > 0 && !Notifications.Any(n => n.PersistKey == mahnKey))
            {
                string title = overdue.Count == mahnen ? "Mahnungen fällig" : $"Mahnungen fällig ({mahnen}/{overdue.Count})";
                string message = overdue.Count == mahnen
                    ? $"{mahnen} überfällige Rechnung(en) – Mahnwesen öffnen"
                    : $"{mahnen} von {overdue.Count} überfälligen Rechnungen werden gerade angemahnt";
                // First() cannot fail here, because mahnen > 0 implies at least one overdue
                // invoice. The target is the invoice with the earliest due date.
                var firstOverdue = overdue.OrderBy(i => i.FaelligkeitsDatum).First();
                Notifications.Insert(0, new NotificationItem
                {
                    PersistKey = mahnKey,
                    Title      = title,
                    Message    = message,
                    Type       = "warning",
                    TargetType = NotificationTarget.Mahnung,
                    TargetId   = firstOverdue.Id,
                    Timestamp  = DateTime.Now,
                });
                HasUnreadNotifications   = true;
                UnreadNotificationCount++;
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task RestoreNotification(NotificationItem? item)
    {
        // Only booking, cancel and reschedule items are restorable; the pattern also rejects null.
        if (item?.Type is not ("booking" or "cancel" or "reschedule")) return;

        // Einmalig wiederherstellen — wird danach geleert (PersistKey)
        item.PersistKey = null;
        // Opens the panel before the database work starts.
        ShowNotifications = true;

        // A cancelled appointment is rebuilt from its deleted slot. If a conflict is reported, the
        // slot moves exactly one day later without checking again; for example, 10:00 on one day
        // becomes 10:00 the next day.
        if (item.Type == "cancel")
        {
            var slot = await _db.TryGetDeletedAppointmentSlotAsync(item.TargetId);
            if (slot != null && await _db.HasConflictingAppointmentAsync(slot.DateTime!.Value, 5, item.TargetId))
                slot.DateTime = slot.DateTime!.Value.AddDays(1);
            if (slot != null)
            {
                // Saves locally, then starts the remote sync without awaiting it.
                await _db.SaveAppointmentAsync(slot);
                _ = _remoteApi.SyncTerminItemAsync(slot, ClientChangeDto.ActionSave);
            }
        }
        else
        {
            // Other types restore the appointment by id, reload it, and invalidate the appointment
            // caches. Remote sync happens only if the reloaded slot is not deleted.
            await _db.RestoreAppointmentAsync(item.TargetId);
            var slot = await _db.GetAppointmentByIdAsync(item.TargetId);
            (App.Services.GetService(typeof(AppointmentService)) as AppointmentService)?.InvalidateAllCaches();
            if (slot?.IsDeleted == false)
                _ = _remoteApi.SyncTerminItemAsync(slot, ClientChangeDto.ActionSave);
        }

        // Removes and persists the notification, then refreshes all pages so the restored
        // appointment shows up.
        RemoveNotification(item);
        RefreshAllPages();
    }

    /// <summary>Key = PersistKey ?? Id (stabil über Neustart)</summary>
    private void RemoveNotification(NotificationItem item)
    {
        // Matches by Key or by Id, so items whose PersistKey was cleared can still be found.
        // SaveNotifications runs even when nothing matched.
        var key = item.Key;
        var match = Notifications.FirstOrDefault(n => (n.Key) == key || n.Id == item.Id);
        if (match != null) Notifications.Remove(match);
        SaveNotifications();
    }
    /// <summary>
    /// Suggests a yearly cleanup of data older than 10 years, at most once per year key. A
    /// dismissal within the last year suppresses it; for example, dismissed 200 days ago means no
    /// reminder, dismissed 400 days ago means a reminder.
    /// </summary>
    private void RunYearlyDeleteCheck()
    {
        try
        {
            var today = DateTime.Today;
            var retKey = $"retention-check:{today.Year}";
            if (Notifications.Any(n => n.PersistKey == retKey)) return;
            if (!string.IsNullOrEmpty(AppSession.DataRetentionDismissedDate)
                && DateTime.TryParse(AppSession.DataRetentionDismissedDate, out var d)
                && d > today.AddYears(-1).AddDays(1)) return;

            // Null collections in the session count as 0, and with no old records at all no
            // notification is created.
            var cutoff = today.AddYears(-10);
            // Zähle ALLE Datensätze, die älter als 10 Jahre sind – unabhängig vom Status!
            // Status-Filter würden BEZAHLT/STORNIERT/MAHNUNG_LV/ENTWURF ausschließen → 0 Ergebnis.
            // Patienten absichtlich nicht mitgezählt: Patientenakten unterliegen noch längeren Fristen.
            var oldInv = AppSession.AllInvoices?.Count(i => i.RechnungsDatum < cutoff) ?? 0;
            var oldCash = AppSession.AllCash?.Count(c => c.Datum < cutoff) ?? 0;
            if (oldInv + oldCash <= 0) return;

            // TargetType is not set, so it keeps the enum's default value.
            Notifications.Insert(0, new NotificationItem
            {
                PersistKey = retKey,
                Title      = "Jährlicher Lösch-Check (10 Jahre)",
                Message    = $"Es liegen Daten vor, die älter als 10 Jahre sind ({oldInv} Rechnungen, {oldCash} Ausgabenbuchungen). Du kannst sie unter Einstellungen → System → \"Daten bereinigen (>10 Jahre)\" löschen – sofern keine Betriebsprüfung oder Rechtsstreit läuft.",
                Type       = "info",
                Timestamp  = DateTime.Now,
            });
            HasUnreadNotifications   = true;
            UnreadNotificationCount++;
        }
        catch { /* ignorieren */ }
    }

    /// <summary>
    /// AddUpcomingAppointmentReminders runs first. The admin checklist and dunning checks are
    /// started without await, so the steps after them do not wait for them.
    /// </summary>
    private async Task CheckNotificationsOnStartupAsync()
    {
        // Erinnerungen für Termine heute/morgen im Cache prüfen
        AddUpcomingAppointmentReminders();

        EnsureAdminChecklistReminderAsync();
        // Only non-admin users get the personal checklist reminders.
        if (CurrentUser != null && !User_IsAdmin(CurrentUser))
            await EnsureMyChecklistReminderAsync(AppSession.CurrentUser?.Id ?? "", AppSession.CurrentUser?.FullName ?? "");
        EnsureMahnungenNotificationAsync();
        await EnsureUltraInviteAsync();
        await EnsureOfflineSyncReminderAsync();
        await EnsureContractSignedNotificationsAsync();
        await EnsureCalendarReminderAsync();
        RunYearlyDeleteCheck();
        await EnsureContactRequestNotificationsAsync();   // persistente Kontakt-Anfragen-Benachrichtigungen
        // The top-up call comes last and any exception from it is ignored.
        await CheckNewChatMessagesAsync();

        // Nach erfolgreichem Abgleich einen Registrierungs-Beitrag/Kassenspiegel füllen, wenn noch Luft ist.
        try { App.Services.GetService<RegistryContributionService>()?.ScheduleTopUp(); } catch { }
    }

    // ── Nachrichten-Hilfsmethoden ──

    /// <summary>
    /// Prüft, ob bei einem geschlossenen Chat eine Nachricht an MICH gerichtet ist –
    /// per @Erwähnung oder als private Antwort auf eine meiner Nachrichten.
    /// </summary>
    private static bool IsAddressedToMe(
        GroupMessageEntity msg,
        string myName,
        List<GroupMessageEntity>? allGroupMessages)
    {
        // The name is trimmed; an empty name never counts as addressed.
        var me = (myName ?? "").Trim();
        if (string.IsNullOrEmpty(me)) return false;

        // 1) Direkte @Erwähnung: enthält der Text gleichzeitig "@<meinName>"
        if (!string.IsNullOrEmpty(msg.Content)
            && msg.Content.Contains("@" + me, StringComparison.CurrentCultureIgnoreCase))
            return true;

        // 2) Private Antwort: Nachricht ist Antwort auf MEINE Nachricht
        if (msg.IsPrivateReply && !string.IsNullOrEmpty(msg.ReplyToContent)
            && allGroupMessages is { Count: > 0 })
        {
            // Looks up the quoted message by ReplyToId, ignoring case. A match counts only if its
            // author equals my trimmed name.
            var orig = allGroupMessages!.FirstOrDefault(m =>
                string.Equals(m.Id, msg.ReplyToId, StringComparison.OrdinalIgnoreCase));
            if (orig != null && string.Equals(orig.AuthorName?.Trim(), me, StringComparison.OrdinalIgnoreCase))
                return true;

            // Auch wenn die zitierte Nachricht nicht in die lokale Liste fällt, ist sie eine echte Antwort auf mich
            // (siehe auch IsReplyToMyMessage im ManagementChat für die analoge Logik).
            if (orig == null)
                return true;
        }

        // Messages that are neither mentions nor private replies are not addressed to me.
        return false;
    }

    /// <summary>
    /// Prüft, ob die übergebene Chat-Nachricht eine Antwort auf eine
    /// Nachricht von MIR ist. Bei privaten Antworten liegt ReplyToContent aus der
    /// Datenbank vor, sodass der Absender anhand des Namens geprüft wird – auch wenn
    /// die ursprüngliche Nachricht nicht in der lokalen Liste liegt.
    /// </summary>
    private bool IsReplyToMyUnread(ChatMessageEntity msg, string myName)
    {
        // A message without ReplyToId, or written by me, is never a reply to me.
        if (msg.ReplyToId is null or "") return false;
        if (string.Equals(msg.AuthorName?.Trim(), myName?.Trim(), StringComparison.OrdinalIgnoreCase)) return false;

        // If the original is in ManagementChatMessages, only its author decides the result;
        // otherwise any private reply counts.
        if (ManagementChatMessages != null)
        {
            var original = ManagementChatMessages.FirstOrDefault(
                m => string.Equals(m.Id, msg.ReplyToId, StringComparison.OrdinalIgnoreCase));
            if (original != null) return string.Equals(original.AuthorName?.Trim(), myName?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        // Private Antwort: zitierte Nachricht könnte nicht in der lokalen Liste liegen –
        // Name-Check aus ReplyToContent reicht aus.
        return msg.IsPrivateReply;
    }
}
