using TorneTor.Model.Registry;

namespace TorneTor.Rest.Clients.PublicLink;

/// <summary>
/// The download link of a document, folder or collection.
/// </summary>
public interface ILinkRestClient
{
    /// <summary>
    /// Null when the item has no link.
    /// </summary>
    Task<Link> GetLinkAsync(string userId, RegistryType itemType, string itemId, CancellationToken cToken);

    /// <summary>
    /// Throws BadRequestException when the access control breaks the tenant's link settings (the
    /// exception's Content names them), a RestClientException with status 409 when the item has a
    /// link already.
    /// </summary>
    Task<Link> CreateLinkAsync(string userId, RegistryType itemType, string itemId, LinkAccessControl linkAccessControl, CancellationToken cToken);

    Task<Link> UpdateLinkAsync(string userId, string linkId, LinkAccessControl linkAccessControl, CancellationToken cToken);

    Task DeleteLinkAsync(string userId, string linkId, CancellationToken cToken);
}
