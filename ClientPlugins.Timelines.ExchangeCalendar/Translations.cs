/*
 * Each constant's value is spelled exactly like its name, so the string, and not the identifier,
 * is the key a translation lookup matches; changing one changes which translation is found.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Translation keys of the plugin's texts.
    /// </summary>
    public static class Translations
    {
        public const string ExchangeCalendarLoaderPlugin_TimelineType_DisplayName = "ExchangeCalendarLoaderPlugin_TimelineType_DisplayName";
        public const string ExchangeCalendarLoaderPlugin_TimelineType_Description = "ExchangeCalendarLoaderPlugin_TimelineType_Description";
        public const string SourceType_ExchangeCalendar_Description = "SourceType_ExchangeCalendar_Description";
    }
}
