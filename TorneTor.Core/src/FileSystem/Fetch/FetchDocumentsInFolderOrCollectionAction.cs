/*
 * Fetches the documents of one backend folder, in the user and collection of a parent registry
 * entry, in batches driven by the base class's FetchAsync loop. Each DoFetchAsync call passes the
 * inherited version-date and index cursor plus the batch size. Each batch goes, with the folder id
 * and parent entry, to the OnBatchFetchedAsync subscribers before the cursor moves on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Utils;

namespace TorneTor.FileSystem.Fetch;

public readonly struct FolderCollectionFetchResult(string folderBackendId, RegistryEntry entry, IList<DocumentSyncMetadata> documents)
{
	public string FolderBackendId { get; } = folderBackendId;
	public RegistryEntry Entry { get; } = entry;
	public IList<DocumentSyncMetadata> Documents { get; } = documents;
}


public class FetchDocumentsInFolderOrCollectionAction : FetchDocumentsAction<DocumentSyncMetadata>
{
	private readonly RegistryEntry _parentEntry;
	private readonly string _folderBackendId;

	private readonly IDocumentsRestClient _documentsRestClient;

	public event Func<FolderCollectionFetchResult, CancellationToken, Task> OnBatchFetchedAsync;

	/// <summary>
	/// parentEntry supplies the user and collection ids for every request and is passed unchanged
	/// into each batch result.
	/// </summary>
	public FetchDocumentsInFolderOrCollectionAction(IDocumentsRestClient documentsRestClient, RegistryEntry parentEntry, string folderBackendId)
	{
		_documentsRestClient = documentsRestClient;
		_parentEntry = parentEntry;
		_folderBackendId = folderBackendId;
	}

	protected override Task<DocumentSearchResults<DocumentSyncMetadata>> DoFetchAsync(CancellationToken cToken)
	{
		// No field list is passed, whereas the group search names its fields. The cast only gives
		// the null argument a type.
		return _documentsRestClient.GetAsync<DocumentSyncMetadata>(
			_parentEntry.UserId,
			_parentEntry.CollectionId,
			(IEnumerable<string>)null,
			_folderBackendId,
			_lastVersionDate,
			_lastDocumentIndex,
			_actualBatchSize,
			cToken);
	}

	protected override Task BatchFetchedAsync(IList<DocumentSyncMetadata> documents, CancellationToken cToken)
	{
		return OnBatchFetchedAsync?.InvokeAllAsync(
			       new FolderCollectionFetchResult(_folderBackendId, _parentEntry, documents),
			       cToken) ?? Task.CompletedTask;
	}
}
