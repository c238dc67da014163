namespace TorneTor.Rest.Clients;

/// <summary>
/// Ids of the items (collections, users, groups) the acting user may see: {"visible": [ids]}.
/// </summary>
public class VisibleItems
{
    public List<string> Visible { get; set; }
}
