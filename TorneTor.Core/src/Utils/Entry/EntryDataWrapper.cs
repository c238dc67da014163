/*
 * Adapts registry entries, search results and sync events to the common IEntryWrapper shape, so
 * callers can list and inspect entries without knowing where they came from. Each wrapper is built
 * through a static Create method that returns the interface. RegistryEntryWrapper reads straight
 * through to its entry, and RefreshEntry swaps that entry so every property reflects new data
 * without a new wrapper. SyncEventEntryWrapper reuses the registry members but takes its path,
 * name and local existence from the sync event and the file system.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Search;
using TorneTor.Utils.SyncEvents;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TorneTor.Utils.Entry;

public class RegistryEntryWrapper : IEntryWrapper
{
    /// <summary>
    /// Not readonly because RefreshEntry replaces it.
    /// </summary>
    private RegistryEntry _registryEntry;

    public string UserId => _registryEntry.UserId;

    public string BackendId => _registryEntry.BackendId;

    public virtual string FilePath => _registryEntry.FilePath;
    public virtual string FileName => _registryEntry.DisplayName;
    public int Version => (int) _registryEntry.Version;
    public IReadOnlyList<string> Collections => new[]{_registryEntry.CollectionId};
    /// <summary>
    /// Null rather than empty, so callers must null-check before enumerating.
    /// </summary>
    public IReadOnlyList<string> Folders => null;
    public string Id => _registryEntry.Id;
    /// <summary>
    /// The property pattern yields false when the entry is null, where the other members would
    /// throw.
    /// </summary>
    public virtual bool ExistsLocally => _registryEntry is { ExistsInFileSystem: true };
    public IReadOnlyList<string> AllPaths => new[]{FilePath};
    /// <summary>
    /// Converted to local time and formatted for the current culture, so the text differs between
    /// machines.
    /// </summary>
    public string VersionDateString => _registryEntry.LastModified.ToLocalTime().ToString(CultureInfo.CurrentCulture);
    /// <summary>
    /// Any FileType other than the zero value counts as a folder.
    /// </summary>
    public bool IsFolder => _registryEntry.FileType != 0;
    public RegistryType FileType => _registryEntry.FileType;
    public bool NotInCollection => false;

    public RegistryEntry RegistryEntry => _registryEntry;

    /// <summary>
    /// Protected so the sync-event subclass can pass its entry; other code goes through Create.
    /// </summary>
    protected RegistryEntryWrapper(RegistryEntry registryEntry)
    {
        _registryEntry = registryEntry;
    }

    public static IEntryWrapper Create(RegistryEntry registryEntry)
    {
        return new RegistryEntryWrapper(registryEntry);
    }

    public void RefreshEntry(RegistryEntry registryEntry)
    {
        _registryEntry = registryEntry;
    }
}

public class SearchResultEntryWrapper : IEntryWrapper
{
    private readonly EntrySearchResult _searchResult;

    public string UserId { get; }

    /// <summary>
    /// BackendId and Id both come from the same search-result Id.
    /// </summary>
    public string BackendId => _searchResult.Id;
    /// <summary>
    /// Uses only the first of possibly several paths; null when Paths is null or empty.
    /// </summary>
    public string FilePath => _searchResult.Paths?.FirstOrDefault();

    public string FileName => _searchResult.Name;

    public int Version => (int)_searchResult.Version;
    public string VersionDateString => _searchResult.VersionDateString;
    public IReadOnlyList<string> Collections => _searchResult.Collections;
    public IReadOnlyList<string> Folders => _searchResult.Folders;
    public string Id => _searchResult.Id;
    public IReadOnlyList<string> AllPaths => _searchResult.Paths;
    public bool IsFolder => _searchResult.FileType != 0;
    public bool ExistsLocally => _searchResult.ExistsLocally;
    public RegistryType FileType => _searchResult.FileType;

    private SearchResultEntryWrapper(string userId, EntrySearchResult searchResult)
    {
        UserId = userId;
        _searchResult = searchResult;
    }

    public static IEntryWrapper Create(in string userId, in EntrySearchResult searchResult)
    {
        return new SearchResultEntryWrapper(userId, searchResult);
    }
}

public class SyncEventEntryWrapper : RegistryEntryWrapper
{
    private readonly SyncEvent _syncEvent;

    public SyncEvent SyncEvent => _syncEvent;

    public override string FilePath => _syncEvent.FilePath;

    /// <summary>
    /// Derived from the sync event's path, so it can differ from the registry entry's display name
    /// used by the base class.
    /// </summary>
    public override string FileName => Path.GetFileName(_syncEvent.FilePath);

    /// <summary>
    /// Checks the disk on every read instead of using the stored registry flag; either an existing
    /// file or an existing directory counts.
    /// </summary>
    public override bool ExistsLocally
    {
        get
        {
            var path = DataPathUtils.EnsureIsAbsolutePath(FilePath);
            return File.Exists(path) || Directory.Exists(path);
        }
    }

    /// <summary>
    /// Dereferences syncEvent before the body runs, so a null event throws here; members that are
    /// not overridden come from the event's registry entry.
    /// </summary>
    private SyncEventEntryWrapper(SyncEvent syncEvent) : base(syncEvent.RegistryEntry)
    {
        _syncEvent = syncEvent;
    }

    public static IEntryWrapper Create(in SyncEvent syncEvent)
    {
        return new SyncEventEntryWrapper(syncEvent);
    }
}
