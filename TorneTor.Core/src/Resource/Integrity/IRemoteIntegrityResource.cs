using TorneTor.Model.Collection;
using TorneTor.Model.Folder;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;

namespace TorneTor.Resource.Integrity;

/// <summary>
/// Checks one registry entry against the backend and may sync it or create it on the remote right
/// away.
/// </summary>
public interface IRemoteIntegrityResource
{
    /// <summary>
    /// Ensures the integrity of a registry entry with the remote the remote backend, e.g. by instantly syncing or creating remote instances.
    /// </summary>
    Task EnsureIntegrityAsync(RegistryEntry entry, CancellationToken cToken);
}
