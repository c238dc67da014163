/*
 * Holds a location browser's mode, selected user and backend restriction, with factory methods for
 * single-select use and for multi-select use seeded by a loader.
 */
namespace TorneTor.Tray.Controls;

public record struct LocationBrowserSettings(
    LocationBrowserMode Mode,
    string? SelectedUserId,
    string? RestrictedBackendId
    )
{
    /// <summary>
    /// Stays null except when built through MultiSelectAllTenants, since the private init accessor
    /// keeps outside code from setting it.
    /// </summary>
    public IMultiSelectLoader? InitialStateLoader { get; private init; } = null;

    public static LocationBrowserSettings SingleSelect(string userId, string? restrictedBackendId = null) =>
        new(LocationBrowserMode.SINGLE_SELECT, userId, restrictedBackendId);

    /// <summary>
    /// Leaves the user and backend restriction null.
    /// </summary>
    public static LocationBrowserSettings MultiSelectAllTenants(IMultiSelectLoader selectionStateLoader) =>
        new(LocationBrowserMode.MULTI_SELECT, null!, null!) { InitialStateLoader = selectionStateLoader };
}
