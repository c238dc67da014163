/*
 * Shows the link creator window asynchronously for the given registry entry.
 */
using System.Threading.Tasks;

using TorneTor.Persistence.Registry;

namespace TorneTor.Tray.Windows.PublicLink
{
    public interface ILinkCreatorWindowViewModel : IViewModel
    {
        Task ShowAsync(RegistryEntry registryEntry);
    }
}
