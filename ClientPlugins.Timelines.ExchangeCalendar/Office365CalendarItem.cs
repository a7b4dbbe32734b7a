using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// One event of the cloud calendar's calendar view; the member names are the fields of its
    /// JSON.
    /// </summary>
    public class Office365CalendarItem
    {
        public string id { get; set; }
        public string subject { get; set; }
        public Office365CalendarItemTime start { get; set; }
        public Office365CalendarItemTime end { get; set; }
        public bool isAllDay { get; set; }
        public Office365CalendarItemLocation location { get; set; }
        public List<string> categories { get; set; }

        /// <summary>
        /// Free/busy state in the service's lower-case form, e.g. "busy" or "free".
        /// </summary>
        public string showAs { get; set; }
    }

    public class Office365CalendarItemTime
    {
        public DateTime dateTime { get; set; }
    }

    public class Office365CalendarItemLocation
    {
        public string displayName { get; set; }
    }
}
