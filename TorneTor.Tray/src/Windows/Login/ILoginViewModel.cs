/*
 * Shows the login window with a title and an optional re-authentication email, then returns the
 * window's result.
 */
using TorneTor.Tray.Messaging;

namespace TorneTor.Tray.Windows.Login
{
    public interface ILoginViewModel : IViewModel
    {
        ShowLoginWindowResult Show(string title, string reAuthEmail = null);
    }
}
