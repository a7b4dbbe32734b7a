/*
 * Tests for an Outlook calendar timeline plugin. Each test that calls Host() loads plugins from
 * its own temporary directory, then checks what the registry holds or how one day loads. The other
 * tests exercise OutlookGroups directly: which group an item's category string selects, and how
 * category colour numbers become colours.
 */
using System;
using System.IO;
using ClientPlugins.Timelines.OutlookCalendar;
using Example;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class OutlookCalendarTests : IDisposable
    {
        private const string Key = OutlookCalendarLoaderPlugin.TimelineTypeName;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a separate directory, and
        /// Dispose removes it afterwards.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("outlook").FullName;
        private PluginHost _host;

        /// <summary>
        /// Stores the host in _host so Dispose can release it. Later lines in a test read _host, so
        /// Host() has to be called first.
        /// </summary>
        private PluginHost Host() => _host = new PluginHost(_dir).LoadPlugins();

        public void Dispose()
        {
            // The null check covers tests that never call Host().
            _host?.Dispose();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void HostLoadsThePluginWithItsTimelineSourceLoaderFetcherAndWizard()
        {
            // Host() runs here, so every _host use below sees the loaded registry.
            Assert.IsType<OutlookCalendarTimeline>(Host().Registry.Create(Key, Key));
            Assert.Contains(Key, _host.Registry.TimelineTypes.Keys);
            Assert.Equal("pack://application:,,,/ManicTime.Plugin.OutlookCalendar;component/Resources/OutlookCalendar32.png",
                _host.Registry.SourceTypes[Key].Icon32Path);
            Assert.IsType<OutlookCalendarDayViewLoader>(_host.Registry.DayViewLoaders[Key]);
            Assert.IsType<OutlookCalendarActivityFetcher>(_host.Registry.ActivityFetchers[Key]);
            Assert.Contains(Key, _host.Registry.AddTimelineViewModelFactories.Keys);
        }

        [Fact]
        public void DayViewReportsTheMailProgramFailureForTheTimeline()
        {
            // As a saved timeline holds it: two calendars, the default one (null id) and another.
            var timeline = Host().Registry.Create(Key, Key);
            timeline.Properties[Constants.PropertyName.OutlookCalendars] = JArray.Parse(
                "[{'Name':'Calendar','Color':1411036,'OutlookCalendarId':null},{'Name':'Team','Color':3385907,'OutlookCalendarId':'00A1'}]");
            timeline.Properties[Constants.PropertyName.UseCategories] = new JValue(true);

            // The day result for this timeline is read as a pair, so a failure comes back as a
            // value and is not thrown.
            var (result, error) = _host.LoadDay(Key, timeline, new DateTime(2026, 12, 14))[timeline];

            // No mail program is running here, and none can be started: no COM type for its ProgID.
            Assert.Null(result);
            Assert.Equal("type", Assert.IsType<ArgumentNullException>(error).ParamName);
        }

        [Theory]
        [InlineData("team", "Team")]
        [InlineData("Private, Team", "Team")]
        [InlineData("Private", "Calendar")]
        [InlineData("", "Calendar")]
        public void ItemGetsTheGroupOfItsFirstKnownCategoryElseTheCalendarGroup(string categories, string expected)
        {
            // Only "Team" is a known group, and "Calendar" is the fallback.
            var groups = new OutlookGroups();
            groups.Add(new Group { DisplayName = "Team", Color = OutlookGroups.MapOutlookColorToColor(8) });
            groups.SetDefaultGroup(new Group { DisplayName = "Calendar", Color = 1411036 });

            // "team" matches "Team", so the match ignores case. For "Private, Team", "Private" is
            // skipped and "Team" matches. "" selects the default group.
            var group = groups.GetGroup(categories);

            Assert.Equal(expected, group.DisplayName);
            // Colour number 8 is expected to map to RGB 157, 183, 232.
            Assert.Equal(expected == "Team" ? ColorHelper.RgbValuesToColor(157, 183, 232) : 1411036, group.Color);
        }

        [Theory]
        [InlineData(0, 255, 255, 255)]
        [InlineData(1, 231, 161, 162)]
        [InlineData(25, 147, 68, 107)]
        public void CategoryColourNumbersMapToTheirColours(int outlookColor, byte red, byte green, byte blue)
        {
            // Three data rows: 0 maps to white, 1 to RGB 231, 161, 162, and 25 to RGB 147, 68,
            // 107.
            Assert.Equal(ColorHelper.RgbValuesToColor(red, green, blue), OutlookGroups.MapOutlookColorToColor(outlookColor));
        }
    }
}
