/*
 * Maps each WebView2 event argument type to its interface wrapper through overloads of Convert, so
 * callers work only with the interfaces. The basic authentication overload also wraps the event's
 * Response, giving the request wrapper a response object whose credentials are written back to
 * WebView2.
 */
using DesktopClient.Tray.Windows.Login.Forms.Model;
using Microsoft.Web.WebView2.Core;

namespace DesktopClient.Tray.Windows.Login.Forms.ViewModel
{
    internal class WebViewEventArgsConverter : IWebViewEventArgsConverter
    {
        public INavigationCompletedEventArgs Convert(CoreWebView2NavigationCompletedEventArgs args)
        {
            return new NavigationCompletedEventArgs(args);
        }

        public INavigationStartingEventArgs Convert(CoreWebView2NavigationStartingEventArgs args)
        {
            return new NavigationStartingEventArgs(args);
        }

        public IWebViewInitializedEventArgs Convert(CoreWebView2InitializationCompletedEventArgs args)
        {
            return new WebViewInitializedEventArgs(args);
        }

        public IBasicAuthenticationRequestedEventArgs Convert(CoreWebView2BasicAuthenticationRequestedEventArgs args)
        {
            return new BasicAuthenticationRequestedEventArgs(args, new BasicAuthenticationResponse(args.Response));
        }
    }
}
