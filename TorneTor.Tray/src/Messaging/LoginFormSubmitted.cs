using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Sent by the login form with the authorization code of a finished sign-in; the reply is the
    /// task of the login that follows.
    /// </summary>
    public class LoginFormSubmitted : RequestMessage<Task>
    {
        public string AuthCode { get; }

        public LoginFormSubmitted()
        {
        }

        public LoginFormSubmitted(string authCode)
        {
            AuthCode = authCode;
        }
    }
}
