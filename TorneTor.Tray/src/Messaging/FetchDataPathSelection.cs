/*
 * A request message with no inputs; its recipient replies with a string, which the sender reads
 * from Response.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging
{
    public class FetchDataPathSelection : RequestMessage<string>
    {
    }
}
