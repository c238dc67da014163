/*
 * Tracks visible views through register and unregister calls, checks visibility by view type, and
 * loads the notification receivers.
 */
namespace TorneTor.Tray.Windows
{
    public interface IWindowManager
    {
        bool IsWindowVisible<T>() where T : IView;

        void LoadShowNotificationReceivers();

        void RegisterVisible(View window);

        void UnregisterVisible(View window);
    }
}
