/*
 * Named NTSTATUS values returned by Windows cloud file operations, so handlers can compare results
 * or report a specific failure instead of a raw number. The struct has no instance state and
 * serves only as a holder for its static fields. They are static readonly rather than const
 * because NTStatus is a struct, and C# does not allow a struct as a const type.
 */
using Vanara.PInvoke;

namespace TorneTor.CloudFilterAPI;

/// <summary>
/// https://learn.microsoft.com/en-us/windows-hardware/drivers/ifs/ntstatus-codes
/// </summary>
public readonly struct CFNTStatus
{
    /// <summary>
    /// Each value keeps the NTSTATUS layout. The top two bits are the severity, and 0xC in the high
    /// nibble marks an error. The low 16 bits carry the 0xCFxx code.
    /// </summary>
    public static readonly NTStatus STATUS_CLOUD_FILE_SYNC_ROOT_METADATA_CORRUPT = (NTStatus)0xC000CF00U;
    public static readonly NTStatus STATUS_CLOUD_FILE_PROVIDER_NOT_RUNNING = (NTStatus)0xC000CF01U;
    public static readonly NTStatus STATUS_CLOUD_FILE_METADATA_CORRUPT = (NTStatus)0xC000CF02U;
    public static readonly NTStatus STATUS_CLOUD_FILE_METADATA_TOO_LARGE = (NTStatus)0xC000CF03U;
    /// <summary>
    /// These two have 0x8 in the high nibble, which is warning severity. As signed values they are
    /// negative, so NT_SUCCESS-style checks do not count them as success, but they are not errors.
    /// </summary>
    public static readonly NTStatus STATUS_CLOUD_FILE_PROPERTY_BLOB_TOO_LARGE = (NTStatus)0x8000CF04U;
    public static readonly NTStatus STATUS_CLOUD_FILE_TOO_MANY_PROPERTY_BLOBS = (NTStatus)0x8000CF05U;
    public static readonly NTStatus STATUS_CLOUD_FILE_PROPERTY_VERSION_NOT_SUPPORTED = (NTStatus)0xC000CF06U;
    public static readonly NTStatus STATUS_NOT_A_CLOUD_FILE = (NTStatus)0xC000CF07U;
    public static readonly NTStatus STATUS_CLOUD_FILE_NOT_IN_SYNC = (NTStatus)0xC000CF08U;
    public static readonly NTStatus STATUS_CLOUD_FILE_ALREADY_CONNECTED = (NTStatus)0xC000CF09U;
    public static readonly NTStatus STATUS_CLOUD_FILE_NOT_SUPPORTED = (NTStatus)0xC000CF0AU;
    public static readonly NTStatus STATUS_CLOUD_FILE_INVALID_REQUEST = (NTStatus)0xC000CF0BU;
    public static readonly NTStatus STATUS_CLOUD_FILE_READ_ONLY_VOLUME = (NTStatus)0xC000CF0CU;
    public static readonly NTStatus STATUS_CLOUD_FILE_CONNECTED_PROVIDER_ONLY = (NTStatus)0xC000CF0DU;
    public static readonly NTStatus STATUS_CLOUD_FILE_VALIDATION_FAILED = (NTStatus)0xC000CF0EU;
    public static readonly NTStatus STATUS_CLOUD_FILE_AUTHENTICATION_FAILED = (NTStatus)0xC000CF0FU;
    public static readonly NTStatus STATUS_CLOUD_FILE_INSUFFICIENT_RESOURCES = (NTStatus)0xC000CF10U;
    public static readonly NTStatus STATUS_CLOUD_FILE_NETWORK_UNAVAILABLE = (NTStatus)0xC000CF11U;
    public static readonly NTStatus STATUS_CLOUD_FILE_UNSUCCESSFUL = (NTStatus)0xC000CF12U;
    public static readonly NTStatus STATUS_CLOUD_FILE_NOT_UNDER_SYNC_ROOT = (NTStatus)0xC000CF13U;
    public static readonly NTStatus STATUS_CLOUD_FILE_IN_USE = (NTStatus)0xC000CF14U;
    public static readonly NTStatus STATUS_CLOUD_FILE_PINNED = (NTStatus)0xC000CF15U;
    /// <summary>
    /// A user has aborted the request by clicking "Cancel" in File Explorer
    /// </summary>
    public static readonly NTStatus STATUS_CLOUD_FILE_REQUEST_ABORTED = (NTStatus)0xC000CF16U;
    public static readonly NTStatus STATUS_CLOUD_FILE_PROPERTY_CORRUPT = (NTStatus)0xC000CF17U;
    public static readonly NTStatus STATUS_CLOUD_FILE_ACCESS_DENIED = (NTStatus)0xC000CF18U;
    public static readonly NTStatus STATUS_CLOUD_FILE_INCOMPATIBLE_HARDLINKS = (NTStatus)0xC000CF19U;
    public static readonly NTStatus STATUS_CLOUD_FILE_PROPERTY_LOCK_CONFLICT = (NTStatus)0xC000CF1AU;
    public static readonly NTStatus STATUS_CLOUD_FILE_REQUEST_CANCELED = (NTStatus)0xC000CF1BU;
    public static readonly NTStatus STATUS_CLOUD_FILE_PROVIDER_TERMINATED = (NTStatus)0xC000CF1DU;
    public static readonly NTStatus STATUS_NOT_A_CLOUD_SYNC_ROOT = (NTStatus)0xC000CF1EU;
    public static readonly NTStatus STATUS_CLOUD_FILE_REQUEST_TIMEOUT = (NTStatus)0xC000CF1FU;
    public static readonly NTStatus STATUS_CLOUD_FILE_DEHYDRATION_DISALLOWED = (NTStatus)0xC000CF20U;
    public static readonly NTStatus STATUS_CLOUD_FILE_US_MESSAGE_TIMEOUT = (NTStatus)0xC000CF21U;
    /// <summary>
    /// Shares its low word 0xCF00 with STATUS_CLOUD_FILE_SYNC_ROOT_METADATA_CORRUPT but has warning
    /// severity, so comparisons must use the full 32-bit value.
    /// </summary>
    public static readonly NTStatus STATUS_CLOUD_FILE_PROPERTY_BLOB_CHECKSUM_MISMATCH = (NTStatus)0x8000CF00U;
}
