/*
 * Takes a best-effort snapshot of the process's thread, handle and thread-pool counts for error
 * reports; Collect returns null if any reading fails.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace TorneTor.Resource.ErrorHandling;

public record ThreadDumpInfo
{
    public int ProcessThreadCount { get; init; }

    public int ProcessHandleCount { get; init; }

    public int BusyWorkerThreads { get; init; }

    public int MaxWorkerThreads { get; init; }

    public long PendingWorkItemCount { get; init; }

    public static ThreadDumpInfo? Collect()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // Only worker-thread figures are kept and completion-port counts are discarded. Busy
            // workers are max minus available, so 32767 max and 32760 available reports 7 busy.
            System.Threading.ThreadPool.GetAvailableThreads(out var availableWorker, out _);
            System.Threading.ThreadPool.GetMaxThreads(out var maxWorker, out _);

            return new ThreadDumpInfo
            {
                ProcessThreadCount = process.Threads.Count,
                ProcessHandleCount = process.HandleCount,
                BusyWorkerThreads = maxWorker - availableWorker,
                MaxWorkerThreads = maxWorker,
                PendingWorkItemCount = System.Threading.ThreadPool.PendingWorkItemCount
            };
        }
        catch
        {
            return null;
        }
    }
}
