/*
 * Declares the same four link operations as ILinkRestClient, for upload links.
 */
using TorneTor.Model.Registry;

namespace TorneTor.Rest.Clients.PublicLink;

/// <summary>
/// The upload link of a folder or collection; as ILinkRestClient.
/// </summary>
public interface IUploadLinkRestClient
{
    /// <summary>
    /// LinkRestClientBase serves both interfaces; here its route is "upload-links", and a 404
    /// returns null.
    /// </summary>
    Task<Link> GetLinkAsync(string userId, RegistryType itemType, string itemId, CancellationToken cToken);

    Task<Link> CreateLinkAsync(string userId, RegistryType itemType, string itemId, LinkAccessControl linkAccessControl, CancellationToken cToken);

    Task<Link> UpdateLinkAsync(string userId, string linkId, LinkAccessControl linkAccessControl, CancellationToken cToken);

    Task DeleteLinkAsync(string userId, string linkId, CancellationToken cToken);
}
