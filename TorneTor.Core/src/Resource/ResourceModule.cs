/*
 * Registers the application's resource services with the Ninject kernel by mapping each interface
 * to its implementation, so constructors marked for injection, such as the placeholder creator's,
 * are filled from these bindings. Bindings with no scope, and those marked InTransientScope, give
 * every request a new instance. Those marked InSingletonScope give one shared instance per kernel,
 * so any state it keeps is seen by all consumers. A type that needs an interface not bound here or
 * in another loaded module cannot be resolved.
 */
using TorneTor.Resource.Folders;
using TorneTor.Resource.Groups;
using TorneTor.Resource.Tenants;
using TorneTor.FileSystem.Resources;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Resource.Users;
using Ninject.Modules;
using TorneTor.Resource.Documents;
using TorneTor.Resource.Documents.Conflict;
using TorneTor.Resource.Search;
using TorneTor.Resource.VirtualKeyboard;
using TorneTor.Shell;
using TorneTor.Resource.FolderOperation;
using TorneTor.Resource.Settings;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource.InitialSync;
using TorneTor.Resource.Rights;
using TorneTor.Resource.Integrity;
using TorneTor.Resource.Integrity.Utils;
using StorageTrackerResource = TorneTor.Resource.InitialSync.StorageTrackerResource;
using TorneTor.Resource.Integrity.InitialSync;
using TorneTor.Resource.Collections;
using TorneTor.Resource.Update;
using TorneTor.Resource.Cleanup;
using TorneTor.Resource.Suspension;
using TorneTor.Resource.Location;
using TorneTor.Resource.Revert;
using TorneTor.Resource.Clipboard;
using TorneTor.Resource.Shell;
using TorneTor.Resources;
using TorneTor.Resources.Common.Config;

namespace TorneTor.Resource
{
  public class ResourceModule : NinjectModule
  {
    /// <summary>
    /// Ninject calls this when the module is loaded, and each Bind call adds one binding. Binding
    /// the same interface twice across loaded modules makes resolving a single instance of it
    /// ambiguous.
    /// </summary>
    public override void Load()
    {
      // The sync resource is a singleton, so every consumer shares one instance and whatever it
      // holds.
      Bind<ISyncResource>().To<SyncResource>().InSingletonScope();
      // The collection, folder and tenant sync resources have no scope set, so the placeholder
      // creator receives new instances of them each time it is built.
      Bind<ICollectionSyncResource>().To<CollectionSyncResource>();
      Bind<IFolderSyncResource>().To<FolderSyncResource>();
      Bind<IUserSyncResource>().To<UserSyncResource>();
      Bind<IUserGroupSyncResource>().To<UserGroupSyncResource>();
      Bind<ITenantSyncResource>().To<TenantSyncResource>();
      Bind<IFolderResource>().To<FolderResource>();
      Bind<ITenantDeletionResource>().To<TenantDeletionResource>();
      // ToSelf binds the concrete class, so consumers ask for FileSystemResource itself rather
      // than an interface and share its single instance.
      Bind<FileSystemResource>().ToSelf().InSingletonScope();
      Bind<IFileSystemLockResource>().To<FileSystemLockResource>();
      Bind<OAuthResource>().ToSelf().InSingletonScope();
      Bind<IErrorReportingResource>().To<ErrorReportingResource>();
      // InTransientScope matches the default here; it states outright that each request builds a
      // fresh ErrorDumpResource.
      Bind<ErrorDumpResource>().ToSelf().InTransientScope();
      Bind<IUncaughtExceptionResource>().To<UncaughtExceptionResource>();
      Bind<ITenantSettingsResource>().To<TenantSettingsResource>().InSingletonScope();
      Bind<IContextMenuResource>().To<ContextMenuResource>().InSingletonScope();
      Bind<ILockResource>().To<LockResource>();
      Bind<IConfirmUploadResource>().To<ConfirmUploadResource>();
      Bind<IPlaceholderOperationResource>().To<PlaceholderOperationResource>();
      Bind<IDesktopIniResource>().To<DesktopIniResource>().InSingletonScope();
      Bind<ISettingsResource>().To<SettingsResource>().InSingletonScope();
      Bind<IDistributorInfoResource>().To<DistributorInfoResource>();
      Bind<IConfigurationResource>().To<ConfigurationResource>();
      Bind<IAssetsResource>().To<AssetsResource>();
      Bind<IConstantsResource>().To<ConstantsResource>();
      Bind<IRegistryPersistenceResource>().To<RegistryPersistenceResource>();
      Bind<IRegistryEntryResource>().To<RegistryEntryResource>();
      Bind<ILostFoundResource>().To<LostFoundResource>();
      Bind<IValidationResource>().To<ValidationResource>();
      Bind<IInitialSyncResource>().To<InitialSyncResource>();
      Bind<IIntegrityResource>().To<IntegrityResource>();
      Bind<IPlaceholderIntegrityResource>().To<PlaceholderIntegrityResource>();
      Bind<IIntegrityUtils>().To<IntegrityUtils>();
      // The placeholder info store and the open-handle tracker are singletons, so every consumer
      // works against the same stored information.
      Bind<IPlaceholderInfoStoreResource>().To<PlaceholderInfoStoreResource>().InSingletonScope();
      Bind<IOpenPlaceholderHandlesResource>().To<OpenPlaceholderHandlesResource>().InSingletonScope();
      Bind<IRefreshResource>().To<RefreshResource>();
      Bind<IRemoteIntegrityResource>().To<RemoteIntegrityResource>();
      // StorageTrackerResource here is the alias from the using directive, which pins it to the
      // InitialSync namespace.
      Bind<IStorageTrackerResource>().To<StorageTrackerResource>();
      Bind<ILocalFileCrawlerResource>().To<LocalFileCrawlerResource>();
      // The conflict handlers are all explicitly transient, so each resolution builds a new
      // handler and none is shared between consumers.
      Bind<IConflictCreator>().To<ConflictCreator>().InTransientScope();
      Bind<IRemoteConflictVersionDownloader>().To<RemoteConflictVersionDownloader>().InTransientScope();
      Bind<IRemoteConflictPreviewer>().To<RemoteConflictPreviewer>().InTransientScope();
      Bind<IRemoteConflictResolver>().To<RemoteConflictResolver>().InTransientScope();
      Bind<ILocalConflictResolver>().To<LocalConflictResolver>().InTransientScope();
      Bind<IKeepBothConflictResolver>().To<KeepBothConflictResolver>().InTransientScope();
      // Document sync is transient, unlike the singleton document status resource on the next
      // line.
      Bind<IDocumentSyncResource>().To<DocumentSyncResource>().InTransientScope();
      Bind<IDocumentStatusResource>().To<DocumentStatusResource>().InSingletonScope();
      Bind<IUserResource>().To<UserResource>();
      Bind<IUserSettingsResource>().To<UserSettingsResource>();
      Bind<ILoginResource>().To<LoginResource>();
      // The logout resource is a singleton, unlike the login resource above it.
      Bind<ILogoutResource>().To<LogoutResource>().InSingletonScope();
      Bind<IServiceSuspensionResource>().To<ServiceSuspensionResource>();
      Bind<ITokenRecoveryResource>().To<TokenRecoveryResource>().InSingletonScope();
      Bind<ISearchResource>().To<SearchResource>();
      // The placeholder creator has the default scope, so each consumer gets a new creator with
      // fresh instances of its transient dependencies.
      Bind<IRemotePlaceholderCreator>().To<RemotePlaceholderCreator>();
      Bind<ITimeResource>().To<TimeResource>();
      Bind<ILinkResource>().To<LinkResource>();
      // The update resource is a singleton, while the package manager and regular update check
      // resources beside it are not.
      Bind<IUpdateResource>().To<UpdateResource>().InSingletonScope();
      Bind<IPackageManagerResource>().To<PackageManagerResource>();
      Bind<IRegularUpdateCheckResource>().To<RegularUpdateCheckResource>();
      Bind<ILocalCleanupResource>().To<LocalCleanupResource>();
      Bind<ILocalDeleteResource>().To<LocalDeleteResource>();
      Bind<IUserDeletionResource>().To<UserDeletionResource>();
      Bind<IUserDataDeletionResource>().To<UserDataDeletionResource>();
      Bind<ILocationDeletionResource>().To<LocationDeletionResource>();
      Bind<IEnvironmentResource>().To<EnvironmentResource>();
      Bind<IRightsResource>().To<RightsResource>();
      Bind<IWebAppResource>().To<WebAppResource>();
      Bind<ITestConnectionResource>().To<TestConnectionResource>();
      Bind<IThumbnailResource>().To<ThumbnailResource>();
      Bind<IRevertMoveResource>().To<RevertMoveResource>();
      Bind<IRevertRenameResource>().To<RevertRenameResource>();
      Bind<IFolderRevertDeleteResource>().To<FolderRevertDeleteResource>();
      Bind<IFolderRevertMoveResource>().To<FolderRevertMoveResource>();
      Bind<IDocumentRevertDeleteResource>().To<DocumentRevertDeleteResource>();
      Bind<IDocumentRevertContentResource>().To<DocumentRevertContentResource>();
      Bind<IDocumentRevertMoveResource>().To<DocumentRevertMoveResource>();
      // The key-binds types are named with their Service.HotKeys namespace, which has no using
      // directive in this file.
      Bind<Service.HotKeys.ICommonKeyBindsResource>().To<Service.HotKeys.CommonKeyBindsResource>();
      Bind<IClipboardResource>().To<ClipboardResource>();
      Bind<IVirtualKeyboardResource>().To<VirtualKeyboardResource>();
      Bind<IFileExplorerWindowResource>().To<FileExplorerWindowResource>();
      Bind<ISyncDirValidationResource>().To<SyncDirValidationResource>();
      Bind<IHiddenLocationResource>().To<HiddenLocationResource>();
    }
  }
}
