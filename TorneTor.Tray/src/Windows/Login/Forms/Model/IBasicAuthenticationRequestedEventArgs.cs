/*
 * Data for a basic-authentication request: the target URI, a response that holds credentials, and
 * a settable cancel flag.
 */
namespace TorneTor.Tray.Windows.Login.Forms.Model
{
    public interface IBasicAuthenticationRequestedEventArgs
    {
        string Uri { get; }

        IBasicAuthenticationResponse Response { get; }

        bool Cancel { get; set; }
    }
}
