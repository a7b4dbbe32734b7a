/*
 * Tests the Exchange calendar plug-in against a local calendar server that one fixture starts for
 * the whole collection. The fixture points both the cloud service's address and the legacy web
 * service's data file at the same JSON. Each test loads a fresh PluginHost on its own directory
 * and creates timelines with a token that expires far ahead, so the token path needs no sign-in.
 * Tests then expire or remove the token, or add a user name and password, to choose a path. The
 * cases cover the day view, search in two cultures, the importer on both paths, clipping to the
 * range, the all-day free setting and a refused token.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using CalendarServer;
using ClientPlugins.Timelines.ExchangeCalendar;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The local calendar server on the test data, with the cloud calendar's address pointed at it;
    /// the legacy web service's stand-in reads the same data.
    /// </summary>
    public sealed class ExchangeServerFixture : IDisposable
    {
        /// <summary>
        /// Quotes are single for readability and swapped before writing. n1 crosses midnight into
        /// the tested day, w3 is a free all-day item, w4 lies a week later, and no expected list
        /// includes the home calendar's Dentist.
        /// </summary>
        private const string Data = @"{ 'calendars': [
  { 'id': 'work', 'summary': 'Work', 'default': true, 'events': [
    { 'id': 'n1', 'subject': 'Night shift', 'start': '2026-12-13T22:00:00', 'end': '2026-12-14T02:00:00', 'showAs': 'busy' },
    { 'id': 'w1', 'subject': 'Standup', 'location': 'Room 4', 'categories': ['Team', 'Daily'],
      'start': '2026-12-14T09:00:00', 'end': '2026-12-14T09:30:00', 'showAs': 'busy' },
    { 'id': 'w2', 'subject': 'Offsite', 'start': '2026-12-14', 'end': '2026-12-15', 'isAllDay': true, 'showAs': 'busy' },
    { 'id': 'w3', 'subject': 'Holiday', 'start': '2026-12-15', 'end': '2026-12-16', 'isAllDay': true, 'showAs': 'free' },
    { 'id': 'w4', 'subject': 'Planning', 'start': '2026-12-21T10:00:00', 'end': '2026-12-21T11:00:00', 'showAs': 'busy' } ] },
  { 'id': 'home', 'summary': 'Home', 'events': [
    { 'id': 'h1', 'subject': 'Dentist', 'start': '2026-12-14T17:00:00', 'end': '2026-12-14T18:00:00' } ] } ] }";

        private readonly string _file = Path.GetTempFileName();
        private readonly LocalCalendarServer _server;

        public ExchangeServerFixture()
        {
            // Every apostrophe becomes a double quote, including any inside a subject, so the
            // subjects here contain none.
            File.WriteAllText(_file, Data.Replace('\'', '"'));
            _server = LocalCalendarServer.Start(_file);
            // Both variables are process-wide. Dispose clears them before stopping the server and
            // deleting the file they name.
            Environment.SetEnvironmentVariable("GRAPH_ADDRESS", _server.BaseAddress + "v1.0/");
            Environment.SetEnvironmentVariable("EXCHANGE_WS_DATA", _file);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GRAPH_ADDRESS", null);
            Environment.SetEnvironmentVariable("EXCHANGE_WS_DATA", null);
            _server.Dispose();
            File.Delete(_file);
        }
    }

    /// <summary>
    /// All test classes in this xUnit collection share one fixture instance and are not run in
    /// parallel with each other, which the process-wide variables rely on.
    /// </summary>
    [CollectionDefinition("Exchange calendar server")]
    public class ExchangeServerCollection : ICollectionFixture<ExchangeServerFixture>
    {
    }

    [Collection("Exchange calendar server")]
    public class ExchangeCalendarTests : IDisposable
    {
        /// <summary>
        /// This name is used both as the registry type key and as the timeline's type name.
        /// </summary>
        private const string Type = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        /// <summary>
        /// The tested day, which the data's events are placed around.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 12, 14);
        private readonly string _dir = Directory.CreateTempSubdirectory("exchange").FullName;
        private readonly PluginHost _host;

        /// <summary>
        /// xUnit builds a new instance, and so a new host, for each test.
        /// </summary>
        public ExchangeCalendarTests() => _host = new PluginHost(_dir).LoadPlugins();

        public void Dispose()
        {
            _host.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>A timeline holding a token valid long enough that no sign-in is needed.</summary>
        private ExchangeCalendarTimeline Timeline()
        {
            var timeline = (ExchangeCalendarTimeline)_host.Registry.Create(Type, Type);
            timeline.AccessToken = "token";
            // The expiry is decades ahead, so the token counts as valid without a refresh.
            timeline.ValidUntilUtc = "2099-01-01T00:00:00Z";
            timeline.SerializedTokenCache = new int[0];
            return timeline;
        }

        /// <summary>
        /// Calls the importer directly. The group and activity factories come from the registry,
        /// tied to the timeline. The password function returns its input unchanged, and the last
        /// argument is zero.
        /// </summary>
        private Activity[] Import(ExchangeCalendarTimeline timeline, DateTime from, DateTime to)
            => ExchangeCalendarImporter.GetEvents(timeline, () => _host.Registry.Create<Group>(timeline), () => _host.Registry.Create<Activity>(timeline),
                from, to, _host.Builder.Build<Office365CalendarService>(), password => password, TimeSpan.Zero);

        [Fact]
        public void DayViewShowsTheDaysAppointments()
        {
            // Single asserts that the load gave a result for exactly one timeline.
            var (result, error) = _host.LoadDay(Type, Timeline(), Day).Values.Single();

            Assert.Null(error);
            // Night shift comes first because it began the evening before and runs into the day.
            // Offsite starts at midnight and Standup at nine.
            Assert.Equal(new[] { "Night shift", "Offsite", "Standup" }, result.Activities.OrderBy(a => a.StartTime).Select(a => a.Name));
        }

        [Theory]
        [InlineData("")]
        // The range is asked for in the same form where the time separator is not a colon.
        [InlineData("fi-FI")]
        public void SearchGivesTheRangesAppointmentsNewestFirst(string culture)
        {
            var before = CultureInfo.CurrentCulture;
            // CurrentCulture belongs to the thread, so it is restored in finally for later tests
            // on the same thread. The empty name gives the invariant culture.
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            try
            {
                var found = _host.Search(Type, Timeline(), Day, Day.AddDays(1));

                // The range reaches Holiday, which starts at its end bound, and Night shift, which
                // began before its start. Planning and Dentist do not appear.
                Assert.Equal(new[] { "Holiday", "Offsite", "Standup", "Night shift" }, found.Select(a => a.Name));
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ImporterGivesTheItemsStartingOnTheDayOnBothPaths(bool userNameAndPassword)
        {
            var timeline = Timeline();
            if (userNameAndPassword)
            {
                // They win over the token, which has expired here and would need a sign-in.
                timeline.ValidUntilUtc = "2001-01-01T00:00:00Z";
                timeline.Properties[ExchangeCalendarTimelineProperty.Username] = "user";
                timeline.Properties[ExchangeCalendarTimelineProperty.Password] = "secret";
            }

            // Only items that start inside the range come back, which is why Night shift is
            // missing from the expected names.
            var activities = Import(timeline, Day, Day.AddDays(1));

            // The night shift started the day before; the display name adds location and categories.
            Assert.Equal(new[] { "Offsite", "Standup (Room 4)[Team, Daily]" }, activities.Select(a => a.DisplayName).OrderBy(n => n));
        }

        [Fact]
        public void ImporterGivesEveryItemOfABusyDayOnThePasswordPath()
        {
            var (file, before) = (Path.GetTempFileName(), Environment.GetEnvironmentVariable("EXCHANGE_WS_DATA"));
            // Twenty items half an hour apart, each 20 minutes long: the last starts at 09:30 and
            // ends at 09:50, all inside the day. A count of 20 shows that none was dropped.
            File.WriteAllText(file, "{\"calendars\": [{\"id\": \"work\", \"events\": [" + string.Join(", ", Enumerable.Range(0, 20).Select(i =>
                $"{{\"id\": \"b{i}\", \"subject\": \"Call {i}\", \"start\": \"{Day.AddMinutes(30 * i):s}\", \"end\": \"{Day.AddMinutes(30 * i + 20):s}\"}}")) + "]}]}");
            Environment.SetEnvironmentVariable("EXCHANGE_WS_DATA", file);
            try
            {
                var timeline = Timeline();
                timeline.Properties[ExchangeCalendarTimelineProperty.Username] = "user";
                timeline.Properties[ExchangeCalendarTimelineProperty.Password] = "secret";

                Assert.Equal(20, Import(timeline, Day, Day.AddDays(1)).Length);
            }
            finally
            {
                // The fixture's data file is put back even if the assert fails.
                Environment.SetEnvironmentVariable("EXCHANGE_WS_DATA", before);
                File.Delete(file);
            }
        }

        [Fact]
        public void ImporterWithNeitherTokenNorPasswordFails()
        {
            var timeline = Timeline();
            // The token is removed and only a user name is given, with no password. The error then
            // carries the resource message rather than the underlying cause.
            timeline.AccessToken = null;
            timeline.Properties[ExchangeCalendarTimelineProperty.Username] = "user";

            var error = Assert.Throws<Exception>(() => Import(timeline, Day, Day.AddDays(1)));

            Assert.Equal(Resources.Cloud_Failed_LoadData, error.Message);
        }

        [Fact]
        public void ImporterClipsTimedItemsToTheRangeAndStretchesAllDayOnes()
        {
            // From 09:15, Standup (09:00 to 09:30) is clipped to 09:15 to 09:30. The all-day
            // Offsite takes exactly the range, 09:15 to 12:00. Both are found by their subject in
            // AdditionalData.
            var from = Day.AddHours(9.25);
            var activities = Import(Timeline(), from, Day.AddHours(12));

            var standup = activities.Single(a => a.AdditionalData == "Standup");
            Assert.Equal((from, Day.AddHours(9.5)), (standup.StartTime, standup.EndTime));
            var offsite = activities.Single(a => a.AdditionalData == "Offsite");
            Assert.Equal((from, Day.AddHours(12)), (offsite.StartTime, offsite.EndTime));
        }

        [Theory]
        [InlineData(false, "Holiday")]
        [InlineData(true, "Holiday (AllDay)")]
        public void OnlyAFreeAllDayItemIsMarkedWhenTheSettingIsOn(bool show, string holiday)
        {
            _host.Settings.ShowAllDayNonbusyAppointments = show;

            // Holiday and Offsite come first in the result, so Take(2) compares only them.
            var names = _host.Search(Type, Timeline(), Day, Day.AddDays(1)).Select(a => a.Name).ToList();

            // Offsite is a busy all-day item: never marked.
            Assert.Equal(new[] { holiday, "Offsite" }, names.Take(2));
        }

        [Fact]
        public void TheServersRefusalBecomesTheServicesError()
        {
            var timeline = Timeline();
            // A blank token is sent and the server refuses it. The service's error text starts
            // with its own prefix followed by the server's reason.
            timeline.AccessToken = " ";

            // ToList enumerates the search inside the lambda, so any error raised while
            // enumerating is caught by Assert.Throws.
            var error = Assert.Throws<Exception>(() => _host.Search(Type, timeline, Day, Day).ToList());

            Assert.StartsWith("Error communicating with Office365: Unauthorized", error.Message);
        }
    }
}
