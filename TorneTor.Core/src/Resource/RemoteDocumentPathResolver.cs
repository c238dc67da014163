/*
 * Builds the display path of a document's parent from backend collection and folder ids,
 * optionally prefixed with the user's tenant name. Only the first collection and the first folder
 * are used. Each is resolved through a shared cache keyed by id; on a miss it is looked up in the
 * local registry database first, with REST calls for whatever the registry lacks. A folder's path
 * is built from its ancestor ids plus itself, and registry gaps are filled by one batched folders
 * request.
 */
using System.Collections.Concurrent;
using System.IO;
using TorneTor.FileSystem.Util;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.User;
using Ninject;

namespace TorneTor.Resource;

public class RemoteDocumentPathResolver
{
    private readonly IFolderRestClient _folderRestClient;
    private readonly IFoldersRestClient _foldersRestClient;
    private readonly ICollectionRestClient _collectionRestClient;
    private readonly IDbExecutor _dbExecutor;
    /// <summary>
    /// Maps a folder id to its joined path, or a collection id to its name. Both kinds share this
    /// one cache, and only ClearCache empties it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _pathCache = new();

    [Inject]
    public RemoteDocumentPathResolver(
        IFolderRestClient folderRestClient,
        ICollectionRestClient collectionRestClient,
        IDbExecutor dbExecutor,
        IFoldersRestClient foldersRestClient)
    {
        _folderRestClient = folderRestClient;
        _collectionRestClient = collectionRestClient;
        _dbExecutor = dbExecutor;
        _foldersRestClient = foldersRestClient;
    }

    public async ValueTask<string?> ResolveDocumentParentPathAsync(
        string userId,
        IReadOnlyList<string> collections,
        IReadOnlyList<string> folders,
        CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(userId);
        ArgumentNullException.ThrowIfNull(collections);
        ArgumentNullException.ThrowIfNull(folders);

        // With neither list populated there is nothing to place the document under, so null is
        // returned instead of a root path.
        if (folders.Count == 0 && collections.Count == 0)
        {
            return null;
        }

        string folderPath = string.Empty;
        if (folders.Count > 0)
        {
            folderPath = await GetCachedOrFetchAsync(
                           folders[0],
                           (token) => FetchFolderPathAsync(folders[0], userId, token),
                            cToken);
        }

        string collectionName = string.Empty;
        if (collections.Count > 0)
        {
            collectionName = await GetCachedOrFetchAsync(
                    collections[0],
                    (token) => FetchCollectionNameAsync(collections[0], userId, token),
                    cToken);
        }

        // Example: collection Docs and folder path A\B give \Docs\A\B. With no folder the result
        // is \Docs, and with nothing resolved it is a lone separator.
        return "\\" + Path.Combine(collectionName, folderPath);
    }

    public async ValueTask<string?> ResolveDocumentParentPathIncludingTenant(string userId, IReadOnlyList<string> collections,
    IReadOnlyList<string> folders, CancellationToken cToken)
    {
        string? documentPath = await ResolveDocumentParentPathAsync(
            userId, collections, folders, cToken);
        if (documentPath is null)
            return null;

        // FetchTenantNameAsync returns an empty string, not null, when the user or tenant is
        // missing, and Path.Join then yields just the document path.
        string? tenantPath = await FetchTenantNameAsync(userId, cToken);
        if (tenantPath is null)
            return null;

        return Path.Join(tenantPath, documentPath);
    }

    public void ClearCache()
    {
        _pathCache.Clear();
    }

    private async ValueTask<string> GetCachedOrFetchAsync(
        string id,
        Func<CancellationToken, ValueTask<string>> fetcher,
        CancellationToken cToken)
    {
        // A hit skips the fetcher entirely, so a cached value is not refreshed until ClearCache
        // runs.
        if (_pathCache.TryGetValue(id, out string? value))
        {
            return value;
        }

        string fetchedValue = await fetcher(cToken);
        // Empty results are not stored, so the next call for that id fetches again.
        if (string.IsNullOrEmpty(fetchedValue))
        {
            return String.Empty;
        }

        if (!_pathCache.ContainsKey(id))
        {
            _ = _pathCache.TryAdd(id, fetchedValue);
        }

        return fetchedValue;
    }

    private async ValueTask<string> FetchFolderPathAsync(string folderId, string userId, CancellationToken cToken)
    {
        Folder folder = await _folderRestClient.GetFolderAsync(userId, folderId, ["path", "name"], cToken);
        if (folder.Path == null || folder.Path.Count == 0)
        {
            return folder.CleanName();
        }

        List<string> pathIds = folder.Path;
        // The ancestors come first and the folder itself last, so Path.Combine produces
        // root-to-leaf order.
        List<string> folderIdsToFetch = new(1 + pathIds.Count);
        folderIdsToFetch.AddRange(pathIds);
        folderIdsToFetch.Add(folderId);

        string?[] folderNames = await TryFetchFolderNamesFromRegistry(folderIdsToFetch, cToken);

        // Example: ids [a, b, c] with registry names [A, null, C] give {1: b}. If the REST call
        // returns B for b, the result is A\B\C.
        Dictionary<int, string>? unknownIdsByIndex = new Dictionary<int, string>();
        for (int i = 0; i < folderNames.Length; i++)
        {
            if (folderNames[i] == null)
            {
                unknownIdsByIndex.Add(i, folderIdsToFetch[i]);
            }
        }

        if (unknownIdsByIndex.Count == 0)
        {
            return Path.Combine(folderNames!);
        }

        Dictionary<int, string>? folderNamesForFetchedIds = await FetchFolderNamesForMissingIndices(unknownIdsByIndex, userId, cToken);

        if (folderNamesForFetchedIds == null)
        {
            // If the batch request yields null, the whole folder path becomes empty, and
            // GetCachedOrFetchAsync then does not cache it.
            return String.Empty;
        }

        foreach (var (index, name) in folderNamesForFetchedIds)
        {
            folderNames[index] = name;
        }

        return Path.Combine(folderNames!);
    }

    private async ValueTask<Dictionary<int, string>?> FetchFolderNamesForMissingIndices(Dictionary<int, string> folderIdsToFetch, string userId,
    CancellationToken cToken)
    {
        var ids = folderIdsToFetch.Select(o => o.Value);

        IEnumerable<Folder>? fetchedFolders = await _foldersRestClient.GetFoldersAsync(FolderFetchParams.ByIdWithNameAndId(userId, ids), cToken);
        if (fetchedFolders == null)
        {
            return null;
        }

        Dictionary<string, string>? fetchedFolderNameById = fetchedFolders.ToDictionary(o => o.Id, o => o.CleanName());

        // Maps each original array index back to a name, so the caller fills exactly the gaps.
        var startingIndexToName = new Dictionary<int, string>();
        foreach (var (index, folderId) in folderIdsToFetch)
        {
            startingIndexToName.Add(index, fetchedFolderNameById[folderId]);
        }
        return startingIndexToName;
    }

    private async ValueTask<string?[]> TryFetchFolderNamesFromRegistry(IList<string> folderIds, CancellationToken cToken)
    {
        var result = new string?[folderIds.Count];
        for (var i = 0; i < result.Length; i++)
        {
            // Registry lookups run one at a time, with cancellation checked before each one.
            cToken.ThrowIfCancellationRequested();
            result[i] = await FetchFolderNameFromRegistry(folderIds[i], cToken);
        }
        return result;
    }

    private async ValueTask<string?> FetchFolderNameFromRegistry(string folderId, CancellationToken cToken)
    {
        var folderEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
                       (p, token) => p.LoadFirstByBackendIdAsync(folderId, token),
                       cToken);

        // Null when the registry has no entry for the backend id, which marks that index for the
        // REST fallback.
        return folderEntry?.DisplayName;
    }

    private async ValueTask<string> FetchCollectionNameAsync(string collectionId, string userId, CancellationToken cToken)
    {
        // The registry's display name is used when present; the REST collection is used only
        // otherwise, and a missing collection gives an empty name.
        RegistryEntry? cachedCollection = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
           (p, token) => p.LoadFirstByBackendIdAsync(collectionId, token),
           cToken);

        if (cachedCollection is not null)
        {
            return cachedCollection.DisplayName;
        }

        Collection? collection = await _collectionRestClient.GetCollectionAsync(userId, collectionId, cToken);
        if (collection is null)
            return string.Empty;

        return collection.CleanName();
    }

    private async ValueTask<string?> FetchTenantNameAsync(string userId, CancellationToken cToken)
    {
        // The tenant is found through the user's TenantId, so two database calls run in sequence.
        UserData? user = await _dbExecutor.InvokeAsync<IUserPersistence, UserData>(
                (p, token) => p.LoadUserAsync(userId, token),
                cToken);

        if (user is null)
            return string.Empty;

        Tenant? tenant = await _dbExecutor.InvokeAsync<ITenantPersistence, Tenant>(
                (p, token) => p.LoadAsync(user.TenantId, token),
                cToken);

        if (tenant is null)
            return string.Empty;

        return tenant.Name;
    }
}
