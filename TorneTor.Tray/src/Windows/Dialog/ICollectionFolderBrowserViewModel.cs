/*
 * Shows a collection and folder browser dialog for a user and a set of registry entries, with an
 * optional backend id restriction that defaults to null.
 */
using TorneTor.Persistence.Registry;
using TorneTor.Utils.Dialog;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorneTor.Tray.Windows.Dialog
{
    public interface ICollectionFolderBrowserViewModel : IUniqueViewModel
    {
        Task<CollectionFolderBrowserResult> ShowDialogAsync(string userId, IEnumerable<RegistryEntry> entries, string restrictedBackendId = null);
    }
}
