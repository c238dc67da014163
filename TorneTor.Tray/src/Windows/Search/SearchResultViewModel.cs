/*
 * View model for one search hit, which may or may not match an entry in the local registry.
 * LoadPropertiesAsync copies the user and the local flag from the wrapper and works out a display
 * path. The view-load tasks then look up the local entry, load the thumbnail and resolve the
 * remote path. Open, Show in Explorer and Search location first reuse the cached _registryEntry,
 * or else create a placeholder through IRemotePlaceholderCreator, mark the hit as local and
 * forward the action to the context menu resource. Hits outside any collection go to the web app
 * instead, after an optional question dialog whose "don't show again" choice is saved in the
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.Settings;
using TorneTor.Tray.Controls;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using TorneTor.Utils.Entry;
using TorneTor.FileSystem.Util;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorneTor.Tray.Windows.Search;

public partial class SearchResultViewModel : EntryViewModel, ISearchResultViewModel
{
    public string UserId
    {
        get;
        private set;
    }

    /// <summary>
    /// Set from the wrapper on load, replaced by the database lookup, and set to true after a
    /// placeholder is created. Each change also notifies NotExistsLocally.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NotExistsLocally))]
    private bool _existsLocally;
    public bool NotExistsLocally => !ExistsLocally;

    public int TotalPathsCount => Entry.AllPaths?.Count ?? 0;
    /// <summary>
    /// For example, three paths give "+2": the first path is shown and the rest are counted.
    /// </summary>
    public string AdditionalPathsLabel => $"+{TotalPathsCount - 1}";

    private readonly IRemotePlaceholderCreator _placeholderCreator;
    private readonly ISettingsResource _settingsResource;
    private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(SearchResultViewModel));
    /// <summary>
    /// The cached local registry entry. It stays null until the lookup or a placeholder creation
    /// succeeds, and the open, explorer and search actions reuse it.
    /// </summary>
    private RegistryEntry _registryEntry;

    public SearchResultViewModel(
        RemoteDocumentPathResolver remotePathResolver,
        IContextMenuResource contextMenuResource, 
        IProcessUtils processUtils, 
        IDbExecutor dbExecutor,
        IRemotePlaceholderCreator placeholderCreator,
        ISettingsResource settingsResource,
        IFileUtils fileUtils,
        IDocumentThumbnailViewModel thumbnailViewModel
    ) : base(remotePathResolver, contextMenuResource, processUtils, dbExecutor, fileUtils, thumbnailViewModel)
    {
        _placeholderCreator = placeholderCreator;
        _settingsResource = settingsResource;
    }

    /// <summary>
    /// The base call runs first so that Entry is set before its type is checked. ExistsLocally must
    /// be assigned before GetPath, which returns null for hits that are not local.
    /// </summary>
    public override async Task LoadPropertiesAsync(IEntryWrapper entry, System.Threading.CancellationToken cToken)
    {
        await base.LoadPropertiesAsync(entry, cToken);

        if (Entry is not SearchResultEntryWrapper)
        {
            throw new InvalidOperationException(
                $"SearchResultViewModel event entry view model cannot be loaded with an entry wrapper of type " + 
                $"{Entry.GetType().Name}");
        }

        UserId = entry.UserId;
        ExistsLocally = entry.ExistsLocally;
        if(!ExistsLocally)
        {
            IsResolvingPath = true;
        }
        Path = GetPath();
    }

    /// <summary>
    /// The local lookup is always included. The thumbnail task is added only when a thumbnail
    /// control exists, and remote path resolution only when the hit is not local at the moment the
    /// list is built.
    /// </summary>
    protected override Task[] GetTasksOnLoadView()
    {
        var tasks = new List<Task>(1)
        {
            LoadEntryOnPathAsync()
        };

        if(ThumbnailControl != null)
        {
            tasks.Add(ThumbnailControl.LoadThumbnailAsync(Token));
        }

        if(NotExistsLocally)
        {
            tasks.Add(ResolveRemotePath());
        }

        return tasks.ToArray();
    }

    protected override IWpfContextMenuViewModel CreateContextMenu()
    {
        var builder = ContextMenuBuilder
            .Create()
            .AddMenuItem(TorneTor.Localization.Extensions.Open, OpenCommand, OnRefreshOpenItem)
            .AddMenuItem(Messages.ShowInExplorer, ShowInExplorerCommand, OnRefreshShowInExplorerItem)
            .AddMenuItem(TorneTor.Localization.Extensions.OpenInWebApp, OpenInWebAppCommand);

        // Search location is offered only for folders. Open and Show in Explorer get refresh
        // callbacks that hide them for hits outside any collection.
        if (Entry.IsFolder)
        {
            builder.AddMenuItem(TorneTor.Localization.Extensions.Search, SearchLocationCommand);
        }

        return builder
            .RefreshOnOpen()
            .BuildForWPF();
    }

    /// <summary>
    /// A cached entry is opened directly. Otherwise a null result from OpenRemoteEntryAsync means
    /// the user cancelled or an error occurred, and it was already reported, so the method stops
    /// without a further message.
    /// </summary>
    protected override async Task OnOpenAsync(System.Threading.CancellationToken cToken)
    {
        if (_registryEntry != null)
        {
            await _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatOpen, _registryEntry, cToken);
        }
        else
        {
            _registryEntry = await OpenRemoteEntryAsync();
            if (_registryEntry == null)
            {
                // Operation canceled by user or due to error
                return;
            }

            ExistsLocally = true;
            await _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatOpen, _registryEntry, cToken);
        }
    }

    [RelayCommand]
    private async Task ShowInExplorerAsync(System.Threading.CancellationToken cToken)
    {
        // Any exception, including one from placeholder creation, ends up as a logged error and an
        // error toast.
        try
        {
            // The returned path is used only as a success check. The explorer action itself works
            // on _registryEntry.
            if (await CreateDocumentAndFetchPathAsync() == null)
            {
                _logger.Warn("Failed to open document in file explorer as creating the local folder failed.");
                Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.SearchErrorShowDocumentInExplorerFailedToCreateDirectoryNotification));
                return;
            }

            await _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatShowInExplorer, _registryEntry, cToken);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to show document in explorer", ex);
            Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.SearchErrorShowDocumentInExplorerNotification));
        }
    }

    [RelayCommand]
    private async Task SearchLocationAsync(System.Threading.CancellationToken cToken)
    {
        if (!Entry.FileType.IsDirectoryRepresentation())
        {
            _logger.Warn($"Can only search folders. Entry of type {Entry.FileType} was provided.");
            return;
        }

        // A local hit reuses _registryEntry, which LoadEntryOnPathAsync or an earlier placeholder
        // creation has filled in.
        if (ExistsLocally)
        {
            await _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatSearch, _registryEntry, cToken);
            return;
        }

        _registryEntry = await OpenRemoteEntryAsync();
        if (_registryEntry == null)
        {
            // Operation canceled by user or due to error
            return;
        }

        ExistsLocally = true;
        await _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatSearch, _registryEntry, cToken);
    }

    /// <summary>
    /// A placeholder is created only when nothing is cached. On success the hit is marked local
    /// before the full path is built.
    /// </summary>
    private async ValueTask<string> CreateDocumentAndFetchPathAsync()
    {
        if (_registryEntry == null)
        {
            _registryEntry = await CreateRemoteEntryOnOpenAsync();
            if (_registryEntry == null)
            {
                return null;
            }

            ExistsLocally = true;
        }

        return await GetFullResultPath();
    }

    /// <summary>
    /// Removes the first path segment and the file name. For example, "\T1\Coll\Sub\doc.txt" trims
    /// to "T1\Coll\Sub\doc.txt", loses "T1", and gives the directory "Coll\Sub", which is returned
    /// as "\Coll\Sub".
    /// </summary>
    private string GetPath()
    {
        if (NotExistsLocally)
        {
            return null;
        }

        var entryPath = System.IO.Path.Combine(Entry.FilePath.Trim(System.IO.Path.DirectorySeparatorChar).Split(System.IO.Path.DirectorySeparatorChar).Skip(1).ToArray());
        return System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetDirectoryName(entryPath);
    }

    /// <summary>
    /// Exceptions are logged and shown as a toast and become a null result, which callers treat the
    /// same as a cancel.
    /// </summary>
    private async Task<RegistryEntry> OpenRemoteEntryAsync()
    {
        try
        {
            return await DoOpenRemoteEntryAsync();
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to open entry", ex);
            Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.SearchErrorOpenDocumentNotification));
        }

        return default;
    }

    /// <summary>
    /// The result of the lookup replaces the ExistsLocally value copied from the wrapper.
    /// </summary>
    private async Task LoadEntryOnPathAsync()
    {   
        _registryEntry = Entry.FileType is RegistryType.Document 
            ? (await LoadDocumentEntryOnPathAsync()) 
            : (await LoadLocationEntryForBackendIdAsync());
        ExistsLocally = _registryEntry != null;
    }

    /// <summary>
    /// The persistence query matches the backend id under a directory prefix such as
    /// "\T1\Coll\Sub", built from the tenant name and Path.
    /// </summary>
    private async Task<RegistryEntry> LoadDocumentEntryOnPathAsync()
    {
        // We need to add the tenant to the path originating from the search index, since it is collection or tenant relative
        var relativePath = await GetRelativeDirectoryPathIncludingTenantAsync();
        if (relativePath == null)
        {
            return null;
        }

        return await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
            (p, token) =>
                p.LoadFirstByBackendIdAndDirectoryPrefixAsync(Entry.BackendId, @"\" + relativePath, token),
            Token);
    }

    /// <summary>
    /// Loads the first entry with the backend id of the entry. This code path is only for directories, since files can be uniquely
    /// identified by their docBackendId and revision ID.
    /// </summary>
    private Task<RegistryEntry> LoadLocationEntryForBackendIdAsync()
    {
        return _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
            (p, token) => p.LoadFirstByBackendIdAsync(Entry.BackendId, token),
            Token);
    }

    /// <summary>
    /// With tenant name "T1" and Path "\Coll\Sub", the result is "T1\Coll\Sub". A null name marks
    /// the hit as not local.
    /// </summary>
    private async ValueTask<string> GetRelativeDirectoryPathIncludingTenantAsync()
    {
        var tenantName = await GetTenantNameAsync(Entry.UserId, Token);
        if (tenantName == null)
        {
            ExistsLocally = false;
            return null;
        }

        return tenantName + Path;
    }

    /// <summary>
    /// Loads the tenant registry entry for the user and returns its DisplayName, or an empty string
    /// when there is no tenant.
    /// </summary>
    private async ValueTask<string> GetTenantNameAsync(string userId, System.Threading.CancellationToken cToken)
    {
        var tenant = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
            (p, token) => p.LoadTenantForUserAsync(userId, token),
            cToken);
        if (tenant == null)
        {
            return string.Empty;
        }

        return tenant.DisplayName;
    }

    /// <summary>
    /// Hits outside any collection go to the web app flow and return null, so the calling action
    /// stops there. A failed creation shows an error toast and also returns null.
    /// </summary>
    private async Task<RegistryEntry> DoOpenRemoteEntryAsync()
    {
        if (NotInCollection)
        {
            await HandleOpenDocumentNotInCollectionAsync();
            return null;
        }

        var registryEntry = await CreateEntryLocally();
        if (registryEntry == null)
        {
            Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.SearchErrorOpenDocumentNotification));
            return null;
        }

        return registryEntry;
    }

    private async Task HandleOpenDocumentNotInCollectionAsync()
    {
        // With the setting already on, the dialog is skipped and the hit opens in the web app.
        if (_settingsResource.DontShowOpenResultInWebClient)
        {
            await _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatWebapp, Entry, Token);
        }
        else
        {
            var result = Notifications.ShowQuestionWindow?.Invoke(
                Messages.SearchOpenDocumentNotInCollectionTitle,
                Messages.SearchOpenDocumentNotInCollectionMessage,
                Messages.SearchOpenDocumentNotInCollectionDescription,
                true,
                Messages.SearchOpenDocumentNotInCollectionStateChangeLabel,
                false,
                null,
                null
                );
            // The web app opens only on confirmation, and the checkbox choice is saved only in
            // that case.
            if (result.UserConfirmed)
            {
                if (result.UserStateSelection)
                {
                    _settingsResource.DontShowOpenResultInWebClient = true;
                }

                await _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatWebapp, Entry, Token);
            }
        }
    }

    /// <summary>
    /// The progress window is shown as indeterminate and is disposed by the using declaration when
    /// the method returns. Documents need only the user and backend id. Folders use their first
    /// collection as parent. Collections pass their own backend id with a null parent. Any other
    /// type throws, and callers catch and report the exception.
    /// </summary>
    private async Task<RegistryEntry> CreateRemoteEntryOnOpenAsync()
    {
        using var beacon = Notifications.ShowProgressWindow?.Invoke(
            Messages.SearchOpenRemoteDocumentProgressTitle,
            Messages.SearchOpenRemoteDocumentProgressMessage,
            0,
            100);
        beacon?.Indeterminate();

        RegistryEntry registryEntry = null;
        switch (Entry.FileType)
        {           
            case RegistryType.Document:
                {
                    registryEntry =
                        await _placeholderCreator.CreateDocumentPlaceholderAtUnvisitedPathAsync(Entry.UserId, Entry.BackendId,
                            Token);
                    break;
                }
            case RegistryType.Folder:
                {
                    // Collection ID is currently not sent by REST API v3 (2023-03-23)
                    registryEntry =
                        await _placeholderCreator.CreateFolderPlaceholderAtUnvisitedPathAsync(Entry.UserId, Entry.Collections[0],
                            Entry.BackendId, Token);
                    break;
                }
            case RegistryType.Collection:
                {
                    registryEntry =
                        await _placeholderCreator.CreateFolderPlaceholderAtUnvisitedPathAsync(Entry.UserId, Entry.BackendId, null, Token);
                    break;
                }

            default:
                throw new InvalidOperationException($"Cannot create placeholder for entry of type {Entry.FileType}");
        };

        return registryEntry;
    }

    private async ValueTask<RegistryEntry> CreateEntryLocally()
    {
        // A local hit returns the cached entry without creating anything.
        if (ExistsLocally)
        {
            return _registryEntry;
        }

        return await CreateRemoteEntryOnOpenAsync();
    }

    /// <summary>
    /// Uses the cached entry when there is one. Otherwise it joins the tenant-relative directory
    /// with the file name, for example "T1\Coll\Sub" and "doc.txt".
    /// </summary>
    private async ValueTask<string> GetFullResultPath()
    {
        if(_registryEntry != null)
        {
            return DataPathUtils.GetFullPath(_registryEntry);
        }

        return DataPathUtils.GetFullPath(System.IO.Path.Combine(await GetRelativeDirectoryPathIncludingTenantAsync(), Entry.FileName));
    }

    /// <summary>
    /// Hidden for hits outside any collection, because opening them goes through the web app
    /// command instead.
    /// </summary>
    private Task OnRefreshOpenItem(IContextMenuItem openItem, System.Threading.CancellationToken cToken)
    {
        openItem.IsVisible = NotInCollection == false;
        return Task.CompletedTask;
    }

    private Task OnRefreshShowInExplorerItem(IContextMenuItem showItem, System.Threading.CancellationToken cToken)
    {
        showItem.IsVisible = NotInCollection == false;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task<bool> OnOpenInWebAppAsync(System.Threading.CancellationToken cToken) 
        => _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatWebapp, Entry, Token);
}
