/*
 * Runs a subclass's DoWorkAsync over and over on one background task, waiting a fixed polling
 * interval between cycles unless the returned context asks for an immediate rerun. Starting
 * creates a fresh cancellation source and launches Run. Stopping cancels that source and then
 * polls _isRunning until the loop exits, the timeout passes or the caller's token fires. Pauses
 * are counted: each RequestPause adds one and each ResumeService removes one, and the loop only
 * sees a pause when TestShouldPause turns a positive count into _isPaused. Waits are split into
 * short probes, and cancelling a separate sleep source cuts them short, which is how RequestRun
 * and resuming wake the loop early.
 */
using System.Runtime.CompilerServices;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Utils;
using log4net;
using Microsoft.Data.Sqlite;

namespace TorneTor.Service;

public abstract class PollingBackgroundService : IBackgroundService
{
    private readonly ILog          _logger          = LogManager.GetLogger(typeof(PollingBackgroundService));
    /// <summary>
    /// Upper bound for how long a stop waits for the loop to exit; after it passes, the stop
    /// returns even if the loop is still running.
    /// </summary>
    private          TimeSpan      _shutdownTimeout = TimeSpan.FromSeconds(10);
    protected        bool          LogPerformance { get; init; } = true;
    /// <summary>
    /// Step of every wait loop here: sleeps, pause waits and stop waits recheck their conditions
    /// this often, so a one-second polling interval is about 67 probes.
    /// </summary>
    private const    int           PROBE_INTERVAL_MS = 15;

    private CancellationTokenSource  _cancellationTokenSource;
    /// <summary>
    /// Cancelled to end a polling sleep early, then reset or replaced after each sleep so the next
    /// sleep can use it. Guarded by _sleepCancellationTokenSourceLock and set to null on dispose.
    /// </summary>
    private CancellationTokenSource? _sleepCancellationTokenSource = new();

    protected volatile bool _isPaused;
    /// <summary>
    /// Number of outstanding pause requests; the service resumes only when it falls back to zero,
    /// so two RequestPause calls need two ResumeService calls.
    /// </summary>
    private volatile   int  _pauseRequests;

    /// <summary>
    /// Together with _pauseForTimeSpan this describes a timed pause: TestShouldPause ends it once
    /// the time since _pausedTime reaches the span.
    /// </summary>
    private DateTime       _pausedTime;
    protected TimeSpan?    _pauseForTimeSpan;
    private readonly TimeSpan _pollingInterval;

    protected readonly IUncaughtExceptionResource _uncaughtExceptionResource;
    protected          bool                       _isSleeping;

    private BackgroundServiceContext _runningServiceContext;
    private bool                     _disposed;
    private bool                     _isRunning;

    private readonly Lock _immediateRunLock              = new();
    private readonly Lock _sleepCancellationTokenSourceLock = new();
    private readonly Lock _pauseRequestsValidationLock   = new();

    /// <summary>
    /// Non-null only while a RequestRunAndWaitCompleted caller is waiting; the loop sets it after
    /// the cycle in which it first saw it.
    /// </summary>
    private ManualResetEventSlim? _immediateRunCycleCompletionHandle;

    public bool IsPaused => _isPaused;

    /// <summary>
    /// True from start until the loop exits, but false as soon as a stop has been requested.
    /// </summary>
    public bool IsActive
    {
        get
        {
            if (!_isRunning)
                return false;

            return !_cancellationTokenSource?.IsCancellationRequested ?? false;
        }
    }

    protected PollingBackgroundService(IUncaughtExceptionResource uncaughtExceptionResource, TimeSpan pollingInterval)
    {
        if (pollingInterval <= TimeSpan.Zero)
            throw new ArgumentException("The polling interval has to be positive. A zero interval would spin the service loop without any delay.", nameof(pollingInterval));

        _uncaughtExceptionResource = uncaughtExceptionResource;
        _pollingInterval = pollingInterval;
    }

    public virtual Task InitializeAsync(CancellationToken cToken) => Task.CompletedTask;

    public void StartService()
    {
        // A second start on an active service does nothing, so one token source drives at most one
        // loop.
        if (IsActive)
            return;

        DateTime startUtc = DateTime.UtcNow;
        DoStart();
        _logger.DebugFormat("Started '{0}' in {1}ms.", GetType().Name, DateTime.UtcNow.Subtract(startUtc).TotalMilliseconds);
    }

    private void DoStart()
    {
        _cancellationTokenSource = new CancellationTokenSource();
        _isRunning = true;
        // The returned task is not kept, so the loop reports that it ended only through
        // _isRunning; the loop watches its own token rather than a start token.
        Task.Factory.StartNew(Run, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private async Task Run()
    {
        _logger.Debug($"Starting execution of '{GetType().Name}' from managed thread {Environment.CurrentManagedThreadId}");

        // The token source is created in DoStart, before this task runs. The loop keeps its own
        // reference to it, so a later start cannot replace the source this loop observes.
        CancellationTokenSource cancellationTokenSource = _cancellationTokenSource;
        while (!_disposed &&! cancellationTokenSource.IsCancellationRequested)
        {
            // Takes up pending pause requests and ends an expired timed pause before this cycle
            // decides whether to work.
            TestShouldPause();

            DateTime startOfTask = DateTime.UtcNow;
            bool hasImmediateRunRequest;
            // Sampled before the work, so only a request already pending when the cycle starts is
            // signalled in the finally; a request that arrives mid-cycle is signalled after the
            // next full cycle.
            using (_immediateRunLock.EnterScope())
                hasImmediateRunRequest = _immediateRunCycleCompletionHandle != null;
            try
            {
                // While paused the work is skipped and the context from the last cycle is kept.
                if (!_isPaused)
                    _runningServiceContext = await DoWorkAsync(cancellationTokenSource.Token);
            }
            catch (SqliteException) when (cancellationTokenSource.IsCancellationRequested)
            {
                // A SqliteException or a cancellation raised after a stop was requested is treated
                // as shutdown and ends the loop without logging.
                break;
            }
            catch (OperationCanceledException e) when (cancellationTokenSource.IsCancellationRequested)
            {
                break;
            }
            catch (OperationCanceledException e)
            {
                // A cancellation with no stop request is logged, and the loop goes on with the
                // default context.
                _logger.Warn($"Caught unexpected {nameof(OperationCanceledException)} in \"{GetType().Name}\". The service was not requested to stop. Continuing.", e);
                _runningServiceContext = BackgroundServiceContext.Default;
            }
            catch (Exception e)
            {
                // The resource sets the severity: CRITICAL ends the loop for good, and any other
                // level falls back to the default context and continues.
                ErrorLevel level = await _uncaughtExceptionResource.HandleExceptionAsync(e, cancellationTokenSource.Token);
                LogServiceException(level, e);
                if (level == ErrorLevel.CRITICAL)
                    break;
                _runningServiceContext = BackgroundServiceContext.Default;
            }
            finally
            {
                if (LogPerformance)
                    PerformanceLogUtils.LogDurationIfNeeded(GetType(), startOfTask);

                // Wakes the waiting RequestRunAndWaitCompleted caller; the null check under the
                // lock covers the handle having been cleared by that caller or by Dispose in the
                // meantime.
                if (hasImmediateRunRequest)
                {
                    using (_immediateRunLock.EnterScope())
                        _immediateRunCycleCompletionHandle?.Set();
                }
            }

            // A context with RerunImmediately skips the sleep, but the pause wait below still
            // applies.
            if (!_runningServiceContext.RerunImmediately)
                await WaitPollingIntervalAsync();
            if (_isPaused)
                await WaitPausedAsync();
        }

        // Reaching this point without disposal or a stop request can only follow a CRITICAL error,
        // so it is logged as fatal.
        if (!_disposed && !(cancellationTokenSource?.IsCancellationRequested ?? true))
        {
            _logger.Fatal($"Unexpected termination of service " + GetType().Name);
            _logger.Debug(Environment.StackTrace);
        }

        // Only a loop whose source is still the current one clears _isRunning, so a loop that ends
        // after a newer start does not mark the newer loop as stopped.
        if (_disposed || ReferenceEquals(_cancellationTokenSource, cancellationTokenSource))
            _isRunning = false;
    }

    private void LogServiceException(ErrorLevel errorLevel, Exception e)
    {
        switch (errorLevel)
        {
            case ErrorLevel.HANDLED:
            {
                // HANDLED errors are not logged at all.
                break;
            }
            case ErrorLevel.WARN:
            {
                _logger.Warn($"Error while running background service \"{GetType().Name}\" ({e.GetType().Name}): {e.Message}");
                _logger.Debug(e.StackTrace);
                break;
            }
            case ErrorLevel.ERROR:
            {
                _logger.Error($"Error while running background service \"{GetType().Name}\"", e);
                break;
            }
            case ErrorLevel.CRITICAL:
            {
                _logger.Fatal($"Critical error while running background service \"{GetType().Name}\"", e);
                break;
            }
        }
    }

    private async Task WaitPollingIntervalAsync()
    {
        if (_sleepCancellationTokenSource == null || _disposed)
            return;

        try
        {
            DateTime startSleepTime = DateTime.UtcNow;
            // Ends early when the sleep source is cancelled, the service becomes paused or it is
            // disposed; a cancelled delay surfaces as the TaskCanceledException caught below.
            while (!(_sleepCancellationTokenSource?.IsCancellationRequested ?? true) && DateTime.UtcNow - startSleepTime < _pollingInterval && !_isPaused)
            {
                if (_disposed)
                    return;

                _isSleeping = true;

                // Checking here lets a pause request take effect mid-sleep, because the resulting
                // _isPaused ends this loop.
                TestShouldPause();
                await Task.Delay(PROBE_INTERVAL_MS, _sleepCancellationTokenSource.Token);
            }
        }
        catch (TaskCanceledException)
        {
            // Expected exception
        }
        catch (Exception e)
        {
            _logger.Error("Error while waiting in background service", e);
        }

        TryResetSleepCancellationTokenSource();
        _isSleeping = false;
    }

    /// <summary>
    /// Holds the loop while paused, probing until a resume or an expired timed pause clears
    /// _isPaused; a stop request cancels the delay and ends the wait.
    /// </summary>
    private async Task WaitPausedAsync()
    {
        if (_cancellationTokenSource == null || _disposed)
            return;

        try
        {
            while (!(_cancellationTokenSource?.IsCancellationRequested ?? true) && _isPaused)
            {
                if (_disposed)
                    break;

                TestShouldPause();
                await Task.Delay(PROBE_INTERVAL_MS, _cancellationTokenSource.Token);
            }
        }
        catch (TaskCanceledException)
        {
            // Expected exception
        }
        catch (Exception e)
        {
            _logger.Error("Error while pause waiting in background service", e);
        }
    }

    public async Task PauseAndWaitPausedAsync(CancellationToken cToken)
    {
        if (_disposed || !IsActive)
            return;

        if (_immediateRunCycleCompletionHandle != null)
            throw new InvalidOperationException("Cannot pause a service with an ongoing immediate run");

        // The count goes up before the check, so even a service that is already paused takes one
        // more pause request, which needs its own resume.
        RequestPause();

        if (IsPaused)
        {
            _logger.Debug($"{GetType().Name} service already paused");
            return;
        }

        _logger.Debug($"Awaiting pause of '{GetType().Name}' from managed thread {Environment.CurrentManagedThreadId}");
        var waitForPauseCompletionSource = new TaskCompletionSource();
        // Polls on another task until the loop reports paused; if the loop stops first the wait
        // still completes normally, and a cancelled cToken makes the awaited task throw instead.
        Task _ = Task.Run(async () =>
        {
            while (!_isPaused && _isRunning)
            {
                if (cToken.IsCancellationRequested)
                {
                    waitForPauseCompletionSource.TrySetCanceled();
                    break;
                }

                await Task.Delay(PROBE_INTERVAL_MS);
            }

            waitForPauseCompletionSource.TrySetResult();
        });

        await waitForPauseCompletionSource.Task;
        _logger.Debug($"{GetType().Name} service paused");
    }

    protected abstract Task<BackgroundServiceContext> DoWorkAsync(CancellationToken cToken);

    /// <summary>
    /// Calls the work directly on the caller's path, ignoring the loop and the pause state.
    /// </summary>
    public Task TestRunDirectAsync(CancellationToken cToken) => DoWorkAsync(cToken);

    protected virtual void RequestPause() => Interlocked.Increment(ref _pauseRequests);

    /// <summary>
    /// Example: RequestPauseFor(30 s) and then RequestPauseFor(10 s) 20 s later restarts the clock,
    /// so the pause ends 10 s after the second call and still counts as one request.
    /// </summary>
    protected void RequestPauseFor(TimeSpan pauseTime)
    {
        bool hasTimedPause = _pauseForTimeSpan.HasValue;
        _pausedTime = DateTime.UtcNow;
        _pauseForTimeSpan = pauseTime;
        // A timed pause that is still active is extended, not counted again, so one expiry
        // resumes it.
        if (!hasTimedPause)
            RequestPause();
    }

    public virtual bool ResumeService()
    {
        if (!IsActive)
            return false;

        using (_pauseRequestsValidationLock.EnterScope())
        {
            if (_pauseRequests == 0)
            {
                _logger.Debug($"Not resuming service '{GetType().Name}' as it is not paused.");
                return false;
            }

            // A negative count is set back to zero, which then lets the resume go ahead below.
            if (_pauseRequests < 0)
                Interlocked.Exchange(ref _pauseRequests, 0);
            else if (_pauseRequests > 0)
                Interlocked.Decrement(ref _pauseRequests);

            if (_pauseRequests > 0)
            {
                _logger.Debug($"Not resuming service '{GetType().Name}' as {_pauseRequests} pause requests remain.");
                return false;
            }

            _isPaused = false;
            // Resuming also ends a timed pause, so a later RequestPauseFor is counted again.
            _pauseForTimeSpan = null;
            // Cancelling the sleep makes the next cycle start at once instead of after the rest of
            // the interval.
            StopSleeping();
        }

        _logger.Debug($"Service '{GetType().Name}' resumed.");
        
        return true;
    }

    private void StopSleeping()
    {
        using (_sleepCancellationTokenSourceLock.EnterScope())
        {
            // Once a stop has been requested or the service is disposed, IsActive is false and
            // nothing is cancelled.
            if (IsActive && !_disposed)
                _sleepCancellationTokenSource.Cancel();
        }
    }

    public async Task StopServiceAsync(CancellationToken cToken)
    {
        if (IsActive)
        {
            await DoStopAsync(cToken);
            _logger.Info($"Service '{GetType().Name}' stopped.");
        }
        else
        {
            _logger.Warn($"Service '{GetType().Name}' already stopped.");
        }
    }

    protected virtual async Task DoStopAsync(CancellationToken cToken)
    {
        // Cancelling first turns IsActive false and makes the loop leave at its next check; the
        // wait then lasts until Run clears _isRunning, or until the timeout or cToken ends it.
        await _cancellationTokenSource.CancelAsync();
        StopSleeping();
        await WaitForBackgroundTaskToFinishAsync(cToken);
    }

    /// <summary>
    /// Called from the loop, from the sleep and pause waits and from RequestRun, so it can run on
    /// several threads.
    /// </summary>
    protected void TestShouldPause()
    {
        if (_pauseRequests > 0 && !_isPaused)
            _isPaused = true;

        if (!_isPaused || !_pauseForTimeSpan.HasValue)
            return;

        if (DateTime.UtcNow - _pausedTime < _pauseForTimeSpan)
            return;

        // Cleared before ResumeService, which drops one request; untimed requests that are still
        // pending keep the service paused.
        _pauseForTimeSpan = null;
        ResumeService();
    }

    private async Task WaitForBackgroundTaskToFinishAsync(CancellationToken cToken)
    {
        try
        {
            using (var timeoutTokenSource = new CancellationTokenSource(_shutdownTimeout))
            using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken, timeoutTokenSource.Token))
            {
                // The linked token ends this poll on either the caller's cancellation or the
                // shutdown timeout, and that lands in the OperationCanceledException handler.
                while (_isRunning)
                    await Task.Delay(PROBE_INTERVAL_MS, linkedTokenSource.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected exception
            _logger.Info($"Awaiting shutdown of '{GetType().Name}' timed out or was cancelled.");
        }
        catch (Exception e)
        {
            _logger.Warn("Error while shutting down background task", e);
        }
    }

    public virtual void RequestRun([CallerMemberName] string caller = null)
    {
        if (_disposed)
        {
            _logger.Debug($"Ignoring request to run by '{caller ?? "unknown"}' for '{GetType().Name}'. The service has been disposed.");
            return;
        }

        // While paused, a run request only rechecks the pause and does not wake the loop.
        TestShouldPause();
        if (!_isPaused)
            StopSleeping();
    }

    /// <summary>
    /// Lets only one caller wait at a time and blocks the calling thread until the loop finishes a
    /// cycle that began after the handle was set; a cancelled cToken throws out of the wait
    /// instead.
    /// </summary>
    public void RequestRunAndWaitCompleted(CancellationToken cToken)
    {
        ManualResetEventSlim immediateRunCycleCompletionHandle;
        using (_immediateRunLock.EnterScope())
        {
            if (_immediateRunCycleCompletionHandle != null)
                throw new InvalidOperationException("Cannot request immediate runs while another immediate run request is pending");

            _immediateRunCycleCompletionHandle = new ManualResetEventSlim();
            immediateRunCycleCompletionHandle  = _immediateRunCycleCompletionHandle;
        }

        try
        {
            RequestRun(nameof(RequestRunAndWaitCompleted));
            immediateRunCycleCompletionHandle.Wait(cToken);
        }
        finally
        {
            // Clearing the shared handle under the lock keeps the loop from signalling it once
            // this caller has left.
            using (_immediateRunLock.EnterScope())
            {
                _immediateRunCycleCompletionHandle?.Dispose();
                _immediateRunCycleCompletionHandle = null;
                immediateRunCycleCompletionHandle.Dispose();
            }
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing || _disposed)
            return;

        // Set first so the loop and the wait methods stop at their next check, before the token
        // sources are cancelled and released.
        _disposed = true;

        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;

        using (_sleepCancellationTokenSourceLock.EnterScope())
        {
            _sleepCancellationTokenSource?.Cancel();
            _sleepCancellationTokenSource?.Dispose();
            _sleepCancellationTokenSource = null;
        }

        using (_immediateRunLock.EnterScope())
        {
            _immediateRunCycleCompletionHandle?.Dispose();
            _immediateRunCycleCompletionHandle = null;
        }
    }

    private void TryResetSleepCancellationTokenSource()
    {
        using (_sleepCancellationTokenSourceLock.EnterScope())
        {
            // A source that was never cancelled resets in place and is reused; a cancelled one
            // cannot reset, so it is replaced. After disposal the null source is left alone.
            if (_sleepCancellationTokenSource?.TryReset() ?? true)
                return;

            _sleepCancellationTokenSource?.Dispose();
            _sleepCancellationTokenSource = new CancellationTokenSource();
        }
    }
}
