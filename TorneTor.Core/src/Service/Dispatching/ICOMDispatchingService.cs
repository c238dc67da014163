namespace TorneTor.Service.Dispatching
{
    /// <summary>
    /// Dispatcher for COM calls that must run on the UI (STA) thread.
    /// </summary>
    public interface ICOMDispatchingService : IDispatchingService
    {
    }
}
