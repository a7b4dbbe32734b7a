/*
 * Timeline subtype that keeps a group color and a list of calendars to show in the base class's
 * Properties dictionary, each under a fixed string key, and reads them back through the base's
 * GetPropertyValueOrDefault.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline: Timeline
    {
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>("GroupColor");
            set => Properties["GroupColor"] = value;
        }
        
        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>("CalendarsToShow");
            set => Properties["CalendarsToShow"] = value;
        }

        /// <summary>
        /// Hands every argument unchanged to the base Timeline constructor and adds no state of its
        /// own.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
