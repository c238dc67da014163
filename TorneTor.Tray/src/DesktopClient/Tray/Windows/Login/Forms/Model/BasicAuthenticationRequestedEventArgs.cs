/*
 * Adapts a WebView2 basic authentication request to IBasicAuthenticationRequestedEventArgs. Uri
 * and Cancel pass straight through to the WebView2 event, so setting Cancel acts on the live
 * request, while Response is the wrapper handed in at construction rather than read from the
 * event.
 */
using Microsoft.Web.WebView2.Core;

namespace DesktopClient.Tray.Windows.Login.Forms.Model
{
    public class BasicAuthenticationRequestedEventArgs : IBasicAuthenticationRequestedEventArgs
    {
        private readonly CoreWebView2BasicAuthenticationRequestedEventArgs _authenticationRequestedEventArgs;

        public string Uri => _authenticationRequestedEventArgs.Uri;

        public IBasicAuthenticationResponse Response { get; }

        public bool Cancel
        {
            get => _authenticationRequestedEventArgs.Cancel;
            set => _authenticationRequestedEventArgs.Cancel = value;
        }

        public BasicAuthenticationRequestedEventArgs(CoreWebView2BasicAuthenticationRequestedEventArgs authenticationRequestedEventArgs, IBasicAuthenticationResponse authenticationResponse)
        {
            _authenticationRequestedEventArgs = authenticationRequestedEventArgs;
            Response = authenticationResponse;
        }
    }
}
