/*
 * Registers the file-system, cloud-filter and placeholder services with the Ninject kernel,
 * mapping each interface to the class resolved for it. Bindings marked InSingletonScope share one
 * instance per kernel, so the sync provider, watcher, expected-events list, cloud-filter resource
 * and storage tracker hold state seen by every consumer. The rest give a new instance per
 * resolution, because Ninject's default scope is transient.
 */
using TorneTor.CloudFilterAPI;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.CloudFilterAPI.Shell;
using TorneTor.FileSystem.Fetch;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Resource;
using TorneTor.Service.FileSystem.Utils;
using Ninject.Modules;

namespace TorneTor.FileSystem;

public class FileSystemModule : NinjectModule
{
    #region Methods

    /// <summary>
    /// Ninject calls this when the module is loaded into a kernel. Each interface is bound once
    /// here; a second binding for the same interface would make a single-instance request
    /// ambiguous.
    /// </summary>
    public override void Load()
    {
        // FileSystem Util
        Bind<IFileUtils>().To<FileUtils>();
        Bind<IPlaceholderUtils>().To<PlaceholderUtils>();
        // An explicit InTransientScope behaves the same as the unmarked bindings around it: each
        // creates a fresh object every time.
        Bind<IHashingUtils>().To<HashingUtils>().InTransientScope();

        // CloudFilter
        Bind<IPlaceholder>().To<CloudFilterAPI.Placeholders.Placeholder>().InTransientScope();
        Bind<IFileLocationUtils>().To<FileLocationUtils>().InTransientScope();

        Bind<ITestFileLockResource>().To<TestFileLockResource>();
        Bind<ICloudViewRegistryBackgroundFetcher>().To<CloudViewRegistryBackgroundFetcher>().InSingletonScope();
        Bind<IFolderChildrenFetchToRegistryOperation>().To<FolderChildrenFetchToRegistryOperation>().InTransientScope();

        // Filter
        Bind<ITorneTorSyncProvider>().To<TorneTorSyncProvider>().InSingletonScope();
        Bind<ICustomPlaceholderState>().To<CustomPlaceholderState>().InTransientScope();
        Bind<IPlaceholderResource>().To<PlaceholderResource>();
        Bind<IPlaceholderConversionResource>().To<PlaceholderConversionResource>();
        Bind<IPlaceholderStateResource>().To<PlaceholderStateResource>();

        Bind<IDirectoryPinResource>().To<DirectoryPinResource>();
        Bind<IFilePinResource>().To<FilePinResource>();

        Bind<IFetchResource>().To<FetchResource>();
        Bind<IStorageProviderItemPropertiesWrapper>().To<StorageProviderItemPropertiesWrapper>().InTransientScope();

        // FileSystem
        Bind<ILocalFileSystemWatcher>().To<LocalFileSystemWatcher>().InSingletonScope();
        // This must stay singleton like the watcher, because a transient scope would hand each
        // consumer its own empty instance.
        Bind<IExpectedFileSystemEvents>().To<ExpectedFileSystemEvents>().InSingletonScope();
        Bind<ICloudFilterResource>().To<CloudFilterResource>().InSingletonScope();
        Bind<IFileSystemResource>().To<FileSystemResource>();
        Bind<IStorageTracker>().To<StorageTracker>().InSingletonScope();
        Bind<ILocalFileCrawler>().To<LocalFileCrawler>().InTransientScope();

        Bind<IDiskSpaceResource>().To<DiskSpaceResource>();
        Bind<IFileSizeLimitResource>().To<FileSizeLimitResource>();

        Bind<IHydrationWarningResource>().To<HydrationWarningResource>();
    }

    #endregion
}
