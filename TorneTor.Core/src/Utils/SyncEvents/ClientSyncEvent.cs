/*
 * Records a client lock or unlock action on a registry entry as a sync event, stamped with the
 * current UTC time when it is built. It keeps the action kind for its log text and uses it to pick
 * a localized description.
 */
using TorneTor.Localization.Features.Util;
using TorneTor.Persistence.Registry;
using System;

namespace TorneTor.Utils.SyncEvents
{
    public class ClientSyncEvent : SyncEvent
    {
        public ClientEventType ClientEventType { get; }

        public ClientSyncEvent(ClientEventType type, RegistryEntry entry) : base(SyncEventType.CLIENT, entry, DateTime.UtcNow)
        {
            ClientEventType = type;
        }

        public override string ToString()
        {
            return $"{ClientEventType} '{Obfuscator.Path(FilePath)}' by '{UserId}' at '{EventTime}'";
        }

        public override string GetDescription()
        {
            // Action kinds other than LOCK and UNLOCK give default, which is null for a string,
            // not the base class's generic text.
            return ClientEventType switch
            {
                ClientEventType.LOCK => SyncEventEntryMessages.EventStatusClientLocked,
                ClientEventType.UNLOCK => SyncEventEntryMessages.EventStatusClientUnlocked,
                _ => default,
            };
        }
    }
}
