/*
 * Event whose asynchronous handler initializes a WebView2 with the given environment options and
 * returns a task.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Threading.Tasks;

namespace TorneTor.Tray.ViewModelBehavior
{
    internal interface IWebViewInitializeBehavior
    {
        event Func<CoreWebView2EnvironmentOptions, Task> WebViewInitialize;
    }
}
