/*
 * Settings tab view model with cancellable asynchronous load and save, where save also receives
 * event arguments.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Tray.Windows.Settings.Tabs
{
    public interface ISettingsTabViewModel
    {
        Task LoadAsync(CancellationToken cToken);

        Task SaveAsync(SaveEventArgs args, CancellationToken cToken);
    }
}
