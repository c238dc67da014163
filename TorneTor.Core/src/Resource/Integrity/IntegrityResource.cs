/*
 * Checks every entry of a directory, optionally recursively, against its registry record. Entries
 * are processed in parallel. Each entry is first skipped if file system events are still pending
 * for it, and then its registry entry is loaded by relative path. An ignored name with no record,
 * or with a hydrated record, gets ignored-placeholder treatment and its record is deleted. Any
 * other entry with a record goes to the placeholder integrity resource. A failure on one entry is
 * logged and does not stop the others.
 */
using System.Diagnostics;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Util;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Integrity.Utils;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource.Integrity;

public class IntegrityResource(
    IDbExecutor dbExecutor,
    IPlaceholderResource placeholderResource,
    IPlaceholderIntegrityResource placeholderIntegrityResource,
    IIntegrityUtils integrityUtils,
    IFileUtils fileUtils,
    IPlaceholderUtils placeholderUtils)
    : IIntegrityResource
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(IntegrityResource));
    private readonly IDbExecutor _dbExecutor = dbExecutor;
    private readonly IPlaceholderResource _placeholderResource = placeholderResource;
    private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource = placeholderIntegrityResource;
    private readonly IIntegrityUtils _integrityUtils = integrityUtils;
    private readonly IFileUtils _fileUtils = fileUtils;
    private readonly IPlaceholderUtils _placeholderUtils = placeholderUtils;

    /// <summary>
    /// Runs a full recursive check over DataPathUtils.SyncBaseDir.
    /// </summary>
    public async Task EnsureSyncDirIntegrity(CancellationToken cToken)
    {
        await EnsureDirectoryIntegrityAsync(DataPathUtils.SyncBaseDir, true, cToken);
    }

    public async Task EnsureDirectoryIntegrityAsync(string directoryPath, bool recursive,
        CancellationToken cToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        if (!_fileUtils.DirectoryExists(directoryPath))
        {
            throw new DirectoryNotFoundException(directoryPath);
        }

        _logger.Info(
            $"Ensuring directory integrity for '{Obfuscator.Path(directoryPath)}' (Recursive: {recursive})...");
        var integrityStartTimeStamp = Stopwatch.GetTimestamp();

        var entries = GetFileSystemEntries(directoryPath, recursive);
        // The entries are null only when listing failed, and that failure was already warned
        // about. An empty array proceeds normally and only logs the timing.
        if (entries == null)
        {
            return;
        }

        // Each entry's exception is caught inside the body, so one faulty entry does not cancel
        // the remaining iterations.
        await Parallel.ForEachAsync(entries, cToken, async (path, token) =>
        {
            // Listed paths are made absolute before any check, because later steps convert them
            // back to internal relative form for the registry lookup.
            var fullEntryPath = DataPathUtils.EnsureIsAbsolutePath(path);
            try
            {
                await CheckFileSystemEntryIntegrityAsync(fullEntryPath, token);
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to check file system entry integrity '" + Obfuscator.Path(fullEntryPath) + "': " +
                             ex.Message);
            }
        }
        );
        _logger.Info(
            $"Ensured directory integrity for '{Obfuscator.Path(directoryPath)}'. Took: {Stopwatch.GetElapsedTime(integrityStartTimeStamp).TotalMilliseconds}ms");
    }

    /// <summary>
    /// Swallows listing errors and returns null, so the caller ends quietly instead of throwing.
    /// </summary>
    private string[]? GetFileSystemEntries(string directoryPath, bool recursive)
    {
        try
        {
            var entries = recursive
                ? _fileUtils.GetAllFileSystemEntries(directoryPath)
                : _fileUtils.GetFileSystemEntries(directoryPath);

            return entries;
        }
        catch (Exception ex)
        {
            _logger.Warn(
                $"Failed to retrieve file system entries for '{Obfuscator.Path(directoryPath)}' (Recursive: {recursive}) on integrity check",
                ex);
        }

        return null;
    }

    private async Task CheckFileSystemEntryIntegrityAsync(string entryPath, CancellationToken cToken)
    {
        // The pending-events check comes before the registry lookup, so an entry with queued
        // events is neither loaded nor changed.
        if (await _integrityUtils.HasAnyPendingFileSystemEventsAsync(entryPath, cToken))
        {
            _logger.Debug("Not checking file system entry '" + Obfuscator.Path(entryPath) +
                          "'. Pending file system events.");
            return;
        }

        var entry = await EntryOnPathAsync(entryPath, cToken);
        // Ignored names are handled here only when no record exists or the record is hydrated. For
        // example, an ignored path with a non-hydrated record falls through to the normal
        // placeholder check below.
        if (FileNameUtils.IsIgnored(entryPath))
        {
            if (entry is null or { IsHydrated: true })
            {
                await CheckIgnoredFileSystemEntryAsync(entryPath, entry, cToken);
                return;
            }
        }

        if (entry == null)
        {
            _logger.Debug("Not checking file system entry '" + Obfuscator.Path(entryPath) +
                          "'. Registry entry not found.");
            return;
        }

        await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(entry, cToken);
    }

    private async Task<RegistryEntry?> EntryOnPathAsync(string entryPath, CancellationToken cToken)
    {
        // Registry rows are keyed by internal relative path, so the absolute path is converted
        // before the lookup.
        var relativePath = DataPathUtils.EnsureIsInternalRelativePath(entryPath);
        return await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry?>(
            (persistence, token) => { return persistence.LoadByFilePathAsync(relativePath, token); }, cToken);
    }

    /// <summary>
    /// The placeholder is fixed first and the registry row is deleted second. If the placeholder
    /// step throws, the row is kept and the error reaches the per-entry catch.
    /// </summary>
    private async Task CheckIgnoredFileSystemEntryAsync(string entryPath, RegistryEntry? entry, CancellationToken cToken)
    {
        await EnsureIgnoredFileIntegrityAsync(entryPath, cToken);
        if (entry != null)
        {
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>(
                (persistence, token) => { return persistence.DeleteByIdAsync(entry.Id, token); }, cToken);
        }
    }

    /// <summary>
    /// There are three cases. A path that is not a placeholder gets a new ignored placeholder. An
    /// already excluded placeholder is left alone. Any other placeholder is switched to ignored.
    /// </summary>
    private async Task EnsureIgnoredFileIntegrityAsync(string entryPath, CancellationToken cToken)
    {
        if (!_placeholderUtils.IsPlaceholder(entryPath))
        {
            await _placeholderResource.CreateIgnoredPlaceholderAsync(entryPath, cToken, true);
            return;
        }

        if (_placeholderUtils.FromPath(entryPath).IsExcluded)
        {
            return;
        }

        await _placeholderResource.IgnorePlaceholderAsync(entryPath, cToken, true);
    }
}
