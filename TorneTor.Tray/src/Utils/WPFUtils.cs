/*
 * Gathers WPF helpers for the tray views: clearing focus, searching the visual tree, locking
 * controls set by an administrator, copying to the clipboard and probing for the WebView2 runtime.
 * The static Register methods connect a view model to its controls. Each checks which behaviour
 * interfaces the view model implements and subscribes control actions to those events, so the view
 * model can drive a password box, a WebView2 or key handling without referencing the control.
 * Handlers are only added, never removed, so registering the same pair twice subscribes twice.
 */
using TorneTor.Localization;
using TorneTor.Tray.Controls;
using TorneTor.Tray.ViewModelBehavior;
using TorneTor.Tray.ViewBehaviors;
using TorneTor.Tray.ViewBehaviors.PasswordBox;
using TorneTor.Tray.ViewEventReceivers;
using log4net;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TextBox = System.Windows.Controls.TextBox;

namespace TorneTor.Tray.Utils
{
    class WPFUtils : IWPFUtils
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(WPFUtils));

        public void UnFocusControl(IInputElement focusedControl)
        {
            // Logical focus is cleared in the element's focus scope, then keyboard focus is
            // cleared; an input that is not a DependencyObject only gets the keyboard clear.
            if (focusedControl is DependencyObject dependencyObject)
            {
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(dependencyObject), null);
            }
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Depth-first search that returns the first visual whose exact type is T; subclasses of T
        /// do not match, and null means none was found. ApplyTemplate runs on each framework
        /// element it visits, so template parts exist as children before they are counted.
        /// </summary>
        public static T GetDescendantByType<T>(Visual element) where T : Visual
        {
            if (element == null) return null;
            if (element.GetType() == typeof(T)) return (T)element;
            T foundElement = null;
            if (element is FrameworkElement frameworkElement)
            {
                frameworkElement.ApplyTemplate();
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                // The `as Visual` cast yields null for a child that is not a Visual, which the
                // recursive call treats as no match.
                foundElement = GetDescendantByType<T>(VisualTreeHelper.GetChild(element, i) as Visual);
                if (foundElement != null)
                    break;
            }
            return foundElement;
        }

        public static void AdminLockControls(Control[] controls)
        {
            // Each control is disabled, yet its tooltip still shows, so the user can see why the
            // setting cannot be changed.
            foreach (Control control in controls) {
                control.IsEnabled = false;
                ToolTipService.SetShowOnDisabled(control, true);
                control.ToolTip = Messages.SettingSetByAdministrator;
            }
        }

        public static void RegisterViewPasswordBoxHandling(object viewModel, PasswordBox passwordBox)
        {
            if (viewModel is IPasswordBoxHarvestBehavior harvestBehavior)
            {
                // The lambdas capture passwordBox with null-conditional access: for a null box,
                // harvest returns null and clear does nothing.
                harvestBehavior.HarvestPassword += () => passwordBox?.SecurePassword;
            }
            if (viewModel is IPasswordBoxClearBehavior clearBehavior)
            {
                clearBehavior.ClearPasswordBox += () => passwordBox?.Clear();
            }
            if (viewModel is IPasswordBoxLoadBehavior loadBehavior)
            {
                loadBehavior.LoadPassword += (password) => { if (passwordBox != null) passwordBox.Password = password; };
            }
        }

        public static void RegisterViewPasswordBoxHandling(object viewModel, PasswordBoxWithReveal passwordBox)
        {
            if (viewModel is IPasswordBoxHarvestBehavior harvestBehavior)
            {
                // Harvest and clear subscribe method groups bound to passwordBox, so passwordBox
                // must be non-null when this runs; only the load lambda checks for null.
                harvestBehavior.HarvestPassword += passwordBox.GetSecurePassword;
            }
            if (viewModel is IPasswordBoxClearBehavior clearBehavior)
            {
                clearBehavior.ClearPasswordBox += passwordBox.ClearPassword;
            }
            if (viewModel is IPasswordBoxLoadBehavior loadBehavior)
            {
                loadBehavior.LoadPassword += (password) => passwordBox?.LoadPassword(password);
            }
        }

        /// <summary>
        /// Wires the view model's web view behaviours to the WebView2 control: settings are applied
        /// and the authentication receiver hooked once the core web view exists, navigation sets
        /// the source, and dispose tears the control down.
        /// </summary>
        public static void RegisterViewWebViewHandling(object viewModel, WebView2 webView)
        {
            if (viewModel is IWebViewSettingsBehavior settingsBehavior)
            {
                // Settings are written into CoreWebView2.Settings, which exists only after the
                // core web view is initialized, so ApplyWebViewSettings has to be raised after
                // WebViewInitialize has completed.
                settingsBehavior.ApplyWebViewSettings += settings => OnApplyWebViewSettings(webView, settings);
            }
            if (viewModel is IWebViewNavigationBehavior navigationBehavior)
            {
                navigationBehavior.WebViewNavigate += uri => webView.Source = uri;
            }
            if (viewModel is IWebViewDisposeBehavior disposeBehavior)
            {
                disposeBehavior.WebViewDispose += webView.Dispose;
            }
            if (viewModel is IWebViewInitializeBehavior initializeBehavior)
            {
                initializeBehavior.WebViewInitialize += options => OnWebViewInitializeAsync(webView, options);
            }
            if (viewModel is IWebViewAuthenticationEventReceiver authenticationEventReceiver)
            {
                // The receiver is attached only after a successful initialization; if
                // initialization fails, basic-authentication requests never reach it.
                webView.CoreWebView2InitializationCompleted += (_, args) =>
                {
                    if (args.IsSuccess)
                    {
                        OnWebViewInitialized(webView, authenticationEventReceiver);
                    }
                };
            }
        }

        private static void OnWebViewInitialized(WebView2 webView, IWebViewAuthenticationEventReceiver authenticationEventReceiver)
        {
            webView.CoreWebView2.BasicAuthenticationRequested += authenticationEventReceiver.OnBasicAuthenticationRequested;
        }

        private static void OnApplyWebViewSettings(WebView2 webView, Tray.ViewBehaviors.WebViewSettings settings)
        {
            CopySettings(settings, webView.CoreWebView2.Settings);
        }

        /// <summary>
        /// Copies each option one to one; a new WebViewSettings property takes effect only once it
        /// gets its own line here.
        /// </summary>
        private static void CopySettings(Tray.ViewBehaviors.WebViewSettings sourceSettings, CoreWebView2Settings targetSettings)
        {
            targetSettings.AreBrowserAcceleratorKeysEnabled = sourceSettings.AreBrowserAcceleratorKeysEnabled;
            targetSettings.AreDefaultContextMenusEnabled = sourceSettings.AreDefaultContextMenusEnabled;
            targetSettings.AreDefaultScriptDialogsEnabled = sourceSettings.AreDefaultScriptDialogsEnabled;
            targetSettings.AreDevToolsEnabled = sourceSettings.AreDevToolsEnabled;
            targetSettings.AreHostObjectsAllowed = sourceSettings.AreHostObjectsAllowed;
            targetSettings.HiddenPdfToolbarItems = sourceSettings.HiddenPdfToolbarItems;
            targetSettings.IsBuiltInErrorPageEnabled = sourceSettings.IsBuiltInErrorPageEnabled;
            targetSettings.IsGeneralAutofillEnabled = sourceSettings.IsGeneralAutofillEnabled;
            targetSettings.IsNonClientRegionSupportEnabled = sourceSettings.IsNonClientRegionSupportEnabled;
            targetSettings.IsPasswordAutosaveEnabled = sourceSettings.IsPasswordAutosaveEnabled;
            targetSettings.IsWebMessageEnabled = sourceSettings.IsWebMessageEnabled;
            targetSettings.IsPinchZoomEnabled = sourceSettings.IsPinchZoomEnabled;
            targetSettings.IsSwipeNavigationEnabled = sourceSettings.IsSwipeNavigationEnabled;
            targetSettings.IsReputationCheckingRequired = sourceSettings.IsReputationCheckingRequired;
            targetSettings.IsScriptEnabled = sourceSettings.IsScriptEnabled;
            targetSettings.IsStatusBarEnabled = sourceSettings.IsStatusBarEnabled;
            targetSettings.IsZoomControlEnabled = sourceSettings.IsZoomControlEnabled;
            targetSettings.UserAgent = sourceSettings.UserAgent;
        }

        /// <summary>
        /// The created environment is passed to EnsureCoreWebView2Async below, so the web view
        /// starts with these options.
        /// </summary>
        private static async Task OnWebViewInitializeAsync(WebView2 webView, CoreWebView2EnvironmentOptions? settings)
        {
            // Null browser and user-data folders let WebView2 use its default locations.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, null, settings);
            await webView.EnsureCoreWebView2Async(environment);
        }

        public void CopyTextToClipboard(string text)
        {
            // WPF's Clipboard must be used from an STA thread, such as the UI thread.
            Clipboard.SetText(text);
        }

        public static void RegisterTextBoxPreviewKeyDownEvent(object viewModel, TextBox textBox)
        {
            if (viewModel is ITextBoxPreviewKeyDownBehavior previewKeyDownBehavior)
            {
                // PreviewKeyDown is a tunnelling event, so the view model sees each key before the
                // TextBox handles it.
                textBox.PreviewKeyDown += previewKeyDownBehavior.OnPreviewKeyDown;
            }
        }

        public bool IsWebViewRuntimeAvailable()
        {
            try
            {
                // A null or blank version string counts as no runtime, and any exception from the
                // probe is logged at debug level and also reported as false.
                return !string.IsNullOrWhiteSpace(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch (Exception e)
            {
                _logger.Debug("Error requesting web view browser version", e);
                return false;
            }
        }
    }
}
