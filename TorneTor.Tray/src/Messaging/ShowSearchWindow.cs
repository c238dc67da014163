using TorneTor.Persistence.Registry;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the window manager to show the search window for a scope and a search term, or to
    /// update the open one with them.
    /// </summary>
    public class ShowSearchWindow
    {
        public RegistryEntry SearchScope { get; }

        public string SearchTerm { get; }

        public ShowSearchWindow()
        {
        }

        public ShowSearchWindow(RegistryEntry searchScope, string searchTerm)
        {
            SearchScope = searchScope;
            SearchTerm = searchTerm;
        }
    }
}
