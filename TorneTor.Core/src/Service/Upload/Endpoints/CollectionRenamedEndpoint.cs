/*
 * Pushes a local collection rename to the backend. HandleChangeAsync hands collections that were
 * never synced to the Create endpoint instead. Synced collections are renamed remotely, after
 * which the registry is updated and placeholder integrity is checked. A name clash on the backend
 * undoes the local rename through the revert resource given to the base class, and a collection
 * missing remotely has its local folder deleted.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.Integrity;
using TorneTor.Resource.Revert;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Exceptions;
using log4net;
using Ninject.Syntax;

namespace TorneTor.Service.Upload.Endpoints;

internal sealed class CollectionRenamedEndpoint : UpstreamEndpoint
{
	private readonly ICollectionRestClient _collectionRestClient;

	private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;

	private readonly IFileSystemResource _fileSystemResource;

	private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionRenamedEndpoint));

	public CollectionRenamedEndpoint(CollectionRevertRenameResource revertRenameResource, ICollectionRestClient collectionRestClient, IResolutionRoot resolutionRoot, IPlaceholderIntegrityResource placeholderIntegrityResource, IFileSystemResource fileSystemResource)
	    : base(RegistryType.Collection, RegistryChangeType.Rename, revertRenameResource, resolutionRoot)
	{
		_collectionRestClient = collectionRestClient;
		_placeholderIntegrityResource = placeholderIntegrityResource;
		_fileSystemResource = fileSystemResource;
	}

	public override Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
	{
		if (!entry.HasBackendConnection)
		{
			_logger.Warn("Collection " + entry.LogName + " is not synced. Will create collection at new location instead.");
			return RerouteEntryToEndpointOfType(entry, RegistryChangeType.Create, cToken);
		}
		return RenameCollectionRemotelyAsync(entry, cToken);
	}

	private async Task RenameCollectionRemotelyAsync(RegistryEntry entry, CancellationToken cToken)
	{
		try
		{
			// The three awaits run in order and stop at the first exception, so the registry is
			// marked as renamed only after the backend accepted the new name.
			await _collectionRestClient.RenameCollectionAsync(entry.UserId, entry.BackendId, entry.FileName, cToken);
			await ConcludeChangeInRegistryAsync(entry, cToken);
			await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(entry, cToken);
		}
		catch (CollectionAlreadyExistsException)
		{
			_logger.Error("Unable to rename collection " + entry.LogName + ". Unique collection with given name already exists!");
			// This path skips ConcludeChangeInRegistryAsync and undoes the local rename instead.
			await RevertChangeAsync(entry, cToken);
		}
		catch (NotFoundException)
		{
			_logger.Warn("Collection " + entry.LogName + " no longer exists remotely and will be deleted.");
			await _fileSystemResource.DeleteFolderAsync(entry, cToken);
		}
	}

	public override Task ConcludeChangeInRegistryAsync(RegistryEntry entry, CancellationToken cToken)
	{
		// Clears only the Rename bit so other pending change types survive; for example
		// Rename|CHANGED becomes CHANGED before the new name is persisted.
		entry.ChangeType &= ~RegistryChangeType.Rename;
		return DbExecutor.ExecuteAsync<IRegistryPersistence>((IRegistryPersistence persistence, CancellationToken token) => persistence.MarkAsRenamedAsync(entry.EntityId, entry.FileName, 0L, token), cToken);
	}
}
