/*
 * A request message with no payload, answered with a Task that senders can await.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging
{
    public class RefreshSettingsWindowAsync : RequestMessage<Task>
    {
    }
}
