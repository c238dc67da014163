using TorneTor.Model.Update;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the window manager to show the update window for an update; the reply completes with
    /// the user's answer.
    /// </summary>
    public class ShowUpdateWindow : AsyncRequestMessage<bool?>
    {
        public ClientUpdate Update { get; }

        public ShowUpdateWindow()
        {
        }

        public ShowUpdateWindow(ClientUpdate update)
        {
            Update = update;
        }
    }
}
