/*
 * Maps four WebView2 core event-argument types onto the application's own model interfaces. Each
 * overload of Convert handles one event type, so consumers can depend on the model interfaces
 * instead of the WebView2 argument classes.
 */
using System;

using TorneTor.Tray.Windows.Login.Forms.Model;

using Microsoft.Web.WebView2.Core;

namespace TorneTor.Tray.Windows.Login.Forms.ViewModel
{
    public interface IWebViewEventArgsConverter
    {
        INavigationCompletedEventArgs Convert(CoreWebView2NavigationCompletedEventArgs args);

        INavigationStartingEventArgs Convert(CoreWebView2NavigationStartingEventArgs args);

        IWebViewInitializedEventArgs Convert(CoreWebView2InitializationCompletedEventArgs args);

        IBasicAuthenticationRequestedEventArgs Convert(CoreWebView2BasicAuthenticationRequestedEventArgs args);
    }
}
