using TorneTor.Persistence.Db;
using TorneTor.Persistence.Db.Update;
using TorneTor.Persistence.FileSystemEvents;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Settings;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.Timeline;
using TorneTor.Persistence.User;
using TorneTor.Resource.Integrity;
using TorneTor.Resource.Persistence;
using Ninject.Modules;

namespace TorneTor.Persistence;

/// <summary>
/// Ninject bindings for the SQLite database: the tables, the connection and the schema updates.
/// </summary>
public class PersistenceModule : NinjectModule
{
    public override void Load()
    {
        // Tables. They stay transient: a persistence keeps the shared connection or transaction
        // applied to it, so every caller needs its own instance. PersistenceResource creates the
        // table of every ISQLitePersistence bound here.
        Bind<IOAuthPersistence>().To<OAuthPersistenceDb>();
        Bind<IUserPersistence>().To<UserPersistenceDb>();
        Bind<IUserSettingsPersistence>().To<UserSettingsPersistenceDb>();
        Bind<ITenantPersistence>().To<TenantPersistenceDb>();
        Bind<IGroupPersistence>().To<GroupPersistenceDb>();
        Bind<IUserGroupPersistence>().To<UserGroupPersistenceDb>();
        Bind<IRegistryPersistence>().To<RegistryPersistenceDb>();
        Bind<IFileTransferPersistence>().To<FileTransferPersistenceDb>();
        Bind<IFileSystemEventPersistence>().To<FileSystemEventPersistence>();
        Bind<ITimelinePersistence>().To<TimelinePersistenceDb>();
        Bind<ISettingsPersistence>().To<SettingsPersistenceDb>();
        Bind<IHiddenLocationPersistence>().To<HiddenLocationPersistenceDb>();

        // Connections and execution
        Bind<IDbConnectionFactory>().To<SQLiteDbConnectionFactory>();
        Bind<IDbExecutor>().To<DbExecutor>();
        Bind<IDbErrorHandler>().To<DbErrorHandler>();
        Bind<IDbHealthResource>().To<DbHealthResource>();

        // Schema version and updates. The updater is a singleton because it locks on its
        // instance, so two callers never update the same file at once.
        Bind<IDbVersion>().To<DbVersion>();
        Bind<IDbUpdateContext>().To<DbUpdateContext>();
        Bind<IDbUpdater>().To<DbUpdater>().InSingletonScope();

        // Creation, opening and maintenance of the database file
        Bind<IPersistenceResource>().To<PersistenceResource>();
        Bind<IPersistenceIntegrityResource>().To<PersistenceIntegrityResource>();
    }
}
