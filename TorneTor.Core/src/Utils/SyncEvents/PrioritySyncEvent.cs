/*
 * Records a priority action on a registry entry as a sync event stamped with the current UTC time.
 * It keeps the priority kind only for its log text and leaves the base class's generic description
 * in place.
 */
using TorneTor.Persistence.Registry;
using System;

namespace TorneTor.Utils.SyncEvents
{
    public class PrioritySyncEvent : SyncEvent
    {
        public PriorityEventType PriorityEventType { get; }

        public PrioritySyncEvent(PriorityEventType type, RegistryEntry entry) : base(SyncEventType.PRIORITY, entry, DateTime.UtcNow)
        {
            PriorityEventType = type;
        }

        public override string ToString()
        {
            return $"{PriorityEventType} '{Obfuscator.Path(FilePath)}' by '{UserId}' at '{EventTime}'";
        }
    }
}
