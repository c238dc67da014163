/*
 * Runs an OAuth authorization-code login inside an embedded WebView2 and reports the resulting
 * code or error through the weak-reference messenger. StartLogin must run first: it picks the
 * login URI, resolves the system proxy, builds the creation properties and browser settings, then
 * sets the web view source. Each navigation start is checked against the configured base address
 * and its URI is stored by navigation ID. On completion the stored URI is matched against the
 * redirect URI, whose query yields either an error or a code that is sent as LoginFormSubmitted.
 * Error messages are broadcast as ShowLoginError, which this class also receives to hide itself;
 * try-again and tenant-cancel messages reload the login page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Web;
using TorneTor.Localization.Features.UI.Login;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Resource.Settings;
using TorneTor.Resources;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.ViewBehaviors;
using TorneTor.Tray.ViewEventReceivers;
using TorneTor.Tray.ViewModelBehavior;
using TorneTor.Tray.Windows.Login.Forms.Model;
using TorneTor.Tray.Windows.Login.Forms.ViewModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TorneTor.Tray.Windows.Login.Forms;

public partial class LoginFormViewModel :
  ObservableObject,
  IDisposable,
  IWebViewSettingsBehavior,
  IWebViewNavigationBehavior,
  IWebViewDisposeBehavior,
  IWebViewAuthenticationEventReceiver,
  IRecipient<LoginErrorTryAgainClicked>,
  IRecipient<ShowLoginError>,
  IRecipient<TenantSelectionFormCanceled>
{
  private readonly ILog _logger = LogManager.GetLogger(typeof(LoginFormViewModel));
  private readonly IOAuthClientConfiguration _configuration;
  private readonly IWebViewEventArgsConverter _webViewEventArgsConverter;
  private readonly ISettingsResource _settingsResource;

  // found this only works if maintained as a dictionary = Request => NavigationStart => NavigationCompleted
  // if not, the navigationcompleted gets not the requestUri only negotiate or similar
  private readonly ConcurrentDictionary<UInt64, Uri> _navigationSteps = new();
  /// <summary>
  /// Null until StartLogin runs LoadDefaultSettings; OnWebViewInitialized dereferences it with the
  /// null-forgiving operator, so StartLogin has to run before web view initialization completes.
  /// </summary>
  private WebViewSettings? _defaultWebViewSettings;
  /// <summary>
  /// Set only after proxy credentials are supplied; from then on a proxy-authentication navigation
  /// failure shows no error message.
  /// </summary>
  private bool _proxyAuthenticationHandled;
  /// <summary>
  /// Resolved per login URI in StartLogin; null means no proxy switch is added to the browser
  /// arguments and every basic-authentication request is cancelled.
  /// </summary>
  private string? _systemDefaultProxy;
  /// <summary>
  /// Kept so Reload returns to the same page, including the variant carrying the re-authentication
  /// email.
  /// </summary>
  private Uri? _usedLoginUri;

  public CoreWebView2CreationProperties CreationProperties { get; private set; } = null!;

  [ObservableProperty] private bool _isVisible;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(IsWebViewVisible))]
  private bool _isLoading = true;

  public bool IsWebViewVisible => !IsLoading;

  [ObservableProperty] private string _currentWebViewSource = null!;

  [ObservableProperty] private string _loadingMessage = null!;

  public LoginFormViewModel(
    IOAuthClientConfiguration configuration,
    IWebViewEventArgsConverter webViewEventArgsConverter,
    ISettingsResource settingsResource)
  {
    _configuration = configuration;
    _webViewEventArgsConverter = webViewEventArgsConverter;
    _settingsResource = settingsResource;

    // Shows the window with the web-login loading message before any navigation. RegisterAll then
    // subscribes the three IRecipient message types; Dispose unregisters them.
    SetLoadingWebView();
    WeakReferenceMessenger.Default.RegisterAll(this);
  }

  public void StartLogin(string? reAuthEmail = null)
  {
    // A null, empty or whitespace email gives the plain login page; otherwise the configuration
    // builds a URI containing the email.
    _usedLoginUri =
      string.IsNullOrWhiteSpace(reAuthEmail)
        ? _configuration.LoginPageUri
        : _configuration.GetLoginPageUriWithMail(reAuthEmail);

    // Must be resolved before LoadDefaultSettings, because GetProxyCommandLineSwitch reads this
    // field when the creation properties are built.
    _systemDefaultProxy = _settingsResource.GetDefaultProxyAddress(_usedLoginUri);

    LoadDefaultSettings();
    // Setting the source comes last, after the creation properties and settings exist.
    CurrentWebViewSource = _usedLoginUri?.ToString()!;
  }

  [RelayCommand]
  private void OnNavigationStarting(CoreWebView2NavigationStartingEventArgs args)
  {
    SetLoading(LoginWindowMessages.LoadingWebLogin);

    INavigationStartingEventArgs startingArgs = _webViewEventArgsConverter.Convert(args);

    // A URI that is relative or malformed is logged but not cancelled, and no step is recorded, so
    // its completion later only logs a warning and returns.
    if (!Uri.TryCreate(startingArgs.Uri, UriKind.Absolute, out Uri? navigationUri))
    {
      _logger.Error($"Invalid navigation URI '{startingArgs.Uri}'. Ignoring navigation step.");
      return;
    }

    // Any URI that does not begin with the configured base address, compared without regard to
    // case, is cancelled and reported as a generic login failure.
    if (!IsNavigationAllowed(navigationUri))
    {
      HandleNavigationNotAllowed(startingArgs);
      return;
    }

    // A redirect keeps its navigation ID, and TryAdd never overwrites, so the old entry is removed
    // first; the stored URI then becomes the redirect target, such as the redirect URI that
    // carries the code.
    if (startingArgs.IsRedirected)
    {
      _navigationSteps.TryRemove(startingArgs.NavigationId, out _);
    }

    _ = _navigationSteps.TryAdd(startingArgs.NavigationId, navigationUri);
  }

  private void HandleNavigationNotAllowed(INavigationStartingEventArgs args)
  {
    _logger.Error($"Invalid navigation attempt to '{args.Uri}'");
    args.Cancel = true;
    SetErrorMessage(LoginWindowMessages.LoginFailedGeneric);
  }

  [RelayCommand]
  private async Task OnNavigationCompleted(CoreWebView2NavigationCompletedEventArgs args)
  {
    try
    {
      // Loading ends before the result is handled; the code path sets it again through SetLoading
      // once a code is found.
      IsLoading = false;
      INavigationCompletedEventArgs completedArgs = _webViewEventArgsConverter.Convert(args);

      await HandleNavigationCompletedAsync(completedArgs);
    }
    catch (Exception ex)
    {
      // Exceptions from conversion or from awaiting the messenger response are only logged, so no
      // error message reaches the user for them.
      _logger.Error("Error during navigation completion", ex);
    }
  }

  private async Task HandleNavigationCompletedAsync(INavigationCompletedEventArgs args)
  {
    if (!args.IsSuccess)
    {
      HandleNavigationFailure(args);
      return;
    }

    // we are going back in the flow
    // case: Back button pressed on WebView
    if (!_navigationSteps.TryGetValue(args.NavigationId, out Uri? navigationUri))
    {
      // A completion whose ID was never recorded, for example after a back navigation, a cleared
      // step list or a rejected URI, is ignored.
      _logger.Warn(
        $"Unable to get request URI for nav ID {args.NavigationId}");
      return;
    }

    // we are load the login page
    // don't work on login webpage
    if (!IsCodeFlowStep(navigationUri))
    {
      // Pages other than the redirect URI, such as the login form itself, are simply left
      // displayed.
      return;
    }

    // We have reached the redirect URI meaning we have successfully logged in and received an AuthCode
    // We disable the webview

    string? code = ExtractCodeFromRedirectUri(navigationUri);
    // Null means ExtractCodeFromRedirectUri has already logged the cause and broadcast an error
    // message.
    if (code == null)
    {
      return;
    }

    SetLoading(LoginWindowMessages.LoadingLogIn);
    // Awaits the response of the LoginFormSubmitted request, so the loading state stays on while
    // the code is handled elsewhere.
    await WeakReferenceMessenger.Default.Send(new LoginFormSubmitted(code)).Response;
  }

  private void HandleNavigationFailure(INavigationCompletedEventArgs args)
  {
    // A status code of 0 means no HTTP response arrived, so it is shown as a network error with
    // the web error status as detail.
    if (args.HttpStatusCode == 0)
    {
      _logger.Warn(
        $"Login flow navigation failed due to network error with code {args.HttpStatusCode} and reason {args.WebErrorStatus}");
      SetErrorMessage(LoginWindowMessages.LoginFailedNetwork, $"{args.WebErrorStatus}");
      return;
    }

    if (args.WebErrorStatus == CoreWebView2WebErrorStatus.ValidProxyAuthenticationRequired)
    {
      // auth error will be handled by the invocation of the OnBasicAuthenticationRequested event
      if (_proxyAuthenticationHandled)
      {
        // The credentials were already supplied in OnBasicAuthenticationRequested, so no error is
        // shown.
        return;
      }

      _logger.Warn(
        $"Login flow navigation failed because the navigation target requires authentication. Code {args.HttpStatusCode} and reason {args.WebErrorStatus}");
      SetErrorMessage(string.Format(LoginWindowMessages.ProxyAuthenticationError, Assets.ApplicationName),
        $"({args.HttpStatusCode}) {args.WebErrorStatus}");
      return;
    }

    _logger.Warn($"Login flow navigation failed with code {args.HttpStatusCode} and reason {args.WebErrorStatus}");
    // Other failures show the generic message, with the detail formatted as "(status) reason".
    SetErrorMessage(LoginWindowMessages.LoginFailedGeneric, $"({args.HttpStatusCode}) {args.WebErrorStatus}");
  }

  [RelayCommand]
  private void OnWebViewInitialized(CoreWebView2InitializationCompletedEventArgs args)
  {
    IsLoading = false;
    IWebViewInitializedEventArgs converted = _webViewEventArgsConverter.Convert(args);

    if (!converted.IsSuccess)
    {
      Exception? exception = converted.InitializationException;
      _logger.Error("Error initializing web view", exception);
      SetErrorMessage(LoginWindowMessages.WebViewInitializeFailed,
        exception == null ? null : "(" + exception.GetType().Name + ") " + exception.Message);
      return;
    }

    // Hands the default settings to the view only after a successful initialization.
    ApplyWebViewSettings?.Invoke(_defaultWebViewSettings!.Value);
  }

  private string? ExtractCodeFromRedirectUri(Uri redirectUri)
  {
    if (string.IsNullOrWhiteSpace(redirectUri.PathAndQuery))
    {
      _logger.Warn($"Got invalid redirect URI on '{redirectUri}'");
      SetErrorMessage(LoginWindowMessages.LoginFailedGeneric);
      return null;
    }

    // Only the query part is parsed; a redirect without any keys counts as a failure.
    NameValueCollection queryString = HttpUtility.ParseQueryString(redirectUri.Query);
    if (!queryString.HasKeys())
    {
      _logger.Warn($"Got invalid redirect URI query string on '{redirectUri}'");
      SetErrorMessage(LoginWindowMessages.LoginFailedGeneric);
      return null;
    }

    // An error parameter wins over a code: a query with error=access_denied and an
    // error_description mentioning the grant leads to the grant-denied message and returns null
    // even if a code is present.
    string? errorResponse = queryString.Get("error");

    if (!string.IsNullOrWhiteSpace(errorResponse))
    {
      string? errorDescription = queryString.Get("error_description");
      HandleLoginFailure(errorResponse, errorDescription);
      return null;
    }

    string? code = queryString.Get("code");

    // A present but empty code value is treated the same as a missing one.
    if (string.IsNullOrEmpty(code))
    {
      _logger.Warn(
        $"Got invalid redirect URI query string on '{redirectUri}'. Auth code is missing from query string.");
      SetErrorMessage(LoginWindowMessages.LoginFailedGeneric);
      return null;
    }

    return code;
  }

  private void HandleLoginFailure(string errorResponse, string? errorReason)
  {
    _logger.Warn($"Authentication failed({errorResponse}) {errorReason}");

    // The detail repeats both values as "(error): description".
    if (UserDeclinedGrantStep(errorReason))
    {
      SetErrorMessage(LoginWindowMessages.NavigationFailedGrantDenied, $"({errorResponse}): {errorReason}");
    }
    else
    {
      SetErrorMessage(LoginWindowMessages.LoginFailedGeneric, $"({errorResponse}): {errorReason}");
    }
  }

  private bool IsNavigationAllowed(Uri navigationUri)
  {
    return navigationUri.AbsoluteUri.StartsWith(_configuration.BaseAddress, StringComparison.OrdinalIgnoreCase);
  }

  private bool IsCodeFlowStep(Uri navigationUri)
  {
    return navigationUri.AbsoluteUri.StartsWith(_configuration.RedirectUri, StringComparison.OrdinalIgnoreCase);
  }

  private bool UserDeclinedGrantStep(string? errorReason)
  {
    // True only when a description exists and contains "grant" in any letter case; a null
    // description gives false.
    return errorReason?.Contains("grant", StringComparison.OrdinalIgnoreCase) == true;
  }

  private void LoadDefaultSettings()
  {
    // Private mode and disabled extensions apply to every login; the proxy switch is null when no
    // system proxy was resolved.
    CreationProperties = new CoreWebView2CreationProperties
    {
      AreBrowserExtensionsEnabled = false,
      IsInPrivateModeEnabled = true,
      AdditionalBrowserArguments = GetProxyCommandLineSwitch()
    };
    // The view binds these before StartLogin runs; it takes them over before the web view is created.
    OnPropertyChanged(nameof(CreationProperties));

    _defaultWebViewSettings = new WebViewSettings
    {
      AreBrowserAcceleratorKeysEnabled = false,
      AreDefaultContextMenusEnabled = false,
      AreDefaultScriptDialogsEnabled = false,
      AreDevToolsEnabled = false,
      AreHostObjectsAllowed = false,
      HiddenPdfToolbarItems = CoreWebView2PdfToolbarItems.None,
      IsBuiltInErrorPageEnabled = false,
      IsGeneralAutofillEnabled = true,
      IsNonClientRegionSupportEnabled = false,
      IsPasswordAutosaveEnabled = true,
      IsWebMessageEnabled = false,
      IsPinchZoomEnabled = false,
      IsSwipeNavigationEnabled = false,
      IsReputationCheckingRequired = false,
      IsScriptEnabled = true,
      IsStatusBarEnabled = false,
      IsZoomControlEnabled = false,
      UserAgent = _configuration.UserAgent
    };
  }

  /// <summary>
  /// The send result is discarded; this class receives the same message and hides itself.
  /// </summary>
  private void SetErrorMessage(string errorMessage, string? status = null) => _ = WeakReferenceMessenger.Default.Send(new ShowLoginError(errorMessage, status));
  private void SetLoading(string loadingMessage)
  {
    LoadingMessage = loadingMessage;
    IsLoading = true;
  }

  public void Receive(LoginErrorTryAgainClicked message) => Reload();
  public void Receive(TenantSelectionFormCanceled message) => Reload();
  /// <summary>
  /// Any error message, including ones this class sends, hides the login form.
  /// </summary>
  public void Receive(ShowLoginError message) => IsVisible = false;

  private void Reload()
  {
    SetLoadingWebView();
    // Relies on _usedLoginUri from StartLogin; the view performs the navigation through this
    // event.
    WebViewNavigate?.Invoke(_usedLoginUri!);
  }

  private void SetLoadingWebView()
  {
    IsVisible = true;
    // Clearing the steps keeps completions of earlier navigation IDs from matching after a reload.
    _navigationSteps.Clear();
    SetLoading(LoginWindowMessages.LoadingWebLogin);
  }

  /// <summary>
  /// Lets callers check whether a navigation ID passed the starting checks and is still tracked.
  /// </summary>
  public bool HasNavStep(ulong navigationId) => _navigationSteps.ContainsKey(navigationId);

  public event Action<WebViewSettings>? ApplyWebViewSettings;
  public event Action<Uri>? WebViewNavigate;
  public event Action? WebViewDispose;

  public void Dispose()
  {
    WeakReferenceMessenger.Default.UnregisterAll(this);
    WebViewDispose?.Invoke();
  }

  private string? GetProxyCommandLineSwitch()
  {
    if (_systemDefaultProxy == null)
    {
      return null;
    }

    // Trailing slashes are trimmed and the value quoted, so a proxy address ending in "/" is
    // passed without it.
    return $"--proxy-server=\"{_systemDefaultProxy.Trim('/')}\"";
  }

  public void OnBasicAuthenticationRequested(object? sender, CoreWebView2BasicAuthenticationRequestedEventArgs args)
  {
    IBasicAuthenticationRequestedEventArgs baArgs = _webViewEventArgsConverter.Convert(args);

    // Each failed check cancels the request so the web view does not prompt, and the navigation
    // then fails with a proxy-authentication status.
    if (!_settingsResource.UseDefaultProxy)
    {
      _logger.Warn("WebView requires proxy authentication but the client was configured to not use a proxy.");
      baArgs.Cancel = true;
      return;
    }

    if (string.IsNullOrEmpty(_systemDefaultProxy))
    {
      _logger.Debug($"Ignoring authentication request from '{baArgs.Uri}' as no system default proxy is configured.");
      baArgs.Cancel = true;
      return;
    }

    // Only challenges whose URI begins with the resolved system proxy, compared case-sensitively,
    // receive credentials.
    if (!baArgs.Uri.StartsWith(_systemDefaultProxy))
    {
      _logger.Debug(
        $"Ignoring authentication request from '{baArgs.Uri}' as the default system proxy is '{_systemDefaultProxy}'");
      baArgs.Cancel = true;
      return;
    }

    string? proxyUserName = _settingsResource.ProxyUserName;
    string? proxyPassword = _settingsResource.ProxyPassword;
    // Both user name and password are required; either one missing cancels the request.
    if (string.IsNullOrEmpty(proxyUserName) || string.IsNullOrEmpty(proxyPassword))
    {
      _logger.Warn("WebView requires proxy authentication but no proxy credentials were configured.");
      baArgs.Cancel = true;
      return;
    }

    baArgs.Response.UserName = _settingsResource.ProxyUserName;
    baArgs.Response.Password = _settingsResource.ProxyPassword;
    // Marks the proxy challenge as answered so HandleNavigationFailure stops reporting
    // proxy-authentication failures.
    _proxyAuthenticationHandled = true;
  }
}
