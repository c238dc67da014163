/*
 * A message carrying a placeholder path. AppNotifications builds it with the path and posts it
 * through WindowNotifier; the parameterless constructor leaves the path null.
 */
namespace TorneTor.Tray.Messaging
{
    public class ShowPlaceholderDebugWindow
    {
        public string PlaceholderPath { get; private set; }

        public ShowPlaceholderDebugWindow()
        {
        }

        public ShowPlaceholderDebugWindow(string placeholderPath)
        {
            PlaceholderPath = placeholderPath;
        }
    }
}
