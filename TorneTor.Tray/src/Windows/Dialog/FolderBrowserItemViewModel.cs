/*
 * A tree node for a folder browser dialog that loads its sub-folders from the REST client the
 * first time it is expanded. The expand command skips work if children are already loaded or
 * loading, or if the backend is unreachable. Otherwise LoadChildrenAsync fetches the node's
 * folders, builds child nodes through the resource factory, sorts them by name and replaces
 * Children. The loading flag hides the expander during a request. On failure the node collapses
 * and stays unloaded. Dispose walks the whole subtree and releases each node's cancellation
 * source.
 */
using System.Collections.ObjectModel;
using TorneTor.Localization;
using TorneTor.Model.Folder;
using TorneTor.Notification;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Service;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using log4net;

namespace TorneTor.Tray.Windows.Dialog;

public sealed partial class FolderBrowserItemViewModel : ObservableObject, IDisposable
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(FolderBrowserItemViewModel));

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _id;

    /// <summary>
    /// Changing HasChildren also raises a change notification for IsExpanderVisible, so the
    /// expander arrow updates with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpanderVisible))]
    private bool _hasChildren;

    [ObservableProperty]
    private string _collectionId;

    [ObservableProperty]
    private string _folderId;

    [ObservableProperty]
    private bool _shared;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpanderVisible))]
    private bool _isLoadingChildren;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private ObservableCollection<FolderBrowserItemViewModel> _children = [];

    /// <summary>
    /// A null FolderId marks the node as a collection rather than a folder, which picks the
    /// collection icon.
    /// </summary>
    public string Image => FolderId != null ?
        "/DesktopClient.Resources.Common;component/SVG/UI/folder.svg" :
        "/DesktopClient.Resources.Common;component/SVG/UI/collection.svg";

    public string ImageSelected => FolderId != null ?
        "/DesktopClient.Resources.Common;component/SVG/UI/folder.svg" :
        "/DesktopClient.Resources.Common;component/SVG/UI/collection.svg";

    public string UserId { get; set; }

    private readonly IFoldersRestClient _foldersRestClient;
    private readonly FolderBrowserItemResource _folderBrowserItemResource;
    private readonly IConnectivityTracker _connectivityTracker;

    /// <summary>
    /// Set only after a successful fetch, so a failed or cancelled load lets the next expansion try
    /// again.
    /// </summary>
    private bool _hasLoadedChildren;

    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private CancellationToken Token => _cancellationTokenSource.Token;

    public bool IsExpanderVisible => !IsLoadingChildren && HasChildren;

    public FolderBrowserItemViewModel(
        IFoldersRestClient foldersRestClient,
        FolderBrowserItemResource folderBrowserItemResource,
        IConnectivityTracker connectivityTracker)
    {
        _foldersRestClient = foldersRestClient;
        _folderBrowserItemResource = folderBrowserItemResource;
        _connectivityTracker = connectivityTracker;
    }

    [RelayCommand]
    private Task OnTreeViewItemExpandedAsync()
    {
        // Ensures at most one fetch per node, even if the expand command fires again while a
        // request is still running.
        if (_hasLoadedChildren || IsLoadingChildren)
        {
            return Task.CompletedTask;
        }

        _logger.Debug($"User requested to fetch sub-folders of '{Id}' (UserId: '{UserId}' CollectionId: '{CollectionId}' FolderId: '{FolderId}').");

        if (!_connectivityTracker.IsConnectedToBackend)
        {
            // Collapses the node again because nothing will fill its children while offline.
            IsExpanded = false;
            _logger.Debug("Not fetching sub-folders. User is disconnected.");
            return Task.CompletedTask;
        }

        // Collection nodes have no FolderId, so the literal "none" is sent in its place to query
        // the collection's top level.
        string folderIdString = FolderId ?? "none";
        return LoadChildrenAsync(CollectionId, folderIdString, Token);
    }

    private async Task LoadChildrenAsync(string collectionId, string folderId, CancellationToken cToken)
    {
        IsLoadingChildren = true;

        try
        {
            var subFolders = await _foldersRestClient.GetFoldersAsync(
                FolderFetchParams.AllInFolderAndCollectionWithSharingsAndSubfolders(UserId, collectionId, folderId), cToken);

            var allSubFolderviewModels = new List<FolderBrowserItemViewModel>();
            foreach (var subFolder in subFolders)
            {
                allSubFolderviewModels.Add(_folderBrowserItemResource.CreateFolderBrowserItem(UserId, subFolder));
            }

            // Replaces the collection as a whole instead of appending to it. For example, fetched
            // folders "Reports" and "Archive" are shown as Archive, Reports.
            Children = new ObservableCollection<FolderBrowserItemViewModel>(allSubFolderviewModels.OrderBy(o => o.Name));
            IsExpanded = true;
            _hasLoadedChildren = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ExceptionUtils.IsConnectionError(ex))
        {
            _logger.Warn($"Failed to fetch sub-folders for folder or collection '{Id}' due to connectivity issues.");
            // Reports the lost connection to the shared tracker. The node is collapsed and left
            // unloaded, so it can be retried later.
            _connectivityTracker.SetDisconnected();
            IsExpanded = false;
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to fetch sub-folders for folder or collection '{Id}'", ex);
            // Unexpected failures get a generic error toast, whereas connection errors stay silent
            // apart from the log.
            Notifications.ShowToast(ToastSettings.Error(Messages.UnexpectedError));
            IsExpanded = false;
        }
        finally
        {
            // Runs for every outcome, including cancellation, so the expander reappears and the
            // guard in the command stops blocking new attempts.
            IsLoadingChildren = false;
        }
    }

    public void Dispose()
    {
        // Each child owns its own cancellation source, so disposal recurses through the whole
        // loaded subtree.
        foreach (var child in Children)
        {
            child.Dispose();
        }

        _cancellationTokenSource.CleanupSource();
    }
}
