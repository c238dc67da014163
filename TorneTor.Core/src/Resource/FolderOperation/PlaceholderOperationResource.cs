/*
 * Decides whether a file-system operation on a synced placeholder (delete, move, rename,
 * hydrate/dehydrate or virtual-folder action) may go ahead, and turns a refusal into a toast for
 * the user. TestOperationAsync first checks the raw arguments and the Lost+Found paths. It then
 * looks up the source path's registry entry and runs a chain of checks in a fixed order: tenant,
 * generic, deletion, and finally pinning plus move- or rename-specific rules. Each check returns
 * PorOk to continue or a specific failure that stops the chain. NotifyUserOfOperationResult is
 * separate: it maps an operation and a result to a localized toast.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.Config;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Rights;
using TorneTor.Resource.Users;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using log4net;
using TorneTor.Localization.Features.Resource;

namespace TorneTor.Resource.FolderOperation;

/// <summary>
/// Holds no per-call state; every check reads the registry entry passed in or queries persistence,
/// rights and tenant settings through the injected services.
/// </summary>
public sealed class PlaceholderOperationResource : IPlaceholderOperationResource
{
    private readonly IDbExecutor _dbExecutor;
    private readonly ITenantSettingsResource _tenantSettingsResource;
    private readonly IPlaceholderResource _placeholderResource;
    private readonly IRightsResource _rightsResource;

    /// <summary>
    /// Every refusal that the checks log goes through this logger as a warning.
    /// </summary>
    private readonly ILog _logger = LogManager.GetLogger(typeof(PlaceholderOperationResource));

    public PlaceholderOperationResource(IDbExecutor dbExecutor, ITenantSettingsResource tenantSettingsResource,
        IPlaceholderResource placeholderResource, IRightsResource rightsResource)
    {
        _dbExecutor = dbExecutor;
        _tenantSettingsResource = tenantSettingsResource;
        _placeholderResource = placeholderResource;
        _rightsResource = rightsResource;
    }

    /// <summary>
    /// A non-OK result from the input or Lost+Found checks returns before any registry lookup, so
    /// those refusals need no database access.
    /// </summary>
    public async Task<PlaceholderOperationTestResult> TestOperationAsync(PlaceholderOperationTestArgs args, CancellationToken cToken)
    {
        PlaceholderOperationTestResult inputCheckResult = CheckOperationInputParameters(args.OperationType, args.SourcePath, args.DestinationPath);
        if (inputCheckResult != PlaceholderOperationTestResult.PorOk)
        {
            return inputCheckResult;
        }
        
        // Runs before the registry lookup, so Lost+Found rules hold even for paths with no
        // registry entry.
        PlaceholderOperationTestResult lostFoundResult = TestLostFoundOperations(args.SourcePath, args.DestinationPath);
        if (lostFoundResult != PlaceholderOperationTestResult.PorOk)
        {
            return lostFoundResult;
        }
        
        RegistryEntry entry = await _placeholderResource.GetEntryForPlaceholderAsync(args.SourcePath, cToken);
        if (entry == null)
        {
            // Operations on paths that do not have an entry in the registry are allowed
            return PlaceholderOperationTestResult.PorOk;
        }

        // The entry exists at this point, so the chained checks may read its FileType, rights and
        // ids without null checks.
        return await TestOperationAsync(args.OperationType, entry, args.DestinationPath, args.ProcessName, cToken);
    }

    /// <summary>
    /// Runs the checks in a fixed order and returns the first failure. A delete that passes its own
    /// checks still falls through to CheckMoveAndRenameOperationsAsync, where the pinning test can
    /// refuse it; only moves and renames get further checks there.
    /// </summary>
    private async Task<PlaceholderOperationTestResult> TestOperationAsync(PlaceholderOperation operationType, RegistryEntry registryEntry, string destinationPath, string processName, CancellationToken cToken)
    {
        // Operations on tenant-level are never allowed
        if (registryEntry.FileType == RegistryType.TENANT)
        {
            _logger.Warn($"Attempted to perform {operationType} operation on tenant {registryEntry.LogName}. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailTenant;
        }
        
        // Hydrate/dehydrate skips the virtual-folder, archive and top-level-folder checks, but it
        // still reaches the pinning check below.
        if (operationType != PlaceholderOperation.PopHydrateDehydrate)
        {
            PlaceholderOperationTestResult genericCheckResult = await CheckGenericOperationsAsync(operationType, registryEntry, cToken);
            if (genericCheckResult != PlaceholderOperationTestResult.PorOk)
            {
                return genericCheckResult;
            }
        }
        
        if (operationType == PlaceholderOperation.PopDelete)
        {
            PlaceholderOperationTestResult deletionCheckResult = await CheckDeletionOperationAsync(registryEntry, processName, cToken);
            if (deletionCheckResult != PlaceholderOperationTestResult.PorOk)
            {
                return deletionCheckResult;
            }
        }
        
        // Every operation type that got this far ends here. For PopDelete, PopHydrateDehydrate or
        // PopInVirtualFolder this returns either PorFailPinning or PorOk, because the switch has
        // cases only for move and rename.
        return await CheckMoveAndRenameOperationsAsync(operationType, registryEntry, destinationPath, cToken);
    }

    /// <summary>
    /// Rejects malformed calls before anything else. Every failure here is PorFailUnknown, which
    /// the move and rename notifiers list among the results that show no toast.
    /// </summary>
    private PlaceholderOperationTestResult CheckOperationInputParameters(PlaceholderOperation operationType, string sourcePath, string destinationPath)
    {
        // Unknown operations are not allowed
        if (operationType == PlaceholderOperation.PopNone)
        {
            _logger.Warn($"{nameof(PlaceholderOperation.PopNone)} operation type provided. Ignoring placeholder operation test.");
            return PlaceholderOperationTestResult.PorFailUnknown;
        }
        
        // Operations on null or empty paths are not allowed
        if (sourcePath.IsNullOrEmpty())
        {
            _logger.Warn($"Null or empty {nameof(sourcePath)} provided. Ignoring placeholder operation test.");
            return PlaceholderOperationTestResult.PorFailUnknown;
        }
        
        // Operations without the relevant destination path are not allowed
        if (operationType is PlaceholderOperation.PopMove or PlaceholderOperation.PopRename)
        {
            if (destinationPath.IsNullOrEmpty())
            {
                _logger.Warn($"Null or empty {nameof(destinationPath)} provided with operation {operationType}. Ignoring placeholder operation test.");
                return PlaceholderOperationTestResult.PorFailUnknown;
            }
        }

        return PlaceholderOperationTestResult.PorOk;
    }

    /// <summary>
    /// Checks shared by every operation except hydrate/dehydrate. Order matters: the virtual-folder
    /// case returns before the archive and top-level tests, so it never reaches them.
    /// </summary>
    private async Task<PlaceholderOperationTestResult> CheckGenericOperationsAsync(PlaceholderOperation operationType, RegistryEntry registryEntry, CancellationToken cToken)
    {
        // Operations in the virtual folder are allowed as they are not backed by placeholders
        if (operationType == PlaceholderOperation.PopInVirtualFolder)
        {
            return PlaceholderOperationTestResult.PorOk;
        }

        // Only collections are tested for archiving here. Documents and folders are tested later
        // by the delete, move and rename checks.
        if (registryEntry.FileType == RegistryType.Collection)
        {
            if (await _tenantSettingsResource.UserCannotChangeEntryDueToArchivingAsync(registryEntry, cToken))
            {
                _logger.Warn($"Attempted to perform {operationType} operation on archived collection {registryEntry.LogName}. This is not allowed.");
                return PlaceholderOperationTestResult.PorFailArchived;
            }
        }

        if (await IsTopLevelSharedFolderAsync(registryEntry, cToken))
        {
            _logger.Warn($"Attempted to perform {operationType} operation on top-level folder {registryEntry.LogName}. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailTopLevelFolder;
        }

        return PlaceholderOperationTestResult.PorOk;
    }

    /// <summary>
    /// The archive test comes first and covers every entry type. After it, documents and
    /// directories follow different rules: ownership and process for documents, rights over the
    /// subtree for folders and collections.
    /// </summary>
    private async Task<PlaceholderOperationTestResult> CheckDeletionOperationAsync(RegistryEntry entry, string processName, CancellationToken cToken)
    {
        if (await _tenantSettingsResource.UserCannotChangeEntryDueToArchivingAsync(entry, cToken))
        {
            _logger.Warn($"Attempted to delete archived entry {entry.LogName}. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailArchived;
        }
                            
        // A document owned by the user, or deleted by a process not in the blacklist, can pass
        // even when it is not owned; otherwise the user's admin setting decides.
        if (entry.FileType.IsDocument())
        {
            return await CheckDocumentDeletionOperation(entry, processName, cToken);
        }
                            
        return await CheckFolderDeletionOperationAsync(entry, cToken);
    }

    /// <summary>
    /// Reaching PorOk takes one of three routes: the user owns the document; a blacklist is
    /// configured and the calling process is not in it; or the user is an admin with document
    /// deletion enabled.
    /// </summary>
    private async Task<PlaceholderOperationTestResult> CheckDocumentDeletionOperation(RegistryEntry entry, string processName, CancellationToken cToken)
    {
        // User is owner
        if (entry.Right == RegistryRight.OWNER)
        {
            return PlaceholderOperationTestResult.PorOk;
        }
                                
        // Process is not blacklisted
        if (!string.IsNullOrWhiteSpace(Constants.UnownedDocumentDeletionProcessBlacklist))
        {
            // Only the executable name is compared, so a full path such as C:\Tools\app.exe is
            // reduced to app.exe first.
            string executableName = Path.GetFileName(processName);
            // Example: a blacklist of "a.exe;;b.exe" splits into ["a.exe", "b.exe"], because empty
            // entries are dropped.
            string[] blacklistedProcessNames = Constants.UnownedDocumentDeletionProcessBlacklist.Split(';', StringSplitOptions.RemoveEmptyEntries);
            // PorOk when the executable matches none of the names, ignoring case. With a blacklist
            // of "a.exe;b.exe", a call from b.exe (or B.EXE) falls through to the admin test,
            // while c.exe is allowed at once. A list made only of semicolons gives a zero length
            // and also falls through.
            if (blacklistedProcessNames.Length != 0 && blacklistedProcessNames.All(name => !executableName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                return PlaceholderOperationTestResult.PorOk;
            }
        }
                                    
        // Unowned document may only be deleted by admins with the setting enabled
        if (!await IsDeletionOfUnownedDocumentsAllowedAsync(entry, cToken))
        {
            return PlaceholderOperationTestResult.PorFailUnowned;
        }
                                    
        return PlaceholderOperationTestResult.PorOk;
    }

    /// <summary>
    /// When the entry's own delete right passes, the database still has to confirm the whole folder
    /// can be deleted with the user's current rights. A folder is refused if it holds documents the
    /// user does not own or folders that are read-only.
    /// </summary>
    private async Task<PlaceholderOperationTestResult> CheckFolderDeletionOperationAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // The right is read once and used for both folders and collections. The two types report
        // different results: PorFailInsufficientRights for a folder, PorFailUnowned for a collection.
        bool hasDeleteRight = await _rightsResource.HasActiveRightForChangeAsync(entry, RegistryChangeType.DELETED, cToken);

        if (entry.FileType.IsFolder() && !hasDeleteRight)
        {
            return PlaceholderOperationTestResult.PorFailInsufficientRights;
        }

        if (entry.FileType.IsCollection() && !hasDeleteRight)
        {
            return PlaceholderOperationTestResult.PorFailUnowned;
        }

        // The decision is made in the database from the entry id alone, so it reflects the stored
        // registry state rather than anything on disk.
        if (!await _dbExecutor.InvokeAsync<IRegistryPersistence, bool>((p, token) => p.CanDeleteFolderWithCurrentRights(entry.Id, token), cToken))
        {
            _logger.Warn($"Attempted to delete folder or collection {entry.LogName} but it contains either documents of which the user is not the owner or folders with read-only right. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailInsufficientRights;
        }

        return PlaceholderOperationTestResult.PorOk;
    }

    /// <summary>
    /// The pinning test comes before the switch, so a pinning directory blocks every operation that
    /// reaches this method, deletes included. Only PopMove and PopRename get extra checks; every
    /// other type returns PorOk.
    /// </summary>
    private Task<PlaceholderOperationTestResult> CheckMoveAndRenameOperationsAsync(PlaceholderOperation operationType, RegistryEntry registryEntry, string destinationPath, CancellationToken cToken)
    {
        if (IsDirectoryPinning(registryEntry))
        {
            _logger.Warn($"Attempted to move directory {registryEntry.LogName} which is currently being pinned. This is not allowed.");
            return Task.FromResult(PlaceholderOperationTestResult.PorFailPinning);
        }
        
        switch (operationType)
        {
            case PlaceholderOperation.PopMove:
                return CheckMoveOperationsAsync(registryEntry, destinationPath, cToken);
            case PlaceholderOperation.PopRename:
                return CheckRenameOperationsAsync(registryEntry, cToken);
            default:
                return Task.FromResult(PlaceholderOperationTestResult.PorOk);
        }
    }

    /// <summary>
    /// Path-only checks (collection, top level, other tenant) run before any database lookup. Those
    /// that need the destination parent's registry entry run after it.
    /// </summary>
    private async Task<PlaceholderOperationTestResult> CheckMoveOperationsAsync(RegistryEntry registryEntry, string destinationPath, CancellationToken cToken)
    {
        // Collections cannot be moved
        if (registryEntry.FileType == RegistryType.Collection)
        {
            _logger.Warn($"Attempted to move collection {registryEntry.LogName}. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailMoveCollection;
        }
                            
        // Only the parent directory of the destination is compared, so moving an entry to
        // SyncBaseDir\name is refused, while moving it to SyncBaseDir\tenant\name is not caught
        // here.
        if (IsMoveToTopLevel(destinationPath))
        {
            // Top-level is part of sync directory but directories must not be placed at top-level
            _logger.Warn($"Attempted to move entry {registryEntry.LogName} to top-level. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailMoveToRoot;
        }

        if (IsMoveToOtherTenant(registryEntry, destinationPath))
        {
            _logger.Warn($"Attempted to move entry {registryEntry.LogName} to other tenant. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailMoveToOtherTenant;
        }

        // The destination path names the moved item itself, so its parent folder is the entry
        // whose rights, tenant status and errors apply.
        string destinationParentPath = Path.GetDirectoryName(destinationPath);
        RegistryEntry targetRegistryEntry = await _placeholderResource.GetEntryForPlaceholderAsync(destinationParentPath, cToken);
        
        // Move out of archived collection is denied
        if (await _tenantSettingsResource.UserCannotChangeEntryDueToArchivingAsync(registryEntry, cToken))
        {
            // An archived entry may move only inside its own collection. When the target parent
            // has no registry entry, its collection cannot be confirmed, so the move is refused.
            if (targetRegistryEntry == null || targetRegistryEntry.CollectionId != registryEntry.CollectionId)
            {
                _logger.Warn($"Attempted to move archived entry {registryEntry.LogName}. This is not allowed.");
                return PlaceholderOperationTestResult.PorFailArchived;
            }
        }
        
        // Target registry entry is not found
        if (targetRegistryEntry == null)
        {
            return PlaceholderOperationTestResult.PorOk;
        }

        // Move to tenant-level is denied
        if (targetRegistryEntry.FileType == RegistryType.TENANT)
        {
            _logger.Warn($"Attempted to move entry {registryEntry.LogName} to tenant-level in {targetRegistryEntry.LogName}. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailTenant;
        }
        
        // Move into hierarchies with sync errors is denied
        if (await _dbExecutor.InvokeAsync<IRegistryPersistence, bool>((p, token) => p.HasAncestorWithErrorAsync(targetRegistryEntry.Id, token), cToken))
        {
            _logger.Warn($"Attempted to move entry {registryEntry.LogName} to new parent {targetRegistryEntry.LogName} which has an error status itself or in its hierarchy. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailMoveToErrorHierarchy;
        }
        
        // The rights check uses both the source entry and the target parent, so losing a right on
        // either side refuses the move.
        if (!await _rightsResource.HasActiveRightForMoveAsync(registryEntry, targetRegistryEntry, cToken))
        {
            _logger.Warn($"Attempted to move entry {registryEntry.LogName} to new parent {targetRegistryEntry.LogName} but lacking permissions in source or target. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailInsufficientRights;
        }

        return PlaceholderOperationTestResult.PorOk;
    }

    /// <summary>
    /// Folders and collections need the Rename change right, while documents are checked for
    /// archive and lock state instead. Entry types not listed in the switch fall through to PorOk.
    /// </summary>
    private async Task<PlaceholderOperationTestResult> CheckRenameOperationsAsync(RegistryEntry registryEntry, CancellationToken cToken)
    {
        switch (registryEntry.FileType)
        {
            case RegistryType.Folder or RegistryType.Collection:
                if (!await _rightsResource.HasActiveRightForChangeAsync(registryEntry, RegistryChangeType.Rename, cToken))
                {
                    return PlaceholderOperationTestResult.PorFailInsufficientRights;
                }
                break;
            case RegistryType.Document:
                return await CheckDocumentRenameOperation(registryEntry, cToken);
            case RegistryType.TENANT:
                return PlaceholderOperationTestResult.PorFailTenant;
        }

        return PlaceholderOperationTestResult.PorOk;
    }

    /// <summary>
    /// The archive test runs before the lock test, so an archived document that is also locked
    /// reports PorFailArchived.
    /// </summary>
    private async Task<PlaceholderOperationTestResult> CheckDocumentRenameOperation(RegistryEntry registryEntry, CancellationToken cToken)
    {
        if (await _tenantSettingsResource.UserCannotChangeEntryDueToArchivingAsync(registryEntry, cToken))
        {
            _logger.Warn($"Attempted to rename archived document {registryEntry.LogName}. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailArchived;
        }
                            
        // The lock test is synchronous and uses only the entry's data, with no database call.
        if (_tenantSettingsResource.UserCannotChangeEntryDueToUnownedLock(registryEntry))
        {
            _logger.Warn($"Attempted to rename document {registryEntry.LogName} which is currently locked by another user. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailLocked;
        }
        
        return PlaceholderOperationTestResult.PorOk;
    }

    /// <summary>
    /// Only delete, move and rename produce a toast; every other operation returns at once. A PorOk
    /// result, or one not listed in the per-operation switch, shows nothing.
    /// </summary>
    public void NotifyUserOfOperationResult(PlaceholderOperation operation, PlaceholderOperationTestResult result, string path)
    {
        switch (operation)
        {
            // A default label placed first still matches only values no other case covers, so the
            // order of the cases does not change behaviour.
            default:
                return;
            case PlaceholderOperation.PopDelete:
                NotifyUserOfDeletionResult(result, path);
                break;
            case PlaceholderOperation.PopMove:
                NotifyUserOfMoveResult(result, path);
                break;
            case PlaceholderOperation.PopRename:
                NotifyUserOfRenameResult(result, path);
                break;
        }
    }

    /// <summary>
    /// Pinning and Lost+Found failures are listed with no action, so neither shows a delete toast.
    /// Any result not listed here does not show one either.
    /// </summary>
    private void NotifyUserOfDeletionResult(PlaceholderOperationTestResult result, string path)
    {
        switch (result)
        {
            case PlaceholderOperationTestResult.PorFailInsufficientRights:
                // ShowToast is invoked through a null-conditional call, so when no handler is
                // attached, nothing is shown and no exception is thrown.
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationDeleteInsufficientRights, path));
                break;
            case PlaceholderOperationTestResult.PorFailUnowned:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationDeleteUnowned, path));
                break;
            case PlaceholderOperationTestResult.PorFailTenant:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationDeleteTenant, path));
                break;
            case PlaceholderOperationTestResult.PorFailArchived:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationDeleteArchived, path));
                break;
            case PlaceholderOperationTestResult.PorFailTopLevelFolder:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationDeleteTopLevelFolder, path));
                break;
            case PlaceholderOperationTestResult.PorFailPinning:
            case PlaceholderOperationTestResult.PorFailLostAndFound:
                break;
        }
    }

    /// <summary>
    /// Maps each move refusal to its own message. Locked, unowned, other-pinning and unknown
    /// failures are listed without an action and show no toast.
    /// </summary>
    private void NotifyUserOfMoveResult(PlaceholderOperationTestResult result, string path)
    {
        switch (result)
        {
            case PlaceholderOperationTestResult.PorFailLostAndFound:
                // The message is a format string, and the folder name Lost+Found is filled in as
                // its argument.
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(string.Format(Messages.PlaceholderOpNotificationMoveLostAndFound, "Lost+Found"), path));
                break;
            case PlaceholderOperationTestResult.PorFailLostAndFoundRoot:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(string.Format(Messages.PlaceholderOpNotificationMoveLostAndFoundRoot, "Lost+Found"), path));
                break;
            case PlaceholderOperationTestResult.PorFailTenant:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationMoveTenant, path));
                break;
            case PlaceholderOperationTestResult.PorFailMoveToOtherTenant:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationMoveToOtherTenant, path));
                break;
            case PlaceholderOperationTestResult.PorFailMoveToRoot:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationMoveToRoot, path));
                break;
            case PlaceholderOperationTestResult.PorFailMoveToTenant:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationMoveToTenant, path));
                break;
            case PlaceholderOperationTestResult.PorFailMoveToErrorHierarchy:
                // This message comes from the feature-specific resource class, not from Messages
                // like the other toasts.
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(PlaceholderOperationResourceMessages.MoveIntoFolderWithSyncErrorDenied, path));
                break;
            case PlaceholderOperationTestResult.PorFailMoveCollection:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationMoveCollections, path));
                break;
            case PlaceholderOperationTestResult.PorFailArchived:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationMoveArchived, path));
                break;
            case PlaceholderOperationTestResult.PorFailTopLevelFolder:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationMoveTopLevelFolder, path));
                break;
            case PlaceholderOperationTestResult.PorFailPinning:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationMovePinning, path));
                break;
            case PlaceholderOperationTestResult.PorFailInsufficientRights:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationMoveInsufficientRights, path));
                break;
            case PlaceholderOperationTestResult.PorFailLocked:
            case PlaceholderOperationTestResult.PorFailUnowned:
            case PlaceholderOperationTestResult.PorFailOtherPinning:
            case PlaceholderOperationTestResult.PorFailUnknown:
                break;
        }
    }

    /// <summary>
    /// Same pattern as the move notifier, but with rename messages. Move-only failures, together
    /// with unowned, other-pinning and unknown results, show no toast.
    /// </summary>
    private void NotifyUserOfRenameResult(PlaceholderOperationTestResult result, string path)
    {
        switch (result)
        {
            case PlaceholderOperationTestResult.PorFailLostAndFound:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(string.Format(Messages.PlaceholderOpNotificationRenameLostAndFound, "Lost+Found"), path));
                break;
            case PlaceholderOperationTestResult.PorFailLostAndFoundRoot:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(string.Format(Messages.PlaceholderOpNotificationRenameLostAndFoundRoot, "Lost+Found"), path));
                break;
            case PlaceholderOperationTestResult.PorFailTenant:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationRenameTenant, path));
                break;
            case PlaceholderOperationTestResult.PorFailArchived:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationRenameArchived, path));
                break;
            case PlaceholderOperationTestResult.PorFailLocked:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationRenameLocked, path));
                break;
            case PlaceholderOperationTestResult.PorFailTopLevelFolder:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationRenameTopLevelFolder, path));
                break;
            case PlaceholderOperationTestResult.PorFailPinning:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationRenamePinning, path));
                break;
            case PlaceholderOperationTestResult.PorFailInsufficientRights:
                Notifications.ShowToast?.Invoke(ToastSettings.PathError(Messages.PlaceholderOpNotificationRenameInsufficientRights, path));
                break;
            case PlaceholderOperationTestResult.PorFailMoveToTenant:
            case PlaceholderOperationTestResult.PorFailMoveToRoot:
            case PlaceholderOperationTestResult.PorFailMoveCollection:
            case PlaceholderOperationTestResult.PorFailUnowned:
            case PlaceholderOperationTestResult.PorFailOtherPinning:
            case PlaceholderOperationTestResult.PorFailUnknown:
                break;
        }
    }

    /// <summary>
    /// Only Folder entries are tested. The result is true whenever the persistence query returns
    /// any entry for this entry's user id and backend id.
    /// </summary>
    private async Task<bool> IsTopLevelSharedFolderAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (entry.FileType != RegistryType.Folder)
        {
            return false;
        }

        RegistryEntry topLevelSharedFolder = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
            (p, token) => p.GetTopLevelSharedFoldersForUserAndBackendIdAsync(entry.UserId, entry.BackendId, token), cToken);
        
        return topLevelSharedFolder != null;
    }

    /// <summary>
    /// Both conditions are needed: a document never counts as pinning here, and neither does a
    /// directory that is not currently pinning.
    /// </summary>
    private bool IsDirectoryPinning(RegistryEntry registryEntry)
    {
        return registryEntry.FileType.IsDirectoryRepresentation() && registryEntry.IsPinning;
    }

    /// <summary>
    /// Both conditions are needed to allow the deletion. The user record must exist and be an
    /// admin, and that user's "document-deletion" setting must be true. A missing user counts as
    /// not an admin.
    /// </summary>
    private async Task<bool> IsDeletionOfUnownedDocumentsAllowedAsync(RegistryEntry entry, CancellationToken cToken)
    {
        UserData user = await _dbExecutor.InvokeAsync<IUserPersistence, UserData>((p, token) => p.LoadUserAsync(entry.UserId, token), cToken);
        if (user == null || !user.IsAdmin)
        {
            _logger.Warn($"Attempted to delete unowned document {entry.LogName}. This is not allowed.");
            return false;
        }

        if (!await _dbExecutor.InvokeAsync<IUserSettingsPersistence, bool>((p, token) => p.GetAsync("document-deletion", user.Id, token), cToken))
        {
            _logger.Warn($"Attempted to delete unowned document {entry.LogName}. User '{user.Id}' has admin role but document-deletion is disabled. This is not allowed.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// The Lost+Found rules apply only when the destination lies inside the sync directory;
    /// otherwise this check passes. The order of the tests decides which failure is reported: the
    /// base folder as source comes first, then a destination one level below the base, then a
    /// source one level below it.
    /// </summary>
    private PlaceholderOperationTestResult TestLostFoundOperations(string sourcePath, string destinationPath)
    {
        if (!DataPathUtils.IsPathInSyncDir(destinationPath))
        {
            return PlaceholderOperationTestResult.PorOk;
        }
        
        if (IsPathLostFoundFolder(sourcePath))
        {
            _logger.Warn($"Attempted to move or rename the Lost+Found folder inside the sync directory. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailLostAndFound;
        }
        
        if (IsLostFoundRootPath(destinationPath))
        {
            _logger.Warn($"Attempted to move to or rename in the Lost+Found root directory. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailLostAndFoundRoot;
        }
        
        if (IsLostFoundRootPath(sourcePath))
        {
            _logger.Warn($"Attempted to move or rename a Lost+Found tenant folder inside the sync directory. This is not allowed.");
            return PlaceholderOperationTestResult.PorFailLostAndFoundRoot;
        }
        
        return PlaceholderOperationTestResult.PorOk;
    }

    /// <summary>
    /// Matches only the Lost+Found base folder itself, compared as a whole path and ignoring case.
    /// Paths below it do not match.
    /// </summary>
    private static bool IsPathLostFoundFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        
        return DataPathUtils.GetLostAndFoundBasePath().Equals(path, StringComparison.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// True only for a direct child of the Lost+Found base. Example: with base B, the path
    /// B\TenantA gives the relative path "TenantA" and is true, while B\TenantA\file.txt gives
    /// "TenantA\file.txt", which contains a separator after trimming, and is false.
    /// </summary>
    private static bool IsLostFoundRootPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        
        // The base folder itself is excluded here, so it is reported by IsPathLostFoundFolder
        // instead of counting as a root child.
        if (IsPathLostFoundFolder(path))
        {
            return false;
        }
        
        string relative = DataPathUtils.GetRelativePath(DataPathUtils.GetLostAndFoundBasePath(), path);
        // Both backslash and forward slash are checked, so a relative path using either separator
        // is treated as deeper than one level.
        if (string.IsNullOrWhiteSpace(relative) || relative.Trim('\\').Contains('\\') || relative.Trim('/').Contains('/'))
        {
            return false;
        }
        
        return true;
    }

    /// <summary>
    /// The destination's parent is compared in two forms, with and without the volume prefix, since
    /// either form may be passed in. Case is ignored.
    /// </summary>
    private static bool IsMoveToTopLevel(string destinationPath)
    {
        string destinationParentPath = Path.GetDirectoryName(destinationPath);
        string topLevelPath = DataPathUtils.SyncBaseDir[2..]; // the volume part needs to be removed
        return destinationParentPath.Equals(topLevelPath, StringComparison.OrdinalIgnoreCase) ||
               destinationParentPath.Equals(DataPathUtils.SyncBaseDir, StringComparison.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Tenants are told apart by the first segment of each path. Example: an entry stored as
    /// TenantA\Docs\a.txt moved to a destination whose internal path is TenantB\Docs gives TenantA
    /// against TenantB, so the result is true. Case is ignored.
    /// </summary>
    private static bool IsMoveToOtherTenant(RegistryEntry entry, string destinationPath)
    {
        if (entry == null)
        {
            return false;
        }
        
        // A null internal path means the destination could not be mapped into the sync tree, and
        // then no tenant comparison is made.
        string destinationInternalPath = DataPathUtils.GetInternalRelativePath(destinationPath);
        if (destinationInternalPath == null)
        {
            return false;
        }

        string[] destinationParts = destinationInternalPath.Trim(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
        if (destinationParts.Length == 0)
        {
            return false;
        }

        // The entry's stored FilePath is compared in the same separator-separated form as the
        // destination, and without regard to case.
        string[] entryParts = entry.FilePath.Trim(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
        if (entryParts.Length == 0)
        {
            return false;
        }

        // Only the first segments are compared, so moves between any two folders within the same
        // tenant are not affected by this check.
        string entryRoot = entryParts[0];
        string destinationRoot = destinationParts[0];
        if (!entryRoot.Equals(destinationRoot, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
