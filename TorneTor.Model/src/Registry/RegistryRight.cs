namespace TorneTor.Model.Registry;

/// <summary>
/// Right of the user on an entry, stored in the Registry.Right column. The rights are ordered: a
/// higher value is a stronger right, and each right holds every bit of the weaker ones, so both
/// comparing the numbers and testing the bits of a weaker right work. The values are persisted,
/// so they must not be changed.
/// </summary>
[Flags]
public enum RegistryRight
{
    NONE = 0,
    /// <summary>
    /// A valid right that removes the share; it holds none of the bits of the other rights.
    /// </summary>
    Unset = 1 << 0,
    VIEWER = 1 << 1,
    EDIT = VIEWER | 1 << 2,
    MANAGE = EDIT | 1 << 3,
    OWNER = MANAGE | 1 << 4
}
