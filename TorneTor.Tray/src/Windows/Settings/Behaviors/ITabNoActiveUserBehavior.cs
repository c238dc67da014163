/*
 * Tab behavior that switches a settings tab to its view for when there is no active user.
 */
namespace TorneTor.Tray.Windows.Settings.Behaviors
{
    public interface ITabNoActiveUserBehavior
    {
        void SetNoActiveUserView();
    }
}
