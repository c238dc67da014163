/*
 * Tracks whether the backend is reachable, starting from connected. SetDisconnected records a
 * loss, and only on the connected-to-disconnected transition does it show a warning toast, notify
 * OnConnectivityChanged subscribers with false and start a periodic timer. Each timer tick stops
 * the timer and tests the connection, restarting the timer on failure. On success the tick flips
 * the state back, notifies subscribers with true and clears the toast, leaving the timer stopped
 * until the next loss. The lock guards the state comparison and swap, so one caller wins each
 * transition.
 */
using log4net;
using TorneTor.Resources;
using TorneTor.Resource.Settings;
using TorneTor.Config;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;

namespace TorneTor.Service;

public sealed class ConnectivityTracker : IConnectivityTracker, IAsyncDisposable
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(ConnectivityTracker));
    private readonly Lock _lockObject = new();
    private readonly ITestConnectionResource _testConnectionResource;
    private readonly CancellationTokenSource _subscriberNotificationTokenSource = new();

    private readonly Timer _timer;
    private bool _isConnectedToBackend = true;
    private bool _disposed;
    private readonly TimeSpan _connectivityCheckInterval = Constants.ConnectivityCheckInterval;
    private const string TAG_CONNECTION_NOTIFICATION ="connection_state_notif";

    public ConnectivityTracker(ITestConnectionResource testConnectionResource)
    {
        _testConnectionResource = testConnectionResource;
        // Timer(callback) starts disabled; nothing fires until StartConnectivityCheckTimer sets
        // the interval.
        _timer = new Timer(CheckConnectivityAsync);
    }

    public bool IsConnectedToBackend => _isConnectedToBackend;
    public event Func<bool, CancellationToken, Task>? OnConnectivityChanged;

    /// <summary>
    /// Returns true only when the value actually changed. For example, two SetDisconnected calls in
    /// a row get true then false, so the second call does nothing.
    /// </summary>
    private bool UpdateConnectionStatus(bool isConnectedToBackend)
    {
        using (_lockObject.EnterScope())
        {
            if (_isConnectedToBackend != isConnectedToBackend)
            {
                _isConnectedToBackend = isConnectedToBackend;
                return true;
            }
            return false;
        }
    }

    private void StartConnectivityCheckTimer()
    {
        _timer.Change(_connectivityCheckInterval, _connectivityCheckInterval);
    }

    private void PauseConnectivityCheckTimer()
    {
        _timer.Change(Timeout.Infinite, Timeout.Infinite); // Disable timer
    }

    /// <summary>
    /// This is async void because Timer takes a void callback. The outer catch keeps any exception
    /// from escaping, where it would be rethrown on the thread pool and end the process.
    /// </summary>
    private async void CheckConnectivityAsync(object? state)
    {
        try
        {
            if (_disposed)
            {
                return;
            }

            // Stopping the timer first keeps a slow connection test from overlapping the next
            // tick.
            PauseConnectivityCheckTimer();

            bool isConnectedToBackend;
            try
            {
                isConnectedToBackend = await _testConnectionResource.TestConnectionWithCurrentSettingsAsync();
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to test connection", ex);
                isConnectedToBackend = false;
            }
            if (!isConnectedToBackend)
            {
                StartConnectivityCheckTimer();
                return;
            }

            // When the state was already connected, no notification or toast clearing is repeated.
            if (!UpdateConnectionStatus(true))
            {
                return;
            }

            _logger.Debug("We are back online! Notifying subscribers...");
            await TryNotifySubscribersAsync(isConnected: true);
            Notifications.ClearToast?.Invoke(TAG_CONNECTION_NOTIFICATION, "WARNING");
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to check connection status", ex);
        }
    }

    public void SetDisconnected()
    {
        if (_disposed)
        {
            return;
        }

        if (!UpdateConnectionStatus(false))
        {
            return;
        }

        // Handling runs on a separate long-running task, so the caller reporting the failure is
        // not held up by the toast and subscriber callbacks.
        Task.Factory.StartNew(ProcessConnectionLossAsync, TaskCreationOptions.LongRunning);
    }

    private async Task ProcessConnectionLossAsync()
    {
        try
        {
            _logger.Debug("We have lost connection to the backend! Notifying subscribers...");
            Notifications.ShowToast?.Invoke(
                ToastSettings.Warn(Messages.FailedToConnectTryAgain, TAG_CONNECTION_NOTIFICATION, expiresOnReboot: true));
            await TryNotifySubscribersAsync(false);
            StartConnectivityCheckTimer();
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to handle disconnect", ex);
        }
    }

    private async Task TryNotifySubscribersAsync(bool isConnected)
    {
        try
        {
            if (OnConnectivityChanged != null)
            {
                // Subscribers get the tracker's own token, which DisposeAsync cancels; a
                // subscriber exception is logged and swallowed.
                await OnConnectivityChanged.InvokeAllAsync(isConnected, _subscriberNotificationTokenSource.Token);
            }
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to notify subscribers about connectivity change", ex);
        }
    }

    public void ThrowIfNotConnected()
    {
        if (!IsConnectedToBackend)
        {
            throw new NotConnectedException("Not connected to backend");
        }
    }

    private async ValueTask DestroyTimerAsync()
    {
        if (_timer != null)
        {
            await _timer.DisposeAsync();
        }
    }

    public ValueTask DisposeAsync()
    {
        // Setting the flag first makes ticks or SetDisconnected calls that check it afterwards
        // return early.
        _disposed = true;

        // Cancel and clean up the notification token source
        _subscriberNotificationTokenSource.CleanupSource();

        return DestroyTimerAsync();
    }
}
