/*
 * Pushes a locally deleted folder to the backend, then removes its registry rows. An entry with no
 * backend connection skips the server and only its own registry row is deleted by Id. For a
 * tracked folder, HandleChangeAsync first refuses to go on while any child is scheduled for move.
 * It then calls DeleteFolderRemotelyAsync, which either erases the folder or deletes it, depending
 * on the ERASE_REQUESTED flag. Only when that reports success are all rows under the folder's path
 * removed. If the erase leaves children behind, the deletion is reverted and the registry is left
 * untouched.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Resource.Revert;
using TorneTor.Utils;
using log4net;
using Ninject.Syntax;

namespace TorneTor.Service.Upload.Endpoints
{
    /// <summary>
    /// Bound to Folder entries with the DELETED change type; the revert resource passed to the base
    /// is what RevertChangeAsync uses when an erase leaves children behind.
    /// </summary>
    internal sealed class FolderDeletedEndpoint : UpstreamEndpoint
    {
        private readonly IFolderRestClient _folderRestClient;
        private readonly ILog           _logger = LogManager.GetLogger(typeof(FolderDeletedEndpoint));

        public FolderDeletedEndpoint(IFolderRevertDeleteResource folderRevertDelete, IFolderRestClient folderRestClient, IResolutionRoot resolutionRoot)
            : base(RegistryType.Folder, RegistryChangeType.DELETED, folderRevertDelete, resolutionRoot)
        {
            _folderRestClient = folderRestClient;
        }

        public override async Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
        {
            if (!entry.HasBackendConnection)
            {
                _logger.Debug("Folder " + entry.LogName + " is not tracked. Will delete its registry entry directly.");
                // Only this entry's Id is passed here, unlike the prefix-based removal used for
                // tracked folders below.
                await DbExecutor.ExecuteAsync<IRegistryPersistence>((persistence, token) => persistence.DeleteRegistryAsync(entry.Id, token), cToken);
                return;
            }

            var containsScheduledChildren = await DbExecutor.InvokeAsync<IRegistryPersistence, bool>
            (
                (persistence, token) => persistence.HasFolderAnyChildrenWhichAreScheduledForMoveAsync(entry.BackendId, token),
                cToken
            );

            // Throwing before any server call means nothing has been deleted remotely or in the
            // registry while a child's move is still pending.
            if (containsScheduledChildren)
            {
                throw new TemporaryException("Cannot delete folder " + entry.LogName + " right now because it contains children which are scheduled for move.");
            }

            var deletionSucceeded = await DeleteFolderRemotelyAsync(entry, cToken);

            // False is returned only after the deletion was reverted, so the registry rows must
            // stay in place.
            if (deletionSucceeded == false)
            {
                return;
            }

            // Removes every registry row whose path starts with the folder's path, so rows for its
            // descendants go with it.
            await DbExecutor.ExecuteAsync<IRegistryPersistence>((persistence, token) => persistence.DeleteByPrefixAsync(entry.FilePath, token), cToken);
        }

        /// <summary>
        /// Returns true when the server deleted or erased the folder, or reported it missing;
        /// returns false only after an erase that left children triggered a revert.
        /// </summary>
        private async Task<bool> DeleteFolderRemotelyAsync(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                // Folders marked for erasing use the erase call, which reports the
                // children the server left in place instead of deleting the folder outright.
                if (entry.Status.HasFlag(RegistryStatus.ERASE_REQUESTED))
                {
                    HashSet<string> remainingDocuments = null, remainingFolders = null;
                    var response = await _folderRestClient.EraseFolderAsync(entry.UserId, entry.BackendId, ignoreFolderChildren: true, cToken);

                    // A null response, or a null collection, leaves the matching set null, and the
                    // count check below treats that as nothing remaining.
                    if (response?.DocumentsRemainedInCollection != null)
                    {
                        remainingDocuments = new HashSet<string>();
                        foreach (var s in response.DocumentsRemainedInCollection)
                        {
                            remainingDocuments.Add(s);
                        }
                    }

                    if (response?.FoldersRemainedCollection != null)
                    {
                        remainingFolders = new HashSet<string>();
                        foreach (var s in response.FoldersRemainedCollection)
                        {
                            remainingFolders.Add(s);
                        }
                    }

                    // `null?.Count > 0` evaluates to false, so only a non-empty set triggers the
                    // revert; for example, one remaining document gives Count 1 and the folder is
                    // restored.
                    if (remainingDocuments?.Count > 0 || remainingFolders?.Count > 0)
                    {
                        _logger.Warn("Folder " + entry.LogName + " could not be deleted because at least one of its children could not be deleted. Reverting deletion.");
                        await RevertChangeAsync(entry, cToken);
                        return false;
                    }
                }
                else
                {
                    await _folderRestClient.DeleteFolderAsync(entry.UserId, entry.BackendId, cToken);
                }
            }
            catch (NotFoundException)
            {
                // A folder already missing on the server counts as success, so the caller still
                // removes its registry rows.
                _logger.DebugFormat("Folder '{0}' has already been deleted.", entry.BackendId);
            }

            return true;
        }
    }
}
