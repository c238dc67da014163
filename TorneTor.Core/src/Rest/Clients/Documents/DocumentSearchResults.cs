namespace TorneTor.Rest.Clients.Documents;

/// <summary>
/// One page of documents and the number of all that match.
/// </summary>
public class DocumentSearchResults<T>
{
    public List<T> Documents { get; set; }

    public int Hits { get; set; }
}
