/*
 * Event carrying the URI that a WebView should navigate to.
 */
using System;

namespace TorneTor.Tray.ViewModelBehavior
{
    internal interface IWebViewNavigationBehavior
    {
        event Action<Uri> WebViewNavigate;
    }
}
