/*
 * Outcome of a finished WebView2 navigation: a success flag, the navigation id, the HTTP status
 * code and the WebView2 web error status.
 */
using Microsoft.Web.WebView2.Core;

namespace TorneTor.Tray.Windows.Login.Forms.Model
{
    public interface INavigationCompletedEventArgs
    {
        bool IsSuccess { get; }

        ulong NavigationId { get; }

        int HttpStatusCode { get; }

        CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }
}
