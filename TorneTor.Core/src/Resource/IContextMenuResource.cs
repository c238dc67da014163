/*
 * Declares context menu handling keyed by ContextMenuActionType. Action types are registered, then
 * queried for availability, enabled state and tooltip text, and then performed. Performing accepts
 * no target, paths, or a RegistryEntry or IEntryWrapper either singly or as an array. Availability
 * has the same forms except paths, which GetActionStateForPathsAsync handles instead. The
 * interface is IDisposable, so its owner must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Shell.ContextMenu;
using TorneTor.Utils.Entry;

namespace TorneTor.Resource;

public interface IContextMenuResource : IDisposable
{
    /// <summary>
    ///     Does check, if the one or multiple paths are valid for the specific action.
    /// </summary>
    Task<ContextMenuActionState> GetActionStateForPathsAsync(ContextMenuActionType actionType, IEnumerable<string> paths, CancellationToken cToken);

    Task<bool> IsActionAvailableAsync(ContextMenuActionType actionType, CancellationToken cToken);
    Task<bool> IsActionAvailableAsync(ContextMenuActionType actionType, RegistryEntry[] registryEntries, CancellationToken cToken);
    Task<bool> IsActionAvailableAsync(ContextMenuActionType actionType, RegistryEntry registryEntry, CancellationToken cToken);

    /// <summary>
    ///     Does return if the the single or multiple(in the case the array has several defined in ContextMenuActionType)
    ///     entries are valid for the specific action.
    /// </summary>
    Task<bool> IsActionAvailableAsync(ContextMenuActionType actionType, IEntryWrapper[] entries, CancellationToken cToken);

    Task<bool> IsActionAvailableAsync(ContextMenuActionType actionType, IEntryWrapper entry, CancellationToken cToken);

    /// <summary>
    /// Enabled state has only the form without targets.
    /// </summary>
    Task<bool> IsActionEnabledAsync(ContextMenuActionType actionType, CancellationToken cToken);

    Task<bool> PerformActionAsync(ContextMenuActionType actionType, CancellationToken cToken);
    Task<bool> PerformActionAsync(ContextMenuActionType actionType, IEnumerable<string> paths, CancellationToken cToken);
    Task<bool> PerformActionAsync(ContextMenuActionType actionType, RegistryEntry[] registryEntries, CancellationToken cToken);
    Task<bool> PerformActionAsync(ContextMenuActionType actionType, IEntryWrapper[] entries, CancellationToken cToken);
    Task<bool> PerformActionAsync(ContextMenuActionType actionType, RegistryEntry registryEntry, CancellationToken cToken);
    Task<bool> PerformActionAsync(ContextMenuActionType actionType, IEntryWrapper entry, CancellationToken cToken);

    /// <summary>
    /// Synchronous lookup returning the AContextMenuAction for an action type.
    /// </summary>
    AContextMenuAction GetActionForType(ContextMenuActionType actionType);

    Task<string> GetActionTooltipTextAsync(ContextMenuActionType actionType, CancellationToken cToken);

    /// <summary>
    /// Takes a flag; true disables caching.
    /// </summary>
    void SetCacheDisabled(bool isCacheDisabled);
    /// <summary>
    /// Generic over AContextMenuAction subclasses, so registration passes a type parameter rather
    /// than an instance.
    /// </summary>
    void RegisterAction<T>() where T : AContextMenuAction;
}
