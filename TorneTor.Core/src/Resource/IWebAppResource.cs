/*
 * Opens an entry, given as a RegistryEntry or an IEntryWrapper, or a user's trash in the web app,
 * each call yielding a bool.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;
using TorneTor.Utils.Entry;

namespace TorneTor.Resource;

public interface IWebAppResource
{
    Task<bool> OpenInWebAppAsync(RegistryEntry entry, CancellationToken cToken);
    Task<bool> OpenInWebAppAsync(IEntryWrapper entry, CancellationToken cToken);
    Task<bool> OpenTrashInWebAppAsync(string userId, CancellationToken cToken);
}
