/*
 * Exposes the outcome of a WebView2 navigation through INavigationCompletedEventArgs, with each
 * property forwarding to the wrapped object on every read.
 */
using Microsoft.Web.WebView2.Core;

namespace TorneTor.Tray.Windows.Login.Forms.Model;

public class NavigationCompletedEventArgs : INavigationCompletedEventArgs
{
    private readonly CoreWebView2NavigationCompletedEventArgs _navigationCompletedEventArgs;

    public bool IsSuccess => _navigationCompletedEventArgs.IsSuccess;
    public ulong NavigationId => _navigationCompletedEventArgs.NavigationId;
    public int HttpStatusCode => _navigationCompletedEventArgs.HttpStatusCode;
    public CoreWebView2WebErrorStatus WebErrorStatus => _navigationCompletedEventArgs.WebErrorStatus;

    public NavigationCompletedEventArgs(CoreWebView2NavigationCompletedEventArgs navigationCompletedEventArgs)
    {
        // Rejecting null here makes a missing argument fail at construction rather than at the
        // first property read.
        ArgumentNullException.ThrowIfNull(navigationCompletedEventArgs);

        _navigationCompletedEventArgs = navigationCompletedEventArgs;
    }
}
