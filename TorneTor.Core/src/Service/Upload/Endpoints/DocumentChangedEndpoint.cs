/*
 * Handles content changes to a document on their way upstream. TestUserCanPerformChangeAsync gates
 * the change on the user's right, a lock the user does not own, and archiving, and tells the user
 * by toast when it denies. HandleChangeAsync then sends untracked entries to the Create endpoint.
 * It throws TemporaryException while the file is missing, hydrating or open. It creates or updates
 * a conflict when HasRemoteConflictAsync reports one, and otherwise queues an upload.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.Documents.Conflict;
using TorneTor.Resource.Rights;
using TorneTor.Resource.Settings;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Transfer;
using log4net;
using Ninject.Syntax;

namespace TorneTor.Service.Upload.Endpoints;

internal sealed class DocumentChangedEndpoint : UpstreamEndpoint
{
	private readonly IFileTransferService _fileTransferService;

	private readonly IConflictCreator _conflictCreator;

	private readonly ISettingsResource _settingsResource;

	private readonly IRightsResource _rightsResource;

	private readonly IPlaceholderInfoStoreResource _placeholderInfoStore;

	private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentChangedEndpoint));

	public DocumentChangedEndpoint(IFileTransferService fileTransferService, IResolutionRoot resolutionRoot, ISettingsResource settingsResource, IRightsResource rightsResource, IConflictCreator conflictCreator, IPlaceholderInfoStoreResource placeholderInfoStore)
	    : base(RegistryType.Document, RegistryChangeType.CHANGED, resolutionRoot)
	{
		_fileTransferService = fileTransferService;
		_settingsResource = settingsResource;
		_rightsResource = rightsResource;
		_conflictCreator = conflictCreator;
		_placeholderInfoStore = placeholderInfoStore;
	}

	/// <summary>
	/// Checks run in a fixed order and the first failing one decides; each denial logs, shows a
	/// toast only if a handler is attached to ShowToast, and returns DENY with status
	/// UP_SYNC_DENIED.
	/// </summary>
	public override async Task<ChangeTestResult> TestUserCanPerformChangeAsync(RegistryEntry entry, CancellationToken cToken)
	{
		if (!(await _rightsResource.HasActiveRightForChangeAsync(entry, RegistryChangeType.CHANGED, cToken)))
		{
			_logger.Warn($"User '{entry.UserId}' cannot perform '{HandledChangeType}' up-sync on {entry.LogName}. The user is lacking the required right.");
			Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.SyncFailedNotificationDocumentRights, entry));
			return new ChangeTestResult(ChangeTestResultType.DENY, RegistryStatus.UP_SYNC_DENIED, false);
		}
		if (TenantSettings.UserCannotChangeEntryDueToUnownedLock(entry))
		{
			_logger.Warn($"User '{entry.UserId}' cannot perform '{HandledChangeType}' up-sync on {entry.LogName}. The document is locked.");
			Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.SyncFailedNotificationDocumentLocked, entry));
			return new ChangeTestResult(ChangeTestResultType.DENY, RegistryStatus.UP_SYNC_DENIED, false);
		}
		if (await TenantSettings.UserCannotChangeEntryDueToArchivingAsync(entry, cToken))
		{
			_logger.Warn($"User '{entry.UserId}' cannot perform '{HandledChangeType}' up-sync on {entry.LogName}. The document was archived.");
			Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.SyncFailedNotificationDocumentArchived, entry));
			return new ChangeTestResult(ChangeTestResultType.DENY, RegistryStatus.UP_SYNC_DENIED, false);
		}
		return ChangeTestResult.Allowed;
	}

	public override async Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
	{
		// A SyncConfirmed entry proceeds even when automatic upload is off; the stored status is
		// first switched from SyncConfirmed to NONE before the change goes on.
		if (entry.Status.HasFlag(RegistryStatus.SyncConfirmed))
		{
			await DbExecutor.ExecuteAsync<IRegistryPersistence>((IRegistryPersistence p, CancellationToken token) => p.UpdateStatusByIdAsync(entry.Id, RegistryStatus.SyncConfirmed, RegistryStatus.NONE, token), cToken);
		}
		else if (!_settingsResource.AutoUploadChanges)
		{
			// Without confirmation and with automatic upload off, the method returns without
			// uploading or touching the registry, leaving the change as it is.
			return;
		}
		// The guards below go from local checks to the remote conflict query, so no backend call
		// is made for a file that is gone, being hydrated or open.
		if (!entry.HasBackendConnection)
		{
			_logger.Debug("Entry " + entry.LogName + " is not tracked. Will treat it as creation at moved location instead.");
			await RerouteEntryToEndpointOfType(entry, RegistryChangeType.Create, cToken);
		}
		else if (!entry.ExistsInFileSystem)
		{
			throw new TemporaryException("Cannot up-sync change on document " + entry.LogName + " as it no longer exists.");
		}
		else if (_placeholderInfoStore.IsHydrating(entry))
		{
			throw new TemporaryException("Cannot up-sync change on document " + entry.LogName + " as it is currently being hydrated.");
		}
		else if (TorneTor.FileSystem.Util.TestFileLock.IsEntryLockedForRead(entry))
		{
			throw new TemporaryException("Cannot up-sync change on document " + entry.LogName + " as it is currently in use.");
		}
		else if (await _conflictCreator.HasRemoteConflictAsync(entry, cToken))
		{
			// No upload is queued when a conflict is found.
			await _conflictCreator.CreateOrUpdateConflictAsync(entry, cToken);
		}
		else
		{
			// Only queues the transfer; ConcludeChangeInRegistryAsync is not called here.
			await _fileTransferService.QueueUploadAsync(entry.Id, cToken);
		}
	}

	public override Task ConcludeChangeInRegistryAsync(RegistryEntry entry, CancellationToken cToken)
	{
		// Clears only the CHANGED bit in memory, then updates the stored change type from CHANGED
		// to NONE by id.
		entry.ChangeType &= ~RegistryChangeType.CHANGED;
		return DbExecutor.ExecuteAsync<IRegistryPersistence>((IRegistryPersistence registryPersistence, CancellationToken token) => registryPersistence.UpdateChangeTypeByIdAsync(entry.Id, RegistryChangeType.CHANGED, RegistryChangeType.NONE, token), cToken);
	}
}
