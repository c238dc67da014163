using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service
{
    /// <summary>
    /// Lifecycle shared by all background services. InitializeAsync must finish before StartService
    /// is called.
    /// </summary>
    public interface IBackgroundService : IDisposable
    {
        bool IsPaused { get; }

        /// <summary>
        /// Initializes the background service.
        /// Service must be started after initialization
        /// </summary>
        Task InitializeAsync(CancellationToken cToken);

        /// <summary>
        /// Starts the service
        /// </summary>
        void StartService();

        Task StopServiceAsync(CancellationToken cToken);

        /// <summary>
        /// Returns only once the service has actually paused, not just when the pause was
        /// requested.
        /// </summary>
        Task PauseAndWaitPausedAsync(CancellationToken cToken);

        bool ResumeService();

        /// <summary>
        /// The caller name is filled in automatically by the compiler attribute.
        /// </summary>
        void RequestRun([CallerMemberName] string caller = null);

        /// <summary>
        /// Requests a run and wait till the run is completed.
        /// </summary>
        void RequestRunAndWaitCompleted(CancellationToken cToken);
    }
}
