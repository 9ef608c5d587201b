// Stand-in for Google.Apis.Calendar.v3's CalendarService (not the real client): the Events and
// CalendarList requests read and write a local JSON store (CalendarService.StorePath) instead of
// Google's servers, so the program's calendar sync runs against it.
using System.Net;
using System.Text.Json;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3;

public class CalendarService
{
    public static class Scope
    {
        public const string Calendar = "https://www.googleapis.com/auth/calendar";
    }

    /// <summary>The store file; by default in the user's application data folder.</summary>
    public static string StorePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Google.Apis.Calendar.v3", "store.json");

    public CalendarService(BaseClientService.Initializer initializer)
    {
        Events = new EventsResource();
        CalendarList = new CalendarListResource();
    }

    public EventsResource Events { get; }
    public CalendarListResource CalendarList { get; }
}

/// <summary>The store: the calendar list and each calendar's events. A new store holds the
/// owner's primary calendar.</summary>
internal sealed class LocalStore
{
    private static readonly object Gate = new();

    public List<CalendarListEntry> Calendars { get; set; } = new();
    public Dictionary<string, List<Event>> Events { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static T Use<T>(Func<LocalStore, T> work, bool save = false)
    {
        lock (Gate)
        {
            var path = CalendarService.StorePath;
            var store = File.Exists(path) ? JsonSerializer.Deserialize<LocalStore>(File.ReadAllText(path)) ?? new() : new();
            if (store.Calendars.Count == 0)
                store.Calendars.Add(new CalendarListEntry { Id = "primary", Summary = "Kalender", Primary = true, AccessRole = "owner", BackgroundColor = "#0288D1" });
            var result = work(store);
            if (save)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(store));
            }
            return result;
        }
    }

    public List<Event> EventsOf(string calendarId)
    {
        if (!Calendars.Any(c => string.Equals(c.Id, calendarId, StringComparison.OrdinalIgnoreCase)))
            throw Error(HttpStatusCode.NotFound, $"Calendar {calendarId} not found");
        if (!Events.TryGetValue(calendarId, out var list))
            Events[calendarId] = list = new List<Event>();
        return list;
    }

    public Event Find(string calendarId, string eventId) =>
        EventsOf(calendarId).FirstOrDefault(e => e.Id == eventId) ?? throw Error(HttpStatusCode.NotFound, $"Event {eventId} not found");

    public static GoogleApiException Error(HttpStatusCode status, string message) =>
        new("calendar", message) { HttpStatusCode = status };

    public static Event Copy(Event e) => JsonSerializer.Deserialize<Event>(JsonSerializer.Serialize(e))!;
}

public abstract class StoreRequest<T>
{
    public Task<T> ExecuteAsync(CancellationToken cancellationToken = default) => Task.FromResult(Execute());

    public abstract T Execute();
}

public class CalendarListResource
{
    public ListRequest List() => new();

    public class ListRequest : StoreRequest<CalendarList>
    {
        public override CalendarList Execute() => LocalStore.Use(s => new CalendarList { Items = s.Calendars.ToList() });
    }
}

public class EventsResource
{
    public ListRequest List(string calendarId) => new(calendarId);
    public GetRequest Get(string calendarId, string eventId) => new(calendarId, eventId);
    public InsertRequest Insert(Event body, string calendarId) => new(body, calendarId);
    public UpdateRequest Update(Event body, string calendarId, string eventId) => new(body, calendarId, eventId);
    public MoveRequest Move(string calendarId, string eventId, string destination) => new(calendarId, eventId, destination);
    public DeleteRequest Delete(string calendarId, string eventId) => new(calendarId, eventId);

    public class ListRequest : StoreRequest<Events>
    {
        private readonly string _calendarId;
        public ListRequest(string calendarId) => _calendarId = calendarId;

        public enum OrderByEnum { StartTime, Updated }

        public DateTimeOffset? TimeMinDateTimeOffset { get; set; }
        public DateTimeOffset? TimeMaxDateTimeOffset { get; set; }
        public bool? ShowDeleted { get; set; }
        public bool? SingleEvents { get; set; }
        public int? MaxResults { get; set; }
        public OrderByEnum? OrderBy { get; set; }
        public string? PageToken { get; set; }

        public override Events Execute() => LocalStore.Use(s =>
        {
            var matching = s.EventsOf(_calendarId)
                .Where(e => ShowDeleted == true || !string.Equals(e.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                .Where(e => TimeMinDateTimeOffset == null || EndOf(e) > TimeMinDateTimeOffset)
                .Where(e => TimeMaxDateTimeOffset == null || StartOf(e) < TimeMaxDateTimeOffset);
            matching = OrderBy == OrderByEnum.Updated
                ? matching.OrderBy(e => e.UpdatedDateTimeOffset)
                : matching.OrderBy(StartOf);
            var all = matching.ToList();
            int skip = int.TryParse(PageToken, out var p) ? p : 0;
            int take = MaxResults is > 0 ? MaxResults.Value : 250;
            return new Events
            {
                Items = all.Skip(skip).Take(take).ToList(),
                NextPageToken = skip + take < all.Count ? (skip + take).ToString() : null
            };
        });

        private static DateTimeOffset StartOf(Event e) => At(e.Start) ?? DateTimeOffset.MinValue;
        private static DateTimeOffset EndOf(Event e) => At(e.End) ?? At(e.Start) ?? DateTimeOffset.MaxValue;

        private static DateTimeOffset? At(EventDateTime? t) =>
            t?.DateTimeDateTimeOffset ?? (DateTimeOffset.TryParse(t?.Date, out var d) ? d : null);
    }

    public class GetRequest : StoreRequest<Event>
    {
        private readonly string _calendarId, _eventId;
        public GetRequest(string calendarId, string eventId) => (_calendarId, _eventId) = (calendarId, eventId);

        public override Event Execute() => LocalStore.Use(s => LocalStore.Copy(s.Find(_calendarId, _eventId)));
    }

    public class InsertRequest : StoreRequest<Event>
    {
        private readonly Event _body;
        private readonly string _calendarId;
        public InsertRequest(Event body, string calendarId) => (_body, _calendarId) = (body, calendarId);

        public override Event Execute() => LocalStore.Use(s =>
        {
            var e = LocalStore.Copy(_body);
            e.Id = Guid.NewGuid().ToString("N");
            e.Status ??= "confirmed";
            e.Organizer ??= new Event.OrganizerData { Email = _calendarId };
            e.CreatedDateTimeOffset = e.UpdatedDateTimeOffset = DateTimeOffset.Now;
            s.EventsOf(_calendarId).Add(e);
            return LocalStore.Copy(e);
        }, save: true);
    }

    public class UpdateRequest : StoreRequest<Event>
    {
        private readonly Event _body;
        private readonly string _calendarId, _eventId;
        public UpdateRequest(Event body, string calendarId, string eventId) => (_body, _calendarId, _eventId) = (body, calendarId, eventId);

        public override Event Execute() => LocalStore.Use(s =>
        {
            var old = s.Find(_calendarId, _eventId);
            var e = LocalStore.Copy(_body);
            e.Id = _eventId;
            e.CreatedDateTimeOffset = old.CreatedDateTimeOffset;
            e.UpdatedDateTimeOffset = DateTimeOffset.Now;
            var list = s.EventsOf(_calendarId);
            list[list.IndexOf(old)] = e;
            return LocalStore.Copy(e);
        }, save: true);
    }

    public class MoveRequest : StoreRequest<Event>
    {
        private readonly string _calendarId, _eventId, _destination;
        public MoveRequest(string calendarId, string eventId, string destination) => (_calendarId, _eventId, _destination) = (calendarId, eventId, destination);

        public override Event Execute() => LocalStore.Use(s =>
        {
            var e = s.Find(_calendarId, _eventId);
            var target = s.EventsOf(_destination);
            s.EventsOf(_calendarId).Remove(e);
            e.UpdatedDateTimeOffset = DateTimeOffset.Now;
            target.Add(e);
            return LocalStore.Copy(e);
        }, save: true);
    }

    /// <summary>Like Google, a deleted event stays as "cancelled"; deleting it again fails.</summary>
    public class DeleteRequest : StoreRequest<string>
    {
        private readonly string _calendarId, _eventId;
        public DeleteRequest(string calendarId, string eventId) => (_calendarId, _eventId) = (calendarId, eventId);

        public override string Execute() => LocalStore.Use(s =>
        {
            var e = s.Find(_calendarId, _eventId);
            if (string.Equals(e.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                throw LocalStore.Error(HttpStatusCode.Gone, $"Event {_eventId} already deleted");
            e.Status = "cancelled";
            e.UpdatedDateTimeOffset = DateTimeOffset.Now;
            return string.Empty;
        }, save: true);
    }
}
