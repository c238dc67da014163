/*
 * Wraps a local file-system event for a registry entry as a sync event, using the file-system
 * event's own time instead of the clock. The change type decides whether the event counts as a
 * deletion, whether it has a folder to navigate to, and which localized description it shows. A
 * rename that keeps the same Name is treated as a move to another folder.
 */
using TorneTor.FileSystem.Local;
using TorneTor.Localization.Features.Util;
using TorneTor.Persistence.Registry;
using System.IO;

namespace TorneTor.Utils.SyncEvents
{
    public class LocalChangeSyncEvent : SyncEvent
    {
        private FileSystemEventType ChangeType { get; }

        private FileSystemEvent Event { get; }

        public override bool IsDeletionEvent
        {
            get { return ChangeType == FileSystemEventType.DELETED; }
        }

        public override bool HasNavigationTarget
        {
            // Among renames, only a move (Name equal to NewName) has a navigation target; a rename
            // in place does not.
            get { return ChangeType is FileSystemEventType.CREATED
                                     or FileSystemEventType.DELETED
                         || ChangeType == FileSystemEventType.RENAMED && Event.Name == Event.NewName; }
        }

        public override string NavigationTargetPath
        {
            get {
                var filePath = Event.Path;

                // For a move, the destination folder is used, taken from NewPath.
                if (ChangeType == FileSystemEventType.RENAMED && Event.Name == Event.NewName)
                    filePath = Event.NewPath;

                return Path.GetDirectoryName(filePath);
            }
        }

        public LocalChangeSyncEvent(RegistryEntry registryEntry, FileSystemEvent fsEvent): base(
            SyncEventType.LOCAL,
            registryEntry,
            fsEvent.EventTime
        )
        {
            ChangeType = fsEvent.Type;
            Event      = fsEvent;
            // Prefers the new path, so a renamed or moved file is reported under its current
            // location. This replaces the entry's path set by the base constructor.
            FilePath   = fsEvent.NewPath ?? fsEvent.Path;
        }

        public override string ToString()
        {
            return $"{ChangeType} '{Obfuscator.Path(FilePath)}' by '{UserId}' at '{EventTime}'";
        }

        public override string GetDescription()
        {
            switch(ChangeType)
            {
                case FileSystemEventType.CHANGED: return SyncEventEntryMessages.EventStatusLocalChangeChanged;
                case FileSystemEventType.CREATED: return SyncEventEntryMessages.EventStatusLocalChangeCreated;
                case FileSystemEventType.DELETED: return SyncEventEntryMessages.EventStatusLocalChangeDeleted;
                case FileSystemEventType.RENAMED:
                    return Event.Name == Event.NewName
                        ? SyncEventEntryMessages.EventStatusLocalChangeMoved
                        : string.Format(SyncEventEntryMessages.EventStatusLocalChangeRenamed, Event.Name);
            }

            // Any change type not handled above falls through to an empty description.
            return string.Empty;
        }
    }
}
