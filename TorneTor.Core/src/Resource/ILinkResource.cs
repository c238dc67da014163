/*
 * Declares creating, reading, updating and deleting a Link for a user's backend item, typed by
 * RegistryType and carrying LinkAccessControl.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Rest.Clients.PublicLink;

namespace TorneTor.Resource;

public interface ILinkResource
{
    Task<Link> CreateLinkAsync(string userId, string backendId, RegistryType type, LinkAccessControl linkAccessControl, CancellationToken cToken);

    Task DeleteLinkAsync(string userId, string backendId, string linkId, CancellationToken cToken);

    Task<Link> GetLinkAsync(string userId, string backendId, RegistryType type, CancellationToken cToken);

    /// <summary>
    /// Updates by a single id, without backend id or type.
    /// </summary>
    Task UpdateLinkAsync(string userId, string id, LinkAccessControl linkAccessControl,
        CancellationToken cToken);
}
