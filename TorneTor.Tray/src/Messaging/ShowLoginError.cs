namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Switches the login window to its error page with this message; Status is an optional
    /// detail such as an HTTP status.
    /// </summary>
    public class ShowLoginError
    {
        public string Message { get; }

        public string Status { get; }

        public ShowLoginError()
        {
        }

        public ShowLoginError(string message, string status)
        {
            Message = message;
            Status = status;
        }
    }
}
