/*
 * Coordinates user deletion: resolves each user's tenant from the registry, deletes tenant
 * directories, then removes the users' database rows and vacuums. Database removal picks a full
 * purge when the requested ids cover every OAuth row and a selective per-user purge otherwise,
 * delegating both to the data deletion resource. DeleteUserDataAsync logs and swallows every
 * exception and passes CancellationToken.None to all its calls.
 */
using TorneTor.Localization;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Rest.Clients.OAuth;
using System;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Tenants;
using log4net;
using TorneTor.Resource.Persistence;
using System.Diagnostics;
using System.Collections.Generic;
using TorneTor.Utils;

namespace TorneTor.Resource.Users {
  public class UserDeletionResource : IUserDeletionResource {

    private readonly ITenantDeletionResource _tenantDeletionResource;
    private readonly IDbExecutor _dbExecutor;
    private readonly IUserDataDeletionResource _userDataDeletionResource;
    private readonly IPersistenceResource _persistenceResource;
    private readonly ILog _logger = LogManager.GetLogger(typeof(UserDeletionResource));

    public UserDeletionResource (
      ITenantDeletionResource tenantDeletionResource,
      IDbExecutor dbExecutor,
      IUserDataDeletionResource userDataDeletionResource,
      IPersistenceResource persistenceResource) {
      _tenantDeletionResource = tenantDeletionResource;
      _dbExecutor = dbExecutor;
      _userDataDeletionResource = userDataDeletionResource;
      _persistenceResource = persistenceResource;
    }

    public async Task DeleteAllUserDataAsync(CancellationToken cToken) {
      // The user ids come from the OAuth rows, so every user with OAuth data is requested and
      // DeleteUserDataAsync will normally choose the full purge.
      var allOAuths = await _dbExecutor.InvokeAsync<IOAuthPersistence, IEnumerable<OAuthInfo>>((oAuthPersistence, token) => oAuthPersistence.GetAllOAuthDataAsync(token) , cToken);
      await DeleteUserDataAsync(allOAuths.Select(o => o.UserId).ToArray());
    }

    public async Task DeleteUserDataAsync (string[] userIds, IProgress<double> progress = null) {
      try {
        // An empty array returns before any database work or vacuum; a null array throws inside
        // the try and is only logged.
        if (userIds.Length == 0) {
          return;
        }

        // If the count of all user ids equals the ones being deleted we can drop everything at once. Otherwise
        // we have to selectively remove records of the user(s)
        var totalUserCount = await _dbExecutor.InvokeAsync<IOAuthPersistence, long>((p, _) => p.CountAsync(CancellationToken.None), CancellationToken.None);
        // The OAuth row count stands for the user count. On a match, and when every OAuth row belongs
        // to a requested id, every persistence except settings is cleared at once.
        var purgeAll = totalUserCount == userIds.Length;
        // The id check guards against duplicates: OAuth rows for A and B with userIds [A, A] match
        // the count of 2, but B is not requested, so the selective path runs.
        if (purgeAll) {
          var requestedIds = new HashSet<string>(userIds);
          var allOAuths = await _dbExecutor.InvokeAsync<IOAuthPersistence, IEnumerable<OAuthInfo>>((p, token) => p.GetAllOAuthDataAsync(token), CancellationToken.None);
          purgeAll = allOAuths.All(o => requestedIds.Contains(o.UserId));
        }
        if (purgeAll) {
          await PurgeAllUserDataAsync();
        } else {
          await SelectivelyDeleteUserDataAsync(userIds, totalUserCount, progress);
        }

        // Vacuum runs after either path, and is skipped if a deletion threw.
        await _persistenceResource.VacuumAsync(CancellationToken.None);
      } catch(Exception ex) {
        _logger.Warn("Error while deleting user data", ex);
      }
    }

    public Task<bool> DeleteUsersAsync(string[] userIds, bool silent, CancellationToken cToken) {
      return DeleteUsersAsync(userIds, null, silent, cToken);
    }

    public async Task<bool> DeleteUsersAsync(string[] userIds, ProgressBeacon progressBeacon, bool silent, CancellationToken cToken) {
      var tenants = await LoadTenantsForUserIdsAsync(userIds, cToken);
      // Users with no tenant in the registry are skipped entirely; if none has one, no directory
      // or database data is deleted and true is returned.
      if (tenants.Length == 0) {
        _logger.Debug($"None of the provided user Ids '{string.Join(",", userIds)}' have tenants in the registry.");
        return true;
      }

      var deletionSuccess = await _tenantDeletionResource.DeleteTenantDirectoriesAsync(tenants, progressBeacon, silent, cToken);
      // A failed directory deletion returns false before any database rows are touched.
      if (!deletionSuccess) {
        return false;
      }

      progressBeacon?.Indeterminate(Messages.LogoutProgressMessageDeletingUserData);
      // Returns true afterwards even if this step failed, since DeleteUserDataAsync swallows its
      // errors.
      await DeleteUserDataAsync(userIds,progressBeacon);
      return true;
    }

    private async Task PurgeAllUserDataAsync () {
      var beginPurgeStamp = Stopwatch.GetTimestamp();
      _logger.Debug("All available users are being logged out. Purging user data from database...");

      await _userDataDeletionResource.PurgeAllUserDataAsync(CancellationToken.None);

      _logger.Debug($"Purging user data completed in {Stopwatch.GetElapsedTime(beginPurgeStamp).TotalMilliseconds}ms");
    }

    private async Task SelectivelyDeleteUserDataAsync(string[] userIds, long totalUserCount, IProgress<double> progress) {
      var beginSelectiveClearStamp = Stopwatch.GetTimestamp();
      _logger.Debug($"Selectively deleting logged out user data of {userIds.Length} user(s) ({totalUserCount} total users) ...");
      await _userDataDeletionResource.PurgeUserDataAsync(userIds, CancellationToken.None, progress);
      _logger.Debug($"Selectively deleting user data completed in {Stopwatch.GetElapsedTime(beginSelectiveClearStamp).TotalMilliseconds}ms");
    }

    private async Task<RegistryEntry[]> LoadTenantsForUserIdsAsync(IEnumerable<string> userIds, CancellationToken cToken) {
      // One registry lookup per user id; ids whose lookup yields null have no tenant and are
      // dropped.
      return(await _dbExecutor.InvokeAsync<IRegistryPersistence, IEnumerable<RegistryEntry>>((regPersistence, token) => userIds.SelectAsync(userId => regPersistence.LoadTenantForUserAsync(userId, token)), cToken))
        .Where(o => o != null)
        .ToArray();
    }
  }
}
