using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Documents;

/// <summary>
/// OK is the only success value. The FAILED_ values let callers tell a connection failure apart
/// from a permission refusal.
/// </summary>
public enum LockResult
{
    OK,
    FAILED,
    FAILED_CONNECTION,
    FAILED_PERMISSIONS
}

/// <summary>
/// Unlike LockResult, there is no permission failure value, so an unlock can only succeed, fail or
/// fail on the connection.
/// </summary>
public enum UnlockResult
{
    OK,
    FAILED,
    FAILED_CONNECTION
}

public interface ILockResource
{
    /// <summary>
    /// Tries to lock the document.
    /// </summary>
    /// <param name="entry">Entry to lock</param>
    /// <returns>LockResult</returns>
    /// <exception cref="ForbiddenRequestException">When permission to lock was denied.</exception>
    Task<LockResult> LockAsync(RegistryEntry entry, CancellationToken cToken);

    /// <summary>
    /// Automatically locks the given document, either by calling the lock route or creating the locking markup file.
    /// </summary>
    /// <exception cref="ForbiddenRequestException">When lock permission was denied.</exception>
    Task<LockResult> LockAutoAsync(RegistryEntry entry, CancellationToken cToken);

    /// <summary>
    /// Tries to unlock the document.
    /// </summary>
    /// <param name="entry">Entry to unlock</param>
    /// <returns>UnlockResult</returns>
    Task<UnlockResult> UnlockAsync(RegistryEntry entry, CancellationToken cToken);

    /// <summary>
    /// Returns a bool instead of a result enum, so it gives no reason when the remote and local
    /// lock states differ.
    /// </summary>
    Task<bool> IsRemoteDocumentLockStateMatchingEntryAsync(RegistryEntry entry, CancellationToken cToken);
}
