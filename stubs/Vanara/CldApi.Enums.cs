// Stand-in for Vanara.PInvoke.CldApi (the Cloud Filter API, cfapi.h), which is not served: the
// enumerations the project uses. Every value is the Win32 constant from cfapi.h, because the code
// casts these enums to and from integers and stores some of them. Only the members the project
// names are declared, plus what the stand-in itself hands out or reads: the zero members of the
// callback parameter flags (CldApiHost), CF_CALLBACK_TYPE_NONE (the end of a callback table) and
// CF_PLACEHOLDER_STATE_PLACEHOLDER (CfGetPlaceholderStateFromFindData).

namespace Vanara.PInvoke;

public static partial class CldApi
{
    /// <summary>CF_CALLBACK_TYPE: the kind of callback a registration entry stands for.</summary>
    public enum CF_CALLBACK_TYPE : uint
    {
        /// <summary>
        /// cfapi.h also defines VALIDATE_DATA (1), NOTIFY_DELETE_COMPLETION (10) and
        /// NOTIFY_RENAME_COMPLETION (12). This stub leaves them out, so those integers cast to this
        /// enum have no name.
        /// </summary>
        CF_CALLBACK_TYPE_FETCH_DATA = 0,
        CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2,
        CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS = 3,
        CF_CALLBACK_TYPE_CANCEL_FETCH_PLACEHOLDERS = 4,
        CF_CALLBACK_TYPE_NOTIFY_FILE_OPEN_COMPLETION = 5,
        CF_CALLBACK_TYPE_NOTIFY_FILE_CLOSE_COMPLETION = 6,
        CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE = 7,
        CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE_COMPLETION = 8,
        CF_CALLBACK_TYPE_NOTIFY_DELETE = 9,
        CF_CALLBACK_TYPE_NOTIFY_RENAME = 11,
        /// <summary>Ends a callback table (CF_CALLBACK_REGISTRATION_END).</summary>
        CF_CALLBACK_TYPE_NONE = 0xFFFFFFFF,
    }

    [Flags]
    public enum CF_CALLBACK_CANCEL_FLAGS : uint
    {
        CF_CALLBACK_CANCEL_FLAG_NONE = 0x0,
    }

    [Flags]
    public enum CF_CALLBACK_FETCH_DATA_FLAGS : uint
    {
        CF_CALLBACK_FETCH_DATA_FLAG_NONE = 0x0,
    }

    public enum CF_CALLBACK_DEHYDRATION_REASON : uint
    {
        CF_CALLBACK_DEHYDRATION_REASON_NONE = 0,
    }

    [Flags]
    public enum CF_CALLBACK_FETCH_PLACEHOLDERS_FLAGS : uint
    {
        CF_CALLBACK_FETCH_PLACEHOLDERS_FLAG_NONE = 0x0,
    }

    [Flags]
    public enum CF_CALLBACK_DEHYDRATE_FLAGS : uint
    {
        CF_CALLBACK_DEHYDRATE_FLAG_NONE = 0x0,
    }

    [Flags]
    public enum CF_CALLBACK_DELETE_FLAGS : uint
    {
        CF_CALLBACK_DELETE_FLAG_NONE = 0x0,
    }

    [Flags]
    public enum CF_CALLBACK_RENAME_FLAGS : uint
    {
        CF_CALLBACK_RENAME_FLAG_NONE = 0x0,
        CF_CALLBACK_RENAME_FLAG_SOURCE_IN_SCOPE = 0x2,
        CF_CALLBACK_RENAME_FLAG_TARGET_IN_SCOPE = 0x4,
    }

    [Flags]
    public enum CF_CONNECT_FLAGS : uint
    {
        CF_CONNECT_FLAG_NONE = 0x0,
        CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO = 0x2,
        CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 0x4,
    }

    [Flags]
    public enum CF_CONVERT_FLAGS : uint
    {
        CF_CONVERT_FLAG_NONE = 0x0,
        CF_CONVERT_FLAG_MARK_IN_SYNC = 0x1,
        CF_CONVERT_FLAG_DEHYDRATE = 0x2,
        CF_CONVERT_FLAG_ENABLE_ON_DEMAND_POPULATION = 0x4,
    }

    [Flags]
    public enum CF_CREATE_FLAGS : uint
    {
        CF_CREATE_FLAG_NONE = 0x0,
        CF_CREATE_FLAG_STOP_ON_ERROR = 0x1,
    }

    [Flags]
    public enum CF_DEHYDRATE_FLAGS : uint
    {
        CF_DEHYDRATE_FLAG_NONE = 0x0,
    }

    [Flags]
    public enum CF_HYDRATE_FLAGS : uint
    {
        CF_HYDRATE_FLAG_NONE = 0x0,
    }

    [Flags]
    public enum CF_REVERT_FLAGS : uint
    {
        CF_REVERT_FLAG_NONE = 0x0,
    }

    [Flags]
    public enum CF_SET_IN_SYNC_FLAGS : uint
    {
        CF_SET_IN_SYNC_FLAG_NONE = 0x0,
    }

    [Flags]
    public enum CF_HARDLINK_POLICY : uint
    {
        CF_HARDLINK_POLICY_NONE = 0x0,
        CF_HARDLINK_POLICY_ALLOWED = 0x1,
    }

    /// <summary>CF_HYDRATION_POLICY_PRIMARY (a USHORT in cfapi.h); a single value, not flags.</summary>
    public enum CF_HYDRATION_POLICY_PRIMARY : ushort
    {
        CF_HYDRATION_POLICY_PARTIAL = 0,
        CF_HYDRATION_POLICY_PROGRESSIVE = 1,
        CF_HYDRATION_POLICY_FULL = 2,
        CF_HYDRATION_POLICY_ALWAYS_FULL = 3,
    }

    /// <summary>CF_HYDRATION_POLICY_MODIFIER (a USHORT in cfapi.h).</summary>
    [Flags]
    public enum CF_HYDRATION_POLICY_MODIFIER : ushort
    {
        /// <summary>
        /// cfapi.h also has CF_HYDRATION_POLICY_MODIFIER_NONE (0) and ALLOW_FULL_RESTART_HYDRATION
        /// (0x8), which this stub does not declare.
        /// </summary>
        CF_HYDRATION_POLICY_MODIFIER_VALIDATION_REQUIRED = 0x1,
        CF_HYDRATION_POLICY_MODIFIER_STREAMING_ALLOWED = 0x2,
        CF_HYDRATION_POLICY_MODIFIER_AUTO_DEHYDRATION_ALLOWED = 0x4,
        /// <summary>
        /// Second spelling of <see cref="CF_HYDRATION_POLICY_MODIFIER_AUTO_DEHYDRATION_ALLOWED"/>, same value;
        /// the project's CloudFilterResource names it this way.
        /// </summary>
        CF_HYDRATION_POLICY_AUTO_DEHYDRATION_ALLOWED = CF_HYDRATION_POLICY_MODIFIER_AUTO_DEHYDRATION_ALLOWED,
    }

    [Flags]
    public enum CF_INSYNC_POLICY : uint
    {
        CF_INSYNC_POLICY_TRACK_FILE_CREATION_TIME = 0x1,
        CF_INSYNC_POLICY_TRACK_FILE_READONLY_ATTRIBUTE = 0x2,
        CF_INSYNC_POLICY_TRACK_FILE_HIDDEN_ATTRIBUTE = 0x4,
        CF_INSYNC_POLICY_TRACK_FILE_SYSTEM_ATTRIBUTE = 0x8,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_CREATION_TIME = 0x10,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_READONLY_ATTRIBUTE = 0x20,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_HIDDEN_ATTRIBUTE = 0x40,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_SYSTEM_ATTRIBUTE = 0x80,
        CF_INSYNC_POLICY_TRACK_FILE_LAST_WRITE_TIME = 0x100,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_LAST_WRITE_TIME = 0x200,
        CF_INSYNC_POLICY_PRESERVE_INSYNC_FOR_SYNC_ENGINE = 0x80000000,
    }

    public enum CF_IN_SYNC_STATE : uint
    {
        CF_IN_SYNC_STATE_NOT_IN_SYNC = 0,
        CF_IN_SYNC_STATE_IN_SYNC = 1,
    }

    [Flags]
    public enum CF_OPEN_FILE_FLAGS : uint
    {
        CF_OPEN_FILE_FLAG_EXCLUSIVE = 0x1,
        CF_OPEN_FILE_FLAG_WRITE_ACCESS = 0x2,
        CF_OPEN_FILE_FLAG_DELETE_ACCESS = 0x4,
    }

    [Flags]
    public enum CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS : uint
    {
        CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_NONE = 0x0,
        CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x2,
    }

    public enum CF_OPERATION_TYPE : uint
    {
        CF_OPERATION_TYPE_TRANSFER_DATA = 0,
        CF_OPERATION_TYPE_RESTART_HYDRATION = 3,
        CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS = 4,
        CF_OPERATION_TYPE_ACK_DEHYDRATE = 5,
        CF_OPERATION_TYPE_ACK_DELETE = 6,
        CF_OPERATION_TYPE_ACK_RENAME = 7,
    }

    /// <summary>CF_PIN_STATE: a single value, not flags.</summary>
    public enum CF_PIN_STATE : uint
    {
        CF_PIN_STATE_UNSPECIFIED = 0,
        CF_PIN_STATE_PINNED = 1,
        CF_PIN_STATE_UNPINNED = 2,
        CF_PIN_STATE_EXCLUDED = 3,
        CF_PIN_STATE_INHERIT = 4,
    }

    [Flags]
    public enum CF_PLACEHOLDER_CREATE_FLAGS : uint
    {
        CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x1,
        CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 0x2,
    }

    [Flags]
    public enum CF_PLACEHOLDER_STATE : uint
    {
        CF_PLACEHOLDER_STATE_NO_STATES = 0x0,
        CF_PLACEHOLDER_STATE_PLACEHOLDER = 0x1,
        CF_PLACEHOLDER_STATE_SYNC_ROOT = 0x2,
        CF_PLACEHOLDER_STATE_ESSENTIAL_PROP_PRESENT = 0x4,
        CF_PLACEHOLDER_STATE_IN_SYNC = 0x8,
        CF_PLACEHOLDER_STATE_PARTIAL = 0x10,
        CF_PLACEHOLDER_STATE_PARTIALLY_ON_DISK = 0x20,
        CF_PLACEHOLDER_STATE_INVALID = 0xFFFFFFFF,
    }

    /// <summary>CF_POPULATION_POLICY_PRIMARY (a USHORT in cfapi.h).</summary>
    public enum CF_POPULATION_POLICY_PRIMARY : ushort
    {
        /// <summary>
        /// cfapi.h also defines CF_POPULATION_POLICY_PARTIAL as 0. Without it here, a default value
        /// of this enum matches no named member.
        /// </summary>
        CF_POPULATION_POLICY_FULL = 2,
        CF_POPULATION_POLICY_ALWAYS_FULL = 3,
    }

    /// <summary>CF_POPULATION_POLICY_MODIFIER (a USHORT in cfapi.h).</summary>
    /// <remarks>The project only assigns <c>default</c>.</remarks>
    [Flags]
    public enum CF_POPULATION_POLICY_MODIFIER : ushort
    {
    }

    [Flags]
    public enum CF_REGISTER_FLAGS : uint
    {
        CF_REGISTER_FLAG_UPDATE = 0x1,
        CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT = 0x2,
        CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT = 0x4,
    }

    [Flags]
    public enum CF_SET_PIN_FLAGS : uint
    {
        CF_SET_PIN_FLAG_NONE = 0x0,
        CF_SET_PIN_FLAG_RECURSE = 0x1,
        CF_SET_PIN_FLAG_RECURSE_ONLY = 0x2,
        CF_SET_PIN_FLAG_RECURSE_STOP_ON_ERROR = 0x4,
    }

    /// <summary>CF_SYNC_PROVIDER_STATUS: the status a connected provider reports to the shell.</summary>
    [Flags]
    public enum CF_SYNC_PROVIDER_STATUS : uint
    {
        /// <summary>
        /// cfapi.h also defines POPULATE_METADATA (0x4), POPULATE_CONTENT (0x8), SYNC_INCREMENTAL
        /// (0x10), SYNC_FULL (0x20) and TERMINATED (0xC0000001), which this stub omits.
        /// </summary>
        CF_PROVIDER_STATUS_DISCONNECTED = 0x0,
        CF_PROVIDER_STATUS_IDLE = 0x1,
        CF_PROVIDER_STATUS_POPULATE_NAMESPACE = 0x2,
        CF_PROVIDER_STATUS_CONNECTIVITY_LOST = 0x40,
        CF_PROVIDER_STATUS_CLEAR_FLAGS = 0x80000000,
        CF_PROVIDER_STATUS_ERROR = 0xC0000002,
    }

    public enum CF_SYNC_ROOT_INFO_CLASS : uint
    {
        CF_SYNC_ROOT_INFO_BASIC = 0,
    }

    [Flags]
    public enum CF_UPDATE_FLAGS : uint
    {
        /// <summary>
        /// cfapi.h also has VERIFY_IN_SYNC (0x1) and MARK_IN_SYNC (0x2), which are not declared
        /// here.
        /// </summary>
        CF_UPDATE_FLAG_NONE = 0x0,
        CF_UPDATE_FLAG_DEHYDRATE = 0x4,
        CF_UPDATE_FLAG_ENABLE_ON_DEMAND_POPULATION = 0x8,
        CF_UPDATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x10,
        CF_UPDATE_FLAG_REMOVE_FILE_IDENTITY = 0x20,
    }
}
