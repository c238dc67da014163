/*
 * Decides whether a registry entry's file on disk differs from what the registry recorded.
 * HasChecksumChangedAsync resolves the entry's full path and compares a fresh SHA-1 of the file
 * with the stored checksum. IsLocalChangeAsync checks the entry's own flag first and falls back to
 * that hash comparison. IsUnconfirmedChange is synchronous and combines the entry's change state
 * with the auto-upload setting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Resource.Settings;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Persistence.Registry.Resource;

/// <inheritDoc/>
public class RegistryEntryResource : IRegistryEntryResource
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(RegistryEntryResource));

    private readonly IHashingUtils _hashingUtils;
    private readonly IFileUtils _fileUtils;
    private readonly ISettingsResource _settingsResource;

    public RegistryEntryResource(IFileUtils fileUtils, ISettingsResource settingsResource, IHashingUtils hashingUtils)
    {
        _fileUtils = fileUtils;
        _settingsResource = settingsResource;
        _hashingUtils = hashingUtils;
    }

    /// <inheritDoc/>
    public async Task<bool> HasChecksumChangedAsync(RegistryEntry entry, CancellationToken cToken)
    {
        string path = DataPathUtils.GetFullPath(entry);

        // A missing path, a directory representation or an entry that is not hydrated all report
        // no change, so only present, hydrated files are hashed.
        if (!_fileUtils.PathExists(path))
        {
            return false;
        }

        if (entry.FileType.IsDirectoryRepresentation())
        {
            return false;
        }

        if (!entry.IsHydrated)
        {
            return false;
        }

        // With no stored checksum there is nothing to compare against, so the file counts as
        // changed.
        if (entry.Checksum == null)
        {
            return true;
        }

        try
        {
            // The comparison ignores case, so upper-case and lower-case hex digests of the same
            // bytes match.
            return !string.Equals(await _hashingUtils.CalculateSha1HashAsync(path, cToken), entry.Checksum,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e)
        {
            // Any exception while hashing is logged and reported as a change rather than passed to
            // the caller.
            _logger.DebugFormat("Cannot calculate hash for '{0}' ({1}), assuming changed. ({2}) {3}",
                Obfuscator.Path(entry.FilePath), entry.Id, e.GetType().Name, e.Message);
            return true;
        }
    }

    /// <inheritDoc/>
    public Task<bool> IsLocalChangeAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // A set flag returns at once, without reading or hashing the file.
        if (entry.IsLocalChange)
        {
            return Task.FromResult(true);
        }

        return HasChecksumChangedAsync(entry, cToken);
    }

    /// <inheritDoc/>
    public bool IsUnconfirmedChange(RegistryEntry entry)
    {
        if (entry.ChangeType.HasFlag(RegistryChangeType.CHANGED) || entry.IconOverlayStatus == IconStatus.CONFLICT)
        {
            // Only documents can be unconfirmed, and only while auto-upload is off and the entry
            // is not itself a conflict; every other file type returns false.
            if (entry.FileType.IsDocument())
            {
                return !_settingsResource.AutoUploadChanges && !entry.IsConflict;
            }
        }

        return false;
    }
}
