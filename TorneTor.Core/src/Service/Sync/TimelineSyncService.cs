/*
 * Periodic job that pulls new timeline entries from the REST client for every active user, stores
 * them locally, then cleans up stored events. For each user it pages forward from the user's
 * LastTimelineId, storing each page and advancing that cursor together. It stops once a page comes
 * back short or empty. The requested types come from the dispatcher configuration, so only types
 * that will be dispatched are fetched.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Config;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Timeline;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Clients.User;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Utils;
using log4net;
using Ninject;
using Ninject.Syntax;

namespace TorneTor.Service.Sync
{
    public class TimelineSyncService : PollingBackgroundService, ITimelineSyncService
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(TimelineSyncService));

        private readonly IResolutionRoot _resolutionRoot;
        private readonly ITimelineDispatcherConfiguration _dispatcherConfiguration;
        private readonly IDbExecutor _dbExecutor;

        [Inject]
        public TimelineSyncService(
            IUncaughtExceptionResource uncaughtExceptionResource,
            IResolutionRoot resolutionRoot,
            ITimelineDispatcherConfiguration dispatcherConfiguration,
            IDbExecutor dbExecutor)
            : base(uncaughtExceptionResource, Constants.TimelineSyncInterval)
        {
            _resolutionRoot = resolutionRoot;
            _dispatcherConfiguration = dispatcherConfiguration;
            _dbExecutor = dbExecutor;
        }

        protected override async Task<BackgroundServiceContext> DoWorkAsync(CancellationToken cToken)
        {
            var users = await GetUsersAsync(cToken);
            foreach (var user in users)
            {
                cToken.ThrowIfCancellationRequested();

                // Users are synced one after another; an exception from one user ends the whole
                // pass before cleanup.
                await SyncTimelineEventsForUser(user, cToken);
            }

            await CleanUpAsync(cToken);
            return BackgroundServiceContext.Default;
        }

        private async Task SyncTimelineEventsForUser(UserData user, CancellationToken cToken)
        {
            // Resolved once per user and reused for every page.
            var timelineRestClient = ResolverUtils.SafeGet<ITimelineRestClient>(_resolutionRoot);

            TimelineSearchResults result;
            do
            {
                cToken.ThrowIfCancellationRequested();

                // Example with MaxRows 100 and 250 pending entries: pages of 100, 100 and 50 are
                // stored, and the short third page ends the loop. With exactly 200, a third call
                // returns no entries and breaks.
                result = await timelineRestClient.ScrollAsync(user.Id, user.LastTimelineId, _dispatcherConfiguration.GetDispatchedTypes(), cToken, timelineRestClient.MaxRows);
                if (result == null || result.Entries.Count == 0)
                {
                    break;
                }

                _logger.Debug($"Storing {result.Entries.Count} timeline entries for user '{user.Id}' (lastId: '{user.LastTimelineId}')");

                // The last entry's Id becomes the cursor passed to the next ScrollAsync call.
                var lastId = result.Entries.Last().Id;
                // Both writes run inside TransactionalAsync. The in-memory cursor is advanced only
                // after that call completes, so a throw leaves user.LastTimelineId at its previous
                // value.
                await _dbExecutor.TransactionalAsync<ITimelinePersistence, IUserPersistence>(async (timelinePersistence, userPersistence, token) =>
                {
                    await timelinePersistence.StoreTimelineEntriesAsync(result.Entries, user.Id, token);
                    await userPersistence.UpdateLastTimelineIdAsync(user.Id, lastId, token);
                }, cToken);
                user.LastTimelineId = lastId;
            }
            while (result.Entries.Count == timelineRestClient.MaxRows);
        }

        private Task CleanUpAsync(CancellationToken cToken)
        {
            return _dbExecutor.ExecuteAsync<ITimelinePersistence>((p, token) => p.CleanUpEventsAsync(token), cToken);
        }

        private Task<IEnumerable<UserData>> GetUsersAsync(CancellationToken cToken)
        {
            return _dbExecutor.InvokeAsync<IUserPersistence, IEnumerable<UserData>>(async (p, token) =>
            {
                var users = await p.LoadAllUsersAsync(token);
                // Only users whose Status is exactly "active" (ordinal, case-sensitive) are
                // synced.
                return users.Where(u => u.Status == "active");
            }, cToken);
        }
    }
}
