using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorneTor.Notification;
using TorneTor.Utils.SyncEvents;

namespace TorneTor.Tray.Windows.Main
{
    /// <summary>
    /// Keeps the most recent sync events the engine reports, newest first and one per entry, for
    /// the main window's list.
    /// </summary>
    public class SyncEventTracker : ISyncEventTracker
    {
        private const int MAX_TRACKED_EVENTS = 50;

        private readonly object _eventsLock = new();
        private readonly LinkedList<SyncEvent> _events = new();

        /// <summary>
        /// A copy, so the caller can enumerate it while new events arrive.
        /// </summary>
        public IEnumerable<SyncEvent> TrackedEvents
        {
            get
            {
                lock (_eventsLock)
                {
                    return _events.ToArray();
                }
            }
        }

        public void StartTracking()
        {
            Notifications.SyncEventOccurredAsync += OnSyncEventOccurredAsync;
        }

        public void StopTracking()
        {
            Notifications.SyncEventOccurredAsync -= OnSyncEventOccurredAsync;
        }

        /// <summary>
        /// A newer event of an entry replaces its older one, and the oldest event drops out once
        /// the list is full.
        /// </summary>
        private Task OnSyncEventOccurredAsync(SyncEvent syncEvent)
        {
            lock (_eventsLock)
            {
                var olderEvent = _events.FirstOrDefault(o => o.Id == syncEvent.Id);
                if (olderEvent != null)
                {
                    _events.Remove(olderEvent);
                }

                _events.AddFirst(syncEvent);
                if (_events.Count > MAX_TRACKED_EVENTS)
                {
                    _events.RemoveLast();
                }
            }

            return Task.CompletedTask;
        }
    }
}
