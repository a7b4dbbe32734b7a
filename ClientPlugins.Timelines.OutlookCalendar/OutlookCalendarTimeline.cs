/*
 * A timeline whose settings live in the base Properties dictionary: the chosen calendars and
 * whether categories pick the groups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarTimeline : Timeline
	{
		public List<OutlookCalendar> OutlookCalendars
		{
			// A missing value is replaced by a new empty list that is stored and returned, so
			// changes to the returned list are kept in Properties.
			get => GetPropertyValueOrDefault<List<OutlookCalendar>>(Constants.PropertyName.OutlookCalendars) ??
			       (OutlookCalendars = new List<OutlookCalendar>());
			set => Properties[Constants.PropertyName.OutlookCalendars] = value;
		}

		public bool UseCategories
		{
			get => GetPropertyValueOrDefault<bool?>(Constants.PropertyName.UseCategories) ?? (UseCategories = false) ;
			set => Properties[Constants.PropertyName.UseCategories] = value;
		}

		public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
			
		}
	}
}
