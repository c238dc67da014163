/*
 * Handles newly created documents on the upload side. A document that still exists and is not open
 * is queued for upload by id, an open one raises TemporaryException, and one that has vanished is
 * only logged. The Create revert resource is passed to the base class.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Revert;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Transfer;
using log4net;
using Ninject.Syntax;

namespace TorneTor.Service.Upload.Endpoints;

public sealed class DocumentCreatedEndpoint : UpstreamEndpoint, IDocumentCreatedEndpoint, IUpstreamEndpoint
{
	private readonly IFileTransferService _fileTransferService;

	private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentCreatedEndpoint));

	public DocumentCreatedEndpoint(DocumentRevertCreateResource revertResource, IFileTransferService fileTransferService, IResolutionRoot resolutionRoot)
	    : base(RegistryType.Document, RegistryChangeType.Create, revertResource, resolutionRoot)
	{
		_fileTransferService = fileTransferService;
	}

	public override async Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
	{
		// A vanished file ends the call normally: nothing is queued and the registry change type
		// is left untouched here.
		if (!entry.ExistsInFileSystem)
		{
			_logger.Warn("Document for " + entry.LogName + " won't be uploaded as it not longer exists on the file system.");
		}
		else if (TorneTor.FileSystem.Util.TestFileLock.IsEntryLockedForRead(entry))
		{
			throw new TemporaryException("Cannot perform created change on document " + entry.LogName + " as it is currently in use.");
		}
		else
		{
			await _fileTransferService.QueueUploadAsync(entry.Id, cToken);
		}
	}

	public override Task ConcludeChangeInRegistryAsync(RegistryEntry entry, CancellationToken cToken)
	{
		// Clears just the Create bit in memory, so for example Create|CHANGED leaves CHANGED,
		// before the stored change type is updated by id.
		entry.ChangeType &= ~RegistryChangeType.Create;
		return DbExecutor.ExecuteAsync<IRegistryPersistence>((IRegistryPersistence registryPersistence, CancellationToken token) => registryPersistence.UpdateChangeTypeByIdAsync(entry.Id, RegistryChangeType.Create, RegistryChangeType.NONE, token), cToken);
	}
}
