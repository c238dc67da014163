using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Timeline;
using TorneTor.Rest.Clients.Timeline;

namespace TorneTor.Service.Sync
{
    public partial class TimelineDispatcherService
    {
        /// <summary>
        /// The entry goes to the endpoint of its type. A handled entry is FINISHED. A failed one is
        /// FAILED, so it is retried before newer entries, unless the document (or its collection)
        /// is removed later on: then its entries up to the removal are SKIPPED. The error goes on
        /// to the batch, which stops there.
        /// </summary>
        private async Task HandleTimelineEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            try
            {
                await _dispatcherConfiguration.DispatchAsync(entry, userId, cToken);
                await SetProcessingEndedWithStatusAsync(entry, TimelineEntryStatus.FINISHED, cToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _logger.Warn($"Handling timeline event '{entry.Id}' ('{entry.Type}') failed.", e);
                await SetProcessingEndedWithStatusAsync(entry, TimelineEntryStatus.FAILED, CancellationToken.None);
                await SkipObsoleteEventsAsync(entry, CancellationToken.None);
                throw;
            }
        }
    }
}
