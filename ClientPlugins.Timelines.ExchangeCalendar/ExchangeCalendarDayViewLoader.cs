/*
 * Loads calendar appointments for the day view inside a queued work item and reports them through
 * a callback. Appointments for the first timeline over the requested range become Activity objects
 * in the same way as in the fetcher. Each one also gets an activity class id from TimelineService
 * and a timestamp id from a generator. The one activity array is then handed to every timeline in
 * the dictionary, each with an empty folder list. Any exception instead gives a null result for
 * each timeline, together with the exception.
 */
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Extensions;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
  public class ExchangeCalendarDayViewLoader : IDayViewLoader
  {
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Credentials credentials;
    private Office365CalendarService office365CalenderService;
    private readonly IPE ipe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,Office365CalendarService office365CalenderService
      , IPE iIpe
      , GlobalAppSettings globalAppSettings)
    {
      this.timelineEntityFactory = timelineEntityFactory;
      this.credentials = credentials;
      this.office365CalenderService = office365CalenderService;
      this.ipe = iIpe;
      this._globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
      // onLoadComplete is called from inside the queued work, so BeginLoad returns before any
      // results exist.
      ThreadHelper.QueueUserWorkItem(() =>
      {
        try
        {
          // A single generator is shared by all activities created in this load.
          var timestampGenerator = new TimestampGeneratorHelper();

          // Only the first timeline is queried; with an empty dictionary First throws and the
          // catch reports the error. Local times are converted to local dates for the range; the
          // last day is the one before toLocalTime, which is the start of the next day.
          List<MyAppoinment> appoinments = this.office365CalenderService.GetAppoinments(timelinesWithTimestamps.Keys.First(), fromLocalTime.ToLocalDate(), toLocalTime.ToLocalDate() - 1);

          List<Activity> totalAppoints = new List<Activity>();
          foreach (var current in appoinments)
          {
            var activity = this.timelineEntityFactory.Create<Activity>(timelinesWithTimestamps.Keys.First());

            var startTimeLocal = current.StartTime;
            var endTimeLocal = current.EndTime;

            if (current.ToString() != "")
            {
						  activity.Name = current.ToString();
						  activity.StartTime = startTimeLocal;
						  activity.EndTime = endTimeLocal;
						
						  //make visibile for non busy appointment if user enabled
						  if (_globalAppSettings != null)
						  {
							  if (_globalAppSettings.ShowAllDayNonbusyAppointments)
							  {
								  if (current.AllDayEvent && current.FreeBusyStatus != "Busy")
								  {
									  //whole day 1 day event
									  if (current.AllDayEvent && (current.EndTime - current.StartTime) == TimeSpan.FromHours(24))
									  {
										  activity.Name += " (AllDay)";
									  }
								  }
							  }
							  // Unlike in the fetcher, the name transform runs here only when
							  // _globalAppSettings is not null.
							  ipe.NameTransform(activity);
						  }

						  // The class id is looked up with this plugin's unique timeline id as the
						  // only class plugin info.
						  activity.ActivityClassId = TimelineService.Current.GetActivityClassId(activity, new ActivityClassPluginInfo[]
                {
                new ActivityClassPluginInfo(ExchangeCalendarTimeline.UniqueTimelinePluginId, "Exchange calendar plugin")
                });

                // The timestamp id is computed from the activity after its name, times and class
                // id are set.
                activity.TimestampId = timestampGenerator.GetTimestampByActivity(activity);
                totalAppoints.Add(activity);
            }
          }

          Activity[] activities = totalAppoints.ToArray();
          // Every timeline key gets a result sharing the same array, even though only the first
          // key was queried. The third argument is null.
          onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => new DayViewLoadResult(activities, new Folder[0], null)), null);
        }
        catch (Exception ex)
        {
          // On failure each key maps to null and ex is passed along, so callers must check the
          // exception before using the results.
          onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
        }
      });
    }
  }
}
