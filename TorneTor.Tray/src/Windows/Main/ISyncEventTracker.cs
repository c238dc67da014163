/*
 * Exposes the tracked sync events and has calls to start and stop tracking them.
 */
using System.Collections.Generic;

using TorneTor.Utils.SyncEvents;

namespace TorneTor.Tray.Windows.Main
{
    public interface ISyncEventTracker
    {
        IEnumerable<SyncEvent> TrackedEvents { get; }

        void StartTracking();

        void StopTracking();
    }
}
