/*
 * Checks the engine's expectation list for its own sync-folder changes, which the consumer uses to
 * drop matching watcher events. Each test gets a fresh TestKernel with a sync directory set by
 * policy, registers expectations on the kernel's IExpectedFileSystemEvents, then filters event
 * batches or queries expectations to see what is hidden.
 */
using TorneTor.FileSystem.Local;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.Upload;

/// <summary>
/// The engine's own changes in the sync folder are expected (IExpectedFileSystemEvents, the
/// engine's singleton), and the consumer filters them out of the watcher's events so they do not
/// go up again.
/// </summary>
[Collection(EngineCollection.Name)]
public class ExpectedFileSystemEventsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test has its own engine, and Dispose releases
    /// it afterwards.
    /// </summary>
    private readonly TestKernel _engine = new();
    private readonly IExpectedFileSystemEvents _expected;
    private readonly string _syncDir;

    public ExpectedFileSystemEventsTests()
    {
        _syncDir = _engine.SetSyncDirectoryByPolicy();
        _expected = _engine.Get<IExpectedFileSystemEvents>();
    }

    [Fact]
    public void EachExpectationHidesOneMatchingEventWhateverThePathsFormAndCase()
    {
        string file = Path.Combine(_syncDir, "Tenant", "a.txt");
        // The expectation is keyed by the internal relative path, while the events below carry
        // full paths, the first one in upper case, yet it still matches.
        _expected.Expect(FileSystemEventType.CREATED, DataPathUtils.GetInternalRelativePath(file));

        var firstBatch = _expected.FilterExpectedEvents([FileSystemEvent.Created(file.ToUpperInvariant()), FileSystemEvent.Changed(file)]);
        // The same creation in a later batch is not hidden, so one expectation is used up by one
        // matching event.
        var secondBatch = _expected.FilterExpectedEvents([FileSystemEvent.Created(file)]);

        Assert.Equal(FileSystemEventType.CHANGED, Assert.Single(firstBatch).Type);
        Assert.Single(secondBatch);
    }

    [Fact]
    public async Task AnExpectationThatOutlivesTheProcessingDelayNoLongerHidesAUserChange()
    {
        string file = Path.Combine(_syncDir, "Tenant", "a.txt");
        // The using scope keeps the processing delay at "1" for this test, and the 20 ms wait
        // below lets the expectation outlive it.
        using var delay = new AppSettingsScope().Set("fileSystemEventProcessingDelay", "1");
        _expected.Expect(FileSystemEventType.CHANGED, file);
        await Task.Delay(20);
        // An unrelated creation is filtered first; the following change batch then keeps its
        // event, so the aged expectation no longer hides anything.
        _expected.FilterExpectedEvents([FileSystemEvent.Created(file)]);

        Assert.Single(_expected.FilterExpectedEvents([FileSystemEvent.Changed(file)]));
    }

    [Fact]
    public void OnlyChangesInsideTheSyncFolderAreExpected()
    {
        string inside = Path.Combine(_syncDir, "Tenant", "a.txt");
        // This path lies under the engine's data directory but outside the sync folder.
        string outside = Path.Combine(_engine.DataDirectory, "Outside", "a.txt");

        _expected.ExpectEventIfInSyncDir(FileSystemEventType.DELETED, inside);
        _expected.ExpectEventIfInSyncDir(FileSystemEventType.DELETED, outside);

        Assert.True(_expected.ExpectsOnPath(FileSystemEventType.DELETED, inside));
        Assert.False(_expected.ExpectsOnPath(FileSystemEventType.DELETED, outside));
    }

    public void Dispose()
    {
        _engine.Dispose();
    }
}
