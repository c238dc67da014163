/*
 * Fetches one user's documents in one group in batches, driven by the base class's FetchAsync
 * loop. Each DoFetchAsync call searches from the inherited version-date and index cursor for the
 * current batch size. Each batch goes, with the user and group ids, to the OnBatchFetchedAsync
 * subscribers before the cursor advances.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Utils;

namespace TorneTor.FileSystem.Fetch;

public readonly struct GroupFetchResult(string userId, string groupId, IList<DocumentBasicMetadata> documents)
{
	public string UserId { get; } = userId;
	public IList<DocumentBasicMetadata> Documents { get; } = documents;
	public string GroupId { get; } = groupId;
}

public class FetchDocumentsForGroupAction : FetchDocumentsAction<DocumentBasicMetadata>
{
	private readonly IDocumentsRestClient _documentsRestClient;

	private readonly string _userId;
	private readonly string _groupId;

	public event Func<GroupFetchResult, CancellationToken, Task> OnBatchFetchedAsync;

	public FetchDocumentsForGroupAction(IDocumentsRestClient documentsRestClient, string userId, string groupId)
	{
		_documentsRestClient = documentsRestClient;
		_userId = userId;
		_groupId = groupId;
	}

	protected override Task<DocumentSearchResults<DocumentBasicMetadata>> DoFetchAsync(CancellationToken cToken)
	{
		// Only id, rights and version-date are requested. The version-date of a batch's last
		// document is what the base class moves its cursor to.
		return _documentsRestClient.SearchAsync<DocumentBasicMetadata>(
			_userId,
			new[] { _groupId },
			new[] { "id", "rights", "version-date" },
			_lastVersionDate,
			_lastDocumentIndex,
			_actualBatchSize,
			cToken);
	}

	protected override Task BatchFetchedAsync(IList<DocumentBasicMetadata> documents, CancellationToken cToken)
	{
		// With no subscriber the null-conditional yields null, and Task.CompletedTask still gives
		// the base loop a task to await.
		return OnBatchFetchedAsync?.InvokeAllAsync(
			       new GroupFetchResult(_userId, _groupId, documents),
			       cToken) ?? Task.CompletedTask;
	}
}
