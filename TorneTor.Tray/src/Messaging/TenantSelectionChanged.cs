/*
 * A request message with no inputs whose recipient replies with a Task, so the sender can await
 * how the recipient handles it.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging
{
    public class TenantSelectionChanged : RequestMessage<Task>
    {
    }
}
