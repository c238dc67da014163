/*
 * Answers a user's search over documents, folders and collections. It asks the server first and,
 * if that call throws, queries the local registry database instead. Server results are built per
 * mode: document mode sends one search request that can be scoped to a folder or collection, while
 * location mode merges collection and folder name matches into one page. Every remote hit is
 * looked up in the registry persistence, so the result shows whether and where the item exists
 * locally. Both paths return an EntrySearchResults carrying the user id, a success flag, a total
 * hit count and the page of entries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Document;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Service;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource.Search
{
    public class SearchResource : ISearchResource
    {
        private readonly IConnectivityTracker _connectivityTracker;

        /// <summary>
        /// REST clients are used for the server path. The registry persistence serves both the
        /// local-existence lookups for server hits and the whole offline fallback.
        /// </summary>
        private readonly IDocumentsRestClient _documentsRestClient;
        private readonly IFoldersRestClient _foldersRestClient;
        private readonly ICollectionsRestClient _collectionsRestClient;
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ILog _logger = LogManager.GetLogger(typeof (SearchResource));

        [Ninject.Inject]
        public SearchResource(
            IDocumentsRestClient documentsRestClient,
            IFoldersRestClient foldersRestClient,
            ICollectionsRestClient collectionsRestClient,
            IRegistryPersistence registryPersistence,
            IConnectivityTracker connectivityTracker,
            RemoteDocumentPathResolver documentResolver)
        {
            _documentsRestClient = documentsRestClient;
            _foldersRestClient = foldersRestClient;
            _collectionsRestClient = collectionsRestClient;
            _registryPersistence = registryPersistence;
            _connectivityTracker = connectivityTracker;
        }

        /// <summary>
        /// Results come from the server. If that throws, e.g. while offline, the error is logged and
        /// the query runs against the local registry database instead. An exception from that
        /// second run reaches the caller.
        /// </summary>
        public async Task<EntrySearchResults> SearchAsync(SearchParams searchParams, CancellationToken cToken)
        {
            try
            {
                // The await sits inside the try, so a faulted server task is caught as well as a
                // synchronous throw. A cancellation exception from the server call is also caught,
                // and it too leads to the database run.
                return await GetSearchResultsFromServer(searchParams, cToken);
            }
            catch (System.Exception exception)
            {
                // The search parameters are logged for context before the local retry.
                _logger.Error($"searching {searchParams}", exception);
                return await GetSearchResultsFromDbAsync(searchParams, cToken);
            }
        }

        private Task<EntrySearchResults> GetSearchResultsFromServer(SearchParams searchParams,
            CancellationToken cToken)
        {
            // An unknown mode yields an unsuccessful, empty result rather than an exception, so
            // SearchAsync does not fall back to the database for it.
            switch (searchParams.Mode)
            {
                case SearchMode.DOCUMENTS:
                    return SearchDocumentsOnServerAsync(searchParams, cToken);
                case SearchMode.LOCATIONS:
                    return SearchLocationsOnServerAsync(searchParams, cToken);
                default:
                    return Task.FromResult(new EntrySearchResults
                    {
                        UserId = searchParams.UserId,
                        Succeeded = false,
                        Hits = 0
                    });
            }
        }

        private async Task<EntrySearchResults> SearchDocumentsOnServerAsync(SearchParams searchParams,
            CancellationToken cToken)
        {
            // Offset and Rows pass straight through for server-side paging. An order that
            // GetServerSortOrder does not map leaves Sort null.
            var request = new DocumentSearchRequest
            {
                Query = new DocumentSearchQuery
                {
                    Text = searchParams.Query
                },
                Offset = searchParams.Offset,
                Rows = searchParams.Rows,
                Sort = GetServerSortOrder(searchParams.Order),
                Filter = new DocumentSearchFilter()
            };
            // Scoping applies only when the scope has a backend id. A folder scope covers that
            // folder's whole subtree (Deep), a collection scope restricts the search to that
            // collection, and any other scope type adds no filter.
            if (searchParams.Scope?.BackendId != null)
            {
                switch (searchParams.Scope.FileType)
                {
                    case RegistryType.Folder:
                        request.Filter.Folders = new DocumentSearchFolder
                        {
                            Ids = [ searchParams.Scope.BackendId ],
                            Deep = true
                        };
                        break;
                    case RegistryType.Collection:
                        request.Filter.Collections = [searchParams.Scope.BackendId ];
                        break;
                }
            }
            var documentResults = await _documentsRestClient.SearchAsync<DocumentFullMetadata>(searchParams.UserId,
                request, cToken);
            // A null document list is treated as failure, while an empty non-null list still
            // counts as success and carries the server's hit count.
            if (documentResults.Documents == null)
            {
                return new EntrySearchResults
                {
                    UserId = searchParams.UserId,
                    Succeeded = false,
                    Hits = 0
                };
            }
            // Hits is the server's total match count, which can exceed the number of entries on
            // this page.
            var results = new EntrySearchResults
            {
                Succeeded = true,
                UserId = searchParams.UserId,
                Hits = documentResults.Hits
            };
            // Each document triggers its own registry lookup to fill in its local paths.
            var entries = await documentResults.Documents.SelectAsync(document => RemoteDocumentToSearchResult(document, cToken));
            results.Entries = entries.ToList();
            
            return results;
        }

        private async Task<EntrySearchResults> SearchLocationsOnServerAsync(SearchParams searchParams,
            CancellationToken cToken)
        {
            var allResults = new List<EntrySearchResult>();

            // Collections are taken first and capped at Rows, and folders then fill only the
            // remaining room. For example, with Rows 10, 4 collection hits and 9 folder hits, all
            // 4 collections and the first 6 folders are kept, and Hits reports 13.
            var collectionResults = await SearchCollectionsOnServerAsync(searchParams, cToken);
            if (collectionResults.Hits > 0)
            {
                allResults.AddRange(collectionResults.Entries);
            }

            var folderResults = await SearchFoldersOnServerAsync(searchParams, cToken);
            if (folderResults.Hits > 0 && allResults.Count < searchParams.Rows)
            {
                allResults.AddRange(folderResults.Entries.Take(searchParams.Rows - allResults.Count));
            }
            // Sorting is by name only: NAME_ASC gives ascending order, and every other order,
            // including the version-date ones, gives descending name order. Sorting happens after
            // truncation, so it reorders the kept entries rather than choosing which ones are
            // kept.
            if (searchParams.Order == SearchOrder.NAME_ASC)
            {
                allResults = allResults.OrderBy(o => o.Name).ToList();
            }
            else
            {
                allResults = allResults.OrderByDescending(o => o.Name).ToList();
            }

            // A page with no entries at all is reported as unsuccessful, unlike the document path
            // where an empty page can still succeed.
            if (allResults.Count == 0)
            {
                return new EntrySearchResults
                {
                    UserId = searchParams.UserId,
                    Succeeded = false,
                    Hits = 0
                };
            }
            return new EntrySearchResults
            {
                Succeeded = true,
                UserId = searchParams.UserId,
                Hits = collectionResults.Hits + folderResults.Hits,
                Entries = allResults
            };
        }

        private async Task<EntrySearchResults> SearchFoldersOnServerAsync(SearchParams searchParams,
            CancellationToken cToken)
        {
            // A scoped search returns no folders and does not call the server.
            if (searchParams.Scope != null)
            {
                return EntrySearchResults.Empty;
            }
            var folders = await _foldersRestClient.GetFoldersAsync(
                FolderFetchParams.ByTextQuery(
                    userId: searchParams.UserId,
                    query: searchParams.Query,
                    collectionId: searchParams.Scope?.FileType == RegistryType.Collection ? searchParams.Scope.BackendId : null,
                    parentFolderId: searchParams.Scope?.FileType == RegistryType.Folder ? searchParams.Scope.BackendId : null,
                    limit: searchParams.Rows),
                cToken);

            // IsNullOrEmpty covers both a null response and a response with no matches.
            if (folders.IsNullOrEmpty())
            {
                return EntrySearchResults.Empty;
            }

            // Rows is passed to the server as the limit, so Hits here counts only the returned
            // folders, not a server-side total.
            var results = new EntrySearchResults
            {
                Entries = (await folders.SelectAsync(f => RemoteFolderToSearchResult(f, cToken))).ToList(),
                Hits = folders.Count(),
                Succeeded = true,
                UserId = searchParams.UserId,
            };

            return results;
        }

        private async Task<EntrySearchResults> SearchCollectionsOnServerAsync(SearchParams searchParams,
            CancellationToken cToken)
        {
            // As with folders, any scope yields no collections and skips the server call.
            if (searchParams.Scope != null)
            {
                return EntrySearchResults.Empty;
            }
            var collections =
                await _collectionsRestClient.GetCollectionsByNameAsync(searchParams.UserId, searchParams.Query, cToken);

            if (collections.IsNullOrEmpty())
            {
                return EntrySearchResults.Empty;
            }

            // The name lookup has no limit, so the page is cut with Take here while Hits keeps the
            // full count. For example, 25 matches with Rows 10 give 10 entries and Hits 25. Offset
            // is not applied to collections.
            var results = new EntrySearchResults
            {
                Entries =
                    (
                        await collections
                            .Take(searchParams.Rows)
                            .SelectAsync(c => RemoteCollectionToSearchResult(c, cToken))
                    ).ToList(),
                Hits = collections.Count(),
                Succeeded = true,
                UserId = searchParams.UserId,
            };

            return results;
        }

        private async Task<EntrySearchResult> RemoteDocumentToSearchResult(DocumentFullMetadata documentMeta, CancellationToken cToken)
        {
            // One backend id can map to several registry entries. Every local path is listed, and
            // ExistsLocally is true when at least one entry exists.
            var entries = await _registryPersistence.LoadByBackendIdAsync(documentMeta.Id, cToken);
            // Collections holds only the document's visible collections and stays null when the
            // metadata has no collections object.
            return new EntrySearchResult
            {
                Name = FileNameUtils.CleanName(documentMeta),
                VersionDate = documentMeta.VersionDate,
                Id = documentMeta.Id,
                Version = documentMeta.Version,
                Folders = documentMeta.Folders,
                Collections = documentMeta.Collections?.Visible,
                Paths = entries.Any() ? entries.Select(o => o.FilePath).ToList() : new List<string>(),
                ExistsLocally = entries.Any(),
                FileType = Model.Registry.RegistryType.Document
            };
        }
        private async Task<EntrySearchResult> RemoteFolderToSearchResult(Folder remoteFolder, CancellationToken cToken)
        {
            // A missing registry entry gives an empty path list and sets ExistsLocally to false.
            var entry = await _registryPersistence.LoadFolderByIdAsync(remoteFolder.Id, cToken);
            // A parent of "none" maps to an empty folder list; any other parent becomes a
            // one-element list. The collection is always wrapped as a single-element list.
            return new EntrySearchResult()
            {
                Name = remoteFolder.Name,
                Id = remoteFolder.Id,
                Paths = entry == null ? [] : [entry.FilePath],
                ExistsLocally = entry != null,
                Collections = [remoteFolder.Collection],
                Folders = remoteFolder != null && remoteFolder.Parent == "none" ? [] : [remoteFolder.Parent],
                FileType = Model.Registry.RegistryType.Folder
            };
        }

        private async Task<EntrySearchResult> RemoteCollectionToSearchResult(Collection remoteCollection, CancellationToken cToken)
        {
            // Collection results carry only name, id and local presence, with no folder or
            // collection membership lists.
            var entry = await _registryPersistence.LoadCollectionByBackendIdAsync(remoteCollection.Id, cToken);
            return new EntrySearchResult()
            {
                Name = remoteCollection.Name,
                Id = remoteCollection.Id,
                Paths = entry == null ? [] : [entry.FilePath],
                ExistsLocally = entry != null,
                FileType = Model.Registry.RegistryType.Collection
            };
        }

        /// <summary>
        /// Maps the client-side order to the server's sort field and direction. Any value not
        /// listed here returns null, so the request is sent with a null Sort.
        /// </summary>
        private static DocumentSortOrder GetServerSortOrder(SearchOrder order)
        {
            switch (order)
            {
                case SearchOrder.NAME_ASC:
                    return new DocumentSortOrder {Field = "filename", Order = "asc"};
                case SearchOrder.NAME_DESC:
                    return new DocumentSortOrder {Field = "filename", Order = "desc"};
                case SearchOrder.VERSION_DATE_ASC:
                    return new DocumentSortOrder {Field = "version-date", Order = "asc"};
                case SearchOrder.VERSION_DATE_DESC:
                    return new DocumentSortOrder {Field = "version-date", Order = "desc"};
            }
            return null;
        }

        private async Task<EntrySearchResults> GetSearchResultsFromDbAsync(SearchParams searchParams,
            CancellationToken cToken)
        {
            // Entries found in the local registry are present locally by definition, so
            // ExistsLocally is always true and each entry carries its single stored path.
            var entries = await _registryPersistence.SearchAsync(searchParams, cToken);

            var result = entries.Select(e => new EntrySearchResult
            {
                Name = e.FileName,
                VersionDate = e.VersionDate,
                Id = e.BackendId,
                Paths = [e.FilePath],
                Version = e.Version,
                ExistsLocally = true,
                FileType = e.FileType
            }).ToList();
            var hitsCount = result.Count;
            // The page size stands in for the total unless the page may be incomplete: a nonzero
            // offset or a full page means more matches may exist, so a separate count query runs.
            // For example, offset 0 with Rows 20 and 7 results gives Hits 7, while 20 results
            // trigger the count query.
            if (searchParams.Offset > 0 || result.Count == searchParams.Rows)
            {
                hitsCount = await _registryPersistence.SearchCountAsync(searchParams, cToken);
            }
            return new EntrySearchResults
            {
                Succeeded = true,
                UserId = searchParams.UserId,
                Hits = hitsCount,
                Entries = result,
            };
        }
    }
}
