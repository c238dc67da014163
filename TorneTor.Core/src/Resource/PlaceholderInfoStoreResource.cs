/*
 * Keeps two thread-safe sets of registry ids, one for placeholders being hydrated and one for
 * placeholders implicitly pinning. Each set is a concurrent dictionary whose byte values are
 * unused.
 */
using System.Collections.Concurrent;
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource;

internal class PlaceholderInfoStoreResource : IPlaceholderInfoStoreResource
{
    private readonly ConcurrentDictionary<string, byte> _hydratingPlaceholderIdentities = new();
    private readonly ConcurrentDictionary<string, byte> _implicitlyPinningPlaceholderIdentities = new();

    public void AddHydrating(string registryId)
    {
        // Adding an id that is already present leaves the set unchanged without error, and so does
        // removing one that is absent.
        _hydratingPlaceholderIdentities.TryAdd(registryId, 0);
    }

    public void RemoveHydrating(string registryId)
    {
        _hydratingPlaceholderIdentities.TryRemove(registryId, out _);
    }

    public bool IsHydrating(string registryId)
    {
        return _hydratingPlaceholderIdentities.ContainsKey(registryId);
    }

    /// <summary>
    /// Runs the same check, keyed by the entry's Id.
    /// </summary>
    public bool IsHydrating(RegistryEntry entry)
    {
        return IsHydrating(entry.Id);
    }

    public void AddImplicitlyPinning(string registryId)
    {
        _implicitlyPinningPlaceholderIdentities.TryAdd(registryId, 0);
    }

    public bool IsImplicitlyPinning(string registryId)
    {
        return _implicitlyPinningPlaceholderIdentities.ContainsKey(registryId);
    }

    public void RemoveImplicitlyPinning(string registryId)
    {
        _implicitlyPinningPlaceholderIdentities.TryRemove(registryId, out _);
    }
}
