/*
 * Empty marker message that the close-all-open-windows handler sends through WindowNotifier on the
 * app dispatcher.
 */
namespace TorneTor.Tray.Messaging
{
    public class CloseAllVisibleWindows
    {
    }
}
