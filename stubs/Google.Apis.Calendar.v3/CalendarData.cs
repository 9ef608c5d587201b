// Stand-in for the Google Calendar v3 client library: the data types of the calendar REST API
// (events and calendar list entries) as JSON objects, with the members the program uses.
using System.Globalization;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class EventDateTime : IDirectResponseSchema
    {
        /// <summary>All-day date as "yyyy-MM-dd".</summary>
        [JsonProperty("date")] public virtual string Date { get; set; }
        /// <summary>RFC 3339 date and time as sent by the server.</summary>
        [JsonProperty("dateTime")] public virtual string DateTimeRaw { get; set; }
        [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }

        [JsonIgnore]
        public virtual DateTimeOffset? DateTimeDateTimeOffset
        {
            get => DateTimeOffset.TryParse(DateTimeRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;
            set => DateTimeRaw = value?.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK", CultureInfo.InvariantCulture);
        }

        /// <summary>The date and time in local time.</summary>
        [JsonIgnore]
        public virtual DateTime? DateTime
        {
            get => DateTimeDateTimeOffset?.LocalDateTime;
            set => DateTimeDateTimeOffset = value.HasValue ? new DateTimeOffset(value.Value) : null;
        }

        [JsonProperty("etag")] public virtual string ETag { get; set; }
    }

    public class Event : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("location")] public virtual string Location { get; set; }
        [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
        [JsonProperty("end")] public virtual EventDateTime End { get; set; }
        /// <summary>"confirmed", "tentative" or "cancelled".</summary>
        [JsonProperty("status")] public virtual string Status { get; set; }
        /// <summary>"opaque" (busy) or "transparent" (free).</summary>
        [JsonProperty("transparency")] public virtual string Transparency { get; set; }
        [JsonProperty("colorId")] public virtual string ColorId { get; set; }
        [JsonProperty("organizer")] public virtual OrganizerData Organizer { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
        /// <summary>RFC 3339 creation and last-change times as sent by the server.</summary>
        [JsonProperty("created")] public virtual string CreatedRaw { get; set; }
        [JsonProperty("updated")] public virtual string UpdatedRaw { get; set; }

        /// <summary>
        /// Both offset properties here are get-only. In the Google client library they also have
        /// setters that write CreatedRaw and UpdatedRaw.
        /// </summary>
        [JsonIgnore]
        public virtual DateTimeOffset? CreatedDateTimeOffset
        {
            get => DateTimeOffset.TryParse(CreatedRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;
        }

        [JsonIgnore]
        public virtual DateTimeOffset? UpdatedDateTimeOffset
        {
            get => DateTimeOffset.TryParse(UpdatedRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;
        }

        public class OrganizerData
        {
            [JsonProperty("displayName")] public virtual string DisplayName { get; set; }
            [JsonProperty("email")] public virtual string Email { get; set; }
            [JsonProperty("self")] public virtual bool? Self { get; set; }
        }
    }

    public class Events : IDirectResponseSchema
    {
        [JsonProperty("items")] public virtual IList<Event> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
    }

    public class CalendarListEntry : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("summaryOverride")] public virtual string SummaryOverride { get; set; }
        [JsonProperty("primary")] public virtual bool? Primary { get; set; }
        [JsonProperty("backgroundColor")] public virtual string BackgroundColor { get; set; }
        /// <summary>"owner", "writer", "reader" or "freeBusyReader".</summary>
        [JsonProperty("accessRole")] public virtual string AccessRole { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
    }

    public class CalendarList : IDirectResponseSchema
    {
        [JsonProperty("items")] public virtual IList<CalendarListEntry> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
    }
}
