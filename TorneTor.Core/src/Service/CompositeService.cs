/*
 * Runs a list of service components in sequence on each polling pass and forwards lifecycle calls
 * to them. Initialization and disposal go to each component in order. RequestPause passes a pause
 * on to each component when the service ends up paused, and a successful resume resumes each one.
 * A failure other than cancellation is logged and rethrown, ending that pass before the remaining
 * components run.
 */
using log4net;
using TorneTor.Config;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Utils;

namespace TorneTor.Service;

/// <summary>
/// Base class for services composed of multiple service components.
/// Provides hooks for lifecycle events and component management.
/// </summary>
public class CompositeService : PollingBackgroundService
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(CompositeService));

    // Components initialized in derived classes
    protected IReadOnlyList<IServiceComponent> Components { get; init; } = null!;

    protected CompositeService(IUncaughtExceptionResource uncaughtExceptionResource, TimeSpan pollingInterval)
        : base(uncaughtExceptionResource, pollingInterval)
    {
        // Base performance logging is turned off here; DoWorkAsync logs a duration per component
        // instead.
        LogPerformance = false;
    }

    protected override async Task<BackgroundServiceContext> DoWorkAsync(CancellationToken cToken)
    {
        foreach (IServiceComponent component in Components)
        {
            TestShouldPause();
            DateTime startTime = DateTime.UtcNow;
            try
            {
                cToken.ThrowIfCancellationRequested();

                // A paused service skips the component, yet the finally block still runs, so
                // LogDurationIfNeeded is called for the skipped component too.
                if (_isPaused)
                {
                    continue;
                }

                await component.RequestWorkAsync(cToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Error running service component '{0}': {1}", component.GetType().Name, ex);
                throw;
            }
            finally
            {
                PerformanceLogUtils.LogDurationIfNeeded(component.GetType(), startTime);
            }
        }

        // Always Default, so a pass never requests an immediate rerun.
        return BackgroundServiceContext.Default;
    }

    public override async Task InitializeAsync(CancellationToken cToken)
    {
        foreach (IServiceComponent service in Components)
        {
            await service.InitializeAsync(cToken);
        }
    }

    protected override void Dispose(bool disposing)
    {
        foreach (IServiceComponent service in Components)
        {
            service.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void RequestPause()
    {
        base.RequestPause();

        TestShouldPause();

        if (IsPaused)
        {
            foreach (IServiceComponent component in Components)
            {
                // With no pause length set, components receive TimeSpan.MaxValue.
                component.PauseFor(_pauseForTimeSpan ?? TimeSpan.MaxValue);
            }
        }
    }

    public override bool ResumeService()
    {
        // Components are resumed only when the base reports that the service itself resumed.
        if (!base.ResumeService())
        {
            return false;
        }

        foreach (IServiceComponent component in Components)
        {
            component.Resume();
        }

        return true;
    }
}
