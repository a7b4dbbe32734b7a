/*
 * Registers the Exchange calendar source with the host application when the plugin is constructed.
 * It declares a timeline type that allows several instances, and factories that create its
 * timelines and their SingleGroupActivity entities. It also registers the day view loader, the
 * add-timeline wizard view model, the activity fetcher, the Office 365 services and a translated,
 * described source type. The source type name and the timeline type name are the same string, so
 * every registration is keyed under one identifier.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// All work happens in the constructor; the class keeps only the translator after registration.
    /// </summary>
    [Plugin]
    public class ExchangeCalendarLoaderPlugin
    {
        private readonly ITranslator translator;

        /// <summary>
        /// Translation key for the user-visible plugin name, resolved lazily by the lambdas below
        /// so the current language is used each time.
        /// </summary>
        private const string ManicTime_Plugin_ExchangeCalendar_Name = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarLoaderPlugin(
            IServiceLocator serviceLocator,
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            IObjectBuilder objectBuilder,
            PluginContext pluginContext,
            IServiceRegistry serviceRegistry)
        {
            this.translator = translator;

            // WithAllowMultipleInstances(true) lets a user add more than one Exchange calendar
            // timeline.
            var timelineType = new TimelineType(
                pluginContext.Spec,
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(ManicTime_Plugin_ExchangeCalendar_Name)).WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Every timeline created by this factory shares the single timelineType instance made
            // above. Its default display name comes from that type.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(
                    timelineType,
                    Translations.ExchangeCalendarLoaderPlugin_TimelineType_DisplayName,
                    Translations.ExchangeCalendarLoaderPlugin_TimelineType_Description,
                    x => x.TimelineType.GetDefaultDisplayName()));

            // Entities of this timeline type are created as SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

            // The day view loader and activity fetcher are built once here and reused for every
            // timeline of this source type.
            var exchangeCalendarDayViewLoader = objectBuilder.Build<ExchangeCalendarDayViewLoader>();
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarDayViewLoader);

            // The method group is passed rather than an instance, so a view model is resolved from
            // the service locator each time the factory is called.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, serviceLocator.GetInstance<AddExchangeCalendarSourceTimelineViewModel>);

            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, objectBuilder.Build<ExchangeCalendarActivityFetcher>());

            // Makes the Office 365 authentication, calendar and credentials types available
            // through the service registry.
            serviceRegistry.RegisterInstance<Office365Authentication>();
            serviceRegistry.RegisterInstance<Office365CalendarService>();
            serviceRegistry.RegisterInstance<Office365Credentials>();

            // Keyed by TimelineTypeName, which holds the same string as SourceTypeName.
            sourceTypeRegistry.RegisterSourceType(new SourceType(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    () => translator.GetTranslation(ManicTime_Plugin_ExchangeCalendar_Name), 7).
                WithHelpTopic(WebTopics.HelpAddExchangeTimeline).
                WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.ExchangeCalendar;component/Resources/Exchange-main.ico").
                WithGetDescription(() => translator.GetTranslation(Translations.SourceType_ExchangeCalendar_Description)));
        }
    }

    /// <summary>
    /// Both constants share one value, so lookups by source type and by timeline type use the same
    /// key.
    /// </summary>
    public class ExchangeCalendarLoaderPluginConstants
    {
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    }
}
