using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Finds a document's full path among the recent files of the programs' automatic jump lists.
    /// A program writes its jump list a little after it opens a file, so a document that is not
    /// there yet is looked for again on the next calls, until the retries are exceeded.
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        private const int MaxRetries = 5;

        private readonly object _lock = new object();
        // Each jump list is loaded once and kept with the file's write time, until the file changes.
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _loadedDestinations =
            new Dictionary<string, AutomaticDestinationWithTimestamp>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<(int, string), int> _retries = new Dictionary<(int, string), int>();

        public bool IsEnabled { get; private set; }

        public void SetIsEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        public static string GetAutomaticDestinationsDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        }

        /// <summary>
        /// The full path of the most recent jump-list file whose name is the document group name,
        /// or null. Exceeded is true when the answer is final: a path was found, or the retries for
        /// this process and name are used up.
        /// </summary>
        public (string path, bool exceeded) GetRecentFilePathDocument(string documentGroupName, int processId)
        {
            lock (_lock)
            {
                var path = LoadDestinations()
                    .OrderByDescending(d => d.Timestamp)
                    .SelectMany(d => d.AutomaticDestination.RecentFilePaths)
                    .FirstOrDefault(p => string.Equals(Path.GetFileName(p), documentGroupName, StringComparison.OrdinalIgnoreCase));

                var key = (processId, documentGroupName);
                if (path != null)
                {
                    _retries.Remove(key);
                    return (path, true);
                }

                _retries.TryGetValue(key, out var retries);
                _retries[key] = ++retries;
                return (null, retries > MaxRetries);
            }
        }

        private IEnumerable<AutomaticDestinationWithTimestamp> LoadDestinations()
        {
            var dir = GetAutomaticDestinationsDir();
            if (!Directory.Exists(dir))
                return Enumerable.Empty<AutomaticDestinationWithTimestamp>();

            var files = Directory.GetFiles(dir, "*.automaticDestinations-ms");
            foreach (var file in files)
            {
                var timestamp = File.GetLastWriteTimeUtc(file);
                if (_loadedDestinations.TryGetValue(file, out var loaded) && loaded.Timestamp == timestamp)
                    continue;
                try
                {
                    _loadedDestinations[file] = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
                }
                catch (Exception exception)
                {
                    // A jump list that cannot be read (being written, say) is tried again next time.
                    ApplicationLog.WriteError(exception);
                }
            }
            return files.Where(_loadedDestinations.ContainsKey).Select(f => _loadedDestinations[f]).ToList();
        }
    }
}
