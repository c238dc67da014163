/*
 * Drives a search window: it shows the window, loads the search tenants and saved settings, runs
 * paged searches and fills result view models, and reacts to commands and messenger messages.
 * ShowAsync must run first, because setting IsActive registers the message handlers and
 * RunSearchAsync returns at once while the object is inactive. Each search goes from
 * GetSearchContext through PerformSearchAsync and UpdateResultsAsync to FillSearchResultsAsync,
 * and the result views are loaded only after input is re-enabled. All of these share the current
 * cancellation token source, which ClearSearchResults replaces before every search, along with
 * _lastSearch and Offset, which drive paging. The suppress flags stop selection changes made in
 * code from firing the change commands. Dispose deactivates the object, unsubscribes from
 * connectivity changes and clears the lists.
 */
using System.ComponentModel;
using System.Windows.Input;
using TorneTor.Localization.Features.UI.Search;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.User;
using TorneTor.Resource.Search;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Utils;
using TorneTor.Tray.Windows.Search.Controls;
using TorneTor.Tray.Windows.Search.Controls.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Ninject.Syntax;
using log4net;
using System.Collections.ObjectModel;
using TorneTor.Service;
using TorneTor.Model.Document;
using TorneTor.Tray.Extensions;
using TorneTor.Resource.Settings;
using TorneTor.Tray.ViewEventReceivers;
using TorneTor.Utils;
using TorneTor.Tray.ViewModelBehavior;
using TorneTor.Utils.Entry;

namespace TorneTor.Tray.Windows.Search;

public partial class SearchWindowViewModel : ObservableRecipient,
    ISearchWindowViewModel,
    IShowableViewBehavior, IFocusViewBehavior, ICloseableViewBehavior, IForegroundViewBehavior,
    IViewClosingEventReceiver, 
    IRecipient<CloseSearchWindow>,
    IRecipient<SearchWindowRefreshResults>,
    IRecipient<TenantSelectionChanged>
{
    private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(SearchWindowViewModel));

    /// <summary>
    /// Number of results asked for per page and the step Offset moves by, so the third page starts
    /// at Offset 100.
    /// </summary>
    public const int PAGE_SIZE = 50;

    private readonly ITenantPersistence _tenantPersistence;
    private readonly IUserPersistence _userPersistence;
    private readonly IResolutionRoot _resolutionRoot;
    private readonly ISearchResource _searchResource;
    private readonly IWPFUtils _wpfUtils;
    private readonly IConnectivityTracker _connectivityTracker;

    private readonly ISettingsResource _settingsResource;

    /// <summary>
    /// Context of the most recent run. A new context that differs from it resets Offset, the paging
    /// methods pass it back in unchanged, and the Enter command compares its Query with the box. It
    /// is null after the clear button.
    /// </summary>
    private SearchContext? _lastSearch;
    
    [ObservableProperty]
    private string _searchText;
    [ObservableProperty]
    private bool _hasNextPage;
    [ObservableProperty]
    private bool _hasPrevPage;
    [ObservableProperty]
    private bool _canChangeSearchMode = true;
    [ObservableProperty]
    private bool _isOffline;
    /// <summary>
    /// False while a search is running, which disables input; IsNotEnabled is raised alongside it
    /// for bindings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotEnabled))]
    private bool _isEnabled;
    [ObservableProperty]
    private string _resultViewCounterText;
    [ObservableProperty]
    private SearchOrderViewModel _selectedSearchOrderItem;
    /// <summary>
    /// Pagination is shown only in DOCUMENTS mode, so a mode change also raises
    /// IsPaginationControlVisible.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPaginationControlVisible))]
    private SearchModeViewModel _selectedSearchModeItem;
    [ObservableProperty]
    private int _currentSearchCaretIndex;
    [ObservableProperty]
    private bool _searchHasFocus;

    /// <summary>
    /// Set while code rebuilds or selects sort orders or modes, so OnSortOrderChanged and
    /// OnSearchModeChanged return without starting a search.
    /// </summary>
    private bool _suppressSearchOrderChangeCallback;
    private bool _suppressSearchModeChangeCallback;

    /// <summary>
    /// Replaced by ClearSearchResults before each search, so the token a run takes belongs only to
    /// that run.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource = new();

    public ObservableCollection<ISearchResultViewModel> SearchResults { get; } = [];
    public ObservableCollection<SearchOrderViewModel> SearchOrders { get; } = [];
    public ObservableCollection<SearchModeViewModel> SearchModes { get; } = [];
    /// <summary>
    /// Zero-based index of the first result on the current page.
    /// </summary>
    public int Offset { get; private set; }

    public event Action RequestFocus;
    public event Action RequestShow;
    public event Action RequestClose;
    public event Action RequestForegroundWindow;

    public bool IsPaginationControlVisible => SelectedSearchModeItem?.Mode == SearchMode.DOCUMENTS;

    public bool IsNotEnabled => !IsEnabled;

    public ITenantBubbleViewModel TenantBubbleViewModel { get; }
    public IContextBubbleViewModel ContextBubbleViewModel { get; }

    public SearchWindowViewModel(ITenantPersistence tenantPersistence, IUserPersistence userPersistence, IResolutionRoot resolutionRoot,
                                 ISearchResource searchResource,
                                 ITenantBubbleViewModel tenantBubbleViewModel, IContextBubbleViewModel contextBubbleViewModel,
                                 IWPFUtils wpfUtils, IConnectivityTracker connectivityTracker, ISettingsResource settingsResource)
    {
        _searchResource = searchResource;
        _tenantPersistence = tenantPersistence;
        _userPersistence = userPersistence;
        _resolutionRoot = resolutionRoot;
        _wpfUtils = wpfUtils;
        _connectivityTracker = connectivityTracker;
        _settingsResource = settingsResource;
        TenantBubbleViewModel = tenantBubbleViewModel;
        ContextBubbleViewModel = contextBubbleViewModel;
    }

    /* -- Start and shutdown of search -- */

    public async Task ShowAsync() // Specified show as search shouldn't perform a search directly upon the initial displaying
    {
        // A fresh source gives tenant loading a token that Dispose or a later clear can retire.
        _cancellationTokenSource = new CancellationTokenSource();

        var searchTenants = await GetSearchTenantsAsync(_cancellationTokenSource.Token);
        TenantBubbleViewModel.LoadTenants(searchTenants);

        // Restores the tenant that SaveSettings stored when the user last changed it.
        if (_settingsResource.SearchSelectedTenant != null)
        {
            TenantBubbleViewModel.SelectTenant(_settingsResource.SearchSelectedTenant);
        }

        IsEnabled = true;
        HasNextPage = false;
        HasPrevPage = false;
        // Only the initial state is read here; later changes arrive through OnConnectivityChanged.
        IsOffline = !_connectivityTracker.IsConnectedToBackend;

        _connectivityTracker.OnConnectivityChanged += OnConnectivityChanged;

        ResultViewCounterText = SearchWindowMessages.NoResults;

        // Modes go first because GetSortOrders reads SelectedSearchModeItem. Once DOCUMENTS is
        // selected, all five orders are listed rather than only the two name orders.
        UpdateSearchModes();
        UpdateSortOrders();

        // Registers the IRecipient handlers with the messenger and lets RunSearchAsync proceed.
        IsActive = true;
        RequestShow?.Invoke();
        SearchHasFocus = true;
    }

    public async Task ShowAsync(RegistryEntry scope, string searchTerm = null)
    {
        // The scope is loaded before the regular show so that the tenant and mode values set after
        // it can override the defaults.
        ContextBubbleViewModel.Load(scope);

        await ShowAsync();   // Initiate regular show first, then continue below to overwrite related values

        UpdateSearchModeAvailability();
        TenantBubbleViewModel.UpdateOnScopeChange(scope);
        UpdateSearchTerm(searchTerm);

        // A blank term only opens the window; no empty search is run.
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            await RunSearchAsync();
        }

        RequestForegroundWindow?.Invoke();
        SearchHasFocus = true;
    }

    /// <summary>
    /// Used when the window is already open. It searches again only when the context scope, the
    /// tenant or the supplied term actually changed.
    /// </summary>
    public async Task UpdateScopeAsync(RegistryEntry scope, string searchTerm = null)
    {
        bool contextChanged = ContextBubbleViewModel.UpdateScope(scope);
        bool tenantChanged = TenantBubbleViewModel.UpdateOnScopeChange(scope);

        // Captured before UpdateSearchTerm overwrites SearchText, so the change check compares
        // against the old text.
        string existingSearchTerm = SearchText;
        UpdateSearchTerm(searchTerm);

        RequestForegroundWindow?.Invoke();
        SearchHasFocus = true;
        UpdateSearchModeAvailability();

        if (contextChanged || tenantChanged || HasSearchTermChanged(existingSearchTerm, searchTerm))
        {
            // The Receive handler for this message in this class replies with RunSearchAsync.
            await WeakReferenceMessenger.Default.SendAsync<SearchWindowRefreshResults>();
        }
    }

    /// <summary>
    /// A null or blank term keeps the current text; otherwise the caret moves to the end of the new
    /// text.
    /// </summary>
    private void UpdateSearchTerm(string? searchTerm)
    {
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            return;
        }

        SearchText = searchTerm;
        CurrentSearchCaretIndex = SearchText.Length;
    }

    private bool HasSearchTermChanged(string existingSearchTerm, string? newSearchTerm)
    {
        // A null new term counts as unchanged. For example, existing "abc" and new "abc" gives
        // false, while a null existing text and new "x" gives true.
        return newSearchTerm != null && (existingSearchTerm == null || !existingSearchTerm.Equals(newSearchTerm));
    }

    public void Close()
    {
        RequestClose?.Invoke();
    }

    public void Dispose()
    {
        // Deactivating unregisters the message handlers and makes any later RunSearchAsync call
        // return immediately.
        IsActive = false;

        _connectivityTracker.OnConnectivityChanged -= OnConnectivityChanged;

        SearchOrders.Clear();
        SearchModes.Clear();

        ClearSearchResults();

        ContextBubbleViewModel?.Dispose();
        TenantBubbleViewModel?.Dispose();

        _cancellationTokenSource.CleanupSource();
    }

    /* -- Sorting -- */

    private void UpdateSortOrders()
    {
        // Rebuilds the list for the current mode and keeps a selection that is still set.
        // Otherwise it picks the saved order, falling back to the first entry (name A-Z) when the
        // saved value is -1 or is not in the list, for example a saved date order while in
        // LOCATIONS mode.
        RefreshSearchOrders();

        if (SelectedSearchOrderItem != null)
            return;

        if (_settingsResource.SearchSelectedSearchOrder != -1)
        {
            SetSelectedSearchOrder(SearchOrders.FirstOrDefault(o => (int) o.Order == _settingsResource.SearchSelectedSearchOrder) ?? SearchOrders[0]);
        }
        else
        {
            SetSelectedSearchOrder(SearchOrders[0]);
        }
    }

    private void RefreshSearchOrders()
    {
        // Clearing and refilling the bound collection can change the selection in the view, so
        // change callbacks are muted meanwhile.
        _suppressSearchOrderChangeCallback = true;
        try
        {
            SearchOrders.Clear();
            foreach (var order in GetSortOrders())
                SearchOrders.Add(order);
        }
        finally
        {
            _suppressSearchOrderChangeCallback = false;
        }
    }

    /// <summary>
    /// Both name orders are always offered; the date and relevance orders exist only in DOCUMENTS
    /// mode.
    /// </summary>
    private IEnumerable<SearchOrderViewModel> GetSortOrders()
    {
        yield return new SearchOrderViewModel { Label = SearchWindowMessages.NameAZ, Order = SearchOrder.NAME_ASC };
        yield return new SearchOrderViewModel { Label = SearchWindowMessages.NameZA, Order = SearchOrder.NAME_DESC };

        if (SelectedSearchModeItem?.Mode == SearchMode.DOCUMENTS)
        {
            yield return new SearchOrderViewModel { Label = SearchWindowMessages.DateNewFirst, Order = SearchOrder.VERSION_DATE_DESC };
            yield return new SearchOrderViewModel { Label = SearchWindowMessages.DateOldFirst, Order = SearchOrder.VERSION_DATE_ASC };
            yield return new SearchOrderViewModel { Label = SearchWindowMessages.Relevance, Order = SearchOrder.RELEVANCE };
        }
    }

    /* -- Mode -- */

    private void UpdateSearchModes()
    {
        RefreshSearchModes();

        if (SelectedSearchModeItem != null)
            return;

        SetSelectedSearchMode(SearchModes[0]);
    }

    private void RefreshSearchModes()
    {
        _suppressSearchModeChangeCallback = true;

        try
        {
            SearchModes.Clear();
            foreach (SearchModeViewModel mode in GetSearchModes())
                SearchModes.Add(mode);
        }
        finally
        {
            _suppressSearchModeChangeCallback = false;
        }
    }

    private static IEnumerable<SearchModeViewModel> GetSearchModes()
    {
        yield return new SearchModeViewModel { Label = SearchWindowMessages.Documents, Mode = SearchMode.DOCUMENTS };
        yield return new SearchModeViewModel { Label = SearchWindowMessages.Locations, Mode = SearchMode.LOCATIONS };
    }

    private void UpdateSearchModeAvailability()
    {
        // A context scope locks the mode selector and forces DOCUMENTS, the first entry from
        // GetSearchModes.
        CanChangeSearchMode = !ContextBubbleViewModel.HasScope;

        if (!CanChangeSearchMode)
        {
            SetSelectedSearchMode(SearchModes[0]);
        }
    }

    /* -- Tenant Retrieval -- */

    private async Task<IEnumerable<SearchTenant>> GetSearchTenantsAsync(CancellationToken cToken)
    {
        try
        {
            var tenants = await _tenantPersistence.LoadAllAsync(cToken);
            // Maps tenant ids to names so each user row can show its tenant's name; every user's
            // TenantId is looked up in this map.
            var tenantIdToName = tenants.ToDictionary(t => t.Id, t => t.Name);

            var users = await _userPersistence.LoadAllUsersAsync(cToken);

            // Select is deferred, so this projection runs when LoadTenants enumerates it rather
            // than inside this try block.
            return users.Select(u => new SearchTenant
            {
                TenantName = tenantIdToName[u.TenantId],
                UserId = u.Id
            });
        }
        catch (OperationCanceledException)
        {
            // A cancelled load yields an empty tenant list instead of failing the show.
            _logger.Debug("Loading tenant selection has been cancelled");
            return [];
        }
    }

    private string GetSelectedUserId()
    {
        return TenantBubbleViewModel.UserId;
    }

    /* -- Search Options -- */

    private SearchOrder GetSelectedSortOrder()
    {
        // Falls back to name A-Z while nothing is selected.
        return SelectedSearchOrderItem?.Order ?? SearchOrder.NAME_ASC;
    }

    private void SetSelectedSearchOrder(SearchOrderViewModel selectedItem)
    {
        // Muted so that choosing an order from code does not start a search through
        // OnSortOrderChanged.
        _suppressSearchOrderChangeCallback = true;

        try
        {
            SelectedSearchOrderItem = selectedItem;
        }
        finally
        {
            _suppressSearchOrderChangeCallback = false;
        }
    }

    private SearchMode GetSelectedSearchMode()
    {
        return SelectedSearchModeItem?.Mode ?? SearchMode.DOCUMENTS;
    }

    private void SetSelectedSearchMode(SearchModeViewModel selectedItem)
    {
        // Muted so that choosing a mode from code does not rebuild orders and search through
        // OnSearchModeChanged.
        _suppressSearchModeChangeCallback = true;

        try
        {
            SelectedSearchModeItem = selectedItem;
        }
        finally
        {
            _suppressSearchModeChangeCallback = false;
        }
    }

    /* -- Search -- */

    public async Task RunSearchAsync()
    {
        await RunSearchAsync(GetSearchContext());
    }

    private async Task RunSearchAsync(SearchContext? search)
    {
        // An inactive window, before ShowAsync or after Dispose, never searches.
        if (!IsActive)
            return;

        // The paging methods pass _lastSearch itself, so it compares equal and the Offset they
        // just set is kept; a different context starts again at the first page.
        if (search != _lastSearch)
        {
            Offset = 0;
        }

        _lastSearch = search;

        // Stays null if the try block ends before the token is taken, in which case result views
        // are not loaded.
        CancellationToken? cToken = null;

        IsEnabled = false;

        try
        {
            UpdateSearchModeAvailability();

            // Replaces the token source before the token is read below, so an earlier run still
            // awaiting is cut off and this run's token is fresh.
            ClearSearchResults();

            cToken = _cancellationTokenSource.Token;

            ResultViewCounterText = SearchWindowMessages.SearchInProgress;

            var results = await PerformSearchAsync(search, cToken.Value);

            await UpdateResultsAsync(results, cToken.Value);
        }
        catch (OperationCanceledException) { }
        finally
        {
            IsEnabled = true;
            
            RequestFocus?.Invoke();
        }

        // Load the views in a separate top-level catch, as this process shouldn't block the set of IsEnabled != true above, as files could be opened via double click etc when search is still not finished
        if (cToken.HasValue)
        {
            // Runs after the finally block, so results are already clickable while their views
            // load.
            await LoadResultViews(cToken.Value);
        }
    }

    private Task<EntrySearchResults> PerformSearchAsync(SearchContext context, CancellationToken cToken)
    {
        // Because the query is trimmed in GetSearchContext, a whitespace-only query also returns a
        // default result without calling the search resource.
        if (string.IsNullOrEmpty(context.Query) || string.IsNullOrEmpty(context.UserId))    // empty search is disabled
            return Task.FromResult(default(EntrySearchResults));

        // Offset and PAGE_SIZE select the page; the scope is read from the context bubble at this
        // moment.
        var param = new SearchParams(context.UserId, context.Query, ContextBubbleViewModel.GetScope(), Offset, PAGE_SIZE, context.Order, context.Mode);

        return _searchResource.SearchAsync(param, cToken);
    }

    private async Task UpdateResultsAsync(EntrySearchResults results, CancellationToken cToken)
    {
        // Failed, empty or zero-hit searches keep the paging flags false that ClearSearchResults
        // set.
        if (!results.Succeeded || results.Entries == null || results.Hits == 0)
        {
            ResultViewCounterText = SearchWindowMessages.NoResults;
            return;
        }

        await FillSearchResultsAsync(results, cToken);

        // With Offset 50, 50 entries and 120 hits this shows 51 to 100 of 120, and both next and
        // previous are enabled. The next page at Offset 100 with 20 entries ends at 120 and
        // disables next.
        int endPage = Offset + results.Entries.Count;
        ResultViewCounterText = string.Format(SearchWindowMessages.ShowingResultsNToNOfN, Offset + 1, endPage, results.Hits);

        HasNextPage = endPage < results.Hits;
        HasPrevPage = Offset > 0;
    }

    private async Task FillSearchResultsAsync(EntrySearchResults results, CancellationToken cToken)
    {
        // One view model is resolved per entry and loaded in result order; a cancelled token ends
        // the loop with OperationCanceledException, which RunSearchAsync catches.
        foreach (var document in results.Entries)
        {
            ISearchResultViewModel resultViewModel = _resolutionRoot.SafeGet<ISearchResultViewModel>();

            await resultViewModel.LoadPropertiesAsync(SearchResultEntryWrapper.Create(GetSelectedUserId(), document), cToken);
            SearchResults.Add(resultViewModel); // Add prior to LoadViewAsync to ensure correct ordering in the view
        }
    }

    private async Task LoadResultViews(CancellationToken cToken)
    {
        try
        {
            // Iterates over a snapshot because a new search can clear SearchResults while a view
            // is loading; the token check then stops the loop.
            foreach (var result in SearchResults.ToArray())
            {
                cToken.ThrowIfCancellationRequested();

                await result.LoadViewAsync();
            }
        }
        catch (OperationCanceledException) { }
    }

    private void ClearSearchResults()
    {
        // Retires the token first so running searches and view loads stop before their view models
        // are disposed.
        CancelOngoingOperation();

        foreach (ISearchResultViewModel item in SearchResults) // Values might be null due to constructor exceptions
        {
            item?.Dispose();
        }

        SearchResults.Clear();
        ResultViewCounterText = SearchWindowMessages.NoResults;

        HasNextPage = false;
        HasPrevPage = false;
    }

    private void CancelOngoingOperation()
    {
        _cancellationTokenSource.CleanupSource();
        // The next search gets a token that has not been cancelled.
        _cancellationTokenSource = new CancellationTokenSource();
    }

    private SearchContext GetSearchContext()
    {
        return new SearchContext
        {
            Order = GetSelectedSortOrder(),
            Mode = GetSelectedSearchMode(),
            UserId = ContextBubbleViewModel.HasScope ? ContextBubbleViewModel.UserId : GetSelectedUserId(),
            Query = SearchText?.Trim(),
            Scope = ContextBubbleViewModel.GetScope()
        };
    }

    /* --- Pagination --- */

    private Task GetPrevResultsAsync()
    {
        if (!HasPrevPage)
        {
            return Task.CompletedTask;
        }

        // Clamped at zero, so Offset 50 goes back to 0 and never below it.
        Offset = Math.Max(0, Offset - PAGE_SIZE);

        // Reuses the last context so only the page changes and the query stays the same.
        return RunSearchAsync(_lastSearch);
    }

    private Task GetNextResultsAsync()
    {
        if (!HasNextPage)
        {
            return Task.CompletedTask;
        }

        // No upper clamp is needed because HasNextPage is true only when results remain beyond the
        // current page.
        Offset += PAGE_SIZE;

        return RunSearchAsync(_lastSearch);
    }

    /* --- Connectivity --- */
    private Task OnConnectivityChanged(bool isConnected, CancellationToken cToken)
    {
        // Only updates the offline indicator; no search is triggered.
        IsOffline = !isConnected;

        return Task.CompletedTask;
    }

    /* --- IViewClosingEventReceiver implementation --- */
    public void OnViewClosing(object sender, CancelEventArgs args)
    {
        // Settings are saved while the view closes, before Dispose clears the selections they are
        // read from.
        SaveSettings();
    }

    private void SaveSettings()
    {
        // -1 marks "nothing selected", which UpdateSortOrders checks when restoring.
        _settingsResource.SearchSelectedSearchOrder = SelectedSearchOrderItem != null
            ? (int)SelectedSearchOrderItem.Order
            : -1;

        // The tenant is stored only after an explicit user change, so a tenant chosen from a scope
        // is not saved.
        if (TenantBubbleViewModel.UserChangedTenant)
        {
            _settingsResource.SearchSelectedTenant = TenantBubbleViewModel.UserId;
        }
    }

    /* --- Commands (used in XAML) --- */

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ConfirmEnteredQueryAsync()
    {
        if (string.IsNullOrEmpty(SearchText))
            return Task.CompletedTask;

        // SearchText is compared untrimmed with the trimmed last query, so "abc " after a search
        // for "abc" runs the search again.
        if (SearchText != _lastSearch?.Query)
        {
            return RunSearchAsync();
        }

        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task OnClearButtonClickAsync()
    {
        SearchText = "";
        CurrentSearchCaretIndex = 0;
        SearchHasFocus = true;
        // Forgetting the last search makes the next Enter always search, even for the same text.
        _lastSearch = null;

        ClearSearchResults();  // Clear display and set for next call to perform a new search

        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task OnEscapeKeyPressedAsync(CancellationToken cToken)
    {
        if (Keyboard.FocusedElement == this)
        {
            return Task.CompletedTask;
        }

        // Moves keyboard focus off the focused control and asks the view to take focus back.
        _wpfUtils.UnFocusControl(Keyboard.FocusedElement);

        RequestFocus?.Invoke(); // Relay to View

        return Task.CompletedTask;
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task OnLeftKeyPressedAsync()
    {
        return GetPrevResultsAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task OnRightKeyPressed()
    {
        return GetNextResultsAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task OnNextButtonClick()
    {
        return GetNextResultsAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task OnPrevButtonClick()
    {
        return GetPrevResultsAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task OnSortOrderChanged()
    {
        // Selection changes made from code are ignored here.
        if (_suppressSearchOrderChangeCallback)
            return Task.CompletedTask;

        return RunSearchAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task OnSearchModeChanged()
    {
        if (_suppressSearchModeChangeCallback) // Dont resolve change from within updates
            return Task.CompletedTask;

        UpdateSortOrders(); // Update sort orders as these differ based on the active search mode
        return RunSearchAsync();
    }

    /* --- WeakReferenceMessenger --- */
    public void Receive(SearchWindowRefreshResults message)
    {
        // Replies with the search task itself so the sender gets a task that completes when the
        // search finishes.
        message.Reply(RunSearchAsync());
    }

    public void Receive(TenantSelectionChanged message)
    {
        // A tenant change drops the context scope, so GetSearchContext then takes the user from
        // the tenant bubble.
        ContextBubbleViewModel.ClearScope();
        message.Reply(RunSearchAsync());
    }

    public void Receive(CloseSearchWindow message)
    {
        // Raises RequestClose so the view closes itself; Dispose is separate.
        Close();
    }
}
