/*
 * Exchange calendar timeline that keeps its settings in the base class's Properties dictionary
 * through typed accessors keyed by ExchangeCalendarTimelineProperty. Getters return the type's
 * default when a key is unset, and setters overwrite the entry. Username and password have no
 * accessors here; the importer reads them straight from Properties.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        /// <summary>
        /// Names this plugin in the activity classes of the activities it loads.
        /// </summary>
        public const string UniqueTimelinePluginId = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

        /// <summary>
        /// Stored as a plain int; a timeline without a saved colour reads as 0.
        /// </summary>
        public int Color
        {
            get => GetPropertyValueOrDefault<int>(ExchangeCalendarTimelineProperty.Color);
            set => Properties[ExchangeCalendarTimelineProperty.Color] = value;
        }

        /// <summary>
        /// A non-null value makes the importer use the Office 365 service when no username/password
        /// pair is stored.
        /// </summary>
        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>(ExchangeCalendarTimelineProperty.AccessToken);
            set => Properties[ExchangeCalendarTimelineProperty.AccessToken] = value;
        }
        /// <summary>
        /// Kept as an int array; the format it was written in is stored separately in
        /// SerializedTokenCacheFormat.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>(ExchangeCalendarTimelineProperty.SerializedTokenCache);
            set => Properties[ExchangeCalendarTimelineProperty.SerializedTokenCache] = value;
        }
        /// <summary>
        /// Stored as a string rather than a DateTime, so any parsing is left to whoever reads it.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>(ExchangeCalendarTimelineProperty.ValidUntilUtc);
            set => Properties[ExchangeCalendarTimelineProperty.ValidUntilUtc] = value;
        }
        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>(ExchangeCalendarTimelineProperty.SerializedTokenCacheFormat);
            set => Properties[ExchangeCalendarTimelineProperty.SerializedTokenCacheFormat] = value;
        }
        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>(ExchangeCalendarTimelineProperty.ExchangeCalendarId);
            set => Properties[ExchangeCalendarTimelineProperty.ExchangeCalendarId] = value;
        }

        /// <summary>
        /// Passes everything through to Timeline; the plugin's factory supplies the type, the
        /// translated names and the default-name callback.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        { }
    }
}
