using log4net;

namespace TorneTor.Resource.Update;

public class RegularUpdateCheckResource : IRegularUpdateCheckResource
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof (RegularUpdateCheckResource));

    private readonly IUpdateResource _updateResource;

    public RegularUpdateCheckResource(IUpdateResource updateResource)
    {
        _updateResource = updateResource;
    }

    public Task StartRegularUpdateCheckAsync(int checkIntervalSeconds, CancellationToken cToken)
    {
        // The tray awaits this call before it starts the sync engine, so the loop runs on its own
        // thread and the call returns once it is started.
        Task.Factory.StartNew(delegate
        {
            return CheckRegularlyAsync(checkIntervalSeconds, cToken);
        }, cToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        return Task.CompletedTask;
    }

    private async Task CheckRegularlyAsync(int checkIntervalSeconds, CancellationToken cToken)
    {
        // The tray has just checked at start, so the first check waits one interval.
        while (!cToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(checkIntervalSeconds), cToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            try
            {
                await _updateResource.CheckForUpdatesAsync(cToken);
            }
            catch (Exception ex)
            {
                _logger.Warn("Regular update check failed", ex);
            }
        }
        _logger.Debug("Regular update check stopped");
    }
}
