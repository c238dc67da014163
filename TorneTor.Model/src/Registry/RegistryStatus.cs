namespace TorneTor.Model.Registry;

/// <summary>
/// State of an entry, stored as a bit set in the Registry.Status INTEGER column. Bits 0 to 47 hold
/// states, bits 48 to 63 hold errors (see <see cref="ErrorMask"/>). The values are persisted, so
/// they must not be renumbered. Bit 4 (the owned flag moved into the Right column by DB version 18)
/// and bit 21 (the hydrating flag removed by DB version 20) stay free, as do bits 37 and 38.
/// </summary>
[Flags]
public enum RegistryStatus : long
{
    NONE = 0,
    /// <summary>
    /// The content of the entry is on this machine: a downloaded document, a synced directory.
    /// </summary>
    Synced = 1L << 0,
    /// <summary>
    /// The entry still needs its initial download from the server.
    /// </summary>
    Download = 1L << 1,
    Upload = 1L << 2,
    Detached = 1L << 3,
    Remote = 1L << 5,
    /// <summary>
    /// A transfer of the entry is running.
    /// </summary>
    Running = 1L << 6,
    Conflict = 1L << 7,
    ResolvedConflict = 1L << 8,
    /// <summary>
    /// The user confirmed the upload of a changed document.
    /// </summary>
    SyncConfirmed = 1L << 9,
    Shared = 1L << 10,
    /// <summary>
    /// The entry has a public link.
    /// </summary>
    Linked = 1L << 11,
    ARCHIVED = 1L << 12,
    Audited = 1L << 13,
    Locked = 1L << 14,
    /// <summary>
    /// The lock is held by the user of the entry.
    /// </summary>
    LockedOwner = 1L << 15,
    UploadChanges = 1L << 16,
    Pinned = 1L << 17,
    PINNED_BY_PARENT_FOLDER = 1L << 18,
    PinInProgress = 1L << 19,
    /// <summary>
    /// The directory is filled on demand and not populated yet.
    /// </summary>
    OnDemandPopulation = 1L << 20,
    Populated = 1L << 22,
    PLACEHOLDER_IN_SYNC = 1L << 23,
    /// <summary>
    /// The placeholder is not in sync.
    /// </summary>
    INVALID_UNFILLED_OR_IN_SYNC = 1L << 24,
    NEEDS_ICON_UPDATE = 1L << 25,
    /// <summary>
    /// A synced root: its branch stays when a branch above it is unsynced.
    /// </summary>
    IGNORED = 1L << 26,
    OFFLINE = 1L << 28,
    PARENT_NOT_SYNCED = 1L << 29,
    CREATED = 1L << 30,
    UPDATED = 1L << 31,
    CHANGE_REVERTED = 1L << 32,
    SERVER_CHANGED = 1L << 33,
    EXISTS_IN_FILE_SYSTEM = 1L << 34,
    IS_PLACEHOLDER = 1L << 35,
    ONLINE_ONLY = 1L << 36,
    /// <summary>
    /// A listed directory: its children came from the server (the same state as <see cref="Synced"/>).
    /// </summary>
    FETCHED = Synced,
    /// <summary>
    /// A directory whose children are still to be listed from the server (the same state as
    /// <see cref="Download"/>).
    /// </summary>
    FETCHING = Download,
    Warning = 1L << 39,
    BulkUpload = 1L << 40,
    /// <summary>
    /// The entry is to be erased permanently instead of being deleted.
    /// </summary>
    ERASE_REQUESTED = 1L << 41,
    DELETED = 1L << 42,
    MovedNameConflict = 1L << 43,
    DuplicatedNameConflict = 1L << 44,
    DeletedNameConflict = 1L << 45,
    UploadedState = 1L << 46,
    HasConflictAfterBackendResolution = 1L << 47,

    ERROR = 1L << 48,
    ERROR_HASH = 1L << 49,
    ENTITY_NOT_FOUND = 1L << 50,
    EXISTING_UPLOAD_CONFLICT = 1L << 51,
    UP_SYNC_DENIED = 1L << 52,
    BulkUploadError = 1L << 53,
    MaxLengthPath = 1L << 54,
    MaxDepthPath = 1L << 55,
    ScheduledCreateFailure = 1L << 56,
    ScheduledDeleteFailure = 1L << 57,
    UploadFailedState = 1L << 58,
    DuplicatedCollection = 1L << 59,
    NotCompleteMatch = 1L << 60,
    Incomplete = 1L << 61,

    /// <summary>
    /// All error bits (48 to 63).
    /// </summary>
    ErrorMask = unchecked((long)0xFFFF_0000_0000_0000)
}
