/*
 * Base sync event that ties an event type, a time and a file path to a registry entry, and exposes
 * that entry's id and user. Static factory methods build the concrete subclasses for transfers,
 * local changes, timeline entries, client actions and priority changes. Subclasses override the
 * deletion flag, the navigation target and the description. The base defaults report no deletion,
 * no navigation target and a generic description.
 */
using TorneTor.FileSystem.Local;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Timeline;
using System;
using System.IO;
using TorneTor.Localization.Features.Util;
using TorneTor.Common.Utils;

namespace TorneTor.Utils.SyncEvents
{
    public class SyncEvent
    {
        public SyncEventType Type { get; }

        public string Id { get => RegistryEntry.Id; }

        public string FilePath { get; protected init; }

        public string UserId { get => RegistryEntry.UserId; }

        public virtual bool IsDeletionEvent { get => false; }

        public virtual bool HasNavigationTarget { get => false; }

        /// <summary>
        /// Makes the stored path absolute before taking its folder, so a relative FilePath still
        /// yields a full directory.
        /// </summary>
        public virtual string NavigationTargetPath { get => Path.GetDirectoryName(DataPathUtils.EnsureIsAbsolutePath(FilePath)); }

        public DateTime EventTime { get; }

        public RegistryEntry RegistryEntry { get; }

        protected SyncEvent(SyncEventType type, RegistryEntry entry, DateTime eventTime)
        {
            Type          = type;
            RegistryEntry = entry;
            // A time at or below DateTime.MinValue, such as an unset default, is replaced by the
            // current UTC time. Any other time passes through EnsureUTC.
            EventTime     = eventTime > DateTime.MinValue ? eventTime.EnsureUTC() : DateTime.UtcNow;
            // Subclasses may replace this in their own constructor through the protected init
            // setter.
            FilePath      = entry.FilePath;
        }

        public static TransferSyncEvent FromTransfer(RegistryEntry entry, FileTransferDirection direction, FileTransferStatus status)
        {
            return new TransferSyncEvent(entry, direction, status);
        }

        public static LocalChangeSyncEvent FromLocalChange(RegistryEntry entry, FileSystemEvent fileSystemEvent)
        {
            return new LocalChangeSyncEvent(entry, fileSystemEvent);
        }

        public static TimelineSyncEvent FromTimelineEvent(RegistryEntry entry, TimelineEntry timelineEvent)
        {
            return new TimelineSyncEvent(entry, timelineEvent);
        }

        public static ClientSyncEvent CreateClientEvent(ClientEventType type, RegistryEntry entry)
        {
            return new ClientSyncEvent(type, entry);
        }

        public static PrioritySyncEvent CreatePriorityEvent(PriorityEventType type, RegistryEntry entry)
        {
            return new PrioritySyncEvent(type, entry);
        }

        public override string ToString()
        {
            return $"{Type} '{Obfuscator.Path(FilePath)}' by '{UserId}' at '{EventTime}'";
        }

        public virtual string GetDescription()
        {
            return "Generic status";
        }
    }
}
