/*
 * Propagates the deletion of a collection to the server and then deletes it locally. Untracked
 * collections, those without a backend connection, only lose their registry entry. A collection
 * whose children are still scheduled to move out is held back with a TemporaryException, so the
 * upload service retries it later. An entry flagged for erasure is erased remotely, and the
 * documents and folders the server reports as remaining are passed to the local deletion;
 * otherwise a plain remote delete is sent. A collection the server reports as not found is still
 * deleted locally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource.Collections;
using TorneTor.Resource.Revert;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using Ninject.Syntax;
using Vanara.Extensions;

namespace TorneTor.Service.Upload.Endpoints
{
    internal sealed class CollectionDeletedEndpoint : UpstreamEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionDeletedEndpoint));
        private readonly ICollectionRestClient _collectionRestClient;
        private readonly IRegistryPersistenceResource _registryPersistenceResource;
        private readonly ICollectionSyncResource _collectionSyncResource;

        public CollectionDeletedEndpoint(CollectionRevertDeleteResource collectionRevertDelete,
            ICollectionSyncResource collectionSyncResource, ICollectionRestClient collectionRestClient, IResolutionRoot resolutionRoot, IRegistryPersistenceResource registryPersistenceResource)
            : base(RegistryType.Collection, RegistryChangeType.DELETED, collectionRevertDelete, resolutionRoot)
        {
            _collectionSyncResource = collectionSyncResource;
            _collectionRestClient = collectionRestClient;
            _registryPersistenceResource = registryPersistenceResource;
        }

        public override async Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Without a backend connection there is nothing to delete remotely. Only the registry
            // entry is removed, in its own transaction.
            if (!entry.HasBackendConnection)
            {
                _logger.DebugFormat("Won't sync collection deletion for collection '{0}' as it is not tracked. Removing registry entry.", entry.LogName);
                await DbExecutor.TransactionalAsync<IRegistryPersistence>((persistence, token) => _registryPersistenceResource.DeleteEntryAsync(persistence, entry, token), cToken);
                return;
            }

            // The lookup goes by backend id and asks whether any child of this collection is still
            // scheduled to move.
            bool hasPendingMove = await DbExecutor.InvokeAsync<IRegistryPersistence, bool>(
                (persistence, token) => persistence.HasCollectionAnyChildrenWhichAreScheduledForMoveAsync(entry.BackendId, token),
                cToken);

            if (hasPendingMove)
            {
                // The upload service logs a TemporaryException and pauses. The change stays on the
                // entry, so this deletion is tried again in a later round.
                throw new TemporaryException($"Will not delete collection {entry.LogName} remotely as it contains children which are scheduled to be moved from this collection. Will try again.");
            }

            // This stays default when the server answers not found, so both remaining sets are
            // null in the local deletion below.
            var collectionDeletionResult = default(RemoteCollectionDeletionResult);
            try
            {
                collectionDeletionResult = await DeleteCollectionRemotely(entry, cToken);
            }
            catch (NotFoundException)
            {
                _logger.DebugFormat("Cannot delete collection remotely {0} as it cannot be found.", entry.LogName);
            }

            // Runs after a successful remote delete or a not-found. Any other exception from the
            // remote call skips it.
            await _collectionSyncResource.DeleteCollectionAsync(entry, entry.UserId, collectionDeletionResult.RemainedDocuments, collectionDeletionResult.RemainedFolders, cToken);
        }

        private async Task<RemoteCollectionDeletionResult> DeleteCollectionRemotely(RegistryEntry entry, CancellationToken cToken)
        {
            // Erase is chosen by the ERASE_REQUESTED status flag. Its result may list documents
            // and folders that stayed in the collection.
            if (entry.Status.HasFlag(RegistryStatus.ERASE_REQUESTED))
            {
                HashSet<string> remainedDocuments = null;
                HashSet<string> remainedFolders = null;
                var eraseResult = await _collectionRestClient.EraseCollectionAsync(entry.UserId, entry.BackendId, true, cToken);
                // Each list is copied into a set, which drops duplicates. A null result or a null
                // list leaves its set null.
                if (eraseResult?.DocumentsRemainedInCollection != null)
                    remainedDocuments = new(eraseResult.DocumentsRemainedInCollection.Where(_ => true));
                if (eraseResult?.FoldersRemainedCollection != null)
                    remainedFolders = new(eraseResult.FoldersRemainedCollection.Where(_ => true));

                return new RemoteCollectionDeletionResult(remainedDocuments, remainedFolders);
            }
            else
            {
                // A plain delete reads no result, so both sets are null.
                await _collectionRestClient.DeleteCollectionAsync(entry.UserId, entry.BackendId, cToken);
                return new RemoteCollectionDeletionResult(null, null);
            }
        }

        /// <summary>
        /// This is a value type, so its default has both sets null. The caller depends on that
        /// after a not-found.
        /// </summary>
        private record struct RemoteCollectionDeletionResult(HashSet<string> RemainedDocuments, HashSet<string> RemainedFolders);
    }
}
