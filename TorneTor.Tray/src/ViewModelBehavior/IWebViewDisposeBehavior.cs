/*
 * Event asking for the WebView control to be disposed.
 */
using System;

namespace TorneTor.Tray.ViewModelBehavior
{
    internal interface IWebViewDisposeBehavior
    {
        event Action WebViewDispose;
    }
}
