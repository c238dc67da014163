namespace TorneTor.Resource.Integrity;

/// <summary>
/// This takes a path to the db file, not an open persistence, so the implementation works on the
/// file itself.
/// </summary>
public interface IPersistenceIntegrityResource
{
    /// <summary>
    /// Ensures that only user-one-data that is consistent with user one is stored in db and possibly reverts the current db to a
    /// redundant backup db if it contains other user's consistent data.
    /// </summary>
    /// <param name="dbFile">path to the db file</param>
    /// <param name="cToken">cancellation token</param>
    Task EnsureUserDataIntegrity(string dbFile, CancellationToken cToken);
}
