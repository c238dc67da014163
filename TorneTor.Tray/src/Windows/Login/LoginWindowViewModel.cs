/*
 * Drives the login dialog. Show raises RequestShowDialog and, once that returns, reports
 * LoginSuccess and Result, which the message handlers set while the dialog was open. A submitted
 * auth code is traded for an OAuth token. That token is then either checked against the re-auth
 * email or used to fetch tenants. One tenant is set up at once, while several go to the selection
 * form, whose submission sets up the chosen ones. Failures are sent as ShowLoginError messages;
 * success sets LoginSuccess and closes the window.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TorneTor.Localization;
using TorneTor.Localization.Features.UI.Login;
using TorneTor.Notification;
using TorneTor.Rest;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Exceptions;
using TorneTor.Resource.Users;
using TorneTor.Resources;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Utils;
using TorneTor.Tray.ViewModelBehavior;
using TorneTor.Tray.Windows.Login.Forms;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using log4net;

namespace TorneTor.Tray.Windows.Login;

public sealed partial class LoginWindowViewModel
  : ObservableObject,
    ILoginViewModel,
    IShowableDialogViewBehavior,
    ICloseableViewBehavior,
    IRecipient<LoginFormSubmitted>,
    IRecipient<TenantSelectionFormSubmitted>,
    IRecipient<TenantSelectionFormCanceled>,
    IRecipient<CloseLoginWindow>
{
  [ObservableProperty]
  private string _title;

  private UserLoginTenantInfo Result { get; set; }
  /// <summary>
  /// Set on each Show call; a non-blank value sends LoginAsync down the re-auth path.
  /// </summary>
  private string              _reAuthEmail;
  /// <summary>
  /// Kept so the tenant selection submission, which arrives later by message, can reuse the token
  /// obtained in LoginAsync.
  /// </summary>
  private OAuthInfo           CurrentAuthInfo { get; set; }

  private readonly IOAuthTokenProvider _oAuthTokenProvider;
  private readonly ILoginResource      _loginResource;
  private readonly IWPFUtils           _wpfUtils;
  private readonly IUserRestClient     _userRestClient;

  private readonly ILog _logger = LogManager.GetLogger(typeof(LoginWindowViewModel));

  /// <summary>
  /// Token reads this source, so Show must have created it before any login path runs.
  /// </summary>
  private CancellationTokenSource _cTokenSource;

  public LoginFormViewModel LoginFormViewModel { get; }
  public TenantSelectionFormViewModel TenantSelectionFormViewModel { get; }
  public LoginErrorViewModel LoginErrorViewModel { get; }

  public event Action RequestClose;
  public event Func<bool?> RequestShowDialog;

  private bool IsReAuthOperation => !string.IsNullOrWhiteSpace(_reAuthEmail);

  public LoginWindowViewModel(
    IOAuthTokenProvider oAuthTokenProvider,
    ILoginResource loginResource,
    IWPFUtils wpfUtils,
    LoginFormViewModel loginFormViewModel,
    TenantSelectionFormViewModel tenantSelectionFormViewModel,
    LoginErrorViewModel loginErrorViewModel,
    IUserRestClient userRestClient
  )
  {
    _oAuthTokenProvider = oAuthTokenProvider;
    _loginResource      = loginResource;
    _wpfUtils           = wpfUtils;
    _userRestClient     = userRestClient;

    LoginFormViewModel          = loginFormViewModel;
    TenantSelectionFormViewModel = tenantSelectionFormViewModel;
    LoginErrorViewModel         = loginErrorViewModel;

    this.ResetFormVisibilities();

    // Registers for every IRecipient interface this class implements, so the forms' messages reach
    // the Receive methods below.
    WeakReferenceMessenger.Default.RegisterAll(this);
  }

  public bool LoginSuccess { get; private set; }

  private CancellationToken Token => _cTokenSource.Token;

  public Task ShowAsync()
  {
    throw new NotImplementedException("Use Show with title parameter to show the login window.");
  }

  public ShowLoginWindowResult Show(string title, string reAuthEmail = null)
  {
    this.Title = title;
    _reAuthEmail = reAuthEmail;

    // Without the WebView2 runtime the login page can't load. The user gets an error notification,
    // Show returns failure with no tenant info, and no token source is created.
    if (!_wpfUtils.IsWebViewRuntimeAvailable())
    {
      Notifications.ShowNotificationDialog?.Invoke(
        NotificationSeverity.ERROR,
        LoginWindowMessages.WebViewRuntimeUnavailableTitle,
        LoginWindowMessages.WebViewRuntimeUnavailableMessage
      );

      return new ShowLoginWindowResult(false, null);
    }

    // A fresh source per Show; its token goes to the dispatcher hop and to the REST calls on the
    // login path.
    _cTokenSource = new CancellationTokenSource();

    LoginFormViewModel.StartLogin(_reAuthEmail);

    RequestShowDialog?.Invoke();

    return new ShowLoginWindowResult(this.LoginSuccess, this.Result);
  }

  public void Close()
  {
    RequestClose?.Invoke();
  }

  private void Reset()
  {
    // Clears success and hides the tenant selection form; the login form's own visibility is left
    // as it is.
    this.LoginSuccess = false;
    this.ResetFormVisibilities();
  }

  private void ResetFormVisibilities()
  {
    TenantSelectionFormViewModel.IsVisible = false;
  }

  private async Task TryLoginInBackgroundAsync(string authCode)
  {
    try
    {
      // With no application dispatcher, login runs on the calling thread; otherwise it is queued
      // on the UI thread, where the form visibility changes it makes belong.
      if (Application.Current?.Dispatcher == null)
      {
        await this.LoginAsync(authCode);
      }
      else
      {
        await Application.Current.Dispatcher.InvokeAsync(
          () => this.LoginAsync(authCode),
          DispatcherPriority.Normal,
          Token
        );
      }
    }
    catch (Exception e)
    {
      // Exceptions caught here are logged and not rethrown, so the task handed back to the form
      // doesn't fault from them.
      _logger.Error("Login in background failure", e);
    }
  }

  private async Task LoginAsync(string authCode)
  {
    try
    {
      // Stored before branching because a later tenant selection submission needs the same token.
      CurrentAuthInfo = await _oAuthTokenProvider.GetOAuthTokenForCodeAsync(authCode, Token);

      if (this.IsReAuthOperation)
      {
        await this.DoReAuthAsync(CurrentAuthInfo);
      }
      else
      {
        await this.DoLoginAsync(CurrentAuthInfo);
      }
    }
    catch (OperationCanceledException)
    {
      _logger.Warn("Login has been cancelled.");
      // Cancellation closes the window instead of showing an error.
      Close();
    }
    catch (ProxyAuthenticationException)
    {
      _logger.Warn("Proxy authentication error during login.");
      this.HandleLoginFailure(string.Format(LoginWindowMessages.ProxyAuthenticationError, Assets.ApplicationName));
    }
    catch (RestClientException restException)
    {
      _logger.Error($"A rest client error occurred: ", restException);
      this.HandleLoginFailure(LoginWindowMessages.LoginFailedNetwork);
    }
    catch (Exception exception)
    {
      _logger.Error($"An unexpected error occurred: ", exception);
      this.HandleLoginFailure(LoginWindowMessages.LoginFailedGeneric);
    }
  }

  private async Task DoLoginAsync(OAuthInfo oAuthInfo)
  {
    // With no added tenants, the error path runs. With two or more, the selection form takes over
    // and its message continues the login. With exactly one, that tenant is set up at once under
    // the default tenant id.
    this.Result = await _loginResource.FetchTenantInformationAsync(oAuthInfo, Token);

    if (!this.Result.HasAddedTenants)
    {
      this.HandleNoTenantsAdded(Result);
    }
    else if (this.Result.AddedTenants.Length > 1)
    {
      // Hides the login form before the selection form is shown by message; the window itself
      // stays open.
      this.LoginFormViewModel.IsVisible = false;

      WeakReferenceMessenger.Default.Send(new TenantSelectionFormShow(Result.AddedTenants));
    }
    else
    {
      var singleTenantResult = await _loginResource.SetupTenantsAsync(
        oAuthInfo,
        Result.DefaultTenantId,
        Result.AddedTenants,
        Token
      );

      if (!singleTenantResult)
      {
        this.HandleLoginFailure(Messages.UnexpectedError);
        return;
      }

      this.LoginSuccess = true;

      Close();
    }
  }

  private async Task DoReAuthAsync(OAuthInfo oAuthInfo)
  {
    var userData = await _userRestClient.GetLoggedInUserDataAsync(oAuthInfo, Token);

    // Compared case-insensitively. Signing in as another account shows a mismatch error naming
    // both emails and skips the credential update.
    if (!userData.Email.Equals(_reAuthEmail, StringComparison.OrdinalIgnoreCase))
    {
      this.HandleLoginFailure(string.Format(LoginWindowMessages.ReAuthMailMismatch, _reAuthEmail, userData.Email));
      return;
    }

    var result = await _loginResource.ReAuthForCredentialsAsync(oAuthInfo, userData, Token);

    if (!result)
    {
      this.HandleLoginFailure(Messages.UnexpectedError);
      return;
    }

    this.LoginSuccess = true;
    Close();
  }

  private async Task TenantSelectionFormSubmitted(TenantData[] selectedTenants)
  {
    try
    {
      var result = await _loginResource.SetupTenantsAsync(
        CurrentAuthInfo,
        Result.DefaultTenantId,
        selectedTenants,
        CancellationToken.None
      );

      if (!result)
      {
        this.HandleLoginFailure(Messages.UnexpectedError);
        return;
      }

      // Result is rebuilt to hold only the chosen tenants, keeping the original duplicates and
      // default tenant id.
      Result = new UserLoginTenantInfo(selectedTenants, Result.DuplicateTenants, Result.DefaultTenantId);

      this.LoginSuccess = true;
      this.Close();
    }
    catch (Exception e)
    {
      _logger.Error("An unexpected error occurred during login", e);
      this.HandleLoginFailure(LoginWindowMessages.LoginFailedGeneric);
    }
  }

  private void HandleNoTenantsAdded(UserLoginTenantInfo userLoginTenantInfo)
  {
    // If every tenant was already added, the user is told so; otherwise the user is told none can
    // be synced.
    if (userLoginTenantInfo.HasDuplicateTenants)
    {
      this.HandleLoginFailure(string.Format(LoginWindowMessages.AllTenantsAlreadyAdded, Assets.Tenants));
      return;
    }

    this.HandleLoginFailure(string.Format(LoginWindowMessages.NoSyncableTenantsError, Assets.Tenants));
  }

  private void HandleLoginFailure(string errorMessage)
  {
    // These calls pass no status, so only the message text shows.
    WeakReferenceMessenger.Default.Send(new ShowLoginError(errorMessage, null));
  }

  public void Receive(LoginFormSubmitted message)
  {
    // Replies with the login task so the sender can await the whole attempt.
    message.Reply(this.TryLoginInBackgroundAsync(message.AuthCode));
  }

  public void Receive(TenantSelectionFormSubmitted message)
  {
    message.Reply(this.TenantSelectionFormSubmitted(message.SelectedTenants));
  }

  public void Receive(TenantSelectionFormCanceled message)
  {
    this.Reset();
  }

  public void Dispose()
  {
    // The child form models are disposed here along with the token source, so this model owns them
    // even though they were injected.
    _cTokenSource.CleanupSource();

    LoginFormViewModel?.Dispose();
    LoginErrorViewModel?.Dispose();
    TenantSelectionFormViewModel?.Dispose();

    WeakReferenceMessenger.Default.UnregisterAll(this);
  }

  public void Receive(CloseLoginWindow message)
  {
    // Closes without setting LoginSuccess, so Show reports whatever success state was already set.
    this.Close();
  }
}
