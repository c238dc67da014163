/*
 * Loads a location tree for a location picker and keeps its loading, error and selection state
 * ready for binding. LoadAsync stores the settings and stops with an offline error if the backend
 * is unreachable. Otherwise it subscribes to connectivity changes and asks the item factory for
 * the top-level items, either for one user or for all tenants. SetError is the one place that
 * updates the error text, HasError, tree visibility and the error event, and both load failures
 * and connectivity changes go through it. LoadAsync must run before IsMultiSelect, HasChanges or
 * GetMultiSelectState, since they read the stored settings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using TorneTor.Resource.Location;
using TorneTor.Utils;
using TorneTor.Localization.Features.UI.LocationBrowser;
using TorneTor.Localization;

namespace TorneTor.Tray.Controls;

public partial class LocationBrowserViewModel : ObservableObject, ILocationBrowserViewModel, IDisposable
{
    /// <summary>
    /// Raised only in single-select mode, right after SelectedTarget is set.
    /// </summary>
    public event Action<ILocationBrowserItemViewModel> OnSingleSelectionChanged;

    /// <summary>
    /// Raised on every SetError call with the new HasError value, including when an error is
    /// cleared.
    /// </summary>
    public event Action<bool> OnErrorStateChanged;

    private readonly ILog _logger = LogManager.GetLogger(typeof(LocationBrowserViewModel));

    [ObservableProperty]
    private ObservableCollection<LocationBrowserItemViewModel> _topLevelItems = new ObservableCollection<LocationBrowserItemViewModel>();

    [ObservableProperty]
    private ILocationBrowserItemViewModel _selectedTarget;

    [ObservableProperty]
    private bool _isTreeViewVisible = true;

    /// <summary>
    /// Set only after items arrive, so SetError keeps the tree hidden when connectivity returns
    /// before any successful load.
    /// </summary>
    public bool IsLoaded { get; private set; }

    [ObservableProperty]
    private bool _isLoading = false;

    [ObservableProperty]
    private LocationBrowserMode _mode = LocationBrowserMode.SINGLE_SELECT;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string _searchText = string.Empty;

    private readonly Service.IConnectivityTracker _connectivityTracker;
    private readonly ILocationBrowserItemFactory _itemFactory;

    private LocationBrowserSettings _settings;


    public bool IsMultiSelect => _settings.Mode == LocationBrowserMode.MULTI_SELECT;

    public bool HasTopLevel => TopLevelItems.Count > 0;

    public bool HasChanges
    {
        get
        {
            // Single-select mode has no pending state to save, so this answers false without
            // asking the items.
            if (!IsMultiSelect)
            {
                return false;
            }
            return TopLevelItems.Any(item => item.HasAnyChange());
        }
    }


    // Constructor
    public LocationBrowserViewModel(Service.IConnectivityTracker connectivityTracker, ILocationBrowserItemFactory itemFactory)
    {
        _connectivityTracker = connectivityTracker;
        _itemFactory = itemFactory;
    }

    // Public Methods
    public async Task LoadAsync(LocationBrowserSettings settings, CancellationToken cToken)
    {
        _settings = settings;
        Mode = _settings.Mode;
        if (!_connectivityTracker.IsConnectedToBackend)
        {
            _logger.Debug("Not fetching location tree. Not connected.");
            SetError(LocationBrowserMessages.Offline);
            return;
        }
        // Removing before adding stops repeated LoadAsync calls from subscribing the same handler
        // twice.
        _connectivityTracker.OnConnectivityChanged -= OnConnectivityChanged;
        _connectivityTracker.OnConnectivityChanged += OnConnectivityChanged;
        try
        {
            // The tree is hidden while loading. LoadItems shows it again on success, and on
            // failure SetError hides it unless an earlier load succeeded.
            IsTreeViewVisible = false;
            IsLoading = true;
            // Branch out to user specific or whole tenant endpoints
            if (_settings.SelectedUserId != null)
            {
                await LoadTopLevelForUserAsync(cToken);
            }
            else
            {
                await LoadAllTenantsAsync(cToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation sets no error. The finally block still clears IsLoading, and the tree
            // stays hidden.
            return;
        }
        catch (Exception ex) when (ExceptionUtils.IsConnectionError(ex))
        {
            _logger.Warn($"Failed to fetch available locations due to connectivity issues.");
            SetError(LocationBrowserMessages.Offline);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to fetch available locations", ex);
            SetError(Messages.UnexpectedError);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public IReadOnlyList<LocationStateChange> GetMultiSelectState()
    {
        // Null rather than an empty list marks single-select mode. In multi-select mode each
        // top-level item adds exactly one change entry.
        if (_settings.Mode != LocationBrowserMode.MULTI_SELECT)
        {
            return null;
        }
        var result = new List<LocationStateChange>();
        foreach (var item in TopLevelItems)
        {
            result.Add(item.ToChange());
        }
        return result;
    }

    // Load Methods
    private async Task LoadTopLevelForUserAsync(CancellationToken cToken)
    {
        var items = await _itemFactory.LoadTopLevelForUserAsync(_settings.SelectedUserId, _settings, cToken);
        LoadItems(items);
    }

    private async Task LoadAllTenantsAsync(CancellationToken cToken)
    {
        var items = await _itemFactory.LoadAllTenantsAsync(_settings, cToken);
        LoadItems(items);
    }

    private void LoadItems(IEnumerable<LocationBrowserItemViewModel> items)
    {
        // Assigning a new collection raises a change notification for TopLevelItems. Items appear
        // sorted by name.
        TopLevelItems = new ObservableCollection<LocationBrowserItemViewModel>(items.OrderBy(o => o.Name));
        IsTreeViewVisible = true;
        IsLoaded = true;
        // Clears an error left by an earlier failed load or an offline notice.
        if (HasError)
        {
            SetError(null);
        }
    }

    // Error Methods
    private void SetError(string errorMessage)
    {
        ErrorMessage = errorMessage;
        HasError = !string.IsNullOrEmpty(errorMessage);
        // Example: clearing the error after a successful load gives true, while an offline error
        // before any load gives false because IsLoaded is still false.
        IsTreeViewVisible = IsLoaded && string.IsNullOrEmpty(errorMessage);
        OnErrorStateChanged?.Invoke(HasError);
    }

    // Connectivity
    private Task OnConnectivityChanged(bool isConnected, CancellationToken cToken)
    {
        // Restored connectivity only clears the error and does not reload, so the tree reappears
        // only if items were loaded earlier.
        SetError(isConnected ? null : LocationBrowserMessages.Offline);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void OnSelectedItemChanged(LocationBrowserItemViewModel selectedItem)
    {
        // Multi-select ignores tree selection; its state is read through GetMultiSelectState
        // instead.
        if (Mode != LocationBrowserMode.SINGLE_SELECT)
        {
            return;
        }
        SelectedTarget = selectedItem;
        OnSingleSelectionChanged?.Invoke(selectedItem);
    }

    partial void OnSearchTextChanged(string value)
    {
        // Empty text removes filtering from every top-level item; any other text is applied as a
        // filter to each of them.
        if (string.IsNullOrEmpty(value))
        {
            foreach (var item in TopLevelItems)
            {
                item.ClearFilter();
            }
        }
        else
        {
            foreach (var item in TopLevelItems)
            {
                item.ApplyFilter(value);
            }
        }
    }

    /// <summary>
    /// Disposes only the current top-level items.
    /// </summary>
    public void Dispose()
    {
        foreach (var item in TopLevelItems)
        {
            item.Dispose();
        }
    }
}
