/*
 * Enforces which create, delete and move operations the sync tree allows. Actions refused by
 * policy throw DeniedActionOperationException, and conflicts throw FileSystemOperationException
 * carrying an NTSTATUS code. The create checks use the caller's IRegistryPersistence to ask the
 * registry persistence resource whether a path is synced. The delete and move checks read only the
 * entries and paths they are given. No method returns a value; returning normally means the
 * operation may proceed.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFileSystem;
using TorneTor.FileSystem.Exceptions;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Utils;
using Vanara.PInvoke;

namespace TorneTor.FileSystem.Resources;

public class ValidationResource(IRegistryPersistenceResource registryPersistenceResource) : IValidationResource
{
    private readonly IRegistryPersistenceResource _registryPersistenceResource = registryPersistenceResource;

    /// <summary>
    /// The tenant check runs first, so a document directly under the tenant root is refused with
    /// CREATE_IN_ROOT_FOLDER before any database lookup.
    /// </summary>
    public async Task ValidateCreateDocumentAsync(IRegistryPersistence registryPersistence, string fileName, RegistryEntry parentEntry, CancellationToken cToken)
    {
        // Do not allow documents outside of synced folders
        if (parentEntry.FileType == RegistryType.TENANT)
        {
            throw new DeniedActionOperationException("Creating documents in root folder is not allowed", DeniedAction.CREATE_IN_ROOT_FOLDER);
        }

        // Do not allow documents outside of synced folders
        if (!await _registryPersistenceResource.IsSyncedPathAsync(registryPersistence, fileName, cToken))
        {
            throw new DeniedActionOperationException("Creating documents in root folder is not allowed", DeniedAction.MODIFY_NOT_SYNCED_FOLDER);
        }
    }

    public async Task ValidateCreateFolderAsync(IRegistryPersistence registryPersistence, string fileName, RegistryEntry parentEntry, CancellationToken cToken)
    {
        // A TENANT parent short-circuits the && and allows the folder with no lookup; otherwise
        // the folder's containing directory must be synced.
        bool denied = parentEntry.FileType != RegistryType.TENANT
            // Do not allow forbidden directories outside of synced folders
            && !(await _registryPersistenceResource.IsSyncedPathAsync(registryPersistence, Path.GetDirectoryName(fileName)!, cToken));

        if (denied)
        {
            throw new DeniedActionOperationException("Cannot create folders in indirectly synced folders", DeniedAction.MODIFY_NOT_SYNCED_FOLDER);
        }
    }

    public void ValidateDelete(RegistryEntry entry)
    {
        if (entry.FileType.IsTenant())
        {
            throw new DeniedActionOperationException("The tenant folder cannot be deleted", DeniedAction.DELETE_TENANT_FOLDER);
        }
    }

    public void ValidateMove(RegistryEntry movedEntry, RegistryEntry? targetEntry, string srcPath, string dstPath, bool replace)
    {
        if (movedEntry.FileType.IsTenant())
        {
            throw new DeniedActionOperationException("Moving a tenant is not allowed", DeniedAction.MOVE_TENANT_FOLDER);
        }

        // Parent directories are compared as plain strings. Equal parents mean a rename in place,
        // which skips both the deleting-target check and the lost-and-found check.
        bool isMovedParentDifferentThanTarget = Path.GetDirectoryName(srcPath) != Path.GetDirectoryName(dstPath);
        // A directory moved into a different parent, onto a target entry flagged DELETED, triggers
        // a toast and STATUS_DEVICE_BUSY because the target is still being removed.
        if (targetEntry != null
            && isMovedParentDifferentThanTarget
            && movedEntry.FileType.IsDirectoryRepresentation()
            && targetEntry.ChangeType.HasFlag(RegistryChangeType.DELETED))
        {
            Notifications.ShowToast?.Invoke(
                ToastSettings.EntryInfo(Messages.PathBeingDeleted, targetEntry));

            throw new FileSystemOperationException("Target directory is being deleted", NTStatus.STATUS_DEVICE_BUSY);
        }

        // A target flagged DELETED does not count as existing, so it never causes a name
        // collision, even without replace.
        if (!replace && targetEntry != null && !targetEntry.ChangeType.HasFlag(RegistryChangeType.DELETED))
        {
            throw new FileSystemOperationException("Target already exists", NTStatus.STATUS_OBJECT_NAME_COLLISION);
        }

        if (isMovedParentDifferentThanTarget && DataPathUtils.IsLostAndFoundPath(dstPath))
        {
            throw new DeniedActionOperationException("Not processing move to lost and found", DeniedAction.MODIFY_NOT_SYNCED_FOLDER);
        }
    }
}
