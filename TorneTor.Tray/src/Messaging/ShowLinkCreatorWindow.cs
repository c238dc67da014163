using TorneTor.Persistence.Registry;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the window manager to show the public link creator for an entry.
    /// </summary>
    public class ShowLinkCreatorWindow
    {
        public RegistryEntry Entry { get; }

        public ShowLinkCreatorWindow()
        {
        }

        public ShowLinkCreatorWindow(RegistryEntry entry)
        {
            Entry = entry;
        }
    }
}
