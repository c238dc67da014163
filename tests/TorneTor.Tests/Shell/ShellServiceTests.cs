/*
 * Calls the shell communication gRPC service the way the shell extension does, through a
 * named-pipe client. ShellIpc hosts the instance the engine resolves in a slim ASP.NET Core app on
 * the socket such a client connects to. It then builds a GrpcChannel whose connections all go
 * through that pipe. Each test starts a LocalSyncSetup without its services, uploads a document,
 * gets its path in the sync folder and starts ShellIpc. It then sends an action, state or
 * placeholder-test request and checks the server, a recorded notification or the reply.
 */
using System.IO.Pipes;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using TorneTor.Communication.Shell.Service;
using TorneTor.Notification;
using TorneTor.Resource.Shell.ContextMenu;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Shell;

/// <summary>
/// The shell extension's calls, served by the engine's own shell communication service as
/// ShellDesktopCommunicationServer serves it. Its named pipe transport is Kestrel's, which exists
/// on Windows only; off Windows a pipe client reaches the Unix socket &lt;temp&gt;/CoreFxPipe_&lt;name&gt;,
/// on which these tests serve the same service instance.
/// </summary>
[Collection(EngineCollection.Name)]
public class ShellServiceTests(ServerFixture server)
{
    private sealed class ShellIpc : IAsyncDisposable
    {
        /// <summary>
        /// Set in StartAsync and disposed in DisposeAsync together with the channel.
        /// </summary>
        private WebApplication _app = null!;
        private GrpcChannel _channel = null!;

        public ShellCommunication.ShellCommunicationClient Client { get; private set; } = null!;

        public static async Task<ShellIpc> StartAsync(LocalSyncSetup sync)
        {
            // A unique name per host, so the socket path of one test never meets another's.
            string name = "TorneTor.Tests." + Guid.NewGuid().ToString("N");
            var ipc = new ShellIpc();
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            // The socket path is where NamedPipeClientStream looks for this name; gRPC without TLS
            // needs the listener fixed to HTTP/2 alone.
            builder.WebHost.ConfigureKestrel(options => options.ListenUnixSocket(
                Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name),
                listenOptions => listenOptions.Protocols = HttpProtocols.Http2));
            builder.Services.AddGrpc();
            // Registers the engine's instance under the generated base type, so MapGrpcService
            // serves that very object rather than a new one.
            builder.Services.AddSingleton(typeof(ShellCommunication.ShellCommunicationBase), sync.Get<IShellCommunicationService>());
            ipc._app = builder.Build();
            ipc._app.MapGrpcService<ShellCommunication.ShellCommunicationBase>();
            // The listener must be up before the first call connects.
            await ipc._app.StartAsync();

            // The host in this address is not dialled: ConnectCallback supplies every connection,
            // and http keeps TLS out.
            ipc._channel = GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions
            {
                HttpHandler = new SocketsHttpHandler
                {
                    ConnectCallback = async (_, cToken) =>
                    {
                        // "." is the local machine; this stream connects to the CoreFxPipe_ socket
                        // Kestrel listens on.
                        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
                        await pipe.ConnectAsync(cToken);
                        return pipe;
                    }
                }
            });
            ipc.Client = new ShellCommunication.ShellCommunicationClient(ipc._channel);
            return ipc;
        }

        public async ValueTask DisposeAsync()
        {
            // Closes the client side first, then stops and disposes the host.
            _channel.Dispose();
            await _app.DisposeAsync();
        }
    }

    /// <summary>
    /// Builds the request's action message; Paths is a protobuf repeated field with no setter,
    /// hence AddRange.
    /// </summary>
    private static ContextMenuAction Action(ContextMenuActionType type, params string[] paths)
    {
        var action = new ContextMenuAction { Type = type };
        action.Paths.AddRange(paths);
        return action;
    }

    [Fact]
    public async Task TheLockActionOfTheContextMenuLocksTheDocumentOnTheServer()
    {
        using var sync = await LocalSyncSetup.StartAsync(server, startServices: false);
        string collection = await sync.CreateCollectionAsync("Locks");
        string documentId = await sync.UploadDocumentAsync(collection, "contract.txt", "text");
        string document = sync.Open("TorneTor", "Locks", "contract.txt");
        await using var ipc = await ShellIpc.StartAsync(sync);

        // The reply is not checked; the document's locked-by property on the server shows the
        // lock.
        await ipc.Client.PerformContextMenuActionAsync(new RequestContextMenuAction { Action = Action(ContextMenuActionType.CmatLock, document) });

        Assert.Equal(sync.UserId, (await sync.GetDocumentAsync(documentId)).GetProperty("locked-by").GetString());
    }

    [Fact]
    public async Task TheDebugActionOfTheContextMenuOpensThePlaceholderDebugWindowOnTheSelectedPath()
    {
        using var sync = await LocalSyncSetup.StartAsync(server, startServices: false);
        string collection = await sync.CreateCollectionAsync("Probes");
        await sync.UploadDocumentAsync(collection, "probe.txt", "text");
        string document = sync.Open("TorneTor", "Probes", "probe.txt");
        var shown = new List<string>();
        // Records the path the debug window would open on.
        Notifications.ShowPlaceholderDebugWindow = shown.Add;
        await using var ipc = await ShellIpc.StartAsync(sync);

        await ipc.Client.PerformContextMenuActionAsync(new RequestContextMenuAction { Action = Action(ContextMenuActionType.CmatDebugPlaceholder, document) });

        // The service passes on the full path of the selected item.
        Assert.Equal(Path.GetFullPath(document), Assert.Single(shown));
    }

    [Fact]
    public async Task TheShellIsOfferedTheLockActionForAnUnlockedDocumentOnly()
    {
        using var sync = await LocalSyncSetup.StartAsync(server, startServices: false);
        string collection = await sync.CreateCollectionAsync("Offers");
        await sync.UploadDocumentAsync(collection, "offer.txt", "text");
        string document = sync.Open("TorneTor", "Offers", "offer.txt");
        await using var ipc = await ShellIpc.StartAsync(sync);

        // Casts the reply's state to the resource's ContextMenuActionState enum, so it can be
        // compared with the named values.
        async Task<ContextMenuActionState> StateAsync(ContextMenuActionType type, string path) =>
            (ContextMenuActionState)(await ipc.Client.GetContextMenuActionStateAsync(
                new RequestContextMenuActionState { Action = Action(type, path) })).State;

        Assert.Equal(ContextMenuActionState.AVAILABLE, await StateAsync(ContextMenuActionType.CmatLock, document));
        Assert.Equal(ContextMenuActionState.NOT_AVAILABLE, await StateAsync(ContextMenuActionType.CmatUnlock, document));
        // The collection folder is not a document, so the lock is not offered for it.
        Assert.Equal(ContextMenuActionState.NOT_AVAILABLE, await StateAsync(ContextMenuActionType.CmatLock, sync.Open("TorneTor", "Offers")));
    }

    [Fact]
    public async Task TheShellsPlaceholderOperationTestRefusesMovingTheTenantFolderAndAllowsRenamingADocument()
    {
        using var sync = await LocalSyncSetup.StartAsync(server, startServices: false);
        string collection = await sync.CreateCollectionAsync("Tests");
        await sync.UploadDocumentAsync(collection, "draft.txt", "text");
        string document = sync.Open("TorneTor", "Tests", "draft.txt");
        string tenant = sync.Open("TorneTor");
        await using var ipc = await ShellIpc.StartAsync(sync);

        async Task<PlaceholderOperationTestResult> TestAsync(PlaceholderOperation operation, string source, string destination) =>
            (await ipc.Client.TestPlaceholderOperationAsync(new RequestPlaceholderOperationTest
            {
                Operation = operation,
                SourcePath = source,
                DestinationPath = destination
            })).Result;

        // Moving the tenant folder elsewhere under the sync folder fails with the tenant result,
        // while renaming a document within its folder passes.
        Assert.Equal(PlaceholderOperationTestResult.PorFailTenant,
            await TestAsync(PlaceholderOperation.PopMove, tenant, Path.Combine(sync.SyncDir, "Elsewhere", "TorneTor")));
        Assert.Equal(PlaceholderOperationTestResult.PorOk,
            await TestAsync(PlaceholderOperation.PopRename, document, Path.Combine(Path.GetDirectoryName(document)!, "final.txt")));
    }
}
