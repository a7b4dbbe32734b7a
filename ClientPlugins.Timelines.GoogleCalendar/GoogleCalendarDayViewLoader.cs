/*
 * Loads Google Calendar events for day-view timelines on a queued background work item and reports
 * them back through a callback. For each timeline, the importer is asked for events in the
 * requested range. It is given factories that create groups and activities bound to that timeline.
 * The callback fires once per timeline with a one-entry result dictionary. A failure on one
 * timeline is reported as a null result with its exception, and the loop then moves on to the next
 * timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Shared.Helpers;
using JetBrains.Annotations;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [UsedImplicitly]
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The work runs off the caller's thread, so BeginLoad returns at once and
            // onLoadComplete is invoked from the queued work item.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var googleCalendarTimeline in timelinesWithTimestamps.Keys)
                    {
                        // A failing import for one timeline yields a null result for that timeline
                        // alone. So does a key that is not a GoogleCalendarTimeline and fails the
                        // cast.
                        try
                        {
                            onLoadComplete(new[] { googleCalendarTimeline }.ToDictionary(
                                a => a,
                                a =>
                                {
                                    var googleEvents = googleCalendarImporter.GetEvents(
                                        ((GoogleCalendarTimeline)a).TimelineKey,
                                        () => timelineEntityFactory.Create<Group>(googleCalendarTimeline),
                                        () => timelineEntityFactory.Create<Activity>(googleCalendarTimeline),
                                        ((GoogleCalendarTimeline)a).CalendarsToShow,
                                        fromLocalTime,
                                        toLocalTime);

                                    return new DayViewLoadResult(googleEvents, new Folder[0], null);
                                }), null);
                        }
                        catch (Exception exception)
                        {
                            onLoadComplete(new[] { googleCalendarTimeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Reached by an exception not handled per timeline, such as one thrown by
                    // onLoadComplete inside the inner catch. Every key then gets a null result
                    // with that exception in a single callback.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), exception);
                }
            });
        }
    }
}
