/*
 * Turns each WebView2 event-args type into the matching wrapper interface. The compile-time type
 * of the argument picks the overload, and each call builds a new wrapper over the same underlying
 * object.
 */
using TorneTor.Tray.Windows.Login.Forms.Model;
using Microsoft.Web.WebView2.Core;

namespace TorneTor.Tray.Windows.Login.Forms.ViewModel;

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
        // The response is wrapped too, so credentials set on the returned Response go straight
        // into args.Response.
        return new BasicAuthenticationRequestedEventArgs(args, new BasicAuthenticationResponse(args.Response));
    }
}
