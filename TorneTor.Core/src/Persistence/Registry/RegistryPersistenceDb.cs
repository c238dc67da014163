/*
 * Stores registry entries for tenants, collections, folders and documents in the SQLite table
 * Registry. It answers lookups by Id, EntityId, BackendId, parent, collection, path and status.
 * Most entry loaders return entries with change tracking switched on, so UpdateEntryAsync can
 * write only the columns changed since loading or storing and then reset the tracker. Status,
 * ChangeType and IconOverlayStatus are bit sets: most updates clear some bits and set others in
 * one statement, and most filters test for shared bits with & rather than equality. Subtree
 * queries match paths through a LIKE pattern from LikePathPrefix with '|' as escape character. The
 * table must exist through EnsureTableExistsAsync before any other call.
 */
using System.Globalization;
using TorneTor.Model.Document;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Extensions;
using TorneTor.Persistence.OAuth;
using TorneTor.Resource.Search;
using TorneTor.Utils;
using Ninject;

namespace TorneTor.Persistence.Registry;

/// <summary>
/// The Registry table's foreign key on UserId references the OAuth table, which is why
/// OAuthPersistenceDb is named in the attribute.
/// </summary>
[DependsOnPersistence<OAuthPersistenceDb>]
public class RegistryPersistenceDb : SQLitePersistence, IRegistryPersistence, IRegistryPathCheck, IUserSQLitePersistence, ISQLitePersistence
{
    public const string REGISTRY_TABLE_NAME = "Registry";

    [Inject]
    public RegistryPersistenceDb(DbConnectionProvider connectionProvider) : base(connectionProvider)
    {
    }

    /// <summary>
    /// IF NOT EXISTS makes this safe to repeat, but it leaves an existing table as it is. A column
    /// added to the statement therefore never reaches an older database.
    /// </summary>
    public override async Task EnsureTableExistsAsync(CancellationToken cToken)
    {
        // FilePath is unique regardless of ASCII case through its NOCASE collation. SQLite treats
        // NULLs as distinct in the two composite unique keys, so rows without a BackendId never
        // collide on them. ON CONFLICT FAIL stops the statement at the offending row. When foreign
        // keys are enforced, deleting a user's OAuth row also removes that user's rows here.
        await NonQueryAsync("CREATE TABLE IF NOT EXISTS Registry (Id VARCHAR(36) PRIMARY KEY, BackendId VARCHAR(36), EntityId VARCHAR(36), Version INTEGER, FileName TEXT, DisplayName TEXT, CollectionId VARCHAR(36), PrevCollectionId VARCHAR(36), PrevFolderId VARCHAR(36), ParentId VARCHAR(36), FileType INTEGER, ChangeType INTEGER, Checksum VARCHAR(255), Status INTEGER, LastModified TIMESTAMP, IconOverlayStatus INTEGER, UserId VARCHAR(36), FilePath TEXT COLLATE NOCASE, VersionDate TIMESTAMP, UploadDate TIMESTAMP, AccessDate TIMESTAMP, FileSize INTEGER, Right INTEGER, RightShareType INTEGER, RightTargetId VARCHAR(46), UNIQUE (FilePath COLLATE NOCASE) ON CONFLICT FAIL, UNIQUE (BackendId, ParentId, FileType) ON CONFLICT FAIL, UNIQUE (BackendId, CollectionId, FileType) ON CONFLICT FAIL FOREIGN KEY (UserId) REFERENCES OAuth(UserId) ON DELETE CASCADE)", cToken);
        // The indexes follow the columns the queries below filter on: EntityId, FilePath,
        // ParentId, BackendId, FileType, the FileType and Status pair, rights and UserId.
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS EntityIndex ON Registry (EntityId);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS PathIndex ON Registry (FilePath);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS ParentIdIndex ON Registry (ParentId);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS BackendIdIndex ON Registry (BackendId);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS FileTypeIndex ON Registry (FileType);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS FileNameIndex ON Registry (FileName);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS FileTypeAndStatusIndex ON Registry (FileType, Status);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS FileStatus ON Registry (Status);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS FileChangeType ON Registry (ChangeType);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS EntryRight ON Registry (Right);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS EntryRightAndPath ON Registry (Right, FilePath);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS EntryRightShareTypeAndTargetId ON Registry (RightShareType, RightTargetId);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS RegistryUserIdIndex ON Registry (UserId);", cToken);
    }

    public Task<long> CountAsync(CancellationToken cToken)
        => this.QuerySingleAsync<long>("SELECT count(*) FROM Registry", null, cToken);

    /// <summary>
    /// A plain INSERT, so an Id, FilePath or composite backend key that is already present makes it
    /// fail through the table's unique constraints.
    /// </summary>
    public async Task StoreRegistryAsync(RegistryEntry registry, CancellationToken cToken)
    {
        PrepareRegistryInsert(registry);
        // Values are positional, so their order must match the column order in
        // EnsureTableExistsAsync. A new column needs this insert and the one in InsertEntryAsync
        // changed too.
        await NonQueryAsync("INSERT INTO Registry VALUES ( @Id, @BackendId, @EntityId, @Version, @FileName, @DisplayName, @CollectionId, @PrevCollectionId, @PrevFolderId, @ParentId, @FileType, @ChangeType, @Checksum, @Status, @LastModified, @IconOverlayStatus, @UserId, @FilePath, @VersionDate, @UploadDate, @AccessDate, @FileSize, @Right, @RightShareType, @RightTargetId)", registry, cToken);
        // Tracking is switched on for the passed entry, so its later changes are recorded.
        registry.ActivateChangeTracking();
    }

    /// <summary>
    /// INSERT OR REPLACE overrides the table's ON CONFLICT FAIL. Any existing row that clashes on
    /// Id, FilePath or either composite key is deleted, and this one is inserted.
    /// </summary>
    public async Task InsertEntryAsync(RegistryEntry registry, CancellationToken cToken)
    {
        PrepareRegistryInsert(registry);
        await NonQueryAsync("INSERT OR REPLACE INTO Registry VALUES ( @Id, @BackendId, @EntityId, @Version, @FileName, @DisplayName, @CollectionId, @PrevCollectionId, @PrevFolderId, @ParentId, @FileType, @ChangeType, @Checksum, @Status, @LastModified, @IconOverlayStatus, @UserId, @FilePath, @VersionDate, @UploadDate, @AccessDate, @FileSize, @Right, @RightShareType, @RightTargetId)", registry, cToken);
        registry.ActivateChangeTracking();
    }

    /// <summary>
    /// Fills a missing Id and EntityId with new UUIDs before the insert, so the caller's object
    /// carries the keys that were written.
    /// </summary>
    private static void PrepareRegistryInsert(RegistryEntry registry)
    {
        registry.Id ??= Uuid.GenerateNew();
        registry.EntityId ??= Uuid.GenerateNew();
    }

    public Task DeleteRegistryAsync(string id, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE Id = @ID", new { ID = id }, cToken);

    /// <summary>
    /// Writes only the columns the tracker recorded. With no changes it returns true without
    /// touching the database; otherwise it returns whether a row with this Id was updated. The
    /// tracker is reset only after the statement completes, so a write that throws leaves the
    /// changes pending.
    /// </summary>
    public async Task<bool> UpdateEntryAsync(RegistryEntry registry, CancellationToken cToken)
    {
        if (!registry.HasChanges())
        {
            return true;
        }

        var sql = $"UPDATE {REGISTRY_TABLE_NAME} SET {registry.CreateSqlUpdateFields()} WHERE Id=@Id";
        var affected = await NonQueryAsync(sql, registry, cToken);
        registry.ResetChanges();
        return affected > 0;
    }

    /// <summary>
    /// Clears BackendId and Checksum and sets ChangeType to exactly Create, dropping any other
    /// change bits, so the row looks like a new local entry.
    /// </summary>
    public Task UnlinkFromBackendAndReCreateAsync(string id, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET BackendId = NULL, Checksum = NULL, ChangeType = @Created WHERE Id = @Id", new { Id = id, Created = RegistryChangeType.Create }, cToken);

    /// <summary>
    /// Bits are removed before they are added, so a bit in both sets ends up set. Example: Status
    /// 0b0110, with 0b0010 removed and 0b1000 added, gives 0b1100.
    /// </summary>
    public Task<int> UpdateStatusAsync(string entityId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE EntityId = @EntityId", new { EntityId = entityId, StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    public Task<int> UpdateStatusByIdAsync(string id, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE Id = @Id", new { Id = id, StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    /// <summary>
    /// Clears the given bits on every row that has any of them. RETURNING makes the UPDATE yield
    /// the Ids of exactly those rows.
    /// </summary>
    public Task<IEnumerable<string>> RemoveStatusReturningIdsAsync(RegistryStatus status, CancellationToken cToken)
        => this.QueryReadWriteAsync<string>("UPDATE Registry SET Status = (Status & ~@Status) WHERE Status & @Status > 0 RETURNING Id", new { Status = status }, cToken);

    /// <summary>
    /// Touches only direct children of this parent Id of the given type, and only those with no
    /// Deleted change, linked to the backend, and without the Synced bit.
    /// </summary>
    public Task<int> UpdateStatusForNotDeletedNotSyncedEntriesWithBackendIdAsync(string id, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE ParentId = @Id AND FileType = @Type AND (ChangeType & @NotWithChange = 0) AND BackendId IS NOT NULL AND Status & @Synced = 0",
            new { Id = id, StatesToAdd = statesToAdd, StatesToRemove = statesToRemove, Type = type, NotWithChange = RegistryChangeType.DELETED, Synced = RegistryStatus.Synced }, cToken);

    /// <summary>
    /// Matches the path itself by equality and its subtree through the LIKE prefix pattern.
    /// </summary>
    public Task<int> UpdateStatusByPrefixAsync(string prefix, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE FilePath = @Path  OR FilePath LIKE @Prefix ESCAPE '|' ", new { Path = prefix, Prefix = LikePathPrefix(prefix), StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    public Task<int> UpdateStatusByPathAsync(string path, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE FilePath = @Path ", new { Path = path, StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    public Task<int> UpdateStatusByBackendIdAsync(string backendId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE BackendId = @BackendId", new { BackendId = backendId, StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    /// <summary>
    /// IS instead of = lets a null collectionId match rows whose CollectionId is null; the two
    /// methods below compare the same way.
    /// </summary>
    public Task<int> UpdateStatusByBackendIdAndCollectionIdAsync(string backendId, string collectionId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE BackendId = @BackendId AND CollectionId IS @CollectionId", new { BackendId = backendId, CollectionId = collectionId, StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    public Task<int> UpdateStatusByCollectionIdAsync(string collectionId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE CollectionId IS @CollectionId", new { CollectionId = collectionId, StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    public Task<int> UpdateStatusByCollectionIdAndTypeAsync(string collectionId, RegistryType type, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE CollectionId IS @CollectionId AND FileType = @Type", new { CollectionId = collectionId, Type = type, StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    /// <summary>
    /// backendIds is bound as the IN list, and every row carrying one of these BackendIds is
    /// changed.
    /// </summary>
    public Task<int> UpdateStatusByBackendIdsAsync(IEnumerable<string> backendIds, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE BackendId IN @BackendIds", new { BackendIds = backendIds, StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    public Task<int> UpdateStatusByUserIdAsync(string userId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE UserId = @UserId", new { UserId = userId, StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    public Task<int> UpdateStatusByParentIdAsync(string parentId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE ParentId = @ParentId", new { ParentId = parentId, StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    public Task<int> UpdateStatusByEntityIdAsync(string entityId, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd) WHERE EntityId = @EntityId", new { EntityId = entityId, StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    /// <summary>
    /// Besides updating the change bits, this sets LastModified to SQLite's current UTC time.
    /// LoadEntryIdsToSyncAsync compares that column against its delay.
    /// </summary>
    public Task<int> UpdateChangeTypeByEntityIdAsync(string entityId, RegistryChangeType changeToRemove, RegistryChangeType changeToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET ChangeType = ((ChangeType & ~@ChangeToRemove) | @ChangeToAdd), LastModified = datetime('now') WHERE EntityId = @EntityId", new { EntityId = entityId, ChangeToRemove = changeToRemove, ChangeToAdd = changeToAdd }, cToken);

    public Task<int> UpdateChangeTypeByIdAsync(string registryId, RegistryChangeType changeToRemove, RegistryChangeType changeToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET ChangeType = (ChangeType & ~@ChangeToRemove) | @ChangeToAdd, LastModified = datetime('now') WHERE Id = @RegistryId", new { RegistryId = registryId, ChangeToRemove = changeToRemove, ChangeToAdd = changeToAdd }, cToken);

    /// <summary>
    /// Overwrites right, share type and target on every row with this BackendId, not just one.
    /// </summary>
    public Task<int> UpdateRightsByBackendIdAsync(string backendId, RegistryRight right, RightsShareTargetType targeType, string rightTargetId, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Right = @Right, RightShareType = @TargetType, RightTargetId = @RightTargetId WHERE BackendId = @BackendId", new { BackendId = backendId, Right = right, TargetType = targeType, RightTargetId = rightTargetId }, cToken);

    /// <summary>
    /// Walks from every entry with this BackendId up through its ParentId chain. Among the entry
    /// and its ancestors, it takes the highest right, but an ancestor's OWNER is not taken.
    /// </summary>
    public async Task<RegistryRight> GetActiveRightByBackendIdAsync(string backendId, CancellationToken cToken)
    {
        // The recursive CTE starts at all rows with the BackendId and adds each row's parent in
        // turn. UNION drops repeated rows, so a cycle in ParentId ends the walk instead of
        // looping.
        var rights = await this.QueryAsync<(RegistryRight Right, string BackendId)>("WITH RECURSIVE RightsHierarchy AS (\r\n            SELECT Id, ParentId, Right, BackendId \r\n            FROM Registry \r\n            WHERE BackendId = @BackendId\r\n\r\n            UNION\r\n\r\n            SELECT r.Id, r.ParentId, r.Right, r.BackendId\r\n            FROM Registry r \r\n            INNER JOIN RightsHierarchy rh ON r.Id = rh.ParentId\r\n        ) SELECT Right, BackendId FROM RightsHierarchy;", new { BackendId = backendId }, cToken);
        // Aggregate without a seed throws on an empty sequence, so an unknown BackendId returns
        // NONE here first.
        if (!rights.Any())
        {
            return RegistryRight.NONE;
        }

        // Picks the highest right. OWNER counts only when it sits on the entry itself, so an owned
        // ancestor cannot raise a shared child to OWNER.
        var activeRight = rights.Aggregate((r1, r2) => r2.Right > r1.Right && (r2.BackendId == backendId || r2.Right != RegistryRight.OWNER) ? r2 : r1).Right;
        // When an ancestor is owned but the entry is not, the result is EDIT. This can raise a
        // lower right to EDIT as well.
        if (activeRight != RegistryRight.OWNER && rights.Any(o => o.Right == RegistryRight.OWNER && o.BackendId != backendId))
        {
            // Example: a VIEWER entry under an owned folder keeps VIEWER from the aggregate, and
            // the check above turns it into EDIT.
            return RegistryRight.EDIT;
        }

        return activeRight;
    }

    /// <summary>
    /// Uses = rather than IS, so a null collectionId matches no row.
    /// </summary>
    public Task<int> UpdateChangeTypeByCollectionIdAsync(string collectionId, RegistryChangeType changeToRemove, RegistryChangeType changeToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET ChangeType = (ChangeType & ~@ChangeToRemove) | @ChangeToAdd, LastModified = datetime('now') WHERE CollectionId = @CollectionId", new { CollectionId = collectionId, ChangeToRemove = changeToRemove, ChangeToAdd = changeToAdd }, cToken);

    /// <summary>
    /// Rewrites the path prefix of every row matched by the old prefix pattern. SQLite's substr is
    /// 1-based, hence the +1. Example: oldPath "C:\A" has 4 characters, so substr("C:\A\b.txt", 5)
    /// is "\b.txt". With newPath "C:\B" the row becomes "C:\B\b.txt".
    /// </summary>
    public Task<int> MoveChildrenAsync(string oldPath, string newPath, CancellationToken cToken)
    {
        // SQLite counts characters and not UTF-16 units, so code points are counted to line up with
        // substr. Surrogate pairs count as one.
        var oldPathLength = oldPath.EnumerateRunes().Count();
        return NonQueryAsync("UPDATE Registry SET FilePath = @NewPath || substr(FilePath, @OldPathLength) WHERE FilePath LIKE @FilePath ESCAPE '|' ", new { FilePath = LikePathPrefix(oldPath), OldPathLength = oldPathLength + 1, NewPath = newPath }, cToken);
    }

    /// <summary>
    /// Does the same rewrite as MoveChildrenAsync and also sets CollectionId on every moved row,
    /// replacing any collection it had.
    /// </summary>
    public Task<int> MoveChildrenAndUpdateCollectionIdAsync(string oldPath, string newPath, string collectionId, CancellationToken cToken)
    {
        var oldPathLength = oldPath.EnumerateRunes().Count();
        return NonQueryAsync("UPDATE Registry SET FilePath = @NewPath || substr(FilePath, @OldPathLength), CollectionId = @CollectionId WHERE FilePath LIKE @FilePath ESCAPE '|' ", new { FilePath = LikePathPrefix(oldPath), OldPathLength = oldPathLength + 1, NewPath = newPath, CollectionId = collectionId }, cToken);
    }

    /// <summary>
    /// The Task extension switches on change tracking for the loaded entry, so a later
    /// UpdateEntryAsync writes only fields changed after loading.
    /// </summary>
    public Task<RegistryEntry?> LoadRegistryAsync(string id, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE Id = @Id LIMIT 1", new { Id = id }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Finds the user's tenant row; if there are several, LIMIT 1 picks one.
    /// </summary>
    public Task<RegistryEntry?> LoadTenantForUserAsync(string userId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE UserId = @UserId AND FileType = @Tenant LIMIT 1", new { UserId = userId, Tenant = RegistryType.TENANT }, cToken).ActivateChangeTracking();

    /// <summary>
    /// FilePath has NOCASE collation, so this and every other FilePath = comparison here ignores
    /// ASCII case.
    /// </summary>
    public Task<RegistryEntry?> LoadByFilePathAsync(string filePath, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE FilePath = @FilePath LIMIT 1", new { FilePath = filePath }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Returns only entries of this user that are shared with the given group as target.
    /// </summary>
    public Task<IEnumerable<RegistryEntry>> LoadByGroupShareAsync(string userId, string groupId, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE UserId = @UserId AND RightTargetId = @GroupId AND RightShareType = @ShareType", new { UserId = userId, GroupId = groupId, ShareType = RightsShareTargetType.GROUP }, cToken).ActivateChangeTracking();

    public Task<bool> HasPathAsync(string path, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE FilePath = @FilePath LIMIT 1", new { FilePath = path }, cToken);

    /// <summary>
    /// Status matches when it shares any bit with the given status, not only when it equals it.
    /// </summary>
    public Task<bool> HasPathAsync(string path, RegistryType type, RegistryStatus status, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE FilePath = @FilePath AND Status & @Status > 0 AND FileType = @Type  LIMIT 1", new { FilePath = path, Type = type, Status = status }, cToken);

    /// <summary>
    /// Returns Ids of entries of the given type directly under parentId that themselves have at
    /// least one Folder child. DISTINCT folds several subfolders of one parent into one Id.
    /// </summary>
    public Task<IEnumerable<string>> GetChildEntryIdsWithSubfoldersAsync(string parentId, RegistryType type, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT DISTINCT Parent.Id FROM Registry AS Child JOIN Registry AS Parent ON Child.ParentId = Parent.Id WHERE Child.FileType = @Folder AND Parent.ParentId = @ParentId AND Parent.FileType = @Type", new { Folder = RegistryType.Folder, ParentId = parentId, Type = type }, cToken);

    /// <summary>
    /// Matches by path prefix, not by ParentId, so descendants at any depth are returned.
    /// </summary>
    public Task<IEnumerable<RegistryEntry>> GetAllChildEntriesAsync(string parentPath, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE FilePath LIKE @ParentPath ESCAPE '|'", new { ParentPath = LikePathPrefix(parentPath) }, cToken).ActivateChangeTracking();

    /// <summary>
    /// True when some entry still records this folder as the one it is moving away from.
    /// </summary>
    public Task<bool> HasFolderAnyChildrenWhichAreScheduledForMoveAsync(string folderBackendId, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE PrevFolderId IS NOT NULL AND PrevFolderId = @ParentBackendId LIMIT 1", new { ParentBackendId = folderBackendId }, cToken);

    public Task<bool> HasCollectionAnyChildrenWhichAreScheduledForMoveAsync(string collectionBackendId, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE PrevCollectionId IS NOT NULL AND PrevCollectionId = @CollectionBackendId LIMIT 1", new { CollectionBackendId = collectionBackendId }, cToken);

    /// <summary>
    /// Returns folders whose parent is the tenant row with this BackendId, which is the top level
    /// of that tenant.
    /// </summary>
    public Task<IEnumerable<string>> GetSharedFolderBackendIdsAsync(string tenantId, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT BackendId FROM Registry WHERE FileType = @Folder AND ParentId IN (SELECT Id FROM Registry WHERE BackendId = @TenantId AND FileType = @Tenant)", new { Folder = RegistryType.Folder, Tenant = RegistryType.TENANT, TenantId = tenantId }, cToken);

    /// <summary>
    /// Returns the top-level folders of every tenant row of the user.
    /// </summary>
    public Task<IEnumerable<RegistryEntry>> GetTopLevelFolderSharedFoldersForUserAsync(string userId, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE FileType = @Folder AND ParentId IN (SELECT Id FROM Registry WHERE UserId = @UserId AND FileType = @Tenant)", new { Folder = RegistryType.Folder, Tenant = RegistryType.TENANT, UserId = userId }, cToken).ActivateChangeTracking();

    public Task<RegistryEntry?> GetTopLevelSharedFoldersForUserAndBackendIdAsync(string userId, string topLevelFolderBackendId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE FileType = @Folder AND BackendId = @BackendId AND ParentId IN (SELECT Id FROM Registry WHERE UserId = @UserId AND FileType = @Tenant) LIMIT 1", new { BackendId = topLevelFolderBackendId, Folder = RegistryType.Folder, Tenant = RegistryType.TENANT, UserId = userId }, cToken).ActivateChangeTracking();

    /// <summary>
    /// True when a row other than id already uses the path.
    /// </summary>
    public Task<bool> HasDifferentEntryWithPathAsync(string id, string path, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE Id != @Id AND FilePath = @FilePath  LIMIT 1", new { Id = id, FilePath = path }, cToken);

    /// <summary>
    /// Picks Ids ready to sync, oldest LastModified first. A row qualifies when it has no parent or
    /// its parent row has a BackendId, was last modified before now minus syncDelay, lacks Running,
    /// and has no bit in the top 16 bits of Status. The not-found error is allowed when a Deleted
    /// change is pending. ChangeType must be non-zero, and a ChangeType of exactly CHANGED also
    /// needs SyncConfirmed or autoSyncChanges; CHANGED combined with other bits does not. Example:
    /// with a 5 s delay, a row changed 2 s ago waits.
    /// </summary>
    public Task<IEnumerable<string>> LoadEntryIdsToSyncAsync(TimeSpan syncDelay, bool autoSyncChanges, CancellationToken cToken)
        => this.QueryAsync<string>("  SELECT R1.Id\r\n                FROM Registry AS R1 \r\n                LEFT JOIN Registry AS ParentEntry ON R1.ParentId = ParentEntry.Id \r\n                WHERE \r\n                (\r\n                    (\r\n                        R1.ParentId IS NULL \r\n                        OR ParentEntry.BackendId IS NOT NULL \r\n                    )\r\n                    AND R1.LastModified < @ModifiedBefore \r\n                    AND (R1.Status & @Running) = 0 \r\n                    AND \r\n                    (\r\n                        (R1.Status & @ErrorMask) = 0 \r\n                        OR \r\n                        (\r\n                            (R1.Status & @NotFoundError) <> 0 \r\n                            AND \r\n                            (R1.ChangeType & @Deleted) <> 0\r\n                        )\r\n                    )\r\n                    AND R1.ChangeType <> 0 \r\n                    AND \r\n                    (\r\n                        R1.ChangeType <> @Changed \r\n                        OR \r\n                        (\r\n                            (R1.Status & @SyncConfirmed) <> 0 \r\n                            OR @AutoSyncChanges\r\n                        )\r\n                    )\r\n                )\r\n                ORDER BY R1.LastModified ASC",
            new
            {
                AutoSyncChanges = autoSyncChanges,
                Changed = RegistryChangeType.CHANGED,
                Deleted = RegistryChangeType.DELETED,
                SyncConfirmed = RegistryStatus.SyncConfirmed,
                Running = RegistryStatus.Running,
                ErrorMask = 0xFFFF_0000_0000_0000UL,
                NotFoundError = RegistryStatus.ENTITY_NOT_FOUND,
                ModifiedBefore = DateTime.UtcNow.Subtract(syncDelay)
            }, cToken);

    /// <summary>
    /// Returns every row for the BackendId. The unique keys allow one backend entity under several
    /// parents or collections.
    /// </summary>
    public Task<IEnumerable<RegistryEntry>> LoadByBackendIdAsync(string backendId, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE BackendId=@BackendId", new { BackendId = backendId }, cToken).ActivateChangeTracking();

    /// <summary>
    /// LIMIT 1 has no ORDER BY, so which of several rows comes back is not defined.
    /// </summary>
    public Task<RegistryEntry?> LoadFirstByBackendIdAsync(string backendId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE BackendId=@BackendId LIMIT 1", new { BackendId = backendId }, cToken).ActivateChangeTracking();

    public Task<RegistryEntry?> LoadFirstByBackendIdAsync(string backendId, RegistryType type, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE BackendId=@BackendId AND FileType=@Type LIMIT 1", new { BackendId = backendId, Type = type }, cToken).ActivateChangeTracking();

    /// <summary>
    /// DISTINCT and the non-null filter give each linked BackendId once, even if several rows share
    /// it.
    /// </summary>
    public Task<IEnumerable<string>> LoadBackendIdsByUserIdAndStatusAsync(string userId, RegistryStatus status, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT DISTINCT BackendId FROM Registry WHERE Status & @Status > 0 AND UserId = @UserId AND BackendId IS NOT NULL", new { Status = status, UserId = userId }, cToken);

    public Task<IEnumerable<string>> LoadBackendIdsByTypeAndStatusAsync(RegistryType type, RegistryStatus status, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT DISTINCT BackendId FROM Registry WHERE Status & @Status > 0 AND FileType = @Type AND BackendId IS NOT NULL", new { Status = status, Type = type }, cToken);

    public Task<IEnumerable<string>> LoadBackendIdsByParentIdTypeAndStatusAsync(string parentId, RegistryType type, RegistryStatus status, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT DISTINCT BackendId FROM Registry WHERE Status & @Status > 0 AND FileType = @Type AND ParentId = @ParentId AND BackendId IS NOT NULL", new { ParentId = parentId, Status = status, Type = type }, cToken);

    /// <summary>
    /// The FileType filter is added only when types are passed, so a call without types matches
    /// every type.
    /// </summary>
    public Task<IEnumerable<string>> LoadFilePathsByStatusAsync(RegistryStatus status, CancellationToken cToken, params RegistryType[] types)
    {
        var sql = "SELECT DISTINCT FilePath FROM Registry WHERE Status & @Status > 0";
        if (types.Length != 0)
        {
            sql += " AND FileType IN @Types";
        }

        return this.QueryAsync<string>(sql, new { Status = status, Types = types }, cToken);
    }

    /// <summary>
    /// Works like the overload above, limited to paths under rootPath by the prefix pattern.
    /// </summary>
    public Task<IEnumerable<string>> LoadFilePathsByStatusAsync(string rootPath, RegistryStatus status, CancellationToken cToken, params RegistryType[] types)
    {
        var sql = "SELECT DISTINCT FilePath FROM Registry WHERE Status & @Status > 0 AND FilePath LIKE @Prefix ESCAPE '|'";
        if (types.Length != 0)
        {
            sql += " AND FileType IN @Types";
        }

        return this.QueryAsync<string>(sql, new { Prefix = LikePathPrefix(rootPath), Status = status, Types = types }, cToken);
    }

    public Task<IEnumerable<string>> LoadEntityIdsByTypeAndStatusAsync(RegistryType type, RegistryStatus status, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT DISTINCT EntityId FROM Registry WHERE Status & @Status > 0 AND FileType = @Type", new { Status = status, Type = type }, cToken);

    public Task<IEnumerable<string>> LoadRegistryIdsByStatusAsync(RegistryStatus status, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT DISTINCT Id FROM Registry WHERE Status & @Status > 0", new { Status = status }, cToken);

    public Task<IEnumerable<RegistryEntry>> LoadByStatusAsync(RegistryStatus status, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE Status & @Status > 0", new { Status = status }, cToken).ActivateChangeTracking();

    public Task<IEnumerable<string>> LoadRegistryIdsByIconAsync(IconStatus status, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT DISTINCT Id FROM Registry WHERE IconOverlayStatus = @Status", new { Status = status }, cToken);

    public Task<IEnumerable<string>> LoadRegistryIdsByEntityIdAsync(string entityId, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT DISTINCT Id FROM Registry WHERE EntityId = @EntityId", new { EntityId = entityId }, cToken);

    public Task<IEnumerable<string>> LoadRegistryIdsByBackendIdAsync(string backendId, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT DISTINCT Id FROM Registry WHERE BackendId = @BackendId", new { BackendId = backendId }, cToken);

    /// <summary>
    /// Returns entries whose ChangeType includes CHANGED and that lack SyncConfirmed. Among these,
    /// the ones whose ChangeType is exactly CHANGED are held back by LoadEntryIdsToSyncAsync while
    /// autoSyncChanges is off.
    /// </summary>
    public Task<IEnumerable<RegistryEntry>> LoadEntriesPendingChangeAsync(CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE ChangeType & @ChangeType = @ChangeType AND Status & @SyncConfirmedStatus = 0", new { ChangeType = RegistryChangeType.CHANGED, SyncConfirmedStatus = RegistryStatus.SyncConfirmed }, cToken).ActivateChangeTracking();

    public Task<IEnumerable<RegistryEntry>> LoadByBackendIdAsync(string backendId, RegistryType type, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE BackendId=@BackendId AND FileType = @Type", new { BackendId = backendId, Type = type }, cToken).ActivateChangeTracking();

    public Task<bool> HasEntityIdAsync(string entityId, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE EntityId=@EntityId LIMIT 1", new { EntityId = entityId }, cToken);

    public Task<bool> HasIdAsync(string registryId, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE Id=@RegistryId LIMIT 1", new { RegistryId = registryId }, cToken);

    /// <summary>
    /// Replaces the whole status, unlike the Update* methods that change single bits.
    /// </summary>
    public Task<int> SetStatusAsync(string entityId, RegistryStatus status, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status=@Status WHERE EntityId=@EntityId", new { EntityId = entityId, Status = status }, cToken);

    /// <summary>
    /// Null when no row has the BackendId; with several rows, LIMIT 1 picks one.
    /// </summary>
    public Task<RegistryStatus?> GetStatusByBackendIdAsync(string backendId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryStatus?>("SELECT Status FROM Registry WHERE BackendId = @BackendId LIMIT 1", new { BackendId = backendId }, cToken);

    public Task<RegistryStatus?> GetStatusByIdAsync(string registryId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryStatus?>("SELECT Status FROM Registry WHERE Id = @RegistryId", new { RegistryId = registryId }, cToken);

    /// <summary>
    /// The query expects a collection's own row to have a CollectionId equal to its BackendId, so
    /// both columns are matched to the same value.
    /// </summary>
    public Task<RegistryEntry?> LoadCollectionByBackendIdAsync(string collectionId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE BackendId = @CollectionId AND CollectionId = @CollectionId AND FileType = @Collection LIMIT 1", new { CollectionId = collectionId, Collection = RegistryType.Collection }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Looks up by BackendId, not by the row Id.
    /// </summary>
    public Task<RegistryEntry?> LoadFolderByIdAsync(string backendId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE BackendId = @FolderId AND FileType = @Folder LIMIT 1", new { FolderId = backendId, Folder = RegistryType.Folder }, cToken).ActivateChangeTracking();

    public Task<RegistryEntry?> LoadByBackendIdAndCollectionIdAsync(string backendId, string collectionId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE BackendId = @BackendId AND CollectionId = @CollectionId LIMIT 1", new { BackendId = backendId, CollectionId = collectionId }, cToken).ActivateChangeTracking();

    public Task<RegistryEntry?> LoadByBackendIdAndParentIdAsync(string backendId, string parentId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE BackendId = @BackendId AND ParentId = @ParentId LIMIT 1", new { BackendId = backendId, ParentId = parentId }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Returns the first row with this BackendId inside the subtree under pathPrefix.
    /// </summary>
    public Task<RegistryEntry?> LoadFirstByBackendIdAndDirectoryPrefixAsync(string backendId, string pathPrefix, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE BackendId = @BackendId AND FilePath LIKE @PathPrefix ESCAPE '|' LIMIT 1", new { BackendId = backendId, PathPrefix = LikePathPrefix(pathPrefix) }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Clears Running on every row, which lets LoadEntryIdsToSyncAsync pick those rows again.
    /// </summary>
    public Task ResetRunningStatesAsync(CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = Status & ~(@Running)", new { Running = RegistryStatus.Running }, cToken);

    /// <summary>
    /// types is bound as the IN list, and any one of them may match.
    /// </summary>
    public Task<string?> GetEntityIdForBackendIdAsync(string backendId, IEnumerable<RegistryType> types, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<string>("SELECT EntityId FROM Registry WHERE BackendId = @BackendId AND FileType IN @FileTypes LIMIT 1", new { BackendId = backendId, FileTypes = types }, cToken);

    public Task<bool> BackendIdExistsAsync(string backendId, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE BackendId = @BackendId LIMIT 1", new { BackendId = backendId }, cToken);

    public Task<bool> BackendIdExistsAsync(string backendId, RegistryType type, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE BackendId = @BackendId AND FileType = @FileType LIMIT 1", new { BackendId = backendId, FileType = type }, cToken);

    public Task<bool> BackendIdExistsAsync(string backendId, IEnumerable<RegistryType> types, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE BackendId = @BackendId AND FileType IN @FileTypes LIMIT 1", new { BackendId = backendId, FileTypes = types }, cToken);

    public Task<string?> GetEntityIdForIdAsync(string id, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<string>("SELECT EntityId FROM Registry WHERE Id = @Id LIMIT 1", new { Id = id }, cToken);

    /// <summary>
    /// Only adds status bits; nothing is removed.
    /// </summary>
    public Task<int> UpdateEntryByIdAsync(string registryId, string checksum, RegistryStatus stateToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Checksum = @Checksum, Status = Status | (@StatesToAdd) WHERE Id = @RegistryId", new { Checksum = checksum, RegistryId = registryId, StatesToAdd = stateToAdd }, cToken);

    /// <summary>
    /// Parameter order here is add then remove, the reverse of UpdateEntryFileSizeByIdAsync and the
    /// Update* status methods.
    /// </summary>
    public Task<int> UpdateEntryChecksumAndFileSizeByIdAsync(string registryId, string checksum, long fileSize, RegistryStatus statesToAdd, RegistryStatus statesToRemove, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Checksum = @Checksum, Status = ((Status & ~@StatesToRemove) | @StatesToAdd), FileSize = @FileSize WHERE Id = @RegistryId", new { Checksum = checksum, RegistryId = registryId, StatesToAdd = statesToAdd, StatesToRemove = statesToRemove, FileSize = fileSize }, cToken);

    public Task<int> UpdateEntryFileSizeByIdAsync(string registryId, long fileSize, RegistryStatus statesToRemove, RegistryStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Status = ((Status & ~@StatesToRemove) | @StatesToAdd), FileSize = @FileSize WHERE Id = @RegistryId", new { RegistryId = registryId, StatesToAdd = statesToAdd, StatesToRemove = statesToRemove, FileSize = fileSize }, cToken);

    /// <summary>
    /// Removes bits without adding any, and stores the version along with the checksum.
    /// </summary>
    public Task<int> UpdateEntryByIdAsync(string registryId, string checksum, long version, RegistryStatus stateToRemove, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Checksum = @Checksum, Version = @Version, Status = Status & ~(@StatesToRemove) WHERE Id = @RegistryId", new { Checksum = checksum, RegistryId = registryId, StatesToRemove = stateToRemove, Version = version }, cToken);

    /// <summary>
    /// Links the row to its backend entity without touching Status.
    /// </summary>
    public Task<int> UpdateEntryByIdAsync(string registryId, string backendId, string checksum, long version, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET BackendId = @BackendId, Checksum = @Checksum, Version = @Version WHERE Id = @RegistryId", new { BackendId = backendId, Checksum = checksum, Version = version, RegistryId = registryId }, cToken);

    public Task<IEnumerable<string>> GetBackendIdsForParentAsync(string parentId, RegistryType type, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT BackendId FROM Registry WHERE ParentId = @ParentId AND FileType = @FileType", new { ParentId = parentId, FileType = type }, cToken);

    public Task<string?> GetBackendIdForRegistryId(string registryId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<string>("SELECT BackendId FROM Registry WHERE Id = @Id", new { Id = registryId }, cToken);

    public Task<IEnumerable<RegistryEntry>> LoadByNameAsync(string fileName, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE FileName = @FileName", new { FileName = fileName }, cToken).ActivateChangeTracking();

    public Task<IEnumerable<RegistryEntry>> LoadByFilePathPrefixAsync(string pathPrefix, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE FilePath LIKE @PathPrefix ESCAPE '|'", new { PathPrefix = LikePathPrefix(pathPrefix) }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Not passed through ActivateChangeTracking, unlike the other entry loaders; the same holds
    /// for the next two loaders.
    /// </summary>
    public Task<IEnumerable<RegistryEntry>> LoadAllNoTrackingAsync(CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry", null, cToken);

    public Task<IEnumerable<RegistryEntry>> LoadAllWithoutBackendConnectionNoTrackingAsync(CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE BackendId is null", null, cToken);

    public Task<IEnumerable<RegistryEntry>> LoadAllWithBackendConnectionNoTrackingAsync(CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE BackendId is not null", null, cToken);

    /// <summary>
    /// Appends '%' straight to the escaped path instead of going through LikePathPrefix.
    /// </summary>
    public Task<IEnumerable<RegistryEntry>> LoadByFilePathAndNameAsync(string pathPrefix, string fileName, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE FilePath LIKE @PathPrefix ESCAPE '|' AND FileName = @FileName", new { PathPrefix = EscapeLikePattern(pathPrefix) + "%", FileName = fileName }, cToken).ActivateChangeTracking();

    public Task<IEnumerable<RegistryEntry>> LoadByFilePathPrefixAndTypeAsync(string pathPrefix, RegistryType type, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE FileType = @FileType AND FilePath LIKE @PathPrefix ESCAPE '|'", new { PathPrefix = LikePathPrefix(pathPrefix), FileType = type }, cToken).ActivateChangeTracking();

    public Task<RegistryEntry?> LoadFirstByNameAsync(string fileName, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE FileName = @FileName LIMIT 1", new { FileName = fileName }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Only rows without a collection are changed, so entries already assigned keep theirs.
    /// </summary>
    public Task<int> AddCollectionIdToChildrenAsync(string path, string collectionId, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET CollectionId = @CollectionId WHERE FilePath LIKE @FilePath ESCAPE '|' AND CollectionId is null", new { FilePath = LikePathPrefix(path), CollectionId = collectionId }, cToken);

    public Task<IEnumerable<RegistryEntry>> LoadByTypeAsync(RegistryType type, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE FileType = @Type", new { Type = type }, cToken).ActivateChangeTracking();

    public Task<RegistryEntry?> LoadFirstByTypeAsync(RegistryType type, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE FileType = @Type LIMIT 1", new { Type = type }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Returns direct children only, found by ParentId.
    /// </summary>
    public Task<IEnumerable<RegistryEntry>> LoadByParentIdAsync(string parentId, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE ParentId = @ParentId", new { ParentId = parentId }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Uses QuerySingleAsync rather than a FirstOrDefault variant, so the row is expected to exist.
    /// </summary>
    public Task<string> LoadParentIdByIdAsync(string registryId, CancellationToken cToken)
        => this.QuerySingleAsync<string>("SELECT ParentId FROM Registry WHERE Id = @RegistryId", new { RegistryId = registryId }, cToken);

    public Task<IEnumerable<RegistryEntry>> LoadByParentIdAsync(string parentId, RegistryType type, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE ParentId = @ParentId AND FileType = @FileType", new { ParentId = parentId, FileType = type }, cToken).ActivateChangeTracking();

    public Task<RegistryEntry?> LoadFirstByParentIdAsync(string parentId, RegistryType type, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE ParentId = @ParentId AND FileType = @FileType LIMIT 1", new { ParentId = parentId, FileType = type }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Returns only tenant rows that have no parent.
    /// </summary>
    public Task<IEnumerable<RegistryEntry>> LoadTenantsAsync(CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE FileType = @FileType AND ParentId IS NULL", new { FileType = RegistryType.TENANT }, cToken).ActivateChangeTracking();

    /// <summary>
    /// userIds is bound as the IN list; only top-level tenant rows are returned.
    /// </summary>
    public Task<IEnumerable<RegistryEntry>> LoadTenantsForUsersAsync(string[] userIds, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE FileType = @FileType AND ParentId IS NULL AND UserId IN @UserIds", new { FileType = RegistryType.TENANT, UserIds = userIds }, cToken).ActivateChangeTracking();

    public Task<IEnumerable<RegistryEntry>> LoadByUserIdRegistryTypeAsync(string userId, RegistryType type, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE UserId = @UserId AND FileType = @FileType", new { UserId = userId, FileType = type }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Entries with a Deleted change don't count as children.
    /// </summary>
    public Task<bool> HasChildrenAsync(string registryId, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE ParentId = @ParentId AND ChangeType & @Deleted = 0 LIMIT 1", new { ParentId = registryId, Deleted = RegistryChangeType.DELETED }, cToken);

    public Task<bool> HasChildrenByPrefixAndTypeAsync(string pathPrefix, RegistryType type, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE FileType = @FileType AND FilePath LIKE @PathPrefix ESCAPE '|' LIMIT 1", new { PathPrefix = LikePathPrefix(pathPrefix), FileType = type }, cToken);

    /// <summary>
    /// Sets the overlay outright; the overload below changes single bits instead.
    /// </summary>
    public Task UpdateIconOverlayStatusAsync(string registryId, IconStatus syncStatus, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET IconOverlayStatus = @IconOverlayStatus WHERE Id = @Id", new { IconOverlayStatus = syncStatus, Id = registryId }, cToken);

    public Task<int> UpdateIconOverlayStatusAsync(string registryId, IconStatus statesToRemove, IconStatus statesToAdd, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET IconOverlayStatus = ((IconOverlayStatus & ~@StatesToRemove) | @StatesToAdd) WHERE Id = @RegistryId", new { RegistryId = registryId, StatesToRemove = statesToRemove, StatesToAdd = statesToAdd }, cToken);

    public Task<RegistryEntry?> LoadByIdAsync(string registryId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE Id = @Id", new { Id = registryId }, cToken).ActivateChangeTracking();

    public Task<IEnumerable<RegistryEntry>> LoadByEntityIdAsync(string entityId, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE EntityId = @EntityId", new { EntityId = entityId }, cToken).ActivateChangeTracking();

    public Task<RegistryEntry?> LoadFirstByEntityIdAsync(string entityId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE EntityId = @EntityId LIMIT 1", new { EntityId = entityId }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Reads from Registry_Synced, not from the Registry table. It returns linked folders,
    /// collections and documents with the Download bit and no pending delete.
    /// </summary>
    public Task<IEnumerable<string>> LoadEntryIdsForInitialSyncAsync(CancellationToken cToken)
        => this.QueryAsync<string>("SELECT id FROM Registry_Synced WHERE FileType IN (@Folder, @Collection, @Document) AND (Status & @NeedsInitialSync > 0) AND BackendId IS NOT NULL AND (ChangeType & @Deleted = 0)",
            new { NeedsInitialSync = RegistryStatus.Download, Collection = RegistryType.Collection, Folder = RegistryType.Folder, Document = RegistryType.Document, Deleted = RegistryChangeType.DELETED }, cToken);

    public Task<IEnumerable<RegistryEntry>> LoadByNameAndParentIdAsync(string name, string parentId, CancellationToken cToken)
        => this.QueryAsync<RegistryEntry>("SELECT * FROM Registry WHERE FileName = @FileName AND ParentId = @ParentId", new { FileName = name, ParentId = parentId }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Returns only rows with no BackendId yet.
    /// </summary>
    public Task<RegistryEntry?> LoadFirstUnSyncedByNameAndParentIdAsync(string name, string parentId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryEntry>("SELECT * FROM Registry WHERE FileName = @FileName AND ParentId = @ParentId and BackendId IS NULL", new { FileName = name, ParentId = parentId }, cToken).ActivateChangeTracking();

    /// <summary>
    /// Keeps the row with registryId and deletes every other document row for the same backend
    /// document in that collection.
    /// </summary>
    public Task RemoveDuplicateOfDocumentInCollectionAsync(string registryId, string backendId, string collectionId, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE FileType = @Document AND BackendId = @BackendId AND CollectionId = @CollectionId AND Id != @Id", new { Id = registryId, BackendId = backendId, CollectionId = collectionId, Document = RegistryType.Document }, cToken);

    /// <summary>
    /// Deletes document rows in the target collection whose BackendId also occurs among documents
    /// under srcPath. Once those moved documents take the target CollectionId, the unique
    /// (BackendId, CollectionId, FileType) key would clash with them.
    /// </summary>
    public Task RemoveDuplicateTargetDocumentsForMoveAsync(string srcPath, string targetCollectionId, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE CollectionId = @TargetCollectionId AND FileType = @Type AND BackendId IN (SELECT BackendId FROM Registry WHERE FilePath LIKE @SrcPath ESCAPE '|' AND FileType = @Type)", new { SrcPath = LikePathPrefix(srcPath), TargetCollectionId = targetCollectionId, Type = RegistryType.Document }, cToken);

    /// <summary>
    /// The ParentId condition makes this do nothing when the entry now sits under another parent.
    /// </summary>
    public Task MarkAsMovedAsync(string id, string parentId, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET ChangeType = ChangeType & ~@Moved, PrevCollectionId = NULL, PrevFolderId = NULL WHERE ParentId = @ParentId AND Id = @Id", new { Id = id, ParentId = parentId, Moved = RegistryChangeType.Moved }, cToken);

    public Task MarkAsMovedAsync(string id, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET ChangeType = ChangeType & ~@Moved, PrevCollectionId = NULL, PrevFolderId = NULL WHERE Id = @Id", new { Id = id, Moved = RegistryChangeType.Moved }, cToken);

    /// <summary>
    /// Version is always set, but the Rename bit is cleared only if the stored name still equals
    /// fileName. A rename made in the meantime therefore stays pending.
    /// </summary>
    public Task MarkAsRenamedAsync(string entityId, string fileName, long version, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Version = @Version, ChangeType = CASE WHEN FileName = @FileName THEN (ChangeType & ~@Renamed) ELSE ChangeType END WHERE EntityId = @EntityId", new { EntityId = entityId, FileName = fileName, Version = version, Renamed = RegistryChangeType.Rename }, cToken);

    /// <summary>
    /// Records the backend id and version and clears only the Create bit; other change bits remain.
    /// </summary>
    public Task MarkAsUploadedAsync(string entityId, string backendId, long version, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET Version = @Version, BackendId = @BackendId, ChangeType = ChangeType & ~@Created WHERE EntityId = @EntityId", new { EntityId = entityId, BackendId = backendId, Version = version, Created = RegistryChangeType.Create }, cToken);

    public Task<RegistryStatus?> GetCollectionStatusAsync(string collectionId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryStatus?>("SELECT Status FROM Registry WHERE BackendId = @CollectionId AND CollectionId = @CollectionId LIMIT 1", new { CollectionId = collectionId }, cToken);

    public Task<RegistryStatus?> GetStatusForPathAsync(string path, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryStatus?>("SELECT Status FROM Registry WHERE FilePath = @FilePath LIMIT 1", new { FilePath = path }, cToken);

    /// <summary>
    /// Any shared bit counts, and rows without a collection are skipped.
    /// </summary>
    public Task<IEnumerable<string>> GetCollectionIdsWithChangeTypeAsync(RegistryChangeType change, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT DISTINCT Registry.CollectionId FROM Registry WHERE Registry.ChangeType & @ChangeType != 0 AND Registry.CollectionId IS NOT NULL", new { ChangeType = change }, cToken);

    /// <summary>
    /// VersionDate and FileSize always take the new values. UploadDate is filled from creationDate
    /// only while it is still null, so the first value stays.
    /// </summary>
    public Task UpdateMetadataAsync(string registryId, DateTime versionDate, DateTime creationDate, long fileSize, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry \r\nSET \r\n VersionDate = @VersionDate, \r\n FileSize = @FileSize, \r\n UploadDate = CASE\r\n     WHEN UploadDate IS NULL THEN @CreationDate\r\n     ELSE UploadDate\r\n END\r\nWHERE Id = @RegistryId", new { RegistryId = registryId, VersionDate = versionDate, CreationDate = creationDate, FileSize = fileSize }, cToken);

    public Task<bool> CollectionContainsChangeAsync(string collectionId, RegistryChangeType change, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE FileType = @Document AND Registry.CollectionId = @CollectionId AND Registry.ChangeType & @ChangeType != 0 LIMIT 1", new { CollectionId = collectionId, ChangeType = change, Document = RegistryType.Document }, cToken);

    /// <summary>
    /// ORs together the ChangeType of every row with a change, giving one value holding all pending
    /// change kinds. Example: one row with Create and one with Rename give Create | Rename.
    /// </summary>
    public async Task<RegistryChangeType> GetCombinedChanges(CancellationToken cToken)
    {
        var changes = await this.QueryAsync<RegistryChangeType>("SELECT ChangeType FROM Registry WHERE Registry.ChangeType & @ChangeType != 0", new { ChangeType = RegistryChangeType.ALL }, cToken);
        // Aggregate without a seed throws on an empty sequence, so an empty result returns NONE
        // first.
        if (!changes.Any())
        {
            return RegistryChangeType.NONE;
        }

        return changes.Aggregate((o1, o2) => o1 | o2);
    }

    /// <summary>
    /// Stops at the first row with any change bit in ALL, for when only presence matters and not
    /// the combined value.
    /// </summary>
    public Task<bool> HasAnyLocalChangeAsync(CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE Registry.ChangeType & @ChangeType != 0 LIMIT 1", new { ChangeType = RegistryChangeType.ALL }, cToken);

    /// <summary>
    /// Uses the same top-16-bit mask as LoadEntryIdsToSyncAsync; any one of those bits is enough.
    /// </summary>
    public Task<bool> HasAnyErrorStatesChangeAsync(CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE Registry.Status & @ErrorMask != 0 LIMIT 1", new { ErrorMask = 0xFFFF_0000_0000_0000UL }, cToken);

    /// <summary>
    /// Needs every bit of Warning, not just one, unlike the other status checks.
    /// </summary>
    public Task<bool> HasAnyWarningStatesChangeAsync(CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE Registry.Status & @TestMask == @TestMask LIMIT 1", new { TestMask = RegistryStatus.Warning }, cToken);

    /// <summary>
    /// Looks for a document under the prefix with this name that is Running and has no BackendId
    /// yet.
    /// </summary>
    public Task<bool> HasNewUploadingDocumentAsync(string pathPrefix, string fileName, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry Where FilePath LIKE @Prefix ESCAPE '|' AND FileName = @FileName AND Status & @Running != 0 AND FileType = @Document AND BackendId IS NULL LIMIT 1", new { Prefix = LikePathPrefix(pathPrefix), FileName = fileName, Running = RegistryStatus.Running, Document = RegistryType.Document }, cToken);

    /// <summary>
    /// True for any document under the prefix with Running set.
    /// </summary>
    public Task<bool> HasAnyTransferringChildrenAsync(string pathPrefix, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry Where FilePath LIKE @Prefix ESCAPE '|' AND Status & @Running != 0 AND FileType = @Document LIMIT 1", new { Prefix = LikePathPrefix(pathPrefix), Running = RegistryStatus.Running, Document = RegistryType.Document }, cToken);

    public Task<bool> HasAnyChildWithStatusAsync(string pathPrefix, RegistryStatus status, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE FilePath LIKE @Prefix ESCAPE '|' AND Status & @Status != 0 LIMIT 1", new { Prefix = LikePathPrefix(pathPrefix), Status = status }, cToken);

    /// <summary>
    /// A clash is either the same name under the same parent, or the same path. IS and IS NOT
    /// compare nulls as values, so a null parentId matches top-level rows, and a null notEntityId
    /// excludes rows whose EntityId is null.
    /// </summary>
    public Task<bool> HasDifferentEntryWithNameAsync(string parentId, string fileName, string filePath, string notEntityId, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry Where ((ParentId IS @ParentId AND FileName = @FileName ) OR FilePath = @FilePath) AND EntityId IS NOT @NotEntityId LIMIT 1", new { ParentId = parentId, FileName = fileName, FilePath = filePath, NotEntityId = notEntityId }, cToken);

    /// <summary>
    /// Returns one CollectionId per row of the entity that has one; there is no DISTINCT, so
    /// repeats are possible.
    /// </summary>
    public Task<IEnumerable<string>> GetCollectionIdsForEntityIdAsync(string entityId, CancellationToken cToken)
        => this.QueryAsync<string>("SELECT CollectionId FROM Registry WHERE EntityId = @EntityId AND CollectionId IS NOT NULL", new { EntityId = entityId }, cToken);

    public Task<string?> GetCollectionIdForFolderIdAsync(string folderId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<string>("SELECT CollectionId FROM Registry WHERE BackendId = @FolderId AND FileType = @Folder", new { FolderId = folderId, Folder = RegistryType.Folder }, cToken);

    /// <summary>
    /// Returns the distinct overlay states of direct file-type children with no Deleted change.
    /// Children with any bit of iconStatusException set are left out.
    /// </summary>
    public Task<IEnumerable<IconStatus>> GetChildIconStatesAsync(string parentId, IconStatus iconStatusException, CancellationToken cToken)
        => this.QueryAsync<IconStatus>("SELECT DISTINCT IconOverlayStatus FROM Registry WHERE ParentId = @Id AND (FileType = @Document OR FileType = @Directory OR FileType = @Collection) AND ChangeType & (@Deleted) = 0 AND IconOverlayStatus & (@IconStatusExceptions) = 0",
            new { Id = parentId, Document = RegistryType.Document, Directory = RegistryType.Folder, Collection = RegistryType.Collection, Deleted = RegistryChangeType.DELETED, IconStatusExceptions = iconStatusException }, cToken);

    /// <summary>
    /// Null when the path is unknown.
    /// </summary>
    public Task<RegistryType?> GetFileTypeAsync(string path, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<RegistryType?>("SELECT FileType FROM Registry WHERE FilePath = @FilePath LIMIT 1", new { FilePath = path }, cToken);

    /// <summary>
    /// Counts rows of Registry_CloudView, not of the Registry table.
    /// </summary>
    public Task<long> CountCloudViewEntriesAsync(CancellationToken cToken)
        => this.QuerySingleAsync<long>("SELECT count(*) FROM Registry_CloudView", null, cToken);

    /// <summary>
    /// coalesce keeps the stored value for each null argument. lastWriteTime goes to VersionDate
    /// and creationTime to UploadDate.
    /// </summary>
    public Task SetFileTimeAsync(string entityId, DateTime? creationTime, DateTime? lastWriteTime, DateTime? lastAccessTime, CancellationToken cToken)
        => NonQueryAsync("UPDATE Registry SET VersionDate = coalesce(@VersionDate, VersionDate), UploadDate = coalesce(@UploadDate, UploadDate), AccessDate = coalesce(@AccessDate, AccessDate) WHERE EntityId = @EntityId", new { EntityId = entityId, VersionDate = lastWriteTime, UploadDate = creationTime, AccessDate = lastAccessTime }, cToken);

    /// <summary>
    /// Deletes rows sharing any bit with status.
    /// </summary>
    public Task DeleteByStatusAsync(RegistryStatus status, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE Status & @Status != 0", new { Status = status }, cToken);

    /// <summary>
    /// Deletes the row at the path and its subtree.
    /// </summary>
    public Task DeleteByPrefixAsync(string prefix, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE FilePath = @Path OR FilePath LIKE @Prefix ESCAPE '|'", new { Path = prefix, Prefix = LikePathPrefix(prefix) }, cToken);

    public Task DeleteByIdAsync(string registryId, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE Id = @RegistryId", new { RegistryId = registryId }, cToken);

    public Task DeleteByBackendIdAsync(string backendId, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE BackendId = @BackendId", new { BackendId = backendId }, cToken);

    public Task DeleteByEntityIdAsync(string entityId, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE EntityId = @EntityId", new { EntityId = entityId }, cToken);

    /// <summary>
    /// Deletes direct children only; deeper descendants stay unless removed by path, as in
    /// DeleteByPrefixAsync.
    /// </summary>
    public Task DeleteByParentIdAsync(string parentId, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE ParentId = @ParentId", new { ParentId = parentId }, cToken);

    /// <summary>
    /// True if any of the paths has a row sharing a bit with status.
    /// </summary>
    public Task<bool> AnyPathHasStatusAsync(IEnumerable<string> paths, RegistryStatus status, CancellationToken cToken)
        => QueryExistsAsync("SELECT 1 FROM Registry WHERE FilePath IN @Paths AND Status & @Status > 0 LIMIT 1", new { Paths = paths, Status = status }, cToken);

    public Task<string?> GetCollectionIdForFolderIdAsync(IEnumerable<string> folderIds, string collectionId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<string>("SELECT BackendId FROM Registry Where FileType = @Folder AND BackendId IN @Ids AND CollectionId = @CollectionId LIMIT 1", new { Folder = RegistryType.Folder, Ids = folderIds, CollectionId = collectionId }, cToken);

    public Task<string?> GetFolderIdToCollectionAsync(IEnumerable<string> folderIds, string collectionId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<string>("SELECT BackendId FROM Registry Where FileType = @Folder AND BackendId IN @Ids AND CollectionId = @CollectionId LIMIT 1", new { Folder = RegistryType.Folder, Ids = folderIds, CollectionId = collectionId }, cToken);

    /// <summary>
    /// Without a scope every path matches. Documents mode searches documents only; any other mode
    /// searches collections and folders.
    /// </summary>
    public Task<int> SearchCountAsync(SearchParams searchParams, CancellationToken cToken)
    {
        var prefix = searchParams.Scope?.FilePath == null ? "%" : LikePathPrefix(searchParams.Scope.FilePath);
        var searchedTypes = searchParams.Mode == SearchMode.DOCUMENTS
            ? new[] { RegistryType.Document }
            : new[] { RegistryType.Collection, RegistryType.Folder };

        return this.QuerySingleAsync<int>("SELECT count(*) FROM Registry WHERE FileName like @FileName AND UserId = @UserId AND FileType IN @SearchedTypes AND FilePath LIKE @Prefix ESCAPE '|'",
            new { FileName = CreateSearchString(searchParams.Query), UserId = searchParams.UserId, Prefix = prefix, SearchedTypes = searchedTypes }, cToken);
    }

    /// <summary>
    /// Besides the name pattern, a row also matches when its BackendId equals the raw query.
    /// </summary>
    public Task<IEnumerable<RegistryEntry>> SearchAsync(SearchParams searchParams, CancellationToken cToken)
    {
        var prefix = searchParams.Scope?.FilePath == null ? "%" : LikePathPrefix(searchParams.Scope.FilePath);
        var searchedTypes = searchParams.Mode == SearchMode.DOCUMENTS
            ? new[] { RegistryType.Document }
            : new[] { RegistryType.Collection, RegistryType.Folder };
        var order = GetOfflineSortOrder(searchParams.Order);
        // The ORDER BY text is put into the SQL because a column can't be a bound parameter, and
        // it comes only from GetOfflineSortOrder's fixed values. LIMIT @Skip, @Limit is SQLite's
        // offset-then-count form.
        var sql = $"SELECT * FROM Registry WHERE (FileName LIKE @FileName OR BackendId = @Pattern) AND UserId = @UserId AND FileType IN @SearchedTypes AND FilePath LIKE @Prefix ESCAPE '|' ORDER BY {order.ColumnName} {order.SortOrder} LIMIT @Skip, @Limit";

        return this.QueryAsync<RegistryEntry>(sql,
            new
            {
                FileName = CreateSearchString(searchParams.Query),
                UserId = searchParams.UserId,
                SearchedTypes = searchedTypes,
                Limit = searchParams.Rows,
                Skip = searchParams.Offset,
                Prefix = prefix,
                Pattern = searchParams.Query
            }, cToken).ActivateChangeTracking();
    }

    /// <summary>
    /// Turns user input into a LIKE pattern that matches anywhere in the name. If a '*' is present,
    /// stars become '%' and spaces stay; otherwise spaces become '%'. Example: "my report" gives
    /// "%my%report%", "a b*" gives "%a b%", and blank input gives "%".
    /// </summary>
    private static string CreateSearchString(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return "%";
        }

        var search = pattern.Trim().Replace("%", "\\%");
        if (pattern.Contains('*'))
        {
            search = search.Replace('*', '%');
        }
        else
        {
            search = search.Replace(' ', '%');
        }

        if (!search.StartsWith('%'))
        {
            search = "%" + search;
        }

        if (!search.EndsWith('%'))
        {
            search += "%";
        }

        return search;
    }

    public Task<string?> GetUserForIdAsync(string registryId, CancellationToken cToken)
        => this.QueryFirstOrDefaultAsync<string>("SELECT UserId FROM Registry WHERE Id = @RegistryId LIMIT 1", new { RegistryId = registryId }, cToken);

    /// <summary>
    /// Unknown orders fall back to name ascending, and name sorting ignores ASCII case.
    /// </summary>
    private static SearchOrderParams GetOfflineSortOrder(SearchOrder order)
    {
        return order switch
        {
            SearchOrder.NAME_DESC => new SearchOrderParams("FileName COLLATE NOCASE", "DESC"),
            SearchOrder.VERSION_DATE_ASC => new SearchOrderParams("VersionDate", "ASC"),
            SearchOrder.VERSION_DATE_DESC => new SearchOrderParams("VersionDate", "DESC"),
            _ => new SearchOrderParams("FileName COLLATE NOCASE", "ASC"),
        };
    }

    /// <summary>
    /// A folder can be deleted only when no document under it has a right below OWNER.
    /// </summary>
    public async Task<bool> CanDeleteFolderWithCurrentRights(string registryId, CancellationToken cToken)
    {
        // Finds the folder row, then rejects it if any document whose path starts with the
        // folder's path has a right below OWNER. The folder's path is escaped for LIKE by
        // LikeEscapedColumn. The unqualified FileType resolves to Child, the innermost table.
        var sql = $"SELECT FilePath\r\nFROM Registry AS Parent\r\nWHERE Id = @RegistryId\r\n\r\nAND NOT EXISTS (\r\n    SELECT 1\r\n    FROM Registry AS Child\r\n    WHERE\r\n        Child.FilePath LIKE {LikeEscapedColumn("Parent.FilePath")} || '%' ESCAPE '|'\r\n    AND \r\n    (\r\n        (Child.Right < @OwnerRight AND FileType = @DocumentType)\r\n    )\r\n)";

        // A missing Id or a null FilePath returns no string, and so gives false.
        return await this.QueryFirstOrDefaultAsync<string>(sql,
            new
            {
                RegistryId = registryId,
                OwnerRight = RegistryRight.OWNER,
                EditRight = RegistryRight.EDIT,
                DocumentType = RegistryType.Document,
                FolderType = RegistryType.Folder
            }, cToken) != null;
    }

    /// <summary>
    /// Walks from the entry up through ParentId, including the entry itself. It is true if any of
    /// them has a bit in the top 16 bits of Status, and UNION ends the walk on repeated rows.
    /// </summary>
    public Task<bool> HasAncestorWithErrorAsync(string registryId, CancellationToken cToken)
        => QueryExistsAsync("WITH RECURSIVE Ancestors AS (\r\n    SELECT Id, ParentId, Status\r\n    FROM Registry\r\n    WHERE Id = @EntryId\r\n\r\n    UNION\r\n\r\n    SELECT r.Id, r.ParentId, r.Status\r\n    FROM Registry r\r\n    INNER JOIN Ancestors a ON r.Id = a.ParentId\r\n)\r\nSELECT 1\r\nFROM Ancestors\r\nWHERE (Status & @ErrorMask) <> 0\r\nLIMIT 1;", new { EntryId = registryId, ErrorMask = 0xFFFF_0000_0000_0000UL }, cToken);

    public async Task<long> TotalDiskSpaceUsedAsync(CancellationToken cToken)
    {
        // Sums the sizes of documents that have the Synced bit and a positive size. SUM over no
        // rows is NULL, which GetValueOrDefault turns into 0.
        var used = await this.QueryFirstOrDefaultAsync<long?>("SELECT SUM(FileSize) FROM Registry WHERE (Status & @HydratedStatus) != 0 AND FileType IS @FileTypeDocument AND FileSize > 0;", new { HydratedStatus = RegistryStatus.Synced, FileTypeDocument = RegistryType.Document }, cToken);
        return used.GetValueOrDefault();
    }

    /// <summary>
    /// Empties the table without dropping it.
    /// </summary>
    public Task DeleteAllAsync(CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry", cToken);

    public Task DeleteForUserAsync(string userId, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE UserId=@UserId", new { UserId = userId }, cToken);

    /// <summary>
    /// Keeps the user's tenant rows and deletes everything else of that user.
    /// </summary>
    public Task DeleteForUserExcludingTenantAsync(string userId, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE UserId=@UserId AND FileType != @TenantFileType", new { UserId = userId, TenantFileType = RegistryType.TENANT }, cToken);

    public Task DeleteForUsersAsync(string[] userIds, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE UserId IN @UserIds", new { UserIds = userIds }, cToken);

    /// <summary>
    /// Deletes at most limit rows of the user and returns how many went. This lets a caller delete
    /// in batches until fewer than limit are removed.
    /// </summary>
    public Task<int> DeleteForUserWithLimitAsync(string userId, int limit, CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE Id IN (SELECT Id FROM Registry WHERE UserId=@UserId LIMIT @Limit)", new { UserId = userId, Limit = limit }, cToken);

    /// <summary>
    /// Compares UserId with the Id column of the User table, not with the OAuth table that the
    /// foreign key uses.
    /// </summary>
    public Task<int> DeleteAllWithoutUserAsync(CancellationToken cToken)
        => NonQueryAsync("DELETE FROM Registry WHERE UserId NOT IN (SELECT Id FROM User);", cToken);

    public Task<long> CountUserEntriesAsync(string userId, CancellationToken cToken)
        => this.QuerySingleAsync<long>("SELECT COUNT(*) FROM Registry WHERE UserId=@UserId", new { UserId = userId }, cToken);

    /// <summary>
    /// Holds the column expression and direction that are put into the search SQL's ORDER BY.
    /// </summary>
    private record struct SearchOrderParams(string ColumnName, string SortOrder);
}
