/*
 * Background service whose automatic locking can be paused for one path.
 */
namespace TorneTor.Service
{
    public interface IAutoLockService : IBackgroundService
    {
        void PauseAutoLockOnPath(string path);
    }
}
