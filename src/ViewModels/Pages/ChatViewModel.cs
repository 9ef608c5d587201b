/*
 * Fills the conversation list with the team channel plus one direct chat per other user, then
 * shows the messages of the selected conversation. Messages are reloaded when the selection
 * changes, on every timer tick while the page is loaded, and right after sending or deleting. Each
 * reload fetches all stored messages and filters them in memory. The shown list is rebuilt only
 * when the message ids have changed.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PraxismanagerV2.Core;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;

namespace PraxismanagerV2.ViewModels.Pages
{
    /// <summary>One entry of the conversation list: the team channel or a direct chat with a user.</summary>
    public class ChatConversationItem
    {
        public string Section { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        /// <summary>Empty for the team channel, else the other user's id.</summary>
        public string PartnerId { get; set; } = string.Empty;
    }

    /// <summary>A chat message as the page shows it.</summary>
    public class ChatMessageItem
    {
        public ChatMessageItem(ChatMessageEntity entity, bool isOwn)
        {
            Entity = entity;
            IsOwn = isOwn;
        }

        public ChatMessageEntity Entity { get; }
        public bool IsOwn { get; }
        public string SenderName => Entity.SenderName;
        public string ColorHex => Entity.ColorHex;
        public string ReplyQuote => Entity.ReplyQuote;
        public string MainText => Entity.MainText;
        public DateTime CreatedAt => Entity.CreatedAt;
    }

    /// <summary>
    /// Team chat: the team channel and one direct conversation per user. Messages are stored
    /// through the database service (encrypted at rest) and polled while the page is shown.
    /// </summary>
    public partial class ChatViewModel : ObservableObject
    {
        private readonly IDatabaseService _db;
        private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(5) };

        public ObservableCollection<ChatConversationItem> Conversations { get; } = new();
        public ObservableCollection<ChatMessageItem> Messages { get; } = new();

        [ObservableProperty]
        private ChatConversationItem? _selectedConversation;

        [ObservableProperty]
        private string _newMessageText = string.Empty;

        [ObservableProperty]
        private ChatMessageItem? _replyTo;

        public ChatViewModel(IDatabaseService db)
        {
            _db = db;
            // Ticks only fire between LoadedAsync starting the timer and Unloaded stopping it, so
            // polling runs only while the page is shown.
            _refreshTimer.Tick += async (s, e) => await LoadMessagesAsync();
        }

        /// <summary>
        /// Empty when no user is signed in, so direct chats then match messages against an empty
        /// id.
        /// </summary>
        private string OwnId => AppSession.CurrentUser?.Id ?? string.Empty;

        /// <summary>
        /// The reload is started without awaiting, so the setter returns at once and the list
        /// updates when the load finishes.
        /// </summary>
        partial void OnSelectedConversationChanged(ChatConversationItem? value) => _ = LoadMessagesAsync();

        [RelayCommand]
        private async Task LoadedAsync()
        {
            Conversations.Clear();
            Conversations.Add(new ChatConversationItem { Section = "Team", Title = "Praxis-Team" });
            // The signed-in user is left out, so nobody gets a direct chat with themselves.
            foreach (var user in (await _db.GetAllUsersAsync()).Where(u => u.Id != OwnId))
                Conversations.Add(new ChatConversationItem { Section = "Direktnachrichten", Title = user.ShownName, PartnerId = user.Id });
            // The team entry is picked only when nothing is selected yet.
            SelectedConversation ??= Conversations.FirstOrDefault();
            _refreshTimer.Start();
        }

        [RelayCommand]
        private void Unloaded() => _refreshTimer.Stop();

        private async Task LoadMessagesAsync()
        {
            var conv = SelectedConversation;
            if (conv == null) return;
            var all = await _db.GetChatMessagesAsync();
            // The team channel holds messages without recipient; a direct chat holds the messages
            // between the two users in both directions.
            var visible = string.IsNullOrEmpty(conv.PartnerId)
                ? all.Where(m => string.IsNullOrEmpty(m.RecipientId))
                : all.Where(m => (m.SenderId == OwnId && m.RecipientId == conv.PartnerId) || (m.SenderId == conv.PartnerId && m.RecipientId == OwnId));
            var list = visible.OrderBy(m => m.CreatedAt).ToList();
            // This keeps the 5-second polling from clearing and refilling the list when nothing
            // changed. For example, if ids 4, 7 and 9 are stored and already shown in that order,
            // the method returns. If id 7 was deleted, the counts differ (2 vs 3) and the list is
            // rebuilt.
            if (list.Count == Messages.Count && list.Select(m => m.Id).SequenceEqual(Messages.Select(m => m.Entity.Id))) return;
            Messages.Clear();
            // Own messages are recognised by sender id, not by name.
            foreach (var m in list) Messages.Add(new ChatMessageItem(m, m.SenderId == OwnId));
        }

        [RelayCommand]
        private async Task SendMessageAsync()
        {
            // The text is trimmed, so a message of only spaces counts as empty and is not sent.
            var text = NewMessageText?.Trim();
            if (string.IsNullOrEmpty(text) || SelectedConversation == null) return;
            var user = AppSession.CurrentUser;
            // A reply carries the quoted text in front, in the format ChatMessageEntity parses.
            if (ReplyTo != null) text = $"||REPLY||{ReplyTo.MainText}||ENDREPLY||{text}";
            // With no signed-in user, the sender name falls back to "Praxis" and the colour to a
            // fixed blue. An empty PartnerId stores no recipient, which places the message in the
            // team channel.
            await _db.SaveChatMessageAsync(new ChatMessageEntity
            {
                SenderId = OwnId,
                SenderName = user?.ShownName ?? "Praxis",
                SenderRole = user?.Role ?? string.Empty,
                ColorHex = user?.ColorHex ?? "#3B82F6",
                RecipientId = SelectedConversation.PartnerId,
                Message = text,
                CreatedAt = DateTime.Now
            });
            NewMessageText = string.Empty;
            ReplyTo = null;
            // The reload shows the new message at once instead of after the next tick.
            await LoadMessagesAsync();
        }

        [RelayCommand]
        private void ReplyToMessage(ChatMessageItem? message) => ReplyTo = message;

        [RelayCommand]
        private async Task DeleteMessageAsync(ChatMessageItem? message)
        {
            // Only the sender or a master user may delete a message. Other requests return without
            // doing anything.
            if (message == null || !(message.IsOwn || AppSession.IsMaster)) return;
            await _db.DeleteChatMessageAsync(message.Entity.Id);
            await LoadMessagesAsync();
        }
    }
}
