// Local stand-in for the cloud calendar servers: serves Google Calendar API v3 (calendarList,
// events) and Microsoft Graph (me/calendarview) from one JSON data file, on 127.0.0.1 only.
// Not the services' own code; recurring events are not expanded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CalendarServer
{
    public sealed class LocalCalendarServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JsonArray _calendars;

        public string BaseAddress { get; }

        private LocalCalendarServer(string dataFile, int port)
        {
            _calendars = JsonNode.Parse(File.ReadAllText(dataFile))!["calendars"]!.AsArray();
            if (port == 0)
            {
                // HttpListener cannot take port 0, so a free port is asked of the system first.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseAddress = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseAddress);
        }

        /// <summary>Starts serving the data file; port 0 takes a free port.</summary>
        public static LocalCalendarServer Start(string dataFile, int port = 0)
        {
            var server = new LocalCalendarServer(dataFile, port);
            server._listener.Start();
            Task.Run(server.Listen);
            return server;
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: CalendarServer <data.json> [port]");
                Environment.Exit(2);
            }
            using var server = Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
            Console.WriteLine("listening on " + server.BaseAddress);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() => _listener.Close();

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) when (!_listener.IsListening) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status;
            JsonNode body;
            try
            {
                (status, body) = Answer(context.Request);
            }
            catch (FormatException exception)
            {
                (status, body) = (400, Error(400, exception.Message));
            }
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, JsonNode) Answer(HttpListenerRequest request)
        {
            var authorization = request.Headers["Authorization"] ?? "";
            // Any non-empty bearer token is accepted here without being checked, unlike Google and
            // Graph, which reject a token they cannot validate.
            if (!authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim().Length == 0)
                return (401, Error(401, "Request is missing a valid bearer token."));
            var path = request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            var query = request.QueryString;

            if (path is ["calendar", "v3", "users", "me", "calendarList"])
                return (200, new JsonObject
                {
                    ["kind"] = "calendar#calendarList",
                    ["items"] = new JsonArray(_calendars.Select(c => (JsonNode)new JsonObject
                    {
                        // Each calendar list entry carries only id, summary and backgroundColor
                        // here, while Google's entries carry more fields.
                        ["id"] = (string)c!["id"]!, ["summary"] = (string)c["summary"], ["backgroundColor"] = (string)c["color"]
                    }).ToArray())
                });

            if (path is ["calendar", "v3", "calendars", var calendarId, "events"])
            {
                var calendar = _calendars.FirstOrDefault(c => (string)c!["id"]! == calendarId);
                if (calendar == null)
                    return (404, Error(404, "Not Found", "notFound"));
                var items = InRange(calendar, query["timeMin"], query["timeMax"]).Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = (string)e["id"]!, ["summary"] = (string)e["subject"], ["description"] = (string)e["description"],
                    ["location"] = (string)e["location"], ["start"] = GoogleTime(e, "start"), ["end"] = GoogleTime(e, "end")
                });
                // All matching events come back in one response with no nextPageToken, whereas
                // Google splits long event lists into pages.
                return (200, new JsonObject { ["kind"] = "calendar#events", ["summary"] = (string)calendar["summary"], ["items"] = new JsonArray(items.ToArray()) });
            }

            if (path is ["v1.0", "me", "calendarview"])
            {
                if (query["startdatetime"] == null || query["enddatetime"] == null)
                    return (400, Error(400, "This request requires a time window specified by the query string parameters StartDateTime and EndDateTime.", "ErrorInvalidParameter"));
                var calendar = _calendars.FirstOrDefault(c => (bool?)c!["default"] == true) ?? _calendars.First();
                // Graph answers in UTC unless the Prefer header names another time zone.
                var zone = TimeZoneInfo.Utc;
                var prefer = request.Headers["Prefer"] ?? "";
                if (prefer.StartsWith("outlook.timezone=") && TimeZoneInfo.TryFindSystemTimeZoneById(prefer.Substring(17).Trim('"'), out var preferred))
                    zone = preferred;
                var select = query["$select"]?.Split(',').Select(s => s.Trim()).ToHashSet();
                var top = int.Parse(query["$top"] ?? "10", CultureInfo.InvariantCulture);
                // Events beyond $top are dropped and no @odata.nextLink is given, whereas Graph
                // offers the rest on further pages.
                var values = InRange(calendar!, query["startdatetime"], query["enddatetime"]).Take(top).Select(e =>
                {
                    var item = new JsonObject { ["id"] = (string)e["id"]! };
                    foreach (var (name, value) in GraphFields(e, zone))
                        if (select == null || select.Contains(name))
                            item[name] = value;
                    return (JsonNode)item;
                });
                return (200, new JsonObject { ["value"] = new JsonArray(values.ToArray()) });
            }

            return (404, Error(404, "Not Found", "notFound"));
        }

        /// <summary>The calendar's events that overlap [min, max), earliest first; a missing bound is open.</summary>
        private static IEnumerable<JsonObject> InRange(JsonNode calendar, string? min, string? max)
        {
            var from = min == null ? DateTimeOffset.MinValue : ParseInstant(min);
            var to = max == null ? DateTimeOffset.MaxValue : ParseInstant(max);
            return (calendar["events"]?.AsArray() ?? new JsonArray()).Select(e => e!.AsObject())
                .Where(e => Local(e, "end") > from && Local(e, "start") < to)
                .OrderBy(e => Local(e, "start"));
        }

        /// <summary>An instant from a query; one with no offset is taken as UTC, as Graph does.</summary>
        private static DateTimeOffset ParseInstant(string value)
            => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

        private static bool IsAllDay(JsonObject e) => (bool?)e["isAllDay"] ?? false;

        /// <summary>The data file's times are clock times of this machine's zone; a date is its midnight.</summary>
        private static DateTimeOffset Local(JsonObject e, string name)
            => new DateTimeOffset(DateTime.Parse((string)e[name]!, CultureInfo.InvariantCulture));

        private static JsonObject GoogleTime(JsonObject e, string name)
            => IsAllDay(e)
                ? new JsonObject { ["date"] = Local(e, name).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
                : new JsonObject { ["dateTime"] = Local(e, name).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) };

        private static IEnumerable<(string, JsonNode?)> GraphFields(JsonObject e, TimeZoneInfo zone)
        {
            JsonNode GraphTime(string name)
            {
                // An all-day event keeps its midnights whatever the zone.
                var time = IsAllDay(e) ? Local(e, name).DateTime : TimeZoneInfo.ConvertTime(Local(e, name), zone).DateTime;
                return new JsonObject { ["dateTime"] = time.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = zone.Id };
            }

            yield return ("subject", (string)e["subject"]);
            yield return ("start", GraphTime("start"));
            yield return ("end", GraphTime("end"));
            yield return ("isAllDay", IsAllDay(e));
            // isCancelled, sensitivity and type are fixed values here, whatever the event is, and
            // showAs is "busy" when the data file gives none.
            yield return ("isCancelled", false);
            yield return ("location", new JsonObject { ["displayName"] = (string)e["location"] ?? "" });
            yield return ("categories", new JsonArray((e["categories"]?.AsArray() ?? new JsonArray()).Select(c => (JsonNode)(string)c!).ToArray()));
            yield return ("showAs", (string)e["showAs"] ?? "busy");
            yield return ("body", new JsonObject { ["contentType"] = "text", ["content"] = (string)e["description"] ?? "" });
            yield return ("sensitivity", "normal");
            yield return ("iCalUId", (string)e["id"]!);
            yield return ("type", "singleInstance");
        }

        private static JsonNode Error(int code, string message, string reason = "invalid")
            => new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["code"] = code, ["message"] = message,
                    ["errors"] = new JsonArray(new JsonObject { ["domain"] = "global", ["reason"] = reason, ["message"] = message })
                }
            };
    }
}
