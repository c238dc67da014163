/*
 * Carries one location's checked-state change with its identity, type, name and a tree of child
 * changes.
 */
using System.Collections.Generic;
using TorneTor.Model.Registry;

namespace TorneTor.Resource.Location
{
    public record struct LocationStateChange(
        string Id, 
        string UserId, 
        RegistryType Type, 
        bool? IsChecked,
        bool WasChanged, 
        IReadOnlyList<LocationStateChange> Children,
        string Name);
}
