namespace TorneTor.Rest.Clients.PublicLink;

public interface ILinksRestClient
{
    /// <summary>
    /// The links the user made, only those of the item when an item id is given.
    /// </summary>
    Task<IEnumerable<Link>> GetLinksAsync(string userId, string itemId, CancellationToken cToken);
}
