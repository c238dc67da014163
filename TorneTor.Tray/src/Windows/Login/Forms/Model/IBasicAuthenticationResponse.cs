/*
 * A settable user name and password pair that answers a basic-authentication request.
 */
namespace TorneTor.Tray.Windows.Login.Forms.Model
{
    public interface IBasicAuthenticationResponse
    {
        string UserName { get; set; }

        string Password { get; set; }
    }
}
