namespace TorneTor.Rest.Clients.Collections;

/// <summary>
/// Listing and creating collections, each on behalf of the given user. The lists hold the
/// collections the user owns or holds a right on, by name.
/// </summary>
public interface ICollectionsRestClient
{
    Task<IEnumerable<Collection>> GetCollectionsAsync(string userId, CancellationToken cToken);

    /// <summary>
    /// Only those with the given ids (all when null); with includePublic also the public
    /// collections the user has not joined.
    /// </summary>
    Task<IEnumerable<Collection>> GetCollectionsAsync(string userId, IEnumerable<string> collectionIds, bool includePublic, CancellationToken cToken);

    Task<IEnumerable<string>> GetCollectionIdsAsync(string userId, bool includePublic, CancellationToken cToken);

    /// <summary>
    /// The collections shared with the group.
    /// </summary>
    Task<IEnumerable<Collection>> GetCollectionsByGroupAsync(string userId, string groupId, CancellationToken cToken);

    /// <summary>
    /// The collections whose name contains the text.
    /// </summary>
    Task<IEnumerable<Collection>> GetCollectionsByNameAsync(string userId, string name, CancellationToken cToken);

    /// <summary>
    /// Throws CollectionAlreadyExistsException when the tenant has a collection of that name.
    /// </summary>
    Task<Collection> CreateCollectionAsync(string userId, string name, CancellationToken cToken);
}
