/*
 * Adapts a WebView2 navigation-starting event to INavigationStartingEventArgs; Uri, redirect state
 * and navigation id are forwarded on each read, and setting Cancel writes straight to the wrapped
 * event, which is how a handler stops the navigation.
 */
using Microsoft.Web.WebView2.Core;

namespace DesktopClient.Tray.Windows.Login.Forms.Model
{
    public class NavigationStartingEventArgs : INavigationStartingEventArgs
    {
        private readonly CoreWebView2NavigationStartingEventArgs _navigationStartingEventArgs;

        public string Uri => _navigationStartingEventArgs.Uri;

        public bool IsRedirected => _navigationStartingEventArgs.IsRedirected;

        public ulong NavigationId => _navigationStartingEventArgs.NavigationId;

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
}
