using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Users;

/// <summary>
/// Tenant rules that decide whether a local change to an entry may be made.
/// </summary>
public interface ITenantSettingsResource
{
    /// <summary>
    /// Tests whether the given user can perform an operation based on tenant settings.
    /// </summary>
    Task<bool> CanUserPerformChangeAsync(RegistryChangeType changeType, RegistryEntry entry, CancellationToken cToken);

    /// <summary>
    /// Checks whether an entry is on hold because it's currently within an archiving folder.
    /// </summary>
    Task<bool> UserCannotChangeEntryDueToArchivingAsync(RegistryEntry entry, CancellationToken cToken);

    /// <summary>
    /// Checks whether the item is locked by another user and therefore cannot be changed by you.
    /// </summary>
    bool UserCannotChangeEntryDueToUnownedLock(RegistryEntry entry);
}
