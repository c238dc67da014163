/*
 * Notifications are loaded with a dispatcher that the caller passes in.
 */
using System.Windows.Threading;

namespace TorneTor.Tray.Notification
{
    public interface IAppNotifications
    {
        void Load(Dispatcher dispatcher);
    }
}
