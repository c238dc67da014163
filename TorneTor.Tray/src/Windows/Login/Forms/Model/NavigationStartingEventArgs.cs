/*
 * Wraps WebView2 navigation-starting args for INavigationStartingEventArgs; the read-only
 * properties forward to the wrapped object and Cancel writes back to it.
 */
using Microsoft.Web.WebView2.Core;

namespace TorneTor.Tray.Windows.Login.Forms.Model;

public class NavigationStartingEventArgs : INavigationStartingEventArgs
{
    private readonly CoreWebView2NavigationStartingEventArgs _navigationStartingEventArgs;

    public string Uri => _navigationStartingEventArgs.Uri;
    public bool IsRedirected => _navigationStartingEventArgs.IsRedirected;
    public ulong NavigationId => _navigationStartingEventArgs.NavigationId;
    /// <summary>
    /// Setting this to true cancels the navigation through the wrapped WebView2 args, because the
    /// setter assigns to them directly.
    /// </summary>
    public bool Cancel
    {
        get => _navigationStartingEventArgs.Cancel;
        set => _navigationStartingEventArgs.Cancel = value;
    }

    public NavigationStartingEventArgs(CoreWebView2NavigationStartingEventArgs navigationStartingEventArgs)
    {
        _navigationStartingEventArgs = navigationStartingEventArgs;
    }
}
