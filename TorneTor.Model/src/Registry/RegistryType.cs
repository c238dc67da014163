namespace TorneTor.Model.Registry;

/// <summary>
/// Kind of a registry entry, stored in the Registry.FileType column. The values are persisted, so
/// they must not be renumbered; Folder and Link keep the values the legacy RegistryFileType used for
/// directories and HTML shortcuts.
/// </summary>
public enum RegistryType
{
    Unknown = 0,
    Document = 1,
    Folder = 2,
    Link = 3,
    Collection = 4,
    TENANT = 5,
    /// <summary>
    /// Search scope of the recently used documents; never stored for an entry.
    /// </summary>
    Recents = 6,
    COMMENT = 7
}
