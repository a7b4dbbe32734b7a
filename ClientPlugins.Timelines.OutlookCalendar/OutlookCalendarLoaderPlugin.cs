/*
 * Registers the calendar timeline with the host when the plugin is built. The constructor first
 * registers a timeline type that allows several instances. It then registers a source type with a
 * translated name and description, a height of two rows, a help topic and an icon. Under the same
 * type name it registers the day view loader, the factory for the add-timeline wizard view model
 * and the activity fetcher. Last come factories for OutlookCalendarTimeline and its
 * SingleGroupActivity entities.
 */
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	[Plugin]
	public class OutlookCalendarLoaderPlugin
	{
		private readonly ITranslator _translator;
		private const string NameResourceId = "ManicTime.Plugin.OutlookCalendar.Name";

		/// <summary>
		/// Both names hold the same string; the registrations below key on TimelineTypeName.
		/// </summary>
		public const string SourceTypeName = "ManicTime/OutlookCalendar";
		public const string TimelineTypeName = "ManicTime/OutlookCalendar";

		public OutlookCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext)
		{

			_translator = translator;

			// TimelineType

			var timelineType = new TimelineType(
							pluginContext.Spec,
							TimelineTypeName,
							() => _translator.GetTranslation(NameResourceId)
				).WithAllowMultipleInstances(true);
			timelineTypeRegistry.RegisterTimeline(timelineType);

			// SourceType

			var sourceType = new SourceType(
				name: TimelineTypeName,
				getDisplayName: () => translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.DisplayName"),
				heightInRows: 2)
				.WithHelpTopic(WebTopics.HelpAddOutlookTimeline)
				.WithIcon32Path("pack://application:,,,/ManicTime.Plugin.OutlookCalendar;component/Resources/OutlookCalendar32.png")
				.WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Description"));
			sourceTypeRegistry.RegisterSourceType(sourceType);

var dayViewLoader = objectBuilder.Build<OutlookCalendarDayViewLoader>();

sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, dayViewLoader);
			// The method group is passed itself, so the view model is resolved from the service
			// locator each time the factory runs, not once here.
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, serviceLocator.GetInstance<Wizard.AddOutlookCalendarSourceTimelineViewModel>);
sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, objectBuilder.Build<OutlookCalendarActivityFetcher>());

			// Each new timeline gets the time-tracking category key and takes its default display
			// name from its timeline type, whose name is translated from NameResourceId on demand.
			timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, "ActivityTimelines.TimelineCategory.TimeTracking", timeline => timeline.TimelineType.GetDefaultDisplayName()));

			timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

		}


	}
}
