/*
 * Shows a warning notification about a registry entry unless that entry is being pinned. An entry
 * counts as pinning if the placeholder info store marks it as implicitly pinning, or if its parent
 * has the PinInProgress status in the registry database. The in-memory check runs first, so the
 * database is queried only when that check says the entry is not pinning. The file-too-large
 * variant passes the file name and readable forms of the requested size and the limit as format
 * arguments to the localized message.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Common.Utils;
using TorneTor.FileSystem.Exceptions;
using TorneTor.Localization.Features.CFCallbacks;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;

namespace TorneTor.FileSystem.Resources;

public class HydrationWarningResource(IDbExecutor dbExecutor, IPlaceholderInfoStoreResource placeholderInfoStore) : IHydrationWarningResource
{
    private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(HydrationWarningResource));

    private readonly IDbExecutor _dbExecutor = dbExecutor;
    private readonly IPlaceholderInfoStoreResource _placeholderInfoStore = placeholderInfoStore;

    public Task WarnFileTooLargeIfNotPinningAsync(RegistryEntry entry, FileSizeLimitExceededException exception, CancellationToken cToken)
    {
        return WarnIfNotPinningAsync(entry,
            FetchDataCallbackMessages.FileTooLargeWarningTitle,
            string.Format(FetchDataCallbackMessages.FileTooLargeWarningMessage, entry.FileName, StringUtils.GetReadableFileSize(exception.BytesRequested), StringUtils.GetReadableFileSize(exception.FileSizeLimit)),
            cToken);
    }

    public async Task WarnIfNotPinningAsync(RegistryEntry entry, string title, string message, CancellationToken cToken)
    {
        bool isPinning = _placeholderInfoStore.IsImplicitlyPinning(entry.Id);
        if (!isPinning)
        {
            isPinning = await IsParentStatusPinningAsync(entry, cToken);
        }

        if (isPinning)
        {
            return;
        }

        // The dialog delegate may be unset; in that case no notification appears and the method
        // still completes normally.
        Notifications.ShowNotificationDialog?.Invoke(
            NotificationSeverity.WARNING,
            title,
            message,
            false,
            null,
            false);
    }

    private async Task<bool> IsParentStatusPinningAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // Any exception here, cancellation included, is logged and counted as not pinning, so the
        // warning is shown and the call does not fail.
        try
        {
            var parentStatus = await _dbExecutor.InvokeAsync(
                (IRegistryPersistence persistence, CancellationToken token) => persistence.GetStatusByIdAsync(entry.ParentId, token),
                cToken);

            // A missing parent status counts as not pinning; otherwise only the PinInProgress flag
            // decides.
            return parentStatus is not null
                && ((RegistryStatus)parentStatus).HasFlag(RegistryStatus.PinInProgress);
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to determine parent status", ex);
        }

        return false;
    }
}
