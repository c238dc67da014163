/*
 * Keeps file system events in lists grouped by their Target, so each lookup scans only events with
 * the same target as the query, in the order they were added. Matching is delegated to
 * FileSystemEventComparer, and an unknown target yields default or an empty sequence.
 */
using System.Collections.Generic;
using System.Linq;
using TorneTor.FileSystem.Local;

namespace TorneTor.Service.FileSystem 
{
    public class FileSystemEventCache
    {
        private readonly Dictionary<EFileSystemEventTarget, List<FileSystemEvent>> _events = new Dictionary<EFileSystemEventTarget, List<FileSystemEvent>>();

        public void Add(FileSystemEvent fsEvent)
        {
            // TryAdd creates the list the first time a target is seen; when the key already
            // exists, the event is appended to that list.
            if (!_events.TryAdd(fsEvent.Target, new List<FileSystemEvent>(1) {fsEvent}))
            {
                _events[fsEvent.Target].Add(fsEvent);
            }
        }

        public void Remove(FileSystemEvent fsEvent)
        {
            if (_events.TryGetValue(fsEvent.Target, out var value))
            {
                // List.Remove drops only the first equal entry, so an event added twice needs two
                // calls.
                value.Remove(fsEvent);
            }
        }

        /// <summary>
        /// Returns the earliest added match. An unknown target returns
        /// default.
        /// </summary>
        public FileSystemEvent FirstMatchingPaths(FileSystemEvent fsEvent)
        {
            if (!_events.TryGetValue(fsEvent.Target, out var value))
            {
                return default(FileSystemEvent);
            }

            return value.FirstOrDefault(o => FileSystemEventComparer.IsMatchingAnyPathOf(o, fsEvent));
        }

        public IEnumerable<FileSystemEvent> AllWithSameName(FileSystemEvent fsEvent)
        {
            if (!_events.TryGetValue(fsEvent.Target, out var value))
            {
                return System.Array.Empty<FileSystemEvent>();
            }
            
            // The Where is lazy: it scans the list only when enumerated, so it sees later adds and
            // removals, and changing that target's list while enumerating throws.
            return value.Where(o => FileSystemEventComparer.HasSameNameAs(o, fsEvent));
        }

        public FileSystemEvent FirstWithSameNameButDifferentPath(FileSystemEvent fsEvent)
        {
            if (!_events.TryGetValue(fsEvent.Target, out var value))
            {
                return default;
            }

            return value.FirstOrDefault(o => FileSystemEventComparer.HasSameNameButDifferentPathAs(o, fsEvent));
        }
    }
}
