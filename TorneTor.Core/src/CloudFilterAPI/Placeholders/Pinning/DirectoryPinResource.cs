/*
 * Pins a directory by walking its subtree breadth-first, creating missing child placeholders with
 * on-demand population disabled and marked in sync, and keeping the registry status flags in step.
 * Each directory is first marked PinInProgress, with on-demand population switched off on its
 * placeholder. Its children are then fetched and created, after which its status gains Pinned,
 * Populated and in-sync and its shell icon is refreshed. Child directories become PinOperation
 * values queued for later steps. A failure rolls back statuses from the failing directory up to
 * the root before rethrowing. After a successful walk, PinInProgress is cleared on every visited
 * directory in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Service.Status;
using TorneTor.Utils;
using Vanara.PInvoke;

namespace TorneTor.CloudFilterAPI.Placeholders.Pinning
{
    public sealed class DirectoryPinResource : IDirectoryPinResource
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(DirectoryPinResource));
        private readonly IPlaceholderUtils _placeholderUtils;
        private readonly IDbExecutor _dbExecutor;
        private readonly IPlaceholderResource _placeholderResource;
        private readonly ISyncCustomShellStatusService _shellStatusService;
        private readonly IFileUtils _fileUtils;

        public DirectoryPinResource(IPlaceholderUtils placeholderUtils, IDbExecutor dbExecutor,
            IPlaceholderResource placeholderResource, ISyncCustomShellStatusService shellStatusService,
            IFileUtils fileUtils)
        {
            _placeholderUtils = placeholderUtils;
            _dbExecutor = dbExecutor;
            _placeholderResource = placeholderResource;
            _shellStatusService = shellStatusService;
            _fileUtils = fileUtils;
        }


        public async Task PinDirectoryAsync(RegistryEntry entry, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(entry);

            // Only entries tied to a backend item can have their children fetched, and only
            // directories have children. Both checks throw before any placeholder or registry
            // state changes.
            if (!entry.HasBackendConnection)
                throw new ArgumentException(
                    $"Can only fetch child placeholders from synced registry entries with a valid BackendId assigned. Won't fetch children of '{entry.FilePath}'",
                    nameof(entry));

            if (!entry.FileType.IsDirectoryRepresentation())
                throw new ArgumentException("Can only fetch child placeholders for directories",
                    nameof(entry));

            _logger.Debug($"Fetching missing children of {entry.LogName} due to a pin state change.");

            cToken.ThrowIfCancellationRequested();

            // Collects the id of every directory the walk reaches, root included, so the final
            // step can clear PinInProgress on each one. If the walk throws, that final step never
            // runs.
            List<string> visitedDirectoryIds = new();
            await CreateMissingPlaceholdersAsync(entry, visitedDirectoryIds, cToken);
            await ConcludePinningOnDirectories(visitedDirectoryIds, cToken);
        }

        /// <summary>
        /// Acts only on directories that still need their initial sync and whose parent placeholder
        /// is pinned. If the directory placeholder is unpinned, it only receives an inherited pin
        /// and no children are fetched here. If the placeholder is pinned but the registry entry is
        /// not, a full PinDirectoryAsync runs.
        /// </summary>
        public Task CheckDirectoryParentPinnedAndPinAsync(RegistryEntry registryEntry, CancellationToken cToken)
        {
            if (!registryEntry.FileType.IsDirectoryRepresentation() || !registryEntry.NeedsInitialSync)
                return Task.CompletedTask;

            string? parentPath =
                DataPathUtils.GetFullPath(Path.GetDirectoryName(registryEntry.FilePath));
            IPlaceholder parentPlaceholder = _placeholderUtils.FromPath(parentPath);
            if (!parentPlaceholder.IsPinned)
                return Task.CompletedTask;

            string? directoryPath = DataPathUtils.GetFullPath(registryEntry.FilePath);
            IPlaceholder directoryPlaceholder = _placeholderUtils.FromPath(directoryPath);
            if (!directoryPlaceholder.IsPinned)
            {
                _placeholderUtils.PinPlaceholderInherited(directoryPlaceholder);
                return Task.CompletedTask;
            }

            if (registryEntry.IsPinned)
                return Task.CompletedTask;

            return PinDirectoryAsync(registryEntry, cToken);
        }

        /// <summary>
        /// The queue starts with the root and grows by the child directories each step returns. For
        /// example, root A with subdirectories B and C, where B holds D, is visited in the order A,
        /// B, C, D. Each step runs through PerformIOOpWithRetryAsync with the walk's token, and a
        /// null result queues nothing.
        /// </summary>
        private async Task CreateMissingPlaceholdersAsync(RegistryEntry entry,
            IList<string> visitedDirectoryIds, CancellationToken cToken)
        {
            Queue<PinOperation> pendingOperations = new([new PinOperation(entry, this)]);

            while (pendingOperations.TryDequeue(out var currentOp))
            {
                cToken.ThrowIfCancellationRequested();
                visitedDirectoryIds.Add(currentOp.Entry.Id);

                IEnumerable<PinOperation>? newPinOperations = await _fileUtils.PerformIOOpWithRetryAsync(
                    token => ProcessDirectoryPinOperationAsync(currentOp, entry, token), cToken);

                if (newPinOperations == null) continue;

                foreach (PinOperation operation in newPinOperations)
                    pendingOperations.Enqueue(operation);
            }
        }

        /// <summary>
        /// Handles one directory in three stages: prepare, fetch the children, then conclude.
        /// rootEntry is the entry given to PinDirectoryAsync and bounds the upward rollback.
        /// </summary>
        private async Task<IEnumerable<PinOperation>> ProcessDirectoryPinOperationAsync(PinOperation pinOperation,
            RegistryEntry rootEntry, CancellationToken cToken)
        {
            await PrepareDirectoryPin(pinOperation.Entry, cToken);

            IEnumerable<PinOperation> results;
            try
            {
                results = await pinOperation.InvokeAsync(cToken);
            }
            catch
            {
                // If cancellation was requested, the failure becomes an OperationCanceledException
                // and no rollback runs. Otherwise statuses are rolled back and the original
                // exception is rethrown.
                cToken.ThrowIfCancellationRequested();
                await PropagateDirectoryPinErrorUp(pinOperation.Entry, rootEntry, cToken);
                throw;
            }

            cToken.ThrowIfCancellationRequested();
            await ConcludeDirectoryPin(pinOperation.Entry, cToken);
            return results;
        }

        /// <summary>
        /// Switches off on-demand population on the placeholder before its children are created. In
        /// the registry, it then swaps the OnDemandPopulation flag for PinInProgress.
        /// </summary>
        private Task PrepareDirectoryPin(RegistryEntry entry, CancellationToken cToken)
        {
            string? fullPath = DataPathUtils.GetFullPath(entry);
            IPlaceholder placeholder = _placeholderUtils.FromPath(fullPath);
            _placeholderUtils.DisablePlaceholderOnDemandPopulation(placeholder);

            return _dbExecutor.ExecuteAsync<IRegistryPersistence>((p, token) => p.UpdateStatusByIdAsync(entry.Id,
                RegistryStatus.OnDemandPopulation, RegistryStatus.PinInProgress, token), cToken);
        }

        /// <summary>
        /// Replaces OnDemandPopulation with Pinned, Populated and PLACEHOLDER_IN_SYNC, then refreshes the shell
        /// icon for this entry.
        /// </summary>
        private async Task ConcludeDirectoryPin(RegistryEntry entry, CancellationToken cToken)
        {
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>((p, token) => p.UpdateStatusByIdAsync(entry.Id,
                    RegistryStatus.OnDemandPopulation,
                    RegistryStatus.Pinned | RegistryStatus.Populated | RegistryStatus.PLACEHOLDER_IN_SYNC,
                    token),
                cToken);
            _shellStatusService.UpdateSyncStatusById(entry.Id, nameof(ConcludeDirectoryPin));
        }

        /// <summary>
        /// Undoes the pin on one directory. If the directory still exists, on-demand population is
        /// re-enabled and the pin is removed without dehydrating. In either case the registry drops
        /// PinInProgress, Pinned and in-sync and gets OnDemandPopulation back.
        /// </summary>
        private Task ProcessDirectoryPinError(RegistryEntry entry, CancellationToken cToken)
        {
            if (_fileUtils.Exists(entry))
            {
                string? fullPath = DataPathUtils.GetFullPath(entry);
                IPlaceholder placeholder = _placeholderUtils.FromPath(fullPath);
                _placeholderUtils.EnablePlaceholderOnDemandPopulation(placeholder);
                _placeholderUtils.UnpinNoDehydratePlaceholder(placeholder);
            }

            return _dbExecutor.ExecuteAsync<IRegistryPersistence>((p, token) =>
                    p.UpdateStatusByIdAsync(entry.Id,
                        RegistryStatus.PinInProgress | RegistryStatus.Pinned | RegistryStatus.PLACEHOLDER_IN_SYNC,
                        RegistryStatus.OnDemandPopulation,
                        token),
                cToken);
        }

        /// <summary>
        /// Walks from the failing directory through its ancestors, loaded by ParentId, and rolls
        /// each one back, stopping before the root. The root is then rolled back once. For a
        /// failure in D under A/B, this handles D, then B, then A. C was concluded earlier in the
        /// breadth-first order and keeps its Pinned state. A null parent lookup ends the loop
        /// early.
        /// </summary>
        private async Task PropagateDirectoryPinErrorUp(RegistryEntry entry,
            RegistryEntry rootEntry, CancellationToken cToken)
        {
            RegistryEntry? currentEntry = entry;

            while (currentEntry != null && currentEntry.Id != rootEntry.Id)
            {
                await ProcessDirectoryPinError(currentEntry, cToken);
                RegistryEntry? parentEntry =
                    await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, token) =>
                            p.LoadByIdAsync(currentEntry.ParentId, token),
                        cToken);
                currentEntry = parentEntry;
            }

            await ProcessDirectoryPinError(rootEntry, cToken);
        }

        /// <summary>
        /// Removes PinInProgress from every visited directory in a single transaction, so either
        /// all of them are updated or none is.
        /// </summary>
        private Task ConcludePinningOnDirectories(IEnumerable<string> directoryIds, CancellationToken cToken)
        {
            return _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (p, token) =>
            {
                foreach (string directoryId in directoryIds)
                {
                    await p.UpdateStatusByIdAsync(directoryId, RegistryStatus.PinInProgress,
                        RegistryStatus.NONE,
                        token);
                }
            }, cToken);
        }

        /// <summary>
        /// Creates all missing children as placeholders with on-demand population disabled and
        /// marked in sync. It returns a PinOperation only for children that are directories, so
        /// files get no further step. The collection expression builds the result list immediately,
        /// not lazily.
        /// </summary>
        private async Task<IEnumerable<PinOperation>> FetchAndCreatePinOpsForAllChildrenAsync(RegistryEntry entry,
            CancellationToken cToken)
        {
            IEnumerable<RegistryEntry> children = await _placeholderResource.FetchCreatePlaceholdersInDirectoryAsync(
                entry,
                Vanara.PInvoke.CldApi.CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION |
                Vanara.PInvoke.CldApi.CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC,
                cToken);

            return [..children.Where(child => child.FileType.IsDirectoryRepresentation()).Select(child => new PinOperation(child, this))];
        }

        /// <summary>
        /// Pairs a directory entry with the owning resource so that queued work can call back into
        /// the private fetch method.
        /// </summary>
        private readonly struct PinOperation
        {
            private readonly RegistryEntry _entry;
            private readonly DirectoryPinResource _resource;

            public RegistryEntry Entry => _entry;

            public PinOperation(RegistryEntry entry, DirectoryPinResource resource)
            {
                _entry = entry;
                _resource = resource;
            }

            public Task<IEnumerable<PinOperation>> InvokeAsync(CancellationToken cToken) =>
                _resource.FetchAndCreatePinOpsForAllChildrenAsync(Entry, cToken);
        }
    }
}
