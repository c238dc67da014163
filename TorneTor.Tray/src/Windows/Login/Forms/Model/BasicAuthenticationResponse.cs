/*
 * Adapts a WebView2 basic-authentication response to IBasicAuthenticationResponse; UserName and
 * Password keep no state of their own and read and write the wrapped response directly.
 */
using Microsoft.Web.WebView2.Core;

namespace TorneTor.Tray.Windows.Login.Forms.Model;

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


    /// <summary>
    /// There is no null check here, so a null argument fails only on first property access.
    /// </summary>
    public BasicAuthenticationResponse(CoreWebView2BasicAuthenticationResponse authenticationResponse)
    {
        _authenticationResponse = authenticationResponse;
    }
}
