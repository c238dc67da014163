/*
 * Keeps a user's local group memberships, collections, top-level shared folders and item rights in
 * step with the backend when the user's group membership changes. Adding a user stores the group
 * and the membership through TransactionalAsync, refreshes collection availability and the
 * top-level shared folders, then reapplies rights for the locally registered collections, folders
 * and documents tied to that group. Removal deletes only the membership row, runs the same
 * refresh, then resyncs the rights of registry entries shared through that group. Both add and
 * remove check local membership first and return early when the change is already reflected. The
 * full refresh of a user's groups only stores groups and memberships and runs none of the
 * follow-up steps.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Fetch;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Collections;
using TorneTor.Resource.Folders;
using TorneTor.Resource.Rights;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Groups;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using log4net;
using Ninject;
using User = TorneTor.Persistence.User.IUserPersistence;

namespace TorneTor.Resource.Groups
{
    public class UserGroupSyncResource : IUserGroupSyncResource
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof (UserGroupSyncResource));
        private readonly ICollectionsRestClient _collectionsRestClient;
        private readonly IFoldersRestClient _foldersRestClient;
        private readonly IGroupRestClient _groupRestClient;
        private readonly IUserRestClient _userRestClient;
        private readonly ICollectionSyncResource _collectionSyncResource;
        private readonly IFolderSyncResource _folderSyncResource;
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IUserGroupPersistence _userGroupPersistence;
        private readonly IGroupPersistence _groupPersistence;
        /// <summary>
        /// The field's type is the User alias for IUserPersistence declared in the usings, not a
        /// model class.
        /// </summary>
        private readonly User _userPersistence;
        private readonly IRightsResource _rightsResource;
        private readonly IDocumentsRestClient _documentsRestClient;
        /// <summary>
        /// TransactionalAsync calls a delegate with instances of the persistence types given as
        /// type arguments plus a token; the delegates in this class write only through those
        /// instances, not through the injected fields.
        /// </summary>
        private readonly IDbExecutor _dbExecutor;


        public UserGroupSyncResource(
            ICollectionsRestClient collectionsRestClient,
            IFoldersRestClient foldersRestClient,
            IGroupRestClient groupRestClient,
            IUserRestClient userRestClient,
            ICollectionSyncResource collectionSyncResource,
            IFolderSyncResource folderSyncResource,
            IRegistryPersistence registryPersistence,
            IUserGroupPersistence userGroupPersistence,
            IGroupPersistence groupPersistence,
            User userPersistence,
            IRightsResource rightsResource,
            IDocumentsRestClient documentsRestClient,
            IDbExecutor dbExecutor)
        {
            _collectionsRestClient = collectionsRestClient;
            _foldersRestClient = foldersRestClient;
            _groupRestClient = groupRestClient;
            _userRestClient = userRestClient;
            _collectionSyncResource = collectionSyncResource;
            _folderSyncResource = folderSyncResource;
            _registryPersistence = registryPersistence;
            _userGroupPersistence = userGroupPersistence;
            _groupPersistence = groupPersistence;
            _userPersistence = userPersistence;
            _rightsResource = rightsResource;
            _documentsRestClient = documentsRestClient;
            _dbExecutor = dbExecutor;
        }

        /// <summary>
        /// Fetches only the "groups" field of the user's own data, with the user as both requester
        /// and subject, and stores each group with its membership. The code here deletes no
        /// membership, and no collection, folder or rights refresh follows.
        /// </summary>
        public async Task UpdateGroupInformationForUserAsync(string userId, CancellationToken cToken)
        {
            FullUserData remoteUser = await _userRestClient.GetUserDataFieldAsync(userId, userId, "groups", cToken);
            // A null user, a null group list or an empty list returns before TransactionalAsync is
            // called.
            if (!HasGroupData(remoteUser))
            {
                return;
            }

            await _dbExecutor.TransactionalAsync<IGroupPersistence, IUserGroupPersistence>(
                async (groupPersistence, userGroupPersistence, token) => {
                    foreach (Group group in remoteUser.Groups)
                    {
                        await AddUserToGroupAsync(groupPersistence, userGroupPersistence, userId, group, token);
                    }
                }, cToken);
        }

        private static bool HasGroupData(FullUserData remoteUser)
        {
            // The null-conditional chain yields a null int? when the user or its list is null, and
            // null > 0 is false, so missing data counts as no groups.
            return remoteUser?.Groups?.Count > 0;
        }

        /// <summary>
        /// A repeat add for a user who is already a member is logged and ignored, so the refresh
        /// and rights steps do not run again.
        /// </summary>
        public async Task UserAddedToGroupAsync(string userId, string groupId, CancellationToken cToken)
        {
            if (await IsUserGroupMemberAsync(userId, groupId, cToken))
            {
                _logger.Warn($"User '{userId}' is already a member of group '{groupId}'. Ignoring group add.");
                return;
            }

            // The group is looked up as the user; a null result stops the method before anything
            // is stored.
            Group groupInfo = await _groupRestClient.GetGroupAsync(userId, groupId, cToken);
            if (groupInfo == null)
            {
                _logger.Warn("Group '" + groupId + "' not found in the backend.");
                return;
            }

            await _dbExecutor.TransactionalAsync<IGroupPersistence, IUserGroupPersistence>(
                async (groupPersistence, userGroupPersistence, token) => {
                    await AddUserToGroupAsync(groupPersistence, userGroupPersistence, userId, groupInfo, token);
                }, cToken);

            // The membership is stored before these steps run, so the refresh and the rights
            // handlers, which receive user-group persistence, see the new group. Collections and
            // top-level folders are refreshed before per-item rights are reapplied.
            await OnHandleUserGroupChangedAsync(userId, cToken);
            await HandleSharingUserAddedToGroup(userId, groupId, cToken);
            _logger.Debug("User '" + userId + "' has been added to group " + groupInfo.LogName);
        }

        /// <summary>
        /// Stores the group first, then the user's membership for its id, through the persistence
        /// instances the caller passes in rather than the injected fields.
        /// </summary>
        private async Task AddUserToGroupAsync(
            IGroupPersistence groupPersistence,
            IUserGroupPersistence userGroupPersistence,
            string userId,
            Group group,
            CancellationToken cToken)
        {
            await groupPersistence.StoreGroupAsync(group, cToken);
            await userGroupPersistence.StoreGroupForUserAsync(userId, group.Id, cToken);
        }

        public async Task UserRemovedFromGroupAsync(string userId, string groupId, CancellationToken cToken)
        {
            // Removing a user who is not a member is logged and ignored.
            if (!await IsUserGroupMemberAsync(userId, groupId, cToken))
            {
                _logger.Warn($"User '{userId}' is not a member of group '{groupId}'. Ignoring group removal.");
                return;
            }

            // Only this user's membership row is deleted; the group and the other members' rows
            // stay.
            await _userGroupPersistence.RemoveUserFromGroupAsync(userId, groupId, cToken);

            // Unlike adding, removal writes through the injected user-group persistence and not
            // inside TransactionalAsync.
            await OnHandleUserGroupChangedAsync(userId, cToken);
            await HandleSharingUserRemovedFromGroupAsync(userId, groupId, cToken);
            _logger.Debug($"User '{userId}' has been removed from group '{groupId}'");
        }

        public Task<bool> GroupExistsLocallyAsync(string groupId, CancellationToken cToken)
        {
            return _groupPersistence.GroupExistsAsync(groupId, cToken);
        }

        public Task<bool> IsUserGroupMemberAsync(string userId, string groupId, CancellationToken cToken)
        {
            return _userGroupPersistence.IsUserGroupMemberAsync(userId, groupId, cToken);
        }

        private async Task OnHandleUserGroupChangedAsync(string userId, CancellationToken cToken)
        {
            await UpdateCollectionsAvailabilityAsync(userId, cToken);
            await HandleTopLevelFolderGroupSharingChanged(userId, cToken);
        }

        /// <summary>
        /// Compares the user's locally registered collections with the backend's list. Local
        /// entries whose collection is missing or cannot be synced are deleted while their shared
        /// folders are kept, and backend collections with no local entry are synced in.
        /// </summary>
        private async Task UpdateCollectionsAvailabilityAsync(string userId, CancellationToken cToken)
        {
            IEnumerable<Collection> remoteCollections = await _collectionsRestClient.GetCollectionsAsync(userId, cToken);
            List<RegistryEntry> collectionEntries = (
                await _registryPersistence
                    .LoadByUserIdRegistryTypeAsync(userId, RegistryType.Collection, cToken)).ToList();

            foreach (RegistryEntry collectionEntry in collectionEntries)
            {
                // When the backend returns null, no match is found, so every local collection
                // entry is treated as missing and deleted.
                Collection backendCollection = remoteCollections?.FirstOrDefault(collection => collection.Id == collectionEntry.BackendId);
                if (backendCollection == null || !SyncUtils.CanBeSynced(backendCollection))
                {
                    await _collectionSyncResource.DeleteCollectionWithLostFoundButKeepSharedFoldersAsync(collectionEntry, collectionEntry.UserId, cToken);
                }
            }

            Rest.Clients.User.UserData user = await _userPersistence.LoadUserAsync(userId, cToken);
            // An unknown user stops the method after the deletions above but before any new
            // collection is synced.
            if (user == null)
            {
                _logger.WarnFormat("Unknown user '{0}'.", userId);
                return;
            }

            if (remoteCollections == null)
            {
                return;
            }

            // Example: with local entries for B1 and B2 and backend collections B2 and B3, B1 was
            // deleted above, B2 was kept only if syncable, and only B3 reaches SyncCollectionAsync
            // here.
            var existingCollectionIds = new HashSet<string>(collectionEntries.Select(c => c.BackendId));
            foreach (Collection remoteCollection in remoteCollections.Where(c => !existingCollectionIds.Contains(c.Id)))
            {
                await _collectionSyncResource.SyncCollectionAsync(user, remoteCollection, cToken);
            }
        }

        /// <summary>
        /// Fetches the topmost folders shared with the user, with their sharings, then adds the
        /// ones that became visible and removes the ones no longer visible under the user's tenant
        /// registry entry.
        /// </summary>
        private async Task HandleTopLevelFolderGroupSharingChanged(string userId, CancellationToken cToken)
        {
            RegistryEntry tenantEntry = await _registryPersistence.LoadTenantForUserAsync(userId, cToken);
            IEnumerable<Folder> remoteSharedFolders = await _foldersRestClient.GetFoldersAsync(
                FolderFetchParams.TopmostSharedWithSharings(userId), cToken);
            // The id set comes from the same fetched list passed to the add step, so the removal
            // step compares against exactly the folders the add step saw.
            var sharedTopLevelFolderIds = new HashSet<string>(remoteSharedFolders.Select(f => f.Id));
            await _folderSyncResource.AddNewlyVisibleTopLevelFoldersAsync(tenantEntry, remoteSharedFolders, cToken);
            await _folderSyncResource.RemoveNoLongerVisibleTopLevelFoldersAsync(tenantEntry, sharedTopLevelFolderIds, cToken);
        }

        private async Task HandleSharingUserRemovedFromGroupAsync(string userId, string groupId, CancellationToken cToken)
        {
            // Resyncs rights from the backend for each local entry the user holds through a share
            // with this group. The local membership is already deleted by then, so the backend
            // rights decide what access remains.
            IEnumerable<RegistryEntry> registryEntriesShared = await _registryPersistence.LoadByGroupShareAsync(userId, groupId, cToken);
            foreach (RegistryEntry registryEntry in registryEntriesShared)
            {
                await _rightsResource.SyncEntryRightWithRemoteAsync(registryEntry, cToken);
            }
        }

        /// <summary>
        /// Runs collections, then folders, then documents; the collection and folder lists each get
        /// one TransactionalAsync call, and documents get one per fetched result.
        /// </summary>
        private async Task HandleSharingUserAddedToGroup(string userId, string groupId, CancellationToken cToken)
        {
            await HandleCollectionSharingUserAddedToGroup(userId, groupId, cToken);
            await HandleFolderSharingUserAddedToGroup(userId, groupId, cToken);
            await HandleDocumentSharingUserAddedToGroup(userId, groupId, cToken);
        }

        private async Task HandleCollectionSharingUserAddedToGroup(string userId, string groupId, CancellationToken cToken)
        {
            // A null or empty list from the backend means nothing to update, and no
            // TransactionalAsync call is made.
            IEnumerable<Collection> collectionsAffectedByGroup = await _collectionsRestClient.GetCollectionsByGroupAsync(userId, groupId, cToken);
            if (collectionsAffectedByGroup == null || !collectionsAffectedByGroup.Any())
            {
                return;
            }

            await _dbExecutor.TransactionalAsync<IRegistryPersistence, IUserGroupPersistence>(
                async (registryPersistence, userGroupPersistence, token) => {
                    foreach (Collection collection in collectionsAffectedByGroup)
                    {
                        // Collections with no local registry entry are skipped, since there is no
                        // local copy to apply rights to.
                        if (!await registryPersistence.BackendIdExistsAsync(collection.Id, RegistryType.Collection, token))
                        {
                            _logger.Debug("Not updating collection rights for '" + collection.LogName + "' because it is not synced locally.");
                            continue;
                        }

                        await _rightsResource.ApplyCollectionRightFromRemoteAsync(registryPersistence, userGroupPersistence, userId, collection, token);
                    }
                }, cToken);
        }

        private async Task HandleFolderSharingUserAddedToGroup(string userId, string groupId, CancellationToken cToken)
        {
            // Same pattern as collections: one TransactionalAsync call for the whole list, with
            // folders missing from the registry logged and skipped.
            IEnumerable<Folder> foldersAffectedByGroup = await _foldersRestClient.GetFoldersAsync(FolderFetchParams.ByGroupIdWithIdAndRights(userId, groupId), cToken);
            if (foldersAffectedByGroup == null || !foldersAffectedByGroup.Any())
            {
                return;
            }

            await _dbExecutor.TransactionalAsync<IRegistryPersistence, IUserGroupPersistence>(
                async (registryPersistence, userGroupPersistence, token) => {
                    foreach (Folder folder in foldersAffectedByGroup)
                    {
                        if (!await registryPersistence.BackendIdExistsAsync(folder.Id, RegistryType.Folder, token))
                        {
                            _logger.Debug("Not updating folder rights for '" + folder.LogName + "' because it is not synced locally.");
                            continue;
                        }

                        await _rightsResource.ApplyFolderRightFromRemoteAsync(registryPersistence, userGroupPersistence, userId, folder, token);
                    }
                }, cToken);
        }

        /// <summary>
        /// Documents are not fetched as one list. FetchDocumentsForGroupAction raises
        /// OnBatchFetchedAsync for each result, and each result gets its own TransactionalAsync
        /// call instead of a single one for all documents.
        /// </summary>
        private Task HandleDocumentSharingUserAddedToGroup(string userId, string groupId, CancellationToken cToken)
        {
            var fetchAction = new FetchDocumentsForGroupAction(_documentsRestClient, userId, groupId);
            // The handler is subscribed before FetchAsync starts, so results raised during the
            // fetch reach it.
            fetchAction.OnBatchFetchedAsync += OnDocumentBatchFetchedAsyncAsync;
            return fetchAction.FetchAsync(cToken);
        }

        private Task OnDocumentBatchFetchedAsyncAsync(GroupFetchResult fetchResult, CancellationToken cToken)
        {
            // The user id is taken from the fetch result, which carries it because the handler
            // receives no other context.
            return UpdateFetchedDocumentRightsAsync(fetchResult.UserId, fetchResult.Documents, cToken);
        }

        private Task UpdateFetchedDocumentRightsAsync(string userId, IList<Rest.Clients.Documents.Metadata.DocumentBasicMetadata> documentsResult, CancellationToken cToken)
        {
            return _dbExecutor.TransactionalAsync<IRegistryPersistence, IUserGroupPersistence>(
                async (registryPersistence, userGroupPersistence, token) => {
                    foreach (Rest.Clients.Documents.Metadata.DocumentBasicMetadata document in documentsResult)
                    {
                        // Only documents with a local registry entry get rights applied; the
                        // others are logged by id and skipped.
                        if (!await registryPersistence.BackendIdExistsAsync(document.Id, RegistryType.Document, token))
                        {
                            _logger.Debug("Not updating document rights for '" + document.Id + "' because it is not synced locally.");
                            continue;
                        }

                        await _rightsResource.ApplyDocumentRightFromRemoteAsync(registryPersistence, userGroupPersistence, userId, document, token);
                    }
                }, cToken);
        }
    }
}
