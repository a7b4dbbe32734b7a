namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>The wizard's texts; the names are translated through the host's translation.</summary>
    public static class Localization
    {
        public const string TimelineTypeName = "Google Calendar";
        public const string NewTimelineName = "New Google Calendar timeline";
        public const string ErrorNoCalendarsSelected = "Select at least one calendar.";
    }
}
