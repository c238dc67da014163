/*
 * Tracks two markers by registry id, hydrating and implicitly pinning, each with add, check and
 * remove calls.
 */
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource;

public interface IPlaceholderInfoStoreResource
{
    void AddHydrating(string registryId);
    bool IsHydrating(string registryId);
    /// <summary>
    /// Overload that takes the entry itself instead of its id.
    /// </summary>
    bool IsHydrating(RegistryEntry entry);
    void RemoveHydrating(string registryId);

    void AddImplicitlyPinning(string registryId);
    bool IsImplicitlyPinning(string registryId);
    void RemoveImplicitlyPinning(string registryId);
}
