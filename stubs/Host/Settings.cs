// Plain stand-in for the host application's settings and its date helpers (day numbers, the
// day-start shift). Not the host's own code.
using System;
using System.Collections.Generic;
using System.IO;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
    }

    /// <summary>The host's settings: a key/value store whose subscribers hear of each change.</summary>
    public class GlobalAppSettings
    {
        public const string DataDirKey = "DataDir";
        public const string DayStartShiftKey = "DayStartShift";

        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new List<Action<IGlobalAppSettingsSnapshot>>();

        public bool ShowAllDayNonbusyAppointments
        {
            get => GetSnapshot().Get<bool?>(nameof(ShowAllDayNonbusyAppointments)) ?? false;
            set => Set(nameof(ShowAllDayNonbusyAppointments), value);
        }

        /// <summary>A copy of the settings as they are now.</summary>
        public IGlobalAppSettingsSnapshot GetSnapshot(string profile = null, bool includeDefaults = false)
        {
            lock (_values)
                return new Snapshot(new Dictionary<string, object>(_values));
        }

        public void Set(string key, object value)
        {
            Action<IGlobalAppSettingsSnapshot>[] subscribers;
            lock (_values)
            {
                _values[key] = value;
                subscribers = _subscribers.ToArray();
            }
            var snapshot = GetSnapshot();
            foreach (var subscriber in subscribers)
                subscriber(snapshot);
        }

        /// <summary>Calls the handler with each new snapshot; an exception in it is logged.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            Action<IGlobalAppSettingsSnapshot> safe = s =>
            {
                try { handler(s); }
                catch (Exception exception) { Logging.ApplicationLog.WriteError(exception); }
            };
            lock (_values)
                _subscribers.Add(safe);
            return new Subscription(() => { lock (_values) _subscribers.Remove(safe); });
        }

        private sealed class Subscription : IDisposable
        {
            private readonly Action _dispose;
            public Subscription(Action dispose) => _dispose = dispose;
            public void Dispose() => _dispose();
        }

        private sealed class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly Dictionary<string, object> _values;
            public Snapshot(Dictionary<string, object> values) => _values = values;

            public T Get<T>(string key)
            {
                if (!_values.TryGetValue(key, out var value) || value == null)
                    return default;
                if (value is T typed)
                    return typed;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (type == typeof(TimeSpan))
                    return (T)(object)TimeSpan.Parse(value.ToString());
                return (T)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    using Finkit.ManicTime.Shared.AppSettings;

    public static class GlobalAppSettingsSnapshotExtensions
    {
        /// <summary>The host's data folder.</summary>
        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot)
            => snapshot.Get<string>(GlobalAppSettings.DataDirKey) ?? Path.Combine(Path.GetTempPath(), "host-data");
    }
}

namespace Finkit.ManicTime.Shared.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>The local date as a day number (days since 0001-01-01), as the host counts days.</summary>
        public static int ToLocalDate(this DateTime localTime) => (int)(localTime.Date.Ticks / TimeSpan.TicksPerDay);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShift
{
    using Finkit.ManicTime.Shared.AppSettings;

    /// <summary>
    /// A day may start later than midnight by the day-start shift: with a shift of 4 hours, 03:00
    /// on the 2nd still belongs to the 1st.
    /// </summary>
    public static class DayStartShiftAppSettingsExtensions
    {
        public static TimeSpan GetDayStartShiftAsTimeSpan(this IGlobalAppSettingsSnapshot snapshot)
            => snapshot.Get<TimeSpan?>(GlobalAppSettings.DayStartShiftKey) ?? TimeSpan.Zero;

        /// <summary>The instant the given day number starts.</summary>
        public static DateTime AsStartDateTime(this int localDate, TimeSpan dayStartShift)
            => new DateTime(localDate * TimeSpan.TicksPerDay) + dayStartShift;

        /// <summary>The date of the (shifted) day the instant falls on.</summary>
        public static DateTime AsStartDate(this DateTime localTime, TimeSpan dayStartShift)
            => (localTime - dayStartShift).Date;

        /// <summary>The instant the (shifted) day of the given instant starts.</summary>
        public static DateTime GetShiftedTime(this DateTime localTime, TimeSpan dayStartShift)
            => localTime.AsStartDate(dayStartShift) + dayStartShift;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        /// <summary>An instant as clock time on this machine, unshifted, for comparison with shifted dates.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime dateTime)
            => dateTime.Kind == DateTimeKind.Utc ? dateTime.ToLocalTime() : dateTime;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
    }
}
