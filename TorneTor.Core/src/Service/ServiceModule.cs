/*
 * Registers the service layer's types with the Ninject kernel when the module loads. Most bindings
 * are singletons, so every request for such an interface or class gets the same shared instance.
 * Bindings with no scope given, such as the endpoints, actions and the thumbnail fetcher, use
 * Ninject's default transient scope and create a new instance on each resolution, as the
 * explicitly transient uploader and downloader do.
 */
using TorneTor.Communication.Shell.Server;
using TorneTor.Communication.Shell.Service;
using TorneTor.Resource;
using TorneTor.Service.Activity;
using TorneTor.Service.Cleanup;
using TorneTor.Service.Dispatching;
using TorneTor.Service.FileSystem;
using TorneTor.Service.FileSystem.Endpoints;
using TorneTor.Service.FileSystem.Utils;
using TorneTor.Service.Status;
using TorneTor.Service.Sync;
using TorneTor.Service.Transfer;
using TorneTor.Service.Upload;
using TorneTor.Service.Upload.Endpoints;
using TorneTor.Service.User;
using Ninject.Modules;

namespace TorneTor.Service;

public class ServiceModule : NinjectModule
{
    public override void Load()
    {
        this.Bind<IUserServices>().To<UserServices>().InSingletonScope();
        // ToSelf bindings register concrete classes, so consumers ask for the class itself and
        // still share one instance.
        this.Bind<SyncService>().ToSelf().InSingletonScope();
        this.Bind<DeleteUserService>().ToSelf().InSingletonScope();

        this.Bind<IUploadService>().To<UploadService>().InSingletonScope();

        this.Bind<IFileSystemEventBufferService>().To<FileSystemEventBufferService>().InSingletonScope();
        this.Bind<IFileSystemEventConsumerService>().To<FileSystemEventConsumerService>().InSingletonScope();
        // No scope is given, so each injection gets its own endpoint instance.
        this.Bind<IFileCreatedEndpoint>().To<FileCreatedEndpoint>();
        this.Bind<IMoveAction>().To<MoveAction>();

        this.Bind<ITimelineDispatcherService>().To<TimelineDispatcherService>().InSingletonScope();

        this.Bind<DbHouseKeeper>().ToSelf().InSingletonScope();

        this.Bind<UserSyncService>().ToSelf().InSingletonScope();
        this.Bind<UserStatusService>().ToSelf().InSingletonScope();
        this.Bind<UserSettingsService>().ToSelf().InSingletonScope();
        this.Bind<IFixTenantOAuthAction>().To<FixTenantOAuthAction>();

        this.Bind<IFileTransferService>().To<FileTransferService>().InSingletonScope();
        this.Bind<IActivityService>().To<ActivityService>().InSingletonScope();

        this.Bind<IAutoLockService>().To<AutoLockService>().InSingletonScope();
        this.Bind<ITimelineSyncService>().To<TimelineSyncService>().InSingletonScope();

        this.Bind<ISyncCustomShellStatusService>().To<SyncCustomShellStatusService>().InSingletonScope();
        this.Bind<IShellCommunicationServer>().To<ShellDesktopCommunicationServer>().InSingletonScope();
        this.Bind<IShellCommunicationService>().To<ShellCommunicationService>().InSingletonScope();

        // A singleton configuration means every consumer reads the same dispatcher settings
        // object.
        this.Bind<ITimelineDispatcherConfiguration>().To<TimelineDispatcherConfiguration>().InSingletonScope();

        this.Bind<IDocumentCreatedEndpoint>().To<DocumentCreatedEndpoint>();

        // Explicit transient scope: each consumer gets a separate uploader and downloader rather
        // than a shared one.
        this.Bind<IFileUploader>().To<FileUploader>().InTransientScope();
        this.Bind<IFileDownloader>().To<FileDownloader>().InTransientScope();

        this.Bind<IConnectivityTracker>().To<ConnectivityTracker>().InSingletonScope();

        this.Bind<ICOMDispatchingService>().To<COMDispatchingService>().InSingletonScope();
        // Registered as its own class, so it is injected by its concrete type rather than through
        // an interface.
        this.Bind<PlaceholderOpDispatchingService>().ToSelf().InSingletonScope();

        this.Bind<IHotKeyService>().To<HotKeyService>().InSingletonScope();
        this.Bind<IThumbnailFetcher>().To<ThumbnailFetcher>();

        this.Bind<ILocalCleanupService>().To<LocalCleanupService>().InSingletonScope();
    }
}
