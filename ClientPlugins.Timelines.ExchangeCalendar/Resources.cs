/*
 * Fixed English texts held as constants; the load error names the two credential kinds a timeline
 * can hold, a sign-in token or a user name with a password.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Texts the importer shows.
    /// </summary>
    public static class Resources
    {
        public const string Cloud_Failed_LoadData = "Could not load the calendar: the timeline holds neither a sign-in token nor a user name and password.";
        public const string ImportSource_ExchangeCalendar_SourceName = "Exchange calendar";
    }
}
