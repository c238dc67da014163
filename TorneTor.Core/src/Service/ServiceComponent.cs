/*
 * Runs a subclass's DoWorkAsync behind a one-slot semaphore, so at most one run is in progress at
 * a time. RequestWorkAsync skips the work while the component is paused. A pause can be open-ended
 * or last a given time, and its expiry is only noticed when a later request checks it. The direct
 * run methods skip the pause check and still queue on the same semaphore.
 */
using TorneTor.Utils;
using log4net;

namespace TorneTor.Service;

public abstract class ServiceComponent : IServiceComponent
{
    private readonly SemaphoreSlim _workLock = new(1, 1);

    private ILog Logger => LogManager.GetLogger(GetType());

    private TimeSpan     _pauseDuration;
    private DateTime     _pauseStartTime;

    private volatile bool _isPaused;

    public bool IsPaused => _isPaused;

    public TimeSpan PauseDuration => _pauseDuration;

    public virtual Task InitializeAsync(CancellationToken cToken) => Task.CompletedTask;

    protected abstract Task DoWorkAsync(CancellationToken cToken);

    public async Task RequestWorkAsync(CancellationToken cToken)
    {
        await _workLock.WaitAsync(cToken);
        try
        {
            // Clears an expired pause before deciding to skip, so a request after the end of a
            // timed pause does work.
            TestComponentPaused();

            if (_isPaused)
            {
                return;
            }

            await DoWorkAsync(cToken);
        }
        finally
        {
            _workLock.Release();
        }
    }

    /// <summary>
    /// For Testing: Direct no wait no other Thread working
    /// </summary>
    public async Task TestRunDirectAsync(CancellationToken cToken)
    {
        await _workLock.WaitAsync(cToken);
        // If the component was not already paused, it is paused for this run and resumed
        // afterwards, which also clears any pause set during the run.
        var wasPaused = IsPaused;
        try
        {
            if (!wasPaused)
                Pause();

            await DoWorkAsync(cToken);
        }
        finally
        {
            if (!wasPaused)
                Resume();

            _workLock.Release();
        }
    }

    public async Task ForceRunDirectAsync(CancellationToken cToken)
    {
        await _workLock.WaitAsync(cToken);
        try
        {
            // Runs even while paused, though it still waits for any run in progress.
            await this.DoWorkAsync(cToken);
        }
        finally
        {
            _workLock.Release();
        }
    }

    protected ServiceComponent() { }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        _workLock?.Dispose();
    }

    /// <summary>
    /// With TimeSpan.MaxValue as the duration the elapsed time never reaches it, so only Resume
    /// ends this pause.
    /// </summary>
    public void Pause() => PauseFor(TimeSpan.MaxValue);

    public void PauseFor(TimeSpan pauseDuration)
    {
        Logger.Debug($"Pausing service component '{GetType().Name}'" + (pauseDuration == TimeSpan.MaxValue ? "" : $" for {pauseDuration}"));
        _isPaused = true;
        _pauseStartTime = DateTime.UtcNow;
        _pauseDuration = pauseDuration;
    }

    public void Resume()
    {
        Logger.Debug($"Resuming service component '{GetType().Name}'");
        _isPaused = false;
    }

    private void TestComponentPaused()
    {
        if (!_isPaused)
            return;

        // Example: after PauseFor(5 min), a request 6 minutes later sees 6 min elapsed, clears the
        // pause and does the work.
        _isPaused = DateTime.UtcNow - _pauseStartTime < _pauseDuration;
    }
}
