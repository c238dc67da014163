/*
 * Decides whether a registry entry is in conflict and marks it as one. CreateOrUpdateConflictAsync
 * sends an entry already flagged IsConflict down a short update path that rewrites only its
 * status. Any other entry goes down a create path that updates both change type and status in one
 * transactional call, refreshes the shell status and shows a warning toast. HasLocalConflictAsync
 * and HasRemoteConflictAsync are separate read-only checks: the local one looks at flags and then
 * the stored checksum, and the remote one compares the entry's version with the server's metadata.
 * Both write paths await the database update before refreshing the shell status, so the shell
 * reads the new state.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource.Documents.Conflict;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Service.Status;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Documents.Conflict
{
    public class ConflictCreator : IConflictCreator
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(ConflictCreator));

        private readonly IDbExecutor _dbExecutor;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatus;
        private readonly IRegistryEntryResource _registryEntryResource;
        private readonly IDocumentRestClient _documentRestClient;

        [Inject]
        public ConflictCreator(
            IDbExecutor dbExecutor,
            ISyncCustomShellStatusService syncCustomShellStatus,
            IRegistryEntryResource registryEntryResource,
            IDocumentRestClient documentRestClient)
        {
            _dbExecutor = dbExecutor;
            _syncCustomShellStatus = syncCustomShellStatus;
            _registryEntryResource = registryEntryResource;
            _documentRestClient = documentRestClient;
        }

        /// <summary>
        /// An entry already flagged as a conflict only gets its Conflict status set again and its
        /// shell status refreshed. Otherwise a new conflict is created, and only then is the user
        /// notified.
        /// </summary>
        public Task CreateOrUpdateConflictAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // A null entry throws before either path can touch the database.
            ArgumentNullException.ThrowIfNull(entry, nameof(entry));

            if (entry.IsConflict)
            {
                return UpdateRegistryConflictStatusAsync(entry, cToken);
            }

            return CreateRegistryConflictAsync(entry, cToken);
        }

        /// <summary>
        /// Checks run in order and stop at the first hit: the conflict flag, then the CHANGED
        /// change-type flag, and only then the checksum comparison, which is the only check that is
        /// awaited.
        /// </summary>
        public async Task<bool> HasLocalConflictAsync(RegistryEntry entry, CancellationToken cToken)
        {
            if (entry.IsConflict)
            {
                _logger.Debug($"Entry {entry.LogName} is in conflict");
                return true;
            }

            if (entry.ChangeType.HasFlag(RegistryChangeType.CHANGED))
            {
                _logger.Debug($"Entry {entry.LogName} is changed");
                return true;
            }

            if (await IsChecksumChangedAsync(entry, cToken))
            {
                _logger.Debug($"Entry {entry.LogName} checksum changed");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false only when the comparison runs and reports no change. A missing stored
        /// checksum counts as changed, and so does any exception thrown by the comparison, so any
        /// doubt is reported as a change.
        /// </summary>
        private async Task<bool> IsChecksumChangedAsync(RegistryEntry registryEntry, CancellationToken cToken)
        {
            if (registryEntry.Checksum == null)
            {
                _logger.Debug("No checksum available for '" + registryEntry.FilePath + "', treating as changed.");
                return true;
            }

            try
            {
                return await _registryEntryResource
                    .HasChecksumChangedAsync(registryEntry, cToken);
            }
            catch (Exception e)
            {
                _logger.DebugFormat("Cannot calculate hash for '{0}' ({1}), treating as changed. ({2}) {3}",
                    Obfuscator.Path(registryEntry.FilePath), registryEntry.Id, e.GetType().Name, e.Message);
            }
            
            return true;
        }

        /// <summary>
        /// A resolved conflict is checked first, so it wins even when Conflict is also set. Only
        /// when neither flag is set does this ask the server.
        /// </summary>
        public async Task<bool> HasRemoteConflictAsync(RegistryEntry entry, CancellationToken cToken)
        {
            if (entry.IsResolvedConflict)
            {
                return false;
            }

            // If we have a conflict version, that we haven't resolved, this is obviously a conflict.
            if (entry.IsConflict)
            {
                return true;
            }

            // Reached only for entries with neither the resolved nor the conflict flag, and
            // fetches the basic metadata for this user's backend document.
            DocumentBasicMetadata remoteMetadata = await _documentRestClient
                .GetDocumentMetadataAsync<DocumentBasicMetadata>(entry.UserId, entry.BackendId, cToken);

            // The comparison is strict: a remote version of 5 against a local 4 is a conflict,
            // while 4 against 4, or a remote version older than the local one, is not.
            return remoteMetadata.Version > entry.Version;
        }

        private async Task CreateRegistryConflictAsync(RegistryEntry entry, CancellationToken cToken)
        {
            _logger.Debug($"Creating conflict on {entry.LogName}");

            // The change-type update passes CHANGED | METADATA and the status update passes
            // Download | Conflict, both inside a single TransactionalAsync call.
            await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (p, token) =>
            {
                await p.UpdateChangeTypeByIdAsync(entry.Id, RegistryChangeType.CHANGED | RegistryChangeType.METADATA, RegistryChangeType.NONE, token);
                await p.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.Download | RegistryStatus.Conflict, token);
                return;
            }, cToken);

            // Runs only after the transaction has been awaited, so the shell status is refreshed
            // from the written state. The string argument is the name of this method.
            _syncCustomShellStatus.UpdateSyncStatusById(entry.Id, "CreateRegistryConflictAsync");

            // ShowToast is null-checked, so when no handler is set the conflict is still recorded,
            // just without a notification.
            Notifications.ShowToast?.Invoke(ToastSettings.EntryWarn(
                    string.Format(Messages.NotificationConflictCreated, entry.DisplayName),
                    entry
            ));
        }

        private async Task UpdateRegistryConflictStatusAsync(RegistryEntry entry, CancellationToken cToken)
        {
            _logger.Debug($"Updating conflict status on {entry.LogName}");

            // Only the status is written, through a single ExecuteAsync call. The change type is
            // left as it is and, unlike the create path, no toast is shown.
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>((p, token) =>
                    p.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.Conflict, token),
                cToken
            );
            
            _syncCustomShellStatus.UpdateSyncStatusById(entry.Id, "UpdateRegistryConflictStatusAsync");
        }
    }
}
