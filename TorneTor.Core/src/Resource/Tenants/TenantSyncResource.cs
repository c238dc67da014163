/*
 * Creates and maintains tenant entries in the local sync registry and their cloud-filter
 * placeholders, and keeps stored tenant, user, OAuth and registry rows in step with the tenants
 * the backend reports. The sync methods run inside the database executor. They create or convert
 * placeholders marked in sync, update registry status to PLACEHOLDER_IN_SYNC and notify the shell
 * status service. UpdateTenantDataAsync fetches the tenant list, filters it, makes sure each
 * tenant's rows exist, applies remote renames to the registry, tenant table and directory, and
 * finally marks the default account. The Fetch methods only query and filter the backend list;
 * they store nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.User;
using TorneTor.Resource.Groups;
using TorneTor.Resource.Users;
using TorneTor.Service.Status;
using TorneTor.Utils;
using log4net;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.Resource.Tenants
{
    public class TenantSyncResource : ITenantSyncResource
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(TenantSyncResource));

        private readonly IDbExecutor _dbExecutor;
        private readonly IPlaceholderResource _placeholderResource;
        private readonly ISyncCustomShellStatusService _shellStatusService;
        private readonly ITenantsRestClient _tenantsRestClient;
        private readonly OAuthResource _oAuthResource;
        private readonly IOAuthPersistence _oAuthPersistence;
        private readonly IRegistryPersistenceResource _registryPersistenceResource;
        private readonly IUserSyncResource _userSyncResource;
        private readonly IFileUtils _fileUtils;
        private readonly IUserSettingsResource _userSettingsResource;
        private readonly IUserGroupSyncResource _userGroupSyncResource;

        public TenantSyncResource(IDbExecutor dbExecutor, IPlaceholderResource placeholderResource, ISyncCustomShellStatusService shellStatusService, ITenantsRestClient tenantsRestClient, OAuthResource oAuthResource, IOAuthPersistence oAuthPersistence, IRegistryPersistenceResource registryPersistenceResource, IUserSyncResource userSyncResource, IFileUtils fileUtils, IUserSettingsResource userSettingsResource, IUserGroupSyncResource userGroupSyncResource)
        {
            _tenantsRestClient = tenantsRestClient;
            _oAuthResource = oAuthResource;
            _oAuthPersistence = oAuthPersistence;
            _registryPersistenceResource = registryPersistenceResource;
            _userSyncResource = userSyncResource;
            _fileUtils = fileUtils;
            _userSettingsResource = userSettingsResource;
            _userGroupSyncResource = userGroupSyncResource;
            this._dbExecutor = dbExecutor;
            this._placeholderResource = placeholderResource;
            this._shellStatusService = shellStatusService;
        }

        public Task SyncAllTenantsAsync(CancellationToken cToken)
        {
            return _dbExecutor.ExecuteAsync<IRegistryPersistence, IUserPersistence>(async (registryPersistence, userPersistence, token) =>
            {
                IEnumerable<UserData> allUsers = await userPersistence.LoadAllUsersAsync(token);
                // Only an exact, case-sensitive match on "active" counts, so a status of "Active"
                // would be excluded.
                string[] activeUserIds = allUsers.Where(u => u.Status == "active").Select(o => o.Id).ToArray();
                if (activeUserIds.Length == 0)
                {
                    _logger.Warn("No active users found. Won't create any tenants.");
                    return;
                }

                // The entries are materialized once because they are enumerated three times: for
                // placeholder creation, for the status loop and for the shell notification.
                RegistryEntry[] tenantsToCreate = (await registryPersistence.LoadTenantsForUsersAsync(activeUserIds, token)).ToArray();
                if (tenantsToCreate.Length == 0)
                {
                    _logger.Warn($"No tenant registry entries found for any of the {activeUserIds.Length} active users. Won't create any tenants.");
                    return;
                }
                // All placeholders are created in one batch under SyncBaseDir before any status
                // changes. If this call throws, no registry status is updated and the shell is not
                // notified.
                _placeholderResource.CreatePlaceholdersForEntries(DataPathUtils.SyncBaseDir, tenantsToCreate, CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC);

                foreach (RegistryEntry tenantEntry in tenantsToCreate)
                {
                    // Each tenant gets its own awaited status update, so N tenants mean N
                    // sequential calls inside the same executor callback.
                    await registryPersistence.UpdateStatusByIdAsync(tenantEntry.Id, RegistryStatus.INVALID_UNFILLED_OR_IN_SYNC, RegistryStatus.PLACEHOLDER_IN_SYNC, token);
                }
                // The shell status service is notified once with every id, and the method name is
                // passed as a caller tag.
                _shellStatusService.UpdateSyncStatusByIds(tenantsToCreate.Select(o => o.Id), nameof(SyncAllTenantsAsync));
            }, cToken);
        }

        public Task SyncTenantAsync(UserData userData, CancellationToken cToken)
        {
            return _dbExecutor.ExecuteAsync<IRegistryPersistence>((registryPersistence, token) =>
            {
                return SyncTenantAsync(registryPersistence, userData, token);
            }, cToken);
        }

        public Task SyncTenantAsync(string tenantId, CancellationToken cToken)
        {
            return _dbExecutor.ExecuteAsync<IRegistryPersistence>((registryPersistence, token) =>
            {
                return SyncTenantAsync(registryPersistence, tenantId, token);
            }, cToken);
        }

        /// <summary>
        /// Looks up the tenant by the user's Id and does not check the user's status, unlike
        /// SyncAllTenantsAsync. A missing entry only logs a warning. The steps are the same as the
        /// batch path, but for a single placeholder created or converted with the convert flags.
        /// </summary>
        private async Task SyncTenantAsync(IRegistryPersistence registryPersistence, UserData userData, CancellationToken cToken)
        {
            RegistryEntry? tenantEntry = await registryPersistence.LoadTenantForUserAsync(userData.Id, cToken);
            if (tenantEntry == null)
            {
                _logger.Warn("Cannot sync tenant. No tenant registry entry found for user " + userData.Id);
                return;
            }

            await _placeholderResource.CreateOrConvertPlaceholderForEntryAsync(tenantEntry, CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC, cToken);
            await registryPersistence.UpdateStatusByIdAsync(tenantEntry.Id, RegistryStatus.INVALID_UNFILLED_OR_IN_SYNC, RegistryStatus.PLACEHOLDER_IN_SYNC, cToken);
            _shellStatusService.UpdateSyncStatusById(tenantEntry.Id, nameof(SyncTenantAsync));
        }

        /// <summary>
        /// Looks up by backend id through LoadFirstByBackendIdAsync without a RegistryType
        /// argument. StoreRegistryEntryIfNeededAsync, by contrast, passes RegistryType.TENANT.
        /// </summary>
        private async Task SyncTenantAsync(IRegistryPersistence registryPersistence, string tenantId, CancellationToken cToken)
        {
            RegistryEntry? tenantEntry = await registryPersistence.LoadFirstByBackendIdAsync(tenantId, cToken);
            if (tenantEntry == null)
            {
                _logger.Warn("Cannot sync tenant. No tenant registry entry found for tenant id '" + tenantId + "'");
                return;
            }

            await _placeholderResource.CreateOrConvertPlaceholderForEntryAsync(tenantEntry, CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC, cToken);
            await registryPersistence.UpdateStatusByIdAsync(tenantEntry.Id, RegistryStatus.INVALID_UNFILLED_OR_IN_SYNC, RegistryStatus.PLACEHOLDER_IN_SYNC, cToken);
            _shellStatusService.UpdateSyncStatusById(tenantEntry.Id, nameof(SyncTenantAsync));
        }

        /// <summary>
        /// Returns an empty string when the user has no tenant entry, so callers cannot tell a
        /// missing tenant from an empty display name.
        /// </summary>
        public async Task<string> GetTenantNameForUserId(string userId, CancellationToken cToken)
        {
            RegistryEntry? registryEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry?>((IRegistryPersistence p, CancellationToken token) =>
            {
                return p.LoadTenantForUserAsync(userId, token);
            }, cToken);

            if (registryEntry == null)
            {
                return String.Empty;
            }

            return registryEntry.DisplayName;
        }

        /// <summary>
        /// A null oAuthInfo returns before any REST call. Tenants are processed one after another.
        /// An exception from EnsureTenantAllDataAvailableAsync stops the remaining tenants and the
        /// default-user update, while rename errors are logged and swallowed inside
        /// RenameTenantIfNeededAsync.
        /// </summary>
        public async Task UpdateTenantDataAsync(IUserPersistence persistence, OAuthInfo? oAuthInfo, CancellationToken cToken)
        {
            if (oAuthInfo == null)
            {
                return;
            }
            var tenantResponse = await _tenantsRestClient.GetTenantsAsync(oAuthInfo, cToken);

            var tenants = await GetSyncAbleTenantsAsync(persistence, tenantResponse.Tenants, cToken);
            foreach (var tenant in tenants)
            {
                await EnsureTenantAllDataAvailableAsync(tenant, cToken);
                // The rename is compared against CleanName, which is also the name stored for new
                // tenants, so an unchanged remote name does nothing.
                await RenameTenantIfNeededAsync(tenant.Id, tenant.CleanName(), cToken);
            }

            // Runs after every tenant has been ensured, so an account created for the default
            // tenant in this call can already be found by email.
            await UpdateDefaultUserAsync(persistence, tenantResponse.DefaultTenantId, oAuthInfo.Email, cToken);
        }

        /// <summary>
        /// The four store steps share one transaction and run only when the tenant is syncable and
        /// its clean name is a valid file name. The three follow-up calls run outside the
        /// transaction, each in its own scope, and they run for tenantData.User.Id even when the
        /// guard skipped the stores.
        /// </summary>
        public async Task EnsureTenantAllDataAvailableAsync(TenantData tenantData, CancellationToken cToken)
        {
            await _dbExecutor.TransactionalAsync<IUserPersistence, IOAuthPersistence, IRegistryPersistence, ITenantPersistence>(async (userPersistence, oAuthPersistence, registryPersistence, tenantPersistence, token) =>
            {
                if (tenantData.IsSyncable() && FileNameUtils.IsValidName(tenantData.CleanName()))
                {
                    // This changes the caller's TenantData.User object. StoreTokenIfNeededAsync
                    // reads the TenantId to look up OAuth by email and tenant, so it must be set
                    // first, and StoreUserDataIfNeededAsync stores the user with this TenantId.
                    tenantData.User.TenantId = tenantData.Id;
                    await StoreTokenIfNeededAsync(oAuthPersistence, userPersistence, tenantData.User, token);
                    await StoreRegistryEntryIfNeededAsync(registryPersistence, tenantData, token);
                    await StoreUserDataIfNeededAsync(userPersistence, tenantData.User, token);
                    await StoreTenantDataIfNeededAsync(tenantPersistence, tenantData, token);
                }
            }, cToken);
            await _userSettingsResource.UpdateUserTenantSettingsAsync(tenantData.User.Id, cToken);
            await _userGroupSyncResource.UpdateGroupInformationForUserAsync(tenantData.User.Id, cToken);
            await _dbExecutor.ExecuteAsync<IUserPersistence>((p, token) => _userSyncResource.SyncUserAsync(p, tenantData.User.Id, token), cToken);
        }

        /// <summary>
        /// Filters with the same guard as EnsureTenantAllDataAvailableAsync (IsSyncable and a valid
        /// clean name), not with the CanBeSynced check used by GetSyncAbleTenantsAsync. The result
        /// is a target-typed new of the return type, holding DefaultTenantId and the filtered
        /// array.
        /// </summary>
        public async Task<TenantResponse> FetchAvailableTenantsAsync(OAuthInfo oAuthInfo, CancellationToken cToken)
        {
            TorneTor.Rest.Clients.Tenant.TenantResponse tenantResponse = await _tenantsRestClient.GetTenantsAsync(oAuthInfo, cToken);
            TenantData[] availableTenants = tenantResponse.Tenants.Where(t => t.IsSyncable() && FileNameUtils.IsValidName(t.CleanName())).ToArray();
            return new() { DefaultTenantId = tenantResponse.DefaultTenantId, Tenants = availableTenants };
        }

        /// <summary>
        /// OAuth rows are deduplicated by Email, and DistinctBy keeps the first row for each
        /// address. For example, three rows for two emails give two sequential REST calls and two
        /// results. Any failure propagates and no partial array is returned.
        /// </summary>
        public async Task<UserTenantResponse[]> FetchAllAvailableUserTenantsAsync(CancellationToken cToken)
        {
            var allOAuth = await _oAuthPersistence.GetAllOAuthDataAsync(cToken);
            var allTenants = new List<UserTenantResponse>();
            foreach (var oAuth in allOAuth.DistinctBy(o => o.Email))
            {
                var userTenants = await FetchAvailableTenantsAsync(oAuth, cToken);
                allTenants.Add(new UserTenantResponse(oAuth.Email, userTenants.Tenants));
            }

            return allTenants.ToArray();
        }

        /// <summary>
        /// Insert-only. A user already stored under this Id is not updated, so a changed TenantId
        /// is not written for an existing row.
        /// </summary>
        private async Task StoreUserDataIfNeededAsync(IUserPersistence userPersistence, UserData userData, CancellationToken cToken)
        {
            UserData? storedUser = await userPersistence.LoadUserAsync(userData.Id, cToken);
            if (storedUser == null)
            {
                await userPersistence.StoreUserAsync(userData, cToken);
            }
        }

        /// <summary>
        /// When no OAuth info exists for this email and tenant pair, a default one is looked up,
        /// which may be null. It is then handed to EnsureTokenForAsync with the user.
        /// </summary>
        private async Task StoreTokenIfNeededAsync(IOAuthPersistence oAuthPersistence, IUserPersistence userPersistence, UserData userData, CancellationToken cToken)
        {
            OAuthInfo? oAuthInfo = await _oAuthResource.LoadOAuthInfoAsync(oAuthPersistence, userData.Email, userData.TenantId, cToken);
            if (oAuthInfo == null)
            {
                OAuthInfo? defaultOAuthInfo = await GetDefaultUserOAuthInfoAsync(userPersistence, userData.Email, cToken);
                await _oAuthResource.EnsureTokenForAsync(oAuthPersistence, userData, defaultOAuthInfo, cToken);
            }
        }

        /// <summary>
        /// Insert-only. An existing tenant keeps its stored Name here, and
        /// RenameTenantIfNeededAsync later compares that Name with the remote one.
        /// </summary>
        private async Task StoreTenantDataIfNeededAsync(ITenantPersistence tenantPersistence, TenantData tenantData, CancellationToken cToken)
        {
            var existingTenant = await tenantPersistence.LoadAsync(tenantData.Id, cToken);
            if (existingTenant == null)
            {
                var tenant = new TorneTor.Persistence.Tenant.Tenant
                {
                    Name = tenantData.CleanName(),
                    Id = tenantData.Id,
                    Expired = tenantData.Expired,
                    Status = tenantData.Status
                };
                await tenantPersistence.StoreTenantAsync(tenant, cToken);
            }
        }

        /// <summary>
        /// The lookup is limited to TENANT entries. A missing entry is created. An existing entry
        /// with no UserId is attached to this tenant's user. An entry that already has a UserId is
        /// left as it is.
        /// </summary>
        private async Task StoreRegistryEntryIfNeededAsync(IRegistryPersistence registryPersistence, TenantData tenantData, CancellationToken cToken)
        {
            RegistryEntry? tenantEntry = await registryPersistence.LoadFirstByBackendIdAsync(tenantData.Id, RegistryType.TENANT, cToken);
            if (tenantEntry == null)
            {
                await _registryPersistenceResource.CreateTenantEntryAsync(registryPersistence, tenantData, cToken);
            }
            else if (tenantEntry != null && tenantEntry.UserId == null)
            {
                tenantEntry.UserId = tenantData.User.Id;
                await registryPersistence.UpdateEntryAsync(tenantEntry, cToken);
            }
        }

        /// <summary>
        /// Prefers the OAuth info of any stored user with this login, looked up by that user's Id.
        /// Otherwise it takes the first OAuth row stored for the login, or null if there is none.
        /// </summary>
        private async Task<OAuthInfo?> GetDefaultUserOAuthInfoAsync(IUserPersistence userPersistence, string login, CancellationToken cToken)
        {
            UserData? userData = await userPersistence.GetAnyUserAsync(login, cToken);
            if (userData != null)
            {
                return await _oAuthResource.LoadOAuthInfoAsync(_oAuthPersistence, userData.Id, cToken);
            }

            var oauthForLogin = await _oAuthResource.GetOAuthDataForLoginAsync(_oAuthPersistence, login, cToken);
            return oauthForLogin.FirstOrDefault();
        }

        /// <summary>
        /// Every exception is logged and swallowed, so a failed rename never stops
        /// UpdateTenantDataAsync. The method returns early, storing nothing, when the tenant row is
        /// missing, its Name already equals newName, no TENANT registry entry exists, or the old
        /// folder is absent on disk. For example, a stored "Acme" and a remote "Acme Corp" differ,
        /// so the rename goes ahead.
        /// </summary>
        private async Task RenameTenantIfNeededAsync(string tenantId, string newName, CancellationToken cToken)
        {
            try
            {
                string oldPath = null;
                await _dbExecutor.TransactionalAsync<IRegistryPersistence, ITenantPersistence>(async (registryPersistence, tenantPersistence, token) =>
                {
                    var tenant = await tenantPersistence.LoadAsync(tenantId, token);
                    if (tenant == null || tenant.Name == newName)
                        return;

                    var tenantRegistry = (await registryPersistence.LoadByBackendIdAsync(tenantId, RegistryType.TENANT, token)).FirstOrDefault();
                    if (tenantRegistry == null)
                    {
                        _logger.Debug($"Not renaming tenant {tenant.LogName}. Not found in the registry.");
                        return;
                    }

                    _logger.Debug($"Tenant {tenantRegistry.LogName} has been renamed remotely to '{newName}'");
                    // The old path is captured before SetNameAndPath changes FilePath, because
                    // both the directory move and MoveChildrenAsync need it.
                    oldPath = tenantRegistry.FilePath;
                    tenant.Name = newName;
                    // The new name and path are set on the in-memory objects before the disk
                    // check. If the folder is missing, the early return means the following store
                    // calls never see them.
                    tenantRegistry.SetNameAndPath(Path.DirectorySeparatorChar.ToString(), newName);

                    string fullOldPath = DataPathUtils.EnsureIsAbsolutePath(oldPath);
                    if (!_fileUtils.PathExists(fullOldPath))
                    {
                        _logger.Debug($"Not renaming tenant {tenant.LogName}. Not found in the file system.");
                        return;
                    }
                    // The directory is moved only when UpdateWithUniqueNameAsync returns false. In
                    // both cases the tenant row is then stored and child entries are moved from
                    // the old path to the entry's current FilePath.
                    if (!await _registryPersistenceResource.UpdateWithUniqueNameAsync(registryPersistence, tenantRegistry, token))
                    {
                        _fileUtils.MoveDirectory(fullOldPath, DataPathUtils.EnsureIsAbsolutePath(tenantRegistry.FilePath));
                    }
                    await tenantPersistence.StoreTenantAsync(tenant, token);
                    await registryPersistence.MoveChildrenAsync(oldPath, tenantRegistry.FilePath, token);
                }, cToken);
            }
            catch (Exception exc)
            {
                _logger.Error($"Error occurred when renaming tenant {tenantId} to new name: {newName}", exc);
            }
        }

        /// <summary>
        /// Among the accounts with this email, the first whose TenantId equals defaultTenantId is
        /// set as default. The break limits this to at most one call, and with no match nothing
        /// changes.
        /// </summary>
        private async Task UpdateDefaultUserAsync(IUserPersistence userPersistence, string defaultTenantId, string email, CancellationToken cToken)
        {
            var allAccounts = await userPersistence.LoadByEmailAsync(email, cToken);
            foreach (var account in allAccounts)
            {
                if (account.TenantId == defaultTenantId)
                {
                    await userPersistence.SetAsDefaultAsync(account.Id, account.Email, cToken);
                    break;
                }
            }
        }

        /// <summary>
        /// Keeps the input order. The database check runs only for tenants where CanBeSynced is
        /// true. For example, from A (not syncable), B (syncable but bound to another user) and C
        /// (syncable, no conflict), only C is returned.
        /// </summary>
        private async Task<List<TenantData>> GetSyncAbleTenantsAsync(IUserPersistence persistence, IEnumerable<TenantData> tenants, CancellationToken cToken)
        {
            var syncableTenants = new List<TenantData>();
            foreach (var tenant in tenants)
            {
                var syncable = tenant.CanBeSynced();
                if (syncable)
                {
                    syncable = !await HasDifferentUserForTenantAsync(persistence, tenant, cToken);
                }
                if (syncable)
                {
                    syncableTenants.Add(tenant);
                }
            }

            return syncableTenants;
        }

        private Task<bool> HasDifferentUserForTenantAsync(IUserPersistence persistence, TenantData tenant, CancellationToken cToken)
        {
            return persistence.HasDifferentUserThanForTenantAsync(tenant.User.Id, tenant.Id, cToken);
        }
    }

    /// <summary>
    /// Pairs an email with its filtered tenants. As a record struct it compares by value, but the
    /// TenantData[] member compares by array reference.
    /// </summary>
    public readonly record struct UserTenantResponse(string Email, TenantData[] Tenants);
}
