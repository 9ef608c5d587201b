/*
 * Represents one notification panel entry as an observable object. Members marked JsonIgnore are
 * derived and left out of JSON serialisation.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PraxismanagerV2.ViewModels;

public class NotificationItem : ObservableObject
{
    /// <summary>
    /// Each new instance gets a fresh 32-digit hex GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? PersistKey { get; set; }                 // stabiler Key z.B. "dunning-remind:20260618:5" (optional)
    /// <summary>
    /// Key is PersistKey when non-empty, otherwise Id; removal and duplicate checks compare on it.
    /// </summary>
    [JsonIgnore]
    public string Key => !string.IsNullOrEmpty(PersistKey) ? PersistKey! : Id;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Type { get; set; } = "info";
    public string TargetId { get; set; } = string.Empty;
    public NotificationTarget TargetType { get; set; }
    public DateTime? TargetDate { get; set; }

    private bool _isRead;
    /// <summary>
    /// IsUnread is notified only when IsRead actually changes, so bindings to both stay in step.
    /// </summary>
    public bool IsRead { get => _isRead; set { if (SetProperty(ref _isRead, value)) OnPropertyChanged(nameof(IsUnread)); } }
    [JsonIgnore]
    public bool IsUnread => !IsRead;
    [JsonIgnore]
    public string TimestampFormatted => Timestamp.ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// Maps Type to a display symbol; unknown types show "i".
    /// </summary>
    [JsonIgnore]
    public string Icon => Type switch
    {
        "booking"      => "✓",
        "cancel"       => "✗",
        "reschedule"   => "↻",
        "warning"      => "!",
        "chat"         => "💬",
        "begleiter"    => "📱",
        "share"        => "🔗",
        _              => "i"
    };
}
