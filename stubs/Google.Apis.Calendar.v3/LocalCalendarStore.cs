// Stand-in for Google's calendar server (not the real one): the calendar REST calls the requests
// send are answered from a local JSON file (the calendar list and each calendar's events), so the
// program's calendar sync runs without Google. A new store holds one primary calendar.
using System.Globalization;
using System.Net;
using System.Text;
using Google.Apis.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Apis.Calendar.v3
{
    public static class LocalCalendarStore
    {
        /// <summary>The store file; by default in the user's application data folder.</summary>
        public static string FilePath { get; set; }

        internal static string CurrentPath => FilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Google.Apis.Calendar.v3", "calendar-store.json");

        private static readonly object Gate = new();

        internal static (HttpStatusCode, JToken) Handle(string method, string path, IDictionary<string, string> query, JObject body)
        {
            lock (Gate)
            {
                var file = CurrentPath;
                var store = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
                if (store["calendars"] is not JArray calendars || calendars.Count == 0)
                    store["calendars"] = calendars = new JArray(new JObject { ["id"] = "primary", ["summary"] = "Kalender", ["primary"] = true, ["accessRole"] = "owner" });
                var events = store["events"] as JObject ?? (JObject)(store["events"] = new JObject());

                var seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                if (seg.Length == 3 && seg[0] == "users" && seg[2] == "calendarList" && method == "GET")
                    return (HttpStatusCode.OK, new JObject { ["items"] = calendars });
                if (seg.Length < 3 || seg[0] != "calendars" || seg[2] != "events")
                    return Error(HttpStatusCode.NotFound, "Not Found");
                if (!calendars.Any(c => string.Equals((string)c["id"], seg[1], StringComparison.OrdinalIgnoreCase)))
                    return Error(HttpStatusCode.NotFound, "Calendar not found");
                var list = events[seg[1]] as JArray ?? (JArray)(events[seg[1]] = new JArray());
                JObject Find(string id) => list.OfType<JObject>().FirstOrDefault(e => (string)e["id"] == id);
                string now = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK", CultureInfo.InvariantCulture);

                (HttpStatusCode, JToken) Saved(HttpStatusCode status, JToken result)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    File.WriteAllText(file, store.ToString(Formatting.None));
                    return (status, result);
                }

                if (seg.Length == 3 && method == "GET")
                    return (HttpStatusCode.OK, ListEvents(list, query));
                if (seg.Length == 3 && method == "POST")
                {
                    body["id"] = Guid.NewGuid().ToString("N");
                    body["status"] ??= "confirmed";
                    // The organizer email is the calendar id, for example "primary", where
                    // Google's server gives the owner's address.
                    body["organizer"] ??= new JObject { ["email"] = seg[1] };
                    body["created"] = body["updated"] = now;
                    list.Add(body);
                    return Saved(HttpStatusCode.OK, body);
                }

                var ev = Find(seg[3]);
                if (ev == null) return Error(HttpStatusCode.NotFound, "Not Found");
                if (seg.Length == 5 && seg[4] == "move" && method == "POST")
                {
                    if (!query.TryGetValue("destination", out var dest) || !calendars.Any(c => string.Equals((string)c["id"], dest, StringComparison.OrdinalIgnoreCase)))
                        return Error(HttpStatusCode.NotFound, "Destination calendar not found");
                    ev.Remove();
                    ev["updated"] = now;
                    (events[dest] as JArray ?? (JArray)(events[dest] = new JArray())).Add(ev);
                    return Saved(HttpStatusCode.OK, ev);
                }
                switch (method)
                {
                    case "GET":
                        return (HttpStatusCode.OK, ev);
                    case "PUT":
                        body["id"] = ev["id"];
                        body["created"] = ev["created"];
                        body["updated"] = now;
                        ev.Replace(body);
                        return Saved(HttpStatusCode.OK, body);
                    case "DELETE":
                        // Like Google, a deleted event stays as "cancelled"; deleting it again fails.
                        if ((string)ev["status"] == "cancelled") return Error(HttpStatusCode.Gone, "Resource has been deleted");
                        ev["status"] = "cancelled";
                        ev["updated"] = now;
                        return Saved(HttpStatusCode.NoContent, null);
                }
                return Error(HttpStatusCode.MethodNotAllowed, "Method not allowed");
            }
        }

        private static JObject ListEvents(JArray list, IDictionary<string, string> query)
        {
            static DateTimeOffset? At(JToken t) =>
                DateTimeOffset.TryParse((string)t?["dateTime"] ?? (string)t?["date"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;
            DateTimeOffset? Q(string name) =>
                query.TryGetValue(name, out var s) && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;

            var min = Q("timeMin");
            var max = Q("timeMax");
            bool showDeleted = query.TryGetValue("showDeleted", out var sd) && sd == "true";
            // singleEvents is ignored, so recurring events are never expanded into instances.
            // orderBy=startTime is also accepted without singleEvents, which Google's server
            // rejects.
            var matching = list.OfType<JObject>()
                .Where(e => showDeleted || (string)e["status"] != "cancelled")
                .Where(e => min == null || (At(e["end"]) ?? At(e["start"])) > min)
                .Where(e => max == null || At(e["start"]) < max);
            matching = query.TryGetValue("orderBy", out var order) && order == "updated"
                ? matching.OrderBy(e => (string)e["updated"], StringComparer.Ordinal)
                : matching.OrderBy(e => At(e["start"]));
            var all = matching.ToList();
            // The page token is a plain item offset here, while Google's tokens are opaque.
            int skip = query.TryGetValue("pageToken", out var p) && int.TryParse(p, out var s) ? s : 0;
            // maxResults has no upper bound here, unlike Google's server, which caps it at 2500.
            int take = query.TryGetValue("maxResults", out var m) && int.TryParse(m, out var n) && n > 0 ? n : 250;
            var page = new JObject { ["items"] = new JArray(all.Skip(skip).Take(take)) };
            if (skip + take < all.Count) page["nextPageToken"] = (skip + take).ToString(CultureInfo.InvariantCulture);
            return page;
        }

        private static (HttpStatusCode, JToken) Error(HttpStatusCode status, string message) =>
            (status, new JObject { ["error"] = new JObject { ["code"] = (int)status, ["message"] = message } });
    }

    /// <summary>Hands the service's HTTP calls to the local store.</summary>
    internal sealed class LocalCalendarStoreHttpClientFactory : HttpClientFactory
    {
        protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args) => new Handler();

        private sealed class Handler : HttpMessageHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var uri = request.RequestUri!;
                string path = uri.AbsolutePath;
                int root = path.IndexOf("/calendar/v3/", StringComparison.Ordinal);
                path = root >= 0 ? path[(root + "/calendar/v3/".Length)..] : path;
                var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(kv => kv.Split('=', 2))
                    .ToDictionary(kv => Uri.UnescapeDataString(kv[0]), kv => kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : string.Empty);
                string text = null;
                if (request.Content != null)
                {
                    // The client sends request bodies gzip-compressed.
                    var raw = await request.Content.ReadAsStreamAsync(cancellationToken);
                    if (request.Content.Headers.ContentEncoding.Contains("gzip"))
                        raw = new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress);
                    text = await new StreamReader(raw).ReadToEndAsync(cancellationToken);
                }
                var body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);

                var (status, result) = LocalCalendarStore.Handle(request.Method.Method, path, query, body);
                var response = new HttpResponseMessage(status) { RequestMessage = request };
                if (result != null)
                    response.Content = new StringContent(result.ToString(Formatting.None), Encoding.UTF8, "application/json");
                return response;
            }
        }
    }
}
