/*
 * Deletes user data from the SQLite store, for all users or for given ids. A full purge clears
 * every persistence except settings. A selective purge deletes OAuth rows, then the other user
 * persistences in an order sorted from their DependsOnPersistence attributes, then dangling
 * groups, and finally registry entries per user, in capped batches with progress for large users.
 * Each phase opens its own unpooled read-write connection and hands it to every persistence it
 * uses through ApplySharedConnection.
 */
using TorneTor.Persistence;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Settings;
using TorneTor.Persistence.User;
using TorneTor.Resource.Persistence;
using TorneTor.Utils;
using log4net;
using Microsoft.Data.Sqlite;
using Ninject;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Users {
  public class UserDataDeletionResource : IUserDataDeletionResource {
    /// <summary>
    /// Users with at most this many registry entries are deleted in one call; larger users are
    /// deleted in batches of this size.
    /// </summary>
    public const int REGISTRY_PURGE_MAX_ENTRIES = 500;

    private readonly IKernel _kernel;
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IPersistenceResource _persistenceResource;

    private readonly ILog _logger = LogManager.GetLogger(typeof(UserDataDeletionResource));

    public UserDataDeletionResource(IKernel kernel, IDbConnectionFactory connectionFactory, IPersistenceResource persistenceResource) {
      _kernel = kernel;
      _connectionFactory = connectionFactory;
      _persistenceResource = persistenceResource;
    }

    public async Task PurgeAllUserDataAsync (CancellationToken cToken) {
      await using SqliteConnection connection = await _connectionFactory.CreateAsync(SqliteOpenMode.ReadWrite, cToken, disablePooling: true);

      var allPersistences = _persistenceResource.GetAllPersistences();
      foreach (var persistence in allPersistences) {
        // We don't want to clear the settings
        if (persistence is ISettingsPersistence) {
          continue;
        }

        // Rebinds each persistence to the connection opened above, so every DeleteAllAsync runs on
        // it.
        persistence.ApplySharedConnection(connection);
        await persistence.DeleteAllAsync(cToken);
      }
    }

    public async Task PurgeUserDataAsync (string[] userIds, CancellationToken cToken, IProgress<double> progress = null) {
      // Registry entries go last and are the only step that reports progress.
      await PurgeUserDataExceptRegistryAsync(userIds, cToken);
      await PurgeUserRegistryBatchedAsync(userIds, cToken, progress);
    }

    private async Task PurgeUserDataExceptRegistryAsync(string[] userIds, CancellationToken cToken) {
      await using SqliteConnection connection = await _connectionFactory.CreateAsync(SqliteOpenMode.ReadWrite, cToken, disablePooling: true);

      // OAuth rows go first and separately, which is why IOAuthPersistence is excluded from the
      // sorted list; registry is excluded because PurgeUserRegistryBatchedAsync handles it.
      await DeleteOAuthDataAsync(connection, userIds, cToken);

      var excludeTypes = new Type[] {
        typeof(IRegistryPersistence), typeof(IOAuthPersistence)
      };
      var persistences = GetOrderedPersistencesForUserDeletion(excludeTypes);
      foreach (var persistence in persistences) {
        persistence.ApplySharedConnection(connection);
        _logger.Debug($"Deleting user related entries for users {string.Join(", ", userIds)} from {persistence.GetType().Name}");
        await persistence.DeleteForUsersAsync(userIds, cToken);
      }

      // Runs after every user persistence so groups left dangling by the deletions above are
      // removed too.
      var groupPersistence = _kernel.SafeGet<IGroupPersistence>();
      groupPersistence.ApplySharedConnection(connection);
      await groupPersistence.DeleteDanglingGroupsAsync(cToken);
    }

    private Task DeleteOAuthDataAsync(SqliteConnection connection, string[] userIds, CancellationToken cToken) {
      IOAuthPersistence oAuthPersistence = _kernel.SafeGet<IOAuthPersistence>();
      oAuthPersistence.ApplySharedConnection(connection);
      return oAuthPersistence.DeleteForUsersAsync(userIds, cToken);
    }

    private async Task PurgeUserRegistryBatchedAsync(string[] userIds, CancellationToken cToken, IProgress<double> progress = null) {
      await using SqliteConnection connection = await _connectionFactory.CreateAsync(SqliteOpenMode.ReadWrite, cToken, disablePooling: true);

      var registryPersistence = _kernel.SafeGet<IRegistryPersistence>();
      registryPersistence.ApplySharedConnection(connection);

      // Counts are taken up front to choose a strategy per user and fix the progress denominator;
      // an id missing from this map makes the indexer below throw.
      var totalUserCountMap = await GetTotalEntryCountPerUserMapAsync(registryPersistence, userIds, cToken);
      var allUsersEntryCount = totalUserCountMap.Sum(o => o.Value);
      var totalDeletedRows = 0L;
      foreach (var user in userIds) {
        var totalUserEntries = totalUserCountMap[user];
        // Example with the limit at 500: entries of 300 and 1200 total 1500; the first user goes
        // in one call without a progress report, the second loses 500, 500 and 200 rows, reporting
        // about 0.53, 0.87 and 1.0, and a fourth call returning 0 ends its loop. Exactly 500 still
        // takes this single-call path.
        if (totalUserEntries <= REGISTRY_PURGE_MAX_ENTRIES) {
          // Drop all user entries in one tx
          await registryPersistence.DeleteForUserAsync(user, cToken);
          totalDeletedRows += totalUserEntries;
          _logger.Debug($"Deleted {totalUserEntries} entries for user {user}");
        } else {
          // Drop user entries in small increments and commit per tx
          var deletedRowsThisUser = 0;
          int batchDeleteRows;
          // Only reached when this user has over 500 entries, so allUsersEntryCount is positive
          // and the division below never divides by zero.
          while ((batchDeleteRows = await registryPersistence.DeleteForUserWithLimitAsync(user, REGISTRY_PURGE_MAX_ENTRIES, cToken)) > 0) {
            deletedRowsThisUser += batchDeleteRows;
            totalDeletedRows += batchDeleteRows;
            progress?.Report(totalDeletedRows / (double)allUsersEntryCount);
            _logger.Debug($"Deleted {deletedRowsThisUser} of {totalUserEntries} entries for user {user}");
          }
        }
      }
    }

    /// <summary>
    /// Counts each user's registry entries and keys them by user id; ToDictionary throws if an id
    /// appears twice.
    /// </summary>
    private async Task<IDictionary<string, long>> GetTotalEntryCountPerUserMapAsync(IRegistryPersistence registryPersistence, string[] userIds, CancellationToken cToken) {
      return(await userIds.SelectAsync(async o => {
        var count = await registryPersistence.CountUserEntriesAsync(o, cToken);
        return new KeyValuePair<string,long>(o, count);
      })).ToDictionary(o => o.Key, o => o.Value);
    }

    private IUserSQLitePersistence[] GetAllUserRelatedPersistences() {
      return _persistenceResource.GetAllPersistences()
        .OfType<IUserSQLitePersistence>()
        .ToArray(); // Create a working copy
    }

    /// <summary>
    /// Provide a topologically sorted array of persistences ensuring deletion is carried out in an order which prevents loosing data through
    /// insufficient FK cascade
    /// by having all relevant entities (via FK + persistence-sp-level) fed into topsort in this form:
    /// {A, [B,C]} means everything in A must be deleted before deleting anything in B or C
    /// B or C individually don't care for its order.
    /// </summary>
    private IUserSQLitePersistence[] GetOrderedPersistencesForUserDeletion (Type[] excludePersistenceTypes) {
      // An excluded interface drops every persistence implementing it, not just one class.
      var persistencePool = GetAllUserRelatedPersistences()
        .Where(p => !excludePersistenceTypes.Any(o => o.IsInstanceOfType(p)))
        .ToArray();
      var typeToInstanceMap = GetTypeToInstanceMap(persistencePool);
      var sortParams = CreateSortParams(persistencePool, typeToInstanceMap);
      return persistencePool.KahnSort(in sortParams);
    }

    private KahnSortParams<IUserSQLitePersistence> CreateSortParams(IUserSQLitePersistence[] pool, Dictionary<Type, IUserSQLitePersistence> typeToInstanceMap) {
      var dependants = pool.ToDictionary(p => p, _ => new List<IUserSQLitePersistence>());
      var inDegrees = pool.ToDictionary(p => p, _ => 0);

      foreach (var persistence in pool) {
        foreach (var depType in GetDeclaredDependencyTypes(persistence)) {
          // The edge runs from the declaring persistence to its dependency, which gains the
          // in-degree, so the declarer is deleted first; dependencies outside the pool, such as
          // the excluded OAuth and registry types, and self-references add no edge. Example: Q
          // declaring a dependency on IP, implemented by P, gives dependants[Q] = [P] and
          // inDegrees[P] = 1.
          if (typeToInstanceMap.TryGetValue(depType, out var dependency) && persistence != dependency) {
            dependants[persistence].Add(dependency);
            inDegrees[dependency]++;
          }
        }
      }

      return new KahnSortParams<IUserSQLitePersistence>(dependants, inDegrees);
    }

    // Maps every concrete type and every user-relevant interface type to its IUserSQLitePersistence instance
    private Dictionary<Type, IUserSQLitePersistence> GetTypeToInstanceMap(IUserSQLitePersistence[] allPersistences) {
      var map = new Dictionary<Type, IUserSQLitePersistence>();
      foreach (var persistence in allPersistences) {
        // The concrete type is mapped too, so an attribute may name the class or one of its
        // interfaces; a later persistence sharing an interface overwrites the earlier entry.
        map[persistence.GetType()] = persistence;
        foreach (var iFace in persistence.GetType().GetInterfaces()) {
          // Ensure only user persistences can be registered
          if (iFace == typeof(IUserSQLitePersistence) || iFace == typeof(ISQLitePersistence)) {
            continue;
          }
          if(!typeof(IUserSQLitePersistence).IsAssignableFrom(iFace)) {
            continue;
          }
          map[iFace] = persistence;
        }
      }
      return map;
    }

    private static IEnumerable<Type> GetDeclaredDependencyTypes(IUserSQLitePersistence persistence) {
      // Inherited attributes count too; the type is read from the Dependency property by name, so
      // renaming it makes GetProperty return null and this call throw.
      return persistence.GetType()
        .GetCustomAttributes(true)
        .Where(a => a.GetType().IsGenericType && a.GetType().GetGenericTypeDefinition() == typeof(DependsOnPersistenceAttribute<>))
        .Select(a => a.GetType().GetProperty("Dependency").GetValue(a))
        .Cast<Type>();
    }

  }
}
