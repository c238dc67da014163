/*
 * Uploads a locally created collection. It creates the collection on the server under the entry's
 * user and file name, then stores the returned id on the registry entry and its children in one
 * transaction. Finally it concludes the change, checks placeholder integrity and refreshes the
 * shell status. A clash with a unique collection name becomes a ForbiddenException, which the
 * upload service answers by reverting the change.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Revert;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using log4net;
using Ninject.Syntax;
using TorneTor.Resource.Collections;
using TorneTor.Resource.Integrity;
using TorneTor.Resource.Users;

namespace TorneTor.Service.Upload.Endpoints
{
    internal sealed class CollectionCreatedEndpoint : UpstreamEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionCreatedEndpoint));
        private readonly ICollectionsRestClient _collectionsRestClient;
        private readonly IUserSyncResource _userSyncResource;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        private readonly ISyncCustomShellStatusService _shellStatusService;

        public CollectionCreatedEndpoint(ICollectionsRestClient collectionsRestClient, IResolutionRoot resolutionRoot,
            IUserSyncResource userSyncResource, IPlaceholderIntegrityResource placeholderIntegrityResource,
            ISyncCustomShellStatusService shellStatusService, CollectionRevertCreateResource revertResource)
            : base(RegistryType.Collection, RegistryChangeType.Create, revertResource, resolutionRoot)
        {
            _collectionsRestClient = collectionsRestClient;
            _userSyncResource = userSyncResource;
            _placeholderIntegrityResource = placeholderIntegrityResource;
            _shellStatusService = shellStatusService;
        }

        public override async Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // A collection removed from disk before upload is concluded without any server call,
            // so its pending create does not stay in the registry.
            if (!entry.ExistsInFileSystem)
            {
                _logger.Warn("Collection " + entry.LogName + " no longer exists locally. Will not create collection.");
                await ConcludeChangeInRegistryAsync(entry, cToken);
                return;
            }

            // The server call runs before the transaction. If it throws, nothing below runs and
            // the entry keeps its pending change.
            string collectionId = await TryCreateCollectionRemotelyAsync(entry, cToken);

            await DbExecutor.TransactionalAsync<IRegistryPersistence, IUserPersistence>(
                async (registryPersistence, userPersistence, token) =>
                {
                    // The user record is synced in the same transaction as the entry update, so
                    // both are committed together.
                    await _userSyncResource.SyncUserAsync(userPersistence, entry.UserId, token);

                    // Backend id and collection id both get the server id. Children found under
                    // this entry's file path receive the same collection id.
                    entry.BackendId = collectionId;
                    entry.CollectionId = collectionId;
                    await registryPersistence.UpdateEntryAsync(entry, token);
                    await registryPersistence.AddCollectionIdToChildrenAsync(entry.FilePath, collectionId, token);
                }, cToken);

            // The change is concluded only after the ids are stored. Then the integrity check and
            // the status refresh follow.
            await ConcludeChangeInRegistryAsync(entry, cToken);
            await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(entry, cToken);

            _shellStatusService.UpdateSyncStatusById(entry.Id);
        }

        private async Task<string> TryCreateCollectionRemotelyAsync(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                // Only the Id of the server response is kept.
                return (await _collectionsRestClient.CreateCollectionAsync(entry.UserId, entry.FileName, cToken)).Id;
            }
            catch (CollectionAlreadyExistsException ex)
            {
                // The original exception stays as the inner exception and its error response is
                // carried over. The upload service passes that response's code to
                // RevertChangeAsync.
                _logger.Warn($"Cannot create collection {entry.LogName}. Another collection with the same name already exists and is marked as unique.");
                throw new ForbiddenException($"Duplication of unique collection on {entry.LogName}", ex, ex.ErrorResponse);
            }
        }
    }
}
