/*
 * Describes one file system change as a value: its type, path, optional new path for renames,
 * target kind, creation time, optional placeholder id and processing status. Factory methods build
 * events from FileSystemWatcher arguments, from Windows storage library changes and for single
 * change types. Copy methods keep the Id and placeholder id while swapping paths. Each instance
 * gets a fresh GUID Id unless one is supplied, and equality rests on that Id together with the
 * paths and type.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Utils;
using System;
using System.IO;
using Windows.Storage;

using static TorneTor.CloudFilterAPI.Placeholders.Placeholder;

namespace TorneTor.FileSystem.Local
{
    /// <summary>
    /// A record struct, so it is copied on assignment and the mutating members change only the
    /// variable they are called on.
    /// </summary>
    public record struct FileSystemEvent(FileSystemEventType Type, string Path, string? NewPath = null, EFileSystemEventTarget Target = EFileSystemEventTarget.FILE)
    {
        /// <summary>
        /// A new GUID is made for each construction, so two events built from the same arguments
        /// are not equal unless an Id is passed in or one is copied from the other.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString();

        public string? PlaceholderId { get; private set; }
        public readonly bool HasPlaceholderId => !string.IsNullOrEmpty(PlaceholderId);
        public readonly bool IsValid => !string.IsNullOrEmpty(Path) || !string.IsNullOrEmpty(NewPath);
        public readonly string Name => System.IO.Path.GetFileName(Path);
        public readonly string NewName => System.IO.Path.GetFileName(NewPath);

        /// <summary>
        /// UTC Time of the event creation. This can be backdated to a Filesystem Event time from a snapshot from when the client was previously used.
        /// </summary>
        public DateTime EventTime { get; init; } = DateTime.UtcNow;
        public FileSystemEventStatus Status { get; private set; } = FileSystemEventStatus.NONE;

        /// <summary>
        /// Reuses an existing Id, which the copy methods rely on to keep a copy tied to the
        /// original event.
        /// </summary>
        public FileSystemEvent(string id, FileSystemEventType type, string path, string? newPath, EFileSystemEventTarget target) : this(type, path, newPath, target)
        {
            Id = id;
        }

        /// <summary>
        /// Chains through the private eventTime constructor, so the time and the placeholder id are
        /// both set after the primary constructor has run.
        /// </summary>
        public FileSystemEvent(FileSystemEventType type, string path, string? newPath, EFileSystemEventTarget target, string? placeholderId, DateTime eventTime) : this(type, path, newPath, target, eventTime)
        {
            PlaceholderId = placeholderId;
        }

        public FileSystemEvent(string id, FileSystemEventType type, string path, EFileSystemEventTarget target) : this(id, type, path, null, target)
        {
        }

        public FileSystemEvent(FileSystemEventType type, string path, EFileSystemEventTarget target) : this(type, path, null, target)
        {
        }

        public FileSystemEvent(FileSystemEventType type, string path, string? newPath) : this(type, path, newPath, EFileSystemEventTarget.FILE)
        {
        }

        public FileSystemEvent(FileSystemEventType type, string path, EFileSystemEventTarget target, DateTime eventTime) : this(type, path, null, target, eventTime)
        {
        }

        private FileSystemEvent(FileSystemEventType type, string path, string? newPath, EFileSystemEventTarget target, DateTime eventTime) : this(type, path, newPath, target)
        {
            EventTime = eventTime;
        }

        public static FileSystemEvent FromEventArgs(FileSystemEventArgs args, EFileSystemEventTarget target)
        {
            // An attributes-only target always yields ATTRIBUTE_CHANGED, whatever ChangeType the
            // arguments report.
            if (target == EFileSystemEventTarget.ATTRIBUTES_ONLY)
            {
                return new FileSystemEvent(FileSystemEventType.ATTRIBUTE_CHANGED, System.IO.Path.GetFullPath(args.FullPath), target);
            }
            else if (args.ChangeType == WatcherChangeTypes.Renamed)
            {
                // A rename keeps the old location in Path and the new one in NewPath. The cast
                // converts WatcherChangeTypes by numeric value, so FileSystemEventType must use
                // the same numbers for the matching change kinds.
                return new FileSystemEvent((FileSystemEventType)args.ChangeType, System.IO.Path.GetFullPath(((RenamedEventArgs)args).OldFullPath), System.IO.Path.GetFullPath(args.FullPath), target);
            }

            return new FileSystemEvent((FileSystemEventType)args.ChangeType, System.IO.Path.GetFullPath(args.FullPath), null, target);
        }

        public static FileSystemEvent? FromStorageEvent(StorageLibraryChange change)
        {
            // Anything not reported as a folder is treated as a FILE.
            var target = change.IsOfType(StorageItemTypes.Folder) ? EFileSystemEventTarget.DIRECTORY : EFileSystemEventTarget.FILE;

            var path = DataPathUtils.EnsureIsAbsolutePath(System.IO.Path.GetFullPath(change.Path));
            string? newPath = null;

            // Only creations, moves into the library, moves or renames and content changes are
            // mapped. Any other change type, such as Deleted or MovedOutOfLibrary, makes the
            // method return null.
            var eventType = change.ChangeType switch
            {
                StorageLibraryChangeType.Created or StorageLibraryChangeType.MovedIntoLibrary => FileSystemEventType.CREATED,
                StorageLibraryChangeType.MovedOrRenamed => FileSystemEventType.RENAMED,
                StorageLibraryChangeType.ContentsChanged or StorageLibraryChangeType.ContentsReplaced => FileSystemEventType.CHANGED,
                _ => (FileSystemEventType?)null
            };

            if (!eventType.HasValue)
            {
                return null;
            }

            if (eventType == FileSystemEventType.RENAMED)
            {
                // For MovedOrRenamed, change.Path is the new location, so it becomes newPath and
                // PreviousPath becomes Path.
                newPath = path;
                path = DataPathUtils.EnsureIsAbsolutePath(System.IO.Path.GetFullPath(change.PreviousPath));
            }

            // The placeholder id is looked up at the item's current location, which is the new
            // path for a rename, and stays null when the lookup fails.
            var placeholderId = TryGetPlaceholderIdentity((newPath ?? path), out var id)
                ? id.ToString()
                : null;

            return new FileSystemEvent(eventType.Value, path, newPath, target)
            {
                PlaceholderId = placeholderId
            };
        }

        public static FileSystemEvent Created(string filePath)
        {
            return new FileSystemEvent(FileSystemEventType.CREATED, filePath, null, EFileSystemEventTarget.FILE);
        }

        public static FileSystemEvent Rename(string filePath, string newFilePath)
        {
            return new FileSystemEvent(FileSystemEventType.RENAMED, filePath, newFilePath);
        }

        public static FileSystemEvent Delete(string filePath)
        {
            return new FileSystemEvent(FileSystemEventType.DELETED, filePath, null, EFileSystemEventTarget.FILE);
        }

        /// <summary>
        /// The target is DIRECTORY or FILE according to the registry entry's file type.
        /// </summary>
        public static FileSystemEvent Delete(RegistryEntry entry)
        {
            return new FileSystemEvent(FileSystemEventType.DELETED, DataPathUtils.EnsureIsAbsolutePath(entry.FilePath), entry.FileType.IsFolder() ? EFileSystemEventTarget.DIRECTORY : EFileSystemEventTarget.FILE);
        }

        public static FileSystemEvent AttributeChanged(string filePath)
        {
            return new FileSystemEvent(FileSystemEventType.ATTRIBUTE_CHANGED, filePath, EFileSystemEventTarget.ATTRIBUTES_ONLY);
        }

        public static FileSystemEvent Changed(string filePath)
        {
            return new FileSystemEvent(FileSystemEventType.CHANGED, filePath, null, EFileSystemEventTarget.FILE);
        }

        /// <summary>
        /// Because this is a struct, only this variable gets the id, and copies already stored
        /// elsewhere keep their old value.
        /// </summary>
        public void AssignPlaceholderId(string placeholderId)
        {
            PlaceholderId = placeholderId;
        }

        /// <summary>
        /// Keeps Id, Type, Target, EventTime and PlaceholderId but drops any NewPath, and Status
        /// starts again at NONE.
        /// </summary>
        public FileSystemEvent CopyWithPath(string path)
        {
            return new FileSystemEvent(Id, Type, path, null, Target)
            {
                EventTime = EventTime,
                PlaceholderId = PlaceholderId
            };
        }

        public FileSystemEvent CopyWithPath(string path, string? newPath)
        {
            return new FileSystemEvent(Id, Type, path, newPath, Target)
            {
                EventTime = EventTime,
                PlaceholderId = PlaceholderId
            };
        }

        /// <summary>
        /// Like CopyWithPath, but with the given EventTime, and Status is not carried over either.
        /// </summary>
        public FileSystemEvent CopyWithPathAndTime(string path, string? newPath, DateTime eventTime)
        {
            return new FileSystemEvent(Id, Type, path, newPath, Target)
            {
                EventTime = eventTime,
                PlaceholderId = PlaceholderId
            };
        }

        /// <summary>
        /// Like AssignPlaceholderId, this changes only this copy of the struct.
        /// </summary>
        public void MarkFailed()
        {
            Status = FileSystemEventStatus.FAILED;
        }

        public override string ToString()
        {
            return $"Type: {Type} Path: {Obfuscator.Path(Path)}{(!string.IsNullOrWhiteSpace(NewPath) ? " NewPath: " + Obfuscator.Path(NewPath) : "")} PlaceholderId: {(HasPlaceholderId ? PlaceholderId : "None")} Time: {EventTime} Status: {Status} Target: {Target}";
        }

        /// <summary>
        /// Target, EventTime, PlaceholderId and Status play no part in equality or the hash. An
        /// event marked failed therefore still equals its unmarked copy, while a copy with a
        /// different path does not.
        /// </summary>
        public readonly bool Equals(FileSystemEvent other)
        {
            return Id == other.Id && Path == other.Path && NewPath == other.NewPath && Type == other.Type;
        }

        public override readonly int GetHashCode()
        {
            return HashCode.Combine(Id, Path, NewPath, Type);
        }
    }
}
