/*
 * Counts, per file and per opening process image, how many placeholder handles are open and when
 * they were last opened and closed. The open and close callbacks first turn the path into an
 * internal relative form. They then drop processes that are not on the auto-lock white list, and
 * ignored files, before updating one shared two-level map under a single lock. The query methods
 * filter that map by elapsed time from the time resource. The clear method removes long-closed
 * handles and then any file left with no handles.
 */
using System.Collections.Concurrent;
using System.IO;
using log4net;
using TorneTor.FileSystem.Util;
using TorneTor.Utils;
using TorneTor.Resource.Settings;

namespace TorneTor.Resource;

public class OpenPlaceholderHandlesResource(
    ISettingsResource settingsResource,
    ITimeResource timeResource)
    : IOpenPlaceholderHandlesResource
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(OpenPlaceholderHandlesResource));
    private readonly ISettingsResource _settingsResource = settingsResource;
    private readonly ITimeResource _timeResource = timeResource;

    /// <summary>
    /// The outer key is the lowercased internal relative path and the inner key is the lowercased
    /// image file name. These are the same values stored as each handle's FilePath and ImagePath,
    /// and the clear method relies on that to find entries.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, PlaceholderHandle>> _openFileHandles = [];
    private readonly Lock _lockObject = new();

    public PlaceholderHandle[] AllHandles
    {
        get
        {
            using var _ = _lockObject.EnterScope();
            // The array is new, but its elements are the live handle records, so later open or
            // close calls still change them.
            return [.._openFileHandles.SelectMany(o => o.Value).Select(o => o.Value)];
        }
    }

    public void OnOpenPlaceholder(string fullPath, string openingImagePath)
    {
        var filePath = DataPathUtils.GetInternalRelativePath(fullPath);
        if (filePath is null)
            return;

        var accessingImagePath = Path.GetFileName(openingImagePath).ToLower();
        // Only the lowercased file name of the image is checked. A null white list makes the
        // conditional call yield null, which is not true, so nothing is tracked.
        if (_settingsResource.AutoLockImageWhiteList?.Contains(accessingImagePath) != true)
            return;

        if (FileNameUtils.IsIgnored(filePath))
            return;

        _logger.Debug($"Open handle on '{Obfuscator.Path(filePath)}' by '{accessingImagePath}'");

        filePath = filePath.ToLower();
        using var _ = _lockObject.EnterScope();
        var handle = AddToHandles(filePath, accessingImagePath);
        handle.HandleCount++;
        handle.LastOpenedAt = _timeResource.UtcNow;
        // Reopening clears the close time, so the handle stops counting as closed for any
        // duration.
        handle.LastClosedAt = null;
    }

    public void OnClosePlaceholder(string fullPath, string closingImagePath)
    {
        var filePath = DataPathUtils.GetInternalRelativePath(fullPath);
        if (filePath is null)
            return;

        var accessingImagePath = Path.GetFileName(closingImagePath).ToLower();
        if (_settingsResource.AutoLockImageWhiteList?.Contains(accessingImagePath) != true)
            return;

        if (FileNameUtils.IsIgnored(filePath))
            return;

        _logger.Debug($"Close handle on '{Obfuscator.Path(filePath)}' by '{accessingImagePath}'");

        filePath = filePath.ToLower();
        using var _ = _lockObject.EnterScope();
        var handle = AddToHandles(filePath, accessingImagePath);
        handle.HandleCount--;
        handle.LastClosedAt = _timeResource.UtcNow;
    }

    /// <summary>
    /// Returns the existing handle for this path and image. Otherwise it stores a new one with
    /// count zero and LastOpenedAt set to now, creating the inner map if the path is new. Callers
    /// must hold the lock.
    /// </summary>
    private PlaceholderHandle AddToHandles(string relativePath, string imageName)
    {
        var newHandle = new PlaceholderHandle(imageName, relativePath)
        {
            LastOpenedAt = _timeResource.UtcNow
        };

        if (_openFileHandles.TryGetValue(relativePath, out Dictionary<string, PlaceholderHandle>? handlesByImage))
        {
            if (handlesByImage.TryGetValue(imageName, out PlaceholderHandle? existingHandle))
                return existingHandle;
            handlesByImage.Add(imageName, newHandle);
        }
        else
            _openFileHandles.Add(relativePath, new() { { imageName, newHandle } });

        return newHandle;
    }

    public PlaceholderHandle[] GetHandlesOpenForAtLeast(TimeSpan openTime)
    {
        using var _ = _lockObject.EnterScope();
        return [.. _openFileHandles.SelectMany(o => o.Value).Select(o => o.Value).Where(o => IsHandleOpenForAtLeast(o, openTime))];
    }

    public PlaceholderHandle[] GetHandlesClosedForAtLeast(TimeSpan closedTime)
    {
        using var _ = _lockObject.EnterScope();
        return [.. _openFileHandles.SelectMany(o => o.Value).Select(o => o.Value).Where(o => IsHandleClosedForAtLeast(o, closedTime))];
    }

    public void ClearHandlesClosedForAtLeast(TimeSpan closedTime)
    {
        using var _ = _lockObject.EnterScope();
        // This runs while the lock is already held. The result is a separate array, so removing
        // entries from the map in the loop does not disturb it.
        var handlesToDelete = GetHandlesClosedForAtLeast(closedTime);

        foreach (var handle in handlesToDelete)
            _openFileHandles[handle.FilePath].Remove(handle.ImagePath);

        // ToList materializes the list first because changing a dictionary while enumerating it
        // throws. Removing empty paths makes HasHandleForFile return false for them.
        var emptyEntries = _openFileHandles.Where(o => o.Value.Count == 0).ToList();
        foreach (var (key, _) in emptyEntries)
            _openFileHandles.Remove(key);
    }

    public bool HasHandleForFile(string? filePath)
    {
        var internalRelativePath = DataPathUtils.EnsureIsInternalRelativePath(filePath);
        if (internalRelativePath is null)
            return false;

        using var _ = _lockObject.EnterScope();
        return _openFileHandles.ContainsKey(internalRelativePath.ToLower());
    }

    private bool IsHandleOpenForAtLeast(PlaceholderHandle handle, TimeSpan delay)
    {
        // Example: a handle opened at 10:00:00 with count 1 and checked at 10:00:30 against 20 s
        // gives true. Once its count drops to 0, it gives false.
        return !handle.WasClosed && (_timeResource.UtcNow - handle.LastOpenedAt) >= delay;
    }

    private bool IsHandleClosedForAtLeast(PlaceholderHandle handle, TimeSpan delay)
    {
        // Subtracting a null LastClosedAt gives a null TimeSpan, and comparing that with delay
        // yields false.
        return handle.WasClosed && (_timeResource.UtcNow - handle.LastClosedAt) >= delay;
    }
}

public record PlaceholderHandle(string ImagePath, string FilePath)
{
    public DateTime LastOpenedAt { get; set; }
    public DateTime? LastClosedAt { get; set; }
    public int HandleCount { get; set; } = 0;

    public bool WasClosed => HandleCount <= 0;
}
