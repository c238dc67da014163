/*
 * Finds users the database marks as un-syncable, warns about them with a toast, and tries to
 * delete their local data. Each cycle loads those users, shows a notification if none has been
 * shown since the last successful deletion, then calls the deletion resource. _notificationShown
 * stops the toast from repeating while deletion keeps failing, and it is reset only after a full
 * deletion. After that reset the login window is shown if no active user is left. Load failures
 * count as an empty list, and deletion failures are logged and retried on the next cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.User;
using TorneTor.Resource.Groups;
using TorneTor.Resource.Users;
using TorneTor.Rest.Clients.User;
using log4net;
using Ninject;

namespace TorneTor.Service.Sync
{
    public class DeleteUserService : ServiceComponent
    {
        private readonly IDbExecutor _dbExecutor;
        private readonly IUserResource _userResource;
        private readonly IUserDeletionResource _userDeletionResource;
        
        private readonly ILog _logger = LogManager.GetLogger(typeof (DeleteUserService));

        /// <summary>
        /// Set by each Show* method; cleared only after a full deletion, so a toast appears at most
        /// once per batch of un-syncable users.
        /// </summary>
        private bool _notificationShown;

        [Inject]
        public DeleteUserService(
            IDbExecutor dbExecutor,
            IUserResource userResource,
            IUserDeletionResource userDeletionResource)
        {
            _dbExecutor = dbExecutor;
            _userResource = userResource;
            _userDeletionResource = userDeletionResource;
        }

        protected override async Task DoWorkAsync(CancellationToken cToken)
        {
            var unSyncableUsers = await LoadUnSyncableUsersAsync(cToken);
            // This is also the path taken when loading failed, because the load returns an empty
            // array instead of throwing.
            if (!unSyncableUsers.Any())
            {
                return;
            }

            await PrintNotificationsAsync(unSyncableUsers, cToken);

            await TryDeleteUsersInBackground(unSyncableUsers, cToken);
        }

        private async Task PrintNotificationsAsync(UserData[] unSyncableUsers, CancellationToken cToken)
        {
            if (_notificationShown)
            {
                return;
            }

            // Several users get one generic toast with no tenant name; only a single user's status
            // picks a specific message.
            if (unSyncableUsers.Length > 1)
            {
                ShowLostAccessToMultipleNotification();

                return;
            }

            var user = unSyncableUsers[0];
            
            // Exact string match. A user with any other status who is not a guest gets no toast
            // and leaves the flag false, so the check runs again next cycle; deletion is attempted
            // either way.
            switch (user.Status)
            {
                case "deleted":
                    _logger.Warn($"User '{user.Id}' in tenant '{user.TenantId}' was deleted remotely.");
                    await ShowDeletedUserNotificationAsync(user.TenantId, cToken);
                    return;

                case "blocked":
                    _logger.Warn($"User '{user.Id}' in tenant '{user.TenantId}' status changed to blocked.");
                    await ShowBlockedUserNotification(user.TenantId, cToken);
                    return;

                default:
                    if (user.IsGuest)
                    {
                        _logger.Warn($"User '{user.Id}' in tenant '{user.TenantId}' role change to guest.");
                        await ShowGuestUserNotification(user.TenantId, cToken);    
                    }
                    return;
            }
        }

        private async Task<UserData[]> LoadUnSyncableUsersAsync(CancellationToken cToken)
        {
            try
            {
                return (await _dbExecutor
                    .InvokeAsync<IUserPersistence, IEnumerable<UserData>>(
                        async (p, token) => await p.LoadUnSyncableUsersAsync(token), cToken)).ToArray();
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to fetch un-syncable users from database", ex);

                return Array.Empty<UserData>();
            }
        }

        private async Task TryDeleteUsersInBackground(UserData[] users, CancellationToken cToken)
        {
            try
            {
                _logger.Info($"Found {users.Length} user(s) marked for deletion. Will try to log them out.");

                var userIds = users.Select(o => o.Id).ToArray();
                // A false result means the data could not be fully removed; returning here keeps
                // _notificationShown set so the same toast is not repeated on the retry.
                var wasFullDeleted = await _userDeletionResource.DeleteUsersAsync(userIds, true, cToken);

                if (!wasFullDeleted)
                {
                    _logger.Warn($"Unable to auto delete user data at this point. The files contained in the users data directories might be locked. Will try again...");

                    return;
                }

                // Reset only after full deletion, so users who become un-syncable later get a
                // fresh notification.
                _notificationShown = false;

                await RestartIfNoActiveUsersAsync(cToken);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Unable to auto delete user data at this point", ex);
            }
        }

        private async Task RestartIfNoActiveUsersAsync(CancellationToken cToken)
        {
            var anyActiveUsers = await _userResource.HasActiveUserAsync(cToken);
            if (!anyActiveUsers)
            {
                // Open windows are closed before the login window opens; each call does nothing if
                // no handler is assigned.
                Notifications.CloseAllOpenWindows?.Invoke();
                Notifications.ShowLoginWindow?.Invoke();
            }
        }

        private async Task<string> GetTenantNameAsync(string tenantId, CancellationToken cToken)
        {
            var tenant = await _dbExecutor
                .InvokeAsync<ITenantPersistence, Tenant>(
                    async (p, token) => await p.LoadAsync(tenantId, token), cToken);

            // Null when the tenant is not stored; string.Format then inserts empty text for the
            // name.
            return tenant?.Name;
        }

        private void ShowLostAccessToMultipleNotification()
        {
            _notificationShown = true;
            
            Notifications.ShowToast?.Invoke(ToastSettings.Warn(Localization.Messages.LostUserAccessMutlipleDialogContent));
        }

        private async Task ShowBlockedUserNotification(string tenantId, CancellationToken cToken)
        {
            // The flag is set before the tenant lookup, so the toast is counted as shown even
            // before it is raised.
            _notificationShown = true;
            var tenantName = await GetTenantNameAsync(tenantId, cToken);
            Notifications.ShowToast?.Invoke(ToastSettings.Warn(string.Format(Localization.Messages.BlockedUserDialogContent, tenantName)));
        }
        
        private async Task ShowDeletedUserNotificationAsync(string tenantId, CancellationToken cToken)
        {
            _notificationShown = true;
            var tenantName = await GetTenantNameAsync(tenantId, cToken);
            Notifications.ShowToast?.Invoke(ToastSettings.Warn(string.Format(Localization.Messages.DeletedUserDialogContent, tenantName)));
        }

        private async Task ShowGuestUserNotification(string tenantId, CancellationToken cToken)
        {
            _notificationShown = true;
            var tenantName = await GetTenantNameAsync(tenantId, cToken);
            Notifications.ShowToast?.Invoke(ToastSettings.Warn(string.Format(Localization.Messages.GuestUserDialogContent, tenantName)));
        }
    }
}
