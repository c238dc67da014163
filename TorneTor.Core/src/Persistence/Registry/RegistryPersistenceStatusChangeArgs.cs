using TorneTor.Model.Registry;

namespace TorneTor.Persistence.Registry;

/// <summary>
/// Contains event data for a change to a registry entry's status
/// </summary>
public class RegistryPersistenceStatusChangeArgs
{
    /// <summary>
    /// A removed status, if any.
    /// </summary>
    public RegistryStatus? StatusRemoved { get; private init; }
    /// <summary>
    /// A new status, if any
    /// </summary>
    public RegistryStatus? StatusAdded { get; private init; }

    /// <summary>
    /// Creates a new <see cref="RegistryPersistenceStatusChangeArgs"/> object. At least one of the arguments CAN NOT be <c>NULL</c>.
    /// </summary>
    /// <param name="statusRemoved">The status that was removed or <c>null</c> if no status was removed</param>
    /// <param name="statusAdded">The status that was added or <c>null</c> if no status was added</param>
    public RegistryPersistenceStatusChangeArgs(RegistryStatus? statusRemoved, RegistryStatus? statusAdded)
    {
        // The constructor does not check that at least one argument is set, so callers must keep
        // that rule themselves; both values may be null here.
        StatusRemoved = statusRemoved;
        StatusAdded = statusAdded;
    }
}
