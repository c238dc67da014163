using TorneTor.Persistence.Registry;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Status;

/// <summary>
/// Refreshes the sync status shown by the shell for registry entries. The source is the caller
/// name, filled in by the compiler, or "Unknown".
/// </summary>
public interface ISyncCustomShellStatusService : IBackgroundService
{
    /// <summary>
    /// Update the sync status for the file or folder.
    /// </summary>
    void UpdateSyncStatusById(string registryId, [CallerMemberName] string source = "Unknown");

    /// <summary>
    /// Update the sync status for the files or folders.
    /// </summary>
    void UpdateSyncStatusByIds(IEnumerable<string> registryIds, [CallerMemberName] string source = "Unknown");

    /// <summary>
    /// Updates the status for all children of a parent.
    /// </summary>
    Task UpdateSyncStatusForAllChildrenOfAsync(RegistryEntry parent, CancellationToken cToken, [CallerMemberName] string source = "Unknown");

    /// <summary>
    /// Updates the status for all direct children of a parent.
    /// </summary>
    Task UpdateSyncStatusForAllDirectChildrenOfAsync(RegistryEntry parent, CancellationToken cToken, [CallerMemberName] string source = "Unknown");
}
