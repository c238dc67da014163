using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Persistence.Db;
using TorneTor.Resource;
using TorneTor.Utils;
using TorneTor.Utils.Entry;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorneTor.Tray.Controls;

/// <summary>
/// Base of a row that shows an entry: its thumbnail, its parent path (resolved from the server for
/// entries that are not local) and its context menu. Derived rows say what loading the view runs,
/// which menu they offer and what opening does.
/// </summary>
public abstract partial class EntryViewModel : ObservableObject, IEntryViewModel
{
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly RemoteDocumentPathResolver _remotePathResolver;

    protected readonly IContextMenuResource _contextMenuResource;
    protected readonly IProcessUtils _processUtils;
    protected readonly IDbExecutor _dbExecutor;
    protected readonly IFileUtils _fileUtils;

    [ObservableProperty]
    private IEntryWrapper _entry;

    /// <summary>
    /// The entry's parent path without the tenant, e.g. "\Docs\A\B".
    /// </summary>
    [ObservableProperty]
    private string _path;

    [ObservableProperty]
    private bool _isResolvingPath;

    /// <summary>
    /// An entry in neither a collection nor a folder can only be opened in the web app.
    /// </summary>
    [ObservableProperty]
    private bool _notInCollection;

    [ObservableProperty]
    private IWpfContextMenuViewModel _contextMenu;

    public IDocumentThumbnailViewModel ThumbnailControl { get; }

    protected CancellationToken Token => _cancellationTokenSource.Token;

    protected EntryViewModel(
        RemoteDocumentPathResolver remotePathResolver,
        IContextMenuResource contextMenuResource,
        IProcessUtils processUtils,
        IDbExecutor dbExecutor,
        IFileUtils fileUtils,
        IDocumentThumbnailViewModel thumbnailViewModel)
    {
        _remotePathResolver = remotePathResolver;
        _contextMenuResource = contextMenuResource;
        _processUtils = processUtils;
        _dbExecutor = dbExecutor;
        _fileUtils = fileUtils;
        ThumbnailControl = thumbnailViewModel;
    }

    public virtual Task LoadPropertiesAsync(IEntryWrapper entry, CancellationToken cToken)
    {
        Entry = entry;
        NotInCollection = !(entry.Collections?.Any() ?? false) && !(entry.Folders?.Any() ?? false);
        ThumbnailControl?.Load(DocumentThumbnailControlSettings.FromEntryWrapper(entry));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the context menu, then runs the loads the derived row asks for side by side.
    /// </summary>
    public Task LoadViewAsync()
    {
        ContextMenu = CreateContextMenu();
        return Task.WhenAll(GetTasksOnLoadView());
    }

    protected abstract Task[] GetTasksOnLoadView();

    protected abstract IWpfContextMenuViewModel CreateContextMenu();

    protected abstract Task OnOpenAsync(CancellationToken cToken);

    /// <summary>
    /// Resolves the parent path of an entry that is not local from its collections and folders on
    /// the server.
    /// </summary>
    protected async Task ResolveRemotePath()
    {
        try
        {
            Path = await _remotePathResolver.ResolveDocumentParentPathAsync(Entry.UserId, Entry.Collections, Entry.Folders, Token);
        }
        finally
        {
            IsResolvingPath = false;
        }
    }

    [RelayCommand]
    private Task OpenAsync(CancellationToken cToken) => OnOpenAsync(cToken);

    public virtual void Dispose()
    {
        _cancellationTokenSource.CleanupSource();
        ThumbnailControl?.Dispose();
    }
}
