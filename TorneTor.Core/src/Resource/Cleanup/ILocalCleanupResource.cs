/*
 * Declares synchronous cleanup calls; both enqueue variants take a tenantLevelOnly flag, and one
 * of them runs in the background.
 */
using System.Threading;

namespace TorneTor.Resource.Cleanup;

public interface ILocalCleanupResource
{
    void EnqueueObsoleteFoldersForDeletion(bool tenantLevelOnly, CancellationToken cToken);

    void EnqueueObsoleteFoldersForDeletionInBackground(bool tenantLevelOnly, CancellationToken cToken);
    void CleanupObsoleteTenantDirectories(CancellationToken cToken);
}
