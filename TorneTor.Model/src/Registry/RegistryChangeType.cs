namespace TorneTor.Model.Registry;

/// <summary>
/// Local changes of an entry still to be synced to the server, stored as a bit set in the
/// Registry.ChangeType column. The values are persisted, so they must not be renumbered.
/// </summary>
[Flags]
public enum RegistryChangeType
{
    NONE = 0,
    Create = 1 << 0,
    /// <summary>
    /// The content of the entry changed.
    /// </summary>
    CHANGED = 1 << 1,
    Rename = 1 << 2,
    Moved = 1 << 3,
    DELETED = 1 << 4,
    METADATA = 1 << 5,
    RIGHTS = 1 << 6,
    BROKEN_POINTER_TRANSFER_REQUIRED = 1 << 7,
    ALL = Create | CHANGED | Rename | Moved | DELETED | METADATA | RIGHTS | BROKEN_POINTER_TRANSFER_REQUIRED
}
