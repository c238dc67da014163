/*
 * Debug window view model that is shown asynchronously for a given placeholder path.
 */
using System.Threading.Tasks;

namespace TorneTor.Tray.Windows.Debug
{
    public interface IPlaceholderDebugWindowViewModel : IViewModel
    {
        Task ShowAsync(string placeholderPath);
    }
}
