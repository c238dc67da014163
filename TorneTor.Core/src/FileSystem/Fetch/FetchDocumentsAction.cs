using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Config;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using log4net;

namespace TorneTor.FileSystem.Fetch;

/// <summary>
/// Pages through documents in batches, handing each batch to BatchFetchedAsync before moving the
/// cursor; one instance keeps its cursor between FetchAsync calls.
/// </summary>
public abstract class FetchDocumentsAction<T> where T : IDocumentBasicMetadata, new()
{
	private readonly ILog _logger = LogManager.GetLogger(typeof(FetchDocumentsAction<T>));

	private readonly int _maxDocumentsPerFolderFetch = Constants.MaxDocumentsPerFolderFetch;
	protected int _lastDocumentIndex;

	// Use size of current batch to determine whether there are more documents
	protected int _actualBatchSize;

	protected DateTime? _lastVersionDate;

	protected abstract Task BatchFetchedAsync(IList<T> documents, CancellationToken cToken);
	protected abstract Task<DocumentSearchResults<T>> DoFetchAsync(CancellationToken cToken);

	public async Task FetchAsync(CancellationToken cToken)
	{
		var totalDocumentsFetched = 0;

		IList<T> documents;

		// Fetch as long as continuation is available (i.e. there are more documents to fetch / batchsize == maxfetchedingroup == batch number was returned),
		// but at most _maxDocumentsPerFolderFetch documents in total

		do
		{
			var beginningTimeStamp = Stopwatch.GetTimestamp();

			// Requests a full batch or whatever remains of the overall limit, so the last request
			// never overshoots it.
			_actualBatchSize = Math.Min(Constants.DocumentFetchBatchSize, _maxDocumentsPerFolderFetch - totalDocumentsFetched);

			var searchResults = await DoFetchAsync(cToken);
			// A null document list counts as an empty batch, which ends the loop.
			documents = searchResults.Documents ?? new List<T>();

			totalDocumentsFetched += documents.Count;

			// Listeners see the batch before the cursor moves, so the logged cursor is the one for
			// the next request.
			await BatchFetchedAsync(documents, cToken);

			UpdateDocumentFetchCursor(documents.Count, GetSecondLastVersionDate(documents));

			_logger.Debug($"Fetched {documents.Count} document(s) in {Stopwatch.GetElapsedTime(beginningTimeStamp).Milliseconds}ms (LI: {_lastDocumentIndex} LV: {_lastVersionDate?.ToString("o") ?? "none"} ({_lastVersionDate?.Ticks}) BSize: {_actualBatchSize})");
		}
		while ((documents.Count > 0) && // continuation available
		       (documents.Count == _actualBatchSize) && // batch was full => more documents exist
		       (totalDocumentsFetched < _maxDocumentsPerFolderFetch)); // fetch no more than maxDocumentsPerGroup documents per group
	}

	/// <summary>
	/// Without a version date the index advances by the batch size; with one, paging restarts at
	/// index 0 from that date.
	/// </summary>
	private void UpdateDocumentFetchCursor(int count, DateTime? secondLastVersionDate)
	{
		if (secondLastVersionDate == null)
		{
			_lastDocumentIndex += count;
		}
		else
		{
			_lastVersionDate = secondLastVersionDate;
			_lastDocumentIndex = 0;
		}
	}

	private static DateTime? GetSecondLastVersionDate(IList<T> fetchedDocuments)
	{
		// Takes the date of the last document in the batch; null when the batch is empty or that
		// document has no date.
		return fetchedDocuments.LastOrDefault()?.VersionDate;
	}
}
