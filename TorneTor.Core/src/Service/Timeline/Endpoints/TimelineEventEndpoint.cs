/*
 * Base class for timeline endpoints. Subclasses implement ProcessEventAsync, and the dispatcher
 * calls Load with itself before processing, so ForwardEndpointProcessing can send the same entry
 * on under another event id.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Sync;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints
{
    public abstract class TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(TimelineEventEndpoint));

        /// <summary>
        /// Null until Load is called; forwarding before that fails with a null reference.
        /// </summary>
        private ITimelineDispatcherConfiguration _dispatcherConfig;
        
        public abstract Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken);

        internal void Load(ITimelineDispatcherConfiguration dispatcherConfig)
        {
            _dispatcherConfig = dispatcherConfig;
        }

        protected Task ForwardEndpointProcessing(string timelineId, TimelineEntry entry, string userId, CancellationToken cToken)
        {
            _logger.Debug($"Forwarding event as '{timelineId}' ...");
            
            return _dispatcherConfig.DispatchAsync(timelineId, entry, userId, cToken);
        }
    }
}
