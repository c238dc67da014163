/*
 * Read-only adapter exposing a WebView2 navigation-completed event through
 * INavigationCompletedEventArgs; success flag, navigation id, HTTP status and web error status are
 * all forwarded to the wrapped event on each read.
 */
using Microsoft.Web.WebView2.Core;

namespace DesktopClient.Tray.Windows.Login.Forms.Model
{
    public class NavigationCompletedEventArgs : INavigationCompletedEventArgs
    {
        private readonly CoreWebView2NavigationCompletedEventArgs _navigationCompletedEventArgs;

        public bool IsSuccess => _navigationCompletedEventArgs.IsSuccess;

        public ulong NavigationId => _navigationCompletedEventArgs.NavigationId;

        public int HttpStatusCode => _navigationCompletedEventArgs.HttpStatusCode;

        public CoreWebView2WebErrorStatus WebErrorStatus => _navigationCompletedEventArgs.WebErrorStatus;

        public NavigationCompletedEventArgs(CoreWebView2NavigationCompletedEventArgs navigationCompletedEventArgs)
        {
            // Rejecting null up front means no property read can hit a null wrapped event later.
            ArgumentNullException.ThrowIfNull(navigationCompletedEventArgs, nameof(navigationCompletedEventArgs));

            _navigationCompletedEventArgs = navigationCompletedEventArgs;
        }
    }
}
