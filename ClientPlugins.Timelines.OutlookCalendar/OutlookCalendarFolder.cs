namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>
	/// A calendar folder of the mail program: its display path (e.g. "Parent -&gt; Child") and
	/// its entry id.
	/// </summary>
	public class OutlookCalendarFolder
	{
		public string Name { get; set; }
		public string Id { get; set; }
	}
}
