/*
 * Implements IExpectedFileSystemEvents with no effect: every Expect overload ignores its input,
 * both queries report that nothing is expected, and Disabled is a plain property that no method
 * reads.
 */
using TorneTor.FileSystem.Local;

namespace TorneTor.Utility.Resource;
internal class NoopExpectedFileSystemEvents : IExpectedFileSystemEvents
{
    public bool Disabled { get; set; }

    public void Expect(FileSystemEventType type, string path)
    {
    }

    public void Expect(FileSystemEventType type, string path, string? newPath)
    {
    }

    public void Expect(FileSystemEvent fsEvent)
    {
    }

    public bool ExpectsOnPath(FileSystemEventType eventType, string path)
    {
        return false;
    }

    public void ExpectEventIfInSyncDir(FileSystemEventType eventType, string path)
    {
    }

    public bool HasExpected()
    {
        return false;
    }

    public IEnumerable<FileSystemEvent> FilterExpectedEvents(IEnumerable<FileSystemEvent> fsEvents)
    {
        // An empty sequence comes back whatever is passed in, so every incoming event is dropped.
        return [];
    }
}
