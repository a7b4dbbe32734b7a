/*
 * Reads calendar events for a time range from the Microsoft Graph calendar view and turns them
 * into appointment records. GetAppoinments turns day numbers into a range and calls
 * GetCalendarItems synchronously. GetCalendarItems loads the timeline's stored credentials into
 * the shared credentials object, renews the token if needed, then sends one authenticated GET and
 * deserializes the reply's "value" array. Each call changes the shared Office365Credentials, so
 * token state carries over between calls. A renewed token is copied back onto the timeline and
 * saved through the messaging client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Json;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials globCredentials;
        private readonly TimelinesMessageClient timelinesMessageClient;

        public Office365CalendarService(
            Office365Credentials globCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient)
        {
            this.globCredentials = globCredentials;
            this.authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
        }

        public async Task<Office365CalendarItem[]> GetCalendarItems(
            DateTime from,
            DateTime to,
            ExchangeCalendarTimeline timeline = null)
        {
            // A timeline's read uses the token stored on it.
            if (timeline != null)
                globCredentials.SetGlobalCredentialsFromTimelineOptions(timeline);

            // Runs after the timeline's credentials are loaded, so validity is judged on those,
            // and before the header is built, so the header carries any renewed token.
            await EnsureTokenIsActive(timeline).ConfigureAwait(false);

            var authenticationHeaderValue = new AuthenticationHeaderValue(
                "Bearer",
                globCredentials.AccessToken);

            using var httpClient = new HttpClient();

            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // Asks the service to give start and end times in the local time zone, so
            // GetAppoinments can use the dateTime values as they come.
            httpClient.DefaultRequestHeaders.Add("Prefer",
                "outlook.timezone=\"" + TimeZoneInfo.Local.Id + "\"");

            httpClient.DefaultRequestHeaders.Authorization = authenticationHeaderValue;

            // The service's address is a setting (GRAPH_ADDRESS), the real one unless it is set.
            var address = Environment.GetEnvironmentVariable("GRAPH_ADDRESS") ?? "https://graph.microsoft.com/v1.0/";

            // The range is formatted without a time zone offset, in the invariant culture, and at
            // most 1000 events come back from this single request.
            var response = await httpClient.GetAsync(
                string.Create(CultureInfo.InvariantCulture, $"{address}me/calendarview?startdatetime={from:yyyy-MM-ddTHH:mm:ss}&enddatetime={to:yyyy-MM-ddTHH:mm:ss}") +
                "&$top=1000" +
                "&$select=subject,start,end,isAllDay,isCancelled,body,sensitivity,iCalUId,type,location,categories,showAs").ConfigureAwait(false);

            var str = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // The body is read before this check so that the exception text includes the service's
            // reply.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(
                    $"Error communicating with Office365: {response.StatusCode} - {str}");
            }

            // The reply is an object whose "value" array holds the events; that array is
            // serialized again and read into items with the shared settings.
            return JsonConvert.DeserializeObject<Office365CalendarItem[]>(
                JToken.Parse(str)["value"].ToString(),
                JsonSettings.Default);
        }

        /// <summary>
        /// The calendar items of the days startDate to endDate (day numbers, both included) with
        /// the timeline's stored token.
        /// </summary>
        public List<MyAppoinment> GetAppoinments(Timeline timeline, int startDate, int endDate)
        {
            // Adding one makes the end the start of the next day, e.g. startDate 5 and endDate 7
            // give a range from the start of day 5 to the start of day 8, covering days 5, 6 and
            // 7. The cast throws for any other Timeline type, and GetResult blocks until the
            // request ends, rethrowing its exception directly.
            var calendarItems = GetCalendarItems(
                startDate.AsStartDateTime(TimeSpan.Zero),
                (endDate + 1).AsStartDateTime(TimeSpan.Zero),
                (ExchangeCalendarTimeline)timeline).GetAwaiter().GetResult();

            // The service writes the free/busy state in lower case ("busy"); the callers compare
            // with the capitalised form ("Busy").
            return calendarItems.Select(item => new MyAppoinment
            {
                Name = item.subject,
                StartTime = item.start.dateTime,
                EndTime = item.end.dateTime,
                AllDayEvent = item.isAllDay,
                FreeBusyStatus = char.ToUpperInvariant(item.showAs[0]) + item.showAs.Substring(1)
            }).ToList();
        }

        private async Task EnsureTokenIsActive(
            ExchangeCalendarTimeline timeline)
        {
            // The token must stay valid for at least 15 more minutes, e.g. a token valid until
            // 10:20 UTC is renewed at 10:10, since 10:20 is before 10:25.
            var threshold = TimeSpan.FromMinutes(15);

            if (globCredentials.ValidUntilUtc >= DateTime.UtcNow + threshold)
            {
                return;
            }

            // With no token cache a full authentication runs; otherwise the token is refreshed
            // from the cache.
            if (globCredentials.SerializedTokenCache == null)
            {
                await authentication.AuthenticateAsync().ConfigureAwait(false);
            }
            else
            {
                await authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);
            }

            // Only renewed tokens are written back; a still-valid token returned early above.
            if (timeline != null)
            {
                UpdateSavedTimeline(timeline);
            }
        }

        private void UpdateSavedTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globCredentials.AccessToken;
            timeline.ValidUntilUtc = globCredentials.ValidUntilUtc.FormatIso8601();

            // The cache is stored on the timeline as an int array, one int for each element.
            timeline.SerializedTokenCache = globCredentials.SerializedTokenCache
                .Select(t => (int)t)
                .ToArray();

            timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;

            // Blocks until the save finishes, then takes the returned Timestamp so the in-memory
            // timeline matches the saved one.
            var fresh = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = fresh.Timestamp;
        }
    }
}
