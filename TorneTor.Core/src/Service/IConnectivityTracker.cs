using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service
{
    /// <summary>
    /// Tracks whether the backend is reachable and notifies async handlers when that changes.
    /// </summary>
    public interface IConnectivityTracker : IAsyncDisposable
    {
        bool IsConnectedToBackend { get; }

        event Func<bool, CancellationToken, Task> OnConnectivityChanged;

        /// <summary>
        /// Marks the tracker as disconnected.
        /// </summary>
        void SetDisconnected();

        /// <summary>
        /// Throws an exception if the tracker is currently not connected to the backend.
        /// </summary>
        void ThrowIfNotConnected();
    }
}
