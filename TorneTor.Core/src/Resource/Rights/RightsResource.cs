/*
 * Keeps the locally stored right on registry entries in step with the server and decides whether
 * an operation on an entry may go ahead. Updates reach the registry persistence through the
 * database executor, keyed by backend id. Sync methods fetch the remote document, folder or
 * collection, pick the user's strongest direct right from its user and group sharing entries, and
 * write that right back. Permission checks map a change type or grant to a minimum right per file
 * type through a static table, then compare it with an active right read from the registry or
 * fetched from the server. When no right is required, or the active right is NONE, the operation
 * is allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Config;
using TorneTor.Model;
using TorneTor.Model.Folder;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Rest;
using TorneTor.Rest.Clients;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using log4net;

namespace TorneTor.Resource.Rights;

public class RightsResource : IRightsResource
{
    private readonly IDbExecutor _dbExecutor;
    private readonly IDocumentRestClient _documentRestClient;
    private readonly IFolderRestClient _folderRestClient;
    private readonly ICollectionRestClient _collectionRestClient;

    private readonly ILog _logger = LogManager.GetLogger(typeof(RightsResource));

    public RightsResource(IDbExecutor dbExecutor, IDocumentRestClient documentRestClient, IFolderRestClient folderRestClient, ICollectionRestClient collectionRestClient)
    {
        _dbExecutor = dbExecutor;
        _documentRestClient = documentRestClient;
        _folderRestClient = folderRestClient;
        _collectionRestClient = collectionRestClient;
    }

    #region Rights update

    /// <summary>
    /// Writes right, share type and target straight to the registry row found by backend id, inside
    /// a persistence scope opened by the executor; no in-memory entry is touched.
    /// </summary>
    public Task UpdateRightsOnEntryAsync(string backendId, RegistryRight newRight, RightsShareTargetType shareType, string? targetId, CancellationToken cToken)
    {
        return _dbExecutor.ExecuteAsync<IRegistryPersistence>((registryPersistence, token) =>
        {
            return registryPersistence.UpdateRightsByBackendIdAsync(backendId, newRight, shareType, targetId, token);
        }, cToken);
    }

    /// <summary>
    /// Sets the fields on the passed entry before persisting, so the caller's object already shows
    /// the new right; the debug line is only logged when the right value actually changes.
    /// </summary>
    public Task UpdateRightsOnEntryAsync(RegistryEntry entry, RegistryRight newRight, RightsShareTargetType shareType, string? targetId, CancellationToken cToken)
    {
        if (entry.Right != newRight)
        {
            _logger.Debug($"Changing rights on {entry.LogName} from {entry.Right} to {newRight}");
        }

        entry.Right = newRight;
        entry.RightShareType = shareType;
        entry.RightTargetId = targetId;

        return UpdateRightsOnEntryAsync(entry.BackendId, newRight, shareType, targetId, cToken);
    }

    /// <summary>
    /// An owner right is stored as a user share whose target is the entry's own user id.
    /// </summary>
    public Task UpdateRightToOwnerAsync(RegistryEntry entry, CancellationToken cToken)
    {
        return UpdateRightsOnEntryAsync(entry, RegistryRight.OWNER, RightsShareTargetType.USER, entry.UserId, cToken);
    }

    /// <summary>
    /// Resets the row to right NONE, share type NONE and a null target; permission checks treat a
    /// NONE active right as allowing the operation.
    /// </summary>
    public Task ClearRightsAsync(string backendId, CancellationToken cToken)
    {
        return UpdateRightsOnEntryAsync(backendId, RegistryRight.NONE, RightsShareTargetType.NONE, null, cToken);
    }

    #endregion

    #region remote update

    /// <summary>
    /// Dispatches on file type; only documents, folders and collections carry rights, and any other
    /// type throws before a remote call is made.
    /// </summary>
    public Task SyncEntryRightWithRemoteAsync(RegistryEntry entry, CancellationToken cToken)
    {
        switch (entry.FileType)
        {
            case RegistryType.Document:
                return SyncDocumentRightWithRemoteAsync(entry.UserId, entry.BackendId, cToken);
            case RegistryType.Folder:
                return SyncFolderRightWithRemoteAsync(entry.UserId, entry.BackendId, cToken);
            case RegistryType.Collection:
                return SyncCollectionRightWithRemoteAsync(entry.UserId, entry.BackendId, cToken);
            default:
                throw new InvalidOperationException($"Rights are not supported on {entry.FileType}");
        }
    }

    /// <summary>
    /// The REST call runs inside the executor callback, so the persistence scope stays open while
    /// the server is queried.
    /// </summary>
    public Task SyncCollectionRightWithRemoteAsync(string userId, string backendId, CancellationToken cToken)
    {
        return _dbExecutor.ExecuteAsync<IRegistryPersistence, IUserGroupPersistence>(
            async (registryPersistence, userGroupPersistence, token) =>
            {
                try
                {
                    var remoteCollection = await _collectionRestClient.GetCollectionAsync(userId, backendId, RestRequestFields.Metadata, token);

                    await ApplyCollectionRightFromRemoteAsync(registryPersistence, userGroupPersistence, userId, remoteCollection, token);
                }
                catch (NotFoundException)
                {
                    // A collection deleted on the server is only logged and its registry right is
                    // left unchanged; any other exception propagates to the caller.
                    _logger.Warn($"Not syncing direct rights on collection '{backendId}' because it no longer exists.");
                }
            }, cToken);
    }

    /// <summary>
    /// Takes persistences from the caller so it can be reused inside an executor scope the caller
    /// already holds; group membership is loaded first so that group shares count.
    /// </summary>
    public async Task ApplyCollectionRightFromRemoteAsync(IRegistryPersistence registryPersistence,
        IUserGroupPersistence userGroupPersistence, string userId, Collection collection, CancellationToken cToken)
    {
        var groups = await userGroupPersistence.GetGroupsForUserAsync(userId, cToken);
        var right = GetDirectRightOnCollection(userId, collection, groups);

        await registryPersistence.UpdateRightsByBackendIdAsync(collection.Id, right.Right, right.ShareType, right.TargetId, cToken);
    }

    public Task SyncFolderRightWithRemoteAsync(string userId, string backendId, CancellationToken cToken)
    {
        return _dbExecutor.ExecuteAsync<IRegistryPersistence, IUserGroupPersistence>(
            async (registryPersistence, userGroupPersistence, token) =>
            {
                try
                {
                    // Only the right and id fields are requested, which are exactly what
                    // ApplyFolderRightFromRemoteAsync reads.
                    var remoteFolder =
                        await _folderRestClient.GetFolderAsync(userId, backendId, [..FolderFields.RIGHT, ..FolderFields.ID], token);

                    await ApplyFolderRightFromRemoteAsync(registryPersistence, userGroupPersistence, userId, remoteFolder, token);
                }
                catch (NotFoundException)
                {
                    _logger.Warn($"Not syncing direct rights on folder '{backendId}' because it no longer exists.");
                }
            }, cToken);
    }

    public async Task ApplyFolderRightFromRemoteAsync(IRegistryPersistence registryPersistence, 
        IUserGroupPersistence userGroupPersistence, string userId, Folder folder, CancellationToken cToken)
    {
        var groups = await userGroupPersistence.GetGroupsForUserAsync(userId, cToken);
        var right = GetDirectRightOnFolder(userId, folder, groups);

        await registryPersistence.UpdateRightsByBackendIdAsync(folder.Id, right.Right, right.ShareType, right.TargetId, cToken);
    }

    /// <summary>
    /// Unlike the folder and collection variants, reports the outcome: true once the right was
    /// written, false when the document no longer exists on the server.
    /// </summary>
    public Task<bool> SyncDocumentRightWithRemoteAsync(string userId, string backendId, CancellationToken cToken)
    {
        return _dbExecutor.InvokeAsync<IRegistryPersistence, IUserGroupPersistence, bool>(
            async (registryPersistence, userGroupPersistence, token) =>
            {
                try
                {
                    var remoteDocument = await _documentRestClient.GetDocumentMetadataAsync(userId, backendId, token);

                    await ApplyDocumentRightFromRemoteAsync(registryPersistence, userGroupPersistence, userId, remoteDocument, token);
                    return true;
                }
                catch (NotFoundException)
                {
                    _logger.Warn($"Not syncing direct rights on document '{backendId}' because it no longer exists.");
                    return false;
                }
            }, cToken);
    }

    public async Task ApplyDocumentRightFromRemoteAsync(IRegistryPersistence registryPersistence, 
        IUserGroupPersistence userGroupPersistence, string userId, IDocumentBasicMetadata document, CancellationToken cToken)
    {
        var groups = await userGroupPersistence.GetGroupsForUserAsync(userId, cToken);
        var right = GetDirectRightOnDocument(userId, document, groups);

        await registryPersistence.UpdateRightsByBackendIdAsync(document.Id, right.Right, right.ShareType, right.TargetId, cToken);
    }

    /// <summary>
    /// Reads the right currently stored in the registry, not the server's;
    /// HasActiveRightForGrantAsync uses it for its local check.
    /// </summary>
    private Task<RegistryRight> GetActiveRightByBackendIdAsync(string backendId, CancellationToken cToken)
    {
        return _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryRight>((registryPersistence, token) =>
        {
            return registryPersistence.GetActiveRightByBackendIdAsync(backendId, token);
        }, cToken);
    }

    #endregion

    #region remote check

    /// <summary>
    /// Minimum right per grant and file type; a grant missing from a type's map needs no right at
    /// all, so for example a rename on a document, a rights change on a collection and any
    /// MANAGE_VERSIONS check are always allowed.
    /// </summary>
    private static readonly Dictionary<RegistryType, Dictionary<Grant, RegistryRight>> _minimumRightForGrantDefinition = new()
    {
        { 
            RegistryType.Document, 
            new()
            {
                { Grant.DELETE, RegistryRight.MANAGE },
                { Grant.ERASE, RegistryRight.OWNER },
                { Grant.LOCK, RegistryRight.EDIT },
                { Grant.MANAGE_EXTERNAL_LINKS, RegistryRight.MANAGE },
                { Grant.MANAGE_SHARINGS, RegistryRight.MANAGE }
            }
        },
        {
            RegistryType.Folder,
            new()
            {
                { Grant.DELETE, RegistryRight.MANAGE },
                { Grant.RENAME, RegistryRight.MANAGE },
                { Grant.ADD_DOCUMENTS, RegistryRight.EDIT },
                { Grant.REMOVE_DOCUMENTS, RegistryRight.EDIT },
                { Grant.MANAGE_SHARINGS, RegistryRight.MANAGE },
                { Grant.MANAGE_EXTERNAL_LINKS, RegistryRight.MANAGE },
                { Grant.ADD_FOLDERS, RegistryRight.MANAGE }
            }
        },
        {
            RegistryType.Collection,
            new()
            {
                { Grant.DELETE, RegistryRight.OWNER },
                { Grant.RENAME, RegistryRight.OWNER },
                { Grant.ADD_DOCUMENTS, RegistryRight.EDIT },
                { Grant.REMOVE_DOCUMENTS, RegistryRight.EDIT },
                { Grant.MANAGE_EXTERNAL_LINKS, RegistryRight.MANAGE },
                { Grant.ADD_FOLDERS, RegistryRight.MANAGE }
            }
        }
    };

    /// <summary>
    /// Documents may always be moved; folders need rights on both source and target, and any other
    /// type throws.
    /// </summary>
    public Task<bool> HasActiveRightForMoveAsync(RegistryEntry entry, RegistryEntry targetEntry, CancellationToken cToken)
    {
        switch (entry.FileType)
        {
            case RegistryType.Folder:
                return HasActiveRightForFolderMoveAsync(entry, targetEntry, cToken);
            case RegistryType.Document:
                return Task.FromResult(true);
        }

        throw new InvalidOperationException($"{entry.FileType}s cannot be moved");
    }

    /// <summary>
    /// Needs MANAGE_SHARINGS on the folder being moved and ADD_FOLDERS on the target, whose own
    /// file type picks the minimum right; the second registry lookup is skipped when the first
    /// check fails.
    /// </summary>
    private async Task<bool> HasActiveRightForFolderMoveAsync(RegistryEntry entry, RegistryEntry targetEntry, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(entry, nameof(entry));
        ArgumentNullException.ThrowIfNull(targetEntry, nameof(targetEntry));

        if (entry.FileType != RegistryType.Folder)
        {
            throw new InvalidOperationException("Cannot only check rights on folder move with this method");
        }

        if (!await HasActiveRightForGrantAsync(entry, Grant.MANAGE_SHARINGS, cToken))
        {
            return false;
        }

        if (!await HasActiveRightForGrantAsync(targetEntry, Grant.ADD_FOLDERS, cToken))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Change types with no matching grant are allowed after a warning instead of being refused.
    /// </summary>
    public Task<bool> HasActiveRightForChangeAsync(RegistryEntry entry, RegistryChangeType changeType, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(entry, nameof(entry));

        var grant = ChangeTypeToGrant(entry, changeType);
        if (grant == Grant.NONE)
        {
            _logger.Warn($"No grant for change type '{changeType}' on {entry.LogName} of type {entry.FileType}. Allowing operation.");
            return Task.FromResult(true);
        }

        return HasActiveRightForGrantAsync(entry, grant, cToken);
    }

    /// <summary>
    /// Local check against the registry; a NONE active right is read as unknown rather than as no
    /// access.
    /// </summary>
    private async Task<bool> HasActiveRightForGrantAsync(RegistryEntry entry, Grant grant, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(entry, nameof(entry));

        var requiredRight = GetRequiredRightForGrant(entry, grant);
        // no right required for this grant
        if (requiredRight == RegistryRight.NONE)
        {
            return true;
        }

        var activeRight = await GetActiveRightByBackendIdAsync(entry.BackendId, cToken);
        // no active right found in the registry => allow the operation
        if (activeRight == RegistryRight.NONE)
        {
            _logger.Warn($"No active right on {entry.LogName} for grant '{grant}'. Allowing operation.");
            return true;
        }

        // Relies on RegistryRight values being ordered by strength, so a larger integer means a
        // stronger right; equal rights pass.
        var hasSufficientRights = (int)activeRight >= (int)requiredRight;
        if (!hasSufficientRights)
        {
            _logger.Warn($"User '{entry.UserId}' does not have sufficient rights to perform '{grant}' on {entry.LogName}. Minimum required right: {requiredRight}, active right: {activeRight}");
        }

        return hasSufficientRights;
    }

    /// <summary>
    /// Same decision as the local check, but the active right is fetched from the server for the
    /// entry's user; types without rights throw.
    /// </summary>
    public async Task<bool> HasRemoteActiveRightForGrantAsync(RegistryEntry entry, Grant grant, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(entry, nameof(entry));

        var requiredRight = GetRequiredRightForGrant(entry, grant);
        // no right required for this grant
        if (requiredRight == RegistryRight.NONE)
        {
            return true;
        }

        var activeRight = entry.FileType switch
        {
            RegistryType.Folder => await FetchActiveRightForFolderAsync(entry, cToken),
            RegistryType.Collection => await FetchActiveRightForCollectionAsync(entry, cToken),
            RegistryType.Document => await FetchActiveRightForDocumentAsync(entry, cToken),
            _ => throw new InvalidOperationException($"Rights are not supported on {entry.FileType}")
        };
        // NONE also comes back when permission handling is switched off, so every check then
        // passes.
        if (activeRight == RegistryRight.NONE)
        {
            return true;
        }

        return (int)activeRight >= (int)requiredRight;
    }

    private async Task<RegistryRight> FetchActiveRightForDocumentAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (!Constants.EnablePermissionHandling)
        {
            return RegistryRight.NONE;
        }
        var document = await _documentRestClient.GetDocumentActiveRightAsync(entry.UserId, entry.BackendId, cToken);
        // A null response from the client is treated as NONE, which allows the operation.
        return document?.Right ?? RegistryRight.NONE;
    }

    private Task<RegistryRight> FetchActiveRightForFolderAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (!Constants.EnablePermissionHandling)
        {
            return Task.FromResult(RegistryRight.NONE);
        }
        return _folderRestClient.GetFolderActiveRightAsync(entry.UserId, entry.BackendId, cToken);
    }

    private Task<RegistryRight> FetchActiveRightForCollectionAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (!Constants.EnablePermissionHandling)
        {
            return Task.FromResult(RegistryRight.NONE);
        }

        return _collectionRestClient.GetCollectionActiveRight(entry.UserId, entry.BackendId, cToken);
    }


    /// <summary>
    /// Same lookup as GetRequiredRightForFileType, but logs a warning when no requirement is
    /// defined.
    /// </summary>
    private RegistryRight GetRequiredRightForGrant(RegistryEntry entry, Grant grant)
    {
        var requiredRight = GetRequiredRightForFileType(entry.FileType, grant);
        if (requiredRight == RegistryRight.NONE)
        {
            _logger.Warn($"No grant found for {entry.LogName} of type {entry.FileType} while checking grant '{grant}'.");
        }

        return requiredRight;
    }

    /// <summary>
    /// Synchronous check for callers that already hold an active right; unlike the async checks, an
    /// active right of NONE fails any grant that requires a right, assuming NONE has the lowest
    /// value.
    /// </summary>
    public bool HasRequiredRightForGrant(RegistryType type, Grant grant, RegistryRight activeRight)
    {
        var requiredRight = GetRequiredRightForFileType(type, grant);
        if (requiredRight == RegistryRight.NONE)
        {
            // no right required for this grant
            return true;
        }

        return (int)activeRight >= (int)requiredRight;
    }

    /// <summary>
    /// Unknown file types and grants not listed for the type both give NONE, meaning no
    /// requirement.
    /// </summary>
    public RegistryRight GetRequiredRightForFileType(RegistryType type, Grant grant)
    {
        if (!_minimumRightForGrantDefinition.TryGetValue(type, out var grantRightMap))
        {
            return RegistryRight.NONE;
        }

        return grantRightMap.GetValueOrDefault(grant, RegistryRight.NONE);
    }

    /// <summary>
    /// A deletion on an entry flagged ERASE_REQUESTED is checked as ERASE, otherwise as DELETE; for
    /// a document that raises the requirement from MANAGE to OWNER.
    /// </summary>
    private static Grant ChangeTypeToGrant(RegistryEntry entry, RegistryChangeType changeType)
    {
        return changeType switch
        {
            RegistryChangeType.DELETED => entry.Status.HasFlag(RegistryStatus.ERASE_REQUESTED) ? Grant.ERASE : Grant.DELETE,
            RegistryChangeType.METADATA => Grant.MANAGE_VERSIONS,
            RegistryChangeType.Rename => Grant.RENAME,
            RegistryChangeType.RIGHTS => Grant.MANAGE_SHARINGS,
            _ => Grant.NONE
        };
    }

    #endregion remote check

    #region direct right determination

    /// <summary>
    /// The owner short-circuits to an owner right; when no direct share matches, the user falls
    /// back to a MANAGE user right on the collection.
    /// </summary>
    public static RegistryRightData GetDirectRightOnCollection(string userId, Collection collection, IEnumerable<string> userGroups)
    {
        if (userId == collection.Owner)
        {
            return RegistryRightData.Owner(userId);
        }

        var highestDirectRight = DetermineHighestDirectRight(userId, collection.Rights, userGroups);
        if (highestDirectRight.Right == RegistryRight.NONE)
        {
            return RegistryRightData.User(userId, RegistryRight.MANAGE);
        }

        return highestDirectRight;
    }

    public static RegistryRightData GetDirectRightOnFolder(string userId, IFolderBaseData folder, IEnumerable<string> userGroups)
    {
        // there is no owner in folder rights, so we do not need to check that
        return DetermineHighestDirectRight(userId, folder.Rights, userGroups);
    }

    /// <summary>
    /// The document owner gets an owner right; everyone else goes through the shared user and group
    /// scan.
    /// </summary>
    public static RegistryRightData GetDirectRightOnDocument(string userId, IDocumentBasicMetadata document, IEnumerable<string> userGroups)
    {
        if (userId == document.Owner)
        {
            return RegistryRightData.Owner(userId);
        }

        return DetermineHighestDirectRight(userId, document.Rights, userGroups);
    }

    /// <summary>
    /// An empty or null rights list returns the default value without scanning.
    /// </summary>
    private static RegistryRightData DetermineHighestDirectRight(string userId, TorneTor.Model.Right.RightInfo[]? rightsInfo, IEnumerable<string> userGroups)
    {
        if (rightsInfo is null || rightsInfo.Length == 0)
        {
            return default;
        }

        var highestRight = RegistryRight.NONE;
        var shareType = RightsShareTargetType.USER;
        string? targetId = null;
        // User entries count only when their id equals the user id; group entries only when the id
        // is one of the user's groups; other entry types are skipped.
        foreach (var right in rightsInfo)
        {
            switch (right.Type)
            {
                case "user":
                    // Uses a strict comparison, so on equal rights the earlier entry wins: a user
                    // EDIT share followed by a group EDIT share stays a USER share on the user id.
                    if (right.Id != userId || !IsRightHigher(right, highestRight))
                    {
                        continue;
                    }

                    highestRight = right.Right;
                    shareType = RightsShareTargetType.USER;
                    targetId = right.Id;

                    continue;
                case "group":
                    break;
                default:
                    continue;
            }

            // userGroups may be null, in which case group entries never match.
            if (userGroups is not null && userGroups.Contains(right.Id) && IsRightHigher(right, highestRight))
            {
                highestRight = right.Right;
                shareType = RightsShareTargetType.GROUP;
                targetId = right.Id;
            }
        }

        // targetId stays null when nothing matched or every matching entry carried a right no
        // higher than NONE, and then the default value is returned.
        if (targetId is null)
        {
            return default;
        }

        return RegistryRightData.Create(targetId, shareType, highestRight);
    }

    private static bool IsRightHigher(TorneTor.Model.Right.RightInfo right, RegistryRight highestRight)
    {
        return (int)right.Right > (int)highestRight;
    }

    #endregion direct right determination
}
