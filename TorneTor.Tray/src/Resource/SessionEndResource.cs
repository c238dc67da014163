/*
 * Shows the hidden helper window before wrapping it, so the window already has a native handle
 * when SessionEndOperation reads it in its constructor.
 */
using TorneTor.Tray.Windows;

namespace TorneTor.Tray.Resource
{
    public class SessionEndResource : ISessionEndResource
    {
        public ISessionEndOperation BeginSessionEndOperation()
        {
            var hiddenSessionEndWindow = new HiddenShutdownHelperWindow();
            hiddenSessionEndWindow.Show();

            return new SessionEndOperation(hiddenSessionEndWindow);
        }
    }
}
