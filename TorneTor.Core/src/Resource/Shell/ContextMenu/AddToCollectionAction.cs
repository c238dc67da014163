/*
 * Context-menu action that adds selected registry entries to a backend collection or folder the
 * user picks. PrepareActionAsync takes the whole selection: it loads the first entry's parent,
 * shows a folder browser and opens an indeterminate progress window, and keeps the browser result
 * and progress beacon in fields. ExecuteAsync takes one entry at a time and reads those fields, so
 * it needs PrepareActionAsync to have stored a browser result first. For entries the user does not
 * own it checks sharing rights, then adds the entry through the REST clients. ConcludeActionAsync
 * closes the progress window and reports the outcome.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Rights;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Service;
using TorneTor.Service.Sync;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatAddToCollection)]
    class AddToCollectionAction : AMultiRegistryEntryContextMenuAction
    {
        private readonly IDbExecutor _dbExecutor;
        private readonly IRightsResource _rightsResource;
        private readonly ICollectionRestClient _collectionRestClient;
        private readonly IFolderRestClient _folderRestClient;
        private readonly ITimelineSyncService _timelineSyncService;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IFoldersRestClient _foldersRestClient;
        private readonly IConnectivityTracker _connectivityTracker;
        /// <summary>
        /// Holds either a selected folder or a selected collection; ExecuteAsync branches on
        /// HasSelectedFolder.
        /// </summary>
        private CollectionFolderBrowserResult _folderBrowserResult;
        /// <summary>
        /// Opened in PrepareActionAsync and disposed in ConcludeActionAsync. It is null when no
        /// progress window handler is registered, and then the caller's token is used for the REST
        /// calls.
        /// </summary>
        private ProgressBeacon _progressBeacon;

        public AddToCollectionAction(
            IDbExecutor dbExecutor, IRightsResource rightsResource,
            ICollectionRestClient collectionRestClient,
            IFolderRestClient folderRestClient, ITimelineSyncService timelineSyncService,
            IDocumentRestClient documentRestClient, IFoldersRestClient foldersRestClient, IConnectivityTracker connectivityTracker)
        {
            _dbExecutor = dbExecutor;
            _rightsResource = rightsResource;
            _collectionRestClient = collectionRestClient;
            _folderRestClient = folderRestClient;
            _timelineSyncService = timelineSyncService;
            _documentRestClient = documentRestClient;
            _foldersRestClient = foldersRestClient;
            _connectivityTracker = connectivityTracker;
        }

        protected override async Task<ExecutionResult> PrepareActionAsync(RegistryEntry[] entries, CancellationToken cToken)
        {
            // An empty selection counts as OK and shows no dialog.
            if (entries.Length == 0) { return ExecutionResult.OK; }
            var firstEntry = entries[0];

            // Only the first entry's parent is loaded; it stands for the whole selection.
            var parent = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, token) => { return p.LoadByIdAsync(firstEntry.ParentId, token); }, cToken);
            // A missing parent fails the whole action before any dialog appears.
            if (parent == null)
            {
                Logger.Warn($"Cannot add {firstEntry.LogName} to collection because its parent '{firstEntry.ParentId}' could not be found in the registry.");
                return ExecutionResult.FAILED;
            }

            // The browser is seeded with the first entry's UserId and the parent's BackendId, and
            // it receives all entries.
            _folderBrowserResult = await Notifications.ShowFolderBrowser?.Invoke(firstEntry.UserId, entries, parent.BackendId);
            // If the browser is closed without a choice, the result is CANCELLED and no progress
            // window opens.
            if (!_folderBrowserResult.Success) { return ExecutionResult.CANCELLED; }

            _progressBeacon = Notifications.ShowProgressWindow?.Invoke(Messages.AddToCollectionProgressTitle, Messages.AddToCollectionProgressMessage, 0, 100);
            // The range 0 to 100 is passed, but the bar is set to indeterminate, and this class
            // reports no progress value.
            _progressBeacon?.Indeterminate();

            return ExecutionResult.OK;
        }

        protected override Task ConcludeActionAsync(ExecutionResult executionResult, CancellationToken cToken)
        {
            _progressBeacon?.Dispose();
            
            // OK requests a timeline sync run. FAILED shows a summary toast only for a
            // multi-selection, because single-entry failures already go through
            // ShowWarnToastIfSingleSelect. CANCELLED shows nothing.
            switch(executionResult)
            {
                case ExecutionResult.OK:
                    _timelineSyncService.RequestRun();
                    break;
                case ExecutionResult.FAILED:
                    if (IsMultiselect)
                    {
                        Notifications.ShowToast?.Invoke(ToastSettings.Warn(Messages.DocumentsCouldNotBeAdddedToCollectionOrFolder));
                    }
                    break;
                case ExecutionResult.CANCELLED:
                    break;
            }

            return Task.CompletedTask;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                // If the document does not belong to me, verify that the user may manage its sharings
                if (entry.Right != RegistryRight.OWNER)
                {
                    // The beacon's token is used when a progress window exists, otherwise cToken;
                    // the add calls below make the same choice.
                    var hasRightToCopyOrAdd = await _rightsResource.HasRemoteActiveRightForGrantAsync(entry, Grant.MANAGE_SHARINGS, _progressBeacon?.Token ?? cToken);
                    if (!hasRightToCopyOrAdd)
                    {
                        Logger.Warn($"Document {entry.LogName} cannot be added to another location. User lacks {Grant.MANAGE_SHARINGS} on document.");
                        ShowWarnToastIfSingleSelect(Messages.AddToCollectionNotificationErrorPermissions, entry);
                        return ExecutionResult.FAILED;
                    }
                }


                // A selected folder takes precedence; otherwise the entry goes to the selected
                // collection.
                if (_folderBrowserResult.HasSelectedFolder)
                {
                    return await AddToFolderAsync(entry, _folderBrowserResult.SelectedFolder, _progressBeacon?.Token ?? cToken);
                }
                else
                {
                    return await AddToCollectionAsync(entry, _folderBrowserResult.SelectedCollection, _progressBeacon?.Token ?? cToken);
                }
                
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends this entry as CANCELLED, with no log and no toast.
                return ExecutionResult.CANCELLED;
            }
#pragma warning disable CA1031
            catch (Exception exc) when (exc.IsConnectionError())
            {
                // A connection error marks the tracker disconnected and shows no toast. Other
                // exceptions are logged with the exception and show a warning for a single
                // selection.
                Logger.Warn($"Failed to add document {entry.LogName} to new location (Collection: '{_folderBrowserResult.SelectedCollection}' Folder: '{_folderBrowserResult.SelectedFolder}'). Connection error.");
                _connectivityTracker.SetDisconnected();
                return ExecutionResult.FAILED;
            }
            catch (Exception exc)
            {
                Logger.Warn($"Failed to add document {entry.LogName} to new location (Collection: '{_folderBrowserResult.SelectedCollection}' Folder: '{_folderBrowserResult.SelectedFolder}')", exc);
                ShowWarnToastIfSingleSelect(Messages.DocumentCouldNotBeAdddedToCollectionOrFolder, entry);
                return ExecutionResult.FAILED;
            }
#pragma warning restore CA1031
        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry,CancellationToken cToken)
        {
            // Offered only for documents linked to the backend with no pending local change; a
            // document with IsLocalChange set does not get this action.
            return Task.FromResult<bool>(entry.FileType.IsDocument() && entry.HasBackendConnection && !entry.IsLocalChange);
        }

        private async Task<ExecutionResult> AddToFolderAsync(RegistryEntry entry, string folderId, CancellationToken cToken)
        {
            var fullMetadata = await _documentRestClient.GetDocumentMetadataAsync(entry.UserId, entry.BackendId, cToken);
            // A null folder list in the metadata counts as being in no folder.
            var isAlreadyInSelectedFolder = fullMetadata.Folders?.Contains(folderId) ?? false;

            // If the document is already in the chosen folder, it fails with a log entry but no
            // toast.
            if (isAlreadyInSelectedFolder)
            {
                Logger.Warn($"Cannot add {entry.LogName} to folder '{folderId}' because it is already in the selected folder.");
                return ExecutionResult.FAILED;
            }

            await _folderRestClient.AddDocumentAsync(entry.UserId, entry.BackendId, folderId, cToken);
            return ExecutionResult.OK;
        }
        private async Task<ExecutionResult> AddToCollectionAsync(RegistryEntry entry, string collectionId, CancellationToken cToken)
        {
            var fullMetadata = await _documentRestClient.GetDocumentMetadataAsync(entry.UserId, entry.BackendId, cToken);
            // The query is built from the collection id, the document's backend id and its current
            // folder ids. A non-empty result is taken to mean the document already sits in a
            // folder of that collection.
            var folders = (await _foldersRestClient.GetFoldersAsync(FolderFetchParams.ByIdAndDocumentInCollection(entry.UserId, collectionId, entry.BackendId, fullMetadata.Folders), cToken)).ToList();

            // In that case only the first returned folder is removed and the method returns OK
            // without calling AddDocumentToCollectionAsync, which leaves the document at the
            // collection root.
            if (folders.Count > 0)
            {
                var firstFolderId = folders[0].Id;
                Logger.Warn($"Document is already in folder '{firstFolderId}' will move it to the root of collection '{collectionId}'.");
                await _folderRestClient.RemoveDocumentAsync(entry.UserId, entry.BackendId, firstFolderId, cancel: cToken);
                return ExecutionResult.OK;
            }

            var result = await _collectionRestClient.AddDocumentToCollectionAsync(entry.UserId, entry.BackendId, collectionId, cToken);
            // A null response counts as success; only HasFailedDocuments makes the entry fail.
            if (result?.HasFailedDocuments ?? false)
            {
                Logger.Warn($"Failed to add document {entry.LogName} to collection {collectionId}. The backend responded with a failure.");
                ShowWarnToastIfSingleSelect(Messages.DocumentCouldNotBeAdddedToCollectionOrFolder, entry);
                return ExecutionResult.FAILED;
            }

            return ExecutionResult.OK;
        }
    }

}
