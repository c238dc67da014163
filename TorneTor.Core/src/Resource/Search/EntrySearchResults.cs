namespace TorneTor.Resource.Search;

/// <summary>
/// One page of search results. The default value (also <see cref="Empty"/>) did not succeed, has
/// no hits and no entries.
/// </summary>
public struct EntrySearchResults
{
    public static EntrySearchResults Empty => default;

    public string UserId { get; set; }

    public bool Succeeded { get; set; }

    /// <summary>
    /// All matches of the search, which can be more than <see cref="Entries"/> holds.
    /// </summary>
    public int Hits { get; set; }

    public List<EntrySearchResult> Entries { get; set; }
}
