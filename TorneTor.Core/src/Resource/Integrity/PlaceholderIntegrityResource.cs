/*
 * Reconciles one file's cloud placeholder with its registry entry. For an entry without a backend
 * connection, a valid placeholder is reverted to an ordinary file. For a connected entry, a
 * non-placeholder is converted and nothing else happens on that pass. Otherwise the placeholder
 * and the registry in-sync flags are aligned, directory on-demand population is aligned, and the
 * placeholder's embedded identity is corrected to the registry Id.
 */
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Utils;
using log4net;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.Resource.Integrity;

public class PlaceholderIntegrityResource(
    IPlaceholderUtils placeholderUtils,
    IPlaceholderStateResource placeholderStateResource,
    IPlaceholderResource placeholderResource,
    IDbExecutor dbExecutor)
    : IPlaceholderIntegrityResource
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(PlaceholderIntegrityResource));
    private readonly IPlaceholderUtils _placeholderUtils = placeholderUtils;
    private readonly IPlaceholderStateResource _placeholderStateResource = placeholderStateResource;
    private readonly IPlaceholderResource _placeholderResource = placeholderResource;
    private readonly IDbExecutor _dbExecutor = dbExecutor;

    /// <summary>
    /// Returns an already completed task for unconnected entries. Only connected entries go down
    /// the asynchronous path.
    /// </summary>
    public Task CheckPlaceholderIntegrityAsync(RegistryEntry registryEntry, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(registryEntry);
        // The registry stores a relative path. Placeholder state and every placeholder operation
        // use the full path.
        var fullPath = DataPathUtils.GetFullPath(registryEntry.FilePath);
        var placeholderState = _placeholderStateResource.FetchState(fullPath);

        if (!registryEntry.HasBackendConnection)
        {
            // A missing or invalid placeholder on an unconnected entry is left untouched. Only a
            // valid one is reverted.
            if (IsValidPlaceholder(placeholderState))
            {
                RevertNonSynchronizedRegistryEntryCloudFile(fullPath);
            }

            return Task.CompletedTask;
        }

        return HandleSynchronizedRegistryEntryCloudFileAsync(fullPath, registryEntry, placeholderState, cToken);
    }

    private async Task HandleSynchronizedRegistryEntryCloudFileAsync(string fullPath, RegistryEntry registryEntry,
        PlaceholderState placeholderState, CancellationToken cToken)
    {
        if (!IsValidPlaceholder(placeholderState))
        {
            _logger.Debug("Converting file system entry to placeholder for entry " + registryEntry.LogName + ".");
            // A changed status converts without marking in sync. Otherwise the new placeholder is
            // marked in sync immediately. The return that follows skips the remaining checks until
            // a later run.
            await _placeholderResource.ConvertEntryToPlaceholderAsync(
                registryEntry,
                registryEntry.IsStatusChanged ? CF_CONVERT_FLAGS.CF_CONVERT_FLAG_NONE : CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC,
                cToken);

            return;
        }

        // The sync flags are aligned first, then directory population, then identity. Each step
        // reuses the placeholder state that was fetched once at the start.
        await CheckEntryPlaceholderInSyncAsync(fullPath, registryEntry, placeholderState, cToken);
        await CheckFolderOnDemandPopulationAsync(fullPath, registryEntry, placeholderState, cToken);
        VerifyPlaceholderIdentity(fullPath, registryEntry);
    }

    private void VerifyPlaceholderIdentity(string fullPath, RegistryEntry registryEntry)
    {
        // A null identity skips the check. An id that matches ignoring case is accepted. Anything
        // else, including an empty Guid string, is rewritten to the registry Id, and the log shows
        // "Not set" for the empty Guid.
        var identity = _placeholderResource.GetEmbeddedPlaceholderIdentityOrEmpty(fullPath);
        if (identity == null)
        {
            return;
        }

        if (identity.Equals(registryEntry.Id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _placeholderUtils.FromPath(fullPath)
            .Update(registryEntry.Id);
        _logger.Warn("Fixed placeholder identity for " + registryEntry.LogName + ". Was: " +
                     (identity != Guid.Empty.ToString() ? "'" + identity + "'" : "Not set") +
                     " Should be: '" + registryEntry.Id + "'");
    }

    private void RevertNonSynchronizedRegistryEntryCloudFile(string fullPath)
    {
        var placeholder = _placeholderUtils.FromPath(fullPath);
        _placeholderUtils.RevertPlaceholder(placeholder);
    }

    private async Task CheckEntryPlaceholderInSyncAsync(string fullPath, RegistryEntry entry,
        PlaceholderState placeholderState, CancellationToken cToken)
    {
        // An entry counts as changed when its ChangeType is not NONE or it is in conflict. A
        // changed entry is marked not in sync on both the placeholder and the registry. An
        // unchanged entry is marked in sync on both.
        if (entry.ChangeType != RegistryChangeType.NONE || entry.IsConflict)
        {
            EnsureChangedPlaceholderNotInSync(fullPath, placeholderState);
            await EnsureChangedRegistryNotInSyncAsync(entry, cToken);

            return;
        }

        EnsureUnchangedPlaceholderInSync(fullPath, placeholderState);
        await EnsureUnchangedEntryInSyncAsync(entry, cToken);
    }

    private void EnsureChangedPlaceholderNotInSync(string fullPath, PlaceholderState placeholderState)
    {
        // Already NOT_IN_SYNC means nothing is written. The placeholder is touched only when its
        // flag disagrees.
        if (placeholderState.HasFlag(PlaceholderState.NOT_IN_SYNC))
        {
            return;
        }

        _logger.Debug("Marking changed placeholder '" + Obfuscator.Path(fullPath) + "' as not in sync.");
        var placeholder = _placeholderUtils.FromPath(fullPath);
        _placeholderUtils.SetPlaceholderNotInSync(placeholder);
    }

    private Task EnsureChangedRegistryNotInSyncAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // The registry is updated only when it still carries PLACEHOLDER_IN_SYNC, which avoids a
        // database write on every run.
        if (!entry.Status.HasFlag(RegistryStatus.PLACEHOLDER_IN_SYNC))
        {
            return Task.CompletedTask;
        }

        _logger.Debug("Marking entry " + entry.LogName + " with change as not in-sync.");
        return _dbExecutor.ExecuteAsync<IRegistryPersistence>(
            (persistence, token) =>
            {
                // Clears the registry's in-sync status. The flags are passed in the reverse order
                // of the call in EnsureUnchangedEntryInSyncAsync.
                return persistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.PLACEHOLDER_IN_SYNC,
                    RegistryStatus.NONE, token);
            }, cToken);
    }

    private void EnsureUnchangedPlaceholderInSync(string fullPath, PlaceholderState placeholderState)
    {
        // Already IN_SYNC means nothing is written to the placeholder.
        if (placeholderState.HasFlag(PlaceholderState.IN_SYNC))
        {
            return;
        }

        _logger.Debug("Marking unchanged placeholder '" + Obfuscator.Path(fullPath) + "' as in sync.");
        var placeholder = _placeholderUtils.FromPath(fullPath);
        _placeholderUtils.SetPlaceholderInSync(placeholder);
    }

    private Task EnsureUnchangedEntryInSyncAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // The registry is updated only when the in-sync flag is missing.
        if (entry.Status.HasFlag(RegistryStatus.PLACEHOLDER_IN_SYNC))
        {
            return Task.CompletedTask;
        }

        _logger.Debug("Marking entry " + entry.LogName + " without change as in-sync.");
        return _dbExecutor.ExecuteAsync<IRegistryPersistence>(
            (persistence, token) =>
            {
                return persistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE,
                    RegistryStatus.PLACEHOLDER_IN_SYNC, token);
            }, cToken);
    }

    private async Task CheckFolderOnDemandPopulationAsync(string fullPath, RegistryEntry entry,
        PlaceholderState placeholderState, CancellationToken cToken)
    {
        // Population state is only relevant for entries whose file type represents a directory.
        if (!entry.FileType.IsDirectoryRepresentation())
        {
            return;
        }

        // A directory that still needs its initial sync but is not PARTIALLY_ON_DISK gets
        // on-demand population enabled on its placeholder. A directory that no longer needs
        // initial sync but is still PARTIALLY_ON_DISK only has its registry status updated. The
        // other two combinations change nothing.
        if (entry.NeedsInitialSync && !placeholderState.HasFlag(PlaceholderState.PARTIALLY_ON_DISK))
        {
            var placeholder = _placeholderUtils.FromPath(fullPath);
            _placeholderUtils.EnablePlaceholderOnDemandPopulation(placeholder);

            return;
        }

        if (!entry.NeedsInitialSync && placeholderState.HasFlag(PlaceholderState.PARTIALLY_ON_DISK))
        {
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>(
                (persistence, token) =>
                {
                    return persistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE,
                        RegistryStatus.OnDemandPopulation, token);
                }, cToken);
        }
    }

    /// <summary>
    /// A placeholder is valid when any state flag is set and INVALID is not among them. For
    /// example, a NONE state counts as invalid, as does IN_SYNC combined with INVALID.
    /// </summary>
    private bool IsValidPlaceholder(PlaceholderState placeholderState) =>
        placeholderState != PlaceholderState.NONE && !placeholderState.HasFlag(PlaceholderState.INVALID);
}
