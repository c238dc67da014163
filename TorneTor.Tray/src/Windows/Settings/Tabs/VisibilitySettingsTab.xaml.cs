/*
 * Backs the visibility settings tab, where location visibility across tenants is chosen in a
 * multi-select location browser. The tree is loaded lazily: LoadAsync only creates the
 * cancellation source whose token later loads use, the first TabSelectedAsync loads the visibility
 * state and then the browser, and RefreshAsync reloads only after that first selection. IsEnabled
 * mirrors the activity service and turns off while an operation runs. SaveAsync sends the
 * browser's multi-select state to the hidden location resource and sets CancelClose to keep the
 * window open when saving is blocked or reports failure.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using TorneTor.Resource;
using TorneTor.Resource.Location;
using TorneTor.Service;
using TorneTor.Service.Activity;
using TorneTor.Tray.Windows.Settings.Behaviors;
using CommunityToolkit.Mvvm.ComponentModel;
using log4net;
using TorneTor.Tray.Controls;
using System.Threading;
using Ninject;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;
using TorneTor.Notification;
using TorneTor.Utils;
using TorneTor.Tray.Controls.ViewModel;
using TorneTor.Localization.Features.UI.Settings.Tabs;

namespace TorneTor.Tray.Windows.Settings.Tabs;

public partial class VisibilitySettingsTabViewModel : ObservableObject, ISettingsTabViewModel, ITabRefreshBehavior, ITabSelectedBehavior, ITabNoActiveUserBehavior, ITabDisposableBehavior
{
    public VisibilitySettingsTabViewModel(
        ILocationBrowserViewModel locationBrowser,
        IHiddenLocationResource hiddenLocationResource,
        LocationVisibilityLoader locationVisibilityTreeNodeStateLoader,
        IActivityService activityService,
        IConnectivityTracker connectivityTracker)
    {
        LocationBrowser = locationBrowser;
        _hiddenLocationResource = hiddenLocationResource;
        _locationVisibilityTreeNodeStateLoader = locationVisibilityTreeNodeStateLoader;
        _activityService = activityService;
        _connectivityTracker = connectivityTracker;
        _activityService.OnActivityStatusChanged += OnActivityStatusChanged;
        // The initial value is read here because the handler only updates it on later status
        // changes.
        IsEnabled = !_activityService.HasActiveOperation;
    }

    private readonly IHiddenLocationResource _hiddenLocationResource;
    private readonly LocationVisibilityLoader _locationVisibilityTreeNodeStateLoader;
    /// <summary>
    /// Holds the default non-cancellable token until LoadAsync runs.
    /// </summary>
    private CancellationToken Token { get; set; }
    private readonly IActivityService _activityService;
    private readonly IConnectivityTracker _connectivityTracker;

    [ObservableProperty] private System.Windows.Visibility _tabVisibility;

    [ObservableProperty] private bool _isSaving;

    [ObservableProperty] private string _saveStatusMessage = string.Empty;

    [ObservableProperty] private ILocationBrowserViewModel _locationBrowser;
    
    [ObservableProperty] private bool _isEnabled;

    private static readonly ILog _logger = LogManager.GetLogger(typeof(VisibilitySettingsTabViewModel));
    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Set by the first TabSelectedAsync and never reset, so the tree loads once on selection and
    /// later reloads come only through RefreshAsync.
    /// </summary>
    private bool _wasTabSelected;

    private void OnActivityStatusChanged(ActivityStatus status)
    {
        IsEnabled = !_activityService.HasActiveOperation;
    }
    
    public Task LoadAsync(CancellationToken cToken)
    {
        _cancellationTokenSource = new CancellationTokenSource();
        Token = _cancellationTokenSource.Token;
        return Task.CompletedTask;
    }

    private async Task LoadLocationBrowserAsync(CancellationToken cToken)
    {
        try
        {
            // The state loader has to finish first because the same loader is then passed into the
            // browser settings.
            await _locationVisibilityTreeNodeStateLoader.LoadAsync(cToken);
            
            await LocationBrowser.LoadAsync(
                LocationBrowserSettings.MultiSelectAllTenants(_locationVisibilityTreeNodeStateLoader),
                cToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation is swallowed silently and other failures are only logged, so load
            // errors never reach TabSelectedAsync or RefreshAsync callers.
            _logger.Warn("Failed to load location selection", ex);
        }
    }

    public async Task SaveAsync(SaveEventArgs args, CancellationToken cToken)
    {
        // Without a multi-select browser that has a top level there is no state to apply, so the
        // save ends without blocking close.
        if (!LocationBrowser.IsMultiSelect || !LocationBrowser.HasTopLevel)
        {
            return;
        }

        if (!LocationBrowser.HasChanges)
        {
            return;
        }

        // Both blocking cases, a running operation or no backend connection, show an error toast
        // and set CancelClose so the window stays open with the unsaved choices.
        if (_activityService.HasActiveOperation)
        {
            Notifications.ShowToast?.Invoke(ToastSettings.Error(_activityService.ActiveOperationErrorMessage));
            args.CancelClose = true;
            return;
        }

        if (!_connectivityTracker.IsConnectedToBackend)
        {
            Notifications.ShowToast?.Invoke(ToastSettings.Error(VisibilitySettingsTabMessages.OfflineMessage));
            args.CancelClose = true;
            return;
        }

        var changes = LocationBrowser.GetMultiSelectState();
        try
        {
            // StartNew with LongRunning runs the call on a dedicated thread, so any synchronous
            // work before its first await stays off the caller's thread; Unwrap turns the
            // resulting Task<Task<bool>> into the inner Task<bool>.
            bool success = await Task.Factory.StartNew(() =>
            {
                return _hiddenLocationResource.ApplyVisibilityChangesAsync(changes, cToken);
            }, cToken, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

            // A false result keeps the window open, while the exceptions caught below are only
            // logged and leave CancelClose unchanged.
            if (!success)
            {
                args.CancelClose = true;
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Debug("Saving hidden locations was cancelled");
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to save hidden locations", ex);
        }
    }

    public Task TabSelectedAsync()
    {
        if (_wasTabSelected)
        {
            return Task.CompletedTask;
        }

        _wasTabSelected = true;
        return LoadLocationBrowserAsync(Token);
    }

    public void Dispose()
    {
        // Unsubscribing stops the activity service from calling back into this disposed view model
        // and keeping it referenced.
        _activityService.OnActivityStatusChanged -= OnActivityStatusChanged;
        _cancellationTokenSource.CleanupSource();
        LocationBrowser.Dispose();
    }

    public void SetNoActiveUserView()
    {
        // Only collapses the tab; loaded state and subscriptions are left as they are.
        TabVisibility = System.Windows.Visibility.Collapsed;
    }

    public Task RefreshAsync()
    {
        if (!_wasTabSelected)
        {
            return Task.CompletedTask;
        }

        return LoadLocationBrowserAsync(Token);
    }
}
