/*
 * Remembers the start-type entries it has seen. It reports an entry as redundant when the entry's
 * type is among the following types and the comparer finds an already seen start entry equal to
 * it. State builds up across calls, so the answer depends on the order in which entries are fed
 * in.
 */
using System.Collections.Generic;
using TorneTor.Rest.Clients.Timeline;

namespace TorneTor.Service.Sync.Squash
{
    class TimelineEntryRedundancyChecker
    {
        private readonly ISet<TimelineEntry> _startEvents;
        private readonly string _startEventType;
        private readonly ISet<string> _followingEventTypes;

        public TimelineEntryRedundancyChecker(IEqualityComparer<TimelineEntry> comparer, string startEventType, ISet<string> followingEventTypes)
        {
            _startEvents = new HashSet<TimelineEntry>(comparer);
            _startEventType = startEventType;
            _followingEventTypes = followingEventTypes;
        }

        private TimelineEntryRedundancyChecker(IEqualityComparer<TimelineEntry> comparer, string startEventType, string followingEventType)
            : this(comparer, startEventType, new HashSet<string>(new List<string>{ followingEventType }))
        {
        }

        /// <summary>
        /// Start and following type are the same here, so of several equal entries of that type
        /// only the first one fed in is kept; the rest are flagged.
        /// </summary>
        public TimelineEntryRedundancyChecker(IEqualityComparer<TimelineEntry> comparer, string startEventType)
            : this(comparer, startEventType, startEventType)
        {
        }

        public bool IsRedundant(TimelineEntry entry)
        {
            if (_followingEventTypes.Contains(entry.Type) && _startEvents.Contains(entry))
            {
                return true;
            }

            if (_startEventType == entry.Type)
            {
                _startEvents.Add(entry);
            }

            return false;
        }
    }
}
