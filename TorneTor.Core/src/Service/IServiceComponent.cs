/*
 * Pausable unit of service work. It is initialized, asked for work, run directly as a test or
 * forced run, paused indefinitely or for a duration, and resumed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service
{
    public interface IServiceComponent : IDisposable
    {
        Task InitializeAsync(CancellationToken cToken);

        Task RequestWorkAsync(CancellationToken cToken);

        Task TestRunDirectAsync(CancellationToken cToken);

        Task ForceRunDirectAsync(CancellationToken cToken);

        void Pause();

        void PauseFor(TimeSpan pauseDuration);

        void Resume();

        bool IsPaused { get; }

        TimeSpan PauseDuration { get; }
    }
}
