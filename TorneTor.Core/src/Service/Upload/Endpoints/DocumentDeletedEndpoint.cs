/*
 * Carries a local document deletion to the backend and then removes the registry entry. A file
 * that is back on disk only has its DELETED flag cleared, and an untracked entry is dropped from
 * the registry without a remote call. Otherwise the document is erased outright when
 * ERASE_REQUESTED is set, removed from its collection when it has a CollectionId, or removed from
 * its parent folder. A backend rejection reverts the local deletion and keeps the entry, while
 * NotFound is treated as already gone.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource;
using TorneTor.Resource.Revert;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using Ninject.Syntax;

namespace TorneTor.Service.Upload.Endpoints;

internal sealed class DocumentDeletedEndpoint : UpstreamEndpoint
{
	private readonly IDocumentRestClient _documentRestClient;

	private readonly IFolderRestClient _folderRestClient;

	private readonly ICollectionRestClient _collectionRestClient;

	private readonly IFileSystemResource _fileSystemResource;

	private readonly IRegistryPersistenceResource _registryPersistenceResource;

	private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentDeletedEndpoint));

	public DocumentDeletedEndpoint(IDocumentRevertDeleteResource documentRevertDelete, IDocumentRestClient documentRestClient, IFolderRestClient folderRestClient, ICollectionRestClient collectionRestClient, IFileSystemResource fileSystemResource, IResolutionRoot resolutionRoot, IRegistryPersistenceResource registryPersistenceResource)
	    : base(RegistryType.Document, RegistryChangeType.DELETED, documentRevertDelete, resolutionRoot)
	{
		_documentRestClient = documentRestClient;
		_folderRestClient = folderRestClient;
		_collectionRestClient = collectionRestClient;
		_fileSystemResource = fileSystemResource;
		_registryPersistenceResource = registryPersistenceResource;
	}

	public override async Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
	{
		// The deletion is dropped but the registry entry is kept, covering a file deleted and
		// immediately replaced at the same path.
		if (entry.ExistsInFileSystem)
		{
			_logger.DebugFormat("Won't sync deletion of document '{0}' as it still exists locally. It might have been deleted and immediately replaced.", entry.LogName);
			await ConcludeChangeInRegistryAsync(entry, cToken);
			return;
		}
		// Without a backend connection there is nothing remote to delete, so only the registry
		// entry goes.
		if (!entry.HasBackendConnection)
		{
			_logger.DebugFormat("Won't sync document deletion for document '{0}' as it is not tracked. Removing registry entry.", entry.LogName);
			await DbExecutor.TransactionalAsync<IRegistryPersistence>((IRegistryPersistence persistence, CancellationToken token) => _registryPersistenceResource.DeleteEntryAsync(persistence, entry, token), cToken);
			return;
		}
		try
		{
			if (entry.Status.HasFlag(RegistryStatus.ERASE_REQUESTED))
			{
				// A false result means the backend refused and the deletion was already reverted,
				// so the registry entry must not be deleted below.
				if (!await EraseDocumentAsync(entry, cToken))
				{
					return;
				}
			}
			else if (entry.CollectionId != null)
			{
				if (!await RemoveDocumentFromCollectionAsync(entry, cToken))
				{
					return;
				}
			}
			else
			{
				await RemoveDocumentFromFolderAsync(entry, cToken);
			}
		}
		catch (NotFoundException ex)
		{
			// The file was absent at the start, so this only removes a copy that reappeared during
			// the remote call; either way the registry entry is deleted afterwards.
			if (entry.ExistsInFileSystem)
			{
				_logger.Warn("Document " + entry.LogName + " no longer exists in the backend. Will delete locally.", ex);
				await _fileSystemResource.DeleteFileAsync(entry, cToken);
			}
		}
		await DbExecutor.TransactionalAsync<IRegistryPersistence>((IRegistryPersistence persistence, CancellationToken token) => _registryPersistenceResource.DeleteEntryAsync(persistence, entry, token), cToken);
	}

	private async Task RemoveDocumentFromFolderAsync(RegistryEntry entry, CancellationToken cToken)
	{
		RegistryEntry entryParent = await DbExecutor.InvokeAsync((IRegistryPersistence persistence, CancellationToken token) => persistence.LoadByIdAsync(entry.ParentId, token), cToken);
		// Only a Folder parent with a backend id can be asked to drop the document; any other
		// parent just logs an error, and the caller still deletes the registry entry.
		if (entryParent.FileType == RegistryType.Folder && entryParent.BackendId != null)
		{
			_logger.Debug($"Removing document {entry.LogName} from folder {entryParent.LogName}.");
			await _folderRestClient.RemoveDocumentAsync(entry.UserId, entry.BackendId, entryParent.BackendId, createNewVersionOfParentFolder: true, cToken);
		}
		else
		{
			_logger.ErrorFormat("Cannot delete document '{0}' ('{1}') it cannot be removed from any parent.", Obfuscator.Path(entry.FileName), entry.BackendId);
		}
	}

	private async Task<bool> RemoveDocumentFromCollectionAsync(RegistryEntry entry, CancellationToken cToken)
	{
		_logger.Debug($"Removing document {entry.LogName} from collection '{entry.CollectionId}'.");
		// A null response counts as success through the ?? false fallback; only HasFailedDocuments
		// being true leads to a revert.
		if ((await _collectionRestClient.RemoveDocumentFromCollectionAsync(entry.UserId, entry.BackendId, entry.CollectionId, cToken))?.HasFailedDocuments ?? false)
		{
			_logger.DebugFormat("The deletion of document {0} has been rejected by the backend. Reverting deletion...", entry.LogName);
			await RevertChangeAsync(entry, cToken);
			return false;
		}
		return true;
	}

	private async Task<bool> EraseDocumentAsync(RegistryEntry entry, CancellationToken cToken)
	{
		_logger.Debug("Fully deleting document " + entry.LogName + " from the backend.");
		// With a null response the lifted comparison null > 0 is false, so it counts as success;
		// for example, one failed document gives 1 > 0 and a revert.
		if ((await _documentRestClient.DeleteDocumentAsync(entry.UserId, entry.BackendId, cToken))?.FailedDocuments.Count > 0)
		{
			_logger.Debug("The deletion of entry " + entry.LogName + " was rejected by the backend. The current user might not have permission to delete the document.");
			await RevertChangeAsync(entry, cToken);
			return false;
		}
		return true;
	}
}
