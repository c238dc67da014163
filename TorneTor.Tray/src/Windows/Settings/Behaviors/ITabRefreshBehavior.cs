/*
 * Tab behavior that refreshes a settings tab asynchronously.
 */
using System.Threading.Tasks;

namespace TorneTor.Tray.Windows.Settings.Behaviors
{
    public interface ITabRefreshBehavior
    {
        Task RefreshAsync();
    }
}
