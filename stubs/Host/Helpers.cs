// Plain stand-in for the host application's helpers: log, I/O retry, worker threads, colours,
// JSON settings and COM access (there is no COM here). Not the host's own code.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Finkit.ManicTime.Plugins.Activities;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        /// <summary>Where log lines go; standard error unless the host says otherwise.</summary>
        public static TextWriter Writer { get; set; } = Console.Error;

        public static void WriteError(Exception exception) => Writer.WriteLine("ERROR " + exception.GetType().Name + ": " + exception.Message);

        public static void WriteInfo(string format, params object[] args) => Writer.WriteLine("INFO " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs the action, trying again a few times while it fails with an I/O error.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(50 * attempt);
                }
            }
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public class TimestampGeneratorHelper
    {
        private long _last;

        /// <summary>A timestamp for an activity, growing with each call.</summary>
        public long GetTimestampByActivity(Activity activity) => Interlocked.Increment(ref _last);
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte red, byte green, byte blue) => (red << 16) | (green << 8) | blue;
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour that is always the same for the same text.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 17;
            foreach (var c in text ?? "")
                hash = unchecked(hash * 31 + c);
            return hash & 0xFFFFFF;
        }
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class DateTimeOffsetExtensions
    {
        public static string FormatIso8601(this DateTimeOffset value) => value.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static Newtonsoft.Json.JsonSerializerSettings Default { get; } = new Newtonsoft.Json.JsonSerializerSettings
        {
            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
            MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore
        };
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MkEUnavailable = unchecked((int)0x800401E3);

        /// <summary>
        /// Stands for the system's table of running programs. There is no COM here, so by default
        /// every program counts as not running; the host may plug in another answer.
        /// </summary>
        public static Func<string, object> RunningObjectTable { get; set; }
            = progId => throw new COMException($"Operation unavailable: {progId} is not running.", MkEUnavailable);

        /// <summary>The running instance of a COM program.</summary>
        public static object GetActiveObject(string progId) => RunningObjectTable(progId);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>Wraps a late-bound object so that its properties are read through reflection.</summary>
        public static dynamic AsDynamic(object value) => value == null ? null : new Wrapper(value);

        private sealed class Wrapper : DynamicObject
        {
            private readonly object _value;
            public Wrapper(object value) => _value = value;

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = _value.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, _value, null);
                return true;
            }
        }
    }
}
