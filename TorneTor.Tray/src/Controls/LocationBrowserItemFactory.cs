/*
 * Builds the entries a location browser shows at each level: one entry per stored user with that
 * user's tenant, a user's collections plus top-level shared folders, or the children of a
 * collection or folder. Each method fetches data from the folders REST client, the sync resource
 * or the database executor, filters it by the settings, then resolves a view model per entry from
 * the Ninject resolution root and loads it in the matching role. Collections and folders whose id
 * equals the settings' restricted backend id are left out. In multi-select mode, anything that
 * cannot be synced is also dropped.
 */
using TorneTor.Model.Folder;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.User;
using TorneTor.Resource;
using TorneTor.Utils;
using Ninject.Syntax;

namespace TorneTor.Tray.Controls {
    public class LocationBrowserItemFactory(
        IResolutionRoot resolutionRoot,
        IFoldersRestClient foldersRestClient,
        ISyncResource syncResource,
        IDbExecutor dbExecutor)
        : ILocationBrowserItemFactory {
        private readonly IResolutionRoot _resolutionRoot = resolutionRoot;
        private readonly IFoldersRestClient _foldersRestClient = foldersRestClient;
        private readonly ISyncResource _syncResource = syncResource;
        private readonly IDbExecutor _dbExecutor = dbExecutor;

        public async Task<IList<LocationBrowserItemViewModel>> LoadCollectionOrFolderChildrenAsync(
            string userId,
            string? collectionId,
            string? folderId,
            LocationBrowserSettings settings,
            CancellationToken cToken) {
            // One awaited REST call supplies the folders, and the returned list keeps the order of
            // that result.
            var folders = await _foldersRestClient.GetFoldersAsync(
                FolderFetchParams.AllInFolderAndCollectionWithSharingsAndSubfolders(userId, collectionId, folderId),
                cToken);

            var children = new List<LocationBrowserItemViewModel>();
            foreach (var folder in folders) {
                // When RestrictedBackendId is null, a folder is skipped only if its Id is also
                // null.
                if (folder.Id == settings.RestrictedBackendId) {
                    continue;
                }

                // Multi-select lists only folders that report they can be synced; other modes keep
                // them all.
                if (IsMultiSelect(settings) && !folder.CanBeSynced()) {
                    continue;
                }

                // A view model is resolved from the container for each kept folder before it is
                // loaded as a folder.
                var folderItem = _resolutionRoot.SafeGet<LocationBrowserItemViewModel>();
                folderItem.LoadAsFolder(userId, settings, folder);
                children.Add(folderItem);
            }

            return children;
        }

        public async Task<IList<LocationBrowserItemViewModel>> LoadAllTenantsAsync(
            LocationBrowserSettings settings,
            CancellationToken cToken) {
            // Every stored user yields one tenant entry, so two users of the same tenant give two
            // entries; no restricted-id or sync filter is applied here.
            var users = await _dbExecutor.InvokeAsync<IUserPersistence, IEnumerable<UserData>>(
                (p, token) => p.LoadAllUsersAsync(token),
                cToken);

            var children = new List<LocationBrowserItemViewModel>();
            foreach (var user in users) {
                var tenantItem = _resolutionRoot.SafeGet<LocationBrowserItemViewModel>();
                // Each tenant is loaded with its own awaited database call, one user after another
                // rather than in parallel.
                var t = await _dbExecutor.InvokeAsync<ITenantPersistence, Persistence.Tenant.Tenant>(
                    (p, token) => p.LoadAsync(user.TenantId, token),
                    cToken);
                tenantItem.LoadAsTenant(user.Id, settings, t);
                // Only tenant items load their initial checked state, and this runs after
                // LoadAsTenant has set the item up.
                tenantItem.LoadInitialCheckedState();
                children.Add(tenantItem);
            }

            return children;
        }

        public async Task<IList<LocationBrowserItemViewModel>> LoadTopLevelForUserAsync(
            string userId,
            LocationBrowserSettings settings,
            CancellationToken cToken) {
            var collections = await _syncResource.LoadCollectionsFromServerAsync(userId, cToken);
            // The restricted-id filter is applied only when an id is set.
            if (settings.RestrictedBackendId != null) {
                collections = collections.Where(c => settings.RestrictedBackendId != c.Id);
            }
            if (IsMultiSelect(settings)) {
                collections = collections.Where(collection => collection.CanBeSynced());
            }

            // The ids of the collections that survived filtering, so a shared folder that belongs
            // to one of them is not listed a second time at top level.
            var collectionIds = new HashSet<string>(collections.Select(c => c.Id));

            var folders = await _syncResource.LoadTopLevelSharedFoldersFromServer(userId, cToken);
            // The folder filter uses the collection ids, so it has to follow the collection
            // filtering above.
            var filteredFolders = folders.Where(f => IsValidFolderTarget(f, settings.RestrictedBackendId, collectionIds));
            if (IsMultiSelect(settings)) {
                filteredFolders = filteredFolders.Where(folder => folder.CanBeSynced());
            }

            // Collection entries are added first, then shared folder entries.
            var children = new List<LocationBrowserItemViewModel>();

            foreach (var collection in collections) {
                var collectionItem = _resolutionRoot.SafeGet<LocationBrowserItemViewModel>();
                collectionItem.LoadAsCollection(userId, settings, collection);
                children.Add(collectionItem);
            }

            foreach (var folder in filteredFolders) {
                var folderItem = _resolutionRoot.SafeGet<LocationBrowserItemViewModel>();
                folderItem.LoadAsFolder(userId, settings, folder);
                children.Add(folderItem);
            }

            return children;
        }

        private static bool IsMultiSelect(LocationBrowserSettings settings) {
            return settings.Mode == LocationBrowserMode.MULTI_SELECT;
        }

        /// <summary>
        /// For example, with collection "c1" listed, a folder whose Collection is "c1" returns
        /// false. A folder with a null Collection returns true unless its Id equals
        /// excludedBackendId.
        /// </summary>
        private bool IsValidFolderTarget(Folder folder, string? excludedBackendId, ISet<string> loadedCollections) {
            if (folder.Id == excludedBackendId) {
                return false;
            }

            if (folder.Collection != null && loadedCollections.Contains(folder.Collection)) {
                return false;
            }

            return true;
        }
    }
}
