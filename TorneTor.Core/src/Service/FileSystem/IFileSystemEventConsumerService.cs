/*
 * Service component that passes a file system event to the endpoint for the given event type.
 */
using TorneTor.FileSystem.Local;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.FileSystem
{
    public interface IFileSystemEventConsumerService : IServiceComponent
    {
        Task InvokeEndpointWithEventAsync(FileSystemEventType eventType, FileSystemEvent fsEvent, CancellationToken cToken);
    }
}
