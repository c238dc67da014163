/*
 * Decides on each work cycle whether to run the database optimizer, and runs it when enough time
 * has passed or the registry size has shifted noticeably since the last run. It counts registry
 * entries through the db executor and compares the count with the baseline count and start time
 * saved at the last optimization. After a run it stores the new baseline. Failures are logged and
 * swallowed, so a failed run leaves the baseline unchanged and is tried again on the next cycle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.Persistence;
using log4net;
using Ninject;

namespace TorneTor.Service.Sync
{
    public class DbHouseKeeper : ServiceComponent
    {
        private const int MIN_ENTRIES_FOR_OPTIMIZATION = 100;
        private const double MIN_UPDATE_PERCENTAGE = 0.1;
        
        private readonly ILog _logger = LogManager.GetLogger(typeof (DbHouseKeeper));        
        private readonly IPersistenceResource _persistenceResource;
        private readonly IDbExecutor _dbExecutor;
        private readonly ITimeResource _timeResource;
        private readonly TimeSpan _minUpdateInterval = TimeSpan.FromHours(3);

        private long _lastRunRegistryCount;
        private DateTime _lastRunDateTime = DateTime.MinValue;

        [Inject]
        public DbHouseKeeper(IPersistenceResource persistenceResource, IDbExecutor dbExecutor, ITimeResource timeResource)
        {
            _persistenceResource = persistenceResource;
            _dbExecutor = dbExecutor;
            _timeResource = timeResource;
        }

        protected override async Task DoWorkAsync(CancellationToken cToken)
        {
            try
            {
                await RunOptimizerAsync(cToken);
            }
            catch (Exception ex)
            {
                _logger.Error("Running optimizer failed.", ex);
            }
        }

        private async Task RunOptimizerAsync(CancellationToken cToken)
        {
            var start = _timeResource.UtcNow;
            var registryCount = await _dbExecutor.InvokeAsync<IRegistryPersistence, long>(async (p, token) => await p.CountAsync(token), cToken);
            // _lastRunDateTime starts at DateTime.MinValue, so the first cycle always passes the
            // time test and optimizes.
            if (start - _lastRunDateTime > _minUpdateInterval || SignificantFractionChanged(registryCount))
            {
                _logger.DebugFormat("Registry persistence contains {0} entries.", registryCount);
                await _persistenceResource.OptimizeAsync(cToken);
                _logger.DebugFormat("Running db optimizer took {0}.", _timeResource.UtcNow - start);
                _lastRunRegistryCount = registryCount;
                // The start time is stored, not the end time, so the three-hour interval is
                // measured between optimizer starts.
                _lastRunDateTime = start;
            }
        }

        private bool SignificantFractionChanged(long count)
        {
            // Small registries are skipped entirely, e.g. a baseline of 30 and a count of 60 sum
            // to 90, below 100.
            if (_lastRunRegistryCount + count < MIN_ENTRIES_FOR_OPTIMIZATION)
            {
                return false;
            }

            if (count == 0L)
            {
                return _lastRunRegistryCount != 0L;
            }

            // Relative change against the baseline: 1000 to 1050 gives 0.05 (not significant),
            // 1000 to 1200 gives 0.2 (significant); Math.Max avoids dividing by zero when the
            // baseline is 0, where any count of 100 or more gives a ratio far above 0.1.
            return Math.Abs(1.0 - (double)count / Math.Max(_lastRunRegistryCount, 1L)) > MIN_UPDATE_PERCENTAGE;
        }
    }
}
