/*
 * Decides whether the current user may apply a registry change (delete, change, rename or move) to
 * a registry entry. Each check runs in the same order: a filter on the entry type, then the active
 * right from _rightsResource, then archiving rules, then lock rules. An entry counts as archived
 * by its own status or, for a moved non-collection entry, by the status of its previous
 * collection, which is read from the database. Unarchiving mode and document deletion are per-user
 * boolean settings loaded through _dbExecutor.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Rights;
using TorneTor.Resource.Settings;
using Ninject;

namespace TorneTor.Resource.Users;

public class TenantSettingsResource : ITenantSettingsResource
{
    private readonly IRightsResource _rightsResource;
    private readonly IDbExecutor _dbExecutor;
    private readonly IConstantsResource _constantsResource;
    
    [Inject]
    public TenantSettingsResource(IRightsResource rightsResource, IDbExecutor dbExecutor, IConstantsResource constantsResource)
    {
        _rightsResource = rightsResource;
        _dbExecutor = dbExecutor;
        _constantsResource = constantsResource;
    }

    public Task<bool> CanUserPerformChangeAsync(RegistryChangeType changeType, RegistryEntry entry, CancellationToken cToken)
    {
        // Any change type not listed here, such as a creation, is allowed without any check.
        return changeType switch
        {
            RegistryChangeType.DELETED                => CanUserDeleteEntryAsync(entry, cToken),
            RegistryChangeType.CHANGED                  => CanUserChangeEntryAsync(entry, cToken),
            RegistryChangeType.Rename               => CanUserRenameEntryAsync(entry, cToken),
            RegistryChangeType.Moved                    => CanUserMoveEntryAsync(entry, cToken),
            _                                           => Task.FromResult(true)
        };
    }

    #region Private methods

    private async Task<bool> CanUserDeleteEntryAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // Tenant entries can never be deleted, whatever rights the user holds.
        if (entry.FileType.IsTenant())
        {
            return false;
        }

        if (!await _rightsResource.HasActiveRightForChangeAsync(entry, RegistryChangeType.DELETED, cToken))
        {
            // Without the delete right, only a document can be deleted, and only when the user's
            // "document-deletion" setting is on. This path skips the archiving check.
            return await IsUserAllowedToDeleteUnownedDocuments(entry, cToken);
        }

        if (await UserCannotChangeEntryDueToArchivingAsync(entry, cToken))
        {
            return false;
        }

        // A directory-like entry that still has children may be deleted only when
        // EnableDeleteFolderWithChildren is set. The short-circuit avoids the database query when
        // the flag is set or the entry is not a directory. Example: a folder with one child and
        // the flag off makes HasChildrenAsync return true, so the result is false.
        return _constantsResource.EnableDeleteFolderWithChildren
               || !entry.FileType.IsDirectoryRepresentation()
               || !await _dbExecutor.InvokeAsync<IRegistryPersistence, bool>((persistence, token) =>
                   persistence.HasChildrenAsync(entry.Id, token), cToken);
    }

    private async Task<bool> CanUserChangeEntryAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // Only documents can be changed; every other type is refused before rights are checked.
        if (!entry.FileType.IsDocument())
        {
            return false;
        }

        if (!await _rightsResource.HasActiveRightForChangeAsync(entry, RegistryChangeType.CHANGED, cToken))
        {
            return false;
        }

        if (await UserCannotChangeEntryDueToArchivingAsync(entry, cToken))
        {
            return false;
        }

        return !UserCannotChangeEntryDueToUnownedLock(entry);
    }

    private async Task<bool> CanUserRenameEntryAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (entry.FileType.IsTenant())
        {
            return false;
        }

        if (!await _rightsResource.HasActiveRightForChangeAsync(entry, RegistryChangeType.Rename, cToken))
        {
            return false;
        }

        // Archived entries follow per-type rename rules instead of the general archiving check.
        if (await IsArchivedAsync(entry, cToken))
        {
            return await CanUserRenameArchivedEntry(entry, cToken);
        }

        // Only a document is blocked by a lock that another user holds.
        if (entry.FileType == RegistryType.Document && IsLockedByOtherUser(entry))
        {
            return false;
        }

        return true;
    }

    private async Task<bool> CanUserRenameArchivedEntry(RegistryEntry entry, CancellationToken cToken)
    {
        // A document needs unarchiving mode, a collection is always allowed, and a folder needs to
        // be owned. Any other archived type is refused.
        return entry.FileType switch
        {
            RegistryType.Document   => await IsUserInUnArchivingModeAsync(entry, cToken),
            RegistryType.Collection => true,
            RegistryType.Folder  => entry.IsOwned,
            _                       => false
        };
    }

    private async Task<bool> CanUserMoveEntryAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // Collections and tenants cannot be moved.
        if (entry.FileType.IsCollection() || entry.FileType.IsTenant())
        {
            return false;
        }

        if (!await _rightsResource.HasActiveRightForChangeAsync(entry, RegistryChangeType.Moved, cToken))
        {
            return false;
        }

        if (!await IsArchivedAsync(entry, cToken))
        {
            return true;
        }

        // An archived entry may still move within its own collection without unarchiving mode.
        if (IsMovedWithinCollection(entry))
        {
            return true;
        }

        return await IsUserInUnArchivingModeAsync(entry, cToken);
    }

    /// <summary>
    /// Returns true when the entry is archived and not exempt. An owned folder is exempt, and so is
    /// a collection with no document under its FilePath prefix. Everything else is blocked unless
    /// the user is in unarchiving mode.
    /// </summary>
    public async Task<bool> UserCannotChangeEntryDueToArchivingAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (!await IsArchivedAsync(entry, cToken))
        {
            return false;
        }

        switch (entry.FileType)
        {
            case RegistryType.Folder:
                if (entry.IsOwned)
                {
                    return false;
                }
                break;

            case RegistryType.Collection:
            {
                var hasDocumentChildren = await _dbExecutor.InvokeAsync<IRegistryPersistence, bool>((p, token) =>
                    p.HasChildrenByPrefixAndTypeAsync(entry.FilePath, RegistryType.Document, token), cToken);
                if (!hasDocumentChildren)
                {
                    return false;
                }
                break;
            }
        }

        return !await IsUserInUnArchivingModeAsync(entry, cToken);
    }
    
    public bool UserCannotChangeEntryDueToUnownedLock(RegistryEntry entry)
    {
        return entry.FileType == RegistryType.Document
               && IsLockedByOtherUser(entry);
    }

    private static bool IsMovedWithinCollection(RegistryEntry entry)
    {
        // The null check keeps two null collection ids from counting as the same collection.
        return entry.CollectionId != null && entry.CollectionId == entry.PrevCollectionId;
    }

    private async Task<bool> IsArchivedAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (entry.IsStatusArchived)
        {
            return true;
        }

        // A collection is judged only by its own status. A moved entry of another type also counts
        // as archived when its previous collection is archived.
        return !entry.FileType.IsCollection() && entry.IsMoved && await WasEntryArchivedInPreviousCollection(entry, cToken);
    }

    private async Task<bool> WasEntryArchivedInPreviousCollection(RegistryEntry entry, CancellationToken cToken)
    {
        if (entry.PrevCollectionId == null)
        {
            return false;
        }
        
        var status = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryStatus?>(
            (persistence, token) => persistence.GetStatusByBackendIdAsync(entry.PrevCollectionId, token), cToken);
        // A missing status (null) counts as not archived.
        return status?.HasFlag(RegistryStatus.ARCHIVED) == true;
    }
    
    /// <summary>
    /// Loads the entry's user and returns false if none is found. Otherwise it reads the user's
    /// "unarchiving" boolean setting.
    /// </summary>
    private async Task<bool> IsUserInUnArchivingModeAsync(RegistryEntry entry, CancellationToken cToken)
    {
        var user = await _dbExecutor
            .InvokeAsync<IUserPersistence, Rest.Clients.User.UserData?>((persistence, token) =>
                persistence.LoadUserAsync(entry.UserId, token), cToken);
        if (user == null) return false;
        
        return await _dbExecutor.InvokeAsync<IUserSettingsPersistence, bool>(
            (persistence, token) => persistence.GetAsync("unarchiving", user.Id, token), cToken);
    }

    /// <summary>
    /// Applies only to documents; the user's "document-deletion" setting grants the deletion
    /// without the active delete right.
    /// </summary>
    private async Task<bool> IsUserAllowedToDeleteUnownedDocuments(RegistryEntry entry, CancellationToken cToken)
    {
        if (entry.FileType != RegistryType.Document) return false;
        
        var user = await _dbExecutor
            .InvokeAsync<IUserPersistence, Rest.Clients.User.UserData?>((persistence, token) =>
                persistence.LoadUserAsync(entry.UserId, token), cToken);
        if (user == null) return false;
        
        return await _dbExecutor.InvokeAsync<IUserSettingsPersistence, bool>(
            (persistence, token) => persistence.GetAsync("document-deletion", user.Id, token), cToken);
    }

   
    private bool IsLockedByOtherUser(RegistryEntry entry)
    {
        // LockedOwner marks a lock held by the current user, so only a lock without that flag is
        // foreign.
        return entry.Status.HasFlag(RegistryStatus.Locked) && !entry.Status.HasFlag(RegistryStatus.LockedOwner);
    }
    #endregion
}
