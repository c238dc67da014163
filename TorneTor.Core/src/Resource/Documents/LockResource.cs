/*
 * Locks and unlocks documents on the backend for the entry's user, records the matching local
 * status and raises a client sync event. It also checks whether the remote lock state agrees with
 * the entry's local status. Each operation first checks that the entry is a document with a
 * backend id, then makes the REST call and only then updates local status. Connection errors mark
 * the connectivity tracker as disconnected and return a FAILED_CONNECTION result. Any other
 * exception is logged and returned as FAILED, so only the null-entry ArgumentNullException, thrown
 * before the try block, reaches the caller.
 */
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Exceptions;
using TorneTor.Resource.Documents;
using TorneTor.Resource.Rights;
using TorneTor.Service;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using Ninject;


namespace TorneTor.Resource.Documents;

public class LockResource : ILockResource
{
    private readonly IDocumentRestClient _documentRestClient;
    private readonly ILog _logger = LogManager.GetLogger(typeof(LockResource));
    private readonly IDocumentStatusResource _documentStatus;
    private readonly IRightsResource _rightsResource;
    private readonly IConnectivityTracker _connectivityTracker;

    [Inject]
    public LockResource(IDocumentRestClient documentRestClient, IDocumentStatusResource documentStatus, IRightsResource rightsResource, IConnectivityTracker connectivityTracker)
    {
        _documentRestClient = documentRestClient;
        _documentStatus = documentStatus;
        _rightsResource = rightsResource;
        _connectivityTracker = connectivityTracker;
    }

    /// <summary>
    /// Manual lock; the shared implementation receives autoLock false, which is passed on to the
    /// status update.
    /// </summary>
    public Task<LockResult> LockAsync(RegistryEntry entry, CancellationToken cToken)
    {
        return LockAsync(entry, false, cToken);
    }
    /// <summary>
    /// Automatic lock; it differs from LockAsync only by passing autoLock true to the status
    /// update.
    /// </summary>
    public Task<LockResult> LockAutoAsync(RegistryEntry entry, CancellationToken cToken)
    {
        return LockAsync(entry, true, cToken);
    }

    /// <summary>
    /// The checks run from cheapest to costliest: document type, then backend id, then a remote
    /// rights query for Grant.LOCK. Only the rights failure returns FAILED_PERMISSIONS.
    /// </summary>
    private async Task<LockResult> LockAsync(RegistryEntry entry, bool autoLock, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        try
        {
            if (!entry.FileType.IsDocument())
            {
                _logger.Warn($"Failed to lock entry {entry.LogName} for user '{entry.UserId}': Only documents can be locked.");
                return LockResult.FAILED;
            }
            if (!entry.HasBackendConnection)
            {
                _logger.Warn($"Failed to lock document {entry.LogName} for user '{entry.UserId}': The document does not have a backendId. Wait for it to be synced.");
                return LockResult.FAILED;
            }
            if (!await _rightsResource.HasRemoteActiveRightForGrantAsync(entry, Grant.LOCK, cToken))
            {
                _logger.Warn($"Failed to lock document {entry.LogName} for user '{entry.UserId}': The user lacks the required permission to lock this document.");
                return LockResult.FAILED_PERMISSIONS;
            }

            await _documentRestClient.AddLockAsync(entry.UserId, entry.BackendId, cToken);

            // Update status after successful request so we will be able to read the 409 error
            await _documentStatus.SetDocumentStatusLockedOwnedAsync(entry, autoLock, cToken);

            // The event is raised only after the backend call and the status update succeed, and
            // nothing is raised when there are no subscribers.
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.CreateClientEvent(ClientEventType.LOCK, entry));
            _logger.InfoFormat("Document {0} locked for user '{1}'", entry.LogName, entry.UserId);

            return LockResult.OK;
        }
        catch (Exception e) when (ExceptionUtils.IsConnectionError(e))
        {
            _logger.Warn($"Failed to lock document {entry.LogName} for user '{entry.UserId}': {e.Message}");
            _connectivityTracker.SetDisconnected();
            return LockResult.FAILED_CONNECTION;
        }
        catch (Exception e)
        {
            _logger.Warn($"Failed to lock document {entry.LogName} for user '{entry.UserId}': {e.Message}");
            return LockResult.FAILED;
        }
    }

    /// <summary>
    /// Mirrors the lock flow without a rights check or an autoLock flag; the REST call must succeed
    /// before the local status is set to unlocked.
    /// </summary>
    public async Task<UnlockResult> UnlockAsync(RegistryEntry entry, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        try
        {
            if (!entry.FileType.IsDocument())
            {
                _logger.Warn($"Failed to unlock entry {entry.LogName} for user '{entry.UserId}': Only documents can be unlocked.");
                return UnlockResult.FAILED;
            }
            if (!entry.HasBackendConnection)
            {
                _logger.Warn($"Failed to unlock document {entry.LogName} for user '{entry.UserId}': The document does not have a backendId. Wait for it to be synced.");
                return UnlockResult.FAILED;
            }

            await _documentRestClient.RemoveLockAsync(entry.UserId, entry.BackendId, cToken);

            // Update status after successful request so we will be able to read the 409 error
            await _documentStatus.SetDocumentStatusUnlockedAsync(entry, cToken);

            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.CreateClientEvent(ClientEventType.UNLOCK, entry));
            _logger.InfoFormat("Document {0} unlocked for user '{1}'", entry.LogName, entry.UserId);

            return UnlockResult.OK;
        }
        catch (Exception e) when (ExceptionUtils.IsConnectionError(e))
        {
            _logger.Warn($"Failed to unlock document {entry.LogName} for user '{entry.UserId}': {e.Message}");
            _connectivityTracker.SetDisconnected();
            return UnlockResult.FAILED_CONNECTION;
        }
        catch (Exception e)
        {
            _logger.Warn($"Failed to unlock document {entry.LogName} for user '{entry.UserId}': {e.Message}");
            return UnlockResult.FAILED;
        }
    }

    /// <summary>
    /// Returns true only when the local status agrees with the backend. Any exception, including a
    /// missing document, also returns false, so false means either a mismatch or a state that could
    /// not be determined.
    /// </summary>
    public async Task<bool> IsRemoteDocumentLockStateMatchingEntryAsync(RegistryEntry entry, CancellationToken cToken)
    {
        try
        {
            // entry is not null-checked here, unlike in the lock and unlock methods.
            DocumentLockMetadata meta = await _documentRestClient.GetDocumentMetadataAsync<DocumentLockMetadata>(entry.UserId, entry.BackendId, cToken);

            // The remote document counts as locked only when its Locks list contains
            // "create-new-version". For example, if LockedBy equals the entry's user and the entry
            // is locked-owned, the result is true; if the same user holds the lock but the entry
            // shows locked-by-other, the result is false.
            if (meta.Locks?.Contains("create-new-version") ?? false)
            {
                return (meta.LockedBy == entry.UserId && entry.IsStatusLockedOwned) ||
                        (meta.LockedBy != entry.UserId && entry.IsStatusLockedByOther);
            }

            // With no such lock on the remote, the entry must show neither lock status; an entry
            // still marked locked-owned gives false.
            return !entry.IsStatusLockedByOther && !entry.IsStatusLockedOwned;
        }
        catch (Exception e) when (ExceptionUtils.IsConnectionError(e))
        {
            _connectivityTracker.SetDisconnected();
        }
        catch (NotFoundException)
        {
            _logger.Warn($"Document " + entry.LogName + " no longer exists in the backend");
        }
        catch (Exception e)
        {
            _logger.Warn($"Failed to check for entry " + entry.LogName + " lock state", e);
        }

        return false;
    }
}
