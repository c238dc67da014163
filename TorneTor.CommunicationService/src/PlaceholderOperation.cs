using Google.Protobuf.Reflection;

// default none op
public enum PlaceholderOperation
{
    /// <summary>
    /// Zero is the default, so an unset operation reads as none.
    /// </summary>
    [OriginalName("POP_NONE")] PopNone = 0,
    [OriginalName("POP_MOVE")] PopMove = 1,
    [OriginalName("POP_COPY")] PopCopy = 2,
    [OriginalName("POP_DELETE")] PopDelete = 3,
    [OriginalName("POP_RENAME")] PopRename = 4,
    /// <summary>
    /// Number 5 is not assigned; explicit numbers are what gets serialized, so keep them unchanged.
    /// </summary>
    [OriginalName("POP_HYDRATE_DEHYDRATE")] PopHydrateDehydrate = 6,
    /// <summary>
    /// An operation inside the virtual folder, which is not backed by placeholders.
    /// </summary>
    [OriginalName("POP_IN_VIRTUAL_FOLDER")] PopInVirtualFolder = 7
}

/// <summary>
/// Every value except PorOk names why an operation was refused.
/// </summary>
public enum PlaceholderOperationTestResult
{
    /// <summary>
    /// Zero is success, so an unset or default result reads as allowed.
    /// </summary>
    [OriginalName("POR_OK")] PorOk = 0,
    [OriginalName("POR_FAIL_ROOT")] PorFailRoot = 1,
    [OriginalName("POR_FAIL_TENANT")] PorFailTenant = 2,
    [OriginalName("POR_FAIL_MOVE_TO_ROOT")] PorFailMoveToRoot = 3,
    [OriginalName("POR_FAIL_MOVE_TO_TENANT")] PorFailMoveToTenant = 4,
    [OriginalName("POR_FAIL_MOVE_COLLECTION")] PorFailMoveCollection = 5,
    [OriginalName("POR_FAIL_ARCHIVED")] PorFailArchived = 6,
    [OriginalName("POR_FAIL_LOCKED")] PorFailLocked = 7,
    [OriginalName("POR_FAIL_UNKNOWN")] PorFailUnknown = 8,
    [OriginalName("POR_FAIL_USER_CANCELED")] PorFailUserCanceled = 9, // no error but the use is informed too and must be ignored by the caller
    [OriginalName("POR_FAIL_TOP_LEVEL_FOLDER")] PorFailTopLevelFolder = 10,
    [OriginalName("POR_FAIL_PINNING")] PorFailPinning = 11,
    [OriginalName("POR_FAIL_LOST_AND_FOUND")] PorFailLostAndFound = 12,
    [OriginalName("POR_FAIL_UNOWNED")] PorFailUnowned = 13,
    [OriginalName("POR_FAIL_INSUFFICIENT_RIGHTS")] PorFailInsufficientRights = 14,
    [OriginalName("POR_FAIL_LOST_AND_FOUND_ROOT")] PorFailLostAndFoundRoot = 15,
    [OriginalName("POR_FAIL_MOVE_TO_OTHER_TENANT")] PorFailMoveToOtherTenant = 16,
    [OriginalName("POR_FAIL_MOVE_TO_ERROR_HIERARCHY")] PorFailMoveToErrorHierarchy = 17,
    /// <summary>
    /// Refused because another directory than the one operated on is being pinned.
    /// </summary>
    [OriginalName("POR_FAIL_OTHER_PINNING")] PorFailOtherPinning = 18
};
