namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>A calendar of the account as the wizard lists it; checked ones are shown on the timeline.</summary>
    public class GoogleCalendarListItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>The calendar's colour as "#rrggbb".</summary>
        public string Color { get; set; }
        public bool IsChecked { get; set; }
    }
}
