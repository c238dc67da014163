/*
 * Turns a local file system creation event into a registry entry, or redirects the event when the
 * registry already knows the item. ProcessEventAsync routes each event one of three ways. Ignored
 * names and invalid locations become ignored placeholders. An existing entry found by placeholder
 * identity or path leads to a rename, a change or a no-op. Otherwise a new document, folder or
 * collection entry is stored under its parent entry. A missing parent throws TemporaryException
 * while the item exists or related events are pending, and stale events whose item has vanished
 * are dropped with a warning.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Utils.SyncEvents;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.FileSystemEvents;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.FileSystem.Utils;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Service.FileSystem.Endpoints
{
    public class FileCreatedEndpoint : IFileCreatedEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(FileCreatedEndpoint));

        private readonly IDbExecutor _dbExecutor;
        private readonly IFileUtils _fileUtils;
        private readonly IPlaceholderResource _placeholderResource;
        private readonly IFileSystemEventConsumerService _consumerService;
        private readonly IFileLocationUtils _fileLocationUtils;
        private readonly IFileSystemEventPersistence _fsEventPersistence;

        public FileSystemEventType EndpointType => FileSystemEventType.CREATED;

        public FileCreatedEndpoint(IDbExecutor dbExecutor, IFileUtils fileUtils,
            IPlaceholderResource placeholderResource, IFileSystemEventConsumerService consumerService,
            IFileLocationUtils fileLocationUtils, IFileSystemEventPersistence fsEventPersistence)
        {
            _dbExecutor = dbExecutor;
            _fileUtils = fileUtils;
            _placeholderResource = placeholderResource;
            _consumerService = consumerService;
            _fileLocationUtils = fileLocationUtils;
            _fsEventPersistence = fsEventPersistence;
        }

        public async Task ProcessEventAsync(FileSystemEvent fsEvent, CancellationToken cToken)
        {
            // IsIgnored is checked first, so the asynchronous location lookup is skipped for
            // ignored names.
            if (FileNameUtils.IsIgnored(fsEvent.Path) || await _fileLocationUtils.IsInvalidLocationAsync(fsEvent.Path, cToken))
            {
                await HandleCreateIgnoredAsync(fsEvent, cToken);
                return;
            }

            string filePath = DataPathUtils.GetInternalRelativePath(fsEvent.Path);
            // Looking up by placeholder identity as well as by path lets an item that reappears
            // under another path be matched to its existing entry instead of getting a duplicate.
            RegistryEntry existingEntry =
                await _placeholderResource.GetEntryForPathOrPlaceholderIdentityAsync(
                    fsEvent.PlaceholderId, filePath, cToken);
            if (existingEntry != null)
            {
                await HandleRegistryEntryExistsAsync(fsEvent, cToken, existingEntry, filePath);
                return;
            }

            await HandleCreateRegistryEntryAsync(fsEvent, cToken, filePath);
        }

        private async Task HandleCreateIgnoredAsync(FileSystemEvent fsEvent, CancellationToken cToken)
        {
            // The item may already be gone when the event is handled. Only an item that still
            // exists is converted; otherwise the event is just logged.
            if (_fileUtils.PathExists(fsEvent.Path))
            {
                await _placeholderResource.CreateIgnoredPlaceholderAsync(fsEvent.Path, cToken, updateStatus: true);
                _logger.Info(
                    $"File create event for file or directory '{Obfuscator.Path(fsEvent.Path)}' which matches ignored pattern or was created at an invalid location. File was converted to ignored placeholder.");
            }
            else
            {
                _logger.Info(
                    $"File create event for file or directory '{Obfuscator.Path(fsEvent.Path)}' which matches ignored pattern or was created at an invalid location. Will be ignored.");
            }
        }

        private async Task HandleCreateRegistryEntryAsync(FileSystemEvent fsEvent, CancellationToken cToken, string filePath)
        {
            string parentPath = Path.GetDirectoryName(filePath);
            RegistryEntry parent = await _placeholderResource.GetEntryForPlaceholderAsync(parentPath, cToken);
            // Without a parent entry the child cannot be linked. If the item is gone and nothing
            // is pending on the parent chain, the event is stale and dropped. Otherwise a
            // TemporaryException is thrown whose message says the event will be retried.
            if (parent == null)
            {
                if (!_fileUtils.PathExists(fsEvent.Path) && !await HasPendingEventOnPathOrAncestorsAsync(parentPath, cToken))
                {
                    _logger.Warn(
                        $"Creation of placeholder \"{Obfuscator.Path(filePath)}\" detected but the file system entry no longer exists and its parent is not in the registry. Ignoring event.");
                    return;
                }

                throw new TemporaryException(
                    $@"Creation of placeholder ""{Obfuscator.Path(filePath)}"" detected but parent was not found in the registry. Will retry event.");
            }

            // The entry is built and stored inside the executor callback, which supplies the
            // registry persistence and the token it passes on.
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>(
                (p, token) => CreateRegistryEntryForPathAsync(p, parent, fsEvent, token), cToken);
        }

        private Task<bool> HasPendingEventOnPathOrAncestorsAsync(string relativePath, CancellationToken cToken)
        {
            // Each path from GetAllParentPaths is converted to a full path, and all of them go
            // into a single pending-event query.
            var allPaths = DataPathUtils.GetAllParentPaths(relativePath).Select(DataPathUtils.GetFullPath);
            return _fsEventPersistence.HasPendingEventOnPathAsync(allPaths, cToken);
        }

        private async Task HandleRegistryEntryExistsAsync(FileSystemEvent fsEvent, CancellationToken cToken, RegistryEntry existingEntry,
            string filePath)
        {
            // The comparison ignores case. An entry found through the placeholder identity at
            // another path means the item moved. For example, registry path 'A\x.txt' with event
            // path 'B\x.txt' is replayed as a rename from the entry's full path to the event path.
            // A change of letter case alone is not treated as a rename.
            if (!existingEntry.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase))
            {
                _logger.InfoFormat(
                    "Detected creation of placeholder at '{0}', but registry entry {1} with placeholders' identity exists already. Treating it as renamed event.",
                    Obfuscator.Path(filePath), existingEntry.LogName);
                await _consumerService.InvokeEndpointWithEventAsync(
                    FileSystemEventType.RENAMED,
                    fsEvent.CopyWithPath(DataPathUtils.GetFullPath(existingEntry), fsEvent.Path), cToken);
                return;
            }

            // For a directory already registered at the same path there is nothing to record, so
            // the duplicate creation is dropped. A file at the same path is passed to the CHANGED
            // endpoint with the unchanged event.
            if (existingEntry.FileType.IsDirectoryRepresentation())
            {
                _logger.InfoFormat(
                    "Detected creation of placeholder {0}, but registry entry exists already at path. Ignoring created event.",
                    existingEntry.LogName);
                return;
            }

            _logger.InfoFormat(
                "Detected creation of placeholder {0}, but registry entry exists already at path. Treating it as changed event.",
                existingEntry.LogName);
            await _consumerService.InvokeEndpointWithEventAsync(FileSystemEventType.CHANGED, fsEvent, cToken);
        }

        private async Task CreateRegistryEntryForPathAsync(IRegistryPersistence registryPersistence,
            RegistryEntry parent, FileSystemEvent fsEvent, CancellationToken cToken)
        {
            // The existence check is repeated because the item may have disappeared since the
            // event was raised. Pending events on the parent or its ancestors make the event
            // retried instead of dropped.
            if (!_fileUtils.PathExists(fsEvent.Path))
            {
                if (await HasPendingEventOnPathOrAncestorsAsync(parent.FilePath, cToken))
                {
                    throw new TemporaryException(
                        @$"Creation event for entry ""{Obfuscator.Path(fsEvent.Path)}"" will be retried. Parent has pending file system events.");
                }

                _logger.Warn(
                    $@"Creation event for file ""{Obfuscator.Path(fsEvent.Path)}"" detected but the file system entry no longer exists. It might have been moved or renamed. Ignoring event.");
                return;
            }

            string filePath = DataPathUtils.GetInternalRelativePath(fsEvent.Path);
            RegistryEntry localEntry = null;

            // Only FILE and DIRECTORY targets produce an entry; any other target leaves localEntry
            // null and is rejected below.
            switch (fsEvent.Target)
            {
                case EFileSystemEventTarget.FILE:
                    localEntry = OnCreateFile(parent, filePath);
                    break;
                case EFileSystemEventTarget.DIRECTORY:
                    localEntry = OnCreateCollectionOrFolder(parent, filePath);
                    break;
            }

            if (localEntry == null)
            {
                _logger.Warn($"Could not create registry entry for '{Obfuscator.Path(fsEvent.Path)}'. Invalid event target type supplied.");
                return;
            }

            //create new registry entry
            await registryPersistence.StoreRegistryAsync(localEntry, cToken);
            // The sync notification fires only after the entry is stored, and only if a handler is
            // attached.
            Notification.Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromLocalChange(localEntry, fsEvent));
            _logger.DebugFormat("Created registry entry {0} with ID '{1}'", localEntry.LogName, localEntry.Id);
        }

        private RegistryEntry OnCreateFile(RegistryEntry parent, string filePath)
        {
            // The document name is the last path segment; for example, 'Docs\a.txt' yields
            // 'a.txt'.
            return RegistryEntry.CreateNewLocalDocument(Path.GetFileName(filePath), filePath, parent);
        }

        private RegistryEntry OnCreateCollectionOrFolder(RegistryEntry parent, string filePath)
        {
            // Directories created directly under a tenant become collections; deeper directories
            // become folders.
            if (parent.FileType == RegistryType.TENANT)
            {
                return RegistryEntry.CreatedNewLocalCollection(filePath, parent);
            }

            return RegistryEntry.CreatedNewLocalFolder(filePath, parent);
        }
    }
}
