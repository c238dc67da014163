namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the login window's view model to close the login window.
    /// </summary>
    public class CloseLoginWindow
    {
    }
}
