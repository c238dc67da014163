/*
 * Links local files and folders to registry entries through Windows Cloud Filter placeholders, and
 * keeps the placeholder flags on disk in step with the registry status. To find an entry, it first
 * looks up the row stored at the internal relative path. If that finds nothing, it looks up the
 * identity stored in the placeholder. Placeholders are made either by building native create infos
 * from entry metadata for CfCreatePlaceholders, or by converting files that already exist.
 * Overloads without a persistence argument reach the registry through _dbExecutor. Where both
 * change, the placeholder on disk is changed before the database status update is issued.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Common.Utils;
using TorneTor.FileSystem.Fetch;
using TorneTor.FileSystem.Util;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.CloudFilterAPI.Shell;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI.Placeholders;

public sealed class PlaceholderResource : IPlaceholderResource
{
    private static readonly ILog _logger = LogManager
        .GetLogger(typeof(PlaceholderResource))
        ;

    private readonly IFileUtils _fileUtils;
    private readonly IPlaceholderUtils _placeholderUtils;
    /// <summary>
    /// Does the native conversion; the identity it receives is the registry Id, or for ignored
    /// items the internal relative path.
    /// </summary>
    private readonly IPlaceholderConversionResource _placeholderConversionResource;
    /// <summary>
    /// Receives the IGNORED icon status when an item is turned into an ignored placeholder.
    /// </summary>
    private readonly ICustomPlaceholderState _placeholderState;
    /// <summary>
    /// Supplies an IRegistryPersistence for each call; every registry read or status update here
    /// that isn't given a persistence goes through it.
    /// </summary>
    private readonly IDbExecutor _dbExecutor;
    /// <summary>
    /// Source of a directory's children in FetchCreatePlaceholdersInDirectoryAsync.
    /// </summary>
    private readonly IFetchResource _fetchResource;
    /// <summary>
    /// Used only to recheck pinning of child documents after a directory has been populated.
    /// </summary>
    private readonly IFilePinResource _filePinResource;

    public PlaceholderResource(
        IFileUtils fileUtils,
        ICustomPlaceholderState placeholderState,
        IDbExecutor dbExecutor,
        IFetchResource fetchResource,
        IFilePinResource filePinResource,
        IPlaceholderUtils placeholderUtils,
        IPlaceholderConversionResource placeholderConversionResource)
    {
        _fileUtils = fileUtils;
        _placeholderState = placeholderState;
        _dbExecutor = dbExecutor;
        _fetchResource = fetchResource;
        _filePinResource = filePinResource;
        _placeholderUtils = placeholderUtils;
        _placeholderConversionResource = placeholderConversionResource;
    }

    /// <inheritdoc />
    public Task<RegistryEntry> GetEntryForPlaceholderAsync(
        string placeholderPath,
        CancellationToken cToken)
    {
        // Opens a persistence scope through the executor and hands it, with the executor's token,
        // to the overload that takes an IRegistryPersistence.
        return _dbExecutor
            .InvokeAsync(
                (IRegistryPersistence p, CancellationToken token) => GetEntryForPlaceholderAsync(p, placeholderPath, token), cToken);
    }

    /// <inheritdoc />
    public Task<RegistryEntry> GetEntryForPlaceholderAsync(
        IRegistryPersistence registryPersistence,
        string placeholderPath,
        CancellationToken cToken)
    {
        // The identity is passed as null, so if no row matches the path, the identity is read from
        // the placeholder on disk.
        ArgumentNullException.ThrowIfNull(placeholderPath);

        return GetEntryForPathOrPlaceholderIdentityAsync(
            registryPersistence, null, placeholderPath, cToken);
    }

    /// <inheritdoc />
    public Task<RegistryEntry> GetEntryForPathOrPlaceholderIdentityAsync(
        string placeholderIdentity,
        string placeholderPath,
        CancellationToken cToken)
    {
        // Only the path is required; a null identity means the one stored in the placeholder is
        // read later.
        ArgumentNullException.ThrowIfNull(placeholderPath);

        return _dbExecutor
            .InvokeAsync(
                (IRegistryPersistence p, CancellationToken token) => GetEntryForPathOrPlaceholderIdentityAsync(
                    p, placeholderIdentity, placeholderPath, token), cToken);
    }

    private async Task<RegistryEntry> GetEntryForPathOrPlaceholderIdentityAsync(
        IRegistryPersistence registryPersistence,
        string placeholderIdentity,
        string placeholderPath,
        CancellationToken cToken)
    {
        // The path takes precedence. It is mapped to the registry's internal relative form, and a
        // row at that path is returned even when an identity was supplied.
        string internalPath = DataPathUtils.GetInternalRelativePath(placeholderPath);
        RegistryEntry entry = await registryPersistence.LoadByFilePathAsync(internalPath, cToken);
        if (entry != null)
        {
            return entry;
        }

        // No row at that path, so fall back to the identity; this can still yield null.
        return await GetEntryForPlaceholderIdentity(
            registryPersistence, placeholderIdentity, placeholderPath, cToken);
    }

    /// <inheritdoc />
    public Task<RegistryEntry> GetEntryForPlaceholderIdentity(
        IRegistryPersistence registryPersistence,
        string placeholderIdentity,
        string placeholderPath,
        CancellationToken cToken)
    {
        // A supplied identity is used directly, with no file access.
        if (placeholderIdentity != null)
        {
            return registryPersistence.LoadByIdAsync(placeholderIdentity, cToken);
        }

        // Null here covers a locked file, a failed read and an empty GUID, so there is nothing to
        // look up.
        placeholderIdentity = GetEmbeddedPlaceholderIdentity(placeholderPath);
        if (placeholderIdentity == null)
        {
            return Task.FromResult<RegistryEntry>(null);
        }

        return registryPersistence.LoadByIdAsync(placeholderIdentity, cToken);
    }

    /// <inheritdoc />
    public Task<RegistryEntry> GetEntryForPlaceholderIdentity(
        string placeholderIdentity,
        string placeholderPath,
        CancellationToken cToken)
    {
        return _dbExecutor
            .InvokeAsync(
                (IRegistryPersistence p, CancellationToken token) => GetEntryForPlaceholderIdentity(p, placeholderIdentity, placeholderPath, token), cToken);
    }

    /// <inheritdoc />
    public string GetEmbeddedPlaceholderIdentity(string placeholderPath)
    {
        string placeholderIdentity = GetEmbeddedPlaceholderIdentityOrEmpty(placeholderPath);
        // The empty GUID is treated like a failed read, so callers only ever see null or a real
        // identity.
        if (placeholderIdentity == null || placeholderIdentity == Guid.Empty.ToString())
        {
            // Failed to retrieve identity from placeholder
            return null;
        }

        return placeholderIdentity;
    }

    /// <inheritdoc />
    public string GetEmbeddedPlaceholderIdentityOrEmpty(string placeholderPath)
    {
        // A placeholder identity can only be derived from an absolute path.
        string absolutePath = DataPathUtils.EnsureIsAbsolutePath(placeholderPath);
        // A file locked against attribute reads gives null instead of throwing, which callers
        // treat as having no identity.
        if (TestFileLock.IsLockedForAttributeRead(absolutePath))
        {
            _logger.Warn("Failed to retrieve placeholder identity from placeholder '" + Obfuscator.Path(placeholderPath) + "'. File is locked.");
            return null;
        }
        // A failed read gives null; a successful read may still return the empty GUID, which only
        // the caller above filters out.
        bool retrievalSucceeded = Placeholder.TryGetPlaceholderIdentityOrEmpty(absolutePath, out Guid placeholderIdentity);
        if (!retrievalSucceeded)
        {
            return null;
        }

        // Guid.ToString() uses the default hyphenated 36-character form, which is the string
        // passed to LoadByIdAsync.
        return placeholderIdentity.ToString();
    }

    /// <inheritdoc />
    public Task CreateOrConvertPlaceholderForEntryAsync(
        RegistryEntry registryEntry,
        CF_CONVERT_FLAGS conversionFlags,
        CancellationToken cToken)
    {
        // There are three outcomes. An existing plain file is converted, asynchronously and
        // possibly with a database update. An existing placeholder is left alone. A missing item
        // is created synchronously.
        string fullPath = registryEntry.FilePath.GetFullPath();
        if (registryEntry.ExistsInFileSystem)
        {
            if (!IsPlaceholder(fullPath))
            {
                return ConvertEntryToPlaceholderAsync(registryEntry, conversionFlags, cToken);
            }
        }
        else
        {
            // Creation ignores conversionFlags and always marks the new placeholder in sync; if
            // the parent directory is missing it returns with only a warning.
            CreatePlaceholderForEntry(registryEntry, CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void CreatePlaceholdersForEntries(
        string parentPath,
        RegistryEntry[] entries,
        CF_PLACEHOLDER_CREATE_FLAGS flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC)
    {
        // A placeholder needs an existing parent, which is not created here; the whole batch is
        // skipped with a warning instead.
        if (!Directory.Exists(parentPath))
        {
            _logger.Warn($"Won't create placeholders for '{entries.Length}' as the parent file system entry '{Obfuscator.Path(parentPath)}' does not exist yet. It should be created by implicit directory listings.");
            return;
        }

        // Keeps entries that IsSubPathOf relates to parentPath, that have a backend connection and
        // that don't exist on disk yet; the rest are silently dropped.
        RegistryEntry[] validEntries = entries
            .Where(o =>
                parentPath.IsSubPathOf(DataPathUtils.EnsureIsAbsolutePath(o.FilePath)) &&
                o.HasBackendConnection &&
                !o.ExistsInFileSystem)
            .ToArray();

        if (validEntries.Length == 0)
        {
            _logger.Debug($"No valid entries for {entries.Length} provided entries on path '{Obfuscator.Path(parentPath)}'. Will not create placeholders.");
            return;
        }

        // The container holds every entry's identity memory, and the using scope disposes it only
        // after the native call has returned.
        using var createInfos = new PlaceholderCreateInfos(validEntries
            .Select(o => CreatePlaceholderCreateInfoFromEntry(o, flags))
            .ToArray());
        _logger.Debug($"Creating {validEntries.Length} placeholder(s) in parent path '{Obfuscator.Path(parentPath)}' (flags: {flags})...");
        // With STOP_ON_ERROR the call halts at the first entry that fails, and entriesProcessed
        // goes into the exception text to show how far the batch got.
        var result = CfCreatePlaceholders(parentPath, createInfos.CldInfos, (uint)createInfos.Length,
            CF_CREATE_FLAGS.CF_CREATE_FLAG_STOP_ON_ERROR,
            out uint entriesProcessed);
        // Placeholders created before a failure are not removed; the HRESULT travels with the
        // PlaceholderException.
        if (result.Failed)
        {
            throw new PlaceholderException(
                $"HResultCreatePlaceHolders: {result}, path: {parentPath}, processed: {entriesProcessed}",
                result);
        }

        _logger.Debug($"Created {entriesProcessed} of the requested {validEntries.Length} placeholders in parent path '{Obfuscator.Path(parentPath)}'");
    }

    /// <inheritdoc />
    public void CreatePlaceholderForEntry(
        RegistryEntry entry,
        CF_PLACEHOLDER_CREATE_FLAGS flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC)
    {
        // Only entries already known to the backend can become placeholders, and this is checked
        // before any disk access.
        if (string.IsNullOrEmpty(entry.BackendId))
        {
            throw new ArgumentException("Can only create placeholders from synced registry entries with a valid BackendId assigned",
                nameof(entry));
        }
        string fullPath = entry.FilePath.GetFullPath();
        // Unlike the batch variant, an existing item is an error here rather than something to
        // filter out.
        if (entry.ExistsInFileSystem)
        {
            throw new PlaceholderException(
                "Entry \"" + fullPath + "\" already exists on the file system");
        }

        // For a path with no directory part, GetDirectoryName returns null; Directory.Exists(null)
        // is false, so the entry is skipped like one with a missing parent.
        string parentFsEntryPath = Path.GetDirectoryName(fullPath);
        if (!Directory.Exists(parentFsEntryPath))
        {
            _logger.Warn($"Won't create placeholder for '{entry.FilePath}' as the parent file system entry '{Obfuscator.Path(parentFsEntryPath)}' does not exist yet. It should be created by implicit directory listings.");
            return;
        }

        using PlaceholderCreateInfo createInfo = CreatePlaceholderCreateInfoFromEntry(entry, flags);
        // CfCreatePlaceholders takes an array, so the single native struct is wrapped in a
        // one-element array; createInfo must stay undisposed until the call returns.
        var placeholders = new[] { createInfo.CldApiInfo };
        _logger.Debug($"Creating placeholder for entry {entry.LogName} (flags: {flags} Identity: {entry.Id})...");
        // With one entry, the batch flag makes no difference, and any failure shows in the
        // HRESULT.
        var result = CfCreatePlaceholders(parentFsEntryPath, placeholders, (uint)placeholders.Length,
            CF_CREATE_FLAGS.CF_CREATE_FLAG_NONE,
            out uint entriesProcessed);
        if (result.Failed)
        {
            throw new PlaceholderException(
                $"HResultCreatePlaceHolders: {result}, path: {fullPath}, processed: {entriesProcessed}",
                result);
        }
    }

    /// <inheritdoc />
    public PlaceholderCreateInfo CreatePlaceholderCreateInfoFromEntry(
        RegistryEntry entry,
        CF_PLACEHOLDER_CREATE_FLAGS flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC)
    {
        // The registry Id becomes the placeholder's identity blob, so it must be set; BackendId is
        // not checked on this path.
        if (entry.Id == null)
        {
            throw new InvalidOperationException("The registry ID of the entry must be set to create a placeholder.");
        }

        // The Id is copied into COM task memory. Its pointer and byte size go into the struct, and
        // the SafeCoTaskMemString goes to PlaceholderCreateInfo. The returned object must
        // therefore be disposed only after the native call that uses it.
        var fileIdentity = new SafeCoTaskMemString(entry.Id);

        // RelativeFileName holds just the display name, so the item lands inside whatever parent
        // path is passed to CfCreatePlaceholders.
        return new PlaceholderCreateInfo(new CF_PLACEHOLDER_CREATE_INFO
        {
            RelativeFileName = entry.DisplayName,
            FsMetadata = GetPlaceholderMetaDataForEntry(entry),
            FileIdentity = (nint)fileIdentity,
            FileIdentityLength = (uint)fileIdentity.Size,
            Flags = flags
        }, fileIdentity);
    }

    /// <inheritdoc />
    public CF_FS_METADATA GetPlaceholderMetaDataForEntry(RegistryEntry entry)
    {
        // Every non-document type is treated as a directory, with size 0 and the directory
        // attribute. Documents get their stored size and no explicit attributes.
        CF_FS_METADATA metadata = new CF_FS_METADATA();
        if (entry.FileType == RegistryType.Document)
        {
            metadata.FileSize = entry.FileSize;
        }
        else
        {
            metadata.FileSize = 0;
            metadata.BasicInfo.FileAttributes = FileFlagsAndAttributes.FILE_ATTRIBUTE_DIRECTORY;
        }

        // VersionDate becomes the change time, UploadDate the creation time and LastModified the
        // last write time. LastAccessTime stays at the struct's zero default.
        metadata.BasicInfo.ChangeTime = entry.VersionDate.SafeToFileTime();
        metadata.BasicInfo.CreationTime = entry.UploadDate.SafeToFileTime();
        metadata.BasicInfo.LastWriteTime = entry.LastModified.SafeToFileTime();

        return metadata;
    }

    /// <inheritdoc />
    public bool IsPlaceholder(string filePath)
    {
        // The state comes from the path's find data, so no handle to the file is opened.
        CF_PLACEHOLDER_STATE state = GetPlaceholderStateFromFindData(filePath);
        return IsPlaceholderStateValid(state);
    }

    /// <inheritdoc />
    public bool IsPlaceholderStateValid(CF_PLACEHOLDER_STATE state)
    {
        bool returnValue = true;
        // Both zero (no placeholder flags) and the all-bits-set value count as not a placeholder;
        // any other combination of flags counts as one.
        if (state == 0 || state == (CF_PLACEHOLDER_STATE)0xFFFFFFFF)
        {
            returnValue = false;
        }

        return returnValue;
    }

    /// <inheritdoc />
    public CF_PLACEHOLDER_STATE GetPlaceholderStateFromFindData(string filePath)
    {
        WIN32_FIND_DATA findData = CFNativeHelper.GetFindData(filePath);
        return CfGetPlaceholderStateFromFindData(in findData);
    }

    /// <inheritdoc />
    public Task ConvertEntryToPlaceholderAsync(
        RegistryEntry entry,
        CF_CONVERT_FLAGS conversionFlags,
        CancellationToken cToken)
    {
        string path = entry.FilePath.GetFullPath();

        // Folders still awaiting their first sync get on-demand population added, so their
        // contents are requested when they are first listed rather than up front.
        if (entry.FileType.IsFolder() && entry.NeedsInitialSync)
        {
            conversionFlags |= CF_CONVERT_FLAGS.CF_CONVERT_FLAG_ENABLE_ON_DEMAND_POPULATION;
        }

        // The registry Id is stored as the identity; GetEmbeddedPlaceholderIdentity later reads it
        // back.
        _placeholderConversionResource.ConvertToPlaceholder(path, entry.Id, conversionFlags);

        // The registry status is updated only when the conversion itself marked the file in sync.
        // The status pair INVALID_UNFILLED_OR_IN_SYNC, PLACEHOLDER_IN_SYNC is passed in reverse
        // order by SetEntryPlaceholderNotInSyncAsync.
        if (conversionFlags.HasFlag(CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC))
        {
            return _dbExecutor.ExecuteAsync(
                (IRegistryPersistence p, CancellationToken token) => p.UpdateStatusByIdAsync(
                    entry.Id,
                    RegistryStatus.INVALID_UNFILLED_OR_IN_SYNC,
                    RegistryStatus.PLACEHOLDER_IN_SYNC,
                    token), cToken);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Makes a local file or folder an excluded, in-sync placeholder. Locks, transient IO errors
    /// and denied access are rethrown as TemporaryException; any other exception propagates
    /// unchanged.
    /// </summary>
    public async Task CreateIgnoredPlaceholderAsync(
        string fileSystemEntryPath,
        CancellationToken cToken,
        bool updateStatus = true)
    {
        if (TestFileLock.IsLockedForWrite(fileSystemEntryPath))
        {
            // If the file is currently locked by another application, we don't want
            // to fail permanently. Instead we then want to retry later when the file isn't locked anymore.
            throw new TemporaryException("File '" + Obfuscator.Path(fileSystemEntryPath) + "' is currently locked. Will retry ignored placeholder conversion.");
        }

        // Awaiting inside the try keeps faults from the returned task within reach of the filters
        // below.
        try
        {
            // Transient IO errors and denied access are handled as temporary failures,
            // so the conversion is retried later on.
            await TryConvertAndIgnorePlaceholderAsync(fileSystemEntryPath, cToken, updateStatus);
        }
        catch (IOException ex) when (ExceptionUtils.IsTransientIOError(ex))
        {
            throw new TemporaryException("File '" + Obfuscator.Path(fileSystemEntryPath) + "' is currently not accessible. Will retry ignored placeholder conversion.", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new TemporaryException("Access to '" + Obfuscator.Path(fileSystemEntryPath) + "' is denied. Will retry ignored placeholder conversion.", ex);
        }
    }

    /// <summary>
    /// An existing placeholder that is excluded is left as is, a dehydrated one is refused with a
    /// warning, and a hydrated one has its identity cleared. A plain item is converted first. Both
    /// routes end in IgnorePlaceholderAsync.
    /// </summary>
    private Task TryConvertAndIgnorePlaceholderAsync(
        string fileSystemEntryPath,
        CancellationToken cToken,
        bool updateStatus)
    {
        bool isPlaceholder = IsPlaceholder(fileSystemEntryPath);

        if (isPlaceholder)
        {
            Placeholder placeholder = Placeholder.FromEntry(fileSystemEntryPath);
            if (placeholder.IsExcluded)
            {
                // Don't update status for ignored entries as ignored status trumps all else.
                return Task.CompletedTask;
            }

            if (!placeholder.IsHydrated)
            {
                // ignoring this will lead to mayhem, abort instead.
                _logger.Warn("Cannot convert a dehydrated file '" + Obfuscator.Path(fileSystemEntryPath) + "' to an ignored placeholder.");
                return Task.CompletedTask;
            }

            placeholder.ClearIdentity();
        }

        string internalRelativePath = DataPathUtils.GetInternalRelativePath(fileSystemEntryPath);
        if (!isPlaceholder)
        {
            // A plain item gets its internal relative path as identity instead of a registry Id,
            // and is marked in sync by the conversion.
            _placeholderConversionResource
                .ConvertToPlaceholder(
                    fileSystemEntryPath, internalRelativePath,
                    CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC);
        }

        return IgnorePlaceholderAsync(fileSystemEntryPath, cToken, updateStatus);
    }

    /// <inheritdoc />
    public Task IgnorePlaceholderAsync(string placeHolderPath, CancellationToken cToken, bool updateStatus)
    {
        // Exclusion and the in-sync flag are written to disk before any icon state; with
        // updateStatus false, only the disk changes.
        Placeholder placeholder = Placeholder.FromEntry(placeHolderPath);
        _placeholderUtils.IgnorePlaceholder(placeholder);
        _placeholderUtils.SetPlaceholderInSync(placeholder);

        if (!updateStatus)
        {
            return Task.CompletedTask;
        }

        // Any type other than FILE is handled as a folder. Both setters receive IGNORED with an
        // empty per-status argument map.
        if (placeholder.Type == PlaceholderType.FILE)
        {
            return _placeholderState
                .SetFileStatesAsync(
                    new CustomPlaceholderStateInfo(IconStatus.IGNORED, new Dictionary<IconStatus, object[]>()),
                    placeHolderPath,
                    cToken);
        }

        return _placeholderState
            .SetFolderStatesAsync(
                new CustomPlaceholderStateInfo(IconStatus.IGNORED, new Dictionary<IconStatus, object[]>()),
                placeHolderPath,
                cToken);
    }

    /// <summary>
    /// Unlike CreatePlaceholdersForEntries, this asks _fileUtils whether the path exists instead of
    /// trusting ExistsInFileSystem, and it also skips entries marked moved, deleted or renamed. The
    /// caller owns the returned container, which can be empty, and must dispose it.
    /// </summary>
    public PlaceholderCreateInfos GetPlaceholderCreateInfoForAll(
        ReadOnlySpan<RegistryEntry> entries,
        CF_PLACEHOLDER_CREATE_FLAGS flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC)
    {
        var createInfos = new List<PlaceholderCreateInfo>();
        foreach (RegistryEntry entry in entries)
        {
            if (!entry.HasBackendConnection)
            {
                _logger
                    .Debug($"Entry '{Obfuscator.Path(entry.FilePath)}' has no backend connection. Won't create a placeholder.");
                continue;
            }

            string fullPath = entry.FilePath.GetFullPath();
            if (_fileUtils.PathExists(fullPath))
            {
                _logger
                    .Debug($"'{Obfuscator.Path(entry.FilePath)}' exists. Skipping placeholder creation.");
                continue;
            }

            if (entry.IsMovedDeletedOrRenamed)
            {
                _logger.Debug($"{entry.LogName} is marked as moved or deleted. Won't create placeholder.");
                continue;
            }

            PlaceholderCreateInfo createInfo = CreatePlaceholderCreateInfoFromEntry(entry, flags);
            createInfos.Add(createInfo);
        }

        return new PlaceholderCreateInfos(createInfos.ToArray());
    }

    public async Task<IEnumerable<RegistryEntry>> FetchCreatePlaceholdersInDirectoryAsync(
        RegistryEntry entry,
        CF_PLACEHOLDER_CREATE_FLAGS flags,
        CancellationToken cToken)
    {
        // Syncs a directory with its backend children and returns them. Children already on disk
        // are converted in sync, missing ones are created in one batch, and placeholder documents
        // get a pin check.
        var children = await _fetchResource.FetchDirectoryChildrenAsync(entry, cToken);
        if (!children.Any())
        {
            return Array.Empty<RegistryEntry>();
        }

        // This check follows the fetch, so a directory deleted meanwhile stops the work before
        // anything is created under it.
        if (!entry.ExistsInFileSystem)
        {
            _logger.Debug($"Directory {entry.LogName} no longer exists in the file system. It might have been deleted while fetching its children.");
            return Array.Empty<RegistryEntry>();
        }

        // Conversion runs before creation, and both run before the pin checks, which look only at
        // children that are placeholders by then.
        ConvertAllExistingNonPlaceholders(
            children.Where(o => o.ExistsInFileSystem).ToArray(), CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC);
        CreateAllMissingChildPlaceholders(
            entry, children.Where(o => !o.ExistsInFileSystem).ToArray(), flags);

        await ProcessChildDocumentsAsync(children, cToken);

        return children;
    }

    private void CreateAllMissingChildPlaceholders(
        RegistryEntry parentEntry,
        RegistryEntry[] children,
        CF_PLACEHOLDER_CREATE_FLAGS createFlags)
    {
        // Children that exist on disk, lack a backend link or are marked moved, deleted or renamed
        // are dropped again here; an empty result ends without a native call.
        using (PlaceholderCreateInfos createInfos = GetPlaceholderCreateInfoForAll(children.AsSpan(), createFlags))
        {
            if (createInfos.Length == 0)
            {
                return;
            }

            _logger.Debug($"Creating {createInfos.Length} placeholders for '{parentEntry.FilePath}'\n{createInfos}");
            string parentFullPath = parentEntry.FilePath.GetFullPath();
            // The batch is sent without STOP_ON_ERROR, and the container's per-placeholder results
            // are written into the exception text.
            var result = CfCreatePlaceholders(parentFullPath, createInfos.CldInfos, (uint)createInfos.Length,
                CF_CREATE_FLAGS.CF_CREATE_FLAG_NONE,
                out uint entriesProcessed);
            if (result.Failed)
            {
                throw new PlaceholderException(
                    $"HResultCreatePlaceHolders for children: {result}, path: {parentFullPath}, processed: {entriesProcessed}\nResults per placeholder:\n{createInfos}",
                    result);
            }
        }
    }

    /// <summary>
    /// Uses the registry Id as identity like ConvertEntryToPlaceholderAsync, but never adds
    /// on-demand population or updates registry status.
    /// </summary>
    private void ConvertAllExistingNonPlaceholders(IEnumerable<RegistryEntry> children, CF_CONVERT_FLAGS conversionFlags)
    {
        foreach (RegistryEntry entry in children)
        {
            string fullPath = entry.FilePath.GetFullPath();
            if (IsPlaceholder(fullPath))
            {
                continue;
            }

            _logger.Debug($"Converting {entry.LogName} to a placeholder (flags: {conversionFlags})...");
            _placeholderConversionResource.ConvertToPlaceholder(fullPath, entry.Id, conversionFlags);
        }
    }

    /// <summary>
    /// Only placeholder documents that are not excluded get CheckPin. Cancellation is checked
    /// before each child, so a cancel takes effect between pin checks.
    /// </summary>
    private async Task ProcessChildDocumentsAsync(
        IEnumerable<RegistryEntry> childDocuments,
        CancellationToken cToken)
    {
        foreach (RegistryEntry childRegistration in childDocuments)
        {
            cToken.ThrowIfCancellationRequested();

            if (!childRegistration.FileType.IsDocument())
            {
                continue;
            }

            string fullPath = childRegistration.GetFullPath();
            if (!Placeholder.IsPlaceholder(fullPath))
            {
                continue;
            }
            if (Placeholder.FromEntry(fullPath).IsExcluded)
            {
                continue;
            }

            await _filePinResource.CheckPin(childRegistration, true, cToken);
        }
    }

    /// <inheritdoc />
    public Task SetEntryPlaceholderNotInSyncAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // A null entry, a non-placeholder or a placeholder already out of sync is a no-op, so
        // repeated calls touch neither disk nor database.
        if (entry == null)
        {
            return Task.CompletedTask;
        }

        string fullPath = entry.FilePath.GetFullPath();
        if (!Placeholder.IsPlaceholder(fullPath))
        {
            return Task.CompletedTask;
        }

        Placeholder placeholder = Placeholder.FromEntry(fullPath);
        if (placeholder.IsNotInSync)
        {
            return Task.CompletedTask;
        }

        // The disk flag changes first; then the row moves back from PLACEHOLDER_IN_SYNC to
        // INVALID_UNFILLED_OR_IN_SYNC.
        _placeholderUtils.SetPlaceholderNotInSync(placeholder);

        return _dbExecutor.ExecuteAsync(
            (IRegistryPersistence p, CancellationToken token) => p.UpdateStatusByIdAsync(
                entry.Id, RegistryStatus.PLACEHOLDER_IN_SYNC, RegistryStatus.INVALID_UNFILLED_OR_IN_SYNC,
                token), cToken);
    }

    /// <inheritdoc />
    public Task SetEntryPlaceholderInSyncAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // Mirrors SetEntryPlaceholderNotInSyncAsync: null entries, non-placeholders and
        // placeholders already in sync are skipped.
        if (entry == null)
        {
            return Task.CompletedTask;
        }

        string fullPath = entry.FilePath.GetFullPath();
        if (!Placeholder.IsPlaceholder(fullPath))
        {
            return Task.CompletedTask;
        }

        Placeholder placeholder = Placeholder.FromEntry(fullPath);
        if (placeholder.IsInSync)
        {
            return Task.CompletedTask;
        }

        // The disk flag is set before the registry status moves to PLACEHOLDER_IN_SYNC.
        _placeholderUtils.SetPlaceholderInSync(placeholder);

        return _dbExecutor.ExecuteAsync(
            (IRegistryPersistence p, CancellationToken token) => p.UpdateStatusByIdAsync(
                entry.Id, RegistryStatus.INVALID_UNFILLED_OR_IN_SYNC, RegistryStatus.PLACEHOLDER_IN_SYNC,
                token), cToken);
    }
}
