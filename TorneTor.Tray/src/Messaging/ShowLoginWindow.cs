using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the window manager to show the login window. The reply tells whether the login
    /// succeeded and which tenants it added.
    /// </summary>
    public class ShowLoginWindow : RequestMessage<ShowLoginWindowResult>
    {
        public string Title { get; }

        /// <summary>
        /// Set when an account has to sign in again; null for a new login.
        /// </summary>
        public string ReAuthEmail { get; }

        public ShowLoginWindow()
        {
        }

        public ShowLoginWindow(string title, string reAuthEmail = null)
        {
            Title = title;
            ReAuthEmail = reAuthEmail;
        }
    }
}
