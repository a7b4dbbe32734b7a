namespace ClientPlugins.Timelines.OutlookCalendar
{
	public static class Constants
	{
		/// <summary>The keys of the timeline's Properties.</summary>
		public static class PropertyName
		{
			public const string OutlookCalendars = "OutlookCalendars";
			public const string UseCategories = "UseCategories";
		}
	}
}
