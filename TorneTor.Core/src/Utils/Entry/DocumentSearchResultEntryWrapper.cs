/*
 * Adapts a document search result to IEntryWrapper and adds only the user id. Each property reads
 * through to the wrapped result on every access. Entries are always reported as documents and
 * never as folders.
 */
using System.Collections.Generic;
using System.Linq;
using TorneTor.Model.Document;
using TorneTor.Model.Registry;

namespace TorneTor.Utils.Entry;

public class DocumentSearchResultEntryWrapper : IEntryWrapper
{
    private readonly DocumentSearchResult _searchResult;

    public string UserId { get; }

    /// <summary>
    /// BackendId and Id both return the search result's Id.
    /// </summary>
    public string BackendId => _searchResult.Id;

    /// <summary>
    /// Only the first path is returned. The value is null when Paths is null or empty.
    /// </summary>
    public string FilePath => _searchResult.Paths?.FirstOrDefault();

    public string FileName => _searchResult.Name;

    public int Version => (int)_searchResult.Version;

    public string VersionDateString => _searchResult.VersionDateString;

    public IReadOnlyList<string> Collections => _searchResult.Collections;

    public IReadOnlyList<string> Folders => _searchResult.Folders;

    public string Id => _searchResult.Id;

    public IReadOnlyList<string> AllPaths => _searchResult.Paths;

    public bool IsFolder => false;

    public bool ExistsLocally => _searchResult.ExistsLocally;

    public RegistryType FileType => RegistryType.Document;

    public DocumentSearchResultEntryWrapper(string userId, DocumentSearchResult searchResult)
    {
        UserId = userId;
        _searchResult = searchResult;
    }

    /// <summary>
    /// The in parameters are read-only references; the wrapper still stores the same string and
    /// result references.
    /// </summary>
    public static IEntryWrapper Create(in string userId, in DocumentSearchResult searchResult)
    {
        return new DocumentSearchResultEntryWrapper(userId, searchResult);
    }
}
