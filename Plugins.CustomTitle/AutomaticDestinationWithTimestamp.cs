/*
 * Immutable pairing of an automatic jump-list destination with a timestamp, both fixed at
 * construction and exposed through read-only properties.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination _automaticDestination;
        private readonly DateTime _timestamp;

        public AutomaticDestination AutomaticDestination => _automaticDestination;

        public DateTime Timestamp => _timestamp;

        /// <summary>
        /// Stores both arguments as given, with no null or range checks.
        /// </summary>
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            _automaticDestination = automaticDestination;
            _timestamp = timestamp;
        }
    }
}
