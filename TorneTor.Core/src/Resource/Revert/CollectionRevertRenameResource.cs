/*
 * Reverts a forbidden collection rename by handing the work to the shared rename-revert resource,
 * passing the error code through unchanged. It shows an error toast only when that resource
 * reports success and notifyUser is true.
 */
using TorneTor.Localization;
using TorneTor.Notification;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Revert;

public class CollectionRevertRenameResource : IRevertResource
{
    private readonly IRevertRenameResource _revertRenameResource;

    public CollectionRevertRenameResource(
        IRevertRenameResource revertRenameResource)
    {
        _revertRenameResource = revertRenameResource;
    }

    public async Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
    {
        // A false result skips the toast, so the user hears only about reverts that actually took
        // place.
        if (!await _revertRenameResource.RevertRenameAsync(entry, errorCode, cToken))
        {
            return;
        }

        if (notifyUser)
        {
            Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.CollectionRenameForbiddenRevert, entry));
        }
    }
}
