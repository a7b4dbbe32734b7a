// Starts the example host: example <data folder> [--set key=value ...] <command> [arguments]
// With no command, commands are read one a line from standard input, by the same running host.
using System;
using System.Globalization;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Example
{
    public static class Program
    {
        private const string Usage = @"usage: example <data folder> [--set key=value ...] [command]
commands:
  list                                              what each plug-in registered
  document <process> <window title>                 the document each retriever gives
  dayview <source type> <timeline JSON> <day>       the day's activities (day: yyyy-MM-dd)
  search <source type> <timeline JSON> <first day> <last day>
  set <key> <value>                                 change a setting of the running host
with no command, commands are read one a line from standard input (arguments in double quotes).";

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // The host is disposed when Main returns, which is after every command has run,
            // including each line read from standard input.
            using var host = new PluginHost(args[0]);
            var rest = args.Skip(1).ToList();
            // Each "--set key=value" pair is taken from the front of the list. A lone trailing
            // "--set" stops the loop and is then run as a command, which prints the usage and
            // returns 2.
            while (rest.Count >= 2 && rest[0] == "--set")
            {
                // The limit of two parts keeps any later '=' in the value: "a=b=c" gives key "a"
                // and value "b=c", and "a" alone gives an empty value.
                var pair = rest[1].Split('=', 2);
                host.Settings.Set(pair[0], pair.Length > 1 ? pair[1] : "");
                rest.RemoveRange(0, 2);
            }
            // Plug-ins are loaded only after every --set pair has been applied, so those settings
            // are already in place during loading.
            host.LoadPlugins();
            if (rest.Count > 0)
                return Run(host, rest.ToArray());
            string line;
            var exitCode = 0;
            // In this mode the exit code is that of the last non-blank line, so an earlier failure
            // is overwritten by a later success.
            while ((line = Console.ReadLine()) != null)
                if (line.Trim().Length > 0)
                    exitCode = Run(host, SplitArguments(line));
            return exitCode;
        }

        /// <summary>
        /// Splitting on '"' puts the quoted text at the odd indexes, which is kept whole with its
        /// spaces. The even indexes are split on spaces with empty entries dropped. For example,
        /// list "a b" c gives the parts "list ", "a b" and " c", which become the arguments list, a
        /// b and c. Quotes cannot be escaped.
        /// </summary>
        private static string[] SplitArguments(string line)
            => line.Split('"').SelectMany((part, i) => i % 2 == 1 ? new[] { part } : part.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray();

        /// <summary>
        /// Returns 0 on success and 2 for an unknown command or a wrong argument count, because
        /// each case's when clause checks the count. Returns 1 when a command throws or a day view
        /// reports an error.
        /// </summary>
        public static int Run(PluginHost host, string[] args)
        {
            try
            {
                switch (args[0])
                {
                    case "list":
                        foreach (var (plugin, registered) in host.Plugins)
                        {
                            Console.WriteLine(plugin.GetType().FullName);
                            foreach (var item in registered.OrderBy(r => r))
                                Console.WriteLine("  " + item);
                        }
                        return 0;
                    // The process id is this program's own and the window handle is a fixed 1, so
                    // only the process name and the title come from the arguments.
                    case "document" when args.Length == 3:
                        var application = new ApplicationInfo
                        {
                            ProcessName = args[1], WindowTitle = args[2], ProcessId = Environment.ProcessId, WindowHandle = 1
                        };
                        // Each retriever's exception is caught on its own, so one failing
                        // retriever does not stop the rest from being asked and printed.
                        foreach (var retriever in host.DocumentRetrievers())
                        {
                            string answer;
                            try
                            {
                                var document = retriever.GetDocument(application);
                                answer = document == null ? "(none)" : $"group=\"{document.DocumentGroupName}\" name=\"{document.DocumentName}\" type={document.DocumentType}";
                            }
                            catch (Exception exception)
                            {
                                answer = $"error {exception.GetType().Name}: {exception.Message}";
                            }
                            Console.WriteLine($"{retriever.GetType().Name}: {answer}");
                        }
                        return 0;
                    case "dayview" when args.Length == 4:
                        var timeline = host.CreateTimeline(args[1], args[2]);
                        var failed = false;
                        // Each entry of LoadDay pairs a result with an error. An error sets the
                        // exit code to 1, but the loop goes on and still prints the activities of
                        // any non-null result.
                        foreach (var (_, (result, error)) in host.LoadDay(args[1], timeline, ParseDay(args[3])))
                        {
                            if (error != null)
                            {
                                failed = true;
                                Console.WriteLine($"error {error.GetType().Name}: {error.GetBaseException().Message}");
                            }
                            // A null result prints nothing; otherwise the activities are printed
                            // in order of start time.
                            foreach (var activity in result?.Activities.OrderBy(a => a.StartTime) ?? Enumerable.Empty<Activity>())
                                Print(activity);
                        }
                        return failed ? 1 : 0;
                    case "search" when args.Length == 5:
                        var searched = host.CreateTimeline(args[1], args[2]);
                        // Search results are printed in the order the host returns them, without
                        // sorting.
                        foreach (var activity in host.Search(args[1], searched, ParseDay(args[3]), ParseDay(args[4])))
                            Print(activity);
                        return 0;
                    case "set" when args.Length == 3:
                        // Unlike --set, this runs after LoadPlugins has already been called.
                        host.Settings.Set(args[1], args[2]);
                        return 0;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            catch (Exception exception)
            {
                // Any exception reaches this point, including a FormatException from ParseDay on a
                // malformed day. GetBaseException gives the innermost message, which is printed on
                // standard output rather than standard error.
                Console.WriteLine($"error {exception.GetType().Name}: {exception.GetBaseException().Message}");
                return 1;
            }
        }

        /// <summary>
        /// The day must match "yyyy-MM-dd" exactly, so a month or day written without its leading
        /// zero fails. The result has an unspecified Kind.
        /// </summary>
        private static DateTime ParseDay(string day) => DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// DisplayName falls back to Name, and a null Group prints empty brackets.
        /// </summary>
        private static void Print(Activity activity)
            => Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm}  {activity.EndTime:yyyy-MM-dd HH:mm}  {activity.DisplayName ?? activity.Name}  [{activity.Group?.DisplayName}]");
    }
}
