/*
 * A disposable view model for a sync event list. It exposes a status label and image, loads
 * thumbnails, and has hooks for when the view is activated or deactivated.
 */
using System;
using System.Threading.Tasks;

namespace TorneTor.Tray.Windows.Main
{
    public interface ISyncEventListViewModel : IDisposable
    {
        string SyncStatusLabel { get; }
        object SyncStatusImageSource { get; }
        Task LoadThumbnails();
        Task OnViewActivatedAsync();
        void OnViewDeactivated();
    }
}
