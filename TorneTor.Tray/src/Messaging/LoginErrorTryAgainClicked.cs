namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Sent by the login error page when the user asks to try the login again.
    /// </summary>
    public class LoginErrorTryAgainClicked
    {
    }
}
