using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>
	/// Loads each timeline's appointments for the day view on a worker thread and reports each
	/// timeline through the callback, with its result or its error.
	/// </summary>
	public class OutlookCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GlobalAppSettings globalAppSettings;

		public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.globalAppSettings = globalAppSettings;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			// Runs off the calling thread because the importer waits on the mail program.
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();
					foreach (var timeline in timelinesWithTimestamps.Keys)
					{
						try
						{
							var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
							var activities = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories,
								() => timelineEntityFactory.Create<Group>(timeline),
								() => timelineEntityFactory.Create<Activity>(timeline),
								fromLocalTime,
								toLocalTime,
								dayStartShift);

							onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(activities, new Folder[0], null)), null);
						}
						catch (Exception exception)
						{
							// Only this timeline is reported as failed; the others are still loaded.
							onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), exception);
						}
					}
				}
				catch (Exception exception)
				{
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), exception);
				}
			});
		}
	}
}
