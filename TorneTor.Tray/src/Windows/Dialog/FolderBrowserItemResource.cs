using TorneTor.FileSystem.Util;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Utils;
using Ninject.Syntax;

namespace TorneTor.Tray.Windows.Dialog;

/// <summary>
/// Creates the folder browser's item for a folder fetched from the server.
/// </summary>
public class FolderBrowserItemResource(IResolutionRoot resolutionRoot)
{
    public FolderBrowserItemViewModel CreateFolderBrowserItem(string userId, Folder folder)
    {
        var item = resolutionRoot.SafeGet<FolderBrowserItemViewModel>();
        item.UserId = userId;
        item.Id = folder.Id;
        item.Name = FileNameUtils.CleanName(folder);
        item.CollectionId = folder.Collection;
        item.FolderId = folder.Id;
        // A null HasSubfolders counts as "no subfolders", as in the location browser.
        item.HasChildren = folder.HasSubfolders ?? false;
        item.Shared = folder.Shared;
        return item;
    }
}
