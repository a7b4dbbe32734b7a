/*
 * Wires the Google Calendar timeline into the host in the plugin constructor. It first registers a
 * GoogleCalendarService and the importer, then registers the timeline type, its timeline and
 * entity factories, the day view loader, the add-timeline view model factory, the source type and
 * the activity fetcher, all keyed by TimelineTypeName.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarLoaderPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string PluginNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarLoaderPlugin(
        IServiceLocator serviceLocator,
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        IObjectBuilder objectBuilder,
        PluginContext pluginContext,
        IServiceRegistry serviceRegistry)
    {
        // The service is created once from the plugin's content directory and registered as that
        // single instance.
        var googleService = new GoogleCalendarService(pluginContext.ContentDir);
        serviceRegistry.RegisterInstance(googleService);

        serviceRegistry.RegisterInstance<GoogleCalendarImporter>();

        var dayViewLoader = objectBuilder.Build<GoogleCalendarDayViewLoader>();

        // The display name is supplied as a lambda, so the translation is looked up only when it
        // is requested. Several timelines of this type may exist at once.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName,
                () => translator.GetTranslation(PluginNameKey))
            .WithAllowMultipleInstances();

        timelineTypeRegistry.RegisterTimeline(timelineType);

        // Each call builds a new timeline. Every such timeline shares this one timelineType object
        // and takes its name from that type's default display name.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
            new GoogleCalendarTimeline(timelineType, TimelineTypeName, "ActivityTimelines.TimelineCategory.TimeTracking",
                timeline => timeline.TimelineType.GetDefaultDisplayName()));

        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName,
            () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, dayViewLoader);

        // Passing GetInstance as a method group defers the view model lookup to each factory call.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, serviceLocator.GetInstance<AddGoogleCalendarTimelineViewModel>);

        sourceTypeRegistry.RegisterSourceType(new SourceType(TimelineTypeName, () =>
                    translator.GetTranslation(PluginNameKey + "_Ui"), true)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
                .WithIcon32Path("Resources/Icon/32.png")
                .WithGetDescription(() =>
                    translator.GetTranslation(PluginNameKey + "_Ui_Description")));

        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, objectBuilder.Build<GoogleCalendarActivityFetcher>());
    }
}
