/*
 * Declares the asynchronous store of RegistryEntry records, combining IRegistryPathCheck with
 * IUserSQLitePersistence. Entries are reached by registry id, entity id, backend id, parent id,
 * collection id, user id, name, file path or path prefix. Many updates take separate values to
 * remove and to add, so one call can clear one status and set another. Most update methods return
 * an int, and every method takes a CancellationToken.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Search;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Persistence.Registry
{
    public interface IRegistryPersistence : IRegistryPathCheck, IUserSQLitePersistence
    {
        Task StoreRegistryAsync(RegistryEntry registry, CancellationToken cToken);
        Task InsertEntryAsync(RegistryEntry registry, CancellationToken cToken);
        Task DeleteRegistryAsync(string id, CancellationToken cToken);
        /// <summary>
        /// Returns bool, while the UpdateEntryByIdAsync overloads below return int.
        /// </summary>
        Task<bool> UpdateEntryAsync(RegistryEntry registry, CancellationToken cToken);
        Task UnlinkFromBackendAndReCreateAsync(string id, CancellationToken cToken);
        /// <summary>
        /// The three UpdateEntryByIdAsync overloads differ only in parameter types. (string,
        /// string, RegistryStatus) adds a state, (string, string, long, RegistryStatus) removes
        /// one, and (string, string, string, long) also takes a backend id. Passing a status where
        /// a long version is expected fails to compile, but swapping backendId and checksum in the
        /// third overload compiles.
        /// </summary>
        Task<int> UpdateEntryByIdAsync(string registryId, string checksum, RegistryStatus stateToAdd, CancellationToken cToken);
        Task<int> UpdateEntryByIdAsync(string registryId, string checksum, long version, RegistryStatus stateToRemove, CancellationToken cToken);
        Task<int> UpdateEntryByIdAsync(string registryId, string backendId, string checksum, long version, CancellationToken cToken);
        /// <summary>
        /// Takes statesToAdd before statesToRemove, the reverse of UpdateEntryFileSizeByIdAsync and
        /// the UpdateStatus methods. Both parameters have the same type, so a swapped positional
        /// call still compiles.
        /// </summary>
        Task<int> UpdateEntryChecksumAndFileSizeByIdAsync(string registryId, string checksum, long fileSize, RegistryStatus statesToAdd, RegistryStatus statesToRemove, CancellationToken cToken);
        Task<int> UpdateEntryFileSizeByIdAsync(string registryId, long fileSize, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        /// <summary>
        /// Both dates are non-nullable DateTime, unlike in SetFileTimeAsync, so callers must supply
        /// both.
        /// </summary>
        Task UpdateMetadataAsync(string registryId, DateTime versionDate, DateTime creationDate, long fileSize, CancellationToken cToken);
        Task<int> MoveChildrenAsync(string oldPath, string newPath, CancellationToken cToken);
        /// <summary>
        /// Takes the same old and new path pair as MoveChildrenAsync, plus a collection id. Both
        /// paths are strings, so their order is not checked by the compiler.
        /// </summary>
        Task<int> MoveChildrenAndUpdateCollectionIdAsync(string oldPath, string newPath, string collectionId, CancellationToken cToken);
        Task<int> AddCollectionIdToChildrenAsync(string path, string collectionId, CancellationToken cToken);

        Task<RegistryEntry> LoadRegistryAsync(string id, CancellationToken cToken);
        Task<RegistryEntry> LoadByFilePathAsync(string filePath, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadByFilePathPrefixAsync(string pathPrefix, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadByFilePathPrefixAndTypeAsync(string pathPrefix, RegistryType type, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadByFilePathAndNameAsync(string pathPrefix, string fileName, CancellationToken cToken);
        /// <summary>
        /// Accepts a sequence of RegistryType values, while most lookups here take none or a single
        /// type.
        /// </summary>
        Task<string> GetEntityIdForBackendIdAsync(string backendId, IEnumerable<RegistryType> types, CancellationToken cToken);
        Task<string> GetEntityIdForIdAsync(string id, CancellationToken cToken);
        /// <summary>
        /// Overload of the inherited IRegistryPathCheck.HasPathAsync that adds a type and a status.
        /// Both versions can be called through this interface.
        /// </summary>
        Task<bool> HasPathAsync(string path, RegistryType type, RegistryStatus status, CancellationToken cToken);
        Task<IEnumerable<string>> LoadEntryIdsToSyncAsync(TimeSpan syncDelay, bool autoSyncChanges, CancellationToken cToken);
        Task<int> SetStatusAsync(string entityId, RegistryStatus status, CancellationToken cToken);
        /// <summary>
        /// Returns a nullable RegistryStatus, so callers must handle null as well as a value. The
        /// same applies to GetStatusByIdAsync, GetCollectionStatusAsync and, for RegistryType,
        /// GetFileTypeAsync.
        /// </summary>
        Task<RegistryStatus?> GetStatusByBackendIdAsync(string backendId, CancellationToken cToken);
        Task<RegistryStatus?> GetStatusByIdAsync(string registryId, CancellationToken cToken);
        /// <summary>
        /// The UpdateStatus family keeps the order statesToRemove then statesToAdd. The methods
        /// differ only in the key that selects entries: entity id, prefix, path, backend id,
        /// backend id with collection id, user id, parent id, collection id, or collection id with
        /// type.
        /// </summary>
        Task<int> UpdateStatusAsync(string entityId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        Task<int> UpdateStatusByPrefixAsync(string prefix, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        Task<int> UpdateStatusByPathAsync(string path, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        Task<int> UpdateStatusByBackendIdAsync(string backendId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        Task<int> UpdateStatusByBackendIdAndCollectionIdAsync(string backendId, string collectionId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        /// <summary>
        /// Takes many backend ids in one call, where UpdateStatusByBackendIdAsync takes one.
        /// </summary>
        Task<int> UpdateStatusByBackendIdsAsync(IEnumerable<string> backendIds, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        Task<int> UpdateStatusByUserIdAsync(string userId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        Task<int> UpdateStatusByParentIdAsync(string parentId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        Task<int> UpdateStatusByEntityIdAsync(string entityId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        Task<int> UpdateStatusByCollectionIdAsync(string collectionId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        Task<int> UpdateStatusByCollectionIdAndTypeAsync(string collectionId, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        Task<bool> HasChildrenAsync(string registryId, CancellationToken cToken);
        Task<bool> HasChildrenByPrefixAndTypeAsync(string pathPrefix, RegistryType type, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadAllNoTrackingAsync(CancellationToken cToken);
        Task<RegistryEntry> LoadCollectionByBackendIdAsync(string collectionId, CancellationToken cToken);
        Task<RegistryEntry> LoadFolderByIdAsync(string backendId, CancellationToken cToken);
        Task<RegistryEntry> LoadByBackendIdAndCollectionIdAsync(string backendId, string collectionId, CancellationToken cToken);
        Task<RegistryEntry> LoadByBackendIdAndParentIdAsync(string backendId, string parentId, CancellationToken cToken);
        Task<RegistryEntry> LoadFirstByBackendIdAndDirectoryPrefixAsync(string backendId, string pathPrefix, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadByNameAndParentIdAsync(string name, string parentId, CancellationToken cToken);
        /// <summary>
        /// Returns a sequence, so one backend id may yield several entries. A RegistryType overload
        /// and the single-result LoadFirstByBackendIdAsync variants are declared nearby.
        /// </summary>
        Task<IEnumerable<RegistryEntry>> LoadByBackendIdAsync(string backendId, CancellationToken cToken);
        Task<RegistryEntry> LoadFirstByBackendIdAsync(string backendId, CancellationToken cToken);
        Task<RegistryEntry> LoadFirstByBackendIdAsync(string backendId, RegistryType type, CancellationToken cToken);
        Task<RegistryEntry> LoadFirstByEntityIdAsync(string entityId, CancellationToken cToken);
        Task<IEnumerable<string>> LoadBackendIdsByUserIdAndStatusAsync(string userId, RegistryStatus status, CancellationToken cToken);
        Task<IEnumerable<string>> LoadEntityIdsByTypeAndStatusAsync(RegistryType type, RegistryStatus status, CancellationToken cToken);
        Task<IEnumerable<string>> LoadBackendIdsByTypeAndStatusAsync(RegistryType type, RegistryStatus status, CancellationToken cToken);
        Task<IEnumerable<string>> LoadBackendIdsByParentIdTypeAndStatusAsync(string parentId, RegistryType type, RegistryStatus status, CancellationToken cToken);
        /// <summary>
        /// The types come last as a params array after the token, so callers may list any number
        /// inline. Listing none passes an empty array. The overload below adds a root path before
        /// the status.
        /// </summary>
        Task<IEnumerable<string>> LoadFilePathsByStatusAsync(RegistryStatus status, CancellationToken cToken, params RegistryType[] types);
		Task<IEnumerable<string>> LoadFilePathsByStatusAsync(string rootPath, RegistryStatus status, CancellationToken cToken, params RegistryType[] types);
		Task<IEnumerable<string>> LoadRegistryIdsByStatusAsync(RegistryStatus status, CancellationToken cToken);
		/// <summary>
		/// Returns full entries, while LoadRegistryIdsByStatusAsync above returns only id strings
		/// for the same status argument.
		/// </summary>
		Task<IEnumerable<RegistryEntry>> LoadByStatusAsync(RegistryStatus status, CancellationToken cToken);
        Task<IEnumerable<string>> LoadRegistryIdsByIconAsync(IconStatus status, CancellationToken cToken);
        Task<IEnumerable<string>> LoadRegistryIdsByEntityIdAsync(string entityId, CancellationToken cToken);
        Task ResetRunningStatesAsync(CancellationToken cToken);
        Task<IEnumerable<string>> LoadEntryIdsForInitialSyncAsync(CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadByUserIdRegistryTypeAsync(string userId, RegistryType type, CancellationToken cToken);
        Task<IEnumerable<string>> GetBackendIdsForParentAsync(string parentId, RegistryType type, CancellationToken cToken);
        Task<string> GetBackendIdForRegistryId(string registryId, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadByNameAsync(string fileName, CancellationToken cToken);
        Task<RegistryEntry> LoadFirstByNameAsync(string fileName, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadByBackendIdAsync(string backendId, RegistryType type, CancellationToken cToken);
        Task<bool> HasEntityIdAsync(string entityId, CancellationToken cToken);
        Task<bool> HasIdAsync(string registryId, CancellationToken cToken);
        Task<IEnumerable<string>> GetSharedFolderBackendIdsAsync(string tenantId, CancellationToken cToken);
        Task<IEnumerable<string>> GetChildEntryIdsWithSubfoldersAsync(string parentId, RegistryType type, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> GetAllChildEntriesAsync(string parentPath, CancellationToken cToken);
        Task<bool> HasFolderAnyChildrenWhichAreScheduledForMoveAsync(string folderBackendId, CancellationToken cToken);
        Task<bool> HasCollectionAnyChildrenWhichAreScheduledForMoveAsync(string collectionBackendId, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> GetTopLevelFolderSharedFoldersForUserAsync(string userId, CancellationToken cToken);
        Task<RegistryEntry> GetTopLevelSharedFoldersForUserAndBackendIdAsync(string userId, string topLevelFolderBackendId, CancellationToken cToken);
        /// <summary>
        /// Change-type updates use RegistryChangeType with the same remove-then-add order as the
        /// status updates.
        /// </summary>
        Task<int> UpdateChangeTypeByEntityIdAsync(string entityId, RegistryChangeType changeToRemove, RegistryChangeType changeToAdd, CancellationToken cToken);
        Task<int> UpdateChangeTypeByIdAsync(string registryId, RegistryChangeType changeToRemove, RegistryChangeType changeToAdd, CancellationToken cToken);
        /// <summary>
        /// Pairs a RegistryRight with a RightsShareTargetType (NONE, USER or GROUP) and a target id
        /// string. The id is required even when the share type is NONE.
        /// </summary>
        Task<int> UpdateRightsByBackendIdAsync(string backendId, RegistryRight right, RightsShareTargetType shareType, string targetId, CancellationToken cToken);
        Task<int> UpdateChangeTypeByCollectionIdAsync(string collectionId, RegistryChangeType changeToRemove, RegistryChangeType changeToAdd, CancellationToken cToken);
        Task<RegistryEntry> LoadByIdAsync(string registryId, CancellationToken cToken);
        Task<RegistryEntry> LoadTenantForUserAsync(string userId, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadByEntityIdAsync(string entityId, CancellationToken cToken);
        /// <summary>
        /// This overload takes one IconStatus and returns Task. The next one takes separate remove
        /// and add values and returns an int.
        /// </summary>
        Task UpdateIconOverlayStatusAsync(string registryId, IconStatus syncStatus, CancellationToken cToken);
        Task<int> UpdateIconOverlayStatusAsync(string registryId, IconStatus statesToRemove, IconStatus statesToAdd, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadByParentIdAsync(string parentId, CancellationToken cToken);
        Task<string> LoadParentIdByIdAsync(string registryId, CancellationToken cToken);
        /// <summary>
        /// Overload of LoadByParentIdAsync that narrows by RegistryType; LoadFirstByParentIdAsync
        /// takes the same arguments and returns one entry.
        /// </summary>
        Task<IEnumerable<RegistryEntry>> LoadByParentIdAsync(string parentId, RegistryType type, CancellationToken cToken);
        Task<RegistryEntry> LoadFirstByParentIdAsync(string parentId, RegistryType type, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadTenantsAsync(CancellationToken cToken);

        Task RemoveDuplicateOfDocumentInCollectionAsync(string registryId, string backendId, string collectionId, CancellationToken cToken);

		Task RemoveDuplicateTargetDocumentsForMoveAsync(string srcPath, string targetCollectionId, CancellationToken cToken);
		/// <summary>
		/// Overloaded: this form also takes a parent id, and the next takes only the id.
		/// </summary>
		Task MarkAsMovedAsync(string id, string parentId, CancellationToken cToken);
        Task MarkAsMovedAsync(string id, CancellationToken cToken);
        Task MarkAsRenamedAsync(string entityId, string fileName, long version, CancellationToken cToken);
        Task MarkAsUploadedAsync(string entityId, string backendId, long version, CancellationToken cToken);
        Task<RegistryStatus?> GetCollectionStatusAsync(string collectionId, CancellationToken cToken);
        Task<bool> HasNewUploadingDocumentAsync(string pathPrefix, string fileName, CancellationToken cToken);
        Task<bool> HasAnyTransferringChildrenAsync(string pathPrefix, CancellationToken cToken);
        Task<bool> HasAnyChildWithStatusAsync(string pathPrefix, RegistryStatus status, CancellationToken cToken);
		Task<bool> HasDifferentEntryWithNameAsync(string parentId, string fileName, string filePath, string notEntityId, CancellationToken cToken);
		/// <summary>
		/// Keyed by id, while UpdateStatusAsync and UpdateStatusByEntityIdAsync both take an
		/// entityId; choose by the key the caller holds.
		/// </summary>
		Task<int> UpdateStatusByIdAsync(string id, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        Task<IEnumerable<string>> RemoveStatusReturningIdsAsync(RegistryStatus status, CancellationToken cToken);
        Task<int> UpdateStatusForNotDeletedNotSyncedEntriesWithBackendIdAsync(string id, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken);
        Task<IEnumerable<IconStatus>> GetChildIconStatesAsync(string parentId, IconStatus iconStatusException, CancellationToken cToken);
        Task<RegistryType?> GetFileTypeAsync(string path, CancellationToken cToken);
        Task<long> CountCloudViewEntriesAsync(CancellationToken cToken);
        /// <summary>
        /// Each time is a nullable DateTime, so any of the three can be null independently of the
        /// others.
        /// </summary>
        Task SetFileTimeAsync(string entityId, DateTime? creationTime, DateTime? lastWriteTime, DateTime? lastAccessTime, CancellationToken cToken);
        /// <summary>
        /// The delete methods differ by key: status, prefix, registry id, backend id, entity id or
        /// parent id. They return Task without a count, unlike DeleteForUserWithLimitAsync and
        /// DeleteAllWithoutUserAsync.
        /// </summary>
        Task DeleteByStatusAsync(RegistryStatus status, CancellationToken cToken);
        Task DeleteByPrefixAsync(string prefix, CancellationToken cToken);
        Task DeleteByIdAsync(string registryId, CancellationToken cToken);
        Task DeleteByBackendIdAsync(string backendId, CancellationToken cToken);
        Task DeleteByEntityIdAsync(string entityId, CancellationToken cToken);
        Task DeleteByParentIdAsync(string parentId, CancellationToken cToken);
        /// <summary>
        /// Takes many paths and one status and returns a single bool.
        /// </summary>
        Task<bool> AnyPathHasStatusAsync(IEnumerable<string> paths, RegistryStatus status, CancellationToken cToken);
        Task<string> GetCollectionIdForFolderIdAsync(string folderId, CancellationToken cToken);
        Task<string> GetFolderIdToCollectionAsync(IEnumerable<string> folderIds, string collectionId, CancellationToken cToken);
        /// <summary>
        /// SearchCountAsync and SearchAsync take the same SearchParams, so the count and the
        /// results come from two separate calls.
        /// </summary>
        Task<int> SearchCountAsync(SearchParams searchParams, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> SearchAsync(SearchParams searchParams, CancellationToken cToken);
        Task<string> GetUserForIdAsync(string registryId, CancellationToken cToken);
        Task<RegistryEntry> LoadFirstByTypeAsync(RegistryType type, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadByTypeAsync(RegistryType type, CancellationToken cToken);
        /// <summary>
        /// Takes a string array rather than an IEnumerable like the other batch methods.
        /// </summary>
        Task<IEnumerable<RegistryEntry>> LoadTenantsForUsersAsync(string[] userIds, CancellationToken cToken);
        Task<bool> HasAnyErrorStatesChangeAsync(CancellationToken cToken);
        Task<bool> HasAnyLocalChangeAsync(CancellationToken cToken);
        /// <summary>
        /// Returns one RegistryChangeType value rather than a sequence of entries.
        /// </summary>
        Task<RegistryChangeType> GetCombinedChanges(CancellationToken cToken);
        Task<bool> HasAnyWarningStatesChangeAsync(CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadEntriesPendingChangeAsync(CancellationToken cToken);
        Task<IEnumerable<string>> LoadRegistryIdsByBackendIdAsync(string backendId, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadAllWithoutBackendConnectionNoTrackingAsync(CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadAllWithBackendConnectionNoTrackingAsync(CancellationToken cToken);
        Task<RegistryEntry> LoadFirstUnSyncedByNameAndParentIdAsync(string name, string parentId, CancellationToken cToken);
        /// <summary>
        /// Three BackendIdExistsAsync overloads: with a sequence of types, with one type, or with
        /// no type argument.
        /// </summary>
        Task<bool> BackendIdExistsAsync(string backendId, IEnumerable<RegistryType> types, CancellationToken cToken);
        Task<bool> BackendIdExistsAsync(string backendId, RegistryType type, CancellationToken cToken);
        Task<bool> BackendIdExistsAsync(string backendId, CancellationToken cToken);
        Task<RegistryRight> GetActiveRightByBackendIdAsync(string backendId, CancellationToken cToken);
        Task<bool> CanDeleteFolderWithCurrentRights(string registryId, CancellationToken cToken);
        Task<IEnumerable<RegistryEntry>> LoadByGroupShareAsync(string userId, string groupId, CancellationToken cToken);
        Task<bool> HasAncestorWithErrorAsync(string registryId, CancellationToken cToken);
        Task<long> TotalDiskSpaceUsedAsync(CancellationToken cToken);
        /// <summary>
        /// Unlike the other deletes, takes an int limit and returns an int.
        /// </summary>
        Task<int> DeleteForUserWithLimitAsync(string userId, int limit, CancellationToken cToken);
        Task DeleteForUserExcludingTenantAsync(string userId, CancellationToken cToken);
        Task<long> CountUserEntriesAsync(string userId, CancellationToken cToken);
        Task<int> DeleteAllWithoutUserAsync(CancellationToken cToken);
    }
}
