/*
 * Builds location browser item view models asynchronously at three levels: all tenants, one user's
 * top level, and the children of a collection or folder. Every call takes the browser settings and
 * a cancellation token, so a slow load can be abandoned.
 */
using TorneTor.Resource.Location;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Tray.Controls
{
    public interface ILocationBrowserItemFactory
    {
        Task<IList<LocationBrowserItemViewModel>> LoadCollectionOrFolderChildrenAsync(string userId, string collectionId, string folderId, LocationBrowserSettings settings, CancellationToken cToken);

        Task<IList<LocationBrowserItemViewModel>> LoadAllTenantsAsync(LocationBrowserSettings settings, CancellationToken cToken);

        Task<IList<LocationBrowserItemViewModel>> LoadTopLevelForUserAsync(string userId, LocationBrowserSettings settings, CancellationToken cToken);
    }
}
