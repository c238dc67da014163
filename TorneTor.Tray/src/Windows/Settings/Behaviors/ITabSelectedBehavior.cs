/*
 * Internal tab behavior with an asynchronous handler for a settings tab being selected.
 */
using System.Threading.Tasks;

namespace TorneTor.Tray.Windows.Settings.Behaviors
{
    internal interface ITabSelectedBehavior
    {
        Task TabSelectedAsync();
    }
}
