/*
 * Activation makes a fresh cancellation source, subscribes to status changes and applies the
 * current status at once. It then rebuilds the rows from the tracker's snapshot and awaits all
 * thumbnail loads together. Deactivation unsubscribes and hands the source to CleanupSource. The
 * list owns its rows: each is disposed before every rebuild and on Dispose, and each row's menu
 * resource and thumbnail are resolved from the Ninject container.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Resources;
using TorneTor.Service.Activity;
using TorneTor.Tray.Controls;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using Ninject.Syntax;

namespace TorneTor.Tray.Windows.Main
{
    /// <summary>
    /// The main window's list of recent sync events and the sync status above it. The list is
    /// filled from the tracker each time the window is activated.
    /// </summary>
    public sealed partial class SyncEventListViewModel : ObservableObject, ISyncEventListViewModel
    {
        private readonly ISyncEventTracker _syncEventTracker;
        private readonly IActivityService _activityService;
        private readonly IResolutionRoot _resolutionRoot;
        /// <summary>
        /// Created here as well, so LoadThumbnails has a token before the first activation.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new();

        [ObservableProperty]
        private string _syncStatusLabel;

        [ObservableProperty]
        private object _syncStatusImageSource;

        [ObservableProperty]
        private bool _hasNoEvents = true;

        public ObservableCollection<SyncEventItemViewModel> SyncEvents { get; } = [];

        public string NoActivityText => Messages.MainWindowEventListNoActivity;

        public SyncEventListViewModel(ISyncEventTracker syncEventTracker, IActivityService activityService, IResolutionRoot resolutionRoot)
        {
            _syncEventTracker = syncEventTracker;
            _activityService = activityService;
            _resolutionRoot = resolutionRoot;
        }

        public async Task OnViewActivatedAsync()
        {
            // Replaced on each activation because deactivation gives the previous source to
            // CleanupSource.
            _cancellationTokenSource = new CancellationTokenSource();
            _activityService.OnActivityStatusChanged += OnActivityStatusChanged;
            // Subscribing before reading the current status means a change between the two steps
            // is still delivered, and the direct call fills the label and icon without waiting for
            // a change.
            OnActivityStatusChanged(_activityService.ActivityStatus);

            LoadEvents();
            // Runs after LoadEvents so every new row is included; all loads start together.
            await LoadThumbnails();
        }

        public void OnViewDeactivated()
        {
            _activityService.OnActivityStatusChanged -= OnActivityStatusChanged;
            _cancellationTokenSource.CleanupSource();
        }

        public Task LoadThumbnails()
        {
            // Read once, so all loads share the source current at this call.
            var token = _cancellationTokenSource.Token;
            return Task.WhenAll(SyncEvents.Select(o => o.LoadThumbnailAsync(token)));
        }

        private void LoadEvents()
        {
            ClearEvents();

            var now = DateTime.UtcNow;
            // TrackedEvents is a copy from the tracker, newest first with one event per entry, so
            // new events do not disturb this loop.
            foreach (var syncEvent in _syncEventTracker.TrackedEvents)
            {
                // Each row gets its own menu resource, because a resource acts on the entry it built
                // its last menu for.
                var thumbnail = syncEvent.RegistryEntry.FileType == RegistryType.Document
                    ? _resolutionRoot.SafeGet<IDocumentThumbnailViewModel>()
                    : null;
                // Non-documents pass a null thumbnail; the row takes the thumbnail over and
                // disposes it.
                SyncEvents.Add(new SyncEventItemViewModel(syncEvent, _resolutionRoot.SafeGet<IRegistryEntryContextMenuResource>(), thumbnail, now));
            }

            HasNoEvents = SyncEvents.Count == 0;
        }

        private void ClearEvents()
        {
            // Each row is disposed before the collection is cleared, releasing its thumbnail.
            foreach (var item in SyncEvents)
            {
                item.Dispose();
            }
            SyncEvents.Clear();
        }

        /// <summary>
        /// The status may change on any thread; the bound properties are set on the UI thread.
        /// </summary>
        private void OnActivityStatusChanged(ActivityStatus status)
        {
            // Invoke is synchronous: a background caller waits until both properties are set, and
            // a call already on the UI thread, as from activation, runs inline.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                SyncStatusLabel = GetStatusLabel(status);
                // BitmapFrame.Create decodes the asset stream into an image source for the
                // binding.
                SyncStatusImageSource = BitmapFrame.Create(GetStatusIcon(status));
            });
        }

        private static string GetStatusLabel(ActivityStatus status)
        {
            // Any status not listed here reads as up to date.
            return status switch
            {
                ActivityStatus.SYNCING => Messages.Syncing,
                ActivityStatus.WARNING => Messages.MainWindowStatusWarn,
                ActivityStatus.ERROR => Messages.MainWindowStatusError,
                ActivityStatus.OFFLINE => Messages.MainWindowStatusOffline,
                ActivityStatus.INITIAL_SYNC => Messages.MainWindowStatusInitialSync,
                ActivityStatus.REGISTERING_SYNC_ROOT => Messages.MainWindowLoadingWaitingForRegistration,
                _ => Messages.UpToDate
            };
        }

        /// <summary>
        /// The same icons as the tray icon shows for the status.
        /// </summary>
        private static System.IO.Stream GetStatusIcon(ActivityStatus status)
        {
            // PAUSED shares the syncing icon; statuses not listed, such as REGISTERING_SYNC_ROOT,
            // show the neutral one.
            return status switch
            {
                ActivityStatus.SYNCING or ActivityStatus.INITIAL_SYNC or ActivityStatus.PAUSED => Assets.menu_sync_status_syncing,
                ActivityStatus.WARNING => Assets.menu_sync_status_warn,
                ActivityStatus.ERROR => Assets.menu_sync_status_error,
                ActivityStatus.OFFLINE => Assets.menu_sync_status_offline,
                ActivityStatus.NOT_LOGGED_IN => Assets.menu_sync_status_not_logged_in,
                _ => Assets.menu_sync_status_neutral
            };
        }

        public void Dispose()
        {
            // Unsubscribes and releases the token source first, then disposes the rows.
            OnViewDeactivated();
            ClearEvents();
        }
    }
}
