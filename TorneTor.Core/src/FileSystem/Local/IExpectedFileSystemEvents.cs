namespace TorneTor.FileSystem.Local;

/// <summary>
/// NONE means the event was not processed synchronously; FAILED means processing hit an error.
/// </summary>
public enum FileSystemEventStatus
{
	/// <summary>
	/// No status, event occured asynchronously
	/// </summary>
	NONE = 0,

	/// <summary>
	/// The client was not able to process the event since
	/// an error occured.
	/// </summary>
	FAILED
}

public enum EFileSystemEventTarget
{
	/// <summary>
	/// Change target is a file
	/// </summary>
	FILE,

	/// <summary>
	/// Change target is a directory
	/// </summary>
	DIRECTORY,

	/// <summary>
	/// Change target is some file of directory,
	/// but only the attributes have been changed
	/// </summary>
	ATTRIBUTES_ONLY
}

/// <summary>
/// Bit values so one event can carry several types, e.g. CREATED | CHANGED.
/// </summary>
[Flags]
public enum FileSystemEventType
{
	/// <summary>
	/// A placeholder entry has been created
	/// </summary>
	CREATED = 1,

	/// <summary>
	/// A placeholder entry has been deleted
	/// </summary>
	DELETED = 2,

	/// <summary>
	/// A placeholder entry has been changed.
	/// Only documents can be changed, folders are ignored.
	/// </summary>
	CHANGED = 4,

	/// <summary>
	/// A placeholder entry has been renamed
	/// </summary>
	RENAMED = 8,

	/// <summary>
	/// A placeholder entry has been changed.
	/// Only documents can be changed, folders are ignored.
	/// </summary>
	ATTRIBUTE_CHANGED = 16
}

/// <summary>
/// Records changes the client makes itself, so the watcher does not report them back as user edits.
/// </summary>
public interface IExpectedFileSystemEvents
{
	/// <summary>
	/// When set, expectations are not applied.
	/// </summary>
	bool Disabled { get; set; }

	void Expect(FileSystemEventType type, string path);

	/// <summary>
	/// Used for renames, where the old and new path both must match.
	/// </summary>
	void Expect(FileSystemEventType type, string path, string newPath);

	void Expect(FileSystemEvent fsEvent);

	bool ExpectsOnPath(FileSystemEventType eventType, string path);

	/// <summary>
	/// Records the expectation only when the path lies in the sync dir.
	/// </summary>
	void ExpectEventIfInSyncDir(FileSystemEventType eventType, string path);

	bool HasExpected();

	/// <summary>
	/// Returns the events that were not expected; the expected ones are removed.
	/// </summary>
	IEnumerable<FileSystemEvent> FilterExpectedEvents(IEnumerable<FileSystemEvent> fsEvents);
}
