namespace TorneTor.Resource.Revert;

/// <summary>
/// Error codes a revert is told about, which decide the conflict flags it clears. Values are
/// the Windows cloud-file error codes of the same names.
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// ERROR_CLOUD_FILE_NOT_IN_SYNC.
    /// </summary>
    public const int ERROR_CF_NOT_IN_SYNC = 377;

    /// <summary>
    /// ERROR_CLOUD_FILE_INVALID_REQUEST.
    /// </summary>
    public const int ERROR_CLOUD_FILE_INVALID_REQUEST = 380;
}
