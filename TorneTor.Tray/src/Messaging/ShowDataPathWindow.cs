/*
 * Request message with no payload whose recipient replies with a bool.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging {
    public class ShowDataPathWindow : RequestMessage<bool> {

        public ShowDataPathWindow() { }

    }
}
