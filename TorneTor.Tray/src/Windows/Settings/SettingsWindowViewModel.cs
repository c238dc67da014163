/*
 * Turns a fixed list of five settings tab view models into one settings window: it loads every
 * tab, switches tabs to a no-user layout when no OAuth data is stored, then raises its Request
 * events so the bound view shows, raises and focuses itself. Apply validates every tab, saves them
 * in order and then closes or refreshes, depending on flags the tabs set. ShowAsync must run
 * before Dispose, because it creates the token source. Setting IsActive turns messenger delivery
 * of close and refresh messages on and off.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.OAuth;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.ViewModelBehavior;
using TorneTor.Tray.Windows.Settings.Behaviors;
using TorneTor.Tray.Windows.Settings.Tabs;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using Ninject;
using Ninject.Parameters;
using Ninject.Syntax;

namespace TorneTor.Tray.Windows.Settings;

public partial class SettingsWindowViewModel : ObservableRecipient, ISettingsViewModel, IShowableViewBehavior, ICloseableViewBehavior, IFocusViewBehavior, IBringIntoViewBehavior, IRecipient<CloseSettingsWindow>, IRecipient<RefreshSettingsWindowAsync> {
  private readonly ILog _logger;
  private readonly IOAuthPersistence _oAuthPersistence;

  /// <summary>
  /// The generated Title property starts empty, so InitializeTitle yields " - v1.2" when the
  /// version is "1.2" and " - vN/A" when it is null.
  /// </summary>
  [ObservableProperty]
  private string _title;

  [ObservableProperty]
  private int _selectedTabIndex;

  /// <summary>
  /// Created anew on each ShowAsync and passed to CleanupSource in Dispose.
  /// </summary>
  private CancellationTokenSource _cancellationTokenSource;

  public ISettingsTabViewModel[] Tabs { get; set; }

  private CancellationToken Token => _cancellationTokenSource.Token;

  public event Action RequestClose;
  public event Action RequestShow;
  public event Action RequestFocus;
  public event Action RequestBringIntoView;

  [Inject]
  public SettingsWindowViewModel(IOAuthPersistence oauthPersistence, IResolutionRoot resolutionRoot) {
    _logger = LogManager.GetLogger(typeof(SettingsWindowViewModel));
    _oAuthPersistence = oauthPersistence;

    // SelectedTabIndex indexes this array, so the order here must match the tab order in the view;
    // the advanced tab receives this view model as its "_settingsWindow" argument.
    Tabs = [
      resolutionRoot.SafeGet<VisibilitySettingsTabViewModel>(),
      resolutionRoot.SafeGet<UploadSettingsTabViewModel>(),
      resolutionRoot.SafeGet<NetworkSettingsTabViewModel>(),
      resolutionRoot.SafeGet<AdvancedSettingsTabViewModel>(new ConstructorArgument("_settingsWindow", this)),
      resolutionRoot.SafeGet<LoginSettingsTabViewModel>(),
    ];

    InitializeTitle();
  }

  public async Task ShowAsync() {
    _cancellationTokenSource = new CancellationTokenSource();
    await LoadTabsAsync(Token);
    await UpdateTabVisibilitiesAsync(Token);

    // Activating registers this object with the messenger, so close and refresh messages are
    // handled only after the tabs have loaded.
    IsActive = true;
    RequestShow?.Invoke();
    RequestBringIntoView?.Invoke();
    RequestFocus?.Invoke();

    // Notifies the tab at SelectedTabIndex, which is index 0 until the user changes tabs.
    await NotifySelectedTabAsync();
  }

  public void Close() {
    RequestClose?.Invoke();
  }

  private void InitializeTitle() {
    Title += " - v" + GetApplicationVersion();
  }

  private string GetApplicationVersion() {
    return Config.Constants.ApplicationVersion ?? "N/A";
  }

  private async Task LoadTabsAsync(CancellationToken cToken) {
    foreach (ISettingsTabViewModel tab in Tabs) {
      await tab.LoadAsync(cToken);
    }
  }

  private async Task SaveTabsAsync(SaveEventArgs args, CancellationToken cToken) {
    foreach (ISettingsTabViewModel tab in Tabs) {
      await tab.SaveAsync(args, cToken);
    }
  }

  private void SetNoActiveUserView() {
    foreach (ISettingsTabViewModel tab in Tabs) {
      if (tab is ITabNoActiveUserBehavior noUserTab) {
        noUserTab.SetNoActiveUserView();
      }
    }
  }

  private bool ValidateTabs() {
    foreach (ISettingsTabViewModel tab in Tabs) {
      // Stops at the first tab that fails, and tabs without validation count as valid.
      if (tab is ITabValidateBehavior validateTab && !validateTab.Validate()) {
        return false;
      }
    }

    return true;
  }

  private async Task UpdateTabVisibilitiesAsync(CancellationToken cToken) {
    // Update tab view based on active OAuth data in the database
    bool userLoggedIn = await TestAnyUserLoggedInAsync(cToken);
    // A failed database query also returns false here, so errors produce the no-user layout as
    // well.
    if (!userLoggedIn) {
      SetNoActiveUserView();
    }
  }

  [RelayCommand]
  private async Task OnApplyButtonClickAsync(CancellationToken cToken) {
    if (!ValidateTabs()) {
      return;
    }

    SaveEventArgs eventArgs = new();
    await SaveTabsAsync(eventArgs, cToken);
    // A tab can set CancelClose to keep the window open; the tabs are refreshed only if one also
    // set RefreshRequired.
    if (eventArgs.CancelClose) {
      if (eventArgs.RefreshRequired) {
        await RefreshAsync();
      }
    } else {
      RequestClose?.Invoke();
    }
  }

  [RelayCommand]
  private void OnCancelButtonClick() {
    RequestClose?.Invoke();
  }

  [RelayCommand]
  private Task OnSelectedTabChanged() {
    return NotifySelectedTabAsync();
  }

  private Task NotifySelectedTabAsync() {
    // The index is not range-checked, so it must stay within the five tabs.
    if (Tabs[SelectedTabIndex] is ITabSelectedBehavior tabSelected) {
      return tabSelected.TabSelectedAsync();
    }

    return Task.CompletedTask;
  }

  public async Task RefreshAsync() {
    foreach (ISettingsTabViewModel tab in Tabs) {
      if (tab is ITabRefreshBehavior refreshTab) {
        await refreshTab.RefreshAsync();
      }
    }
  }

  public void Receive(CloseSettingsWindow message) {
    RequestClose?.Invoke();
  }

  public void Receive(RefreshSettingsWindowAsync message) {
    // Replies with the running task, so the sender can await the refresh.
    message.Reply(RefreshAsync());
  }

  public void Dispose() {
    IsActive = false;
    _cancellationTokenSource.CleanupSource();

    foreach (ISettingsTabViewModel tab in Tabs) {
      if (tab is ITabDisposableBehavior disposableTab) {
        disposableTab.Dispose();
      }
    }
  }

  private async Task<bool> TestAnyUserLoggedInAsync(CancellationToken cToken) {
    try {
      // Any stored OAuth entry counts as a logged-in user.
      return (await _oAuthPersistence.GetAllOAuthDataAsync(cToken)).Any();
    } catch (Exception e) {
      _logger.Warn($"Failed to load active users from db ({e.GetType().Name}). Showing no user layout.");
    }

    return false;
  }
}
