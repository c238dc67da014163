using System;
using System.Threading.Tasks;
using TorneTor.Resources;
using TorneTor.Tray.ViewEventReceivers;
using TorneTor.Tray.ViewModelBehavior;

namespace TorneTor.Tray.Windows.Main
{
    /// <summary>
    /// Opened from the tray icon like a flyout: it shows the sync status and the recent events and
    /// closes again when it loses the focus.
    /// </summary>
    public sealed class MainWindowViewModel : IMainWindowViewModel, IShowableViewBehavior, IForegroundViewBehavior, ICloseableViewBehavior, IViewDeactivatedEventReceiver
    {
        public string Title => Assets.ApplicationName;

        public ISyncEventListViewModel SyncEventList { get; }

        public event Action RequestShow;
        public event Action RequestForegroundWindow;
        public event Action RequestClose;

        public MainWindowViewModel(ISyncEventListViewModel syncEventList)
        {
            SyncEventList = syncEventList;
        }

        public Task ShowAsync()
        {
            RequestShow?.Invoke();
            RequestForegroundWindow?.Invoke();
            return SyncEventList.OnViewActivatedAsync();
        }

        public void OnViewDeactivated(EventArgs args)
        {
            SyncEventList.OnViewDeactivated();
            Close();
        }

        public void Close()
        {
            RequestClose?.Invoke();
        }

        public void Dispose()
        {
            SyncEventList.Dispose();
        }
    }
}
