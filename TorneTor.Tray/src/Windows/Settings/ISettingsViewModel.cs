/*
 * Settings view model that can refresh its content asynchronously.
 */
using System.Threading.Tasks;

namespace TorneTor.Tray.Windows.Settings
{
    public interface ISettingsViewModel : IViewModel
    {
        Task RefreshAsync();
    }
}
