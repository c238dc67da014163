namespace TorneTor.Model.Document;

/// <summary>
/// A document found by a search, with every path it is reachable under.
/// </summary>
public class DocumentSearchResult
{
    public string Id { get; init; }

    public string Name { get; init; }

    public IReadOnlyList<string> Paths { get; init; }

    public long Version { get; init; }

    public string VersionDateString { get; init; }

    /// <summary>
    /// Ids of the collections the document is in.
    /// </summary>
    public IReadOnlyList<string> Collections { get; init; }

    /// <summary>
    /// Ids of the folders the document is in.
    /// </summary>
    public IReadOnlyList<string> Folders { get; init; }

    public bool ExistsLocally { get; init; }
}
