// The host's part, no more: builds each [Plugin] class of the six plug-ins with the host
// stand-in, and hands windows, days and timelines to what they registered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Extensions;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json.Linq;

namespace Example
{
    /// <summary>
    /// Builds the plug-ins through one ObjectBuilder, so each one receives the same registry,
    /// settings and services, and then drives what they registered: day loads, searches and
    /// timelines made from saved JSON.
    /// </summary>
    public class PluginHost : IDisposable
    {
        /// <summary>
        /// Loaded by assembly name; a name with no assembly to load is skipped, so a host with
        /// fewer plug-ins still runs.
        /// </summary>
        public static readonly string[] PluginAssemblies =
        {
            "ClientPlugins.Timelines.ExchangeCalendar", "ClientPlugins.Timelines.GoogleCalendar",
            "ManicTime.Plugin.OutlookCalendar", "Plugins.AutoCAD", "Plugins.CustomTitle", "Plugins.AutoDeskInventor"
        };

        public string DataDir { get; }
        public ObjectBuilder Builder { get; } = new ObjectBuilder();
        public TimelineRegistry Registry { get; } = new TimelineRegistry();
        public GlobalAppSettings Settings { get; } = new GlobalAppSettings();

        /// <summary>Each plug-in object built, with what it registered.</summary>
        public List<(object Plugin, List<string> Registered)> Plugins { get; } = new();

        public PluginHost(string dataDir)
        {
            // A relative folder is resolved against the current directory once, here, so changing
            // the current directory later does not move the data.
            DataDir = Path.GetFullPath(dataDir);
            Settings.Set(GlobalAppSettings.DataDirKey, DataDir);
            Builder.RegisterInstance(Settings);
            // One registry object serves as the timeline type, source type, timeline factory and
            // entity factory registry, so whatever a plug-in registers through one interface is
            // seen through the others.
            Builder.RegisterInstance<ITimelineTypeRegistry>(Registry);
            Builder.RegisterInstance<ISourceTypeRegistry>(Registry);
            Builder.RegisterInstance<ITimelineFactory>(Registry);
            Builder.RegisterInstance<ITimelineEntityFactory>(Registry);
            Builder.RegisterInstance<ITranslator>(new KeyTranslator());
            Builder.RegisterInstance<IPE>(new ShownNameTransform());
            Builder.RegisterInstance(new TimelinesMessageClient());
        }

        /// <summary>The folder a plug-in is installed in, and the folder for its own data.</summary>
        public string AssemblyDir(string plugin) => Path.Combine(DataDir, "Plugins", plugin);
        /// <summary>
        /// Unlike AssemblyDir, this folder is not created by LoadPlugins.
        /// </summary>
        public string ContentDir(string plugin) => Path.Combine(DataDir, "PluginContent", plugin);

        /// <summary>
        /// Returns the host itself, so construction and loading chain as new
        /// PluginHost(dir).LoadPlugins().
        /// </summary>
        public PluginHost LoadPlugins()
        {
            foreach (var name in PluginAssemblies)
            {
                Assembly assembly;
                // Only a missing assembly is skipped; any other load failure propagates and stops
                // the loop.
                try { assembly = Assembly.Load(name); }
                catch (FileNotFoundException) { continue; }
                Directory.CreateDirectory(AssemblyDir(name));
                // Registered before the plug-in types are built, so their constructors can receive
                // the context of the assembly being loaded.
                Builder.RegisterInstance(new PluginContext(new PluginSpec(name), AssemblyDir(name), ContentDir(name)));
                foreach (var type in LoadableTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                {
                    // The registrations are captured as text before and after the build; the
                    // difference is what this plug-in added. Example: if "source type A" existed
                    // and the build adds a day-view loader for B, only "day-view loader B: ..." is
                    // kept. A registration whose text was already present is not counted.
                    var before = Registrations();
                    var plugin = Builder.Build(type);
                    Plugins.Add((plugin, Registrations().Except(before).ToList()));
                }
            }
            return this;
        }

        /// <summary>The assembly's types that load here: those that derive from WPF types do not.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            // When some types cannot load, the exception's Types array holds null in their places,
            // and those are dropped.
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { return exception.Types.Where(t => t != null); }
        }

        /// <summary>
        /// Each registration becomes a string of its kind and key, so two snapshots can be compared
        /// with a plain set difference.
        /// </summary>
        private HashSet<string> Registrations()
        {
            var all = new HashSet<string>();
            all.UnionWith(Registry.TimelineTypes.Keys.Select(k => "timeline type " + k));
            all.UnionWith(Registry.TimelineFactories.Keys.Select(k => "timeline factory " + k));
            // The factory count is part of the text, so adding a factory under an existing key
            // shows up as a new entry.
            all.UnionWith(Registry.EntityFactories.Select(e => $"entity factories {e.Key} ({e.Value.Count})"));
            all.UnionWith(Registry.SourceTypes.Keys.Select(k => "source type " + k));
            all.UnionWith(Registry.DayViewLoaders.Select(e => $"day-view loader {e.Key}: {e.Value.GetType().Name}"));
            all.UnionWith(Registry.ActivityFetchers.Select(e => $"activity fetcher {e.Key}: {e.Value.GetType().Name}"));
            all.UnionWith(Registry.AddTimelineViewModelFactories.Keys.Select(k => "add-timeline wizard " + k));
            // Plug-in classes themselves are left out; every other registered type is expanded
            // into its instances.
            all.UnionWith(Builder.RegisteredTypes.Where(t => t.GetCustomAttribute<PluginAttribute>() == null)
                .SelectMany(RegisteredOf).Select(s => "service " + s));
            return all;
        }

        private IEnumerable<string> RegisteredOf(Type type)
        {
            // The type is known only at run time, so the generic GetAllInstances is closed over it
            // by reflection.
            var method = typeof(ObjectBuilder).GetMethod(nameof(ObjectBuilder.GetAllInstances))!.MakeGenericMethod(type);
            foreach (var instance in (System.Collections.IEnumerable)method.Invoke(Builder, null)!)
                yield return type == instance.GetType() ? type.Name : $"{type.Name}: {instance.GetType().Name}";
        }

        /// <summary>The registered document retrievers, in their call order.</summary>
        public IEnumerable<IDocumentRetreiver> DocumentRetrievers()
            => Builder.GetAllInstances<IDocumentRetreiver>()
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);

        /// <summary>A timeline made by the registered factory, with what a saved timeline (JSON) holds.</summary>
        public Timeline CreateTimeline(string sourceType, string timelineJsonFile)
        {
            // The same name is passed as both timeline type and source type.
            var timeline = Registry.Create(sourceType, sourceType);
            var json = JObject.Parse(File.ReadAllText(timelineJsonFile));
            // A file without TimelineKey leaves the key null.
            timeline.TimelineKey = (string)json["TimelineKey"];
            // Without a DisplayName in the file, the name the factory gave is kept.
            timeline.DisplayName = (string)json["DisplayName"] ?? timeline.DisplayName;
            // A missing or non-object Properties copies nothing; each value is stored as its JSON
            // token and overwrites an entry of the same name.
            foreach (var property in (json["Properties"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                timeline.Properties[property.Name] = property.Value;
            return timeline;
        }

        /// <summary>Loads one day through the registered day-view loader, and waits for each timeline's report.</summary>
        public Dictionary<Timeline, (DayViewLoadResult Result, Exception Error)> LoadDay(string sourceType, Timeline timeline, DateTime day)
        {
            var shift = Settings.GetSnapshot().GetDayStartShiftAsTimeSpan();
            var reports = new Dictionary<Timeline, (DayViewLoadResult, Exception)>();
            using var done = new ManualResetEventSlim();
            // Both ends use the same day-start shift, so the range covers exactly one shifted day;
            // the single timeline is passed with a null timestamp.
            Registry.DayViewLoaders[sourceType].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
                day.ToLocalDate().AsStartDateTime(shift), (day.ToLocalDate() + 1).AsStartDateTime(shift),
                (results, error) =>
                {
                    // The loader reports from its own thread, possibly more than once, so reads
                    // and writes of reports are locked.
                    lock (reports)
                    {
                        // A later report for the same timeline replaces the earlier one.
                        foreach (var result in results)
                            reports[result.Key] = (result.Value, error);
                        // Reports for other timelines do not end the wait; only a report for the
                        // timeline asked for does.
                        if (reports.ContainsKey(timeline))
                            done.Set();
                    }
                });
            // After two minutes without a report a TimeoutException is thrown; a report that
            // arrives later changes only the discarded dictionary.
            if (!done.Wait(TimeSpan.FromMinutes(2)))
                throw new TimeoutException("The day-view loader did not report.");
            // A copy is returned so that late callbacks cannot change the caller's result.
            lock (reports)
                return new Dictionary<Timeline, (DayViewLoadResult, Exception)>(reports);
        }

        /// <summary>Searches the days first..last through the registered activity fetcher.</summary>
        public IEnumerable<Activity> Search(string sourceType, Timeline timeline, DateTime first, DateTime last, string query = null)
            => Registry.ActivityFetchers[sourceType].Enumerate(timeline, first.ToLocalDate(), last.ToLocalDate(), query, false);

        /// <summary>
        /// Only plug-in objects that implement IDisposable are disposed; other built services are
        /// not.
        /// </summary>
        public void Dispose()
        {
            foreach (var plugin in Plugins.Select(p => p.Plugin).OfType<IDisposable>())
                plugin.Dispose();
        }

        /// <summary>The host has one language here: a translation is its key.</summary>
        private sealed class KeyTranslator : ITranslator
        {
            /// <summary>
            /// Every key translates to itself, so texts appear as their keys.
            /// </summary>
            public string GetTranslation(string key) => key;
        }

        /// <summary>The host shows an activity's name as it is.</summary>
        private sealed class ShownNameTransform : IPE
        {
            /// <summary>
            /// The display name is always the raw name, with no transform applied.
            /// </summary>
            public void NameTransform(Activity activity) => activity.DisplayName = activity.Name;
        }
    }
}
