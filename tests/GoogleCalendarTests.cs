/*
 * Tests the Google calendar plug-in against the local calendar server, whose address the fixture
 * sets once for the collection. Each test builds a fresh host on its own directory. Before loading
 * the plug-ins, it writes a long-lived token file into the plug-in's credential store under the
 * key the timelines use, so no sign-in runs. Timelines list the calendar ids to show. The tests go
 * through day loads with and without a shifted day start, search order, the add-timeline wizard,
 * conversion of Google event dates, and the load error for a calendar the server does not know.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CalendarServer;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Example;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Shared.AppSettings;
using Google;
using Google.Apis.Calendar.v3.Data;
using Xunit;

namespace Tests
{
    /// <summary>The local calendar server on the test data, with the plug-in's address pointed at it.</summary>
    public sealed class GoogleServerFixture : IDisposable
    {
        /// <summary>
        /// Each calendar has an id, summary and colour. h1 is early in the tested day, h2 crosses
        /// midnight, h3 is a two-day all-day event, and w4 lies a week later.
        /// </summary>
        private const string Data = @"{ 'calendars': [
  { 'id': 'work', 'summary': 'Work', 'color': '#1587dc', 'events': [
    { 'id': 'w1', 'subject': 'Standup', 'location': 'Room 4', 'start': '2026-12-14T09:00:00', 'end': '2026-12-14T09:30:00' },
    { 'id': 'w2', 'subject': 'Training', 'start': '2026-12-14', 'end': '2026-12-15', 'isAllDay': true },
    { 'id': 'w3', 'subject': 'Review', 'start': '2026-12-15T14:00:00', 'end': '2026-12-15T15:00:00' },
    { 'id': 'w4', 'subject': 'Planning', 'start': '2026-12-21T10:00:00', 'end': '2026-12-21T11:00:00' } ] },
  { 'id': 'home', 'summary': 'Home', 'color': '#33aa33', 'events': [
    { 'id': 'h1', 'subject': 'Early', 'start': '2026-12-14T02:00:00', 'end': '2026-12-14T05:00:00' },
    { 'id': 'h2', 'subject': 'Late', 'start': '2026-12-14T23:00:00', 'end': '2026-12-15T01:00:00' },
    { 'id': 'h3', 'subject': 'Trip', 'start': '2026-12-15', 'end': '2026-12-17', 'isAllDay': true } ] } ] }";

        private readonly string _file = Path.GetTempFileName();
        private readonly LocalCalendarServer _server;

        public GoogleServerFixture()
        {
            File.WriteAllText(_file, Data.Replace('\'', '"'));
            _server = LocalCalendarServer.Start(_file);
            // The plug-in's requests go to the local server under a calendar/v3/ path. Dispose
            // clears the variable before stopping the server.
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_ADDRESS", _server.BaseAddress + "calendar/v3/");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_ADDRESS", null);
            _server.Dispose();
            File.Delete(_file);
        }
    }

    /// <summary>
    /// All classes in this collection share the fixture and are not run in parallel with each
    /// other.
    /// </summary>
    [CollectionDefinition("Google calendar server")]
    public class GoogleServerCollection : ICollectionFixture<GoogleServerFixture>
    {
    }

    [Collection("Google calendar server")]
    public class GoogleCalendarTests : IDisposable
    {
        private const string Type = GoogleCalendarLoaderPlugin.TimelineTypeName;
        private readonly string _dir = Directory.CreateTempSubdirectory("google").FullName;
        private readonly PluginHost _host;

        public GoogleCalendarTests()
        {
            _host = new PluginHost(_dir);
            // The sign-in is not run: the timeline key "key" already has a token in the data store.
            var store = Path.Combine(_host.ContentDir("ClientPlugins.Timelines.GoogleCalendar"), "Credentials");
            Directory.CreateDirectory(store);
            File.WriteAllText(Path.Combine(store, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-key"),
                "{\"access_token\":\"t\",\"token_type\":\"Bearer\",\"expires_in\":3153600000,\"IssuedUtc\":\"2026-01-01T00:00:00Z\"}");
            _host.LoadPlugins();
        }

        public void Dispose()
        {
            _host.Dispose();
            Directory.Delete(_dir, true);
        }

        private GoogleCalendarTimeline Timeline(params string[] calendars)
        {
            var timeline = (GoogleCalendarTimeline)_host.Registry.Create(Type, Type);
            // Must match the key that ends the stored token file's name.
            timeline.TimelineKey = "key";
            timeline.CalendarsToShow = calendars;
            return timeline;
        }

        private string Day(string day, params string[] calendars)
        {
            var timeline = Timeline(calendars);
            // LoadDay's results are keyed by timeline, so the one loaded is read back by its own
            // instance.
            var (result, error) = _host.LoadDay(Type, timeline, DateTime.Parse(day))[timeline];
            Assert.Null(error);
            // Formats each activity as start and end with day and time, then its display name,
            // ordered by start and joined with bars, so one string compares a whole day.
            return string.Join(" | ", result.Activities.OrderBy(a => a.StartTime).Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName}"));
        }

        [Fact]
        public void DayViewShowsTheDaysEventsOfTheChosenCalendarsInTheirGroups()
        {
            var timeline = Timeline("work");
            var (result, error) = _host.LoadDay(Type, timeline, new DateTime(2026, 12, 14))[timeline];

            Assert.Equal((Type, "ActivityTimelines.TimelineCategory.TimeTracking"), (timeline.TypeName, timeline.GenericTypeName));
            Assert.Null(error);
            // The display name joins subject and location with a dash. The all-day Training starts
            // at midnight, before Standup.
            Assert.Equal(new[] { "Training", "Standup - Room 4" }, result.Activities.OrderBy(a => a.StartTime).Select(a => a.DisplayName));
            var group = Assert.Single(result.Activities.Select(a => a.Group).Distinct());
            // The colour string #1587dc becomes the integer 0x1587dc. The group takes the
            // calendar's id and summary.
            Assert.Equal(("work", "Work", 0x1587dc), (group.SourceId, group.DisplayName, group.Color));
        }

        [Fact]
        public void SearchGivesTheRangesEventsNewestDayFirst()
        {
            var found = _host.Search(Type, Timeline("work", "home"), new DateTime(2026, 12, 14), new DateTime(2026, 12, 15));

            // Newest day first. Within a day, the all-day event comes before the timed ones, which
            // run latest first. Late and Planning do not appear.
            Assert.Equal(new[] { "Trip", "Review", "Training", "Standup - Room 4", "Early" }, found.Select(a => a.DisplayName));
        }

        [Fact]
        public async Task WizardListsTheCalendarsWithTheEditedTimelinesOnesChecked()
        {
            var wizard = (AddGoogleCalendarTimelineViewModel)_host.Registry.AddTimelineViewModelFactories[Type]();
            var loaded = new TaskCompletionSource();
            // A change of CalendarListVisible signals that loading ended. TrySetResult ignores any
            // later change.
            wizard.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(wizard.CalendarListVisible)) loaded.TrySetResult(); };
            // The state is set before OnViewLoaded, so the checked marks come from the edited
            // timeline's calendars.
            wizard.State = new TimelineEditorWizardState { EditedTimeline = Timeline("home") };

            wizard.OnViewLoaded(false);
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(30));

            Assert.Null(wizard.Error);
            // Calendars keep the server's order and their colour strings. Only home, the edited
            // timeline's calendar, is checked.
            Assert.Equal(new[] { "work Work #1587dc False", "home Home #33aa33 True" },
                wizard.CalendarList.Select(c => $"{c.Id} {c.Title} {c.Color} {c.IsChecked}"));
        }

        [Fact]
        public void WizardWithNoCalendarListAsksForACalendarOnNext()
        {
            var wizard = (AddGoogleCalendarTimelineViewModel)_host.Registry.AddTimelineViewModelFactories[Type]();
            wizard.State = new TimelineEditorWizardState { EditedTimeline = Timeline("home") };

            // As after a failed load of the calendar list; the check that runs on the dispatcher
            // runs on the test's thread here.
            var next = typeof(AddGoogleCalendarTimelineViewModel).GetMethod("CanMoveToNextPageInner", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(wizard, null);

            Assert.False((bool)next!);
            // The refusal also leaves an ArgumentException on the wizard carrying the localized
            // no-calendars message.
            Assert.Equal(Localization.ErrorNoCalendarsSelected, Assert.IsType<ArgumentException>(wizard.Error).Message);
        }

        [Theory]
        // Timed events within the day; one that crosses midnight belongs to neither day.
        [InlineData(null, "2026-12-14", "14 00:00-15 00:00 Training | 14 02:00-14 05:00 Early | 14 09:00-14 09:30 Standup - Room 4")]
        // A shifted day clips an event to its start, and an all-day event spans the shifted day.
        [InlineData("04:00:00", "2026-12-14", "14 04:00-15 04:00 Training | 14 04:00-14 05:00 Early | 14 09:00-14 09:30 Standup - Room 4")]
        // An all-day event of several days shows on each of them.
        [InlineData(null, "2026-12-16", "16 00:00-17 00:00 Trip")]
        public void DayKeepsItsTimedAndAllDayEventsClippedToTheDay(string? shift, string day, string expected)
        {
            // With a four-hour shift the day runs from 04:00 to 04:00 the next day. Early (02:00
            // to 05:00) becomes 04:00 to 05:00, and the all-day Training fills the whole shifted
            // day.
            _host.Settings.Set(GlobalAppSettings.DayStartShiftKey, shift);

            Assert.Equal(expected, Day(day, "work", "home"));
        }

        [Theory]
        [InlineData("2026-12-15", null, "2026-12-16", null, true, "2026-12-15T00:00:00 2026-12-16T00:00:00")]
        [InlineData(null, "2026-12-14T09:00:00Z", null, "2026-12-14T09:30:00Z", false, "2026-12-14T09:00:00 2026-12-14T09:30:00")]
        public void GoogleEventDatesBecomeTheEventsTimes(string? startDate, string? startTime, string? endDate, string? endTime, bool allDay, string expected)
        {
            var calendarEvent = CalendarEvent.FromGoogleEvent(new Event
            {
                Id = "e",
                Start = new EventDateTime { Date = startDate, DateTimeRaw = startTime },
                End = new EventDateTime { Date = endDate, DateTimeRaw = endTime }
            });

            Assert.Equal(allDay, calendarEvent.IsAllDay);
            // An instant is shown in UTC, a date as it is.
            string Text(DateTime time) => (time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time).ToString("s");
            // The date-only case gives an all-day event from midnight to the next midnight. The
            // instants ending in Z come back as the same UTC times.
            Assert.Equal(expected, Text(calendarEvent.StartTime) + " " + Text(calendarEvent.EndTime));
        }

        [Fact]
        public void AllDayDateInAnotherFormatFails()
        {
            // A dotted, day-first date is not parsed and throws instead of giving an event.
            Assert.Throws<FormatException>(() => CalendarEvent.FromGoogleEvent(new Event
            {
                Start = new EventDateTime { Date = "15.12.2026" }, End = new EventDateTime { Date = "16.12.2026" }
            }));
        }

        [Fact]
        public void CalendarTheServerDoesNotKnowIsTheTimelinesLoadError()
        {
            // Asking for a calendar the server lacks fails the whole timeline: the result is null
            // even though work exists.
            var timeline = Timeline("work", "gone");

            var (result, error) = _host.LoadDay(Type, timeline, new DateTime(2026, 12, 14))[timeline];

            Assert.Null(result);
            // GetBaseException unwraps to the GoogleApiException carrying the server's NotFound
            // status.
            Assert.Equal(System.Net.HttpStatusCode.NotFound, Assert.IsType<GoogleApiException>(error.GetBaseException()).HttpStatusCode);
        }
    }
}
