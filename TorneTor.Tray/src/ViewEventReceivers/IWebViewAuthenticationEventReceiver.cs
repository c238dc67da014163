/*
 * Handles WebView2 basic authentication requests, receiving the sender and the request arguments.
 */
using Microsoft.Web.WebView2.Core;

namespace TorneTor.Tray.ViewEventReceivers
{
    public interface IWebViewAuthenticationEventReceiver
    {
        void OnBasicAuthenticationRequested(object sender, CoreWebView2BasicAuthenticationRequestedEventArgs args);
    }
}
