/*
 * Data for a navigation that is starting: its URI, a redirect flag, the navigation id and a
 * settable cancel flag.
 */
namespace TorneTor.Tray.Windows.Login.Forms.Model
{
    public interface INavigationStartingEventArgs
    {
        string Uri { get; }

        bool IsRedirected { get; }

        ulong NavigationId { get; }

        bool Cancel { get; set; }
    }
}
