/*
 * Categories of sync events: transfer, local, timeline, client and priority.
 */
namespace TorneTor.Utils.SyncEvents
{
    public enum SyncEventType
    {
        TRANSFER,

        LOCAL,

        TIMELINE,

        CLIENT,

        PRIORITY,
    }
}
