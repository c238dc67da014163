/*
 * Applies a local rename or move to the registry, and reroutes events whose old or new path is
 * ignored or lies in an invalid location. A rename out of an ignored path is replayed as a
 * creation. A rename into an ignored path either converts a hydrated item to an ignored
 * placeholder and deletes its registry entry, or moves a dehydrated placeholder back to its old
 * name. A regular move finds the source entry by placeholder identity or old path, and falls back
 * to change or create handling when that entry is missing. Otherwise it hands the move to an
 * IMoveAction resolved from the Ninject resolution root, then raises a sync notification.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Utils.SyncEvents;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Service.FileSystem.Utils;
using TorneTor.Utils;
using log4net;
using Ninject.Syntax;
using TorneTor.Resource.Integrity;

namespace TorneTor.Service.FileSystem.Endpoints
{
    public class FileRenamedEndpoint : IFileSystemEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(FileRenamedEndpoint));

        private readonly IDbExecutor _dbExecutor;
        private readonly IFileUtils _fileUtils;
        private readonly IPlaceholderUtils _placeholderUtils;
        private readonly IPlaceholderResource _placeholderResource;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        private readonly IResolutionRoot _resolutionRoot;
        private readonly IFileSystemEventConsumerService _consumerService;
        private readonly IFileLocationUtils _fileLocationUtils;

        public FileSystemEventType EndpointType => FileSystemEventType.RENAMED;

        public FileRenamedEndpoint(IDbExecutor dbExecutor, IFileUtils fileUtils, IPlaceholderUtils placeholderUtils,
            IPlaceholderResource placeholderResource, IResolutionRoot resolutionRoot,
            IFileSystemEventConsumerService consumerService, IFileLocationUtils fileLocationUtils,
            IPlaceholderIntegrityResource placeholderIntegrityResource)
        {
            _dbExecutor = dbExecutor;
            _fileUtils = fileUtils;
            _placeholderUtils = placeholderUtils;
            _placeholderResource = placeholderResource;
            _resolutionRoot = resolutionRoot;
            _consumerService = consumerService;
            _fileLocationUtils = fileLocationUtils;
            _placeholderIntegrityResource = placeholderIntegrityResource;
        }

        public async Task ProcessEventAsync(FileSystemEvent fsEvent, CancellationToken cToken)
        {
            _logger.Debug(
                $"OnRenamed event detected: {Obfuscator.Path(fsEvent.Path)} -> {Obfuscator.Path(fsEvent.NewPath)}");

            // IsIgnored short-circuits the asynchronous location check; a path counts as ignored
            // if either test holds.
            bool isOldPathIgnored = FileNameUtils.IsIgnored(fsEvent.Path) || await _fileLocationUtils.IsInvalidLocationAsync(fsEvent.Path, cToken);
            bool isNewPathIgnored = FileNameUtils.IsIgnored(fsEvent.NewPath) || await _fileLocationUtils.IsInvalidLocationAsync(fsEvent.NewPath, cToken);

            if (isOldPathIgnored && !isNewPathIgnored)
            {
                _logger.Debug(
                                $"Handling rename from ignored file '{Obfuscator.Path(fsEvent.Path)}' " +
                                $"-> '{Obfuscator.Path(fsEvent.NewPath)}'. The old path matches the ignored pattern. " +
                                "File event will be processed as created.");
                await _consumerService.InvokeEndpointWithEventAsync(FileSystemEventType.CREATED,
                    fsEvent.CopyWithPath(fsEvent.NewPath), cToken);
                return;
            }

            // When HandleRenameToIgnoredFileAsync returns false, for example because the revert
            // failed, processing continues as a regular move and the item is synced under its
            // ignored name. The regular path is also taken when both paths are ignored or when
            // neither is.
            if (!isOldPathIgnored && isNewPathIgnored)
            {
                _logger.Info(
                                $"Handling rename to ignored file '{Obfuscator.Path(fsEvent.Path)}' " +
                                $"-> '{Obfuscator.Path(fsEvent.NewPath)}'. The new path matches the ignored pattern. " +
                                "File will be converted to ignored placeholder.");
                if (await HandleRenameToIgnoredFileAsync(fsEvent, cToken))
                {
                    return;
                }
            }

            // The source entry is found by placeholder identity or by the old relative path;
            // without one there is nothing in the registry to move.
            RegistryEntry existingRegEntry = await GetEntryForEventAsync(fsEvent, cToken);
            if (existingRegEntry == null)
            {
                await HandleFileMoveWithMissingSourceEntryAsync(fsEvent, cToken);
                return;
            }

            // Runs before the move, so an entry still flagged CREATED has its status and change
            // type adjusted first.
            await HandleFileMovedAfterCreationAsync(existingRegEntry, cToken);

            // A move action is resolved for each event through ResolverUtils.SafeGet rather than
            // being held as a field.
            IMoveAction moveAction = ResolverUtils.SafeGet<IMoveAction>(_resolutionRoot);
            await moveAction.MoveAsync(fsEvent.Path, fsEvent.NewPath, true, cToken);
            Notification.Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromLocalChange(existingRegEntry, fsEvent));
        }

        private Task HandleFileMovedAfterCreationAsync(RegistryEntry registryEntry, CancellationToken cToken)
        {
            // Entries without the CREATED flag need no adjustment, and a completed task is
            // returned.
            bool wasCreated = registryEntry.Status.HasFlag(RegistryStatus.CREATED);
            if (!wasCreated)
            {
                return Task.CompletedTask;
            }

            // Both updates run in one transaction, so the status and the change type are changed
            // together or not at all.
            return _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (persistence, token) =>
            {
                await persistence.UpdateStatusByIdAsync(registryEntry.Id,
                    RegistryStatus.ErrorMask,
                    RegistryStatus.NONE, token);
                await persistence.UpdateChangeTypeByIdAsync(registryEntry.Id,
                    RegistryChangeType.BROKEN_POINTER_TRANSFER_REQUIRED, RegistryChangeType.NONE, token);
            }, cToken);
        }

        private async Task HandleFileMoveWithMissingSourceEntryAsync(FileSystemEvent fsEvent, CancellationToken cToken)
        {
            string newRelPath = DataPathUtils.GetInternalRelativePath(fsEvent.NewPath);
            RegistryEntry newRegEntry = await _placeholderResource.GetEntryForPlaceholderAsync(newRelPath, cToken);
            // An entry already registered at the target path turns the event into a CHANGED event
            // on the new path.
            if (newRegEntry != null)
            {
                _logger.InfoFormat(
                    $"Detected move '{Obfuscator.Path(fsEvent.Path)}' -> '{Obfuscator.Path(fsEvent.NewPath)}' " +
                    "with deleted source registry entry, but target registry entry already exist. " +
                    "Treating this as a change to the file."
               );
                await _consumerService.InvokeEndpointWithEventAsync(FileSystemEventType.CHANGED,
                    fsEvent.CopyWithPath(fsEvent.NewPath), cToken);
                return;
            }

            // With no entry on either side, the item at the new path is created if it still
            // exists; otherwise nothing remains to sync and the event is dropped.
            if (_fileUtils.PathExists(fsEvent.NewPath))
            {
                _logger.Info(
                    $"Detected move '{Obfuscator.Path(fsEvent.Path)}' -> '{Obfuscator.Path(fsEvent.NewPath)}' " +
                    "but neither source nor target registry entry exists. Target file system entry " +
                    $"'{Obfuscator.Path(fsEvent.NewPath)}' exists. Triggering create event instead."
                );
                await _consumerService.InvokeEndpointWithEventAsync(FileSystemEventType.CREATED,
                    fsEvent.CopyWithPath(fsEvent.NewPath), cToken);
            }
            else
            {
                _logger.Warn(
                    $"Detected move '{Obfuscator.Path(fsEvent.Path)}' -> '{Obfuscator.Path(fsEvent.NewPath)}' " +
                    "but neither source, target registry entry nor target file system entry exists. Dropping " +
                    "the move event."
                );
            }
        }

        private async Task<bool> HandleRenameToIgnoredFileAsync(FileSystemEvent fsEvent, CancellationToken cToken)
        {
            // Returning true ends rename handling, because a vanished target needs neither
            // conversion nor a registry move.
            if (!_fileUtils.PathExists(fsEvent.NewPath))
            {
                _logger.Debug(
                    $"File or folder at '{Obfuscator.Path(fsEvent.NewPath)}' no longer exists. Not ignoring."
                );

                return true;
            }

            // Only hydrated items become ignored placeholders. A dehydrated one is moved back to
            // its old path, and if that fails, false is returned so the caller syncs it as a
            // regular move.
            if (!IsHydratedPlaceholder(fsEvent.NewPath))
            {
                _logger.Debug(
                    $"File or folder at '{Obfuscator.Path(fsEvent.NewPath)}' is a dehydrated placeholder. We cannot ignore dehydrated placeholders. Reverting rename."
                );
                if (await RevertRenameAsync(fsEvent, cToken))
                {
                    return true;
                }

                return false;
            }

            // The item is converted first, and then the registry entry found by placeholder
            // identity or old path is deleted, so the ignored item is no longer tracked.
            await _placeholderResource.CreateIgnoredPlaceholderAsync(fsEvent.NewPath, cToken,
                updateStatus: true);
            RegistryEntry existingEntry =
                await _placeholderResource.GetEntryForPathOrPlaceholderIdentityAsync(fsEvent.PlaceholderId,
                    fsEvent.Path, cToken);
            if (existingEntry != null)
            {
                await _dbExecutor.ExecuteAsync<IRegistryPersistence>(
                    (p, token) => p.DeleteByIdAsync(existingEntry.Id, token), cToken);
            }

            return true;
        }

        private bool IsHydratedPlaceholder(string newPath)
        {
            // A failure to read the placeholder, or a null result, counts as not hydrated, which
            // sends the caller down the revert path.
            try
            {
                IPlaceholder placeholder = _placeholderUtils.FromPath(newPath);
                return placeholder != null && placeholder.IsHydrated;
            }
            catch (Exception e)
            {
                _logger.Warn($"Failed to determine hydration status of '{Obfuscator.Path(newPath)}'", e);
            }

            return false;
        }

        private async Task<bool> RevertRenameAsync(FileSystemEvent fsEvent, CancellationToken cToken)
        {
            // An item already at the old path blocks the revert; returning false lets the caller
            // fall back to syncing the ignored name.
            if (_fileUtils.PathExists(fsEvent.Path))
            {
                _logger.Error(
                    $"Cannot revert rename from '{Obfuscator.Path(fsEvent.NewPath)}' to '{Obfuscator.Path(fsEvent.Path)}'. An entry already exists at the target path. We cannot recover from this. Syncing the ignored file name.");
                return false;
            }

            try
            {
                // Targets other than FILE and DIRECTORY move nothing but still reach the integrity
                // check.
                switch (fsEvent.Target)
                {
                    case EFileSystemEventTarget.FILE:
                        _fileUtils.MoveFile(fsEvent.NewPath, fsEvent.Path);
                        break;
                    case EFileSystemEventTarget.DIRECTORY:
                        _fileUtils.MoveDirectory(fsEvent.NewPath, fsEvent.Path);
                        break;
                }
                // The entry is looked up only after the move back succeeds, and then gets a
                // placeholder integrity check.
                RegistryEntry existingEntry = await GetEntryForEventAsync(fsEvent, cToken);
                if (existingEntry != null)
                {
                    await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(existingEntry, cToken);
                }
            }
            catch (Exception e)
            {
                // Any failure during the move or the integrity check, including cancellation, is
                // logged and reported as false.
                _logger.Error(
                    $"Cannot revert rename from '{Obfuscator.Path(fsEvent.NewPath)}' to '{Obfuscator.Path(fsEvent.Path)}'. An unexpected error occurred while reverting.",
                    e);
                return false;
            }

            return true;
        }

        private Task<RegistryEntry> GetEntryForEventAsync(FileSystemEvent fsEvent, CancellationToken cToken)
        {
            // Uses the old path, converted to an internal relative path, together with the event's
            // placeholder identity.
            string relPath = DataPathUtils.GetInternalRelativePath(fsEvent.Path);
            return _placeholderResource.GetEntryForPathOrPlaceholderIdentityAsync(fsEvent.PlaceholderId, relPath, cToken);
        }
    }
}
