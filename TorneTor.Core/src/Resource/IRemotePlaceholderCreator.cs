using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource;

/// <summary>
/// Creates placeholders for items whose parent path was never opened locally.
/// </summary>
public interface IRemotePlaceholderCreator
{
    /// <summary>
    /// Create placeholder files and directories online and without hydration
    /// for documents that have not been visited locally.
    /// Avoids full tree-syncing that is required by xplat-client.exe when using the browse action in the tray context menu.
    /// </summary>
    Task<RegistryEntry> CreateDocumentPlaceholderAtUnvisitedPathAsync(string userId, string documentId, CancellationToken cToken);

    /// <summary>
    /// Create placeholder files and directories online and without hydration
    /// for folders that have not been visited locally.
    /// Avoids full tree-syncing that is required by xplat-client.exe when using the browse action in the tray context menu.
    /// </summary>
    Task<RegistryEntry> CreateFolderPlaceholderAtUnvisitedPathAsync(string userId, string collectionId, string folderId, CancellationToken cToken);
}
