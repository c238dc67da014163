/*
 * Backs a settings tab that lets the user pick tenants through an injected selection control,
 * loading that control only when the tab is first selected. LoadAsync creates the cancellation
 * source whose token later tab loads use, so it is expected to run before selection. Validate,
 * RefreshAsync and SaveAsync all do nothing while the tab has never been shown. Saving applies the
 * selection and reports the outcome to the settings window through the save arguments.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

using TorneTor.Tray.Controls.ViewModel;
using TorneTor.Tray.Windows.Settings.Behaviors;
using TorneTor.Utils;

using CommunityToolkit.Mvvm.ComponentModel;

using System.Windows;
using TorneTor.Localization;
using TorneTor.Resources;
using log4net;
using TorneTor.Tray.Controls.Model;

namespace TorneTor.Tray.Windows.Settings.Tabs;

public sealed partial class LoginSettingsTabViewModel : ObservableObject, ISettingsTabViewModel, ITabNoActiveUserBehavior, ITabDisposableBehavior, ITabSelectedBehavior, ITabValidateBehavior, ITabRefreshBehavior
{
    [ObservableProperty]
    private IUserTenantSelectionViewModel _userTenantControl;

    [ObservableProperty]
    private string _loginText;

    [ObservableProperty]
    private Visibility _tabVisibility;

    private CancellationTokenSource? _cancellationTokenSource;

    private CancellationToken Token { get; set; }
    private readonly ILog _logger = LogManager.GetLogger(typeof(LoginSettingsTabViewModel));

    /// <summary>
    /// Set once on first selection and never cleared, so it also gates validation, refresh and
    /// save.
    /// </summary>
    private bool _wasTabSelected = false;

    public LoginSettingsTabViewModel(IUserTenantSelectionViewModel userTenantControl)
    {
        _userTenantControl = userTenantControl;
        LoginText = string.Format(Messages.AddLoginText, Assets.Tenants);
    }

    public Task LoadAsync(CancellationToken cToken)
    {
        // The token here comes from this tab's own source, not from cToken, so Dispose can end
        // loads that are still running.
        _cancellationTokenSource = new();
        Token = _cancellationTokenSource.Token;
        return Task.CompletedTask;
    }

    public async Task SaveAsync(SaveEventArgs args, CancellationToken cToken)
    {
        // An untouched tab has nothing to apply, so saving it changes nothing.
        if (!_wasTabSelected)
        {
            return;
        }

        var result = await UserTenantControl.ApplyCurrentTenantSelectionAsync(cToken);

        // A failed apply keeps the window open, and any tenant change also asks for a refresh,
        // even when both happen on one save.
        if (!result.OperationSuccessful)
        {
            args.CancelClose = true;
        }

        if (result.AnyTenantsAffected)
        {
            args.RefreshRequired = true;
        }
    }

    public void SetNoActiveUserView()
    {
        TabVisibility = Visibility.Collapsed;
    }

    public void Dispose()
    {
        _cancellationTokenSource.CleanupSource();
        UserTenantControl?.Dispose();
    }

    #region override

    public Task TabSelectedAsync()
    {
        // Later selections reuse the already loaded control instead of reloading it.
        if (_wasTabSelected)
        {
            return Task.CompletedTask;
        }
        _wasTabSelected = true;
        return LoadTenantControlAsync();
    }

    private async Task LoadTenantControlAsync()
    {
        try
        {
            // If LoadAsync never ran, Token is the default token, which is never cancelled.
            await UserTenantControl.LoadAsync(new UserTenantSelectionSettings(IsLogoutEnabled: true, IsLoginEnabled: true, SortTenantList: true), Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception x)
        {
            _logger.Warn($"Failed to load user tenant control", x);
        }
    }

    public bool Validate()
    {
        // No problem if tab was not shown yet
        return !_wasTabSelected ? true : UserTenantControl.ValidateCurrentTenantSelection();
    }

    public Task RefreshAsync()
    {
        // No problem if tab was not shown yet
        return !_wasTabSelected ? Task.CompletedTask : LoadTenantControlAsync();
    }

    #endregion
}
