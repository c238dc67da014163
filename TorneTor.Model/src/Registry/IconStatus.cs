namespace TorneTor.Model.Registry;

/// <summary>
/// Overlay states shown by the shell for an entry, stored as a bit set in the
/// Registry.IconOverlayStatus column. The lower-case name of a state is its resource key
/// (CustomPlaceholderStatusName_file_/folder_ + name). The values are persisted, so they must not
/// be renumbered.
/// </summary>
[Flags]
public enum IconStatus
{
    OK = 0,
    ERROR = 1 << 0,
    CONFLICT = 1 << 1,
    /// <summary>
    /// Locked by another user.
    /// </summary>
    LOCKED = 1 << 2,
    LOCKED_OWNED = 1 << 3,
    /// <summary>
    /// Changed locally and not uploaded yet.
    /// </summary>
    CHANGED = 1 << 4,
    IGNORED = 1 << 5,
    ARCHIVED = 1 << 6,
    AUDITED = 1 << 7,
    EXTERNAL_LINK = 1 << 8,
    /// <summary>
    /// A folder with a child that has a public link.
    /// </summary>
    EXTERNAL_LINK_AGGREGATED = 1 << 9,
    SHARED = 1 << 10,
    COLLECTION = 1 << 11,
    TENANT = 1 << 12,
    SYNC = 1 << 13,
    SYNCINITIAL = 1 << 14,
    SYNCDOWNLOAD = 1 << 15,
    SYNCUPLOAD = 1 << 16,
    SYNCWAITING = 1 << 17,
    PRIVATE = 1 << 18,
    ORGANIZATION = 1 << 19,
    PENDINGDELETE = 1 << 20,
    PIN = 1 << 21,
    UNPIN = 1 << 22,
    OFFLINE = 1 << 23,
    ADDED = 1 << 24
}
