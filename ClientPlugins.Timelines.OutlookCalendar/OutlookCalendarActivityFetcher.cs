/*
 * Lazily yields calendar activities for a timeline, one day at a time from endDate back to
 * startDate. For each day it asks OutlookCalendarImporter for events in that day's shifted window,
 * passing factories that create groups and activities bound to the timeline, then yields them
 * latest-ending first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public class OutlookCalendarActivityFetcher : IActivityFetcher
  {
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
      this.timelineEntityFactory = timelineEntityFactory;
      this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
    {
      // The day-start shift is read once, so every day in this enumeration uses the same shift.
      var dayStartShiftTimeSpan = globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();
      // Walking backwards gives newest days first; if startDate exceeds endDate, nothing is
      // yielded.
      for (var date = endDate; date >= startDate; date--)
      {
        var ourTimeline = (OutlookCalendarTimeline)timeline;
        var activities = OutlookCalendarImporter.GetEvents(ourTimeline.OutlookCalendars, ourTimeline.UseCategories,
          () => timelineEntityFactory.Create<Group>(ourTimeline),
          () => timelineEntityFactory.Create<Activity>(ourTimeline),
          date.AsStartDateTime(dayStartShiftTimeSpan),
          (date + 1).AsStartDateTime(dayStartShiftTimeSpan),
          dayStartShiftTimeSpan);

        foreach (var activity in activities.OrderByDescending(a => a.EndTime))
        {
          yield return activity;
        }
      }
    }
  }
}
