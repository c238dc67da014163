/*
 * Handles one kind of file system event: EndpointType names that kind, and ProcessEventAsync
 * handles the event.
 */
using TorneTor.FileSystem.Local;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.FileSystem.Endpoints
{
    public interface IFileSystemEventEndpoint
    {
        FileSystemEventType EndpointType { get; }

        Task ProcessEventAsync(FileSystemEvent fsEvent, CancellationToken cToken);
    }
}
