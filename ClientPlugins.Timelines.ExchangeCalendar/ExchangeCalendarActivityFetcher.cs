/*
 * Turns calendar appointments for a timeline and date range into Activity objects and skips any
 * appointment whose ToString is empty. Each kept appointment takes its ToString as its name along
 * with its start and end times. It may get an " (AllDay)" suffix, then passes through
 * ipe.NameTransform before being collected. The full list is built first and then yielded with the
 * latest end time first.
 */
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
  public class ExchangeCalendarActivityFetcher : IActivityFetcher
  {
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Credentials		credentials;
    private readonly Office365CalendarService office365CalenderService;
    private readonly IPE ipe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService
      , IPE iIpe
			,GlobalAppSettings globalAppSettings

		)
    {
      this.timelineEntityFactory = timelineEntityFactory;
      this.credentials = credentials;
      this.office365CalenderService = office365CalenderService;
      this.ipe = iIpe;
      this._globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
    {
      // Because this is an iterator method, the appointments are fetched only when the caller
      // starts enumerating.
      List<MyAppoinment> appoinments = this.office365CalenderService.GetAppoinments(timeline, startDate, endDate);

      List<Activity> activities = new List<Activity>();
      foreach (MyAppoinment current in appoinments)
      {
        // An entity is created for every appointment, but only those with non-empty text are
        // added.
        var activity = this.timelineEntityFactory.Create<Activity>(timeline);
        if (current.ToString() != "")
        {
          activity.Name = current.ToString();
          activity.StartTime = current.StartTime;
          activity.EndTime = current.EndTime;

          //make visibile for non busy appointment if user enabled
          if (_globalAppSettings != null)
          {
            if (_globalAppSettings.ShowAllDayNonbusyAppointments)
            {
							// The suffix needs the setting on, an all-day event whose
							// FreeBusyStatus is not exactly "Busy", and a span of exactly 24
							// hours. For example, a two-day all-day event spans 48 hours and keeps
							// its plain name.
							if (current.AllDayEvent && current.FreeBusyStatus != "Busy")
							{
								//whole day 1 day event
								if (current.AllDayEvent && (current.EndTime - current.StartTime) == TimeSpan.FromHours(24))
								{
									activity.Name += " (AllDay)";
								}
							}
						}
          }

          ipe.NameTransform(activity);

          activities.Add(activity);
        }
      }

      // Sorting needs the whole list, so no activity is yielded until every appointment has been
      // converted.
      foreach (Activity activity in activities.OrderByDescending(a => a.EndTime))
      {
        yield return activity;
      }
    }
  }
}
