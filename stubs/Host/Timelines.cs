// Plain stand-in for the host application's timeline API: timelines, their entities, the
// registries that plug-ins fill and the host reads back. Not the host's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDisplayName;

        public PluginSpec Spec { get; }
        public string Name { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType(PluginSpec spec, string name, Func<string> getDisplayName)
        {
            Spec = spec;
            Name = name;
            _getDisplayName = getDisplayName;
        }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances = true)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => _getDisplayName();
    }

    /// <summary>A timeline whose settings are kept in Properties and saved with it.</summary>
    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public string TimelineKey { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        public string DisplayName
        {
            get => _displayName ?? _getDefaultDisplayName?.Invoke(this);
            set => _displayName = value;
        }

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
            SourceTypeName = timelineType?.Name;
        }

        /// <summary>
        /// The stored value as T; a value read back from a saved timeline (JSON) is converted to
        /// T. A missing key gives default(T).
        /// </summary>
        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            if (value is JToken token)
                return token.ToObject<T>();
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> factory) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory);
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
        public string DisplayName { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public Group Group { get; set; }
        public string AdditionalData { get; set; }
        public bool IsActive { get; set; }
        public string ActivityClassId { get; set; }
        public long TimestampId { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>Makes a timeline's groups and activities through the factories of its type.</summary>
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }

    /// <summary>The host's transform of an activity's name into the name it shows.</summary>
    public interface IPE
    {
        void NameTransform(Activity activity);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }

        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData);
    }

    public class SourceType
    {
        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int HeightInRows { get; }
        public bool IsCloudSource { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType(string name, Func<string> getDisplayName, int heightInRows = 1)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            HeightInRows = heightInRows;
        }

        public SourceType(string name, Func<string> getDisplayName, bool isCloudSource) : this(name, getDisplayName)
            => IsCloudSource = isCloudSource;

        public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
        public SourceType WithIcon32Path(string icon32Path) { Icon32Path = icon32Path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    using Finkit.ManicTime.Client.Plugins;
    using Finkit.ManicTime.Plugins;

    /// <summary>
    /// The host's registries in one place: keeps what plug-ins register and hands it back. Also
    /// makes timelines and their entities through the registered factories.
    /// </summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, List<Func<object>>> EntityFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> factory) where T : Timeline
            => TimelineFactories[timelineTypeName] = factory;

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> factory)
        {
            if (!EntityFactories.TryGetValue(timelineTypeName, out var factories))
                EntityFactories[timelineTypeName] = factories = new List<Func<object>>();
            factories.Add(() => factory());
        }

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory)
            => AddTimelineViewModelFactories[sourceTypeName] = factory;

        public Timeline Create(string timelineTypeName, string sourceTypeName)
        {
            if (!TimelineFactories.TryGetValue(timelineTypeName, out var factory))
                throw new InvalidOperationException($"No timeline factory is registered for {timelineTypeName}.");
            var timeline = factory();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }

        /// <summary>An entity from the first factory of the timeline's type that makes a T, else a plain T.</summary>
        public T Create<T>(Timeline timeline) where T : class
        {
            if (EntityFactories.TryGetValue(timeline.TimelineType.Name, out var factories))
                foreach (var factory in factories)
                    if (factory() is T entity)
                        return entity;
            return Activator.CreateInstance<T>();
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    public class ActivityClassPluginInfo
    {
        public string PluginId { get; }
        public string Description { get; }

        public ActivityClassPluginInfo(string pluginId, string description)
        {
            PluginId = pluginId;
            Description = description;
        }
    }

    public class TimelineService
    {
        public static TimelineService Current { get; } = new TimelineService();

        /// <summary>Classes an activity by the plug-in that made it.</summary>
        public string GetActivityClassId(Activity activity, ActivityClassPluginInfo[] plugins)
            => string.Join("/", plugins.Select(p => p.PluginId));
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines for the host; each save gives the stored timeline a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        public Dictionary<Timeline, long> Saved { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (Saved)
            {
                timeline.Timestamp = Saved.Count == 0 ? 1 : Saved.Values.Max() + 1;
                Saved[timeline] = timeline.Timestamp;
            }
            return Task.FromResult(timeline);
        }
    }
}
