namespace TorneTor.Rest.Clients.Documents;

/// <summary>
/// Body of POST documents/search. Rows 0 lets the server choose the page size.
/// </summary>
public class DocumentSearchRequest
{
    public DocumentSearchQuery Query { get; init; }

    public int Offset { get; init; }

    public int Rows { get; init; }

    /// <summary>
    /// Null sorts by version date, oldest first.
    /// </summary>
    public DocumentSortOrder Sort { get; init; }

    public DocumentSearchFilter Filter { get; init; }

    /// <summary>
    /// Which fields the server needs to fill; null for all.
    /// </summary>
    public string[] Fields { get; init; }
}

public class DocumentSearchQuery
{
    /// <summary>
    /// Part of the document name, case-insensitive.
    /// </summary>
    public string Text { get; set; }
}

public class DocumentSortOrder
{
    /// <summary>
    /// "filename" or "version-date".
    /// </summary>
    public string Field { get; set; }

    /// <summary>
    /// "asc" or "desc".
    /// </summary>
    public string Order { get; set; }
}

/// <summary>
/// All filters set must hold.
/// </summary>
public class DocumentSearchFilter
{
    public DocumentSearchFolder Folders { get; set; }

    public List<string> Collections { get; set; }

    /// <summary>
    /// Documents shared directly with one of these groups.
    /// </summary>
    public string[] Groups { get; set; }

    /// <summary>
    /// Only documents with this version date or a later one.
    /// </summary>
    public DateTime? LastVersionDate { get; set; }
}

public class DocumentSearchFolder
{
    public List<string> Ids { get; set; }

    /// <summary>
    /// Also the folders below them.
    /// </summary>
    public bool Deep { get; set; }
}
