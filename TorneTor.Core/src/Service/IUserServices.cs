/*
 * Starts, stops, pauses and resumes all of a user's services.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service
{
    public interface IUserServices
    {
        Task StartAsync(CancellationToken cToken);

        Task Stop(CancellationToken cToken);

        Task PauseAllAsync(CancellationToken cToken);

        void ResumeAll();
    }
}
