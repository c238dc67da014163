/*
 * Handles a local deletion event by removing the matching registry entry through the local delete
 * resource. The entry is looked up by relative path. The event is dropped when no entry exists,
 * when the path is ignored, when the entry is a tenant, or when the placeholder identity belongs
 * to an entry at another path. Any other event raises a sync notification, deletes the entry and
 * refreshes the shell sync status of its parent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Utils.SyncEvents;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Service.Status;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Service.FileSystem.Endpoints
{
    public class FileDeletedEndpoint : IFileSystemEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(FileDeletedEndpoint));
        private readonly ILocalDeleteResource _localDeleteResource;
        private readonly IDbExecutor _dbExecutor;
        private readonly ISyncCustomShellStatusService _shellStatusService;
        private readonly IPlaceholderResource _placeholderResource;

        public FileSystemEventType EndpointType => FileSystemEventType.DELETED;

        public FileDeletedEndpoint(ILocalDeleteResource localDeleteResource, IDbExecutor dbExecutor,
            ISyncCustomShellStatusService shellStatusService, IPlaceholderResource placeholderResource)
        {
            _localDeleteResource = localDeleteResource;
            _dbExecutor = dbExecutor;
            _shellStatusService = shellStatusService;
            _placeholderResource = placeholderResource;
        }

        public async Task ProcessEventAsync(FileSystemEvent fsEvent, CancellationToken cToken)
        {
            string relativePath = DataPathUtils.GetInternalRelativePath(fsEvent.Path);
            RegistryEntry registryEntry =
                await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
                    (p, token) => p.LoadByFilePathAsync(relativePath, token), cToken);

            // The registry lookup comes before the ignored-name check, so an ignored path without
            // an entry is logged with the not-found message.
            if (registryEntry == null)
            {
                _logger.Info(
                    $"Entry '{Obfuscator.Path(fsEvent.Path)}' was deleted but no registry entry was found for that path or any child paths. Ignoring event.");
                return;
            }

            if (FileNameUtils.IsIgnored(relativePath))
            {
                _logger.Info(
                    $"Entry '{Obfuscator.Path(fsEvent.Path)}' was deleted but the path matches the ignored pattern. Ignoring event.");
                return;
            }

            // Tenant entries are never deleted here; a local deletion of a tenant leaves the
            // registry unchanged.
            if (registryEntry.FileType == RegistryType.TENANT)
            {
                _logger.Warn($"Entry '{registryEntry.LogName}' won't be deleted. Tenants cannot be deleted.");
                return;
            }

            var entryWithPlaceholderIdentity =
                await _placeholderResource.GetEntryForPathOrPlaceholderIdentityAsync(fsEvent.PlaceholderId,
                    relativePath, cToken);
            // Paths are compared case-insensitively. An entry with the same placeholder identity
            // at another path suggests the deletion belongs to a rename, so nothing is deleted.
            if (entryWithPlaceholderIdentity != null && !entryWithPlaceholderIdentity.FilePath.Equals(relativePath, StringComparison.OrdinalIgnoreCase))
            {
                _logger.InfoFormat(
                    "Detected deletion of placeholder at '{0}', but registry entry {1} with placeholders' identity exists at different path. This might be a rename and not a deletion. Ignoring event.",
                    Obfuscator.Path(relativePath), entryWithPlaceholderIdentity.LogName);
                return;
            }

            // The notification is raised before DeleteAutoAsync. Afterwards the shell status is
            // refreshed by ParentId, because the deleted entry itself is gone.
            Notification.Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromLocalChange(registryEntry, fsEvent));
            await _localDeleteResource.DeleteAutoAsync(registryEntry, cToken);
            _shellStatusService.UpdateSyncStatusById(registryEntry.ParentId, nameof(ProcessEventAsync));
        }
    }
}
