// Stand-in for the Google Calendar API v3 client library (Google.Apis.Calendar.v3): only the
// calendar list and event list calls the Google calendar plug-in makes, on the Google.Apis core
// library, which does the HTTP, the credentials and the JSON. Not Google's generated code.
using System;
using System.Collections.Generic;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public static class Scope
        {
            /// <summary>Read access to the user's calendars.</summary>
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public override string Name => "calendar";

        /// <summary>The initializer's BaseUri, else Google's.</summary>
        public override string BaseUri => BaseUriOverride ?? "https://www.googleapis.com/calendar/v3/";

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => Array.Empty<string>();

        public virtual CalendarListResource CalendarList { get; }

        public virtual EventsResource Events { get; }
    }

    /// <summary>A GET request of the calendar API; the core library builds its address and reads its answer.</summary>
    public abstract class CalendarGetRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarGetRequest(IClientService service) : base(service)
        {
        }

        public override string HttpMethod => "GET";

        public override string MethodName => RestPath;
    }

    public class CalendarListResource
    {
        private readonly IClientService service;

        public CalendarListResource(IClientService service) => this.service = service;

        /// <summary>The calendars on the user's calendar list.</summary>
        public virtual ListRequest List() => new ListRequest(service);

        public class ListRequest : CalendarGetRequest<CalendarList>
        {
            public ListRequest(IClientService service) : base(service) => InitParameters();

            public override string RestPath => "users/me/calendarList";
        }
    }

    public class EventsResource
    {
        private readonly IClientService service;

        public EventsResource(IClientService service) => this.service = service;

        /// <summary>The events of one calendar.</summary>
        public virtual ListRequest List(string calendarId) => new ListRequest(service, calendarId);

        public class ListRequest : CalendarGetRequest<Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
                InitParameters();
            }

            public override string RestPath => "calendars/{calendarId}/events";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("calendarId", new Parameter { Name = "calendarId", IsRequired = true, ParameterType = "path" });
                foreach (var name in new[] { "singleEvents", "timeMin", "timeMax" })
                    RequestParameters.Add(name, new Parameter { Name = name, IsRequired = false, ParameterType = "query" });
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            /// <summary>Recurring events as their single instances.</summary>
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual string TimeMinRaw { get; private set; }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual string TimeMaxRaw { get; private set; }

            /// <summary>Only events that end after this instant.</summary>
            public virtual DateTimeOffset? TimeMinDateTimeOffset
            {
                get => DiscoveryFormat.ParseDateTimeToDateTimeOffset(TimeMinRaw);
                set => TimeMinRaw = DiscoveryFormat.FormatDateTimeOffsetToDateTime(value);
            }

            /// <summary>Only events that start before this instant.</summary>
            public virtual DateTimeOffset? TimeMaxDateTimeOffset
            {
                get => DiscoveryFormat.ParseDateTimeToDateTimeOffset(TimeMaxRaw);
                set => TimeMaxRaw = DiscoveryFormat.FormatDateTimeOffsetToDateTime(value);
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList : IDirectResponseSchema
    {
        [JsonProperty("items")]
        public virtual IList<CalendarListEntry> Items { get; set; }

        public virtual string ETag { get; set; }
    }

    public class CalendarListEntry : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        /// <summary>The calendar's colour as "#rrggbb".</summary>
        [JsonProperty("backgroundColor")]
        public virtual string BackgroundColor { get; set; }

        public virtual string ETag { get; set; }
    }

    public class Events : IDirectResponseSchema
    {
        /// <summary>The calendar's title.</summary>
        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("items")]
        public virtual IList<Event> Items { get; set; }

        public virtual string ETag { get; set; }
    }

    public class Event : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("description")]
        public virtual string Description { get; set; }

        [JsonProperty("location")]
        public virtual string Location { get; set; }

        [JsonProperty("start")]
        public virtual EventDateTime Start { get; set; }

        /// <summary>Exclusive end; for an all-day event, the day after its last day.</summary>
        [JsonProperty("end")]
        public virtual EventDateTime End { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>Either a date ("yyyy-MM-dd", all-day events) or an instant (RFC 3339).</summary>
    public class EventDateTime : IDirectResponseSchema
    {
        [JsonProperty("date")]
        public virtual string Date { get; set; }

        [JsonProperty("dateTime")]
        public virtual string DateTimeRaw { get; set; }

        /// <summary>The instant as this machine's local time; null for an all-day event.</summary>
        [JsonIgnore]
        public virtual DateTime? DateTime => DateTimeRaw == null ? null : DiscoveryFormat.ParseDateTimeToDateTimeOffset(DateTimeRaw)?.LocalDateTime;

        public virtual string ETag { get; set; }
    }
}
