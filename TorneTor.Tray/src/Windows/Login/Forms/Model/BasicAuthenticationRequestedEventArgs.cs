/*
 * Wraps a WebView2 basic-authentication request behind IBasicAuthenticationRequestedEventArgs,
 * reading Uri and Cancel from the wrapped object and exposing whatever credential response the
 * caller passed in.
 */
using Microsoft.Web.WebView2.Core;

namespace TorneTor.Tray.Windows.Login.Forms.Model;

public class BasicAuthenticationRequestedEventArgs : IBasicAuthenticationRequestedEventArgs
{
    private readonly CoreWebView2BasicAuthenticationRequestedEventArgs _authenticationRequestedEventArgs;

    public string Uri => _authenticationRequestedEventArgs.Uri;
    public IBasicAuthenticationResponse Response { get; }

    /// <summary>
    /// Writes through to the wrapped WebView2 args, so setting it changes the request itself.
    /// </summary>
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
