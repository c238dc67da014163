/*
 * Loads hidden locations from persistence and gives each id a three-way visibility state for a
 * multi-select control. Until LoadAsync finishes, both sets are empty, so every id reads as
 * visible.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Tray.Controls;

namespace TorneTor.Tray.Windows.Settings.Tabs;

public class LocationVisibilityLoader : IMultiSelectLoader
{
    private readonly IHiddenLocationPersistence _hiddenLocationPersistence;

    private ISet<string> _hiddenIds = new HashSet<string>();
    private ISet<string> _indeterminedIds = new HashSet<string>();

    public LocationVisibilityLoader(IHiddenLocationPersistence hiddenLocationPersistence)
    {
        _hiddenLocationPersistence = hiddenLocationPersistence;
    }

    public async Task LoadAsync(CancellationToken cToken)
    {
        var hiddenLocations = await _hiddenLocationPersistence.GetAllAsync(cToken);
        _hiddenIds = hiddenLocations.Select(o => o.BackendId).ToHashSet();
        // Each path segment of a hidden location is marked partly hidden. For example, "/a/b"
        // yields "a" and "b", and the empty segment before the leading slash is dropped.
        _indeterminedIds = hiddenLocations
            .SelectMany(o => o.Path.Split("/"))
            .Where(o => !string.IsNullOrEmpty(o))
            .Distinct()
            .ToHashSet();
    }

    public bool? GetState(string id)
    {
        // The hidden check runs first, so an id that is both hidden and inside another hidden path
        // returns false, not null.
        if (_hiddenIds.Contains(id))
            return false;
        if (_indeterminedIds.Contains(id))
            return null;
        return true;
    }
}
