/*
 * Runs a global hot key action end to end against the test server. A Ninject module rebinds the
 * Explorer window resource so the selection it reports is a static array the test sets.
 * HotKeyService is started, and once its actions are loaded, one action is executed directly. The
 * server is then polled until the selected document is locked by the test's user.
 */
using Ninject.Modules;
using TorneTor.Resource.Shell;
using TorneTor.Service;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Shell;

/// <summary>
/// The global hot keys: HotKeyService finds the actions by their attribute and runs them as a
/// WM_HOTKEY would. Windows delivers the key press (User32) and Explorer the selection (COM shell
/// windows); here the selection is the host seam.
/// </summary>
[Collection(EngineCollection.Name)]
public class HotKeyTests(ServerFixture server)
{
    private sealed class SelectionSeam : NinjectModule
    {
        /// <summary>
        /// Static because Ninject creates SelectedInExplorer itself; both selection queries return
        /// whatever the test assigned.
        /// </summary>
        public static string[] Selection = [];

        public override void Load() => Rebind<IFileExplorerWindowResource>().To<SelectedInExplorer>();
    }

    private sealed class SelectedInExplorer : IFileExplorerWindowResource
    {
        public string[] GetSelectedPathsFromAllOpenExplorerWindows() => SelectionSeam.Selection;
        public string[] GetSelectedPathsFromActiveExplorerWindow() => SelectionSeam.Selection;
        public string GetFolderPathFromActiveExplorerWindow() => null!;
        public void PrintPathsFromActiveWindow() { }
        public void PrintPathsFromAllWindow() { }
    }

    [Fact]
    public async Task TheLockHotKeyLocksTheDocumentSelectedInExplorer()
    {
        using var sync = await LocalSyncSetup.StartAsync(server, startServices: false, testSeams: new SelectionSeam());
        string collection = await sync.CreateCollectionAsync("Hot keys");
        string documentId = await sync.UploadDocumentAsync(collection, "report.txt", "text");
        // The document's path in the sync folder, under the tenant folder and the collection.
        SelectionSeam.Selection = [sync.Open("TorneTor", "Hot keys", "report.txt")];

        var hotKeys = sync.Get<IHotKeyService>();
        var loaded = new TaskCompletionSource();
        // Subscribed before Start, so the event cannot fire before anyone listens.
        hotKeys.OnActionsLoaded += () => loaded.TrySetResult();
        hotKeys.Start();
        try
        {
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // All five action ids must be found, compared as sorted upper-case strings.
            Assert.Equal(
                new[] { "7939A264-562C-4843-86F7-963A7D4BA1DD", "2CCE6175-5AE4-420D-8FE3-D05C7936C461", "B65925AB-CA91-4D12-91F4-D5AE6D435101", "D8546C84-FD9E-49AC-B545-D16E7167660A", "F8920573-125F-40BB-A495-710210B0A1A2" }.Order(),
                hotKeys.ConfiguredHotKeyActions.Keys.Select(o => o.ToString().ToUpperInvariant()).Order());

            // Runs the action under this id as a key press would; the poll below shows that it
            // locks the selected document.
            hotKeys.ConfiguredHotKeyActions[new Guid("D8546C84-FD9E-49AC-B545-D16E7167660A")].Execute(CancellationToken.None);

            Assert.True(await Poll.UntilAsync(async () =>
                (await sync.GetDocumentAsync(documentId)).GetProperty("locked-by").GetString() == sync.UserId));
        }
        finally
        {
            // In finally, so the service is stopped even when an assertion fails.
            hotKeys.Stop();
        }
    }
}
