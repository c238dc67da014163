/*
 * Each method passes the user, item and access settings to the link REST client and logs the ids
 * on success. Nothing is cached or stored locally.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Rest.Clients.PublicLink;
using log4net;

namespace TorneTor.Resource;

/// <summary>
/// The public (download) link of a backend item, kept through the link REST client.
/// </summary>
public class LinkResource : ILinkResource
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(LinkResource));

    private readonly ILinkRestClient _linkRestClient;

    public LinkResource(ILinkRestClient linkRestClient)
    {
        _linkRestClient = linkRestClient;
    }

    public async Task<Link> CreateLinkAsync(string userId, string backendId, RegistryType type, LinkAccessControl linkAccessControl, CancellationToken cToken)
    {
        // The client takes the type before the backend id, unlike this method's parameters.
        Link link = await _linkRestClient.CreateLinkAsync(userId, type, backendId, linkAccessControl, cToken);
        _logger.Debug($"Created link {link.Id} of {type} {backendId}.");
        return link;
    }

    public async Task DeleteLinkAsync(string userId, string backendId, string linkId, CancellationToken cToken)
    {
        // Deletion goes by link id; the backend id is used only in the log line.
        await _linkRestClient.DeleteLinkAsync(userId, linkId, cToken);
        _logger.Debug($"Deleted link {linkId} of {backendId}.");
    }

    public Task<Link> GetLinkAsync(string userId, string backendId, RegistryType type, CancellationToken cToken)
    {
        // The client's result is passed through unchanged and nothing is logged.
        return _linkRestClient.GetLinkAsync(userId, type, backendId, cToken);
    }

    public async Task UpdateLinkAsync(string userId, string id, LinkAccessControl linkAccessControl,
        CancellationToken cToken)
    {
        await _linkRestClient.UpdateLinkAsync(userId, id, linkAccessControl, cToken);
        _logger.Debug($"Updated link {id}.");
    }
}
