/*
 * Writes a debug line with the elapsed milliseconds when a run exceeds the configured threshold.
 */
using log4net;

namespace TorneTor.Utils
{
    public static class PerformanceLogUtils
    {
        public static void LogDurationIfNeeded(Type type, DateTime startTime)
        {
            // startTime must be UTC, because it is subtracted from DateTime.UtcNow.
            var runTime = DateTime.UtcNow.Subtract(startTime);

            if (runTime > Config.Constants.PerformanceLogThreshold)
                _logger.DebugFormat("Running '{0}' took {1}ms.", type.Name, runTime.TotalMilliseconds);
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(PerformanceLogUtils));
    }
}
