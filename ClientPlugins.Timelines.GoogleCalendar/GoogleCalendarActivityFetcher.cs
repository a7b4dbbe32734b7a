/*
 * Lists Google Calendar events as activities for a timeline, newest day first. For each day number
 * it asks the importer for events between that day's start and the next day's start, both moved by
 * the app's day-start shift, and passes factories that create groups and activities bound to the
 * timeline. Work is lazy, so a day is fetched only when enumeration reaches it.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Google.Apis.Calendar.v3;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query,
            bool matchAdditionalData)
        {
            // Read once from a settings snapshot, so every day in one enumeration uses the same
            // shift.
            TimeSpan dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();
            // Walks backward and includes both ends: startDate 10 and endDate 12 give days 12, 11,
            // 10. If startDate is after endDate, nothing is returned.
            for (int day = endDate; day >= startDate; day--)
            {
                // The cast throws for timelines of any other type. Sorting by end time applies
                // within each day only.
                foreach (var activity in _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline) timeline).TimelineKey,
                             () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
                             ((GoogleCalendarTimeline) timeline).CalendarsToShow,
                             day.AsStartDateTime(dayStartShift),
                             (day + 1).AsStartDateTime(dayStartShift))
                             .OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
