using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Talks to the Google calendar API for the timelines. Each timeline key has its own sign-in,
    /// kept in a file data store in the plug-in's content folder, so a key that already holds a
    /// token needs no sign-in.
    /// </summary>
    public class GoogleCalendarService
    {
        private readonly string contentDir;

        public GoogleCalendarService(string contentDir)
        {
            this.contentDir = contentDir;
        }

        /// <summary>
        /// The credentials stored for the key; without them, the browser sign-in runs and its token
        /// is stored under the key.
        /// </summary>
        public Task<UserCredential> GetCredentialsAsync(string key, CancellationToken cancellationToken)
        {
            // The application's OAuth client is registered with Google by whoever ships the
            // plug-in; none is held here, so it comes from the environment.
            var clientSecrets = new ClientSecrets
            {
                ClientId = Environment.GetEnvironmentVariable("GOOGLE_CLIENT_ID") ?? "client-id-not-set",
                ClientSecret = Environment.GetEnvironmentVariable("GOOGLE_CLIENT_SECRET") ?? "client-secret-not-set"
            };
            return GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, new[] { CalendarService.Scope.CalendarReadonly },
                key, cancellationToken, new FileDataStore(Path.Combine(contentDir, "Credentials"), true));
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string key)
        {
            using (var service = await CreateService(key).ConfigureAwait(false))
            {
                var calendarList = await service.CalendarList.List().ExecuteAsync().ConfigureAwait(false);
                return calendarList.Items.Select(c => new GoogleCalendarListItem { Id = c.Id, Title = c.Summary, Color = c.BackgroundColor }).ToArray();
            }
        }

        /// <summary>One group per calendar id, with its events that overlap from..to.</summary>
        public async Task<CalendarGroup[]> GetCalendarEvents(string key, DateTime from, DateTime to, string[] calendarIds)
        {
            using (var service = await CreateService(key).ConfigureAwait(false))
            {
                var calendars = (await service.CalendarList.List().ExecuteAsync().ConfigureAwait(false)).Items;
                var groups = new CalendarGroup[calendarIds.Length];
                for (int i = 0; i < calendarIds.Length; i++)
                {
                    var request = service.Events.List(calendarIds[i]);
                    request.SingleEvents = true;
                    request.TimeMinDateTimeOffset = from;
                    request.TimeMaxDateTimeOffset = to;
                    var events = await request.ExecuteAsync().ConfigureAwait(false);
                    groups[i] = new CalendarGroup
                    {
                        Id = calendarIds[i],
                        Title = events.Summary,
                        Color = ToColor(calendars.FirstOrDefault(c => c.Id == calendarIds[i])?.BackgroundColor),
                        CalendarEvents = events.Items.Select(CalendarEvent.FromGoogleEvent).ToArray()
                    };
                }
                return groups;
            }
        }

        private async Task<CalendarService> CreateService(string key)
        {
            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = await GetCredentialsAsync(key, CancellationToken.None).ConfigureAwait(false),
                ApplicationName = "ClientPlugins.Timelines.GoogleCalendar",
                // Null (unset) leaves Google's own address.
                BaseUri = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_ADDRESS")
            });
        }

        /// <summary>"#rrggbb" as the host's colour value; black when the calendar has none.</summary>
        private static int ToColor(string hex)
        {
            if (string.IsNullOrEmpty(hex))
                return 0;
            return ColorHelper.RgbValuesToColor(Convert.ToByte(hex.Substring(1, 2), 16), Convert.ToByte(hex.Substring(3, 2), 16), Convert.ToByte(hex.Substring(5, 2), 16));
        }
    }
}
