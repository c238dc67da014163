/*
 * Applies a server-side rename of a collection to the local registry and to disk. It ignores
 * unknown collections, names that are too long and names that already match. It throws a
 * TemporaryException while the collection or a name-conflicting sibling has locked children.
 * Otherwise it renames the entry in memory, then in one database transaction stores it under a
 * unique name, moves child entries to the new path and moves the directory on disk. After that it
 * de-uniquifies the sibling that had conflicted and raises a sync event, and any failure is logged
 * and rethrown.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using JetBrains.Annotations;
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("collection-renamed")]
    [UsedImplicitly]
    public sealed class CollectionRenamedEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionRenamedEndpoint));
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IRegistryPersistenceResource _registryPersistenceResource;
        private readonly IDbExecutor _dbExecutor;
        private readonly IFileUtils _fileUtils;

        public CollectionRenamedEndpoint(
            IRegistryPersistence registryPersistence,
            IRegistryPersistenceResource registryPersistenceResource,
            IDbExecutor dbExecutor,
            IFileUtils fileUtils)
        {
            _registryPersistence = registryPersistence;
            _registryPersistenceResource = registryPersistenceResource;
            _dbExecutor = dbExecutor;
            _fileUtils = fileUtils;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var collectionId = entry.GetStringDetail("collection");
            var newName = entry.GetStringDetail("name");
            var collectionRegistry = await _registryPersistence.LoadCollectionByBackendIdAsync(collectionId, cToken);
            if (collectionRegistry == null)
            {
                _logger.Debug($"Not renaming collection '{collectionId}' to '{Obfuscator.Path(newName)}' as it was not found in the registry.");
                return;
            }
            if (FileNameUtils.NameTooLong(newName))
            {
                _logger.Warn($"Not renaming collection '{collectionId}' to '{Obfuscator.Path(newName)}' as the new name is too long.");
                return;
            }
            // FileName is compared with string inequality, which is ordinal and case-sensitive, so
            // a change only in letter case still counts as a rename.
            if (!ShouldRenameCollection(collectionRegistry, newName))
            {
                _logger.Debug($"Not renaming collection {collectionRegistry.LogName} to '{Obfuscator.Path(newName)}' as it already has the new name.");
                return;
            }
            try
            {
                // Locks are checked before anything is changed, so a refusal leaves the registry
                // and the disk as they were.
                if (TestFileLockMultiple.IsAnyChildEntryLockedForMoveOrRename(collectionRegistry))
                {
                    throw new TemporaryException("Cannot rename collection because it or any of its children is currently in use.");
                }
                // The conflicting sibling may be null, as the later check shows. Its children are
                // checked for locks too, because it is renamed once the move is done.
                var entryToDeuniquify = await _registryPersistenceResource.FindNameConflictingSiblingEntryAsync(_registryPersistence, collectionRegistry, cToken);
                if (TestFileLockMultiple.IsAnyChildEntryLockedForMoveOrRename(entryToDeuniquify))
                {
                    throw new TemporaryException($"Move or rename of collection would resolve a name conflict of conflict partner {entryToDeuniquify.LogName} but we cannot rename the collection as it is currently locked");
                }
                // The old relative path has to be read before Rename changes FilePath, since the
                // children are moved from it and the old directory is located by it.
                var oldCollectionPath = collectionRegistry.FilePath;
                collectionRegistry.Rename(newName);
                // The registry writes and the directory move run in one transactional delegate,
                // with the disk move as its last step, so an exception from the move is thrown
                // from inside that delegate after the registry writes.
                await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (registryPersistence, token) =>
                {
                    await _registryPersistenceResource.UpdateWithUniqueNameAsync(registryPersistence, collectionRegistry, token);
                    await registryPersistence.MoveChildrenAndUpdateCollectionIdAsync(oldCollectionPath, collectionRegistry.FilePath, collectionId, token);
                    // The target directory is DisplayName under the parent of the new FilePath,
                    // read after UpdateWithUniqueNameAsync has run.
                    var newFullPath = Path.Combine(Directory.GetParent(DataPathUtils.GetFullPath(collectionRegistry.FilePath)).FullName, collectionRegistry.DisplayName);
                    var oldFullPath = DataPathUtils.GetFullPath(oldCollectionPath);
                    _logger.InfoFormat("Renaming collection from {0} to {1}.", Obfuscator.Path(oldFullPath), Obfuscator.Path(newFullPath));
                    _fileUtils.MoveDirectory(oldFullPath, newFullPath);
                }, cToken);

                // De-uniquifying the sibling happens only after the transaction, once the
                // collection has taken its new name.
                if (entryToDeuniquify != null)
                {
                    await _registryPersistenceResource.DeUniquifyEntryAsync(_registryPersistence, entryToDeuniquify, cToken);
                }
                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(collectionRegistry, entry));
            }
            catch (Exception e)
            {
                // The exception is logged and rethrown, so callers still see the original
                // exception, including a TemporaryException.
                _logger.Error("Error occured when renaming collection " + collectionId + " to new name: " + newName, e);
                throw;
            }
        }

        /// <summary>
        /// True only when an entry exists and its FileName differs from newName under ordinal
        /// comparison.
        /// </summary>
        private bool ShouldRenameCollection(RegistryEntry? syncedCollection, string newName)
        {
            return syncedCollection is not null && syncedCollection.FileName != newName;
        }
    }
}
