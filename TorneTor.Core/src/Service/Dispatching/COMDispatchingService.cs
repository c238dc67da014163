using TorneTor.Resource.ErrorHandling;

namespace TorneTor.Service.Dispatching
{
    /// <summary>
    /// Manages dispatching of various queued actions of similar type on the UI thread.
    /// </summary>
    public class COMDispatchingService : DispatchingService, ICOMDispatchingService
    {
        /// <summary>
        /// The DispatchingService is used to dispatch COM calls to the UI thread for those events that need to be invoked from an ApartmentThreadState.STA thread
        /// <see cref="TorneTor.Resource.CloudFileSystem.CloudFileSystemResource" /> for explanation.
        /// </summary>
        /// <param name="uncaughtExceptionResource"></param>
        public COMDispatchingService(IUncaughtExceptionResource uncaughtExceptionResource) : base(uncaughtExceptionResource)
        {
            //currently no own code, we just need the operations for dispatching COM calls to the UI thread
        }
    }
}
