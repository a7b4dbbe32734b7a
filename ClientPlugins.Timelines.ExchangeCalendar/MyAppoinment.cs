using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// A calendar item as the day view and search show it; its text form is its name.
    /// </summary>
    public class MyAppoinment
    {
        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool AllDayEvent { get; set; }

        /// <summary>
        /// Capitalised free/busy state, e.g. "Busy" or "Free".
        /// </summary>
        public string FreeBusyStatus { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
