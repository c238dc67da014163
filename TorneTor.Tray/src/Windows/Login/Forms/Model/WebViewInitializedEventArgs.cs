/*
 * Presents the result of WebView2 initialization as IWebViewInitializedEventArgs, forwarding
 * IsSuccess and the initialization exception from the wrapped object.
 */
using Microsoft.Web.WebView2.Core;
using System;

namespace TorneTor.Tray.Windows.Login.Forms.Model;

public class WebViewInitializedEventArgs : IWebViewInitializedEventArgs
{
    private readonly CoreWebView2InitializationCompletedEventArgs _initializationCompletedEventArgs;

    public bool IsSuccess => _initializationCompletedEventArgs.IsSuccess;
    /// <summary>
    /// This is nullable because the wrapped args carry an exception only when initialization fails.
    /// </summary>
    public Exception? InitializationException => _initializationCompletedEventArgs.InitializationException;

    public WebViewInitializedEventArgs(CoreWebView2InitializationCompletedEventArgs initializationCompletedEventArgs)
    {
        _initializationCompletedEventArgs = initializationCompletedEventArgs;
    }
}
