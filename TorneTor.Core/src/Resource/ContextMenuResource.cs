/*
 * Maps context-menu action types to action classes that carry ContextMenuActionAttribute, asks the
 * Ninject resolution root for an action instance on each lookup, loads the selected items into it
 * as payload, and then asks whether it is available or runs it. Paths are turned into registry
 * entries through DataPathUtils and the registry persistence, with a short-lived memory cache in
 * between that SetCacheDisabled can switch off. Action types are split into two tables by the
 * class of their resolved instance, and GetActionForType looks in the plain table first. The
 * payload must be loaded before IsAvailableAsync or ExecuteAsync is called on the same instance,
 * which is why the overloads resolve, load and query in that order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Shell.ContextMenu;
using TorneTor.Service.Activity;
using TorneTor.Utils;
using TorneTor.Utils.Entry;
using Ninject;
using Ninject.Syntax;

namespace TorneTor.Resource;

public class ContextMenuResource : IContextMenuResource, IDisposable
{
    /// <summary>
    /// Registry entries looked up by path stay cached for 200 ms, so repeated state checks for the
    /// same selection within that window reuse one persistence load.
    /// </summary>
    private const int ENTRY_CACHE_EXPIRATION_MS = 200;
    /// <summary>
    /// Action types whose resolved instance is not an AMultiEntryContextMenuAction;
    /// GetActionForType checks this table first.
    /// </summary>
    private readonly Dictionary<ContextMenuActionType, Type> _availableActions = new();
    /// <summary>
    /// Action types whose resolved instance is an AMultiEntryContextMenuAction.
    /// </summary>
    private readonly Dictionary<ContextMenuActionType, Type> _availableEntryActions = new();
    private readonly IActivityService _activityService;
    private readonly IResolutionRoot _resolutionRoot;
    private readonly IRegistryPersistence _registryPersistence;
    /// <summary>
    /// Keyed by the internal relative path from DataPathUtils, and holds only RegistryEntry values.
    /// </summary>
    private readonly MemoryCache _entryCache = new("ShellCommunicationService");

    /// <summary>
    /// When true, GetRegistryEntryForPathAsync neither reads nor writes the cache, and entries
    /// already cached are left to expire.
    /// </summary>
    private bool _disableCache;

    [Inject]
    public ContextMenuResource(
        IActivityService activityService,
        IResolutionRoot resolutionRoot,
        IRegistryPersistence registryPersistence)
    {
        _activityService = activityService;
        _resolutionRoot = resolutionRoot;
        _registryPersistence = registryPersistence;

        // Registration runs during construction, so the resolution root must already be able to
        // build every attributed action type, and a duplicate ActionType in the scanned assembly
        // throws InvalidOperationException here.
        LoadActionsFromAssembly();
    }

    private void LoadActionsFromAssembly()
    {
        // Scans only the assembly that declares ContextMenuActionAttribute; action classes in
        // other assemblies have to be added with RegisterAction<T>.
        foreach (Type type in typeof(ContextMenuActionAttribute).Assembly.GetTypes())
        {
            ContextMenuActionAttribute? customAttribute =
                type.GetCustomAttribute<ContextMenuActionAttribute>();
            if (customAttribute != null)
            {
                RegisterAction(customAttribute.ActionType, type);
            }
        }
    }

    /// <summary>
    /// Returns NOT_AVAILABLE when the selection does not fit or the action's own check fails,
    /// IN_PROGRESS when the action would be available but an operation is running or the client is
    /// offline, and AVAILABLE otherwise. For example, a SINGLE action given two paths yields
    /// NOT_AVAILABLE without touching the registry.
    /// </summary>
    public async Task<ContextMenuActionState> GetActionStateForPathsAsync(ContextMenuActionType actionType,
        IEnumerable<string> paths, CancellationToken cToken)
    {
        // CmatModificationDetails skips action resolution, the path lookup and the activity check,
        // so it is reported AVAILABLE even while offline.
        if (IsAlwaysAvailableActionType(actionType))
        {
            return ContextMenuActionState.AVAILABLE;
        }

        AContextMenuAction action = GetActionForType(actionType);

        // A MenuActionType other than these three falls through without any availability check and
        // goes straight to the activity test.
        switch (action.Type)
        {
            // ACTION types ignore paths entirely, so paths may be null here.
            case MenuActionType.ACTION:
                if (!await action.IsAvailableAsync(cToken))
                {
                    return ContextMenuActionState.NOT_AVAILABLE;
                }

                break;

            case MenuActionType.SINGLE:
                ArgumentNullException.ThrowIfNull(paths);
                // Count() enumerates the sequence once, and First() below enumerates it again.
                if (paths.Count() != 1)
                {
                    return ContextMenuActionState.NOT_AVAILABLE;
                }

                // A path that cannot be mapped or that has no registry entry disables the action.
                RegistryEntry? singleEntry = await GetRegistryEntryForPathAsync(paths.First(), cToken);
                if (singleEntry == null)
                {
                    return ContextMenuActionState.NOT_AVAILABLE;
                }

                LoadEntryIntoActionIfPossible(action, singleEntry);

                if (!await action.IsAvailableAsync(cToken))
                {
                    return ContextMenuActionState.NOT_AVAILABLE;
                }

                break;

            case MenuActionType.MULTI:
                ArgumentNullException.ThrowIfNull(paths);
                if (!paths.Any())
                {
                    return ContextMenuActionState.NOT_AVAILABLE;
                }

                // Looks up every path and drops the unresolved ones, so three paths with only one
                // registered give entries.Length 1 and the action is still checked with that
                // single entry.
                RegistryEntry[] entries = (await paths
                    .SelectAsync(o => GetRegistryEntryForPathAsync(o, cToken))
                    .WhereAsync(o => o != null))
                    .ToArray();
                if (entries.Length == 0)
                {
                    return ContextMenuActionState.NOT_AVAILABLE;
                }

                LoadEntriesIntoActionIfPossible(action, entries);

                if (!await action.IsAvailableAsync(cToken))
                {
                    return ContextMenuActionState.NOT_AVAILABLE;
                }

                break;
        }

        // Checked only after the action reports itself available, so a busy or offline client
        // turns a usable item into IN_PROGRESS rather than NOT_AVAILABLE.
        if (_activityService.HasActiveOperation ||
            _activityService.ActivityStatus == ActivityStatus.OFFLINE)
        {
            return ContextMenuActionState.IN_PROGRESS;
        }

        return ContextMenuActionState.AVAILABLE;
    }

    /// <summary>
    /// Runs the action without loading any payload into the resolved instance.
    /// </summary>
    public Task<bool> PerformActionAsync(ContextMenuActionType actionType, CancellationToken cToken)
    {
        AContextMenuAction action = GetActionForType(actionType);
        return action.ExecuteAsync(cToken);
    }

    public async Task<bool> PerformActionAsync(ContextMenuActionType actionType, IEnumerable<string> paths,
        CancellationToken cToken)
    {
        // Paths with no registry entry are dropped before dispatch; if every path is dropped, an
        // empty array still reaches the action.
        ArgumentNullException.ThrowIfNull(paths);

        RegistryEntry[] registryEntries = (await paths
            .SelectAsync(o => GetRegistryEntryForPathAsync(o, cToken))
            .WhereAsync(o => o != null))
            .ToArray();

        return await PerformActionAsync(actionType, registryEntries, cToken);
    }

    public Task<bool> PerformActionAsync(ContextMenuActionType actionType, RegistryEntry[] registryEntries,
        CancellationToken cToken)
    {
        AContextMenuAction action = GetActionForType(actionType);
        // A SINGLE action given more than one entry returns false without running; an empty array
        // passes this check.
        if (action.Type == MenuActionType.SINGLE && registryEntries.Length > 1)
        {
            return Task.FromResult(false);
        }

        LoadEntriesIntoActionIfPossible(action, registryEntries);
        return action.ExecuteAsync(cToken);
    }

    public Task<bool> PerformActionAsync(ContextMenuActionType actionType, IEntryWrapper[] entries,
        CancellationToken cToken)
    {
        AContextMenuAction action = GetActionForType(actionType);
        if (action.Type == MenuActionType.SINGLE && entries.Length > 1)
        {
            return Task.FromResult(false);
        }

        LoadEntriesIntoActionIfPossible(action, entries);
        return action.ExecuteAsync(cToken);
    }

    /// <summary>
    /// With a single entry no SINGLE check is needed, and a multi-entry action receives it wrapped
    /// in a one-element array.
    /// </summary>
    public Task<bool> PerformActionAsync(ContextMenuActionType actionType, IEntryWrapper entry, CancellationToken cToken)
    {
        AContextMenuAction action = GetActionForType(actionType);
        LoadEntryIntoActionIfPossible(action, entry);

        return action.ExecuteAsync(cToken);
    }

    public Task<bool> PerformActionAsync(ContextMenuActionType actionType, RegistryEntry registryEntry,
        CancellationToken cToken)
    {
        AContextMenuAction action = GetActionForType(actionType);
        LoadEntryIntoActionIfPossible(action, registryEntry);

        return action.ExecuteAsync(cToken);
    }

    /// <summary>
    /// Asks the resolved action without loading any payload.
    /// </summary>
    public Task<bool> IsActionAvailableAsync(ContextMenuActionType actionType, CancellationToken cToken)
    {
        return GetActionForType(actionType).IsAvailableAsync(cToken);
    }

    public Task<bool> IsActionEnabledAsync(ContextMenuActionType actionType, CancellationToken cToken)
    {
        return GetActionForType(actionType).IsEnabledAsync(cToken);
    }

    public Task<bool> IsActionAvailableAsync(ContextMenuActionType actionType, IEntryWrapper entry,
        CancellationToken cToken)
    {
        AContextMenuAction action = GetActionForType(actionType);
        LoadEntryIntoActionIfPossible(action, entry);

        return action.IsAvailableAsync(cToken);
    }

    public Task<bool> IsActionAvailableAsync(ContextMenuActionType actionType, RegistryEntry registryEntry,
        CancellationToken cToken)
    {
        AContextMenuAction action = GetActionForType(actionType);
        LoadEntryIntoActionIfPossible(action, registryEntry);

        return action.IsAvailableAsync(cToken);
    }

    public Task<bool> IsActionAvailableAsync(ContextMenuActionType actionType, RegistryEntry[] registryEntries,
        CancellationToken cToken)
    {
        AContextMenuAction action = GetActionForType(actionType);
        if (action.Type == MenuActionType.SINGLE && registryEntries.Length > 1)
        {
            return Task.FromResult(false);
        }

        LoadEntriesIntoActionIfPossible(action, registryEntries);
        return action.IsAvailableAsync(cToken);
    }

    public Task<bool> IsActionAvailableAsync(ContextMenuActionType actionType, IEntryWrapper[] entries,
        CancellationToken cToken)
    {
        AContextMenuAction action = GetActionForType(actionType);
        if (action.Type == MenuActionType.SINGLE && entries.Length > 1)
        {
            return Task.FromResult(false);
        }

        LoadEntriesIntoActionIfPossible(action, entries);
        return action.IsAvailableAsync(cToken);
    }

    public Task<string> GetActionTooltipTextAsync(ContextMenuActionType actionType, CancellationToken cToken)
    {
        return GetActionForType(actionType).TooltipTextAsync(cToken);
    }

    public void SetCacheDisabled(bool isCacheDisabled)
    {
        _disableCache = isCacheDisabled;
    }

    /// <summary>
    /// Some actions can be performed even if the there is no registry entry
    /// available for the selected item. For such cases we need a list of
    /// action types to do this check.
    /// </summary>
    private static bool IsAlwaysAvailableActionType(ContextMenuActionType actionType)
    {
        return actionType == ContextMenuActionType.CmatModificationDetails;
    }

    /// <summary>
    /// Each call goes back to the resolution root, so callers keep the returned reference when they
    /// load a payload and then query or execute it.
    /// </summary>
    public AContextMenuAction GetActionForType(ContextMenuActionType actionType)
    {
        if (_availableActions.TryGetValue(actionType, out Type? actionRuntimeType))
            return (AContextMenuAction)_resolutionRoot.SafeGet(actionRuntimeType);

        if (_availableEntryActions.TryGetValue(actionType, out actionRuntimeType))
            return (AContextMenuAction)_resolutionRoot.SafeGet(actionRuntimeType);

        // Reached for a type that is registered in neither table.
        throw new ArgumentException($"Provided action type '{actionType}' is not supported", nameof(actionType));
    }

    /// <summary>
    /// Registers an action class from outside the scanned assembly; it must carry
    /// ContextMenuActionAttribute, and its ActionType must not already be registered.
    /// </summary>
    public void RegisterAction<T>() where T : AContextMenuAction
    {
        ContextMenuActionAttribute? customAttribute = typeof(T).GetCustomAttribute<ContextMenuActionAttribute>();
        if (customAttribute == null)
        {
            throw new InvalidOperationException("Missing ContextMenuActionAttribute on " + typeof(T).Name);
        }

        RegisterAction(customAttribute.ActionType, typeof(T));
    }

    private void RegisterAction(ContextMenuActionType type, Type actionType)
    {
        // Resolves one instance only to test its runtime class, which decides the table; only the
        // Type is stored, not the instance.
        if (_resolutionRoot.SafeGet(actionType) is AMultiEntryContextMenuAction)
        {
            if (!_availableEntryActions.TryAdd(type, actionType))
            {
                throw new InvalidOperationException($"Already registered action type {type}");
            }
        }
        else
        {
            if (!_availableActions.TryAdd(type, actionType))
            {
                throw new InvalidOperationException($"Already registered action type {type}");
            }
        }
    }

    /// <summary>
    /// Returns null for paths DataPathUtils cannot map and for paths with no persisted entry;
    /// misses are not cached, so an unknown path reaches persistence on every call.
    /// </summary>
    private async Task<RegistryEntry?> GetRegistryEntryForPathAsync(string path, CancellationToken cToken)
    {
        string? internalRelativePath = DataPathUtils.GetInternalRelativePath(path);
        if (internalRelativePath == null)
        {
            return null;
        }

        // The MemoryCache indexer gives null for a missing or expired key, which the type pattern
        // rejects.
        if (!_disableCache &&
            _entryCache[internalRelativePath] is RegistryEntry cachedEntry)
        {
            return cachedEntry;
        }

        RegistryEntry? entry = await _registryPersistence.LoadByFilePathAsync(internalRelativePath, cToken);
        if (entry == null)
        {
            return null;
        }

        if (!_disableCache)
        {
            // MemoryCache.Add leaves an existing key untouched, so when two concurrent lookups
            // both miss, the first stored entry stays.
            _entryCache.Add(new CacheItem(internalRelativePath, entry), new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(ENTRY_CACHE_EXPIRATION_MS),
            });
        }

        return entry;
    }

    /// <summary>
    /// Chooses the payload shape by the action's class, and the first matching case wins; an action
    /// matching none of the four classes gets no payload.
    /// </summary>
    private void LoadEntriesIntoActionIfPossible(AContextMenuAction action, RegistryEntry[]? entries)
    {
        if (entries == null)
        {
            return;
        }

        switch (action)
        {
            case AMultiRegistryEntryContextMenuAction multiRegistryEntryContextMenuAction:
                multiRegistryEntryContextMenuAction.LoadPayload(entries);
                break;
            case AMultiEntryContextMenuAction multiEntryContextMenuAction:
                multiEntryContextMenuAction.LoadPayload(
                    entries.Select(RegistryEntryWrapper.Create).ToArray());
                break;
            case ASingleRegistryEntryContextMenuAction singleRegistryEntryContextMenuAction:
                // Single-entry actions receive only the first entry, or null for an empty array.
                singleRegistryEntryContextMenuAction.LoadPayload(entries.FirstOrDefault());
                break;
            case ASingleEntryContextMenuAction singleEntryContextMenuAction:
                singleEntryContextMenuAction.LoadPayload(RegistryEntryWrapper.Create(entries.FirstOrDefault()));
                break;
        }
    }

    /// <summary>
    /// An IEntryWrapper array only fits the two generic entry action classes; other action classes
    /// receive nothing here.
    /// </summary>
    private void LoadEntriesIntoActionIfPossible(AContextMenuAction action, IEntryWrapper[]? entries)
    {
        if (entries == null)
        {
            return;
        }

        switch (action)
        {
            case AMultiEntryContextMenuAction aMultiEntryContextMenuAction:
                aMultiEntryContextMenuAction.LoadPayload(entries);
                break;
            case ASingleEntryContextMenuAction aSingleEntryContextMenuAction:
                aSingleEntryContextMenuAction.LoadPayload(entries.FirstOrDefault());
                break;
        }
    }

    private void LoadEntryIntoActionIfPossible(AContextMenuAction action, IEntryWrapper? entry)
    {
        if (entry == null)
        {
            return;
        }

        switch (action)
        {
            case AMultiEntryContextMenuAction aMultiEntryContextMenuAction:
                aMultiEntryContextMenuAction.LoadPayload(new[] { entry });
                break;
            case ASingleEntryContextMenuAction aSingleEntryContextMenuAction:
                aSingleEntryContextMenuAction.LoadPayload(entry);
                break;
        }
    }

    /// <summary>
    /// Wraps the entry with RegistryEntryWrapper.Create for actions that take IEntryWrapper
    /// payloads, and multi actions get it as a one-element array.
    /// </summary>
    private void LoadEntryIntoActionIfPossible(AContextMenuAction action, RegistryEntry? registryEntry)
    {
        if (registryEntry == null)
        {
            return;
        }

        switch (action)
        {
            case AMultiRegistryEntryContextMenuAction aMultiRegistryEntryContextMenuAction:
                aMultiRegistryEntryContextMenuAction.LoadPayload(new[] { registryEntry });
                break;
            case ASingleRegistryEntryContextMenuAction aSingleRegistryEntryContextMenuAction:
                aSingleRegistryEntryContextMenuAction.LoadPayload(registryEntry);
                break;
            case AMultiEntryContextMenuAction aMultiEntryContextMenuAction:
                aMultiEntryContextMenuAction.LoadPayload(new[] { RegistryEntryWrapper.Create(registryEntry) });
                break;
            case ASingleEntryContextMenuAction aSingleEntryContextMenuAction:
                aSingleEntryContextMenuAction.LoadPayload(RegistryEntryWrapper.Create(registryEntry));
                break;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// After disposal both type tables are empty, so GetActionForType throws ArgumentException for
    /// every type.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _entryCache.Dispose();
            _availableActions.Clear();
            _availableEntryActions.Clear();
        }
    }
}
