/*
 * Tries to create a new app mutex, reporting success as a bool, and releases it.
 */
namespace TorneTor.Tray.Resource
{
    public interface IAppMutexResource
    {
        bool TryCreateNew();

        void Release();
    }
}
