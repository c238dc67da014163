using System.Linq.Expressions;

namespace TorneTor.Tray.ViewBehaviors
{
    using Microsoft.Web.WebView2.Core;
    using Microsoft.Web.WebView2.Wpf;

    /// <summary>
    /// Diese Struktur bündelt die Einstellungen des WebView, darunter die ausgeblendeten PDF-Toolbar-Elemente.
    /// </summary>
    public readonly record struct WebViewEnvironment(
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
    )
    {        
    }
}
