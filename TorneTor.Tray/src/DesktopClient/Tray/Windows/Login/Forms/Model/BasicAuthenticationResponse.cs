/*
 * Wraps a WebView2 basic authentication response behind IBasicAuthenticationResponse; UserName and
 * Password are read from and written to the wrapped object on every access, so values set through
 * this wrapper land directly on the WebView2 response instead of a copy.
 */
using Microsoft.Web.WebView2.Core;

namespace DesktopClient.Tray.Windows.Login.Forms.Model
{
    public class BasicAuthenticationResponse : IBasicAuthenticationResponse
    {
        private readonly CoreWebView2BasicAuthenticationResponse _authenticationResponse;

        public string UserName
        {
            get => _authenticationResponse.UserName;
            set => _authenticationResponse.UserName = value;
        }

        public string Password
        {
            get => _authenticationResponse.Password;
            set => _authenticationResponse.Password = value;
        }

        public BasicAuthenticationResponse(CoreWebView2BasicAuthenticationResponse authenticationResponse)
        {
            _authenticationResponse = authenticationResponse;
        }
    }
}
