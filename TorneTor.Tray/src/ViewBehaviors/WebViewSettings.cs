/*
 * Immutable bundle of WebView2 settings values, including the user agent and which PDF toolbar
 * items to hide.
 */
using Microsoft.Web.WebView2.Core;

namespace TorneTor.Tray.ViewBehaviors
{
    /// <summary>
    /// As a readonly record struct it has value equality, so two instances with the same values
    /// compare equal.
    /// </summary>
    public readonly record struct WebViewSettings(
        bool AreDefaultContextMenusEnabled,
        bool AreDefaultScriptDialogsEnabled,
        bool AreDevToolsEnabled,
        bool AreHostObjectsAllowed,
        bool IsBuiltInErrorPageEnabled,
        bool IsScriptEnabled,
        bool IsStatusBarEnabled,
        bool IsWebMessageEnabled,
        bool IsZoomControlEnabled,
        string UserAgent,
        bool AreBrowserAcceleratorKeysEnabled,
        bool IsGeneralAutofillEnabled,
        bool IsPasswordAutosaveEnabled,
        bool IsPinchZoomEnabled,
        bool IsSwipeNavigationEnabled,
        CoreWebView2PdfToolbarItems HiddenPdfToolbarItems,
        bool IsReputationCheckingRequired,
        bool IsNonClientRegionSupportEnabled
    );
}
