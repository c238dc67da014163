using TorneTor.FileSystem.Local;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.FileSystem
{
    /// <summary>
    /// Buffers file system events and flushes them to async handlers.
    /// </summary>
    public interface IFileSystemEventBufferService : IBackgroundService
    {
        /// <summary>
        /// Shows whether the buffer is currently working.
        /// </summary>
        bool IsBusy { get; }

        /// <summary>
        /// Raised after a flush so handlers can process the events.
        /// </summary>
        event Func<CancellationToken, Task> OnBufferFlushedAsync;

        /// <summary>
        /// Forces the buffered events to get flushed right now.
        /// </summary>
        Task FlushNowAsync(CancellationToken cToken);

        /// <summary>
        /// Clears all buffered events
        /// </summary>
        void Clear();

        /// <summary>
        /// Tries to buffer the event.
        /// </summary>
        /// <returns>true if event was buffered, otherwise false</returns>
        bool TryBuffer(FileSystemEvent fsEvent);
    }
}
