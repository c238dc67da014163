/*
 * Runs "unregister syncroot" against a real temp folder that holds one nested file, with the
 * shell's sync-root registry replaced by the recording double. The tests check the exit code, the
 * paths the double recorded, the logged error or warning, and whether the folder and its file
 * survive with and without --delete. Each test instance gets its own folder, which Dispose removes
 * if the test left it.
 */
using System.ComponentModel;
using log4net.Core;
using TorneTor.Utility;

namespace TorneTor.Tests.Utility;

[Collection(UtilityCollection.NAME)]
public class UnregisterSyncRootCommandTests : IDisposable
{
    /// <summary>
    /// What the shell answers for a sync root still in use.
    /// </summary>
    private const int ERROR_CLOUD_FILE_INVALID_REQUEST = 380;

    private readonly UtilityLog _log;
    /// <summary>
    /// A GUID-named folder under the temp directory keeps test instances from sharing a sync root.
    /// </summary>
    private readonly string _syncRoot = Path.Combine(Path.GetTempPath(), "TorneTorUtilityTests", Guid.NewGuid().ToString("N"));

    public UnregisterSyncRootCommandTests(UtilityLog log)
    {
        _log = log;
        _log.Clear();
        Directory.CreateDirectory(Path.Combine(_syncRoot, "Tenant", "Collection"));
        // The nested file shows whether the command kept or deleted the folder's content.
        File.WriteAllText(Path.Combine(_syncRoot, "Tenant", "Collection", "a.txt"), "a");
    }

    public void Dispose()
    {
        if (Directory.Exists(_syncRoot)) Directory.Delete(_syncRoot, recursive: true);
    }

    [Theory]
    [InlineData("-p", "")]
    [InlineData("--syncRootPath", "   ")]
    public async Task RefusesABlankPath(string option, string value)
    {
        var kernel = UtilityKernel.Create();

        // --delete is given, but the blank path is refused before any unregister is attempted.
        Assert.Equal(1, await kernel.RunAsync("unregister", "syncroot", option, value, "--delete"));

        Assert.Contains("The --syncRootPath option requires a non-empty value.", _log.Messages(Level.Error, typeof(SyncClientUtils)));
        Assert.Empty(kernel.StorageProvider().UnregisteredPaths);
    }

    [Fact]
    public async Task WarnsAboutAMissingFolderAndUnregistersNothing()
    {
        var kernel = UtilityKernel.Create();
        string missing = Path.Combine(_syncRoot, "missing");

        Assert.Equal(0, await kernel.RunAsync("unregister", "syncroot", "-p", missing));

        // A missing folder still exits with 0; the warning quotes the path and is logged under
        // UnregisterProviderCommand's logger.
        Assert.Equal([$"Directory not found: \"{missing}\""], _log.Messages(Level.Warn, typeof(UnregisterProviderCommand)));
        Assert.Empty(kernel.StorageProvider().UnregisteredPaths);
    }

    [Fact]
    public async Task UnregistersTheFolderAndKeepsItWithoutDelete()
    {
        var kernel = UtilityKernel.Create();

        Assert.Equal(0, await kernel.RunAsync("unregister", "syncroot", "-p", _syncRoot));

        Assert.Equal([_syncRoot], kernel.StorageProvider().UnregisteredPaths);
        // Without --delete the folder is unregistered but its content stays on disk.
        Assert.True(File.Exists(Path.Combine(_syncRoot, "Tenant", "Collection", "a.txt")));
    }

    [Fact]
    public async Task DeletesTheFolderWithItsContentAfterUnregisteringIt()
    {
        var kernel = UtilityKernel.Create();

        Assert.Equal(0, await kernel.RunAsync("unregister", "syncroot", "--syncRootPath", _syncRoot, "--delete"));

        Assert.Equal([_syncRoot], kernel.StorageProvider().UnregisteredPaths);
        // With --delete the folder goes after it is unregistered.
        Assert.False(Directory.Exists(_syncRoot));
    }

    [Fact]
    public async Task KeepsTheFolderWhenTheShellDoesNotUnregisterIt()
    {
        var kernel = UtilityKernel.Create();
        // The double throws this Win32Exception before recording anything, as the shell does for a
        // root still in use.
        kernel.StorageProvider().Failure = new Win32Exception(ERROR_CLOUD_FILE_INVALID_REQUEST);

        Assert.Equal(0, await kernel.RunAsync("unregister", "syncroot", "-p", _syncRoot, "--delete"));

        // The exit code stays 0, and the file survives even though --delete was given.
        Assert.True(File.Exists(Path.Combine(_syncRoot, "Tenant", "Collection", "a.txt")));
    }
}
