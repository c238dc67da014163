/*
 * Provides a separate DispatchingService instance for placeholder operations, with no behavior
 * beyond the base class.
 */
using TorneTor.Resource.ErrorHandling;

namespace TorneTor.Service.Dispatching
{
    public sealed class PlaceholderOpDispatchingService : DispatchingService
    {
        public PlaceholderOpDispatchingService(IUncaughtExceptionResource uncaughtExceptionResource)
            : base(uncaughtExceptionResource)
        {
        }
    }
}
