namespace TorneTor.Service.Sync
{
    /// <summary>
    /// Polls the server timeline of every user and stores its entries.
    /// </summary>
    public interface ITimelineSyncService : IBackgroundService
    {
    }
}
