namespace TorneTor.Service.FileSystem.Endpoints
{
    /// <summary>
    /// Handles local create events.
    /// </summary>
    public interface IFileCreatedEndpoint : IFileSystemEventEndpoint
    {
    }
}
