/*
 * Shows the search window, or updates its scope, for a registry entry with an optional search
 * term.
 */
using System.Threading.Tasks;

using TorneTor.Persistence.Registry;

namespace TorneTor.Tray.Windows.Search
{
    public interface ISearchWindowViewModel : IViewModel
    {
        Task ShowAsync(RegistryEntry scope, string searchTerm = null);

        Task UpdateScopeAsync(RegistryEntry scope, string searchTerm = null);
    }
}
