using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the window manager to show the settings window; the reply is the task of showing it.
    /// </summary>
    public class ShowSettingsWindow : RequestMessage<Task>
    {
    }
}
