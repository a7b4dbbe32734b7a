/*
 * Each constant's string is spelled like its name, and that string is what a lookup matches, so
 * changing a value changes which stored entry is read.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Keys of the values an ExchangeCalendarTimeline keeps in its Properties dictionary.
    /// </summary>
    public static class ExchangeCalendarTimelineProperty
    {
        public const string Color = "Color";
        public const string AccessToken = "AccessToken";
        public const string SerializedTokenCache = "SerializedTokenCache";
        public const string SerializedTokenCacheFormat = "SerializedTokenCacheFormat";
        /// <summary>
        /// The wizard stores this as ISO 8601 text, not as a DateTime.
        /// </summary>
        public const string ValidUntilUtc = "ValidUntilUtc";
        public const string ExchangeCalendarId = "ExchangeCalendarId";
        public const string Username = "Username";
        public const string Password = "Password";
    }
}
