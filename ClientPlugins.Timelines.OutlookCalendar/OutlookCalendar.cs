/*
 * Holds the display name, color and folder id of one chosen calendar.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendar
	{
		public string Name { get; set; }
		public int Color { get; set; }
		public string OutlookCalendarId { get; set; }
	}
}
