using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Tray.Notification
{
    public partial class AppNotifications
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AppNotifications));

        /// <summary>
        /// Runs on the UI thread: names the accounts and asks before logging all of them out, then
        /// lets the engine log out and bring back the login window.
        /// </summary>
        private async void DoLogoutAllUsers()
        {
            try
            {
                var users = await _resolutionRoot.SafeGet<IDbExecutor>().InvokeAsync<IUserPersistence, IEnumerable<UserData>>(
                    (p, token) => p.LoadAllUsersAsync(token),
                    CancellationToken.None);

                var result = Notifications.ShowQuestionWindow?.Invoke(
                    Messages.LogoutDialogTitle,
                    Messages.LogoutDialogMessage,
                    string.Format(Messages.LogoutDialogDescription, string.Join(", ", users.Select(o => o.Email))));

                if (result?.UserConfirmed != true)
                {
                    return;
                }

                await _resolutionRoot.SafeGet<ICore>().LogoutAndShowLoginWindowAsync();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to log out all users", ex);
            }
        }
    }
}
