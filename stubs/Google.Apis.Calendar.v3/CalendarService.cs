// Stand-in for the Google Calendar v3 client library: the service and the requests the program
// sends (calendar list, event list/get/insert/update/move/delete), built on the request machinery
// of the Google.Apis package, which does the HTTP calls, authorisation and JSON work. The calls
// are answered by the local calendar store (LocalCalendarStore.cs) instead of Google's server.
using System.Globalization;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(UseLocalStore(initializer))
        {
            Events = new EventsResource(this);
            CalendarList = new CalendarListResource(this);
        }

        private static Initializer UseLocalStore(Initializer initializer)
        {
            // Every service built here answers from the local store, whatever HttpClientFactory
            // the initializer holds, and the caller's initializer is changed in place. The real
            // CalendarService keeps that factory and calls Google's server.
            initializer.HttpClientFactory = new LocalCalendarStoreHttpClientFactory();
            return initializer;
        }

        public override IList<string> Features => Array.Empty<string>();
        public override string Name => "calendar";
        public override string BaseUri => "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";

        public virtual EventsResource Events { get; }
        public virtual CalendarListResource CalendarList { get; }

        public class Scope
        {
            /// <summary>
            /// The library also defines CalendarEventsReadonly and further scopes that are not
            /// listed here.
            /// </summary>
            public static string Calendar = "https://www.googleapis.com/auth/calendar";
            public static string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
            public static string CalendarEvents = "https://www.googleapis.com/auth/calendar.events";
        }
    }

    public abstract class CalendarBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarBaseServiceRequest(IClientService service) : base(service) { }

        protected void AddParameter(string name, string type, bool required = false)
            => RequestParameters.Add(name, new Parameter { Name = name, IsRequired = required, ParameterType = type });
    }

    public class CalendarListResource
    {
        private readonly IClientService _service;
        public CalendarListResource(IClientService service) => _service = service;

        public virtual ListRequest List() => new ListRequest(_service);

        public class ListRequest : CalendarBaseServiceRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service) => InitParameters();

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "users/me/calendarList";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("pageToken", "query");
            }
        }
    }

    public class EventsResource
    {
        private readonly IClientService _service;
        public EventsResource(IClientService service) => _service = service;

        public virtual ListRequest List(string calendarId) => new ListRequest(_service, calendarId);
        public virtual GetRequest Get(string calendarId, string eventId) => new GetRequest(_service, calendarId, eventId);
        public virtual InsertRequest Insert(Event body, string calendarId) => new InsertRequest(_service, body, calendarId);
        public virtual UpdateRequest Update(Event body, string calendarId, string eventId) => new UpdateRequest(_service, body, calendarId, eventId);
        public virtual MoveRequest Move(string calendarId, string eventId, string destination) => new MoveRequest(_service, calendarId, eventId, destination);
        public virtual DeleteRequest Delete(string calendarId, string eventId) => new DeleteRequest(_service, calendarId, eventId);

        private static string Rfc3339(DateTimeOffset? value)
            => value?.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK", CultureInfo.InvariantCulture);

        public class ListRequest : CalendarBaseServiceRequest<Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
                InitParameters();
            }

            public enum OrderByEnum
            {
                [StringValue("startTime")] StartTime,
                [StringValue("updated")] Updated,
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }
            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual string TimeMinRaw { get; private set; }
            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual string TimeMaxRaw { get; private set; }
            [RequestParameter("showDeleted", RequestParameterType.Query)]
            public virtual bool? ShowDeleted { get; set; }
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }
            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }
            [RequestParameter("orderBy", RequestParameterType.Query)]
            public virtual OrderByEnum? OrderBy { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            /// <summary>
            /// The getter always gives null in this stub, while the library's gives back the value
            /// parsed from TimeMinRaw.
            /// </summary>
            public virtual DateTimeOffset? TimeMinDateTimeOffset { get => null; set => TimeMinRaw = Rfc3339(value); }
            /// <summary>
            /// This is likewise null here, where the library parses TimeMaxRaw.
            /// </summary>
            public virtual DateTimeOffset? TimeMaxDateTimeOffset { get => null; set => TimeMaxRaw = Rfc3339(value); }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "calendars/{calendarId}/events";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path", true);
                // Only these query parameters exist here; the library's list request also takes q,
                // syncToken, updatedMin and more.
                foreach (var q in new[] { "timeMin", "timeMax", "showDeleted", "singleEvents", "maxResults", "orderBy", "pageToken" })
                    AddParameter(q, "query");
            }
        }

        public class GetRequest : CalendarBaseServiceRequest<Event>
        {
            public GetRequest(IClientService service, string calendarId, string eventId) : base(service)
            {
                CalendarId = calendarId;
                EventId = eventId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }
            [RequestParameter("eventId", RequestParameterType.Path)]
            public virtual string EventId { get; private set; }

            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "calendars/{calendarId}/events/{eventId}";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path", true);
                AddParameter("eventId", "path", true);
            }
        }

        public class InsertRequest : CalendarBaseServiceRequest<Event>
        {
            private readonly Event _body;

            public InsertRequest(IClientService service, Event body, string calendarId) : base(service)
            {
                _body = body;
                CalendarId = calendarId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            protected override object GetBody() => _body;
            public override string MethodName => "insert";
            public override string HttpMethod => "POST";
            public override string RestPath => "calendars/{calendarId}/events";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path", true);
            }
        }

        public class UpdateRequest : CalendarBaseServiceRequest<Event>
        {
            private readonly Event _body;

            public UpdateRequest(IClientService service, Event body, string calendarId, string eventId) : base(service)
            {
                _body = body;
                CalendarId = calendarId;
                EventId = eventId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }
            [RequestParameter("eventId", RequestParameterType.Path)]
            public virtual string EventId { get; private set; }

            protected override object GetBody() => _body;
            public override string MethodName => "update";
            public override string HttpMethod => "PUT";
            public override string RestPath => "calendars/{calendarId}/events/{eventId}";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path", true);
                AddParameter("eventId", "path", true);
            }
        }

        public class MoveRequest : CalendarBaseServiceRequest<Event>
        {
            public MoveRequest(IClientService service, string calendarId, string eventId, string destination) : base(service)
            {
                CalendarId = calendarId;
                EventId = eventId;
                Destination = destination;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }
            [RequestParameter("eventId", RequestParameterType.Path)]
            public virtual string EventId { get; private set; }
            [RequestParameter("destination", RequestParameterType.Query)]
            public virtual string Destination { get; private set; }

            public override string MethodName => "move";
            public override string HttpMethod => "POST";
            public override string RestPath => "calendars/{calendarId}/events/{eventId}/move";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path", true);
                AddParameter("eventId", "path", true);
                AddParameter("destination", "query", true);
            }
        }

        public class DeleteRequest : CalendarBaseServiceRequest<string>
        {
            public DeleteRequest(IClientService service, string calendarId, string eventId) : base(service)
            {
                CalendarId = calendarId;
                EventId = eventId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }
            [RequestParameter("eventId", RequestParameterType.Path)]
            public virtual string EventId { get; private set; }

            public override string MethodName => "delete";
            public override string HttpMethod => "DELETE";
            public override string RestPath => "calendars/{calendarId}/events/{eventId}";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path", true);
                AddParameter("eventId", "path", true);
            }
        }
    }
}
