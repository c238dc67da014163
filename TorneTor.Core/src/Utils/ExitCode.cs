/*
 * Process exit codes numbered 0 to 8; GRACEFUL_EXIT implicitly takes 0.
 */
namespace TorneTor.Utils;

// ExitCodes from https://msdn.microsoft.com/de-de/library/windows/desktop/ms681388
// WinError from https://msdn.microsoft.com/de-de/library/cc231198.aspx
public enum ExitCode
{
    GRACEFUL_EXIT,

    /// <summary>
    /// ERROR_INVALID_FUNCTION
    /// </summary>
    ERROR_INVALID_FUNCTION = 1,

    ERROR_ALREADY_RUNNING = 2,

    ERROR_MOUNT_FAILED = 3,

    ERROR_DATA_PATH_NOT_FOUND = 4,

    /// <summary>
    /// No explicit value, so this member is 5, one more than ERROR_DATA_PATH_NOT_FOUND = 4.
    /// </summary>
    ERROR_FORCED_UPDATE_DECLINED,

    ERROR_INVALID_DATABASE_FORMAT = 6,

    ERROR_UNEXPECTED_SHUTDOWN = 7,

    ERROR_SYNC_ROOT_REGISTRATION_FAILED = 8,
}
