/*
 * Builds WPF context menus for sync-event entries and sends every menu action to
 * IContextMenuResource. Each Build method stores the given entry in _entry and adds its items to a
 * fresh builder. It then returns the WPF view model. The commands and the web-app visibility check
 * read _entry only when they run.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Resource;
using TorneTor.Utils.Entry;
using CommunityToolkit.Mvvm.Input;

namespace TorneTor.Tray.Controls;

public class RegistryEntryContextMenuResource : IRegistryEntryContextMenuResource
{
    #region [ Fields ]

    private readonly IContextMenuResource _contextMenuResource;
    /// <summary>
    /// Shared by all menus this instance builds. Because commands read it at run time, each menu
    /// acts on the entry stored by the most recent Build call.
    /// </summary>
    private IEntryWrapper _entry;

    #endregion

    #region [ Constructor ]

    public RegistryEntryContextMenuResource(IContextMenuResource contextMenuResource)
    {
        _contextMenuResource = contextMenuResource;
    }

    #endregion

    #region [ Public Methods ]
    public IWpfContextMenuViewModel BuildForFolderSyncEvent(IEntryWrapper entryWrapper)
    {
        _entry = entryWrapper;
        // The folder and collection menus are the same: Open, and an "open in web app" item whose
        // visibility is checked by OnRefreshOpenWebAppItem.
        return ContextMenuBuilder.Create()
                          .AddMenuItem(TorneTor.Localization.Extensions.Open, new AsyncRelayCommand(OpenLocalDocumentAsync))
                            .AddMenuItem(TorneTor.Localization.Extensions.OpenInWebApp, new AsyncRelayCommand(OnOpenInWebAppAsync), OnRefreshOpenWebAppItem).RefreshOnOpen()
                          .BuildForWPF();
    }

    public IWpfContextMenuViewModel BuildForCollectionSyncEvent(IEntryWrapper entryWrapper)
    {
        _entry = entryWrapper;

        return ContextMenuBuilder.Create()
                          .AddMenuItem(TorneTor.Localization.Extensions.Open, new AsyncRelayCommand(OpenLocalDocumentAsync))
                          .AddMenuItem(TorneTor.Localization.Extensions.OpenInWebApp, new AsyncRelayCommand(OnOpenInWebAppAsync), OnRefreshOpenWebAppItem).RefreshOnOpen()
                          .BuildForWPF();

    }
    public IWpfContextMenuViewModel BuildForDocumentSyncEvent(IEntryWrapper entryWrapper, bool isDeletion)
    {
        _entry = entryWrapper;

        var builder = ContextMenuBuilder.Create();
        // A deleted document has no local file, so only the trash link is offered. Otherwise the
        // menu has Open, Show in Explorer and the web-app item.
        if (isDeletion)
        {
            builder.AddMenuItem(Messages.OpenTrash, new AsyncRelayCommand(OpenTrashInWebAppAsync));
        }
        else
        {
            builder.AddMenuItem(TorneTor.Localization.Extensions.Open, new AsyncRelayCommand(OpenLocalDocumentAsync));
            builder.AddMenuItem(Messages.ShowDocument, new AsyncRelayCommand(ShowDocumentInExplorerAsync));
            builder.AddMenuItem(TorneTor.Localization.Extensions.OpenInWebApp, new AsyncRelayCommand(OnOpenInWebAppAsync), OnRefreshOpenWebAppItem);
        }

        return builder.RefreshOnOpen().BuildForWPF();

    }

    /// <summary>
    /// Shows or hides the open in webapp menu item depending on whether that action is available for the entry
    /// </summary>
    private async Task OnRefreshOpenWebAppItem(IContextMenuItem menuItem, CancellationToken cToken)
    {
        // Asks the resource whether the web-app action is available for the current entry and
        // hides the item when it is not.
        menuItem.IsVisible = await _contextMenuResource.IsActionAvailableAsync( ContextMenuActionType.CmatWebapp, _entry, cToken);
    }

    private Task<bool> OpenLocalDocumentAsync(CancellationToken cToken)
    {
        return _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatOpen, _entry, cToken);
    }
    private Task<bool> ShowDocumentInExplorerAsync(CancellationToken cToken)
    {
        return _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatShowInExplorer, _entry, cToken);
    }
    private Task<bool> OnOpenInWebAppAsync(CancellationToken cToken )
    {
        return _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatWebapp, _entry, cToken);
    }

    private Task OpenTrashInWebAppAsync(CancellationToken cToken)
    {
        return _contextMenuResource.PerformActionAsync(ContextMenuActionType.CmatWebappTrash, _entry, cToken);
    }

    #endregion
}
