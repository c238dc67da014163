/*
 * Answers two questions about folders for a user: whether a folder belongs to a collection that
 * can be synced, and whether one or more folders are shared with the user. Sharing is checked in
 * rising cost: first the folders' visible-user lists, then their visible group ids, where any id
 * with the all-users prefix counts at once. Only when neither settles it are the user's groups
 * fetched from the backend and matched by id.
 */
using TorneTor.Model.Folder;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Groups;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using Ninject;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Folders
{
    public class FolderResource : IFolderResource
    {
        [Inject]
        public FolderResource(
            ICollectionsRestClient collectionsRestClient,
            IUserRestClient userRestClient)
        {
            _collectionsRestClient = collectionsRestClient;
            _userRestClient = userRestClient;
        }

        public async Task<bool> IsPartOfSyncableCollectionAsync(string userId, IFolderBaseData folder, CancellationToken cToken)
        {
            // The backend is asked for the folder's collection even when it is null; the null
            // check comes after the call, and because of the && the result is then false whatever
            // the backend returned.
            IEnumerable<Collection> collections = await _collectionsRestClient.GetCollectionsAsync(
                userId,
                new[]
                {
                    folder.Collection
                }, false, cToken);

            return folder.Collection != null && collections.Any(SyncUtils.CanBeSynced);
        }

        public Task<bool> IsSharedWithUserAsync(IFolderBaseData folder, string userId, CancellationToken cToken)
        {
            return IsAnyFolderSharedWithUserAsync(new[] { folder }, userId, cToken);
        }

        public async Task<bool> IsAnyFolderSharedWithUserAsync(IEnumerable<IFolderBaseData> folders, string userId, CancellationToken cToken)
        {
            // Each folder is cast to Folder, so an IFolderBaseData of any other type throws
            // InvalidCastException here.
            if (folders.Cast<Folder>().Where(f => f.Users?.Visible != null).SelectMany(f => f.Users.Visible).Any(u => u == userId))
            {
                return true;
            }

            // This is a deferred query, so it is evaluated again by each Any call and by every
            // Contains check in the group match below.
            IEnumerable<string> sharedGroupIds = folders.Cast<Folder>().Where(f => f.Groups?.Visible != null).SelectMany(f => f.Groups.Visible);
            if (sharedGroupIds.Any())
            {
                if (sharedGroupIds.Any(g => g.StartsWith(ALL_USERS_GROUP_PREFIX)))
                {
                    return true;
                }

                // A null user record or a null group list leaves userGroups null, and the method
                // then returns false.
                List<Group> userGroups = (await _userRestClient.GetUserDataFieldAsync(userId, userId, "groups", cToken))?.Groups;
                if (userGroups != null && userGroups.Any(g => sharedGroupIds.Contains(g.Id)))
                {
                    return true;
                }
            }

            return false;
        }

        private const string ALL_USERS_GROUP_PREFIX = "ALL_USERS_";
        private readonly ICollectionsRestClient _collectionsRestClient;
        private readonly IUserRestClient _userRestClient;
    }
}
