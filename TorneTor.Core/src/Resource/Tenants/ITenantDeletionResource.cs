using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;

namespace TorneTor.Resource.Tenants;

/// <summary>
/// Setting silent skips the scan for unsynced changes, so unsynced local edits may be deleted
/// without warning.
/// </summary>
public interface ITenantDeletionResource
{
    /// <summary>
    /// Deletes all local files synchronized for a tenant AND all registry entries that occur under that tenant.
    /// Note that prior to entry deletion, we scan folders for unsynced changes, unless <paramref name="silent"/> is enabled.
    /// In that case, we forego the scanning and choose a quick deletion.
    /// </summary>
    Task<bool> DeleteTenantDirectoriesAsync(IEnumerable<RegistryEntry> tenantEntries, ProgressBeacon? progressBeacon, bool silent, CancellationToken cToken);

    /// <summary>
    /// Clusters/groups file-paths, by order in directory-tree.
    /// </summary>
    /// <param name="directoryPath">Directory-path in which to clusters/groups.</param>
    /// <returns>The clusters/groups.</returns>
    Task<List<string>> ScanForUnSyncedChangesFilePaths(string directoryPath, CancellationToken cToken);
}
