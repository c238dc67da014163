/*
 * Backs a control that lists users with their tenants, lets the person select or deselect tenants,
 * and applies the choice by syncing newly selected tenants and logging out deselected ones. The
 * list is built either from the server through LoadAsync or from a given tenant array through
 * LoadPreselection. Both paths apply the settings first, then build Users, then call RefreshLayout
 * to set the multi-selection flag and reapply the search filter. _controlSettings and
 * _logoutEnabled are read while entries are built, so settings must be applied before any entries
 * are created. Activity and connectivity events are subscribed in the constructor and removed in
 * Dispose, and a reconnect can trigger a reload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.User;
using TorneTor.Resource.Tenants;
using TorneTor.Resource.Users;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Exceptions;
using TorneTor.Service;
using TorneTor.Service.Activity;
using TorneTor.Tray.Controls.Model;
using TorneTor.Tray.Extensions;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using log4net;

namespace TorneTor.Tray.Controls.ViewModel
{
    public sealed partial class UserTenantSelectionViewModel : ObservableObject, IUserTenantSelectionViewModel, IDisposable
    {
        /// <summary>
        /// Together with HasActiveOperation and IsConnected this feeds IsEnabled, so the generated
        /// setter also raises a change notification for IsEnabled.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEnabled))]
        private bool _isLoading;
        
        [ObservableProperty]
        private BindingList<UserTenantEntry> _users = null!;
        
        [ObservableProperty]
        private bool _isMultiSelectionPossible;
        
        [ObservableProperty]
        private bool _isLoginEnabled;
        
        /// <summary>
        /// Can still be null until bound; FilterUserTenantList trims it with a null-conditional and
        /// treats null or whitespace as no filter.
        /// </summary>
        [ObservableProperty]
        private string _searchFilter = null!;
        
        /// <summary>
        /// Set to true by LoadAsync and false by LoadPreselection; it decides whether regaining
        /// connectivity reloads the list from the server.
        /// </summary>
        [ObservableProperty]
        private bool _isRefreshEnabled;

        [ObservableProperty]
        private bool _showNoTenantMatchesFilter;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEnabled))]
        private bool _hasActiveOperation;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEnabled), nameof(IsNotConnected))]
        private bool _isConnected;

        /// <summary>
        /// Indicates whether the content of the control should be enabled (not disabled-colored).
        /// </summary>
        public bool IsEnabled => !HasActiveOperation && IsConnected && !IsLoading;

        /// <summary>
        /// Plain field without change notification; its value is copied into each UserTenantEntry
        /// when the entry is created, so changing it later does not affect entries that already
        /// exist.
        /// </summary>
        private bool _logoutEnabled;
        
        public bool IsLogoutEnabled => _logoutEnabled;

        /// <summary>
        /// Indicates whether the client is disconnected from the backend and the server cannot be reached.
        /// </summary>
        public bool IsNotConnected => !IsConnected;

        private readonly ILog _logger = LogManager.GetLogger(typeof(UserTenantSelectionViewModel));
        private readonly IUserPersistence _userPersistence;
        private readonly ITenantSyncResource _tenantSyncResource;
        private readonly IActivityService _activityService;
        private readonly ILogoutResource _logoutResource;
        private readonly IConnectivityTracker _connectivityTracker;
        /// <summary>
        /// Holds the default value until the first load; it is reused by the refresh command and by
        /// reconnect reloads, and its SortTenantList flag is read while entries are built.
        /// </summary>
        private UserTenantSelectionSettings _controlSettings = default;

        public UserTenantSelectionViewModel(IUserPersistence userPersistence,
            ITenantSyncResource tenantSyncResource,
            ILogoutResource logoutResource,
            IActivityService activityService,
            IConnectivityTracker connectivityTracker)
        {
            _userPersistence = userPersistence;
            _tenantSyncResource = tenantSyncResource;
            _activityService = activityService;
            _logoutResource = logoutResource;
            _connectivityTracker = connectivityTracker;

            // The services hold delegates to this instance until Dispose removes these same
            // handlers.
            _activityService.OnActivityStatusChanged += OnActivityStatusChanged;
            _connectivityTracker.OnConnectivityChanged += OnConnectivityStatusChanged;

            // Takes an initial snapshot so IsEnabled is correct before the first event arrives.
            HasActiveOperation = _activityService.HasActiveOperation;
            IsConnected = _connectivityTracker.IsConnectedToBackend;
        }

        /// <summary>
        /// IsLoading stays true for the whole load and is reset in finally even if an exception
        /// escapes. Refresh is enabled so that a later reconnect reloads from the server.
        /// </summary>
        public async Task LoadAsync(UserTenantSelectionSettings controlSettings, CancellationToken cToken)
        {
            try
            {
                IsLoading = true;
                IsRefreshEnabled = true;

                ApplyControlSettings(controlSettings);
                await LoadTenantsAsync(cToken);
                RefreshLayout();
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Builds a single user from the supplied tenants without calling the server. An empty
        /// array is rejected because GetUserTenantEntry reads tenants[0] for the email. Refresh is
        /// disabled so that a reconnect does not replace the preselection with the server list.
        /// </summary>
        public void LoadPreselection(UserTenantSelectionSettings controlSettings, TenantData[] tenants)
        {
            ArgumentNullException.ThrowIfNull(tenants);
            if (tenants.Length == 0)
            {
                throw new ArgumentException("Tenant array is empty", nameof(tenants));
            }

            IsRefreshEnabled = false;
            
            ApplyControlSettings(controlSettings);
            LoadTenants(tenants);
            RefreshLayout();
        }
        
        /// <summary>
        /// Must run before entries are built, because GetUserTenantEntry and GetTenantEntries read
        /// _logoutEnabled and SortTenantList.
        /// </summary>
        private void ApplyControlSettings(UserTenantSelectionSettings controlSettings)
        {
            _controlSettings = controlSettings;
            _logoutEnabled = _controlSettings.IsLogoutEnabled;
            IsLoginEnabled = _controlSettings.IsLoginEnabled;
            
        }
        private void LoadTenants(TenantData[] tenants)
        {
            // An empty map means no tenant counts as existing locally, so every tenant with a
            // non-null Id is enabled.
            UserTenantEntry[] userEntries = [
                GetUserTenantEntry(tenants, new Dictionary<string, string>())
            ];
            Users = CreateUsersCollection(userEntries);
        }

        /// <summary>
        /// Errors do not escape this method. When offline or on failure Users becomes empty, and
        /// the services are not called while disconnected. On cancellation Users keeps its previous
        /// value.
        /// </summary>
        private async Task LoadTenantsAsync(CancellationToken cToken)
        {
            try
            {
                if (!IsConnected)
                {
                    Users = [];
                    return;
                }

                // Create user->tenant dictionary from already existing users
                var allUsers = await _userPersistence.LoadAllUsersAsync(cToken);
                // Maps local tenant Id to user Id. ToDictionary throws if two users share a
                // TenantId; that exception lands in the general catch and leaves the list empty.
                var existingUserTenants = allUsers
                    .Where(u => u.TenantId != null)
                    .ToDictionary(u => u.TenantId!, u => u.Id);
            
                // Load all potentially selectable tenants
                IEnumerable<UserTenantResponse> tenantResponse = await _tenantSyncResource.FetchAllAvailableUserTenantsAsync(cToken);
                // Users are sorted by email here; GetTenantEntries sorts each user's tenants by
                // name.
                if (_controlSettings.SortTenantList)
                {
                    tenantResponse = tenantResponse.OrderBy(o => o.Email);
                }
                Users = CreateUsersCollection(tenantResponse
                    .Select(o => GetUserTenantEntryForSelection(o, existingUserTenants))
                    .ToArray());

                // Must come after Users is assigned, because it scans the new collection.
                LoadTenantEntryDuplications();
            }
            catch (OperationCanceledException)
            {
                // Ignored
            }
            catch (NotConnectedException)
            {
                // In addition to clearing the list, the tracker is told that the backend is
                // unreachable.
                _logger.Warn("Failed to load tenant selection. Connection to the backend failed.");
                Users = [];
                _connectivityTracker.SetDisconnected();
            }
            catch (Exception e)
            {
                // Any other failure is logged and shows an empty list, and connectivity is left
                // unchanged.
                _logger.Error("Failed to load tenant selection", e);
                Users = [];
            }
        }

        private void OnActivityStatusChanged(ActivityStatus status)
        {
            HasActiveOperation = _activityService.HasActiveOperation;
        }

        /// <summary>
        /// connectivityGranted is computed before IsConnected is overwritten, so it is true only on
        /// a false-to-true transition. For example, a stored false followed by an event with true
        /// reloads the list if refresh is enabled, while true followed by true does nothing.
        /// </summary>
        private Task OnConnectivityStatusChanged(bool isConnected, CancellationToken cToken)
        {
            var connectivityGranted = !IsConnected & isConnected;
            IsConnected = isConnected;

            // If we got back online, and refreshing is enabled, reload the tenants.
            if (connectivityGranted && IsRefreshEnabled)
            {
                // Returns the load task so the caller of the event can await the reload.
                return LoadAsync(_controlSettings, cToken);
            }

            return Task.CompletedTask;
        }

        private BindingList<UserTenantEntry> CreateUsersCollection(IList<UserTenantEntry> userTenantEntries)
        {
            // The Allow flags turn off adding, removing and editing through the binding list; the
            // list is replaced as a whole instead.
            return new BindingList<UserTenantEntry>(userTenantEntries)
            {
                AllowEdit = false,
                AllowNew = false,
                AllowRemove = false,
            };
        }

        /// <summary>
        /// For each tenant entry, collects the entries with the same tenant Id under users with a
        /// different email. For example, if tenant T appears under two users, each T entry gets the
        /// other one as its sibling. Cost grows with the square of the total number of tenants.
        /// </summary>
        private void LoadTenantEntryDuplications()
        {
            foreach (var user in Users)
            {
                foreach (var tenant in user.UserTenants)
                {
                    tenant.DuplicateSiblings = Users
                        .Where(n => n.Email != user.Email)
                        .SelectMany(o => o.UserTenants)
                        .Where(n => n.Data.Id == tenant.Data.Id)
                        .ToArray();
                }
            }
        }

        /// <summary>
        /// Uses the email from the server response, together with the current logout flag and the
        /// mapped tenant entries.
        /// </summary>
        private UserTenantEntry GetUserTenantEntryForSelection(UserTenantResponse selection, Dictionary<string, string> existingUserTenants)
        {
            return new UserTenantEntry(
                selection.Email, 
                _logoutEnabled,
                GetTenantEntriesForTenantResponse(selection, existingUserTenants));
        }

        /// <summary>
        /// The email is taken from the first tenant's user and may be null.
        /// </summary>
        private UserTenantEntry GetUserTenantEntry(TenantData[] tenants, Dictionary<string, string> existingTenants)
        {
            return new UserTenantEntry(
                tenants[0].User?.Email,
                _logoutEnabled,
                GetTenantEntries(tenants, existingTenants));
        }

        private TenantEntry[] GetTenantEntriesForTenantResponse(UserTenantResponse tenantResponse, Dictionary<string, string> existingUserTenants)
        {
            return GetTenantEntries(tenantResponse.Tenants, existingUserTenants);
        }

        private TenantEntry[] GetTenantEntries(TenantData[] tenants, Dictionary<string, string> existingUserTenants)
        {
            IEnumerable<TenantEntry> tenantEntries = tenants.Select(n => GetTenantEntry(n, existingUserTenants));
            if (_controlSettings.SortTenantList)
            {
                tenantEntries = tenantEntries.OrderBy(o => o.Data.Name);
            }
            return tenantEntries.ToArray();
        }

        /// <summary>
        /// With the map {T1→U1}: tenant T1 for U1 exists locally and is enabled, T1 for U2 exists
        /// locally but is disabled, and T2 does not exist locally and is enabled. A tenant with a
        /// null Id is neither.
        /// </summary>
        private TenantEntry GetTenantEntry(TenantData tenant, Dictionary<string, string> existingUserTenants)
        {
            var existsLocally = tenant.Id != null && existingUserTenants.ContainsKey(tenant.Id);
            var isEnabled = tenant.Id != null && (
                !existingUserTenants.ContainsKey(tenant.Id)
                || existingUserTenants[tenant.Id] == tenant.User?.Id
            );
            return new TenantEntry(tenant, existsLocally, isEnabled);
        }

        private void RefreshLayout()
        {
            // True only when more than one tenant exists across all users. For example, one user
            // with two tenants gives true, and one user with one tenant gives false.
            IsMultiSelectionPossible = Users.Count >= 1 && Users.Sum(o => o.UserTenants.Length) > 1;
            FilterUserTenantList();
        }
        
        private void FilterUserTenantList()
        {
            // A null or whitespace filter shows everything and clears the no-match flag.
            var searchFilter = SearchFilter?.Trim();
            if (string.IsNullOrEmpty(searchFilter))
            {
                ShowAllUserTenants();
                return;
            }
            SetUserTenantsVisibleByFilter(searchFilter);
        }

        /// <summary>
        /// The no-match flag is set when no user stays visible, which includes an empty Users list.
        /// </summary>
        private void SetUserTenantsVisibleByFilter(string searchFilter)
        {
            var anyUserTenantVisible = false;
            foreach (var userTenant in Users)
            {
                userTenant.SetVisibilityByFilter(searchFilter);
                if (userTenant.IsVisible) anyUserTenantVisible = true;
            }

            ShowNoTenantMatchesFilter = !anyUserTenantVisible;
        }

        private void ShowAllUserTenants()
        {
            foreach (var userTenant in Users)
            {
                userTenant.ShowFull();
            }
            ShowNoTenantMatchesFilter = false;
        }
        
        /// <summary>
        /// Returns success and whether any tenants were affected. With no changes it succeeds and
        /// reports nothing affected. It is refused while another operation is active. Logins are
        /// handled before logouts, and both always run. The search window is closed when anything
        /// changed.
        /// </summary>
        public async Task<ApplySelectionResult> ApplyCurrentTenantSelectionAsync(CancellationToken cToken)
        {
            if (Users == null || !HasTenantSelectionChanges())
            {
                return new ApplySelectionResult(true, false);
            }
            
            if (_activityService.HasActiveOperation)
            {
                Notifications.ShowToast?.Invoke(ToastSettings.Error(_activityService.ActiveOperationErrorMessage));
                return new ApplySelectionResult(false, false);
            }
            
            var tenantLogInResult = await HandleLoggedInTenantsAsync(cToken);
            var tenantLogOutResult = await HandleLoggedOutTenantsAsync(cToken);
            var anyTenantsAffected = tenantLogInResult.AnyTenantsAffected || tenantLogOutResult.AnyTenantsAffected;
            
            // Close the search if an onboarding/offboarding action occurred. 
            if (anyTenantsAffected)
            {
                WindowNotifier.Notify<CloseSearchWindow>();
            }

            var allOperationsSuccessful = tenantLogInResult.OperationSuccessful && tenantLogOutResult.OperationSuccessful;
            return new ApplySelectionResult(allOperationsSuccessful, anyTenantsAffected);
        }

        /// <summary>
        /// Flattens the selected tenants in list order, skipping users that have no tenants.
        /// </summary>
        public TenantData[] GetCurrentlySelectedTenantData()
        {
            if (Users == null) return [];
            return Users
                .Where(o => o.HasTenants)
                .SelectMany(o => o.SelectedTenants)
                .Select(o => o.Data)
                .ToArray();
        }

        /// <summary>
        /// A failed logout is reported as unsuccessful but still affected, so the caller still
        /// reacts to the attempted change.
        /// </summary>
        private async Task<ApplySelectionResult> HandleLoggedOutTenantsAsync(CancellationToken cToken)
        {
            var loggedOutTenants = GetAllLoggedOutTenants();
            if (loggedOutTenants.Length == 0)
            {
                return new ApplySelectionResult(true, false);
            }

            if (!await LogoutDeselectedTenantsAsync(loggedOutTenants, cToken))
            {
                return new ApplySelectionResult(false, true);
            }

            return new ApplySelectionResult(true, true);
        }

        /// <summary>
        /// Asks for confirmation only when some user has every tenant deselected, and passes the
        /// number of such users into the message. If no question handler is registered, the result
        /// is null, so this returns false.
        /// </summary>
        public bool ValidateCurrentTenantSelection()
        {
            var loggedOutUsers = GetFullyLoggedOutUsers();
            if (loggedOutUsers.Length == 0)
            {
                return true;
            }

            var logoutResult = Notifications.ShowQuestionWindow?.Invoke(
                Messages.TenantLogoutAllQuestionTitle,
                string.Format(Messages.TenantLogoutAllQuestionMessage, loggedOutUsers.Length),
                Messages.TenantLogoutAllQuestionDescription);
            if (logoutResult?.UserConfirmed != true)
            {
                return false;
            }

            return true;
        }

        private UserTenantEntry[] GetFullyLoggedOutUsers()
        {
            // A null Users yields an empty array, so validation passes before any load.
            return Users?.Where(o => o.HasLoggedOutAllTenants).ToArray() ?? Array.Empty<UserTenantEntry>();
        }

        private bool HasTenantSelectionChanges()
        {
            // Dereferences Users directly; ApplyCurrentTenantSelectionAsync checks for null before
            // calling this.
            return Users.Any(o => o.LoggedInTenants.Any() || o.LoggedOutTenants.Any());
        }

        private TenantEntry[] GetAllLoggedOutTenants()
        {
            return Users.SelectMany(o => o.LoggedOutTenants).ToArray();
        }

        private async Task<bool> LogoutDeselectedTenantsAsync(TenantEntry[] loggedOutTenants, CancellationToken cToken)
        {
            // Sends one request with the user Ids of all deselected tenants. IsSynced is cleared
            // only when that whole call succeeds; otherwise no entry is changed.
            var success = await _logoutResource.LogoutAsync(loggedOutTenants.Select(o => o.Data.User.Id).ToArray(), cToken);
            if (!success) return false;
            
            // All tenants logged out
            foreach (var tenant in loggedOutTenants)
            {
                tenant.IsSynced = false;
            }

            return true;
        }

        private async Task<ApplySelectionResult> HandleLoggedInTenantsAsync(CancellationToken cToken)
        {
            // Always reports success when there is something to log in; failures for single
            // tenants are only logged inside CreateAdditionalTenantsAsync.
            var loggedInTenants = Users.SelectMany(o => o.LoggedInTenants).ToArray();
            if (loggedInTenants.Length == 0)
            {
                return new ApplySelectionResult(true, false);
            }

            await CreateAdditionalTenantsAsync(loggedInTenants, cToken);
            return new ApplySelectionResult(true, true);
        }

        private async Task CreateAdditionalTenantsAsync(TenantEntry[] loggedInTenants, CancellationToken cToken)
        {
            // The progress window is optional and is disposed in finally, so it also closes on
            // cancellation or on an error.
            var progBeacon = Notifications.ShowProgressWindow?.Invoke(Messages.LoginAdditionalTenantsProgressTitle, Messages.LoginAdditionalTenantsProgressMessage);
            try
            {
                progBeacon?.Indeterminate(noNotify: true);
                foreach (var tenant in loggedInTenants)
                {
                    try
                    {
                        // Data is ensured first and then synced. Any exception from either step,
                        // including cancellation, is logged and skips IsSynced for that tenant,
                        // and the loop moves on to the next one.
                        await _tenantSyncResource.EnsureTenantAllDataAvailableAsync(tenant.Data, cToken);
                        await _tenantSyncResource.SyncTenantAsync(tenant.Data.Id, cToken);
                    }
                    catch (Exception e)
                    {
                        _logger.Warn("Failed to create tenant " + tenant.Data.LogName, e);   
                        continue;
                    }
                    
                    tenant.IsSynced = true;
                }
            }
            finally
            {
                progBeacon?.Dispose();
            }
        }

        /// <summary>
        /// A new login must be added.
        /// The login process will then add a new set of tenants.
        /// </summary>
        [RelayCommand]
        private async Task AddLoginAsync()
        {
            // Refused while another operation is active, in the same way as applying a selection.
            if (_activityService.HasActiveOperation)
            {
                Notifications.ShowToast?.Invoke(ToastSettings.Error(_activityService.ActiveOperationErrorMessage));
                return;
            }
            
            // A null result or an unsuccessful login ends the command without changes.
            ShowLoginWindowResult loginResult = (RequestMessage<ShowLoginWindowResult>)WindowNotifier.Notify<ShowLoginWindow>(new ShowLoginWindow(Messages.AddLogin));
            if (loginResult?.Success != true)
            {
                return;
            }
            
            // Ensure tenants are new
            var addLoginResult = loginResult.TenantInfo;
            // If any duplicates are reported, only the notification is shown and no refresh is
            // sent, even when other tenants were added.
            if (addLoginResult.DuplicateTenants.Any())
            {
                ShowDuplicateTenantNotification(addLoginResult);
                return;
            }
            if (addLoginResult.AddedTenants.ToArray().Length == 0)
            {
                return;
            }

            await WeakReferenceMessenger.Default.SendAsync<RefreshSettingsWindowAsync>();
        }

        private void ShowDuplicateTenantNotification(UserLoginTenantInfo tenantInfo)
        {
            // Names pass through CleanName and are joined with commas for the message.
            var duplicateTenantNames = string.Join(", ", tenantInfo.DuplicateTenants.Select(t => t.CleanName()));
            Notifications.ShowNotificationDialog?.Invoke(
                NotificationSeverity.INFO, 
                string.Format(Messages.DuplicateTenantsTitle, Resources.Assets.Tenants),
                string.Format(Messages.DuplicateTenantsMessage, Resources.Assets.Tenants, duplicateTenantNames));
        }

        [RelayCommand]
        private async Task OnUserLogoutClickedAsync(string userEmail, CancellationToken cToken)
        {
            // Refused while another operation is active.
            if (_activityService.HasActiveOperation)
            {
                Notifications.ShowToast?.Invoke(ToastSettings.Error(_activityService.ActiveOperationErrorMessage));
                return;
            }

            var logoutEntry = Users.FirstOrDefault(o => o.Email == userEmail);
            // Stops if no user has that email or the person declines to remove the login.
            if (logoutEntry == null || !RemoveLoginConfirmed(logoutEntry.Email)) return;
            
            // On success the user is removed from a rebuilt collection. If none are left, all
            // windows close and the login window opens; otherwise the settings window is asked to
            // refresh.
            if (!await _logoutResource.LogoutByEmailAsync(userEmail, cToken)) return;

            // Update tenant list
            Users = CreateUsersCollection(Users.Where(o => o.Email != logoutEntry.Email).ToArray());
            if (Users.Count == 0)
            {
                WindowNotifier.Notify<CloseAllVisibleWindows>();
                WindowNotifier.Notify<ShowLoginWindow>();
            }
            else
            {
                await WeakReferenceMessenger.Default.SendAsync<RefreshSettingsWindowAsync>();
            }
        }

        private bool RemoveLoginConfirmed(string userEmail)
        {
            var removeResult = Notifications.ShowQuestionWindow?.Invoke(
                Messages.RemoveLoginTitle, 
                string.Format(Messages.RemoveLoginMessage, userEmail),
                string.Format(Messages.RemoveLoginDescription, Resources.Assets.Tenants));
            // The check is != false, so a missing question handler (null result) counts as
            // confirmed, unlike ValidateCurrentTenantSelection, where a missing handler counts as
            // declined.
            return removeResult?.UserConfirmed != false;
        }

        [RelayCommand]
        private Task OnFilterTextChangedAsync(CancellationToken cToken)
        {
            // Reapplies the filter to the existing entries without reloading.
            FilterUserTenantList();
            return Task.CompletedTask;
        }
        
        [RelayCommand]
        private Task OnRefreshButtonClickAsync(CancellationToken cToken)
        {
            // Reloads with the last applied settings; before any load these are the default
            // values.
            return LoadAsync(_controlSettings, cToken);
        }

        [RelayCommand]
        private Task OnSelectAllButtonClickAsync(CancellationToken cToken)
        {
            // Selection and deselection act only on visible tenants, so the current filter limits
            // what they touch.
            if (Users == null) return Task.CompletedTask;
            
            foreach (var userTenant in Users)
            {
                userTenant.SelectAllVisibleTenants();
            }

            return Task.CompletedTask;
        }
        
        [RelayCommand]
        private Task OnDeselectAllButtonClickAsync(CancellationToken cToken)
        {
            if (Users == null) return Task.CompletedTask;
            
            foreach (var userTenant in Users)
            {
                userTenant.DeselectAllVisibleTenants();
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Removes the handlers added in the constructor so that the services stop calling this
            // instance.
            _connectivityTracker.OnConnectivityChanged -= OnConnectivityStatusChanged;
            _activityService.OnActivityStatusChanged -= OnActivityStatusChanged;
        }
    }
}
