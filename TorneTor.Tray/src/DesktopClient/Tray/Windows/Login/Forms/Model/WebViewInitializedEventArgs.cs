/*
 * Exposes a WebView2 initialization-completed result through IWebViewInitializedEventArgs,
 * forwarding IsSuccess and the initialization exception from the wrapped event on each read, so a
 * handler can tell a failed start from a successful one.
 */
using Microsoft.Web.WebView2.Core;

namespace DesktopClient.Tray.Windows.Login.Forms.Model
{
    public class WebViewInitializedEventArgs : IWebViewInitializedEventArgs
    {
        private readonly CoreWebView2InitializationCompletedEventArgs _initializationCompletedEventArgs;

        public bool IsSuccess => _initializationCompletedEventArgs.IsSuccess;

        public Exception InitializationException => _initializationCompletedEventArgs.InitializationException;

        public WebViewInitializedEventArgs(CoreWebView2InitializationCompletedEventArgs initializationCompletedEventArgs)
        {
            _initializationCompletedEventArgs = initializationCompletedEventArgs;
        }
    }
}
