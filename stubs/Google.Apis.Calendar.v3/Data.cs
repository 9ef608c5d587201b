// Stand-in for the data classes of Google.Apis.Calendar.v3 (not the real client): only the fields
// the program reads and writes.
using System.Text.Json.Serialization;

namespace Google.Apis.Calendar.v3.Data;

public class Event
{
    public string? Id { get; set; }
    public string? Summary { get; set; }
    public string? Description { get; set; }
    public string? Status { get; set; }
    public string? ColorId { get; set; }
    public string? Transparency { get; set; }
    public EventDateTime? Start { get; set; }
    public EventDateTime? End { get; set; }
    public OrganizerData? Organizer { get; set; }
    public DateTimeOffset? CreatedDateTimeOffset { get; set; }
    public DateTimeOffset? UpdatedDateTimeOffset { get; set; }

    public class OrganizerData
    {
        public string? Email { get; set; }
    }
}

public class EventDateTime
{
    public DateTimeOffset? DateTimeDateTimeOffset { get; set; }

    /// <summary>All-day events carry the date alone, as "yyyy-MM-dd".</summary>
    public string? Date { get; set; }

    public string? TimeZone { get; set; }

    [JsonIgnore]
    public System.DateTime? DateTime
    {
        get => DateTimeDateTimeOffset?.LocalDateTime;
        set => DateTimeDateTimeOffset = value;
    }
}

public class Events
{
    public IList<Event>? Items { get; set; }
    public string? NextPageToken { get; set; }
}

public class CalendarListEntry
{
    public string? Id { get; set; }
    public string? Summary { get; set; }
    public string? SummaryOverride { get; set; }
    public bool? Primary { get; set; }
    public string? AccessRole { get; set; }
    public string? BackgroundColor { get; set; }
}

public class CalendarList
{
    public IList<CalendarListEntry>? Items { get; set; }
}
