/*
 * Background service that accepts paths to be cleaned up.
 */
namespace TorneTor.Service.Cleanup
{
    public interface ILocalCleanupService : IBackgroundService
    {
        void EnqueueCleanup(string pathToCleanUp);
    }
}
